/*
 * Drives the bridge through in-game actions against an NwnStandInServer. Each test builds its own
 * server and logs a client in with InTheSquare, then sends one request (examine, talk, use and
 * take, or attack) and waits for the replies it expects. Notices parses every Notify of one kind
 * into JSON each time it is called, and Notice polls it through Client.Until. Every wait therefore
 * searches the whole Seen history again and never consumes messages, so the match predicates must
 * tell a new reply from an earlier one of the same kind.
 */
using System.Text.Json;
using WelleDex.Net;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Stubs.NwnServer;

namespace WelleDex.Tests.Bridge;

/// <summary>The deeds the remote stand-in answers beyond walk and talk, through the bridge as the client plays it:
/// examining the guard, a conversation with him, the chest's contents and taking from it, and a blow at him.</summary>
public partial class BridgeTests
{
    /// <summary>Tamsin in the square, as the client is once the area's objects have come: the client, her creature,
    /// the guard and the chest.</summary>
    static (Client Client, uint Me, uint Guard, uint Chest) InTheSquare(NwnStandInServer server)
    {
        // The empty password suits these tests' servers, which are built without one.
        var client = new Client(Bridge(server.Address, ""));
        // The login runs in a fixed order: Hello, then the character list must arrive before a
        // character is chosen, then the area load.
        client.Send(new HelloMessage { PlayerName = "Tam" }.Write());
        client.First(MessageType.CharacterList, CharacterListMessage.Read);
        client.Send(new CharacterChoiceMessage { File = "tamsin" }.Write());
        var area = client.First(MessageType.LoadArea, LoadAreaMessage.Read);
        // The area-ready request echoes the LoadToken that came with the area; the spawns are
        // awaited only after it.
        client.Send(new ClientRequestMessage { Kind = "area-ready", Json = $"{{\"token\":{area.LoadToken}}}" }.Write());
        // Exactly three spawns are expected: the client's creature, the guard and the chest. The
        // Single calls below rely on there being one other creature and one placeable among them.
        client.Until(() => client.All(MessageType.Spawn, SpawnMessage.Read).Count == 3);
        // ControlObject names the client's own creature, which is how the guard is told apart from
        // it among the creature spawns.
        var me = client.First(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId;
        var spawns = client.All(MessageType.Spawn, SpawnMessage.Read);
        return (client, me, spawns.Single(s => s.Kind == ObjectKind.Creature && s.ObjectId != me).ObjectId,
            spawns.Single(s => s.Kind == ObjectKind.Placeable).ObjectId);
    }

    /// <summary>
    /// Builds a new list on each call, in arrival order, from every Notify seen so far whose Kind
    /// matches.
    /// </summary>
    static List<JsonElement> Notices(Client client, string kind) =>
        [.. client.All(MessageType.Notify, NotifyMessage.Read).Where(n => n.Kind == kind).Select(n => JsonDocument.Parse(n.Json).RootElement)];

    static JsonElement Notice(Client client, string kind, Func<JsonElement, bool> match)
    {
        // Until guarantees that a match exists before First is called, so First cannot throw for
        // lack of one.
        client.Until(() => Notices(client, kind).Any(match));
        return Notices(client, kind).First(match);
    }

    [Fact]
    public void ExaminingTheGuardDescribesHim()
    {
        using var server = new NwnStandInServer(new NwnResManData(BridgeTests.Install));
        var (client, _, guard, _) = InTheSquare(server);
        // The examine request carries the guard's object id as JSON.
        client.Send(new ClientRequestMessage { Kind = "examine", Json = $"{{\"object\":{guard}}}" }.Write());
        // Filtering by object id makes sure the notice describes the guard and no other object.
        var examined = Notice(client, "examine", e => e.GetProperty("object").GetUInt32() == guard);
        Assert.Equal(("creature", "Guard"), (examined.GetProperty("kind").GetString(), examined.GetProperty("name").GetString()));
        Assert.Contains("guard", examined.GetProperty("description").GetString());
    }

    [Fact]
    public void TheGuardAnswersTheReplyChosen()
    {
        using var server = new NwnStandInServer(new NwnResManData(BridgeTests.Install));
        var (client, _, guard, _) = InTheSquare(server);
        // Talk is an action on the guard; the reply is a Dialog spoken by him that offers two
        // replies.
        client.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = guard }.Write());
        var greeting = client.First(MessageType.Dialog, DialogMessage.Read);
        Assert.Equal((guard, 2), (greeting.Speaker, greeting.Replies.Count));

