using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Content;
using WelleDex.Client.Rendering;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Models;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Net;
using CM = WelleDex.Client.Rendering.ModelBuilder;
using Convert = WelleDex.Client.Rendering.Convert;
using E = WelleDex.Client.Rendering.Emitters.EmitterOptions;

namespace WelleDex.Client.Views;

/// <summary>The loaded area: its tiles and border, exploration, tile fades, day/night
/// lighting, fog and sky.</summary>
public partial class AreaView : Node3D
{
    /// <summary>
    /// This is a flat vertex list. Each three consecutive entries form one walkable triangle.
    /// </summary>
    public readonly List<Vector3> WalkTriangles = new();

    Node3D _border;


    public LoadAreaMessage Info;
    const float SunEnergy = 0.915f;
    const float AmbientEnergy = 0.85f;
    Godot.Environment _env;
    DirectionalLight3D _sun;
    ClientContent _content;
    TimeMessage _time = new();
    double _minuteClock;      // minutes of the current day
    Node3D _sky;
    string _skyModel = "";

    /// <summary>The camera that is in the game standing where this world is being built;
    /// fog measures from it while no orbit target is set, so the horizon does not pull in and
    /// out.</summary>
    public Vector3? FogCentre;
    /// <summary>Collision layer of the camera-blocker bodies.</summary>
    public const uint CameraLayer = 1 << 19;


    /// <summary>Explored flag per tile; null outdoors.</summary>
    bool[] _explored;
    bool _revealedAll;

    /// <summary>Seconds a full fade takes.</summary>
    const float FadeSeconds = 0.3f;
    /// <summary>Own collision layer for the bodies that drive the fade: nothing collides
    /// with it, and the camera's blocker ray does not see it, so swinging past a wall does
    /// not itself fade that wall.</summary>
    public const uint FadeLayer = 1 << 20;
    /// <summary>Script override (<c>fade 0/1</c>): 0 forces every fade out, 1 pops back in.</summary>
    public static float? FadeOverride;
    List<(int Kind, int Edge, MeshInstance3D Mesh)>[] _tileFades = Array.Empty<List<(int, int, MeshInstance3D)>>();
    List<FadeNode>[] _fadeNodes = Array.Empty<List<FadeNode>>();
    sealed class FadeNode { public int Tile; public MeshInstance3D Mesh; public float Amount; }
    float[] _fadeAmount = Array.Empty<float>();
    readonly Dictionary<ulong, FadeNode> _fadeBodies = new();
    readonly HashSet<FadeNode> _activeFades = new();
    readonly HashSet<int> _touchedTiles = new();
    readonly List<FadeNode> _fadeStep = new();

    ClientContent _tileContent;
    Ini _tileSet;
    float _tileStep = 5f;
    Node3D _tilesRoot;
    Node3D[] _tileNodes = Array.Empty<Node3D>();
    TileExploration[] _tileDiscovery = Array.Empty<TileExploration>();
    List<(string, OmniLight3D)>[] _tileLights = Array.Empty<List<(string, OmniLight3D)>>();
    List<Vector3>[] _tileWalk = Array.Empty<List<Vector3>>();
    List<(int, Transform3D)>[] _tileSourceNodes = Array.Empty<List<(int, Transform3D)>>();
    Node3D[] _tileSourceRoots = Array.Empty<Node3D>();
    List<Node3D>[] _tileSources = Array.Empty<List<Node3D>>();

    /// <summary>Trimesh shapes shared by shared model instances; invalidated per area
    /// generation so stale areas do not keep their shapes alive.</summary>
    sealed class SharedShapes
    {
        public int Used;
        public readonly Dictionary<string, Shape3D> Shapes = new();
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ModelData, SharedShapes> Trimeshes =
        new();

    /// <summary>
    /// Shapes are cached per model and keyed by the mesh instance's name, so every instance of a
    /// model shares one shape per part. A mesh-less part gives null. Without a model, the shape is
    /// built fresh and not cached. A part whose given face list is empty gets null, meaning no body
    /// at all.
    /// </summary>
    public static Shape3D TrimeshShape(ModelData model, MeshInstance3D mi,
        IReadOnlyDictionary<string, Vector3[]> faces = null)
    {
        if (mi.Mesh == null) return null;
        var key = (string)mi.Name;
        if (model == null) return Create();
        var shared = Trimeshes.GetOrCreateValue(model);
        // The stamp is refreshed on every lookup. This is what keeps shapes that are still in use
        // out of the sweep in NextAreaShapes.
        shared.Used = CM.AreaGeneration;
        if (!shared.Shapes.TryGetValue(key, out var shape)) shared.Shapes[key] = shape = Create();
        return shape;
        Shape3D Create()
        {
            if (faces != null && faces.TryGetValue(key, out var f))
                return f.Length == 0 ? null : new ConcavePolygonShape3D { Data = f };
            return mi.Mesh.CreateTrimeshShape();
        }
    }

    /// <summary>
    /// This advances the area generation and drops cached shapes whose model was last used more
    /// than two generations ago. At generation 10, entries stamped 7 or lower go, while 8 and 9
    /// stay. The table is copied with ToList because entries are removed while iterating.
    /// </summary>
    static void NextAreaShapes()
    {
        CM.NextArea();
        foreach (var (model, shared) in Trimeshes.ToList())
            if (shared.Used < CM.AreaGeneration - 2) Trimeshes.Remove(model);
    }

