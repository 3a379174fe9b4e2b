/*
 * Converts GFF struct trees to JSON and back. On writing, ToJson stamps a four-character file type
 * on the root, and Fields emits each field as an object with its type name and value, recursing
 * through StructToJson for nested structs and list elements. On reading, FromJson and ReadFields
 * reverse this, mapping type names back through Types. Value conversion goes through Num, Real and
 * Str, which turn missing or wrongly-kinded JSON into 0 or "" instead of throwing.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Persistence;

/// <summary>Round-trip GFF<->JSON. Each struct is an object {"__struct_id":N,
/// "fieldLabel":{"type":"dword|int|...","value":...}}, lists are arrays of
/// structs, locstrings are {"id":N,"<lang>":"text"}, vectors/orientations are
/// 3-/4-element arrays and void data is base64 in "value64". Every field is
/// written with its explicit type.</summary>
public static class GffJson
{
    /// <summary>
    /// Types is built as the inverse of this map, ignoring case, so "DWORD" and "dword" both parse
    /// to the same type.
    /// </summary>
    private static readonly Dictionary<GffType, string> Names = new()
    {
        [GffType.Byte] = "byte", [GffType.Char] = "char", [GffType.Word] = "word", [GffType.Short] = "short",
        [GffType.DWord] = "dword", [GffType.Int] = "int", [GffType.DWord64] = "dword64", [GffType.Int64] = "int64",
        [GffType.Float] = "float", [GffType.Double] = "double", [GffType.ExoString] = "cexostring",
        [GffType.ResRef] = "resref", [GffType.LocString] = "cexolocstring", [GffType.Void] = "void",
        [GffType.Struct] = "struct", [GffType.List] = "list", [GffType.Orientation] = "orientation",
        [GffType.Vector] = "vector",
    };
    private static readonly Dictionary<string, GffType> Types =
        Names.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    public static JsonObject ToJson(GffStruct root, string fileType)
    {
        // Pads or cuts the type to exactly four characters: "UTC" becomes "UTC " and "UTCXY"
        // becomes "UTCX". The root object gets no __struct_id; FromJson assigns it uint.MaxValue
        // instead.
        var o = new JsonObject { ["__data_type"] = fileType.PadRight(4)[..4] };
        Fields(root, o);
        return o;
    }

    private static JsonObject StructToJson(GffStruct s)
    {
        var o = new JsonObject { ["__struct_id"] = s.StructType };
        Fields(s, o);
        return o;
    }

    private static void Fields(GffStruct s, JsonObject into)
    {
        var ordered = s.Fields.ToList();
        // Sorting makes the JSON key order depend only on the labels, not on the order in which
        // fields were added to the struct.
        ordered.Sort((a, b) => LabelOrder(a.Label, b.Label));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in ordered)
        {
            // JSON keys must be unique, so when labels repeat exactly, only the first one reached
            // in sorted order is written and the rest are dropped.
            if (!seen.Add(f.Label)) continue;
            var field = new JsonObject();
            // The id is written both here and inside the value object; StructFromJson uses the
            // inner one and falls back to this one.
            if (f.Type == GffType.Struct) field["__struct_id"] = (f.Value as GffStruct)?.StructType ?? 0;
            // A type missing from Names is labelled "byte", while its value still comes from
            // Value's default branch.
            field["type"] = Names.GetValueOrDefault(f.Type, "byte");
            if (f.Type == GffType.Void) field["value64"] = Convert.ToBase64String(f.Value as byte[] ?? []);
            else field["value"] = Value(f);
            into[f.Label] = field;
        }
    }

    /// <summary>
    /// All integer types up to Int are widened to long. A Float goes through double, so 0.1f is
    /// written as 0.10000000149011612. A Vector or Orientation holding the wrong CLR type yields a
    /// null value.
    /// </summary>
    private static JsonNode? Value(GffField f) => f.Type switch
    {
        GffType.Byte or GffType.Char or GffType.Word or GffType.Short or GffType.DWord or GffType.Int =>
            JsonValue.Create(Convert.ToInt64(f.Value, CultureInfo.InvariantCulture)),
        GffType.DWord64 => JsonValue.Create(Convert.ToUInt64(f.Value, CultureInfo.InvariantCulture)),
        GffType.Int64 => JsonValue.Create(Convert.ToInt64(f.Value, CultureInfo.InvariantCulture)),
        GffType.Float => JsonValue.Create((double)Convert.ToSingle(f.Value, CultureInfo.InvariantCulture)),
        GffType.Double => JsonValue.Create(Convert.ToDouble(f.Value, CultureInfo.InvariantCulture)),
        GffType.ExoString or GffType.ResRef => JsonValue.Create(f.Value as string ?? ""),
        GffType.LocString => Loc(f.Value as LocString ?? new LocString()),
        GffType.Struct => StructToJson(f.Value as GffStruct ?? new GffStruct(0)),
        GffType.List => new JsonArray((f.Value as List<GffStruct> ?? []).Select(x => (JsonNode?)StructToJson(x)).ToArray()),
        GffType.Vector => f.Value is Vector3 v ? new JsonArray(v.X, v.Y, v.Z) : null,
        GffType.Orientation => f.Value is Quaternion q ? new JsonArray(q.X, q.Y, q.Z, q.W) : null,
        _ => null,
    };

    /// <summary>
    /// Language ids become string keys such as "0". A negative StrRef is left out, so a reader sees
    /// no "id" key at all.
    /// </summary>
    private static JsonObject Loc(LocString l)
    {
        var o = new JsonObject();
        foreach (var (id, text) in l.Strings) o[id.ToString(CultureInfo.InvariantCulture)] = text;
        if (l.StrRef >= 0) o["id"] = l.StrRef;
        return o;
    }

    // -- reading ------------------------------------------------------

    public static GffStruct FromJson(JsonNode node, out string fileType)
    {
        if (node is not JsonObject o) throw new FormatException("expected a json object");
        var dt = Str(o["__data_type"]);
        // A missing, non-string or empty __data_type falls back to "GFF ".
        fileType = string.IsNullOrEmpty(dt) ? "GFF " : dt.PadRight(4)[..4];
        var root = new GffStruct(uint.MaxValue);
        ReadFields(o, root);
        return root;
    }

    private static GffStruct StructFromJson(JsonNode node) => StructFromJson(node, null);

    private static GffStruct StructFromJson(JsonNode node, JsonNode? outerId)
    {
        if (node is not JsonObject o) throw new FormatException("expected a struct object");
        // The struct's own __struct_id wins over the enclosing field's. If both are absent, Num
        // returns 0, and the unchecked cast turns -1 into 0xFFFFFFFF.
        var id = unchecked((uint)Num(o["__struct_id"] ?? outerId));
        var s = new GffStruct(id);
        ReadFields(o, s);
        return s;
    }

    private static void ReadFields(JsonObject o, GffStruct into)
    {
        foreach (var (label, node) in o)
        {
            // Skips metadata keys such as __data_type and __struct_id, so no real field label may
            // start with "__".
            if (label.StartsWith("__", StringComparison.Ordinal)) continue;
            if (node is not JsonObject f || Str(f["type"]) is not { Length: > 0 } tn || !Types.TryGetValue(tn, out var type))
                throw new FormatException($"field {label}: missing or unknown type");
            // Each branch narrows Num's long or Real's double to the field's CLR type; a missing
            // "value" gives 0, "" or an empty struct or list.
            object value = type switch
            {
                GffType.Byte => (byte)Num(f["value"]),
                GffType.Char => (sbyte)Num(f["value"]),
                GffType.Word => (ushort)Num(f["value"]),
                GffType.Short => (short)Num(f["value"]),
                GffType.DWord => (uint)Num(f["value"]),
                GffType.Int => (int)Num(f["value"]),
                GffType.DWord64 => (ulong)Num(f["value"]),
                GffType.Int64 => Num(f["value"]),
                GffType.Float => (float)Real(f["value"]),
                GffType.Double => Real(f["value"]),
                GffType.ExoString or GffType.ResRef => Str(f["value"]),
                GffType.LocString => LocFromJson(f["value"]),
                GffType.Void => Convert.FromBase64String(f["value64"] is not null ? Str(f["value64"]) : Str(f["value"])),
                GffType.Struct => StructFromJson(f["value"]!, f["__struct_id"]),
                GffType.List => (f["value"] as JsonArray ?? []).Select(x => StructFromJson(x!)).ToList(),
                GffType.Vector => f["value"] is JsonArray v && v.Count >= 3
                    ? new Vector3((float)Real(v[0]), (float)Real(v[1]), (float)Real(v[2])) : Vector3.Zero,
                GffType.Orientation => f["value"] is JsonArray q && q.Count >= 4
                    ? new Quaternion((float)Real(q[0]), (float)Real(q[1]), (float)Real(q[2]), (float)Real(q[3])) : Quaternion.Identity,
                _ => 0,
            };
            // Fields are appended in JSON key order, not re-sorted; the writer sorts only when
            // converting to JSON.
            into.Fields.Add(new GffField(label, type, value));
        }
    }

    /// <summary>
    /// A value that is not an object gives an empty LocString. Keys other than "id" that are not
    /// integers are ignored.
    /// </summary>
    private static LocString LocFromJson(JsonNode? node)
    {
        var l = new LocString();
        if (node is not JsonObject o) return l;
        foreach (var (k, v) in o)
            if (k == "id") l.StrRef = (int)Num(v);
            else if (int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lang))
                l.Strings[lang] = Str(v);
        return l;
    }

    /// <summary>
    /// Tries long, then ulong reinterpreted as long (18446744073709551615 becomes -1, which the
    /// DWord64 cast restores), then double truncated toward zero (2.9 becomes 2). True yields 1;
    /// false, strings and null yield 0.
    /// </summary>
    private static long Num(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.Number => v.ToJsonString() is var s && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
                              : ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) ? (long)u
                              : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : 0,
        JsonValueKind.True => 1,
        _ => 0,
    } : 0;

    /// <summary>
    /// Any non-number, including null or a numeric string like "1.5", reads as 0.
    /// </summary>
    private static double Real(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Returns "" for null, numbers and anything else that is not a JSON string.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";

    /// <summary>The GFF file-type signature a game resource type extension maps
    /// to — "UTC " for utc.json, etc.</summary>
    public static string FileTypeFor(ushort resType)
    {
        // An extension of "utc" gives "UTC "; an empty extension falls back to "GFF ", matching
        // FromJson's default.
        var ext = Aurora.Resources.ResType.Extension(resType);
        return string.IsNullOrEmpty(ext) ? "GFF " : ext.ToUpperInvariant().PadRight(4)[..4];
    }

    /// <summary>Sorts labels case-insensitively by ordinal, with a case-
    /// sensitive tie-break so "Tag"/"tag" order deterministically.</summary>
    private static readonly Comparison<string> LabelOrder = (a, b) =>
    {
        // Returns zero only for identical strings, so "Tag" sorts before "tag" ('T' is 84, 't' is
        // 116) and sorting never depends on the input order.
        var c = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        return c != 0 ? c : string.CompareOrdinal(a, b);
    };
}
