/*
 * Tests Dungeon Master administration on a StandInServer started with a DM password. A DM boots a
 * player with a reason, and the "!shutdown" chat command takes effect only when the DM sends it.
 * Enter returns a player's object id, and Notice waits for a Notify of the given kind.
 */
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class AdministrationTests
{
    /// <summary>
    /// The reason is the string property "reason" in the notice's JSON body.
    /// </summary>
    static string Reason(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement.GetProperty("reason").GetString()!;

    [Fact]
    public void ADungeonMasterBootsAPlayerWithAReason()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        // The object id from Enter is the target of the boot action.
        uint booted = player.Enter();

        dm.Request("dm-action", JsonSerializer.Serialize(new { action = "boot", target = booted, reason = "Cheating." }));

        Assert.Equal("Cheating.", Reason(player.Notice("boot")));
        Assert.True(player.Dropped());
        // The DM also sees the booted player's object despawn, matched by its id.
        dm.Next(MessageType.Despawn, DespawnMessage.Read, d => d.ObjectId == booted);
    }

    [Fact]
    public void AShutdownRequestEndsTheLoopAndBootsThePlayers()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        player.Enter();

        player.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = "!shutdown" }.Write());
        // The player's own "!shutdown" must not stop the server.
        Assert.False(server.Stopped(1));
        dm.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = "!shutdown" }.Write());

        Assert.True(server.Stopped());
        Assert.Equal("The server is shutting down.", Reason(player.Notice("boot")));
        Assert.True(player.Dropped());
    }
}
