namespace WelleDex.Game.Combat;

/// <summary>
/// A weapon's combat stats: dice, critical range, wield style and the feats that apply to it.
/// </summary>
public sealed record WeaponStats()
{
    /// <summary>
    /// Wield codes: 5 is a bow, 6 a crossbow and 8 a double weapon. Any other code sets none of
    /// these flags.
    /// </summary>
    public bool IsCrossbow => Wield == 6;
    public bool IsBow => Wield == 5;
    public bool IsDouble => Wield == 8;

    public int BaseItem = -1;
    public int NumDice, Die = 0, CritThreat = 1, CritMult = 2;
    public int Type = 2, Size = 0, Wield = 0;
    public bool Ranged, Thrown, Creature, Unarmed;
    public int AmmoType, AmmoBaseItem = -1;
    public int Focus = -1, EpicFocus = -1, Spec = -1, EpicSpec = -1;
    public int ImprovedCritical = -1, Overwhelming = -1, Devastating = -1, OfChoice = -1;
    public float PreferredDistance = 1;
    public int[] ProficiencyFeats = [];

    public int FinesseSize = -1;

    public bool FinesseColumn;

    public bool Monk;
}
