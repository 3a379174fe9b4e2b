using System.Numerics;
using WelleDex.Game.Combat;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;

namespace WelleDex.Game.Requests;

/// <summary>The character sheet and journal requests, and the character sheet's content.</summary>
public static class CharacterRequests
{
    /// <summary>
    /// The character sheet asked for. With no version the game is opening it, bracketed by the NWNX permission and
    /// open events; with a version it is a poll, answered with the sheet only when its content has moved on.
    /// </summary>
    [ClientRequest("character")]
    static void Character(Request r)
    {
        // The last version this server sent is what the client is shown; sending it again would rebuild the whole
        // window for nothing. A missing or stale version gets the sheet.
        string version = CharacterSheetVersion.Read(r.World, r.Player);
        // A matching version means the client already shows the current content, so nothing is
        // sent.
        if (r.Str("version") == version) return;
        if (r.Element("version") == null)
        {
            // A plugin that suppresses NWNX_ON_CHARACTER_SHEET_PERMITTED and answers "0" keeps the sheet shut.
            var permitted = NwnxEvent.Begin(r.World, "NWNX_ON_CHARACTER_SHEET_PERMITTED", r.Player)?.Add("TARGET", r.Player);
            // The sheet is refused only when a plugin handled the event and answered exactly "0";
            // no NWNX, an unhandled event or any other answer lets it open.
            bool allowed = permitted?.Before() != true || permitted.Result != "0";
            // After runs even when the sheet is refused.
            permitted?.After();
            if (!allowed) return;
            var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_CHARACTER_SHEET_OPEN", r.Player)?.Add("TARGET", r.Player);
            // The result of Before is ignored: the open event can observe the opening but never
            // stop it.
            nwnx?.Before();
            r.World.Output?.Notify("character-sheet", r.Player, Sheet(r.World, r.Player), r.Player);
            nwnx?.After();
            return;
        }
        // A poll with a stale version gets the sheet without the NWNX permission or open events.
        r.World.Output?.Notify("character-sheet", r.Player, Sheet(r.World, r.Player), r.Player);
    }

    /// <summary>
    /// The quest journal was asked for: the journal service re-sends what it has recorded, bracketed by the NWNX
    /// journal-open event.
    /// </summary>
    [ClientRequest("journal")]
    static void Journal(Request r)
    {
        var nwnx = NwnxEvent.Begin(r.World, "NWNX_ON_JOURNAL_OPEN", r.Player);
        nwnx?.Before();
        r.World.System<JournalService>().SendAll(r.Player);
        nwnx?.After();
    }

    /// <summary>Everything the character sheet shows, in one package.</summary>
    public static object Sheet(World w, Creature c)
    {
        var res = w.Resources;
        var ac = Rules.CreatureRules.ArmorClass(w, c);
        int level = c.TotalLevel;
        var skillTable = res.TwoDA("skills");
        var featTable = res.TwoDA("feat");
        string Strref(string table, int row, string column)
        {
            // A missing or negative strref gives an empty string, which later drops a skill or
            // feat from the sheet.
            int id = res.TwoDA(table).GetInt(row, column, -1);
            return id >= 0 ? res.TlkString((uint)id) : "";
        }
        var encumbrance = res.TwoDA("encumbrance");
        // The base Strength score, without effects, picks the encumbrance row, clamped to the
        // table: 35 in a 31-row table reads row 30, a negative score reads row 0.
        int band = Math.Clamp(Rules.CreatureRules.AbilityScore(w, c, 0, includeEffects: false), 0, Math.Max(0, encumbrance.RowCount - 1));

