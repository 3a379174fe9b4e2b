/*
 * Exposes the combat-related NWNX Creature functions, most of which read or write a creature's
 * CreatureOverrides layer. Each handler pops its arguments from the NwnxCall in a fixed order and
 * then either pushes a result or changes state. Setters reach the layer through O. Getters read
 * the Overrides property through null-conditional access and fall back to defaults. Queries that
 * need game rules delegate to the world's CombatSystem and its CreatureCombatRules, and push a
 * sentinel such as -1 or -255 when the creature or the rules are missing. Setters with a persist
 * flag hand a value to CreatureOverridesPersistence, or null when nothing should be persisted.
 */
namespace WelleDex.Game.Nwnx.Plugins;

using WelleDex.Aurora.Formats;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Progression;
using WelleDex.Game.Rules;
using WelleDex.Game.Spells;
using WelleDex.Net;

internal static partial class CreaturePlugin
{
    // Reads and writes the per-object combat override layer.

    private static CombatSystem Combat(NwnxCall n) => n.World.System<CombatSystem>();
    /// <summary>
    /// Yields null when the combat system's rules are some other type, so the rule-based getters
    /// fall back to their sentinel instead of calling into it.
    /// </summary>
    private static CreatureCombatRules? CombatRules(NwnxCall n) => Combat(n).Rules as CreatureCombatRules;

    /// <summary>
    /// Callers pass null when the setting is cleared or when the persist flag is off; otherwise
    /// they pass the value just stored.
    /// </summary>
    private static void Persist(Creature c, string name, int? value)
        => CreatureOverridesPersistence.Persist(c, name, value);

    // Pins the object's base attack bonus, clamped to 0..254.
    [NwnxFunc("Creature", "SetBaseAttackBonus")]
    private static void SetBab(NwnxCall n)
    {
        // Both arguments are popped before the null check, so the call's stack is consumed in full
        // even when the object is missing.
        var obj = n.PopObject<Creature>();
        var value = n.PopInt();
        if (obj == null) return;
        // For example, 300 is stored as 254 and -5 as 0.
        O(obj).BaseAttackBonus = Math.Clamp(value, 0, 254);
    }

    // Returns the attacks-per-round count; the semantics live in CreatureRules.AttacksPerRound.
    [NwnxFunc("Creature", "GetAttacksPerRound")]
    private static void AttacksPerRound(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        bool considerCleave = n.PopInt() != 0;
        // The flag is inverted on the way in, so a caller asking to consider cleave passes false
        // as the third argument; a missing creature pushes -1.
        n.Push(obj == null ? -1 : CreatureRules.AttacksPerRound(n.World, obj, !considerCleave));
    }

    [NwnxFunc("Creature", "GetAttackBonus")]
    private static void AttackBonus(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        bool offHand = n.PopInt() != 0;
        bool ignoreSizeModifier = n.PopInt() != 0;
        bool ignoreStrModifier = n.PopInt() != 0;
        bool ignoreMiscMods = n.PopInt() != 0;
        // Pushes -1 when the creature is missing or the rules are not CreatureCombatRules; the
        // four flags are popped in the order they are forwarded.
        n.Push(obj == null || CombatRules(n) is not { } r ? -1
            : r.OwnAttackBonus(obj, offHand, ignoreSizeModifier, ignoreStrModifier, ignoreMiscMods));
    }

    [NwnxFunc("Creature", "GetTotalEffectBonus")]
    private static void TotalEffectBonus(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int modifierType = n.PopInt();
        var versus = n.PopObject();
        bool includeItemEffects = n.PopInt() != 0;
        bool includeEffects = n.PopInt() != 0;
        // The category bounds are popped as cat2 low, cat2 high, cat1 low, cat1 high, and the
        // caller must push them in that order.
        int cat2Low = n.PopInt(), cat2High = n.PopInt(), cat1Low = n.PopInt(), cat1High = n.PopInt();
        bool nonCumulativeOnly = n.PopInt() != 0;
        n.Push(obj == null || CombatRules(n) is not { } r ? -1
            : r.TotalEffectBonus(obj, modifierType, versus, includeItemEffects, includeEffects,
                cat2Low, cat2High, cat1Low, cat1High, nonCumulativeOnly));
    }

