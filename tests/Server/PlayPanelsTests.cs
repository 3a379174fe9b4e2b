/*
 * Exercises the panels the server answers through JSON requests: the area map and its pins,
 * examining, locking, tile actions, a scripted window, an associate, faction merging and the
 * quickbar. Each test starts a server and enters one player, sends requests built by J from
 * anonymous objects, and reads replies with player.Notice (the next notice of a kind) or
 * player.Next with a predicate. A refusal is checked by TryNext returning null or by a refusal
 * chat line. Area reads the current area id from the map notice, and one test works on the world
 * through the server's setUp callback instead of through requests.
 */
using System.Text.Json;
using WelleDex.Game.Objects;
using WelleDex.Game.Society;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlayPanelsTests
{
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;
    static string J(object o) => JsonSerializer.Serialize(o);
    /// <summary>
    /// Single throws if the tag is missing or shared by two seen objects, unlike the First used in
    /// the inventory tests.
    /// </summary>
    static uint Tagged(Player player, string tag) => player.Seen.Values.Single(s => s.Tag == tag).ObjectId;

    /// <summary>The area the player stands in, as the map names it.</summary>
    static uint Area(Player player)
    {
        player.Request("area-map");
        // The area id comes as the Subject of the map notice, not inside its JSON.
        return player.Notice("area-map").Subject;
    }

    /// <summary>The notes on the next area map: the module's and the player's own.</summary>
    static string[] Pins(Player player) =>
        Json(player.Notice("area-map")).GetProperty("pins").EnumerateArray().Select(p => p.GetProperty("note").GetString()!).ToArray();

    [Fact]
    public void EnteringExploresTheTilesAroundAndThePlayersPinsAreAddedEditedAndRemovedOnTheMap()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        player.Request("area-map");
        var map = player.Notice("area-map");
        // From the start every tile of the square is near enough to be explored.
        Assert.Equal("1111", Json(map).GetProperty("explored").GetString());
        // Before any request only the module's own pin is on the map.
        Assert.Equal(["The square"], Json(map).GetProperty("pins").EnumerateArray().Select(p => p.GetProperty("note").GetString()));
        uint area = map.Subject;

        player.Request("map-pin-add", J(new { area, x = 6.5, y = 7.5, note = "Rats" }));
        static bool Personal(JsonElement p) => p.GetProperty("personal").GetBoolean();
        // Skips map notices that carry no personal pin, and then requires exactly one personal pin
        // on the map that has one.
        var pin = Json(player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "area-map"
            && Json(n).GetProperty("pins").EnumerateArray().Any(Personal))).GetProperty("pins").EnumerateArray().Single(Personal);
        // 6.5 and 7.5 are exactly representable as floats, so exact equality holds after the round
        // trip through JSON.
        Assert.Equal(("Rats", 6.5f, 7.5f), (pin.GetProperty("note").GetString(), pin.GetProperty("x").GetSingle(), pin.GetProperty("y").GetSingle()));
        // The pin's id is a string chosen by the server, and the edit and remove requests need it.
        string id = pin.GetProperty("id").GetString()!;
        player.Request("map-pin-edit", J(new { area, id, note = "More rats" }));
        // Pins reads the next map notice without requesting one, so the edit and the removal must
        // each send an updated map. The module's pin comes first in the list.
        Assert.Equal(["The square", "More rats"], Pins(player));
        player.Request("map-pin-remove", J(new { area, id }));
        Assert.Equal(["The square"], Pins(player));
    }

    [Theory]
    [InlineData(25f, 5f, 0)]   // past the area's east edge
    [InlineData(5f, 5f, 1)]    // in an area the player is not in
    public void APinOffTheAreaOrInAnotherAreaIsNotAdded(float x, float y, int otherArea)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint area = Area(player);

        // With otherArea 0 the pin targets the current area; with 1 it targets the id one above
        // it.
        player.Request("map-pin-add", J(new { area = area + (uint)otherArea, x, y, note = "Lost" }));
        player.Request("area-map");

        // Requesting the map gives the server a chance to send it; the test fails if any map
        // notice mentioning "Lost" arrives.
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "area-map" && n.Json.Contains("Lost")));
    }

    /// <summary>
    /// The creature and the door are expected to come back with empty descriptions.
    /// </summary>
    public static TheoryData<string, string, string, string> Examined => new()
    {
        // tag, type, name, description
        { "guard", "creature", "Guard", "" },
        { "door_shed", "door", "Shed door", "" },
        { "torch", "item", "Torch", "A torch." },
    };

    [Theory]
    [MemberData(nameof(Examined))]
    public void ExaminingAnObjectDescribesIt(string tag, string type, string name, string description)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        // @object lets the keyword serve as a property name, which serializes as "object".
        player.Request("examine", J(new { @object = Tagged(player, tag) }));

        var shown = Json(player.Notice("examine"));
        Assert.Equal((type, name, description),
            (shown.GetProperty("kind").GetString(), shown.GetProperty("name").GetString(), shown.GetProperty("description").GetString()));
    }

    [Fact]
    public void TheRadialsPadlockLocksTheShedDoorOnlyWithItsKeyAndUnlocksIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint door = Tagged(player, "door_shed");

        player.Request("lock-object", J(new { target = door, locked = true }));
        // Without the key the lock is refused by a chat line, not by a notice.
        player.Chat(c => c.Text == "A specific key is required to lock this.");

        // Using the key picks it up, and "item-acquired" confirms this before locking is tried
        // again.
        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = Tagged(player, "key_shed") }.Write());
        player.Notice("item-acquired");
        player.Request("lock-object", J(new { target = door, locked = true }));
        // The lock state shows up as the Locked flag on an update of the door object.
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == door && u.Flags.HasFlag(ObjectFlags.Locked));
        player.Request("lock-object", J(new { target = door, locked = false }));
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == door && !u.Flags.HasFlag(ObjectFlags.Locked));
    }

    [Theory]
    [InlineData(5f, 5f, new[] { 1 })]   // the square's dirt
    [InlineData(15f, 15f, new int[0])]  // the block, which is no ground to act on
    public void TheGroundOffersItsSurfacesTileActions(float x, float y, int[] offered)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();
        uint area = Area(player);

        // The query number is echoed in the reply, and the assertion below checks that echo; the
        // position has three components, with the last set to 0.
        player.Request("tile-actions", J(new { area, position = new[] { x, y, 0f }, query = 7 }));

        var actions = Json(player.Notice("tile-actions"));
        Assert.Equal(7, actions.GetProperty("query").GetInt32());
        Assert.Equal(offered, actions.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()));
    }

    [Fact]
    public void ATileActionRunsTheModulesTileActionScript()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        // Asks for entry 1, the one the ground at (5, 5) offers.
        player.Request("tile-action", J(new { area = Area(player), position = new[] { 5f, 5f, 0f }, id = 1 }));

        player.Chat(c => c.Text == "You kneel on the dirt.");
    }

    [Fact]
    public void TheNoticeBoardsScriptOpensAWindowWhoseButtonIsHandledByItsEventScript()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = Tagged(player, "board") }.Write());
        var window = Json(player.Notice("nui-open"));
        Assert.Equal(("board", "Notice"), (window.GetProperty("id").GetString(), window.GetProperty("window").GetProperty("title").GetString()));
        // The token from "nui-open" identifies the window in the event sent back and in the close
        // notice.
        int token = window.GetProperty("token").GetInt32();
        // A "nui-bind" notice carries the value bound into the window.
        Assert.Equal("Rats in the cellar.", Json(player.Notice("nui-bind")).GetProperty("value").GetString());

        player.Request("nui-event", J(new { token, type = "click", element = "ok", index = -1 }));

        // The button's event script closes the same window the token named.
        Assert.Equal(token, Json(player.Notice("nui-close")).GetProperty("token").GetInt32());
        player.Chat(c => c.Text == "You leave the notice be.");
    }

    [Fact]
    public void TheSquireJoinsThePlayerWhoTalksToHimAndAnswersTheRadialsAssociateCommands()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        // Enter returns the player's own object id, which the party notice gives as the squire's
        // master.
        uint self = player.Enter();
        uint squire = Tagged(player, "squire");
        // True for a party notice that lists the squire with this player as its master.
        bool Follows(NotifyMessage n) => n.Kind == "party" && Json(n).GetProperty("members").EnumerateArray()
            .Any(m => m.GetProperty("id").GetUInt32() == squire && m.GetProperty("master").GetUInt32() == self);

        player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = squire }.Write());
        player.Next(MessageType.Notify, NotifyMessage.Read, Follows);
        // The greeting must be spoken by the squire himself.
        Assert.Equal(squire, player.Chat(c => c.Text == "At your service.").Speaker);

        player.Request("associate-command", J(new { target = squire, command = -5 }));
        player.Chat(c => c.Text == "Lead on.");
        player.Request("associate-command", J(new { target = squire, command = -17 }));
        // After -17 the wait is for a party notice in which the squire no longer follows this
        // player.
        player.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "party" && !Follows(n));
        player.Chat(c => c.Text == "Farewell.");
    }

    [Fact]
    public void TwoCreaturesMadeEachOthersHenchmanEndInOneFaction()
    {
        // Only the setUp callback runs here: it makes each creature the other's henchman and
        // asserts that their factions are then the same, with no player joining.
        using var server = new StandInServer(setUp: game =>
        {
            var world = game.World;
            var guard = world.AllObjects.OfType<Creature>().Single(c => c.Tag == "guard");
            var squire = world.AllObjects.OfType<Creature>().Single(c => c.Tag == "squire");
            AssociateService.Add(world, guard, squire, AssociateService.Henchman);
            AssociateService.Add(world, squire, guard, AssociateService.Henchman);
            Assert.Equal(guard.Faction, squire.Faction);
        });
    }

    /// <summary>The quickbar's slots as the server last sent them.</summary>
    static WelleDex.Content.QuickbarSlot?[] Quickbar(Player player)
    {
        player.Request("quickbar");
        // The Web options give camelCase, case-insensitive names, so the notice's fields bind to
        // QuickbarSlot.
        return Json(player.Notice("quickbar")).GetProperty("slots").Deserialize<WelleDex.Content.QuickbarSlot?[]>(JsonSerializerOptions.Web)!;
    }

    [Fact]
    public void AQuickbarSlotIsSavedWithTheCharacterAndOfferedAgainAtTheNextLogIn()
    {
        // The server is started with character selection, so a saved character is offered again
        // when the player rejoins.
        using var server = new StandInServer("--vault Server --character-selection");
        // The block disposes the first connection before the same name joins again.
        using (var first = PlayProgressionTests.Create(server, "Tamsin", CharacterTests.Ada))
        {
            first.Enter();
            first.Request("quickbar-set", J(new { index = 0, slot = new { Kind = "feat", Id = 28 } }));
            // The "is { }" pattern guards against an empty slot; an empty slot yields the default
            // tuple, which fails the assertion.
            Assert.Equal(("feat", 28), Quickbar(first)[0] is { } set ? (set.Kind, set.Id) : default);
        }

        using var again = server.Join("Tamsin");
        // Assert.Single also checks that the character list holds only the character saved above.
        var entry = Assert.Single(again.Next(MessageType.CharacterList, CharacterListMessage.Read).Characters);
        again.Send(new CharacterChoiceMessage { File = entry.File }.Write());
        again.Enter();

        var slots = Quickbar(again);
        Assert.Equal(("feat", 28), slots[0] is { } saved ? (saved.Kind, saved.Id) : default);
        // Every slot except the one set comes back empty.
        Assert.All(slots.Skip(1), Assert.Null);
    }

    [Theory]
    [InlineData("""{"index":36,"slot":{"Kind":"feat","Id":28}}""")]      // past the bar's 36 slots
    [InlineData("""{"index":0,"slot":{"Kind":"potion","Id":28}}""")]     // a kind the bar has not
    [InlineData("""{"index":0,"slot":{"Kind":"item","Item":4000}}""")]   // an item the player does not own
    public void AQuickbarSlotOffTheBarOfAnUnknownKindOrAnItemNotOwnedIsNotSet(string request)
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        player.Enter();

        player.Request("quickbar-set", request);

        // With nothing set the server has no bar to send.
        player.Request("quickbar");
        // With no slot ever set, "slots" is JSON null rather than an array of empty slots.
        Assert.Equal(JsonValueKind.Null, Json(player.Notice("quickbar")).GetProperty("slots").ValueKind);
    }
}
