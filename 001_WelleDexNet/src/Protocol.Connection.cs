using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;

namespace WelleDex.Net;

/// <summary>One endpoint of a message channel. The game code speaks only this.</summary>
public interface IConnection
{
    int Id { get; }
    bool IsConnected { get; }
    /// <summary>
    /// Connections without a network address keep this empty default.
    /// </summary>
    string Address => "";

    /// <summary>Unreliable sends suit snapshots, where later ones supersede earlier ones.</summary>
    void Send(byte[] message, bool reliable = true);
    bool TryReceive(out byte[] message);
    void Disconnect();
}

/// <summary>In-process IConnection - both ends in one process, for headless tests.</summary>
public sealed class LoopbackConnection : IConnection
{
    private readonly ConcurrentQueue<byte[]> _inbox = new();
    private LoopbackConnection? _peer;
    private static int _nextId;

    /// <summary>
    /// Interlocked keeps ids unique across threads. The first connection gets 1.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref _nextId);
    public bool IsConnected { get; private set; } = true;

    public static (LoopbackConnection A, LoopbackConnection B) CreatePair()
    {
        var a = new LoopbackConnection();
        var b = new LoopbackConnection();
        a._peer = b;
        b._peer = a;
        return (a, b);
    }

    public void Send(byte[] message, bool reliable = true)
    {
        // Messages sent when either end is disconnected are dropped silently. The reliable flag is
        // ignored, and every message is queued in send order.
        if (IsConnected && _peer is { IsConnected: true })
            _peer._inbox.Enqueue(message);
    }

    /// <summary>
    /// ConcurrentQueue lets the sending and the receiving thread differ.
    /// </summary>
    public bool TryReceive(out byte[] message) => _inbox.TryDequeue(out message!);

    public void Disconnect()
    {
        IsConnected = false;
        // Marking the peer too stops sends in both directions. Messages already queued can still
        // be received.
        if (_peer is not null) _peer.IsConnected = false;
    }
}

/// <summary>What a party member sees of the leader's map: the explored state and
/// the pins, as the leader last reported them.</summary>
public sealed record AreaMapNotice(
    [property: JsonPropertyName("area")] uint Area,
    [property: JsonPropertyName("explored")] string Explored,
    [property: JsonPropertyName("pins")] AreaMapPin[] Pins);

public sealed record AreaMapPin(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("x")] float X,
    [property: JsonPropertyName("y")] float Y,
    [property: JsonPropertyName("personal")] bool Personal);

public interface IConnectionStatus
{
    /// <summary>Set when the transport failed to start or the connection is refused, so
    /// the game can report it instead of waiting forever for a Welcome. Null until then.</summary>
    string? FailureReason { get; }
    /// <summary>True once the server has accepted the join.</summary>
    bool Joined { get; }
}
