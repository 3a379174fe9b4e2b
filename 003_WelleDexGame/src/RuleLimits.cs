namespace WelleDex.Game;

/// <summary>Caps the game rules apply to bonuses and penalties.</summary>
public sealed class RuleLimits
{
    /// <summary>
    /// Instance fields rather than constants, so each world can hold its own limits.
    /// </summary>
    public int AbilityBonus = 12;
    public int AbilityPenalty = 30;
    public int AttackBonus = 20;
    public int DamageBonus = 100;
    public int SavingThrowBonus = 20;
    public int SkillBonus = 50;
    public int XPScale = -1;
}
