using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.WorldObjects;

/// <summary>Creates, copies and destroys areas at runtime. Each new area takes a fresh resref
/// (nw_0, nw_1, …) so several instances of one source area coexist without colliding; name and
/// tag are independent of that.</summary>
public static class AreaInstancing
{
    /// <summary>
    /// Returns the lowest free number, compared case-insensitively, so numbers freed by Destroy are
    /// reused; with nw_0 and nw_2 present it returns nw_1.
    /// </summary>
    private static string NextResRef(World world)
    {
        for (int n = 0; ; n++)
        {
            string c = "nw_" + n;
            if (!world.Areas.Any(a => a.ResRef.Equals(c, StringComparison.OrdinalIgnoreCase))) return c;
        }
    }

    /// <summary>
    /// Without a loader on the world, each call builds a fresh one.
    /// </summary>
    private static Areas.AreaLoader Loader(World world) => world.Loader ?? new Areas.AreaLoader(world);

    /// <summary>A new instance of the area <paramref name="sourceResRef"/> under a fresh resref;
    /// null when the source is missing or unreadable.</summary>
    public static Areas.Area? Create(World world, string sourceResRef, string newTag, string newName)
    {
        // A missing source returns null before any reading is attempted.
        if (string.IsNullOrEmpty(sourceResRef) || !world.Resources.Contains(sourceResRef,
            Aurora.Resources.ResType.Are)) return null;
        Areas.Area area;
        // Only a missing or malformed file yields null; any other exception propagates to the
        // caller.
        try
        {
            // The .are is required, and a failed read becomes the FileNotFoundException caught
            // below.
            var are = world.Resources.ReadGff(sourceResRef, Aurora.Resources.ResType.Are)
                ?? throw new FileNotFoundException(sourceResRef);
            // The .git is optional; an empty struct loads the area with no placed objects.
            var git = world.Resources.ReadGff(sourceResRef, Aurora.Resources.ResType.Git)
                ?? new Aurora.Formats.GffStruct(0u);
            // Overrides are applied to the .are struct before Load, so the loader builds from the
            // patched tiles.
            world.System<TileOverrides>().Apply(sourceResRef, are);
            area = Loader(world).Load(sourceResRef, are, git);
        }
        catch (Exception e) when (e is FileNotFoundException or InvalidDataException) { return null; }
        // The source resref stays as the data source; the instance takes its own resref.
        area.SourceResRef = sourceResRef;
        // The instance resref replaces whatever the loader set; it stays unique because Finish
        // adds the area to world.Areas before any later call.
        area.ResRef = NextResRef(world);
        // Finish runs first, so the area is registered, tagged and named before acquire events
        // fire.
        Finish(world, area, newTag, newName);
        // The new area's creatures get the acquire events for what they carry.
        foreach (var c in area.Objects.OfType<Creature>().ToList())
            world.Inventory.FireSpawnAcquires(c);
        // OnSpawn runs next frame.
        world.After(0, () =>
        {
            // A snapshot, because spawn scripts can add or remove objects while this loop runs.
            foreach (var c in area.Objects.OfType<Creature>().ToList()) world.RunEvent(c, "ScriptSpawn", new EventContext());
        }, true);
        return area;
    }

    /// <summary>Gives an area a fresh resource identity, remembering its old resref as the
    /// source when it had none.</summary>
    public static Areas.Area Adopt(World world, Areas.Area area)
    {
        // An area that already has a source keeps it, so repeated adoptions still point at the
        // original data.
        if (area.SourceResRef.Length == 0) area.SourceResRef = area.ResRef;
        area.ResRef = NextResRef(world);
        // Empty tag and name leave the current ones in place.
        Finish(world, area, "", "");
        return area;
    }

    /// <summary>
    /// Empty tag or name leaves the field as it is; the walkmesh is synced only after the area
    /// joins world.Areas.
    /// </summary>
    private static void Finish(World world, Areas.Area area, string newTag, string newName)
    {
        if (newTag.Length > 0) world.SetTag(area, newTag);
        if (newName.Length > 0) area.Name = new Aurora.Formats.LocString(newName);
        world.Areas.Add(area);
        DoorService.SyncWalkmesh(area);
    }