    [NwnxFunc("Creature", "GetArmorClassVersus")]
    private static void ArmorClassVersus(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        var versus = n.PopObject<Creature>();
        bool touch = n.PopInt() != 0;
        // The sentinel here is -255, not -1. The flat-footed state comes from the combat system
        // and is passed to the rules.
        n.Push(obj == null || CombatRules(n) is not { } r ? -255
            : r.ArmorClassVersus(obj, versus, touch, Combat(n).IsFlatFooted(obj)));
    }

    [NwnxFunc("Creature", "GetFlatFooted")]
    private static void FlatFooted(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        n.Push(obj is not null && Combat(n).IsFlatFooted(obj));
    }

    // A missing attacker or target reads as false.
    [NwnxFunc("Creature", "GetIsFlanking")]
    private static void IsFlanking(NwnxCall n)
    {
        var attacker = n.PopObject<Creature>();
        var target = n.PopObject<Creature>();
        // Pushes false when a creature is paired with itself, checked by reference, before the
        // combat system is asked.
        n.Push(attacker is not null && target is not null && !ReferenceEquals(attacker, target)
            && Combat(n).IsFlanking(attacker, target));
    }

    [NwnxFunc("Creature", "GetArmorCheckPenalty")]
    private static void ArmorCheckPenalty(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        // Pushes 0 for a missing or polymorphed creature or an empty slot 2. Otherwise the
        // armor.2da row chosen by the chest item's AC gives ACCHECK, forced negative: 5 or -5 both
        // push -5.
        n.Push(obj is not { PolymorphForm: null } || !obj.Equipment.TryGetValue(2, out var chest)
            ? 0 : -Math.Abs(n.World.Resources.TwoDA("armor").GetInt(CreatureRules.ArmourItemAC(n.World, chest), "ACCHECK")));
    }

    [NwnxFunc("Creature", "GetShieldCheckPenalty")]
    private static void ShieldCheckPenalty(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        // Same pattern for equipment slot 32, using the item's base item row and ArmorCheckPen
        // from baseitems.2da.
        n.Push(obj is not { PolymorphForm: null } || !obj.Equipment.TryGetValue(32, out var shield)
            ? 0 : -Math.Abs(n.World.Resources.TwoDA("baseitems").GetInt(shield.BaseItem, "ArmorCheckPen")));
    }

    [NwnxFunc("Creature", "GetMaxAttackRange")]
    private static void MaxAttackRange(NwnxCall n)
    {
        var self = n.PopObject<Creature>();
        var target = n.PopObject();
        n.Push(self is not null && target is not null ? Combat(n).MaxAttackRange(self, target) : 0f);
    }

    [NwnxFunc("Creature", "GetMaximumBonusAttacks")]
    private static void MaximumBonusAttacks(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        // A missing creature pushes 0; a creature without overrides or without this setting pushes
        // 5.
        n.Push(obj is not null ? obj.Overrides?.MaxBonusAttacks ?? 5 : 0);
    }

    [NwnxFunc("Creature", "SetMaximumBonusAttacks")]
    private static void SetMaximumBonusAttacks(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int value = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (obj == null) return;
        var o = O(obj);
        // A negative value clears the override to null and also persists null, whatever the
        // persist flag says.
        o.MaxBonusAttacks = value >= 0 ? value : null;
        Persist(obj, "MAXIMUM_BONUS_ATTACKS", persist && value >= 0 ? value : null);
    }

    // Only hands 1 and 2 are kept; anything else maps to 0.
    private static int Hand(int hand) => hand is 1 or 2 ? hand : 0;

