/*
 * Checks talking to the guard: the replies offered, the quest condition that hides one, a reply
 * script that opens the store, the ways a conversation ends, and the cellar script that adds the
 * quest's next journal entry. Talk sends a Talk action and returns the first line. Reply picks an
 * offered reply by its text and returns the next line.
 */
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlayConversationTests
{
    static DialogMessage Talk(Player player, uint to)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = to }.Write());
        return player.Next(MessageType.Dialog, DialogMessage.Read);
    }

    static DialogMessage Reply(Player player, string text, DialogMessage line)
    {
        // Replies are chosen by their id, found here by matching the reply's text.
        player.Send(new DialogReplyMessage { Choice = line.Replies.Single(r => r.Text == text).Id }.Write());
        return player.Next(MessageType.Dialog, DialogMessage.Read);
    }

    [Fact]
    public void TheGuardTalksAReplyLeadsOnTakesTheQuestAndIsThenHiddenAndAReplysScriptOpensTheStore()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint guard = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId;

        var line = Talk(player, guard);
        Assert.Equal((guard, "Guard", "Welcome to the square."), (line.Speaker, line.SpeakerName, line.Text));
        Assert.Equal(["Is there work?", "Show me your wares."], line.Replies.Select(r => r.Text));

        line = Reply(player, "Is there work?", line);
        Assert.Equal("Have a look in the cellar.", line.Text);
        Assert.Equal("[End Dialog]", Assert.Single(line.Replies).Text);
        // A choice of -1 sends the end reply, and the next dialog message must be marked ended.
        player.Send(new DialogReplyMessage { Choice = -1 }.Write());
        Assert.True(player.Next(MessageType.Dialog, DialogMessage.Read).Ended);

        // The quest taken, its condition hides the question.
        line = Talk(player, guard);
        // Once the quest is taken, only the store reply remains; choosing it runs its script,
        // which sends a "store-open" notice for Shop.
        Assert.Equal(["Show me your wares."], line.Replies.Select(r => r.Text));
        player.Send(new DialogReplyMessage { Choice = line.Replies[0].Id }.Write());
        Assert.Equal("Shop", JsonDocument.Parse(player.Notice("store-open").Json).RootElement.GetProperty("name").GetString());
    }

    [Theory]
    [InlineData("out of range")]
    [InlineData("walk off")]
    public void AConversationEndsOnAChoiceOutOfRangeOrWhenThePlayerWalksOff(string how)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        var line = Talk(player, player.Seen.Values.Single(s => s.Tag == "guard").ObjectId);
        Assert.False(line.Ended);

        // Walking to (18.5, 3) takes the player away from the guard, which ends the conversation.
        if (how == "walk off") player.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = new(18.5f, 3, 0) }.Write());
        else player.Send(new DialogReplyMessage { Choice = line.Replies.Count }.Write());

        Assert.True(player.Next(MessageType.Dialog, DialogMessage.Read).Ended);
    }

    [Fact]
    public void TheCellarsScriptAddsTheQuestsLastEntryToThePlayersJournalAfterTheGuardsOne()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        var line = Talk(player, player.Seen.Values.Single(s => s.Tag == "guard").ObjectId);
        Reply(player, "Is there work?", line);
        player.Send(new DialogReplyMessage { Choice = -1 }.Write());

        // Using the cellar exit runs the cellar's script after the quest was taken at the guard.
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = player.Seen.Values.Single(s => s.Tag == "to_cellar").ObjectId }.Write());

        var entry = JsonDocument.Parse(player.Notice("journal").Json).RootElement;
        // The entry is at state 2 and marked as the end. Its history starts with the guard's
        // earlier entry.
        Assert.Equal(("q_cellar", 2, "I have seen the cellar.", true),
            (entry.GetProperty("tag").GetString(), entry.GetProperty("state").GetInt32(), entry.GetProperty("text").GetString(), entry.GetProperty("end").GetBoolean()));
        Assert.Equal("The guard asked me to look in the cellar.", entry.GetProperty("history")[0].GetProperty("text").GetString());
        // Asked for again, the journal is sent whole.
        player.Request("journal");
        // A fresh journal request first sends "journal-reset" and then the whole journal again,
        // still at state 2.
        player.Notice("journal-reset");
        Assert.Equal(2, JsonDocument.Parse(player.Notice("journal").Json).RootElement.GetProperty("state").GetInt32());
    }
}
