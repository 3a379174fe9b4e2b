/*
 * Reads one item's JSON object into an ItemInfo for the info column. The local readers fall back
 * to a default when a key is missing or holds the wrong JSON kind. Armor fields are filled only
 * when an "armor" object exists. Property and requirement texts pass through ItemText.Clean.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace WelleDex.Client.UI;

// What the info column reads out of one item's JSON dump.

public sealed record ItemLine(string Text, bool Bad = false,
	bool Temporary = false, bool Met = true);

public sealed record ItemInfo
{
	public string Type = "", Category = "misc", Damage = "", DamageType = "",
		Critical = "";
	/// <summary>
	/// -1 is the default for AC, Charges, Value and MaxDex, and From keeps it for missing keys.
	/// </summary>
	public int Panel = 1, AC = -1, Charges = -1, Weight, Value = -1;
	public int MaxStack = 1, Width = 1, Height = 1, Slots;
	public string ArmorWeight = "", InventorySound = "";
	public int MaxDex = -1, CheckPenalty, SpellFailure;
	public bool HasArmor, Plot, Stolen, Cursed, Usable;
	public List<ItemLine> Properties = new(), Requirements = new();

	/// <summary>
	/// Any single property line makes the item count as magic.
	/// </summary>
	public bool IsMagic => Properties.Count > 0;

	public static ItemInfo? From(JsonElement e)
	{
		// Non-object input gives null, not an empty record.
		if (e.ValueKind != JsonValueKind.Object)
			return null;
		string str(string n) =>
			e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
				? v.GetString() ?? "" : "";
		// Only Number kinds are read: a missing "panel" gives 1, and so does the string "3".
		int num(string n, int d = 0) =>
			e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
				? v.GetInt32() : d;
		// Only a JSON true sets a flag, so a string "true" or a missing key reads as false.
		bool flag(string n) =>
			e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
		var i = new ItemInfo
		{
			Type = str("type"), Category = str("category"),
			Damage = str("damage"), DamageType = str("damageType"),
			Critical = str("critical"),
			InventorySound = e.TryGetProperty("inventorySound", out var isv)
				&& isv.ValueKind == JsonValueKind.String ? isv.GetString() : null,
			Panel = num("panel", 1), AC = num("ac", -1),
			Charges = num("charges", -1), Weight = num("weight"),
			Value = num("value", -1), MaxStack = num("maxStack", 1),
			Width = num("width", 1), Height = num("height", 1),
			Slots = num("slots"), Plot = flag("plot"), Stolen = flag("stolen"),
			Cursed = flag("cursed"), Usable = flag("usable")
		};
		if (e.TryGetProperty("armor", out var ar) && ar.ValueKind == JsonValueKind.Object)
		{
			// HasArmor is set even for an empty armor object, which leaves MaxDex at -1 and both
			// penalties at 0.
			i.HasArmor = true;
			i.ArmorWeight = ar.TryGetProperty("weight", out var ai) ? ai.GetString() ?? "" : "";
			i.MaxDex = ar.TryGetProperty("maxDex", out var ax) ? ax.GetInt32() : -1;
			i.CheckPenalty = ar.TryGetProperty("checkPenalty", out var ac) ? ac.GetInt32() : 0;
			i.SpellFailure = ar.TryGetProperty("spellFailure", out var als) ? als.GetInt32() : 0;
		}
		if (e.TryGetProperty("properties", out var pr) && pr.ValueKind == JsonValueKind.Array)
			foreach (var p in pr.EnumerateArray())
				i.Properties.Add(new ItemLine(
					ItemText.Clean(p.GetProperty("text").GetString() ?? ""),
					p.TryGetProperty("bad", out var pb) && pb.GetBoolean(),
					p.TryGetProperty("temporary", out var pt) && pt.GetBoolean()));
		// A requirement with no "met" key counts as met.
		if (e.TryGetProperty("requirements", out var rq) && rq.ValueKind == JsonValueKind.Array)
			foreach (var r in rq.EnumerateArray())
				i.Requirements.Add(new ItemLine(
					ItemText.Clean(r.GetProperty("text").GetString() ?? ""), Met: !r.TryGetProperty("met", out var rm) || rm.GetBoolean()));
		return i;
	}
}
