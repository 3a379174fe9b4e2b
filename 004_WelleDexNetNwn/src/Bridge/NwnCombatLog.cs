/*
 * Turns decoded combat and feedback messages into readable combat-log lines by fetching talk-table
 * strings and filling their <CUSTOMn> placeholders. Line and Feedback are the entry points: each
 * pattern-matches the message's type and passes its fields to helpers such as Attack_, SaveLine
 * and Damage, which build the placeholder values. Most text comes through Plain and Custom, so one
 * lookup path serves every line. Object ids become names through the caller's callback, which
 * falls back to the "someone" string when the callback returns an empty string. Messages of any
 * other kind produce null.
 */
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageCombatMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Describes modelled combat traffic in combat-log lines, without Aurora's colour codes.
/// </summary>
public static class NwnCombatLog
{
    // dialog.tlk string references.
    private const uint Attack = 10470, Attempt = 10471, Save = 10484, Damages = 10466, Killed = 10474, Initiative = 53174,
        ThreatRoll = 61953, TargetConcealed = 62337, MissChance = 62336, ResistSpell = 8342, SpellResisted = 8343, Countered = 10483,
        ImmunityAbsorbs = 52961, ResistanceAbsorbs = 52962, ReductionAbsorbs = 52963, ResistanceRemaining = 52969,
        ReductionRemaining = 52970, ImmuneTo = 52971, Healed = 62504, XpGained = 8263, XpLost = 8264, NotEffective = 61939,
        EpicDodge = 1772, MassiveDamage = 2384, LevelAbsorbs = 52972, LevelAbsorbsRemaining = 52973, FirstImmunity = 62453,
        // Attack results.
        Hit = 511, Miss = 514, Parried = 1463, CriticalHit = 5224, Resisted = 53241, AutomaticHit = 61628, CoupDeGrace = 61629,
        SneakAttack = 981, DeathAttack = 3952, Opportunity = 6626, Someone = 8349,
        // Save type prefixes.
        Fortitude = 520, Reflex = 519, Will = 745, Success = 5352, Failure = 5353;

    /// <summary>
    /// Result codes as carried in attack messages. Code 6 has no constant, so Result prints it,
    /// like any other unlisted code, as a miss.
    /// </summary>
    public const int ResultHit = 1, ResultParried = 2, ResultCritical = 3, ResultMiss = 4, ResultResisted = 5,
        ResultAutomatic = 7, ResultConcealed = 8, ResultMissChance = 9, ResultDevastating = 10;

    /// <summary>Parried attacks are misses. Devastating ones are hits.</summary>
    public static bool IsHit(int result) => result is ResultHit or ResultCritical or ResultAutomatic or ResultDevastating;

    /// <summary>
    /// The attack prefix is picked in a fixed order: coup de grace, then attack of opportunity,
    /// then death attack, then sneak attack, with an empty prefix leaving the line bare. A coup de
    /// grace always shows as an automatic hit whatever result was sent. The threat roll is passed
    /// only when CriticalThreat is set. Spell resistance gives a line only when Result is 1, and a
    /// counterspell only on success.
    /// </summary>
    public static string? Line(NwnMessage message, INwnBridgeData data, Func<uint, string> name) => message switch
    {
        ClientSideMessageComplexAttack a => Attack_(
            a.CoupDeGrace ? Plain(CoupDeGrace, data) : a.AttackOfOpportunity ? Plain(Opportunity, data) : a.DeathAttack ? Plain(DeathAttack, data) : a.SneakAttack ? Plain(SneakAttack, data) : "",
            a.Effector, a.Target, a.ToHitRoll, a.ToHitMod, a.CoupDeGrace ? ResultAutomatic : a.AttackResult,
            a.CriticalThreat ? a.ThreatRoll : null, a.Concealment, data, name),
        ClientSideMessageSpecialAttack a => Attack_(
            uint.TryParse(data.TwoDA("feat", a.AttackType, "FEAT"), out var feat) ? Plain(feat, data) : a.DeathAttack ? Plain(DeathAttack, data) : a.SneakAttack ? Plain(SneakAttack, data) : "",
            a.Effector, a.Target, a.ToHitRoll, a.ToHitMod, a.AttackResult, a.CriticalThreat ? a.ThreatRoll : null, a.Concealment, data, name),
        ClientSideMessageTouchAttack a => Custom(Attempt, data,
            Name(a.Attacker, data, name), a.IsMelee ? "Touch Attack (Melee)" : "Touch Attack (Ranged)", Name(a.Target, data, name),
            Result(a.AttackResult, a.Concealment, data), a.ToHitRoll.ToString(), Modifier(a.ToHitMod).Sign, Modifier(a.ToHitMod).Amount,
            (a.ToHitRoll + a.ToHitMod).ToString(), ""),
        ClientSideMessageComplexDamage a => Damage(data, name, a),
        ClientSideMessageComplexDeath a => Custom(Killed, data, Name(a.Killer, data, name), Name(a.Victim, data, name)),
        ClientSideMessageInitiative a => Custom(Initiative, data, Name(a.Target, data, name),
            (a.DieRoll + a.Modifier).ToString(), a.DieRoll.ToString(), Modifier(a.Modifier).Sign, Modifier(a.Modifier).Amount, (a.DieRoll + a.Modifier).ToString()),
        ClientSideMessageSavingThrow a => SaveLine(a, data, name),
        ClientSideMessageSpellResistance a when a.Result == 1 => Custom(ResistSpell, data, Name(a.Target, data, name), Plain(SpellResisted, data)),
        ClientSideMessageCounterspell { Success: true } a => Custom(Countered, data,
            Name(a.Target, data, name), Spell(a.CounteredSpellId, data), Name(a.Caster, data, name), Spell(a.SpellId, data)),
        _ => null,
    };

