using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class ServerInfoTests
{
    /// <summary>The description a joining player's portal asks for carries the names the portal reads; local
    /// characters are allowed only with a local vault.</summary>
    [Theory]
    [InlineData("local", true)]
    [InlineData("server", false)]
    public void TheServerInfoCarriesTheNamesThePortalReads(string vault, bool localCharacters)
    {
        using var server = new StandInServer($"--name Harbour --max-players 4 --vault {vault}");
        var root = JsonDocument.Parse(NotifyMessage.Read(new MessageReader(server.Game.ServerInfo())).Json).RootElement;
        Assert.Equal(("Harbour", 4, false, localCharacters),
            (root.GetProperty("name").GetString(), root.GetProperty("maxPlayers").GetInt32(),
             root.GetProperty("password").GetBoolean(), root.GetProperty("localCharacters").GetBoolean()));
    }
}
