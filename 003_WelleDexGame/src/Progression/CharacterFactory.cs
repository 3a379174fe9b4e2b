/*
 * Builds and validates new player characters from a creation request and can save the result as a
 * character file. IdentityErrors and AbilityErrors collect every rule problem instead of stopping
 * at the first one. Build turns the request into a draft creature through BlankTemplate, plans and
 * applies its first level, then serialises it and adds starting gold, clothes and package items.
 * Validate runs the same path without applying anything. SaveToLocalVault derives a short
 * lowercase file name from the character's name and writes the file through a temporary file.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

/// <summary>NWN:EE character creation, deterministic and UI-independent.</summary>
public static class CharacterFactory
{
    public const string StartingClothes = "nw_cloth001";
    /// <summary>
    /// Equipment-list struct id that puts the starting clothes in the chest slot.
    /// </summary>
    private const int ChestSlot = 2;
    /// <summary>The longest resref a resource name may have.</summary>
    private const int MaxResRefLength = 16;

    /// <summary>
    /// Checks race, gender, names, alignment, abilities, portrait, phenotype, colours, body parts,
    /// appearance, wings, tail, voice set and package against the game tables. Every failed check
    /// adds its own error.
    /// </summary>
    public static List<RuleError> IdentityErrors(World w, NewCharacter n)
    {
        var errors = new List<RuleError>();
        var racial = w.Resources.TwoDA("racialtypes");
        // A race must be a row of racialtypes whose PlayerRace column is exactly 1.
        if (n.Race < 0 || n.Race >= racial.RowCount || racial.GetInt(n.Race, "PlayerRace", 0) != 1) errors.Add(new("race", "Choose a playable race."));
        if (n.Gender is not (0 or 1)) errors.Add(new("gender", "Choose a gender."));
        if (n.FirstName.Length == 0) errors.Add(new("name", "Enter a first name."));
        if (n.FirstName.Length > 40 || n.LastName.Length > 40 || n.FullName.Any(char.IsControl))
            errors.Add(new("name", "That name is not allowed."));
        if (n.Deity.Length > 64 || n.Subrace.Length > 64) errors.Add(new("deity", "Deity and subrace are limited to 64 characters."));
        if (n.LawChaos is < 0 or > 100 || n.GoodEvil is < 0 or > 100)
            errors.Add(new("alignment", "Choose an alignment."));
        errors.AddRange(AbilityErrors(w, n));
        var portrait = PortraitResRef(w, n);
        if (portrait is not { Length: > 0 }) errors.Add(new("portrait", "Choose a portrait."));
        // Phenotype is a bit index into a ruleset mask. The default mask 5 (bits 0 and 2) allows
        // phenotype 2 (5 & 4 = 4) but rejects phenotype 1 (5 & 2 = 0). The 0..30 range keeps the
        // shift inside an int.
        int phenotypes = Ruleset.Int(w, "CHARGEN_ENABLED_PHENOTYPES", (1 << 0) | (1 << 2));
        if (n.Phenotype is < 0 or > 30 || (phenotypes & (1 << n.Phenotype)) == 0) errors.Add(new("phenotype", "That body type is not available."));
        if (n.Colors.Any(c => c is < 0 or > 255)) errors.Add(new("colors", "Invalid colour."));
        // Rejects extra parts, values outside 0..65535 and a head part (index 0) below 1.
        if (n.BodyParts.Length > CreatureFactory.BodyPartFields.Length || n.BodyParts.Any(p => p is < 0 or > ushort.MaxValue) || (n.BodyParts.Length > 0 && n.BodyParts[0] < 1))
            errors.Add(new("appearance", "Invalid body part."));
        // An explicit appearance must match the race's Appearance column. This check only runs
        // when the race index is valid.
        if (n.Appearance >= 0 && n.Race >= 0 && n.Race < racial.RowCount && n.Appearance != racial.GetInt(n.Race, "Appearance", -1))
            errors.Add(new("appearance", "That appearance is not available for the chosen race."));
        // Math.Max lets row 0 pass even when the table has no rows.
        if (n.Wings < 0 || n.Wings >= Math.Max(1, w.Resources.TwoDA("wingmodel").RowCount)) errors.Add(new("appearance", "Invalid wings."));
        if (n.Tail < 0 || n.Tail >= Math.Max(1, w.Resources.TwoDA("tailmodel").RowCount)) errors.Add(new("appearance", "Invalid tail."));
        // There is only an upper bound here, because a negative voice set makes BlankTemplate
        // choose a default.
        if (n.SoundSet >= w.Resources.TwoDA("soundset").RowCount) errors.Add(new("soundset", "Invalid voice set."));
        var packages = w.Resources.TwoDA("packages");
        // A negative package means none. Otherwise the package row must exist and its ClassID must
        // equal the chosen class.
        if (n.Level.Package >= 0 && (n.Level.Package >= packages.RowCount || packages.GetInt(n.Level.Package, "ClassID", -1) != n.Level.Class))
            errors.Add(new("package", "That package is not for the chosen class."));
        return errors;
    }

    public static List<RuleError> AbilityErrors(World w, NewCharacter n)
    {
        // Returns early so the later code can index the array without checking its size.
        if (n.Abilities.Length != 6) return [new("abilities", "Six ability scores are needed.")];
        int min = ProgressionRules.AbilityMin(w), max = ProgressionRules.AbilityMax(w);
        var errors = new List<RuleError>();
        if (n.Abilities.Any(a => a < min || a > max))
            errors.Add(new("abilities", $"Ability scores must be between {min} and {max} before racial adjustments."));
        // Without a valid race there are no racial rules to read, so a flat budget of 30 points is
        // used.
        int budget = n.Race >= 0
            ? ProgressionRules.PointBuyBudget(w, n.Race)
            : 30;
        int cost = ProgressionRules.PointBuyTotal(w, n.Abilities);
        if (cost > budget) errors.Add(new("abilities", $"The scores cost {cost} points; {budget} are available."));
        if (ProgressionRules.ClassExists(w, n.Level.Class))
        {
            // A negative result means the class's PrimaryAbil label maps to no ability, and the
            // check is skipped.
            var primary = NwRules.AbilityFromLabel(w.Resources.TwoDA("classes").Get(n.Level.Class, "PrimaryAbil"));
            if (primary >= 0 && n.Abilities[primary] < Ruleset.Int(w, "CHARGEN_BASE_ABILITY_MIN_PRIMARY", min))
                errors.Add(new("abilities", $"A {ProgressionRules.ClassName(w, n.Level.Class)} needs at least {Ruleset.Int(w, "CHARGEN_BASE_ABILITY_MIN_PRIMARY", min)} in its primary ability."));
        }
        return errors;
    }

    /// <summary>
    /// Returns a portrait from the portraits table (its BaseResRef lowercased with "po_" in front),
    /// or a custom name, or "" if neither is usable.
    /// </summary>
    public static string PortraitResRef(World w, NewCharacter n)
    {
        var portraits = w.Resources.TwoDA("portraits");
        if (n.PortraitId >= 0 && n.PortraitId < portraits.RowCount)
        {
            var resref = portraits.Get(n.PortraitId, "BaseResRef");
            if (resref is { Length: > 0 }) return "po_" + resref.ToLowerInvariant();
        }
        string custom = n.Portrait.ToLowerInvariant();
        // A custom portrait must be 1 to 16 ASCII letters, digits or underscores, and the ruleset
        // must not disable custom portraits.
        return custom.Length > 0 && custom.Length <= MaxResRefLength &&
            custom.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_') &&
            Ruleset.Int(w, "CHARGEN_ALLOW_CUSTOM_PORTRAITS", 1) != 0
                ? custom
                : "";
    }

    public static CharacterBuildResult Validate(World w, NewCharacter n) => Build(w, n, false);

    /// <summary>
    /// Returns a null file with the plan and errors whenever validation fails or commit is false.
    /// Only a committed, error-free request reaches the level application and serialisation.
    /// </summary>
    public static CharacterBuildResult Build(World w, NewCharacter n, bool commit = true)
    {
        var errors = IdentityErrors(w, n);
        // BlankTemplate reads the race's row, so an invalid race returns before it with an empty
        // plan.
        if (n.Race < 0 || n.Race >= w.Resources.TwoDA("racialtypes").RowCount)
            return new(null, new(), errors);
        var draft = w.Creatures.FromTemplate(BlankTemplate(w, n), false);
        var plan = ProgressionRules.Plan(w, draft, n.Level, true);
        errors.AddRange(plan.Errors);
        // Planning happens before this return so Validate can report level errors too.
        if (!commit || errors.Count > 0) return new(null, plan, errors);
        LevelApplier.Apply(w, draft, n.Level, plan);
        // The new character starts at full hit points.
        draft.CurrentHitPoints = draft.MaxHitPoints;
        draft.StartingPackage = StartingPackage(w, n);
        var root = draft.Template;
        root.SetByte("StartingPackage", draft.StartingPackage);
        // The level is now applied, so the template's placeholder defence, attack and save values
        // are replaced with ones computed from the draft. Save index 2 is written as reflex, 3 as
        // will and 1 as fortitude.
        var ac = CreatureRules.ArmorClass(w, draft, naturalOnly: true);
        root.SetShort("ArmorClass", ac.Total);
        root.SetByte("BaseAttackBonus", CreatureRules.BaseAttackBonus(w, draft));
        root.Set("RefSaveThrow", GffType.Char, (sbyte)CreatureRules.BaseSave(w, draft, 2));
        root.Set("WillSaveThrow", GffType.Char, (sbyte)CreatureRules.BaseSave(w, draft, 3));
        root.Set("FortSaveThrow", GffType.Char, (sbyte)CreatureRules.BaseSave(w, draft, 1));
        PrepareSpells(w, draft);
        var bic = ObjectSerializer.CreatureGff(w, draft, uint.MaxValue, true, false);
        // CurrentHitPoints in the file holds the base hit points, while PregameCurrent holds the
        // full maximum.
        bic.SetShort("CurrentHitPoints", draft.BaseHitPoints);
        bic.SetShort("PregameCurrent", draft.MaxHitPoints);
        var packages = w.Resources.TwoDA("packages");
        // Negative package gold is stored as 0.
        bic.SetDWord("Gold", (uint)Math.Max(0, packages.GetInt(draft.StartingPackage, "Gold", 0)));
        var equipped = new List<GffStruct>();
        // The clothes are equipped only if the item resource can be read.
        if (w.Resources.Read(StartingClothes, ResType.Uti) != null) equipped.Add(new GffStruct(ChestSlot).SetResRef("EquippedRes", StartingClothes));
        bic.SetList("Equip_ItemList", equipped);
        var inventory = new List<GffStruct>();
        // The package's Equip2DA column names another table. Each row's Label that resolves to an
        // item resource becomes one inventory entry, and other rows are skipped.
        var equip2da = w.Resources.TwoDA(packages.Get(draft.StartingPackage, "Equip2DA").ToLowerInvariant());
        for (int row = 0; row < equip2da.RowCount; row++)
        {
            var item = equip2da.Get(row, "Label");
            if (item is { Length: > 0 } && w.Resources.Read(item.ToLowerInvariant(), ResType.Uti) != null)
                inventory.Add(new GffStruct().SetResRef("InventoryRes", item.ToLowerInvariant()));
        }
        bic.SetList("ItemList", inventory);
        return new(bic, plan, errors);
    }

    /// <summary>
    /// Uses the explicit package, then the class's default Package column, then 255, the same value
    /// BlankTemplate writes before any package is known.
    /// </summary>
    private static int StartingPackage(World w, NewCharacter n)
    {
        if (n.Level.Package >= 0) return n.Level.Package;
        var package = w.Resources.TwoDA("classes").GetInt(n.Level.Class, "Package", -1);
        return package >= 0 ? package : 255;
    }

    /// <summary>Memorises every currently known spell/prayer up to its daily
    /// slots.</summary>
    private static void PrepareSpells(World w, Creature c)
    {
        // Slots are filled by cycling through the known spells. With 3 slots and known spells [a,
        // b] the result is a, b, a. A level with no known spells gets nothing.
        foreach (var creatureClass in c.Classes)
        {
            if (!ProgressionRules.HasSpellbook(w, creatureClass.Class)) continue;
            for (int level = 0; level <= 9; level++)
            {
                int slots = CreatureRules.SpellSlots(w, c, creatureClass.Class, level);
                var known = creatureClass.KnownSpells[level];
                for (int i = 0; i < slots && known.Count > 0; i++)
                    creatureClass.Memorized[level].Add((known[i % known.Count], 0, true));
            }
        }
    }

    /// <summary>Creates the blank creature template a new character is
    /// built from.</summary>
    public static GffStruct BlankTemplate(World w, NewCharacter n)
    {
        // Optional request values fall back to race or table defaults: age from AGE, appearance
        // from Appearance, the voice set from DefaultSoundSet, abilities to 8 and colours to 0
        // unless exactly six or four values are given.
        var racial = w.Resources.TwoDA("racialtypes");
        var root = new GffStruct(uint.MaxValue);
        root.SetLocString("FirstName", new(n.FirstName));
        root.SetLocString("LastName", new(n.LastName));
        root.SetLocString("Description", new(n.Description));
        root.SetDWord("Gold", 0);
        root.SetResRef("Conversation", "");
        root.SetInt("Age", n.Age >= 0 ? n.Age : racial.GetInt(n.Race, "AGE", 0));
        root.SetByte("Gender", n.Gender);
        root.SetByte("Race", n.Race);
        root.SetString("Subrace", n.Subrace);
        root.SetByte("StartingPackage", 255);
        root.SetString("Deity", n.Deity);
        root.SetShort("ArmorClass", 10);
        root.SetByte("BaseAttackBonus", 0);
        root.Set("RefSaveThrow", GffType.Char, (sbyte)0);
        root.Set("WillSaveThrow", GffType.Char, (sbyte)0);
        root.Set("FortSaveThrow", GffType.Char, (sbyte)0);
        root.SetByte("MClassLevUpIn", 0);
        root.SetWord("SoundSetFile", n.SoundSet >= 0 ? n.SoundSet : DefaultSoundSet(w, n.Gender));
        root.SetList("ClassList", []);
        root.SetWord("SkillPoints", 0);
        int skills = w.Resources.TwoDA("skills").RowCount;
        // One skill entry with rank 0 for each row of the skills table.
        root.SetList("SkillList", Enumerable.Range(0, skills).Select(_ => new GffStruct().SetByte("Rank", 0)).ToList());
        root.SetList("FeatList", []);
        string[] ab = ["Str", "Dex", "Con", "Int", "Wis", "Cha"];
        for (int i = 0; i < 6; i++) root.SetByte(ab[i], n.Abilities.Length == 6 ? n.Abilities[i] : 8);
        root.SetShort("CurrentHitPoints", 0);
        root.SetShort("HitPoints", 0);
        root.SetShort("MaxHitPoints", 0);
        root.SetShort("PregameCurrent", 0);
        root.SetList("LvlStatList", []);
        root.SetDWord("Experience", 0);
        root.SetResRef("Portrait", PortraitResRef(w, n));
        root.SetByte("GoodEvil", n.GoodEvil);
        root.SetByte("LawfulChaotic", n.LawChaos);
        string[] colours = ["Color_Skin", "Color_Hair", "Color_Tattoo1", "Color_Tattoo2"];
        for (int i = 0; i < 4; i++) root.SetByte(colours[i], n.Colors.Length == 4 ? n.Colors[i] : 0);
        root.SetInt("Phenotype", n.Phenotype);
        int appearance = n.Appearance >= 0 ? n.Appearance : racial.GetInt(n.Race, "Appearance", 0);
        root.SetWord("Appearance_Type", appearance);
        // Request values override the defaults index by index. A shorter request keeps the
        // remaining defaults.
        var bodyParts = DefaultBodyParts();
        for (int i = 0; i < bodyParts.Length && i < n.BodyParts.Length; i++) bodyParts[i] = n.BodyParts[i];
        SetPart(root, "Appearance_Head", bodyParts[0]);
        root.SetDWord("Tail_New", (uint)n.Tail);
        root.SetDWord("Wings_New", (uint)n.Wings);
        (string Field, int Part)[] map =
        {
            ("BodyPart_Neck", 1), ("BodyPart_Torso", 2),
            ("BodyPart_Belt", 4), ("BodyPart_Pelvis", 3),
            ("BodyPart_LShoul", 6), ("BodyPart_LBicep", 8),
            ("BodyPart_LFArm", 10), ("BodyPart_LHand", 12),
            ("BodyPart_LThigh", 14), ("BodyPart_LShin", 16),
            ("BodyPart_LFoot", 18), ("BodyPart_RShoul", 5),
            ("BodyPart_RBicep", 7), ("BodyPart_RFArm", 9),
            ("BodyPart_RHand", 11), ("BodyPart_RThigh", 13),
            ("BodyPart_RShin", 15), ("ArmorPart_RFoot", 17),
        };
        // Each field reads the body-part index paired with it, so the array order is belt 4, right
        // shoulder 5 and left shoulder 6 rather than the field order.
        foreach (var (field, part) in map) SetPart(root, field, bodyParts[part]);
        return root;
    }

    private static void SetPart(GffStruct t, string field, int value)
    {
        // Values over 255 are clamped in the byte field and kept whole in a second field named
        // with an "x" prefix. For example, 300 gives a byte of 255 and an "x" field of 300.
        t.SetByte(field, Math.Min(value, 255));
        if (value > byte.MaxValue) t.SetWord("x" + field, value);
    }

    /// <summary>The default body-part preset: every part set to 1 except
    /// the belt and shoulders.</summary>
    public static int[] DefaultBodyParts()
    {
        // Index 4 is the belt and 5 and 6 are the shoulders, following the map in BlankTemplate.
        var parts = Enumerable.Repeat(1, CreatureFactory.BodyPartFields.Length).ToArray();
        parts[4] = parts[5] = parts[6] = 0; // belt and right/left shoulder.
        return parts;
    }

    public static int DefaultSoundSet(World w, int gender)
    {
        // Picks the first soundset row with TYPE 0, the requested gender and a non-empty RESREF,
        // and falls back to row 0.
        var t = w.Resources.TwoDA("soundset");
        for (int i = 0; i < t.RowCount; i++)
            if (t.GetInt(i, "TYPE", -1) == 0 && t.GetInt(i, "GENDER", -1) == gender && t.Get(i, "RESREF").Length > 0) return i;
        return 0;
    }

    /// <summary>Writes a user-playable BIC into the user directory's
    /// localvault. Names are sanitised to the conventional 16-character lower
    /// case BIC leafname.</summary>
    public static string SaveToLocalVault(World w, GffStruct bic)
    {
        // Writes to the localvault folder under the persistence system's user root.
        string root = Path.Combine(w.System<PersistenceSystem>().UserRoot, "localvault");
        return SaveTo(w, root, bic);
    }

    internal static string SaveTo(World w, string dir, GffStruct bic)
    {
        Directory.CreateDirectory(dir);
        var talk = w.Resources.Talk;
        // The file name is the first and last name joined, with only ASCII letters and digits
        // kept, lowercased, cut to 16 characters, and "character" used when nothing is left.
        string full = bic.GetLocString("FirstName").Resolve(talk) + bic.GetLocString("LastName").Resolve(talk);
        var clean = new string(full.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        if (clean.Length > MaxResRefLength) clean = clean[..MaxResRefLength];
        if (clean.Length == 0) clean = "character";
        string resref = clean;
        // On a name clash a number is appended and the base is trimmed so the name stays within 16
        // characters. For example, "abcdefghijklmnop" becomes "abcdefghijklmno1", and at i = 10 it
        // becomes "abcdefghijklmn10". Numbering stops after 999.
        for (int i = 1; File.Exists(Path.Combine(dir, resref + ".bic")) && i < 1000; i++)
            resref = clean[..Math.Min(clean.Length, MaxResRefLength - i.ToString().Length)] + i;
        string path = Path.Combine(dir, resref + ".bic");
        // The bytes go to a temporary file first and are then moved over the final path, replacing
        // any existing file there.
        File.WriteAllBytes(path + ".tmp", Gff.Write(bic, Gff.BicType));
        File.Move(path + ".tmp", path, true);
        return path;
    }
}
