using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleDex.Game.Nwnx.Plugins;

// A minimal HTTP endpoint into WelleDex: a POST to /rpc/<name> runs the
// prefixed script with the body as its argument and answers with what the
// script returns.
public sealed class ObrizaRpc : IWorldSystem
{
    // A request line, each header line and the body all have caps that bound
    // what one connection can make the worker read, and workers are capped
    // too (semaphore in the listener): the remote is untrusted input.
    private const int MaxHeaderLines = 100;
    private const int MaxHeaderLine = 8192;  // caps each ReadLine (unterminated ones included)
    private const int MaxBody = 65536;
    private const int WorkerCount = 4;
    private const int Backlog = 32;
    private const ushort ResTypeNcs = 2010;
    private readonly World _world;
    private readonly Listener _l = new();
    public ObrizaRpc(World world) => _world = world;
    public int Port => (_l.Socket?.LocalEndpoint as IPEndPoint)?.Port ?? 0;  // the bound port, real even with config port 0
    public void Step(float dt)
    {
        // Step runs every tick but reads the settings once; a failed start is not retried.
        if (_l.Checked) return;
        _l.Checked = true;
        var nwnx = _world.System<NwnxRegistry>();
        var port = nwnx.EnvInt("NWNX_OBRIZA_RPC_PORT", 0);
        if (port <= 0) return;  // disabled, no warning
        // Only a dedicated server may open the port.
        if (!nwnx.AllowOutside)
        {
            nwnx.Log("[nwnx] Obriza: RPC listener not started: only a dedicated server may listen for RPC");
            return;
        }
        var secret = nwnx.Env("NWNX_OBRIZA_RPC_SECRET") ?? "";
        // This counts UTF-16 characters, not the UTF-8 bytes that are compared.
        if (secret.Length < 16)
        {
            nwnx.Log("[nwnx] Obriza: RPC listener not started: NWNX_OBRIZA_RPC_SECRET must be at least 16 characters");
            return;
        }
        _l.Prefix = nwnx.Env("NWNX_OBRIZA_RPC_SCRIPT_PREFIX") ?? "pw_rpc_";
        _l.Secret = Encoding.UTF8.GetBytes(secret);
        // Localhost by default: the secret is the whole access control.
        var bind = nwnx.Env("NWNX_OBRIZA_RPC_BIND") ?? "127.0.0.1";
        try
        {
            _l.Socket = new TcpListener(IPAddress.Parse(bind), port);
            _l.Socket.Start(Backlog);
        }
        catch (Exception e) when (e is SocketException or FormatException)
        {
            nwnx.Log($"[nwnx] Obriza: RPC listener cannot listen on {bind}:{port}: {e.Message}");
            _l.Socket = null;
            return;
        }
        nwnx.Log($"[nwnx] Obriza: RPC listener on {bind}:{Port}");
        Task.Run(AcceptLoop);
    }
    private async Task AcceptLoop()
    {
        // Stop clears Socket; a pending accept then throws and ends the loop.
        while (_l.Socket is { } listener)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { break; }
            // A slot per connection: a slow remote holds only its own worker.
            if (!_l.Workers.Wait(0)) { client.Dispose(); continue; }  // none free: drop the connection
            _ = Task.Run(async () =>
            {
                try { await Handle(client).ConfigureAwait(false); }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
                finally { client.Dispose(); _l.Workers.Release(); }
            });
        }
    }
    public void Stop()
    {
        _l.Socket?.Stop();
        _l.Socket = null;
    }
    // Reads a CRLF (or bare LF) terminated line, without the terminator.
    private static async Task<string?> ReadLine(Stream s, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            // Reading one byte at a time never consumes past the line end, so the body can be read
            // afterwards from the same stream.
            if (await s.ReadAsync(one, ct).ConfigureAwait(false) == 0) return null;
            if (one[0] == '\n') break;
            if (one[0] != '\r') bytes.Add(one[0]);
            // A line of 8192 bytes passes and 8193 fails; a '\r' is dropped wherever it appears,
            // not only before '\n'.
            if (bytes.Count > MaxHeaderLine) return null;
        }
        // Latin1 maps each byte to one char, so no byte sequence fails to decode.
        return Encoding.Latin1.GetString(bytes.ToArray());
    }
    private async Task Handle(TcpClient client)
    {
        // One deadline of two seconds for reading the whole request. A
        // connection that sends a hundred maximal header lines would
        // otherwise hold a worker for as long as it likes.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var stream = client.GetStream();
        var ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
        var requestLine = await ReadLine(stream, cts.Token).ConfigureAwait(false);
        if (requestLine is null) return;
        var parts = requestLine.Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; ; i++)
        {
            // After a hundred header lines with no blank line, the request gets 431.
            if (i >= MaxHeaderLines) { await Reply(stream, 431).ConfigureAwait(false); return; }
            var line = await ReadLine(stream, cts.Token).ConfigureAwait(false);
            if (line is null) return;
            if (line.Length == 0) break;
            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are ignored; a repeated header keeps
            // its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        var auth = headers.GetValueOrDefault("Authorization") ?? "";
        // 7 is the length of "Bearer ". An empty array never matches a secret of 16 or more
        // characters, since FixedTimeEquals fails on differing lengths.
        var given = auth.StartsWith(HttpBearerPrefix, StringComparison.Ordinal) ? Encoding.UTF8.GetBytes(auth[7..]) : [];  // scheme keeps its case
        if (!CryptographicOperations.FixedTimeEquals(given, _l.Secret))
        {
            Rejected(ip);
            await Reply(stream, 401).ConfigureAwait(false);
            return;
        }
        // The path is checked only after the secret, so an unauthorised caller gets 401 for every
        // path and learns nothing of the routes.
        if (parts.Length < 2 || parts[0] != "POST" || !parts[1].StartsWith(RpcPath, StringComparison.Ordinal))
        {
            await Reply(stream, 404).ConfigureAwait(false);
            return;
        }
        // Strips the five characters of "/rpc/": "/rpc/ping" gives "ping" and, with the default
        // prefix, the script "pw_rpc_ping".
        var name = parts[1][5..];
        var script = _l.Prefix + name;
        // [a-z0-9_]+: anything outside that cannot name a script.
        if (!NamePattern.IsMatch(name) || script.Length > 16)
        {
            await Reply(stream, 404).ConfigureAwait(false);
            return;
        }
        var body = await ReadBody(stream, headers, cts.Token).ConfigureAwait(false);
        if (body is null) { await Reply(stream, 413).ConfigureAwait(false); return; }
        // Resources and GameObjects belong to the world loop: Post and wait.
        // A job whose wait has been abandoned must not run afterwards.
        var done = new TaskCompletionSource<(int, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Exactly one side wins the exchange from 0. The world job wins with 2 and runs. The
        // worker wins with 1 and answers 504.
        var abandoned = 0;  // 0 waiting, 1 timed out, 2 ran: claim with an interlocked exchange
        _world.System<NwnxRegistry>().Post(() =>
        {
            if (Interlocked.CompareExchange(ref abandoned, 2, 0) != 0) return;  // the worker has returned
            if (_world.Scripts is null || !_world.IsRegistered(_world.Module))
                done.TrySetResult((503, ""));  // no module loaded yet
            else if (!_world.Resources.Contains(script, ResTypeNcs))
                done.TrySetResult((404, ""));
            else
            {
                var result = ObrizaPlugin.RunRpc(_world, script, Encoding.Latin1.GetString(body));
                done.TrySetResult(result is null ? (500, "") : (200, result));
            }
        });
        // This wait is separate from the two-second read deadline and also covers the queue before
        // the world loop.
        var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        // If the job already claimed 2, the worker's exchange fails and it waits for the real
        // result.
        if (finished != done.Task && Interlocked.CompareExchange(ref abandoned, 1, 0) == 0)
        {
            await Reply(stream, 504).ConfigureAwait(false);
            return;
        }
        // Otherwise the post is running (or has run) and will settle the task
        // on its own; awaiting it is bounded by that one tick.
        var (status, reply) = await done.Task.ConfigureAwait(false);
        await Reply(stream, status, reply).ConfigureAwait(false);
    }
    private static async Task<byte[]?> ReadBody(Stream s, Dictionary<string, string> headers, CancellationToken ct)
    {
        var body = new MemoryStream();
        if (headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            while (true)
            {
                var size = await ReadLine(s, ct).ConfigureAwait(false);
                // With HexNumber, "FFFFFFFF" parses to -1, hence the negative check; chunk
                // extensions after ';' are dropped.
                if (size is null || !int.TryParse(size.Split(';')[0].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var n) || n < 0) return null;
                // Consumes the blank line after the last chunk.
                if (n == 0) { await ReadLine(s, ct).ConfigureAwait(false); return body.ToArray(); }
                // The cap applies to the running total of all chunks; the long sum cannot
                // overflow.
                if (body.Length + n > MaxBody) return null;
                if (!await Copy(s, body, n, ct).ConfigureAwait(false)) return null;
                // Discards the CRLF that follows each chunk's data.
                await ReadLine(s, ct).ConfigureAwait(false);
            }
        }
        // A missing or unparsable Content-Length reads as an empty body.
        var length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var l) ? l : 0;
        if (length < 0 || length > MaxBody) return null;
        return await Copy(s, body, length, ct).ConfigureAwait(false) ? body.ToArray() : null;
    }
    private static async Task<bool> Copy(Stream s, MemoryStream into, int count, CancellationToken ct)
    {
        // The +1 keeps the buffer non-empty when count is 0; the loop is then skipped.
        var buffer = new byte[Math.Min(count, MaxHeaderLine) + 1];
        while (count > 0)
        {
            var read = await s.ReadAsync(buffer.AsMemory(0, Math.Min(count, buffer.Length)), ct).ConfigureAwait(false);
            if (read == 0) return false;
            into.Write(buffer, 0, read);
            count -= read;
        }
        return true;
    }
    private static async Task Reply(Stream s, int status, string body = "")
    {
        var text = status switch
        {
            200 => "OK",
            401 => "Unauthorized",
            404 => "Not Found",
            413 => "Payload Too Large",
            431 => "Request Header Fields Too Large",
            500 => "Internal Server Error",
            503 => "Service Unavailable",
            _ => "Gateway Timeout",
        };
        var payload = Encoding.Latin1.GetBytes(body);
        // Latin1 writes one byte per character, so Content-Length is the char count of the body.
        var head = $"HTTP/1.1 {status} {text}\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
        await s.WriteAsync(payload).ConfigureAwait(false);
    }
    private void Rejected(string ip)  // worker thread: shares a throttling state with other workers
    {
        lock (_l)
        {
            _l.RejectsSinceLog++;
            // The first refusal logs at once (MinValue). Later ones within ten seconds are only
            // counted and reported with the next logged refusal.
            if (DateTime.UtcNow - _l.LastRejectLog < TimeSpan.FromSeconds(10)) return;
            var n = _l.RejectsSinceLog;
            _l.RejectsSinceLog = 0;
            _l.LastRejectLog = DateTime.UtcNow;
            // The log belongs to the world thread: never touch it from here.
            var nwnx = _world.System<NwnxRegistry>();
            nwnx.Post(() => nwnx.Log($"[nwnx] Obriza: RPC request from {ip} refused (wrong or missing secret; {n} since the last report)"));
        }
    }
    private static readonly Regex NamePattern = new("^[a-z0-9_]+$", RegexOptions.CultureInvariant);
    private const string HttpBearerPrefix = "Bearer ";
    private const string RpcPath = "/rpc/";
    // State shared by Step, the accept loop and the worker tasks.
    public sealed class Listener
    {
        public bool Checked;                 // Step ran once: the settings have been read
        public TcpListener? Socket;
        public int RejectsSinceLog;
        public byte[] Secret = [];
        public string Prefix = "pw_rpc_";
        public readonly SemaphoreSlim Workers = new(WorkerCount);  // concurrently handled connections (world loop excluded)
        public DateTime LastRejectLog = DateTime.MinValue;
    }
}
