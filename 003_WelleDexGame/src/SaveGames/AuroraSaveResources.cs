using WelleDex.Aurora;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;

namespace WelleDex.Game.SaveGames;

/// <summary>
/// The GFF and ERF forms of a world: the module's .ifo, each area's .are
/// and .git, and the player list, as resources for one archive.
/// </summary>
internal static class AuroraSaveResources
{

    /// <summary>
    /// The ERF entries a live <paramref name="world"/> amounts to: <c>module.ifo</c>
    /// (<see cref="ModuleIfo"/>), an .are and a .git for each area, the module's
    /// journal when it has one, its open database, and the player list.
    /// <paramref name="warn"/> is told of any area that cannot be written
    /// (its .are/.git are left out).
    /// </summary>
    public static List<ErfEntry> Build(World world, Action<string> warn)
    {
        // module.ifo goes first, then each area's .are and .git, then the journal and the
        // database, and the player list last.
        // The module.ifo carries the player list as well, where a load reads it back.
        GffStruct players = PlayerList(world, warn);
        var res = new List<ErfEntry>
        {
            new("module", (ushort)ResType.Ifo, Gff.Write(ModuleIfo(world).SetList("Mod_PlayerList", players.GetList("Mod_PlayerList")), "IFO "))
        };

        foreach (var area in world.Areas)
        {
            // Git catches each object's own failure, so only a failure of the area as a whole
            // reaches here. The next area is still written.
            try
            {
                res.Add(new ErfEntry(area.ResRef, (ushort)ResType.Are,
                    Gff.Write(Are(area), "ARE ")));
                res.Add(new ErfEntry(area.ResRef, (ushort)ResType.Git,
                    Gff.Write(Git(world, area, warn), "GIT ")));
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException
                or InvalidCastException or NullReferenceException)
            {
                warn($"area {area.ResRef}: {e.Message}");
            }
        }

        // the module's journal, passed through as it is
        if (world.Resources.Read("module", (ushort)ResType.Jrl) is byte[] journal)
            res.Add(new ErfEntry("module", (ushort)ResType.Jrl, journal));

        // the module's database, when one is open
        if (world.Module.Database is { IsOpen: true } database)
            res.Add(new ErfEntry("module", (ushort)ResType.Sq3,
                CompressedBuffer.Wrap("SQL3", database.Serialize(), 2)));

        res.Add(new ErfEntry("playerlist", (ushort)ResType.Ifo,
            Gff.Write(players, "IFO ")));

        return res;
    }

    private static GffStruct ModuleIfo(World world)
    {
        // Every field set below goes on this clone. Any field the module has that is not set here
        // keeps its value.
        var m = world.Module.Ifo.DeepClone();

        // the live values the module carries
        var clock = world.Clock;
        // The start fields are overwritten with the live clock's year, month, day and hour.
        m.SetDWord("Mod_StartYear", (uint)clock.Year);
        m.SetByte("Mod_StartMonth", clock.Month);
        m.SetByte("Mod_StartDay", clock.Day);
        m.SetByte("Mod_StartHour", clock.Hour);

        m.SetString("Mod_Tag", world.Module.Tag);
        // The area list is rebuilt from the live areas in their order, each as a struct of type 6
        // carrying its object ID.
        m.SetList("Mod_Area_list", world.Areas.Select(a => new GffStruct(6)
            .SetResRef("Area_Name", a.ResRef)
            .SetDWord("ObjectId", a.Id)).ToList());

        // the module's locals
        ObjectSerializer.WriteLocals(m, world.Module.Locals);

        // the module's scripts can change as they run
        foreach (var (field, resRef) in world.Module.Scripts)
            m.SetResRef(field, resRef);

        return m;
    }

    /// <summary>A saved <paramref name="area"/>'s .are form: its identity, tiles, scripts and locals.</summary>
    internal static GffStruct Are(Areas.Area area)
    {
        var a = area.Are.DeepClone();

        // the area's identity
        a.SetString("Tag", area.Tag);
        a.SetLocString("Name", area.Name.Clone());
        a.SetString("ResRef", area.ResRef);

        // the geometry and paint
        a.SetString("Tileset", area.Tileset);
        a.SetInt("Width", area.Width);
        a.SetInt("Height", area.Height);
        // Tiles are written in the order of area.Tiles.
        var tiles = new List<GffStruct>(area.Tiles.Length);
        // AnimLoops packs the three loop flags into bits 0 to 2. For example, 5 (binary 101) gives
        // AnimLoop1 1, AnimLoop2 0 and AnimLoop3 1.
        foreach (var t in area.Tiles)
            tiles.Add(new GffStruct(1)
                .SetInt("Tile_ID", t.Id).SetInt("Tile_Orientation", t.Orientation)
                .SetInt("Tile_Height", t.Height)
                .SetByte("Tile_MainLight1", t.MainLight1).SetByte("Tile_MainLight2", t.MainLight2)
                .SetByte("Tile_SrcLight1", t.SourceLight1).SetByte("Tile_SrcLight2", t.SourceLight2)
                .SetByte("Tile_AnimLoop1", t.AnimLoops & 1).SetByte("Tile_AnimLoop2", (t.AnimLoops >> 1) & 1)
                .SetByte("Tile_AnimLoop3", (t.AnimLoops >> 2) & 1));
        a.SetList("Tile_List", tiles);

        // the area's own scripts
        foreach (var (field, resRef) in area.Scripts)
            a.SetResRef(field, resRef);
        // the area's locals
        ObjectSerializer.WriteLocals(a, area.Locals);

        return a;
    }

