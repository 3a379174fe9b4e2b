using System.Text.Json;
using Godot;

namespace WelleDex.Client.Views.WorldFx;

/// <summary>
/// Reads the fields of a world notification's JSON body. Every getter takes the object and a
/// field name and returns the fallback when the body is not an object, the field is absent, or its
/// value has the wrong kind. Names match exactly first, then case-insensitively: the server writes
/// some bodies from anonymous objects (camelCase) and some from records (PascalCase).
/// </summary>
public static class J
{
    /// <summary>The field's value, if the body is an object that has it.</summary>
    private static bool Get(JsonElement d, string key, out JsonElement value)
    {
        value = default;
        if (d.ValueKind != JsonValueKind.Object) return false;
        if (d.TryGetProperty(key, out value)) return true;
        foreach (JsonProperty p in d.EnumerateObject())
        {
            if (!p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            value = p.Value;
            return true;
        }
        return false;
    }

    public static bool Has(JsonElement d, string key) => Get(d, key, out _);

    /// <summary>A whole number, or a fractional one cut toward zero.</summary>
    public static int I(JsonElement d, string key, int fallback = 0)
    {
        if (!Get(d, key, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return fallback;
        if (v.TryGetInt32(out int i)) return i;
        return v.TryGetDouble(out double x) && x >= int.MinValue && x <= int.MaxValue ? (int)x : fallback;
    }

    public static float F(JsonElement d, string key, float fallback = 0f) =>
        Get(d, key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double x)
            ? (float)x : fallback;

    public static string S(JsonElement d, string key, string fallback = "") =>
        Get(d, key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    public static bool B(JsonElement d, string key, bool fallback = false) =>
        Get(d, key, out JsonElement v) ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        } : fallback;

    /// <summary>
    /// An object id. Ids are unsigned, but a negative one written as a signed int keeps its 32 bits.
    /// </summary>
    public static uint U(JsonElement d, string key)
    {
        if (!Get(d, key, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return 0;
        if (v.TryGetUInt32(out uint u)) return u;
        return v.TryGetInt64(out long l) ? unchecked((uint)l) : 0;
    }

    public static long L(JsonElement d, string key) =>
        Get(d, key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l) ? l : 0;

    /// <summary>
    /// A vector written as [x, y, z] (or as an object with x, y, z), in the game's own axes; null
    /// when absent or malformed.
    /// </summary>
    public static Vector3? V(JsonElement d, string key)
    {
        if (!Get(d, key, out JsonElement v)) return null;
        if (v.ValueKind == JsonValueKind.Array)
        {
            float[] a = ToFloats(v);
            return a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : null;
        }
        if (v.ValueKind == JsonValueKind.Object && Has(v, "x") && Has(v, "y") && Has(v, "z"))
            return new Vector3(F(v, "x"), F(v, "y"), F(v, "z"));
        return null;
    }

    /// <summary>
    /// An array of numbers; a lone number gives a one-element array, anything else an empty one.
    /// </summary>
    public static float[] Floats(JsonElement d, string key)
    {
        if (!Get(d, key, out JsonElement v)) return [];
        if (v.ValueKind == JsonValueKind.Number) return [(float)v.GetDouble()];
        return v.ValueKind == JsonValueKind.Array ? ToFloats(v) : [];
    }

    /// <summary>A packed 0xRRGGBB colour (the scripts' hilite colours) to an opaque colour.</summary>
    public static Color Rgb(int rgb) =>
        Color.Color8((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));

    private static float[] ToFloats(JsonElement array)
    {
        var values = new List<float>(array.GetArrayLength());
        foreach (JsonElement e in array.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Number) return [];
            values.Add((float)e.GetDouble());
        }
        return values.ToArray();
    }
}
