using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>
/// The derived statistics of a creature: its ability scores, armour class, attacks, saves, feats,
/// classes, spells, skills, hit points, experience, alignment, immunities, movement and weights.
/// Numbers come from the creature's own fields, its equipment, its effects, the ruleset and the
/// world's game tables (classes.2da and the class tables it names, racialtypes.2da, feat.2da,
/// skills.2da, spells.2da, exptable.2da, armor.2da, baseitems.2da).
/// </summary>
public static partial class CreatureRules
{
    /// <summary>The highest character level.</summary>
    public const int MaxLevel = 40;

    /// <summary>Levels past this one are epic: they raise attack and saves by their own rule.</summary>
    public const int EpicLevel = 20;

    /// <summary>The saving throws by their short names.</summary>
    public const int FORT = NwRules.SaveFort, REF = NwRules.SaveReflex, WILL = NwRules.SaveWill;

    /// <summary>Ability indices, Strength to Charisma.</summary>
    public static class Ability
    {
        public const int Strength = NwRules.AbilityStr, Dexterity = NwRules.AbilityDex, Constitution = NwRules.AbilityCon;
        public const int Intelligence = NwRules.AbilityInt, Wisdom = NwRules.AbilityWis, Charisma = NwRules.AbilityCha;
    }

    /// <summary>The three saving throws.</summary>
    public static class SaveType
    {
        public const int Fortitude = NwRules.SaveFort, Reflex = NwRules.SaveReflex, Will = NwRules.SaveWill;
    }

    /// <summary>The racialtypes.2da adjustment columns, in ability order.</summary>
    private static readonly string[] AbilityColumns = { "StrAdjust", "DexAdjust", "ConAdjust", "IntAdjust", "WisAdjust", "ChaAdjust" };

    /// <summary>The words feat.2da labels the epic ability feats with, in ability order.</summary>
    private static readonly string[] AbilityWords = { "STRENGTH", "DEXTERITY", "CONSTITUTION", "INTELLIGENCE", "WISDOM", "CHARISMA" };

    /// <summary>Epic "great ability" feats found in feat.2da: feat row to ability, per loaded table.</summary>
    private static readonly ConditionalWeakTable<TwoDA, Dictionary<int, int>> GreatAbilityFeats = new();

    // ---- setup ---------------------------------------------------------------------------------

    /// <summary>
    /// Sets up the rule state of a creature once: its base hit points, the uses of its limited
    /// feats, the slots of its spontaneous classes and its spell-like abilities, all from its
    /// template, then its maximum and current hit points.
    /// </summary>
    public static void EnsureInit(World w, Creature c)
    {
        if (c.RulesInitialised) return;
        // Set first, so the rules called below don't come back here.
        c.RulesInitialised = true;
        var t = c.Template;

        // HitPoints is the sum of the hit dice. Without it the level history's dice count, and
        // without that each class level's full die.
        int baseHp = (int)t.GetInt("HitPoints", 0);
        if (baseHp <= 0)
        {
            var history = t.GetList("LvlStatList");
            baseHp = history.Count == c.TotalLevel && c.TotalLevel > 0
                ? history.Sum(e => (int)e.GetInt("LvlStatHitDie"))
                : c.Classes.Sum(k => k.Level * HitDie(w, k.Class));
        }
        c.BaseHitPoints = Math.Max(0, baseHp);

        // A FeatList entry may carry the uses left; any other limited feat starts full.
        foreach (var f in t.GetList("FeatList"))
            if (f.Has("Uses")) c.FeatUses[(int)f.GetInt("Feat")] = (int)f.GetInt("Uses");
        foreach (int feat in c.Feats)
            if (!c.FeatUses.ContainsKey(feat) && MaxFeatUses(w, c, feat) is >= 0 and var max)
                c.FeatUses[feat] = max;

        // Spontaneous classes: the slots left as the class entry stored them, otherwise full.
        var classList = t.GetList("ClassList");
        for (int i = 0; i < c.Classes.Count; i++)
        {
            int cls = c.Classes[i].Class;
            if (!IsSpellCaster(w, cls) || MemorizesSpells(w, cls)) continue;
            var perDay = i < classList.Count ? classList[i].GetList("SpellsPerDayList") : new List<GffStruct>();
            for (int level = 0; level < 10; level++)
                if (!c.SpellSlotsLeft.ContainsKey((i, level)))
                    c.SpellSlotsLeft[(i, level)] = level < perDay.Count && perDay[level].Has("NumSpellsLeft")
                        ? (int)perDay[level].GetInt("NumSpellsLeft") : SpellSlots(w, c, cls, level);
        }

        if (c.SpellAbilities.Count == 0)
            foreach (var a in t.GetList("SpecAbilityList"))
                c.SpellAbilities.Add(new SpellAbility
                {
                    Spell = (int)a.GetInt("Spell", -1),
                    CasterLevel = (int)a.GetInt("SpellCasterLevel", 1),
                });

        // Read before the maximum is worked out again: a creature made at its full hit points
        // stays at full.
        bool full = c.CurrentHitPoints >= c.MaxHitPoints;
        int maxHp = MaxHitPoints(w, c);
        // A character's file keeps the current hit points with the equipment bonus in
        // PregameCurrent; a template without current hit points starts at full.
        if (t.Has("PregameCurrent")) c.CurrentHitPoints = (int)t.GetInt("PregameCurrent");
        else if (!t.Has("CurrentHitPoints") || full) c.CurrentHitPoints = maxHp;
        c.MaxHitPoints = maxHp;
        if (c.CurrentHitPoints > maxHp) c.CurrentHitPoints = maxHp;
    }

