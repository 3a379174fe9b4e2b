using System.Text.Json;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx;

namespace WelleDex.Game.Progression;

public static class LevelUpRequests
{
    private sealed class PendingRoll
    {
        public int Class;
        public int Level;
        public int Die;
    }

    /// <summary>
    /// Weak keys let a held roll vanish with its creature, and each creature holds at most one roll
    /// at a time.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Creature, PendingRoll> Pending = [];

    [ClientRequest("levelup-data")]
    static void Data(Request r)
    {
        var w = r.World;
        var c = r.Player;
        if (r.Element("choice") is { ValueKind: JsonValueKind.Object } e)
        {
            var choice = LevelChoice.FromJson(e);
            LevelChoice? pkg = null;
            // Auto-fill runs only for an existing class; otherwise pkg stays null and the plan
            // reflects just what the client sent.
            if (r.Bool("auto") && ProgressionRules.ClassExists(w, choice.Class))
                choice = pkg = PackageBuilder.Complete(w, c, choice, true);
            var plan = ProgressionRules.Plan(w, c, choice, player: true);
            w.Output?.Notify("levelup-plan", c, ChargenData.Plan(w, plan, pkg), c);
            if (r.Bool("summary") && ProgressionRules.ClassExists(w, choice.Class))
                w.Output?.Notify("levelup-summary", c, Summary(w, c, choice, plan), c);
        }
        else
        {
            // When Before reports true, no data is sent, but After still runs so the event is
            // always closed.
            var ev = NwnxEvent.Begin(w, "NWNX_ON_CLIENT_LEVEL_UP_BEGIN", c);
            if (ev!= null && ev.Before())
            {
                ev.After();
                return;
            }
            w.Output?.Notify("levelup-data", c, Summary(w, c), c);
            ev?.After();
        }
    }

    [ClientRequest("levelup-apply")]
    static void Apply(Request r)
    {
        // A missing or non-object choice becomes an empty LevelChoice, so the attempt still goes
        // through planning and reports its errors.
        var choice = r.Element("choice") is { ValueKind: JsonValueKind.Object } e ? LevelChoice.FromJson(e) : new LevelChoice();
        var ev = NwnxEvent.Begin(r.World, "NWNX_ON_LEVEL_UP", r.Player);
        if (ev!= null && ev.Before())
        {
            ev.After();
            return;
        }
        var errs = LevelUp(r.World, r.Player, choice);
        ev?.After();
        r.World.Output?.Notify("levelup-result", r.Player, new
        {
            ok = errs.Count == 0,
            errors = errs.Select(e => new { code = e.Code, message = e.Message }).ToArray(),
            level = r.Player.TotalLevel
        }, r.Player);
        // The sheet is resent only on success, when something actually changed.
        if (errs.Count == 0) r.World.Output?.Notify("character-sheet", r.Player, CharacterRequests.Sheet(r.World, r.Player), r.Player);
    }

    /// <summary>
    /// A held roll counts only for the same class and the same new character level; anything else
    /// gives null.
    /// </summary>
    public static int? HeldHitDie(Creature c, int cls, int level) =>
        Pending.TryGetValue(c, out var p) && p.Class == cls && p.Level == level ? p.Die : null;

    // ---- summary for the client's expanded level-up view
    static object Summary(World w, Creature c, LevelChoice ch, LevelPlan plan)
    {
        var prog = w.System<ProgressionSystem>();
        // Roll the hit die once and hold it for this level-up: Apply uses the same value
        // instead of rolling a second time.
        int hp;
        // A held roll is reused only for the same class and level; a different class or level
        // rolls again and replaces it.
        if (Pending.TryGetValue(c, out var p) && p.Class == ch.Class && p.Level == plan.NewCharacterLevel)
            hp = p.Die;
        else
        {
            hp = LevelApplier.HitPointsForLevel(w, plan.NewCharacterLevel, ProgressionRules.HitDie(w, ch.Class),
                prog.AlwaysMaxHitPoints, prog.Random);
            Pending.AddOrUpdate(c, new PendingRoll { Class = ch.Class, Level = plan.NewCharacterLevel, Die = hp });
        }
        // The previewed hit points never drop below 1, however negative the ability modifier.
        return new
        {
            cls = ch.Class,
            hitPoints = Math.Max(1, hp + CreatureRules.Modifier(CreatureRules.AbilityScore(w, plan.After, 2))),
        };
    }

