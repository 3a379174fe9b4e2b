namespace WelleDex.Game.Rules;

/// <summary>
/// One feat bonus to a skill: the skill, the feat, the bonus and the conditions it hangs on.
/// </summary>
public sealed class SkillFeat
{
    public int Skill;
    public int Feat;
    public int Modifier;
    public int FocusFeat;
    public float ClassLevelMod;
    public int AreaFlagsRequired;
    public int AreaFlagsForbidden;
    /// <summary>
    /// 0 applies at any time, 1 by day only, 2 by night only.
    /// </summary>
    public int DayOrNight;
    public bool BypassArmorCheckPenalty;
    public int KeyAbilityMask;
    public string Classes = "";

    /// <summary>
    /// A shallow copy, but every field is a value or a string, so the copy shares nothing mutable.
    /// </summary>
    public SkillFeat Copy() => (SkillFeat)MemberwiseClone();
}
