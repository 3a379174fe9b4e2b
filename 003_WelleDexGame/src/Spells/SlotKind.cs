namespace WelleDex.Game.Spells;

/// <summary>
/// Kind of a spell slot.
/// </summary>
public enum SlotKind
{
    /// <summary>Memorized slot (value 0).</summary>
    Memorized = 0,

    /// <summary>Known slot (value 1).</summary>
    Known = 1,

    /// <summary>Ability slot (value 2).</summary>
    Ability = 2,
}
