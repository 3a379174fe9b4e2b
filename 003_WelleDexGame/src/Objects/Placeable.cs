/*
 * A placeable object that carries its template, an item inventory, trap and lock settings, hit
 * points, and its open, locked and sitter state. Its explicit ITrappable and ILockable members
 * read and write these same fields, so code using either interface and code using the public
 * fields see one state.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Objects;

public sealed class Placeable : GameObject, ITrappable, ILockable {
    public override ObjectType Type => ObjectType.Placeable;
    public GffStruct Template = new(0);
    public bool InventoryLoaded;

    public readonly List<Item> Inventory = new();
    public int TrapFlag;
    public int TrapType;
    public int TrapDetectDC;
    public int TrapDisarmDC;
    public int KeyRequired;
    public int OpenLockDC;
    public int CloseLockDC;
    public string KeyName = "";
    public int Appearance;
    public bool Static, Useable, HasInventory;
    public bool IsOpen, Locked;
    /// <summary>The creature sitting on the placeable, or invalid when none is.</summary>
    public uint Sitter = InvalidId;
    public bool Illuminated = true;
    public readonly TrapData Trap = new();
    public readonly LockData Lock = new();
    public int HitPoints, CurrentHitPoints, Hardness;

    /// <summary>
    /// Any nonzero TrapFlag counts as trapped, while setting through the interface stores only 1 or
    /// 0.
    /// </summary>
    bool ITrappable.IsTrapped { get => TrapFlag != 0; set => TrapFlag = value ? 1 : 0; }
    int ITrappable.TrapBaseType { get => TrapType; set => TrapType = value; }
    int ITrappable.TrapDetectDCValue { get => TrapDetectDC; set => TrapDetectDC = value; }
    int ITrappable.TrapDisarmDCValue { get => TrapDisarmDC; set => TrapDisarmDC = value; }
    TrapData ITrappable.Trap => Trap;

    bool ILockable.IsLocked { get => Locked; set => Locked = value; }
    /// <summary>
    /// KeyRequired works the same way: nonzero reads as true, and writes store 1 or 0.
    /// </summary>
    bool ILockable.KeyRequiredFlag { get => KeyRequired != 0; set => KeyRequired = value ? 1 : 0; }
    string ILockable.LockKeyTag { get => KeyName; set => KeyName = value; }
    /// <summary>
    /// UnlockDC maps to OpenLockDC, and LockDC maps to CloseLockDC.
    /// </summary>
    int ILockable.UnlockDC { get => OpenLockDC; set => OpenLockDC = value; }
    int ILockable.LockDC { get => CloseLockDC; set => CloseLockDC = value; }
    LockData ILockable.Lock => Lock;
}
