/*
 * Finds a castable source for a spell on a creature, then spends or refunds it. The source can be
 * a memorized slot, a use from a per-level count for known spells, or a ready spell ability. Find
 * walks the creature's classes in order, sending classes that memorize spells to FindMemorized and
 * the rest to FindKnown, and falls back to FindAbility only when no class was given. The SpellSlot
 * it returns records where the spell came from, so Spend and Restore later change exactly that
 * entry. Caster-level helpers combine the class caster level, the classes table multiplier and
 * per-creature overrides.
 */
using System.Collections.Generic;
using System.Linq;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Spells;

public static class SpellSlots
{
    /// <summary>
    /// Used as meta to mean any metamagic may match, and as cls to mean only spell abilities are
    /// searched; item casts also store it in SpellCastInfo.ClassType.
    /// </summary>
    public const int MetaAny = 255;

    /// <summary>
    /// Maps a single metamagic bit to the feat a caster needs to add that metamagic when converting
    /// or casting a known spell; combined bits such as 3, or any unlisted value, give -1.
    /// </summary>
    public static int MetaFeat(int meta) => meta switch
    {
        1 => 11,
        2 => 12,
        4 => 25,
        8 => 29,
        16 => 33,
        32 => 37,
        _ => -1,
    };
    private static bool CanSpontaneouslyConvert(World w, int cls)
    {
        string v = w.Resources.TwoDA("classes").Get(cls, "CanCastSpontaneously");
        // A non-empty CanCastSpontaneously cell enables conversion unless it is "0"; an empty cell
        // falls back to allowing only class index 2.
        return v.Length > 0 ? v != "0" : cls == 2;
    }
    /// <summary>
    /// Takes the base level from CreatureRules and scales it by CLMultiplier when that is positive
    /// and not 1, truncating with a minimum of 1. It then applies a per-class override or modifier.
    /// Example: level 7 with multiplier 0.5 gives 3, and a modifier of 2 makes it 5.
    /// </summary>
    public static int ClassCasterLevel(World w, Creature c, int cls)
    {
        int level = CreatureRules.CasterLevel(w, c, cls);
        float mult = w.Resources.TwoDA("classes").GetFloat(cls, "CLMultiplier", 1f);
        if (mult > 0f && System.Math.Abs(mult - 1f) > 0.0001f) level = System.Math.Max(1, (int)(level * mult));
        CreatureOverrides ov = c.Overrides;
        if (ov != null)
        {
            // A fixed override returns at once, discarding both the multiplier result and any
            // modifier.
            if (ov.CasterLevelOverride.TryGetValue(cls, out int fixedLevel)) return fixedLevel;
            level += ov.CasterLevelModifier.GetValueOrDefault(cls);
        }
        return level;
    }
    /// <summary>
    /// A cls below 0 searches every class, then abilities; MetaAny searches abilities only; any
    /// other value searches just that class. A domainLevel above 0 limits memorized lookups to that
    /// domain level, and spontaneous asks for a converted memorized slot. Returns null when nothing
    /// ready fits.
    /// </summary>
    public static SpellSlot Find(World w, Creature c, int spell, int meta, int cls,
        int domainLevel, bool spontaneous, bool anyMetaInClass = false)
    {
        CreatureRules.EnsureInit(w, c);
        if (cls == MetaAny)
            return FindAbility(c, spell);
        // A specific class with a wildcard metamagic is refused unless the lookup is spontaneous
        // or anyMetaInClass allows the wildcard.
        if (cls >= 0 && meta == MetaAny && !spontaneous && !anyMetaInClass)
            return null;
        for (int i = 0; i < c.Classes.Count; i++)
        {
            CreatureClass rec = c.Classes[i];
            if (cls >= 0 && rec.Class != cls) continue;
            if (!CreatureRules.IsSpellCaster(w, rec.Class)) continue;
            SpellSlot hit = CreatureRules.MemorizesSpells(w, rec.Class)
                ? FindMemorized(w, c, i, spell, meta, domainLevel, spontaneous)
                : FindKnown(w, c, i, spell, meta);
            // The first class that yields a slot wins and stamps its caster level onto the slot;
            // later classes are not examined.
            if (hit != null) { hit.CasterLevel = ClassCasterLevel(w, c, rec.Class); return hit; }
        }
        // Only an unrestricted class search falls back to spell abilities.
        return cls < 0 ? FindAbility(c, spell) : null;
    }
    /// <summary>
    /// Tries a normal slot first, then domain levels 1 through 9, and returns the first level that
    /// finds one. A result of 0 covers both a normal match and no match at all.
    /// </summary>
    public static int InferDomainLevel(World w, Creature c, int spell, int meta, int cls, bool anyMetaInClass = false)
    {
        if (Find(w, c, spell, meta, cls, 0, false, anyMetaInClass) != null) return 0;
        for (int lvl = 1; lvl <= 9; lvl++)
            if (Find(w, c, spell, meta, cls, lvl, false, anyMetaInClass) != null) return lvl;
        return 0;
    }
    private static SpellSlot FindAbility(Creature c, int spell)
    {
        // Uses the first ready ability for the spell; SpellLevel is -1 because abilities have no
        // slot level.
        SpellAbility a = c.SpellAbilities.FirstOrDefault(x => x.Spell == spell && x.Ready);
        return a == null ? null : new SpellSlot { Kind = SlotKind.Ability, Ability = a, CasterLevel = a.CasterLevel, SpellLevel = -1 };
    }
    private static bool MetaMatches(int wanted, int have) => wanted == MetaAny || wanted == have;
    /// <summary>
    /// Meta 0 always passes; otherwise every requested bit must be in the spell's allowed metamagic
    /// mask.
    /// </summary>
    private static bool AllowsMeta(World w, int spell, int meta) => meta == 0 || (SpellTable.MetaMagicMask(w, spell) & meta) == meta;
    private static SpellSlot FindMemorized(World w, Creature c, int ci, int spell, int meta, int domainLevel, bool spontaneous)
    {
        CreatureClass rec = c.Classes[ci];
        int normalLevel = CreatureRules.SpellLevelForClass(w, rec.Class, spell);
        if (spontaneous)
        {
            // Conversion needs a spell flagged for it, a class allowed to convert, and the spell
            // on that class's list.
            if (!SpellTable.SpontaneouslyCast(w, spell) || !CanSpontaneouslyConvert(w, rec.Class) || normalLevel < 0) return null;
            // A wildcard metamagic converts as plain casting.
            int convertMeta = meta == MetaAny ? 0 : meta;
            if (!AllowsMeta(w, spell, convertMeta)) return null;
            if (convertMeta != 0 && !CreatureRules.HasFeat(w, c, MetaFeat(convertMeta), true)) return null;
            // The sacrificed slot sits at the spell level plus the metamagic cost: a level 2 spell
            // with a cost-2 metamagic uses a level 4 slot. Anything above 9 fails.
            int target = normalLevel + CreatureRules.MetaMagicCost(w, convertMeta);
            if (target > 9) return null;
            var stack = rec.Memorized[target];
            // Any ready, non-empty slot at that level can be given up, except those recorded in
            // DomainSlots.
            for (int s = 0; s < stack.Count; s++)
                if (stack[s].Spell >= 0 && stack[s].Ready && !c.DomainSlots.Contains((ci, target, s)))
                    return new SpellSlot { Kind = SlotKind.Memorized, ClassIndex = ci, Class = rec.Class,
                        SlotLevel = target, SlotIndex = s, SpellLevel = normalLevel, Meta = convertMeta, Spontaneous = true };
            return null;
        }
        bool domain = domainLevel > 0;
        // The spell must be the Level_N entry of one of the class's two domains, and the domain
        // level then replaces the class-list level. A spell missing from the class list can still
        // match here.
        if (domain)
        {
            if (domainLevel > 9) return null;
            TwoDA domains = w.Resources.TwoDA("domains");
            bool viaDomain = new[] { rec.Domain1, rec.Domain2 }
                .Any(d => d >= 0 && domains.GetInt(d, $"Level_{domainLevel}", -1) == spell);
            if (!viaDomain) return null;
            normalLevel = domainLevel;
        }
        if (normalLevel < 0) return null;
        for (int lvl = 0; lvl < 10; lvl++)
        {
            var stack = rec.Memorized[lvl];
            for (int s = 0; s < stack.Count; s++)
            {
                var (sp, mm, ready) = stack[s];
                if (sp != spell || !ready || !MetaMatches(meta, mm) || !AllowsMeta(w, spell, mm)) continue;
                // The slot must sit exactly at the base level plus its own metamagic cost, so a
                // copy memorized at any other level is skipped.
                if (lvl != normalLevel + CreatureRules.MetaMagicCost(w, mm)) continue;
                return new SpellSlot { Kind = SlotKind.Memorized, ClassIndex = ci,
                    Class = rec.Class, SlotLevel = lvl, SlotIndex = s,
                    SpellLevel = normalLevel, Meta = mm, Domain = domain };
            }
        }
        return null;
    }
    /// <summary>
    /// The spell must be known at its class-list level. The slot level comes from the metamagic
    /// cost, as in conversion, and is checked against the remaining uses at that level rather than
    /// against individual slots.
    /// </summary>
    private static SpellSlot FindKnown(World w, Creature c, int ci, int spell, int meta)
    {
        CreatureClass rec = c.Classes[ci];
        int normalLevel = CreatureRules.SpellLevelForClass(w, rec.Class, spell);
        if (normalLevel < 0 || normalLevel > 9 || !rec.KnownSpells[normalLevel].Contains(spell)) return null;
        int convertMeta = meta == MetaAny ? 0 : meta;
        if (!AllowsMeta(w, spell, convertMeta)) return null;
        if (convertMeta != 0 && !CreatureRules.HasFeat(w, c, MetaFeat(convertMeta), true)) return null;
        int slotLevel = normalLevel + CreatureRules.MetaMagicCost(w, convertMeta);
        if (slotLevel > 9 || CreatureRules.SlotsLeft(w, c, ci, slotLevel) <= 0) return null;
        return new SpellSlot { Kind = SlotKind.Known, ClassIndex = ci, Class = rec.Class,
            SlotLevel = slotLevel, SpellLevel = normalLevel, Meta = convertMeta };
    }
    /// <summary>
    /// Memorized entries are marked not ready in place, known casting lowers the per-level count
    /// with a floor of 0, and abilities are flagged not ready. A class index outside the class list
    /// is ignored.
    /// </summary>
    public static void Spend(World w, Creature c, SpellSlot slot)
    {
        switch (slot.Kind)
        {
            case SlotKind.Memorized:
                if (slot.ClassIndex < 0 || slot.ClassIndex >= c.Classes.Count) break;
                var stack = c.Classes[slot.ClassIndex].Memorized[slot.SlotLevel];
                if (slot.SlotIndex >= 0 && slot.SlotIndex < stack.Count)
                    stack[slot.SlotIndex] = (stack[slot.SlotIndex].Spell, stack[slot.SlotIndex].Meta, false);
                break;
            case SlotKind.Known:
                if (slot.ClassIndex < 0 || slot.ClassIndex >= c.Classes.Count) break;
                int left = CreatureRules.SlotsLeft(w, c, slot.ClassIndex, slot.SlotLevel);
                // Reads the current count through SlotsLeft and stores an explicit SpellSlotsLeft
                // entry for that class index and level.
                c.SpellSlotsLeft[(slot.ClassIndex, slot.SlotLevel)] = System.Math.Max(0, left - 1);
                break;
            case SlotKind.Ability: if (slot.Ability != null) slot.Ability.Ready = false; break;
        }
    }
    /// <summary>
    /// Reverses Spend for the same slot: memorized and ability entries become ready again and the
    /// known count rises by one.
    /// </summary>
    public static void Restore(World w, Creature c, SpellSlot slot)
    {
        switch (slot.Kind)
        {
            case SlotKind.Memorized:
                if (slot.ClassIndex < 0 || slot.ClassIndex >= c.Classes.Count) break;
                var stack = c.Classes[slot.ClassIndex].Memorized[slot.SlotLevel];
                if (slot.SlotIndex >= 0 && slot.SlotIndex < stack.Count)
                    stack[slot.SlotIndex] = (stack[slot.SlotIndex].Spell, stack[slot.SlotIndex].Meta, true);
                break;
            case SlotKind.Known:
                if (slot.ClassIndex < 0 || slot.ClassIndex >= c.Classes.Count) break;
                int left = CreatureRules.SlotsLeft(w, c, slot.ClassIndex, slot.SlotLevel);
                c.SpellSlotsLeft[(slot.ClassIndex, slot.SlotLevel)] = left + 1;
                break;
            case SlotKind.Ability: if (slot.Ability != null) slot.Ability.Ready = true; break;
        }
    }
    /// <summary>
    /// Picks a caster level without spending a slot. It takes the highest caster class that has the
    /// spell on its list, else the highest caster class of any kind, else the spell's minimum.
    /// Example: classes at levels 5 and 9 where only the first lists the spell give 5.
    /// </summary>
    public static int CheatCasterLevel(World w, GameObject caster, int spell)
    {
        if (caster is Creature cc && cc.Classes.Count > 0)
        {
            int bestOwn = 0, bestAny = 0;
            foreach (CreatureClass rec in cc.Classes)
            {
                if (!CreatureRules.IsSpellCaster(w, rec.Class)) continue;
                int level = ClassCasterLevel(w, cc, rec.Class);
                bestAny = System.Math.Max(bestAny, level);
                if (CreatureRules.SpellLevelForClass(w, rec.Class, spell) >= 0) bestOwn = System.Math.Max(bestOwn, level);
            }
            if (bestOwn > 0) return bestOwn;
            if (bestAny > 0) return bestAny;
        }
        return MinimumCasterLevel(w, spell);
    }

    public static int MinimumCasterLevel(World w, int spell)
    {
        int innate = SpellTable.Innate(w, spell);
        // Innate level n gives 2n-1, so innate 3 gives 5; an innate level of 0 or below gives 1.
        return innate <= 0 ? 1 : innate * 2 - 1;
    }
}
