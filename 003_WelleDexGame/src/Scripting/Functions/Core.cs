/*
 * Implements the core script built-ins: logging, string and number conversion, string slicing,
 * math, dice, vectors and unit conversions. Arguments are read from Call by position and a boxed
 * result is returned. Several conversions reproduce C-runtime and x86 behaviour. FormatFixed
 * builds fixed-point text from the float's exact binary value, the parsers take only the longest
 * valid leading prefix, and FloatToIntX86 and LengthSquaredFtz mimic hardware edge cases. Strings
 * forwards regex calls to StdRegex and turns its errors into a JSON error or an empty string.
 */
using System.Numerics;
using WelleDex.Game.Nwnx.Plugins;
namespace WelleDex.Game.Scripting.Functions;

public static partial class CoreFunctions
{
    /// <summary>The engine's libc <c>rand() % n</c>: a RAND_MAX of 32767, so n of 0 yields 0 and a negative n leaves at most 32767 possible values.</summary>
    [NwFunc("Random")]
    static object Random(Call c) => Random15Mod(c.I(0));

    /// <summary>
    /// Draws 0..32767, then takes the remainder with the sign of n. For n=6 and r=32767 the result
    /// is 1. For n=-6 the result lies in -5..0. The long cast keeps -n valid for int.MinValue.
    /// </summary>
    public static int Random15Mod(int n) { long r = System.Random.Shared.Next(32768); return n == 0 ? 0 : (int)(n > 0 ? r % n : -(r % -(long)n)); }

    [NwFunc("PrintString")]            static object PrintString(Call c) { c.Host.Log($"[script] {c.S(0)}"); return null!; }
    [NwFunc("PrintInteger")]           static object PrintInteger(Call c) { c.Host.Log($"[script] {c.I(0)}"); return null!; }
    /// <summary>
    /// The defaults are a width of 18 and 9 decimals, passed through the same formatter as
    /// FloatToString.
    /// </summary>
    [NwFunc("PrintFloat")]             static object PrintFloat(Call c) { c.Host.Log($"[script] {FloatToString(c.F(0), c.I(1, 18), c.I(2, 9))}"); return null!; }
    [NwFunc("PrintObject")]            static object PrintObject(Call c) { c.Host.Log($"[script] {c.O(0):x}"); return null!; }

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    [NwFunc("PrintVector")]
    static object PrintVector(Call c)
    {
        var v = c.V(0);
        c.Host.Log($"[script] {(c.I(1) != 0 ? "PRINTVECTOR:" : "")}({v.X.ToString(Inv)}, {v.Y.ToString(Inv)}, {v.Z.ToString(Inv)})");
        return null!;
    }

    [NwFunc("WriteTimestampedLogEntry")]
    static object Log(Call c) { c.Host.Log($"[log {DateTime.Now:HH:mm:ss}] {c.S(0)}"); return null!; }

    /// <summary>
    /// Indexed by the decimal count, so it must cover 0 through 9, matching the clamp in
    /// FloatToString.
    /// </summary>
    static readonly ulong[] Pow10 = [1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000];
    [NwFunc("IntToString")]
    static object IntToString(Call c) => c.I(0).ToString(Inv);

    [NwFunc("FloatToString")]
    static object FloatToStringF(Call c) => FloatToString(c.F(0), c.I(1, 18), c.I(2, 9));

    /// <summary>nwn_FloatToString: a width wider than the text right-aligns it (pads the left).</summary>
    public static string FloatToString(float f, int width, int decimals)
    {
        // A width at or below the text length, including a negative one, adds no padding.
        decimals = Math.Clamp(decimals, 0, 9); width = Math.Min(width, 18);
        int bits = BitConverter.SingleToInt32Bits(f);
        string s = float.IsNaN(f)
            ? bits switch { -4194304 => "-nan(ind)", < 0 => "-nan", _ => "nan" }
            : float.IsInfinity(f) ? (f < 0 ? "-inf" : "inf") : FormatFixed(f, decimals);
        return width > s.Length ? s.PadLeft(width) : s;
    }