    // ---- effects and equipment -----------------------------------------------------------------

    /// <summary>The effects on an object, in the order they are kept.</summary>
    public static IReadOnlyList<Effect> Effects(GameObject o) => o.Effects;

    /// <summary>Every active, valid item property of every item the creature wears, with its slot and item.</summary>
    public static IEnumerable<(int Slot, Item Item, ItemProperty Property)> EquippedProperties(Creature c)
    {
        // Copied, so a property that changes the equipment doesn't break the loop.
        foreach (var (slot, item) in c.Equipment.ToList())
        {
            if (item == null || item.IsDestroyed) continue;
            foreach (var p in item.Properties)
                if (p.Valid && ItemPropertyEffects.Active(p)) yield return (slot, item, p);
        }
    }

    /// <summary>
    /// The amount an item property stands for: the Value of its cost table row, or the row number
    /// itself when the cost table has no such value.
    /// </summary>
    public static int PropertyValue(World w, ItemProperty p)
    {
        var res = w.Resources;
        int table = p.CostTable > 0 ? p.CostTable : res.TwoDA("itempropdef").GetInt(p.Type, "CostTableResRef", 0);
        var tables = res.TwoDA("iprp_costtable");
        // Table 0, or one past the end of iprp_costtable, means the property has no cost table.
        if (table <= 0 || table >= tables.RowCount) return p.CostTableValue;
        var costs = res.TwoDA(tables.Get(table, "Name").ToLowerInvariant());
        return costs.IsEmpty(p.CostTableValue, "Value") ? p.CostTableValue : costs.GetInt(p.CostTableValue, "Value", p.CostTableValue);
    }

    /// <summary>The combat rules of the world, for the parts of a creature's rules they own.</summary>
    private static CreatureCombatRules CombatRules(World w)
        => w.System<CombatSystem>().Rules as CreatureCombatRules ?? new CreatureCombatRules(w);

    // ---- classes -------------------------------------------------------------------------------

    /// <summary>The creature's levels in a class; 0 when it has none.</summary>
    public static int ClassLevel(Creature c, int cls)
    {
        int level = 0;
        foreach (var k in c.Classes) if (k.Class == cls) level += k.Level;
        return level;
    }

    /// <summary>The position of a class in the creature's class list; -1 when it has none.</summary>
    public static int ClassIndex(Creature c, int cls) => c.Classes.FindIndex(k => k.Class == cls);

