namespace WelleDex.Client.UI;

/// <summary>One nested choice: an NWN2 subradial entry, or a feat's choice item.</summary>
public sealed record SubChoice(int Id, string Name, string Icon, int TargetType);

/// <summary>
/// One feat on the radial, with its uses, targeting, master entry and nested choices.
/// A negative Max means the feat has unlimited uses.
/// </summary>
public sealed record FeatAbility(int Feat, string Name, string Icon, int Uses, int Max,
    int TargetType, bool Hostile, int Master, string MasterName, string MasterIcon,
    SubChoice[] Subs)
{
    /// <summary>
    /// A Max of zero counts as limited, so such a feat is ready only while Uses is above zero.
    /// </summary>
    public bool Unlimited => Max < 0;
    /// <summary>
    /// An unlimited feat is ready whatever Uses holds; a limited one needs at least one use left,
    /// so zero or negative Uses leaves it not ready.
    /// </summary>
    public bool Ready => Unlimited || Uses > 0;
}

/// <summary>
/// On/off switch such as Defensive Stance; the bar shows whether it is on.
/// </summary>
public sealed record ModeAbility(int Mode, string Name, string Icon, bool On, int Feat, bool Combat);

/// <summary>
/// One skill the owner can act with, with its rank, targeting and nested choices.
/// </summary>
public sealed record SkillAbility(int Skill, string Name, string Icon, int Rank,
    int TargetType, bool Hostile, SubChoice[] Subs);