    /// <summary>glibc's rounded fixed notation for a float's exact binary value up to 9 decimals.</summary>
    static string FormatFixed(float f, int decimals)
    {
        int bits = BitConverter.SingleToInt32Bits(f);
        int biased = (bits >> 23) & 0xFF;
        ulong mant = (uint)bits & 0x7FFFFF;
        // Subnormals use biased exponent 1 without the implicit bit, so mant*2^exp stays exact for
        // every finite float.
        if (biased != 0) mant |= 0x800000; else biased = 1;
        int exp = biased - 150; // the value is mant*2^exp (mant up to 24 bits, exp not below -149)
        string digits;
        // With exp at most 104 and a 24-bit mantissa, the shift stays inside 128 bits.
        if (exp >= 0) digits = ((UInt128)mant << exp).ToString(Inv) + new string('0', decimals);
        else
        {
            int shift = -exp;
            // Scaling by 10^decimals before shifting keeps the fraction digits. The largest
            // product, 2^24 times 10^9, fits in a ulong.
            ulong scaled = mant * Pow10[decimals];
            ulong q = shift < 64 ? scaled >> shift : 0;
            // Worked example: 0.5f has mant 8388608 and exp -24. With 2 decimals, scaled is
            // 838860800, q is 50 and the remainder is 0. The result is "050", which becomes
            // "0.50".
            if (shift < 64 && ((ulong)scaled & ((1UL << shift) - 1)) >= (1UL << (shift - 1))) q++; // half away from 0
            digits = q.ToString(Inv).PadLeft(decimals + 1, '0');
        }
        if (decimals > 0) digits = digits[..^decimals] + "." + digits[^decimals..];
        // The sign comes from the bit pattern, so -0.0f prints with a leading minus.
        return bits < 0 ? "-" + digits : digits;
    }

    [NwFunc("StringToInt")]
    static object StringToInt(Call c) => NwnxTweaks.Of(c.World).StringToIntBaseToAuto
        ? NwnxTweaks.StringToIntAuto(c.S(0))
        : ParseLeadingInt(c.S(0));

    [NwFunc("StringToFloat")]
    static object StringToFloat(Call c) => ParseLeadingFloat(c.S(0));

    /// <summary>C isspace: the six C-locale whitespace characters.</summary>
    static bool IsCSpace(char ch) => ch is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';

