using WelleDex.Game.Objects;
using WelleDex.Game.Spells;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    /// <summary>Whether a class casts spells (classes.2da SpellCaster).</summary>
    public static bool IsSpellCaster(World w, int cls) => w.Resources.TwoDA("classes").GetInt(cls, "SpellCaster", 0) == 1;

    /// <summary>Whether a class prepares its spells rather than casting them spontaneously (classes.2da MemorizesSpells).</summary>
    public static bool MemorizesSpells(World w, int cls) => w.Resources.TwoDA("classes").GetInt(cls, "MemorizesSpells", 0) == 1;

    /// <summary>
    /// The spells.2da column holding a class's spell levels: classes.2da SpellTableColumn, else the
    /// base casters' own columns; empty for a class without one.
    /// </summary>
    public static string SpellColumn(World w, int cls)
    {
        string column = w.Resources.TwoDA("classes").Get(cls, "SpellTableColumn");
        if (column.Length > 0) return column;
        return cls switch
        {
            NwRules.ClassBard => "Bard",
            NwRules.ClassCleric => "Cleric",
            NwRules.ClassDruid => "Druid",
            NwRules.ClassPaladin => "Paladin",
            NwRules.ClassRanger => "Ranger",
            NwRules.ClassSorcerer or NwRules.ClassWizard => "Wiz_Sorc",
            _ => "",
        };
    }

    /// <summary>The level of a spell for a class; -1 when the class can't cast it.</summary>
    public static int SpellLevelForClass(World w, int cls, int spell)
    {
        string column = SpellColumn(w, cls);
        if (column.Length == 0 || spell < 0) return -1;
        string cell = w.Resources.TwoDA("spells").Get(spell, column);
        return int.TryParse(cell, out int level) && level >= 0 ? level : -1;
    }

    /// <summary>
    /// The caster level a class's spell tables are read at: its class levels, plus the levels of
    /// other classes that add to arcane (classes.2da ArcSpellLvlMod) or divine (DivSpellLvlMod)
    /// casting, one for every that-many levels, rounded up. Those go only to the creature's
    /// highest caster class of that kind.
    /// </summary>
    public static int CasterLevel(World w, Creature c, int cls)
    {
        int level = ClassLevel(c, cls);
        if (level <= 0 || !IsSpellCaster(w, cls)) return level;
        var classes = w.Resources.TwoDA("classes");
        bool arcane = classes.GetInt(cls, "Arcane", 0) != 0;
        // The first of the highest classes of the same kind takes the added levels.
        var first = c.Classes.Where(k => IsSpellCaster(w, k.Class) && (classes.GetInt(k.Class, "Arcane", 0) != 0) == arcane)
            .OrderByDescending(k => k.Level).FirstOrDefault();
        if (first == null || first.Class != cls) return level;
        string column = arcane ? "ArcSpellLvlMod" : "DivSpellLvlMod";
        foreach (var k in c.Classes)
        {
            int mod = classes.GetInt(k.Class, column, 0);
            if (k.Class != cls && mod > 0) level += (k.Level + mod - 1) / mod;
        }
        return level;
    }

    /// <summary>
    /// The spell slots a day a class gives the creature at a spell level: its spell gain table at
    /// the caster level, plus the bonus slots of a high casting ability, worn bonus spell slot
    /// properties and set bonus slots. None when the table leaves the level empty or the casting
    /// ability is below 10 + the spell level.
    /// </summary>
    public static int SpellSlots(World w, Creature c, int cls, int level)
    {
        if (level is < 0 or > 9 || ClassIndex(c, cls) < 0) return 0;
        var table = ClassTable(w, cls, "SpellGainTable");
        int casterLevel = CasterLevel(w, c, cls);
        if (casterLevel <= 0 || table.RowCount == 0) return 0;
        int row = Math.Min(casterLevel, table.RowCount) - 1;
        if (table.IsEmpty(row, $"SpellLevel{level}")) return 0;
        int slots = Math.Max(0, table.GetInt(row, $"SpellLevel{level}", 0));

        int ability = NwRules.AbilityFromLabel(w.Resources.TwoDA("classes").Get(cls, "SpellcastingAbil"));
        if (ability >= 0)
        {
            int score = AbilityScore(w, c, ability);
            if (score < 10 + level) return 0;
            int mod = Modifier(score);
            // One more slot at each level up to the modifier, and again every four levels below it.
            if (level > 0 && mod >= level) slots += (mod - level) / 4 + 1;
        }
        foreach (var (_, _, ip) in EquippedProperties(c))
            if (ip.Type == NwRules.IpBonusSpellSlot && ip.SubType == cls && ip.CostTableValue == level) slots++;
        if (c.Overrides?.BonusSpells.TryGetValue((cls, level), out int extra) == true) slots += extra;
        return Math.Max(0, slots);
    }

    /// <summary>
    /// The slots of a memorising class at a spell level: its slots a day, or as many as are
    /// already prepared when that is more (a creature made with its spells set).
    /// </summary>
    public static int MemorizedSlotCount(World w, Creature c, int cls, int level)
    {
        int ci = ClassIndex(c, cls);
        if (ci < 0 || level is < 0 or > 9) return 0;
        return Math.Max(SpellSlots(w, c, cls, level), c.Classes[ci].Memorized[level].Count);
    }

    /// <summary>
    /// Makes sure a memorising class's slot exists in its prepared list, filling the list up with
    /// empty slots; false when the class, level or slot isn't the creature's.
    /// </summary>
    public static bool EnsureSlot(World w, Creature c, int cls, int level, int slot)
    {
        int ci = ClassIndex(c, cls);
        if (ci < 0 || level is < 0 or > 9 || slot < 0 || slot >= MemorizedSlotCount(w, c, cls, level)) return false;
        var list = c.Classes[ci].Memorized[level];
        while (list.Count <= slot) list.Add((-1, 0, false));
        return true;
    }

    /// <summary>The slot levels metamagic adds to a spell, each flag counted; none for "any".</summary>
    public static int MetaMagicCost(World w, int meta)
    {
        if (meta <= 0 || meta == Spells.SpellSlots.MetaAny) return 0;
        int cost = 0;
        for (int bit = 1; bit <= NwRules.MetaStill; bit <<= 1)
            if ((meta & bit) != 0) cost += NwRules.MetaMagicLevels(bit);
        return cost;
    }

    /// <summary>
    /// The save DC of the spell an object last cast: 10, the spell's level (for its class, else its
    /// innate level) and the casting ability's modifier of that class.
    /// </summary>
    public static int SpellSaveDC(World w, GameObject caster)
    {
        var info = caster.LastSpell;
        if (info == null || info.SpellId < 0) return 10;
        int level = info.SpellLevel >= 0 ? info.SpellLevel
            : info.DomainLevel > 0 ? info.DomainLevel
            : SpellLevelForClass(w, info.ClassType, info.SpellId) is >= 0 and var l ? l
            : SpellTable.Innate(w, info.SpellId);
        int dc = 10 + Math.Max(0, level);
        if (caster is Creature c && info.CastItem == GameObject.InvalidId)
        {
            int ability = NwRules.AbilityFromLabel(w.Resources.TwoDA("classes").Get(info.ClassType, "SpellcastingAbil"));
            if (ability >= 0) dc += AbilityModifier(w, c, ability);
        }
        return dc;
    }

    /// <summary>The spell slots left to a class index at a slot level: spontaneous slots as spent, else the slots a day.</summary>
    public static int SlotsLeft(World w, Creature c, int classIndex, int level)
    {
        if (classIndex < 0 || classIndex >= c.Classes.Count) return 0;
        EnsureInit(w, c);
        return c.SpellSlotsLeft.TryGetValue((classIndex, level), out int left) ? left : SpellSlots(w, c, c.Classes[classIndex].Class, level);
    }

    /// <summary>
    /// How many times the creature can still cast a spell: its ready prepared copies, the slots
    /// left at the spell's level for a class that knows it, and its ready spell-like abilities.
    /// </summary>
    public static int SpellCount(World w, Creature c, int spell)
    {
        EnsureInit(w, c);
        int count = 0;
        for (int ci = 0; ci < c.Classes.Count; ci++)
        {
            var k = c.Classes[ci];
            if (!IsSpellCaster(w, k.Class)) continue;
            if (MemorizesSpells(w, k.Class))
            {
                foreach (var slots in k.Memorized)
                    foreach (var (sp, _, ready) in slots)
                        if (sp == spell && ready) count++;
            }
            else if (SpellLevelForClass(w, k.Class, spell) is >= 0 and <= 9 and var level && k.KnownSpells[level].Contains(spell))
                count += Math.Max(0, SlotsLeft(w, c, ci, level));
        }
        return count + c.SpellAbilities.Count(a => a.Spell == spell && a.Ready);
    }

    /// <summary>Spends one use of a spell: the first slot or ability that can cast it.</summary>
    public static void SpendSpell(World w, Creature c, int spell)
    {
        var slot = Spells.SpellSlots.Find(w, c, spell, Spells.SpellSlots.MetaAny, -1, 0, false, anyMetaInClass: true);
        if (slot == null) return;
        Spells.SpellSlots.Spend(w, c, slot);
        w.MarkChanged(c);
    }

    /// <summary>
    /// The uses a class has left of a spell with a metamagic (255 for any) at its own level, or in
    /// a domain slot of <paramref name="domainLevel"/>.
    /// </summary>
    public static int SpellUsesLeft(World w, Creature c, int cls, int spell, int meta, int domainLevel)
    {
        int ci = ClassIndex(c, cls);
        if (ci < 0 || !IsSpellCaster(w, cls)) return 0;
        EnsureInit(w, c);
        int normal = domainLevel > 0 ? domainLevel : SpellLevelForClass(w, cls, spell);
        if (normal is < 0 or > 9) return 0;
        var k = c.Classes[ci];
        if (!MemorizesSpells(w, cls))
        {
            int convert = meta == Spells.SpellSlots.MetaAny ? 0 : meta;
            int level = normal + MetaMagicCost(w, convert);
            return level <= 9 && k.KnownSpells[normal].Contains(spell) ? Math.Max(0, SlotsLeft(w, c, ci, level)) : 0;
        }
        int uses = 0;
        for (int level = 0; level < 10; level++)
        {
            var slots = k.Memorized[level];
            for (int s = 0; s < slots.Count; s++)
            {
                var (sp, mm, ready) = slots[s];
                if (sp != spell || !ready || meta != Spells.SpellSlots.MetaAny && mm != meta) continue;
                if (level != normal + MetaMagicCost(w, mm)) continue;
                if (domainLevel > 0 != c.DomainSlots.Contains((ci, level, s))) continue;
                uses++;
            }
        }
        return uses;
    }

    /// <summary>
    /// Readies every spell of a slot level again, for one class (255 for all) and one metamagic
    /// (255 for any): prepared slots become ready and spontaneous slots full.
    /// </summary>
    public static void ReadySpellLevel(World w, Creature c, int level, int cls, int meta)
    {
        if (level is < 0 or > 9) return;
        EnsureInit(w, c);
        for (int ci = 0; ci < c.Classes.Count; ci++)
        {
            var k = c.Classes[ci];
            if (cls != NwRules.ClassInvalid && k.Class != cls || !IsSpellCaster(w, k.Class)) continue;
            if (MemorizesSpells(w, k.Class))
            {
                var slots = k.Memorized[level];
                for (int s = 0; s < slots.Count; s++)
                {
                    var (sp, mm, _) = slots[s];
                    if (sp >= 0 && (meta == Spells.SpellSlots.MetaAny || mm == meta)) slots[s] = (sp, mm, true);
                }
            }
            else c.SpellSlotsLeft[(ci, level)] = SpellSlots(w, c, k.Class, level);
        }
        w.MarkChanged(c);
    }

    /// <summary>Every spell of every class and every spell-like ability ready again.</summary>
    public static void RestoreSpells(World w, Creature c)
    {
        EnsureInit(w, c);
        for (int level = 0; level < 10; level++)
            ReadySpellLevel(w, c, level, NwRules.ClassInvalid, Spells.SpellSlots.MetaAny);
        foreach (var a in c.SpellAbilities) a.Ready = true;
    }
}
