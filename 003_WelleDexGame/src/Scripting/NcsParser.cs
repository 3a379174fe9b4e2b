/*
 * parses nwscript.nss text line by line into engine structure names, engine functions and
 * constants. each line has its comment cut off, then is tried as a structure define, then as a
 * function, then as a constant. a line whose return type is unknown falls through to the constant
 * pattern. Int reads a stored constant back as a number.
 */
using System.Text.RegularExpressions;

namespace WelleDex.Game.Scripting;

/// <summary>one parameter of an engine function</summary>
public sealed record NssParam(NssType Type, string Name, string? Default);

/// <summary>an engine function the game scripts can call</summary>
public sealed record NssFunction(int Index, string Name, NssType Returns, NssParam[] Params);

/// <summary>
/// the functions, constants and engine structures declared in nwscript.nss.
/// </summary>
public sealed class NssDefinitions {
	/// <summary>
	/// the number in the define sets the order: Parse collects these in a SortedDictionary, so
	/// EngineStructures follows that number, not file order.
	/// </summary>
	private static readonly Regex Define = new(
		@"^#define\s+ENGINE_STRUCTURE_(\d+)\s+(\w+)", RegexOptions.Compiled);

	// return type, name, ( params ), ;
	// line comments are cut off before matching
	private static readonly Regex Function = new(
		@"^\s*(\w+)\s+(\w+)\s*\(([^)]*)\)\s*;", RegexOptions.Compiled);

	// type, name = value;
	private static readonly Regex Constant = new(
		@"^\s*(int|float|string|object|vector|location|json)\s+(\w+)\s*=\s*(.+?)\s*;", RegexOptions.Compiled);

	// a function's index is its position in the file
	public readonly List<NssFunction> Functions = [];
	/// <summary>
	/// only the first function of a name gets in here; a later duplicate still gets its own index
	/// in Functions.
	/// </summary>
	public readonly Dictionary<string, NssFunction> ByName = new(StringComparer.Ordinal);
	public readonly Dictionary<string, (NssType Type, string Value)> Constants = new(StringComparer.Ordinal);
	public readonly List<string> EngineStructures = [];

	public static NssDefinitions Parse(string source) {
		NssDefinitions d = new();
		SortedDictionary<int, string> structures = [];
		// removing "\r" lets files with CRLF line ends split cleanly.
		foreach (string raw in source.Replace("\r", "").Split('\n')) {
			string line = StripComment(raw);
			if (line.Length == 0) continue;
			Match m = Define.Match(line);
			if (m.Success) {
				structures[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
				continue;
			}
			m = Function.Match(line);
			if (m.Success && TryType(m.Groups[1].Value, out NssType ret)) {
				List<NssParam> pars = [];
				foreach (string p in SplitParams(m.Groups[3].Value)) {
					int eq = p.IndexOf('=');
					string head = (eq >= 0 ? p[..eq] : p).Trim();
					string[] words = head.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
					// a parameter with fewer than two words or an unknown type is dropped, and the
					// following parameters move up one place in the array.
					if (words.Length < 2 || !TryType(words[0], out NssType pt)) continue;
					pars.Add(new NssParam(pt, words[1],
						eq >= 0 ? p[(eq + 1)..].Trim() : null));
				}
				// the index is the count before adding, so the first function parsed gets 0.
				NssFunction f = new(d.Functions.Count, m.Groups[2].Value, ret, pars.ToArray());
				d.Functions.Add(f);
				d.ByName.TryAdd(f.Name, f);
				continue;
			}
			m = Constant.Match(line);
			if (m.Success && TryType(m.Groups[1].Value, out NssType ct))
				d.Constants.TryAdd(m.Groups[2].Value, (ct, m.Groups[3].Value));
		}
		d.EngineStructures.AddRange(structures.Values);
		return d;
	}

	private static string StripComment(string line) {
		bool str = false;
		// the loop stops one short because it looks at line[i + 1]; toggling on each quote keeps a
		// "//" inside a string literal from counting as a comment.
		for (int i = 0; i < line.Length - 1; i++) {
			if (line[i] == '"') str = !str;
			if (!str && line[i] == '/' && line[i + 1] == '/') return line[..i].Trim();
		}
		return line.Trim();
	}

	private static IEnumerable<string> SplitParams(string s) {
		int depth = 0, start = 0;
		bool str = false;
		for (int i = 0; i < s.Length; i++) {
			char c = s[i];
			if (c == '"') str = !str;
			if (str) continue;
			// bracket depth keeps commas inside a default out of the split: "vector v=[1.0,2.0],
			// int n" gives "vector v=[1.0,2.0]" and " int n".
			if (c is '(' or '[') depth++;
			else if (c is ')' or ']') depth--;
			else if (c == ',' && depth == 0) {
				yield return s[start..i];
				start = i + 1;
			}
		}
		// the text after the last comma is yielded unless the whole list is blank, so "()" yields
		// no parameters.
		if (s.Trim().Length > 0) yield return s[start..];
	}

	public static bool TryType(string name, out NssType type) {
		type = name switch {
			"void" => NssType.Void,
			"int" => NssType.Int,
			"float" => NssType.Float,
			"string" => NssType.String,
			"object" => NssType.Object,
			"vector" => NssType.Vector,
			"action" => NssType.Action,
			"effect" => NssType.Effect,
			"event" => NssType.Event,
			"location" => NssType.Location,
			"talent" => NssType.Talent,
			"itemproperty" => NssType.ItemProperty,
			"sqlquery" => NssType.SqlQuery,
			"cassowary" => NssType.Cassowary,
			"json" => NssType.Json,
			_ => (NssType)255,
		};
		// (NssType)255 marks a name that matched none of the cases.
		return type != (NssType)255;
	}

	/// <summary>
	/// an int constant from nwscript.nss; throws when the game data does
	/// not declare it
	/// </summary>
	public int Int(string name) {
		// a constant declared with a type other than int also throws here.
		if (!Constants.TryGetValue(name, out var c) || c.Type != NssType.Int)
			throw new KeyNotFoundException(
				name + " is not in nwscript.nss: the game data is older than WelleDex needs; update Neverwinter Nights: Enhanced Edition");
		return ParseInt(c.Value);
	}

	private static int ParseInt(string v) {
		v = v.Trim();
		// hex goes through uint, so "0xFFFFFFFF" becomes -1 rather than overflowing int.Parse.
		return v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
			? (int)uint.Parse(v[2..], System.Globalization.NumberStyles.HexNumber)
			: int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
	}
}
