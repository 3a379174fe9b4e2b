using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>
/// What a polymorphed creature keeps while in its new form: the original stats and appearance, the
/// items stored away for the change and the items worn as part of the form.
/// </summary>
public sealed class PolymorphState
{
    public int Row;
    public long EffectId;
    public int Str, Con, Dex;
    public int NaturalAC;
    public int OldAppearance, OldRace, OldSize, OldPortraitId, OldSoundSet;
    public string OldPortrait = "";
    /// <summary>
    /// A SortedDictionary, so the stored items are always enumerated in key order.
    /// </summary>
    public readonly SortedDictionary<int, Item> Stored = new();
    public readonly List<Item> Form = new();
    public bool Ending, ChangeBackShown;
    /// <summary>
    /// Whether the item still exists and is held by the creature, not lying in an area.
    /// </summary>
    public bool StillHeld(Creature c, Item item) => !item.IsDestroyed && item.Possessor == c.Id && item.Area is null;
    public Effect? Bonus;
}
