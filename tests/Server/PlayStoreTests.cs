using System.Text.Json;
using WelleDex.Net;
using static WelleDex.Tests.Server.PlayInventoryTests;

namespace WelleDex.Tests.Server;

public class PlayStoreTests
{
    /// <summary>Talks to the guard and asks for his wares: the store's first view.</summary>
    static JsonElement OpenTheStore(Player player)
    {
        player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = Tagged(player, "guard") }.Write());
        var line = player.Next(MessageType.Dialog, DialogMessage.Read);
        player.Send(new DialogReplyMessage { Choice = line.Replies.Single(r => r.Text == "Show me your wares.").Id }.Write());
        return Json(player.Notice("store-open"));
    }

    static JsonElement Store(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "store-open" && match(Json(n))));

    static uint Id(JsonElement? item) => item!.Value.GetProperty("Id").GetUInt32();

    [Fact]
    public void TheStoreSellsATorchIdentifiesTheRingFromTheChestAndBuysIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint ring = Id(Named(EmptyTheChest(player), "Ring of Protection"));
        var store = OpenTheStore(player);
        Assert.Equal((2, 100), (Named(store, "Torch")!.Value.GetProperty("SellPrice").GetInt32(), store.GetProperty("MarkUp").GetInt32()));

        Ask(player, "store-buy", new { item = Id(Named(store, "Torch")) });
        Store(player, s => s.GetProperty("PlayerGold").GetInt32() == 18);
        player.Request("inventory");
        Assert.NotNull(Named(Inventory(player, i => Items(i).Length == 3), "Torch"));

        Ask(player, "store-identify", new { item = ring });
        Store(player, s => s.GetProperty("PlayerGold").GetInt32() == 8);
        player.Request("inventory");
        Assert.True(Named(Inventory(player, _ => true), "Ring of Protection")!.Value.GetProperty("Identified").GetBoolean());

        Ask(player, "store-sell", new { item = ring });
        var sold = Store(player, s => Items(s).Any(i => Id(i) == ring));
        Assert.True(sold.GetProperty("PlayerGold").GetInt32() > 8);
    }

    [Fact]
    public void APurchaseIsRefusedForWantOfGold()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        var store = OpenTheStore(player);
        Assert.Equal(0, store.GetProperty("PlayerGold").GetInt32());

        Ask(player, "store-buy", new { item = Id(Named(store, "Torch")) });

        player.Request("inventory");
        var pack = Inventory(player, _ => true);
        Assert.Equal(0, pack.GetProperty("Gold").GetInt32());
        Assert.Empty(Items(pack));
    }

    static JsonElement Barter(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "barter-state" && match(Json(n))));

    /// <summary>Tamsin, who has emptied the chest, asks Corin to trade and Corin agrees.</summary>
    static (Player Tamsin, Player Corin, uint Ring) StartABarter(StandInServer server)
    {
        var tamsin = server.Join("Tamsin");
        var corin = server.Join("Corin");
        tamsin.Enter();
        uint other = corin.Enter();
        uint ring = Id(Named(EmptyTheChest(tamsin), "Ring of Protection"));
        Ask(tamsin, "barter-request", new { target = other });
        var prompt = Json(corin.Notice("barter-prompt"));
        Ask(corin, "barter-answer", new { from = prompt.GetProperty("from").GetUInt32(), accept = true });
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
            var offered = Barter(corin, b => b.GetProperty("theirs").GetProperty("gold").GetInt32() == 5).GetProperty("theirs");
            Assert.Equal(ring, offered.GetProperty("items")[0].GetProperty("id").GetUInt32());

            tamsin.Request("barter-lock");
            corin.Request("barter-lock");
            Barter(tamsin, b => b.GetProperty("theirs").GetProperty("offered").GetBoolean() && b.GetProperty("mine").GetProperty("offered").GetBoolean());
            tamsin.Request("barter-accept");
            corin.Request("barter-accept");

            Assert.False(Json(corin.Notice("barter-close")).GetProperty("cancelled").GetBoolean());
            corin.Request("inventory");
            var goods = Inventory(corin, i => Items(i).Length == 1);
            Assert.Equal((ring, 5), (Id(Items(goods)[0]), goods.GetProperty("Gold").GetInt32()));
            tamsin.Request("inventory");
            Assert.Equal(15, Inventory(tamsin, i => Items(i).Length == 1).GetProperty("Gold").GetInt32());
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
            Barter(corin, b => b.GetProperty("theirs").GetProperty("offered").GetBoolean());
            tamsin.Request("barter-accept");
            Assert.Null(tamsin.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "barter-state"));

            corin.Request("barter-cancel");

            Assert.True(Json(tamsin.Notice("barter-close")).GetProperty("cancelled").GetBoolean());
            tamsin.Request("inventory");
            Assert.NotNull(Named(Inventory(tamsin, i => Items(i).Length == 2), "Ring of Protection"));
        }
    }
}
