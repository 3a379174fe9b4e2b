namespace WelleDex.Game.Nwnx.Plugins;

using WelleDex.Game.Rules;

/// <summary>SkillRanks.* — the per-module skill/feat overrides, kept in the world's SkillFeatTable.
/// Indexes are positions among the rows for one skill, in the order the table hands them back; an
/// index out of range reports a row with a Feat of -1.</summary>
internal static class SkillRanksPlugin
{
    /// <summary>
    /// Lookups go through the call's world on every use; nothing is cached in this class.
    /// </summary>
    private const string P = "SkillRanks";

    private static SkillFeatTable Table(NwnxCall n) => SkillFeatTable.Of(n.World);

    /// <summary>Push a row's fields, last field first, so the caller pops them in declaration
    /// order.</summary>
    private static void PushFields(NwnxCall n, SkillFeat f)
    {
        n.Push(f.KeyAbilityMask);
        n.Push(f.BypassArmorCheckPenalty);
        n.Push(f.DayOrNight);
        n.Push(f.AreaFlagsForbidden);
        n.Push(f.AreaFlagsRequired);
        n.Push(f.ClassLevelMod);
        n.Push(f.Classes);
        n.Push(f.FocusFeat);
        n.Push(f.Modifier);
    }

    [NwnxFunc(P, "GetSkillFeatCountForSkill")]
    private static void Count(NwnxCall n) => n.Push(Table(n).ForSkill(n.PopInt()).Count);

    [NwnxFunc(P, "GetSkillFeatForSkillByIndex")]
    private static void ByIndex(NwnxCall n)
    {
        int skill = n.PopInt();
        int index = n.PopInt();
        IReadOnlyList<SkillFeat> rows = Table(n).ForSkill(skill);
        // An index out of range reports a fresh row for the skill with a Feat of -1.
        SkillFeat f = index >= 0 && index < rows.Count
            ? rows[index]
            : new SkillFeat { Skill = skill, Feat = -1 };
        PushFields(n, f);
        // Feat goes on last, above the fields, so the caller pops it before Modifier.
        n.Push(f.Feat);
    }

    [NwnxFunc(P, "GetSkillFeat")]
    private static void Get(NwnxCall n)
    {
        int skill = n.PopInt();
        int feat = n.PopInt();
        NwnxCall c = n;
        SkillFeat? f = Table(n).Find(skill, feat);
        // A missing row reports the fields of a fresh row for that skill and feat.
        PushFields(c, f ?? new SkillFeat { Skill = skill, Feat = feat });
    }

    [NwnxFunc(P, "SetSkillFeat")]
    private static void Set(NwnxCall n)
    {
        // Arguments come off in field declaration order, Skill and Feat first, then the same order
        // in which a caller pops what PushFields left.
        var f = new SkillFeat
        {
            Skill = n.PopInt(),
            Feat = n.PopInt(),
            Modifier = n.PopInt(),
            FocusFeat = n.PopInt(),
            Classes = n.PopString(),
            ClassLevelMod = n.PopFloat(),
            AreaFlagsRequired = n.PopInt(),
            AreaFlagsForbidden = n.PopInt(),
            DayOrNight = n.PopInt(),
            BypassArmorCheckPenalty = n.PopInt() != 0,
            KeyAbilityMask = n.PopInt(),
        };
        // The replace flag is the last argument, after KeyAbilityMask.
        bool replace = n.PopInt() != 0;
        // A class mask that names no class (no '1' in it) is stored as the empty string.
        if (f.Classes.IndexOf('1') < 0)
        {
            f.Classes = "";
        }
        // The check comes after every pop, so a rejected call still takes its whole argument list
        // off the stack.
        if (f.Skill < 0 || f.Feat < 0)
        {
            // A negative skill or feat has no row to set.
            return;
        }
        Table(n).Set(f, replace);
    }

    [NwnxFunc(P, "SetSkillFeatFocusModifier")]
    private static void FocusModifier(NwnxCall n)
    {
        int focusFeat = n.PopInt();
        bool replace = n.PopInt() != 0;
        Table(n).SetFocusModifier(focusFeat, replace);
    }

    [NwnxFunc(P, "GetBlindnessPenalty")]
    private static void GetBlind(NwnxCall n) => n.Push(Table(n).BlindnessPenalty);

    [NwnxFunc(P, "SetBlindnessPenalty")]
    private static void SetBlind(NwnxCall n) => Table(n).BlindnessPenalty = n.PopInt();

    [NwnxFunc(P, "GetAreaModifier")]
    private static void GetArea(NwnxCall n)
    {
        uint areaId = n.PopObjectId();
        int skill = n.PopInt();
        n.Push(Table(n).AreaModifier(areaId, skill));
    }

    [NwnxFunc(P, "SetAreaModifier")]
    private static void SetArea(NwnxCall n)
    {
        // All three arguments are popped before the area check, so a non-area object is ignored
        // without leaving arguments behind.
        var o = n.PopObject();
        int skill = n.PopInt();
        int modifier = n.PopInt();
        if (o is Areas.Area)
        {
            Table(n).SetAreaModifier(o.Id, skill, modifier);
        }
    }
}
