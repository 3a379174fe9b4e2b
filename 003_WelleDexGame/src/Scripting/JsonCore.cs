/*
 * Reads, writes, compares and addresses JSON held as System.Text.Json nodes, with a null reference
 * standing for JSON null. Kind classifies any node, and Raw unwraps scalars so that Long, ULong,
 * Double, Bool and Str can coerce across the JsonElement and plain CLR forms; Compare, Dump and
 * Parse are all built on those accessors. Dump writes object keys in ordinal order and floats
 * through FormatDouble, so objects with the same entries give the same text whatever their
 * insertion order. Parse runs a private scanner with one character of lookahead and a recursive
 * parser that builds new nodes, reporting failures as ParseException with json.exception codes and
 * a line and column. The pointer helpers split and unescape pointer strings and walk a tree with
 * them, throwing the same exception type when a target is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static WelleDex.Aurora.Text;

namespace WelleDex.Game.Scripting;

/// <summary>
/// Helpers over the System.Text.Json DOM. A null node is <see cref="JsonKind.Null"/>; scalars are
/// <see cref="JsonValue"/>s that wrap either a <see cref="JsonElement"/> or an ordinary CLR value,
/// and <see cref="Kind"/> tells which <see cref="JsonKind"/> they stand for.
/// </summary>
public static class JsonCore
{
    /// <summary>
    /// Used for every conversion between numbers and text, so output and parsing don't depend on
    /// the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Classifies a node without converting it. A JsonElement number is Int if it fits in a long,
    /// else UInt if it fits in a ulong, else Float, so 2^63 is UInt and 2^64 is Float. A
    /// JsonElement of any other value kind counts as Null, and any unmatched CLR value (int, long,
    /// short and so on) counts as Int.
    /// </summary>
    public static JsonKind Kind(JsonNode? n) => n switch
    {
        null => JsonKind.Null,
        JsonObject => JsonKind.Object,
        JsonArray => JsonKind.Array,
        _ => n.AsValue().GetValue<object>() switch
        {
            JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } => JsonKind.Bool,
            JsonElement { ValueKind: JsonValueKind.String } => JsonKind.String,
            JsonElement { ValueKind: JsonValueKind.Number } e =>
                e.TryGetInt64(out _) ? JsonKind.Int : e.TryGetUInt64(out _) ? JsonKind.UInt : JsonKind.Float,
            JsonElement => JsonKind.Null,
            bool => JsonKind.Bool,
            string or char => JsonKind.String,
            ulong => JsonKind.UInt,
            float or double or decimal => JsonKind.Float,
            _ => JsonKind.Int
        }
    };

    /// <summary>
    /// Unwraps a scalar into a CLR bool, string, long, ulong or double, using the same number split
    /// as Kind. A wrapped CLR value is returned as it is, and a JsonElement of another kind yields
    /// 0L. The node must be a non-null value node, since it is dereferenced straight away.
    /// </summary>
    private static object? Raw(JsonNode? n)
    {
        var v = n!.AsValue().GetValue<object>();
        if (v is not JsonElement e) return v;
        return e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => e.GetString()!,
            JsonValueKind.Number => e.TryGetInt64(out var l) ? (object)l : e.TryGetUInt64(out var u) ? (object)u : e.GetDouble(),
            _ => 0L
        };
    }

    /// <summary>
    /// Coerces any scalar to a long. The cast truncates fractions (3.9 gives 3, -3.9 gives -3),
    /// true gives 1, false and every string give 0, and the remaining integer types go through
    /// Convert.ToInt64.
    /// </summary>
    public static long Long(JsonNode? n) => Raw(n) switch
    {
        ulong u => (long)u,
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        bool b => b ? 1L : 0L,
        string => 0L,
        var v => Convert.ToInt64(v, Inv)
    };

    /// <summary>
    /// A ulong is returned as it is, so values above long.MaxValue keep their magnitude. Anything
    /// else goes through Long and is cast, not clamped.
    /// </summary>
    public static ulong ULong(JsonNode? n) => Raw(n) is ulong u ? u : (ulong)Long(n);

    /// <summary>
    /// Uses the same coercion rules as Long but keeps fractions. Integer CLR values other than
    /// ulong pass through Convert.ToInt64 first and then widen to double.
    /// </summary>
    public static double Double(JsonNode? n) => Raw(n) switch
    {
        double d => d,
        float f => f,
        decimal m => (double)m,
        ulong u => u,
        bool b => b ? 1 : 0,
        string => 0,
        var v => Convert.ToInt64(v, Inv)
    };

    /// <summary>
    /// Only an actual boolean true gives true; numbers and strings, even 1 or "true", give false.
    /// </summary>
    public static bool Bool(JsonNode? n) => Raw(n) is bool b && b;

    /// <summary>
    /// A char value becomes a one-char string. Numbers and booleans give an empty string, not their
    /// text.
    /// </summary>
    public static string Str(JsonNode? n) => Raw(n) is string s ? s : Raw(n) is char c ? c.ToString() : "";

    /// <summary>
    /// Int and Float wrap a CLR long or double in a new value node; the parser uses them, so Kind
    /// sees those nodes as Int and Float.
    /// </summary>
    public static JsonNode Int(long v) => System.Text.Json.Nodes.JsonValue.Create(v)!;
    public static JsonNode Float(double v) => System.Text.Json.Nodes.JsonValue.Create(v)!;

    /// <summary>
    /// Turns text into a script byte string: every char stands for one Windows-1252 byte.
    /// Pure ASCII passes through unchanged.
    /// </summary>
    public static string FromScript(string s) =>
        s.All(c => c < 128) ? s :
            Windows1252.GetBytes(s).Aggregate(new StringBuilder(s.Length), (sb, b) => sb.Append((char)b)).ToString();

    /// <summary>
    /// Turns a script byte string back into text by decoding it as Windows-1252. Chars above U+00FF
    /// and surrogate pairs become '?'.
    /// </summary>
    public static string ToScript(string s)
    {
        // Returns the input itself when it is all ASCII, because ASCII bytes decode to the same
        // characters in Windows-1252.
        if (s.All(c => c < 128)) return s;
        var bytes = new List<byte>(s.Length);
        for (var i = 0; i < s.Length; i++)
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // A well-formed surrogate pair is one code point above U+FFFF and becomes a single
                // '?' byte; the index then skips its low half.
                bytes.Add((byte)'?');
                i++;
            }
            else
                bytes.Add(s[i] <= 0xFF ? (byte)s[i] : (byte)'?');
        // The collected bytes are decoded as one Windows-1252 sequence through the imported
        // encoding, so each char below U+0100 is read back as that code page's character for its
        // byte value.
        return Windows1252.GetString([.. bytes]);
    }

    // ---------------------------------------------------------------------
    // Comparison — numbers compare by value across Int/UInt/Float, objects
    // key-wise, arrays element-wise, and everything else by kind rank.
    // ---------------------------------------------------------------------

    private static int Rank(JsonKind k) => k switch
    {
        JsonKind.Null => 0,
        JsonKind.Bool => 1,
        JsonKind.Int or JsonKind.UInt or JsonKind.Float => 2,
        JsonKind.Object => 3,
        JsonKind.Array => 4,
        _ => 5
    };

    /// <summary>
    /// Total order used for sorting and equality, returning negative, zero or positive like
    /// CompareTo. Kinds are ranked first (null &lt; bool &lt; number &lt; object &lt; array &lt;
    /// string), then values within a rank are compared, so Int 1 and Float 1.0 give 0.
    /// </summary>
    public static int Compare(JsonNode? a, JsonNode? b)
    {
        var ka = Kind(a);
        var kb = Kind(b);
        var ra = Rank(ka);
        var rb = Rank(kb);
        // A difference in rank decides on its own, so false is less than 0 and [] is greater than
        // any object, whatever their contents.
        if (ra != rb) return ra.CompareTo(rb);
        switch (ra)
        {
            case 0: return 0;
            // false sorts before true.
            case 1: return Bool(a).CompareTo(Bool(b));
            case 2:
                // When both sides have the same integer kind they compare directly, keeping full
                // 64-bit precision.
                if (ka == JsonKind.Int && kb == JsonKind.Int) return Long(a).CompareTo(Long(b));
                if (ka == JsonKind.UInt && kb == JsonKind.UInt) return ULong(a).CompareTo(ULong(b));
                // Any float takes the double path; a signed-with-unsigned mix compares exactly as decimals.
                if (ka == JsonKind.Float || kb == JsonKind.Float) return Double(a).CompareTo(Double(b));
                // Here one side is Int and the other UInt. decimal holds both ranges exactly, so
                // Int -1 against UInt 2^63 compares -1 with 9223372036854775808 and returns a
                // negative result.
                decimal da = ka == JsonKind.Int ? Long(a) : ULong(a);
                decimal db = kb == JsonKind.Int ? Long(b) : ULong(b);
                return da.CompareTo(db);
            case 5:
                // Strings compare by UTF-16 code units, not by culture, so "B" sorts before "a".
                return string.CompareOrdinal(Str(a), Str(b));
            case 4:
            {
                // Arrays compare element by element, recursively, and the first unequal pair
                // decides. If one array is a prefix of the other, the shorter sorts first, so [1]
                // < [1,0].
                var A = (JsonArray)a!;
                var B = (JsonArray)b!;
                for (var i = 0; i < Math.Min(A.Count, B.Count); i++)
                {
                    var c = Compare(A[i], B[i]);
                    if (c != 0) return c;
                }

                return A.Count.CompareTo(B.Count);
            }
        }

        // Only objects (rank 3) reach this point. Entries are paired in sorted key order, and each
        // key is compared before its value, so {"a":2} is greater than {"a":1,"b":0} because the
        // first values already differ.
        var oa = Sorted((JsonObject)a!).ToList();
        var ob = Sorted((JsonObject)b!).ToList();
        for (var i = 0; i < Math.Min(oa.Count, ob.Count); i++)
        {
            var c = string.CompareOrdinal(oa[i].Key, ob[i].Key);
            if (c != 0) return c;
            c = Compare(oa[i].Value, ob[i].Value);
            if (c != 0) return c;
        }

        // When every shared position is equal, the object with fewer keys sorts first.
        return oa.Count.CompareTo(ob.Count);
    }

    public static bool Equal(JsonNode? a, JsonNode? b)
    {
        // NaN compares "equal" in the value order, but is never equal to anything.
        if (Kind(a) == JsonKind.Float && double.IsNaN(Double(a)) ||
            Kind(b) == JsonKind.Float && double.IsNaN(Double(b))) return false;
        // Otherwise equality means Compare returns zero. So numbers of different kinds can be
        // equal (Int 2 equals Float 2.0), and objects are equal whatever their key insertion
        // order.
        return Compare(a, b) == 0;
    }

    /// <summary>Entries in ascending ordinal key order.</summary>
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Sorted(JsonObject o) =>
        o.OrderBy(kv => kv.Key, StringComparer.Ordinal);

    // ---------------------------------------------------------------------
    // Serialisation — keys sorted, floats in shortest round-trip digits,
    // compact unless an indent is given.
    // ---------------------------------------------------------------------

    public static string Dump(JsonNode? n, int indent = -1)
    {
        // A negative indent, the default, gives compact output. With indent 2, {"b":1,"a":[]} gets
        // one line per entry, indented two spaces, with key a before b and the empty array kept as
        // [].
        var sb = new StringBuilder();
        Write(sb, n, indent, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Recursive writer; depth counts the enclosing containers and only affects indentation. A
    /// container writes a comma before each later element and then the line break, so when
    /// indenting, each element starts its own line and the closing bracket sits on a line at the
    /// parent depth.
    /// </summary>
    private static void Write(StringBuilder sb, JsonNode? n, int indent, int depth)
    {
        switch (Kind(n))
        {
            case JsonKind.Null: sb.Append("null"); break;
            case JsonKind.Bool: sb.Append(Bool(n) ? "true" : "false"); break;
            case JsonKind.Int: sb.Append(Long(n).ToString(Inv)); break;
            case JsonKind.UInt: sb.Append(ULong(n).ToString(Inv)); break;
            case JsonKind.Float:
            {
                sb.Append(FormatDouble(Double(n)));
                break;
            }
            case JsonKind.String: WriteString(sb, Str(n)); break;
            case JsonKind.Array:
            {
                var a = (JsonArray)n!;
                // Empty arrays and objects are written as [] and {} even when indenting, so no
                // blank line appears inside them.
                if (a.Count == 0)
                {
                    sb.Append("[]");
                    break;
                }

                sb.Append('[');
                for (var i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    Write(sb, a[i], indent, depth + 1);
                }

                NewLine(sb, indent, depth);
                sb.Append(']');
                break;
            }
            default:
            {
                var o = (JsonObject)n!;
                if (o.Count == 0)
                {
                    sb.Append("{}");
                    break;
                }

                sb.Append('{');
                var first = true;
                // Keys are written in ordinal order, so two objects with the same entries added in
                // a different order dump to identical text.
                foreach (var kv in Sorted(o))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    WriteString(sb, kv.Key);
                    // Indented output puts a space after the colon; compact output has no
                    // whitespace at all.
                    sb.Append(indent >= 0 ? ": " : ":");
                    Write(sb, kv.Value, indent, depth + 1);
                }

                NewLine(sb, indent, depth);
                sb.Append('}');
                break;
            }
        }
    }

    /// <summary>
    /// Does nothing in compact mode. Otherwise it breaks the line and adds indent*depth spaces, so
    /// indent 0 gives line breaks with no indentation.
    /// </summary>
    private static void NewLine(StringBuilder sb, int indent, int depth)
    {
        if (indent < 0) return;
        sb.Append('\n').Append(' ', indent * depth);
    }

    // The usual short escapes, and \uXXXX for every other control character and everything
    // outside printable ASCII.
    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    // Works one UTF-16 unit at a time, so a character above U+FFFF comes out as
                    // two escapes for its surrogate halves. DEL (0x7F) is escaped too, with
                    // lower-case hex digits, while '/' is written as it is.
                    if (c < 0x20 || c >= 0x7F) sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                    else sb.Append(c);
                    break;
            }

        sb.Append('"');
    }

    /// <summary>
    /// The shortest digit string that round-trips, in fixed notation for moderate exponents and
    /// e-notation otherwise. NaN and infinities are written as null.
    /// </summary>
    public static string FormatDouble(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        // Zero is handled apart because the digit walk below needs a nonzero digit. The sign bit
        // separates -0.0 from 0.0, which == treats as equal.
        if (d == 0) return BitConverter.DoubleToInt64Bits(d) < 0 ? "-0.0" : "0.0";
        // The sign is dropped here and added back later. "R" gives a round-trip digit string,
        // possibly with an E exponent such as "1.5E+20".
        var r = Math.Abs(d).ToString("R", Inv);
        var ex = 0;
        var exPart = r.IndexOf('E');
        var s = r;
        if (exPart >= 0)
        {
            // Splits the mantissa from the exponent, so "1.5E+20" becomes s = "1.5" and ex = 20.
            ex = int.Parse(r[(exPart + 1)..], Inv);
            s = r[..exPart];
        }

        // Reduces the number to a digit string and a point position, where value = 0.digits ×
        // 10^point. For "0.001" this gives digits "0001" and point 1; stripping three leading
        // zeros then gives digits "1" and point -2.
        var dot = s.IndexOf('.');
        var digits = dot < 0 ? s : s.Remove(dot, 1);
        var point = dot < 0 ? s.Length : dot;
        var lead = 0;
        while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
        // Trailing zeros are dropped from the digits but point is left alone. So 100 becomes
        // digits "1" with point 3, and the zeros are added back below where the layout needs them.
        digits = digits[lead..].TrimEnd('0');
        point -= lead;
        var n = digits.Length;
        // The E exponent shifts the point, so "1.5E+20" ends with digits "15" and point 21.
        point += ex;
        var sb = new StringBuilder();
        if (d < 0) sb.Append('-');
        // Four layouts. Whole numbers up to 15 digits get zero padding and ".0" (100 gives
        // "100.0"). A point inside the digits splits them (12.5). Small magnitudes with point
        // -3..0 get leading zeros (0.001). Everything else, such as 1.5e20 with point 21, uses
        // scientific form.
        if (n <= point && point <= 15) sb.Append(digits).Append('0', point - n).Append(".0");
        else if (0 < point && point <= 15) sb.Append(digits, 0, point).Append('.').Append(digits, point, n - point);
        else if (-4 < point && point <= 0) sb.Append("0.").Append('0', -point).Append(digits);
        else
        {
            // One digit goes before the point. The exponent is point - 1, with an explicit sign
            // and at least two digits, so 1.5e20 becomes "1.5e+20" and 1e-5 (point -4) becomes
            // "1e-05".
            sb.Append(digits[0]);
            if (n > 1) sb.Append('.').Append(digits, 1, n - 1);
            var exp = point - 1;
            sb.Append('e').Append(exp < 0 ? '-' : '+').Append(Math.Abs(exp).ToString(Math.Abs(exp) < 10 ? "00" : "0", Inv));
        }

        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // Parsing — recursive descent, with diagnostics in the json.exception
    // message format.
    // ---------------------------------------------------------------------

    public static JsonNode? Parse(string text) => new Parser(text).ParseDocument();

    /// <summary>
    /// Raised for malformed JSON text and for pointer syntax and lookup failures. Its message
    /// carries a json.exception code in square brackets.
    /// </summary>
    public sealed class ParseException(string message) : Exception(message);

    /// <summary>
    /// Token kinds the scanner reports. ParseError keeps its detail in the parser's _error field,
    /// and Uninitialized, used as the expected kind, means no expectation is printed.
    /// </summary>
    private enum Tok
    {
        Uninitialized,
        True,
        False,
        Null,
        String,
        Number,
        BeginArray,
        BeginObject,
        EndArray,
        EndObject,
        NameSeparator,
        ValueSeparator,
        ParseError,
        EndOfInput,
        // Never returned by the scanner — only used as the "expected" kind in diagnostics
        LiteralOrValue
    }

    /// <summary>
    /// Single-use scanner and parser over one string. Next reads tokens on demand, leaving the kind
    /// in _last and the payload in _buffer (string content) or _number, so Value must read that
    /// payload before advancing. Line and column are tracked only for error messages.
    /// </summary>
    private sealed class Parser(string s)
    {
        /// <summary>
        /// ASCII names of the 32 control characters, indexed by code 0..31, used in the message for
        /// a raw control character.
        /// </summary>
        private static readonly string[] ControlNames =
        [
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT",
            "FF", "CR", "SO", "SI", "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB",
            "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US"
        ];

        /// <summary>
        /// _pos indexes the last character read and starts before the text; _current holds that
        /// character, or -1 once the end has been passed.
        /// </summary>
        private int _pos = -1;
        private int _current = -1;
        private int _line;
        private int _col;
        /// <summary>
        /// Set by Unget so that the next Get returns _current again instead of advancing; this
        /// gives one character of pushback only.
        /// </summary>
        private bool _ungot;
        /// <summary>
        /// _tokenString collects the raw characters of the current token for error messages, while
        /// _buffer holds decoded string content or the normalised number text.
        /// </summary>
        private readonly StringBuilder _tokenString = new();
        private readonly StringBuilder _buffer = new();
        private Tok _last;
        private JsonNode? _number;
        /// <summary>
        /// Detail of the last scanner failure, read by Error when _last is ParseError.
        /// </summary>
        private string _error = "";

        /// <summary>
        /// Returns the next character as an int, or -1 at the end, and every further call also
        /// gives -1. A line feed starts a new line at column 0, so the first character on a line is
        /// at column 1.
        /// </summary>
        private int Get()
        {
            _col++;
            // When a character was pushed back, this returns it again and clears the flag; the
            // tuple clears the flag and yields _current in one expression.
            _current = _ungot ? (_ungot = false, _current).Item2 : (++_pos < s.Length ? s[_pos] : -1);
            if (_current != -1) _tokenString.Append((char)_current);
            if (_current != '\n') return _current;
            _line++;
            _col = 0;
            return _current;
        }

        /// <summary>
        /// Pushes back the last character read. It steps the column back one and drops that
        /// character from _tokenString, so it isn't recorded twice when Get returns it again.
        /// </summary>
        private void Unget()
        {
            _ungot = true;
            if (_col == 0) { if (_line > 0) _line--; }
            else _col--;
            if (_current != -1 && _tokenString.Length > 0) _tokenString.Length--;
        }

        /// <summary>
        /// Starts a new string or number token. The buffers are emptied, but the character just
        /// read (the opening quote or first digit) stays in _tokenString so diagnostics show the
        /// whole token.
        /// </summary>
        private void Reset()
        {
            _buffer.Clear();
            _tokenString.Clear();
            if (_current != -1) _tokenString.Append((char)_current);
        }

        /// <summary>
        /// Records the message and returns ParseError, so scanner methods can report failure as a
        /// token; Value then turns it into an exception through Error.
        /// </summary>
        private Tok Fail(string message)
        {
            _error = message;
            return Tok.ParseError;
        }

        /// <summary>
        /// Skips JSON whitespace (tab, LF, CR, space) and dispatches on the first character;
        /// literals, strings and numbers read the rest of their characters themselves.
        /// </summary>
        private Tok Scan()
        {
            do
            {
                Get();
            } while (_current is 9 or 10 or 13 or 32);

            switch (_current)
            {
                case '[': return Tok.BeginArray;
                case ']': return Tok.EndArray;
                case '{': return Tok.BeginObject;
                case '}': return Tok.EndObject;
                case ':': return Tok.NameSeparator;
                case ',': return Tok.ValueSeparator;
                case 't': return Literal("true", Tok.True);
                case 'f': return Literal("false", Tok.False);
                case 'n': return Literal("null", Tok.Null);
                case '"': return ScanString();
                // A number must start with '-' or a digit; a leading '+' or '.' falls to the
                // default case as an invalid literal.
                case '-' or (>= '0' and <= '9'): return ScanNumber();
                case -1: return Tok.EndOfInput;
                default: return Fail("invalid literal");
            }
        }

        /// <summary>
        /// Scan has already read the first letter, so matching starts at index 1. "nul" at the end
        /// of the text fails because -1 never equals 'l'.
        /// </summary>
        private Tok Literal(string word, Tok t)
        {
            for (var i = 1; i < word.Length; i++)
                if (Get() != word[i])
                    return Fail("invalid literal");
            return t;
        }

        /// <summary>
        /// Reads exactly four hex digits of either case and returns 0..0xFFFF, or -1 at the first
        /// other character or at the end; "00e9" gives 233.
        /// </summary>
        private int Hex4()
        {
            var v = 0;
            for (var i = 0; i < 4; i++)
            {
                var c = Get();
                var d = c is >= '0' and <= '9' ? c - '0' :
                    c is >= 'a' and <= 'f' ? c - 'a' + 10 :
                    c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
                if (d < 0) return -1;
                v = v * 16 + d;
            }

            return v;
        }

        /// <summary>
        /// Called with the opening quote already read; decoded content goes to _buffer, and the
        /// closing quote ends the token. Characters other than escapes and raw controls, including
        /// non-ASCII text, are copied unchanged.
        /// </summary>
        private Tok ScanString()
        {
            Reset();
            for (;;)
            {
                var c = Get();
                switch (c)
                {
                    case -1: return Fail("invalid string: missing closing quote");
                    case '"': return Tok.String;
                    case '\\':
                        switch (Get())
                        {
                            case '"': _buffer.Append('"'); break;
                            case '\\': _buffer.Append('\\'); break;
                            case '/': _buffer.Append('/'); break;
                            case 'b': _buffer.Append('\b'); break;
                            case 'f': _buffer.Append('\f'); break;
                            case 'n': _buffer.Append('\n'); break;
                            case 'r': _buffer.Append('\r'); break;
                            case 't': _buffer.Append('\t'); break;
                            case 'u':
                            {
                                var u = Hex4();
                                if (u < 0) return Fail("invalid string: '\\u' must be followed by 4 hex digits");
                                if (u is >= 0xD800 and <= 0xDBFF)
                                {
                                    if (Get() != '\\' || Get() != 'u')
                                        return Fail("invalid string: surrogate U+D800..U+DBFF must be followed by U+DC00..U+DFFF");
                                    var lo = Hex4();
                                    if (lo < 0) return Fail("invalid string: '\\u' must be followed by 4 hex digits");
                                    if (lo is < 0xDC00 or > 0xDFFF)
                                        return Fail("invalid string: surrogate U+D800..U+DBFF must be followed by U+DC00..U+DFFF");
                                    _buffer.Append((char)u).Append((char)lo);
                                }
                                else if (u is >= 0xDC00 and <= 0xDFFF)
                                {
                                    // A low-surrogate escape on its own is rejected.
                                    return Fail("invalid string: surrogate U+DC00..U+DFFF must follow U+D800..U+DBFF");
                                }
                                else
                                {
                                    _buffer.Append((char)u);
                                }

                                break;
                            }
                            default: return Fail("invalid string: forbidden character after backslash");
                        }

                        break;
                    default:
                        if (c < 0x20)
                        {
                            var hex = c.ToString("X4", Inv);
                            string escaped = c switch
                            {
                                '\b' => "\\b",
                                '\t' => "\\t",
                                '\n' => "\\n",
                                '\f' => "\\f",
                                '\r' => "\\r",
                                _ => ""
                            };
                            return Fail($"invalid string: control character U+{hex} ({ControlNames[c]}) must be escaped to \\u{hex}" +
                                        (escaped.Length > 0 ? " or " + escaped : ""));
                        }

                        _buffer.Append((char)c);
                        break;
                }
            }
        }

        /// <summary>
        /// Checks the JSON number grammar while copying the number into _buffer, with the exponent
        /// letter written as 'e', then picks a node type. A leading '0' ends the integer part, so
        /// "01" scans as the number 0 followed by a separate token, which the parser then rejects.
        /// </summary>
        private Tok ScanNumber()
        {
            Reset();
            _buffer.Append((char)_current);

            var isFloat = false;
            var c = _current;
            if (c == '-')
            {
                c = Get();
                if (c is < '0' or > '9') return Fail("invalid number; expected digit after '-'");
                _buffer.Append((char)c);
            }

            if (c == '0')
            {
                c = Get();
            }
            else
            {
                while ((c = Get()) is >= '0' and <= '9') _buffer.Append((char)c);
            }

            if (c == '.')
            {
                isFloat = true;
                _buffer.Append('.');
                c = Get();
                if (c is < '0' or > '9') return Fail("invalid number; expected digit after '.'");
                _buffer.Append((char)c);
                while ((c = Get()) is >= '0' and <= '9') _buffer.Append((char)c);
            }

            if (c is 'E' or 'e')
            {
                isFloat = true;
                _buffer.Append('e');
                c = Get();
                if (c is '+' or '-')
                {
                    _buffer.Append((char)c);
                    c = Get();
                    if (c is < '0' or > '9') return Fail("invalid number; expected digit after exponent sign");
                }
                else if (c is < '0' or > '9')
                {
                    return Fail("invalid number; expected '+', '-', or digit after exponent");
                }

                do
                {
                    _buffer.Append((char)c);
                } while ((c = Get()) is >= '0' and <= '9');
            }

            // The character that ended the number isn't part of it, so it is pushed back for the
            // next Scan.
            Unget();
            var text = _buffer.ToString();
            if (!isFloat)
            {
                // Integers without a fraction or exponent: non-negative ones that fit in a ulong
                // become UInt above long.MaxValue and Int otherwise, and negative ones become Int
                // if they fit in a long; "-0" becomes Int 0.
                if (text[0] != '-' && ulong.TryParse(text, NumberStyles.None, Inv, out var u))
                {
                    _number = u > long.MaxValue ? System.Text.Json.Nodes.JsonValue.Create(u)! : Int((long)u);
                    return Tok.Number;
                }

                if (long.TryParse(text, NumberStyles.AllowLeadingSign, Inv, out var l))
                {
                    _number = Int(l);
                    return Tok.Number;
                }
            }

            // Fractions, exponents and integers outside both integer ranges become doubles, so
            // "18446744073709551616" (2^64) is a Float. An infinite result is rejected in Value.
            _number = Float(double.Parse(text, NumberStyles.Float, Inv));
            return Tok.Number;
        }

        /// <summary>
        /// Renders the raw token for messages, replacing control characters with &lt;U+XXXX&gt;, so
        /// a newline shows as &lt;U+000A&gt;.
        /// </summary>
        private string TokenString()
        {
            var sb = new StringBuilder();
            foreach (var c in _tokenString.ToString())
                if (c <= 0x1F) sb.Append("<U+").Append(((int)c).ToString("X4", Inv)).Append('>');
                else sb.Append(c);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the exception for the token in _last. A scanner failure reports its message and
        /// the raw token text; any other token is reported as unexpected, followed by the expected
        /// kind if one is given. The line is shown 1-based and the column as Get counts it.
        /// </summary>
        private ParseException Error(string context, Tok expected)
        {
            var msg = "syntax error while parsing " + context + " - ";
            msg += _last == Tok.ParseError ? _error + "; last read: '" + TokenString() + "'" : "unexpected " + TokenName(_last);
            if (expected != Tok.Uninitialized) msg += "; expected " + TokenName(expected);
            return new ParseException($"[json.exception.parse_error.101] parse error at line {_line + 1}, column {_col}: {msg}");
        }

        /// <summary>
        /// Every token read goes through here, so _last always holds the latest kind for Value and
        /// Error.
        /// </summary>
        private Tok Next() => _last = Scan();

        /// <summary>
        /// Exactly one value must fill the text, apart from whitespace. Empty text fails as an
        /// unexpected end of input, and "1 2" fails with end of input expected.
        /// </summary>
        public JsonNode? ParseDocument()
        {
            Next();
            var value = Value();
            if (Next() != Tok.EndOfInput) throw Error("value", Tok.EndOfInput);
            return value;
        }

        /// <summary>
        /// Parses one value whose first token is already in _last and leaves _last on its final
        /// token, so callers call Next afterwards. JSON null comes back as a null node.
        /// </summary>
        private JsonNode? Value()
        {
            switch (_last)
            {
                case Tok.BeginObject:
                {
                    var o = new JsonObject();
                    // An immediate '}' gives an empty object; otherwise each pass reads a key, a
                    // colon, a value and then ',' or '}'.
                    if (Next() == Tok.EndObject) return o;
                    for (;;)
                    {
                        if (_last != Tok.String) throw Error("object key", Tok.String);
                        // The key is taken from _buffer before Next, since scanning the next
                        // string would overwrite it.
                        var key = _buffer.ToString();
                        if (Next() != Tok.NameSeparator) throw Error("object separator", Tok.NameSeparator);
                        Next();
                        // A repeated key overwrites the earlier entry, so the last value wins.
                        o[key] = Value();
                        Next();
                        // After a comma the loop expects a key, so a trailing comma, as in
                        // {"a":1,}, fails at the object key check.
                        if (_last == Tok.ValueSeparator) Next();
                        else if (_last == Tok.EndObject) return o;
                        else throw Error("object", Tok.EndObject);
                    }
                }
                case Tok.BeginArray:
                {
                    var a = new JsonArray();
                    // After a comma, Value is called on the next token, so [1,] fails because ']'
                    // cannot start a value.
                    if (Next() == Tok.EndArray) return a;
                    for (;;)
                    {
                        a.Add(Value());
                        Next();
                        if (_last == Tok.ValueSeparator) Next();
                        else if (_last == Tok.EndArray) return a;
                        else throw Error("array", Tok.EndArray);
                    }
                }
                case Tok.True: return System.Text.Json.Nodes.JsonValue.Create(true);
                case Tok.False: return System.Text.Json.Nodes.JsonValue.Create(false);
                case Tok.Null: return null;
                case Tok.String: return System.Text.Json.Nodes.JsonValue.Create(_buffer.ToString());
                case Tok.Number:
                    // A number too large for a double arrives as infinity and is reported as an
                    // out_of_range error quoting the raw text.
                    if (JsonCore.Kind(_number) == JsonKind.Float && double.IsInfinity(JsonCore.Double(_number)))
                        throw new ParseException($"[json.exception.out_of_range.406] number overflow parsing '{_tokenString}'");
                    return _number;
                // Scanner failures are reported with no expected kind; any other token that cannot
                // start a value lists '[', '{' or a literal as expected.
                case Tok.ParseError: throw Error("value", Tok.Uninitialized);
                default: throw Error("value", Tok.LiteralOrValue);
            }
        }
    }

    private static string TokenName(Tok t) => t switch
    {
        Tok.True => "true literal",
        Tok.False => "false literal",
        Tok.Null => "null literal",
        Tok.String => "string literal",
        Tok.Number => "number literal",
        Tok.BeginArray => "'['",
        Tok.BeginObject => "'{'",
        Tok.EndArray => "']'",
        Tok.EndObject => "'}'",
        Tok.NameSeparator => "':'",
        Tok.ValueSeparator => "','",
        Tok.ParseError => "<parse error>",
        Tok.EndOfInput => "end of input",
        Tok.LiteralOrValue => "'[', '{', or a literal",
        _ => "<uninitialized>"
    };

    // ---------------------------------------------------------------------
    // JSON pointers (RFC 6901).
    // ---------------------------------------------------------------------

    public static List<string> ParsePointer(string pointer)
    {
        var tokens = new List<string>();
        // An empty pointer gives no tokens and refers to the whole document, while "/" gives one
        // empty token.
        if (pointer.Length == 0) return tokens;
        if (pointer[0] != '/') throw new ParseException("[json.exception.parse_error.107] parse error at byte 1: JSON pointer must be empty or begin with '/' - was: '" + pointer + "'");
        foreach (var t in pointer[1..].Split('/'))
        {
            // Every '~' must be followed by '0' or '1'; this is checked before unescaping.
            for (var i = 0; i < t.Length; i++)
                if (t[i] == '~' && (i + 1 == t.Length || t[i + 1] is not ('0' or '1')))
                    throw new ParseException("[json.exception.parse_error.108] parse error: escape character '~' must be followed with '0' or '1'");
            // "~1" is replaced before "~0", so "~01" becomes "~1" rather than "/". For example,
            // "/a~1b/~0" gives the tokens "a/b" and "~".
            tokens.Add(t.Replace("~1", "/").Replace("~0", "~"));
        }

        return tokens;
    }

    /// <summary>
    /// Reverses the unescaping in ParsePointer. '~' is escaped first so the '~' that "~1"
    /// introduces isn't escaped again; "a/b" gives "a~1b".
    /// </summary>
    public static string EscapeToken(string key) => key.Replace("~", "~0").Replace("/", "~1");

    /// <summary>
    /// Accepts only plain decimal digits with no leading zero. "01" raises error 106, while "",
    /// "-1" and "1a" raise 109; the leading-zero check runs first, so "0a" reports 106.
    /// </summary>
    public static int ArrayIndex(string token)
    {
        if (token.Length > 1 && token[0] == '0') throw new ParseException("[json.exception.parse_error.106] parse error: array index '" + token + "' must not begin with '0'");
        if (token.Length == 0 || token[0] is < '0' or > '9' || !token.All(char.IsAsciiDigit))
            throw new ParseException("[json.exception.parse_error.109] parse error: array index '" + token + "' is not a number");
        // Values above int.MaxValue, including ones too long for a ulong, are clamped to
        // int.MaxValue, so At reports them as out of range instead of failing here.
        return ulong.TryParse(token, NumberStyles.None, Inv, out var u) && u <= int.MaxValue ? (int)u : int.MaxValue;
    }

    /// <summary>Resolves the first <paramref name="count"/> tokens, raising out_of_range errors for missing keys and indices.</summary>
    public static JsonNode? At(JsonNode? root, List<string> tokens, int count)
    {
        // Walks from root one token at a time. A count of 0 returns root itself, and count must
        // not exceed tokens.Count.
        var cur = root;
        for (var i = 0; i < count; i++)
        {
            var key = tokens[i];
            switch (cur)
            {
                case JsonObject o:
                    // The key must exist; a key that is present with a null value resolves to
                    // null.
                    if (!o.TryGetPropertyValue(key, out var ov))
                        throw new ParseException("[json.exception.out_of_range.403] key '" + key + "' not found");
                    cur = ov;
                    break;
                case JsonArray a:
                {
                    // '-' names the position after the last element, which never exists when
                    // reading, so it is rejected with the current length in the message.
                    if (key == "-")
                        throw new ParseException($"[json.exception.out_of_range.402] array index '-' ({a.Count}) is out of range");
                    var idx = ArrayIndex(key);
                    if (idx >= a.Count)
                        throw new ParseException($"[json.exception.out_of_range.401] array index {idx} is out of range");
                    cur = a[idx];
                    break;
                }
                default:
                    // Tokens cannot pass through a scalar or a null node, so "/a/b" on {"a":1}
                    // fails here with token "b".
                    throw new ParseException("[json.exception.out_of_range.404] unresolved reference token '" + key + "'");
            }
        }

        return cur;
    }
}
