/*
 * Turns script source text into a flat token list that always ends with an End token, tracking
 * line numbers for error reports. Tokenize walks the text once, skipping whitespace, backslashes
 * and comments, turning #include and #define lines into their own tokens, and handing digits to
 * Number for integer and float literals. Words found in the keyword set or the supplied engine
 * type names become Keyword tokens; other words become identifiers. Lexing errors are thrown as
 * NssCompileException with the current file and line.
 */
namespace WelleDex.Game.Scripting.Compiler;

using static WelleDex.Aurora.Text;

/// <summary>
/// Text keeps the raw lexeme; IntValue or FloatValue is set only on Int and Float tokens and stays
/// zero on all others.
/// </summary>
public readonly record struct Token(TokenKind Kind, string Text, int Line, string File)
{
	public int IntValue { get; init; }
	public float FloatValue { get; init; }

	public override string ToString() => Kind == TokenKind.End ? "end of file" : Text;
}

public sealed class NssCompileException(string file, int line, string message) : Exception(message)
{
	public string File { get; } = file;
	public int Line { get; } = line;
}

public static class NssLexer
{
	private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
	{
		"int", "float", "string", "object", "vector", "void", "struct", "action", "const",
		"if", "else", "while", "do", "for", "switch", "case", "default",
		"break", "continue", "return",
	};

	// Longest first so ">>>=" wins over ">>>" wins over ">>".
	private static readonly string[] Operators =
	[
		">>>=", ">>>", "<<=", ">>=",
		"==", "!=", "<=", ">=", "&&", "||", "++", "--",
		"+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=",
		"<<", ">>", "+", "-", "*", "/", "%", "=", "<", ">", "!", "~", "&", "|", "^", "?", ":",
		";", ",", ".", "(", ")", "{", "}", "[", "]",
	];

