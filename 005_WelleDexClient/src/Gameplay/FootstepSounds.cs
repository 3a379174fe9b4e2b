using WelleDex.Content;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The footstep sound column a walked-on surface family points at.  An
/// unknown family gives an empty column, which the caller treats as "not a
/// walking surface".
/// </summary>
public static class FootstepSounds
{
    /// <summary>
    /// Only water splits by surface: surfaces 11 to 13 give Puddles. Family codes must match
    /// exactly, upper case.
    /// </summary>
    public static string Column(string family, int surface) => family switch
    {
        "DT" => "Dirt",
        "GR" => "Grass",
        "ST" => "Stone",
        "WD" => "Wood",
        "WT" => surface is >= 11 and <= 13 ? "Puddles" : "Water",
        "CP" => "Carpet",
        "MT" => "Metal",
        "LV" => "Leaves",
        "SD" => "Sand",
        "SW" => "Snow",
        _ => "",
    };
}