        // Answers with the id of the first reply offered.
        client.Send(new DialogReplyMessage { Choice = greeting.Replies[0].Id }.Write());
        // Dialogs are kept in arrival order, so the second one is the guard's answer to the chosen
        // reply.
        client.Until(() => client.All(MessageType.Dialog, DialogMessage.Read).Count == 2);
        var answer = client.All(MessageType.Dialog, DialogMessage.Read)[1];
        Assert.NotEqual(greeting.Text, answer.Text);
        // The answer offers only one reply, id -1, which ends the dialog.
        Assert.Equal([(-1, "[End Dialog]")], answer.Replies);

        // Choosing -1 should close the conversation; the wait holds until some Dialog has Ended
        // set.
        client.Send(new DialogReplyMessage { Choice = -1 }.Write());
        client.Until(() => client.All(MessageType.Dialog, DialogMessage.Read).Any(d => d.Ended));
    }

    [Fact]
    public void TheChestShowsWhatItHoldsAndGivesItUp()
    {
        using var server = new NwnStandInServer(new NwnResManData(BridgeTests.Install));
        var (client, _, _, chest) = InTheSquare(server);
        // Using the chest opens it; the first container-open notice should list two items.
        client.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = chest }.Write());
        var items = Notice(client, "container-open", c => c.GetProperty("items").GetArrayLength() == 2).GetProperty("items");
        Assert.Equal(["Ring", "Gem"], items.EnumerateArray().Select(i => i.GetProperty("name").GetString()));

        // The first item's id element is written into the take request as its raw JSON text.
        client.Send(new ClientRequestMessage { Kind = "container-take", Json = $"{{\"item\":{items[0].GetProperty("id")}}}" }.Write());
        // Asking for a one-item list skips the earlier two-item notice, so this returns the
        // refreshed contents.
        var left = Notice(client, "container-open", c => c.GetProperty("items").GetArrayLength() == 1).GetProperty("items");
        Assert.Equal("Gem", left[0].GetProperty("name").GetString());
        // Taking the item is also confirmed in chat by name.
        client.Until(() => client.All(MessageType.Chat, ChatMessage.Read).Any(c => c.Text == "You now have Ring."));
    }

    [Fact]
    public void ABlowAtTheGuardComesBackWithItsResult()
    {
        using var server = new NwnStandInServer(new NwnResManData(BridgeTests.Install));
        var (client, me, guard, _) = InTheSquare(server);
        // Holds the latest attack notice; it is assigned inside the loop, so it is always set when
        // the loop condition reads it.
        JsonElement blow;
        do // blows until one lands; a miss leaves him standing
        {
            // The count taken before sending marks where this request's notice will sit, so index
            // seen is the first attack notice after it.
            int seen = Notices(client, "attack").Count;
            client.Send(new ActionRequestMessage { Action = ActionKind.Attack, Target = guard }.Write());
            client.Until(() => Notices(client, "attack").Count > seen);
            blow = Notices(client, "attack")[seen];
            // Every blow must name the client's creature as attacker and the guard as target.
            Assert.Equal((me, guard), (blow.GetProperty("attacker").GetUInt32(), blow.GetProperty("target").GetUInt32()));
        } while (!blow.GetProperty("hit").GetBoolean());
        // The guard's hp-change must undo exactly the damage of the landing blow; for example,
        // damage 4 is expected as amount -4.
        Notice(client, "hp-change", h => h.GetProperty("target").GetUInt32() == guard
            && h.GetProperty("amount").GetInt32() == -blow.GetProperty("damage").GetInt32());
    }
}
