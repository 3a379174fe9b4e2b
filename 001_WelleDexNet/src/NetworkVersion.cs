using System.Reflection;
using LiteNetLib.Utils;

namespace WelleDex.Net;

/// <summary>
/// The identity two ends of a connection exchange in their handshake, so that two different builds refuse to talk
/// rather than misread each other's messages.
/// <para>
/// Both <see cref="Protocol"/> and <see cref="Build"/> are compared: <see cref="Protocol"/> is the engine's own
/// message format, kept by hand in <see cref="CurrentProtocol"/>, and <see cref="Build"/> is the build identity the
/// assembly carries in its metadata.
/// </para>
/// </summary>
public sealed record NetworkVersion(int Protocol, string Engine, string Build)
{
    /// <summary>
    /// The first field of every handshake; a payload that does not start with it is not this engine's.
    /// </summary>
    public const string HandshakeKey = "welledex/handshake/1";

    /// <summary>
    /// The engine's message format version.
    /// </summary>
    public const int CurrentProtocol = 3;

    /// <summary>
    /// This build's identity, read from the assembly's metadata.
    /// </summary>
    public static NetworkVersion Current { get; } = new(
        CurrentProtocol,
        Metadata("WelleDexVersion"),
        Metadata("WelleDexBuild"));

    /// <summary>
    /// A missing metadata key gives an empty string, which Valid rejects, so both hosts'
    /// constructors throw.
    /// </summary>
    private static string Metadata(string key) =>
        typeof(NetworkVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>
    /// Whether this is a real identity rather than an empty or malformed one.
    /// </summary>
    public bool Valid => Protocol > 0 && Engine.Length is > 0 and <= 32 && Build.Length == 64 &&
        Build.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Build is cut to its first 12 characters for display. Math.Min lets a shorter, invalid build,
    /// such as the empty one TryRead starts with, still display.
    /// </summary>
    public string Display => $"{Engine} (protocol {Protocol}, build {Build[..Math.Min(Build.Length, 12)]})";

    /// <summary>
    /// Why the versions do not match, or <c>null</c> if they do - the one place that decides both that they match
    /// and how a refusal is worded.
    /// </summary>
    public string? Mismatch(NetworkVersion server)
    {
        // Record equality compares Protocol, Engine and Build, so builds differing only in Engine
        // still mismatch. An invalid identity never matches, even itself.
        if (Valid && server.Valid && this == server) return null;
        // Only a protocol difference is worded as a protocol mismatch. Anything else, including an
        // invalid side, is called a build mismatch.
        return $"{(Protocol != server.Protocol ? "Network protocol mismatch." : "Engine build mismatch.")}\n" +
            $"Your client: {Display}\n" +
            $"Server: {server.Display}\n" +
            $"Install the same WelleDex build as the server, then reconnect.";
    }

    /// <summary>The handshake payload: the key, then the protocol, engine and build.</summary>
    internal NetDataWriter Write()
    {
        var data = new NetDataWriter();
        // The order key, protocol, engine, build must stay exactly as TryRead reads it.
        data.Put(HandshakeKey);
        data.Put(Protocol);
        data.Put(Engine);
        data.Put(Build);
        return data;
    }

    /// <summary>
    /// The handshake's expected shape: exactly the key, the protocol, the engine's version and the build identity.
    /// Anything else - a truncated write, a different product's payload, or a valid version followed by unknown
    /// bytes - is rejected.
    /// </summary>
    internal static bool TryRead(NetDataReader reader, out NetworkVersion version)
    {
        // On failure the caller gets this placeholder, which is never Valid.
        version = new NetworkVersion(0, "unknown", "");
        // The size cap is checked before any string is read, so an oversized payload is refused
        // without parsing.
        if (reader.AvailableBytes > 256) return false;
        if (!reader.TryGetString(out var key) || key != HandshakeKey) return false;
        if (!reader.TryGetInt(out var protocol) || !reader.TryGetString(out var engine) || !reader.TryGetString(out var build)) return false;
        // Trailing bytes fail the read even when the fields before them are good.
        if (reader.AvailableBytes != 0) return false;
        version = new NetworkVersion(protocol, engine, build);
        return version.Valid;
    }
}
