using WelleDex.Net;

namespace WelleDex.Game;

/// <summary>Launch options not carried by the gamefiles.</summary>
public sealed class ServerOptions
{
    /// <summary>First area's resource name.</summary>
    public string? StartArea;
    /// <summary>The player character.</summary>
    public string? DefaultCharacter;
    /// <summary>Enables the developer commands.</summary>
    public bool DevCommands;
    /// <summary>Lets each connection choose between characters.</summary>
    public bool CharacterSelection;
    public int DefaultAppearance = -1;
    /// <summary>The server's vault; see <see cref="VaultMode"/>.</summary>
    public VaultMode Vault = VaultMode.None;
    /// <summary>
    /// The only switch that starts on; every other flag here starts off until set.
    /// </summary>
    public bool AllowCharacterCreation = true;
    public bool ServeContent;
    public int MaxPlayers;
    public float ExportInterval;
    public bool AllowPlayerPausing;
    public bool EnforceLegalCharacters;
    public bool MaxHitPointsPerLevel;
    public string? DMPassword;
    public bool SaveGames;
    public string? ModulePath;
    public string? LoadOnLogin;
    /// <summary>Human-readable server name shown in the client's server browser.</summary>
    public string ServerName = "";
}