    public static AreaView Build(LoadAreaMessage msg, ClientContent content,
        out Godot.Environment env, out DirectionalLight3D sun)
    {
        // This must run before any tile asks for a shape, so that this area's shapes are stamped
        // with the new generation.
        NextAreaShapes();
        var view = new AreaView { Name = "Area_" + msg.ResRef, Info = msg };
        var set = Ini.Parse(content.Resources.Read(msg.Tileset, ResType.Set) ?? Array.Empty<byte>());
        var step = set.GetFloat("GENERAL", "Transition", 5f);
        var tiles = new Node3D { Name = "Tiles" };
        view.AddChild(tiles);
        view.BuildTiles(content, set, step, tiles);
        view.InitExploration();
        var ambient = Convert.Bgr(msg.IsNight ? msg.MoonAmbient : msg.SunAmbient);
        var diffuse = Convert.Bgr(msg.IsNight ? msg.MoonDiffuse : msg.SunDiffuse);
        var fog = Convert.Bgr(msg.IsNight ? msg.MoonFogColor : msg.SunFogColor);
        env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = fog,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = ambient,
            AmbientLightEnergy = AmbientEnergy,
            TonemapMode = Godot.Environment.ToneMapper.Linear,
            SsaoEnabled = true,
        };
        ApplyFog(env, msg.IsNight ? msg.MoonFogAmount : msg.SunFogAmount, fog, msg.FogClipDistance);
        sun = new DirectionalLight3D
        {
            LightColor = diffuse,
            LightEnergy = SunEnergy,
            ShadowOpacity = msg.ShadowOpacity / 100f,
            DirectionalShadowMaxDistance = 80f,
        };
        AimLight(sun, Area(WelleDex.Client.Views.WorldFx.Logic.AreaLightDirection.Default));
        // _Process compares against this flag and touches ShadowEnabled only when day or night
        // changes.
        sun.SetMeta("area_shadows", msg.IsNight ? msg.MoonShadows : msg.SunShadows);
        Preferences.GraphicsApply.RegisterEnvironment(env, sun);
        return view;
    }

    public void Bind(Godot.Environment env, DirectionalLight3D sun, ClientContent content)
    {
        _env = env;
        _sun = sun;
        _content = content;
    }

    /// <summary>Interior areas start with every tile unexplored; outdoors nothing is
    /// tracked.</summary>
    void InitExploration()
    {
        // Build calls this after BuildTiles. Tiles built before it get their flag reset here, and
        // tiles rebuilt later read _explored in BuildTile.
        if (!Info.IsInterior) return;
        _explored = new bool[Info.Width * Info.Height];
        foreach (var view in _tileDiscovery) view?.SetExplored(false);
    }
    public void SetExplored(int x, int y, bool explored)
    {
        if (_explored == null || x < 0 || y < 0 || x >= Info.Width || y >= Info.Height) return;
        var tile = y * Info.Width + x;
        _explored[tile] = explored;
        // After a reveal-all, a tile stays shown even when it is marked unexplored.
        _tileDiscovery[tile]?.SetExplored(explored || _revealedAll);
    }
    public void SetAllExplored(bool explored)
    {
        if (_explored == null) return;                    // outdoor area
        if (explored) _revealedAll = true;                 // a reveal wins over a forget
        for (var y = 0; y < Info.Height; y++)
        for (var x = 0; x < Info.Width; x++) SetExplored(x, y, explored);
    }

    /// <summary>Whether this position's tile has been explored; outdoors everything counts
    /// as seen.</summary>
    public bool IsExplored(Vector3 position)
    {
        if (_explored == null || _revealedAll) return true;
        // Tiles are 10 units wide on X and Y. The position (25, 13) lies on tile (2, 1). Floor
        // sends negative coordinates below 0, so they count as unexplored.
        var x = (int)Mathf.Floor(position.X / 10f);
        var y = (int)Mathf.Floor(position.Y / 10f);
        return x >= 0 && y >= 0 && x < Info.Width && y < Info.Height && _explored[y * Info.Width + x];
    }

    public bool IsExplored(ObjectView view)
    {
        if (view.Kind != ObjectKind.Door) return IsExplored(view.Position);
        // A door counts as explored if the tile on either side of it, half its Y axis away, is
        // explored.
        var half = view.Basis.Y * 0.5f;
        return IsExplored(view.Position + half) || IsExplored(view.Position - half);
    }

    void ResetTileFades(int count)
    {
        _tileFades = new List<(int, int, MeshInstance3D)>[count];
        _fadeNodes = new List<FadeNode>[count];
        for (var i = 0; i < count; i++)
        {
            _tileFades[i] = new List<(int, int, MeshInstance3D)>();
            _fadeNodes[i] = new List<FadeNode>();
        }
        _fadeAmount = new float[count];
        _fadeBodies.Clear();
        _activeFades.Clear();
    }
    void SetTileFades(int tile, List<(int Kind, int Edge, MeshInstance3D Mesh)> fades,
        ModelData model = null, IReadOnlyDictionary<string, Vector3[]> faces = null)
    {
        // Indices outside the per-tile arrays are ignored.
        if (tile < 0 || tile >= _tileFades.Length) return;
        foreach (var old in _fadeNodes[tile]) _activeFades.Remove(old);   // the mesh is gone
        _tileFades[tile] = fades;
        _fadeNodes[tile] = new List<FadeNode>();
        foreach (var (kind, _, mesh) in fades)
        {
            if (kind != 1) continue;
            var shape = TrimeshShape(model, mesh, faces);
            if (shape == null) continue;
            var node = new FadeNode { Tile = tile, Mesh = mesh };
            // The body uses mask 0 and only FadeLayer, so nothing is blocked by it. It is found
            // only by asking for that layer.
            var body = new StaticBody3D { CollisionLayer = FadeLayer, CollisionMask = 0 };
            body.AddChild(new CollisionShape3D { Shape = shape });
            mesh.AddChild(body);
            _fadeBodies[body.GetInstanceId()] = node;
            _fadeNodes[tile].Add(node);
        }
        // A rebuilt tile starts unfaded. Its neighbours are re-applied too, since their edges read
        // this tile.
        _fadeAmount[tile] = 0f;
        ApplyFadeAround(tile);
    }