    /// <summary>The class table a column of classes.2da names (the attack, save, feat, skill and spell tables); empty when there is none.</summary>
    public static TwoDA ClassTable(World w, int cls, string column)
    {
        string name = w.Resources.TwoDA("classes").Get(cls, column);
        return name.Length == 0 ? TwoDA.Empty : w.Resources.TwoDA(name.ToLowerInvariant());
    }

    /// <summary>The class's hit die from classes.2da; 8 when it isn't given.</summary>
    private static int HitDie(World w, int cls) => Math.Max(1, w.Resources.TwoDA("classes").GetInt(cls, "HitDie", 8));

    // ---- ability scores ------------------------------------------------------------------------

    /// <summary>The modifier of an ability score: (score - 10) / 2, rounded down.</summary>
    public static int Modifier(int score) => (int)Math.Floor((score - 10) / 2.0);

    /// <summary>The modifier of the creature's current score in an ability.</summary>
    public static int AbilityModifier(World w, Creature c, int ability) => Modifier(AbilityScore(w, c, ability));

    /// <summary>
    /// An ability score. The base is the creature's own score with its race's adjustment and its
    /// epic ability feats; <paramref name="baseOnly"/> stops there. Otherwise a polymorph form's
    /// Strength, Dexterity and Constitution replace the base (<paramref name="includeTemporary"/>),
    /// and the bonuses and penalties of effects (<paramref name="includeEffects"/>) and worn items
    /// (<paramref name="includeItems"/>) are added, each kept within the world's limits. Never below 3.
    /// </summary>
    public static int AbilityScore(World w, Creature c, int ability, bool baseOnly = false,
        bool includeTemporary = true, bool includeEffects = true, bool includeItems = true)
    {
        if (ability is < 0 or > 5) return 0;
        int race = c.PolymorphForm?.OldRace ?? c.Race;
        int score = c.Abilities[ability] + w.Resources.TwoDA("racialtypes").GetInt(race, AbilityColumns[ability], 0);
        var great = GreatAbilityFeats.GetValue(w.Resources.TwoDA("feat"), FindGreatAbilityFeats);
        foreach (int feat in c.Feats)
            if (great.TryGetValue(feat, out int a) && a == ability) score++;
        if (baseOnly) return Math.Max(3, score);

        if (includeTemporary && c.PolymorphForm is { } form)
        {
            int shape = ability switch { NwRules.AbilityStr => form.Str, NwRules.AbilityDex => form.Dex, NwRules.AbilityCon => form.Con, _ => 0 };
            if (shape > 0) score = shape;
        }
        var (bonus, penalty) = AbilityAdjustments(w, c, ability, includeEffects, includeItems);
        score += Math.Min(bonus, w.Limits.AbilityBonus) - Math.Min(penalty, w.Limits.AbilityPenalty);
        return Math.Max(3, score);
    }

    /// <summary>
    /// The total raise and the total lowering of an ability, both as positive amounts and not yet
    /// limited: ability increase and decrease effects and curses (unless the curse is blocked for
    /// that ability), and worn ability bonus and decreased ability properties.
    /// </summary>
    public static (int Bonus, int Penalty) AbilityAdjustments(World w, Creature c, int ability, bool includeEffects, bool includeItems)
    {
        int bonus = 0, penalty = 0;
        if (includeEffects)
            foreach (var e in c.Effects)
            {
                if (e.Type == NwRules.EffectAbilityIncrease && e.Ints[0] == ability) bonus += Math.Max(0, e.Ints[1]);
                else if (e.Type == NwRules.EffectAbilityDecrease && e.Ints[0] == ability) penalty += Math.Max(0, e.Ints[1]);
                else if (e.Type == NwRules.EffectCurse && (e.CurseBlockedAbilities & 1 << ability) == 0) penalty += Math.Max(0, e.Ints[ability]);
            }
        if (includeItems)
            foreach (var (_, _, ip) in EquippedProperties(c))
            {
                if (ip.SubType != ability) continue;
                if (ip.Type == NwRules.IpAbilityBonus) bonus += Math.Max(0, PropertyValue(w, ip));
                else if (ip.Type == NwRules.IpDecreasedAbility) penalty += Math.Abs(PropertyValue(w, ip));
            }
        return (bonus, penalty);
    }

