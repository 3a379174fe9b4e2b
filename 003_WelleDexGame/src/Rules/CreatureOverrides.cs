using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Rules;

/// <summary>
/// Per-creature engine-rule overrides behind the NWNX/NX script-compatibility
/// layers: the nwscript names and parameters are reproduced, but the value goes
/// in here and the relevant rule system consults it.
/// </summary>
public sealed class CreatureOverrides
{
	/// <summary>movement factor; null = none.</summary>
	public float? MovementFactor;
	/// <summary>stamp of the speed effects the last movement-factor pass ran against (XOR-style hash of the identity hashes of the relevant effects).</summary>
	public int MovementFactorEffects;
	/// <summary>
	/// Kept beside the stamp so that a change in how many speed effects exist is seen even when two
	/// effect sets hash alike.
	/// </summary>
	public int MovementFactorEffectCount;
	/// <summary>time of the last movement-factor change that removed a speed effect; null = none.</summary>
	public double? MovementFactorRemovedAt;
	/// <summary>cap on the derived movement factor.</summary>
	public float MovementFactorCap;
	/// <summary>walking rate cap; null = none.</summary>
	public float? WalkRateCap;
	/// <summary>null = none.</summary>
	public float? PersonalSpace;
	/// <summary>null = none.</summary>
	public float? CreaturePersonalSpace;
	/// <summary>null = none.</summary>
	public float? Height;
	/// <summary>null = none.</summary>
	public float? HitDistance;
	/// <summary>null = none.</summary>
	public float? PreferredAttackDistance;
	/// <summary>null = none.</summary>
	public int? MaxBonusAttacks;
	public int BaseAttackBonus;
	public int InitiativeModifier;
	/// <summary>null = none.</summary>
	public int? SpellResistance;
	public int SpellResistanceEffects;
	public int MulticlassLimit;
	/// <summary>null = none.</summary>
	public int? RangedProjectileVfx;
	public bool ParryAllAttacks;
	/// <summary>critical threat ranges and multipliers, keyed by (hand, base item); base item -1 = any.</summary>
	public readonly System.Collections.Generic.Dictionary<(int Result, int Hand), int> CritMultiplierModifier = new(), CritMultiplierOverride = new(), CritRangeModifier = new(), CritRangeOverride = new();
	public readonly System.Collections.Generic.Dictionary<int, int> CasterLevelModifier = new(), CasterLevelOverride = new();
	public readonly System.Collections.Generic.Dictionary<(int Class, int Level), int> BonusSpells = new();
	/// <summary>negative key = incoming, positive key = outgoing.</summary>
	public readonly System.Collections.Generic.Dictionary<int, int> BypassImmunity = new();
	public uint LockOrientationTo = 0x7F000000;
	public readonly System.Collections.Generic.Dictionary<uint, int> MaxSellToStorePrice = new();
	public readonly System.Collections.Generic.Dictionary<int, int> AttackRollOverride = new();

	/// <summary>
	/// Created on first access and stored on the creature, so every call returns the same instance.
	/// Calling it only to read still allocates.
	/// </summary>
	public static CreatureOverrides Of(Creature c) => c.Overrides ??= new CreatureOverrides();

	/// <summary>combined identity hashes over the matching effects: changes when an added/removed effect is one we read.</summary>
	public static int EffectStamp(Creature c, System.Func<int, bool> types)
	{
		// HashCode is seeded per process and is order-sensitive. Stamps must not be saved, and the
		// same effects in another order give another stamp.
		var h = new System.HashCode();
		foreach (var e in c.Effects)
			if (types(e.Type))
				h.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(e));
		return h.ToHashCode();
	}

	/// <summary>stamp the speed state we just computed against and clear the removal time.</summary>
	public void StampMovementFactor(Creature c)
	{
		MovementFactorEffects = EffectStamp(c, IsSpeedEffect);
		MovementFactorEffectCount = c.Effects.Count(e => IsSpeedEffect(e.Type));
		// A fresh stamp means no pending removal, so the removal time is cleared.
		MovementFactorRemovedAt = null;
	}

	/// <summary>haste, slow and movement speed increase/decrease.</summary>
	public static bool IsSpeedEffect(int type) => type is NwRules.EffectHaste or NwRules.EffectSlow or NwRules.EffectMovementSpeedIncrease or NwRules.EffectMovementSpeedDecrease;

	/// <summary>the spell-resistance effect kinds (raise/lower resistance).</summary>
	public static bool IsSpellResistanceEffect(int type) => type is NwRules.EffectSpellResistanceIncrease or NwRules.EffectSpellResistanceDecrease;
}

public sealed class CreatureOverrideSystem : IWorldSystem
{
	public bool ParryAllAttacks;
	public readonly System.Collections.Generic.Dictionary<int, int> AttackRollOverride = new();
	public CreatureOverrideSystem(World world) { _ = world; }
	public void Step(float dt) { }
}

