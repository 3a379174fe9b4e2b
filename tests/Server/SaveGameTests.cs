using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class SaveGameTests
{
    /// <summary>The stand-in server with saved games on, as a single-player host runs it.</summary>
    static StandInServer Server(Action<GameServer>? setUp = null) => new("", game =>
    {
        game.Options.SaveGames = true;
        setUp?.Invoke(game);
    });

    /// <summary>
    /// Returns the root of the notice's JSON payload.
    /// </summary>
    static JsonElement Json(NotifyMessage notice) => JsonDocument.Parse(notice.Json).RootElement;

    /// <summary>The saves as the next list the server sends shows them.</summary>
    static JsonElement[] Saves(Player player) => [.. Json(player.Notice("saves-list")).GetProperty("saves").EnumerateArray()];

    /// <summary>The message of the next save or load result, which must say it went well.</summary>
    static string Done(Player player, string action)
    {
        // Results for the other action are skipped, so a save result and a load result cannot be
        // confused.
        var result = Json(player.Next(MessageType.Notify, NotifyMessage.Read,
            n => n.Kind == "save-result" && Json(n).GetProperty("action").GetString() == action));
        // The whole result serves as the assert's message, so a failed save or load shows its
        // reason.
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        return result.GetProperty("message").GetString()!;
    }

    static Vector3 WalkNorth(Player player, uint self, Vector3 from)
    {
        player.Send(new MoveInputMessage { Direction = Vector3.UnitY }.Write());
        // Waiting until the creature is more than 2 units past its start makes sure it has really
        // moved.
        var moved = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position.Y > from.Y + 2);
        // A zero direction stops the walk. The wait for speed 0 then gives the position the
        // creature rests at, which a later save or load has to match exactly.
        player.Send(new MoveInputMessage { Direction = Vector3.Zero }.Write());
        return player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Speed == 0).Position;
    }

    /// <summary>The player's creature after a load has put the player back in.</summary>
    static SpawnMessage Reentered(Player player)
    {
        // A load sends the area first and then the object the player now controls; that object's
        // spawn is looked up in Seen.
        player.Next(MessageType.LoadArea, LoadAreaMessage.Read);
        return player.Seen[player.Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId];
    }

    [Fact]
    public void AGameIsSavedListedAndLoadedBackIntoTheRunningServer()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var start = player.Seen[self].Position;

        player.Request("save-game", JsonSerializer.Serialize(new { name = "First" }));
        // The first manual save goes to slot 000002, because slot 000001 belongs to the quick
        // save.
        Assert.Equal("Game saved: First", Done(player, "save"));
        var save = Assert.Single(Saves(player));
        // Each listed save carries its folder, name, kind, area, player and module.
        Assert.Equal(("000002 - First", "First", "manual", "Square", "Tamsin", "Stand-in"),
            (save.GetProperty("folder").GetString(), save.GetProperty("name").GetString(), save.GetProperty("kind").GetString(),
             save.GetProperty("area").GetString(), save.GetProperty("player").GetString(), save.GetProperty("module").GetString()));
        // Walking after the save makes the load's return to the start visible.
        WalkNorth(player, self, start);

        player.Request("load-game", JsonSerializer.Serialize(new { folder = "000002 - First" }));

        // The character comes back exactly where it stood when the game was saved.
        Assert.Equal(start, Reentered(player).Position);
        Assert.Equal("Loaded: First", Done(player, "load"));
    }

    [Fact]
    public void ACharacterSavedOnItsWaySomewhereWalksOnThereAfterTheLoad()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var target = new Vector3(5, 17, 0);
        // Orders a walk toward (5, 17, 0). The save is made once the character has passed Y 7, so
        // it catches the character part way.
        player.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = target }.Write());
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position.Y > 7);
        player.Request("save-game", JsonSerializer.Serialize(new { name = "Under way" }));
        Done(player, "save");
        // The first walk finishes before the load, so any later arrival can only come from the
        // loaded game.
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && Vector3.Distance(u.Position, target) < 0.5f);

        player.Request("load-game", JsonSerializer.Serialize(new { folder = "000002 - Under way" }));

        var back = Reentered(player);
        // A Y between 7 and 12 shows that the load put the character back part way, not at the
        // target.
        Assert.InRange(back.Position.Y, 7, 12);
        // The character then reaches the target with no new order, so the walk's goal was saved
        // along with it.
        player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == back.ObjectId && Vector3.Distance(u.Position, target) < 0.5f);
    }

    [Fact]
    public void OverwritingASaveWritesTheRunningWorldIntoItsSlot()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        player.Request("save-game", JsonSerializer.Serialize(new { name = "First" }));
        Done(player, "save");
        var walked = WalkNorth(player, self, player.Seen[self].Position);

        // The save panel names the save it overwrites.
        player.Request("save-game", JsonSerializer.Serialize(new { name = "First", folder = "000002 - First" }));
        Done(player, "save");
        // Only one save remains afterwards, still in slot 000002.
        Assert.Equal("000002 - First", Assert.Single(Saves(player)).GetProperty("folder").GetString());
        player.Request("load-game", JsonSerializer.Serialize(new { folder = "000002 - First" }));

        // The load returns the walked position, not the start that the first save held.
        Assert.Equal(walked, Reentered(player).Position);
    }

    [Fact]
    public void SavesTakeTheirSlotsByKindAndName()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        player.Enter();

        // FIRST takes the slot of First, so names match without regard to case, and the newer
        // spelling is kept.
        foreach (string name in new[] { "First", "Second", "FIRST" })
        {
            player.Request("save-game", JsonSerializer.Serialize(new { name }));
            Done(player, "save");
        }
        // The quick save, made last, still takes slot 000001.
        player.Request("quicksave");
        Done(player, "save");

        // Order sorts the folder names, so the order in which the server lists them does not
        // matter.
        Assert.Equal(["000001 - Quick Save", "000002 - FIRST", "000003 - Second"],
            Saves(player).Select(s => s.GetProperty("folder").GetString()).Order());
    }

    [Fact]
    public void AQuickSaveKeepsItsScreenAndQuickLoadBringsItBack()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var start = player.Seen[self].Position;
        // Any bytes serve as the picture; the test only checks that they come back as sent.
        string screen = Convert.ToBase64String("a picture"u8.ToArray());

        player.Request("quicksave", JsonSerializer.Serialize(new { screenshot = screen }));
        Assert.Equal("Game saved: Quick Save", Done(player, "save"));
        var save = Assert.Single(Saves(player));
        Assert.Equal("quick", save.GetProperty("kind").GetString());
        // The list only flags that the save has a screenshot; the picture itself comes on request.
        Assert.True(save.GetProperty("screenshot").GetBoolean());
        player.Request("save-screenshot", JsonSerializer.Serialize(new { folder = save.GetProperty("folder").GetString() }));
        // The tga field returns the same base64 text that was sent.
        Assert.Equal(screen, Json(player.Notice("save-screenshot")).GetProperty("tga").GetString());
        WalkNorth(player, self, start);

        // Quickload takes no folder; it loads the quick save.
        player.Request("quickload");

        Assert.Equal(start, Reentered(player).Position);
        Assert.Equal("Loaded: Quick Save", Done(player, "load"));
    }

    [Theory]
    [InlineData("load-game", "{\"folder\":\"000009 - Nothing\"}", false, "load", "Loading failed: no saved game in '000009 - Nothing'")]
    [InlineData("quickload", "", false, "load", "There is no quick save yet.")]
    [InlineData("save-game", "{\"name\":\"First\"}", true, "save", "You cannot save during a conversation.")]
    [InlineData("save-game", "{\"name\":\"  \"}", false, "save", "Saving failed: a save needs a name")]
    public void ASaveOrLoadThatCannotBeDoneIsRefusedWithItsReason(string kind, string json, bool talking, string action, string message)
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        player.Enter();
        // For the conversation case, talking to the guard and waiting for its dialog leaves a
        // conversation open when the save is requested.
        if (talking)
        {
            player.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = player.Seen.Values.Single(s => s.Tag == "guard").ObjectId }.Write());
            player.Next(MessageType.Dialog, DialogMessage.Read);
        }

        player.Request(kind, json);

        var result = Json(player.Notice("save-result"));
        Assert.Equal((action, false, message),
            (result.GetProperty("action").GetString(), result.GetProperty("ok").GetBoolean(), result.GetProperty("message").GetString()));
        // A refused load sends no new area.
        Assert.Null(player.TryNext(MessageType.LoadArea, LoadAreaMessage.Read));
    }

    /// <summary>A save of the stand-in module as its own archive, compiled scripts and all, with Wren standing in the
    /// cellar: the module's own resources, its areas given the ids the player list refers to.</summary>
    static void WriteNativeSave(GameServer game, string folder)
    {
        // Copies every resource of standin.mod, so the save carries the module's areas and
        // compiled scripts.
        var entries = new List<ErfEntry>();
        using (var module = new ErfSource(Path.Combine(game.World.Resources.Paths.UserRoot, "modules", "standin.mod")))
            foreach (var key in module.Keys)
                entries.Add(new ErfEntry(key.ResRef, key.Type, module.Read(key)!));
        var ifo = Gff.Read(entries.Single(e => e.Type == ResType.Ifo).Data);
        // Areas get ids 100, 101 and so on in list order. The player's AreaId of 101 therefore
        // picks the second area, which the test expects to be the cellar.
        uint id = 100;
        foreach (var area in ifo.GetList("Mod_Area_list")) area.SetDWord("ObjectId", id++);
        // A single player entry: a level-1 character with 6 hit points at (4, 6, 0), facing along
        // X.
        ifo.SetList("Mod_PlayerList", [new GffStruct(0)
            .SetLocString("FirstName", new LocString("Wren")).SetLocString("LastName", new LocString(""))
            .SetWord("Appearance_Type", 0).SetByte("Race", 0)
            .SetShort("CurrentHitPoints", 6).SetShort("MaxHitPoints", 6).SetShort("HitPoints", 6)
            .SetList("ClassList", [new GffStruct(2).SetInt("Class", 0).SetShort("ClassLevel", 1)])
            .SetDWord("AreaId", 101).SetFloat("XPosition", 4).SetFloat("YPosition", 6).SetFloat("ZPosition", 0)
            .SetFloat("XOrientation", 1).SetFloat("YOrientation", 0)]);
        // The old module info is removed, so the archive holds exactly one, the rewritten copy
        // stored as module.
        entries.RemoveAll(e => e.Type == ResType.Ifo);
        entries.Add(new ErfEntry("module", ResType.Ifo, Gff.Write(ifo, "IFO ")));
        string dir = Path.Combine(game.World.Resources.Paths.UserRoot, "saves", folder);
        Directory.CreateDirectory(dir);
        // The entries are written as a module archive named game.sav inside the save folder.
        File.WriteAllBytes(Path.Combine(dir, "game.sav"), Erf.Write(entries, "MOD "));
    }

    [Fact]
    public void ANativeSaveNamedAtLogInIsLoadedAsTheModuleItCarries()
    {
        using var server = Server(game =>
        {
            WriteNativeSave(game, "000005 - Old game");
            // LoadOnLogin names the save folder to load when the player joins.
            game.Options.LoadOnLogin = "000005 - Old game";
        });
        using var player = server.Join("Tamsin");

        // No Enter is sent: joining alone loads the save and hands the player its character.
        var area = player.Next(MessageType.LoadArea, LoadAreaMessage.Read);
        uint self = player.Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId;

        Assert.Equal(("cellar", "Wren", new Vector3(4, 6, 0)), (area.ResRef, player.Seen[self].Name, player.Seen[self].Position));
        Assert.Equal("Loaded: Old game", Done(player, "load"));
        // The server now runs on the save file itself as its module.
        Assert.Equal(Path.Combine(server.Root, "user", "saves", "000005 - Old game", "game.sav"), server.Game.Options.ModulePath);
    }

    [Fact]
    public void ASaveOfTheGameKeepsTheModuleItRunsOn()
    {
        using var server = Server();
        using var player = server.Join("Tamsin");
        player.Enter();
        // The module path as it was before saving.
        string module = server.Game.Options.ModulePath!;
        player.Request("save-game", JsonSerializer.Serialize(new { name = "First" }));
        Done(player, "save");

        player.Request("load-game", JsonSerializer.Serialize(new { folder = "000002 - First" }));

        Done(player, "load");
        // Loading a save of the running module does not switch to another module.
        Assert.Equal(module, server.Game.Options.ModulePath);
    }

    [Fact]
    public void AMissingSaveNamedAtLogInIsReportedAndThePlayerEntersTheModule()
    {
        using var server = Server(game => game.Options.LoadOnLogin = "000005 - Gone");
        using var player = server.Join("Tamsin");

        // The failure arrives as chat, and the join then goes on into the module itself.
        player.Chat(c => c.Text.StartsWith("The saved game could not be loaded"));

        // Enter still works, and the player keeps their own character.
        Assert.Equal("Tamsin", player.Seen[player.Enter()].Name);
    }
}
