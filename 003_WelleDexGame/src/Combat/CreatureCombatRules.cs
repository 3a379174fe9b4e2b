/*
 * Works out one creature's combat numbers from the 2DA tables, ruleset values, feats, action
 * modes, effects and item properties. PlanRound lists a round's attacks with their weapons and
 * iterative penalties. Context builds an AttackContext for one of them, and Prepare fills in
 * distance, sight, flat-footedness, denied Dexterity and flanking. AttackBonus, ArmorClass,
 * Concealment, Critical and Damage all read those fields, so Prepare has to run before them.
 * Weapon stats are cached per baseitems table in a static cache shared by every instance; each
 * instance keeps its own unlimited-ammo items and fetches its weapon overrides lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Combat;

/// <summary>
/// Creature combat rules: the attack round, attack bonus, armour class, concealment, critical
/// range and damage. Numbers come from the 2DA tables, the ruleset values and the creature's
/// feats, modes, effects and item properties.
/// </summary>
public sealed class CreatureCombatRules : ICombatRules
{
    /// <summary>
    /// Template field name that OneHalfStrength reads from a weapon item; any non-zero value there
    /// gives the weapon the one-and-a-half Strength damage bonus.
    /// </summary>
    public const string OneHalfStrengthField = "NWNX_WEAPON_ONEHALFSTR";

    // Weapon stats per base item, cached per baseitems table.
    private static readonly ConditionalWeakTable<TwoDA, Dictionary<int, WeaponStats>> StatsCache = new();

    /// <summary>
    /// Stats returned for a null weapon or a negative base item. Its BaseItem of -1 keeps it out of
    /// the per-row cache, and because Unarmed is set, HasWeaponFeat stops after these table feats
    /// and never consults the override lists.
    /// </summary>
    private static readonly WeaponStats UnarmedStats = new()
    {
        BaseItem = -1, Unarmed = true, Type = 2, CritThreat = 1, CritMult = 2, Size = 0,
        PreferredDistance = 1,
        Focus = 100, EpicFocus = 630, Spec = 138, EpicSpec = 668, ImprovedCritical = 62,
        Overwhelming = 720, Devastating = 506,
    };

    private readonly World _w;
    /// <summary>
    /// Case-insensitive, so blueprints that differ only in case share one item created by
    /// UnlimitedAmmo.
    /// </summary>
    private readonly Dictionary<string, Item> _virtualAmmo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled on first read of Overrides and then reused for the life of this instance.
    /// </summary>
    private WeaponRuleOverrides? _overrides;

    public CreatureCombatRules(World world) => _w = world;

    /// <summary>
    /// Resolved from CombatSystem on first use, so that system must be registered in the world
    /// before any caller needs weapon overrides.
    /// </summary>
    public WeaponRuleOverrides Overrides =>
        _overrides ??= _w.System<CombatSystem>().WeaponOverrides;

    // ----- Weapon feats ----------------------------------------------------

    private static int TableFeat(WeaponStats s, WeaponFeat kind) => kind switch
    {
        WeaponFeat.Focus => s.Focus,
        WeaponFeat.EpicFocus => s.EpicFocus,
        WeaponFeat.Specialization => s.Spec,
        WeaponFeat.EpicSpecialization => s.EpicSpec,
        WeaponFeat.ImprovedCritical => s.ImprovedCritical,
        WeaponFeat.OverwhelmingCritical => s.Overwhelming,
        WeaponFeat.DevastatingCritical => s.Devastating,
        WeaponFeat.WeaponOfChoice => s.OfChoice,
        _ => -1,
    };

    /// <summary>
    /// A weapon feat counts if the creature has the feat named in the weapon's table row. For
    /// anything but bare fists, any feat in the override list for that base item and kind also
    /// counts. Kinds that TableFeat maps to -1, such as GreaterFocus, can therefore only come from
    /// overrides.
    /// </summary>
    public bool HasWeaponFeat(Creature c, WeaponStats s, WeaponFeat kind)
    {
        if (Has(c, TableFeat(s, kind))) return true;
        if (s.Unarmed) return false;
        foreach (int feat in Overrides.Feats(s.BaseItem, kind))
            if (Has(c, feat)) return true;
        return false;
    }

    // ----- The weapon behind an item ---------------------------------------

    private TwoDA BaseItems => _w.Resources.TwoDA("baseitems");
    private int RI(string label, int fallback) => Ruleset.Int(_w, label, fallback);
    private float RF(string label, float fallback) => Ruleset.Float(_w, label, fallback);
    /// <summary>
    /// A negative feat id is never held, so the -1 that stands for a missing table column or an
    /// empty cell can never match a feat.
    /// </summary>
    private bool Has(Creature c, int feat) => feat >= 0 && CreatureRules.HasFeat(_w, c, feat, true);

    private static bool HasEffect(GameObject o, int type) => CombatVision.Has(o, type);

    private int Mod(Creature c, int ability) => CreatureRules.AbilityModifier(_w, c, ability);

    /// <summary>A weapon item's stats; <c>null</c> is bare fists.</summary>
    public WeaponStats Stats(Item? weapon) => weapon == null ? UnarmedStats : Stats(weapon.BaseItem);

    /// <summary>
    /// The cache is keyed by the TwoDA instance through a ConditionalWeakTable. A reloaded
    /// baseitems table gets a fresh dictionary, and the old one can be collected along with its
    /// table. The lock serialises reads and inserts on the dictionary that every instance shares.
    /// </summary>
    public WeaponStats Stats(int baseItem)
    {
        if (baseItem < 0) return UnarmedStats;
        var bi = BaseItems;
        var cache = StatsCache.GetValue(bi, _ => new());
        lock (cache)
        {
            if (cache.TryGetValue(baseItem, out var got)) return got;

            // Returns -1 when the column is missing or the cell is empty, so a missing feat column
            // and an empty cell both mean no feat.
            int ReqFeat(string col) =>
                bi.ColumnIndex(col) >= 0 && !bi.IsEmpty(baseItem, col) ? bi.GetInt(baseItem, col, -1) : -1;
            // The WeaponWield value decides two flags below: 11 on a ranged row marks a thrown
            // weapon, and 9 marks a creature weapon.
            int readiedAs = bi.GetInt(baseItem, "WeaponWield", 0);
            // A non-empty RangedWeapon cell makes the row ranged, and its value becomes
            // AmmoBaseItem, which AmmoFor uses to reject mismatched ammunition.
            bool ranged = !bi.IsEmpty(baseItem, "RangedWeapon");
            var proficiency = new List<int>();
            // Proficiency feats come from ReqFeat0 to ReqFeat4, and missing ones are skipped. An
            // empty list means FeatAttackBonus never applies the non-proficiency penalty.
            for (int i = 0; i < 5; i++)
            {
                int feat = ReqFeat("ReqFeat" + i);
                if (feat >= 0) proficiency.Add(feat);
            }
            // Critical threat and multiplier are raised to at least 1. FinesseColumn records only
            // whether the table has the finesse column at all. Where the IsMonkWeapon column is
            // absent, only base item 40 counts as a monk weapon.
            var stats = new WeaponStats
            {
                BaseItem = baseItem,
                NumDice = bi.GetInt(baseItem, "NumDice", 0),
                Die = bi.GetInt(baseItem, "DieToRoll", 0),
                CritThreat = Math.Max(1, bi.GetInt(baseItem, "CritThreat", 1)),
                CritMult = Math.Max(1, bi.GetInt(baseItem, "CritHitMult", 2)),
                Type = bi.GetInt(baseItem, "WeaponType", 2),
                Size = bi.GetInt(baseItem, "WeaponSize", 0),
                Wield = readiedAs,
                Ranged = ranged,
                Thrown = ranged && readiedAs == 11,
                Creature = readiedAs == 9,
                AmmoType = bi.GetInt(baseItem, "AmmunitionType", 0),
                AmmoBaseItem = ranged ? bi.GetInt(baseItem, "RangedWeapon", -1) : -1,
                Focus = ReqFeat("WeaponFocusFeat"),
                EpicFocus = ReqFeat("EpicWeaponFocusFeat"),
                Spec = ReqFeat("WeaponSpecializationFeat"),
                EpicSpec = ReqFeat("EpicWeaponSpecializationFeat"),
                ImprovedCritical = ReqFeat("WeaponImprovedCriticalFeat"),
                Overwhelming = ReqFeat("EpicWeaponOverwhelmingCriticalFeat"),
                Devastating = ReqFeat("EpicWeaponDevastatingCriticalFeat"),
                OfChoice = ReqFeat("WeaponOfChoiceFeat"),
                PreferredDistance = bi.GetFloat(baseItem, "PrefAttackDist", 1f),
                ProficiencyFeats = proficiency.ToArray(),
                FinesseColumn = bi.ColumnIndex("WeaponFinesseMinimumCreatureSize") >= 0,
                FinesseSize = bi.ColumnIndex("WeaponFinesseMinimumCreatureSize") >= 0 &&
                    !bi.IsEmpty(baseItem, "WeaponFinesseMinimumCreatureSize")
                    ? bi.GetInt(baseItem, "WeaponFinesseMinimumCreatureSize", -1) : -1,
                Monk = bi.ColumnIndex("IsMonkWeapon") >= 0
                    ? bi.GetInt(baseItem, "IsMonkWeapon", 0) != 0
                    : baseItem == 40,
            };
            // Stored inside the lock, so the first caller's object is the one every later caller
            // gets back.
            cache[baseItem] = stats;
            return stats;
        }
    }

    /// <summary>Whether an item is a weapon: ranged, or with a weapon type in its row.</summary>
    public bool IsWeapon(Item? item) =>
        item != null && (Stats(item).Ranged || BaseItems.GetInt(item.BaseItem, "WeaponType", 0) > 0);

    /// <summary>
    /// What a creature carries as weapons: the main hand, the off hand (a double weapon counts
    /// for both) and, with nothing in hand, its creature weapons.
    /// </summary>
    public (Item? Primary, Item? Off, List<Item> Others) Weapons(Creature c)
    {
        // The right hand gives the main weapon. A melee main weapon that is double also fills the
        // off hand; otherwise the off hand is a melee weapon in the left hand. A ranged main
        // weapon gets no off hand. An empty right hand promotes a left-hand melee weapon to main.
        // For example, longsword plus dagger gives (longsword, dagger, []), while bow plus dagger
        // gives (bow, null, []).
        var hand = c.Equipment.GetValueOrDefault((int)EquipSlot.RightHand);
        var off = c.Equipment.GetValueOrDefault((int)EquipSlot.LeftHand);
        Item? main = IsWeapon(hand) ? hand : null;
        Item? offHand = null;
        if (main != null && !Stats(main).Ranged)
        {
            if (Stats(main).IsDouble) offHand = main;
            else if (IsWeapon(off) && !Stats(off).Ranged) offHand = off;
        }
        else if (main == null && IsWeapon(off) && !Stats(off).Ranged)
            main = off;
        var rest = new List<Item>();
        // Creature weapons are gathered only when no held weapon became the main weapon.
        if (main == null)
            foreach (int i in new[] { (int)EquipSlot.CreatureRight, (int)EquipSlot.CreatureLeft, (int)EquipSlot.CreatureBite })
                if (c.Equipment.TryGetValue(i, out var w)) rest.Add(w);
        return (main, offHand, rest);
    }

    /// <summary>
    /// A monk with a monk weapon (or unarmed) and neither armour nor shield.
    /// </summary>
    public bool MonkProgression(Creature c, Item? main)
    {
        // Requires levels in class 5. Bare fists qualify, and so does a weapon marked as a monk
        // weapon in its row or listed in the override set. The creature must also show zero base
        // AC from both armour and shield.
        if (CreatureRules.ClassLevel(c, 5) <= 0) return false;
        if (main != null && !Stats(main).Monk && !Overrides.MonkWeapons.Contains(main.BaseItem))
            return false;
        return CreatureRules.ArmourBaseAC(_w, c) == 0 && CreatureRules.ShieldBaseAC(_w, c) == 0;
    }

    // ----- Combat modes ----------------------------------------------------

    private bool InMode(Creature c, int mode) => c.ActionModes.Contains(mode);

    /// <summary>
    /// All three must hold: mode 6 active, feat 204 held, and monk progression with the given main
    /// weapon.
    /// </summary>
    public bool FlurryActive(Creature c, Item? main) =>
        InMode(c, 6) && Has(c, 204) && MonkProgression(c, main);

    /// <summary>Rapid shot: its mode and feat, with a ranged weapon that is no crossbow.</summary>
    public bool RapidShotActive(Creature c, Item? main) =>
        InMode(c, 7) && Has(c, 30) && main != null &&
        Stats(main).Ranged && !Stats(main).IsCrossbow;

    /// <summary>
    /// Needs both mode 11 and feat 425. PlanRound then replaces the round's attack count and drops
    /// bonus and off-hand attacks.
    /// </summary>
    public bool DirtyFightingActive(Creature c) =>
        InMode(c, 11) && Has(c, 425);

    /// <summary>
    /// The iterative attack penalty step: the monk value for a monk in progression, else the normal one.
    /// </summary>
    public int IterativePenalty(Creature c, Item? main) =>
        MonkProgression(c, main)
            ? RI("MULTIPLE_ATTACKS_BAB_PENALTY_MULTIPLIER_MONK", 3)
            : RI("MULTIPLE_ATTACKS_BAB_PENALTY_MULTIPLIER", 5);

    // ----- The combat round ------------------------------------------------

    /// <summary>
    /// Plans every attack of one round: the base attacks, the bonus attacks and the off-hand attacks.
    /// </summary>
    public IReadOnlyList<PlannedAttack> PlanRound(Creature c)
    {
        // Creature state is initialised first so that the attack count and feat checks below see
        // current values.
        WelleDex.Game.Rules.CreatureRules.EnsureInit(_w, c);
        var result = new List<PlannedAttack>();
        // Mode 2 plans an empty round.
        if (InMode(c, 2)) return result;

        var (main, offHand, cw) = Weapons(c);
        var stats = Stats(main);
        int attacks = WelleDex.Game.Rules.CreatureRules.AttacksPerRound(_w, c, true);
        // Clamped so that a negative ruleset value cannot turn later attacks into bonuses.
        int step = Math.Max(0, IterativePenalty(c, main));

        // Without feat 411, a crossbow caps the base attacks at CROSSBOW_ATTACKS, which is raised
        // to at least 1.
        bool crossbow = stats.IsCrossbow && !Has(c, 411);
        if (crossbow)
            attacks = Math.Min(attacks, Math.Max(1, RI("CROSSBOW_ATTACKS", 1)));
        bool hasted = WelleDex.Game.Rules.CreatureRules.IsHasted(c);
        bool slowed = WelleDex.Game.Rules.CreatureRules.IsSlowed(c);
        int bonus = 0;
        if (hasted) bonus += RI("HASTED_BONUS_ATTACKS", 1);
        // Slow replaces the base attack count outright rather than subtracting from it. Haste
        // still adds its bonus attack on top.
        if (slowed) attacks = Math.Max(1, RI("SLOWED_ATTACKS", 1));

        // Bonus attacks from type 99 effects are summed from Ints[0] and capped by the creature's
        // MaxBonusAttacks override, or 5 without one.
        int extra = 0;
        foreach (var e in c.Effects)
            if (e.Type == 99) extra += e.Ints[0];
        int maxBonus = c.Overrides?.MaxBonusAttacks ?? 5;
        bonus += Math.Min(extra, maxBonus);

        if (RapidShotActive(c, main)) bonus += 1;
        if (FlurryActive(c, main)) bonus += 1;

        bool dirtyFighting = DirtyFightingActive(c);
        // Dirty fighting runs after every other adjustment, so it overrides slow, crossbow limits
        // and every bonus attack.
        if (dirtyFighting)
        {
            attacks = Math.Max(1, RI("DIRTY_FIGHTING_NUM_ATTACKS_PER_ROUND", 1));
            bonus = 0;
        }

        // Creature weapons take turns by attack index. With three of them, attack 4 uses the
        // second one. Without creature weapons, every attack uses the main weapon, which may be
        // null for bare fists.
        Item? weaponFor(int i) => cw.Count > 0 ? cw[i % cw.Count] : main;

        // Each base attack steps down by the iterative penalty. With 4 attacks and a step of 5,
        // the penalties are 0, 5, 10 and 15.
        for (int i = 0; i < attacks; i++)
            result.Add(new PlannedAttack { Weapon = weaponFor(i), Penalty = i * step });
        // Bonus attacks come after the base attacks, and their penalties start again from 0. Their
        // count is clamped to between 0 and the larger of 5 and maxBonus. For example, haste plus
        // rapid shot gives two extra attacks at penalties 0 and 5.
        result.AddRange(Enumerable.Range(0, Math.Clamp(bonus, 0, Math.Max(5, maxBonus)))
            .Select(i => new PlannedAttack { Weapon = weaponFor(i), Extra = true, Penalty = i * step }));

        // The first off-hand attack carries no iterative penalty. Feat 20 adds a second one at the
        // step or 5, whichever is larger.
        if (offHand != null && !dirtyFighting)
        {
            result.Add(new PlannedAttack { Weapon = offHand, OffHand = true });
            if (Has(c, 20))
                result.Add(new PlannedAttack { Weapon = offHand, OffHand = true, Penalty = Math.Max(step, 5) });
        }
        return result;
    }

    /// <summary>
    /// Builds the context of one attack and prepares its situation.
    /// </summary>
    public AttackContext Context(Creature attacker, GameObject target, Item? weapon, bool offHand, IDice dice)
    {
        // Ammunition is looked up only for fired ranged weapons; thrown weapons are themselves the
        // missile. Prepare runs last so that the returned context is ready for the bonus, AC and
        // damage methods.
        var stats = Stats(weapon);
        var a = new AttackContext
        {
            World = _w,
            Attacker = attacker,
            Target = target,
            Dice = dice,
            Weapon = weapon,
            OffHand = offHand,
            Ranged = stats.Ranged,
            Thrown = stats.Thrown,
            CreatureWeapon = stats.Creature,
        };
        if (a.Ranged && !a.Thrown && weapon != null)
            a.Ammo = AmmoFor(attacker, weapon);
        Prepare(a);
        return a;
    }

    // ----- Ammunition ------------------------------------------------------

    public static int AmmoSlot(int ammoType) => ammoType switch
    {
        1 => (int)EquipSlot.Arrows,
        2 => (int)EquipSlot.Bolts,
        3 => (int)EquipSlot.Bullets,
        _ => 0,
    };

    /// <summary>
    /// AmmoSlot maps ammunition types 1 to 3 to the quiver slots and gives 0 for any other type,
    /// which means the launcher has no slot to draw from.
    /// </summary>
    public Item? AmmoFor(Creature c, Item launcher)
    {
        var stats = Stats(launcher);
        // An unlimited-ammo property takes precedence over whatever is equipped in the quiver
        // slot.
        var unlimited = UnlimitedAmmo(launcher);
        if (unlimited != null) return unlimited;

        int slot = AmmoSlot(stats.AmmoType);
        if (slot == 0) return null;
        var item = c.Equipment.GetValueOrDefault(slot);
        if (item == null || item.IsDestroyed) return null;
        // When the launcher row names an ammunition base item, equipped ammunition of any other
        // base item is treated as none.
        return stats.AmmoBaseItem >= 0 && item.BaseItem != stats.AmmoBaseItem ? null : item;
    }

    /// <summary>
    /// The ammunition an unlimited-ammo launcher fires: the blueprint named by
    /// <c>iprp_ammocost</c> for the property's cost value, created once per blueprint.
    /// </summary>
    public Item? UnlimitedAmmo(Item launcher)
    {
        // Only the first property of type 61 is read, and its Valid flag is not checked here.
        var property = launcher.Properties.FirstOrDefault(p => p.Type == 61);
        if (property == null) return null;
        var stats = Stats(launcher);
        string group = stats.AmmoType switch
        {
            1 => "Arrow",
            2 => "Bolt",
            3 => "Bullet",
            _ => "",
        };
        // Without an ammunition group the cost table has no column to read, so no ammunition is
        // produced.
        if (group.Length == 0) return null;
        var costTable = _w.Resources.TwoDA("iprp_ammocost");
        // The cost value is raised to at least row 1, and an empty cell falls back to row 1. A
        // cost value of 0 therefore reads row 1.
        string blueprint = costTable.Get(Math.Max(1, property.CostTableValue), group);
        if (blueprint.Length == 0) blueprint = costTable.Get(1, group);
        if (blueprint.Length == 0) return null;
        // Created once per blueprint and then reused, so every later shot from any launcher naming
        // that blueprint gets the same Item instance.
        if (!_virtualAmmo.TryGetValue(blueprint, out var ammo))
            _virtualAmmo[blueprint] = ammo = _w.Items.FromBlueprint(blueprint.ToLowerInvariant());
        return ammo;
    }

    /// <summary>
    /// Checks only for a type 61 property, without the validity check or the ammunition-group
    /// lookup that UnlimitedAmmo does.
    /// </summary>
    public bool HasUnlimitedAmmo(Item launcher) =>
        launcher.Properties.Any(p => p.Type == 61);

    // ----- The attack situation --------------------------------------------

    /// <summary>Distance, sight, flat-footedness, denied Dexterity and flanking of an attack.</summary>
    public void Prepare(AttackContext a)
    {
        var attacker = a.Attacker;
        // Distance is measured in the horizontal plane only; height is ignored.
        a.Distance = Vector2.Distance(new Vector2(attacker.Position.X, attacker.Position.Y),
            new Vector2(a.Target.Position.X, a.Target.Position.Y));
        a.TargetUnseen = !CombatHooks.CanSee(_w, attacker, a.Target);

        // A non-creature target is always denied Dexterity, and is never flat-footed or flanked.
        // Sneak attack can still qualify through denied Dexterity, but IsSneakImmune treats
        // non-creatures as critical-immune.
        if (a.Target is not Creature t)
        {
            a.AttackerUnseen = false;
            a.TargetDeniedDex = true;
            a.FlatFooted = false;
            a.Flanked = false;
            return;
        }

        // The attacker counts as unseen when the target cannot see it through CombatHooks, and
        // either the attacker lacks effect 58 or CombatVision's check also fails.
        a.AttackerUnseen = !CombatHooks.CanSee(_w, t, attacker) &&
            (!HasEffect(attacker, 58) ||
             !CombatVision.CanSee(_w, t, attacker, false));

        // A value equal to 0x7F000000 marks the target as flat-footed. Flanking needs a value that
        // is neither that nor the attacker's own id, and then the IsFlanked checks.
        uint flat = _w.System<CombatSystem>().TargetOf(t);
        a.FlatFooted = flat == 0x7F000000u;
        a.TargetDeniedDex = DeniedDex(t, a.AttackerUnseen, a.FlatFooted);
        a.Flanked = flat != 0x7F000000u && flat != attacker.Id && IsFlanked(a);
    }

    /// <summary>
    /// An unseen attacker or a flat-footed target denies the target its Dexterity bonus,
    /// unless the target has uncanny dodge.
    /// </summary>
    public bool DeniedDex(Creature t, bool attackerUnseen, bool flatFooted)
    {
        // With a visible attacker and a target that is not flat-footed there is nothing to deny,
        // and uncanny dodge is not consulted.
        if (!attackerUnseen && !flatFooted) return false;
        return !CombatVision.UncannyDodge(_w, t);
    }

    /// <summary>
    /// Whether the target counts as flanked: ranged attacks only up to a distance, and a target
    /// with improved uncanny dodge only by an attacker of enough class levels.
    /// </summary>
    public bool IsFlanked(AttackContext a)
    {
        if (a.Target is not Creature t) return false;
        // Ranged attacks flank only within MAX_RANGED_FLANK_ATTACK_DISTANCE, which defaults to 10.
        if (a.Ranged && a.Distance > RF("MAX_RANGED_FLANK_ATTACK_DISTANCE", 10f)) return false;
        if (CombatVision.ImprovedUncannyDodge(_w, t))
        {
            // Against improved uncanny dodge, the attacker's class 8 levels must reach the
            // target's class 8 plus class 0 levels plus FLANK_LEVEL_RANGE. A target with 5 and 3
            // levels needs an attacker with 12 levels at the default of 4.
            int target = CreatureRules.ClassLevel(t, 8) +
                CreatureRules.ClassLevel(t, 0);
            if (CreatureRules.ClassLevel(a.Attacker, 8) < target + RI("FLANK_LEVEL_RANGE", 4))
                return false;
        }
        return true;
    }

    private int Value(ItemProperty ip) => CreatureRules.PropertyValue(_w, ip);

    /// <summary>
    /// Yields nothing for a null item and skips properties whose Valid flag is false; every
    /// item-property scan below goes through this filter.
    /// </summary>
    private static IEnumerable<ItemProperty> Props(Item? item)
    {
        if (item == null) yield break;
        foreach (var p in item.Properties)
            if (p.Valid) yield return p;
    }

    /// <summary>The attack's weapon, or with none the gloves worn on the arms.</summary>
    public Item? WeaponItem(AttackContext a)
    {
        // With no weapon in hand, only gloves of base item 36 in the arms slot stand in as the
        // weapon item. Their properties then feed enhancement, attack bonus and damage.
        var item = a.Weapon;
        if (item == null)
        {
            var gloves = a.Attacker.Equipment.GetValueOrDefault((int)EquipSlot.Arms);
            item = gloves != null && gloves.BaseItem == 36 ? gloves : null;
        }
        return item;
    }

    /// <summary>
    /// The weapon item's enhancement: the best flat or versus-target enhancement, minus
    /// enhancement penalties.
    /// </summary>
    public int Enhancement(AttackContext a)
    {
        // The single best type 6 property, or type 7 to 9 property that applies to this target,
        // sets the bonus. Every type 10 penalty is summed by absolute value. For example, +3 flat,
        // +5 versus this target and a penalty of 1 give 4. The result can be negative.
        int best = 0;
        int penalty = 0;
        foreach (var ip in Props(WeaponItem(a)))
        {
            switch (ip.Type)
            {
                case 6:
                    best = Math.Max(best, Value(ip));
                    break;
                case 7:
                case 8:
                case 9:
                    if (ItemPropertyVersus.Applies(_w, ip, a.Target, 0))
                        best = Math.Max(best, Value(ip));
                    break;
                case 10:
                    penalty += Math.Abs(Value(ip));
                    break;
            }
        }
        return best - penalty;
    }

    /// <summary>The best enchant-arrow bonus an attacker with a bow has from its feat chains.</summary>
    public int EnchantArrow(AttackContext a)
    {
        // Only bows benefit. Each chain is scanned from its highest feat down, and the first feat
        // held gives baseBonus plus its offset in the chain, looked up through a per-bonus ruleset
        // value. For example, holding the third feat of a chain whose base bonus is 1 gives bonus
        // 3, read from PRESTIGE_ENCHANT_ARROW_3_BONUS. The best over all chains wins.
        if (!Stats(a.Weapon).IsBow) return 0;
        int best = 0;
        foreach (var (first, last, baseBonus) in CombatK.EnchantArrowChains)
        {
            for (int feat = last; feat >= first; feat--)
            {
                if (!Has(a.Attacker, feat)) continue;
                int bonus = baseBonus + feat - first;
                best = Math.Max(best, RI($"PRESTIGE_ENCHANT_ARROW_{bonus}_BONUS", bonus));
                break;
            }
        }
        return best;
    }

    /// <summary>Whether the target's race, or its parent race, is a favoured enemy of the attacker.</summary>
    public bool FavoredEnemy(Creature attacker, GameObject target)
    {
        // Checks the fixed feat and race pairs for the target's race or parent race, then the
        // favoured-enemy feat the rules give the race itself, and finally the parent race's feat
        // when the parent differs.
        if (target is not Creature t) return false;
        int parent = RulesModifiers.ParentRace(_w, t.Race);
        foreach (var (feat, race) in CombatK.FavoredEnemies)
            if ((race == t.Race || race == parent) && Has(attacker, feat)) return true;
        int own = RulesModifiers.FavoredEnemyFeat(_w, t.Race);
        if (own >= 0 && Has(attacker, own)) return true;
        if (parent != t.Race)
        {
            int inherited = RulesModifiers.FavoredEnemyFeat(_w, parent);
            if (inherited >= 0) return Has(attacker, inherited);
        }
        return false;
    }

    private bool WeaponOfChoice(Creature c, WeaponStats s) => HasWeaponFeat(c, s, WeaponFeat.WeaponOfChoice);

    public int FeatByLabel(string label)
    {
        // Finds a feat row by the text in its LABEL column.
        var feats = _w.Resources.TwoDA("feat");
        return feats.Find("LABEL", label);
    }

    // ----- AttackBonus -----------------------------------------------------

    /// <summary>
    /// The attack bonus: base attack bonus, ability, size, weapon, feats, modes, two-weapon
    /// fighting, special attacks, effects and the situation. A touch attack keeps only the
    /// base, ability and effect terms.
    /// </summary>
    public int AttackBonus(AttackContext a)
    {
        var attacker = a.Attacker;
        // Touch attacks keep only the base, ability and effect terms. The attack's Penalty is
        // subtracted at the end and its Modifier added.
        WelleDex.Game.Rules.CreatureRules.EnsureInit(_w, attacker);
        var stats = Stats(a.Weapon);
        int bonus = WelleDex.Game.Rules.CreatureRules.BaseAttackBonus(_w, attacker);
        bonus += AbilityAttackModifier(a, stats);
        if (!a.Touch)
        {
            bonus += SizeAttackModifier(attacker.Size);
            bonus += WeaponAttackBonus(a);
            bonus += FeatAttackBonus(a, stats);
            bonus += ModeAttackModifier(a, stats);
            bonus += TwoWeaponModifier(a);
            bonus += SpecialAttackModifier(a);
        }
        // Computed for touch attacks too, but EffectAttackModifier then ignores the target when
        // deciding which versus effects apply.
        bonus += EffectAttackModifier(a);
        if (!a.Touch) bonus += SituationAttackModifier(a);
        return bonus - a.Penalty + a.Modifier;
    }

    /// <summary>
    /// Ranged attacks use Dexterity (or Wisdom, if better, with feat 412); melee attacks use
    /// Strength, or Dexterity if better with weapon finesse and a finessable weapon.
    /// </summary>
    public int AbilityAttackModifier(AttackContext a, WeaponStats s)
    {
        // Thrown weapons count as ranged here, so they also use Dexterity, or Wisdom if higher
        // with feat 412. Melee switches to Dexterity only with feat 42, a finessable weapon, and a
        // Dexterity modifier above Strength's.
        var c = a.Attacker;
        if (a.Ranged)
        {
            int dex = Mod(c, 1);
            return Has(c, 412) ? Math.Max(dex, Mod(c, 4)) : dex;
        }
        int strRange = Mod(c, 0);
        if (Has(c, 42) && Finessable(c, s))
            return Math.Max(strRange, Mod(c, 1));
        return strRange;
    }

    /// <summary>Whether weapon finesse applies to this weapon for this creature.</summary>
    public bool Finessable(Creature c, WeaponStats s)
    {
        // Bare fists and creature weapons are always finessable. A minimum creature size from
        // overrides or the row decides when one is set. Otherwise a weapon qualifies only when the
        // table has no finesse column at all, and it is smaller than the creature or is base item
        // 51 wielded by a creature of size 3 or more. So an empty cell in an existing column means
        // not finessable.
        if (s.Unarmed || s.Creature) return true;
        int minimum = FinesseSize(s.BaseItem);
        if (minimum >= 0) return c.Size >= minimum;
        return !s.FinesseColumn && (s.Size < c.Size || s.BaseItem == 51 && c.Size >= 3);
    }

    /// <summary>
    /// The minimum creature size for finesse: an override if one is set, else the weapon row's column.
    /// </summary>
    public int FinesseSize(int baseItem)
    {
        // A size in the override map takes precedence. Bare fists have no row and give -1.
        return Overrides.FinesseSize.TryGetValue(baseItem, out int latched)
            ? latched
            : baseItem < 0 ? -1 : Stats(baseItem).FinesseSize;
    }

    /// <summary>
    /// The size modifier to attack: ruleset values for tiny, small, large and huge, else the
    /// <c>creaturesize</c> row.
    /// </summary>
    public int SizeAttackModifier(int size) => size switch
    {
        1 => RI("CREATURE_SIZE_TINY_ATTACK_BONUS", 2),
        2 => RI("CREATURE_SIZE_SMALL_ATTACK_BONUS", 1),
        4 => RI("CREATURE_SIZE_LARGE_ATTACK_PENALTY", -1),
        5 => RI("CREATURE_SIZE_HUGE_ATTACK_PENALTY", -2),
        _ => _w.Resources.TwoDA("creaturesize").GetInt(size, "ACATTACKMOD", 0),
    };

    /// <summary>
    /// The best applicable attack or enhancement bonus of the weapon item (or enchant arrow),
    /// minus its attack penalties.
    /// </summary>
    public int WeaponAttackBonus(AttackContext a)
    {
        // The best flat bonus from types 6 and 56, or the best applicable versus bonus from types
        // 7 to 9 and 57 to 59, competes with enchant arrow rather than adding to it. Then the type
        // 10 and 60 penalties are subtracted. For example, +2 on the item, enchant arrow 3 and a
        // penalty of 1 give 2.
        int best = 0;
        int known = 0;
        foreach (var ip in Props(WeaponItem(a)))
        {
            switch (ip.Type)
            {
                case 6:
                case 56:
                    best = Math.Max(best, Value(ip));
                    break;
                case 7:
                case 8:
                case 9:
                case 57:
                case 58:
                case 59:
                    if (ItemPropertyVersus.Applies(_w, ip, a.Target, 0))
                        best = Math.Max(best, Value(ip));
                    break;
                case 10:
                case 60:
                    known += Math.Abs(Value(ip));
                    break;
            }
        }
        return Math.Max(best, EnchantArrow(a)) - known;
    }

    /// <summary>
    /// The feat terms of the attack bonus, including the non-proficiency penalty.
    /// </summary>
    public int FeatAttackBonus(AttackContext a, WeaponStats s)
    {
        var c = a.Attacker;
        int bonus = 0;
        if (HasWeaponFeat(c, s, WeaponFeat.Focus)) bonus += RI("WEAPON_FOCUS_BONUS", 1);
        if (HasWeaponFeat(c, s, WeaponFeat.EpicFocus)) bonus += RI("EPIC_WEAPON_FOCUS_BONUS", 2);
        // TableFeat has no column for this kind, so greater focus can only come from the override
        // feat lists, and its bonus comes from the overrides too.
        if (HasWeaponFeat(c, s, WeaponFeat.GreaterFocus)) bonus += Overrides.GreaterFocusAttackBonus;
        // Each of feats 884 and 1071 adds 1, but only when weapon of choice applies to this
        // weapon.
        if (WeaponOfChoice(c, s))
        {
            if (Has(c, 884)) bonus += 1;
            if (Has(c, 1071)) bonus += 1;
        }
        if (Has(c, 584)) bonus += RI("EPIC_PROWESS_ATTACK_BONUS", 1);
        // Good aim needs a thrown weapon; point blank shot needs any ranged attack within
        // POINT_BLANK_SHOT_MAX_RANGE, which defaults to 5.
        if (s.Thrown && Has(c, 250)) bonus += RI("GOOD_AIM_MODIFIER", 1);
        if (a.Ranged && Has(c, 27) && a.Distance <= RF("POINT_BLANK_SHOT_MAX_RANGE", 5f))
            bonus += RI("POINT_BLANK_SHOT_ATTACK_BONUS", 1);
        if (a.Target is Creature t)
        {
            // Each race pairs with its own training feat, and any matching pair gives the single
            // OFFENSIVE_TRAINING_MODIFIER, which does not stack.
            if (t.Race == 14 && Has(c, 231) ||
                t.Race == 12 && Has(c, 232) ||
                t.Race == 15 && Has(c, CombatK.FeatBattleTrainingReptilians))
                bonus += RI("OFFENSIVE_TRAINING_MODIFIER", 1);
            if (Has(c, 855) && FavoredEnemy(c, t))
                bonus += RI("EPIC_BANE_OF_ENEMIES_ATTACK_BONUS", 2);
        }
        // The -4 applies only when the weapon row lists proficiency feats and the attacker holds
        // none of them; fists and creature weapons are exempt.
        if (!s.Unarmed && !s.Creature && s.ProficiencyFeats.Length > 0 &&
            !s.ProficiencyFeats.Any(f => Has(c, f)))
            bonus -= 4;
        return bonus;
    }

    /// <summary>
    /// The attack modifiers of active modes: power attack (player melee only), expertise,
    /// flurry of blows and rapid shot.
    /// </summary>
    public int ModeAttackModifier(AttackContext a, WeaponStats s)
    {
        var c = a.Attacker;
        int bonus = 0;

        // Power attack counts only for player characters making melee attacks, and improved power
        // attack takes precedence. Expertise below counts for any attacker and any attack.
        if (!a.Ranged && c.IsPC)
        {
            if (InMode(c, 4) && Has(c, 19))
                bonus += RI("IMPROVED_POWER_ATTACK_TO_HIT_MODIFIER", -10);
            else if (InMode(c, 3) && Has(c, 28))
                bonus += RI("POWER_ATTACK_TO_HIT_MODIFIER", -5);
        }
        if (InMode(c, 9) && Has(c, 390))
            bonus += RI("IMPROVED_EXPERTISE_TO_HIT_MODIFIER", -10);
        else if (InMode(c, 8) && Has(c, 389))
            bonus += RI("EXPERTISE_TO_HIT_MODIFIER", -5);

        // Flurry and rapid shot are judged against the creature's current main weapon from
        // Weapons, not the weapon of this particular attack.
        var (main, _, _) = Weapons(c);
        if (FlurryActive(c, main))
            bonus += RI("FLURRY_OF_BLOWS_TO_HIT_MODIFIER", -2);
        if (a.Ranged && RapidShotActive(c, main))
            bonus += RI("RAPID_SHOT_TO_HIT_MODIFIER", -2);
        return bonus;
    }

    /// <summary>
    /// The two-weapon fighting modifier of a melee attack while an off-hand weapon is carried.
    /// </summary>
    public int TwoWeaponModifier(AttackContext a)
    {
        // Once a melee off-hand weapon is carried, both hands take a penalty. For a light off-hand
        // weapon with feats 41 and 1, the off-hand attack gets -10 + 2 + 2 + 4 = -2 and the
        // main-hand attack -6 + 2 + 2 = -2. A weapon counts as light when it is double or smaller
        // than the creature.
        if (a.Ranged || a.CreatureWeapon) return 0;
        var c = a.Attacker;
        var (_, off, _) = Weapons(c);
        if (off == null) return 0;
        bool light = Stats(off).IsDouble || Stats(off).Size < c.Size;
        int modifier = a.OffHand
            ? RI("OFFHAND_NORMAL_OFFHAND_ATTACK_PENALTY", -10)
            : RI("ONHAND_NORMAL_OFFHAND_ATTACK_PENALTY", -6);
        if (light) modifier += RI("LIGHT_OFFHAND_WEAPON_BONUS", 2);
        if (Has(c, 41)) modifier += RI("TWO_WEAPON_FIGHTING_BONUS", 2);
        if (a.OffHand && Has(c, 1)) modifier += RI("AMBIDEXTERITY_BONUS", 4);
        return modifier;
    }

    /// <summary>
    /// Situational modifiers: an unseen attacker, a blinded attacker, flanking, a prone or
    /// blinded target, a moving target at range and an attack of opportunity.
    /// </summary>
    public int SituationAttackModifier(AttackContext a)
    {
        var c = a.Attacker;
        int bonus = 0;
        // An unseen attacker gets the invisibility bonus. An attacker with effect 67 takes the
        // no-sight penalty.
        if (a.AttackerUnseen) bonus += RI("INVISIBILITY_ATTACK_BONUS", 2);
        if (HasEffect(c, 67))
            bonus += RI("NOSIGHT_TARGET_PENALTY", -4);
        if (a.Flanked) bonus += RI("FLANK_ATTACK_BONUS", 2);
        if (a.Target is Creature t)
        {
            // Effect 98 on the target helps melee attacks and hurts ranged ones, with ruleset
            // defaults of +4 and -4.
            if (HasEffect(t, 98))
                bonus += a.Ranged ? RI("PRONE_RANGED_TARGET_BONUS", -4) : RI("PRONE_MELEE_TARGET_BONUS", 4);
            // Skipped when the attacker is already unseen, so the two visibility bonuses do not
            // both apply.
            if (HasEffect(t, 67) && !a.AttackerUnseen)
                bonus += RI("BLIND_TARGET_BONUS", 2);
            // The absolute value makes this always a penalty, whatever sign the ruleset gives it.
            // It applies only to ranged attacks against a target with a non-zero move direction.
            if (a.Ranged && t.MoveDirection != Vector3.Zero)
                bonus -= Math.Abs(RI("MOVING_TARGET_PENALTY", 2));
        }
        // Feat FeatOpportunist adds its bonus only to attacks of opportunity.
        if (a.Kind == AttackKind.Opportunity && Has(c, CombatK.FeatOpportunist))
            bonus += RI("OPPORTUNIST_TO_HIT_MODIFIER", 4);
        return bonus;
    }

    /// <summary>
    /// The attack modifier of a special attack; disarm also weighs the two weapons' sizes, and
    /// a smite adds the Charisma bonus.
    /// </summary>
    public int SpecialAttackModifier(AttackContext a)
    {
        var c = a.Attacker;
        switch (a.SpecialAttack)
        {
            case 6:
            case 7: // knockdown
                return RI("KNOCKDOWN_TO_HIT_MODIFIER", -4);
            case 4:
            case 5: // disarm
            {
                // Improved disarm (special attack 5) has a smaller penalty than plain disarm (4).
                int modifier = a.SpecialAttack == 5
                    ? RI("IMPROVED_DISARM_TO_HIT_MODIFIER", -4)
                    : RI("DISARM_TO_HIT_MODIFIER", -6);
                if (a.Target is Creature t)
                {
                    var m = Weapons(t).Primary;
                    // Each size step between the attacker's weapon and the target's main weapon
                    // adds or subtracts DISARM_WEAPON_SIZE_MODIFIER. A size 3 weapon against a
                    // size 2 one gives +4 at the default. Bare fists use the unarmed size of 0.
                    if (m != null) modifier += (Stats(a.Weapon).Size - Stats(m).Size) * RI("DISARM_WEAPON_SIZE_MODIFIER", 4);
                }
                return modifier;
            }
            case 1:
            case 2: // called shot / improved called shot
                return RI("CALLED_SHOT_TO_HIT_MODIFIER", -4);
            case 3: // sap
                return RI("SAP_TO_HIT_MODIFIER", -4);
            case 8: // stunning fist
                return RI("STUNNING_FIST_TO_HIT_MODIFIER", -4);
            default:
                // Every other special attack value, including none, adds the Charisma modifier
                // (never below 0) only when a smite applies.
                return SmiteApplies(a) ? Math.Max(0, Mod(c, 5)) : 0;
        }
    }

    /// <summary>
    /// Whether a smite hits its kind of target: smite evil an evil creature, smite good a good one.
    /// </summary>
    public bool SmiteApplies(AttackContext a)
    {
        if (a.Target is not Creature t) return false;
        // Compares the target's alignment scale with the smite feat recorded in the context.
        // Non-creatures are never smitten.
        return a.SpecialFeat == CombatK.FeatSmiteEvil && WelleDex.Game.Rules.CreatureRules.GoodEvil(t.GoodEvil) == GoodEvilScale.Evil ||
            a.SpecialFeat == CombatK.FeatSmiteGood && WelleDex.Game.Rules.CreatureRules.GoodEvil(t.GoodEvil) == GoodEvilScale.Good;
    }

    // ----- EffectAttackModifier --------------------------------------------

    /// <summary>
    /// The attacker's attack bonus and penalty effects that apply to this hand and target,
    /// totalled by the no-stack rules where they are registered, each capped at the attack bonus
    /// limit; slowness and bad-cast effects count as penalties.
    /// </summary>
    public int EffectAttackModifier(AttackContext a)
    {
        // When no-stack rules are registered for attack bonuses or penalties, effects are
        // collected with their spell id and creator so the rules can total them. Without rules,
        // the amounts are simply summed.
        var bonusRules = NoStackPlugin.For(_w, NoStackPlugin.Category.AttackBonus, false);
        var penaltyRules = NoStackPlugin.For(_w, NoStackPlugin.Category.AttackBonus, true);
        var bonuses = bonusRules != null ? new List<(int MustBeDifferent, uint Creator, int Amount)>() : null;
        var penalties = penaltyRules != null ? new List<(int MustBeDifferent, uint Creator, int Amount)>() : null;
        var attacker = a.Attacker;
        // Ints[1] of 0 applies to both hands; 1 applies only to the main hand and 2 only to the
        // off hand.
        int elemental = a.OffHand ? 2 : 1;
        // Touch attacks pass a null target, so versus-restricted effects are judged without a
        // target.
        var target = a.Touch ? null : a.Target;
        int compare = 0, penalty = 0, bad = 0;
        foreach (var e in attacker.Effects)
        {
            switch (e.Type)
            {
                case 40: // attack increase
                    if ((e.Ints[1] == 0 || e.Ints[1] == elemental) && EffectQueries.AppliesVersus(e, target, false))
                    {
                        if (bonuses != null) bonuses.Add((e.SpellId, e.Creator, e.Ints[0]));
                        else compare += e.Ints[0];
                    }
                    break;
                case 41: // attack decrease
                    if ((e.Ints[1] == 0 || e.Ints[1] == elemental) && EffectQueries.AppliesVersus(e, target, false))
                    {
                        if (penalties != null) penalties.Add((e.SpellId, e.Creator, e.Ints[0]));
                        else penalty += e.Ints[0];
                    }
                    break;
                // Type 61 amounts are summed, negative values ignored, and subtracted after the
                // caps, so they are not limited by the attack bonus limit.
                case 61:
                    bad += Math.Max(0, e.Ints[0]);
                    break;
            }
        }
        if (bonuses != null) compare = bonusRules!.Total(bonuses);
        if (penalties != null) penalty = penaltyRules!.Total(penalties);
        // Slow adds 2 to the penalty before capping.
        if (CreatureRules.IsSlowed(attacker)) penalty += 2;
        int limit = _w.Limits.AttackBonus;
        // Bonus and penalty are each clamped to between 0 and the world limit. With a limit of 20,
        // bonuses of 25 and a penalty of 3 give 20 - 3, less any type 61 amount.
        return Math.Min(Math.Max(0, compare), limit) - Math.Min(Math.Max(0, penalty), limit) - bad;
    }

    /// <summary>
    /// The target's armour class against this attack: template AC for placeables and doors,
    /// 10 for other objects, and for creatures the AC parts with denied Dexterity, dodge,
    /// mobility, expertise and defensive training.
    /// </summary>
    public int ArmorClass(AttackContext a)
    {
        // Placeables and doors read AC from their template, defaulting to 5. Other non-creature
        // objects use 10. Only creatures go on to the full calculation.
        var target = a.Target;
        switch (target)
        {
            case Placeable p:
                return (int)p.Template.GetInt("AC", 5);
            case Door d:
                return (int)d.Template.GetInt("AC", 5);
            case Creature:
                break;
            default:
                return 10;
        }
        var t = (Creature)a.Target;
        // The weapon's damage bits are passed on, and the final argument is true for a touch
        // attack or when the target has effect 11.
        var parts = WelleDex.Game.Rules.CreatureRules.ArmorClass(_w, t, a.Attacker, WeaponDamageBits(Stats(a.Weapon)),
            a.Touch || HasEffect(t, 11));
        // Touch AC keeps only size, deflection and a Dexterity penalty; a positive Dexterity bonus
        // is dropped.
        if (a.Touch) return 10 + parts.Size + parts.Deflection + Math.Min(0, parts.Dex);
        int dodge = parts.Dodge;
        if (a.TargetDeniedDex)
        {
            // Denied Dexterity removes a positive Dexterity bonus but keeps a penalty, and removes
            // all dodge AC.
            if (parts.Dex > 0) parts.Dex = 0;
            dodge = 0;
        }
        else
        {
            var combat = _w.System<CombatSystem>();
            uint flat = combat.TargetOf(t);
            // Feat 10 adds its dodge bonus only when the target's combat value is this attacker's
            // id or the flat-footed value.
            if (Has(t, 10) &&
                (flat == a.Attacker.Id || flat == 0x7F000000u))
                dodge += RI("DODGE_AC_BONUS", 1);
            if (a.Kind == AttackKind.Opportunity && Has(t, 26))
                dodge += RI("MOBILITY_DODGE_BONUS", 4);
            // The cap applies to all dodge AC, including the dodge already in the AC parts, not
            // just the bonuses added here.
            dodge = Math.Min(dodge, RI("MAX_AC_DODGE_MOD", 20));
        }
        parts.Dodge = dodge;

        int total = parts.Total;
        // Improved expertise takes precedence over expertise. The defensive training bonus needs
        // an attacker of race 18 and the giant training feat on the target.
        if (InMode(t, 9) && Has(t, 390)) total += RI("IMPROVED_EXPERTISE_AC_BONUS", 10);
        else if (InMode(t, 8) && Has(t, 389)) total += RI("EXPERTISE_AC_BONUS", 5);
        if (a.Attacker.Race == 18 && Has(t, CombatK.FeatBattleTrainingGiants))
            total += RI("DEFENSIVE_TRAINING_MODIFIER", 4);
        return total;
    }

    /// <summary>
    /// The miss chance of the attack: the target's concealment effects, its self-concealment
    /// feats, an unseen target, and the attacker's own miss-chance effects.
    /// </summary>
    public int Concealment(AttackContext a)
    {
        // Effects are filtered by type: 1 for ranged and 2 for melee, while an Ints[1] of 0
        // applies to both.
        int type = a.Ranged ? 1 : 2;
        int best = 0;
        foreach (var e in a.Target.Effects)
            if (e.Type == 72 && (e.Ints[1] == 0 || e.Ints[1] == type) &&
                EffectQueries.AppliesVersus(e, a.Attacker, false))
                best = Math.Max(best, e.Ints[0]);
        // Only the highest held feat from 752 down to 748 counts, giving (feat - 747) × 10
        // percent. Feat 750 gives 30, which can be overridden by EPIC_SELF_CONCEALMENT_30.
        if (a.Target is Creature tc)
            for (int f = 752; f >= 748; f--)
                if (Has(tc, f))
                {
                    int percent = (f - 748 + 1) * 10;
                    best = Math.Max(best, RI($"EPIC_SELF_CONCEALMENT_{percent}", percent));
                    break;
                }
        // An unseen target gives the blind miss chance if the attacker has effect 67 or 58, and
        // the invisibility chance otherwise. Both default to 50.
        if (a.TargetUnseen)
            best = Math.Max(best, HasEffect(a.Attacker, 67) || HasEffect(a.Attacker, 58)
                ? RI("BLIND_MISS_CHANCE", 50) : RI("INVISIBILITY_CONCEALMENT_CHANCE", 50));
        // Type 71 effects on the attacker raise the miss chance too. Every source competes for the
        // maximum rather than adding.
        foreach (var e in a.Attacker.Effects)
            if (e.Type == 71 && (e.Ints[1] == 0 || e.Ints[1] == type) &&
                EffectQueries.AppliesVersus(e, a.Target, false))
                best = Math.Max(best, e.Ints[0]);
        return Math.Clamp(best, 0, 100);
    }

    // ========================================================================
    // The damage roll
    // ========================================================================

    /// <summary>
    /// The critical threat (lowest threatening roll) and multiplier: the weapon's threat,
    /// widened by a keen-type property and Improved Critical, weapon-of-choice feats, and the
    /// creature's per-hand and per-item overrides.
    /// </summary>
    public (int Threat, int Multiplier) Critical(AttackContext a)
    {
        // Each source widens the threat by the weapon's base threat. A weapon threatening on 3
        // numbers, with a type 43 property and Improved Critical, reaches 9, so rolls of 12 to 20
        // threaten.
        var s = Stats(a.Weapon);
        var c = a.Attacker;
        int threat = s.CritThreat;
        bool weaponEffect = a.Weapon != null && a.Weapon.Properties.Any(p => p.Valid && p.Type == 43);
        threat += (weaponEffect ? s.CritThreat : 0) +
            (HasWeaponFeat(c, s, WeaponFeat.ImprovedCritical) ? s.CritThreat : 0);
        int multiplier = s.CritMult;
        if (WeaponOfChoice(c, s))
        {
            // Weapon of choice lets feat 885 add KI_CRITICAL_BONUS to the threat width and feat
            // 883 add 1 to the multiplier.
            if (Has(c, 885)) threat += RI("KI_CRITICAL_BONUS", 2);
            if (Has(c, 883)) multiplier += 1;
        }
        // Converts the width to the lowest threatening roll, clamped to between 2 and 20.
        int low = Math.Clamp(21 - threat, 2, 20);
        var overrides = c.Overrides;
        // The creature's overrides first add every matching modifier, then let the most specific
        // matching override replace the value. The lowest roll is clamped to 1 to 21 and the
        // multiplier to at least 1. Bare fists use item key 36.
        if (overrides != null)
        {
            int hand = a.OffHand ? 2 : 1;
            int item = a.Weapon?.BaseItem ?? 36;
            low += CritSum(overrides.CritRangeModifier, hand, item);
            if (CritPick(overrides.CritRangeOverride, hand, item) is int range) low = range;
            multiplier += CritSum(overrides.CritMultiplierModifier, hand, item);
            if (CritPick(overrides.CritMultiplierOverride, hand, item) is int picked) multiplier = picked;
            low = Math.Clamp(low, 1, 21);
            multiplier = Math.Max(1, multiplier);
        }
        return (low, multiplier);
    }

    /// <summary>
    /// Adds all four matches: any hand and any item, this hand and any item, any hand and this
    /// item, this hand and this item. Hand 0 and item -1 act as wildcards.
    /// </summary>
    private static int CritSum(Dictionary<(int, int), int> d, int hand, int item) =>
        d.GetValueOrDefault((0, -1)) + d.GetValueOrDefault((hand, -1)) +
        d.GetValueOrDefault((0, item)) + d.GetValueOrDefault((hand, item));

    /// <summary>
    /// Takes the first match in order of specificity: hand and item, then item alone, then hand
    /// alone, then the global entry.
    /// </summary>
    private static int? CritPick(Dictionary<(int, int), int> d, int hand, int item)
    {
        if (d.TryGetValue((hand, item), out int value) || d.TryGetValue((0, item), out value) ||
            d.TryGetValue((hand, -1), out value) || d.TryGetValue((0, -1), out value))
            return value;
        return null;
    }

    /// <summary>
    /// Non-creatures, the two immune races and creatures immune to critical hits.
    /// </summary>
    public bool IsCriticalImmune(AttackContext a)
    {
        // Non-creatures and races 10 and 24 are immune without further checks; other creatures are
        // tested for immunity type 31.
        if (a.Target is not Creature t) return true;
        if (t.Race is 10 or 24) return true;
        return CreatureRules.IsImmune(_w, t, 31, a.Attacker);
    }

    /// <summary>
    /// Critical immunity (unless the tweak lets sneak attacks ignore it), plot targets and
    /// creatures immune to sneak attacks.
    /// </summary>
    public bool IsSneakImmune(AttackContext a) =>
        (IsCriticalImmune(a) && !NwnxTweaks.Of(_w).SneakAttackIgnoreCritImmunity) ||
        a.Target.Plot ||
        CreatureRules.IsImmune(_w, (Creature)a.Target, 30, a.Attacker);

    /// <summary>
    /// Rolls the damage of a hit: weapon dice and flat bonuses once per critical multiple,
    /// item and effect damage, critical extras, favoured enemy, dirty fighting and sneak attack,
    /// less damage penalties.
    /// </summary>
    public DamageRoll Damage(AttackContext a, bool critical)
    {
        // On a critical hit the weapon dice, flat bonuses, item damage and effect damage are
        // rolled once per multiplier. Sneak attack and the other extras are added once, after
        // that.
        var c = a.Attacker;
        var s = Stats(a.Weapon);
        var roll = new DamageRoll();
        int rolls = critical ? Math.Max(1, Critical(a).Multiplier) : 1;
        int physical = PhysicalType(a, s);
        var source = DamageSource(a);
        // Enhancement is left out for fired ranged attacks, and a negative enhancement adds
        // nothing. The flat total is added again on each critical roll.
        int flat = StrengthDamage(a, s) + (a.Ranged && !a.Thrown ? 0 : Math.Max(0, Enhancement(a))) +
            SpecializationDamage(c, s) + ModeDamage(a) + FavoredEnemyDamage(a) + EnchantArrow(a) + SmiteDamage(a);
        if (a.Ranged && Has(c, 27) && a.Distance <= RF("POINT_BLANK_SHOT_MAX_RANGE", 5f))
            flat += RI("POINT_BLANK_SHOT_DAMAGE_BONUS", 1);
        int effectTotal = 0;
        // With a multiplier of 3, this loop adds three weapon-dice rolls plus flat, three sets of
        // item bonuses, and effect damage limited by whatever remains of the damage bonus limit
        // across all three passes.
        for (int i = 0; i < rolls; i++)
        {
            roll.Add(physical, DifficultyDice(a, s) + flat);
            foreach (var (type, amount) in ItemDamageBonuses(source, a, physical))
                roll.Add(type, amount);
            effectTotal += EffectDamage(a, roll, physical, _w.Limits.DamageBonus - effectTotal);
        }
        if (critical)
        {
            // Type 74 properties add their cost-table damage once per critical. Overwhelming
            // critical adds (multiplier - 1)d6, at least 1d6, so a ×3 critical adds 2d6.
            foreach (var ip in Props(WeaponItem(a)))
                if (ip.Type == 74) roll.Add(physical, RollDamageCost(a.Dice, ip.CostTableValue));
            if (HasWeaponFeat(c, s, WeaponFeat.OverwhelmingCritical))
                roll.Add(physical, DiceExtensions.Roll(a.Dice, Math.Max(1, rolls - 1), 6));
        }
        // Bane of enemies rolls EPIC_BANE_OF_ENEMIES_DAMAGE_DICE dice of size
        // EPIC_BANE_OF_ENEMIES_DAMAGE_DIE, 2d6 by default.
        if (Has(c, 855) && FavoredEnemy(c, a.Target))
            roll.Add(physical, DiceExtensions.Roll(a.Dice, RI("EPIC_BANE_OF_ENEMIES_DAMAGE_DICE", 2), RI("EPIC_BANE_OF_ENEMIES_DAMAGE_DIE", 6)));
        if (DirtyFightingActive(c))
            roll.Add(physical, DiceExtensions.Roll(a.Dice, 1, RI("DIRTY_FIGHTING_BONUS_DICE", 4)));
        SneakAttack(a, roll, physical);

        // Type 21 properties on the damage source are summed by absolute value and taken off the
        // physical type. Type 43 effects then reduce their own type, with 4096 and 0 meaning the
        // physical type.
        int reduction = 0;
        foreach (var ip in Props(source))
            if (ip.Type == 21) reduction += Math.Abs(Value(ip));
        Reduce(roll, physical, reduction);
        foreach (var e in c.Effects)
            if (e.Type == 43 && EffectQueries.AppliesVersus(e, a.Target, false))
                Reduce(roll, e.Ints[1] == 4096 || e.Ints[1] == 0 ? physical : e.Ints[1], Math.Max(0, e.Ints[0]));

        // Types reduced to zero or below are dropped. If nothing positive is left, the hit still
        // deals 1 point of the physical type.
        foreach (int type in roll.ByType.Where(kv => kv.Value <= 0).Select(kv => kv.Key).ToList())
            roll.ByType.Remove(type);
        if (roll.Total <= 0)
        {
            roll.ByType.Clear();
            roll.ByType[physical] = 1;
        }
        // Unresisted amounts are clipped to what remains of each type after reductions, so they
        // never exceed the damage actually dealt.
        foreach (int type in roll.Unresisted.Keys.ToList())
            roll.Unresisted[type] = Math.Min(roll.Unresisted[type], roll.ByType.GetValueOrDefault(type));
        roll.Power = DamagePower(a, s);
        return roll;
    }

    // Takes an amount off one damage type, then off the physical types.
    private static void Reduce(DamageRoll d, int type, int amount)
    {
        // Takes the amount first from the named type and then from the types with any of the low
        // three bits set. Reducing {fire 3, slashing 5} by 5 fire leaves fire 0 and slashing 3.
        if (amount <= 0) return;
        if (d.ByType.TryGetValue(type, out int have))
        {
            int taken = Math.Min(have, amount);
            d.ByType[type] = have - taken;
            amount -= taken;
        }
        foreach (int physicalType in d.ByType.Keys.Where(k => (k & 7) != 0).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(d.ByType[physicalType], amount);
            d.ByType[physicalType] -= taken;
            amount -= taken;
        }
    }

    /// <summary>
    /// The physical damage type of the attack: of the weapon's types (plus added ones), the
    /// one the target resists least.
    /// </summary>
    public int PhysicalType(AttackContext a, WeaponStats s)
    {
        // Starts from the weapon's type bits. Type 33 properties add bits for melee and type 34
        // properties for ranged, with subtypes 0, 1 and 2 mapping to bits 1, 2 and 4.
        int bits = WeaponDamageBits(s);
        foreach (var ip in Props(a.Weapon))
            if (ip.Type == 33 && !a.Ranged || ip.Type == 34 && a.Ranged)
                bits |= ip.SubType switch
                {
                    0 => 1,
                    1 => 2,
                    2 => 4,
                    _ => 0,
                };
        int best = 0;
        int lowest = int.MaxValue;
        // The type with the lowest resistance score wins, and ties keep the earlier type in the
        // order 1, 2, 4. With no bits set, 1 is used.
        foreach (int type in new[] { 1, 2, 4 })
        {
            if ((bits & type) == 0) continue;
            int resistance = Resistance(a.Target, type, a.Attacker);
            if (resistance < lowest)
            {
                best = type;
                lowest = resistance;
            }
        }
        return best == 0 ? 1 : best;
    }

    // Immunity weighs before resistance.
    private int Resistance(GameObject target, int type, GameObject attacker)
    {
        // Immunity from items and effects is summed, while resistance takes the highest single
        // value. Multiplying immunity by 1000 lets one point of immunity outweigh up to 999 points
        // of resistance when PhysicalType compares types.
        var constants = EffectConstants.Of(_w);
        int immunity = ItemPropertyRules.ItemDamageImmunity(_w, target, type);
        foreach (var e in EffectQueries.Active(target, constants.DamageImmunityIncrease, attacker, false))
            if ((e.Ints[0] & type) != 0) immunity += e.Ints[1];
        foreach (var e in EffectQueries.Active(target, constants.DamageImmunityDecrease, attacker, false))
            if ((e.Ints[0] & type) != 0) immunity -= e.Ints[1];
        int resistance = ItemPropertyRules.ItemDamageResistance(_w, target, type);
        foreach (var e in EffectQueries.Active(target, constants.DamageResistance, attacker, false))
            if ((e.Ints[0] & type) != 0) resistance = Math.Max(resistance, e.Ints[1]);
        return immunity * 1000 + resistance;
    }

    /// <summary>The ammunition for a fired ranged attack, else the weapon item.</summary>
    public Item? DamageSource(AttackContext a) => a.Ranged && !a.Thrown ? a.Ammo : WeaponItem(a);

    private int DifficultyDice(AttackContext a, WeaponStats s)
    {
        // The rolled dice and their maximum (dice × die) are passed to the difficulty scaling,
        // which returns the amount added to the damage roll.
        var (dice, die) = WeaponDiceOf(a, s);
        int rolled = DiceExtensions.Roll(a.Dice, dice, die);
        return Difficulty.ScaleWeaponDice(_w, a.Attacker, a.Target, rolled, dice * die, a.Dice);
    }

    public int WeaponDice(AttackContext a, WeaponStats s)
    {
        // The same dice as DifficultyDice, but without difficulty scaling.
        var (dice, die) = WeaponDiceOf(a, s);
        return DiceExtensions.Roll(a.Dice, dice, die);
    }

    /// <summary>
    /// The weapon's dice: monk unarmed tiers, unarmed dice, the best monster damage property of
    /// a creature weapon, or the weapon row's dice.
    /// </summary>
    public (int Dice, int Die) WeaponDiceOf(AttackContext a, WeaponStats s)
    {
        var c = a.Attacker;
        if (s.Unarmed)
        {
            // Sizes up to 2 use the small tables. Monk damage rises with class 5 levels through
            // the four ruleset thresholds, which default to 4, 8, 12 and 16.
            bool small = c.Size <= 2;
            int monk = CreatureRules.ClassLevel(c, 5);
            if (monk > 0)
            {
                string[] tiers = { "ZERO", "ONE", "TWO", "THREE", "FOUR" };
                int tier = 0;
                if (monk >= RI("MONK_DAMAGE_TIER_FOUR_THRESHHOLD", 16)) tier = 4;
                else if (monk >= RI("MONK_DAMAGE_TIER_THREE_THRESHHOLD", 12)) tier = 3;
                else if (monk >= RI("MONK_DAMAGE_TIER_TWO_THRESHHOLD", 8)) tier = 2;
                else if (monk >= RI("MONK_DAMAGE_TIER_ONE_THRESHHOLD", 4)) tier = 1;
                // Defaults by tier: medium d6, d8, d10, d12, d20; small d4, d6, d8, d10, 2d6. A
                // level 13 medium monk reaches tier 3 and rolls 1d12.
                int[] dies = small ? new[] { 4, 6, 8, 10, 6 } : new[] { 6, 8, 10, 12, 20 };
                int[] counts = small ? new[] { 1, 1, 1, 1, 2 } : new[] { 1, 1, 1, 1, 1 };
                // Small keys insert an S before DAMAGE_DIE and DAMAGE_DICE; medium dice come from
                // a single MONK_DAMAGE_TIER_DICE value.
                int die = RI($"MONK_DAMAGE_TIER_{tiers[tier]}_{(small ? "S" : "")}DAMAGE_DIE", dies[tier]);
                int dice = small
                    ? RI("MONK_DAMAGE_TIER_" + tiers[tier] + "_SDAMAGE_DICE", counts[tier])
                    : RI("MONK_DAMAGE_TIER_DICE", 1);
                return (dice, die);
            }
            // Non-monk bare fists roll UNARMED_DAMAGE_DICE dice of 3 sides, or 2 sides when small.
            return (RI("UNARMED_DAMAGE_DICE", 1), small ? RI("UNARMED_SDAMAGE_DIE", 2) : RI("UNARMED_DAMAGE_DIE", 3));
        }
        if (s.Creature)
        {
            // Among type 77 properties, the one with the largest NumDice × (Die + 1) wins: 2d6
            // weighs 14 and beats 1d10 at 11. With none, the row's own dice are used.
            int best = 0;
            ItemProperty? chosen = null;
            foreach (var ip in Props(a.Weapon))
            {
                if (ip.Type != 77) continue;
                var costs = _w.Resources.TwoDA("iprp_monstcost");
                int weight = costs.GetInt(ip.CostTableValue, "NumDice", 0) * (costs.GetInt(ip.CostTableValue, "Die", 0) + 1);
                if (weight > best)
                {
                    best = weight;
                    chosen = ip;
                }
            }
            if (chosen != null)
            {
                var costTable = _w.Resources.TwoDA("iprp_monstcost");
                return (costTable.GetInt(chosen.CostTableValue, "NumDice", 0), costTable.GetInt(chosen.CostTableValue, "Die", 0));
            }
        }
        return (s.NumDice, s.Die);
    }

    /// <summary>The Strength damage, plus half the Strength bonus again for a one-and-a-half-strength weapon.</summary>
    public int StrengthDamage(AttackContext a, WeaponStats s)
    {
        int damage = BaseStrengthDamage(a, s);
        // Applies only to main-hand melee attacks with a positive Strength modifier. Strength 5
        // adds 2 on top of the base Strength damage.
        if (!a.Ranged && !a.OffHand && a.Weapon != null && OneHalfStrength(a.Weapon))
        {
            int str = Mod(a.Attacker, 0);
            if (str > 0) damage += str / 2;
        }
        return damage;
    }

    /// <summary>
    /// Either the item's id is in the override set or its template field is non-zero.
    /// </summary>
    public bool OneHalfStrength(Item item) =>
        Overrides.OneHalfStrength.Contains(item.Id) || item.Template.GetInt(OneHalfStrengthField, 0L) != 0L;

    private int BaseStrengthDamage(AttackContext a, WeaponStats s)
    {
        var c = a.Attacker;
        int str = Mod(c, 0);
        if (a.Ranged)
        {
            // Thrown weapons add the full modifier. Fired weapons add a negative modifier, except
            // crossbows, and cap a positive one at the best type 45 value: Strength 4 with a value
            // of 2 adds 2, and with none adds 0.
            if (a.Thrown) return str;
            if (str < 0) return s.IsCrossbow ? 0 : str;
            int mighty = 0;
            foreach (var ip in Props(a.Weapon))
                if (ip.Type == 45) mighty = Math.Max(mighty, Value(ip));
            return Math.Min(str, mighty);
        }
        // In melee a penalty applies in full. The off hand halves a bonus, rounding down (3
        // becomes 1). Two-handed wield 4, or a weapon larger than the creature that is not double,
        // adds one and a half times (5 becomes 7).
        if (str <= 0) return str;
        if (a.OffHand) return str / 2;
        if (!s.Unarmed && !s.Creature && !s.IsDouble && (s.Wield == 4 || s.Size > c.Size)) return str * 3 / 2;
        return str;
    }

    private int SpecializationDamage(Creature c, WeaponStats s)
    {
        int damage = 0;
        // Greater specialization has no table column, so it comes only from override feats, with
        // the damage bonus taken from the overrides.
        if (HasWeaponFeat(c, s, WeaponFeat.Specialization)) damage += RI("WEAPON_SPECIALIZATION_BONUS", 2);
        if (HasWeaponFeat(c, s, WeaponFeat.EpicSpecialization)) damage += RI("EPIC_WEAPON_SPECIALIZATION_BONUS", 4);
        if (HasWeaponFeat(c, s, WeaponFeat.GreaterSpecialization)) damage += Overrides.GreaterSpecializationDamageBonus;
        return damage;
    }

    private int ModeDamage(AttackContext a)
    {
        var c = a.Attacker;
        // Like the attack side, power attack damage counts only for player characters making melee
        // attacks, and improved power attack takes precedence.
        if (a.Ranged || !c.IsPC) return 0;
        if (InMode(c, 4) && Has(c, 19)) return RI("IMPROVED_POWER_ATTACK_DAMAGE_MODIFIER", 10);
        if (InMode(c, 3) && Has(c, 28)) return RI("POWER_ATTACK_DAMAGE_MODIFIER", 5);
        return 0;
    }

    private int FavoredEnemyDamage(AttackContext a)
    {
        // 1 plus a fifth of the attacker's class 7 levels, rounded down: 12 levels give 3.
        if (!FavoredEnemy(a.Attacker, a.Target)) return 0;
        return 1 + CreatureRules.ClassLevel(a.Attacker, 7) / 5;
    }

    private int SmiteDamage(AttackContext a)
    {
        if (!SmiteApplies(a)) return 0;
        var c = a.Attacker;
        // The class level comes from class 6 for smite evil and class 31 otherwise, at least 1.
        // The highest held feat from 833 down to 824 multiplies it: feat 826 uses
        // EPIC_GREAT_SMITING_3, default 4, giving level × 4.
        int level = Math.Max(1, CreatureRules.ClassLevel(c, a.SpecialFeat == CombatK.FeatSmiteEvil ? 6 : 31));
        for (int feat = 833; feat >= 824; feat--)
            if (Has(c, feat)) return level * RI($"EPIC_GREAT_SMITING_{feat - 824 + 1}", feat - 824 + 2);
        return level;
    }

    public int RollDamageCost(IDice dice, int row)
    {
        var costTable = _w.Resources.TwoDA("iprp_damagecost");
        int numDice = costTable.GetInt(row, "NumDice", 0);
        int die = costTable.GetInt(row, "Die", 0);
        // A row with no dice count yields its Die value as a fixed amount instead of a roll.
        return numDice <= 0 ? die : DiceExtensions.Roll(dice, numDice, die);
    }

    /// <summary>The item's damage bonuses by damage type, the highest per type.</summary>
    public Dictionary<int, int> ItemDamageBonuses(Item? item, AttackContext a, int baseType)
    {
        // Type 16 takes its damage type from the subtype. Types 17 to 19 take it from Param1Value,
        // but only when they apply to the target. Bits covering all three physical types fold into
        // the attack's physical type. Per bit set, only the highest roll is kept.
        var bonuses = new Dictionary<int, int>();
        foreach (var ip in Props(item))
        {
            int damageType;
            if (ip.Type == 16)
                damageType = ip.SubType;
            else if (ip.Type is >= 17 and <= 19)
            {
                if (!ItemPropertyVersus.Applies(_w, ip, a.Target, 0)) continue;
                damageType = ip.Param1Value;
            }
            else
                continue;
            int bits = ItemPropertyRules.DamageTypeBits(damageType);
            if (bits == 0) continue;
            if ((bits & 7) == 7) bits = baseType;
            int amount = RollDamageCost(a.Dice, ip.CostTableValue);
            bonuses[bits] = Math.Max(bonuses.GetValueOrDefault(bits), amount);
        }
        return bonuses;
    }

    // Damage increase effects up to the limit; non-physical ones also count as unresisted.
    private int EffectDamage(AttackContext a, DamageRoll d, int baseType, int limit)
    {
        // Each type 42 effect that applies is rolled and cut to what remains of the limit. With a
        // limit of 10, rolls of 6 and 7 add 6 and 4. Physical amounts join the physical type;
        // other types are also recorded as unresisted.
        int total = 0;
        foreach (var e in a.Attacker.Effects)
        {
            if (e.Type != 42 || !EffectQueries.AppliesVersus(e, a.Target, false)) continue;
            if (total >= limit) break;
            int type = e.Ints[1];
            bool physical = type == 4096 || type == 0 || (type & 7) != 0;
            int amount = Math.Min(RollDamageCost(a.Dice, e.Ints[0]), limit - total);
            if (physical)
                d.Add(baseType, amount);
            else
            {
                d.Add(type, amount);
                d.Unresisted[type] = d.Unresisted.GetValueOrDefault(type) + amount;
            }
            total += amount;
        }
        return total;
    }

    /// <summary>The sneak attack and death attack dice a creature's feats give.</summary>
    public (int Sneak, int Death) SneakDice(Creature c)
    {
        // Feats held directly and bonus feats both count. Each sneak chain adds the position of
        // its highest held feat plus one, and the chains add together. Death attack uses only its
        // single chain.
        var feats = c.Feats.Concat(CreatureRules.BonusFeats(_w, c)).ToHashSet();
        int sneak = 0;
        foreach (int[] chain in CombatK.SneakAttackChains)
        {
            for (int i = chain.Length - 1; i >= 0; i--)
            {
                if (!feats.Contains(chain[i])) continue;
                sneak += i + 1;
                break;
            }
        }
        int death = 0;
        for (int i = CombatK.DeathAttackChain.Length - 1; i >= 0; i--)
        {
            if (!feats.Contains(CombatK.DeathAttackChain[i])) continue;
            death = i + 1;
            break;
        }
        return (sneak, death);
    }

    private void SneakAttack(AttackContext a, DamageRoll d, int baseType)
    {
        // Sneak and death dice are rolled together as d6s into the physical type. DeathAttack
        // records whether any death dice were included.
        if (!SneakAttackApplies(a, out int sneak, out int death)) return;
        int damage = DiceExtensions.Roll(a.Dice, sneak + death, 6);
        d.Add(baseType, damage);
        d.Sneak = damage;
        d.DeathAttack = death > 0;
    }

    /// <summary>
    /// True only when the situation allows a sneak attack and the target is not immune to it.
    /// </summary>
    public bool SneakAttackApplies(AttackContext a, out int sneak, out int death) =>
        SneakSituation(a, out sneak, out death) && !IsSneakImmune(a);

    /// <summary>
    /// True when the situation would allow a sneak attack but immunity stops it, which lets callers
    /// tell a blocked sneak attack from none at all.
    /// </summary>
    public bool SneakAttackBlocked(AttackContext a) =>
        SneakSituation(a, out _, out _) && IsSneakImmune(a);

    private bool SneakSituation(AttackContext a, out int sneak, out int death)
    {
        sneak = death = 0;
        // Needs denied Dexterity, flat-footedness or flanking against a creature. Ranged attacks
        // qualify only within MAX_RANGED_SNEAK_ATTACK_DISTANCE, which defaults to 10.
        if (!(a.TargetDeniedDex || a.FlatFooted || a.Flanked) || a.Target is not Creature) return false;
        if (a.Ranged && a.Distance > RF("MAX_RANGED_SNEAK_ATTACK_DISTANCE", 10f)) return false;
        (sneak, death) = SneakDice(a.Attacker);
        // Death attack dice count only when the target is denied Dexterity or flat-footed, not
        // when it is merely flanked.
        if (!a.TargetDeniedDex && !a.FlatFooted) death = 0;
        return sneak + death > 0;
    }

    /// <summary>The damage power of the attack, from enhancement, enchant arrow and unarmed feats.</summary>
    public int DamagePower(AttackContext a, WeaponStats s)
    {
        // Enhancement and enchant arrow compete. Bare fists can also reach 1 to 5 from the highest
        // held of feats 213, 343, 344, 697 and 698. Values above 5 move up one, so 6 becomes 7
        // while 5 stays 5.
        int power = Math.Max(Enhancement(a), EnchantArrow(a));
        if (s.Unarmed)
        {
            var c = a.Attacker;
            int unarmed = Has(c, 698) ? 5 : Has(c, 697) ? 4 : Has(c, 344) ? 3 : Has(c, 343) ? 2 : Has(c, 213) ? 1 : 0;
            power = Math.Max(power, unarmed);
        }
        return power <= 0 ? 0 : power <= 5 ? power : power + 1;
    }

    /// <summary>
    /// Maps the row's weapon type to damage bits: 1 gives 2, 2 gives 1, 3 gives 4, 4 gives 6 and 5
    /// gives 3. Any other type gives 1.
    /// </summary>
    public static int WeaponDamageBits(WeaponStats s) => s.Type switch
    {
        1 => 2,
        2 => 1,
        3 => 4,
        4 => 6,
        5 => 3,
        _ => 1,
    };

    /// <summary>
    /// The attack bonus a creature has from itself and its equipment for a melee, ranged or
    /// touch attack; the base attack bonus and effects only when asked for.
    /// </summary>
    public int OwnAttackBonus(Creature c, bool melee, bool touch, bool offHand, bool includeBase)
    {
        WelleDex.Game.Rules.CreatureRules.EnsureInit(_w, c);
        var (main, offHand2, _) = Weapons(c);
        bool ranged = main != null && Stats(main).Ranged;
        // A non-touch request for the other kind of attack gives 0: melee while the main weapon is
        // ranged (unless asking about the off hand), or ranged while it is not.
        if (!touch && (melee ? ranged && !offHand : !ranged)) return 0;
        var weapon = offHand ? offHand2 : main;
        var stats = Stats(weapon);
        // A fresh Placeable stands in as the target, so this total has no real target. Only the
        // terms computed below count; mode, special-attack and situation terms are left out.
        var t = new AttackContext { World = _w, Attacker = c, Target = new Placeable(),
            Dice = new RandomDice(null), Weapon = weapon, OffHand = offHand, Ranged = !melee,
            Thrown = stats.Thrown, CreatureWeapon = stats.Creature, Touch = touch };
        // Base attack bonus and effect modifiers are included only when includeBase is set.
        int count = includeBase ? WelleDex.Game.Rules.CreatureRules.BaseAttackBonus(_w, c) + EffectAttackModifier(t) : 0;
        count += AbilityAttackModifier(t, stats);
        if (!touch)
        {
        count += SizeAttackModifier(c.Size) + WeaponAttackBonus(t) + FeatAttackBonus(t, stats);
        if (melee)
        {
            var hand2 = c.Equipment.GetValueOrDefault((int)EquipSlot.LeftHand);
            // When the off hand is asked for but Weapons found no off-hand weapon, a non-ranged
            // item in the left hand still takes the off-hand penalty. An item that is not a weapon
            // counts as light.
            if (offHand && offHand2 == null && hand2 != null && !Stats(hand2).Ranged)
            {
                int o = RI("OFFHAND_NORMAL_OFFHAND_ATTACK_PENALTY", -10);
                if (!IsWeapon(hand2) || Stats(hand2).Size < c.Size) o += RI("LIGHT_OFFHAND_WEAPON_BONUS", 2);
                if (Has(c, 41)) o += RI("TWO_WEAPON_FIGHTING_BONUS", 2);
                if (Has(c, 1)) o += RI("AMBIDEXTERITY_BONUS", 4);
                count += o;
            }
            else count += TwoWeaponModifier(t);
        }
        }
        return count;
    }

    public int ArmorClassVersus(Creature t, Creature? versus, bool touch, bool flatFooted)
    {
        // The difference in the total between AC computed against this creature and AC computed
        // against no one gives the bonus that applies only against that creature.
        var parts = WelleDex.Game.Rules.CreatureRules.ArmorClass(_w, t, null, 0, true);
        int versusNatural = versus != null ? WelleDex.Game.Rules.CreatureRules.ArmorClass(_w, t, versus, 0, true).Total - parts.Total : 0;
        // Being flat-footed, or having no opponent to compare with, keeps only negative Dexterity
        // and dodge values.
        if (flatFooted || versus == null)
        {
            parts.Dex = Math.Min(0, parts.Dex);
            parts.Dodge = Math.Min(0, parts.Dodge);
        }
        // Touch AC here keeps Dexterity and dodge, unlike the touch branch of ArmorClass, plus the
        // versus difference.
        if (touch) return 10 + parts.Size + parts.Deflection + parts.Dex + parts.Dodge + versusNatural;
        return parts.Total + versusNatural;
    }

    public int TotalEffectBonus(Creature c, int bonusType, GameObject? target, bool elemental,
        bool forceMax, int save, int saveType, int skill, int ability, bool offHand)
    {
        // Bonus types 1 and 6 total attack effects, 2 damage, 3 saving throws, 4 abilities and 5
        // skills; any other type gives 0.
        var lim = _w.Limits;
        int compare = 0, penalty = 0;
        switch (bonusType)
        {
            case 1:
            case 6: // attack
            {
                // Same hand filtering as EffectAttackModifier, but summed plainly without no-stack
                // rules, slow or type 61 effects.
                int elementBit = offHand ? 2 : 1;
                foreach (var e in c.Effects)
                {
                    if (e.Type is not (40 or 41)) continue;
                    if (e.Ints[1] != 0 && e.Ints[1] != elementBit) continue;
                    if (!EffectQueries.AppliesVersus(e, target, false)) continue;
                    if (e.Type == 40) compare += e.Ints[0];
                    else penalty += e.Ints[0];
                }
                return Math.Min(Math.Max(0, compare), lim.AttackBonus) - Math.Min(Math.Max(0, penalty), lim.AttackBonus);
            }
            case 2: // damage
            {
                // Each call rolls with new dice unless forceMax is set. The elemental flag selects
                // non-physical effects only, otherwise physical ones only.
                var dice = new RandomDice(null);
                foreach (var e in c.Effects)
                {
                    if (e.Type is not (42 or 43)) continue;
                    if (!EffectQueries.AppliesVersus(e, target, false)) continue;
                    int type = e.Ints[1];
                    bool physical = type == 4096 || type == 0 || (type & 7) != 0;
                    if (physical == elemental) continue;
                    int cost = forceMax ? MaxDamageCost(e.Ints[0]) : RollDamageCost(dice, e.Ints[0]);
                    if (e.Type == 42) compare += cost;
                    else penalty += cost;
                }
                return Math.Min(Math.Max(0, compare), lim.DamageBonus) - Math.Min(Math.Max(0, penalty), lim.DamageBonus);
            }
            case 3: // saving throw
            {
                var (improved, overachiever) = WelleDex.Game.Rules.CreatureRules.SaveAdjustments(_w, c,
                    Math.Max(0, save), saveType < 0 ? 0 : saveType, target);
                // Both adjustments are capped by the saving throw limit, and the second is
                // subtracted from the first.
                return Math.Min(improved, lim.SavingThrowBonus) - Math.Min(overachiever, lim.SavingThrowBonus);
            }
            case 4: // ability
            {
                // Only abilities 0 to 5 are valid. The second adjustment is capped by the ability
                // penalty limit rather than the bonus limit.
                if (ability < 0 || ability > 5) return 0;
                var (improved, overachiever) = WelleDex.Game.Rules.CreatureRules.AbilityAdjustments(_w, c, ability, true, true);
                return Math.Min(improved, lim.AbilityBonus) - Math.Min(overachiever, lim.AbilityPenalty);
            }
            case 5: // skill; 255 is all skills
            {
                // Effects and equipped properties whose target is 255 apply to every skill; a
                // negative skill gives 0.
                if (skill < 0) return 0;
                foreach (var e in WelleDex.Game.Rules.CreatureRules.Effects(c))
                {
                    if (e.Type is not (54 or 55)) continue;
                    if (!EffectQueries.AppliesVersus(e, target, false)) continue;
                    if (e.Ints[0] != skill && e.Ints[0] != 255) continue;
                    if (e.Type == 54) compare += e.Ints[1];
                    else penalty += e.Ints[1];
                }
                // Type 52 properties raise the skill and type 29 properties lower it by their
                // absolute value.
                foreach (var (_, _, ip) in CreatureRules.EquippedProperties(c))
                {
                    if (ip.SubType != skill && ip.SubType != 255) continue;
                    if (ip.Type == 52) compare += Value(ip);
                    else if (ip.Type == 29) penalty += Math.Abs(Value(ip));
                }
                return Math.Min(Math.Max(0, compare), lim.SkillBonus) - Math.Min(Math.Max(0, penalty), lim.SkillBonus);
            }
            default:
                return 0;
        }
    }

    private int MaxDamageCost(int row)
    {
        var costTable = _w.Resources.TwoDA("iprp_damagecost");
        int numDice = costTable.GetInt(row, "NumDice", 0), die = costTable.GetInt(row, "Die", 0);
        // The largest result the same row can give: 2d6 gives 12, and a row with no dice gives its
        // Die value.
        return numDice <= 0 ? die : numDice * die;
    }
}
