using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Net.Nwn.Session;

namespace WelleDex.Stubs.NwnServer;

/// <summary>
/// Stands in for a remote game server of the protocol 004 speaks, which can't be had here: it listens on
/// 127.0.0.1, takes the WebSocket upgrade <see cref="NwnWebSocketTransport"/> asks for, and gives every client a
/// <see cref="NwnStandInSession"/> that answers its login and serves it a small world.
/// </summary>
public sealed class NwnStandInServer : IDisposable
{
    /// <summary>The key the WebSocket handshake hashes with the client's own (RFC 6455).</summary>
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private int _sessions;

    /// <param name="data">The game install the server reads, the one its clients read.</param>
    /// <param name="password">The game password players must give; empty lets anyone in.</param>
    /// <param name="port">The port to listen on; 0 takes a free one.</param>
    /// <param name="version">The build the server reports at the end of the login.</param>
    public NwnStandInServer(INwnBridgeData data, string password = "", int port = 0, NwnVersion? version = null)
    {
        Data = data;
        Password = password;
        Version = version ?? NwnVersion.Supported;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Accept();
    }

    public string Password { get; }
    public NwnVersion Version { get; }
    public string SessionName => "WelleDex stand-in";

    /// <summary>The game data the server writes its messages with.</summary>
    public INwnBridgeData Data { get; }

    /// <summary>What the server did, a line at a time; off when null.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Game time starts when the server does.</summary>
    public System.Diagnostics.Stopwatch Clock { get; } = System.Diagnostics.Stopwatch.StartNew();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public Uri Address => new($"ws://127.0.0.1:{Port}/");

    private async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Serve(client);
        }
    }

    /// <summary>One client: the upgrade, then its frames in turn, each answered with the frames its session
    /// returns.</summary>
    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var socket = await Upgrade(stream);
                if (socket is null) return;
                var session = new NwnStandInSession(this, Interlocked.Increment(ref _sessions));
                var buffer = new byte[64 * 1024];
                using var frame = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, _stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    frame.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var data = frame.ToArray();
                    frame.SetLength(0);
                    if (result.MessageType != WebSocketMessageType.Binary) continue;
                    foreach (var reply in session.Receive(data))
                        await socket.SendAsync(reply, WebSocketMessageType.Binary, endOfMessage: true, _stop.Token);
                }
                Log?.Invoke($"session {session.Id} closed");
            }
            catch (Exception e) when (e is IOException or WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                Log?.Invoke($"connection ended: {e.Message}");
            }
        }
    }

    /// <summary>Reads the client's HTTP upgrade request and answers it: a WebSocket for a request of the binary
    /// protocol (proto_flags=0x100), with permessage-deflate where the client offers it; 400 for anything else.</summary>
    private async Task<WebSocket?> Upgrade(NetworkStream stream)
    {
        var request = await ReadRequest(stream);
        if (request is null) return null;
        var lines = request.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var target = lines[0].Split(' ');
        var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        string query = target.Length > 1 && target[1].IndexOf('?') is var q and >= 0 ? target[1][(q + 1)..] : "";

        string? refusal =
            target[0] != "GET" || !headers.TryGetValue("Upgrade", out var upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                ? "not a WebSocket upgrade"
            : !headers.ContainsKey("Sec-WebSocket-Key") ? "no Sec-WebSocket-Key"
            : !query.Split('&').Contains("proto_flags=0x100") ? "only the binary protocol (proto_flags=0x100) is served"
            : null;
        if (refusal is not null)
        {
            Log?.Invoke($"upgrade refused: {refusal}");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 400 Bad Request\r\nContent-Length: {refusal.Length}\r\nConnection: close\r\n\r\n{refusal}"));
            return null;
        }

        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + HandshakeGuid)));
        bool deflate = headers.TryGetValue("Sec-WebSocket-Extensions", out var extensions) && extensions.Contains("permessage-deflate");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {accept}\r\n" + (deflate ? "Sec-WebSocket-Extensions: permessage-deflate\r\n" : "") + "\r\n"));
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
        {
            IsServer = true,
            DangerousDeflateOptions = deflate ? new WebSocketDeflateOptions() : null,
        });
    }

    /// <summary>The request head, up to its blank line; read a byte at a time so nothing after it is taken.
    /// Null when the client goes before finishing it, or sends more than a head holds.</summary>
    private static async Task<string?> ReadRequest(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16 * 1024)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
                return Encoding.ASCII.GetString(head.ToArray());
        }
        return null;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
