/*
 * Writes items, creatures and placeables as GFF structs, and writes and reads local variables.
 * Each writer deep-clones the object's template and rewrites fields from the runtime model through
 * Sync and Str, so template fields the model doesn't track survive. ItemGff and InventoryList call
 * each other for containers and inventories. CreatureGff hands abilities, classes, skills and
 * feats to WriteStats. Every writer ends in WriteCommon, which adds the VarTable, UUID and NWNX
 * field. ReadLocals clears before loading, so a reload never merges old locals with new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.SaveGames;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Persistence;

// [Game] Objects model
public static partial class ObjectSerializer
{
    /// <summary>
    /// structType is the entry's struct type in its parent list, such as an equip slot or an
    /// inventory index. newestFirst is passed down to contained inventories.
    /// </summary>
    public static GffStruct ItemGff(World world, Item it, uint structType, bool newestFirst = false)
    {
        GffStruct t = it.Template;
        GffStruct s = t.DeepClone();
        s.StructType = structType;
        // EquippedRes and InventoryRes are removed from every written item.
        s.Remove("EquippedRes");
        s.Remove("InventoryRes");
        Str(s, "Tag", GffType.ExoString, it.Tag);
        Str(s, "TemplateResRef", GffType.ResRef, it.ResRef);
        if (!SameLoc(it.Name, t.GetLocString("LocalizedName"))) s.SetLocString("LocalizedName", it.Name.Clone());
        if (it.Description != t.GetLocString("DescIdentified").FirstString)
            s.SetLocString("DescIdentified", new LocString(it.Description));
        Sync(s, "BaseItem", GffType.Int, it.BaseItem, 0);
        Sync(s, "StackSize", GffType.Word, it.StackSize, 1);
        Sync(s, "Charges", GffType.Byte, it.Charges, 0);
        Sync(s, "Cost", GffType.DWord, it.Cost, 0);
        Sync(s, "AddCost", GffType.DWord, it.AddCost, 0);
        Sync(s, "Identified", GffType.Byte, it.Identified ? 1 : 0, 1);
        Sync(s, "Stolen", GffType.Byte, it.Stolen ? 1 : 0, 0);
        Sync(s, "Cursed", GffType.Byte, it.Cursed ? 1 : 0, 0);
        Sync(s, "Plot", GffType.Byte, it.Plot ? 1 : 0, 0);
        // items a PC holds always write these flags
        long readDefault = world.Inventory.Owner(it) is Creature pc && pc.IsPC ? -1 : 0;
        // With readDefault -1, a PC's item always adds both fields, since 0 or 1 never equals -1.
        // For other owners an absent field is added only when the flag is 1.
        Sync(s, "Dropable", GffType.Byte, it.Droppable ? 1 : 0, readDefault);
        Sync(s, "Pickpocketable", GffType.Byte, it.Pickpocketable ? 1 : 0, readDefault);
        // The list is rewritten when the item has properties or the template had the list, so
        // removing every property writes an empty list.
        if (it.Properties.Count > 0 || t.Has("PropertiesList"))
        {
            // PropertiesList is index-addressed: a property keeps the template entry's
            // fields when the entry at its index has the same PropertyName;
            // properties of type 15 go first
            List<GffStruct> oldProps = t.GetList("PropertiesList");
            List<GffStruct> props = new();
            foreach (ItemProperty p in it.Properties.Where(p => p.Type == 15)
                .Concat(it.Properties.Where(p => p.Type != 15)))
            {
                // Example: template entries [15, 6] and runtime properties [6, 15] sort to [15,
                // 6], so both reuse template entries. With template [6], index 0 holds a 15 and
                // gets a fresh struct, and index 1 is past the template list.
                GffStruct ps = props.Count < oldProps.Count && oldProps[props.Count].GetInt("PropertyName", -1) == p.Type
                    ? oldProps[props.Count].DeepClone() : new GffStruct(0);
                // Each property's struct type is its index in the new list.
                ps.StructType = (uint)props.Count;
                // long.MinValue read defaults force every field into a fresh struct.
                Sync(ps, "PropertyName", GffType.Word, p.Type, long.MinValue);
                Sync(ps, "Subtype", GffType.Word, p.SubType, long.MinValue);
                Sync(ps, "CostTable", GffType.Byte, p.CostTable, long.MinValue);
                Sync(ps, "CostValue", GffType.Word, p.CostTableValue, long.MinValue);
                Sync(ps, "Param1", GffType.Byte, p.Param1, long.MinValue);
                Sync(ps, "Param1Value", GffType.Byte, p.Param1Value, long.MinValue);
                Sync(ps, "ChanceAppear", GffType.Byte, p.ChanceToAppear, long.MinValue);
                Sync(ps, "Useable", GffType.Byte, p.Useable ? 1 : 0, long.MinValue);
                Sync(ps, "UsesPerDay", GffType.Byte, p.UsesPerDay, long.MinValue);
                // An entry with Tag updates Tag. Otherwise CustomTag is added when missing, even
                // if empty, or updated when present.
                if (ps.Has("Tag")) Str(ps, "Tag", GffType.ExoString, p.Tag);
                else if (!ps.Has("CustomTag")) ps.Fields.Add(new GffField("CustomTag", GffType.ExoString, p.Tag));
                else Str(ps, "CustomTag", GffType.ExoString, p.Tag);
                props.Add(ps);
            }
            s.SetList("PropertiesList", props);
        }
        if (it.Inventory.Count > 0 || t.Has("ItemList")) s.SetList("ItemList", InventoryList(world, it.Inventory, newestFirst));
        // a ground copy records its position; held items don't
        if (it.Area != null && it.Possessor == 0x7F000000u)
        {
            s.SetFloat("XPosition", it.Position.X);
            s.SetFloat("YPosition", it.Position.Y);
            s.SetFloat("ZPosition", it.Position.Z);
            s.SetFloat("XOrientation", MathF.Cos(it.Facing));
            s.SetFloat("YOrientation", MathF.Sin(it.Facing));
            s.SetFloat("ZOrientation", 0);
        }
        WriteCommon(world, s, it);
        return s;
    }

    /// <summary>
    /// Destroyed items are skipped. An entry's struct type is the template's own when the template
    /// has Repos_PosX, otherwise its index in the written list.
    /// </summary>
    private static List<GffStruct> InventoryList(World world, List<Item> items, bool newestFirst)
    {
        List<GffStruct> list = new();
        // newestFirst walks the list in reverse without changing it.
        IEnumerable<Item> order = newestFirst ? Enumerable.Reverse(items) : items;
        foreach (Item it in order)
        {
            if (it.IsDestroyed) continue;
            GffStruct e = ItemGff(world, it,
                (uint)(it.Template.Has("Repos_PosX") ? (int)it.Template.StructType : list.Count), newestFirst);
            if (it.InvX >= 0 && it.InvY >= 0)
            {
                e.SetWord("Repos_PosX", it.InvX);
                e.SetWord("Repos_Posy", it.InvY);
            }
            if (!e.Has("Repos_PosX")) e.SetWord("Repos_PosX", list.Count % 10); // grid cell from the list position when the item has none
            // Example: the item at written index 12 with no saved cell gets Repos_PosX 2 and
            // Repos_Posy 1.
            if (!e.Has("Repos_Posy")) e.SetWord("Repos_Posy", list.Count / 10);
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// asCharacter selects the player-character form: split hit points, an IsPC flag and an
    /// attached character database struct.
    /// </summary>
    public static GffStruct CreatureGff(World world, Creature c, uint structType, bool asCharacter, bool newestFirst = false)
    {
        GffStruct t = c.Template;
        GffStruct s = t.DeepClone();
        s.StructType = structType;
        TalkTable tlk = world.Resources.Talk;
        Str(s, "Tag", GffType.ExoString, c.Tag);
        Str(s, "TemplateResRef", GffType.ResRef, c.ResRef);
        // The template's first and last names are resolved and joined with one space, skipping
        // empty parts. For example, "Red" and "Fox" give "Red Fox". A differing runtime name moves
        // wholly into FirstName and clears LastName.
        string nameOld = string.Join(" ", new[] { t.GetLocString("FirstName").Resolve(tlk), t.GetLocString("LastName").Resolve(tlk) }
            .Where(x => x.Length > 0));
        if (c.Name.Resolve(tlk) != nameOld)
        {
            s.SetLocString("FirstName", new LocString(c.Name.Resolve(tlk)));
            s.SetLocString("LastName", new LocString());
        }
        if (c.Description != t.GetLocString("Description").FirstString)
            s.SetLocString("Description", new LocString(c.Description));
        // While polymorphed, appearance, race, portrait, sound set and size are written from the
        // pre-polymorph values, so the saved values are the creature's own.
        PolymorphState? poly = EffectSystem.Polymorph(c);
        Sync(s, "Appearance_Type", GffType.Word, poly != null ? poly.OldAppearance : c.AppearanceType, 0);
        Sync(s, "Gender", GffType.Byte, c.Gender, 0);
        Sync(s, "Phenotype", GffType.Int, c.Phenotype, 0);
        Sync(s, "Race", GffType.Byte, poly != null ? poly.OldRace : c.Race, 0);
        Str(s, "Portrait", GffType.ResRef, poly?.OldPortrait ?? c.Portrait);
        Sync(s, "PortraitId", GffType.Word, poly != null ? poly.OldPortraitId : c.PortraitId, 0);
        Str(s, "Conversation", GffType.ResRef, c.Conversation);
        Sync(s, "FactionID", GffType.Word, c.Faction, 0);
        (int cur, int baseHp, int equip) = EffectSystem.OwnHitPoints(world, c, asCharacter);
        // A character's CurrentHitPoints leaves out the equipment share, while PregameCurrent
        // keeps the full value, both clamped to short. For example, cur 40 and equip 5 write 35
        // and 40.
        if (asCharacter)
        {
            s.Set("CurrentHitPoints", GffType.Short, (short)Math.Clamp(cur - equip, short.MinValue, short.MaxValue));
            s.Set("PregameCurrent", GffType.Short, (short)Math.Clamp(cur, short.MinValue, short.MaxValue));
        }
        else
        {
            // Other creatures sync CurrentHitPoints against read default 1, and set PregameCurrent
            // only once rules are initialised.
            Sync(s, "CurrentHitPoints", GffType.Short, cur, 1);
            if (c.RulesInitialised)
                s.Set("PregameCurrent", GffType.Short, (short)Math.Clamp(cur, short.MinValue, short.MaxValue));
        }
        // HitPoints is set outright, clamped to 0..32767, only for initialised rules and a
        // positive base.
        if (c.RulesInitialised && c.BaseHitPoints > 0)
            s.Set("HitPoints", GffType.Short, (short)Math.Clamp(c.BaseHitPoints, 0, short.MaxValue));
        Sync(s, "MaxHitPoints", GffType.Short, baseHp, 1);
        Sync(s, "Plot", GffType.Byte, c.Plot ? 1 : 0, 0);
        Sync(s, "IsImmortal", GffType.Byte, c.IsImmortal ? 1 : 0, 0);
        // The read defaults come from the template's Tail and Wings fields, so an unchanged value
        // adds no new field.
        Sync(s, "Tail_New", GffType.DWord, c.Tail, t.GetInt("Tail", 0));
        Sync(s, "Wings_New", GffType.DWord, c.Wings, t.GetInt("Wings", 0));
        for (int p = 0 ; p < CreatureFactory.BodyPartFields.Length ; p++)
        {
            // a template without BodyPart_RFoot may carry the right foot as ArmorPart_RFoot
            string label = CreatureFactory.BodyPartFields[p];
            if (p == 17 && !t.Has("BodyPart_RFoot") && t.Has("ArmorPart_RFoot")) label = "ArmorPart_RFoot";
            // A part value past 255 spills into the x-prefixed word field through Wide. The read
            // default is 1.
            Wide(s, label, c.BodyParts[p], 1);
        }
        string[] colors = { "Color_Skin", "Color_Hair", "Color_Tattoo1", "Color_Tattoo2" };
        // Colors stop at the shorter of the four labels and the runtime array.
        for (int i = 0 ; i < colors.Length && i < c.Colors.Length ; i++) Sync(s, colors[i], GffType.Byte, c.Colors[i], 0);
        foreach ((string label, string value) in c.Scripts) Str(s, label, GffType.ResRef, value);
        WriteStats(s, t, c);
        QuickbarPersistence.Write(world, c, s);
        // Each equipped item uses its slot key as its struct type.
        IReadOnlyList<KeyValuePair<int, Item>> equipped = EffectSystem.OwnEquipment(c);
        if (equipped.Count > 0 || t.Has("Equip_ItemList"))
            s.SetList("Equip_ItemList", equipped.Select(kv => ItemGff(world, kv.Value, (uint)kv.Key, newestFirst)).ToList());
        if (c.Inventory.Count > 0 || t.Has("ItemList")) s.SetList("ItemList", InventoryList(world, c.Inventory, newestFirst));
        // Only a creature in an area writes position; otherwise the cloned template's fields stay
        // as they are.
        if (c.Area != null)
        {
            s.SetFloat("XPosition", c.Position.X);
            s.SetFloat("YPosition", c.Position.Y);
            s.SetFloat("ZPosition", c.Position.Z);
            s.SetFloat("XOrientation", MathF.Cos(c.Facing));
            s.SetFloat("YOrientation", MathF.Sin(c.Facing));
        }
        if (asCharacter)
        {
            Sync(s, "IsPC", GffType.Byte, 1, 0);
            // SQLite is attached only when the persistence system returns a struct.
            if (PersistenceSystem.CharacterDbStruct(c) is { } db) s.SetStruct("SQLite", db);
        }
        WriteCommon(world, s, c);
        return s;
    }

    private static void WriteStats(GffStruct s, GffStruct t, Creature c)
    {
        string[] ab = { "Str", "Dex", "Con", "Int", "Wis", "Cha" };
        // Each ability's read default is 10.
        for (int i = 0 ; i < 6 ; i++) Sync(s, ab[i], GffType.Byte, c.Abilities[i], 10);
        List<GffStruct> tClasses = t.GetList("ClassList"), classes = new();
        for (int i = 0 ; i < c.Classes.Count ; i++)
        {
            CreatureClass cl = c.Classes[i];
            // A class entry reuses the template entry at the same index when the class id matches;
            // otherwise it starts as a fresh type-2 struct.
            GffStruct e = i < tClasses.Count && tClasses[i].GetInt("Class", 0) == cl.Class
                ? tClasses[i].DeepClone() : new GffStruct(2);
            Sync(e, "Class", GffType.Int, cl.Class, long.MinValue);
            Sync(e, "ClassLevel", GffType.Short, cl.Level, long.MinValue);
            Sync(e, "Domain1", GffType.Byte, cl.Domain1, -1);
            Sync(e, "Domain2", GffType.Byte, cl.Domain2, -1);
            Sync(e, "School", GffType.Byte, cl.School, -1);
            // KnownList0/MemorizedList0 carry level-0 spells; the MetaMagic byte rides the memorized entries
            for (int lvl = 0 ; lvl < 10 ; lvl++)
            {
                string ks = $"KnownList{lvl}";
                // A spell list is rewritten only when it differs from the entry's current list,
                // and an emptied level loses the list. A matching list keeps the template entries
                // and any extra fields.
                List<int> known = e.GetList(ks).Select(k => (int)k.GetInt("Spell", 0)).ToList();
                if (!known.SequenceEqual(cl.KnownSpells[lvl]))
                {
                    if (cl.KnownSpells[lvl].Count == 0) e.Remove(ks);
                    else e.SetList(ks, cl.KnownSpells[lvl].Select(sp => new GffStruct(3).SetWord("Spell", sp)).ToList());
                }
                string ms = $"MemorizedList{lvl}";
                List<(int, int, bool)> mem = e.GetList(ms).Select(m =>
                    ((int)m.GetInt("Spell", 0), (int)m.GetInt("SpellMetaMagic", 0), m.GetInt("Ready", 1) != 0)).ToList();
                // Memorized entries compare as (spell, metamagic, ready) tuples, with a missing
                // Ready counted as 1. Rewritten entries carry SpellFlags 1.
                if (!mem.SequenceEqual(cl.Memorized[lvl]))
                {
                    if (cl.Memorized[lvl].Count == 0) e.Remove(ms);
                    else e.SetList(ms, cl.Memorized[lvl].Select(m =>
                        new GffStruct(3).SetWord("Spell", m.Spell).SetByte("SpellFlags", 0x01).SetByte("SpellMetaMagic", m.Meta)
                            .SetInt("Ready", m.Ready ? 1 : 0)).ToList());
                }
            }
            classes.Add(e);
        }
        if (classes.Count > 0 || t.Has("ClassList")) s.SetList("ClassList", classes);
        List<GffStruct> oldSkills = t.GetList("SkillList");
        // The list runs to the last non-zero rank, or to the template's length if that is longer.
        // Ranks [0, 4, 0, 0] with a 2-entry template give n = 2. All zero ranks and no template
        // list give n = 0.
        int lastRank = Array.FindLastIndex(c.Skills, r => r != 0);
        int n = oldSkills.Count > 0 ? Math.Max(oldSkills.Count, lastRank + 1) : lastRank + 1;
        if (n > 0 || t.Has("SkillList"))
            s.SetList("SkillList", Enumerable.Range(0, n).Select(i => {
                GffStruct e = i < oldSkills.Count ? oldSkills[i].DeepClone() : new GffStruct(0);
                // The rank is cast to byte before syncing.
                Sync(e, "Rank", GffType.Byte, (byte)(i < c.Skills.Length ? c.Skills[i] : 0), long.MinValue);
                return e;
            }).ToList());
        List<GffStruct> oldFeats = t.GetList("FeatList");
        // Feats compare by id and order. When they match, each entry is cloned from the template
        // at the same index, so extra fields survive.
        bool sameFeats = oldFeats.Select(f => (int)f.GetInt("Feat", 0)).SequenceEqual(c.Feats);
        if (!sameFeats || c.FeatUses.Count > 0) // feats with per-use counters carry Uses
            s.SetList("FeatList", c.Feats.Select((f, i) => {
                GffStruct e = sameFeats ? oldFeats[i].DeepClone() : new GffStruct(1);
                Sync(e, "Feat", GffType.Word, f, long.MinValue);
                if (c.FeatUses.TryGetValue(f, out int uses)) Sync(e, "Uses", GffType.Byte, uses, long.MinValue);
                return e;
            }).ToList());
        // The alignment axes have a read default of 50.
        Sync(s, "LawfulChaotic", GffType.Byte, c.LawfulChaotic, 50);
        Sync(s, "GoodEvil", GffType.Byte, c.GoodEvil, 50);
        Sync(s, "Gold", GffType.DWord, c.Gold, 0);
        Sync(s, "Experience", GffType.DWord, c.Experience, 0);
        Sync(s, "NaturalAC", GffType.Byte, c.NaturalAC, 0);
        Sync(s, "fortbonus", GffType.Short, c.FortBonus, 0);
        Sync(s, "refbonus", GffType.Short, c.RefBonus, 0);
        Sync(s, "willbonus", GffType.Short, c.WillBonus, 0);
        Sync(s, "Age", GffType.Int, c.Age, 0);
        Str(s, "Subrace", GffType.ExoString, c.Subrace);
        Str(s, "Deity", GffType.ExoString, c.Deity);
        Sync(s, "SoundSetFile", GffType.Word, EffectSystem.Polymorph(c)?.OldSoundSet ?? c.SoundSet, 0);
        Sync(s, "CreatureSize", GffType.Int, EffectSystem.Polymorph(c)?.OldSize ?? c.Size, 3);
        SyncFloat(s, "ChallengeRating", c.ChallengeRating, 0);
        Sync(s, "Disarmable", GffType.Byte, c.Disarmable ? 1 : 0, 1);
        Sync(s, "Lootable", GffType.Byte, c.Lootable ? 1 : 0, 0);
        Sync(s, "IsDestroyable", GffType.Byte, c.IsDestroyable ? 1 : 0, 1);
        Sync(s, "IsRaiseable", GffType.Byte, c.IsRaiseable ? 1 : 0, 1);
        Sync(s, "NoPermDeath", GffType.Byte, c.NoPermDeath ? 1 : 0, 0);
        Sync(s, "Interruptable", GffType.Byte, c.Interruptable ? 1 : 0, 1);
        Sync(s, "DecayTime", GffType.DWord, c.DecayTime, 5000);
        Sync(s, "BodyBag", GffType.Byte, c.BodyBag, 0);
        Sync(s, "PerceptionRange", GffType.Byte, c.PerceptionRange, 11);
        // OverrideBAB flags a base attack bonus set over the base formula
        if (c.BaseAttackOverride >= 0)
        {
            // An override forces both fields to be written. Without one, OverrideBAB syncs to 0
            // and BaseAttackBonus stays as cloned.
            Sync(s, "OverrideBAB", GffType.Byte, 1, long.MinValue);
            Sync(s, "BaseAttackBonus", GffType.Byte, c.BaseAttackOverride, long.MinValue);
        }
        else Sync(s, "OverrideBAB", GffType.Byte, 0, 0);
        Sync(s, "StealthMode", GffType.Byte, c.StealthMode ? 1 : 0, 0);
        Sync(s, "DetectMode", GffType.Byte, c.DetectMode ? 1 : 0, 0);
    }

    public static GffStruct PlaceableGff(World world, Placeable p, bool newestFirst = false)
    {
        GffStruct t = p.Template;
        GffStruct s = t.DeepClone();
        s.StructType = RootStruct;
        Str(s, "Tag", GffType.ExoString, p.Tag);
        Str(s, "TemplateResRef", GffType.ResRef, p.ResRef);
        if (!SameLoc(p.Name, t.GetLocString("LocName"))) s.SetLocString("LocName", p.Name.Clone());
        if (p.Description != t.GetLocString("Description").FirstString) s.SetLocString("Description", new LocString(p.Description));
        Sync(s, "Appearance", GffType.DWord, p.Appearance, 0);
        Sync(s, "Static", GffType.Byte, p.Static ? 1 : 0, 0);
        Sync(s, "Useable", GffType.Byte, p.Useable ? 1 : 0, 0);
        Sync(s, "HasInventory", GffType.Byte, p.HasInventory ? 1 : 0, 0);
        Sync(s, "Plot", GffType.Byte, p.Plot ? 1 : 0, 0);
        Sync(s, "Locked", GffType.Byte, p.Locked ? 1 : 0, 0);
        // Lock and trap read defaults come from the template, so an unchanged value never adds a
        // field.
        Sync(s, "OpenLockDC", GffType.Byte, p.OpenLockDC, t.GetInt("OpenLockDC"));
        Sync(s, "CloseLockDC", GffType.Byte, p.CloseLockDC, t.GetInt("CloseLockDC"));
        Str(s, "KeyName", GffType.ExoString, p.KeyName);
        Sync(s, "KeyRequired", GffType.Byte, p.KeyRequired, t.GetInt("KeyRequired"));
        Sync(s, "TrapFlag", GffType.Byte, p.TrapFlag, t.GetInt("TrapFlag"));
        Sync(s, "TrapType", GffType.Byte, p.TrapType, t.GetInt("TrapType"));
        Sync(s, "TrapDetectDC", GffType.Byte, p.TrapDetectDC, t.GetInt("TrapDetectDC"));
        Sync(s, "TrapDisarmDC", GffType.Byte, p.TrapDisarmDC, t.GetInt("TrapDisarmDC"));
        Sync(s, "HP", GffType.Short, p.HitPoints, 0);
        Sync(s, "CurrentHP", GffType.Short, p.CurrentHitPoints, 0);
        long animCeil = t.GetInt("AnimationState");
        // Open writes 1. Closed writes 2 when the template held 1, and otherwise the template's
        // own value. Template 1 while closed gives 2; template 0 while closed gives 0.
        Sync(s, "AnimationState", GffType.Byte, p.IsOpen ? 1 : animCeil == 1 ? 2 : animCeil, animCeil);
        foreach ((string label, string value) in p.Scripts) Str(s, label, GffType.ResRef, value);
        if (p.Inventory.Count > 0 || t.Has("ItemList")) s.SetList("ItemList", InventoryList(world, p.Inventory, newestFirst));
        // Position fields are written when the placeable is in an area or the template already
        // carries them.
        if (p.Area != null || t.Has("X") || t.Has("Bearing"))
        {
            s.SetFloat("X", p.Position.X);
            s.SetFloat("Y", p.Position.Y);
            s.SetFloat("Z", p.Position.Z);
            s.SetFloat("Bearing", p.Facing);
        }
        WriteCommon(world, s, p);
        return s;
    }

    /// <summary>State every object entry carries: locals, the persistence UUID and the NWNX data field.</summary>
    private static void WriteCommon(World world, GffStruct s, GameObject o)
    {
        // Locals come first, then the UUID when one is set, then the NWNX data field.
        WriteLocals(s, o.Locals);
        if (o.Uuid != null) s.SetString("UUID", o.Uuid);
        NwnxPersistence.WriteField(o, s);
    }

    /// <summary>Writes locals into an object instance's VarTable list, creating the
    /// container only when locals are held. Shaped for .utc, .utd, .utp, .utw, .utt,
    /// .ute, .uts, .uti, .utm, .caf and .are alike.</summary>
    public static void WriteLocals(GffStruct s, LocalVariables v)
    {
        // With no locals, an existing VarTable is emptied and an absent one is not created.
        if (v.Ints.Count + v.Floats.Count + v.Strings.Count + v.Objects.Count +
            v.Locations.Count + v.Jsons.Count == 0)
        {
            if (s.Has("VarTable")) s.SetList("VarTable", new List<GffStruct>());
            return;
        }
        var vars = new List<GffStruct>();
        // Type codes are 1 int, 2 float, 3 string, 4 object, 5 location and 7 JSON. Entries are
        // grouped in that order.
        foreach ((string name, int value) in v.Ints) vars.Add(VarEntry(name, 1).SetInt("Value", value));
        foreach ((string name, float value) in v.Floats) vars.Add(VarEntry(name, 2).SetFloat("Value", value));
        foreach ((string name, string value) in v.Strings) vars.Add(VarEntry(name, 3).SetString("Value", value));
        foreach ((string name, uint value) in v.Objects) vars.Add(VarEntry(name, 4).SetDWord("Value", value));
        foreach ((string name, Location value) in v.Locations)
        {
            // A location's facing in degrees becomes a unit orientation vector, so 90 degrees
            // writes about (0, 1, 0).
            float facing = value.FacingDegrees * MathF.PI / 180f;
            vars.Add(VarEntry(name, 5).SetStruct("Value", new GffStruct(1).SetDWord("Area", value.Area)
                .SetFloat("PositionX", value.Position.X).SetFloat("PositionY", value.Position.Y).SetFloat("PositionZ", value.Position.Z)
                .SetFloat("OrientationX", MathF.Cos(facing)).SetFloat("OrientationY", MathF.Sin(facing)).SetFloat("OrientationZ", 0)));
        }
        foreach ((string name, string value) in v.Jsons)
            vars.Add(VarEntry(name, 7).SetStruct("Value", new GffStruct(3).SetString("JSON", value)));
        s.SetList("VarTable", vars);
    }

    /// <summary>A VarTable entry with its name and variable type set.</summary>
    internal static GffStruct VarEntry(string name, int type) =>
        new GffStruct(0).SetString("Name", name).SetDWord("Type", (uint)type);

    /// <summary>
    /// Empties all six local maps.
    /// </summary>
    private static void ClearLocals(LocalVariables v)
    {
        v.Ints.Clear(); v.Floats.Clear(); v.Strings.Clear();
        v.Objects.Clear(); v.Locations.Clear(); v.Jsons.Clear();
    }

    /// <summary>Replaces the locals with those a gff carries.</summary>
    public static void ReadLocals(GffStruct s, LocalVariables v)
    {
        // Clearing first means names absent from the gff don't linger after a reload.
        ClearLocals(v);
        v.LoadFrom(s);
    }
}
