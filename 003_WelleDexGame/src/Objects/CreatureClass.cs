namespace WelleDex.Game.Objects;

/// <summary>One character-class entry of a creature.</summary>
public sealed class CreatureClass {
    public int Class;
    public int Level;

    /// <summary>The spells the class makes available per spell level (0 – 9).</summary>
    public readonly List<int>[] KnownSpells = Enumerable.Range(0, 10).Select(_ => new List<int>()).ToArray();

    /// <summary>The spell slots memorized per spell level (0 – 9).</summary>
    public readonly List<(int Spell, int Meta, bool Ready)>[] Memorized =
        Enumerable.Range(0, 10).Select(_ => new List<(int, int, bool)>()).ToArray();

    /// <summary>
    /// A class with no domain or no school holds -1 in that field.
    /// </summary>
    public int Domain1 = -1;
    public int Domain2 = -1;
    public int School = -1;
}
