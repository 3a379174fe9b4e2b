namespace WelleDex.Client.Preferences;

/// <summary>audio sliders per bus, amplitudes 0..1
/// SpatialBias balances positional against nonpositional sounds: 1 leaves both as authored</summary>
public sealed class AudioSettings
{
    /// <summary>sliders the menus offer (id = bus name, label)</summary>
    public static readonly (string Id, string Label)[] Buses = [
        ("Master", "Master"), ("Music", "Music"), ("Ambient", "Ambience"), ("Effects", "Sound effects"),
        ("Voice", "Voices"), ("Interface", "Interface")];

    public float Master { get; set; } = 0.9f;
    public float Music { get; set; } = 0.7f;
    public float Ambient { get; set; } = 0.8f;
    public float Effects { get; set; } = 0.9f;
    public float Voice { get; set; } = 1f;
    public float Interface { get; set; } = 0.7f;

    /// <summary>above 1 dims nonpositional sounds, below 1 dims positional ones (0.1..1.9)</summary>
    public float SpatialBias { get; set; } = 1f;

    /// <summary>true mutes when the game window loses focus (default keep playing)</summary>
    public bool MuteWhenUnfocused { get; set; }

    /// <summary>
    /// An unknown bus name reads as 1, so a bus without a slider plays unscaled.
    /// </summary>
    public float Get(string bus) => bus switch
    {
        "Master" => Master, "Music" => Music, "Ambient" => Ambient,
        "Effects" => Effects, "Voice" => Voice, "Interface" => Interface, _ => 1f,
    };

    public void Set(string bus, float v)
    {
        // The value is clamped before the name is matched, and an unknown name stores nothing.
        v = GameSettings.Clamp(v, 0f, 1f);
        switch (bus)
        {
            case "Master": Master = v; break;
            case "Music": Music = v; break;
            case "Ambient": Ambient = v; break;
            case "Effects": Effects = v; break;
            case "Voice": Voice = v; break;
            case "Interface": Interface = v; break;
        }
    }

    internal void Normalize()
    {
        // Reading each bus and writing it back clamps it to 0..1. Only buses listed in Buses are
        // covered.
        foreach (var (id, _) in Buses) { Set(id, Get(id)); }
        // With this range, 2 - SpatialBias also stays within 0.1..1.9, so neither side is fully
        // muted. For example, bias 1.4 gives positional 1 and nonpositional 0.6.
        SpatialBias = GameSettings.Clamp(SpatialBias, 0.1f, 1.9f);
    }

    /// <summary>extra gain multiplied onto a clip from its bus, always <=1 (only dims)</summary>
    public float SpatialGain(bool positional) => Math.Min(1f, positional ? SpatialBias : 2f - SpatialBias);
}
