using System.Collections.Concurrent;
using System.Diagnostics;
using LiteNetLib;
using LiteNetLib.Utils;

namespace WelleDex.Net;

/// <summary>
/// One peer of a LiteNetLib connection, seen as the engine's.
/// <para>
/// Every message goes over the <see cref="DeliveryMethod.ReliableOrdered"/> channel, so all of them are ordered.
/// </para>
/// </summary>
public sealed class NetConnection : IConnection
{
    private readonly NetPeer _peer;

    public NetConnection(NetPeer peer) => _peer = peer;

    public int Id => _peer.Id;
    public bool IsConnected => !Closed && _peer.ConnectionState == ConnectionState.Connected;
    public void Send(byte[] message, bool reliable = true) =>
        _peer.Send(message, DeliveryMethod.ReliableOrdered);
    public bool TryReceive(out byte[] message) => Inbox.TryDequeue(out message!);
    public void Disconnect()
    {
        // Closed is set before the peer is told. From then on the server's receive handler drops
        // anything still arriving from this peer.
        Closed = true;
        _peer.Disconnect();
    }
    public string Address => _peer.Address.ToString();

    internal bool Closed;
    /// <summary>
    /// Filled by the server's receive handler and drained through TryReceive.
    /// </summary>
    internal readonly ConcurrentQueue<byte[]> Inbox = new();
}

/// <summary>
/// The server's half of the transport.
/// </summary>
public sealed class NetServerHost : IDisposable
{
    public const string ConnectionKey = "welledex/handshake/1";

    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _manager;
    private readonly Dictionary<int, NetConnection> _connections = new();

    public event Action<NetConnection>? Connected;

    /// <summary>The largest message a peer may send before it is disconnected.</summary>
    public int MaxMessageBytes { get; init; } = 16 * 1024 * 1024;
    /// <summary>How many messages one peer may have waiting unread before the server decides it is abusive and disconnects it.</summary>
    public int MaxQueuedMessages { get; init; } = 4096;
    /// <summary>How many peers may be connected at once; 0 for no limit. Past it a connection is refused at the door.</summary>
    public int MaxConnections { get; init; }

    public NetServerHost(int port, NetworkVersion? version = null)
    {
        version ??= NetworkVersion.Current;
        if (!version.Valid) throw new InvalidOperationException(
            "Missing or invalid WelleDex network build identity. Rebuild the engine.");

        _manager = new NetManager(_listener) { AutoRecycle = true, DisconnectTimeout = 15000 };

        // Both refusals carry this server's version so the client can word its refusal. At
        // capacity, a client of the same build finds no mismatch and reports a plain refusal. A
        // different build gets the mismatch explanation.
        _listener.ConnectionRequestEvent += request =>
        {
            // Reject at the handshake rather than accept and then drop: a refused connection never becomes a
            // peer, so a server at capacity does not have to carry one.
            if (MaxConnections > 0 && _manager.ConnectedPeersCount >= MaxConnections)
                request.Reject(version.Write());
            else if (NetworkVersion.TryRead(request.Data, out var theirs) && theirs.Mismatch(version) is null)
                request.Accept();
            else
                request.Reject(version.Write());
        };

        _listener.PeerConnectedEvent += peer =>
        {
            // The version goes out before anything else on the same ordered channel. The client
            // treats every packet before joining as this handshake, so nothing may be sent to the
            // peer ahead of it.
            peer.Send(version.Write(), DeliveryMethod.ReliableOrdered);
            var connection = new NetConnection(peer);
            // The connection is registered before Connected fires, so the receive handler already
            // finds it for anything that arrives.
            _connections[peer.Id] = connection;
            Connected?.Invoke(connection);
        };

        _listener.PeerDisconnectedEvent += (peer, _) =>
        {
            // Marking it closed makes IsConnected false for anyone still holding the connection.
            if (_connections.Remove(peer.Id, out var connection)) connection.Closed = true;
        };

        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            if (!_connections.TryGetValue(peer.Id, out var connection) || connection.Closed) return;
            // An oversized message or a full inbox ends the connection; no single message is
            // dropped while the peer stays connected.
            if (reader.AvailableBytes > MaxMessageBytes || connection.Inbox.Count >= MaxQueuedMessages)
            {
                connection.Disconnect();
                return;
            }
            // GetRemainingBytes copies the payload. This matters because AutoRecycle returns the
            // reader to its pool once this handler returns.
            connection.Inbox.Enqueue(reader.GetRemainingBytes());
        };

        if (!_manager.Start(port))
            throw new InvalidOperationException($"Cannot listen on UDP port {port}");
    }

    public int Port => _manager.LocalPort;
    public void Poll() => _manager.PollEvents();
    public void Dispose() => _manager.Stop();
}