    /// <summary>Advance all fades towards their target at the engine's rate.</summary>
    public void UpdateFade(double delta)
    {
        if (_fadeBodies.Count == 0) return;
        if (FadeOverride is { } forced)
        {
            // Under an override every node and tile takes the forced value. Tiles without wall
            // nodes stay at 0.
            for (var t = 0; t < _fadeNodes.Length; t++)
            {
                foreach (var node in _fadeNodes[t]) node.Amount = forced;
                _fadeAmount[t] = _fadeNodes[t].Count > 0 ? forced : 0f;
            }
            for (var t = 0; t < _fadeNodes.Length; t++) ApplyFade(t);
            _activeFades.Clear();
            // When the forced value is above 0, every node goes back on the step list. Once the
            // override is cleared, they then fade down at the normal rate.
            foreach (var nodes in _fadeNodes) foreach (var n in nodes) if (forced > 0f) _activeFades.Add(n);
            return;
        }
        if (_activeFades.Count == 0) return;              // nothing mid-fade, nothing to step
        // The step is delta / FadeSeconds. At 60 fps that is about 0.0556 per frame, so a full
        // fade from 1 to 0 takes 0.3 s.
        var step = (float)delta / FadeSeconds;
        _touchedTiles.Clear();
        _fadeStep.Clear();
        _fadeStep.AddRange(_activeFades);                 // the loop removes from the set
        foreach (var node in _fadeStep)
        {
            var next = Math.Max(0f, node.Amount - step);
            if (next != node.Amount)
            {
                node.Amount = next;
                _touchedTiles.Add(node.Tile);
            }
            if (next == 0f) _activeFades.Remove(node);    // faded out: off the step list
        }
        foreach (var t in _touchedTiles)
        {
            var amount = 0f;
            // A tile's fade is the largest fade among its wall nodes.
            foreach (var node in _fadeNodes[t]) amount = Math.Max(amount, node.Amount);
            _fadeAmount[t] = amount;
            // Only tiles whose nodes changed are recomputed. The neighbours are re-applied as
            // well, because their edges read this tile's fade.
            ApplyFadeAround(t);
        }
    }

    /// <summary>The tile whose fade body this is (-1 when it is not one).</summary>
    public int FadeTileOf(GodotObject collider)
    {
        return _fadeBodies.TryGetValue(collider.GetInstanceId(), out var node) ? node.Tile : -1;
    }

    /// <summary>Current per-tile fade amount (0..1).</summary>
    public IReadOnlyList<float> TileFadeAmounts => _fadeAmount;

    /// <summary>Re-apply the fade of a tile and of its four neighbours, whose edges read
    /// it.</summary>
    void ApplyFadeAround(int tile)
    {
        ApplyFade(tile);
        var tx = tile % Info.Width;
        var ty = tile / Info.Width;
        for (var edge = 0; edge < 4; edge++)
        {
            var (dx, dy) = TileFade.Offset(edge);
            var nx = tx + dx;
            var ny = ty + dy;
            if (nx >= 0 && ny >= 0 && nx < Info.Width && ny < Info.Height) ApplyFade(ny * Info.Width + nx);
        }
    }

    void ApplyFade(int tile)
    {
        if (tile < 0 || tile >= _tileFades.Length) return;
        var amount = _fadeAmount[tile];
        foreach (var n in _fadeNodes[tile])
            if (GodotObject.IsInstanceValid(n.Mesh)) Show(n.Mesh, 1f - n.Amount);
        foreach (var (kind, edge, mesh) in _tileFades[tile])
        {
            // Kind 1 meshes are shown only through their fade nodes. A kind 1 mesh whose shape
            // came back null has no node, so neither loop here changes it.
            if (kind == 1) continue;                       // wall bodies: shown through their nodes above
            if (!GodotObject.IsInstanceValid(mesh)) continue;
            // Kind 2 appears as the tile fades. Other kinds show at (1 - own fade) times the
            // neighbour's fade across their edge. With own fade 0.25 and neighbour 0.8, that gives
            // 0.75 × 0.8 = 0.6.
            Show(mesh,
                kind == 2 ? amount
                : (1f - amount) * NeighbourFade(tile, edge));
        }
    }

    static void Show(MeshInstance3D mesh, float shown)
    {
        // Below 0.001 the mesh is hidden. At 0.999 or more the transparency is set to exactly 0 so
        // the mesh draws as fully opaque. Shown 0.4 gives transparency 0.6.
        mesh.Visible = shown > 0.001f;
        mesh.Transparency = shown >= 0.999f ? 0f : 1f - shown;
    }

    /// <summary>The fade of the neighbour across the given edge; edge -1 takes the largest
    /// of all four neighbours.</summary>
    float NeighbourFade(int tile, int edge)
    {
        var tx = tile % Info.Width;
        var ty = tile / Info.Width;
        float Across(int worldEdge)
        {
            var (dx, dy) = TileFade.Offset(worldEdge);
            var nx = tx + dx;
            var ny = ty + dy;
            return nx < 0 || ny < 0 || nx >= Info.Width || ny >= Info.Height
                ? 0f
                : _fadeAmount[ny * Info.Width + nx];
        }
        if (edge < 0) return Math.Max(Math.Max(Across(0), Across(1)), Math.Max(Across(2), Across(3)));
        // The edge is in the tile's own frame. Rotating it by the tile's orientation gives the
        // world edge whose neighbour is read. Neighbours off the map count as 0.
        return Across(TileFade.RotateEdge(edge, Info.Tiles[tile].Orientation));
    }

    public Godot.Environment Environment => _env;
    public DirectionalLight3D SunLight => _sun;
    public Ini TileSet => _tileSet;
    public float TileStep => _tileStep;

    void BuildTiles(ClientContent content, Ini set, float step, Node3D tiles)
    {
        _tileContent = content;
        _tileSet = set;
        _tileStep = step;
        _tilesRoot = tiles;
        var count = Info.Tiles.Length;
        _tileNodes = new Node3D[count];
        _tileDiscovery = new TileExploration[count];
        _tileLights = new List<(string, OmniLight3D)>[count];
        _tileWalk = new List<Vector3>[count];
        _tileSourceNodes = new List<(int, Transform3D)>[count];
        _tileSourceRoots = new Node3D[count];
        _tileSources = new List<Node3D>[count];
        // The fade arrays must exist before BuildTile, because SetTileFades indexes them. The
        // border and walk triangles need every tile built first.
        ResetTileFades(count);
        using (AreaLoadTiming.Phase("tiles"))
            for (var i = 0; i < count; i++) BuildTile(i);
        using (AreaLoadTiming.Phase("border"))
            BuildBorder();
        RebuildWalkTriangles();
    }

