/*
 * Holds the helpers shared by the bridge tests and tests login, play, recording and failures
 * against an NwnStandInServer over a WebSocket. Client wraps an NwnBridgeConnection: Until drains
 * received messages into Seen until a condition holds, and All and First decode Seen by its first
 * byte, so each lookup scans the full history. Bridge builds a connection with the fixed Key and
 * the Install read here, optionally recording to a file. Refused pumps a connection that is
 * expected to fail until it drops, then disconnects it, so failure reasons and rejections can be
 * checked. The static Install is built once and is also read by the other test files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Net;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Net.Nwn.Session;
using WelleDex.Stubs;
using WelleDex.Stubs.NwnServer;

namespace WelleDex.Tests.Bridge;

/// <summary>The bridge as the client's session uses it, an <see cref="IConnection"/>, playing the stand-in remote
/// server over a WebSocket on 127.0.0.1.</summary>
public partial class BridgeTests
{
    /// <summary>
    /// Every bridge built by Bridge presents this same key.
    /// </summary>
    static readonly NwnCdKey Key = new("PUBKEY01", "private part");

    /// <summary>A client session's view of the bridge: what it sent back so far, read as the client reads.</summary>
    sealed class Client(NwnBridgeConnection bridge)
    {
        /// <summary>
        /// Holds every message received so far, in arrival order. It is never cleared, so waits and
        /// lookups see the whole history.
        /// </summary>
        public readonly List<byte[]> Seen = [];

        /// <summary>
        /// The cast is needed because the bridge's Send and TryReceive are reached through
        /// IConnection.
        /// </summary>
        public void Send(byte[] message) => ((IConnection)bridge).Send(message);

        /// <summary>Reads until <paramref name="done"/> holds; fails after ten seconds or once the connection
        /// has failed.</summary>
        public void Until(Func<bool> done)
        {
            // The clock starts on each call, so every wait gets its own ten seconds.
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // After a message arrives the loop checks done again at once, without sleeping, so
                // a burst of messages is drained quickly.
                if (((IConnection)bridge).TryReceive(out var message)) { Seen.Add(message); continue; }
                // A dropped connection fails the wait at once, without waiting out the clock. The
                // message lists the failure reason and any session decode errors, and a null
                // Session gives an empty list.
                if (!bridge.IsConnected || clock.Elapsed.TotalSeconds > 10)
                    Assert.Fail($"still waiting; failure: {bridge.FailureReason}; " +
                        string.Join("; ", bridge.Session?.DecodeErrors.Select(e => e.Error) ?? []));
                // The loop sleeps only when nothing was waiting.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// The first byte of each message holds its MessageType. Matching messages are decoded anew
        /// on every call.
        /// </summary>
        public List<T> All<T>(MessageType type, Func<MessageReader, T> read) =>
            [.. Seen.Where(m => m[0] == (byte)type).Select(m => read(new MessageReader(m)))];

        public T First<T>(MessageType type, Func<MessageReader, T> read)
        {
            // Returns the earliest message of that type, waiting first until one has come.
            Until(() => Seen.Any(m => m[0] == (byte)type));
            return All(type, read)[0];
        }
    }

    /// <summary>The stand-in install (written by <c>stubs</c>) that the remote stand-in and the bridge both read.</summary>
    internal static readonly GamePaths Install = Paths(LocalConfig.Load(StandIn.Write(Path.Combine(AppContext.BaseDirectory, "standin-install"))));

    /// <summary>
    /// Copies the config's game, user and language roots into GamePaths.
    /// </summary>
    static GamePaths Paths(LocalConfig config) => new(config.GameRoot, config.UserRoot, config.Language);

    /// <summary>
    /// RecordTo is passed through unchanged; the full login test gives it a path and reads the
    /// recording back afterwards.
    /// </summary>
    static NwnBridgeConnection Bridge(Uri server, string password, string? recordTo = null) =>
        new(new NwnBridgeOptions(server, Key, password) { RecordTo = recordTo }, new NwnResManData(Install));

    /// <summary>Pumps a bridge that has said hello until its session has failed, as a client waiting for its
    /// Welcome would, then disconnects it.</summary>
    static NwnBridgeConnection Refused(NwnBridgeConnection bridge)
    {
        // Loops while still connected, for at most ten seconds, and sleeps only when nothing was
        // received.
        var clock = Stopwatch.StartNew();
        while (bridge.IsConnected && clock.Elapsed.TotalSeconds < 10)
            if (!((IConnection)bridge).TryReceive(out _)) Thread.Sleep(5);
        // Disconnects whether or not the session failed in time. It returns the same bridge so its
        // Session or FailureReason can be read straight away.
        bridge.Disconnect();
        return bridge;
    }

    /// <summary>
    /// Takes at most four bytes, so a frame shorter than four bytes gives a shorter string and not
    /// an exception.
    /// </summary>
    static string Head(byte[] frame) => Encoding.ASCII.GetString(frame, 0, Math.Min(4, frame.Length));

    [Fact]
    public void PlaysARemoteServerThroughTheBridge()
    {
        // This server requires the password "sesame".
        using var server = new NwnStandInServer(new NwnResManData(Install), "sesame");
        // The recording goes to a fresh temporary directory so runs cannot read each other's
        // files.
        var recording = Path.Combine(Directory.CreateTempSubdirectory("welledex-bridge").FullName, "session.jsonl.gz");

        // The wrong password is tried first, on its own bridge; its session must end with
        // PasswordIncorrect.
        var refused = Bridge(server.Address, "open up");
        refused.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        Assert.Equal(NwnAuthResult.PasswordIncorrect, Refused(refused).Session.Rejection);

        // The second bridge uses the right password and records the session.
        var bridge = Bridge(server.Address, "sesame", recording);
        var client = new Client(bridge);
        client.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        Assert.Equal("Stand-in", client.First(MessageType.Welcome, WelcomeMessage.Read).ModuleName);
        var characters = client.First(MessageType.CharacterList, CharacterListMessage.Read).Characters;
        Assert.Equal(["Tamsin Reed", "Orrin Vale"], characters.Select(c => c.Name));
        Assert.Equal("Fighter 3", characters[0].Classes);
        // The bridge counts as joined once the character list has arrived, before any character is
        // chosen.
        Assert.True(bridge.Joined);

        client.Send(new CharacterChoiceMessage { File = "tamsin" }.Write());
        var area = client.First(MessageType.LoadArea, LoadAreaMessage.Read);
        // A 2 by 2 area has 4 tiles, width times height.
        Assert.Equal(("Square", 2, 2, 4), (area.Name, area.Width, area.Height, area.Tiles.Length));
        client.Send(new ClientRequestMessage { Kind = "area-ready", Json = $"{{\"token\":{area.LoadToken}}}" }.Write());
        client.Until(() => client.All(MessageType.Spawn, SpawnMessage.Read).Count == 3);
        // Spawns are keyed by name, so a duplicate name would make ToDictionary throw.
        var spawns = client.All(MessageType.Spawn, SpawnMessage.Read).ToDictionary(s => s.Name);
        var me = client.First(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId;
        Assert.Equal((me, ObjectKind.Creature, new Vector3(5, 5, 0)), (spawns["Tamsin Reed"].ObjectId, spawns["Tamsin Reed"].Kind, spawns["Tamsin Reed"].Position));
        Assert.Equal(ObjectKind.Creature, spawns["Guard"].Kind);
        Assert.Equal((ObjectKind.Placeable, new Vector3(15, 5, 0)), (spawns["Chest"].Kind, spawns["Chest"].Position));

        client.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = new(12, 8, 0) }.Write());
        // The move counts as done only when an Update puts the client's own creature exactly at
        // the target.
        client.Until(() => client.All(MessageType.Update, UpdateMessage.Read).Any(u => u.ObjectId == me && u.Position == new Vector3(12, 8, 0)));

        client.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = "Well met." }.Write());
        // Waits for the client's own line to come back before checking the other chat lines.
        client.Until(() => client.All(MessageType.Chat, ChatMessage.Read).Any(c => c.Text == "Well met."));
        var chat = client.All(MessageType.Chat, ChatMessage.Read);
        Assert.Contains(chat, c => c.Channel == ChatChannel.Server && c.Text == "Welcome to Square, Tamsin.");
        Assert.Contains(chat, c => c.Channel == ChatChannel.Talk && c.Speaker == me && c.Text == "Well met.");
        // Everything the session received must have decoded without error.
        Assert.Empty(bridge.Session.DecodeErrors);
        // The recording is read only after the session has been disconnected.
        bridge.Disconnect();

        // These checks go by raw frame heads and leading bytes in both directions. Sent tells one
        // direction from the other, and the first row must be a sent frame.
        var rows = NwnRecording.Read(recording).ToList();
        Assert.True(rows[0].Sent && Head(rows[0].Frame) == "GNHI");
        Assert.Contains(rows, r => !r.Sent && Head(r.Frame) == "BNVR");
        Assert.Contains(rows, r => r.Sent && Head(r.Frame) == "BNLR");
        Assert.Contains(rows, r => r.Sent && r.Frame[..3] is [(byte)'p', 6, 1]);
        Assert.Contains(rows, r => !r.Sent && r.Frame[..3] is [(byte)'P', 9, 1]);
    }

    /// <summary>A login the client can't finish: no password for a server that wants one (refused before it is
    /// sent), or a server of another build.</summary>
    [Theory]
    [InlineData("sesame", 37u, "the server needs a password")]
    [InlineData("", 36u, "8193.36.17")]
    public void ALoginTheClientCannotFinishFails(string serverPassword, uint patch, string failure)
    {
        // Each case builds a server with its own password and build. The first case wants "sesame"
        // while the client offers none. The second wants no password but runs patch 36, and the
        // failure text must carry that server's version.
        using var server = new NwnStandInServer(new NwnResManData(Install), serverPassword, version: new NwnVersion(8193, patch, 17));
        var bridge = Bridge(server.Address, "");
        bridge.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        Refused(bridge);
        // A substring check, so the failure reason may hold more text around the expected words.
        Assert.Contains(failure, bridge.FailureReason);
        // Joined must stay false when the login never finished.
        Assert.False(bridge.Joined);
    }

    [Fact]
    public void ACharacterTheServerLacksIsRefused()
    {
        using var server = new NwnStandInServer(new NwnResManData(Install));
        // The rest of this test runs after the character list, when a character may be chosen.
        var client = new Client(Bridge(server.Address, ""));
        client.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        client.First(MessageType.CharacterList, CharacterListMessage.Read);
        // "nobody" is not among the server's characters.
        client.Send(new CharacterChoiceMessage { File = "nobody" }.Write());
        client.Until(() => client.All(MessageType.Chat, ChatMessage.Read).Any(c => c.Text == "The server refused the character."));
        // A refused character must not start an area load.
        Assert.Empty(client.All(MessageType.LoadArea, LoadAreaMessage.Read));
    }

    [Fact]
    public void AServerThatClosesTheConnectionFailsIt()
    {
        // Binding port 0 makes the system pick a free port, which is read and then released for
        // the listener below.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            // Accepts one WebSocket, reads one frame (the bridge's first send), then closes
            // normally. The close description "shutting down" is what the bridge should report as
            // its failure reason.
            var socket = (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await socket.ReceiveAsync(new byte[1024], CancellationToken.None);
            await socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "shutting down", CancellationToken.None);
        });
        var bridge = Bridge(new Uri($"ws://127.0.0.1:{port}/"), "");
        bridge.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        Refused(bridge);
        Assert.Equal("shutting down", bridge.FailureReason);
    }

    [Fact]
    public void AServerThatIsNotThereFailsTheConnection()
    {
        // The port is picked and released, and nothing listens on it afterwards, so the connection
        // attempt fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var bridge = Bridge(new Uri($"ws://127.0.0.1:{port}/"), "");
        bridge.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        Refused(bridge);
        // Only the start of the reason is fixed; the rest may vary.
        Assert.StartsWith("connection failed", bridge.FailureReason);
    }
}