    /// <summary>
    /// Sums the damage per damage type group, skipping types that dealt none, and returns the
    /// total together with the groups' texts in group order.
    /// </summary>
    public static (int Amount, string Text) DamageParts(IReadOnlyList<DamageEntry> damages, INwnBridgeData data)
    {
        // A sorted dictionary makes the groups come out in ascending group number, not in the
        // order the damage types occur.
        var byGroup = new SortedDictionary<int, int>();
        var total = 0;
        for (var i = 0; i < damages.Count; i++)
        {
            // Entries without damage or with a null amount add nothing and create no group.
            if (!damages[i].HasDamage || damages[i].Damage is not { } amount) continue;
            // The list index is the damagetypes row. A cell that does not parse puts the damage
            // into group 0. For example, 5 damage at index 0 and 3 at index 1, both in group 0,
            // give one group of 8 and a total of 8.
            var group = int.TryParse(data.TwoDA("damagetypes", i, "DamageTypeGroup"), out var g) ? g : 0;
            byGroup[group] = byGroup.GetValueOrDefault(group) + amount;
            total += amount;
        }
        // Each group's template gets its summed amount, then is trimmed so that joining with
        // single spaces leaves no doubled gaps.
        var text = byGroup.Select(kv => GroupText(data, kv.Key).Replace("<CUSTOM0>", kv.Value.ToString()).Trim());
        return (total, string.Join(" ", text));
    }

    /// <summary>
    /// Falls back to "&lt;CUSTOM0&gt; " plus the group's Label when the FeedbackStrref cell is not
    /// a number or its text is empty, so callers can always substitute the amount.
    /// </summary>
    static string GroupText(INwnBridgeData data, int group) =>
        uint.TryParse(data.TwoDA("damagetypegroups", group, "FeedbackStrref"), out var strRef) && data.Text(strRef, 0) is { Length: > 0 } text
            ? text
            : "<CUSTOM0> " + data.TwoDA("damagetypegroups", group, "Label");

    /// <summary>Bitmask of the damage type that contributed most. 0 when nothing damaged or the type is outside 3 to 11.</summary>
    public static int MainType(IReadOnlyList<DamageEntry> damages)
    {
        // Starts at -1 so that a list with no damage returns 0 below.
        var main = -1;
        var bestDamage = 0;
        for (var i = 0; i < damages.Count; i++)
        {
            // Strict greater-than keeps the earliest index when two types deal the same damage.
            if (damages[i].HasDamage && damages[i].Damage is { } amount && amount > bestDamage)
            {
                bestDamage = amount;
                main = i;
            }
        }
        // For example, index 5 winning gives 1 << 5 = 32, while index 2, 12 or the untouched -1
        // gives 0.
        return main is >= 3 and < 12 ? 1 << main : 0;
    }

    /// <summary>
    /// Indexed by SaveSpecificType. A talk-table reference of 0 means the English fallback is used
    /// directly. Entry 0 is never read, because SaveLine requires a type above 0.
    /// </summary>
    static readonly (uint, string)[] SaveTypeNames =
    [
        (0, ""), (5157, "Mind Affecting"), (879, "Poison"), (1006, "Disease"), (804, "Fear"), (2202, "Sonic"), (1027, "Acid"), (1028, "Fire"),
        (8114, "Electricity"), (0, "Positive"), (6620, "Negative"), (5154, "Death"), (1029, "Cold"), (5155, "Divine"), (5563, "Traps"),
        (2295, "Spells"), (265, "Good"), (266, "Evil"), (4943, "Law"), (4944, "Chaos"), (5161, "Paralysis"),
    ];