    /// <summary>
    /// The epic feats that raise an ability by one: their labels read "great" and the ability's
    /// name, with or without word breaks (EPIC_GREAT_STRENGTH_1, EpicGreatStrength1).
    /// </summary>
    private static Dictionary<int, int> FindGreatAbilityFeats(TwoDA feats)
    {
        var map = new Dictionary<int, int>();
        for (int i = 0; i < feats.RowCount; i++)
        {
            string label = feats.Get(i, "LABEL").Replace("_", "").ToUpperInvariant();
            if (!label.Contains("EPICGREAT")) continue;
            for (int a = 0; a < AbilityWords.Length; a++)
                if (label.Contains("GREAT" + AbilityWords[a])) { map[i] = a; break; }
        }
        return map;
    }

    // ---- size ----------------------------------------------------------------------------------

    /// <summary>The size category of an appearance (appearance.2da SIZECATEGORY); medium when it isn't given.</summary>
    public static int AppearanceSize(World w, int appearance)
        => w.Resources.TwoDA("appearance").GetInt(appearance, "SIZECATEGORY", 3);

    /// <summary>The creature's size category, 1 tiny to 5 huge; its appearance's when it has none of its own.</summary>
    public static int CreatureSize(World w, Creature c) => c.Size > 0 ? c.Size : AppearanceSize(w, c.AppearanceType);

    // ---- alignment -----------------------------------------------------------------------------

    /// <summary>The law-chaos axis of a 0-100 value: lawful (2) from 70, chaotic (3) up to 30, neutral (1) between.</summary>
    public static int LawChaos(int value) => value >= 70 ? NwRules.AlignLawful : value <= 30 ? NwRules.AlignChaotic : NwRules.AlignNeutral;

    /// <summary>The good-evil axis of a 0-100 value: good (4) from 70, evil (5) up to 30, neutral (1) between.</summary>
    public static int GoodEvil(int value) => value >= 70 ? NwRules.AlignGood : value <= 30 ? NwRules.AlignEvil : NwRules.AlignNeutral;

    /// <summary>
    /// Moves a creature's alignment by <paramref name="shift"/> towards lawful, chaotic, good or
    /// evil, or both axes towards the middle for neutral (all: both axes, lawful and good). With
    /// <paramref name="allPartyMembers"/> a player's party moves too, by half as much.
    /// </summary>
    public static void AdjustAlignment(World w, Creature c, int alignment, int shift, bool allPartyMembers)
    {
        Shift(c, shift);
        if (!allPartyMembers || !c.IsPC) return;
        var party = Society.PartyService.Of(w);
        foreach (var member in party.PartyOf(c))
            if (!ReferenceEquals(member, c) && member.IsPC) Shift(member, shift / 2);

        void Shift(Creature who, int by)
        {
            if (by == 0) return;
            switch (alignment)
            {
                case NwRules.AlignLawful: who.LawfulChaotic += by; break;
                case NwRules.AlignChaotic: who.LawfulChaotic -= by; break;
                case NwRules.AlignGood: who.GoodEvil += by; break;
                case NwRules.AlignEvil: who.GoodEvil -= by; break;
                case NwRules.AlignNeutral:
                    // Towards 50 on each axis, never past it.
                    who.LawfulChaotic = Towards(who.LawfulChaotic, 50, by);
                    who.GoodEvil = Towards(who.GoodEvil, 50, by);
                    break;
                case NwRules.AlignAll: who.LawfulChaotic += by; who.GoodEvil += by; break;
                default: return;
            }
            who.LawfulChaotic = Math.Clamp(who.LawfulChaotic, 0, 100);
            who.GoodEvil = Math.Clamp(who.GoodEvil, 0, 100);
            w.MarkChanged(who);
        }
        static int Towards(int value, int goal, int by) => value < goal ? Math.Min(goal, value + Math.Abs(by)) : Math.Max(goal, value - Math.Abs(by));
    }
}
