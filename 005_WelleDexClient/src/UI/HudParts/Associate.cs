namespace WelleDex.Client.UI.HudParts;

/// <summary>
/// What a party member is to its master, as the party list's "associate" number gives it; 0 is a
/// member in its own right.
/// </summary>
public enum Associate
{
    None = 0,
    Henchman = 1,
    Companion = 2,
    Familiar = 3,
    SummonedCreature = 4,
    Domination = 5,
}