    /// <summary>A saved <paramref name="area"/>'s .git form: each of its <paramref name="world"/> game objects' state.</summary>
    internal static GffStruct Git(World world, Areas.Area area, Action<string> warn,
        bool objectIds = true, Func<GameObject, bool>? include = null)
    {
        var g = new GffStruct(0);
        g.SetStruct("AreaProperties", area.Properties.DeepClone());
        // Each list an object kind maps to has a key here, so every one is written below, whether
        // empty or not.
        var lists = new Dictionary<string, List<GffStruct>>
        {
            ["Creature List"] = [], ["Door List"] = [], ["Placeable List"] = [],
            ["WaypointList"] = [], ["TriggerList"] = [], ["SoundList"] = [],
            ["Encounter List"] = [], ["StoreList"] = [], ["List"] = [],
            ["AreaEffectList"] = []
        };
        foreach (var o in area.Objects)
        {
            // destroyed objects, controlled familiars, and player characters
            // that are not a familiar's master are left out of the area
            if (o.IsDestroyed
                || o is Creature { FamiliarController: not null }
                || (o is Creature { IsPC: true } pc && pc.Player?.FamiliarMaster == null))
                continue;

            // the caller's own selection: what to keep
            if (include is not null && !include(o)) continue;

            try
            {
                var (field, s) = ObjectStruct(world, o);
                // An object of a kind with no list is dropped before any state or ID is put on it.
                if (field is null) continue;
                // the object's own live state, over whatever the template supplied
                if (o is not AreaOfEffect) ObjectStateGff.Write(world, o, s);

                // object IDs are written only when asked for
                if (objectIds) s.SetDWord("ObjectId", o.Id);
                lists[field].Add(s);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException
                or InvalidCastException or NullReferenceException or KeyNotFoundException)
            {
                // Only this object is dropped; the rest of the area is still written.
                warn($"{o}: not written to {area.ResRef}.git: {e.Message}");
            }
        }
        foreach (var (field, list) in lists)
            g.SetList(field, list);
        return g;
    }

    /// <summary>
    /// A game object's saved struct and the .git list it belongs to;
    /// no list for a kind of object that is not written.
    /// </summary>
    private static (string? Field, GffStruct Struct) ObjectStruct(World world, GameObject o) => o switch
    {
        Creature c => ("Creature List", Positioned(
            ObjectSerializer.CreatureGff(world, c, 4, false, false), o)),
        Item i => ("List", Positioned(
            ObjectSerializer.ItemGff(world, i, 0, false), o)),
        // a placeable is placed by its X Y Z Bearing
        Placeable p => ("Placeable List", Beared(
            renamed(ObjectSerializer.PlaceableGff(world, p, false), 9), o)),
        Door d => ("Door List", Beared(Common(d.Template, o, 8), o)
            .SetByte("OpenState", d.IsOpen ? 1 : 0)
            .SetByte("Locked", d.Locked ? 1 : 0)
            .SetShort("CurrentHP", d.CurrentHitPoints)
            .SetShort("HP", d.HitPoints)
            .SetString("LinkedTo", d.LinkedTo)
            .SetByte("LinkedToFlags", (int)d.LinkedToFlags)),
        Waypoint w => ("WaypointList", Positioned(Common(null, o, 5), o)
            .SetByte("HasMapNote", w.HasMapNote ? 1 : 0)
            .SetLocString("MapNote", w.MapNote.Clone())),
        // a trigger's geometry is written relative to its position
        Trigger t => ("TriggerList", Positioned(Common(null, o, 1), o)
            .SetInt("Type", t.TriggerType)
            .SetString("LinkedTo", t.LinkedTo)
            .SetByte("LinkedToFlags", (int)t.LinkedToFlags)
            .SetList("Geometry", t.Geometry.Select(p => new GffStruct(3)
                .SetFloat("PointX", p.X - o.Position.X)
                .SetFloat("PointY", p.Y - o.Position.Y)
                .SetFloat("PointZ", p.Z - o.Position.Z)).ToList())),
        Sound s => ("SoundList", Positioned(Common(s.Template, o, 6), o)
            .SetByte("Active", s.Active ? 1 : 0).SetByte("Volume", s.Volume)),
        Encounter e => ("Encounter List", Positioned(Common(e.Template, o, 7), o)
            .SetByte("Active", e.Active ? 1 : 0)
            .SetList("Geometry", e.Geometry.Select(p => new GffStruct(1)
                .SetFloat("X", p.X - o.Position.X)
                .SetFloat("Y", p.Y - o.Position.Y)
                .SetFloat("Z", p.Z - o.Position.Z)).ToList())),
        Store st => ("StoreList", Positioned(Common(st.Template, o, 11), o)
            .SetInt("StoreGold", st.Gold)),
        AreaOfEffect a => ("AreaEffectList", Positioned(Common(null, o, 13), o)
            .SetInt("AreaEffectId", a.AoeId)
            .SetDWord("CreatorId", a.Creator)
            .SetInt("SpellId", a.SpellId)
            // what is left of its duration
            .SetFloat("Duration", a.ExpiresAt > 0
                ? (float)Math.Max(0, a.ExpiresAt - world.Time) : 0)),
        _ => (null, new GffStruct(0))
    };

