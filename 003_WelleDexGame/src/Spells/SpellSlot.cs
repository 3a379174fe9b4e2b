using WelleDex.Game.Objects;

namespace WelleDex.Game.Spells;

/// <summary>
/// One slot a caster can cast a spell from:
/// memorised slots, spontaneous stores, and domain slots.
/// </summary>
public sealed class SpellSlot
{
    public SlotKind Kind;
    public int SlotLevel;
    public int SpellLevel;
    public int Meta;
    public bool Spontaneous;
    public bool Domain;
    public SpellAbility Ability;
    /// <summary>-1 innate.</summary>
    public int ClassIndex = -1;
    public int CasterLevel;
    /// <summary>The row's class (255 when unset, e.g. innate).</summary>
    public int Class = 255;
    /// <summary>The slot's own index within its class.</summary>
    public int SlotIndex = -1;
}