    /// <summary>
    /// For tags 125 to 146 the payload's Target property is read by reflection, and the tag's
    /// offset picks the string: tag 130 uses FirstImmunity + 5. A payload without a uint Target
    /// falls through to the type switch below.
    /// </summary>
    public static string? Feedback(NwnTagged payload, INwnBridgeData data, Func<uint, string> name)
    {
        // Feedback tags 125 to 146 are immunity messages, numbered on from FirstImmunity.
        if (payload.Tag is >= 125 and <= 146 && payload.Value.GetType().GetProperty("Target")?.GetValue(payload.Value) is uint immune)
            return Custom(FirstImmunity + (uint)(payload.Tag - 125), data, Name(immune, data, name));

        return (payload.Value, payload.Tag) switch
        {
            (FeedbackCombatDamageImmunity a, _) => Custom(ImmunityAbsorbs, data, Name(a.Target, data, name),
                a.AbsorbedAmount.ToString(), TypeNames(a.DamageFlags, data)),
            (FeedbackCombatDamageResistance a, _) => Custom(ResistanceAbsorbs, data, Name(a.Target, data, name), a.AbsorbedAmount.ToString()),
            (FeedbackCombatDamageResistanceRemaining a, _) => Custom(ResistanceRemaining, data, Name(a.Target, data, name),
                a.AbsorbedAmount.ToString(), a.RemainingAmount.ToString()),
            (FeedbackCombatDamageReduction a, _) => Custom(ReductionAbsorbs, data, Name(a.Target, data, name), a.AbsorbedAmount.ToString()),
            (FeedbackCombatDamageReductionRemaining a, _) => Custom(ReductionRemaining, data, Name(a.Target, data, name),
                a.AbsorbedAmount.ToString(), a.RemainingAmount.ToString()),
            (FeedbackCombatSpellImmunity a, _) => Custom(ImmuneTo, data, Name(a.Target, data, name),
                uint.TryParse(data.TwoDA("spells", a.SpellId, "Name"), out var spell) ? Plain(spell, data) : ""),
            (FeedbackCombatSpellLevelAbsorption a, _) => Custom(LevelAbsorbs, data, Name(a.Target, data, name), a.AbsorbedSpellLevels.ToString()),
            (FeedbackCombatSpellLevelAbsorptionRemaining a, _) => Custom(LevelAbsorbsRemaining, data, Name(a.Target, data, name),
                a.AbsorbedSpellLevels.ToString(), a.RemainingSpellLevels.ToString()),
            (FeedbackCombatWeaponNotEffective, _) => Plain(NotEffective, data),
            (FeedbackCombatEpicDodgeAttackEvaded a, _) => Custom(EpicDodge, data, Name(a.Target, data, name)),
            (FeedbackCombatMassiveDamage a, _) => Custom(MassiveDamage, data, Name(a.Target, data, name)),
            (FeedbackDamageHealed a, _) => Custom(Healed, data, Name(a.Target, data, name), a.Amount.ToString()),
            (FeedbackExperienceGained a, _) => $"{Plain(XpGained, data)} {a.Experience}",
            (FeedbackExperienceLost a, _) => $"{Plain(XpLost, data)} {a.Experience}",
            _ => null,
        };
    }

    /// <summary>
    /// Checks bits 0 to 11 of the damage flags and names each set bit by its damage group with the
    /// amount placeholder removed. Distinct drops repeats when several types share a group. The
    /// leading space lets the result follow the absorbed amount directly, and no set bits give an
    /// empty string.
    /// </summary>
    static string TypeNames(int flags, INwnBridgeData data)
    {
        var names = new List<string>();
        for (var bit = 0; bit < 12; bit++)
            if ((flags & (1 << bit)) != 0 && int.TryParse(data.TwoDA("damagetypes", bit, "DamageTypeGroup"), out var group))
                names.Add(GroupText(data, group).Replace("<CUSTOM0>", "").Trim());
        return names.Count == 0 ? "" : " " + string.Join(" ", names.Distinct());
    }

    static string Damage(INwnBridgeData data, Func<uint, string> name, ClientSideMessageComplexDamage a)
    {
        // The damage text takes the form of the total followed by the per-group texts in
        // parentheses, for example "8 (" plus group text plus ")".
        var (total, text) = DamageParts(a.Damages, data);
        return Custom(Damages, data, Name(a.Effector, data, name), Name(a.Target, data, name), $"{total} ({text})");
    }

