using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Skills;

/// <summary>
/// A skill-check outcome.
/// </summary>
public readonly record struct SkillRoll(int Skill, int Roll, bool Take20, int Bonus,
    int Dc, bool Success)
{
    /// <summary>The check total: the roll (20 on a take 20) plus the bonus.</summary>
    public int Total => (Take20 ? 20 : Roll) + Bonus;

    /// <summary>How far the total cleared (or missed) the DC.</summary>
    public int Margin => Total - Dc;
}
