using System.Text;
using static WelleDex.Aurora.Text;

namespace WelleDex.Client.UI.Kit;

/// <summary>Converts NWN's in-game text colour codes to something Godot will render.</summary>
/// <remarks>
/// NWN strings use <c>&lt;cRGB&gt;</c> ... <c>&lt;/c&gt;</c>, with each of R, G and B a single
/// character whose byte in the game's codepage is that channel's value.
/// Godot's <c>RichTextLabel</c> is BBCode, which has none, so turning the codes into
/// <c>[color=#rrggbb]</c> is the whole of it. Everything else in the string is data and is
/// left untouched.
/// </remarks>
public static class NwnText
{
    // The game's own codepage (Windows-1252), per byte - see WelleDex.Aurora.Text.Windows1252
    // for why this is not .NET's.
    private static int ByteOf(char c) => c <= 255 ? c : Windows1252.GetBytes([c]) is { Length: 1 } b ? b[0] : 255;

    /// <summary>True when <paramref name="s"/> has a <c>&lt;cRGB&gt;</c> token starting at <paramref name="i"/>.</summary>
    private static bool IsToken(string s, int i)
        => i + 5 < s.Length && s[i] == '<' && (s[i + 1] == 'c' || s[i + 1] == 'C') && s[i + 5] == '>';

    /// <summary>The string with every colour code removed - for code that wants a plain value.</summary>
    public static string Strip(string s)
    {
        // With no '<' there can be no code, so the same string is returned.
        if (s.IndexOf('<') < 0)
        {
            return s;
        }
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (IsToken(s, i))
            {
                // 5 here plus the loop's ++ skips all six chars of the token.
                i += 5;
                continue;
            }
            if (string.CompareOrdinal(s, i, "</c>", 0, 4) == 0 || string.CompareOrdinal(s, i, "</C>", 0, 4) == 0)
            {
                // 3 plus the loop's ++ skips "</c>". Only the all-lower and upper-C spellings
                // match.
                i += 3;
                continue;
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Convert for display. <paramref name="baseColor"/> wraps the whole result in one colour,
    /// for talk that NWN renders in the speaker's colour with embedded codes inside it.
    /// </summary>
    public static string ToBbcode(string s, string? baseColor = null)
    {
        var sb = new StringBuilder(s.Length + 32);
        if (baseColor is not null)
        {
            sb.Append("[color=").Append(baseColor).Append(']');
        }

        // Open counts codes not yet closed. A stray "</c>" with none open is dropped, so it can
        // never close baseColor.
        int open = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (IsToken(s, i))
            {
                // Each channel is one character; its byte in the game's codepage is the value.
                sb.Append($"[color=#{ByteOf(s[i + 2]):x2}{ByteOf(s[i + 3]):x2}{ByteOf(s[i + 4]):x2}]");
                open++;
                i += 5;
                continue;
            }
            if (string.CompareOrdinal(s, i, "</c>", 0, 4) == 0 || string.CompareOrdinal(s, i, "</C>", 0, 4) == 0)
            {
                if (open > 0)
                {
                    sb.Append("[/color]");
                    open--;
                }
                i += 3;
                continue;
            }
            // "[" opens a BBCode tag, and our text is not markup: escape it.
            if (s[i] == '[')
            {
                // [lb] is the BBCode escape for a literal '['.
                sb.Append("[lb]");
                continue;
            }
            sb.Append(s[i]);
        }

        // An unclosed code would otherwise colour every line that follows it.
        while (open-- > 0)
        {
            sb.Append("[/color]");
        }
        if (baseColor is not null)
        {
            sb.Append("[/color]");
        }
        return sb.ToString();
    }
}
