using System.Text.Json;
using WelleDex.Game.Persistence;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class LoginTests
{
    [Fact]
    public void APlayerWithThePasswordEntersTheAreaAndSeesWhatIsInIt()
    {
        using var server = new StandInServer("--password open-sesame");
        using var player = server.Join("Tamsin", password: "open-sesame");

        Assert.Equal("Stand-in", player.Next(MessageType.Welcome, WelcomeMessage.Read).ModuleName);
        var area = player.Next(MessageType.LoadArea, LoadAreaMessage.Read);
        // The area is "square", 2 by 2 tiles, with 4 tiles in all.
        Assert.Equal(("square", 2, 2, 4), (area.ResRef, area.Width, area.Height, area.Tiles.Length));
        uint self = player.Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId;
        var seen = player.Seen.Values;
        Assert.Contains(seen, s => s.ObjectId == self && s.Name == "Tamsin");
        Assert.Contains(seen, s => s.Tag == "guard" && s.Name == "Guard");
        Assert.Contains(seen, s => s.Tag == "door_shed");
        Assert.Contains(seen, s => s.Tag == "torch");
        Assert.Contains(seen, s => s.Tag == "to_cellar");
    }

    /// <summary>
    /// Each row gives the server switches, the name that joins and the text of the refusal.
    /// </summary>
    public static TheoryData<string, string, string> Refusals => new()
    {
        // switches, player name, what the refusal says
        { "--password open-sesame", "Tamsin", "Invalid password." },
        { "", "Mallory", "You have been banned from this server." },
        { "", "Novice", "This server takes characters of level 3 to 40." },
        { "--dm-password master", "Gamemaster", "Invalid DM password." },
        { "--max-players 1", "Tamsin", "The server is full." },
        { "--vault Server --character-selection", "Tamsin", "That player name is in use with a different key." },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ALogInIsRefusedForAWrongPasswordABanALevelOutOfRangeAFullServerOrATakenName(string switches, string name, string reason)
    {
        using var server = new StandInServer(switches, game =>
        {
            // The ban is stored in lower case yet refuses "Mallory", so the ban list is matched
            // without regard to case.
            game.Admin.BannedNames.Add("mallory");
            if (name == "Novice") { game.Admin.MinLevel = 3; game.Admin.MaxLevel = 40; }
            // The folder claim runs for every row, but only the vault and character-selection row
            // expects the name-in-use refusal; the other Tamsin rows fail for their own reasons
            // first.
            ServerVault.ClaimFolder(game.World, "Tamsin", "someone-else");
        });
        // For the full-server row, Corin joins and enters first, so the single slot is already
        // taken.
        if (switches.Contains("max-players")) server.Join("Corin").Enter();
        // Every row joins with "guess" as both passwords, which is wrong wherever a password is
        // set; only Gamemaster joins as a DM.
        using var player = server.Join(name, password: "guess", dm: name == "Gamemaster", dmPassword: "guess");

        // Password and ban refusals come as a "login-refused" notice with a reason field, and the
        // rest come as a server chat line.
        string said = reason.StartsWith("Invalid") || reason.StartsWith("You have been banned")
            ? JsonDocument.Parse(player.Notice("login-refused").Json).RootElement.GetProperty("reason").GetString()!
            : player.Chat(c => c.Channel == ChatChannel.Server).Text;
        Assert.Equal(reason, said);
        Assert.True(player.Dropped());
        // After the drop, no area load may arrive within 0.2 seconds.
        Assert.Null(player.TryNext(MessageType.LoadArea, LoadAreaMessage.Read, seconds: 0.2));
    }

    [Fact]
    public void ADungeonMasterLogsInWithTheDMPasswordAndSkipsThePlayerPassword()
    {
        using var server = new StandInServer("--password open-sesame --dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");

        uint avatar = dm.Enter();
        var state = JsonDocument.Parse(dm.Notice("dm-state").Json).RootElement;
        Assert.Equal(avatar, state.GetProperty("avatar").GetUInt32());
    }
}
