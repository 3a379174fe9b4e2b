namespace WelleDex.Game.Rules;

/// <summary>
/// The good–evil axis as CreatureRules.GoodEvil reads a creature's 0–100 score: the script
/// alignment constants, 1 neutral, 4 good, 5 evil.
/// </summary>
public static class GoodEvilScale
{
    public const int Neutral = 1;
    public const int Good = 4;
    public const int Evil = 5;
}
