using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Compiler;

namespace WelleDex.Stubs;

/// <summary>
/// Writes the stand-in for the game's install, for running the server and its tests where the game can't be had:
/// <c>game/ovr</c> (the checked-in base tables, script declarations, tileset and tile model), the base talk table
/// <c>game/lang/en/data/dialog.tlk</c> (written by the talk-table writer here), the module
/// <c>user/modules/standin.mod</c> built here with the project's own writers, and <c>config/local.json</c>
/// pointing at both.
/// </summary>
/// <remarks>
/// The module: the area <c>square</c> (2 × 2 tiles, the one at the far corner with a block in its middle) with
/// the player's start, a guard who talks (dialog
/// <c>guard</c>, which opens the journal quest <c>q_cellar</c> and the store), a door, a torch on the ground, a store, a
/// hostile rat, a chest with a ring, gems and gold, and a transition trigger to the waypoint in the area <c>cellar</c> (1 tile); its chat script lets a Dungeon
/// Master stop the server by saying <c>!shutdown</c>. For the player's panels: a squire who joins as a henchman, a
/// notice board that opens a script window, the shed key, a spark stone and, in the cellar, a barrel to cast at.
/// </remarks>
public static class StandIn
{
    public const string Module = "standin";

    /// <summary>The classes table's rows, numbered as the code names them.</summary>
    public const int Fighter = 4, Wizard = 10;

    /// <summary>The base talk table's lines, by strref: the names the base tables point at (the dirt's tile action,
    /// the race, the classes, the skills, the feat; the remote stand-in's guard) and the lines the server takes
    /// from it by number (joining and leaving, an area's PvP setting, rest, barter and the party invitation; the
    /// remote stand-in's item received).</summary>
    static readonly Dictionary<uint, string> BaseTalk = new()
    {
        [1] = "Kneel", [2] = "Human", [3] = "Fighter", [4] = "Wizard", [5] = "Heal", [6] = "Hide", [7] = "Spellcraft",
        [8] = "Power Attack", [10] = "Guard",
        [6610] = "<PlayerName> has joined as a player", [6611] = "<PlayerName> has joined as a Dungeon Master",
        [6612] = "<PlayerName> has left as a player", [6613] = "<PlayerName> has left as a Dungeon Master",
        [6836] = "<FullName> would like to trade.",
        [8013] = "Full PvP: players may attack each other anywhere in this area.",
        [8014] = "Party PvP: players outside your party may attack you in this area.",
        [8015] = "No PvP: players may not attack each other in this area.",
        [10468] = "You now have <CUSTOM0>.",
        [66234] = "You cannot rest with enemies nearby.",
        [66776] = "<CUSTOM0> has invited you to join a party.",
    };

    /// <summary>Writes the stand-in under <paramref name="root"/> and returns the path of its config file.</summary>
    public static string Write(string root)
    {
        root = Path.GetFullPath(root);
        string game = Path.Combine(root, "game"), user = Path.Combine(root, "user");
        var assembly = typeof(StandIn).Assembly;
        var files = assembly.GetManifestResourceNames().ToDictionary(n => n.Replace('\\', '/'), n => n);
        foreach (var (name, resource) in files.Where(f => f.Key.StartsWith("game/")))
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var file = File.Create(path);
            stream.CopyTo(file);
        }

        var entries = new List<ErfEntry>();
        void Add(string resref, ushort type, byte[] data) => entries.Add(new ErfEntry(resref, type, data));
        void Gff(string resref, ushort type, GffStruct root) =>
            Add(resref, type, WelleDex.Aurora.Formats.Gff.Write(root, ResType.Extension(type).ToUpperInvariant().PadRight(4)));

