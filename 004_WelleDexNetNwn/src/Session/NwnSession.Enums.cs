namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Login result codes returned by the server.
/// </summary>
public enum NwnAuthResult : byte
{
    /// <summary>
    /// Only Ok means success. A byte cast from the wire may hold a value that is not listed here.
    /// </summary>
    Ok = 0,
    Unknown = 1,
    ServerVersionMismatch = 2,
    PasswordIncorrect = 3,
    ServerNotMultiplayer = 4,
    ServerFull = 5,
    PlayerNameInUse = 6,
    ReplyTimeout = 7,
    PlayerNameRefused = 8,
    CdKeyInUse = 9,
    Banned = 10,
    ExpansionPackWrong = 11,
    CdKeyUnauthorized = 12,
    DmConnectionRefused = 13,
    AdminConnectionRefused = 14,
    LanguageVersionMismatch = 15,
    MasterServerCdKeyInUse = 16,
    MasterServerNotResponding = 17,
    DefaultPlayerNameMissing = 18,
    CryptoHandshakeFailed = 19,
}

/// <summary>
/// Player for clients; DungeonMaster for DM connections.
/// </summary>
public enum NwnConnectionType : byte
{
    /// <summary>
    /// Neither member is zero, so default(NwnConnectionType) is not a valid connection type.
    /// </summary>
    Player = 0x10,
    DungeonMaster = 0x20,
}

/// <summary>
/// High-level client session state.
/// </summary>
public enum NwnSessionState
{
    /// <summary>
    /// Connecting is the zero value, so a default-initialised state reads as Connecting.
    /// </summary>
    Connecting,
    LoggingIn,
    Ready,
    Failed,
}
