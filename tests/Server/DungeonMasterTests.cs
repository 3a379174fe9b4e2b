using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

/// <summary>The Dungeon Master's tools, through the requests the DM panel sends. Muting and booting are in
/// <see cref="ChatTests"/> and <see cref="AdministrationTests"/>.</summary>
public class DungeonMasterTests
{
    /// <summary>
    /// Parses a notice's JSON body and returns its root element, which every helper and assertion
    /// below reads properties from.
    /// </summary>
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;

    /// <summary>
    /// Every DM action travels as the one "dm-action" request, with the action name and its
    /// arguments serialized from an anonymous object; the server's answer must be read separately.
    /// </summary>
    static void Act(Player dm, object request) => dm.Request("dm-action", JsonSerializer.Serialize(request));

    /// <summary>The lines of the DM panel the server sends again after an action on <paramref name="target"/>.</summary>
    static string Panel(Player dm, uint target) => string.Join("\n", Json(dm.Next(MessageType.Notify, NotifyMessage.Read,
        n => n.Kind == "dm-examine" && Json(n).GetProperty("target").GetUInt32() == target)).GetProperty("lines").EnumerateArray());

    /// <summary>
    /// The reply's tree nests nodes under short keys: "n" is the shown name, "c" the children and
    /// "r" the resref. Custom is the first node, folders sit under it, and blueprints sit under the
    /// folders.
    /// </summary>
    [Theory]
    [InlineData("creature", "Vermin", "Rat", "rat")]
    public void ThePalettesListTheModulesBlueprints(string kind, string folder, string name, string resref)
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        dm.Enter();

        dm.Request("dm-palette", JsonSerializer.Serialize(new { kind }));

