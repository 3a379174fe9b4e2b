using System.Text;

namespace WelleDex.Game.Society;

// Listen pattern matching for spoken phrases: ** matches any run of text, *w, *n, *a and *p match one or more whitespace, digit, letter or ! . ? characters, (a|b) alternates, and all other text is a case-insensitive literal.
public static class ListenPatterns
{
    // Parsed patterns shared by all callers; cleared once it holds more than 4096 entries.
    private static readonly Dictionary<string, List<List<Node>>> _cache = new(StringComparer.Ordinal);

    // Match a phrase against a pattern. Returns the text matched by each top-level node, in order, or null. Backtracking is exponential in the worst case.
    public static List<string> Match(string pattern, string text)
    {
        List<List<Node>> alternatives;
        lock (_cache)
        {
            if (!_cache.TryGetValue(pattern, out alternatives!))
            {
                int pos = 0;
                alternatives = ParseAlternatives(pattern, ref pos, true);
                if (_cache.Count > 4096) _cache.Clear();
                _cache[pattern] = alternatives;
            }
        }
        // Alternatives are tried in order and the first full match wins; each one starts with
        // fresh captures.
        foreach (var alt in alternatives)
        {
            var captures = new List<string>();
            if (MatchTop(alt, 0, text, 0, captures)) return captures;
        }
        return null;
    }

    public static bool IsMatch(string pattern, string text) => Match(pattern, text)!=null;

    private sealed record Literal(string Text) : Node;

    private sealed record Wild(char Kind) : Node; // '*' '?' 'w' 'n' 'a' 'p'

    private sealed record Group(List<List<Node>> Alternatives) : Node;

    private abstract record Node;

    /// <summary>
    /// Passed by ref so FlushLiteral's changes to the alternative list and the buffer reach the
    /// caller.
    /// </summary>
    private struct ParseState
    {
        public StringBuilder literal;
        public List<List<Node>> alts;
    }

    // Parse alternatives until end of input (top level) or ')' (group).
    private static List<List<Node>> ParseAlternatives(string p, ref int pos, bool topLevel)
    {
        // Starts with one empty alternative; each '|' opens a new one.
        var state = new ParseState { alts = [[]], literal = new StringBuilder()};
        while (pos < p.Length)
        {
            char c = p[pos];
            if (c == '*')
            {
                FlushLiteral(ref state);
                // The letter after '*' is case-insensitive.
                bool pair = pos + 1 < p.Length && ("*?NnWwAaPp".IndexOf(p[pos + 1]) >= 0);
                char kind = pair ? char.ToLowerInvariant(p[pos + 1]) : '?';
                state.alts[^1].Add(new Wild(kind));
                pos += kind == '?' && pos + 1 == p.Length ? 1 : 2;
            }
            else if (c == '(')
            {
                FlushLiteral(ref state);
                // The recursive call consumes up to and including the closing ')', or to the end
                // of the pattern if the group is unclosed.
                pos++;
                var alts = ParseAlternatives(p, ref pos, false);
                state.alts[^1].Add(new Group(alts));
            }
            else if (c == ')' && !topLevel)
            {
                pos++;
                FlushLiteral(ref state);
                return state.alts;
            }
            else if (c == '|')
            {
                FlushLiteral(ref state);
                state.alts.Add([]);
                pos++;
            }
            else
            {
                // This also takes a ')' at top level, which is literal text.
                state.literal.Append(c);
                pos++;
            }
        }
        FlushLiteral(ref state);
        return state.alts;
    }

    // Flush literal buffer into the current alternative.
    private static void FlushLiteral(ref ParseState state)
    {
        if (state.literal.Length > 0)
        {
            state.alts[^1].Add(new Literal(state.literal.ToString()));
            state.literal.Clear();
        }
    }

    private static bool MatchTop(List<Node> seq, int index, string s, int pos, List<string> captures)
    {
        // An empty alternative never matches, not even empty text.
        if (seq.Count == 0) return false;
        // The whole text must be consumed.
        if (index == seq.Count) return pos == s.Length;
        foreach (int end in Ends(seq[index], s, pos))
        {
            // There is one capture per top-level node, so a group yields a single string for
            // whichever alternative matched. The capture is removed again on backtrack.
            captures.Add(s[pos..end]);
            if (MatchTop(seq, index + 1, s, end, captures)) return true;
            captures.RemoveAt(captures.Count - 1);
        }
        return false;
    }

    // All end positions a node can match starting at pos, longest first (greedy).
    private static IEnumerable<int> Ends(Node node, string s, int pos)
    {
        switch (node)
        {
            case Literal l:
                // The length is checked first so Compare never reads past the end of the text.
                if (pos + l.Text.Length <= s.Length
                    && string.Compare(s, pos, l.Text, 0, l.Text.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    yield return pos + l.Text.Length;
                yield break;
            case Wild { Kind: '*' }:
                // ** yields ends from the shortest upward, starting with an empty match.
                for (int e = pos; e <= s.Length; e++) yield return e;
                yield break;
            case Wild w:
                int max = pos;
                while (max < s.Length && Is(w.Kind, s[max])) max++;
                // Class wildcards need at least one character and yield the longest run first.
                for (int e = max; e > pos; e--) yield return e;
                yield break;
            case Group g:
                // Empty alternatives in a group are skipped, so a group never matches empty text
                // through them.
                foreach (var alt in g.Alternatives.Where(a => a.Count > 0))
                foreach (int e in SeqEnds(alt, 0, s, pos))
                    yield return e;
                yield break;
        }
    }

    /// <summary>
    /// Yields all end positions of a node sequence, depth-first; an empty remainder yields pos
    /// itself.
    /// </summary>
    private static IEnumerable<int> SeqEnds(List<Node> seq, int index, string s, int pos)
    {
        if (index == seq.Count)
        {
            yield return pos;
            yield break;
        }
        foreach (int mid in Ends(seq[index], s, pos))
        foreach (int e in SeqEnds(seq, index + 1, s, mid))
            yield return e;
    }

    /// <summary>
    /// Digits and letters are ASCII only; whitespace uses the Unicode test.
    /// </summary>
    private static bool Is(char kind, char c) => kind switch
    {
        'w' => char.IsWhiteSpace(c),
        'n' => char.IsAsciiDigit(c),
        'a' => char.IsAsciiLetter(c),
        'p' => c is '!' or '.' or '?',
        _ => false
    };
}
