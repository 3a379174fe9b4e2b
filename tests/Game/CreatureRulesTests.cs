/*
 * Builds a throwaway world whose resource manager reads hand-written 2DA tables from a fresh
 * temporary folder, then checks CreatureRules results against values traced by hand from those
 * tables. Each test makes its own world with NewWorld and a creature with NewCreature, then adds
 * items from NewItem and effects from NewEffect before calling the rule under test. The tables
 * hold only the few rows and columns the rules read here, so every expected number can be worked
 * out from the text in NewWorld.
 */
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Tests.Game;

/// <summary>
/// A creature's derived values worked out by <see cref="CreatureRules"/> from small game tables
/// written as 2DA text: ability scores, armour class, attacks, saves, spell slots and experience.
/// </summary>
public class CreatureRulesTests
{
    /// <summary>
    /// Rows of the classes table sit at these indices, so the table built in NewWorld must have
    /// more rows than the largest of them.
    /// </summary>
    private const int Fighter = NwRules.ClassFighter, Rogue = NwRules.ClassRogue, Wizard = NwRules.ClassWizard;
    /// <summary>
    /// Row indices of the elf and the halfling in the racialtypes table written by NewWorld.
    /// </summary>
    private const int Elf = 1, Halfling = 3;

    /// <summary>One 2DA: a header and rows numbered from 0, empty rows where a row is null.</summary>
    private static string Table(string columns, params string?[] rows)
        => "2DA V2.0\n\n" + columns + "\n" + string.Concat(rows.Select((r, i) => $"{i} {r ?? string.Join(" ", columns.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(_ => "****"))}\n"));

    /// <summary>
    /// Writes a per-level table in which row i holds row(i + 1), so level 1 sits in row 0, and with
    /// count 20 any level past 20 falls outside the table.
    /// </summary>
    private static string Levels(string columns, int count, Func<int, string> row)
        => Table(columns, Enumerable.Range(1, count).Select(row).ToArray());

