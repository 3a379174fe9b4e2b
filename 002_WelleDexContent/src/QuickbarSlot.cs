/*
 * A mutable bag of one quickbar row's values, set through properties, with Copy giving a shallow
 * duplicate.
 */
namespace WelleDex.Content;

/// <summary>One filled row of quickbar.xml.</summary>
public class QuickbarSlot
{
    public int Id { get; set; }
    public int Sub { get; set; }

    public uint Item { get; set; }
    public bool Paired { get; set; }
    public uint SecondaryItem { get; set; }

    public bool ItemHasPower { get; set; }

    public string[] ItemIcons { get; set; } = Array.Empty<string>();
    public string ItemKey { get; set; } = "";
    public string ItemPowerKey { get; set; } = "";

    public string Kind { get; set; } = "";
    public string Arg { get; set; } = "";
    /// <summary>
    /// Class and Prop start at -1 and Meta at 255 rather than 0, so a fresh slot never holds 0 in
    /// these three.
    /// </summary>
    public int Class { get; set; } = -1;

    public int Meta { get; set; } = 255;

    public int Prop { get; set; } = -1;
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// Shallow: the copy shares the same ItemIcons array, so changing an element shows in both
    /// slots.
    /// </summary>
    public QuickbarSlot Copy() => (QuickbarSlot)MemberwiseClone();
}