        Gff("module", ResType.Ifo, Ifo());
        Gff("square", ResType.Are, Are("square", "Square", 2, 2, 0, 0, 0, 1));
        Gff("square", ResType.Git, SquareGit());
        Gff("cellar", ResType.Are, Are("cellar", "Cellar", 1, 1, 0).SetResRef("OnEnter", "sc_cellar"));
        Gff("cellar", ResType.Git, new GffStruct(uint.MaxValue)
            .SetList("WaypointList", [Waypoint("wp_cellar", new(5, 5, 0))])
            .SetList("Placeable List", [new GffStruct(9)
                .SetString("Tag", "barrel").SetLocString("LocName", Text("Barrel")).SetResRef("TemplateResRef", "barrel")
                .SetDWord("Appearance", 0).SetByte("Static", 0).SetByte("Plot", 0).SetShort("HP", 5).SetShort("CurrentHP", 5)
                .SetFloat("X", 8).SetFloat("Y", 5).SetFloat("Z", 0).SetFloat("Bearing", 0)]));
        Gff("guard", ResType.Dlg, Dialog());
        Gff("module", ResType.Jrl, Journal());
        Gff("it_torch", ResType.Uti, Torch());
        Gff("rat", ResType.Utc, Rat());
        // The cow the client's effects tour (tests/scripts/fx_spawn.nss) creates beside the player.
        Gff("nw_cow", ResType.Utc, Rat().SetString("Tag", "nw_cow").SetResRef("TemplateResRef", "nw_cow")
            .SetLocString("FirstName", Text("Cow")).SetWord("FactionID", 2));
        Gff("enc_rats", ResType.Ute, Encounter());
        Gff("creaturepalcus", ResType.Itp, Palette("Vermin", "rat", "Rat"));
        Gff("itempalcus", ResType.Itp, Palette("Lights", "it_torch", "Torch"));
        // A table only clients read: the module's loading screens.
        Add("loadscreens", ResType.TwoDA, System.Text.Encoding.ASCII.GetBytes(
            "2DA V2.0\n\n   Label   BMPResRef\n0  ****    ****\n1  ****    ****\n2  Square  ls_square\n"));
        Gff("nw_it_gold001", ResType.Uti, Loot("nw_it_gold001", "Gold", 76, 1));

