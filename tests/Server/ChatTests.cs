using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class ChatTests
{
    [Theory]
    [InlineData(ChatChannel.Talk)]
    [InlineData(ChatChannel.Shout)]
    [InlineData(ChatChannel.Party)]
    public void ALineOnAChannelReachesAnotherPlayerStandingNear(ChatChannel channel)
    {
        using var server = new StandInServer();
        using var speaker = server.Join("Tamsin");
        using var hearer = server.Join("Corin");
        uint self = speaker.Enter(), other = hearer.Enter();
        // Party chat only reaches party members, so the hearer is invited and accepts before the
        // line is sent.
        if (channel == ChatChannel.Party)
        {
            speaker.Request("party-invite", JsonSerializer.Serialize(new { other }));
            hearer.Notice("party-invitation");
            hearer.Request("party-answer", JsonSerializer.Serialize(new { from = self, answer = "accept" }));
            // The test waits for the party notice that lists two members, so the party exists
            // before anyone speaks.
            speaker.Next(MessageType.Notify, NotifyMessage.Read,
                n => n.Kind == "party" && JsonDocument.Parse(n.Json).RootElement.GetProperty("members").GetArrayLength() == 2);
        }

        speaker.Send(new ChatSendMessage { Channel = channel, Text = "Well met" }.Write());

        var line = hearer.Chat(c => c.Text == "Well met");
        Assert.Equal((self, channel, "Tamsin"), (line.Speaker, line.Channel, line.SpeakerName));
    }

    [Fact]
    public void APlayerMutedByADungeonMasterIsRefusedAndNotHeard()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint muted = player.Enter();

        dm.Request("dm-action", JsonSerializer.Serialize(new { action = "mute", target = muted }));
        player.Chat(c => c.Text == "A Dungeon Master has muted you.");
        player.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = "Hello?" }.Write());

        player.Chat(c => c.Text == "You have been muted by a Dungeon Master.");
        // TryNext returns null when no matching Chat message arrives, which shows the muted line
        // was not relayed.
        Assert.Null(dm.TryNext(MessageType.Chat, ChatMessage.Read, c => c.Text == "Hello?"));
    }
}
