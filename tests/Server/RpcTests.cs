/*
 * Tests the script-facing network features: an inbound RPC listener guarded by a bearer secret,
 * and the outbound HTTP client and webhook plugins called from compiled scripts. Settings reach
 * the plugins through a replaced environment lookup, installed during server set-up before any
 * player joins. Outbound calls are caught by OneRequest, a one-shot loopback web server whose
 * Received task yields the request line, the Host header and the body. Event scripts built by
 * Answered report the answer back to the player as chat, which Scripted.Told reads. Where a
 * feature is off, the tests check that nothing reaches the listener within half a second.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using WelleDex.Game;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;

namespace WelleDex.Tests.Server;

/// <summary>The script RPC listener and the outbound HTTP and webhook plugins, each only where its setting turns it
/// on, against listeners on 127.0.0.1. Settings go to the server's plugin registry, not the process.</summary>
public class RpcTests
{
    /// <summary>
    /// This secret is long enough for the listener to open; the theory below shows that a shorter
    /// one keeps it closed.
    /// </summary>
    const string Secret = "a-secret-of-some-length";

    /// <summary>Hands the server's plugins <paramref name="settings"/> in place of environment variables.</summary>
    static void Settings(GameServer game, params (string Name, string Value)[] settings) =>
        game.World.System<NwnxRegistry>().EnvironmentVariable = name => settings.FirstOrDefault(s => s.Name == name).Value;

    /// <summary>A port nothing listens on, below the range the system hands out for port 0 (from 32768 on Linux,
    /// 49152 on Windows), so that no listener of a test running beside this one is given it in the meantime.</summary>
    static int FreePort()
    {
        while (true)
        {
            // The upper bound of Next is exclusive, so ports run from 20000 to 32767.
            int port = Random.Shared.Next(20000, 32768);
            try
            {
                // Binding and then releasing the port shows it is free. A SocketException means it
                // is taken, and another port is drawn.
                var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                return port;
            }
            catch (SocketException) { }
        }
    }

    static async Task<(HttpStatusCode Status, string Body)> Post(int port, string path, string body, string secret = Secret)
    {
        // The 10-second timeout keeps a listener that never answers from stalling the test
        // indefinitely.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}{path}") { Content = new StringContent(body) };
        // The secret is sent as a bearer token in the Authorization header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        using var response = await http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnRpcRequestWithTheSecretRunsTheModulesHandlerAndAnswersWithItsResponse()
    {
        int port = FreePort();
        using var server = new StandInServer("", game => Settings(game, ("NWNX_OBRIZA_RPC_PORT", port.ToString()), ("NWNX_OBRIZA_RPC_SECRET", Secret)));
        using var player = server.Join("Tamsin");
        player.Enter();

        // The right secret runs the module's echo handler. A wrong secret gets 401. A handler name
        // that does not exist, including one with different case and a stray character, gets 404.
        Assert.Equal((HttpStatusCode.OK, "echo: ping"), await Post(port, "/rpc/echo", "ping"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(port, "/rpc/echo", "ping", "a-wrong-secret-of-length")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(port, "/rpc/missing", "ping")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(port, "/rpc/Echo!", "ping")).Status);
    }

    [Theory]
    [InlineData("")]
    [InlineData("too-short")]
    public async Task TheRpcListenerStaysClosedWithoutAPortOrWithAShortSecret(string secret)
    {
        int port = FreePort();
        // With an empty secret the port is left unset as well, so one case covers a missing port
        // and the other a short secret.
        using var server = new StandInServer("", game => Settings(game,
            ("NWNX_OBRIZA_RPC_PORT", secret.Length > 0 ? port.ToString() : ""), ("NWNX_OBRIZA_RPC_SECRET", secret)));
        using var player = server.Join("Tamsin");
        player.Enter();

        // Nothing listens on the port, so the connection itself fails instead of returning a
        // status.
        await Assert.ThrowsAsync<HttpRequestException>(() => Post(port, "/rpc/echo", "ping", secret));
    }

    /// <summary>A web server on 127.0.0.1 that answers one request with <paramref name="reply"/> and returns the
    /// request line, the Host header and the body it got.</summary>
    sealed class OneRequest : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly Task<(string Line, string Host, string Body)> Received;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public OneRequest(string reply)
        {
            // The listener starts before the accept task, so the port is bound and Port is valid
            // as soon as the constructor returns.
            _listener.Start();
            Received = Task.Run(async () =>
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // Latin1 maps each byte to one char, so the number of chars read for the body
                // equals the Content-Length in bytes.
                var reader = new StreamReader(stream, Encoding.Latin1);
                string line = await reader.ReadLineAsync() ?? "", host = "";
                int length = 0;
                // Headers are read up to the empty line that ends them.
                for (string? header; (header = await reader.ReadLineAsync()) is { Length: > 0 };)
                {
                    if (header.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = header[5..].Trim();
                    // The slices drop the header names, which are 5 and 15 characters long;
                    // int.Parse accepts the space left in front of the number.
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header[15..]);
                }
                var body = new char[length];
                // ReadBlockAsync reads until it has length chars or the stream ends. With no
                // Content-Length header the body is empty.
                await reader.ReadBlockAsync(body, 0, length);
                // An exact length and Connection: close let the client finish reading the reply.
                // The reply text is ASCII, so its Length is its byte count.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n{reply}"));
                return (line, host, new string(body));
            });
        }

        /// <summary>
        /// Stopping the listener frees the port whether or not a request came.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>An event script that tells the player the status of an answer and one more of the event's data.</summary>
    static string Answered(string tag) => $$"""
        NWNXPushString("STATUS"); NWNXCall("NWNX_Events", "GetEventData"); string status = NWNXPopString();
        NWNXPushString("{{tag}}"); NWNXCall("NWNX_Events", "GetEventData");
        SendMessageToPC(GetFirstPC(), "= " + status + " " + NWNXPopString());
        """;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AScriptsHttpRequestReachesTheServerItNamesOnlyWhereTheSettingTurnsItOn(bool enabled)
    {
        using var web = new OneRequest("thanks");
        // The script subscribes nx_answered to the success event, pushes the request's fields
        // (among them the listener's port, the path, the host and the body), and tells the player
        // the value that SendRequest returns.
        using var server = Scripted.Server("", [("nx_send", $$"""
            NWNXPushString("nx_answered"); NWNXPushString("NWNX_ON_HTTPCLIENT_SUCCESS"); NWNXCall("NWNX_Events", "SubscribeEvent");
            NWNXPushString(""); NWNXPushString(""); NWNXPushString(""); NWNXPushString(""); NWNXPushInt({{web.Port}});
            NWNXPushString(""); NWNXPushString(""); NWNXPushInt(0); NWNXPushString("hello"); NWNXPushInt(1);
            NWNXPushString("/greet"); NWNXPushString("http://127.0.0.1"); NWNXPushInt(1); NWNXPushString("greeting");
            NWNXCall("NWNX_HTTPClient", "SendRequest");
            Tell("request " + IntToString(NWNXPopInt()));
            """), ("nx_answered", Answered("RESPONSE"))], game => Settings(game, ("NWNX_HTTPCLIENT_ENABLE", enabled ? "1" : "")));
        using var player = server.Join("Tamsin");
        player.Enter();

        // SendRequest hands back 1 when the plugin is on and 0 when it is off.
        Assert.Equal(enabled ? "request 1" : "request 0", Scripted.Run(player, "nx_send"));

        if (!enabled)
        {
            // No connection within 500 ms shows that the request was never sent.
            Assert.False(web.Received.Wait(500));
            return;
        }
        // Received completes only once, so awaiting it twice reads the same result.
        Assert.Equal(("POST /greet HTTP/1.1", "hello"), ((await web.Received).Line, (await web.Received).Body));
        // The success event reports status 200 and the reply body.
        Assert.Equal("200 thanks", Scripted.Told(player));
    }

    [Fact]
    public async Task AScriptsWebhookIsPostedAsJsonAndItsAnswerRaisesTheSuccessEvent()
    {
        using var web = new OneRequest("ok");
        using var server = Scripted.Server("", [("nx_hook", """
            NWNXPushString("nx_answered"); NWNXPushString("NWNX_ON_WEBHOOK_SUCCESS"); NWNXCall("NWNX_Events", "SubscribeEvent");
            NWNXPushInt(1); NWNXPushString("Server"); NWNXPushString("A player joined."); NWNXPushString("/hooks/1");
            NWNXPushString("http://127.0.0.1"); NWNXCall("NWNX_WebHook", "SendWebHookHTTPS");
            """), ("nx_answered", Answered("PATH"))], game =>
        {
            Settings(game, ("NWNX_WEBHOOK_ENABLE", "1"));
            // A webhook always goes to port 443: this client carries it to the listener instead.
            NwnxHttp.SetClient(game.World.System<NwnxRegistry>(), new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (_, ct) =>
                {
                    // The callback ignores the endpoint the client asked for and always connects
                    // to the listener's port on loopback.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, web.Port, ct);
                    // ownsSocket lets the client close the socket by disposing the stream.
                    return new NetworkStream(socket, ownsSocket: true);
                },
            }));
        });
        using var player = server.Join("Tamsin");
        player.Enter();

        // The chat command is said instead of using Run, because this script tells nothing itself;
        // only the success event's script does.
        Scripted.Say(player, "/script nx_hook");

        var (line, host, body) = await web.Received;
        // The Host header keeps port 443 from the URL even though the connection went to the
        // listener.
        Assert.Equal(("POST /hooks/1 HTTP/1.1", "127.0.0.1:443"), (line, host));
        // The message and user name arguments arrive as a JSON body with text and username fields.
        Assert.Equal("""{"text":"A player joined.","username":"Server"}""", body);
        // The PATH event data gives back the path that was posted to.
        Assert.Equal("200 /hooks/1", Scripted.Told(player));
    }

    [Fact]
    public void AWebhookIsNotSentWhereTheSettingIsOff()
    {
        using var web = new OneRequest("ok");
        // Here the URL carries the listener's port and no client is replaced, so a webhook sent
        // despite the setting would reach the listener. Settings with no pairs leaves every
        // setting unset.
        using var server = Scripted.Server("", [("nx_hook", $$"""
            NWNXPushInt(1); NWNXPushString("Server"); NWNXPushString("A player joined."); NWNXPushString("/hooks/1");
            NWNXPushString("http://127.0.0.1:{{web.Port}}"); NWNXCall("NWNX_WebHook", "SendWebHookHTTPS");
            Tell("done");
            """)], game => Settings(game));
        using var player = server.Join("Tamsin");
        player.Enter();

        // Done shows that the script ran past the call.
        Assert.Equal("done", Scripted.Run(player, "nx_hook"));
        Assert.False(web.Received.Wait(500));
    }
}
