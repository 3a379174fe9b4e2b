namespace WelleDex.Net.Nwn.Wire;

/// <summary>Marks a decoded struct's public property with the field name
/// <see cref="NwnDump"/> writes it under.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NwnFieldAttribute(string name) : Attribute
{
    /// <summary>
    /// The key used in the dump. If two properties share a name, only one of them survives in the
    /// object.
    /// </summary>
    public string Name { get; } = name;
}

/// <summary>Wire encoding parameters for a float field.</summary>
public readonly record struct NwnFloatEncoding(float Multiplier, float Min, float Max, int Bits)
{
    /// <summary>A quantised float: a multiplier and a bit width.</summary>
    public static NwnFloatEncoding Quantised(float multiplier, int bits) => new(multiplier, 0, 0, bits);

    /// <summary>A bounded float: a range and a bit width.</summary>
    public static NwnFloatEncoding Ranged(float min, float max, int bits) => new(0, min, max, bits);
}