    /// <summary>Everything the client's level-up window needs.</summary>
    public static object Summary(World w, Creature c)
    {
        var classes2 = w.Resources.TwoDA("classes");
        // Player classes, plus any class the creature already has levels in.
        var classes = Enumerable.Range(0, classes2.RowCount)
            .Where(cls => ProgressionRules.IsPlayerClass(w, cls) || CreatureRules.ClassLevel(c, cls) > 0)
            .Select(cls =>
        {
            var errs = ProgressionRules.ClassErrors(w, c, cls, player: true);
            return new { id = cls, level = CreatureRules.ClassLevel(c, cls), available = errs.Count == 0,
                reasons = errs.Select(e => e.Message).ToArray() };
        }).ToArray();
        // next is -1 at the maximum level. asi is true when the coming level is a multiple of 4,
        // e.g. at level 3.
        return new
        {
            canLevelUp = CreatureRules.CanLevelUp(w, c),
            level = c.TotalLevel,
            xp = c.Experience,
            next = c.TotalLevel < CreatureRules.MaxLevel ? CreatureRules.XPForLevel(w, c.TotalLevel + 1) : -1,
            asi = (c.TotalLevel + 1) % 4 == 0,
            abilities = Enumerable.Range(0, 6).Select(i => CreatureRules.AbilityScore(w, c, i)).ToArray(),
            skillPoints = (int)c.Template.GetInt("SkillPoints"),
            classes,
            name = c.Name.Resolve(w.Resources.Talk),
            race = c.Race,
            // One entry per class the creature holds.
            classLevels = c.Classes.Select(k => new { id = k.Class, level = k.Level }).ToArray(),
            lastClass = LastClass(c),
            // Current scores and skill ranks.
            baseAbilities = c.Abilities.ToArray(), ranks = c.Skills.ToArray(),
            familiarType = c.FamiliarType, familiarName = c.FamiliarName,
            companionType = c.CompanionType, companionName = c.CompanionName,
        };
    }

    /// <summary>The class the creature most recently took a level in.</summary>
    static int LastClass(Creature c)
    {
        var stats = c.Template.GetList("LvlStatList");
        // The last level-stat entry wins; otherwise the last held class, and -1 for a creature
        // with no classes.
        if (stats.Count > 0 && stats[^1].Has("LvlStatClass")) return (int)stats[^1].GetInt("LvlStatClass");
        return c.Classes.Count > 0 ? c.Classes[^1].Class : -1;
    }

    // ---- apply a fully-resolved level to a player creature: plan, then write
    public static List<RuleError> LevelUp(World w, Creature c, LevelChoice ch)
    {
        // Experience and polymorph are checked before planning, so a refused attempt leaves the
        // held roll in place.
        if (!CreatureRules.CanLevelUp(w, c))
            return [new RuleError("xp", "You don't have enough experience to gain a level.")];
        if (c.PolymorphForm != null)
            return [new RuleError("polymorph", w.Resources.TlkString(112227) is { Length: > 0 } s ? s : "You cannot level up while polymorphed.")];
        var plan = ProgressionRules.Plan(w, c, ch, player: true);
        if (!plan.Ok) return plan.Errors;
        // A held roll is consumed only on a match. It is removed either way, so a stale roll can't
        // carry into a later level.
        var hp = Pending.TryGetValue(c, out var held) && held.Class == ch.Class && held.Level == plan.NewCharacterLevel
            ? held.Die : (int?)null;
        Pending.Remove(c);
        LevelApplier.Apply(w, c, ch, plan, hp);
        // Push the new experience and level to the player's client.
        if (c.IsPC)
        {
            w.Output?.Notify("xp-changed", c, new
            {
                xp = c.Experience,
                level = c.TotalLevel,
                next = c.TotalLevel < CreatureRules.MaxLevel ? CreatureRules.XPForLevel(w, c.TotalLevel + 1) : -1,
                canLevelUp = CreatureRules.CanLevelUp(w, c),
                classChanged = false,
            }, c);
        }
        // The module event fires only after the level has been written.
        w.RunEvent(w.Module, "Mod_OnPlrLvlUp", new EventContext().Set("LevellingUp", c.Id));
        return [];
    }
}

/// <summary>Builds a partially-specified LevelChoice into a complete, applyable one: class,
/// package, domains/school/ability, skill and feat and spell picks.</summary>
public static class PackageBuilder
{
    public static int DefaultPackage(World w, int cls) => w.Resources.TwoDA("classes").GetInt(cls, "Package", -1);

    static IEnumerable<int> PrefList(World w, string table, string column)
    {
        // An empty table name means the package has no preference list.
        if (table.Length == 0) yield break;
        var p = w.Resources.TwoDA(table.ToLowerInvariant());
        for (int r = 0; r < p.RowCount; r++)
        {
            var v = p.GetInt(r, column, -1);
            // Rows with a missing or negative index are skipped.
            if (v >= 0) yield return v;
        }
    }

    /// <summary>A skill with no name, or a name starting with '{', is hidden.</summary>
    public static bool IsHiddenSkill(World w, int skill)
    {
        var name = ProgressionRules.SkillName(w, skill);
        return name.Length == 0 || name.StartsWith('{');
    }