    static string SaveLine(ClientSideMessageSavingThrow a, INwnBridgeData data, Func<uint, string> name)
    {
        var against = "";
        // Types outside 1 to the table's last index add no "vs." part.
        if (a.SaveSpecificType > 0 && a.SaveSpecificType < SaveTypeNames.Length)
        {
            var (strRef, fallback) = SaveTypeNames[a.SaveSpecificType];
            // An empty talk-table text also falls back to the English name.
            against = " vs. " + (strRef != 0 && Plain(strRef, data) is { Length: > 0 } text ? text : fallback);
        }
        // Save types other than 1, 2 and 3 give an empty name, though a "vs." part can still
        // follow.
        var type = a.SaveType switch
        {
            1 => Plain(Fortitude, data),
            2 => Plain(Reflex, data),
            3 => Plain(Will, data),
            _ => "",
        } + against;
        var total = a.DieRoll + a.Modifier;
        // A natural 20 always succeeds. A natural 1 fails unless AutoFailOn1 is explicitly false,
        // so a null flag counts as automatic failure. Otherwise the total must reach the DC: a
        // roll of 1 with modifier 15 against DC 10 fails when the flag is null and succeeds (16 >=
        // 10) when it is false.
        var success = a.DieRoll == 20 || (!(a.DieRoll == 1 && a.AutoFailOn1 != false) && total >= a.DifficultyClass);
        var (sign, amount) = Modifier(a.Modifier);
        var line = Custom(Save, data, Name(a.Target, data, name), type, Plain(success ? Success : Failure, data),
            a.DieRoll.ToString(), sign, amount, total.ToString(), a.DifficultyClass.ToString());
        // The feat name prefixes the line only when a feat is present, its FEAT cell parses and
        // its text is not empty.
        if (a.HasFeat && a.Feat is { } feat && uint.TryParse(data.TwoDA("feat", feat, "FEAT"), out var featRef)
            && Plain(featRef, data) is { Length: > 0 } featName)
            return featName + " : " + line;
        return line;
    }

    static string Attack_(string prefix, uint attacker, uint target, int roll, int mod, int result, byte? threat, byte? concealment,
        INwnBridgeData data, Func<uint, string> name)
    {
        var (sign, amount) = Modifier(mod);
        // Worked example: threat roll 18 with modifier -2 reads "18 - 2 = 16" inside the threat
        // string.
        var threatText = threat is { } t ? Custom(ThreatRoll, data, $"{t} {sign} {amount} = {t + mod}") : "";
        var line = Custom(Attack, data, Name(attacker, data, name), Name(target, data, name), Result(result, concealment, data),
            roll.ToString(), sign, amount, (roll + mod).ToString(), threatText);
        // The prefix is joined with " : ", the same separator SaveLine uses for feat names.
        return prefix.Length > 0 ? prefix + " : " + line : line;
    }

    /// <summary>
    /// A null concealment prints as 0 in the concealed and miss-chance strings.
    /// </summary>
    static string Result(int result, byte? concealment, INwnBridgeData data) => result switch
    {
        ResultHit => Plain(Hit, data),
        ResultParried => Plain(Parried, data),
        ResultCritical or ResultDevastating => Plain(CriticalHit, data),
        ResultResisted => Plain(Resisted, data),
        ResultAutomatic => Plain(AutomaticHit, data),
        ResultConcealed => Custom(TargetConcealed, data, concealment.GetValueOrDefault().ToString()),
        ResultMissChance => Custom(MissChance, data, concealment.GetValueOrDefault().ToString()),
        _ => Plain(Miss, data),
    };

    /// <summary>
    /// Always passes 0 as the second argument to the text lookup.
    /// </summary>
    static string Plain(uint strRef, INwnBridgeData data) => data.Text(strRef, 0);

    /// <summary>
    /// Replaces &lt;CUSTOM0&gt;, &lt;CUSTOM1&gt; and so on with the arguments in order. Extra
    /// arguments with no matching placeholder are ignored, and placeholders without an argument
    /// stay in the text.
    /// </summary>
    static string Custom(uint strRef, INwnBridgeData data, params string[] custom)
    {
        var text = Plain(strRef, data);
        for (var i = 0; i < custom.Length; i++)
            text = text.Replace($"<CUSTOM{i}>", custom[i]);
        return text;
    }

    /// <summary>
    /// Splits a modifier into sign and magnitude: -3 gives ("-", "3"), and 0 gives ("+", "0").
    /// </summary>
    static (string Sign, string Amount) Modifier(int mod) => mod < 0 ? ("-", (-mod).ToString()) : ("+", mod.ToString());

    static string Name(uint id, INwnBridgeData data, Func<uint, string> name) =>
        name(id) is { Length: > 0 } text ? text : Plain(Someone, data);

    /// <summary>
    /// The id is cast to int for the spells lookup, and a Name cell that does not parse gives an
    /// empty string.
    /// </summary>
    static string Spell(uint id, INwnBridgeData data) =>
        uint.TryParse(data.TwoDA("spells", (int)id, "Name"), out var strRef) ? Plain(strRef, data) : "";
}