        return new
        {
            id = c.Id,
            version = CharacterSheetVersion.Read(w, c),
            name = c.Name.Resolve(res.Talk),
            portrait = Portraits.Display(w, c),

            // Identity: the race shows the subrace when there is one, else the race's name.
            race = c.Subrace.Length > 0 ? c.Subrace : Strref("racialtypes", c.Race, "Name"),
            baseRace = Strref("racialtypes", c.Race, "Name"),
            subrace = c.Subrace,
            gender = c.Gender == 1 ? "Female" : "Male",
            deity = c.Deity,
            age = c.Age,
            description = c.Description,
            alignment = Alignment(c),
            lawChaos = c.LawfulChaotic,
            goodEvil = c.GoodEvil,

            // The level and experience block: the current level, its threshold and the next one's (the current
            // experience at level 40, where there is no next).
            level,
            xp = c.Experience,
            xpLevel = Rules.CreatureRules.XPForLevel(w, level),
            xpNext = level < 40 ? Rules.CreatureRules.XPForLevel(w, level + 1) : c.Experience,

            classes = c.Classes.Select(cl => new
            {
                id = cl.Class, name = Strref("classes", cl.Class, "Name"), level = cl.Level,
                icon = res.TwoDA("classes").Get(cl.Class, "Icon").ToLowerInvariant(),
            }).ToArray(),

            // Abilities in STR, DEX, CON, INT, WIS, CHA order.
            abilities = AbilityNames.Select((name, i) => new { name, score = Rules.CreatureRules.AbilityScore(w, c, i),
                @base = Rules.CreatureRules.AbilityScore(w, c, i, includeEffects: false), mod = Rules.CreatureRules.AbilityModifier(w, c, i) }).ToArray(),

            hp = c.CurrentHitPoints,
            maxHp = Rules.CreatureRules.MaxHitPoints(w, c),
            tempHp = Rules.CreatureRules.TemporaryHitPoints(c),

            ac = ac.Total,
            acParts = new
            {
                armour = ac.Armour + ac.ArmourEnchant, shield = ac.Shield + ac.ShieldEnchant,
                dex = ac.Dex, size = ac.Size, natural = ac.Natural, deflection = ac.Deflection,
                dodge = ac.Dodge, penalty = ac.Penalty,
            },

            bab = Rules.CreatureRules.BaseAttackBonus(w, c),
            attacks = Rules.CreatureRules.AttacksPerRound(w, c, useMainHand: true),

            saves = new
            {
                fortitude = Rules.CreatureRules.SavingThrow(w, c, Rules.NwRules.SaveFort), reflex = Rules.CreatureRules.SavingThrow(w, c, Rules.NwRules.SaveReflex), will = Rules.CreatureRules.SavingThrow(w, c, Rules.NwRules.SaveWill),
            },
            baseSaves = new { fortitude = Rules.CreatureRules.BaseSave(w, c, Rules.NwRules.SaveFort), reflex = Rules.CreatureRules.BaseSave(w, c, Rules.NwRules.SaveReflex), will = Rules.CreatureRules.BaseSave(w, c, Rules.NwRules.SaveWill) },

            spellResistance = Rules.CreatureRules.SpellResistance(w, c),
            arcaneFailure = Rules.CreatureRules.ArcaneSpellFailure(w, c),
            armourCheckPenalty = Rules.CreatureRules.ArmourCheckPenalty(w, c),

            weight = Rules.CreatureRules.CarriedWeight(w, c),
            carryNormal = encumbrance.GetInt(band, "Normal"),
            carryHeavy = encumbrance.GetInt(band, "Heavy"),

            weapons = Weapons(w, c),

            walkSpeed = c.WalkRate,
            runSpeed = c.RunRate,

            // Skills follow skills.2da; a row with no label, a "****" name, or a skill the creature does not have is
            // left out, and so is one whose name is empty or starts with '{'.
            skills = Enumerable.Range(0, skillTable.RowCount)
                .Where(s => skillTable.Get(s, "Label").Length > 0
                    && !skillTable.Get(s, "Name").StartsWith("****", StringComparison.Ordinal)
                    && Rules.CreatureRules.HasSkill(w, c, s))
                .Select(s => new { id = s, name = Strref("skills", s, "Name"), ranks = c.Skills.Length > s ? c.Skills[s] : 0,
                    total = Rules.CreatureRules.SkillRank(w, c, s), icon = skillTable.Get(s, "Icon").ToLowerInvariant(),
                    ability = skillTable.Get(s, "KeyAbility").ToUpperInvariant(),
                    armourCheck = skillTable.GetInt(s, "ArmorCheckPenalty") != 0,
                    untrained = skillTable.GetInt(s, "Untrained", 1) != 0, description = Strref("skills", s, "Description") })
                .Where(s => s.name.Length > 0 && !s.name.StartsWith('{'))
                .OrderBy(s => s.name).ToArray(),
            // Feats follow feat.2da with their TOOLSCATEGORIES group. Rows with no name are dropped.
            feats = Rules.CreatureRules.AllFeats(w, c).Distinct()
                .Select(f => new { id = f, name = Strref("feat", f, "FEAT"), icon = featTable.Get(f, "ICON").ToLowerInvariant(),
                    category = featTable.GetInt(f, "TOOLSCATEGORIES", 6), description = Strref("feat", f, "DESCRIPTION") })
                .Where(f => f.name.Length > 0)
                .OrderBy(f => f.name).ToArray(),
        };
    }