    /// <summary>
    /// Collections are copied so that filling the choice never alters the caller's partial set.
    /// </summary>
    static LevelChoice Clone(LevelChoice p) => new()
    {
        Class = p.Class,
        Ability = p.Ability,
        Skills = new Dictionary<int, int>(p.Skills),
        Feats = [.. p.Feats],
        Spells = p.Spells.ToDictionary(k => k.Key, k => new List<int>(k.Value)),
        Domain1 = p.Domain1, Domain2 = p.Domain2, School = p.School,
        Familiar = p.Familiar, Companion = p.Companion,
        FamiliarName = p.FamiliarName, CompanionName = p.CompanionName,
        Package = p.Package,
    };

    /// <summary>Fill in everything the caller didn't choose. Never overrides anything
    /// the partial set already specifies.</summary>
    public static LevelChoice Complete(World w, Creature c, LevelChoice partial,
        bool player = true, bool fillSkills = true, bool fillFeats = true, bool fillSpells = true)
    {
        var ch = Clone(partial);
        var cls = ch.Class;
        var packages = w.Resources.TwoDA("packages");
        // A package's ClassID pins it to one class, so only use the chosen or starting package
        // when it belongs to this class; otherwise take the class's default package.
        var pkg = ch.Package >= 0 && packages.GetInt(ch.Package, "ClassID", -1) == cls ? ch.Package
            : c.StartingPackage != 255 && packages.GetInt(c.StartingPackage, "ClassID", -1) == cls ? c.StartingPackage
            : DefaultPackage(w, cls);
        ch.Package = pkg;
        // Probe the plan from the package alone once: it tells us what the package behind ch.Package
        // actually wants (a domain pair, school, a primary ability).
        var plan = ProgressionRules.Plan(w, c, ch, player, -1, player);
        // What the picked package wants but the record doesn't say.
        if (plan.AbilityIncrease && ch.Ability < 0)
        {
            var attribute = packages.Get(pkg, "Attribute");
            var ability = NwRules.AbilityFromLabel(attribute);
            if (ability < 0) ability = NwRules.AbilityFromLabel(w.Resources.TwoDA("classes").Get(cls, "PrimaryAbil"));
            // With no usable package attribute or class primary ability, ability 0 is used.
            ch.Ability = ability >= 0 ? ability : 0;
        }
        // Domains: the first two domain rows that actually name anything.
        var domains = w.Resources.TwoDA("domains");
        // Both domains are re-picked when either is missing or both are the same.
        if (plan.PickDomains && (!(ch.Domain1 >= 0 && ch.Domain2 >= 0) || ch.Domain1 == ch.Domain2))
        {
            var named = Enumerable.Range(0, domains.RowCount).Where(d => domains.Get(d, "Label").Length > 0 && domains.Get(d, "Name").Length > 0).ToList();
            var domain1 = packages.GetInt(pkg, "Domain1", -1);
            var domain2 = packages.GetInt(pkg, "Domain2", -1);
            // This keeps two distinct named domains, falling back to the first named rows; either
            // is -1 when too few rows qualify.
            if (!named.Contains(domain1)) domain1 = named.FirstOrDefault(-1);
            if (!named.Contains(domain2) || domain2 == domain1) domain2 = named.FirstOrDefault(d => d != domain1, -1);
            ch.Domain1 = domain1; ch.Domain2 = domain2;
        }
        // A negative package school is clamped to 0.
        if (plan.PickSchool && ch.School < 0) ch.School = Math.Max(0, (int)packages.GetInt(pkg, "School"));
        if (fillSkills && ch.Skills.Count == 0)
        {
            // Re-planned because the ability and domain picks above can change the points
            // available.
            plan = ProgressionRules.Plan(w, c, ch, player, -1, player);
            var points = plan.SkillPointsAvailable;
            // Package preference first, then class skills.
            var order = PrefList(w, packages.Get(pkg, "SkillPref2DA"), "SKILLINDEX").ToList();
            order.AddRange(plan.Skills.Where(o => o.ClassSkill).Select(o => o.Skill));
            // Distinct drops package-listed skills that show up again among the class skills.
            foreach (var sk in order.Distinct())
            {
                var option = plan.Skills.FirstOrDefault(o => o.Skill == sk);
                if (option == null || IsHiddenSkill(w, sk)) continue;
                // Example: max 4, current 1, cost 2, 5 points gives min(3, 2) = 2 ranks, spending
                // 4 and leaving 1.
                var add = Math.Min(option.MaxRanks - option.Current, points / option.Cost);
                if (add <= 0) continue;
                ch.Skills[sk] = add;
                points -= add * option.Cost;
            }
        }
        // Re-plan until no feat picks remain unspent, taking the package's preferred feat the current
        // phase still lists (a bonus feat, else a general feat), falling back to any offered feat.
        // Bounded so an unsatisfiable list cannot loop.
        if (fillFeats && ch.Feats.Count == 0)
        {
            var prefs = PrefList(w, packages.Get(pkg, "FeatPref2DA"), "FeatIndex").ToList();
            for (int guard = 0; guard < 16; guard++)
            {
                plan = ProgressionRules.Plan(w, c, ch, player, -1, player);
                var unspent = plan.Errors.Where(e => e.Code == "feats-unspent").ToList();
                if (unspent.Count == 0) break;
                // The bonus phase is recognised only by the word "bonus" in the error message.
                var bonus = unspent.Any(e => e.Message.Contains("bonus"));
                var choices = bonus ? plan.BonusFeatChoices : plan.GeneralFeatChoices;
                var pick = prefs.FirstOrDefault(f => choices.Contains(f) && !ch.Feats.Contains(f), -1);
                if (pick < 0) pick = choices.FirstOrDefault(f => !ch.Feats.Contains(f), -1);
                // This stops when no unpicked feat is offered, even though picks remain unspent.
                if (pick < 0) break;
                ch.Feats.Add(pick);
            }
        }
        // Spells: what the plan enumerated, in package-preference order up to each level's count.
        if (fillSpells && ch.Spells.Count == 0)
        {
            plan = ProgressionRules.Plan(w, c, ch, player, -1, player);
            var order = PrefList(w, packages.Get(pkg, "SpellPref2DA"), "SpellIndex").ToList();
            foreach (var pick in plan.Spells.Where(s => s.Class == cls))
            {
                foreach (var (level, count) in pick.PerLevel)
                {
                    var options = pick.Choices.GetValueOrDefault(level) ?? [];
                    // The picks per spell level follow package order, limited to that level's
                    // options and count.
                    var chosen = order.Where(options.Contains).Distinct().Take(count).ToList();
                    if (chosen.Count > 0) ch.Spells[level] = chosen;
                }
                if (pick.AnyLevel > 0)
                {
                    // An existing class levelled past its first level caps at the highest spell level
                    // of the class level already held.
                    int maxLevel = plan.NewClassLevel > 1
                        ? ProgressionRules.MaxSpellLevel(w, cls, plan.NewClassLevel - 1)
                        : pick.MaxLevel;
                    var all = pick.Choices.Where(k => k.Key <= maxLevel)
                        .SelectMany(k => k.Value.Select(sp => (lvl: k.Key, spell: sp))).ToList();
                    // Package order decides which any-level spells are taken, up to AnyLevel of
                    // them.
                    var chosen = order.SelectMany(sp => all.Where(x => x.spell == sp))
                        .Distinct().Take(pick.AnyLevel).ToList();
                    foreach (var (lvl, spell) in chosen)
                        (ch.Spells.TryGetValue(lvl, out var l) ? l : ch.Spells[lvl] = []).Add(spell);
                }
            }
        }
        // Carry the package's associate along. Only fills what the caller didn't choose.
        if (ch.Familiar < 0)
        {
            // One package associate serves as familiar, companion, or both, whichever the plan
            // asks for.
            var associate = packages.GetInt(pkg, "Associate", -1);
            if (associate >= 0)
            {
                plan = ProgressionRules.Plan(w, c, ch, player, -1, player);
                if (plan.PickFamiliar) ch.Familiar = associate;
                if (plan.PickCompanion && ch.Companion < 0) ch.Companion = associate;
            }
        }
        return ch;
    }

