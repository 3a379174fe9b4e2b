using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Skills;


namespace WelleDex.Game.Spells;


/// <summary>
/// The chat lines a spell leaves in the vicinity:
/// 
///   Start/Release   "&lt;caster&gt; begins to cast &lt;spell&gt;" and
///                   "&lt;caster&gt; casts &lt;spell&gt;", with the spell
///                   named only to players who identify it and
///                   "an unknown spell" otherwise. A player's result is
///                   remembered from the start for the release.
///   AltMessage      the spell table's AltMessage line with its
///                   &lt;CUSTOM0&gt; token replaced by the caster's name.
///   Uses            "&lt;user&gt; uses &lt;item&gt;".
/// 
/// Each line goes to connected player characters in the caster's area
/// within its range.
/// </summary>
public static class CastingLines
{
    /// <summary>
    /// The start reaches 35.5 and the release only 29, so a player between the two hears the start
    /// but not the release.
    /// </summary>
    public const float CastingRange = 35.5f;
    public const float CastsRange = 29f;
    public const int CastingStrref = 8127;
    public const int CastsStrref = 1501;
    public const int UnknownStrref = 1502;
    public const float AltMessageRange = 32.5f;
    public const float UsesRange = 32.5f;
    const int WizardClass = 10;

    /// <summary>
    /// The "begins to cast" burst: records who identified the spell,
    /// for the "casts" burst.
    /// </summary>
    public static Dictionary<uint, bool>? Start(World w, GameObject caster, int spell,
                                                Func<int, int>? random = null)
    {
        // A null result makes Release send nothing.
        if (w.Output == null || caster.Area == null) return null;
        // Maps each player's id to whether they identified the spell, so Release reuses that
        // result instead of rolling again.
        var known = new Dictionary<uint, bool>();
        foreach (var pc in Players(w, caster, CastingRange))
        {
            bool id = Identifies(w, pc, caster, spell, random);
            known[pc.Id] = id;
            w.Output.SendFeedback(pc, Line(w, caster, spell, CastingStrref, id), 8, -1);
        }
        return known;
    }

    /// <summary>
    /// The "casts" burst: PCs in range who never rolled at the start
    /// (just arrived) roll now.
    /// </summary>
    public static void Release(World w, GameObject caster, int spell,
                               Dictionary<uint, bool>? known, Func<int, int>? random = null)
    {
        if (w.Output == null || caster.Area == null || known == null) return;
        foreach (var pc in Players(w, caster, CastsRange))
        {
            // Players missing from the map roll now and are added to it, so Release changes the
            // caller's dictionary.
            if (!known.TryGetValue(pc.Id, out bool id))
                known[pc.Id] = id = Identifies(w, pc, caster, spell, random);
            w.Output.SendFeedback(pc, Line(w, caster, spell, CastsStrref, id), 8, -1);
        }
    }

    /// <summary>
    /// Sends the spell's AltMessage line, with the caster's name in
    /// place of &lt;CUSTOM0&gt;, to PCs within range. Spells without
    /// one send nothing.
    /// </summary>
    public static void AltMessage(World w, GameObject caster, int spell)
    {
        if (w.Output == null || caster.Area == null) return;
        // A missing or negative AltMessage entry means the spell has none.
        int id = SpellTable.Table(w).GetInt(spell, "AltMessage", -1);
        if (id < 0) return;
        string? text = w.TlkStringOverridden(id);
        // Missing or empty text sends nothing.
        if (text == null || text.Length == 0) return;
        string line = text.Replace("<CUSTOM0>", Name(w, caster));
        foreach (var pc in Players(w, caster, AltMessageRange))
            w.Output.SendMessage(pc, line);
    }

    /// <summary>
    /// "&lt;user&gt; uses &lt;item&gt;" to PCs within range.
    /// </summary>
    public static void Uses(World w, Creature user, Item item)
    {
        if (w.Output == null || user.Area == null) return;
        string line = $"{Name(w, user)} {w.TlkStringOverridden(63264)} {item.Name.Resolve(w.Resources.Talk, 0)}";
        foreach (var pc in Players(w, user, UsesRange))
            w.Output.SendMessage(pc, line);
    }

