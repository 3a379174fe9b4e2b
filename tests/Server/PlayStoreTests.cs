using System.Text.Json;
using WelleDex.Net;
using static WelleDex.Tests.Server.PlayInventoryTests;

namespace WelleDex.Tests.Server;

public class PlayStoreTests
{
    /// <summary>Talks to the guard and asks for his wares: the store's first view.</summary>
    internal static JsonElement OpenTheStore(Player player)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = Tagged(player, "guard") }.Write());
        var line = player.Next(MessageType.Dialog, DialogMessage.Read);
        // The reply is picked by its exact text, and Single throws if that text is missing or
        // appears more than once.
        player.Send(new DialogReplyMessage { Choice = line.Replies.Single(r => r.Text == "Show me your wares.").Id }.Write());
        return Json(player.Notice("store-open"));
    }

    /// <summary>
    /// Waits past any other notices for the next store-open view that also satisfies match, so a
    /// caller can wait for a view that shows a given change.
    /// </summary>
    static JsonElement Store(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "store-open" && match(Json(n))));

    /// <summary>
    /// Named yields a nullable element, and reading Value throws when no item was found, so a
    /// missing item fails the test here.
    /// </summary>
    static uint Id(JsonElement? item) => item!.Value.Field("id").GetUInt32();

    [Fact]
    public void TheStoreSellsATorchIdentifiesTheRingFromTheChestAndBuysIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint ring = Id(Named(EmptyTheChest(player), "Ring of Protection"));
        var store = OpenTheStore(player);

        // Buying leaves 18 gold. The chest yields 20 gold, as the barter test shows by ending on
        // 15 after giving 5, so the torch costs 2.
        Ask(player, "store-buy", new { item = Id(Named(store, "Torch")) });
        player.Request("inventory");
        Inventory(player, i => i.Field("gold").GetInt32() == 18 && Named(i, "Torch") is not null);

        Ask(player, "store-identify", new { item = ring });
        player.Request("inventory");
        // Gold falling from 18 to 8 puts the price of identifying at 10.
        Inventory(player, i => i.Field("gold").GetInt32() == 8 && Named(i, "Ring of Protection")!.Value.Field("identified").GetBoolean());

        Ask(player, "store-sell", new { item = ring });
        // Selling sends the store view again, and a view whose stock holds the ring's id shows
        // that the ring has moved into the store.
        Store(player, s => Items(s).Any(i => Id(i) == ring));
        player.Request("inventory");
        // Gold above the 8 left after identifying shows the sale paid something; the exact price
        // is not pinned down.
        Assert.True(Inventory(player, i => Named(i, "Ring of Protection") is null).Field("gold").GetInt32() > 8);
    }

    [Fact]
    public void APurchaseIsRefusedForWantOfGold()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        var store = OpenTheStore(player);

        // Without emptying the chest the pack has no gold and no items, so the purchase cannot be
        // paid.
        Ask(player, "store-buy", new { item = Id(Named(store, "Torch")) });

        player.Request("inventory");
        // The first inventory reply is taken as it comes, and it must still show 0 gold and no
        // torch.
        var pack = Inventory(player, _ => true);
        Assert.Equal(0, pack.Field("gold").GetInt32());
        Assert.Empty(Items(pack));
    }

    static JsonElement Barter(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "barter-state" && match(Json(n))));

    /// <summary>Tamsin, who has emptied the chest before Corin enters on the same entry point, asks Corin to trade
    /// and Corin agrees.</summary>
    static (Player Tamsin, Player Corin, uint Ring) StartABarter(StandInServer server)
    {
        // The first player takes the ring before the second player joins. Enter returns the second
        // player's object id, which becomes the barter target.
        var tamsin = server.Join("Tamsin");
        tamsin.Enter();
        uint ring = Id(Named(EmptyTheChest(tamsin), "Ring of Protection"));
        var corin = server.Join("Corin");
        uint other = corin.Enter();
        Ask(tamsin, "barter-request", new { target = other });
        var prompt = Json(corin.Notice("barter-prompt"));
        // The answer names the requester by the id carried in the prompt.
        Ask(corin, "barter-answer", new { from = prompt.Field("from").GetUInt32(), accept = true });
        // Consumes each side's first barter-state, which shows the trade is open, before the
        // caller starts offering.
        Barter(tamsin, _ => true);
        Barter(corin, _ => true);
        return (tamsin, corin, ring);
    }

    [Fact]
    public void TamsinTradesTheRingAndFiveGoldToCorinOnceBothHaveLockedAndAccepted()
    {
        using var server = new StandInServer();
        var (tamsin, corin, ring) = StartABarter(server);
        using (tamsin) using (corin)
        {
            Ask(tamsin, "barter-offer", new { item = ring });
            Ask(tamsin, "barter-gold", new { amount = 5 });
            // Waits until the second player's view of the other side shows the 5 gold, then checks
            // that the ring is the first item offered.
            var offered = Barter(corin, b => b.Field("theirs").Field("gold").GetInt32() == 5).Field("theirs");
            Assert.Equal(ring, offered.Field("items")[0].Field("id").GetUInt32());

            tamsin.Request("barter-lock");
            corin.Request("barter-lock");
            // The accepts are sent only after both sides show offered, so both locks have landed
            // first.
            Barter(tamsin, b => b.Field("theirs").Field("offered").GetBoolean() && b.Field("mine").Field("offered").GetBoolean());
            tamsin.Request("barter-accept");
            corin.Request("barter-accept");

            // A cancelled flag of false marks a completed trade.
            Assert.False(Json(corin.Notice("barter-close")).Field("cancelled").GetBoolean());
            corin.Request("inventory");
            var goods = Inventory(corin, i => Items(i).Length == 1);
            Assert.Equal((ring, 5), (Id(Items(goods)[0]), goods.Field("gold").GetInt32()));
            tamsin.Request("inventory");
            // The first player had 20 gold and two items. After giving the ring and 5 gold, 15
            // gold and one item remain.
            Assert.Equal(15, Inventory(tamsin, i => Items(i).Length == 1).Field("gold").GetInt32());
        }
    }

    [Fact]
    public void AnAcceptBeforeBothHaveLockedDoesNothingAndACancelledBarterLeavesTheGoodsWhereTheyWere()
    {
        using var server = new StandInServer();
        var (tamsin, corin, ring) = StartABarter(server);
        using (tamsin) using (corin)
        {
            Ask(tamsin, "barter-offer", new { item = ring });
            tamsin.Request("barter-lock");
            Barter(tamsin, b => b.Field("mine").Field("offered").GetBoolean());
            tamsin.Request("barter-accept");
            // No barter-state follows an accept that was sent while only one side was locked.
            Assert.Null(tamsin.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "barter-state"));

            corin.Request("barter-cancel");

            Assert.True(Json(tamsin.Notice("barter-close")).Field("cancelled").GetBoolean());
            tamsin.Request("inventory");
            // Two items, the ring among them, show that nothing left the first player's pack.
            Assert.NotNull(Named(Inventory(tamsin, i => Items(i).Length == 2), "Ring of Protection"));
        }
    }
}