    /// <summary>Levels a creature up by one, with every choice completed from its package and the
    /// class's full hit die. Returns the new total level, or 0 when the level can't be taken.</summary>
    public static int LevelUpNpc(World w, Creature c, int cls, int package, bool readyAllSpells)
    {
        CreatureRules.EnsureInit(w, c);
        // A class of 255 or a negative class means none was named.
        if (cls == 255 || cls < 0)
        {
            // No class named: level the class the creature has the most levels in.
            var held = c.Classes.OrderByDescending(k => k.Level).FirstOrDefault();
            if (held == null) return 0;
            cls = held.Class;
        }
        // A package of 255 becomes -1, so Complete falls back to the starting or default package.
        var choice = Complete(w, c, new LevelChoice { Class = cls, Package = package == 255 ? -1 : package },
            player: false);
        var plan = ProgressionRules.Plan(w, c, choice, player: false);
        // Only class, alignment and prerequisite errors block an NPC; unspent picks and other
        // errors are ignored.
        if (plan.Errors.Any(e => e.Code is "class" or "alignment" or "prereq")) return 0;
        // The full hit die is passed, so NPC hit points are never rolled.
        LevelApplier.Apply(w, c, choice, plan, ProgressionRules.HitDie(w, cls));
        if (readyAllSpells) CreatureRules.RestoreSpells(w, c);
        return c.TotalLevel;
    }
}
