/*
 * Script functions that read and change a creature's feats, skills, spells, memorized spell slots,
 * spell-like abilities and talents, each registered under its script name through NwFunc. Each
 * function reads positional arguments from the Call: c.I(index, default) for integers, c.Obj, c.O
 * and c.L for objects and locations, c.T for talents. Most of them pass the work to CreatureRules.
 * When no creature is found they return 0, -1, an invalid talent or null. The memorized-slot
 * functions share the Slot helper. Domain flags live apart from the slot lists, in cr.DomainSlots
 * keyed by (class index, level, slot index), so each write or clear of a slot also updates that
 * set.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
namespace WelleDex.Game.Scripting.Functions;
internal static class CreatureAbilityFunctions
{
    /// <summary>
    /// Every creature-taking function below tests this result with a null pattern and falls back to
    /// its default result when it is null.
    /// </summary>
    private static Creature? Cr(Call c, int i) => c.Obj<Creature>(i);

    /// <summary>
    /// Argument 0 is the feat, 1 the creature, and a nonzero argument 2 becomes the boolean flag
    /// passed to HasFeat; the script gets 1 or 0.
    /// </summary>
    [NwFunc("GetHasFeat")] private static object HasFeat(Call c)
        => Cr(c, 1) is { } cr && CreatureRules.HasFeat(c.World, cr, c.I(0, 0), c.I(2, 0) != 0) ? 1 : 0;

    [NwFunc("GetFeatRemainingUses")] private static object FeatUses(Call c)
        => Cr(c, 1) is { } cr ? CreatureRules.RemainingFeatUses(c.World, cr, c.I(0, 0)) : 0;
    [NwFunc("DecrementRemainingFeatUses")] private static object DecFeat(Call c)
    {
        // The creature is argument 0 here, unlike the getters above, and null is returned because
        // the script gets no value.
        if (Cr(c, 0) is { } cr) CreatureRules.AdjustFeatUses(c.World, cr, c.I(1, 0), -1); return null;
    }
    [NwFunc("IncrementRemainingFeatUses")] private static object IncFeat(Call c)
    {
        if (Cr(c, 0) is { } cr) CreatureRules.AdjustFeatUses(c.World, cr, c.I(1, 0), 1); return null;
    }
    [NwFunc("GetHasFeatEffect")] private static object HasFeatEffect(Call c)
    {
        // Any object is accepted, not only creatures, because the check looks at its effects.
        if (c.Obj(1) is not { } o) return 0;
        // The feat's SPELLID column links it to a spell; the -1 default makes feats with no spell
        // report 0 below.
        int spell = c.World.Resources.TwoDA("feat").GetInt(c.I(0, 0), "SPELLID", -1);
        return spell >= 0 && CreatureRules.Effects(o).Any(e => e.SpellId == spell) ? 1 : 0;
    }
    [NwFunc("ActionUseFeat")] private static object UseFeat(Call c)
    {
        // The order is silently dropped unless the caller is a commandable creature; argument 1 is
        // the target and 3 the target location.
        if (c.Self is Creature cr && cr.Commandable)
            UseFeatAction.Order(c.World, cr, c.I(0, 0), c.I(2, 0), c.O(1),
                c.L(3));
        return null;
    }

    /// <summary>
    /// The skill counts only if the creature has it and at least one class with a level above zero
    /// can buy it.
    /// </summary>
    [NwFunc("GetHasSkill")] private static object HasSkill(Call c)
        => Cr(c, 1) is { } cr && CreatureRules.HasSkill(c.World, cr, c.I(0, 0))
        && cr.Classes.Any(k => k.Level > 0 && Progression.ProgressionRules.CanBuySkill(c.World, k.Class,
            c.I(0, 0))) ? 1 : 0;
    /// <summary>
    /// No creature gives -1; an unknown skill gives 0 unless argument 2 is nonzero, in which case
    /// SkillRank still runs with that flag set.
    /// </summary>
    [NwFunc("GetSkillRank")] private static object SkillRank(Call c)
        => Cr(c, 1) is not { } cr ? -1
        : !CreatureRules.HasSkill(c.World, cr, c.I(0, 0)) && c.I(2, 0) == 0 ? 0
        : CreatureRules.SkillRank(c.World, cr, c.I(0, 0), c.I(2, 0) != 0);
    [NwFunc("GetIsSkillSuccessful")] private static object SkillCheck(Call c)
        => Cr(c, 0) is { } cr && CreatureRules.SkillCheck(c.World, cr, c.I(1, 0), c.I(2, 0), null) ? 1 : 0;

    [NwFunc("GetHasSpell")] private static object HasSpell(Call c)
        => Cr(c, 1) is { } cr ? CreatureRules.SpellCount(c.World, cr, c.I(0, 0)) : 0;
    [NwFunc("DecrementRemainingSpellUses")] private static object DecSpell(Call c)
    {
        if (Cr(c, 0) is { } cr) CreatureRules.SpendSpell(c.World, cr, c.I(1, 0)); return null;
    }
    [NwFunc("GetSpellLevelByClass")] private static object SpellLevel(Call c)
        => CreatureRules.SpellLevelForClass(c.World, c.I(0, 0), c.I(1, 0));
    [NwFunc("GetSpellUsesLeft")] private static object SpellUsesLeft(Call c)
        => Cr(c, 0) is { } cr
            ? CreatureRules.SpellUsesLeft(c.World, cr, c.I(1, 0), c.I(2, 0), c.I(3, 0), c.I(4, 0)) : 0;
    [NwFunc("ReadySpellLevel")] private static object ReadyLevel(Call c)
    {
        // Arguments 2 and 3 default to 255 when the script omits them.
        if (Cr(c, 0) is { } cr) CreatureRules.ReadySpellLevel(c.World, cr, c.I(1, 0), c.I(2, 255), c.I(3, 255));
        return null;
    }

    /// <summary>
    /// This returns the creature's first class entry whose class id equals cls, or null when it has
    /// none.
    /// </summary>
    private static CreatureClass? Class(Call c, Creature cr, int cls)
        => cr.Classes.FirstOrDefault(x => x.Class == cls);
    [NwFunc("GetKnownSpellCount")] private static object KnownCount(Call c)
    {
        int spellLevel = c.I(2, 0);
        // The uint cast rejects negative levels and levels of 10 or more in one comparison, for
        // example -1 becomes 4294967295.
        return Cr(c, 0) is { } cr && Class(c, cr, c.I(1, 0)) is { } cc && (uint)spellLevel < 10
            ? cc.KnownSpells[spellLevel].Count : 0;
    }
    [NwFunc("GetKnownSpellId")] private static object KnownId(Call c)
    {
        int spellLevel = c.I(2, 0), index = c.I(3, 0);
        var cc = Cr(c, 0) is { } cr ? Class(c, cr, c.I(1, 0)) : null;
        // Level and index both get the unsigned range check, and any miss returns -1 instead of
        // indexing.
        return cc == null || (uint)spellLevel >= 10 || (uint)index >= (uint)cc.KnownSpells[spellLevel].Count
            ? -1 : cc.KnownSpells[spellLevel][index];
    }
    [NwFunc("GetIsInKnownSpellList")] private static object InKnownList(Call c)
    {
        // Every level's known list is searched, so a spell known at any level counts.
        return Cr(c, 0) is { } cr && Class(c, cr, c.I(1, 0)) is { } cc
            && cc.KnownSpells.Any(l => l.Contains(c.I(2, 0))) ? 1 : 0;
    }

    [NwFunc("GetMemorizedSpellCountByLevel")] private static object MemCount(Call c)
        => Cr(c, 0) is { } cr ? CreatureRules.MemorizedSlotCount(c.World, cr, c.I(1, 0), c.I(2, 0)) : 0;

    /// <summary>
    /// Slot returns the creature, class index, level, slot index and slot contents, or null when
    /// any argument is out of range.
    /// </summary>
    private static (Creature cr, int ci, int level, int index, (int spell, int meta, bool ready) slot)?
        Slot(Call c)
    {
        if (Cr(c, 0) is not { } cr) return null;
        int cls = c.I(1, 0), level = c.I(2, 0), index = c.I(3, 0);
        int ci = CreatureRules.ClassIndex(cr, cls);
        // The index is checked against MemorizedSlotCount, not against the list length, so a slot
        // can be valid before its list entry exists.
        if (ci < 0 || level is < 0 or > 9 || index < 0
            || index >= CreatureRules.MemorizedSlotCount(c.World, cr, cls, level)) return null;
        var lst = cr.Classes[ci].Memorized[level];
        // Positions past the end of the list read as an empty slot, (-1, 0, false).
        return (cr, ci, level, index, index < lst.Count ? lst[index] : (-1, 0, false));
    }
    [NwFunc("GetMemorizedSpellId")] private static object MemId(Call c)
        => Slot(c) is { slot.spell: >= 0 and var id } ? id : -1;
    [NwFunc("GetMemorizedSpellReady")] private static object MemReady(Call c)
        => Slot(c) is { slot.spell: >= 0 } s ? s.slot.ready ? 1 : 0 : -1;
    [NwFunc("GetMemorizedSpellMetaMagic")] private static object MemMeta(Call c)
        => Slot(c) is { slot.spell: >= 0 } s ? s.slot.meta : -1;
    /// <summary>
    /// The domain flag is looked up in DomainSlots under the same key that SetMemorizedSpell
    /// writes.
    /// </summary>
    [NwFunc("GetMemorizedSpellIsDomainSpell")] private static object MemDomain(Call c)
        => Slot(c) is { slot.spell: >= 0 } s
            ? s.cr.DomainSlots.Contains((s.ci, s.level, s.index)) ? 1 : 0 : -1;

    [NwFunc("SetMemorizedSpell")] private static object SetMem(Call c)
    {
        // Memorized[level][index] is indexed directly below, so this relies on EnsureSlot
        // returning true only when that entry exists.
        if (Cr(c, 0) is not { } cr || !CreatureRules.EnsureSlot(c.World, cr, c.I(1, 0), c.I(2, 0), c.I(3, 0)))
            return null;
        int ci = CreatureRules.ClassIndex(cr, c.I(1, 0));
        // The slot tuple is ordered (spell, meta, ready): argument 4 is the spell, 6 the
        // metamagic, and a nonzero 5 marks it ready.
        cr.Classes[ci].Memorized[c.I(2, 0)][c.I(3, 0)] = (c.I(4, 0), c.I(6, 0), c.I(5, 0) != 0);
        var key = (ci, c.I(2, 0), c.I(3, 0));
        // The flag is removed when argument 7 is zero, so a domain flag cannot outlive an
        // overwrite of its slot.
        if (c.I(7, 0) != 0) cr.DomainSlots.Add(key); else cr.DomainSlots.Remove(key);
        return null;
    }
    [NwFunc("SetMemorizedSpellReady")] private static object SetMemReady(Call c)
    {
        // Only occupied slots change; an occupied slot came from the list, so lst[s.index] below
        // is in range.
        if (Slot(c) is not { slot.spell: >= 0 } s) return null;
        var lst = s.cr.Classes[s.ci].Memorized[s.level];
        lst[s.index] = (s.slot.spell, s.slot.meta, c.I(4, 0) != 0);
        return null;
    }
    [NwFunc("ClearMemorizedSpell")] private static object ClearMem(Call c)
    {
        if (Slot(c) is not { } s) return null;
        var lst = s.cr.Classes[s.ci].Memorized[s.level];
        // A slot Slot accepts may lie past the list end, and then there is nothing to overwrite,
        // but its domain key is still removed.
        if (s.index < lst.Count) lst[s.index] = (-1, 0, false);
        s.cr.DomainSlots.Remove((s.ci, s.level, s.index));
        return null;
    }
    [NwFunc("ClearMemorizedSpellBySpellId")] private static object ClearMemById(Call c)
    {
        if (Cr(c, 0) is not { } cr) return null;
        int ci = CreatureRules.ClassIndex(cr, c.I(1, 0));
        if (ci < 0) return null;
        // Levels 0 to 9 are scanned and every matching slot is cleared, not only the first one.
        for (int l = 0; l < 10; l++)
        {
            var lst = cr.Classes[ci].Memorized[l];
            for (int i = 0; i < lst.Count; i++)
                if (lst[i].Item1 == c.I(2, 0)) { lst[i] = (-1, 0, false); cr.DomainSlots.Remove((ci, l, i)); }
        }
        return null;
    }

    private static SpellAbility? Ability(Call c, int creatureArg, int indexArg)
    {
        if (Cr(c, creatureArg) is not { } cr) return null;
        // EnsureInit runs before SpellAbilities is read, here and in the count function below, so
        // those reads see the initialised list.
        CreatureRules.EnsureInit(c.World, cr);
        int i = c.I(indexArg, 0);
        // The unsigned comparison makes negative indexes fail as well, giving null.
        return (uint)i < cr.SpellAbilities.Count ? cr.SpellAbilities[i] : null;
    }
    [NwFunc("GetSpellAbilityCount")] private static object AbilityCount(Call c)
    {
        if (Cr(c, 0) is not { } cr) return 0;
        CreatureRules.EnsureInit(c.World, cr);
        return cr.SpellAbilities.Count;
    }
    [NwFunc("GetSpellAbilitySpell")] private static object AbilitySpell(Call c) => Ability(c, 0, 1)?.Spell ?? -1;
    [NwFunc("GetSpellAbilityCasterLevel")] private static object AbilityCL(Call c) => Ability(c, 0, 1)?.CasterLevel ?? -1;
    [NwFunc("GetSpellAbilityReady")] private static object AbilityReady(Call c)
        => Ability(c, 0, 1) is { } a ? a.Ready ? 1 : 0 : -1;
    [NwFunc("SetSpellAbilityReady")] private static object SetAbilityReady(Call c)
    {
        if (Ability(c, 0, 1) is { } a) a.Ready = c.I(2, 0) != 0; return null;
    }

    [NwFunc("ForceRest")] private static object ForceRest(Call c)
    {
        // Dead creatures are not rested.
        if (Cr(c, 0) is { IsDead: false } cr) CreatureRules.Rest(c.World, cr);
        return null;
    }

    /// <summary>
    /// Talent types are 0 for spells, 1 for feats and 2 for skills; -1 marks the invalid talent
    /// returned when no creature is found.
    /// </summary>
    [NwFunc("TalentSpell")] private static object TalentSpell(Call c) => new Talent { Type = 0, Id = c.I(0, 0) };
    [NwFunc("TalentFeat")] private static object TalentFeat(Call c) => new Talent { Type = 1, Id = c.I(0, 0) };
    [NwFunc("TalentSkill")] private static object TalentSkill(Call c) => new Talent { Type = 2, Id = c.I(0, 0) };
    /// <summary>
    /// An invalid talent makes the getters below return -1 rather than its stored fields.
    /// </summary>
    [NwFunc("GetIsTalentValid")] private static object TalentValid(Call c) => c.T(0).Valid ? 1 : 0;
    [NwFunc("GetTypeFromTalent")] private static object TalentType(Call c) => c.T(0).Valid ? c.T(0).Type : -1;
    [NwFunc("GetIdFromTalent")] private static object TalentId(Call c) => c.T(0).Valid ? c.T(0).Id : -1;
    [NwFunc("GetCreatureHasTalent")] private static object HasTalent(Call c)
        => Cr(c, 1) is { } cr && CreatureRules.HasTalent(c.World, cr, c.T(0)) ? 1 : 0;
    [NwFunc("GetCreatureTalentRandom")] private static object RandomTalent(Call c)
        => Cr(c, 1) is { } cr ? CreatureRules.RandomTalent(c.World, cr, c.I(0, 0), null) : new Talent { Type = -1 };
    /// <summary>
    /// Here the creature is argument 2, after the two integer arguments passed to BestTalent.
    /// </summary>
    [NwFunc("GetCreatureTalentBest")] private static object BestTalent(Call c)
        => Cr(c, 2) is { } cr
            ? CreatureRules.BestTalent(c.World, cr, c.I(0, 0), c.I(1, 0), null) : new Talent { Type = -1 };
}
