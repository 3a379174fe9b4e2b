/*
 * Exposes JSON handling to scripts: each NwFunc method reads its arguments from a Call and returns
 * a JsonValue wrapping a System.Text.Json node, or a plain int, float or string. Failures do not
 * throw out to the script. They return a JsonValue with a null node whose Error holds the message,
 * which JsonGetError reads back. Non-inplace editors deep-copy the source and return a new
 * wrapper, leaving the caller's value as it was. The Inplace variants edit the source node itself,
 * and on failure they reset that same source to null and attach the error. Strings that cross the
 * script boundary pass through JsonCore.FromScript or JsonCore.ToScript.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Scripting.Functions
{
    /// <summary>JSON value, parse/dump and the full JsonX family.</summary>
    static class JsonFunctions
    {
        /// <summary>
        /// Codes returned by JsonGetType. Int and UInt nodes both map to TypeInteger through the
        /// default branch of TypeOf.
        /// </summary>
        const int TypeNull = 0, TypeObject = 1, TypeArray = 2, TypeString = 3,
                  TypeInteger = 4, TypeFloat = 5, TypeBool = 6;

        /// <summary>
        /// These texts go into JsonValue.Error. JsonObjectGet appends " or key not found" to
        /// NotAnObject, and JsonPointer uses its own messages.
        /// </summary>
        public const string NotAnObject = "[json.exception.type_error.302] not an object";
        public const string NotAnArray = "[json.exception.type_error.302] not an array";
        public const string NotAnArrayOrObject = "[json.exception.type_error.302] not an array or object";
        public const string OutOfRange = "[json.exception.out_of_range.401] index out of range";

        // ---- value model (shared with JsonParse/JsonDump) ---------------

        /// <summary>Invalid input yields JSON null carrying the parse error.</summary>
        public static JsonValue Parse(string text)
        {
            // Only JsonCore.ParseException is turned into an error value; any other exception
            // still propagates to the caller.
            try { return new JsonValue(JsonCore.Parse(text)); }
            catch (JsonCore.ParseException e) { return new JsonValue(null) { Error = e.Message }; }
        }

        /// <summary>Parses a script string.</summary>
        public static JsonValue ParseScript(string text) => Parse(JsonCore.FromScript(text));

        /// <summary>Compact dump of the value.</summary>
        public static string Dump(JsonValue v) => JsonCore.Dump(v.Node, -1);

        /// <summary>Structural equality.</summary>
        public static bool DeepEquals(JsonValue a, JsonValue b) =>
            JsonCore.Equal(a?.Node, b?.Node);

        /// <summary>Independent deep copy.</summary>
        public static JsonNode Copy(JsonNode n) => n?.DeepClone();

        static JsonValue Wrap(JsonNode n) => new JsonValue(n);
        /// <summary>
        /// The error result used by the non-inplace functions: it has a null node and carries the
        /// message, and no existing value is altered.
        /// </summary>
        public static JsonValue Error(string message) => new JsonValue(null) { Error = message };

        /// <summary>
        /// Any kind not listed here, including Int and UInt, falls to TypeInteger.
        /// </summary>
        static int TypeOf(JsonNode n)
        {
            switch (JsonCore.Kind(n))
            {
                case JsonKind.Null: return TypeNull;
                case JsonKind.Object: return TypeObject;
                case JsonKind.Array: return TypeArray;
                case JsonKind.String: return TypeString;
                case JsonKind.Bool: return TypeBool;
                case JsonKind.Float: return TypeFloat;
                default: return TypeInteger;
            }
        }

        /// <summary>The target becomes null carrying the message.</summary>
        static object Fail(JsonValue target, string message)
        {
            // Used only by the Inplace functions. It clears the caller's shared node before
            // storing the error, and returns null so the script sees a void result.
            target.Node = null;
            target.Error = message;
            return null;
        }

        // ---- value and parse --------------------------------------------

        [NwFunc("JsonParse")]
        static object JParse(Call c) => ParseScript(c.S(0));

        /// <summary>
        /// The indent argument defaults to -1, the same compact form that Dump produces.
        /// </summary>
        [NwFunc("JsonDump")]
        static object JDump(Call c) => JsonCore.Dump(c.J(0).Node, c.I(1, -1));

        /// <summary>
        /// The optional argument becomes the Error text, so JsonGetError returns it for this null.
        /// </summary>
        [NwFunc("JsonNull")]
        static object JNull(Call c) => new JsonValue(null) { Error = c.S(0) };

        [NwFunc("JsonObject")]
        static object JObject(Call c) => Wrap(new JsonObject());

        [NwFunc("JsonArray")]
        static object JArray(Call c) => Wrap(new JsonArray());

        [NwFunc("JsonString")]
        static object JString(Call c) => Wrap(System.Text.Json.Nodes.JsonValue.Create(JsonCore.FromScript(c.S(0))));

        [NwFunc("JsonInt")]
        static object JInt(Call c) => Wrap(JsonCore.Int(c.I(0, 0)));

        [NwFunc("JsonFloat")]
        static object JFloat(Call c) => Wrap(JsonCore.Float(c.F(0, 0f)));

        /// <summary>
        /// Any non-zero integer counts as true; for example, 5 produces true and 0 produces false.
        /// </summary>
        [NwFunc("JsonBool")]
        static object JBool(Call c) => Wrap(System.Text.Json.Nodes.JsonValue.Create(c.I(0, 0) != 0));

        [NwFunc("JsonGetType")]
        static object JType(Call c) => TypeOf(c.J(0).Node);

        /// <summary>Empty string on success.</summary>
        [NwFunc("JsonGetError")]
        static object JError(Call c) => JsonCore.ToScript(c.J(0).Error);

        // ---- accessors --------------------------------------------------

        // Array size, object member count, 1 for scalars, 0 for null.
        [NwFunc("JsonGetLength")]
        static object JLength(Call c)
        {
            switch (c.J(0).Node)
            {
                case null: return 0;
                case JsonObject o: return o.Count;
                case JsonArray a: return a.Count;
                default: return 1;
            }
        }

        // Strings are unwrapped; anything else yields "".
        [NwFunc("JsonGetString")]
        static object JGetString(Call c) =>
            JsonCore.Kind(c.J(0).Node) == JsonKind.String
                ? JsonCore.ToScript(JsonCore.Str(c.J(0).Node)) : "";

        // Out-of-range doubles yield int.MinValue; strings and composites convert to 0.
        [NwFunc("JsonGetInt")]
        static object JGetInt(Call c)
        {
            var n = c.J(0).Node;
            switch (JsonCore.Kind(n))
            {
                case JsonKind.Int:
                case JsonKind.UInt:
                case JsonKind.Bool: return (int)JsonCore.Long(n);
                case JsonKind.Float:
                    double d = JsonCore.Double(n);
                    // Accepts doubles strictly between -2147483649 and 2147483648, then truncates.
                    // For example, 2147483647.9 gives 2147483647, while 2147483648.0 gives
                    // int.MinValue. NaN fails both comparisons and also gives int.MinValue.
                    return d > int.MinValue - 1.0 && d < int.MaxValue + 1.0
                        ? (int)d : int.MinValue; // Infinity -> INT_MIN
                default: return 0;
            }
        }

        // Strings and composites convert to 0; booleans to 1 or 0.
        [NwFunc("JsonGetFloat")]
        static object JGetFloat(Call c)
        {
            var n = c.J(0).Node;
            switch (JsonCore.Kind(n))
            {
                case JsonKind.Int: return (float)JsonCore.Long(n);
                // UInt values are read as ulong, so those above long.MaxValue keep their sign and
                // magnitude, though float loses precision.
                case JsonKind.UInt: return (float)JsonCore.ULong(n);
                case JsonKind.Float: return (float)JsonCore.Double(n);
                case JsonKind.Bool: return JsonCore.Bool(n) ? 1f : 0f;
                default: return 0f;
            }
        }

        // Keys in sorted order.
        [NwFunc("JsonObjectKeys")]
        static object JKeys(Call c)
        {
            var o = c.J(0).Node as JsonObject;
            if (o == null) return Error(NotAnObject);
            var arr = new JsonArray();
            // Each key becomes a JSON string element, in the order that JsonCore.Sorted yields.
            foreach (var kv in JsonCore.Sorted(o)) arr.Add(System.Text.Json.Nodes.JsonValue.Create(kv.Key));
            return Wrap(arr);
        }

        [NwFunc("JsonObjectGet")]
        static object JObjGet(Call c)
        {
            var o = c.J(0).Node as JsonObject;
            // The result is a deep copy, so later edits to it cannot reach the source. A key whose
            // value is JSON null yields a null node with no error, while a missing key yields the
            // error.
            return o != null && o.TryGetPropertyValue(JsonCore.FromScript(c.S(1)), out var v)
                ? Wrap(Copy(v))
                : Error(NotAnObject + " or key not found");
        }

        [NwFunc("JsonObjectSet")]
        static object JObjSet(Call c)
        {
            // Copying before the type test leaves the caller's object untouched. The stored value
            // is copied too, so the two values share no nodes.
            if (!(Copy(c.J(0).Node) is JsonObject o)) return Error(NotAnObject);
            o[JsonCore.FromScript(c.S(1))] = Copy(c.J(2).Node);
            return Wrap(o);
        }

        [NwFunc("JsonObjectDel")]
        static object JObjDel(Call c)
        {
            if (!(Copy(c.J(0).Node) is JsonObject o)) return Error(NotAnObject);
            // Removing a key that does not exist changes nothing, and the unchanged copy is
            // returned.
            o.Remove(JsonCore.FromScript(c.S(1)));
            return Wrap(o);
        }

        [NwFunc("JsonArrayGet")]
        static object JArrGet(Call c)
        {
            var a = c.J(0).Node as JsonArray;
            if (a == null) return Error(NotAnArray);
            // Valid indexes run from 0 to Count-1; an empty array rejects every index.
            return c.I(1) < 0 || c.I(1) >= a.Count ? Error(OutOfRange) : Wrap(Copy(a[c.I(1)]));
        }

        [NwFunc("JsonArraySet")]
        static object JArrSet(Call c)
        {
            if (!(Copy(c.J(0).Node) is JsonArray a)) return Error(NotAnArray);
            if (c.I(1) < 0 || c.I(1) >= a.Count) return Error(OutOfRange);
            a[c.I(1)] = Copy(c.J(2).Node);
            return Wrap(a);
        }

        // pos -1 appends (the default), 0..Count-1 inserts before that index.
        [NwFunc("JsonArrayInsert")]
        static object JArrInsert(Call c)
        {
            if (!(Copy(c.J(0).Node) is JsonArray a)) return Error(NotAnArray);
            // pos equal to Count is rejected, so appending needs -1. For example, with 3 elements,
            // pos 3 gives OutOfRange and pos 2 inserts before the last element.
            int pos = c.I(2, -1);
            if (pos == -1) a.Add(Copy(c.J(1).Node));
            else if (pos < -1 || pos >= a.Count) return Error(OutOfRange);
            else a.Insert(pos, Copy(c.J(1).Node));
            return Wrap(a);
        }

        [NwFunc("JsonArrayDel")]
        static object JArrDel(Call c)
        {
            if (!(Copy(c.J(0).Node) is JsonArray a)) return Error(NotAnArray);
            if (c.I(1) < 0 || c.I(1) >= a.Count) return Error(OutOfRange);
            a.RemoveAt(c.I(1));
            return Wrap(a);
        }

        // Inplace variants write through the source value; the result is void.

        [NwFunc("JsonObjectSetInplace")]
        static object ObjSetInplace(Call c)
        {
            var src = c.J(0);
            // The edit goes to the node the caller's value holds, so other holders of the same
            // JsonValue see it. A type mismatch nulls the source through Fail.
            if (!(src.Node is JsonObject o)) return Fail(src, NotAnObject);
            o[JsonCore.FromScript(c.S(1))] = Copy(c.J(2).Node);
            return null;
        }

        [NwFunc("JsonObjectDelInplace")]
        static object ObjDelInplace(Call c)
        {
            var src = c.J(0);
            if (!(src.Node is JsonObject o)) return Fail(src, NotAnObject);
            o.Remove(JsonCore.FromScript(c.S(1)));
            return null;
        }

        [NwFunc("JsonArrayInsertInplace")]
        static object ArrInsertInplace(Call c)
        {
            var src = c.J(0);
            if (!(src.Node is JsonArray a)) return Fail(src, NotAnArray);
            int pos = c.I(2, -1);
            // The value is copied before the range check. A bad pos discards that copy and nulls
            // the source.
            var val = Copy(c.J(1).Node);
            if (pos == -1) a.Add(val);
            else if (pos < -1 || pos >= a.Count) return Fail(src, OutOfRange);
            else a.Insert(pos, val);
            return null;
        }

        [NwFunc("JsonArraySetInplace")]
        static object ArrSetInplace(Call c)
        {
            var src = c.J(0);
            if (!(src.Node is JsonArray a)) return Fail(src, NotAnArray);
            if (c.I(1) < 0 || c.I(1) >= a.Count) return Fail(src, OutOfRange);
            a[c.I(1)] = Copy(c.J(2).Node);
            return null;
        }

        [NwFunc("JsonArrayDelInplace")]
        static object ArrDelInplace(Call c)
        {
            var src = c.J(0);
            if (!(src.Node is JsonArray a)) return Fail(src, NotAnArray);
            if (c.I(1) < 0 || c.I(1) >= a.Count) return Fail(src, OutOfRange);
            a.RemoveAt(c.I(1));
            return null;
        }

        [NwFunc("JsonFind")]
        static object JFind(Call c)
        {
            var needle = c.J(1).Node;
            // nth is the zero-based count of matches to skip. cond values 1 to 4 compare each
            // element with the needle using JsonCore.Compare, and any other cond, including the
            // default 0, tests equality. For example, [5,1,7,1] with needle 1, nth 1 and cond 0
            // returns index 3.
            int nth = c.I(2, 0), cond = c.I(3, 0);
            bool Match(JsonNode v)
            {
                int cmp = JsonCore.Compare(v, needle);
                switch (cond)
                {
                    case 1: return cmp < 0;
                    case 2: return cmp <= 0;
                    case 3: return cmp > 0;
                    case 4: return cmp >= 0;
                    default: return JsonCore.Equal(v, needle);
                }
            }
            // Array matches yield their index, object matches their key;
            // other values are an error.
            switch (c.J(0).Node)
            {
                case JsonArray arr:
                    for (int i = 0; i < arr.Count; i++)
                        if (Match(arr[i]) && nth-- == 0) return Wrap(JsonCore.Int(i));
                    // Finding fewer than nth+1 matches gives a plain JSON null with no error
                    // message.
                    return JsonValue.Null;
                case JsonObject obj:
                    // Objects are scanned in JsonCore.Sorted order, which fixes what nth counts
                    // across keys.
                    foreach (var kv in JsonCore.Sorted(obj))
                        if (Match(kv.Value) && nth-- == 0) return Wrap(System.Text.Json.Nodes.JsonValue.Create(kv.Key));
                    return JsonValue.Null;
                default:
                    return Error(NotAnArrayOrObject);
            }
        }

        // RFC 7396 merge patch.
        internal static JsonNode Merge(JsonNode target, JsonNode patch)
        {
            // A patch that is not an object replaces the target outright. A target that is not an
            // object is treated as an empty object.
            if (!(patch is JsonObject p)) return Copy(patch);
            var result = Copy(target) as JsonObject ?? new JsonObject();
            foreach (var kv in p)
            {
                // A JSON null in the patch is a null JsonNode here, and it deletes the key from
                // the result.
                if (kv.Value == null) result.Remove(kv.Key);
                else
                {
                    JsonNode cur;
                    // Recursion merges nested objects. For example, target {"a":{"b":1,"c":2}}
                    // with patch {"a":{"c":null,"d":3}} gives {"a":{"b":1,"d":3}}.
                    result[kv.Key] = Merge(result.TryGetPropertyValue(kv.Key, out cur) ? cur : null, kv.Value);
                }
            }
            return result;
        }

        [NwFunc("JsonMerge")]
        static object JMerge(Call c) => Wrap(Merge(c.J(0).Node, c.J(1).Node));

        [NwFunc("JsonPointer")]
        static object JPointer(Call c)
        {
            List<string> tokens;
            // A malformed pointer string returns the parser's own message.
            try { tokens = JsonCore.ParsePointer(JsonCore.FromScript(c.S(1))); }
            catch (JsonCore.ParseException e) { return Error(e.Message); }
            // The pointer is resolved through all of its tokens. A ParseException during
            // resolution is reported as "value not found", and a found value is returned as a deep
            // copy.
            try { return Wrap(Copy(JsonCore.At(c.J(0).Node, tokens, tokens.Count))); }
            catch (JsonCore.ParseException) { return Error("value not found"); }
        }
    }
}