	public static List<Token> Tokenize(string src, string file, IEnumerable<string> engineTypes)
	{
		// Engine type names join the keyword set, so they lex as Keyword tokens rather than
		// identifiers.
		var idents = new HashSet<string>(Keywords, StringComparer.Ordinal);
		foreach (var t in engineTypes) idents.Add(t);

		var toks = new List<Token>();
		int i = 0, line = 1;
		while (i < src.Length)
		{
			char c = src[i];
			// Newlines are checked before the whitespace test so that each one advances the line
			// counter.
			if (c == '\n') { line++; i++; continue; }
			if (char.IsWhiteSpace(c) || c == '\\') { i++; continue; }
			// The newline is left in place so the branch above still counts it.
			if (c == '/' && i + 1 < src.Length && src[i + 1] == '/')
			{
				while (i < src.Length && src[i] != '\n') i++;
				continue;
			}
			if (c == '/' && i + 1 < src.Length && src[i + 1] == '*')
			{
				// Block comment.
				i += 2;
				while (i < src.Length && !(src[i] == '*' && i + 1 < src.Length && src[i + 1] == '/'))
				{
					if (src[i] == '\n') line++;
					i++;
				}
				i += 2;
				continue;
			}
			// The directive runs to the end of the line; directives other than #include and
			// #define are dropped without a token.
			if (c == '#')
			{
				int start = i;
				while (i < src.Length && src[i] != '\n') i++;
				string line1 = src[start..i].Trim();
				if (line1.StartsWith("#include", StringComparison.Ordinal))
				{
					// The path is the text between the first and last double quote, e.g. #include
					// "abc" gives an Include token "abc"; a single quote makes q2 equal q1 and
					// fails.
					int q1 = line1.IndexOf('"'), q2 = line1.LastIndexOf('"');
					if (q1 < 0 || q2 <= q1) throw new NssCompileException(file, line, "INVALID INCLUDE DIRECTIVE");
					toks.Add(new Token(TokenKind.Include, line1[(q1 + 1)..q2], line, file));
				}
				else if (line1.StartsWith("#define", StringComparison.Ordinal))
					toks.Add(new Token(TokenKind.Define, line1[7..].Trim(), line, file));
				continue;
			}
			if (c == '"')
			{
				var sb = new System.Text.StringBuilder();
				i++;
				while (true)
				{
					// Strings cannot span lines, so a newline or the end of input before the
					// closing quote is an error.
					if (i >= src.Length || src[i] == '\n')
						throw new NssCompileException(file, line, "UNEXPECTED END OF FILE");
					char ch = src[i++];
					if (ch == '"') break;
					// A backslash as the last character of the source is kept literally.
					if (ch != '\\' || i >= src.Length) { sb.Append(ch); continue; }
					char e = src[i++];
					// \n gives a newline, \x with two hex digits gives one byte decoded as
					// Windows-1252, and any other escaped character stands for itself, so \"
					// yields a quote.
					if (e == 'n') sb.Append('\n');
					else if (e == 'x' && i + 1 < src.Length && char.IsAsciiHexDigit(src[i]) && char.IsAsciiHexDigit(src[i + 1]))
					{
						sb.Append(Windows1252.GetString(new[] { byte.Parse(src.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber) }));
						i += 2;
					}
					else sb.Append(e);
				}
				toks.Add(new Token(TokenKind.String, sb.ToString(), line, file));
				continue;
			}
			// A leading dot followed by a digit, as in ".5", also starts a number.
			if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < src.Length && char.IsAsciiDigit(src[i + 1])))
			{
				toks.Add(Number(src, ref i, line, file));
				continue;
			}
			if (char.IsAsciiLetter(c) || c == '_')
			{
				int start = i;
				while (i < src.Length && (char.IsAsciiLetterOrDigit(src[i]) || src[i] == '_')) i++;
				string word = src[start..i];
				toks.Add(new Token(idents.Contains(word) ? TokenKind.Keyword : TokenKind.Identifier, word, line, file));
				continue;
			}
			string? op = null;
			// The first match wins, which is why Operators is ordered longest first.
			foreach (var cand in Operators)
				if (string.CompareOrdinal(src, i, cand, 0, cand.Length) == 0) { op = cand; break; }
			if (op is null) throw new NssCompileException(file, line, "UNEXPECTED CHARACTER");
			toks.Add(new Token(TokenKind.Operator, op, line, file));
			i += op.Length;
		}
		toks.Add(new Token(TokenKind.End, "", line, file));
		return toks;
	}

	private static Token Number(string src, ref int i, int line, string file)
	{
		int start = i;
		// Prefixed literals scan hex digits for every base, then reject any digit too large for
		// it, e.g. "0b12" fails on 2; "0x" with no digits yields 0.
		if (src[i] == '0' && i + 1 < src.Length && src[i + 1] is 'x' or 'X' or 'b' or 'B' or 'o' or 'O')
		{
			char k = (char)(src[i + 1] | 32);
			i += 2;
			int s = i;
			while (i < src.Length && char.IsAsciiHexDigit(src[i])) i++;
			string body = src[s..i];
			long v = 0;
			int @base = k == 'x' ? 16 : k == 'b' ? 2 : 8;
			foreach (char ch in body)
			{
				int d = Convert.ToInt32(ch.ToString(), 16);
				if (d >= @base) throw new NssCompileException(file, line, "INVALID INTEGER CONSTANT");
				v = v * @base + d;
			}
			// v is accumulated as a long and cast to int, keeping the low 32 bits under the
			// default unchecked context.
			return new Token(TokenKind.Int, src[start..i], line, file) { IntValue = (int)v };
		}
		while (i < src.Length && char.IsAsciiDigit(src[i])) i++;
		bool isFloat = false;
		if (i < src.Length && src[i] == '.') { isFloat = true; i++; while (i < src.Length && char.IsAsciiDigit(src[i])) i++; }
		// The exponent needs a digit or sign after the e; otherwise "1e" stays an Int 1 and "e" is
		// lexed next.
		if (i + 1 < src.Length && (src[i] | 32) == 'e' && (char.IsAsciiDigit(src[i + 1]) || src[i + 1] is '+' or '-'))
		{
			isFloat = true; i += 2;
			while (i < src.Length && char.IsAsciiDigit(src[i])) i++;
		}
		// Text is taken before any f suffix, so "2.5f" parses from "2.5" and "3f" becomes a float
		// from "3".
		string text = src[start..i];
		if (i < src.Length && (src[i] | 32) == 'f') { isFloat = true; i++; }
		if (isFloat)
		{
			float v = (text.Contains('e') || text.Contains('E'))
				? float.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
				: FloatLiteral(text);
			return new Token(TokenKind.Float, text, line, file) { FloatValue = v };
		}
		// Decimal text too long for a long becomes long.MaxValue before the int cast.
		long l = long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long p) ? p : long.MaxValue;
		return new Token(TokenKind.Int, text, line, file) { IntValue = (int)l };
	}

	/// <summary>
	/// Adds digits before the dot as a whole number, then adds each fractional digit scaled by 0.1,
	/// 0.01 and so on: "2.5" gives 2 + 5 * 0.1; text with no dot yields just the whole part.
	/// </summary>
	private static float FloatLiteral(string text)
	{
		float value = 0f; int i = 0;
		while (i < text.Length && text[i] != '.') { value = value * 10 + (text[i] - '0'); i++; }
		var div = 0.1f; i++;
		for (; i < text.Length; i++) { value += (text[i] - '0') * div; div /= 10; }
		return value;
	}
}
