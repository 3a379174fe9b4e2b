using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Players;

/// <summary>A category is one quest in the player's journal, with the XP it is worth and its entries.</summary>
public sealed class JournalCategory
{
    /// <summary>
    /// Required, so every category is created with its tag set.
    /// </summary>
    public required string Tag;
    public LocString Name = new();
    public int XP;
    public int Priority;
    public int Picture;
    public string Comment = "";
    /// <summary>
    /// Entries stay ordered by ascending key, whatever order they arrive in.
    /// </summary>
    public readonly SortedDictionary<int, JournalEntry> Entries = [];
}
