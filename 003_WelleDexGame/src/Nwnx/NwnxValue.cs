using System.Globalization;

namespace WelleDex.Game.Nwnx;

/// A typed value as a plugin call passes it: the type tag and the boxed
/// value.
public readonly record struct NwnxValue(NwnxType Type, object? Value)
{
    public static NwnxValue Int(int v) => new(NwnxType.Int, v);
    public static NwnxValue Float(float v) => new(NwnxType.Float, v);
    public static NwnxValue Object(uint v) => new(NwnxType.Object, v);
    public static NwnxValue String(string v) => new(NwnxType.String, v);

    /// Object ids in hex, other numbers in the invariant culture.
    public override string ToString() => Value switch
    {
        uint u => u.ToString("x", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
        _ => Value?.ToString() ?? "",
    };
}