    /// <summary>
    /// Shared setter for the four critical tables, each keyed by (hand, group). Pops object,
    /// setting, hand, persist flag and group in that order. When clearOnNegative is set, a negative
    /// setting removes the entry instead of storing it.
    /// </summary>
    private static void SetCrit(NwnxCall n, Func<CreatureOverrides, Dictionary<(int Hand, int Group), int>> table,
        bool clearOnNegative, string kind)
    {
        var obj = n.PopObject<Creature>();
        int setting = n.PopInt();
        // Hands other than 1 and 2 collapse to 0; for example, hand 3 and hand 0 write the same
        // entry.
        int hand = Hand(n.PopInt());
        bool persist = n.PopInt() != 0;
        int group = n.PopInt();
        if (obj == null) return;
        var map = table(O(obj));
        bool clear = clearOnNegative && setting < 0;
        if (clear) map.Remove((hand, group));
        else map[(hand, group)] = setting;
        // The persistence key is built from kind, hand and group; a cleared entry or an unset
        // persist flag persists null.
        Persist(obj, CreatureOverridesPersistence.CritKey(kind, hand, group), persist && !clear ? setting : null);
    }

    /// <summary>
    /// Pushes the stored value, -1 when the creature is missing, and none when the creature has no
    /// overrides or no entry for that (hand, group).
    /// </summary>
    private static void GetCrit(NwnxCall n, Func<CreatureOverrides, Dictionary<(int Hand, int Group), int>> table, int none)
    {
        var obj = n.PopObject<Creature>();
        int hand = Hand(n.PopInt());
        int group = n.PopInt();
        // For example, a multiplier modifier with nothing stored for (1, 4) pushes 0, while the
        // override getter pushes -1 in the same case.
        n.Push(obj?.Overrides is { } o && table(o).TryGetValue((hand, group), out var v) ? v : obj == null ? -1 : none);
    }

    [NwnxFunc("Creature", "SetCriticalMultiplierModifier")]
    private static void SetCritMultMod(NwnxCall n)
        => SetCrit(n, o => o.CritMultiplierModifier, clearOnNegative: false, "MULTIPLIER_MODIFIER");
    [NwnxFunc("Creature", "GetCriticalMultiplierModifier")]
    private static void GetCritMultMod(NwnxCall n) => GetCrit(n, o => o.CritMultiplierModifier, none: 0);

    /// <summary>
    /// Override tables clear on negative input and read back -1 when unset; modifier tables store
    /// negatives as ordinary values.
    /// </summary>
    [NwnxFunc("Creature", "SetCriticalMultiplierOverride")]
    private static void SetCritMultOver(NwnxCall n)
        => SetCrit(n, o => o.CritMultiplierOverride, clearOnNegative: true, "MULTIPLIER_OVERRIDE");
    [NwnxFunc("Creature", "GetCriticalMultiplierOverride")]
    private static void GetCritMultOver(NwnxCall n) => GetCrit(n, o => o.CritMultiplierOverride, none: -1);

    [NwnxFunc("Creature", "SetCriticalRangeModifier")]
    private static void SetCritRangeMod(NwnxCall n)
        => SetCrit(n, o => o.CritRangeModifier, clearOnNegative: false, "RANGE_MODIFIER");
    [NwnxFunc("Creature", "GetCriticalRangeModifier")]
    private static void GetCritRangeMod(NwnxCall n) => GetCrit(n, o => o.CritRangeModifier, none: 0);

    [NwnxFunc("Creature", "SetCriticalRangeOverride")]
    private static void SetCritRangeOver(NwnxCall n)
        => SetCrit(n, o => o.CritRangeOverride, clearOnNegative: true, "RANGE_OVERRIDE");
    [NwnxFunc("Creature", "GetCriticalRangeOverride")]
    private static void GetCritRangeOver(NwnxCall n) => GetCrit(n, o => o.CritRangeOverride, none: -1);

    [NwnxFunc("Creature", "SetInitiativeModifier")]
    private static void SetInitiativeModifier(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int value = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (obj == null) return;
        // The modifier is stored unclamped; persistence receives null unless the persist flag is
        // set.
        O(obj).InitiativeModifier = value;
        Persist(obj, "INITIATIVE_MOD", persist ? value : null);
    }

