/*
 * Looks up labelled numeric tuning values in the ruleset table. Each loaded table is parsed once
 * into a case-insensitive map, and the caller's fallback is returned for any absent or unparsable
 * label.
 */
using System.Globalization;
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Rules;

/// <summary>
/// Module tuning constants from ruleset.2da (Label/Value), cached per table.
/// </summary>
public static class Ruleset
{
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TwoDA, Dictionary<string, float>> Cache = new();

	public static float Float(World w, string label, float fallback)
	{
		var t = w.Resources.TwoDA("ruleset");
		var map = Cache.GetValue(t, Build);
		return map.TryGetValue(label, out var v) ? v : fallback;
	}

	/// <summary>
	/// MathF.Round rounds halves to even, so a stored 2.5 yields 2 and 3.5 yields 4.
	/// </summary>
	public static int Int(World w, string label, int fallback) => (int)MathF.Round(Float(w, label, fallback));

	static Dictionary<string, float> Build(TwoDA t)
	{
		var map = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < t.RowCount; i++)
		{
			var k = t.Get(i, "Label");
			if (k.Length == 0) continue;
			var v = t.Get(i, "Value").TrimEnd('f', 'F'); // "-1f" forms
			if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) map[k] = f;
		}
		return map;
	}
}
