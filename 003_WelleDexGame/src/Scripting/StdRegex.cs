/*
 * Translates patterns in a POSIX-style backslash-group dialect or an ECMAScript-style dialect into
 * .NET regex syntax, then compiles and caches them. The results serve to return a first match,
 * every match, or a formatted replacement. Each public entry point calls Compile, which keys a
 * shared cache on pattern, syntax and the match flags that change the translated text, and then
 * walks matches through the Matches iterator. Groups turns one match into a string list, and
 * Format expands a replacement template for each match. The nested Translator makes one
 * left-to-right pass over the pattern, with a cursor and output buffer that its helpers advance in
 * turn, and reports how many capturing groups it emitted.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace WelleDex.Game.Scripting;

/// <summary>
/// Emulates POSIX basic/extended and ECMAScript-style regular expression matching,
/// iteration and replacement on top of .NET <see cref="Regex"/>.
/// </summary>
/// <remarks>
/// <para>
/// BRE is backslash-dialect POSIX regex: <c>\(...\)</c> groups, <c>\{n,m\}</c> intervals,
/// <c>*</c> treated literally at start or after an anchor, and unescaped <c>+ ? | { }</c> are
/// literal. Bracket expressions support POSIX character classes and single-character
/// collating elements.
/// </para>
/// </remarks>
public static class StdRegex
{
    /// <summary>
    /// Syntax flag that adds RegexOptions.IgnoreCase when compiling.
    /// </summary>
    private const int Icase = 0x0020;
    /// <summary>
    /// Syntax flag that makes Groups return only the full match, with no capture groups.
    /// </summary>
    private const int NoSubs = 0x0040;

    // Match flags.
    private const int NotBol = 0x01;
    /// <summary>
    /// NotBol (above) and NotEol swap ^ and $ for lookarounds on a line feed, so the input's own
    /// start and end no longer count as line boundaries.
    /// </summary>
    private const int NotEol = 0x02;
    /// <summary>
    /// NotBow and NotEow change the ECMA \b translation so that a boundary needs a real non-word
    /// character before, or after, the word.
    /// </summary>
    private const int NotBow = 0x04;
    private const int NotEow = 0x08;
    /// <summary>
    /// Makes Matches skip zero-width matches.
    /// </summary>
    private const int NotNull = 0x20;

    // Iteration and replace flags.
    private const int Continuous = 0x0040;
    /// <summary>
    /// Inside Compile this is folded into NotBol and NotBow before translation.
    /// </summary>
    private const int PrevAvail = 0x0080;
    /// <summary>
    /// Selects the &amp; and \n template dialect in Format instead of the $ dialect.
    /// </summary>
    private const int FormatSed = 0x0100;
    /// <summary>
    /// Drops the unmatched text, so Replace returns only the expanded templates joined together.
    /// </summary>
    private const int FormatNoCopy = 0x0200;
    private const int FormatFirstOnly = 0x0400;

    /// <summary>
    /// Shared across threads and guarded by locking the dictionary itself; the key holds only the
    /// flags that change the translated expression.
    /// </summary>
    private static readonly Dictionary<(string Pattern, int Syntax, int Flags), Compiled> _cache = new();

    /// <summary>
    /// Returns the full match followed by each capture group, or an
    /// empty list when the pattern does not match anywhere within <paramref name="input"/>.
    /// </summary>
    public static List<string> Match(string pattern, string input, int syntax, int flags)
    {
        var c = Compile(pattern, syntax, flags);
        // Only the first match from the iterator is used; the loop returns on its first pass.
        foreach (var m in Matches(c, input, flags))
            return Groups(c, m, syntax);
        return [];
    }

    /// <summary>
    /// Every non-overlapping match's group list, in order.
    /// </summary>
    public static List<List<string>> Iterate(string pattern, string input, int syntax, int flags)
    {
        var c = Compile(pattern, syntax, flags);
        // Each match is converted eagerly, so the whole input is scanned before this returns.
        return Matches(c, input, flags).Select(m => Groups(c, m, syntax)).ToList();
    }

    /// <summary>
    /// Replaces matches using an ECMAScript-style (<c>$n</c>, <c>$&amp;</c>, <c>$`</c>, <c>$'</c>, <c>$$</c>)
    /// or sed-style (<c>&amp;</c>, <c>\n</c>) format string.
    /// </summary>
    public static string Replace(string pattern, string input, string format, int syntax, int flags)
    {
        var c = Compile(pattern, syntax, flags);
        var sb = new StringBuilder();
        // End of the last replaced match, which is where the next span of untouched text starts.
        int prev = 0;
        // Example: pattern a, input banana and format [$&] give b[a]n[a]n[a]; with FormatFirstOnly
        // the result is b[a]nana, and with FormatNoCopy it is [a][a][a].
        foreach (var m in Matches(c, input, flags))
        {
            if ((flags & FormatNoCopy) == 0)
                sb.Append(input, prev, m.Index - prev);
            Format(sb, m, c.Groups, input, format, (flags & FormatSed) != 0);
            prev = m.Index + m.Length;
            if ((flags & FormatFirstOnly) != 0)
                break;
        }
        // Copies the tail after the last match, or the whole input when nothing matched.
        if ((flags & FormatNoCopy) == 0)
            sb.Append(input, prev, input.Length - prev);
        return sb.ToString();
    }

    private static Compiled Compile(string pattern, int syntax, int match)
    {
        // Format and NotNull bits are masked out because they act only during iteration and
        // replacement, so those calls share one compiled entry.
        var key = (pattern, syntax, match & (NotBol | NotEol | NotBow | NotEow | Continuous | PrevAvail));
        // The lock covers only the lookup and the insert; two threads missing the same key may
        // both compile it, and the later insert wins.
        lock (_cache)
            if (_cache.TryGetValue(key, out var existing))
                return existing;

        // Applied after the key is built; the translator then sees NotBol and NotBow as if they
        // had been passed directly.
        if ((match & PrevAvail) != 0)
            match |= NotBol | NotBow;
        // A syntax value whose low five bits are all zero selects ECMA mode; any other value
        // selects the backslash-group dialect.
        var translator = new Translator(pattern, ecma: (syntax & 0x1F) == 0, match);
        var expression = translator.Translate();
        // \G pins each match to the position where the search starts, so Continuous matches must
        // follow one another with no gap.
        if ((match & Continuous) != 0)
            expression = "\\G(?:" + expression + ")";
        var options = RegexOptions.CultureInvariant | ((syntax & Icase) != 0 ? RegexOptions.IgnoreCase : 0);
        Regex regex;
        // Errors from the .NET parser surface as RegexError with code error_syntax, whose message
        // carries no description text.
        try { regex = new Regex(expression, options); }
        catch (ArgumentException) { throw new RegexError("error_syntax"); }

        var compiled = new Compiled(regex, translator.Groups);
        lock (_cache)
        {
            // Once the cache holds more than 512 entries, it is emptied completely rather than
            // trimmed.
            if (_cache.Count > 512)
                _cache.Clear();
            _cache[key] = compiled;
        }
        return compiled;
    }

    /// <summary>
    /// Raised when a pattern cannot be translated or compiled.
    /// </summary>
    public sealed class RegexError(string code)
        : Exception(Describe(code))
    {
        /// <summary>
        /// Maps a code to its message; codes not listed here, such as error_syntax, give the bare
        /// form.
        /// </summary>
        private static string Describe(string code)
        {
            string text = code switch
            {
                "error_collate" => "The expression contained an invalid collating element name.",
                "error_ctype" => "The expression contained an invalid character class name.",
                "error_escape" => "The expression contained an invalid escaped character, or a trailing escape.",
                "error_backref" => "The expression contained an invalid back reference.",
                "error_brack" => "The expression contained mismatched [ and ].",
                "error_paren" => "The expression contained mismatched ( and ).",
                "error_brace" => "The expression contained mismatched { and }.",
                "error_badbrace" => "The expression contained an invalid range in a { expression }.",
                "error_range" => "The expression contained an invalid character range, such as [b-a] in most encodings.",
                "error_badrepeat" => "One of *?+{ was not preceded by a valid regular expression.",
                _ => ""
            };
            // Example: error_paren gives regex_error(error_paren): followed by the
            // mismatched-parentheses text.
            return text.Length > 0 ? "regex_error(" + code + "): " + text : "regex_error(" + code + ")";
        }
    }

    /// <summary>
    /// Groups is the translator's count of capturing groups, used instead of the size of the .NET
    /// group collection.
    /// </summary>
    private sealed record Compiled(Regex Regex, int Groups);

    /// <summary>
    /// Yields successive matches by starting a fresh search after each one. Example: a* on ab
    /// yields a at 0, then empty matches at 1 and 2, then stops once the start passes the input
    /// length.
    /// </summary>
    private static IEnumerable<Match> Matches(Compiled c, string input, int flags)
    {
        bool nonEmpty = (flags & NotNull) != 0;
        int at = 0;
        // Searching at input.Length is allowed, so an empty match at the very end is still found.
        while (at <= input.Length)
        {
            var m = c.Regex.Match(input, at);
            if (!m.Success)
                yield break;

            // A zero-width match is skipped by scanning for the next non-empty match;
            // if there is none, iteration terminates.
            if (nonEmpty && m.Length == 0)
            {
                // NextMatch steps past the zero-width position by itself and keeps going until a
                // non-empty match or failure.
                var stepped = m;
                while (stepped.Success && stepped.Length == 0)
                    stepped = stepped.NextMatch();

                if (!stepped.Success)
                    yield break;

                m = stepped;
            }

            yield return m;

            // An empty match moves the start on by one so the same position is not matched again;
            // otherwise the next search begins where the match ended.
            at = m.Length == 0 ? m.Index + 1 : m.Index + m.Length;
            // Under Continuous an empty match ends iteration instead of stepping one character
            // ahead.
            if ((flags & Continuous) != 0 && m.Length == 0)
                yield break;
        }
    }

    /// <summary>Full match followed by group 1..n; unmatched groups are empty strings.</summary>
    private static List<string> Groups(Compiled c, Match m, int syntax)
    {
        // Example: a(b)?c on ac gives [ac, ""], because group 1 did not take part.
        var g = new List<string> { m.Value };
        if ((syntax & NoSubs) == 0)
        {
            // Loops to the translator's count, so lookaround and non-capturing constructs added
            // during translation add no entries.
            for (int i = 1; i <= c.Groups; i++)
                g.Add(m.Groups[i].Success ? m.Groups[i].Value : "");
        }
        return g;
    }

    /// <summary>
    /// Returns an empty string for a group number above the count or for a group that did not take
    /// part in the match.
    /// </summary>
    private static string GroupValue(int n, ref (Match m, int groups) p) =>
        n <= p.groups && p.m.Groups[n].Success ? p.m.Groups[n].Value : "";

    /// <summary>
    /// Expands fmt for one match into sb; groups bounds the numbers that GroupValue will read.
    /// </summary>
    private static void Format(StringBuilder sb, Match m, int groups, string input, string fmt, bool sed)
    {
        var p = (m, groups);

        for (int i = 0; i < fmt.Length; i++)
        {
            char c = fmt[i];
            // In sed mode, & inserts the whole match. A backslash before a digit inserts that
            // group, with \0 meaning the whole match. A backslash before any other character
            // inserts that character, and a trailing lone backslash is kept.
            if (sed)
            {
                if (c == '&')
                    sb.Append(p.m.Value);
                else if (c == '\\' && i + 1 < fmt.Length)
                {
                    char n = fmt[++i];
                    if (n is >= '0' and <= '9')
                        sb.Append(n == '0' ? p.m.Value : GroupValue(n - '0', ref p));
                    else
                        sb.Append(n);
                }
                else
                    sb.Append(c);
                continue;
            }

            // A $ in last position, and any character other than $, is copied as is.
            if (c != '$' || i + 1 == fmt.Length)
            {
                sb.Append(c);
                continue;
            }

            char d = fmt[i + 1];
            switch (d)
            {
                case var _ when d is >= '0' and <= '9':
                    // Takes one digit and a second one if present, so $12 names group 12 and gives
                    // an empty string when fewer groups exist.
                    int n = d - '0', consumed = 1;
                    if (i + 2 < fmt.Length && fmt[i + 2] is >= '0' and <= '9')
                    {
                        n = n * 10 + (fmt[i + 2] - '0');
                        consumed = 2;
                    }
                    // $0 and $00 are copied literally rather than expanded.
                    if (n == 0)
                        sb.Append(fmt, i, consumed + 1);
                    else
                        sb.Append(GroupValue(n, ref p));
                    i += consumed;
                    break;
                case '`':
                    // $` inserts the input before the match, and $' inserts the input after it.
                    sb.Append(input, 0, p.m.Index);
                    i++;
                    break;
                case '\'':
                    sb.Append(input, p.m.Index + p.m.Length, input.Length - p.m.Index - p.m.Length);
                    i++;
                    break;
                case '&':
                    sb.Append(p.m.Value);
                    i++;
                    break;
                case '$':
                    sb.Append('$');
                    i++;
                    break;
                default:
                    // An unknown character after $ keeps the $ and leaves that character for the
                    // next pass, where it is copied.
                    sb.Append('$');
                    break;
            }
        }
    }

    /// <summary>BRE/ERE source → .NET pattern translator.</summary>
    private sealed class Translator
    {
        /// <summary>
        /// ASCII word characters, used for \w and \W inside brackets.
        /// </summary>
        private const string Word = "A-Za-z0-9_";

        /// <summary>
        /// ASCII-only class bodies already escaped for a .NET character class; besides the POSIX
        /// names, they also accept d, s and w.
        /// </summary>
        private static readonly Dictionary<string, string> PosixClasses = new()
        {
            ["alnum"] = "A-Za-z0-9",
            ["alpha"] = "A-Za-z",
            ["blank"] = " \\t",
            ["cntrl"] = "\\x00-\\x1F\\x7F",
            ["digit"] = "0-9",
            ["graph"] = "\\x21-\\x7E",
            ["lower"] = "a-z",
            ["print"] = "\\x20-\\x7E",
            ["punct"] = "!-/:-@\\[-`{-~",
            ["space"] = " \\t\\n\\v\\f\\r",
            ["upper"] = "A-Z",
            ["xdigit"] = "0-9A-Fa-f",
            ["d"] = "0-9",
            ["s"] = " \\t\\n\\v\\f\\r",
            ["w"] = "A-Za-z0-9_",
        };

        private readonly string _p;
        private readonly bool _ecma;
        private readonly int _flags;
        /// <summary>
        /// Capturing groups counted by a prescan, so a backreference can be checked before its
        /// group has been translated.
        /// </summary>
        private readonly int _declaredGroups;
        private readonly StringBuilder _out = new();
        /// <summary>
        /// Read cursor shared by Translate and every helper; each helper consumes its construct and
        /// leaves _i on the next unread character.
        /// </summary>
        private int _i;

        /// <summary>
        /// Capturing groups actually emitted; valid only after Translate has run, which Compile
        /// relies on.
        /// </summary>
        public int Groups;

        public Translator(string pattern, bool ecma, int flags)
        {
            _p = pattern;
            _ecma = ecma;
            _flags = flags;
            _declaredGroups = CountGroups();
        }

        /// <summary>
        /// Counts capturing-group openers in the raw pattern, skipping escapes and bracket
        /// expressions, without validating anything.
        /// </summary>
        private int CountGroups()
        {
            int n = 0;
            for (int i = 0; i < _p.Length; i++)
            {
                switch (_p[i])
                {
                    // A backslash always skips the next character; in the backslash-group dialect,
                    // \( also counts as a group.
                    case '\\':
                        if (!_ecma && i + 1 < _p.Length && _p[i + 1] == '(')
                            n++;
                        i++;
                        break;
                    case '[':
                        // Skip over bracket expressions so a '(' inside one is not miscounted.
                        int j = i + 1;
                        if (j < _p.Length && _p[j] == '^')
                            j++;
                        // A ] right after [ or [^ is a member of the set, not its end.
                        if (j < _p.Length && _p[j] == ']')
                            j++;
                        while (j < _p.Length && _p[j] != ']')
                        {
                            if (_p[j] == '[' && j + 1 < _p.Length && _p[j + 1] is '.' or ':' or '=')
                            {
                                // Jumps to the matching :], .] or =], or to the end of the pattern
                                // if none exists, so a ] inside the element does not end the scan.
                                int end = _p.IndexOf(string.Concat(_p[j + 1], "]"), j + 2, StringComparison.Ordinal);
                                j = end < 0 ? _p.Length : end + 2;
                            }
                            else
                            {
                                if (_ecma && _p[j] == '\\')
                                    j++;
                                j++;
                            }
                        }
                        i = j;
                        break;
                    // In ECMA mode ( counts unless it opens a (? construct.
                    case '(' when _ecma && !(i + 1 < _p.Length && _p[i + 1] == '?'):
                        n++;
                        break;
                }
            }
            return n;
        }

        /// <summary>
        /// Copies each construct into _out in .NET form, using atom to tell whether a quantifier
        /// has something to repeat; ECMA characters are handled by the first switch and skip the
        /// second.
        /// </summary>
        public string Translate()
        {
            // Counts open groups; a ) at depth zero and a nonzero depth at the end both raise
            // error_paren.
            int depth = 0;
            // Whether a repeatable atom precedes the current position.
            bool atom = false;

            while (_i < _p.Length)
            {
                char c = _p[_i++];

                if (_ecma)
                {
                    switch (c)
                    {
                        case '\\':
                            Escape();
                            atom = true;
                            break;
                        case '[':
                            Bracket();
                            atom = true;
                            break;
                        case '(':
                            // Only (?!, (?: and (?= are accepted; they are copied but not counted
                            // as captures.
                            if (_i < _p.Length && _p[_i] == '?')
                            {
                                if (_i + 1 < _p.Length && _p[_i + 1] is '!' or ':' or '=')
                                {
                                    _out.Append("(?").Append(_p[_i + 1]);
                                    _i += 2;
                                }
                                else
                                    throw new RegexError("error_syntax");
                            }
                            else
                            {
                                _out.Append('(');
                                Groups++;
                            }
                            depth++;
                            atom = false;
                            break;
                        case ')':
                            if (depth == 0)
                                throw new RegexError("error_paren");
                            depth--;
                            _out.Append(')');
                            atom = true;
                            break;
                        // A quantifier needs a preceding atom and then clears it, so a** or a
                        // leading * raises error_badrepeat; a following ? makes it lazy.
                        case '*' or '+' or '?':
                            if (!atom)
                                throw new RegexError("error_badrepeat");
                            _out.Append(c);
                            if (_i < _p.Length && _p[_i] == '?')
                            {
                                _out.Append('?');
                                _i++;
                            }
                            atom = false;
                            break;
                        // ECMA intervals close with a plain } and may also take a lazy ?.
                        case '{':
                            if (!atom)
                                throw new RegexError("error_badrepeat");
                            Interval('}', 1);
                            if (_i < _p.Length && _p[_i] == '?')
                            {
                                _out.Append('?');
                                _i++;
                            }
                            atom = false;
                            break;
                        case '|':
                            _out.Append('|');
                            atom = false;
                            break;
                        case '^':
                            // With NotBol, ^ matches only after a line feed; otherwise it is a
                            // multiline start-of-line anchor.
                            _out.Append((_flags & NotBol) != 0 ? "(?<=\\n)" : "(?m:^)");
                            atom = false;
                            break;
                        case '$':
                            _out.Append((_flags & NotEol) != 0 ? "(?=\\n)" : "(?m:$)");
                            atom = false;
                            break;
                        case '.':
                            // Matches any character except a line feed or carriage return.
                            _out.Append("[^\\n\\r\n\n]");
                            atom = true;
                            break;
                        default:
                            // Any other character, including a lone } or ], is matched literally.
                            _out.Append(Regex.Escape(c.ToString()));
                            atom = true;
                            break;
                    }
                    continue;
                }

                switch (c)
                {
                    case '\\':
                        if (_i == _p.Length)
                            throw new RegexError("error_escape");
                        char e = _p[_i++];
                        switch (e)
                        {
                            // \( opens a capturing group and clears atom, so \(* gives a literal
                            // star.
                            case '(':
                                _out.Append('(');
                                Groups++;
                                depth++;
                                atom = false;
                                break;
                            case ')':
                                if (depth == 0)
                                    throw new RegexError("error_paren");
                                depth--;
                                _out.Append(')');
                                atom = true;
                                break;
                            case '{':
                                if (!atom)
                                    throw new RegexError("error_badrepeat");
                                // Intervals in this dialect close with \}.
                                Interval('}', 2);
                                atom = false;
                                break;
                            // Only these escapes are accepted, and any other, digits included,
                            // raises error_escape; unescaped + ? | { } ( ) fall to the default
                            // branch and become literals.
                            case '$' or '*' or '.' or '[' or '\\' or ']' or '^' or '}':
                                _out.Append(Regex.Escape(e.ToString()));
                                atom = true;
                                break;
                            default:
                                throw new RegexError("error_escape");
                        }
                        break;
                    case '[':
                        Bracket();
                        atom = true;
                        break;
                    // A * with no atom before it, such as at the start, after \( or after an
                    // anchor, is literal and becomes an atom itself, so ** at the start is a
                    // literal star repeated.
                    case '*':
                        if (!atom)
                        {
                            _out.Append("\\*");
                            atom = true;
                        }
                        else
                        {
                            _out.Append('*');
                            atom = false;
                        }
                        break;
                    case '.':
                        // Unlike ECMA mode, only the line feed is excluded.
                        _out.Append("[^\\n]");
                        atom = true;
                        break;
                    // ^ is an anchor only at the start of the output or right after a group opens;
                    // elsewhere it is escaped as a literal.
                    case '^' when _out.Length == 0 || _out[^1] == '(':
                        _out.Append((_flags & NotBol) != 0 ? "(?<=\\n)" : "(?m:^)");
                        atom = false;
                        break;
                    // $ is an anchor only at the end of the pattern or just before \); elsewhere
                    // it is literal.
                    case '$' when _i == _p.Length || _p.AsSpan(_i).StartsWith(@"\)"):
                        _out.Append((_flags & NotEol) != 0 ? "(?=\\n)" : "(?m:$)");
                        atom = false;
                        break;
                    default:
                        _out.Append(Regex.Escape(c.ToString()));
                        atom = true;
                        break;
                }
            }

            if (depth != 0)
                throw new RegexError("error_paren");
            return _out.ToString();
        }

        /// <summary>Copy a {n}, {n,} or {n,m} interval, validating it against its closing delimiter.</summary>
        private void Interval(char close, int closeLength)
        {
            // Example: {2,5} writes {2,5}, {3,} writes {3,}, and {3,3} collapses to {3}.
            int start = _i;
            while (_i < _p.Length && char.IsAsciiDigit(_p[_i]))
                _i++;
            if (_i == start)
                throw new RegexError("error_badbrace");

            int min = int.Parse(_p.AsSpan(start, _i - start));
            int max = min;
            if (_i < _p.Length && _p[_i] == ',')
            {
                _i++;
                int maxStart = _i;
                while (_i < _p.Length && char.IsAsciiDigit(_p[_i]))
                    _i++;
                // -1 marks an open upper bound.
                max = _i == maxStart ? -1 : int.Parse(_p.AsSpan(maxStart, _i - maxStart));
            }

            // closeLength 1 expects a } and closeLength 2 expects \}.
            bool terminated = closeLength == 1
                ? _i < _p.Length && _p[_i] == close
                : _i + 1 < _p.Length && _p[_i] == '\\' && _p[_i + 1] == close;
            if (!terminated || (max != -1 && max < min))
                throw new RegexError("error_badbrace");

            _i += closeLength;
            _out.Append('{').Append(min);
            if (max != min)
                _out.Append(',').Append(max == -1 ? "" : max.ToString());
            _out.Append('}');
        }

        /// <summary>ECMA-mode backslash escapes (backreferences, class shorthands, word boundaries, character escapes).</summary>
        private void Escape()
        {
            if (_i == _p.Length)
                throw new RegexError("error_escape");
            char e = _p[_i++];
            switch (e)
            {
                // Example: \12 with two declared groups raises error_backref, while with twelve
                // declared groups it writes \12.
                case >= '1' and <= '9':
                {
                    // Backreferences may span several digits and must name a declared group.
                    int number = e - '0';
                    while (_i < _p.Length && char.IsAsciiDigit(_p[_i]))
                        number = number * 10 + (_p[_i++] - '0');
                    if (number > _declaredGroups)
                        throw new RegexError("error_backref");
                    _out.Append("\\").Append(number);
                    break;
                }
                case 'd':
                    // Shorthands are spelled out as ASCII sets, so they match only ASCII
                    // characters rather than .NET's Unicode categories.
                    _out.Append("[0-9]");
                    break;
                case 'D':
                    _out.Append("[^0-9]");
                    break;
                case 's':
                    _out.Append("[ \\t\\n\\v\\f\\r]");
                    break;
                case 'S':
                    _out.Append("[^ \\t\\n\\v\\f\\r]");
                    break;
                case 'w':
                    _out.Append("[A-Za-z0-9_]");
                    break;
                case 'W':
                    _out.Append("[^A-Za-z0-9_]");
                    break;
                case 'b':
                    // \b is an alternation of word-end and word-start lookarounds; the negative
                    // lookarounds also hold at the input's ends.
                    string boundary = "(?:(?<=[A-Za-z0-9_])(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])(?=[A-Za-z0-9_]))";
                    // NotBow requires an actual non-word character before a word start, so a word
                    // at the very beginning gives no boundary.
                    if ((_flags & NotBow) != 0)
                        boundary = "(?:(?<=[A-Za-z0-9_])(?![A-Za-z0-9_])|(?<=[^A-Za-z0-9_])(?=[A-Za-z0-9_]))";
                    // NotEow likewise requires a non-word character after a word end, which
                    // removes the boundary at the end of input.
                    if ((_flags & NotEow) != 0)
                        boundary = "(?:(?<=[A-Za-z0-9_])(?=[^A-Za-z0-9_])|(?<![A-Za-z0-9_])(?=[A-Za-z0-9_]))";
                    _out.Append(boundary);
                    break;
                case 'B':
                    // \B holds between two word characters or between two non-word positions.
                    _out.Append("(?:(?<=[A-Za-z0-9_])(?=[A-Za-z0-9_])|(?<![A-Za-z0-9_])(?![A-Za-z0-9_]))");
                    break;
                default:
                    // Other escapes resolve through EscapedChar to one literal character; example:
                    // \cJ is 74 % 32 = 10, a line feed, and \. is a plain dot.
                    _out.Append(Regex.Escape(EscapedChar(e).ToString()));
                    break;
            }
        }

        /// <summary>Resolve ECMAScript character escapes (\f \n \r \t \v \0 \c \x \u) to the char they denote.</summary>
        private char EscapedChar(char e) => e switch
        {
            'f' => '\f',
            'n' => '\n',
            'r' => '\r',
            't' => '\t',
            'v' => '\v',
            '0' => '\0',
            'c' when _i < _p.Length && char.IsAsciiLetter(_p[_i]) => (char)(_p[_i++] % 32),
            'c' => throw new RegexError("error_escape"),
            'x' => Hex(2),
            'u' => Hex(4),
            _ => e,
        };

        /// <summary>
        /// Reads exactly digits hex characters, and too few characters or a non-hex one raises
        /// error_escape; example: \x41 gives 4*16+1 = 65, an uppercase A.
        /// </summary>
        private char Hex(int digits)
        {
            if (_i + digits > _p.Length)
                throw new RegexError("error_escape");
            int v = 0;
            for (int k = 0; k < digits; k++)
            {
                if (!char.IsAsciiHexDigit(_p[_i + k]))
                    throw new RegexError("error_escape");
                int d = Convert.ToInt32(_p[_i + k].ToString(), 16);
                v = v * 16 + d;
            }
            _i += digits;
            return (char)v;
        }

        /// <summary>Copy a [...] bracket expression, translating POSIX classes and collating elements.</summary>
        private void Bracket()
        {
            // The body is built separately so that negated shorthands can be split out afterwards.
            var body = new StringBuilder();
            bool negated = _i < _p.Length && _p[_i] == '^';
            if (negated)
                _i++;

            bool first = true;
            int? range = null;
            var negatives = new List<string>();
            while (true)
            {
                if (_i >= _p.Length)
                    throw new RegexError("error_brack");
                char c = _p[_i++];
                // In ECMA mode ] always closes, so [] is empty; in the other dialect a ] right
                // after [ or [^ is a member.
                if (c == ']' && (!first || _ecma))
                    break;
                first = false;

                // The single character for this step, or -1 while a class or shorthand is handled.
                int unit = -1;
                if (c == '[' && _i < _p.Length && _p[_i] is ':' or '.' or '=')
                {
                    char kind = _p[_i];
                    int end = _p.IndexOf(string.Concat(kind, "]"), _i + 1, StringComparison.Ordinal);
                    if (end < 0)
                        throw new RegexError("error_brack");
                    string name = _p.Substring(_i + 1, end - _i - 1);
                    _i = end + 2;
                    if (kind == ':')
                    {
                        if (!PosixClasses.TryGetValue(name, out var cls))
                            throw new RegexError("error_ctype");
                        body.Append(cls);
                        // A named class cannot start a range, so range is reset.
                        range = null;
                        continue;
                    }
                    // Collating and equivalence elements must name exactly one character, as in
                    // [.a.]; longer names raise error_collate.
                    if (name.Length != 1)
                        throw new RegexError("error_collate");
                    unit = name[0];
                }
                else if (c == '\\' && _ecma)
                {
                    if (_i >= _p.Length)
                        throw new RegexError("error_escape");
                    char e = _p[_i++];
                    switch (e)
                    {
                        case 'd': body.Append("0-9"); range = null; continue;
                        case 's': body.Append(" \\t\\n\\v\\f\\r"); range = null; continue;
                        case 'w': body.Append(Word); range = null; continue;
                        // Negated shorthands cannot join one set body, so they are gathered for
                        // the alternation built below.
                        case 'D': negatives.Add("0-9"); range = null; continue;
                        case 'S': negatives.Add(" \\t\\n\\v\\f\\r"); range = null; continue;
                        case 'W': negatives.Add(Word); range = null; continue;
                        // Inside brackets, \b is the backspace character, code 8.
                        case 'b': unit = 8; break;
                        default: unit = EscapedChar(e); break;
                    }
                }
                else
                {
                    // A - forms a range only after a single character and before something other
                    // than ]; a leading or trailing - is literal. Example: [a-c-e] gives a-c, then
                    // a literal - and e, because range is cleared after each range.
                    if (c == '-' && range != null && _i < _p.Length && _p[_i] != ']')
                    {
                        char from = (char)range.Value;
                        char to = _p[_i++];
                        if (to == '\\' && _ecma)
                        {
                            if (_i >= _p.Length)
                                throw new RegexError("error_escape");
                            to = EscapedChar(_p[_i++]);
                        }
                        else if (to == '[' && _i < _p.Length && _p[_i] is '.' or '=')
                        {
                            char kind = _p[_i];
                            int end = _p.IndexOf(string.Concat(kind, "]"), _i + 1, StringComparison.Ordinal);
                            if (end < 0)
                                throw new RegexError("error_brack");
                            string name = _p.Substring(_i + 1, end - _i - 1);
                            if (name.Length != 1)
                                throw new RegexError("error_collate");
                            to = name[0];
                            _i = end + 2;
                        }
                        // Bounds are compared as UTF-16 code units, so [z-a] raises error_range.
                        if (to < from)
                            throw new RegexError("error_range");
                        body.Append('-').Append(EscapeInClass(to));
                        range = null;
                        continue;
                    }
                    unit = c;
                }

                body.Append(EscapeInClass((char)unit));
                // Remembers this character as the possible start of a range.
                range = unit;
            }

            // An empty body with no negatives becomes (?!), which never matches, while its negated
            // form [\s\S] matches any character, line breaks included.
            var text = body.ToString();

            // \D/\S/\W entries (negatives) become alternatives of negated classes
            // alongside the positive class text.
            if (negatives.Count > 0)
            {
                // Example: [a\D] becomes (?:[a]|[^0-9]), and [^a\D] becomes
                // (?!(?:[a]|[^0-9]))[\s\S], one character matching neither.
                var alts = new List<string>();
                if (text.Length > 0)
                    alts.Add("[" + text + "]");
                alts.AddRange(negatives.Select(n => $"[^{n}]"));
                var group = "(?:" + string.Join("|", alts) + ")";
                _out.Append(negated ? "(?!" + group + ")[\\s\\S]" : group);
            }
            else if (text.Length == 0)
                _out.Append(negated ? "[\\s\\S]" : "(?!)");
            else
                _out.Append(negated ? "[^" : "[").Append(text).Append(']');
        }

        private static string EscapeInClass(char c) => c switch
        {
            '-' or '[' or '\\' or ']' or '^' => "\\" + c,
            >= ' ' and <= '~' => ((char)c).ToString(),
            _ => "\\u" + ((int)c).ToString("X4"),
        };
    }
}
