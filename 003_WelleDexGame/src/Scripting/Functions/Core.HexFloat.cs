namespace WelleDex.Game.Scripting.Functions;

public static partial class CoreFunctions
{
    /// <summary>
    /// strtod's hexadecimal form after the "0x": hex digits with an optional '.' fraction, then an
    /// optional binary exponent "p[+-]digits" (taken only when a digit follows). The longest such
    /// prefix is read and the rest ignored, so "1.8p1" gives 3 and "Ag" gives 10.
    /// </summary>
    static double ParseHexFloat(ReadOnlySpan<char> s)
    {
        ulong mantissa = 0;
        // The power of two the mantissa is scaled by: each fraction digit taken lowers it by 4,
        // each integer digit dropped once the mantissa is full raises it by 4.
        long exp = 0;
        int i = 0;
        bool fraction = false;
        for (; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '.' && !fraction) { fraction = true; continue; }
            if (!IsHex(ch)) break;
            if (mantissa < 1UL << 59)
            {
                mantissa = mantissa << 4 | (uint)HexValue(ch);
                if (fraction) exp -= 4;
            }
            else if (!fraction) exp += 4;
        }
        if (i < s.Length && (s[i] | 32) == 'p')
        {
            int k = i + 1;
            bool neg = false;
            if (k < s.Length && (s[k] == '+' || s[k] == '-')) neg = s[k++] == '-';
            if (k < s.Length && char.IsAsciiDigit(s[k]))
            {
                long e = 0;
                // Saturates well past the double range, so a huge exponent still gives 0 or infinity.
                while (k < s.Length && char.IsAsciiDigit(s[k])) e = Math.Min(e * 10 + s[k++] - '0', 1L << 20);
                exp += neg ? -e : e;
            }
        }
        return Math.ScaleB(mantissa, (int)Math.Clamp(exp, -1L << 21, 1L << 21));
    }

    static int HexValue(char ch) => ch <= '9' ? ch - '0' : (ch | 32) - 'a' + 10;
}
