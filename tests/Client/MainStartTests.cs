using WelleDex.Aurora.Resources;
using WelleDex.Client;
using WelleDex.Content;
using WelleDex.Net;
using WelleDex.Stubs;

namespace WelleDex.Tests.Client;

/// <summary>The engine-free half of Main.StartGame: the Hello from the launch switches, and the local game's
/// world and server on a module, reached over a loopback pair as the client reaches it.</summary>
public class MainStartTests
{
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
        var root = Directory.CreateTempSubdirectory("welledex-local").FullName;
        try
        {
            var config = LocalConfig.Load(StandIn.Write(root));
            var paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
            var log = new List<string>();
            // The module by name (--module standin, or the stand-in config's module), found as the dedicated server finds it.
            var server = Main.LocalServer(new Dictionary<string, string> { ["character"] = "" }, paths, StandIn.Module, log.Add);
            var (client, host) = LoopbackConnection.CreatePair();
            server.Accept(host);
            client.Send(Main.Hello(new Dictionary<string, string> { ["name"] = "Tam" }, "key-1").Write());

            byte[]? welcome = null;
            for (int i = 0; i < 100 && welcome == null; i++)
            {
                server.Tick(1f / 30);
                while (client.TryReceive(out var m))
                    if (new MessageReader(m).Type == MessageType.Welcome) welcome = m;
            }
            Assert.NotNull(welcome);
        }
        finally { Directory.Delete(root, true); }
    }
}
