using WelleDex.Net;
using static WelleDex.Tests.Server.PlayInventoryTests;

namespace WelleDex.Tests.Server;

/// <summary>Clicks, keys and panels, sent as the client sends them, reach the server's handlers and come back
/// under the names the client reads.</summary>
public class ClientRequestNamesTests
{
    /// <summary>
    /// With the defaults, target 0 and an empty argument are sent.
    /// </summary>
    static void Act(Player player, ActionKind action, uint target = 0, string argument = "")
        => player.Send(new ActionRequestMessage { Action = action, Target = target, Argument = argument }.Write());

    [Fact]
    public void AClickOnTheGuardOpensHisConversationAndOnTheRatAttacksIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        uint rat = Tagged(player, "rat");

        // The same Inspect action opens the guard's conversation here and starts an attack on the
        // rat below.
        Act(player, ActionKind.Inspect, Tagged(player, "guard"));
        Assert.Equal("Welcome to the square.", player.Next(MessageType.Dialog, DialogMessage.Read).Text);

        Act(player, ActionKind.Inspect, rat);
        // Either an attack or an attack-impact notice counts, as long as its JSON names the player
        // as attacker and the rat as target.
        player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind is "attack" or "attack-impact"
            && Json(n) is var a && a.Field("attacker").GetUInt32() == self && a.Field("target").GetUInt32() == rat);
    }

    [Fact]
    public void TheAttackKeySwings()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();

        // The argument carries the animation name, which comes back in a PlayAnimation for the
        // player's own object.
        Act(player, ActionKind.Attack, argument: "nwslashl");

        player.Next(MessageType.PlayAnimation, PlayAnimationMessage.Read, p => p.ObjectId == self && p.Animation == "nwslashl");
    }

    [Fact]
    public void TheLockedDoorsSlotOpensItWithTheKeyAndCloseClosesIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint door = Tagged(player, "door_shed");
        Act(player, ActionKind.Use, Tagged(player, "key_shed"));
        player.Notice("item-acquired");
        // The door is locked first so that the unlock action has a lock to open. The Update with
        // the Locked flag confirms the lock before the test goes on.
        Ask(player, "lock-object", new { target = door, locked = true });
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == door && u.Flags.HasFlag(ObjectFlags.Locked));

        // UnlockDoor both unlocks and opens the door: the next update must have Open set and
        // Locked cleared.
        Act(player, ActionKind.UnlockDoor, door);
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == door && u.Flags.HasFlag(ObjectFlags.Open) && !u.Flags.HasFlag(ObjectFlags.Locked));
        Act(player, ActionKind.CloseDoor, door);
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == door && !u.Flags.HasFlag(ObjectFlags.Open));
    }

    [Fact]
    public void TheSheetsBaseScoresAreTheUnmodifiedOnes()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        player.Request("character");

        // For every ability, base must equal score.
        Assert.All(Json(player.Notice("character-sheet")).Field("abilities").EnumerateArray(),
            a => Assert.Equal(a.Field("score").GetInt32(), a.Field("base").GetInt32()));
    }

    [Fact]
    public void TheSquiresRingKnowsHimForAHenchmanAndThePlayerHasNoFamiliar()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint squire = Tagged(player, "squire");
        // The test waits for the squire's spoken reply before asking for his abilities.
        Act(player, ActionKind.Talk, squire);
        player.Chat(c => c.Text == "At your service.");

        Ask(player, "abilities", new { target = squire });

        var facts = Json(player.Notice("abilities")).Field("target");
        Assert.Equal((1, 0x7F000000u), (facts.Field("associateType").GetInt32(), facts.Field("familiar").GetUInt32()));
    }

    [Fact]
    public void ABoughtItemLandsInTheCellItWasDroppedOn()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        EmptyTheChest(player);
        // The torch's id is read from the store listing that opening the store returns.
        var torch = Named(PlayStoreTests.OpenTheStore(player), "Torch")!.Value.Field("id").GetUInt32();

        // x and y name the inventory cell the item was dropped on.
        Ask(player, "store-buy", new { item = torch, x = 3, y = 1 });

        player.Request("inventory");
        // Inventory waits for a listing that contains the torch, and the torch's x and y must then
        // be 3 and 1.
        var bought = Named(Inventory(player, i => Named(i, "Torch") is not null), "Torch")!.Value;
        Assert.Equal((3, 1), (bought.Field("x").GetInt32(), bought.Field("y").GetInt32()));
    }
}