/// <summary>
/// Get/set for the things the NX compat functions consult, under the NWNX
/// creature variable prefix so an override survives a save and reload.
/// </summary>
public static class CreatureOverridesPersistence
{
	public const string Field = "NWNX_POS";
	const string Prefix = "NWNX_Creature!";

	/// <summary>
	/// Null deletes the saved key so a cleared override does not come back on reload.
	/// </summary>
	public static void Persist(Creature c, string name, int? value)
	{
		if (value != null) Nwnx.NwnxPersistence.Set(c, Prefix + name, Nwnx.NwnxValue.Int(value.Value), true);
		else Nwnx.NwnxPersistence.Delete(c, Prefix + name);
	}

	/// <summary>
	/// Must match Apply's split on '!'. ("MULTIPLIER_OVERRIDE", 1, 5) →
	/// "CRITICAL_MULTIPLIER_OVERRIDE!1!BI5"; with base item -1 → "CRITICAL_MULTIPLIER_OVERRIDE!1".
	/// </summary>
	public static string CritKey(string kind, int hand, int baseItem) => "CRITICAL_" + kind + '!' + hand + (baseItem >= 0 ? "!BI" + baseItem : "");
	/// <summary>
	/// A negative type means incoming and is written unsigned: -7 → "BYPASS_EFF_IMM_IN7". Apply
	/// negates it back.
	/// </summary>
	public static string BypassKey(int type) => type < 0 ? "BYPASS_EFF_IMM_IN" + -type : "BYPASS_EFF_IMM_OUT" + type;

	/// <summary>Additive read of saved overrides onto a freshly built creature.</summary>
	public static void Load(Creature c)
	{
		// Skips the key scan when the creature has no plugin values and its template has no saved
		// field.
		if (c.PluginValues == null && c.Template.GetString(Field, "").Length == 0) return;
		// Only int values under the prefix are applied. Keys that are absent leave existing
		// overrides alone, so this adds to the state and never resets it.
		foreach (var name in Nwnx.NwnxPersistence.Keys(c))
			if (name.StartsWith(Prefix, System.StringComparison.Ordinal) && Nwnx.NwnxPersistence.Get(c, name) is { Value: int v })
				Apply(CreatureOverrides.Of(c), name[Prefix.Length..], v);
	}

	/// <summary>
	/// Returns false for names it does not recognise. Load ignores the result, so unknown keys are
	/// skipped silently.
	/// </summary>
	static bool Apply(CreatureOverrides o, string name, int value)
	{
		const System.Globalization.NumberStyles D = System.Globalization.NumberStyles.Integer;
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		if (name == "ORPVFX") o.RangedProjectileVfx = value;
		else if (name == "INITIATIVE_MOD") o.InitiativeModifier = value;
		else if (name == "MAXIMUM_BONUS_ATTACKS") o.MaxBonusAttacks = value;
		else if (TrailingInt(name, "CASTERLEVEL_OVERRIDE") is { } co) o.CasterLevelOverride[co] = value;
		else if (TrailingInt(name, "CASTERLEVEL_MODIFIER") is { } cm) o.CasterLevelModifier[cm] = value;
		else if (TrailingInt(name, "BYPASS_EFF_IMM_OUT") is { } bo) o.BypassImmunity[bo] = value;
		else if (TrailingInt(name, "BYPASS_EFF_IMM_IN") is { } bi) o.BypassImmunity[-bi] = value;
		else if (name.StartsWith("CRITICAL_", System.StringComparison.Ordinal))
		{
			var p = name.Split('!');
			if (p.Length < 2 || !int.TryParse(p[1], D, inv, out var hand)) return false;
			// The base-item part is optional. If it is missing or does not parse, it becomes -1,
			// meaning any base item.
			var baseItem = p.Length > 2 && p[2].StartsWith("BI", System.StringComparison.Ordinal) && int.TryParse(p[2][2..], D, inv, out var b) ? b : -1;
			var k = (hand, baseItem);
			var map = p[0] switch { "CRITICAL_MULTIPLIER_MODIFIER" => o.CritMultiplierModifier, "CRITICAL_MULTIPLIER_OVERRIDE" => o.CritMultiplierOverride,
				"CRITICAL_RANGE_MODIFIER" => o.CritRangeModifier, "CRITICAL_RANGE_OVERRIDE" => o.CritRangeOverride, _ => null! };
			// An unknown CRITICAL_ kind is rejected rather than stored.
			if (map == null) return false;
			map[k] = value;
		}
		else return false;
		return true;
	}

	static int? TrailingInt(string name, string prefix)
		=> name.StartsWith(prefix, System.StringComparison.Ordinal) && int.TryParse(name[prefix.Length..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

	public static void Save(Creature c, GffStruct s) => Nwnx.NwnxPersistence.WriteField(c, s, false);
}