        // Scripts are compiled against the stand-in's own declarations.
        var definitions = NssDefinitions.Parse(File.ReadAllText(Path.Combine(game, "ovr", "nwscript.nss")));
        foreach (var (name, resource) in files.Where(f => f.Key.StartsWith("module/") && f.Key.EndsWith(".nss")))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            string resref = Path.GetFileNameWithoutExtension(name);
            Add(resref, ResType.Ncs, NssCompiler.Compile(reader.ReadToEnd(), resref + ".nss", definitions, null, out var error)
                ?? throw new InvalidDataException(error));
        }

        string modules = Path.Combine(user, "modules");
        Directory.CreateDirectory(modules);
        File.WriteAllBytes(Path.Combine(modules, Module + ".mod"), Erf.Write(entries, "MOD "));
        // The module's own talk table, which a server that serves content hands to joining clients.
        Directory.CreateDirectory(Path.Combine(user, "tlk"));
        File.WriteAllBytes(Path.Combine(user, "tlk", Module + ".tlk"), TalkTable(new() { [0] = "Welcome to the stand-in." }));
        // The install's base talk table, which the server and the client read names and lines from.
        string data = Path.Combine(game, "lang", "en", "data");
        Directory.CreateDirectory(data);
        File.WriteAllBytes(Path.Combine(data, "dialog.tlk"), TalkTable(BaseTalk));

        string config = Path.Combine(root, "config", "local.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, JsonSerializer.Serialize(new
        {
            gameRoot = game, userRoot = user, module = Module, language = "en", liveUserData = true,
        }));
        return config;
    }

    static LocString Text(string text) => new(text);

    static GffStruct Ifo() => new GffStruct(uint.MaxValue)
        .SetLocString("Mod_Name", Text("Stand-in"))
        .SetString("Mod_Tag", Module)
        .SetResRef("Mod_Entry_Area", "square")
        .SetFloat("Mod_Entry_X", 5).SetFloat("Mod_Entry_Y", 5).SetFloat("Mod_Entry_Z", 0)
        .SetFloat("Mod_Entry_Dir_X", 1).SetFloat("Mod_Entry_Dir_Y", 0)
        .SetResRef("Mod_OnPlrChat", "sc_chat")
        .SetResRef("Mod_OnPlrDeath", "sc_death").SetResRef("Mod_OnSpawnBtnDn", "sc_respawn").SetResRef("Mod_OnPlrTileAct", "sc_tileact")
        .SetString("Mod_CustomTlk", Module)
        .SetList("Mod_HakList", [])
        .SetList("Mod_Area_list", [new GffStruct(6).SetResRef("Area_Name", "square"), new GffStruct(6).SetResRef("Area_Name", "cellar")]);

    /// <summary>An area of <paramref name="width"/> × <paramref name="height"/> tiles of the stand-in tileset, row by
    /// row: 0 a floor, 1 a floor with a block in its middle.</summary>
    static GffStruct Are(string resref, string name, int width, int height, params int[] tiles) => new GffStruct(uint.MaxValue)
        .SetString("Tag", resref)
        .SetLocString("Name", Text(name))
        .SetResRef("Tileset", "tst01")
        .SetInt("Width", width).SetInt("Height", height)
        .SetList("Tile_List", tiles
            .Select(tile => new GffStruct(1).SetInt("Tile_ID", tile).SetInt("Tile_Orientation", 0).SetInt("Tile_Height", 0))
            .ToList());

    static GffStruct SquareGit() => new GffStruct(uint.MaxValue)
        .SetList("Creature List", [Guard(), Rat(), Squire()])
        .SetList("Door List", [new GffStruct(8)
            .SetString("Tag", "door_shed").SetLocString("LocName", Text("Shed door")).SetResRef("TemplateResRef", "door_shed")
            .SetDWord("GenericType_New", 0).SetByte("Appearance", 0)
            .SetByte("Lockable", 1).SetByte("KeyRequired", 1).SetString("KeyName", "key_shed")
            .SetFloat("X", 15).SetFloat("Y", 5).SetFloat("Z", 0).SetFloat("Bearing", 0)])
        .SetList("WaypointList", [Waypoint("wp_square", new(3, 3, 0)).SetByte("HasMapNote", 1).SetLocString("MapNote", Text("The square"))])
        .SetList("Encounter List", [Encounter(7)
            .SetByte("Active", 0).SetFloat("XPosition", 10).SetFloat("YPosition", 2).SetFloat("ZPosition", 0)
            .SetList("Geometry", Square(2).Select(p => new GffStruct(1).SetFloat("X", p.X).SetFloat("Y", p.Y).SetFloat("Z", 0)).ToList())])
        .SetList("TriggerList", [new GffStruct(1)
            .SetString("Tag", "to_cellar").SetLocString("LocalizedName", Text("To the cellar")).SetResRef("TemplateResRef", "to_cellar")
            .SetInt("Type", 1).SetString("LinkedTo", "wp_cellar").SetByte("LinkedToFlags", 2)
            .SetFloat("XPosition", 18).SetFloat("YPosition", 2).SetFloat("ZPosition", 0)
            .SetList("Geometry", Square(2).Select(p => new GffStruct(3)
                .SetFloat("PointX", p.X).SetFloat("PointY", p.Y).SetFloat("PointZ", 0)).ToList())])
        .SetList("StoreList", [new GffStruct(11)
            .SetString("Tag", "shop").SetLocString("LocName", Text("Shop")).SetResRef("TemplateResRef", "shop")
            .SetInt("MarkUp", 100).SetInt("MarkDown", 50).SetInt("StoreGold", -1).SetInt("IdentifyPrice", 10)
            .SetFloat("XPosition", 4).SetFloat("YPosition", 16).SetFloat("ZPosition", 0)
            .SetList("StoreList", [new GffStruct(0).SetList("ItemList",
                [new GffStruct(0).SetResRef("InventoryRes", "it_torch").SetByte("Infinite", 1)])])])
        .SetList("Placeable List", [new GffStruct(9)
            .SetString("Tag", "chest").SetLocString("LocName", Text("Chest")).SetResRef("TemplateResRef", "chest")
            .SetDWord("Appearance", 0).SetByte("HasInventory", 1).SetByte("Useable", 1)
            .SetFloat("X", 7).SetFloat("Y", 11).SetFloat("Z", 0).SetFloat("Bearing", 0)
            .SetList("ItemList", [Ring(), Loot("it_gem", "Gem", 1, 5), Loot("nw_it_gold001", "Gold", 76, 20)]),
            new GffStruct(9)
            .SetString("Tag", "board").SetLocString("LocName", Text("Notice board")).SetResRef("TemplateResRef", "board")
            .SetDWord("Appearance", 0).SetByte("Useable", 1).SetResRef("OnUsed", "sc_board")
            .SetFloat("X", 3).SetFloat("Y", 7).SetFloat("Z", 0).SetFloat("Bearing", 0)])
        .SetList("List", [Torch()
            .SetFloat("XPosition", 8).SetFloat("YPosition", 14).SetFloat("ZPosition", 0)
            .SetFloat("XOrientation", 1).SetFloat("YOrientation", 0),
            Loot("key_shed", "Shed key", 1, 1)
            .SetFloat("XPosition", 11).SetFloat("YPosition", 4).SetFloat("ZPosition", 0)
            .SetFloat("XOrientation", 1).SetFloat("YOrientation", 0),
            SparkStone()
            .SetFloat("XPosition", 6).SetFloat("YPosition", 3).SetFloat("ZPosition", 0)
            .SetFloat("XOrientation", 1).SetFloat("YOrientation", 0)]);

    /// <summary>The encounter of rats: the square's, and the blueprint a Dungeon Master spawns.</summary>
    static GffStruct Encounter(uint id = uint.MaxValue) => new GffStruct(id)
        .SetString("Tag", "enc_rats").SetLocString("LocalizedName", Text("Rats")).SetResRef("TemplateResRef", "enc_rats")
        .SetList("CreatureList", [new GffStruct(0).SetResRef("ResRef", "rat").SetFloat("CR", 1)]);

    /// <summary>The corners of a square of side <paramref name="side"/> from the origin.</summary>
    static Vector2[] Square(float side) => [new(0, 0), new(side, 0), new(side, side), new(0, side)];

    static GffStruct Waypoint(string tag, Vector3 at) => new GffStruct(5)
        .SetString("Tag", tag).SetLocString("LocalizedName", Text(tag)).SetResRef("TemplateResRef", tag)
        .SetFloat("XPosition", at.X).SetFloat("YPosition", at.Y).SetFloat("ZPosition", at.Z)
        .SetFloat("XOrientation", 1).SetFloat("YOrientation", 0);

    static GffStruct Guard() => new GffStruct(4)
        .SetString("Tag", "guard").SetResRef("TemplateResRef", "guard")
        .SetLocString("FirstName", Text("Guard")).SetLocString("LastName", Text(""))
        .SetWord("Appearance_Type", 0).SetByte("Race", 0).SetByte("Gender", 0)
        .SetResRef("Conversation", "guard").SetWord("FactionID", 4)
        .SetShort("CurrentHitPoints", 8).SetShort("MaxHitPoints", 8).SetShort("HitPoints", 8)
        .SetByte("Str", 12).SetByte("Dex", 10).SetByte("Con", 12).SetByte("Int", 10).SetByte("Wis", 10).SetByte("Cha", 10)
        .SetInt("WalkRate", 4)
        .SetList("ClassList", [new GffStruct(2).SetInt("Class", Fighter).SetShort("ClassLevel", 1)])
        .SetFloat("XPosition", 4).SetFloat("YPosition", 12).SetFloat("ZPosition", 0)
        .SetFloat("XOrientation", -1).SetFloat("YOrientation", 0);

    /// <summary>A squire who joins a player who talks to him as a henchman and answers his master's commands.</summary>
    static GffStruct Squire() => new GffStruct(4)
        .SetString("Tag", "squire").SetResRef("TemplateResRef", "squire")
        .SetLocString("FirstName", Text("Squire")).SetLocString("LastName", Text(""))
        .SetWord("Appearance_Type", 0).SetByte("Race", 0).SetByte("Gender", 0)
        .SetResRef("ScriptDialogue", "sc_squire").SetWord("FactionID", 2)
        .SetShort("CurrentHitPoints", 6).SetShort("MaxHitPoints", 6).SetShort("HitPoints", 6)
        .SetByte("Str", 10).SetByte("Dex", 10).SetByte("Con", 10).SetByte("Int", 10).SetByte("Wis", 10).SetByte("Cha", 10)
        .SetInt("WalkRate", 4)
        .SetList("ClassList", [new GffStruct(2).SetInt("Class", Fighter).SetShort("ClassLevel", 1)])
        .SetFloat("XPosition", 11).SetFloat("YPosition", 9).SetFloat("ZPosition", 0)
        .SetFloat("XOrientation", -1).SetFloat("YOrientation", 0);

    /// <summary>A hostile rat, weak, easy to hit and worth a little experience.</summary>
    static GffStruct Rat() => new GffStruct(4)
        .SetString("Tag", "rat").SetResRef("TemplateResRef", "rat")
        .SetLocString("FirstName", Text("Rat")).SetLocString("LastName", Text(""))
        .SetWord("Appearance_Type", 0).SetByte("Race", 0).SetWord("FactionID", 1).SetFloat("ChallengeRating", 1)
        .SetShort("CurrentHitPoints", 1).SetShort("MaxHitPoints", 1).SetShort("HitPoints", 1)
        .SetByte("Str", 3).SetByte("Dex", 3).SetByte("Con", 10).SetByte("Int", 2).SetByte("Wis", 10).SetByte("Cha", 2)
        .SetInt("WalkRate", 4)
        .SetList("ClassList", [new GffStruct(2).SetInt("Class", Fighter).SetShort("ClassLevel", 1)])
        .SetFloat("XPosition", 7).SetFloat("YPosition", 5).SetFloat("ZPosition", 0)
        .SetFloat("XOrientation", -1).SetFloat("YOrientation", 0);

    /// <summary>A talk table (TLK V3.0) holding <paramref name="texts"/> under their strrefs; the entries between
    /// them hold no text.</summary>
    static byte[] TalkTable(Dictionary<uint, string> texts)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        uint count = texts.Keys.Max() + 1;
        writer.Write("TLK V3.0"u8);
        writer.Write(0u);
        writer.Write(count);
        writer.Write(20 + 40 * count);
        uint offset = 0;
        for (uint strref = 0; strref < count; strref++)
        {
            // Text present or not, no sound; where the text starts in the string data and how long it is.
            uint length = texts.TryGetValue(strref, out var text) ? (uint)text.Length : 0;
            writer.Write(text != null ? 1u : 0u); writer.Write(new byte[24]);
            writer.Write(offset); writer.Write(length); writer.Write(0f);
            offset += length;
        }
        foreach (var (_, text) in texts.OrderBy(t => t.Key)) writer.Write(System.Text.Encoding.ASCII.GetBytes(text));
        return stream.ToArray();
    }

    /// <summary>A Dungeon Master's palette: one folder holding one blueprint.</summary>
    static GffStruct Palette(string folder, string resref, string name) => new GffStruct(uint.MaxValue)
        .SetList("MAIN", [new GffStruct(0).SetString("NAME", folder)
            .SetList("LIST", [new GffStruct(0).SetString("NAME", name).SetResRef("RESREF", resref)])]);

    static GffStruct Torch() => new GffStruct(0)
        .SetString("Tag", "torch").SetResRef("TemplateResRef", "it_torch")
        .SetLocString("LocalizedName", Text("Torch")).SetLocString("DescIdentified", Text("A torch."))
        .SetInt("BaseItem", 0).SetWord("StackSize", 1).SetDWord("Cost", 2).SetByte("Identified", 1)
        .SetByte("Dropable", 1);

    /// <summary>An identified item of <paramref name="baseItem"/>, a stack of <paramref name="stack"/>.</summary>
    static GffStruct Loot(string resref, string name, int baseItem, int stack) => new GffStruct(0)
        .SetString("Tag", resref).SetResRef("TemplateResRef", resref).SetLocString("LocalizedName", Text(name))
        .SetInt("BaseItem", baseItem).SetWord("StackSize", (ushort)stack).SetByte("Identified", 1).SetByte("Dropable", 1);

    /// <summary>A gem that casts the spell Spark (spells.2da row 0) as often as it is used.</summary>
    static GffStruct SparkStone() => Loot("it_spark", "Spark stone", 1, 1)
        .SetList("PropertiesList", [new GffStruct(0).SetWord("PropertyName", 15).SetWord("Subtype", 0)
            .SetByte("CostTable", 3).SetWord("CostValue", 13).SetByte("Param1", 255).SetByte("Param1Value", 0)
            .SetByte("ChanceAppear", 100).SetByte("Useable", 1)]);

    /// <summary>A ring of protection, not yet identified.</summary>
    static GffStruct Ring() => Loot("it_ring", "Ring of Protection", 2, 1).SetByte("Identified", 0)
        .SetList("PropertiesList", [new GffStruct(0).SetWord("PropertyName", 1).SetWord("Subtype", 0)
            .SetByte("CostTable", 2).SetWord("CostValue", 1).SetByte("Param1", 255).SetByte("Param1Value", 0)]);

    /// <summary>The guard greets the player; asking for work opens the cellar quest, asking for wares opens the store.</summary>
    static GffStruct Dialog()
    {
        static GffStruct Link(int index) => new GffStruct(0).SetDWord("Index", (uint)index).SetResRef("Active", "");
        return new GffStruct(uint.MaxValue)
            .SetList("EntryList", [
                new GffStruct(0).SetLocString("Text", Text("Welcome to the square.")).SetList("RepliesList", [Link(0).SetResRef("Active", "sc_nowork"), Link(1)]),
                new GffStruct(1).SetLocString("Text", Text("Have a look in the cellar."))
                    .SetString("Quest", "q_cellar").SetDWord("QuestEntry", 1).SetList("RepliesList", []),
            ])
            .SetList("ReplyList", [
                new GffStruct(0).SetLocString("Text", Text("Is there work?")).SetList("EntriesList", [Link(1)]),
                new GffStruct(1).SetLocString("Text", Text("Show me your wares.")).SetResRef("Script", "sc_shop").SetList("EntriesList", []),
            ])
            .SetList("StartingList", [Link(0)]);
    }

    static GffStruct Journal() => new GffStruct(uint.MaxValue)
        .SetList("Categories", [new GffStruct(0)
            .SetString("Tag", "q_cellar").SetLocString("Name", Text("The cellar")).SetDWord("XP", 1000)
            .SetList("EntryList", [
                new GffStruct(0).SetDWord("ID", 1).SetLocString("Text", Text("The guard asked me to look in the cellar.")).SetWord("End", 0),
                new GffStruct(1).SetDWord("ID", 2).SetLocString("Text", Text("I have seen the cellar.")).SetWord("End", 1),
            ])]);
}