    /// <summary>The area border: decorative tiles placed around the outside ring of the map
    /// from the tileset's edge table.</summary>
    void BuildBorder()
    {
        if (_border != null)
        {
            // The old border is detached before being queued for freeing, so the new "Border" node
            // does not share the scene with it.
            RemoveChild(_border);
            _border.QueueFree();
            _border = null;
        }
        if (_tileContent == null || _tileSet == null) return;
        var rules = _tileContent.Resources.TwoDA(Info.Tileset + "_edge");
        var placements = InteriorBorder.Build(_tileSet, rules, Info.Width, Info.Height,
            Info.Tiles.Select(t => new InteriorBorder.Tile(t.Id, t.Orientation, t.Height)).ToArray());
        if (placements.Count == 0) return;
        _border = new Node3D { Name = "Border" };
        AddChild(_border);
        var models = new Dictionary<string, Node3D>();
        foreach (var placement in placements)
        {
            // Missing models are cached as null too. Each absent model is then looked up and
            // warned about only once.
            if (!models.TryGetValue(placement.Model, out var template))
            {
                var data = _tileContent.Models.Get(placement.Model);
                template = data != null
                    ? ModelBuilder.BuildStatic(data, _tileContent.Sellarenls, SellarenlKind.World).Root : null;
                // Keyhole cut-outs apply to border tiles as to the area's own.
                if (template != null) Keyhole.Apply(template);
                else _tileContent.WarnOnce($"border model '{placement.Model}' of {Info.Tileset} not found");
                models[placement.Model] = template;
            }
            if (template == null) continue;
            var node = (Node3D)template.Duplicate();
            // Border tiles use the same 10-unit cell centres as area tiles. Their height is
            // placement.Height as given, not scaled by the tileset step.
            node.Position = new Vector3((placement.X + 0.5f) * 10f, (placement.Y + 0.5f) * 10f,
                placement.Height);
            _border.AddChild(node);
        }
        // Only the templates: every placement is a deep duplicate of one, and the part
        // meshes are shared read-only.
        foreach (var template in models.Values) template?.Free();
    }

    /// <summary>Give every visual part a camera-blocker body on <see cref="CameraLayer"/>,
    /// shaped from the model's faces when given, else from the mesh's own trimesh. Parts
    /// named <c>Fade*</c> get none.</summary>
    public static void AddCameraCollision(Node root, ModelData model = null,
        IReadOnlyDictionary<string, Vector3[]> faces = null)
    {
        foreach (var mi in root.FindChildren("*", "MeshInstance3D", recursive: true).OfType<MeshInstance3D>())
        {
            if (((string)mi.Name).StartsWith("Fade")) continue;   // fading parts: no blocker - a
                                                                 // part that vanished must not stay
                                                                 // solid for the camera ray only
            if (mi.Mesh == null) continue;
            var shape = TrimeshShape(model, mi, faces);
            if (shape == null) continue;
            // mask 0: it blocks nothing itself - the camera's own probe separately asks for
            // this layer, so the player's collisions stay untouched.
            var body = new StaticBody3D { CollisionLayer = CameraLayer, CollisionMask = 0 };
            body.AddChild(new CollisionShape3D { Shape = shape });
            mi.AddChild(body);
        }
    }

