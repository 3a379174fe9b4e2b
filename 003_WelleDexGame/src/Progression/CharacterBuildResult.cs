using WelleDex.Aurora.Formats;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

/// <summary>The .bic plus the plan that produced it and any rule errors.</summary>
public sealed record CharacterBuildResult(GffStruct? Bic, LevelPlan? Plan, List<RuleError> Errors)
{
    /// <summary>
    /// Both are required: no errors and a built Bic. Plan may still be null.
    /// </summary>
    public bool Ok => Errors.Count == 0 && Bic != null;
}