    /// <summary>
    /// A missing creature, or one with no overrides, pushes 0.
    /// </summary>
    [NwnxFunc("Creature", "GetInitiativeModifier")]
    private static void GetInitiativeModifier(NwnxCall n)
        => n.Push(n.PopObject<Creature>()?.Overrides?.InitiativeModifier ?? 0);

    // OBJECT_INVALID addresses the server-wide table.
    [NwnxFunc("Creature", "SetAttackRollOverride")]
    private static void SetAttackRollOverride(NwnxCall n)
    {
        // The raw id is popped instead of an object so that OBJECT_INVALID can be told apart from
        // a live creature.
        uint id = n.PopObjectId();
        int roll = n.PopInt();
        int value = n.PopInt();
        // A creature id selects its own table, OBJECT_INVALID selects the server-wide table in
        // CreatureOverrideSystem, and any other id yields null so the call does nothing.
        var map = n.World.Get(id) is Creature c ? O(c).AttackRollOverride
            : id == GameObject.InvalidId ? n.World.System<CreatureOverrideSystem>().AttackRollOverride : null;
        // Only d20 faces 1 to 20 are written; a roll of 0 or 21 is ignored.
        if (map is not null && roll >= 1 && roll <= 20) map[roll] = value;
    }

    [NwnxFunc("Creature", "SetParryAllAttacks")]
    private static void SetParryAllAttacks(NwnxCall n)
    {
        uint id = n.PopObjectId();
        bool value = n.PopInt() != 0;
        // Same id dispatch as the attack roll override, but for a single flag.
        if (n.World.Get(id) is Creature c) O(c).ParryAllAttacks = value;
        else if (id == GameObject.InvalidId) n.World.System<CreatureOverrideSystem>().ParryAllAttacks = value;
    }

    [NwnxFunc("Creature", "DoCleaveAttack")]
    private static void DoCleaveAttack(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        if (obj != null) Combat(n).CleaveAttack(obj);
    }

    [NwnxFunc("Creature", "BroadcastAttackOfOpportunity")]
    private static void BroadcastAttackOfOpportunity(NwnxCall n)
    {
        var attackee = n.PopObject<Creature>();
        var target = n.PopObject<Creature>();
        // The third argument is popped and discarded; target may be null and is passed through.
        n.PopInt();
        if (attackee != null) Combat(n).BroadcastAttackOfOpportunity(attackee, target);
    }

    [NwnxFunc("Creature", "OverrideRangedProjectileVFX")]
    private static void OverrideRangedProjectileVfx(NwnxCall n)
    {
        var obj = n.PopObject<Creature>();
        int vfx = n.PopInt();
        bool persist = n.PopInt() != 0;
        if (obj == null) return;
        // A negative effect id clears the override and persists null.
        O(obj).RangedProjectileVfx = vfx >= 0 ? vfx : null;
        Persist(obj, "ORPVFX", persist && vfx >= 0 ? vfx : null);
        // The notification carries the raw popped value, negative or not, and is skipped when the
        // world has no output.
        n.World.Output?.Notify("creature-override", obj, new { Vfx = vfx });
    }

    /// <summary>
    /// Returns the first class entry whose Class equals classId, or null for a null creature or a
    /// class it lacks.
    /// </summary>
    private static CreatureClass? ClassOf(Creature? c, int classId) => c?.Classes.FirstOrDefault(k => k.Class == classId);
    private static void Changed(NwnxCall n, Creature c) => n.World.MarkChanged(c);
    /// <summary>
    /// Setters go through this accessor, while getters read the Overrides property directly so they
    /// can fall back to defaults.
    /// </summary>
    private static CreatureOverrides O(Creature c) => CreatureOverrides.Of(c);
    // Reads an int from the object's per-object NWNX state, or the fallback.
    private static int StateInt(NwnxCall n, GameObject? o, string key, int fallback = 0)
        => n.State(o).TryGetValue(key, out var v) && v.Value is int i ? i : fallback;
}