    /// <summary>Transform of tile <paramref name="i"/>: the centre of its grid cell, turned by
    /// its orientation and raised by its height in tileset steps.</summary>
    public Transform3D TileTransform(int i)
    {
        var t = Info.Tiles[i];
        // The tile is turned by orientation × 90° about Back and centred in its 10-unit cell. With
        // width 4, tile 7 sits at (35, 15), and height 2 with step 5 lifts it to z 10.
        return new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f * t.Orientation),
            new Vector3((i % Info.Width + 0.5f) * 10f, (i / Info.Width + 0.5f) * 10f, t.Height * _tileStep));
    }

    public ModelData TileModel(int i) => _tileContent == null || _tileSet == null ? null
        : _tileContent.Models.Get(_tileSet.Get($"TILE{Info.Tiles[i].Id}", "Model"));

    void BuildTile(int i)
    {
        _tileDiscovery[i] = null;
        _tileLights[i] = new List<(string, OmniLight3D)>();
        _tileWalk[i] = new List<Vector3>();
        _tileSourceNodes[i] = new List<(int, Transform3D)>();
        // The list is kept across rebuilds. PlaceSourceLights frees the source nodes it still
        // holds.
        _tileSources[i] ??= new List<Node3D>();
        _tileSourceRoots[i] = null;
        var data = TileModel(i);
        if (data == null && _tileContent != null && _tileSet != null)
            _tileContent.WarnOnce($"tile {Info.Tiles[i].Id} of {Info.Tileset}: model '{_tileSet.Get($"TILE{Info.Tiles[i].Id}", "Model")}' not found; tile not drawn");
        // Without a model the tile keeps its empty lists. It draws nothing and adds no walk
        // triangles.
        if (data == null || _tileContent == null || _tilesRoot == null) return;
        var built = ModelBuilder.BuildStatic(data, _tileContent.Sellarenls, SellarenlKind.World,
            lights: true, emitters: true);
        built.Root.Transform = TileTransform(i);
        built.Root.Name = $"Tile{i}_{built.Root.Name}";
        // Walk geometry.
        var globals = data.RestGlobals();
        for (var p = 0; p < data.Parts.Count; p++)
        {
            var mesh = data.Parts[p].Mesh;
            if (mesh == null || !mesh.IsWalkmesh) continue;
            // Per-face walkability: faces whose surfacemat Walk is not 1 are left out of
            // pathfinding.
            var xform = built.Root.Transform * Convert.T(globals[p]);
            var surfaces = _tileContent.Resources.TwoDA("surfacemat");
            for (var f = 0; f + 2 < mesh.Indices.Length; f += 3)
            {
                // Faces beyond the surface list use surface 0. Each walkable face adds three
                // vertices, so WalkTriangles always has a multiple of three entries.
                var surface = f / 3 < mesh.FaceSurfaces.Length ? mesh.FaceSurfaces[f / 3] : 0;
                if (surfaces.Get(surface, "Walk") != "1") continue;
                for (var k = 0; k < 3; k++)
                    _tileWalk[i].Add(xform * Convert.V(mesh.Vertices[mesh.Indices[f + k]]));
            }
        }
        _tileLights[i] = built.Lights;
        // Source light parts are remembered with their rest transform. 1 is recorded for sl1 and 2
        // for sl2, and this picks SourceLight1 or SourceLight2 later.
        _tileSourceNodes[i] = data.Parts
            .Select((part, p) => (part, p))
            .Where(x => x.part.Name.EndsWith("sl1", StringComparison.OrdinalIgnoreCase)
                || x.part.Name.EndsWith("sl2", StringComparison.OrdinalIgnoreCase))
            .Select(x => (x.part.Name.EndsWith("sl1", StringComparison.OrdinalIgnoreCase) ? 1 : 2,
                Convert.T(globals[x.p])))
            .ToList();

        // Everything but the meshes (lights, emitters) moves under its own node, which also
        // holds the source lights placed for the tile.
        var source = new Node3D { Name = "Details" };
        // The children are copied with ToArray first, because they are moved while being listed.
        foreach (var child in ((Node)built.Root).GetChildren(includeInternal: false)
            .Where(c => !(c is MeshInstance3D)).ToArray())
        {
            ((Node)built.Root).RemoveChild(child);
            source.AddChild(child);
        }
        built.Root.AddChild(source);
        _tileSourceRoots[i] = source;
        // This must come after _tileSourceRoots[i] is set, since PlaceSourceLights adds its flames
        // under that node.
        ColorTileLights(i);

        _tilesRoot.AddChild(built.Root);
        SetTileFades(i, built.Fades, data, built.Faces);
        AddCameraCollision(built.Root, data, built.Faces);
        // After the fades are registered.
        Keyhole.Apply(built.Root);
        _tileNodes[i] = built.Root;
        _tileDiscovery[i] = Info.IsInterior ? new TileExploration(built.Root, source) : null;
        // _explored exists only in interiors, and interiors are exactly where a TileExploration is
        // made, so this is never null here.
        if (_explored != null) _tileDiscovery[i].SetExplored(_explored[i]);
    }

    /// <summary>Rebuild the pathing polygon from the tiles' walk geometry.</summary>
    void RebuildWalkTriangles()
    {
        WalkTriangles.Clear();
        foreach (var tile in _tileWalk)
            if (tile != null) WalkTriangles.AddRange(tile);
    }

    // lightcolor.2da: each tile's numbered main lights colour its ml1/ml2 lights; the
    // sl1/sl2 lights are hidden and replaced by placed source lights.
    void ColorTileLights(int i)
    {
        if (_tileContent == null) return;
        var tile = Info.Tiles[i];
        var lightcolor = _tileContent.Resources.TwoDA("lightcolor");
        foreach (var (partName, light) in _tileLights[i])
        {
            var number = partName.EndsWith("ml1", StringComparison.OrdinalIgnoreCase) ? tile.MainLight1
                : partName.EndsWith("ml2", StringComparison.OrdinalIgnoreCase) ? tile.MainLight2
                : partName.EndsWith("sl1", StringComparison.OrdinalIgnoreCase) ? tile.SourceLight1
                : partName.EndsWith("sl2", StringComparison.OrdinalIgnoreCase) ? tile.SourceLight2
                : -1;
            if (number < 0) continue;
            var color = new Color(lightcolor.GetFloat(number, "RED"), lightcolor.GetFloat(number, "GREEN"),
                lightcolor.GetFloat(number, "BLUE"));
            var source = partName.EndsWith("sl1", StringComparison.OrdinalIgnoreCase)
                || partName.EndsWith("sl2", StringComparison.OrdinalIgnoreCase);
            // Source lights are always hidden. Main lights are hidden for colour number 0 or when
            // RED + GREEN + BLUE falls below 0.01.
            if (source || number == 0 || color.R + color.G + color.B < 0.01f) light.Visible = false;
            else
            {
                light.Visible = true;
                light.LightColor = color;
            }
        }
        PlaceSourceLights(i);
    }

    void PlaceSourceLights(int i)
    {
        foreach (var source in _tileSources[i])
            if (GodotObject.IsInstanceValid(source)) source.QueueFree();
        _tileSources[i].Clear();
        if (_tileContent == null || _tileSourceRoots[i] is not { } root
            || _tileSourceNodes[i].Count == 0) return;
        var model = _tileContent.Models.Get("fx_flame01");
        if (model == null) return;
        var tile = Info.Tiles[i];
        var globals = model.RestGlobals();
        foreach (var (which, local) in _tileSourceNodes[i])
        {
            var animation = which == 1 ? tile.SourceLight1 : tile.SourceLight2;
            // The flame model's animation is chosen by the source light number as text. A number
            // of 0 or less, or one with no matching animation, places nothing.
            if (animation <= 0 || !model.Animations.TryGetValue(animation.ToString(), out var anim)) continue;
            var source = new Node3D { Name = $"SourceLight{which}", Transform = local };
            for (var p = 0; p < model.Parts.Count; p++)
            {
                var part = model.Parts[p];
                var track = anim.Tracks.GetValueOrDefault(part.Name);
                var xform = Convert.T(globals[p]);
                if (part.Light is { } light)
                {
                    // The first light-colour key of the animation wins over the part's own colour.
                    var color = track?.LightColors is { Length: > 0 } colors ? colors[0] : light.Color;
                    source.AddChild(new OmniLight3D
                    {
                        Name = part.Name,
                        LightColor = new Color(color.X, color.Y, color.Z),
                        OmniRange = Math.Max(0.5f, light.Radius),
                        LightEnergy = Math.Clamp(light.Multiplier, 0.2f, 3.0f) * 0.88f,
                        ShadowEnabled = false,
                        OmniAttenuation = 1.2f,
                        Transform = xform,
                    });
                }
                if (part.Emitter is { } emitter)
                {
                    var sampled = track?.EmitterKeys != null && track.EmitterKeys.Count > 0
                        ? ModelBuilder.Sampled(emitter, track) : emitter;
                    if (sampled.BirthRate <= 0f) continue;
                    var em = EmitterBuilder.Build(sampled, _tileContent.Sellarenls.Textures,
                        new E { Warm = true }); // area-source flame daubs keep their warm colour
                    if (em == null) continue;
                    em.Name = part.Name;
                    em.Transform = xform;
                    source.AddChild(em);
                }
            }
            root.AddChild(source);
            _tileSources[i].Add(source);
        }
    }

    public void RelightTile(int x, int y, int main1, int main2, int source1, int source2)
    {
        if (x < 0 || y < 0 || x >= Info.Width || y >= Info.Height) return;
        var i = y * Info.Width + x;
        if (i >= Info.Tiles.Length) return;
        // The casts keep only the low byte, so 300 is stored as 44.
        Info.Tiles[i].MainLight1 = (byte)main1;
        Info.Tiles[i].MainLight2 = (byte)main2;
        Info.Tiles[i].SourceLight1 = (byte)source1;
        Info.Tiles[i].SourceLight2 = (byte)source2;
        // This only recolours lights of a tile that has been built. A tile not built yet picks the
        // numbers up when BuildTile runs.
        if (i < _tileLights.Length && _tileLights[i] != null) ColorTileLights(i);
    }

    /// <summary>TransformTileType: rebuild tiles by index with new data. When the tileset
    /// name changes, reload the whole tileset and rebuild every tile.</summary>
    public List<int> ReplaceTiles(string tileset, IEnumerable<(int Tile, int Id, int Orientation, int Height, byte AnimLoops)> tiles)
    {
        var rebuild = new List<int>();
        if (_tileContent == null) return rebuild;
        foreach (var (index, id, orientation, height, animLoops) in tiles)
        {
            if (index < 0 || index >= Info.Tiles.Length) continue;
            Info.Tiles[index].Id = id;
            // Only the low two bits of the orientation are kept, so 5 becomes 1.
            Info.Tiles[index].Orientation = (byte)(orientation & 3);
            Info.Tiles[index].Height = (sbyte)height;
            Info.Tiles[index].AnimLoops = animLoops;
            rebuild.Add(index);
        }
        // An empty tileset name keeps the current tileset. A different name, compared
        // case-insensitively, reloads it and rebuilds every tile.
        if (tileset.Length > 0 && !string.Equals(tileset, Info.Tileset, StringComparison.OrdinalIgnoreCase))
        {
            Info.Tileset = tileset;
            _tileSet = Ini.Parse(_tileContent.Resources.Read(tileset, ResType.Set) ?? Array.Empty<byte>());
            _tileStep = _tileSet.GetFloat("GENERAL", "Transition", 5f);
            rebuild = Enumerable.Range(0, Info.Tiles.Length).ToList();
        }
        // Distinct makes an index listed twice rebuild once. The returned list can still repeat
        // it.
        foreach (var i in rebuild.Distinct())
        {
            if (_tileNodes[i] is { } node)
            {
                // Clearing the fades takes the old wall nodes off the step list before their
                // meshes are freed.
                SetTileFades(i, new(), null, null);
                node.QueueFree();
                _tileNodes[i] = null;
            }
            BuildTile(i);
        }
        // The border and the walk list both derive from every tile, so they are rebuilt after any
        // change.
        BuildBorder();
        RebuildWalkTriangles();
        return rebuild;
    }

    public void ClearSky()
    {
        _sky?.QueueFree();
        _sky = null;
        // Forgetting the model name makes the next UpdateSky build the sky again.
        _skyModel = "";
    }

    public float ShownDaylight => _lastDaylight;

    // Forced daylight, set by script.
    float? _daylightTarget;
    float _daylightFrom, _daylightFade, _daylightElapsed;
    float _lastDaylight = 1f;

    /// <summary>Script-forced daylight: from now on the area follows the forced value,
    /// fading there over the given seconds, instead of the clock.</summary>
    public void ForceDaylight(float target, float seconds)
    {
        // A new fade starts from the value currently shown, including mid-fade, so the daylight
        // does not jump.
        _daylightFrom = _daylightTarget is null ? _lastDaylight : CurrentForced();
        _daylightTarget = Math.Clamp(target, 0f, 1f);
        _daylightFade = Math.Max(0f, seconds);
        _daylightElapsed = 0f;
    }

    float CurrentForced()
    {
        // A zero fade applies the target at once. Fading from 1 to 0 over 4 s gives 0.75 after 1
        // s.
        if (_daylightFade <= 0f) return _daylightTarget!.Value;
        return Mathf.Lerp(_daylightFrom, _daylightTarget!.Value,
            Math.Clamp(_daylightElapsed / _daylightFade, 0f, 1f));
    }

    float ScriptDaylight(float clock, double delta)
    {
        if (_daylightTarget is null) return _lastDaylight = clock;
        _daylightElapsed += (float)delta;
        return _lastDaylight = CurrentForced();
    }

    // ---- Script light direction (`vector Get/SetLightDirection` for type 1/5) ----------
    // Stored in the engine's terms: the direction TO the light source. The area's authored
    // direction is the default; -1 = no direction fade running.
    Vector3? _sunDirection, _moonDirection;
    Vector3 _dirFrom, _dirTo;
    int _dirFading = -1;
    float _dirFade, _dirElapsed;

    public void SetLightDirection(int type, Vector3 direction, float fade)
    {
        if (direction.LengthSquared() < 1e-6f) return;   // a zero direction lights nothing
        direction = direction.Normalized();
        // Fading starts where the light currently points - the last fade's destination
        // counts as "current", or a second call mid-fade snaps backwards.
        var now = type == 1 ? _sunDirection : _moonDirection;
        // Without a direction already set for this type, the fade starts from where the sun light
        // points now.
        var from = now ?? CurrentLightOrigin();
        if (fade > 0f)
        {
            _dirFrom = from;
            _dirTo = direction;
            _dirFading = type;
            _dirFade = fade;
            _dirElapsed = 0f;
        }
        else if (_dirFading == type) _dirFading = -1;
        if (type == 1) _sunDirection = direction;
        else _moonDirection = direction;
    }

    /// <summary>The world direction towards the sun, back in the original's convention -
    /// the inverse of the renderer mapping, for fade starting points.</summary>
    Vector3 CurrentLightOrigin()
    {
        if (_sun is null) return Area(WelleDex.Client.Views.WorldFx.Logic.AreaLightDirection.Default);
        var z = _sun.GlobalTransform.Basis.Z;
        var area = WelleDex.Client.Views.WorldFx.Logic.AreaLightDirection.FromRenderer(new System.Numerics.Vector3(z.X, z.Y, z.Z));
        return new Vector3(area.X, area.Y, area.Z).Normalized();
    }

    static Vector3 Area(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

    /// <summary>Aim the sun light at the area's current sun or moon direction, following a
    /// running direction fade.</summary>
    void AimLight(float daylight, double delta)
    {
        if (_sun is null) return;
        // Daylight above 0.5 uses the sun direction, otherwise the moon direction. A direction
        // fade only advances while its own light is the active one.
        var type = daylight > 0.5f ? 1 : 0;
        var set = type == 1 ? _sunDirection : _moonDirection;
        var direction = Area(WelleDex.Client.Views.WorldFx.Logic.AreaLightDirection.Current(type == 1,
            ToNumerics(_sunDirection), ToNumerics(_moonDirection)));
        if (set is not null && _dirFading == type)
        {
            _dirElapsed += (float)delta;
            var t = Math.Clamp(_dirElapsed / Math.Max(0.001f, _dirFade), 0f, 1f);
            direction = _dirFrom.Slerp(_dirTo, t);
            if (t >= 1f) _dirFading = -1;
        }
        AimLight(_sun, direction);
    }

    static System.Numerics.Vector3? ToNumerics(Vector3? v) => v is { } value
        ? new System.Numerics.Vector3(value.X, value.Y, value.Z) : null;

    /// <summary>The DirectionalLight3D convention (light shines along -Z), aimed so the
    /// light comes FROM the given direction, mapped into renderer space.</summary>
    static void AimLight(DirectionalLight3D light, Vector3 towardsLight)
    {
        var area = WelleDex.Client.Views.WorldFx.Logic.AreaLightDirection.ToRenderer(new System.Numerics.Vector3(towardsLight.X, towardsLight.Y, towardsLight.Z));
        var toLight = new Vector3(area.X, area.Y, area.Z).Normalized();
        // Near vertical, Up is parallel to the direction, which would give a degenerate basis, so
        // Forward is used instead.
        var up = Math.Abs(toLight.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
        // LookingAt points -Z along its argument, so the light travels away from the direction it
        // comes from.
        light.Basis = Basis.LookingAt(-toLight, up);
    }

    /// <summary>DayNight: the area clock keeps running; startDay/startNight/lockDayNight
    /// only change which light the area uses.</summary>
    public double ClockMinutes => _minuteClock;
    public int MinutesPerHour => _time.MinutesPerHour;
    public int DawnHour => _time.DawnHour;
    public int DuskHour => _time.DuskHour;
    public bool IsDaytime => Daylight() >= 0.5f;
    public void SetTime(TimeMessage t)
    {
        _time = t;
        // The clock counts 60 units per game hour, whatever MinutesPerHour is. With MinutesPerHour
        // 2, hour 6, minute 1 and second 30, it is 360 + 90 / 2 = 405, which is 6.75 hours.
        _minuteClock = t.Hour * 60 + (double)(t.Minute * 60 + t.Second) / Math.Max(1, t.MinutesPerHour);
    }

    /// <summary>How daylit the area is right now. A non-DayNight area is either at full day
    /// or full night.</summary>
    float Daylight()
    {
        if (!Info.DayNightCycle) return Info.IsNight ? 0f : 1f;
        var hours = _minuteClock / 60.0 % 24.0;
        var dawn = _time.DawnHour;
        var dusk = _time.DuskHour;
        // Day is full from one hour after dawn until dusk, with a one-hour linear ramp at each
        // end. With dawn at 6, 6.25 gives 0.25. With dusk at 18, 18.5 gives 0.5.
        if (hours >= dawn + 1 && hours < dusk) return 1f;
        if (hours >= dawn && hours < dawn + 1) return (float)(hours - dawn);
        if (hours >= dusk && hours < dusk + 1) return (float)(1 - (hours - dusk));
        return 0f;
    }

    public override void _Process(double delta)
    {
        if (_env is null || _sun is null) return;
        // Each real second adds 1 / MinutesPerHour units, so a game hour of MinutesPerHour real
        // minutes adds exactly 60. The modulo wraps the clock at 1440 units, which is 24 hours.
        // Max(1, …) guards against a zero MinutesPerHour.
        _minuteClock = (_minuteClock + delta / Math.Max(1, _time.MinutesPerHour)) % (24 * 60);
        var forcedDaylight = ScriptDaylight(Daylight(), delta);
        Color Mix(uint night, uint day) => Convert.Bgr(night).Lerp(Convert.Bgr(day), forcedDaylight);
        var fog = Mix(Info.MoonFogColor, Info.SunFogColor);
        _env.AmbientLightColor = Mix(Info.MoonAmbient, Info.SunAmbient);
        _env.BackgroundColor = fog;
        var camera = GetViewport()?.GetCamera3D();
        // The fog distance is measured from the orbit camera to its target, raised by the height
        // offset. Without a target it is measured to FogCentre, and without either it is 0.
        var fogCameraDistance = camera is OrbitCamera orbit && orbit.Target is { } fogTarget
            && GodotObject.IsInstanceValid(fogTarget)
            ? orbit.GlobalPosition.DistanceTo(fogTarget.GlobalPosition + Vector3.Up * orbit.HeightOffset)
            : camera is null || FogCentre is not { } fogCentre ? 0f
            : camera.GlobalPosition.DistanceTo(fogCentre);
        ApplyFog(_env, forcedDaylight > 0.5f ? Info.SunFogAmount : Info.MoonFogAmount,
            fog, Info.FogClipDistance, fogCameraDistance);
        _sun.LightColor = Mix(Info.MoonDiffuse, Info.SunDiffuse);
        var shadows = forcedDaylight > 0.5f ? Info.SunShadows : Info.MoonShadows;
        // Assignment fires the scaling setter only on a day/night switch; the memo in
        // GraphicsApply keeps the option-change path exact either way.
        if (!_sun.HasMeta("area_shadows") || _sun.GetMeta("area_shadows").AsBool() != shadows)
        {
            _sun.SetMeta("area_shadows", shadows);
            _sun.ShadowEnabled = shadows && Preferences.GraphicsApply.ShadowsOn;
        }
        AimLight(forcedDaylight, delta);
        UpdateSky(forcedDaylight);
    }

    static void ApplyFog(Godot.Environment env, int amount, Color color, float clipDistance,
        float cameraDistance = 0f)
    {
        var (density, begin, end, curve) = FogCurve(amount, clipDistance);
        // The depth window moves with the camera distance, so it stays the same around
        // the camera's target however far the camera is pulled back.
        if (amount <= 8)
        {
            begin += cameraDistance;
            end += cameraDistance;
        }
        env.FogEnabled = density > 0f;
        env.FogMode = Godot.Environment.FogModeEnum.Depth;
        env.FogLightColor = color;
        env.FogLightEnergy = 1f;
        env.FogDensity = density;
        env.FogDepthBegin = begin;
        env.FogDepthEnd = end;
        env.FogDepthCurve = curve;
        env.FogSkyAffect = 0f;
    }

    /// <summary>Fog parameters for an area fog amount: up to 8 a full-density depth window
    /// scaled by the clip distance, above that a fixed window whose density grows with the
    /// amount.</summary>
    public static (float Density, float Begin, float End, float Curve) FogCurve(int amount,
        float clipDistance = 45f)
    {
        // A clip of 1 or less falls back to 45. Amount 5 with clip 90 gives begin -13 and end 70.
        // Amount 12 gives density 4/7, about 0.57, and 15 or more gives 1.
        var clip = clipDistance > 1f ? clipDistance : 45f;
        return amount <= 8
            ? (1f, -6.5f * clip / 45f, 35f * clip / 45f, 2.9f)
            : (Math.Clamp((amount - 8) / 7f, 0f, 1f), -145f, 88f, 6.5f);
    }

    void UpdateSky(float daylight)
    {
        // A SkyBox value that is not numeric, or is 0 or below, shows no sky.
        if (_content is null || !int.TryParse(Info.SkyBox, out var skybox) || skybox <= 0) return;
        var table = _content.Resources.TwoDA("skyboxes");
        // The time of day picks the skybox column.
        var hours = _minuteClock / 60.0 % 24.0;
        // Dawn and dusk columns follow the clock. Outside them, the shown daylight chooses between
        // DAY and NIGHT, so forced daylight changes only those two.
        var phase = hours >= _time.DawnHour && hours < _time.DawnHour + 1 ? "DAWN"
            : hours >= _time.DuskHour && hours < _time.DuskHour + 1 ? "DUSK"
            : daylight > 0.5f ? "DAY" : "NIGHT";
        var model = table.Get(skybox, phase);
        // An empty column falls back to the DAY model.
        if (model.Length == 0) model = table.Get(skybox, "DAY");
        // The sky is rebuilt only when the model name changes, compared case-insensitively.
        if (!string.Equals(model, _skyModel, StringComparison.OrdinalIgnoreCase))
        {
            _skyModel = model;
            _sky?.QueueFree();
            _sky = null;
            var data = _content.Models.Get(model);
            if (data != null)
            {
                var built = ModelBuilder.BuildStatic(data, _content.Sellarenls, SellarenlKind.World);
                _sky = built.Root;
                foreach (var mesh in _sky.FindChildren("*", "MeshInstance3D", recursive: true).OfType<MeshInstance3D>())
                {
                    mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    if (mesh.Mesh is not ArrayMesh arr) continue;
                    for (var s = 0; s < arr.GetSurfaceCount(); s++)
                        if (arr.SurfaceGetSellarenl(s) is StandardSellarenl3D src)
                        {
                            // The sky shows its albedo as authored.
                            var mat = (StandardSellarenl3D)src.Duplicate();
                            mat.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded;
                            // Scene fog must not bleach the sky toward white.
                            mat.DisableFog = true;
                            // Double-sided, no depth written and sorted to the back, so
                            // terrain always wins and the dome alone reads skyward.
                            mat.DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Disabled;
                            mat.RenderPriority = -100;
                            mat.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
                            arr.SurfaceSetSellarenl(s, mat);
                        }
                        else if (arr.SurfaceGetSellarenl(s) is ShaderSellarenl sm
                            && _content.Sellarenls.Shaders?.Sky(sm) is { } skyMat)
                            arr.SurfaceSetSellarenl(s, skyMat);
                }
                AddChild(_sky);
            }
        }
        // The dome follows the camera every frame, so the camera never reaches its edge.
        if (_sky != null && GetViewport().GetCamera3D() is { } cam)
            _sky.GlobalPosition = cam.GlobalPosition;
    }
}