    /// <summary>
    /// What each wielded weapon does in an attack, for the sheet's weapon panel, worked out through the combat rules
    /// with the dice fixed at their lowest and at their highest rolls.
    /// </summary>
    static object? Weapons(World world, Creature creature)
    {
        // Any failure other than running out of memory leaves the weapon panel empty and does not
        // stop the rest of the sheet.
        try
        {
            var combat = world.System<Combat.CombatSystem>().Rules;
            // Only the creature combat rules name the wielded weapons; any other rules give the sheet an empty answer.
            if (combat is not Combat.CreatureCombatRules rules) return new { };
            var (mainHand, offHand, _) = rules.Weapons(creature);
            return new
            {
                main = Weapon(mainHand, false),
                off = offHand is { } off ? Weapon(off, true) : null,
            };

            object Weapon(Item weapon, bool offHand)
            {
                var s = rules.Stats(weapon);
                // The creature stands as its own target; the low and high contexts differ only in
                // their dice.
                var low = new AttackContext { World = world, Attacker = creature, Target = creature, Dice = new FixedDice(false), Weapon = weapon, OffHand = offHand, Ranged = s.Ranged, Thrown = s.Thrown, CreatureWeapon = s.Creature };
                var high = new AttackContext { World = world, Attacker = creature, Target = creature, Dice = new FixedDice(true), Weapon = weapon, OffHand = offHand, Ranged = s.Ranged, Thrown = s.Thrown, CreatureWeapon = s.Creature };
                var (threatRange, critMultiplier) = rules.Critical(low);
                var lowRoll = rules.Damage(low, false);
                int physical = rules.PhysicalType(low, s);
                var source = rules.DamageSource(low);
                int lowDice = rules.WeaponDice(low, s);
                int highDice = rules.WeaponDice(high, s);
                // A launcher (ranged but not thrown) shows no enhancement, and a negative
                // enhancement counts as 0.
                int enhancement = s.Ranged && !s.Thrown ? 0 : Math.Max(0, rules.Enhancement(low));
                int strength = rules.StrengthDamage(low, s);
                int modifier = Rules.CreatureRules.AbilityModifier(world, creature, 0);
                // The flat part of the physical damage: the low roll's physical damage less the
                // item's bonuses of that type, the lowest dice, the enhancement, and any strength
                // damage above a positive STR modifier. Physical 9, item bonus 2, dice 1,
                // enhancement 1, strength 4, modifier 3 gives 9 - 2 - 1 - 1 - 1 = 4.
                int base6 = lowRoll.ByType.GetValueOrDefault(physical) - rules.ItemDamageBonuses(source, low, physical).GetValueOrDefault(physical) - lowDice - enhancement - (strength > modifier && modifier > 0 ? strength - modifier : 0);
                // With a low total of 1 or less and negative strength damage, the figure is worked
                // from the highest roll, without the strength term. If that total is also 1 or
                // less, the lower of the figure so far and the strength damage is kept.
                if (lowRoll.Total <= 1 && strength < 0)
                {
                    var highRoll = rules.Damage(high, false);
                    base6 = highRoll.Total <= 1
                        ? Math.Min(base6, strength) : highRoll.ByType.GetValueOrDefault(physical) - rules.ItemDamageBonuses(source, high, physical).GetValueOrDefault(physical) - highDice - enhancement;
                }
                return new
                {
                    name = weapon?.Name.Resolve(world.Resources.Talk) ?? "",
                    attack = rules.AttackBonus(low), min = lowRoll.Total, max = rules.Damage(high, false).Total,
                    diceMin = lowDice, diceMax = highDice, flat = base6,
                    bonuses = DamageProperties(world, source, enhancement, physical),
                    threat = 21 - Math.Max(1, threatRange), mult = critMultiplier,
                };
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new { };
        }
    }

