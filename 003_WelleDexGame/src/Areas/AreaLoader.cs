/*
 * Builds an Area from its .are and .git structs. It copies header fields and scripts, reads music
 * and ambient settings from AreaProperties, loads locals, and registers the area with the world.
 * It then lays out the tiles and instantiates each object list in the GIT. Tile models and
 * placeable and door walkmeshes are transformed into world space and appended to the area's single
 * Walkmesh. Each triangle is tagged with its surface, a walkable flag from surfacemat, and an
 * owner id: 0 for tiles, the object's id for placeables and doors. Every object goes through
 * Place, which registers it, fires Loaded with its GIT struct, and attaches it to the area when
 * one is given.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Models;
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.Areas;

/// <summary>
/// Loads an area: tiles with their transformed walkmeshes, then every object listed in the GIT.
/// Tilesets are procedural (.set is INI), so this is where the visible map and the walkmesh are
/// both assembled.
/// </summary>
public sealed class AreaLoader(World world)
{
    readonly World _world = world;
    readonly ResMan _rm = world.Resources;
    readonly ModelCache _models = world.Models;
    /// <summary>
    /// Read once per loader and consulted for every triangle added through AddWalkmesh.
    /// </summary>
    readonly TwoDA _surfaces = world.Resources.TwoDA("surfacemat");

    /// <summary>Fires for each GIT struct as its object is built.</summary>
    public Action<GameObject, GffStruct> Loaded;

    /// <summary>
    /// A surface counts as walkable only when its Walk cell is exactly the text "1".
    /// </summary>
    bool Walkable(int surface) => _surfaces.Get(surface, "Walk") == "1";

    public Area Load(string resref)
    {
        // A missing .are throws. A missing .git becomes an empty struct, so the area loads with no
        // objects and default music and volume values.
        GffStruct are = _rm.ReadGff(resref, ResType.Are)
            ?? throw new FileNotFoundException($"Area {resref}.are not found");
        GffStruct git = _rm.ReadGff(resref, ResType.Git) ?? new GffStruct();
        return Load(resref, are, git);
    }

    /// <summary>Builds an area from already-parsed .are and .git structs.</summary>
    public Area Load(string resref, GffStruct are, GffStruct git)
    {
        Area area = new()
        {
            ResRef = resref, Are = are, Tag = are.GetString("Tag"),
            Name = are.GetLocString("Name"), Tileset = are.GetString("Tileset"),
            Width = (int)are.GetInt("Width"), Height = (int)are.GetInt("Height"),
        };
        // The area's own event scripts come from the .are struct, not the GIT.
        foreach (string s in new[] { "OnEnter", "OnExit", "OnHeartbeat", "OnUserDefined" })
            area.Scripts[s] = are.GetString(s);
        GffStruct props = git.GetStruct("AreaProperties") ?? new GffStruct();
        area.Properties = props;
        area.MusicDay = (int)props.GetInt("MusicDay");
        area.MusicNight = (int)props.GetInt("MusicNight");
        area.MusicBattle = (int)props.GetInt("MusicBattle");
        area.MusicDelay = (int)props.GetInt("MusicDelay");
        area.AmbientDay = (int)props.GetInt("AmbientSndDay");
        area.AmbientNight = (int)props.GetInt("AmbientSndNight");
        // The two ambient volumes default to 64 when the GIT leaves them out, matching the Area
        // field defaults.
        area.AmbientDayVolume = (int)props.GetInt("AmbientSndDayVol", 64);
        area.AmbientNightVolume = (int)props.GetInt("AmbientSndNitVol", 64);
        // Locals are loaded in this order: AreaProperties (or the .are struct when that is
        // absent), then the .are struct, then the whole GIT if it carries a VarTable.
        area.Locals.LoadFrom(git.GetStruct("AreaProperties") ?? are);
        area.Locals.LoadFrom(are);
        if (git.Has("VarTable")) area.Locals.LoadFrom(git);
        _world.Register(area);

        LoadTiles(area);

        // Lists are processed in this fixed order. Placeable and door walkmeshes are already in
        // the area walkmesh when creatures are positioned with FindSpot, and loose items come
        // last.
        foreach (GffStruct s in git.GetList("Placeable List")) AddPlaceable(area, s);
        foreach (GffStruct s in git.GetList("Door List")) AddDoor(area, s);
        foreach (GffStruct s in git.GetList("WaypointList")) AddWaypoint(area, s);
        foreach (GffStruct s in git.GetList("TriggerList")) AddTrigger(area, s);
        foreach (GffStruct s in git.GetList("SoundList")) AddSound(area, s);
        foreach (GffStruct s in git.GetList("Encounter List")) AddEncounter(area, s);
        foreach (GffStruct s in git.GetList("StoreList")) AddStore(area, s);
        foreach (GffStruct s in git.GetList("Creature List")) AddCreature(area, s);
        foreach (GffStruct s in git.GetList("List")) AddItem(area, s);
        return area;
    }

    void LoadTiles(Area area)
    {
        // A missing .set resource is parsed as empty text. In that case the height step falls back
        // to 5 units per tile height level.
        Ini set = Ini.Parse(_rm.Read(area.Tileset, ResType.Set) ?? []);
        area.TileHeightStep = set.GetFloat("GENERAL", "Transition", 5f);

        List<GffStruct> tiles = area.Are.GetList("Tile_List");
        area.Tiles = new TileInfo[tiles.Count];
        for (int i = 0; i < tiles.Count; i++)
        {
            GffStruct t = tiles[i];
            // AnimLoops packs the three loop flags into bits 0, 1 and 2. For example, loops 1, 0
            // and 1 give 5.
            TileInfo info = new()
            {
                Id = (int)t.GetInt("Tile_ID"), Orientation = (byte)t.GetInt("Tile_Orientation"),
                Height = (sbyte)t.GetInt("Tile_Height"), MainLight1 = (byte)t.GetInt("Tile_MainLight1"),
                MainLight2 = (byte)t.GetInt("Tile_MainLight2"), SourceLight1 = (byte)t.GetInt("Tile_SrcLight1"),
                SourceLight2 = (byte)t.GetInt("Tile_SrcLight2"),
                AnimLoops = (byte)(t.GetInt("Tile_AnimLoop1") | t.GetInt("Tile_AnimLoop2") << 1 | t.GetInt("Tile_AnimLoop3") << 2),
            };
            area.Tiles[i] = info;

            ModelData model = _models.Get(set.Get($"TILE{info.Id}", "Model"));
            // A tile whose model cannot be found keeps its TileInfo entry but contributes no
            // walkmesh.
            if (model == null) continue;

            // Example: with Width 4, index 6 is column 2 and row 1, so the tile is centred at (25,
            // 15, Height * TileHeightStep). Orientation 1 first turns it a quarter turn about Z.
            Matrix4x4 xf = TileTransform(area, i, info);
            // Only mesh nodes flagged as walkmesh are taken from tile models, and all of them get
            // owner 0.
            AddWalkmesh(area.Walkmesh, model, xf, onlyWalkmeshNodes: true, owner: 0, null);
        }
    }

    /// <summary>
    /// Square-tile grid: each tile sits centred in its cell, turned by quarter turns and raised by
    /// its height step.
    /// </summary>
    public static Matrix4x4 TileTransform(Area area, int index, TileInfo t) =>
        Matrix4x4.CreateRotationZ((MathF.PI / 2) * t.Orientation) *
        Matrix4x4.CreateTranslation((index % area.Width + 0.5f) * Area.TileSize,
                                    (index / area.Width + 0.5f) * Area.TileSize,
                                    t.Height * area.TileHeightStep);

    /// <summary>
    /// Worldspace triangles from a model's global node transforms; the shared path for walkmeshes and
    /// for placeable "usewalk" geometry.
    /// </summary>
    void AddWalkmesh(Walkmesh wm, ModelData model, Matrix4x4 xf, bool onlyWalkmeshNodes, int owner,
        Func<ModelPart, bool> filter = null)
    {
        // The global transforms are indexed in parallel with model.Parts, so globals[p] belongs to
        // Parts[p].
        Matrix4x4[] globals = model.RestGlobals();
        for (int p = 0; p < model.Parts.Count; p++)
        {
            ModelPart part = model.Parts[p];
            MeshData mesh = part.Mesh;
            // && binds before ||. Parts with no mesh are always skipped, and non-walkmesh meshes
            // are skipped only when onlyWalkmeshNodes is set.
            if (mesh == null || onlyWalkmeshNodes && !mesh.IsWalkmesh) continue;
            if (filter != null && !filter(part)) continue;
            // Row-vector order: the part's own global transform is applied first, then the tile or
            // object placement.
            Matrix4x4 m = globals[p] * xf;
            // Indices are read three at a time; one or two leftover indices that do not form a
            // triangle are ignored.
            for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
            {
                // Faces past the end of FaceSurfaces get surface 0, and that surface's Walk cell
                // decides their walkability.
                int surface = i / 3 < mesh.FaceSurfaces.Length ? mesh.FaceSurfaces[i / 3] : 0;
                wm.Add(Vector3.Transform(mesh.Vertices[mesh.Indices[i]], m),
                       Vector3.Transform(mesh.Vertices[mesh.Indices[i + 1]], m),
                       Vector3.Transform(mesh.Vertices[mesh.Indices[i + 2]], m),
                       surface, Walkable(surface), owner);
            }
        }
    }

    /// <summary>
    /// Rotates about the local origin first, then moves to the position, so bearing turns the
    /// object in place.
    /// </summary>
    static Matrix4x4 Placement(Vector3 position, float bearing) =>
        Matrix4x4.CreateRotationZ(bearing) * Matrix4x4.CreateTranslation(position);

    /// <summary>
    /// Fills fields shared by every object type. Only the first string of the Description localized
    /// string is kept.
    /// </summary>
    static void ReadCommon(GameObject o, GffStruct s, string nameField = "LocName")
    {
        o.Tag = s.GetString("Tag");
        o.ResRef = s.GetString("TemplateResRef");
        o.Name = s.GetLocString(nameField);
        o.Description = s.GetLocString("Description").FirstString;
        o.Plot = s.GetInt("Plot") != 0;
        o.Locals.LoadFrom(s);
        WorldObjectFields.Load(o, s);
    }

    static void ReadScripts(GameObject o, GffStruct s, params string[] fields)
    {
        foreach (string f in fields) o.Scripts[f] = s.GetString(f);
    }

    /// <summary>
    /// Register runs first, then Loaded sees the object before it is added to area.Objects. With a
    /// null area the object is registered and announced but never attached.
    /// </summary>
    void Place(Area area, GameObject o, GffStruct s = null)
    {
        _world.Register(o);
        if (s != null) Loaded?.Invoke(o, s);
        if (area == null) return;
        o.Area = area;
        area.Objects.Add(o);
        // Adding a trigger or door clears the matching lazy cache on Area so its next read
        // includes the new object.
        if (o is Trigger) area.TriggerCache = null;
        if (o is Door) area.DoorCache = null;
    }

    /// <summary>
    /// Instantiates a placeable from its GIT record, enrolls its walkmesh, and puts the object in the
    /// world.
    /// </summary>
    public Placeable CreatePlaceable(Area area, GffStruct s, Vector3 position, float bearing)
    {
        // Template keeps the GIT struct the placeable was built from.
        Placeable p = new()
        {
            Appearance = (int)s.GetInt("Appearance"), Static = s.GetInt("Static") != 0,
            Useable = s.GetInt("Useable") != 0, HasInventory = s.GetInt("HasInventory") != 0,
            Locked = s.GetInt("Locked") != 0, HitPoints = (int)s.GetInt("HP"),
            CurrentHitPoints = (int)s.GetInt("CurrentHP"), Template = s, Position = position, Facing = bearing,
        };
        ReadCommon(p, s);
        ReadScripts(p, s, "OnClosed", "OnDamaged", "OnDeath", "OnDisarm", "OnHeartbeat", "OnInvDisturbed",
            "OnLock", "OnMeleeAttacked", "OnOpen", "OnSpellCastAt", "OnTrapTriggered", "OnUnlock", "OnUsed",
            "OnUserDefined", "OnClick", "OnDialog");
        Place(area, p, s);
        // The model name is looked up even when area is null, but walkmesh geometry is only added
        // when there is an area.
        string modelName = _rm.TwoDA("placeables").Get(p.Appearance, "ModelName");
        if (area != null && _models.GetWalkmesh(modelName, ResType.Pwk) is { } plcWm)
        {
            // The owner is announced to the walkmesh before the triangles tagged with it are
            // added.
            area.Walkmesh.SetPlaceableOwner((int)p.Id);
            // All nodes of the .pwk model are used, not only nodes flagged as walkmesh.
            AddWalkmesh(area.Walkmesh, plcWm, Placement(position, bearing), onlyWalkmeshNodes: false, (int)p.Id);
        }

        return p;
    }

    void AddPlaceable(Area area, GffStruct s) =>
        CreatePlaceable(area, s, new(s.GetFloat("X"), s.GetFloat("Y"), s.GetFloat("Z")), s.GetFloat("Bearing"));

    void AddDoor(Area area, GffStruct s) =>
        CreateDoor(area, s, new(s.GetFloat("X"), s.GetFloat("Y"), s.GetFloat("Z")), s.GetFloat("Bearing"));

    /// <summary>Instantiates a door and enrolls its DWK states as walkmesh parts.</summary>
    public Door CreateDoor(Area area, GffStruct s, Vector3 position, float bearing)
    {
        // GenericType_New is preferred; GenericType is only used as its default when the newer
        // field is absent.
        Door d = new()
        {
            Appearance = (int)s.GetInt("Appearance"),
            GenericType = (int)s.GetInt("GenericType_New", s.GetInt("GenericType")),
            Locked = s.GetInt("Locked") != 0,
            LinkedTo = s.GetString("LinkedTo"), LinkedToFlags = (byte)s.GetInt("LinkedToFlags"),
            HitPoints = (int)s.GetInt("HP"), CurrentHitPoints = (int)s.GetInt("CurrentHP"),
            Template = s, Position = position, Facing = bearing,
        };
        ReadCommon(d, s);
        ReadScripts(d, s, "OnClick", "OnClosed", "OnDamaged", "OnDeath", "OnDisarm", "OnFailToOpen",
            "OnHeartbeat", "OnLock", "OnMeleeAttacked", "OnOpen", "OnSpellCastAt", "OnTrapTriggered",
            "OnUnlock", "OnUserDefined", "OnDialog");
        Place(area, d, s);
        // The owner id is taken after Place, so it is whatever Id the door carries once
        // registered.
        d.WalkmeshOwner = (int)d.Id;
        string modelName = DoorModel(d);
        // The instance AddWalkmesh is passed as a delegate so the static AddDoorWalkmesh can be
        // driven by any caller that supplies its own adder.
        if (area != null && _models.GetWalkmesh(modelName, ResType.Dwk) is { } dwk)
            AddDoorWalkmesh(area.Walkmesh, d, dwk, Placement(d.Position, d.Facing), this.AddWalkmesh);

        return d;
    }

    public static void AddDoorWalkmesh(Walkmesh wm, Door d, ModelData dwk, Matrix4x4 placement,
        Action<Walkmesh, ModelData, Matrix4x4, bool, int, Func<ModelPart, bool>> add)
    {
        // Parts whose name contains "closed" go under the door's own owner. Parts containing
        // "wg_open1" and "wg_open2" go under leaf owners 1 and 2. Each leaf owner is disabled
        // right after its parts are added, so a new door starts with only its closed geometry
        // enabled. Matching is a case-insensitive substring test, so a part named "WG_Open1_a"
        // counts as leaf 1.
        wm.SetClosedDoorOwner(d.WalkmeshOwner);
        add(wm, dwk, placement, false, d.WalkmeshOwner,
            part => part.Name.Contains("closed", StringComparison.OrdinalIgnoreCase));
        for (int w = 1; w <= 2; w++)
        {
            string wg = "wg_open" + w;
            add(wm, dwk, placement, false, d.LeafOwner(w),
                part => part.Name.Contains(wg, StringComparison.OrdinalIgnoreCase));
            wm.SetOwnerEnabled(d.LeafOwner(w), false);
        }
    }

    /// <summary>A door's mesh model: the doortypes row when it has one, else genericdoors.</summary>
    public string DoorModel(Door d) =>
        d.Appearance > 0 ? _rm.TwoDA("doortypes").Get(d.Appearance, "Model")
                         : _rm.TwoDA("genericdoors").Get(d.GenericType, "ModelName");

    void AddWaypoint(Area area, GffStruct s) => CreateWaypoint(area, s, Positioned(s), Oriented(s));

    static Vector3 Positioned(GffStruct s) => new(s.GetFloat("XPosition"), s.GetFloat("YPosition"), s.GetFloat("ZPosition"));

    /// <summary>
    /// Facing comes from the stored orientation vector through Atan2(y, x). For example, (0, 1)
    /// gives π/2 and (1, 0) gives 0.
    /// </summary>
    static float Oriented(GffStruct s) => MathF.Atan2(s.GetFloat("YOrientation"), s.GetFloat("XOrientation"));

    /// <summary>A waypoint is registered and placed like any other object.</summary>
    public Waypoint CreateWaypoint(Area area, GffStruct s, Vector3 position, float facing)
    {
        Waypoint w = new() { Position = position, Facing = facing, HasMapNote = s.GetInt("HasMapNote") != 0, MapNote = s.GetLocString("MapNote") };
        ReadCommon(w, s, "LocalizedName");
        Place(area, w, s);
        return w;
    }

    void AddTrigger(Area area, GffStruct s) => CreateTrigger(area, s, Positioned(s));

    public Trigger CreateTrigger(Area area, GffStruct s, Vector3 origin)
    {
        Trigger t = new() { Position = origin, TriggerType = (int)s.GetInt("Type"), LinkedTo = s.GetString("LinkedTo"),
            LinkedToFlags = (byte)s.GetInt("LinkedToFlags"), Cursor = (int)s.GetInt("Cursor") };
        // Geometry points are offsets from the trigger origin. Origin (10, 20, 0) with point (1,
        // 2, 0) becomes (11, 22, 0).
        foreach (GffStruct pt in s.GetList("Geometry"))
            t.Geometry.Add(origin + new Vector3(pt.GetFloat("PointX"), pt.GetFloat("PointY"), pt.GetFloat("PointZ")));
        ReadCommon(t, s, "LocalizedName");
        ReadScripts(t, s, "OnClick", "OnDisarm", "OnTrapTriggered", "ScriptHeartbeat", "ScriptOnEnter",
            "ScriptOnExit", "ScriptUserDefine");
        Place(area, t, s);
        return t;
    }

    void AddSound(Area area, GffStruct s) => CreateSound(area, s, Positioned(s));

    public Sound CreateSound(Area area, GffStruct s, Vector3 position)
    {
        // Volume defaults to 127 when the field is absent.
        Sound sound = new()
        {
            Template = s, Position = position,
            Active = s.GetInt("Active") != 0, Continuous = s.GetInt("Continuous") != 0,
            Looping = s.GetInt("Looping") != 0, Positional = s.GetInt("Positional") != 0,
            MaxDistance = s.GetFloat("MaxDistance"), MinDistance = s.GetFloat("MinDistance"),
            Volume = (int)s.GetInt("Volume", 127),
        };
        foreach (GffStruct e in s.GetList("Sounds")) sound.Sounds.Add(e.GetString("Sound"));
        ReadCommon(sound, s, "LocName");
        Place(area, sound, s);
        return sound;
    }

    void AddEncounter(Area area, GffStruct s) => CreateEncounter(area, s, Positioned(s));

    public Encounter CreateEncounter(Area area, GffStruct s, Vector3 origin)
    {
        Encounter e = new() { Position = origin, Active = s.GetInt("Active") != 0, Template = s };
        // Encounter points use X/Y/Z fields rather than the PointX/PointY/PointZ fields triggers
        // use, but are likewise offset from the origin.
        foreach (GffStruct pt in s.GetList("Geometry"))
            e.Geometry.Add(origin + new Vector3(pt.GetFloat("X"), pt.GetFloat("Y"), pt.GetFloat("Z")));
        ReadCommon(e, s, "LocalizedName");
        ReadScripts(e, s, "OnEntered", "OnExhausted", "OnExit", "OnHeartbeat", "OnUserDefined");
        Place(area, e, s);
        return e;
    }

    void AddStore(Area area, GffStruct s) => CreateStore(area, s, Positioned(s), Oriented(s));

    public Store CreateStore(Area area, GffStruct s, Vector3 position, float facing)
    {
        Store store = new() { Position = position, Facing = facing, Template = s };
        ReadCommon(store, s);
        ReadScripts(store, s, "OnOpenStore", "OnStoreClosed");
        Place(area, store, s);
        return store;
    }

    void AddItem(Area area, GffStruct s)
    {
        // StackSize is raised to at least 1, so a stored 0 or negative size becomes 1.
        Item it = new()
        {
            Position = new(s.GetFloat("XPosition"), s.GetFloat("YPosition"), s.GetFloat("ZPosition")),
            Facing = MathF.Atan2(s.GetFloat("YOrientation"), s.GetFloat("XOrientation")),
            BaseItem = (int)s.GetInt("BaseItem"), StackSize = (int)Math.Max(1, s.GetInt("StackSize")), Template = s,
        };
        ReadCommon(it, s, "LocalizedName");
        Place(area, it, s);
    }

    void AddCreature(Area area, GffStruct s)
    {
        Creature c = _world.Creatures.FromTemplate(s);
        // The GIT position is only a starting point; FindSpot chooses the actual spot in this
        // area.
        c.Position = PersonalSpace.FindSpot(_world, area, c, new(s.GetFloat("XPosition"), s.GetFloat("YPosition"), s.GetFloat("ZPosition")));
        c.Facing = MathF.Atan2(s.GetFloat("YOrientation"), s.GetFloat("XOrientation"));
        Place(area, c, s);
        // The grid is updated after Place, once the creature has been attached to the area and has
        // its final position.
        area.CreatureGrid.Update(c);
    }
}
