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

/// <summary>The launch switches as <c>Main.StartGame</c> hands them on: <c>--dm-password</c> to the local game,
/// <c>--password</c> through the bridge to a remote server.</summary>
public sealed class LaunchSwitchTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("welledex-switches").FullName;
    readonly GamePaths _paths;

    public LaunchSwitchTests()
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