    /// <summary>
    /// Each call gets its own folder through a new GUID, so tests never read each other's tables;
    /// the files are written first and then reached through the DirectorySource added to the
    /// world's ResMan.
    /// </summary>
    private static World NewWorld()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-creature-rules-" + Guid.NewGuid().ToString("N"));
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // Eleven rows; a row left null is written by Table as one **** per column.
        var classes = new string?[11];
        classes[Fighter] = "Fighter 1 10 cls_atk_1 cls_savthr_fight **** 0 0 **** 0 1";
        classes[Rogue] = "Rogue 2 6 cls_atk_2 cls_savthr_rog **** 0 0 **** 0 1";
        // Unlike the fighter and rogue, the wizard has a spell gain table, casts, memorises, is
        // arcane and casts from INT.
        classes[Wizard] = "Wizard 3 4 cls_atk_3 cls_savthr_wiz cls_spgn_wiz 1 1 INT 1 1";
        // Base items 16, 52 and 57 are the armour, ring and large shield used below; the shield's
        // row gives base AC 2, check penalty -2 and 15% arcane failure.
        var baseItems = new string?[60];
        baseItems[16] = "Armor 0 0 0";
        baseItems[52] = "Ring 0 0 0";
        baseItems[57] = "LargeShield 2 -2 15";
        var files = new Dictionary<string, string>
        {
            ["classes"] = Table("Label Name HitDie AttackBonusTable SavingThrowTable SpellGainTable SpellCaster MemorizesSpells SpellcastingAbil Arcane XPPenalty", classes),
            ["cls_atk_1"] = Levels("BAB", 20, l => $"{l}"),
            ["cls_atk_2"] = Levels("BAB", 20, l => $"{l * 3 / 4}"),
            ["cls_atk_3"] = Levels("BAB", 20, l => $"{l / 2}"),
            ["cls_savthr_fight"] = Levels("FortSave RefSave WillSave", 20, l => $"{2 + l / 2} {l / 3} {l / 3}"),
            ["cls_savthr_rog"] = Levels("FortSave RefSave WillSave", 20, l => $"{l / 3} {2 + l / 2} {l / 3}"),
            ["cls_savthr_wiz"] = Levels("FortSave RefSave WillSave", 20, l => $"{l / 3} {l / 3} {2 + l / 2}"),
            ["cls_spgn_wiz"] = Table("SpellLevel0 SpellLevel1 SpellLevel2 SpellLevel3", "3 1 **** ****", "4 2 **** ****", "4 2 1 ****"),
            ["racialtypes"] = Table("Label StrAdjust DexAdjust ConAdjust IntAdjust WisAdjust ChaAdjust Favored",
                "Dwarf 0 0 2 0 0 -2 4", $"Elf 0 2 -2 0 0 0 {Wizard}", "Gnome -2 0 2 0 0 0 10", "Halfling -2 2 0 0 0 0 8"),
            ["exptable"] = Table("Level XP", "1 0", "2 1000", "3 3000", "4 6000", "5 10000"),
            ["armor"] = Table("ACBONUS DEXBONUS ACCHECK ARCANEFAILURE%", "0 100 0 0", "1 8 0 5", "2 6 0 10", "3 4 -1 20", "4 4 -2 20", "5 2 -5 30", "6 1 -7 40"),
            ["parts_chest"] = Table("ACBONUS", "0", "6"),
            ["baseitems"] = Table("Label BaseAC ArmorCheckPen ArcaneSpellFailure", baseItems),
            ["creaturesize"] = Table("Label ACATTACKMOD", "Invalid 0", "Tiny 2", "Small 1", "Medium 0", "Large -1", "Huge -2"),
        };
        // Each entry becomes name.2da in the data folder.
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(data, name + ".2da"), text);
        var resources = new ResMan(new GamePaths(root, root));
        resources.Add(new DirectorySource(data));
        return new World(resources);
    }

    /// <summary>
    /// Race is stored as a byte, and each (Class, Level) pair becomes one CreatureClass in the
    /// order given, so index 0 of Classes is the first pair.
    /// </summary>
    private static Creature NewCreature(int race = Halfling, params (int Class, int Level)[] classes)
    {
        var c = new Creature { Race = (byte)race };
        foreach (var (cls, level) in classes) c.Classes.Add(new CreatureClass { Class = cls, Level = level });
        return c;
    }

    private static Effect NewEffect(int type, params int[] ints)
    {
        var e = new Effect { Type = type };
        // Ints fill from index 0 in the order the effect type reads them, as used below: (ability,
        // amount) for an ability increase, (amount, AC type, damage type) for an AC change, (save,
        // amount, save type) for a save change.
        ints.CopyTo(e.Ints, 0);
        return e;
    }

    private static Item NewItem(World w, int baseItem, params ItemProperty[] properties)
    {
        var item = new Item { BaseItem = baseItem };
        item.Properties.AddRange(properties);
        // The item is registered with the world before the caller equips it.
        w.Register(item);
        return item;
    }

    /// <summary>
    /// Modifier is (score - 10) / 2 rounded toward negative infinity: 9 gives -0.5, which becomes
    /// -1 where truncation would give 0.
    /// </summary>
    [Theory]
    [InlineData(9, -1)]
    public void ModifierRoundsDown(int score, int modifier) => Assert.Equal(modifier, CreatureRules.Modifier(score));

    [Fact]
    public void AbilityScoreAddsRaceItemsAndEffectsWithinTheLimit()
    {
        var w = NewWorld();
        var c = NewCreature(Halfling, (Fighter, 1));
        c.Abilities[NwRules.AbilityDex] = 14;
        c.Equipment[EquipSlot.LeftRing] = NewItem(w, 52, new ItemProperty { Type = NwRules.IpAbilityBonus, SubType = NwRules.AbilityDex, CostTableValue = 2 });
        c.Effects.Add(NewEffect(NwRules.EffectAbilityIncrease, NwRules.AbilityDex, 20));

        // baseOnly still counts the race: 14 + 2 = 16; with includeEffects: false the ring's +2 is
        // added for 18.
        Assert.Equal(16, CreatureRules.AbilityScore(w, c, NwRules.AbilityDex, baseOnly: true));
        Assert.Equal(18, CreatureRules.AbilityScore(w, c, NwRules.AbilityDex, includeEffects: false));
        // The effect and the ring together pass the +12 limit.
        Assert.Equal(28, CreatureRules.AbilityScore(w, c, NwRules.AbilityDex));
        // (28 - 10) / 2 = 9.
        Assert.Equal(9, CreatureRules.AbilityModifier(w, c, NwRules.AbilityDex));
        // The halfling's -2 Strength.
        Assert.Equal(-1, CreatureRules.AbilityModifier(w, c, NwRules.AbilityStr));
    }

    [Fact]
    public void ArmourClassTakesTheBestOfEachKindAndAddsDodge()
    {
        var w = NewWorld();
        // Dex 14 + 2 from race is 16, a +3 modifier that the armour's Dex cap of 1 cuts down.
        var c = NewCreature(Halfling, (Fighter, 4));
        c.Abilities[NwRules.AbilityDex] = 14;
        // Size 2 is the Small row of creaturesize, worth +1.
        c.Size = 2;
        c.NaturalAC = 1;
        var armour = NewItem(w, 16);
        // Chest part 1 has ACBONUS 6 in parts_chest, which picks armor row 6: AC 6, Dex cap 1,
        // check penalty -7 and 40% arcane failure.
        armour.Template.SetWord("ArmorPart_Torso", 1);
        c.Equipment[EquipSlot.Chest] = armour;
        c.Equipment[EquipSlot.LeftHand] = NewItem(w, 57);
        // The ring's +1 counts as deflection, so the effect's deflection 2 beats it rather than
        // adding to it.
        c.Equipment[EquipSlot.LeftRing] = NewItem(w, 52, new ItemProperty { Type = NwRules.IpAcBonus, CostTableValue = 1 });
        c.Effects.Add(NewEffect(NwRules.EffectAcIncrease, 2, NwRules.AcDeflection, NwRules.AcVsDamageTypeAll));
        // The two dodge increases add to Dodge 2; the decrease is kept apart as Penalty 1 instead
        // of being netted against them.
        c.Effects.Add(NewEffect(NwRules.EffectAcIncrease, 1, NwRules.AcDodge, NwRules.AcVsDamageTypeAll));
        c.Effects.Add(NewEffect(NwRules.EffectAcIncrease, 1, NwRules.AcDodge, NwRules.AcVsDamageTypeAll));
        c.Effects.Add(NewEffect(NwRules.EffectAcDecrease, 1, NwRules.AcDodge, NwRules.AcVsDamageTypeAll));
        // Counts only against a hit of its damage type.
        c.Effects.Add(NewEffect(NwRules.EffectAcIncrease, 5, NwRules.AcDodge, 4));

        var ac = CreatureRules.ArmorClass(w, c);
        Assert.Equal((6, 2, 1, 1, 1, 2, 2, 1), (ac.Armour, ac.Shield, ac.Natural, ac.Dex, ac.Size, ac.Deflection, ac.Dodge, ac.Penalty));
        // 10 + 6 + 2 + 1 + 1 + 1 + 2 + 2 - 1 = 24.
        Assert.Equal(24, ac.Total);
        // Against damage type 4 the extra dodge 5 counts too: 24 + 5 = 29.
        Assert.Equal(29, CreatureRules.ArmorClass(w, c, null, 4).Total);
        // Without the effects: the ring's deflection only.
        Assert.Equal(22, CreatureRules.ArmorClass(w, c, naturalOnly: true).Total);
        // Check penalties add as positive numbers: 7 from the armour and 2 from the shield.
        Assert.Equal(7 + 2, CreatureRules.ArmourCheckPenalty(w, c));
        // Arcane failure adds likewise: 40% from armor row 6 and 15% from the shield.
        Assert.Equal(40 + 15, CreatureRules.ArcaneSpellFailure(w, c));
    }

    /// <summary>
    /// cls_atk_1 ends at 20 for level 20; the four levels past it add 2 to reach 22, while the
    /// attack count stays at 4.
    /// </summary>
    [Theory]
    [InlineData(Fighter, 24, 22, 4)] // epic levels raise the bonus, not the attacks
    public void AttacksPerRoundFollowTheBaseAttackBonus(int cls, int level, int bab, int attacks)
    {
        var w = NewWorld();
        var c = NewCreature(Halfling, (cls, level));
        Assert.Equal(bab, CreatureRules.BaseAttackBonus(w, c));
        Assert.Equal(attacks, CreatureRules.AttacksPerRound(w, c));
        // An attack count set on the creature counts only with the weapon in hand.
        c.BaseAttackOverride = 6;
        // With useMainHand: true the override 6 is used; with false it is ignored.
        Assert.Equal(6, CreatureRules.AttacksPerRound(w, c, useMainHand: true));
        Assert.Equal(attacks, CreatureRules.AttacksPerRound(w, c, useMainHand: false));
    }

    /// <summary>
    /// Fighter row 20 gives Fort 2 + 20 / 2 = 12 and Will 20 / 3 = 6; the four levels past 20 add 2
    /// to each.
    /// </summary>
    [Theory]
    [InlineData(24, 14, 8)] // plus one for every two epic levels
    public void BaseSavesComeFromTheClassTables(int level, int fortitude, int will)
    {
        var w = NewWorld();
        var c = NewCreature(Halfling, (Fighter, level));
        Assert.Equal(fortitude, CreatureRules.BaseSave(w, c, NwRules.SaveFort));
        Assert.Equal(will, CreatureRules.BaseSave(w, c, NwRules.SaveWill));
    }

    [Fact]
    public void SavingThrowAddsAbilityFeatsAndEffectsAndRollsAgainstImmunity()
    {
        var w = NewWorld();
        // Fighter 5 gives Fort 2 + 5 / 2 = 4 and Rogue 2 gives 2 / 3 = 0; the halfling has no Con
        // adjustment, so Con 14 stays a +2 modifier.
        var c = NewCreature(Halfling, (Fighter, 5), (Rogue, 2));
        c.Abilities[NwRules.AbilityCon] = 14;
        c.Feats.Add(NwRules.FeatGreatFortitude);
        c.Effects.Add(NewEffect(NwRules.EffectSavingThrowIncrease, NwRules.SaveFort, 3, NwRules.SaveTypeAll));
        c.Effects.Add(NewEffect(NwRules.EffectSavingThrowDecrease, NwRules.SaveAll, 1, NwRules.SaveTypeAll));
        c.Effects.Add(NewEffect(NwRules.EffectSavingThrowIncrease, NwRules.SaveFort, 4, NwRules.SaveTypeDisease));

        // Base 4 + 0 (the rogue's Fortitude), Con +2, Great Fortitude +2, effects +3 - 1.
        Assert.Equal(10, CreatureRules.SavingThrow(w, c, NwRules.SaveFort));
        // The disease-only +4 counts just for a disease save: 10 + 4 = 14.
        Assert.Equal(14, CreatureRules.SavingThrow(w, c, NwRules.SaveFort, NwRules.SaveTypeDisease));
        // A natural 20 succeeds and a natural 1 fails, whatever the DC.
        Assert.Equal(1, CreatureRules.RollSave(w, c, NwRules.SaveFort, 40, NwRules.SaveTypeAll, null, _ => 19));
        Assert.Equal(0, CreatureRules.RollSave(w, c, NwRules.SaveFort, 5, NwRules.SaveTypeAll, null, _ => 0));
        // A face of 5 plus the save of 10 meets DC 15 exactly.
        Assert.Equal(1, CreatureRules.RollSave(w, c, NwRules.SaveFort, 15, NwRules.SaveTypeAll, null, _ => 4));
        c.Feats.Add(NwRules.FeatVenomImmunity);
        // With Venom Immunity a poison save returns 2 even on a natural 1 against DC 40.
        Assert.Equal(2, CreatureRules.RollSave(w, c, NwRules.SaveFort, 40, NwRules.SaveTypePoison, null, _ => 0));
    }

    /// <summary>
    /// Wizard level 3 reads row 2 of cls_spgn_wiz, "4 2 1 ****"; the elf has no Int adjustment, so
    /// Intelligence 16 is a +3 modifier, and level 0 gets no bonus slot.
    /// </summary>
    [Theory]
    [InlineData(16, 0, 4)]
    [InlineData(16, 1, 3)] // 2, and one for an Intelligence modifier of 3
    [InlineData(16, 3, 0)] // not in the table at this level
    [InlineData(11, 2, 0)] // Intelligence below 10 + the spell level
    public void SpellSlotsComeFromTheGainTableAndTheCastingAbility(int intelligence, int level, int slots)
    {
        var w = NewWorld();
        var c = NewCreature(Elf, (Wizard, 3));
        c.Abilities[NwRules.AbilityInt] = intelligence;
        Assert.Equal(slots, CreatureRules.SpellSlots(w, c, Wizard, level));
        // SlotsLeft takes an index into c.Classes, 0 for the wizard here, and matches SpellSlots
        // for this creature.
        Assert.Equal(slots, CreatureRules.SlotsLeft(w, c, 0, level));
        // The fighter has no spell gain table, so it gets 0 at every level.
        Assert.Equal(0, CreatureRules.SpellSlots(w, c, Fighter, level));
    }

    /// <summary>
    /// Level 5 is the last exptable row at 10000; level 6 lies past the table and gives 15000.
    /// </summary>
    [Theory]
    [InlineData(5, 10000)]
    [InlineData(6, 15000)] // past the table
    public void ExperienceForALevelComesFromTheTable(int level, int xp)
    {
        var w = NewWorld();
        Assert.Equal(xp, CreatureRules.XPForLevel(w, level));
        // LevelForXP inverts the table: exactly the threshold reaches the level, and one XP less
        // stays a level below, never under 1.
        Assert.Equal(level, CreatureRules.LevelForXP(w, xp));
        Assert.Equal(Math.Max(1, level - 1), CreatureRules.LevelForXP(w, xp - 1));
    }

    [Fact]
    public void EarnedExperienceCarriesTheMulticlassPenalty()
    {
        var w = NewWorld();
        // The elf favours wizard, so only the fighter and rogue levels are compared.
        var c = NewCreature(Elf, (Fighter, 4), (Rogue, 1), (Wizard, 1));
        // 15000 XP with six levels in all is not enough to level up with this table.
        c.Experience = 15000;
        Assert.False(CreatureRules.CanLevelUp(w, c));

        // The 10000 quest award arrives as 8000 under the penalty for fighter 4 against rogue 1.
        CreatureRules.GiveXP(w, c, 10000, quest: true);
        Assert.Equal(23000, c.Experience);
        // The 1000 given without quest: true arrives whole, and 24000 is enough to level up.
        CreatureRules.GiveXP(w, c, 1000);
        Assert.Equal(24000, c.Experience);
        Assert.True(CreatureRules.CanLevelUp(w, c));
    }
}
