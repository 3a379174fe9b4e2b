using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    // ---- experience ----------------------------------------------------------------------------

    /// <summary>
    /// The experience a character level starts at: exptable.2da's XP for the level (row level - 1),
    /// or 1000 × the sum of the levels below it where the table has no row. 0 for level 1.
    /// </summary>
    public static int XPForLevel(World w, int level)
    {
        level = Math.Clamp(level, 1, MaxLevel);
        var table = w.Resources.TwoDA("exptable");
        if (level - 1 < table.RowCount && !table.IsEmpty(level - 1, "XP")) return Math.Max(0, table.GetInt(level - 1, "XP", 0));
        return 500 * level * (level - 1);
    }

    /// <summary>The highest character level an amount of experience reaches.</summary>
    public static int LevelForXP(World w, int xp)
    {
        int level = 1;
        while (level < MaxLevel && xp >= XPForLevel(w, level + 1)) level++;
        return level;
    }

    /// <summary>Whether the creature has the experience for its next level.</summary>
    public static bool CanLevelUp(World w, Creature c)
        => c.TotalLevel < MaxLevel && c.Experience >= XPForLevel(w, c.TotalLevel + 1);

    /// <summary>
    /// Sets the creature's experience (never below 0), behind the NWNX set-experience event. A
    /// player character whose experience falls below its level loses levels down to what it
    /// reaches. A player is told of the change.
    /// </summary>
    public static void SetXP(World w, Creature c, int xp)
    {
        xp = Math.Max(0, xp);
        var ev = NwnxEvent.Begin(w, "NWNX_ON_SET_EXPERIENCE", c)?.Add("XP", xp);
        if (ev?.Before() == true) { ev.After(); return; }
        EnsureInit(w, c);
        bool couldLevel = CanLevelUp(w, c);
        c.Experience = xp;
        if (c.IsPC)
        {
            int reached = LevelForXP(w, xp);
            while (c.TotalLevel > Math.Max(1, reached) && LevelHistory(w, c).Count == c.TotalLevel && LevelDown(w, c))
                SyncHitPoints(w, c);
        }
        w.MarkChanged(c);
        if (c.IsPC)
        {
            bool canLevel = CanLevelUp(w, c);
            w.Output?.Notify("xp-changed", c, new
            {
                xp = c.Experience,
                level = c.TotalLevel,
                next = c.TotalLevel < MaxLevel ? XPForLevel(w, c.TotalLevel + 1) : -1,
                canLevelUp = canLevel,
                levelUpReady = canLevel && !couldLevel,
                classChanged = false,
            }, c);
        }
        ev?.After();
    }

    /// <summary>
    /// Gives experience. With <paramref name="companion"/>, what a possessed or piloted familiar
    /// earns goes to its player's own creature. Awards earned in play (<paramref name="quest"/>:
    /// kills and quests; <paramref name="toParty"/>: a script's award) carry the multiclass
    /// penalty; a Dungeon Master's or console award doesn't.
    /// </summary>
    public static void GiveXP(World w, Creature c, int amount, bool companion = true, bool quest = false, bool toParty = false)
    {
        if (amount <= 0) return;
        var to = c;
        if (companion)
            to = c.Player?.FamiliarMaster ?? c.FamiliarController?.PlayerCreature ?? c;
        if (quest || toParty) amount = amount * (100 - MulticlassPenalty(w, to)) / 100;
        SetXP(w, to, (int)Math.Min(int.MaxValue, (long)to.Experience + amount));
    }

    /// <summary>
    /// The experience penalty of uneven classes, in percent: 20 for each class more than one level
    /// below the highest. The race's favoured class (the highest class when the race favours any,
    /// racialtypes.2da Favored) and classes without an XPPenalty in classes.2da don't count.
    /// </summary>
    private static int MulticlassPenalty(World w, Creature c)
    {
        var classes = w.Resources.TwoDA("classes");
        var races = w.Resources.TwoDA("racialtypes");
        int race = c.PolymorphForm?.OldRace ?? c.Race;
        int favoured = races.IsEmpty(race, "Favored") ? -1 : races.GetInt(race, "Favored", -1);
        var counted = c.Classes.Where(k => k.Level > 0 && classes.GetInt(k.Class, "XPPenalty", 1) != 0).ToList();
        if (favoured < 0 && counted.Count > 0) counted.Remove(counted.MaxBy(k => k.Level)!);
        else counted.RemoveAll(k => k.Class == favoured);
        if (counted.Count < 2) return 0;
        int top = counted.Max(k => k.Level);
        return Math.Min(100, 20 * counted.Count(k => k.Level < top - 1));
    }

    // ---- level history -------------------------------------------------------------------------

    /// <summary>
    /// The creature's level history (LvlStatList), one entry per character level. Levels the
    /// history lacks are added for the classes they belong to, with the class's full die, so the
    /// entries line up with the levels.
    /// </summary>
    public static List<GffStruct> LevelHistory(World w, Creature c)
    {
        var t = c.Template;
        var list = t.GetList("LvlStatList");
        if (!t.Has("LvlStatList")) t.SetList("LvlStatList", list);
        if (list.Count >= c.TotalLevel) return list;
        var recorded = list.GroupBy(e => (int)e.GetInt("LvlStatClass")).ToDictionary(g => g.Key, g => g.Count());
        foreach (var k in c.Classes)
            for (int i = recorded.GetValueOrDefault(k.Class); i < k.Level && list.Count < c.TotalLevel; i++)
                list.Add(new GffStruct(0)
                    .SetByte("LvlStatClass", k.Class)
                    .SetByte("LvlStatHitDie", HitDie(w, k.Class))
                    .SetByte("EpicLevel", list.Count + 1 > EpicLevel ? 1 : 0)
                    .SetWord("SkillPoints", 0)
                    .SetList("SkillList", new List<GffStruct>())
                    .SetList("FeatList", new List<GffStruct>()));
        return list;
    }

    /// <summary>The history entry of a character level (1 for the first); null past the history.</summary>
    public static GffStruct? LevelEntry(World w, Creature c, int level)
    {
        var history = LevelHistory(w, c);
        return level >= 1 && level <= history.Count ? history[level - 1] : null;
    }

    /// <summary>The feats a history entry records, as the entry's own list.</summary>
    public static List<GffStruct> LevelFeats(GffStruct entry) => OwnList(entry, "FeatList");

    /// <summary>The skill ranks a history entry records, as the entry's own list, long enough to hold <paramref name="skill"/>.</summary>
    public static List<GffStruct> LevelSkills(GffStruct entry, int skill = -1)
    {
        var list = OwnList(entry, "SkillList");
        while (list.Count <= skill) list.Add(new GffStruct(0).SetByte("Rank", 0));
        return list;
    }

    private static List<GffStruct> OwnList(GffStruct s, string label)
    {
        var list = s.GetList(label);
        if (!s.Has(label)) s.SetList(label, list);
        return list;
    }

    /// <summary>Opens the NWNX level-down event for a creature, its before phase fired; null when nobody listens.</summary>
    public static NwnxEvent? LevelDownBefore(World w, Creature c)
    {
        var ev = NwnxEvent.Begin(w, "NWNX_ON_LEVEL_DOWN", c);
        ev?.Before();
        return ev;
    }

    /// <summary>
    /// Takes back the creature's last recorded level: its class level, ability increase, class
    /// stat gains, skill ranks, feats, learnt spells and hit die. False when there is no such
    /// level or the level-down event was skipped.
    /// </summary>
    public static bool LevelDown(World w, Creature c)
    {
        EnsureInit(w, c);
        var history = LevelHistory(w, c);
        if (history.Count == 0 || c.TotalLevel <= 1) return false;
        var entry = history[^1];
        int cls = (int)entry.GetInt("LvlStatClass");
        int ci = ClassIndex(c, cls);
        if (ci < 0) return false;
        var ev = LevelDownBefore(w, c);
        if (ev?.Skipped == true) { ev.After(); return false; }
        using (new NwnxEvent.AfterScope(ev))
        {
            var k = c.Classes[ci];
            if (entry.Has("LvlStatAbility") && entry.GetInt("LvlStatAbility") is >= 0 and < 6 and var a)
                c.Abilities[a] = Math.Max(3, c.Abilities[a] - 1);
            // The stat gains of the class level being taken back.
            var gains = ClassTable(w, cls, "StatGainTable");
            if (k.Level >= 1 && k.Level <= gains.RowCount)
            {
                string[] columns = { "Str", "Dex", "Con", "Int", "Wis", "Cha" };
                for (int i = 0; i < 6; i++) c.Abilities[i] -= gains.GetInt(k.Level - 1, columns[i], 0);
                c.NaturalAC -= gains.GetInt(k.Level - 1, "NaturalAC", 0);
            }
            var skills = entry.GetList("SkillList");
            for (int s = 0; s < skills.Count && s < c.Skills.Length; s++)
                c.Skills[s] = Math.Max(0, c.Skills[s] - (sbyte)skills[s].GetInt("Rank"));
            foreach (var f in entry.GetList("FeatList"))
            {
                int feat = (int)f.GetInt("Feat");
                // A feat another remaining level also records stays.
                if (!history.Take(history.Count - 1).Any(e => e.GetList("FeatList").Any(x => x.GetInt("Feat") == feat)))
                    c.Feats.Remove(feat);
            }
            for (int level = 0; level < 10; level++)
                foreach (var s in entry.GetList($"KnownList{level}"))
                    k.KnownSpells[level].Remove((int)s.GetInt("Spell"));
            c.BaseHitPoints = Math.Max(0, c.BaseHitPoints - (int)entry.GetInt("LvlStatHitDie"));
            c.Template.SetShort("HitPoints", c.BaseHitPoints);
            if (--k.Level <= 0) RemoveClass(c, ci);
            history.RemoveAt(history.Count - 1);
        }
        w.MarkChanged(c);
        return true;
    }

    /// <summary>Drops a class from the creature, moving the slots kept by class position of the classes after it down one.</summary>
    private static void RemoveClass(Creature c, int ci)
    {
        c.Classes.RemoveAt(ci);
        var left = c.SpellSlotsLeft.ToList();
        c.SpellSlotsLeft.Clear();
        foreach (var ((index, level), n) in left)
            if (index != ci) c.SpellSlotsLeft[(index > ci ? index - 1 : index, level)] = n;
        var domain = c.DomainSlots.ToList();
        c.DomainSlots.Clear();
        foreach (var (index, level, slot) in domain)
            if (index != ci) c.DomainSlots.Add((index > ci ? index - 1 : index, level, slot));
    }
}
