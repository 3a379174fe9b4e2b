using System;
using WelleDex.Net.Nwn.Session;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Everything <see cref="NwnBridgeConnection"/> needs to play on a server: where it is,
/// who you are, and a few optional hooks.
///
/// <para>The server address is a WebSocket URL.</para>
/// </summary>
public sealed record NwnBridgeOptions(Uri Server, NwnCdKey Key, string Password = "")
{
    /// <summary>
    /// Connect string for the server. A <see cref="Uri"/> rather than a
    /// <see cref="string"/>, so the shape is right in the type.
    /// </summary>
    public Uri Server { get; init; } = Server;

    /// <summary>
    /// Tap the connection to a capture. Null = off.
    /// </summary>
    public string? RecordTo { get; init; }

    /// <summary>Diagnostics sink; defaults to silence.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// The transport factory. Defaults to <see cref="NwnWebSocketTransport.Connect"/>;
    /// tests substitute another transport here and nothing else changes.
    /// </summary>
    public Func<Uri, INwnTransport> Connect { get; init; } = NwnWebSocketTransport.Connect;
}