    static string Name(World w, GameObject o)
    {
        string name = o.DisplayName(w.Resources.Talk);
        // Falls back to the tag when the display name is empty.
        return name is { Length: > 0 } ? name : o.Tag;
    }

    /// <summary>
    /// Connected player characters that are not familiars: the caster
    /// itself, and those in the caster's area within range.
    /// </summary>
    static IEnumerable<Creature> Players(World w, GameObject caster, float range) =>
        w.ConnectedPCs.Where(
            pc => pc.Player?.FamiliarMaster == null && pc.Player != null &&
                  (ReferenceEquals(pc, caster) || pc.Area == caster.Area &&
                   Vector3.Distance(pc.Position, caster.Position) <= range)).ToList();

    /// <summary>
    /// Spell identification: a d20 roll plus the Spellcraft rank and
    /// the school bonus must reach 15 + the spell's innate level. The
    /// caster always knows his own spell.
    /// </summary>
    public static bool Identifies(World w, Creature pc, GameObject caster, int spell,
                                  Func<int, int>? random = null)
    {
        // The caster identifies his own spell with no roll.
        if (ReferenceEquals(pc, caster)) return true;
        int rank = CreatureRules.SkillRank(w, pc, SkillIds.Spellcraft);
        // Without Spellcraft, or with a negative rank, there is no roll and the spell is never
        // identified.
        if (rank < 0 || !CreatureRules.HasSkill(w, pc, SkillIds.Spellcraft)) return false;
        // random gets 20 and must return 0 to 19; the +1 gives a d20 of 1 to 20. Example: a roll
        // of 12 with rank 4 and bonus 2 gives 18, which meets 15 plus an innate level of 3.
        int roll = (random ?? Random.Shared.Next)(20) + 1;
        return roll + rank + SchoolBonus(w, pc, spell) >= 15 + SpellTable.Innate(w, spell);
    }

    /// <summary>
    /// A specialist wizard class gives +2 when the spell is of its
    /// school and -5 when the spell is of its opposition school.
    /// </summary>
    static int SchoolBonus(World w, Creature pc, int spell)
    {
        int school = SpellTable.School(w, spell);
        int bonus = 0;
        foreach (var cc in pc.Classes)
        {
            // Only wizard entries with a school above 0 count.
            if (cc.Class != WizardClass || cc.School <= 0) continue;
            if (school == cc.School) bonus += 2;
            // The opposition school comes from spellschools; a non-numeric cell adds no penalty.
            // Each matching class entry adds its own bonus or penalty.
            if (int.TryParse(w.Resources.TwoDA("spellschools").Get(cc.School, "Opposition"), out int opposed)
                && school == opposed) bonus -= 5;
        }
        return bonus;
    }

    /// <summary>
    /// "&lt;caster&gt; &lt;verb strref&gt; &lt;spell-or-unknown&gt;".
    /// </summary>
    static string Line(World w, GameObject caster, int spell, int verb, bool named)
    {
        string who = caster.DisplayName(w.Resources.Talk) is { Length: > 0 } n ? n : caster.Tag;
        // Players who failed to identify the spell see the unknown-spell string instead of its
        // name.
        string what = named ? SpellName(w, spell) : w.TlkStringOverridden(UnknownStrref);
        return $"{who} {w.TlkStringOverridden(verb)} {what}";
    }

    static string SpellName(World w, int spell)
    {
        // The talk-table name is preferred. A non-numeric Name cell or empty text falls back to
        // the table's Label.
        if (int.TryParse(SpellTable.Table(w).Get(spell, "Name"), out int strref) &&
            w.TlkStringOverridden(strref) is { } name && name.Length > 0)
            return name;
        return SpellTable.Table(w).Get(spell, "Label");
    }
}