    /// <summary>
    /// The state every game object shares, over its template's remainder:
    /// tag, template name, name, scripts and locals.
    /// </summary>
    private static GffStruct Common(GffStruct? template, GameObject o, uint structType)
    {
        // Template fields not set below carry over unchanged. With no template, the struct starts
        // empty.
        var s = template?.DeepClone() ?? new GffStruct(0);
        // This is set after the clone, so the template's own struct type never survives.
        s.StructType = structType;
        s.SetString("Tag", o.Tag);
        s.SetResRef("TemplateResRef", o.ResRef);
        s.SetLocString("LocalizedName", o.Name.Clone());
        // Live scripts override the template's entries of the same name.
        foreach (var (field, resRef) in o.Scripts) s.SetResRef(field, resRef);

        // the object's own locals, as they stand
        ObjectSerializer.WriteLocals(s, o.Locals);
        return s;
    }

    // a game object's placed struct
    private static GffStruct Positioned(GffStruct s, GameObject o) => s
        .SetFloat("XPosition", o.Position.X).SetFloat("YPosition", o.Position.Y)
        .SetFloat("ZPosition", o.Position.Z)
        .SetFloat("XOrientation", MathF.Cos(o.Facing))
        .SetFloat("YOrientation", MathF.Sin(o.Facing));

    // a structure (a placeable or a door) is placed by its X Y Z Bearing —
    // the angle it faces about its vertical axis
    private static GffStruct Beared(GffStruct s, GameObject o) => s
        .SetFloat("X", o.Position.X).SetFloat("Y", o.Position.Y)
        .SetFloat("Z", o.Position.Z).SetFloat("Bearing", o.Facing);

    // sets a struct's type and hands the struct back
    private static GffStruct renamed(GffStruct s, uint type) { s.StructType = type; return s; }

    private static GffStruct PlayerList(World world, Action<string> warn)
    {
        var list = new List<GffStruct>();
        foreach (var pc in Players(world))
        {
            var s = Bic(world, pc, warn);
            // A character that failed has already been reported through warn and is left out.
            if (s is null) continue;
            // Bic builds the struct with type uint.MaxValue, but each entry in the player list
            // gets type 0.
            s.StructType = 0;
            list.Add(s);
        }
        return new GffStruct(0).SetList("Mod_PlayerList", list);
    }

    /// <summary>The player characters written to the player list.</summary>
    public static IEnumerable<Creature> Players(World world) => WelleDex.Game.Players.FamiliarPossession.Players(world);

    /// <summary>
    /// One player character's .bic: the creature with its position, its
    /// area and its object ID. Null when the creature cannot be written.
    /// </summary>
    public static GffStruct? Bic(World world, Creature pc, Action<string> warn)
    {
        // Only these exception kinds turn into a null result; any other escapes to the caller.
        try
        {
            var s = ObjectSerializer.CreatureGff(world, pc, uint.MaxValue, true, false);
            // The character's own live state, which a load reads back: its effects and queued actions.
            ObjectStateGff.Write(world, pc, s);
            // Facing (in radians) goes out as a unit vector. A facing of 0 gives XOrientation 1
            // and YOrientation 0; π/2 gives 0 and 1.
            Positioned(s, pc);
            // A character in no area gets no AreaResRef field.
            if (pc.Area is { } area) s.SetResRef("AreaResRef", area.ResRef).SetDWord("AreaId", area.Id);
            // The account that plays the character, so a load hands it back to the same player.
            s.SetString("Mod_CommntyName", (pc.Player ?? pc.FamiliarController)?.PlayerName ?? "");
            // Unlike in Git, the object ID is always written here.
            s.SetDWord("ObjectId", pc.Id);
            return s;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
            or InvalidCastException or NullReferenceException or KeyNotFoundException)
        {
            warn($"{pc}: character not written: {e.Message}");
            return null;
        }
    }
}
