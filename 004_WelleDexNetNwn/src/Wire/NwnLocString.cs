namespace WelleDex.Net.Nwn.Wire;

/// <summary>
/// A localised string on the wire: either a talk-table reference with the gender to read it in,
/// or literal text. The default value is literal text with no text set.
/// </summary>
public readonly record struct NwnLocString
{
    /// <summary>True for a talk-table reference (<see cref="StrRef"/>, <see cref="Gender"/>),
    /// false for literal <see cref="Text"/>.</summary>
    public bool IsStrRef { get; init; }
    public uint StrRef { get; init; }
    public byte Gender { get; init; }
    public string Text { get; init; }

    public static NwnLocString FromStrRef(uint strRef, byte gender) =>
        new() { IsStrRef = true, StrRef = strRef, Gender = gender };

    public static NwnLocString FromText(string text) => new() { Text = text };
}