        // The first root node must be the Custom one; exactly one of its folders may carry the
        // row's folder name, and the first blueprint in that folder is checked.
        var custom = Json(dm.Notice("dm-palette")).GetProperty("tree")[0];
        Assert.Equal("Custom", custom.GetProperty("n").GetString());
        var blueprint = Assert.Single(custom.GetProperty("c").EnumerateArray(), f => f.GetProperty("n").GetString() == folder)
            .GetProperty("c")[0];
        Assert.Equal((name, resref), (blueprint.GetProperty("n").GetString(), blueprint.GetProperty("r").GetString()));
    }

    [Fact]
    public void ADungeonMasterSpawnsACreatureOnTheGroundAndAnItemIntoAPlayersPack()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint tamsin = player.Enter();
        // The rat already placed in the area is recorded first, so the newly spawned rat can be
        // told apart from it by object id.
        uint rat = dm.Seen.Values.Single(s => s.Tag == "rat").ObjectId;

        // The spawn asks for a height of 4. The assertion further down expects Z near 0, within
        // 0.01, so the creature is set on the ground rather than at the requested height.
        dm.Request("dm-spawn", JsonSerializer.Serialize(new { kind = "creature", resref = "rat", pos = new[] { 6f, 8f, 4f } }));
        Assert.Equal("Created Rat (rat).", dm.Chat(c => c.Channel == ChatChannel.Server && c.Text.StartsWith("Created")).Text);
        // The ordinary player, not only the DM, must be sent the new rat's spawn.
        var spawned = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.Tag == "rat" && s.ObjectId != rat);
        Assert.Equal(0, spawned.Position.Z, 0.01);

        // "into" names the player's object id, so the torch goes into her pack; the examine
        // panel's item list then shows it by name.
        dm.Request("dm-spawn", JsonSerializer.Serialize(new { kind = "item", resref = "it_torch", into = tamsin }));
        Assert.Equal("Created Torch (it_torch).", dm.Chat(c => c.Text.StartsWith("Created")).Text);
        dm.Request("dm-examine", JsonSerializer.Serialize(new { target = tamsin }));
        var items = Json(dm.Notice("dm-examine")).GetProperty("items");
        Assert.Contains(items.EnumerateArray(), i => i.GetProperty("name").GetString() == "Torch");

        // An unknown resref answers with a "Could not create" chat line instead of a spawn.
        dm.Request("dm-spawn", JsonSerializer.Serialize(new { kind = "creature", resref = "no_such" }));
        Assert.Equal("Could not create no_such.", dm.Chat(c => c.Text.StartsWith("Could not")).Text);
    }

    [Fact]
    public void ADungeonMasterPossessesACreatureAndGivesItBack()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        // Enter returns the DM's own avatar id, kept so the test can check that control returns to
        // it.
        uint avatar = dm.Enter();
        uint rat = dm.Seen.Values.Single(s => s.Tag == "rat").ObjectId;

        Act(dm, new { action = "possess", target = rat });
        Assert.Equal(rat, dm.Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId);

        // Unpossess takes no target; the server sends a second ControlObject message naming the
        // avatar again.
        Act(dm, new { action = "unpossess" });
        Assert.Equal(avatar, dm.Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId);
    }

    [Fact]
    public void ACreatureSentToLimboLeavesPlayAndComesBackWhereTheDungeonMasterPutsIt()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        player.Enter();
        // The guard's id is taken from the player's view, because the player is the one who must
        // see it leave and come back.
        uint guard = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId;

        // Limbo despawns the guard for the player, and the DM's limbo notice then lists exactly
        // that one creature.
        Act(dm, new { action = "limbo", target = guard });
        player.Next(MessageType.Despawn, DespawnMessage.Read, d => d.ObjectId == guard);
        var limbo = Json(dm.Notice("dm-limbo")).GetProperty("creatures");
        Assert.Equal(guard, Assert.Single(limbo.EnumerateArray()).GetProperty("id").GetUInt32());

        // The position decides where the guard reappears. Only X and Y are checked, against (8,
        // 8); once it is back, the limbo list is sent again and is empty.
        Act(dm, new { action = "from-limbo", target = guard, pos = new[] { 8f, 8f, 0f } });
        var back = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.ObjectId == guard);
        Assert.Equal((8f, 8f), (back.Position.X, back.Position.Y));
        Assert.Empty(Json(dm.Notice("dm-limbo")).GetProperty("creatures").EnumerateArray());
    }

    [Theory]
    [InlineData("give-xp", 1500, "XP 1,500")]
    [InlineData("give-gold", 50, "Gold 50")]
    [InlineData("give-level", 1, "XP 1,000 ")]
    public void ADungeonMasterGivesAPlayerExperienceGoldOrALevel(string action, int amount, string shown)
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint tamsin = player.Enter();

        Act(dm, new { action, target = tamsin, amount });

        // Panel waits for the dm-examine notice the server sends about the target after the action
        // and searches its joined lines.
        Assert.Contains(shown, Panel(dm, tamsin));
    }

    [Fact]
    public void ADungeonMasterSummonsAPlayerAndJumpsToAPoint()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        uint avatar = dm.Enter();
        uint tamsin = player.Enter();

        Act(dm, new { action = "jump-point", pos = new[] { 10f, 4f, 0f } });
        // The filter on X above 9 skips updates still near the start and waits for the one at the
        // jump point.
        var there = dm.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == avatar && u.Position.X > 9).Position;
        Assert.Equal((10f, 4f), (there.X, there.Y));

        Act(dm, new { action = "summon", target = tamsin });
        var summoned = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == tamsin && u.Position.X > 9).Position;
        // The summoned player is placed 1.2 along X from the DM's point (10, 4), at (11.2, 4).
        Assert.Equal((11.2f, 4f), (summoned.X, summoned.Y));
    }

    [Fact]
    public void APlayersDungeonMasterRequestsAreIgnored()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint tamsin = player.Enter();

        // A player sends the same gold request with 50 and a palette request; neither should reach
        // the DM tools.
        Act(player, new { action = "give-gold", target = tamsin, amount = 50 });
        player.Request("dm-palette", JsonSerializer.Serialize(new { kind = "creature" }));
        Act(dm, new { action = "give-gold", target = tamsin, amount = 7 });

        // The panel shows the DM's 7 alone, so the player's 50 was not added.
        Assert.Contains("Gold 7", Panel(dm, tamsin));
        // No notice whose kind starts with "dm-" reaches the player, so the palette request was
        // not answered either.
        Assert.Null(player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind.StartsWith("dm-")));
    }
}
