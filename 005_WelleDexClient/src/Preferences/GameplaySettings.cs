namespace WelleDex.Client.Preferences;

/// <summary>play mechanics: camera speeds and mode, pausing, loading hints, difficulty and party invites</summary>
public sealed class GameplaySettings
{
    /// <summary>mouselook speed (0.25..3 around 1)</summary>
    public float CameraSensitivity { get; set; } = 1f;
    /// <summary>keyboard camera speed (0.25..3 around 1)</summary>
    public float CameraKeySpeed { get; set; } = 1f;
    /// <summary>camera mode 0..2, 1 by default</summary>
    public int CameraMode { get; set; } = 1;

    public bool PauseInMenus { get; set; } = true;
    public bool PauseOnFocusLoss { get; set; } = true;
    public bool LoadingHints { get; set; } = true;
    /// <summary>1..4</summary>
    public int Difficulty { get; set; } = 1;
    public bool PartyInvitePopup { get; set; } = true;

    public bool CameraCollision { get; set; }
    public bool InvertY { get; set; }
    public bool AlwaysWalk { get; set; }

    internal void Normalize()
    {
        // Sensitivities are clamped to the nearest end, e.g. 5 becomes 3.
        CameraSensitivity = GameSettings.Clamp(CameraSensitivity, 0.25f, 3f);
        CameraKeySpeed = GameSettings.Clamp(CameraKeySpeed, 0.25f, 3f);
        // An out-of-range mode or difficulty resets to the default 1 rather than the nearest end,
        // e.g. Difficulty 5 becomes 1, not 4.
        if (CameraMode is < 0 or > 2) { CameraMode = 1; }
        if (Difficulty is < 1 or > 4) { Difficulty = 1; }
    }
}
