namespace WelleDex.Game.Rules;

/// <summary>
/// One reason a character block is illegal.
/// </summary>
public readonly record struct RuleError(
    string Code,
    string Message,
    int Level = -1,
    int Feat = -1,
    int Skill = -1,
    int Spell = -1)
{
    /// <summary>
    /// Only Code and Message are shown; Level, Feat, Skill and Spell (-1 when unused) are left out.
    /// </summary>
    public override string ToString() => Code + ": " + Message;
}
