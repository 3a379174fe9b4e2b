/*
 * Gives each equipment slot one bit, from Head at 1 << 0 up to CreatureArmour at 1 << 17, so slots
 * combine into an int mask, and converts a slot's bit to its index and back.
 */
using System.Numerics;

namespace WelleDex.Game.Objects;

/// <summary>The inventory slots as bits, and the conversion between a slot's bit and its index.</summary>
public static class EquipSlot {
    public const int Head = 1 << 0;
    public const int Chest = 1 << 1;
    public const int Boots = 1 << 2;
    public const int Arms = 1 << 3;
    public const int RightHand = 1 << 4;
    public const int LeftHand = 1 << 5;
    public const int Cloak = 1 << 6;
    public const int LeftRing = 1 << 7;
    public const int RightRing = 1 << 8;
    public const int Neck = 1 << 9;
    public const int Belt = 1 << 10;
    public const int Arrows = 1 << 11;
    public const int Bullets = 1 << 12;
    public const int Bolts = 1 << 13;
    public const int CreatureLeft = 1 << 14;
    public const int CreatureRight = 1 << 15;
    public const int CreatureBite = 1 << 16;
    public const int CreatureArmour = 1 << 17;
    /// <summary>
    /// LeftHand, which is 32, gives 5, and Bit(5) gives 32 back; a mask of several bits yields the
    /// index of its lowest slot.
    /// </summary>
    public static int Index(int bit) => System.Numerics.BitOperations.TrailingZeroCount(bit);
    public static int Bit(int index) => 1 << index;
}
