using System;
using System.Collections.Generic;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// A shader uniform the engine's sellarenl override drives, by its parameter type.
/// </summary>
public sealed record SellarenlUniform(string Type, float[] Value, int? Exact)
{
    /// <summary>The uniform's wire shape for one sellarenl parameter.</summary>
    public object Data(string sellarenl, string param)
    {
        // Int is left off the wire shape entirely when unset.
        if (Exact is int exact) return new { Sellarenl = sellarenl, Param = param, Type, Value, Int = exact };
        return new { Sellarenl = sellarenl, Param = param, Type, Value };
    }
}

/// <summary>
/// Case-insensitive on the sellarenl, ordinal on the parameter.
/// </summary>
public sealed class SellarenlUniformKeyComparer : IEqualityComparer<(string Sellarenl, string Param)>
{
    public static readonly SellarenlUniformKeyComparer Instance = new();

    public bool Equals((string Sellarenl, string Param) a, (string Sellarenl, string Param) b)
        => string.Equals(a.Sellarenl, b.Sellarenl, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(a.Param, b.Param, StringComparison.Ordinal);
    /// <summary>
    /// The hash must agree with Equals, so the sellarenl hashes case-insensitively. "Stone" and
    /// "STONE" then land in the same bucket.
    /// </summary>
    public int GetHashCode((string Sellarenl, string Param) k)
        => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Sellarenl), StringComparer.Ordinal.GetHashCode(k.Param));
}
