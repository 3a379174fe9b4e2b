/*
 * Defines small geometry and color records that serialize to JSON objects, plus a store of named
 * JSON values that property nodes can bind to. A property is either a literal node or an object
 * with a string "bind" key, and Resolve swaps a bind for its stored value, picking one element
 * when a row is given and the stored value is an array. The typed readers (Text, Bool, Int, Float,
 * Color, Rect, Vec) all go through Resolve and Number and return their fallback or null when the
 * resolved node has the wrong shape. Set stores a deep copy and raises Changed, while WithValue
 * only builds a replacement value without touching the store.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace WelleDex.Client.UI.Nui.Model;

// Value types

public readonly record struct NuiRect(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;
    /// <summary>
    /// Each side moves in by d, and width and height clamp at 0, so W=10 with d=6 gives X+6 and
    /// W=0.
    /// </summary>
    public NuiRect Deflate(float d) => new(X + d, Y + d, MathF.Max(0, W - 2 * d), MathF.Max(0, H - 2 * d));
    public JsonObject ToJson() => new() { ["x"] = X, ["y"] = Y, ["w"] = W, ["h"] = H };
}
public readonly record struct NuiVec(float X, float Y)
{
    public JsonObject ToJson() => new() { ["x"] = X, ["y"] = Y };
}
public readonly record struct NuiColor(int R, int G, int B, int A = 255)
{
    public JsonObject ToJson() => new() { ["r"] = R, ["g"] = G, ["b"] = B, ["a"] = A };
}

/// <summary>The bound value map.</summary>
public sealed class NuiBinds
{
    /// <summary>
    /// When this is null, strref objects render as an empty string.
    /// </summary>
    public Func<uint, string>? StrRef;
    public event Action<string>? Changed;
    private readonly Dictionary<string, JsonNode?> _values = new(StringComparer.Ordinal);

    public System.Collections.Generic.IReadOnlyDictionary<string, JsonNode?> Values => _values;
    public JsonNode? Get(string name) => _values.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// The deep copy keeps later edits to the caller's node out of the store; Changed fires on
    /// every call, even when the value is unchanged.
    /// </summary>
    public void Set(string name, JsonNode? value) { _values[name] = value?.DeepClone(); Changed?.Invoke(name); }

    // Property reading

    public static bool IsBind(JsonNode? prop, out string name)
    {
        // Only a string "bind" value counts, so {"bind":5} is treated as a literal object and name
        // stays empty.
        name = "";
        if (prop is JsonObject o && o.TryGetPropertyValue("bind", out var n) && n is JsonValue v
            && v.TryGetValue<string>(out var s)) { name = s; return true; }
        return false;
    }
    /// <summary>The raw bound value of a property node (row substituted).</summary>
    public JsonNode? Resolve(JsonNode? prop, int row = -1)
    {
        if (!IsBind(prop, out var name)) return prop;
        var v = Get(name);
        // A row past the end gives null; a row on a non-array value returns the whole value.
        return row >= 0 && v is JsonArray arr ? (row < arr.Count ? arr[row] : null) : v;
    }
    public string Text(JsonNode? prop, int row = -1, string fallback = "")
    {
        var r = Resolve(prop, row);
        string s;
        switch (r)
        {
            case null: return fallback;
            case JsonObject o when o.TryGetPropertyValue("strref", out var sr):
                s = Number(sr) is { } num && StrRef != null ? StrRef((uint)num) : ""; break;
            case JsonValue v when v.TryGetValue<string>(out var str): s = str; break;
            case JsonValue v when v.TryGetValue<bool>(out var b): s = b ? "true" : "false"; break;
            // Strings and bools are matched first because Number would turn true into 1.
            case JsonValue v when Number(v) is { } n: s = FormatNumber(v, n, prop as JsonObject); break;
            default: s = r.ToJsonString(); break;
        }
        // Case flags are read only from a bind object, so literal properties never change case;
        // when both bits are set, upper wins.
        if (prop is JsonObject po && IsBind(prop, out _)
            && po["text_flags"] is JsonValue tf && tf.TryGetValue<int>(out var flags))
        {
            if ((flags & TextFlagUpper) != 0) s = s.ToUpperInvariant();
            else if ((flags & TextFlagLower) != 0) s = s.ToLowerInvariant();
        }
        return s;
    }
    private static string FormatNumber(JsonValue raw, double num, JsonObject? bind)
    {
        int flags = 0, precision = 0;
        if (bind is not null)
        {
            if (bind["number_flags"] is JsonValue f && f.TryGetValue<int>(out var fl)) flags = fl;
            if (bind["number_precision"] is JsonValue p && p.TryGetValue<int>(out var pr)) precision = pr;
        }
        bool isInt = IsInteger(raw);
        // Hex outranks precision and truncates, so 255.7 gives "ff"; precision 2 on 3 gives
        // "3.00"; an integer literal 3 gives "3"; otherwise up to six decimals, so 0.5 stays
        // "0.5".
        if ((flags & NumberFlagHex) != 0) return ((long)num).ToString("x", CultureInfo.InvariantCulture);
        if (precision > 0) return num.ToString("F" + precision, CultureInfo.InvariantCulture);
        if (isInt) return ((long)num).ToString(CultureInfo.InvariantCulture);
        return num.ToString("0.######", CultureInfo.InvariantCulture);
    }
    private static bool IsInteger(JsonValue v)
    {
        // Heuristic by the literal's text.
        return v.GetValueKind() == JsonValueKind.Number && !v.ToJsonString().Contains('.') && !v.ToJsonString().Contains('e') && !v.ToJsonString().Contains('E');
    }
    public const int NumberFlagHex = 0x1;
    public const int TextFlagLower = 0x1;
    public const int TextFlagUpper = 0x2;

    /// <summary>
    /// Double is tried first, bools map to 1 or 0, and the last branch parses the raw JSON number
    /// text.
    /// </summary>
    public static double? Number(JsonNode? v)
    {
        if (v is not JsonValue jv) return null;
        if (jv.TryGetValue<double>(out var d)) return d;
        if (jv.TryGetValue<int>(out var i)) return i;
        if (jv.TryGetValue<long>(out var l)) return l;
        if (jv.TryGetValue<float>(out var f)) return f;
        if (jv.TryGetValue<bool>(out var b)) return b ? 1 : 0;
        if (jv.GetValueKind() == JsonValueKind.Number && double.TryParse(jv.ToJsonString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var dl)) return dl;
        return null;
    }
    public bool Bool(JsonNode? prop, int row = -1, bool fallback = false)
    {
        if (Resolve(prop, row) is JsonValue v)
        {
            if (v.TryGetValue<bool>(out var b)) return b;
            // Numbers count as true when non-zero, so 0.0 is false and -1 true; strings give the
            // fallback.
            if (Number(v) is { } n) return n != 0;
        }
        return fallback;
    }
    public double Float(JsonNode? prop, int row = -1, double fallback = 0) => Number(Resolve(prop, row)) ?? fallback;
    /// <summary>
    /// Math.Round defaults to rounding halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int Int(JsonNode? prop, int row = -1, int fallback = 0) => Number(Resolve(prop, row)) is { } n ? (int)Math.Round(n) : fallback;
    public NuiColor? Color(JsonNode? prop, int row = -1) => ToColor(Resolve(prop, row));
    public static NuiColor? ToColor(JsonNode? v)
    {
        if (v is not JsonObject o) return null;
        // Each channel is rounded and clamped to 0..255, and missing channels default to 0 with
        // alpha 255, so {"r":300} gives (255,0,0,255).
        int C(string k, int def) => Number(o[k]) is { } n ? Math.Clamp((int)Math.Round(n), 0, 255) : def;
        return new NuiColor(C("r", 0), C("g", 0), C("b", 0), C("a", 255));
    }
    public NuiRect? Rect(JsonNode? prop, int row = -1) => ToRect(Resolve(prop, row));
    public static NuiRect? ToRect(JsonNode? v)
    {
        if (v is not JsonObject o) return null;
        // Missing or non-numeric fields read as 0.
        float F(string k) => (float)(Number(o[k]) ?? 0);
        return new NuiRect(F("x"), F("y"), F("w"), F("h"));
    }
    public NuiVec? Vec(JsonNode? prop, int row = -1) => ToVec(Resolve(prop, row));
    public static NuiVec? ToVec(JsonNode? v)
    {
        if (v is not JsonObject o) return null;
        return new NuiVec((float)(Number(o["x"]) ?? 0), (float)(Number(o["y"]) ?? 0));
    }
    public static float[] Floats(JsonNode? v)
        => v is JsonArray a ? a.Select(x => (float)(Number(x) ?? 0)).ToArray() : Array.Empty<float>();

    /// <summary>Enumerates the binding names found in a node and its children.</summary>
    public static System.Collections.Generic.IEnumerable<string> BindNames(JsonNode? node, params string[] skipKeys)
    {
        if (node is JsonObject o)
        {
            // A bind object yields its name and stops without searching its other keys; skipKeys
            // applies only at the top level because recursive calls pass none.
            if (IsBind(o, out var n)) { yield return n; yield break; }
            foreach (var kv in o)
                if (!skipKeys.Contains(kv.Key))
                    foreach (var x in BindNames(kv.Value)) yield return x;
        }
        else if (node is JsonArray a) foreach (var x in a) foreach (var y in BindNames(x)) yield return y;
    }

    /// <summary>Returns a copy of the bound array with <paramref name="row"/> replaced by <paramref name="value"/>, or a copy of the value.</summary>
    public JsonNode? WithValue(string name, int row, JsonNode? value)
    {
        // Short arrays are padded with nulls, so a count of 2 with row 4 adds three nulls before
        // setting index 4; without a row or an array value, the whole bind is replaced by a copy.
        if (row >= 0 && Get(name) is JsonArray cur)
        {
            var arr = (JsonArray)cur.DeepClone();
            while (arr.Count <= row) arr.Add(null);
            arr[row] = value?.DeepClone();
            return arr;
        }
        return value?.DeepClone();
    }
}

/// <summary>A (saved) template cell: element + width.</summary>
public sealed record NuiTemplateCell(NuiNode Element, float Width, bool Variable);