    /// <summary>A new copy of an existing area. Unlike <see cref="Create"/>, this copies the area
    /// AND its CURRENT objects, so the copy reflects what the source is right now. Player
    /// characters and destroyed objects are not copied.</summary>
    public static Areas.Area Copy(World world, Areas.Area source, string newTag, string newName)
    {
        // Are is shared by reference, and a copy of a copy still points at the first source's
        // data; Environment is null here when the source never loaded it, and is then loaded
        // lazily from SourceResRef.
        var a = new Areas.Area
        {
            ResRef = NextResRef(world),
            SourceResRef = source.SourceResRef.Length > 0 ? source.SourceResRef : source.ResRef,
            Are = source.Are,
            Tag = source.Tag,
            Name = source.Name.Clone(),
            Description = source.Description,
            Tileset = source.Tileset,
            Width = source.Width, Height = source.Height,
            Tiles = (WelleDex.Net.TileInfo[])source.Tiles.Clone(),
            TileHeightStep = source.TileHeightStep,
            Environment = source.Environment?.Clone(),
        };
        // Copied entry by entry, so script changes on the copy do not reach the source.
        foreach (var s in source.Scripts) a.Scripts[s.Key] = s.Value;
        CopyLocals(source.Locals, a.Locals);
        // Registered before its objects are cloned, which gives the area an identity when
        // copy.Area is set.
        world.Register(a);

        foreach (var src in source.Objects.ToList())
        {
            // Destroyed objects and player characters stay behind; only world-owned objects are
            // copied.
            if (src.IsDestroyed || src is Creature { IsPC: true }) continue;
            var copy = ObjectCloner.Clone(world, src);
            // Clone leaves Area null; the copy is placed here.
            copy.Area = a;
            a.Objects.Add(copy);
            // The cloned door would still name the source door as walkmesh owner; it now owns its
            // own faces.
            if (copy is Door copyDoor) copyDoor.WalkmeshOwner = (int)copyDoor.Id;
        }
        // Rebuilt only after every object is added, because placeable and door walkmeshes are read
        // from area.Objects. Unlike Create, no acquire events fire for copied creatures.
        WalkmeshBuilder.Rebuild(world, a);
        Finish(world, a, newTag, newName);
        // Fires the copied creatures' ScriptSpawn next frame.
        world.After(0, () =>
        {
            foreach (var c in a.Objects.OfType<Creature>().ToList()) world.RunEvent(c, "ScriptSpawn", new EventContext());
        }, true);
        return a;
    }

    /// <summary>
    /// Entries overwrite same-named keys in the target; values are assigned as they are, so object
    /// entries still refer to the same objects.
    /// </summary>
    private static void CopyLocals(LocalVariables from, LocalVariables to)
    {
        foreach (var e in from.Ints) to.Ints[e.Key] = e.Value;
        foreach (var e in from.Floats) to.Floats[e.Key] = e.Value;
        foreach (var e in from.Strings) to.Strings[e.Key] = e.Value;
        foreach (var e in from.Objects) to.Objects[e.Key] = e.Value;
        foreach (var e in from.Locations) to.Locations[e.Key] = e.Value;
        foreach (var e in from.Jsons) to.Jsons[e.Key] = e.Value;
    }

    /// <summary>Whether an area can be destroyed: 1 when it can, 0 when <paramref name="o"/> is no
    /// live area, -1 for the module's entry area, -2 while PCs are in it.</summary>
    public static int CanDestroy(World world, GameObject? o)
    {
        // Null, non-area and destroyed targets all return 0.
        if (o is not Areas.Area area || area.IsDestroyed) return 0;
        // Only an original area can count as the entry area; an adopted or copied one always has a
        // SourceResRef and passes this check.
        if (area.SourceResRef.Length == 0 &&
            area.ResRef.Equals(world.Module.EntryArea, StringComparison.OrdinalIgnoreCase)) return -1;
        if (area.Objects.Any(x => x is Creature { IsPC: true })) return -2;
        return 1;
    }

    /// <summary>Destroys an area and everything it carries; returns the code of
    /// <see cref="CanDestroy"/>, 1 when destroyed.</summary>
    public static int Destroy(World world, GameObject? o)
    {
        int result = CanDestroy(world, o);
        if (result != 1 || o is not Areas.Area a) return result;
        // A snapshot, because destroying an object can remove it from a.Objects.
        foreach (var x in a.Objects.ToList()) world.Destroy(x);
        // Leaving world.Areas frees this resref for NextResRef.
        world.Areas.Remove(a);
        world.Destroy(a);
        return 1;
    }
}

