/*
 * Adds JSON Patch and diff functions to the scripting layer, plus array reordering, range slicing
 * and set operations on JSON arrays. Patch deep-copies the input document and then applies each
 * operation in turn through Add, Remove and SetAt, which resolve pointer tokens via JsonCore. Diff
 * recurses through both trees and appends add, remove and replace operations to one shared
 * JsonArray. The script-facing entry points read their arguments from a Call and turn
 * JsonCore.ParseException into an error JsonValue instead of letting it escape.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelleDex.Game.Scripting.Functions;

// Extra JSON functions: diff/patch plus array transforms and set operations.
public static class JsonExtraFunctions
{
    /// <summary>
    /// Mode numbers selected by script argument 1 of JsonArrayTransform and JsonSetOp; any other
    /// number, including the default 0, yields JSON null.
    /// </summary>
    const int SortAscending = 1, SortDescending = 2, Shuffle = 3, Reverse = 4, Unique = 5, Coalesce = 6;
    const int SetSubset = 1, SetUnion = 2, SetIntersect = 3, SetDifference = 4, SetSymmetricDifference = 5;

    /// <summary>
    /// Builds the script-side failure result: a JsonValue holding null with Error set to the
    /// message.
    /// </summary>
    static JsonValue Error(string message) => new(null) { Error = message };

    /// <summary>
    /// Deep clone, so results never share nodes with their inputs or with each other; null stays
    /// null.
    /// </summary>
    static JsonNode? Copy(JsonNode? n) => n?.DeepClone();

    public static bool Equal(JsonNode a, JsonNode b) => JsonCore.Equal(a, b);
    /// <summary>
    /// Exposed as a method group so it can be passed directly to List.Sort and comparer factories
    /// below.
    /// </summary>
    public static int Compare(JsonNode a, JsonNode b) => JsonCore.Compare(a, b);

    // RFC 6902 patch; returns the patched copy. Errors match nlohmann's.
    static JsonCore.ParseException PatchError(int code, string message) =>
        new($"[json.exception.parse_error.{code}] parse error: {message}");

    /// <summary>
    /// Throws JsonCore.ParseException on the first bad operation; because work happens on a clone,
    /// the caller's document is unchanged in that case.
    /// </summary>
    public static JsonNode Patch(JsonNode doc, JsonNode patch)
    {
        if (patch is not JsonArray ops) throw PatchError(104, "JSON patch must be an array of objects");
        // Add and SetAt can return a new root for an empty path, so doc is reassigned after every
        // operation that may replace it.
        doc = Copy(doc)!;
        foreach (JsonNode? node in ops)
        {
            if (node is not JsonObject op) throw PatchError(104, "JSON patch must be an array of objects");
            // The name is read before the path, and the path is parsed before the switch, so an
            // unknown op without a path reports the missing path rather than the invalid name.
            string name = JsonCore.Str(OpMember("op", "op", true));
            var path = JsonCore.ParsePointer(JsonCore.Str(OpMember(name, "path", true)));
            switch (name)
            {
                case "add":
                    doc = Add(doc, path, Copy(OpMember(name, "value", false))!);
                    break;
                case "remove":
                    Remove(doc, path);
                    break;
                case "replace":
                {
                    // The value member is checked before the target, so a missing value is
                    // reported even when the path is also bad.
                    JsonNode value = Copy(OpMember(name, "value", false))!;
                    JsonCore.At(doc, path, path.Count); // the element being replaced must exist
                    doc = SetAt(doc, path, value);
                    break;
                }
                case "move":
                {
                    var from = JsonCore.ParsePointer(JsonCore.Str(OpMember(name, "from", true)));
                    // The source is copied before removal, and the target path is then resolved
                    // against the already-shrunk document; moving /0 to /1 in [x,y] gives [y] and
                    // then [y,x].
                    JsonNode moved = Copy(JsonCore.At(doc, from, from.Count))!;
                    Remove(doc, from);
                    doc = Add(doc, path, moved);
                    break;
                }
                case "copy":
                {
                    var from = JsonCore.ParsePointer(JsonCore.Str(OpMember(name, "from", true)));
                    doc = Add(doc, path, Copy(JsonCore.At(doc, from, from.Count))!);
                    break;
                }
                case "test":
                {
                    JsonNode want = OpMember(name, "value", false)!;
                    bool ok;
                    // Any lookup failure is treated as a mismatch, so a missing path reports error
                    // 501 with the whole operation dumped rather than a pointer error.
                    try { ok = JsonCore.Equal(JsonCore.At(doc, path, path.Count), want); }
                    catch (JsonCore.ParseException) { ok = false; }
                    if (!ok) throw new JsonCore.ParseException("[json.exception.other_error.501] unsuccessful: " + JsonCore.Dump(op, -1));
                    break;
                }
                default:
                    throw PatchError(105, $"operation value '{name}' is invalid");
            }

            // Local function capturing op; for the op member itself the message reads "operation
            // must have member 'op'".
            JsonNode? OpMember(string opName, string member, bool asString)
            {
                string who = opName == "op" ? "operation" : "operation '" + opName + "'";
                if (!op.TryGetPropertyValue(member, out JsonNode? value))
                    throw PatchError(105, $"{who} must have member '{member}'");
                if (asString && JsonCore.Kind(value) != JsonKind.String)
                    throw PatchError(105, $"{who} must have string member '{member}'");
                return value;
            }
        }
        return doc;
    }

    static JsonNode SetAt(JsonNode doc, List<string> path, JsonNode value)
    {
        // An empty pointer replaces the whole document. A parent that is neither object nor array
        // matches no case and the document comes back unchanged.
        if (path.Count == 0) return value;
        JsonNode parent = JsonCore.At(doc, path, path.Count - 1)!;
        switch (parent)
        {
            case JsonObject o: o[path[^1]] = value; break;
            case JsonArray a: a[JsonCore.ArrayIndex(path[^1])] = value; break;
        }
        return doc;
    }

    static JsonNode Add(JsonNode doc, List<string> path, JsonNode value)
    {
        if (path.Count == 0) return value;
        // Only the first token is resolved here. Deeper missing object members, and null members
        // or array slots, are filled with new empty objects by the loop below.
        if (path.Count > 1) JsonCore.At(doc, path, 1); // the first token must resolve
        {
            JsonNode parent = doc;
            for (int i = 0; i < path.Count - 1; i++)
            {
                string token = path[i];
                switch (parent)
                {
                    case JsonObject o:
                        if (!(o.TryGetPropertyValue(token, out var next) && next != null))
                        {
                            next = new JsonObject();
                            o[token] = next;
                        }
                        parent = next;
                        break;
                    case JsonArray a:
                    {
                        int index = JsonCore.ArrayIndex(token);
                        // Intermediate array tokens must name an existing element; unlike the
                        // final token they never append.
                        if (index >= a.Count) throw new JsonCore.ParseException($"[json.exception.out_of_range.401] array index {index} is out of range");
                        parent = a[index] ?? (a[index] = new JsonObject())!;
                        break;
                    }
                    default:
                        throw new JsonCore.ParseException($"[json.exception.out_of_range.404] unresolved reference token '{token}'");
                }
            }

            string last = path[^1];
            switch (parent)
            {
                case JsonObject o:
                    o[last] = value;
                    break;
                case JsonArray a:
                    // "-" appends. Otherwise the index may equal Count, which also appends: for a
                    // two-element array "/2" inserts at the end while "/3" throws 401.
                    if (last == "-") a.Add(value);
                    else
                    {
                        int index = JsonCore.ArrayIndex(last);
                        if (index > a.Count) throw new JsonCore.ParseException($"[json.exception.out_of_range.401] array index {index} is out of range");
                        a.Insert(index, value);
                    }
                    break;
                default:
                    throw new JsonCore.ParseException("[json.exception.type_error.313] invalid value to unflatten");
            }
            return doc;
        }
    }

    static void Remove(JsonNode doc, List<string> path)
    {
        // The root has no parent, so it cannot be removed.
        if (path.Count == 0) throw new JsonCore.ParseException("[json.exception.out_of_range.405] JSON pointer has no parent");
        JsonNode parent = JsonCore.At(doc, path, path.Count - 1)!;
        string token = path[^1];
        switch (parent)
        {
            case JsonObject o:
                if (!o.Remove(token)) throw new JsonCore.ParseException($"[json.exception.out_of_range.403] key '{token}' not found");
                break;
            case JsonArray a:
                int index = JsonCore.ArrayIndex(token);
                if (index >= a.Count) throw new JsonCore.ParseException($"[json.exception.out_of_range.401] array index {index} is out of range");
                a.RemoveAt(index);
                break;
            default:
                throw new JsonCore.ParseException($"[json.exception.out_of_range.404] unresolved reference token '{token}'");
        }
    }

    [NwFunc("JsonPatch")]
    static object? JPatch(Call c)
    {
        // Only ParseException becomes an error value; other exceptions propagate to the caller.
        try
        {
            return new JsonValue(Patch(c.J(0).Node, c.J(1).Node));
        }
        catch (JsonCore.ParseException e)
        {
            return Error(e.Message);
        }
    }

    // RFC 6902 diff: the minimal-ish operation list turning a into b.
    public static JsonArray Diff(JsonNode a, JsonNode b)
    {
        var ops = new JsonArray();
        Diff(a, b, "", ops);
        return ops;
    }

    /// <summary>
    /// withValue separates "no value member" from an explicit null value, which is still written as
    /// "value": null.
    /// </summary>
    static JsonObject Op(string op, string path, JsonNode? value = null, bool withValue = false)
    {
        var o = new JsonObject { ["op"] = op, ["path"] = path };
        if (withValue) o["value"] = Copy(value);
        return o;
    }

    static void Diff(JsonNode a, JsonNode b, string path, JsonArray ops)
    {
        // Equal subtrees produce no operations, so unchanged branches are skipped entirely.
        if (JsonCore.Equal(a, b)) return;
        var ka = JsonCore.Kind(a);
        var kb = JsonCore.Kind(b);
        // A kind change replaces the whole subtree at this path instead of recursing.
        if (ka != kb) { ops.Add(Op("replace", path, b, true)); return; }

        switch (a)
        {
            case JsonArray x when b is JsonArray y:
            {
                int i = 0;
                // Elements in the shared prefix are compared pairwise by index; no attempt is made
                // to detect inserted or shifted elements.
                for (; i < x.Count && i < y.Count; i++) Diff(x[i]!, y[i]!, path + "/" + i, ops);
                // Removals go after the prefix, in reverse index order.
                int insertAt = ops.Count;
                // Each remove is inserted at the same position, pushing earlier ones back; with 5
                // old and 3 new elements the order is /4 then /3, so indices stay valid when
                // applied.
                for (; i < x.Count; i++) ops.Insert(insertAt, Op("remove", path + "/" + i));
                // Surplus elements of b are appended with "/-" in order, after all removals.
                for (; i < y.Count; i++) ops.Add(Op("add", path + "/-", y[i]!, true));
                break;
            }
            case JsonObject x when b is JsonObject y:
                // Keys are walked in JsonCore.Sorted order so the output is deterministic; keys
                // are escaped before being joined into a pointer.
                foreach (var pair in JsonCore.Sorted(x))
                {
                    string child = path + "/" + JsonCore.EscapeToken(pair.Key);
                    if (y.TryGetPropertyValue(pair.Key, out JsonNode? other)) Diff(pair.Value!, other!, child, ops);
                    else ops.Add(Op("remove", child));
                }
                foreach (var pair in JsonCore.Sorted(y))
                    if (!x.ContainsKey(pair.Key)) ops.Add(Op("add", path + "/" + JsonCore.EscapeToken(pair.Key), pair.Value!, true));
                break;
            default:
                ops.Add(Op("replace", path, b, true));
                break;
        }
    }

    [NwFunc("JsonDiff")]
    static object? JDiff(Call c) => new JsonValue(Diff(c.J(0).Node, c.J(1).Node));

    // ---- array transforms ----------------------------------------------------

    [NwFunc("JsonArrayTransform")]
    static object? JTransform(Call c)
    {
        if (c.J(0).Node is not JsonArray src) return Error("[json.exception.type_error.302] not an array");
        // Elements are deep-copied so reordering never aliases the script's source array.
        var items = src.Select(Copy).ToList()!;
        switch (c.I(1, 0))
        {
            case SortAscending: items.Sort(Compare); break;
            case SortDescending:
                items.Sort((x, y) => Compare(y, x));
                break;
            case Shuffle:
                // Fisher–Yates shuffle: each position i swaps with a random index in [0, i].
                for (int i = items.Count - 1; i > 0; i--)
                {
                    int j = Random.Shared.Next(i + 1);
                    (items[i], items[j]) = (items[j]!, items[i]!);
                }
                break;
            case Reverse: items.Reverse(); break;
            case Unique:
                // Keeps the first occurrence of each value in its original order; every item is
                // compared against every kept one, so cost grows quadratically.
                var unique = new List<JsonNode?>();
                foreach (var it in items)
                    if (!unique.Any(k => Equal(k!, it!))) unique.Add(it);
                items = unique;
                break;
            case Coalesce:
                // Returns the first non-null element; an empty or all-null array gives a JsonValue
                // wrapping null.
                return new JsonValue(items.FirstOrDefault(i => i != null));
            default:
                return JsonValue.Null;
        }
        return new JsonValue(new JsonArray(items.ToArray()));
    }

    [NwFunc("JsonArrayGetRange")]
    static object? JRange(Call c)
    {
        if (c.J(0).Node is not JsonArray src) return Error("[json.exception.type_error.302] not an array");
        var outArr = new JsonArray();
        if (src.Count == 0) return new JsonValue(outArr);
        // first is clamped into [0, Count-1], so an out-of-range start still picks an end element.
        int first = Math.Min(Math.Max(0, c.I(1, 0)), src.Count - 1);
        int last = c.I(2, 0);
        // Negative last counts from the end: with 5 elements, -1 becomes 4 and -10 becomes 0.
        if (last < 0) last = Math.Max(0, src.Count + last);
        last = Math.Min(last, src.Count - 1);
        // last equal to first-1 gives an empty array; anything lower is an error. With 5 elements,
        // first 3 and last 1 fail, while last 2 returns [].
        if (last < first - 1) return Error("vector<T> too long");
        for (int i = first; i <= last; i++) outArr.Add(Copy(src[i]));
        return new JsonValue(outArr);
    }

    // ---- set operations --------------------------------------------------------

    [NwFunc("JsonSetOp")]
    static object? JSetOp(Call c)
    {
        // The operation number sits between the two operands, in argument 1.
        if (c.J(0).Node is not JsonArray aArr || c.J(2).Node is not JsonArray bArr)
            return Error("[json.exception.type_error.302] not an array or object");
        // std::set<json>: sorted, unique elements.
        var a = Unique(aArr);
        var b = Unique(bArr);
        // Sorts copies and drops adjacent Compare-equal items, giving the sorted, duplicate-free
        // lists that Has's binary search relies on.
        static List<JsonNode?> Unique(JsonArray src)
        {
            var sorted = src.Select(Copy).ToList()!;
            sorted.Sort(Compare);
            var unique = new List<JsonNode?>();
            foreach (var it in sorted) if (unique.Count == 0 || Compare(unique[^1]!, it!) != 0) unique.Add(it);
            return unique;
        }
        static bool Has(List<JsonNode?> s, JsonNode x) => s.BinarySearch(x, Comparer<JsonNode?>.Create((p, q) => Compare(p!, q!))) >= 0;
        // Copies again so the result does not share nodes with a or b.
        static JsonValue Arr(IEnumerable<JsonNode?> xs) => new(new JsonArray(xs.Select(Copy).ToArray()!));

        // Subset tests whether every element of b is in a. Intersect and difference keep a's
        // sorted order, while union and symmetric difference are re-sorted after concatenation.
        return c.I(1, 0) switch
        {
            SetSubset => new JsonValue(System.Text.Json.Nodes.JsonValue.Create(b.All(x => Has(a, x!)))!),
            SetUnion => Arr(a.Concat(b.Where(x => !Has(a, x!))).OrderBy(x => x, Comparer<JsonNode?>.Create((p, q) => Compare(p!, q!)))),
            SetIntersect => Arr(a.Where(x => Has(b, x!))),
            SetDifference => Arr(a.Where(x => !Has(b, x!))),
            SetSymmetricDifference => Arr(a.Where(x => !Has(b, x!)).Concat(b.Where(x => !Has(a, x!))).OrderBy(x => x, Comparer<JsonNode?>.Create((p, q) => Compare(p!, q!)))),
            _ => JsonValue.Null
        };
    }
}
