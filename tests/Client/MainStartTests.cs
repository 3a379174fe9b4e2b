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
/// bridge handing <c>--password</c> to a remote server.</summary>
public sealed class MainStartTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("welledex-local").FullName;
    readonly GamePaths _paths;

    public MainStartTests()
    {
        var config = LocalConfig.Load(StandIn.Write(_root));
        _paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Says the Hello from <paramref name="switches"/> over a loopback pair, as the client does; the local
    /// game's answer: "welcome", or the refusal's reason.</summary>
    static string Answer(GameServer server, Dictionary<string, string> switches)
    {
        var (client, host) = LoopbackConnection.CreatePair();
        server.Accept(host);
        client.Send(Main.Hello(switches, "key-" + switches.Count).Write());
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
        return "";
    }

    [Fact]
    public void TheHelloCarriesTheLaunchSwitches()
    {
        var hello = Main.Hello(new Dictionary<string, string>
        {
            ["name"] = "Tam", ["character"] = "tamsin", ["dm"] = "true", ["dm-password"] = "master",
            ["portal-waypoint"] = "wp_gate", ["password"] = "sesame",
        }, "key-1");
        var back = HelloMessage.Read(new MessageReader(hello.Write()));
        Assert.Equal(("Tam", "tamsin", "key-1", true, "master", "wp_gate", "sesame", true),
            (back.PlayerName, back.CharacterResRef, back.PlayerKey, back.DM, back.DMPassword, back.PortalWaypoint,
                back.Password, back.AreaReadyHandshake));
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
        var switches = new Dictionary<string, string> { ["character"] = "", ["dm"] = "true", ["dm-password"] = "master" };
        var server = Main.LocalServer(switches, _paths, StandIn.Module, _ => { });

        Assert.Equal("welcome", Answer(server, switches));
        Assert.Contains("Invalid DM password.", Answer(server, new(switches) { ["name"] = "Mallory", ["dm-password"] = "guess" }));
    }

    [Fact]
    public void TheBridgeGivesTheRemoteServerThePassword()
    {
        using var remote = new NwnStandInServer(new NwnResManData(_paths), "sesame");
        var refused = Main.Bridge(remote.Address.ToString(), new Dictionary<string, string> { ["password"] = "open up" }, _paths);
        var bridge = Main.Bridge(remote.Address.ToString(), new Dictionary<string, string> { ["password"] = "sesame" }, _paths);
        foreach (var connection in new[] { refused, bridge })
            ((IConnection)connection).Send(new HelloMessage { PlayerName = "Tam" }.Write());

        var clock = Stopwatch.StartNew();
        bool welcomed = false;
        while ((!welcomed || refused.IsConnected) && clock.Elapsed.TotalSeconds < 10)
        {
            welcomed |= ((IConnection)bridge).TryReceive(out var m) && m[0] == (byte)MessageType.Welcome;
            ((IConnection)refused).TryReceive(out _);
            Thread.Sleep(1);
        }
        Assert.True(welcomed, bridge.FailureReason);
        Assert.Equal(NwnAuthResult.PasswordIncorrect, refused.Session.Rejection);
        bridge.Disconnect();
        refused.Disconnect();
    }
}