    /// <summary>Leading whitespace and a + or - sign, then decimal digits; the value saturates at the 32-bit range.</summary>
    public static int ParseLeadingInt(string s)
    {
        int i = 0;
        while (i < s.Length && IsCSpace(s[i])) i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) neg = s[i++] == '-';
        long v = 0;
        while (i < s.Length && s[i] is >= '0' and <= '9') v = Math.Min(v * 10 + s[i++] - '0', 1L << 32);
        return (int)Math.Clamp(neg ? -v : v, int.MinValue, int.MaxValue);
    }

    /// <summary>The NaN returned for a parsed "nan": the bit pattern 0x7FFFFFFF.</summary>
    static readonly float ParsedNaN = BitConverter.Int32BitsToSingle(int.MaxValue);

    /// <summary>strtod: leading whitespace, a + or - sign, inf/nan spelled any case, a 0x hex significand, or the longest decimal prefix.</summary>
    public static float ParseLeadingFloat(string s)
    {
        int i = 0;
        while (i < s.Length && IsCSpace(s[i])) i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) neg = s[i++] == '-';
        var span = s.AsSpan(i);
        double v;
        if (span.StartsWith("inf", StringComparison.OrdinalIgnoreCase)) v = double.PositiveInfinity;
        else if (span.StartsWith("nan", StringComparison.OrdinalIgnoreCase)) return neg ? -ParsedNaN : ParsedNaN;
        else if (span.Length > 2 && span[0] == '0' && (span[1] | 32) == 'x' && (IsHex(span[2]) || (span[2] == '.' && span.Length > 3 && IsHex(span[3])))) v = ParseHexFloat(span[2..]);
        else
        {
            int j = 0, digits = 0;
            while (j < span.Length && char.IsAsciiDigit(span[j])) { j++; digits++; }
            if (j < span.Length && span[j] == '.')
            {
                j++;
                while (j < span.Length && char.IsAsciiDigit(span[j])) { j++; digits++; }
            }
            // Text with no digits, such as "", "-" or ".", yields 0.
            if (digits == 0) return 0;
            if (j < span.Length && (span[j] | 32) == 'e')
            {
                int k = j + 1;
                if (k < span.Length && (span[k] == '+' || span[k] == '-')) k++;
                // The exponent is consumed only when digits follow it: "2.5e+3x" gives 2500, but
                // "1e" gives 1.
                if (k < span.Length && char.IsAsciiDigit(span[k]))
                {
                    while (k < span.Length && char.IsAsciiDigit(span[k])) k++;
                    j = k;
                }
            }
            v = double.Parse(span[..j], System.Globalization.NumberStyles.Float, Inv);
        }
        // Parsing happens in double and the result is narrowed to float once, after the sign is
        // applied.
        return (float)(neg ? -v : v);
    }

    static bool IsHex(char ch) => char.IsAsciiHexDigit(ch);

    [NwFunc("IntToFloat")]
    static object IntToFloat(Call c) => (float)c.I(0);

    [NwFunc("FloatToInt")]
    static object FloatToInt(Call c) => FloatToIntX86(c.F(0));

    /// <summary>The cvttss2si helper: truncation toward zero, or the x86 integer-indefinite for an out-of-range value.</summary>
    public static int FloatToIntX86(float f) => f >= -2147483648.0f && f < 2147483648.0f ? (int)f : int.MinValue;

    [NwFunc("IntToHexString")]
    static object IntToHex(Call c) => $"0x{c.I(0):x8}";

    [NwFunc("HexStringToInt")]
    static object HexToInt(Call c)
    {
        var s = c.S(0).Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // Accepts at most eight hex digits after an optional 0x, read as a two's-complement bit
        // pattern, so FFFFFFFF gives -1. Any parse failure gives 0.
        return int.TryParse(s, System.Globalization.NumberStyles.HexNumber, Inv, out var v) ? v : 0;
    }

    [NwFunc("ObjectToString")]
    static object ObjectToString(Call c) => c.O(0).ToString("x", Inv);

    [NwFunc("StringToObject")]
    static object StringToObject(Call c)
    {
        // Returns the parsed id only if the world currently holds that object; otherwise it
        // returns the fixed fallback id 0x7F000000.
        return uint.TryParse(c.S(0), System.Globalization.NumberStyles.HexNumber, Inv, out var v) && c.World.Get(v) is not null
            ? v : 0x7F000000u;
    }

    [NwFunc("GetStringLength")]   static object Len(Call c) => c.S(0).Length;

    [NwFunc("GetStringUpperCase")]
    static object Upper(Call c) => string.Create(c.S(0).Length, c.S(0), static (d, s) =>
    {
        // Only ASCII letters change case; every other character is copied unchanged. Lower uses
        // the same rule.
        for (int i = 0; i < s.Length; i++) d[i] = s[i] is >= 'a' and <= 'z' ? (char)(s[i] - 32) : s[i];
    });

    [NwFunc("GetStringLowerCase")]
    static object Lower(Call c) => string.Create(c.S(0).Length, c.S(0), static (d, s) =>
    {
        for (int i = 0; i < s.Length; i++) d[i] = s[i] is >= 'A' and <= 'Z' ? (char)(s[i] + 32) : s[i];
    });

    [NwFunc("GetStringRight")]
    static object Right(Call c) { var s = c.S(0); int n = Math.Clamp(c.I(1), 0, s.Length); return s[(s.Length - n)..]; }

    [NwFunc("GetStringLeft")]
    static object Left(Call c) { var s = c.S(0); return s[..Math.Clamp(c.I(1), 0, s.Length)]; }

    /// <summary>
    /// An insert position outside 0..length returns the original string unchanged.
    /// </summary>
    [NwFunc("InsertString")]
    static object Insert(Call c) { var s = c.S(0); int at = c.I(2); return at < 0 || at > s.Length ? s : s.Insert(at, c.S(1)); }

    [NwFunc("GetSubString")]
    static object Sub(Call c)
    {
        var s = c.S(0); int start = c.I(1), count = c.I(2);
        if (start < 0 || start >= s.Length || count == 0) return "";
        // A negative count takes the rest of the string; a positive one is clipped to the
        // remaining length.
        return count < 0 ? s[start..] : s.Substring(start, Math.Min(count, s.Length - start));
    }

    [NwFunc("FindSubString")]
    static object Find(Call c)
    {
        var s = c.S(0); int start = c.I(2);
        // A start equal to the length is allowed and yields -1 from IndexOf; an empty needle
        // always yields -1.
        if (start < 0 || start > s.Length || c.S(1).Length == 0) return -1;
        return s.IndexOf(c.S(1), start, StringComparison.Ordinal);
    }

    [NwFunc("GetStringByStrRef")]
    static object StrRef(Call c)
    {
        var custom = c.World.TlkStringOverridden(c.I(0));
        // Override text wins. Only when it is empty and the positive strref has bit 0x1000000 set
        // is a BadStrRef marker returned.
        return custom.Length == 0 && c.I(0) > 0 && (c.I(0) & 0x1000000) != 0 ? $"BadStrRef({c.I(0)})" : custom;
    }

    [NwFunc("RegExpMatch")]
    static object RegexMatch(Call c) => Strings.RegexMatch(c);

    [NwFunc("RegExpIterate")]
    static object RegexIterate(Call c) => Strings.RegexIterate(c);

    [NwFunc("RegExpReplace")]
    static object RegexReplace(Call c) => Strings.RegexReplace(c);

    [NwFunc("GetRandomUUID")]     static object Uuid(Call c) => Guid.NewGuid().ToString();
    [NwFunc("GetTickCount")]      static object Tick(Call c) => Environment.TickCount;
    [NwFunc("GetMicrosecondCounter")]
    static object Micros(Call c)
        { var s = System.Diagnostics.Stopwatch.GetTimestamp(); var f = System.Diagnostics.Stopwatch.Frequency; return (int)(s / f * 1_000_000 + s % f * 1_000_000 / f); }
    [NwFunc("GetUnixTime")]       static object Unix(Call c) => (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [NwFunc("GetStringColorRGB")]
    static object Rgb(Call c) => $"<c{(char)Math.Clamp(c.I(0), 1, 255)}{(char)Math.Clamp(c.I(1), 1, 255)}{(char)Math.Clamp(c.I(2), 1, 255)}>";

    [NwFunc("GetSmallLetterIcon")] static object Icon(Call c) => "";

    [NwFunc("abs")]   static object Abs(Call c) => c.I(0) < 0 ? -c.I(0) : c.I(0);
    [NwFunc("fabs")]  static object FAbs(Call c) => MathF.Abs(c.F(0));
    [NwFunc("sqrt")]  static object Sqrt(Call c) => c.F(0) >= 0 ? MathF.Sqrt(c.F(0)) : 0f;
    [NwFunc("pow")]   static object Pow(Call c) => c.F(0) == 0 && c.F(1) < 0 ? 0f : MathF.Pow(c.F(0), c.F(1));
    [NwFunc("log")]   static object Log10(Call c) => c.F(0) > 0 ? MathF.Log(c.F(0)) : 0f;
    [NwFunc("cos")]   static object Cos(Call c) => (float)Math.Cos(Radians(c.F(0)));
    [NwFunc("sin")]   static object Sin(Call c) => (float)Math.Sin(Radians(c.F(0)));
    [NwFunc("tan")]   static object Tan(Call c) => (float)Math.Tan(Radians(c.F(0)));
    [NwFunc("acos")]  static object Acos(Call c) => c.F(0) is >= -1f and <= 1f ? MathF.Acos(c.F(0)) * 180 / MathF.PI : 0f;
    [NwFunc("asin")]  static object Asin(Call c) => c.F(0) is >= -1f and <= 1f ? MathF.Asin(c.F(0)) * 180 / MathF.PI : 0f;
    [NwFunc("atan")]  static object Atan(Call c) => MathF.Atan(c.F(0)) * 180 / MathF.PI;
    /// <summary>The nwscript math functions work in degrees: the VM converts to radians as a double, by the single-precision factor.</summary>
    public static double Radians(float degrees) => degrees * (double)(MathF.PI / 180f);

    /// <summary>
    /// A die count below 1 still rolls once; each roll is 1..sides.
    /// </summary>
    static int Dice(int sides, int n) { int t = 0; for (int i = 0; i < Math.Max(1, n); i++) t += System.Random.Shared.Next(sides) + 1; return t; }
    [NwFunc("d2")]   static object D2(Call c) => Dice(2, c.I(0, 1));
    [NwFunc("d3")]   static object D3(Call c) => Dice(3, c.I(0, 1));
    [NwFunc("d4")]   static object D4(Call c) => Dice(4, c.I(0, 1));
    [NwFunc("d6")]   static object D6(Call c) => Dice(6, c.I(0, 1));
    [NwFunc("d8")]   static object D8(Call c) => Dice(8, c.I(0, 1));
    [NwFunc("d10")]  static object D10(Call c) => Dice(10, c.I(0, 1));
    [NwFunc("d12")]  static object D12(Call c) => Dice(12, c.I(0, 1));
    [NwFunc("d20")]  static object D20(Call c) => Dice(20, c.I(0, 1));
    [NwFunc("d100")] static object D100(Call c) => Dice(100, c.I(0, 1));

    [NwFunc("Vector")]            static object Vector(Call c) => new Vector3(c.F(0), c.F(1), c.F(2));
    [NwFunc("VectorMagnitude")]   static object Magnitude(Call c) => MathF.Sqrt(LengthSquaredFtz(c.V(0)));

    [NwFunc("VectorNormalize")]
    static object Normalize(Call c) => NormalizeVector(c.V(0));

    /// <summary>Normalize divides by the length: the zero vector passes through, and the engine's DAZ|FTZ flushes
    /// a subnormal squared length to zero.</summary>
    public static Vector3 NormalizeVector(Vector3 v)
        => v == Vector3.Zero ? v : v * (1f / MathF.Sqrt(LengthSquaredFtz(v)));

    /// <summary>x*x+y*y+z*z under the engine's FTZ: a subnormal sum flushes to zero.</summary>
    static float LengthSquaredFtz(Vector3 v)
    {
        float s = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
        // Any sum below the smallest normal single is flushed to zero.
        return s < 1.1754944E-38f ? 0f : s;
    }

    [NwFunc("VectorToAngle")]
    static object ToAngle(Call c) { var v = c.V(0); float a = MathF.Atan2(v.Y, v.X) * 180 / MathF.PI; return v.Y < 0 ? a + 360 : a; }

    [NwFunc("AngleToVector")]
    static object AngleToVector(Call c) { float r = c.F(0) * MathF.PI / 180; return new Vector3(MathF.Cos(r), MathF.Sin(r), 0f); }

    /// <summary>The engine's DoFacing: the cosine, then the sine, then the angle built from those two singles.</summary>
    public static float NormalizeFacing(float degrees)
    {
        var r = Radians(degrees);
        float cos = (float)Math.Cos(r);
        float sin = (float)Math.Sin(r);
        double a = Math.Atan2(sin, cos) * (180 / Math.PI);
        // Rebuilding the angle from the rounded sine and cosine folds any input into 0..360; 450
        // degrees comes back as about 90.
        return sin < 0 ? (float)(a + 360) : (float)a;
    }

    [NwFunc("feet")]   static object Feet(Call c) => c.F(0) * 0.3048f;
    [NwFunc("yards")]  static object Yards(Call c) => c.F(0) * 0.9144f;
    [NwFunc("RoundsToSeconds")]  static object Rounds(Call c) => c.I(0) * 6f;
    [NwFunc("TurnsToSeconds")]   static object Turns(Call c) => c.I(0) * 60f;
    [NwFunc("HoursToSeconds")]
    static object Hours(Call c) => c.I(0) * c.World.Clock.MinutesPerHour * 60f;
}

