using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Players;

/// <summary>One milestone of a quest.</summary>
public sealed class JournalEntry
{
    /// <summary>
    /// Independent of its key in Entries; nothing here keeps the two equal.
    /// </summary>
    public int Id;
    public bool End;
    public LocString Text = new();
}
