/*
 * Validates a character on the server and reports the first problem that a configured script does
 * not skip. Rule-step errors are turned into ElcFailure records, and the name, caster-ability,
 * item and custom failures are appended after them. Each failure is placed in a script run's event
 * context under FailureKey, and the NwnxFunc accessors read it back from the running event, so
 * they only see a failure while Validate is running the script. If no failure is left unskipped,
 * the enforcement options reset event scripts and conversation, and an after-event is signalled.
 * Options are kept per NwnxRegistry and are seeded from environment variables when first
 * requested.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using WelleDex.Game.Objects;
using WelleDex.Game.Progression;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// A single Enhanced Levelling check failure, independent of its source, as the <c>NWNX_ELC_*</c> script functions
/// report it.
/// </summary>
public sealed class ElcFailure
{
    /// <summary>
    /// Type and SubType hold ElcPlugin's Type* and Sub* constants.
    /// </summary>
    public int Type, SubType;
    /// <summary>The <c>dialog.tlk</c> reference shown to the player; <see cref="ElcPlugin.DefaultStrRef"/> when no more specific one applies.</summary>
    public int StrRef;
    /// <summary>
    /// The script sets this through SkipValidationFailure, and Validate then moves on to the next
    /// failure instead of returning this one.
    /// </summary>
    public bool Skipped;
    /// <summary>
    /// A value of -1 means the failure has no such detail. The skill, feat and spell accessors also
    /// report -1 whenever Type does not match, even if a value was copied in here.
    /// </summary>
    public int Level = -1, Skill = -1, Feat = -1, Spell = -1;
    /// <summary>
    /// The starting value is the same object id that FailureItem pushes when the current failure is
    /// not an item failure.
    /// </summary>
    public uint Item = 0x7F000000u;
    /// <summary>The human-readable explanation.</summary>
    public string Reason = "";
}

/// <summary>
/// NWNX_ELC - the server-side character validation. It validates a character and reports the first failure that
/// the ELC script does not skip.
/// </summary>
public static class ElcPlugin
{
    private const string P = "ELC";
    private const string FailureKey = "nwnx:elc:failure";

    /// <summary>
    /// FailureType pushes TypeNone when no failure is current.
    /// </summary>
    public const int TypeNone = 0, TypeCharacter = 1, TypeItem = 2, TypeSkill = 3, TypeFeat = 4, TypeSpell = 5, TypeCustom = 6;
    /// <summary>
    /// The numbering has gaps, so these values are not a dense range. StrRefFor sends any value it
    /// does not list to DefaultStrRef.
    /// </summary>
    public const int SubNone = 0, SubServerLevel = 1, SubLevelHack = 2, SubColoredName = 3, SubUnidentifiedItem = 4,
        SubMinEquipLevel = 5, SubNonPc = 6, SubDm = 7, SubNonPlayerRace = 8, SubNonPlayerClass = 9, SubClassLevel = 10,
        SubPrestige = 11, SubClassAlignment = 12, SubStartingAbility = 13, SubPointBuy = 14, SubCasterPrimaryStat = 15,
        SubTooManyHitPoints = 17, SubUnusableSkill = 18, SubNotEnoughSkillPoints = 19, SubClassSkillRanks = 20,
        SubCrossClassSkillRanks = 21, SubInvalidFeat = 23, SubFeatSpellLevel = 24, SubFeatBab = 25, SubFeatAbility = 26,
        SubFeatSkill = 27, SubFeatFeat = 28, SubTooManyFeats = 29, SubInvalidSpell = 36, SubSpellList = 47,
        SubSkillList = 48, SubFeatList = 49, SubNumMulticlass = 52;

    /// <summary>
    /// The dialog.tlk message reference for each sub-type.
    /// </summary>
    public static int StrRefFor(int subType) => subType switch
    {
        SubServerLevel => 57924,
        SubMinEquipLevel => 68521,
        SubNonPlayerRace => 66166,
        SubNonPlayerClass => 66167,
        SubTooManyHitPoints => 3109,
        SubUnusableSkill => 63815,
        SubNotEnoughSkillPoints => 66155,
        SubClassSkillRanks or SubCrossClassSkillRanks or SubSkillList => 66165,
        SubInvalidFeat or SubFeatList => 76383,
        SubFeatSpellLevel => 66176,
        SubFeatAbility => 66175,
        SubFeatSkill => 66183,
        SubFeatBab or SubFeatFeat => 66182,
        SubTooManyFeats => 66222,
        SubSpellList or SubInvalidSpell => 66499,
        _ => DefaultStrRef,
    };

    /// <summary>66168 - the notice shown when no more specific ELC message applies.</summary>
    public const int DefaultStrRef = 66168;

    /// <summary>
    /// Keyed on the world's NwnxRegistry, so each registry has its own Options, and the entry goes
    /// away with the registry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NwnxRegistry, Options> _state = new();

    /// <summary>
    /// These are the creature event script slots that Validate sets to "default" when
    /// EnforceDefaultEventScripts is on.
    /// </summary>
    private static readonly string[] CreatureScriptFields =
    {
        "ScriptHeartbeat", "ScriptOnNotice", "ScriptSpellAt", "ScriptAttacked", "ScriptDamaged", "ScriptDisturbed",
        "ScriptEndRound", "ScriptDialogue", "ScriptSpawn", "ScriptRested", "ScriptDeath", "ScriptUserDefine",
        "ScriptOnBlocked",
    };

    /// <summary>
    /// Field initialisers read the environment when an Options is constructed, so later changes to
    /// the environment do not reach an Options that already exists. SetELCScript and
    /// EnableCustomELCCheck overwrite the values afterwards.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// No environment variable sets these, so they start false. LoginItemAndNameChecks gates
        /// both the coloured-name check and ItemChecks.
        /// </summary>
        public bool ServerVault, LoginItemAndNameChecks;
        // Named for the NWNX_ELC_* environment variables; a toggle is on for "true", "1", "yes" or "on", in any case.
        private static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? "";
        /// <summary>
        /// An unset variable reads as "", which gives false. The value is trimmed and lower-cased,
        /// so " Yes " counts as on.
        /// </summary>
        private static bool Flag(string name)
            => Env(name).Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on";
        /// <summary>
        /// While this is empty, Validate runs no script and adds no custom failure, whatever
        /// CustomCheck says.
        /// </summary>
        public string Script = Env("NWNX_ELC_ELC_SCRIPT");
        public bool CustomCheck = Flag("NWNX_ELC_CUSTOM_ELC_CHECK");
        public bool EnforceDefaultEventScripts = Flag("NWNX_ELC_ENFORCE_DEFAULT_EVENT_SCRIPTS");
        public bool EnforceEmptyDialog = Flag("NWNX_ELC_ENFORCE_EMPTY_DIALOG_RESREF");
        public bool EnforceCasterPrimaryStat = Flag("NWNX_ELC_ENFORCE_CASTER_PRIMARY_STAT_IS_11");
    }

    /// <summary>
    /// GetValue creates the Options on the first request for a registry, so the environment is read
    /// at that moment and only once per registry.
    /// </summary>
    public static Options OptionsOf(World world) => _state.GetValue(world.System<NwnxRegistry>(), _ => new Options());

    /// <summary>
    /// Storing an empty name turns off the per-failure script runs.
    /// </summary>
    [NwnxFunc("ELC", "SetELCScript")] private static void SetScript(NwnxCall n) => OptionsOf(n.World).Script = n.PopString();
    /// <summary>
    /// Any nonzero argument enables the check, and 0 disables it.
    /// </summary>
    [NwnxFunc("ELC", "EnableCustomELCCheck")] private static void EnableCustom(NwnxCall n) => OptionsOf(n.World).CustomCheck = n.PopInt() != 0;

    // --- failure inspection by the script the ELC event ran ---------------------------------------------------

    private static ElcFailure? Current(NwnxCall n) => n.Host?.CurrentEvent.Values.GetValueOrDefault(FailureKey) as ElcFailure;

    /// <summary>
    /// Outside a validation script run there is no current failure, so this does nothing.
    /// </summary>
    [NwnxFunc("ELC", "SkipValidationFailure")] private static void Skip(NwnxCall n) { var f = Current(n); if (f != null) f.Skipped = true; }
    /// <summary>
    /// Each getter pushes a neutral default (TypeNone, SubNone, 0, -1 or the no-item id) when no
    /// failure is current.
    /// </summary>
    [NwnxFunc("ELC", "GetValidationFailureType")] private static void FailureType(NwnxCall n) => n.Push(Current(n)?.Type ?? TypeNone);
    [NwnxFunc("ELC", "GetValidationFailureSubType")] private static void FailureSubType(NwnxCall n) => n.Push(Current(n)?.SubType ?? SubNone);
    [NwnxFunc("ELC", "GetValidationFailureMessageStrRef")] private static void FailureStrRef(NwnxCall n) => n.Push(Current(n)?.StrRef ?? 0);
    /// <summary>
    /// Only positive values are stored. The argument is popped before the check, so the stack is
    /// consumed even when there is no current failure.
    /// </summary>
    [NwnxFunc("ELC", "SetValidationFailureMessageStrRef")] private static void SetFailureStrRef(NwnxCall n) { var s = n.PopInt(); if (s > 0 && Current(n) is { } f) f.StrRef = s; }
    [NwnxFunc("ELC", "GetValidationFailureItem")] private static void FailureItem(NwnxCall n) => n.PushObject(Current(n) is { Type: TypeItem } f ? f.Item : 0x7F000000u);
    /// <summary>
    /// Unlike skill, feat and spell, Level is reported for every failure type.
    /// </summary>
    [NwnxFunc("ELC", "GetValidationFailureLevel")] private static void FailureLevel(NwnxCall n) => n.Push(Current(n)?.Level ?? -1);
    [NwnxFunc("ELC", "GetValidationFailureSkillID")] private static void FailureSkill(NwnxCall n) => n.Push(Current(n) is { Type: TypeSkill } f ? f.Skill : -1);
    [NwnxFunc("ELC", "GetValidationFailureFeatID")] private static void FailureFeat(NwnxCall n) => n.Push(Current(n) is { Type: TypeFeat } f ? f.Feat : -1);
    [NwnxFunc("ELC", "GetValidationFailureSpellID")] private static void FailureSpell(NwnxCall n) => n.Push(Current(n) is { Type: TypeSpell } f ? f.Spell : -1);

    // --- validation -------------------------------------------------------------------------------------------

    /// <summary>Turns one step's rule error into the ELC failure ELC itself would report for it.</summary>
    public static ElcFailure FromRuleError(RuleError e)
    {
        (int type, int sub) = e.Code switch
        {
            "race" => (TypeCharacter, SubNonPlayerRace),
            "class" when e.Message.Contains("not available to players", StringComparison.OrdinalIgnoreCase) => (TypeCharacter, SubNonPlayerClass),
            "class" when e.Message.Contains("maximum level", StringComparison.OrdinalIgnoreCase) => (TypeCharacter, SubServerLevel),
            "class" when e.Message.Contains("prestige", StringComparison.OrdinalIgnoreCase) => (TypeCharacter, SubPrestige),
            "class" when e.Message.Contains("at most", StringComparison.OrdinalIgnoreCase) => (TypeCharacter, SubNumMulticlass),
            "class" when e.Message.Contains("maximum of", StringComparison.OrdinalIgnoreCase) => (TypeCharacter, SubClassLevel),
            "class" => (TypeCharacter, SubLevelHack),
            "history" => (TypeCharacter, SubLevelHack),
            "alignment" => (TypeCharacter, SubClassAlignment),
            "prereq" => (TypeCharacter, SubPrestige),
            "abilities" or "ability" => (TypeCharacter, e.Message.Contains("point", StringComparison.OrdinalIgnoreCase) ? SubPointBuy : SubStartingAbility),
            "hitpoints" => (TypeCharacter, SubTooManyHitPoints),
            "skills" when e.Message.Contains("level history", StringComparison.OrdinalIgnoreCase) => (TypeSkill, SubSkillList),
            "skills" when e.Message.Contains("point", StringComparison.OrdinalIgnoreCase) => (TypeSkill, SubNotEnoughSkillPoints),
            "skills" when e.Message.Contains("cross-class", StringComparison.OrdinalIgnoreCase) => (TypeSkill, SubCrossClassSkillRanks),
            "skills" when e.Message.Contains("rank", StringComparison.OrdinalIgnoreCase) => (TypeSkill, SubClassSkillRanks),
            "skills" => (TypeSkill, SubUnusableSkill),
            "feats" when e.Message.Contains("levelling", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubFeatList),
            "feats" when e.Message.Contains("too many", StringComparison.OrdinalIgnoreCase)
                      || e.Message.Contains("more feats", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubTooManyFeats),
            "feats" => (TypeFeat, SubInvalidFeat),
            "feat-prereq" when e.Message.Contains("base attack", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubFeatBab),
            "feat-prereq" when e.Message.Contains("ranks in", StringComparison.OrdinalIgnoreCase)
                               || e.Message.Contains("access to", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubFeatSkill),
            "feat-prereq" when e.Message.Contains("cast level", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubFeatSpellLevel),
            "feat-prereq" when e.Message.Contains("STR ", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("DEX ", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("CON ", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("INT ", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("WIS ", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("CHA ", StringComparison.OrdinalIgnoreCase) => (TypeFeat, SubFeatAbility),
            "feat-prereq" => (TypeFeat, SubFeatFeat),
            "spells" when e.Message.Contains("levelling", StringComparison.OrdinalIgnoreCase) => (TypeSpell, SubSpellList),
            "spells" => (TypeSpell, SubInvalidSpell),
            _ => (TypeCharacter, SubNone),
        };
        // The switch arms are tried in order, and the first matching phrase decides. For example,
        // a "skills" error reading "not enough skill points for cross-class ranks" matches "point"
        // first, giving SubNotEnoughSkillPoints and StrRef 66155, not SubCrossClassSkillRanks.
        // Level, Feat, Skill and Spell are copied whatever the type.
        return new ElcFailure { Type = type, SubType = sub, StrRef = StrRefFor(sub), Level = e.Level, Feat = e.Feat, Skill = e.Skill, Spell = e.Spell, Reason = e.Message };
    }

    /// <summary>The checks NWNXEE's login validation makes that no <see cref="RuleError"/> covers.</summary>
    private static IEnumerable<ElcFailure> CharacterChecks(World world, Creature pc, Options o)
    {
        // A name holding a colour code is rejected when the login name checks are on.
        string name = pc.Name.Resolve(world.Resources.Talk, 0);
        // The comparison is ordinal and case-sensitive on the resolved name, so any "<c" opening
        // tag or a "</c>" closing tag is enough to fail.
        if (o.LoginItemAndNameChecks && (name.Contains("<c", StringComparison.Ordinal) || name.Contains("</c>", StringComparison.Ordinal)))
            yield return new ElcFailure { Type = TypeCharacter, SubType = SubColoredName, StrRef = DefaultStrRef, Reason = "coloured name" };
        // A spellcaster's primary ability may not be below 11 when that is enforced.
        if (o.EnforceCasterPrimaryStat && pc.Classes.Count > 0)
        {
            // Only the first class entry is examined, using its classes.2da row.
            var classes = world.Resources.TwoDA("classes");
            int cls = pc.Classes[0].Class;
            // A negative result means the PrimaryAbil label did not resolve to an ability, and the
            // check is then skipped.
            int primary = NwRules.AbilityFromLabel(classes.Get(cls, "PrimaryAbil"));
            // For example, a class whose SpellCaster column is 1 fails when its primary ability
            // score is 10, while 11 passes. A missing column reads as 0, meaning not a caster.
            if (classes.GetInt(cls, "SpellCaster", 0) != 0 && primary >= 0 && pc.Abilities[primary] < 11)
                yield return new ElcFailure { Type = TypeCharacter, SubType = SubCasterPrimaryStat, StrRef = DefaultStrRef, Level = 1, Reason = "spellcaster primary ability below 11" };
        }
    }

    /// <summary>The two checks made on the character's equipped items.</summary>
    private static IEnumerable<ElcFailure> ItemChecks(World world, Creature pc)
    {
        // This yields nothing while the world's item-level restrictions are off, even if Validate
        // asked for item checks.
        if (!world.ItemLevelRestrictions) yield break;
        // Once per item, as Equipment may list an item under more than one slot.
        foreach (var item in pc.Equipment.Values.Distinct())
        {
            // The unidentified case wins, so each item gives at most one failure. The level check
            // only runs on identified items.
            if (!item.Identified) yield return new ElcFailure { Type = TypeItem, SubType = SubUnidentifiedItem, StrRef = DefaultStrRef, Item = item.Id, Reason = "unidentified equipped item" };
            else if (!world.CanEquipByLevel(pc, item)) yield return new ElcFailure { Type = TypeItem, SubType = SubMinEquipLevel, StrRef = StrRefFor(SubMinEquipLevel), Item = item.Id, Reason = "equipped item above the character's level" };
        }
    }

    /// <summary>
    /// Validates one character. Returns the first failure the ELC script did not skip, or null once the enforcement
    /// options have been applied; returns null without checking when the before-event is skipped.
    /// </summary>
    /// <param name="errors">The active rule steps' findings.</param>
    public static ElcFailure? Validate(World world, Creature pc, IEnumerable<RuleError> errors)
    {
        var o = OptionsOf(world);
        // If Item1 of the signal result is true, the before-event was skipped. Validate then
        // returns at once, with no checks, no enforcement and no after-event.
        if (EventsPlugin.Signal(world, "NWNX_ON_ELC_VALIDATE_CHARACTER_BEFORE", pc).Item1) return null;
        // The concatenation order (rule errors, name and caster checks, then items, then custom)
        // decides which failure is reported first. ToList runs the lazy checks now, before any
        // script sees a failure.
        var failures = errors.Select(FromRuleError)
            .Concat(CharacterChecks(world, pc, o))
            .ToList();
        if (o.LoginItemAndNameChecks) failures.AddRange(ItemChecks(world, pc));
        // This failure is added last, so the script still runs once even when there are no other
        // failures or all of them are skipped. It is returned unless the script skips it.
        if (o.CustomCheck && o.Script.Length > 0) failures.Add(new ElcFailure { Type = TypeCustom, SubType = ElcPlugin.SubNone, StrRef = DefaultStrRef, Reason = "custom check" });

        // The loop returns on the first failure that is not skipped, so later failures never reach
        // the script.
        foreach (var f in failures)
        {
            // The script runs once per failure with that failure raised; a failure it skips lets the next be examined.
            if (o.Script.Length > 0 && world.Scripts != null)
                world.Scripts.Run(o.Script, pc.Id, new EventContext().Set(FailureKey, f));
            // Without a script, or when world.Scripts is null, nothing sets Skipped, so the first
            // collected failure is returned.
            if (!f.Skipped) return f;
        }
        // Every creature event script is reset to "default".
        if (o.EnforceDefaultEventScripts)
            foreach (string script in CreatureScriptFields) pc.Scripts[script] = "default";
        // The character's conversation is cleared.
        if (o.EnforceEmptyDialog) pc.Conversation = "";
        // The after-event is reached only when there were no failures or all were skipped, and its
        // result is ignored.
        EventsPlugin.Signal(world, "NWNX_ON_ELC_VALIDATE_CHARACTER_AFTER", pc);
        return null;
    }
}
