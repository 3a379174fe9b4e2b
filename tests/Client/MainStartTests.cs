/*
 * Tests Main's start-up helpers without an engine. Each test gets a fresh install written by
 * StandIn.Write into a temp directory that Dispose deletes. Answer joins a GameServer to a
 * LoopbackConnection pair, says Main.Hello and ticks the server by hand until a Welcome or a login
 * refusal arrives. The bridge test pumps two NwnBridgeConnections side by side against an
 * NwnStandInServer. The tour test feeds /script chat lines to a local server and watches the
 * Notify kinds each one brings.
 */
using System.Diagnostics;
using WelleDex.Aurora.Resources;
using WelleDex.Client;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Net.Nwn.Session;
using WelleDex.Stubs;
using WelleDex.Stubs.NwnServer;

namespace WelleDex.Tests.Client;

/// <summary>The engine-free half of Main.StartGame: the Hello from the launch switches, the local game's world and
/// server on a module, reached over a loopback pair as the client reaches it, with <c>--dm-password</c>, and the
/// bridge handing <c>--password</c> to a remote server; the scripts the <c>--capture-nui</c> and <c>--capture-fx</c>
/// tours run with <c>/script</c>.</summary>
public sealed class MainStartTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so tests cannot share an install.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("welledex-local").FullName;
    readonly GamePaths _paths;

    public MainStartTests()
    {
        var config = LocalConfig.Load(StandIn.Write(_root));
        _paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
    }

    /// <summary>
    /// Deletes recursively, the install and everything written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Says the Hello from <paramref name="switches"/> over a loopback pair, as the client does; the local
    /// game's answer: "welcome", or the refusal's reason.</summary>
    static string Answer(GameServer server, Dictionary<string, string> switches)
    {
        // The host end goes to the server and the client end is used to talk to it.
        var (client, host) = LoopbackConnection.CreatePair();
        server.Accept(host);
        // The player key follows the switch count. In the DM test the first call has three
        // switches and sends "key-3", and the second has four and sends "key-4".
        client.Send(Main.Hello(switches, "key-" + switches.Count).Write());
        // Runs at most 100 ticks of 1/30 s each, about 3.3 seconds of game time with no real
        // sleeping.
        for (int i = 0; i < 100; i++)
        {
            server.Tick(1f / 30);
            while (client.TryReceive(out var m))
            {
                var reader = new MessageReader(m);
                if (reader.Type == MessageType.Welcome) return "welcome";
                if (reader.Type == MessageType.Notify && NotifyMessage.Read(reader) is { Kind: "login-refused" } refused) return refused.Json;
            }
        }
        // An empty string means neither a Welcome nor a refusal came within the ticks.
        return "";
    }

    [Fact]
    public void TheHelloCarriesTheLaunchSwitches()
    {
        // Each switch maps to a Hello field, and "true" for dm sets DM. AreaReadyHandshake comes
        // out true though no switch names it.
        var hello = Main.Hello(new Dictionary<string, string>
        {
            ["name"] = "Tam", ["character"] = "tamsin", ["dm"] = "true", ["dm-password"] = "master",
            ["portal-waypoint"] = "wp_gate", ["password"] = "sesame",
        }, "key-1");
        var back = HelloMessage.Read(new MessageReader(hello.Write()));
        Assert.Equal(("Tam", "tamsin", "key-1", true, "master", "wp_gate", "sesame", true),
            (back.PlayerName, back.CharacterResRef, back.PlayerKey, back.DM, back.DMPassword, back.PortalWaypoint,
                back.Password, back.AreaReadyHandshake));
        // With no name switch the player name defaults to "Player".
        Assert.Equal("Player", Main.Hello(new Dictionary<string, string>(), "k").PlayerName);
    }

    [Fact]
    public void ALocalGameAnswersTheHelloWithAWelcome()
    {
        // The module by name (--module standin, or the stand-in config's module), found as the dedicated server finds it.
        var server = Main.LocalServer(new Dictionary<string, string> { ["character"] = "" }, _paths, StandIn.Module, _ => { });
        Assert.Equal("welcome", Answer(server, new() { ["name"] = "Tam" }));
    }

    [Fact]
    public void TheLocalGameLetsADungeonMasterInWithTheDMPasswordOnly()
    {
        // The same switches serve to build the server and to log in with.
        var switches = new Dictionary<string, string> { ["character"] = "", ["dm"] = "true", ["dm-password"] = "master" };
        var server = Main.LocalServer(switches, _paths, StandIn.Module, _ => { });

        Assert.Equal("welcome", Answer(server, switches));
        // The second login copies the switches and adds a name and a wrong DM password; the
        // refusal's JSON must give the reason.
        Assert.Contains("Invalid DM password.", Answer(server, new(switches) { ["name"] = "Mallory", ["dm-password"] = "guess" }));
    }

    [Fact]
    public void TheBridgeGivesTheRemoteServerThePassword()
    {
        using var remote = new NwnStandInServer(new NwnResManData(_paths), "sesame");
        // Main.Bridge takes the server address as a string and reads the password from the
        // switches.
        var refused = Main.Bridge(remote.Address.ToString(), new Dictionary<string, string> { ["password"] = "open up" }, _paths);
        var bridge = Main.Bridge(remote.Address.ToString(), new Dictionary<string, string> { ["password"] = "sesame" }, _paths);
        foreach (var connection in new[] { refused, bridge })
            ((IConnection)connection).Send(new HelloMessage { PlayerName = "Tam" }.Write());

        var clock = Stopwatch.StartNew();
        bool welcomed = false;
        // The loop keeps pumping both bridges until the good one is welcomed and the refused one
        // has dropped, or ten seconds pass. Pumping the refused bridge is what lets its session
        // reach the rejection.
        while ((!welcomed || refused.IsConnected) && clock.Elapsed.TotalSeconds < 10)
        {
            // The or-assignment keeps welcomed true once a Welcome has been seen, since each pass
            // reads one message.
            welcomed |= ((IConnection)bridge).TryReceive(out var m) && m[0] == (byte)MessageType.Welcome;
            ((IConnection)refused).TryReceive(out _);
            Thread.Sleep(1);
        }
        // The bridge's failure reason becomes the assertion message if no Welcome came.
        Assert.True(welcomed, bridge.FailureReason);
        Assert.Equal(NwnAuthResult.PasswordIncorrect, refused.Session.Rejection);
        bridge.Disconnect();
        refused.Disconnect();
    }

    [Fact]
    public void TheToursScriptsCompileAndRunInTheLocalGame()
    {
        // Walks up from the test output directory to the folder holding WelleDex.slnx, so the test
        // has to run inside the checkout.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "WelleDex.slnx"))) repo = repo.Parent!;

        var log = new List<string>();
        // Every log line from the server goes into log, which the assertions search.
        var server = Main.LocalServer(new Dictionary<string, string> { ["character"] = "tam" }, _paths, StandIn.Module, log.Add);
        // The repository's tests/scripts, joined to the local game's resources as StartGame joins them.
        server.World.Resources.Add(new DirectorySource(Path.Combine(repo.FullName, "tests", "scripts")));
        var (client, host) = LoopbackConnection.CreatePair();
        server.Accept(host);
        client.Send(new HelloMessage { PlayerName = "Tam", PlayerKey = "key-1" }.Write());
        var notices = new List<string>();
        // Each run clears the kinds from the last run, sends the line if there is one, ticks 30
        // times and records only the Notify kinds seen.
        void Run(string line)
        {
            notices.Clear();
            if (line.Length > 0) client.Send(new ChatSendMessage { Text = line }.Write());
            for (int i = 0; i < 30; i++)
            {
                server.Tick(1f / 30);
                while (client.TryReceive(out var m))
                    if (new MessageReader(m) is { Type: MessageType.Notify } reader) notices.Add(NotifyMessage.Read(reader).Kind);
            }
        }
        // The empty first run lets the login settle without sending a script.
        Run("");
        // Each script and a notice that shows it did its part, in the tours' order; midnight shows on the clock.
        foreach (var (script, notice) in new[] { ("nui_form", "nui-open"), ("fx_spawn", "vfx"), ("fx_rain", "weather"),
                     ("fx_snow", "weather"), ("fx_clear", "weather"), ("fx_fog", "area-fog"), ("fx_tile", "tile-light"),
                     ("fx_vt", "visual-transform"), ("fx_vtclear", "visual-transform-clear"), ("fx_beam", "beam"),
                     ("fx_hilite", "hilite-color"), ("fx_texture", "texture-override"), ("fx_textureoff", "texture-override"),
                     ("fx_anim", "object-animation"), ("fx_trap", "trap-detected"), ("fx_grass", "area-grass"),
                     ("fx_sky", "area-skybox"), ("fx_night", null), ("fx_light", "tile-light"), ("fx_audio", "area-audio"),
                     ("fx_lock", "camera-lock") })
        {
            Run("/script " + script);
            // A null notice skips the notice check; fx_night is checked through the clock below
            // instead.
            if (notice != null) Assert.True(notices.Contains(notice), $"{script}: {string.Join("; ", log)}");
        }
        // The hour is read once, after the last script, so scripts after fx_night must leave the
        // hour at 0.
        Assert.Equal(0, server.World.Clock.Hour);
        // A case-sensitive search of the log for "error".
        Assert.DoesNotContain(log, line => line.Contains("error"));
    }
}