internal static class Strings
{
    static System.Text.Json.Nodes.JsonArray Array(List<string> items)
        => new(items.Select(x => System.Text.Json.Nodes.JsonValue.Create(JsonCore.FromScript(x))).ToArray());

    public static object RegexMatch(Call c)
    {
        // StdRegex errors become a JSON error value rather than escaping into the script.
        try { return new JsonValue(Array(StdRegex.Match(c.S(0), c.S(1), c.I(2), c.I(3)))); }
        catch (StdRegex.RegexError ex) { return JsonFunctions.Error(ex.Message); }
    }

    public static object RegexIterate(Call c)
    {
        // Each match becomes a nested array inside one outer JSON array.
        try { return new JsonValue(new System.Text.Json.Nodes.JsonArray(
            StdRegex.Iterate(c.S(0), c.S(1), c.I(2), c.I(3)).Select(x => (System.Text.Json.Nodes.JsonNode)Array(x)).ToArray())); }
        catch (StdRegex.RegexError ex) { return JsonFunctions.Error(ex.Message); }
    }

    public static object RegexReplace(Call c)
    {
        // On a regex error, replace returns an empty string instead of a JSON error.
        try { return StdRegex.Replace(c.S(0), c.S(1), c.S(2), c.I(3), c.I(4)); }
        catch (StdRegex.RegexError) { return ""; }
    }
}
