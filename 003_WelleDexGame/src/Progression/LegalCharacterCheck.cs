using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

public static class LegalCharacterCheck
{
    /// <summary>
    /// Checks an existing character against the rules by replaying its stored
    /// level history. The attributes refunded along the gains recorded at each
    /// level must be a legal point buy; each recorded level must plan cleanly;
    /// and the rebuilt abilities, class levels, skills, feats and spells must
    /// match the character. Base hit points must stay within the class hit dice.
    /// </summary>
    public static List<RuleError> Check(World w, GffStruct bic)
    {
        List<RuleError> errs = new();
        // Only the clone loses its inventory and equipment; the caller's bic keeps them.
        GffStruct clone = bic.DeepClone();
        clone.Remove("Equip_ItemList");
        clone.Remove("ItemList");
        Creature pc = w.Creatures.FromTemplate(clone);
        CreatureRules.EnsureInit(w, pc);
        List<GffStruct> levels = clone.GetList("LvlStatList");
        TwoDA racial = w.Resources.TwoDA("racialtypes");
        if (pc.Race >= racial.RowCount || racial.GetInt(pc.Race, "PlayerRace", 0) != 1)
            errs.Add(new RuleError("race", "The race is not playable.", -1, -1, -1, -1));
        if (pc.TotalLevel == 0)
        {
            errs.Add(new RuleError("class", "The character has no class levels.", -1, -1, -1, -1));
            // With no class levels there is no history to replay.
            return errs;
        }

        // 1. Refund the gains this stored history recorded at each level.
        if (levels.Count != pc.TotalLevel)
        {
            // Each history entry stands for exactly one level, so a count mismatch stops the
            // replay.
            errs.Add(new RuleError("history", $"The level history has {levels.Count} entries for {pc.TotalLevel} levels.", -1, -1, -1, -1));
            return errs;
        }
        int[] attrs = (int[])pc.Abilities.Clone();
        var taken = new Dictionary<int, int>();
        foreach (GffStruct entry in levels)
        {
            int cls = (int)entry.GetInt("LvlStatClass", 0);
            // This counts levels per class. For fighter, wizard, fighter the entries are fighter
            // 1, wizard 1, fighter 2.
            taken[cls] = taken.GetValueOrDefault(cls) + 1;
            int lvl = taken[cls];
            // Only an ability index from 0 to 5 is refunded; any other recorded value is ignored.
            if (entry.Has("LvlStatAbility") && entry.GetInt("LvlStatAbility", 0) is >= 0 and <= 5)
                attrs[entry.GetInt("LvlStatAbility", 0)]--;
            Creature gained = new();
            // The gain is measured against 10. A class that leaves Strength at 11 on the fresh
            // creature refunds 1.
            ProgressionRules.ApplyStatGain(w, gained, cls, lvl);
            for (int i = 0; i < 6; i++)
                attrs[i] -= gained.Abilities[i] - 10;
        }

        // The point buy is checked with the first recorded class as the level-one class.
        NewCharacter n0 = new() { Race = pc.Race, Abilities = attrs, Level = new LevelChoice { Class = (int)levels[0].GetInt("LvlStatClass", 0) } };
        errs.AddRange(CharacterFactory.AbilityErrors(w, n0));

        // 2. Replay the history level by level from the refunded base, carrying
        //    unspent skill points forward.
        Creature @base = new() { Race = pc.Race, LawfulChaotic = pc.LawfulChaotic, GoodEvil = pc.GoodEvil, RulesInitialised = true, Template = new GffStruct(0) };
        Array.Copy(attrs, @base.Abilities, 6);
        // Skill ranks may sit at any index up to the larger of the character's array and the
        // skills table.
        @base.Skills = new int[Math.Max(pc.Skills.Length, w.Resources.TwoDA("skills").RowCount)];
        int pending = 0;
        for (int i = 0; i < levels.Count; i++)
        {
            GffStruct entry = levels[i];
            int cls = (int)entry.GetInt("LvlStatClass", 0);
            CreatureClass? pcClass = pc.Classes.FirstOrDefault(x => x.Class == cls);
            LevelChoice choice = new()
            {
                Class = cls,
                Ability = entry.Has("LvlStatAbility") ? (int)entry.GetInt("LvlStatAbility", 0) : -1,
                Domain1 = pcClass?.Domain1 ?? -1,
                Domain2 = pcClass?.Domain2 ?? -1,
                School = pcClass?.School ?? -1,
            };
            List<GffStruct> skillList = entry.GetList("SkillList");
            for (int s = 0; s < skillList.Count; s++)
            {
                long ranks = skillList[s].GetInt("Rank", 0);
                if (ranks > 0) choice.Skills[s] = (int)ranks;
            }
            // This first plan only finds what the level grants on its own, so the recorded feats
            // and spells can be reduced to the real choices.
            LevelPlan probe = ProgressionRules.Plan(w, @base, choice, true, pending, false);
            List<int> gainedFeats = entry.GetList("FeatList").Select(f => (int)f.GetInt("Feat", 0)).ToList();
            // Feats the level's grants already explain aren't chosen again; a
            // granted feat the level didn't record is a finding.
            choice.Feats = gainedFeats.Where(f => !probe.AllGrantedFeats.Contains(f)).ToList();
            foreach (int f in probe.GrantedFeats.Where(f => !gainedFeats.Contains(f)))
                errs.Add(new RuleError("history", $"Level {i + 1}: the granted feat {ProgressionRules.FeatName(w, f)} is missing.", i + 1, f, -1, -1));
            // Spells the probe plan already grants at this level aren't chosen again.
            var granted = probe.Spells.SelectMany(p => p.Granted.SelectMany(k => k.Value.Select(sp => (k.Key, sp)))).ToHashSet();
            for (int lvl = 0; lvl < 10; lvl++)
            {
                List<int> known = entry.GetList($"KnownList{lvl}").Select(k => (int)k.GetInt("Spell", 0))
                    .Where(sp => !granted.Contains((lvl, sp))).ToList();
                if (known.Count > 0) choice.Spells[lvl] = known;
            }
            // The choice is planned again with those reductions. Alignment findings are dropped
            // here.
            LevelPlan plan = ProgressionRules.Plan(w, @base, choice, true, pending, false);
            foreach (RuleError e in plan.Errors.Where(x => x.Code != "alignment"))
                errs.Add(e with { Message = $"Level {i + 1} ({ProgressionRules.ClassName(w, cls)}): {e.Message}", Level = i + 1 });
            long gain = entry.GetInt("LvlStatHitDie", 0);
            if (gain > ProgressionRules.HitDie(w, cls))
                errs.Add(new RuleError("hitpoints", $"Level {i + 1}: {gain} hit points from a d{ProgressionRules.HitDie(w, cls)}.", i + 1, -1, -1, -1));
            // A negative leftover carries forward as zero.
            pending = Math.Max(0, plan.SkillPointsLeft);
            // The planned creature becomes the start of the next level, with its flags reset each
            // time.
            @base = plan.After;
            @base.RulesInitialised = true;
            @base.Template = new GffStruct(0);
        }

        // 3. Compare what the record built with what the client has.
        for (int i = 0; i < 6; i++)
            if (@base.Abilities[i] != pc.Abilities[i])
                errs.Add(new RuleError("abilities", $"Ability {i} is {pc.Abilities[i]}; the level history gives {@base.Abilities[i]}.", -1, -1, -1, -1));
        foreach (CreatureClass cc in pc.Classes)
            if (CreatureRules.ClassLevel(@base, cc.Class) != cc.Level)
                errs.Add(new RuleError("class", $"{ProgressionRules.ClassName(w, cc.Class)} level {cc.Level} doesn't match the level history.", -1, -1, -1, -1));
        // A skill beyond the rebuilt array is expected to have 0 ranks.
        for (int s = 0; s < pc.Skills.Length; s++)
            if (pc.Skills[s] != (s < @base.Skills.Length ? @base.Skills[s] : 0))
                errs.Add(new RuleError("skills", $"{ProgressionRules.SkillName(w, s)} has {pc.Skills[s]} ranks; the level history gives {(s < @base.Skills.Length ? @base.Skills[s] : 0)}.", -1, -1, s, -1));
        // A feat the history doesn't explain.
        foreach (int f in pc.Feats.Distinct())
            if (!@base.Feats.Contains(f))
                errs.Add(new RuleError("feats", $"The feat {ProgressionRules.FeatName(w, f)} wasn't gained by levelling.", -1, f, -1, -1));
        // A known spell the history doesn't explain, unless a spellbook class may
        // know it at that spell level.
        foreach (CreatureClass cc in pc.Classes)
        {
            CreatureClass? base2 = @base.Classes.FirstOrDefault(x => x.Class == cc.Class);
            // A spellbook class may know any spell of its own spell level without the history
            // recording it.
            bool arrays = ProgressionRules.HasSpellbook(w, cc.Class);
            for (int lvl = 0; lvl < 10; lvl++)
            {
                foreach (int sp in cc.KnownSpells[lvl])
                    if (!(base2?.KnownSpells[lvl].Contains(sp) ?? false)
                        && !(arrays && CreatureRules.SpellLevelForClass(w, cc.Class, sp) == lvl))
                        errs.Add(new RuleError("spells", $"{ProgressionRules.SpellName(w, sp)} wasn't learnt by levelling.", -1, -1, -1, sp));
            }
        }
        // Base hit points may not exceed the sum of the recorded classes' hit dice.
        long baseHp = clone.GetInt("HitPoints", 0);
        // This is the maximum roll on every level. Two d10 levels and one d6 level allow 26.
        long hpBudget = levels.Sum(e => ProgressionRules.HitDie(w, (int)e.GetInt("LvlStatClass", 0)));
        if (baseHp > hpBudget)
            errs.Add(new RuleError("hitpoints", $"{baseHp} base hit points; the class hit dice allow {hpBudget}.", -1, -1, -1, -1));
        return errs;
    }
}
