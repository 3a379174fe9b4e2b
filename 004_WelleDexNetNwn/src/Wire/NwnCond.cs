namespace WelleDex.Net.Nwn.Wire;

/// <summary>
/// The tests that decide whether an optional field is on the wire: a flag bit, a value in a
/// set, a 2DA cell. Read and Write ask the same question, so both sides agree on the layout.
/// </summary>
public static class NwnCond
{
    /// <summary>A field as a nullable long: a bool is 1 or 0, an enum its underlying value, and an
    /// absent value stays null.</summary>
    public static long? L(bool value) => value ? 1L : 0L;
    public static long? L(bool? value) => value is { } b ? L(b) : null;
    public static long? L(long value) => value;
    public static long? L(long? value) => value;
    public static long? L(ulong value) => (long)value;
    public static long? L<T>(T value) where T : struct, Enum => Convert.ToInt64(value);
    public static long? L<T>(T? value) where T : struct, Enum => value is { } v ? L(v) : null;

    /// <summary>True when any bit of <paramref name="mask"/> is set in <paramref name="value"/>; an
    /// absent value has no bits.</summary>
    public static bool Flag(long? value, long mask) => ((value ?? 0L) & mask) != 0;
    public static bool Flag<T>(T value, long mask) where T : struct, Enum => Flag(L(value), mask);
    public static bool Flag<T>(T? value, long mask) where T : struct, Enum => Flag(L(value), mask);

    /// <summary>True for a value that is there and not zero: null, false and 0 are false; any
    /// other object (a struct or list that is present) is true.</summary>
    public static bool Truthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        Enum e => Convert.ToInt64(e) != 0,
        byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(value) != 0,
        ulong u => u != 0,
        float f => f != 0,
        double d => d != 0,
        _ => true,
    };

    /// <summary>True when <paramref name="value"/> equals one of <paramref name="set"/>.</summary>
    public static bool In(long? value, params long[] set) => value is { } v && Array.IndexOf(set, v) >= 0;
    public static bool In<T>(T value, params long[] set) where T : struct, Enum => In(L(value), set);

    public static bool NotIn(long? value, params long[] set) => !In(value, set);
    public static bool NotIn<T>(T value, params long[] set) where T : struct, Enum => !In(L(value), set);

    /// <summary>True when a 2DA cell is one of <paramref name="set"/>; a missing cell matches
    /// nothing.</summary>
    public static bool InSet(string? cell, IEnumerable<string> set) => cell is { } c && set.Contains(c);

    /// <summary>A field used as a 2DA row index.</summary>
    public static int Row(long value) => (int)value;
    public static int Row<T>(T value) where T : struct, Enum => (int)Convert.ToInt64(value);
}