/// <summary>Builds an area's walkmesh from its tile models and the walkmeshes of its placeables
/// and doors.</summary>
public static class WalkmeshBuilder
{
    public static void Rebuild(World world, Areas.Area area)
    {
        var res = world.Resources;
        var surfaces = res.TwoDA("surfacemat");
        var wm = area.Walkmesh;
        // Built from scratch each time, so repeated rebuilds give the same mesh.
        wm.Clear();

        // A missing .set parses as empty, and every tile then looks up an empty model name.
        var set = Aurora.Formats.Ini.Parse(res.Read(area.Tileset, Aurora.Resources.ResType.Set) ?? []);
        for (int i = 0; i < area.Tiles.Length; i++)
        {
            var m = world.Models.Get(set.Get($"TILE{area.Tiles[i].Id}", "Model", ""));
            // Tile faces have owner 0 and take only the walkmesh nodes of the tile model.
            if (m != null)
                Add(wm, surfaces, m, Areas.AreaLoader.TileTransform(area, i, area.Tiles[i]), onlyWalkmeshNodes: true, owner: 0);
        }
        var prms = res.TwoDA("placeables");
        foreach (var o in area.Objects)
        {
            switch (o)
            {
                case Placeable p:
                {
                    // Placeables without a PWK add nothing; the continue moves on to the next
                    // object.
                    var pm = world.Models.GetWalkmesh(prms.Get(p.Appearance, "ModelName"),
                        Aurora.Resources.ResType.Pwk);
                    if (pm == null) continue;
                    wm.SetPlaceableOwner((int)p.Id);
                    // Every mesh part of a PWK counts, since the whole file is walkmesh.
                    Add(wm, surfaces, pm, Placement(p.Position, p.Facing), onlyWalkmeshNodes: false, owner: (int)p.Id);
                    break;
                }
                case Door d:
                {
                    var dm = world.Models.GetWalkmesh(DoorModel(world, d), Aurora.Resources.ResType.Dwk);
                    // The loader decides which door parts go in and under which owner; this
                    // builder only supplies the face writer.
                    if (dm != null)
                        Areas.AreaLoader.AddDoorWalkmesh(wm, d, dm, Placement(d.Position, d.Facing),
                            (m, mdl, xf, only, owner, filter) => Add(m, surfaces, mdl, xf, only, owner, filter));
                    break;
                }
            }
        }
        // Runs after all faces exist, so door state applies to the new door faces.
        DoorService.SyncWalkmesh(area);
    }

    /// <summary>The door's model: the loader's choice when there is one, else the doortypes row
    /// for an appearance, else the genericdoors row.</summary>
    private static string DoorModel(World world, Door d) =>
        world.Loader?.DoorModel(d)
        ?? (d.Appearance > 0
            ? world.Resources.TwoDA("doortypes").Get(d.Appearance, "Model")
            : world.Resources.TwoDA("genericdoors").Get(d.GenericType, "ModelName"));

    /// <summary>
    /// Row-vector order: rotate about the model origin, then move; a bearing of π/2 turns (1,0,0)
    /// into (0,1,0) before the translation.
    /// </summary>
    private static System.Numerics.Matrix4x4 Placement(System.Numerics.Vector3 position, float bearing) =>
        System.Numerics.Matrix4x4.CreateRotationZ(bearing) * System.Numerics.Matrix4x4.CreateTranslation(position);

    /// <summary>Adds a model's faces in world space; with <paramref name="onlyWalkmeshNodes"/> only
    /// the parts that make up the walkmesh proper.</summary>
    private static void Add(Areas.Walkmesh wm, Aurora.Formats.TwoDA surfaces, Content.ModelData model,
        System.Numerics.Matrix4x4 xf, bool onlyWalkmeshNodes, int owner,
        Func<Content.ModelPart, bool>? filter = null)
    {
        // One rest-pose matrix per part, indexed like Parts.
        var globals = model.RestGlobals();
        for (int i = 0; i < model.Parts.Count; i++)
        {
            var part = model.Parts[i];
            if (part.Mesh is not { } mesh) continue;
            if (onlyWalkmeshNodes && !mesh.IsWalkmesh) continue;
            if (filter != null && !filter(part)) continue;
            // Part space to model space, then model space to world space.
            var m = globals[i] * xf;
            // A trailing index group shorter than three is ignored.
            for (int f = 0; f + 2 < mesh.Indices.Length; f += 3)
            {
                // Faces beyond FaceSurfaces get sellarenl 0.
                int mat = f / 3 < mesh.FaceSurfaces.Length ? mesh.FaceSurfaces[f / 3] : 0;
                // A face is walkable only when its surfacemat Walk column reads exactly "1"; any
                // other value, including a missing row, blocks it.
                wm.Add(System.Numerics.Vector3.Transform(mesh.Vertices[mesh.Indices[f]], m),
                    System.Numerics.Vector3.Transform(mesh.Vertices[mesh.Indices[f + 1]], m),
                    System.Numerics.Vector3.Transform(mesh.Vertices[mesh.Indices[f + 2]], m),
                    mat, surfaces.Get(mat, "Walk") == "1", owner);
            }
        }
    }
}