/// <summary>
/// The client's half of the transport - the game's side.
/// <para>
/// Messages sent before the server has accepted the version handshake are queued and sent, in order, once it has.
/// A handshake that does not complete within ten seconds fails the connection.
/// </para>
/// </summary>
public sealed class NetClientConnection : IConnection, IConnectionStatus, IDisposable
{
    private readonly NetManager _manager;
    private readonly EventBasedNetListener _listener = new();
    private readonly ConcurrentQueue<byte[]> _inbox = new();
    private readonly Queue<byte[]> _pending = new();
    private NetPeer? _peer;
    private bool _ready;
    private bool _closed;
    public string? FailureReason { get; private set; }

    /// <summary>
    /// Connect to <paramref name="host"/>:<paramref name="port"/>.
    /// <para>
    /// This returns at once; watch <see cref="Joined"/> and <see cref="FailureReason"/> for the outcome. The
    /// handshake carries the caller's <see cref="NetworkVersion"/>, and the server's comes back on it, so a mismatch
    /// is refused with an explanation.
    /// </para>
    /// </summary>
    public NetClientConnection(string host, int port, NetworkVersion? version = null)
    {
        version ??= NetworkVersion.Current;
        if (!version.Valid) throw new InvalidOperationException(
            "Missing or invalid WelleDex network build identity. Rebuild the engine.");

        _manager = new NetManager(_listener) { AutoRecycle = true, DisconnectTimeout = 15000 };

        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            if (_closed) return;
            if (_ready)
            {
                // After the handshake every packet is an engine message.
                _inbox.Enqueue(reader.GetRemainingBytes());
                return;
            }

            // Before ready the only packet a server sends is its version, and it must never be handed to the
            // engine as a message.
            if (!NetworkVersion.TryRead(reader, out var theirs))
            {
                Fail("The server did not provide a supported version handshake. Update the server and client to the same WelleDex build.");
                peer.Disconnect();
            }
            else if (version.Mismatch(theirs) is { } reason)
            {
                Fail(reason);
                peer.Disconnect();
            }
            else
            {
                // Ready is set first and the queue is then flushed at once, in the order the
                // messages were queued.
                _ready = true;
                while (_pending.Count > 0) peer.Send(_pending.Dequeue(), DeliveryMethod.ReliableOrdered);
            }
        };

        _listener.PeerDisconnectedEvent += (_, info) =>
        {
            if (_closed) return;
            string reason;
            // Before joining, a rejection's extra data is read as the server's version. A readable
            // version yields the mismatch text, or a plain refusal when the versions agree, as
            // when the server is full.
            if (!_ready)
                reason = info.Reason == DisconnectReason.ConnectionRejected
                    ? (NetworkVersion.TryRead(info.AdditionalData, out var theirs) ? version.Mismatch(theirs) ?? "The server refused the connection." : "The server refused the version handshake. It may be an older WelleDex build. Update the server and client to the same build.")
                    : "The connection to the server was lost or timed out. Check the address and network, then reconnect.";
            else if (info.Reason == DisconnectReason.RemoteConnectionClose)
                reason = "The server closed the connection.";
            else
                reason = "The connection to the server was lost or timed out.";
            Fail(reason);
        };

        if (!_manager.Start()) throw new InvalidOperationException("Cannot start the UDP client.");

        _peer = _manager.Connect(host, port, version.Write());
    }

    /// <summary>Whether the handshake has been accepted, i.e. whether this end is now meant to act.</summary>
    public bool Joined => _ready;

    private void Fail(string reason)
    {
        FailureReason = reason;
        _closed = true;
        _pending.Clear();
        // Messages that arrived after joining stay readable once the connection has failed. Before
        // joining, nothing can have been queued for the engine.
        if (!_ready) _inbox.Clear();
    }

    public int Id => 0;
    public bool IsConnected => !_closed;
    public void Send(byte[] message, bool reliable = true)
    {
        if (_closed) return;
        // Queued in order until the handshake completes, rather than dropped, because a caller has no way to know
        // whether a message it sent too early arrived.
        if (_ready && _peer is { ConnectionState: ConnectionState.Connected } peer)
            peer.Send(message, DeliveryMethod.ReliableOrdered);
        else
            _pending.Enqueue(message);
    }
    public bool TryReceive(out byte[] message)
    {
        // Events, and with them the handshake and its timeout, only advance while TryReceive is
        // being called.
        _manager.PollEvents();

        // The ten-second limit is measured from construction; see _started.
        if (!_ready && !_closed && Stopwatch.GetElapsedTime(_started).TotalSeconds > 10)
        {
            Fail("The server did not complete the version handshake. Check the address and use the same WelleDex build as the server.");
            _manager.DisconnectAll();
        }
        return _inbox.TryDequeue(out message!);
    }
    public void Disconnect()
    {
        _closed = true;
        _pending.Clear();
        _inbox.Clear();
        _manager.DisconnectAll();
    }

    /// <summary>
    /// Taken when the object is constructed, which starts the handshake clock.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();

    public void Dispose()
    {
        Disconnect();
        _manager.Stop();
    }
}
