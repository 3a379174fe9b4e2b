/*
 * Runs a C-style preprocessor over shader source: Process hands the text to Run, which joins
 * continued lines, blanks out comments and walks the lines, tracking nested conditionals on a
 * stack and passing other directives to Directive. Ordinary lines are buffered and expanded
 * together by Expand when a directive or the end of the file is reached, so one macro call may
 * span lines. #include calls Run again on the resolved text with the same output, include stack
 * and macro table, so macros defined in an included file stay defined afterwards. Lex is the one
 * tokenizer behind lines, directives, macro bodies, pasting and #if expressions, which Evaluate
 * expands and hands to a small recursive-descent parser. Most problems are added to Problems
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelleDex.Aurora.Shaders;

/// <summary>The shader language's preprocessor: <c>#define</c>/<c>#undef</c> with object-like and
/// function-like macros, <c>#if</c>/<c>#ifdef</c>/<c>#ifndef</c>/<c>#elif</c>/<c>#else</c>/<c>#endif</c>,
/// and <c>#include</c> through <see cref="Resolve"/>. <c>#version</c>, <c>#extension</c>,
/// <c>#pragma</c> and <c>#line</c> are dropped from the output.</summary>
public sealed class ShaderPreprocessor
{
    /// <summary>
    /// Counts open files including the first: an #include is refused once 32 files are on the
    /// stack.
    /// </summary>
    private const int MaxIncludeDepth = 32;
    /// <summary>
    /// Past this nesting Expand returns its tokens unexpanded; argument expansion counts toward it
    /// too.
    /// </summary>
    private const int MaxExpansionDepth = 256;

    /// <summary>A macro: <see cref="Parameters"/> is null for an object-like macro, and
    /// <see cref="Body"/> holds its replacement tokens, whitespace collapsed to single spaces.</summary>
    public sealed record Macro(IReadOnlyList<string>? Parameters, IReadOnlyList<string> Body);

    /// <summary>The source an <c>#include</c> names, or null when there is none.</summary>
    public Func<string, string?> Resolve { get; set; } = _ => null;

    /// <summary>Writes a line <c>@@file name</c> wherever the output passes from one file into another.</summary>
    public bool FileMarkers { get; set; }

    /// <summary>
    /// Shared by every Process call and every included file; Process clears neither this, Problems
    /// nor the included list, so a later call starts with what earlier ones left. Redefining a name
    /// replaces its macro without a problem.
    /// </summary>
    public IDictionary<string, Macro> Macros { get; } = new Dictionary<string, Macro>(StringComparer.Ordinal);

    /// <summary>What went wrong; an entry containing "unknown directive" is only worth noting.</summary>
    public ICollection<string> Problems { get; } = new List<string>();

    /// <summary>
    /// Names are compared without case before being added, so the first spelling met is the one
    /// kept.
    /// </summary>
    private readonly List<string> _included = new();

    /// <summary>The files <c>#include</c> brought in, each once, in the order first met.</summary>
    public IEnumerable<string> Included => _included;

    /// <summary>Defines an object-like macro, as <c>#define name value</c> would.</summary>
    public void Define(string name, string value) => Macros[name] = new Macro(null, Trim(Lex(value).ToList()));

    /// <summary>Preprocesses <paramref name="source"/>, the text of the file <paramref name="fileName"/>.</summary>
    public string Process(string source, string fileName)
    {
        var output = new StringBuilder();
        // The list names the files open at this moment, outermost first; Directive checks it for
        // include cycles and depth.
        Run(source, fileName, output, new List<string>());
        return output.ToString();
    }

    private void Run(string source, string file, StringBuilder output, List<string> stack)
    {
        // Pushed here and popped at the end, so the stack always holds the chain of files being
        // processed.
        stack.Add(file);
        Mark(output, file);
        // CRLF becomes LF first so a backslash before either line ending joins the next line;
        // comments are then blanked so that a block comment keeps its line breaks and the split
        // still sees one entry per remaining line.
        var lines = StripComments(source.Replace("\r\n", "\n").Replace("\\\n", "")).Split('\n');
        // Each open conditional: whether its current branch is taken, whether any branch was taken,
        // whether the enclosing text is taken, and whether #else has been seen.
        var conditions = new Stack<(bool Active, bool Done, bool Outer, bool Else)>();
        // Whether the current line lies in a taken branch; it starts true and is restored from
        // Outer at each #endif.
        var active = true;
        // Non-directive lines wait here so that a function-like macro's arguments may run over
        // several lines.
        var pending = new List<string>();

        void Flush()
        {
            if (pending.Count == 0) return;
            // The buffered lines are joined and lexed as one, with a fresh hidden set; file only
            // names the source in problem messages.
            foreach (var token in Expand(Lex(string.Join("\n", pending)).ToList(), new HashSet<string>(StringComparer.Ordinal), 0, file)) output.Append(token);
            // Joining N lines gives N-1 breaks; this one makes N, one per buffered line.
            output.Append('\n');
            pending.Clear();
        }

        for (var n = 0; n < lines.Length; n++)
        {
            var line = lines[n];
            var trimmed = line.TrimStart();
            if (!trimmed.StartsWith('#'))
            {
                // A skipped line is kept as an empty one, so the output keeps the line count of
                // the source.
                pending.Add(active ? line : "");
                continue;
            }
            // Flushed before the directive acts, so text above a #define is expanded with the
            // macros as they were before it.
            Flush();
            var where = $"{file}({n + 1})";
            // Whitespace tokens are dropped for the directive name and #ifdef operand; rest keeps
            // the raw text after the name for #if, #define, #include and #error. Spaces between
            // '#' and the name are allowed.
            var tokens = Lex(trimmed.Substring(1)).Where(t => !char.IsWhiteSpace(t[0])).ToList();
            var rest = trimmed.Substring(1).TrimStart();
            // A line holding only '#' gives an empty directive, which Directive ignores.
            var directive = tokens.Count > 0 ? tokens[0] : "";
            rest = rest.Substring(directive.Length);
            switch (directive)
            {
                case "ifdef":
                case "ifndef":
                {
                    // Only the first token after the directive is looked up; anything after it is
                    // ignored.
                    var defined = tokens.Count > 1 && Macros.ContainsKey(tokens[1]);
                    // Inside a skipped branch a nested conditional is never taken, and Outer
                    // records false so none of its #elif or #else branches can be taken either.
                    var taken = active && defined == (directive == "ifdef");
                    conditions.Push((taken, taken, active, false));
                    active = taken;
                    break;
                }
                case "if":
                {
                    // The && keeps Evaluate from running in skipped text, so a bad expression
                    // there reports nothing.
                    var taken = active && Evaluate(rest, where) != 0;
                    conditions.Push((taken, taken, active, false));
                    active = taken;
                    break;
                }
                case "elif":
                {
                    // Also refused after an #else of the same conditional; the stack is then left
                    // as it was.
                    if (conditions.Count == 0 || conditions.Peek().Else) { Problems.Add($"{where}: #elif without #if"); break; }
                    var c = conditions.Pop();
                    // Evaluated only while the enclosing text is taken and no earlier branch was:
                    // #if 0, #elif 1, #elif 1 takes the first #elif and skips the second, because
                    // Done is then true.
                    var taken = c.Outer && !c.Done && Evaluate(rest, where) != 0;
                    conditions.Push((taken, c.Done || taken, c.Outer, false));
                    active = taken;
                    break;
                }
                case "else":
                {
                    if (conditions.Count == 0 || conditions.Peek().Else) { Problems.Add($"{where}: #else without #if"); break; }
                    var c = conditions.Pop();
                    // Else is set so that a second #else, or an #elif after this one, is reported.
                    var taken = c.Outer && !c.Done;
                    conditions.Push((taken, true, c.Outer, true));
                    active = taken;
                    break;
                }
                case "endif":
                {
                    if (conditions.Count == 0) { Problems.Add($"{where}: #endif without #if"); break; }
                    // Restores whatever the enclosing text was, however deep the nesting.
                    active = conditions.Pop().Outer;
                    break;
                }
                default:
                    // Reached only for non-conditional directives in taken text, so a #define,
                    // #include or unknown name in a skipped branch has no effect.
                    if (active) Directive(directive, tokens, rest, where, output, stack, file);
                    break;
            }
            // The directive's line stays, empty, so the lines after it keep their numbers.
            output.Append('\n');
        }
        // Emits the text after the last directive.
        Flush();
        // An unclosed conditional is reported for this file only; the includer's conditionals live
        // on its own stack and are untouched.
        if (conditions.Count > 0) Problems.Add($"{file}: #if without #endif");
        stack.RemoveAt(stack.Count - 1);
    }

    private void Directive(string directive, List<string> tokens, string rest, string where, StringBuilder output, List<string> stack, string file)
    {
        switch (directive)
        {
            // A lone '#' and these directives produce nothing but the blank line Run adds.
            case "":
            case "version":
            case "extension":
            case "pragma":
            case "line":
                return;
            case "define":
                DefineDirective(rest, where);
                return;
            case "undef":
                // Removing a name that isn't defined does nothing.
                if (tokens.Count > 1) Macros.Remove(tokens[1]);
                return;
            case "error":
                Problems.Add($"{where}: #error {rest.Trim()}");
                return;
            case "include":
            {
                var name = rest.Trim();
                // Both quote forms are accepted and treated alike: "common.h" and <common.h> both
                // ask Resolve for common.h.
                if (name.Length >= 2 && (name[0] == '"' && name[^1] == '"' || name[0] == '<' && name[^1] == '>')) name = name[1..^1];
                else
                {
                    Problems.Add($"{where}: can't read #include {name}");
                    return;
                }
                // Only files still open count, compared without case, so a file may be included
                // again once an earlier include of it has finished.
                if (stack.Contains(name, StringComparer.OrdinalIgnoreCase)) { Problems.Add($"{where}: {name} includes itself"); return; }
                if (stack.Count >= MaxIncludeDepth) { Problems.Add($"{where}: includes nested deeper than {MaxIncludeDepth}"); return; }
                var text = Resolve(name);
                if (text == null) { Problems.Add($"{where}: include {name} not found"); return; }
                // Recorded before processing; a repeated include is processed again though listed
                // once.
                if (!_included.Contains(name, StringComparer.OrdinalIgnoreCase)) _included.Add(name);
                // The included text writes into the same output and uses the same macro table, but
                // keeps its own conditionals.
                Run(text, name, output, stack);
                // Marks the including file again so the text after the include is attributed to
                // it.
                Mark(output, file);
                return;
            }
            default:
                Problems.Add($"{where}: unknown directive #{directive}");
                return;
        }
    }

    private void DefineDirective(string rest, string where)
    {
        var tokens = Lex(rest).ToList();
        var i = 0;
        while (i < tokens.Count && char.IsWhiteSpace(tokens[i][0])) i++;
        // Leading whitespace is skipped; the name must start with a letter or '_'.
        if (i >= tokens.Count || !IsIdentifier(tokens[i])) { Problems.Add($"{where}: #define without a name"); return; }
        var name = tokens[i++];
        List<string>? parameters = null;
        // Only a "(" right after the name, with no space between, makes a function-like macro.
        if (i < tokens.Count && tokens[i] == "(")
        {
            parameters = new List<string>();
            i++;
            // Commas and whitespace between parameters are skipped; anything else aborts the
            // define and leaves any earlier definition of the name in place.
            for (; i < tokens.Count && tokens[i] != ")"; i++)
                if (IsIdentifier(tokens[i])) parameters.Add(tokens[i]);
                else if (tokens[i] != "," && !char.IsWhiteSpace(tokens[i][0])) { Problems.Add($"{where}: can't read the parameters of {name}"); return; }
            // Reaching the end of the line without ')' also aborts the define.
            if (i >= tokens.Count) { Problems.Add($"{where}: unclosed parameters of {name}"); return; }
            i++;
        }
        // Everything after the name or the closing ')' is the body: #define SQ(x) ((x)*(x)) gives
        // parameters [x] and body ( ( x ) * ( x ) ).
        Macros[name] = new Macro(parameters, Trim(tokens.Skip(i).ToList()));
    }

    private void Mark(StringBuilder output, string file)
    {
        if (!FileMarkers) return;
        // Starts the marker on its own line when the output stops mid-line.
        if (output.Length > 0 && output[^1] != '\n') output.Append('\n');
        output.Append("@@file ").Append(file).Append('\n');
    }

    /// <summary>Replaces each macro use by its body, arguments substituted, and rescans the result
    /// with the macro itself hidden, so a macro naming itself stays as it is.</summary>
    private List<string> Expand(List<string> tokens, HashSet<string> hidden, int depth, string file)
    {
        var result = new List<string>();
        // Each call that passes the limit adds its own problem and returns its tokens as they
        // came.
        if (depth > MaxExpansionDepth)
        {
            Problems.Add($"{file}: macros nested deeper than {MaxExpansionDepth}");
            return tokens;
        }
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            // Only an identifier can name a macro; a hidden name is one already being expanded
            // along this path.
            if (!IsIdentifier(token) || hidden.Contains(token) || !Macros.TryGetValue(token, out var macro))
            {
                result.Add(token);
                continue;
            }
            // The hidden set is copied, so the name is hidden only inside its own replacement, not
            // in the tokens around it.
            var inner = new HashSet<string>(hidden, StringComparer.Ordinal) { token };
            if (macro.Parameters == null)
            {
                // An object-like body is pasted and then rescanned: with #define X X+1, X gives
                // X+1, and the inner X stays because it is hidden.
                result.AddRange(Expand(Paste(macro.Body.ToList()), inner, depth + 1, file));
                continue;
            }
            // A function-like macro's name not followed by "(" is left as it is.
            var open = i + 1;
            while (open < tokens.Count && char.IsWhiteSpace(tokens[open][0])) open++;
            // Whitespace, line breaks included, may stand between the name and '('.
            if (open >= tokens.Count || tokens[open] != "(")
            {
                result.Add(token);
                continue;
            }
            var arguments = new List<List<string>> { new() };
            var level = 0;
            var close = open + 1;
            // Nested parentheses raise the level so their commas and ')' stay inside the argument,
            // and the ')' at level 0 ends the call: F((a,b),c) gives the arguments (a,b) and c.
            for (; close < tokens.Count; close++)
            {
                var t = tokens[close];
                if (t == "(") level++;
                else if (t == ")" && level-- == 0) break;
                else if (t == "," && level == 0) { arguments.Add(new List<string>()); continue; }
                arguments[^1].Add(t);
            }
            // Without a closing ')' only the name is copied, and scanning goes on with the tokens
            // after it.
            if (close >= tokens.Count)
            {
                Problems.Add($"{file}: unclosed arguments of {token}");
                result.Add(token);
                continue;
            }
            var raw = arguments.Select(Trim).ToList();
            // F() gives one empty argument, cleared here for a macro without parameters; a
            // one-parameter macro called as F() keeps it as an empty argument.
            if (raw.Count == 1 && raw[0].Count == 0 && macro.Parameters.Count == 0) raw.Clear();
            if (raw.Count != macro.Parameters.Count)
            {
                Problems.Add($"{file}: {token} takes {macro.Parameters.Count} arguments, not {raw.Count}");
                result.Add(token);
                continue;
            }
            // Arguments are expanded before substitution with the caller's hidden set, in which
            // this macro is not hidden.
            var expanded = raw.Select(a => Expand(a, hidden, depth + 1, file)).ToList();
            var body = new List<string>();
            var b = macro.Body;
            for (var k = 0; k < b.Count; k++)
            {
                // A body token equal to a parameter name is replaced by that argument's tokens.
                var index = IndexOf(macro.Parameters, b[k]);
                if (index < 0) { body.Add(b[k]); continue; }
                // An argument next to "##" is pasted as written, not expanded.
                var pasted = Neighbour(b, k, -1) == "##" || Neighbour(b, k, 1) == "##";
                // Neighbour skips whitespace, so x ## y and x##y both paste the raw argument.
                body.AddRange(pasted ? raw[index] : expanded[index]);
            }
            // The replacement is rescanned on its own with this macro hidden; setting i to close
            // resumes after the call's ')'.
            result.AddRange(Expand(Paste(body), inner, depth + 1, file));
            i = close;
        }
        return result;
    }

    private static int IndexOf(IReadOnlyList<string> list, string item)
    {
        for (var k = 0; k < list.Count; k++)
            if (list[k] == item) return k;
        return -1;
    }

    private static string? Neighbour(IReadOnlyList<string> tokens, int index, int step)
    {
        // Returns the nearest non-whitespace token in the direction of step, or null past either
        // end.
        for (var k = index + step; k >= 0 && k < tokens.Count; k += step)
            if (!char.IsWhiteSpace(tokens[k][0])) return tokens[k];
        return null;
    }

    /// <summary>Joins the tokens on either side of each <c>##</c>.</summary>
    private static List<string> Paste(List<string> tokens)
    {
        // With no '##' the same list instance is returned, not a copy.
        if (!tokens.Contains("##")) return tokens;
        var result = new List<string>();
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] != "##") { result.Add(tokens[i]); continue; }
            while (result.Count > 0 && char.IsWhiteSpace(result[^1][0])) result.RemoveAt(result.Count - 1);
            var j = i + 1;
            while (j < tokens.Count && char.IsWhiteSpace(tokens[j][0])) j++;
            var left = result.Count > 0 ? result[^1] : "";
            if (result.Count > 0) result.RemoveAt(result.Count - 1);
            // The joined text is lexed again, so a ## 1 gives the single token a1 while x ## +
            // gives x and +; a missing side counts as empty. In a ## b ## c the first join leaves
            // ab last in result, so the second gives abc.
            result.AddRange(Lex(left + (j < tokens.Count ? tokens[j] : "")));
            // Skips past the right operand, which is already part of the joined text.
            i = j;
        }
        return result;
    }

    /// <summary>Drops leading and trailing whitespace and turns each inner run into one space.</summary>
    private static List<string> Trim(List<string> tokens)
    {
        var result = new List<string>();
        foreach (var token in tokens)
        {
            if (char.IsWhiteSpace(token[0]))
            {
                // A list of space, a, a newline run, b and space becomes a, one space, b.
                if (result.Count > 0 && result[^1] != " ") result.Add(" ");
            }
            else result.Add(token);
        }
        if (result.Count > 0 && result[^1] == " ") result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>The value of an <c>#if</c> expression; an identifier that is no macro reads as 0.</summary>
    private long Evaluate(string expression, string where)
    {
        // Whitespace is dropped up front because the parser expects none.
        var tokens = Lex(expression).Where(t => !char.IsWhiteSpace(t[0])).ToList();
        // "defined X" and "defined(X)" are decided before macros are expanded.
        var resolved = new List<string>();
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] != "defined") { resolved.Add(tokens[i]); continue; }
            string? name = null;
            // Both defined X and defined ( X ) are read; any other shape makes the whole #if read
            // as 0.
            if (i + 1 < tokens.Count && IsIdentifier(tokens[i + 1])) name = tokens[++i];
            else if (i + 3 < tokens.Count && tokens[i + 1] == "(" && IsIdentifier(tokens[i + 2]) && tokens[i + 3] == ")")
            {
                name = tokens[i + 2];
                i += 3;
            }
            if (name == null) { Problems.Add($"{where}: can't read defined"); return 0; }
            // Replaced by 1 or 0 before expansion, so the name after defined is never expanded.
            resolved.Add(Macros.ContainsKey(name) ? "1" : "0");
        }
        // Any identifier still left after expansion, such as an undefined name, is read as 0 by
        // Unary; where stands in for the file in problem messages.
        var expanded = Expand(resolved, new HashSet<string>(StringComparer.Ordinal), 0, where).Where(t => !char.IsWhiteSpace(t[0])).ToList();
        try
        {
            var parser = new ExpressionParser(expanded);
            var value = parser.Conditional();
            // Leftover tokens, as in 1 2, are an error rather than ignored.
            if (!parser.AtEnd) throw new FormatException($"unexpected '{parser.Current}'");
            return value;
        }
        catch (Exception e) when (e is FormatException or DivideByZeroException or OverflowException)
        {
            // A failed expression is reported and reads as 0, so its branch isn't taken.
            Problems.Add($"{where}: can't evaluate #if {expression.Trim()} ({e.Message})");
            return 0;
        }
    }

    /// <summary>
    /// Evaluates while it parses, in 64-bit values, over tokens with no whitespace.
    /// </summary>
    private sealed class ExpressionParser(List<string> tokens)
    {
        private int _i;

        public bool AtEnd => _i >= tokens.Count;
        public string Current => AtEnd ? "end" : tokens[_i];

        private bool Accept(string text)
        {
            if (AtEnd || tokens[_i] != text) return false;
            _i++;
            return true;
        }

        public long Conditional()
        {
            var condition = Binary(0);
            // Right-associative: a ? b : c ? d : e parses as a ? b : (c ? d : e).
            if (!Accept("?")) return condition;
            var whenTrue = Conditional();
            if (!Accept(":")) throw new FormatException("'?' without ':'");
            var whenFalse = Conditional();
            // Both branches are parsed and evaluated, so an error in the branch not chosen still
            // fails the #if.
            return condition != 0 ? whenTrue : whenFalse;
        }

        /// <summary>
        /// Lowest precedence first; Binary(level) parses level+1 for its operands, so * binds
        /// tighter than +, and each level associates to the left, e.g. 8-2-1 is 5.
        /// </summary>
        private static readonly string[][] Levels =
        [
            ["||"], ["&&"], ["|"], ["^"], ["&"], ["==", "!="], ["<", ">", "<=", ">="], ["<<", ">>"], ["+", "-"], ["*", "/", "%"],
        ];

        private long Binary(int level)
        {
            if (level == Levels.Length) return Unary();
            var left = Binary(level + 1);
            while (!AtEnd && Levels[level].Contains(tokens[_i]))
            {
                var op = tokens[_i++];
                var right = Binary(level + 1);
                // || and && evaluate both sides, so 1 || 1/0 still throws DivideByZeroException
                // and the #if reads as 0. A long shift uses only the low six bits of its count, so
                // 1 << 64 is 1.
                left = op switch
                {
                    "||" => left != 0 || right != 0 ? 1 : 0,
                    "&&" => left != 0 && right != 0 ? 1 : 0,
                    "|" => left | right,
                    "^" => left ^ right,
                    "&" => left & right,
                    "==" => left == right ? 1 : 0,
                    "!=" => left != right ? 1 : 0,
                    "<" => left < right ? 1 : 0,
                    ">" => left > right ? 1 : 0,
                    "<=" => left <= right ? 1 : 0,
                    ">=" => left >= right ? 1 : 0,
                    "<<" => left << (int)right,
                    ">>" => left >> (int)right,
                    "+" => left + right,
                    "-" => left - right,
                    "*" => left * right,
                    "/" => left / right,
                    _ => left % right,
                };
            }
            return left;
        }

        private long Unary()
        {
            // Prefix operators apply right to left: -!0 is -1.
            if (Accept("-")) return -Unary();
            if (Accept("+")) return Unary();
            if (Accept("!")) return Unary() == 0 ? 1 : 0;
            if (Accept("~")) return ~Unary();
            if (Accept("("))
            {
                var value = Conditional();
                if (!Accept(")")) throw new FormatException("unclosed '('");
                return value;
            }
            if (AtEnd) throw new FormatException("unexpected end");
            var token = tokens[_i++];
            // An identifier here, including a function-like macro named without arguments, counts
            // as 0.
            if (IsIdentifier(token)) return 0;
            // Integer suffixes are dropped, so 10u is 10 and 0x1FL is 31.
            var digits = token.TrimEnd('u', 'U', 'l', 'L');
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(digits.Substring(2), 16);
            // A leading 0 means octal, so 010 is 8; 08 throws FormatException and is reported.
            if (digits.Length > 1 && digits[0] == '0' && digits.All(char.IsAsciiDigit)) return Convert.ToInt64(digits, 8);
            // A decimal too large for 64 bits makes long.Parse throw OverflowException, which
            // Evaluate reports.
            if (digits.Length > 0 && digits.All(char.IsAsciiDigit)) return long.Parse(digits);
            // Floating-point values such as 1.0 end here.
            throw new FormatException($"unexpected '{token}'");
        }
    }

    /// <summary>Replaces each comment by a space, keeping the line breaks of a block comment.</summary>
    private static string StripComments(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A line comment becomes one space; the newline that ended it is kept.
            if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n') i++;
                builder.Append(' ');
                if (i < text.Length) builder.Append('\n');
            }
            else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                var comment = end < 0 ? text.Substring(i) : text.Substring(i, end + 2 - i);
                // One space plus one newline per line break in the comment keeps the lines after
                // it in the same count; an unclosed block comment swallows the rest of the text.
                builder.Append(' ').Append('\n', comment.Count(c => c == '\n'));
                // The loop's i++ then steps past the '/' of the closing marker.
                i = end < 0 ? text.Length : end + 1;
            }
            else builder.Append(text[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only the first character is checked, which is enough for tokens that Lex produced.
    /// </summary>
    private static bool IsIdentifier(string token) => token.Length > 0 && (char.IsAsciiLetter(token[0]) || token[0] == '_');

    /// <summary>
    /// Tried in list order, so &lt;&lt;= and &gt;&gt;= win over &lt;&lt; and &gt;&gt;; any
    /// character not matched here becomes a token of its own.
    /// </summary>
    private static readonly string[] Punctuators =
    [
        "<<=", ">>=", "++", "--", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "==", "!=", "<=", ">=",
        "&&", "||", "^^", "<<", ">>", "##",
    ];

    /// <summary>Splits text into tokens, whitespace included: each run of whitespace, and each
    /// comment, is one token starting with a whitespace character. Identifiers start with a letter
    /// or '_', numbers with a digit or a '.' followed by one.</summary>
    public static IEnumerable<string> Lex(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            var start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                yield return text.Substring(start, i - start);
            }
            else if (c == '/' && i + 1 < text.Length && (text[i + 1] == '/' || text[i + 1] == '*'))
            {
                // Comments still matter here for text that never passed StripComments, such as
                // values given to Define. A line comment stops before its newline, which then
                // lexes as whitespace.
                if (text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    yield return " ";
                }
                else
                {
                    var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                    // A block comment spanning lines becomes one newline token, otherwise one
                    // space.
                    yield return text.AsSpan(start, i - start).Contains('\n') ? "\n" : " ";
                }
            }
            else if (char.IsAsciiLetter(c) || c == '_')
            {
                while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] == '_')) i++;
                yield return text.Substring(start, i - start);
            }
            else if (char.IsAsciiDigit(c) || c == '.' && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1]))
            {
                // In a hex number e is a digit, so no sign follows it: 0x1e+2 lexes as 0x1e, + and
                // 2.
                var hex = c == '0' && i + 1 < text.Length && text[i + 1] is 'x' or 'X';
                i++;
                while (i < text.Length)
                {
                    var d = text[i];
                    // Letters, digits, '.' and '_' all continue a number, so suffixed forms like
                    // 1.5f stay one token.
                    if (char.IsAsciiLetterOrDigit(d) || d == '.' || d == '_') i++;
                    // An exponent's sign belongs to the number, as in 1.0e-5.
                    else if (d is '+' or '-' && !hex && text[i - 1] is 'e' or 'E') i++;
                    else break;
                }
                yield return text.Substring(start, i - start);
            }
            else
            {
                // Non-ASCII letters fall through to here as well and become single-character
                // tokens.
                var punctuator = Punctuators.FirstOrDefault(p => string.CompareOrdinal(text, i, p, 0, p.Length) == 0);
                var length = punctuator?.Length ?? 1;
                i += length;
                yield return text.Substring(start, length);
            }
        }
    }
}