    /// <summary>
    /// One typed-damage line per damage bonus of a weapon: each Damage Bonus property in the item's own property
    /// order, then the enhancement on the base damage type, each a value with the element's label and its group
    /// colour.
    /// </summary>
    static object[] DamageProperties(World world, Item? item, int enhancement, int baseType)
    {
        var costTable = world.Resources.TwoDA("iprp_damagecost");
        var damageTypes = world.Resources.TwoDA("damagetypes");
        var groups = world.Resources.TwoDA("damagetypegroups");
        var lines = new List<object>();
        var bonuses = new List<(string value, int type)>();
        if (item != null)
            foreach (var p in item.Properties)
                if (p.Type == 16) bonuses.Add((costTable.Get(p.CostTableValue, "Label"), Rules.ItemPropertyRules.DamageTypeBits(p.SubType)));
        // The enhancement line always comes after the item's own properties; zero or less adds no
        // line.
        if (enhancement > 0) bonuses.Add((enhancement.ToString(), baseType));
        foreach (var (value, type) in bonuses)
        {
            // A bonus with no damage-type bits gets no line.
            if (type == 0) continue;
            // Type 4 reads row 2 and 7 reads row 12; any other multi-bit mask falls to its highest
            // bit, so 6 also reads row 2.
            int typeRow = type == 7 ? 12 : BitOperations.Log2((uint)type);  // 7 is all three physical bits; the other types are single bits
            int strref = damageTypes.GetInt(typeRow, "CharsheetStrref", -1);
            string label = strref >= 0 ? world.Resources.TlkString((uint)strref) : "";
            // When there is no character-sheet strref, or it resolves empty, the 2da label is
            // shown instead.
            if (label.Length == 0) label = damageTypes.Get(typeRow, "Label");
            int groupRow = damageTypes.GetInt(typeRow, "DamageTypeGroup", -1);
            // Two hex digits per channel, with a missing column read as 255: 255, 128, 0 gives
            // "ff8000". A type with no group gets an empty colour.
            string color = groupRow < 0 ? ""
                : $"{groups.GetInt(groupRow, "ColorR", 255):x2}{groups.GetInt(groupRow, "ColorG", 255):x2}{groups.GetInt(groupRow, "ColorB", 255):x2}";
            lines.Add(new { amount = value, type = label, color });
        }
        return lines.ToArray();
    }

    /// <summary>Dice that roll their highest or their lowest face on every roll.</summary>
    sealed class FixedDice(bool high) : Combat.IDice
    {
        /// <summary>
        /// The high face is never below 1, even for zero or negative sides.
        /// </summary>
        public int Roll(int sides) => high ? Math.Max(1, sides) : 1;
    }

    /// <summary>The alignment name, by the 30/70 thresholds on each axis.</summary>
    static string Alignment(Creature c)
    {
        // Both thresholds are inclusive: 70 and above is Lawful, 30 and below Chaotic, 31 to 69
        // Neutral; 70/50 reads "Lawful Neutral", 50/50 "True Neutral".
        string law = c.LawfulChaotic >= 70 ? "Lawful" : c.LawfulChaotic <= 30 ? "Chaotic" : "Neutral";
        string good = c.GoodEvil >= 70 ? "Good" : c.GoodEvil <= 30 ? "Evil" : "Neutral";
        return law == "Neutral" && good == "Neutral" ? "True Neutral" : law + " " + good;
    }

    /// <summary>
    /// The index is the ability number passed to the rules, so STR must stay first; the Strength
    /// lookups elsewhere pass 0.
    /// </summary>
    static readonly string[] AbilityNames = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];
}
