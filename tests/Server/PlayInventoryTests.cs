/*
 * Drives one joined player through inventory requests and checks the pack, the equipped list, the
 * chest and the gold through the notices the server sends back. Requests go out as a kind plus
 * JSON text. Each check waits on player.Next for the first notice of the right kind whose parsed
 * JSON passes a predicate, so earlier notices with stale contents are skipped rather than failing
 * the test. Inventory, Chest, Items, Named and the Field extension read those notices.
 * EmptyTheChest moves the chest's contents into the pack, and later tests start from the view it
 * returns.
 */
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlayInventoryTests
{
    /// <summary>
    /// Parses the notice text again on every call, so a predicate and the code after it each get
    /// their own parse of the same notice.
    /// </summary>
    internal static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;
    /// <summary>
    /// The anonymous object's property names, such as item, count, x and y, become the JSON field
    /// names the server receives.
    /// </summary>
    internal static void Ask(Player player, string kind, object data) => player.Request(kind, JsonSerializer.Serialize(data));
    /// <summary>
    /// Takes the first object in Seen with the tag, and First throws when none has it. This is why
    /// every test calls it only after Enter.
    /// </summary>
    internal static uint Tagged(Player player, string tag) => player.Seen.Values.First(s => s.Tag == tag).ObjectId;

    /// <summary>The next inventory the server shows that <paramref name="match"/> takes.</summary>
    internal static JsonElement Inventory(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "inventory-open" && match(Json(n))));

    /// <summary>
    /// "items" is the pack or chest contents and "equipped" the worn items. Field throws when the
    /// view has no such list.
    /// </summary>
    internal static JsonElement[] Items(JsonElement view, string list = "items") => view.Field(list).EnumerateArray().ToArray();
    /// <summary>
    /// The cast to a nullable element makes FirstOrDefault return null when no item has the name,
    /// instead of a default JsonElement. Callers test with "is not null" or unwrap with "!.Value".
    /// </summary>
    internal static JsonElement? Named(JsonElement view, string name, string list = "items")
        => Items(view, list).Cast<JsonElement?>().FirstOrDefault(i => i!.Value.Field("name").GetString() == name);

    /// <summary>The next view of the open chest that <paramref name="match"/> takes.</summary>
    internal static JsonElement Chest(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "container-open" && match(Json(n))));

    /// <summary>Walks to the chest, opens it and takes everything in it: the ring, five gems and 20 gold.</summary>
    internal static JsonElement EmptyTheChest(Player player)
    {
        // The chest is opened by a Use action message, not a JSON request, and its contents come
        // back as a "container-open" notice.
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = Tagged(player, "chest") }.Write());
        Chest(player, c => Items(c).Length == 3);
        player.Request("container-take-all", "{}");
        // Waiting for the empty view makes sure the take-all has been handled before the inventory
        // is asked for, so the next inventory view already shows the taken items.
        Chest(player, c => Items(c).Length == 0);
        player.Request("inventory");
        // The chest's three entries become two pack items plus 20 in the "gold" field: the gold is
        // counted there and not listed among the items.
        return Inventory(player, i => i.Field("gold").GetInt32() == 20 && Items(i).Length == 2);
    }

    [Fact]
    public void TheTorchPickedUpIsEquippedInTheLeftHandUnequippedAndMovedInThePack()
    {
        // Each test starts its own server and disposes it at the end, so nothing carries over
        // between tests.
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint torch = Tagged(player, "torch");

        Ask(player, "pickup", new { item = torch });
        // Waits until the torch shows in the pack, so the equip request below is sent only after
        // the pickup.
        Inventory(player, i => Named(i, "Torch") is not null);
        Ask(player, "equip", new { item = torch });
        var worn = Inventory(player, i => Items(i, "equipped").Length == 1);
        // Compares slot and id as one tuple, so a failure shows both values. Index 0 is the single
        // equipped entry the wait above required.
        Assert.Equal((5, torch), (Items(worn, "equipped")[0].Field("slot").GetInt32(), Items(worn, "equipped")[0].Field("id").GetUInt32()));
        // Once the torch is equipped it is no longer listed under "items".
        Assert.Empty(Items(worn));

        Ask(player, "unequip", new { item = torch });
        // After unequipping, the torch is back under "items" and nothing is equipped.
        Inventory(player, i => Items(i, "equipped").Length == 0 && Named(i, "Torch") is not null);
        Ask(player, "item-move", new { item = torch, x = 3, y = 1 });
        // The ?. makes views without the torch yield null, which never equals 3, so they are
        // passed over. The wait matches x, and y is checked after it.
        var moved = Named(Inventory(player, i => Named(i, "Torch")?.Field("x").GetInt32() == 3), "Torch")!.Value;
        Assert.Equal(1, moved.Field("y").GetInt32());
    }

    [Fact]
    public void FromTheChestOneItemIsTakenThenAllAndTheRingPutBack()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = Tagged(player, "chest") }.Write());
        var chest = Chest(player, c => Items(c).Length == 3);
        // The ring's id is read from the chest view, because it is not among the tagged objects
        // the player has seen.
        uint ring = Named(chest, "Ring of Protection")!.Value.Field("id").GetUInt32();

        // Each change shows the chest again, and the pack when asked for.
        Ask(player, "container-take", new { item = ring });
        Chest(player, c => Items(c).Length == 2);
        player.Request("inventory");
        // Single throws unless the pack holds exactly one item, so this also checks that nothing
        // else came along with the ring.
        Assert.Equal(ring, Items(Inventory(player, i => Items(i).Length == 1)).Single().Field("id").GetUInt32());

        player.Request("container-take-all", "{}");
        Chest(player, c => Items(c).Length == 0);
        player.Request("inventory");
        var all = Inventory(player, i => Items(i).Length == 2 && i.Field("gold").GetInt32() == 20);
        // The five gems arrive as one entry whose stack is 5, not as five entries.
        Assert.Equal(5, Named(all, "Gem")!.Value.Field("stack").GetInt32());

        Ask(player, "container-put", new { item = ring });
        // Putting the ring back leaves one entry in the chest, and that entry must be the ring.
        Assert.Equal(ring, Items(Chest(player, c => Items(c).Length == 1))[0].Field("id").GetUInt32());
        player.Request("inventory");
        // After the put, the pack's one item is the gem stack and the ring is gone.
        Assert.Null(Named(Inventory(player, i => Items(i).Length == 1), "Ring of Protection"));
    }

    [Fact]
    public void SplittingTheGemsLeavesTwoStacks()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint gems = Named(EmptyTheChest(player), "Gem")!.Value.Field("id").GetUInt32();

        // Splits two gems off the stack of five.
        Ask(player, "item-split", new { item = gems, count = 2 });

        // Waits until two Gem entries exist. Sorting the stacks gives 2 and 3 (summing to the
        // original 5) whichever entry is the new one.
        var split = Inventory(player, i => Items(i).Count(x => x.Field("name").GetString() == "Gem") == 2);
        Assert.Equal([2, 3], Items(split).Where(x => x.Field("name").GetString() == "Gem")
            .Select(x => x.Field("stack").GetInt32()).Order());
    }

    [Fact]
    public void ATorchDroppedLiesOnTheGroundAndIsTakenUpAgainStraightIntoTheHand()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint torch = Tagged(player, "torch");
        Ask(player, "pickup", new { item = torch });
        Inventory(player, i => Named(i, "Torch") is not null);

        Ask(player, "drop", new { item = torch });
        // The dropped torch spawns on the ground under the same object id it had in the pack.
        var lying = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.ObjectId == torch);
        Assert.Equal(ObjectKind.Item, lying.Kind);
        player.Request("inventory");
        Inventory(player, i => Items(i).Length == 0);

        // "equip-ground" takes the item from the ground straight into the equipped list, skipping
        // the pack.
        Ask(player, "equip-ground", new { item = torch });
        Assert.Equal(torch, Items(Inventory(player, i => Items(i, "equipped").Length == 1), "equipped")[0].Field("id").GetUInt32());
    }

    [Fact]
    public void GoldDroppedLiesOnTheGroundAsAPileAndIsPickedUpAgain()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        EmptyTheChest(player);

        // Drops 5 of the 20 gold taken from the chest.
        Ask(player, "drop-gold", new { amount = 5 });
        // The pile's id is unknown until it spawns, so it is matched by kind and name.
        var pile = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.Kind == ObjectKind.Item && s.Name == "Gold");
        player.Request("inventory");
        // 20 minus the 5 dropped leaves 15.
        Inventory(player, i => i.Field("gold").GetInt32() == 15);

        Ask(player, "pickup", new { item = pile.ObjectId });
        // Picking up the pile is reported by a "gold-changed" notice, not an inventory view: 15
        // plus 5 gives 20.
        Assert.Equal(20, Json(player.Notice("gold-changed")).Field("gold").GetInt32());
    }

    [Theory]
    [InlineData("equip", """{"item":"gems"}""")]
    [InlineData("item-split", """{"item":"gems","count":5}""")]
    [InlineData("drop-gold", """{"amount":25}""")]
    [InlineData("container-take", """{"item":"torch"}""")]
    [InlineData("pickup", """{"item":"gems"}""")]
    public void ARequestTheRulesRefuseLeavesThePackAsItWas(string kind, string json)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        var before = EmptyTheChest(player);
        // InlineData cannot hold ids known only at run time, so the quoted words "gems" and
        // "torch" are replaced by the numeric ids, turning them into JSON numbers.
        json = json.Replace("\"gems\"", Named(before, "Gem")!.Value.Field("id").ToString())
            .Replace("\"torch\"", Tagged(player, "torch").ToString());

        player.Request(kind, json);

        // Queued work has had the time to finish (a drop takes 1.5 s), and every change of the pack shows it.
        static string Pack(JsonElement view) => $"{view.Field("gold")} {Items(view, "equipped").Length} "
            + string.Join(",", Items(view).Select(i => $"{i.Field("id")}x{i.Field("stack")}").Order());
        // The fingerprint covers gold, the equipped count and the sorted id-and-stack pairs. The
        // test fails if any inventory view that differs from the starting one arrives before the
        // wait bound given as the last argument.
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read,
            n => n.Kind == "inventory-open" && Pack(Json(n)) != Pack(before), 2.5));
    }
}

/// <summary>
/// Field compares the whole name ordinally and ignoring case, and takes the first match in document
/// order. It throws when the object has no such field.
/// </summary>
static class NoticeFields
{
    /// <summary>The field of a notice named <paramref name="name"/>, whatever the case of its first letters.</summary>
    public static JsonElement Field(this JsonElement notice, string name)
        => notice.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
}
