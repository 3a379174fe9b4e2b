/*
 * Builds a live 3D backdrop for a menu from one area of a module. Load runs Prepare off the scene
 * thread to read the module and area data into a Plan, then defers Build onto the scene thread,
 * which creates the area view, environment, sun, placeables, doors and an orbiting camera and
 * raises Ready_ with the outcome. After that, _Process advances the orbit angle each frame and
 * Place moves the camera. The camera fields keep their defaults until Build succeeds, and _Process
 * does nothing while _camera is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>A module's area, built live behind the menu.</summary>
public partial class MenuStage : Node3D
{
    /// <summary>
    /// Set only after a successful Build, to the area's resolved display name; it stays empty
    /// before that or on failure.
    /// </summary>
    public string AreaName { get; private set; } = "";

    private Camera3D? _camera;
    private Vector3 _center;
    /// <summary>
    /// Orbit parameters for the camera; Build overwrites all but _speed, which is radians per
    /// second because _Process scales it by the frame delta.
    /// </summary>
    private float _radius = 30f, _height = 14f, _angle = 0f, _speed = 0.022f;

    /// <summary>Raised once the backdrop is built (true) or has failed (false).</summary>
    public event Action<bool>? Ready_;

    /// <summary>
    /// Prepare picks an area by score only when area is null; otherwise it uses the given resref as
    /// is.
    /// </summary>
    public void Load(GamePaths paths, string modulePath, string area, bool night = false)
    {
        // The module read is many synchronous file reads, so it runs off-thread.
        // A failure reports false rather than leaving a blank backdrop.
        Task.Run(() =>
        {
            try
            {
                // A null Plan, meaning a missing module or area file, reaches Build and is
                // reported as false.
                return Prepare(paths, modulePath, area, night);
            }
            catch (Exception e) when (e is IOException or InvalidDataException
                                          or UnauthorizedAccessException or ArgumentException)
            {
                GD.PrintErr($"[menu] backdrop: {e.Message}");
                return null;
            }
        }).ContinueWith(t => Callable.From(() => Build(t.IsCompletedSuccessfully ? t.Result : null))
                                     .CallDeferred());
    }

    /// <summary>File reads, no Godot.</summary>
    private sealed record Plan(ResMan Rm, LoadAreaMessage Area, List<SpawnMessage> Objects);

    /// <summary>
    /// Returns null when the module info or the chosen area file cannot be read.
    /// </summary>
    private static Plan? Prepare(GamePaths paths, string modulePath, string area, bool night)
    {
        var rm = ResMan.ForModule(paths, modulePath);
        var ifo = rm.ReadGff("module", ResType.Ifo);
        if (ifo == null) return null;
        // Area resrefs come from the module's area list, with blank names dropped.
        var resrefs = ifo.GetList("Mod_Area_list").Select(a => a.GetString("Area_Name", ""))
                         .Where(a => a.Length > 0).ToList();
        string? resref = area;
        if (resref == null)
        {
            // Scores at most 60 areas, one at a time.
            var scored = new List<(string R, int S)>();
            foreach (var r in resrefs.Take(60))
            {
                var a = rm.ReadGff(r, ResType.Are);
                if (a == null) continue;
                // Flag bits are read as 1 interior, 2 underground and 4 natural, matching
                // Describe. Size is capped at 64 tiles, so an 8x8 natural exterior scores
                // 64+40+20=124, while a 16x16 underground interior scores 64-30=34.
                int flags = (int)a.GetInt("Flags", 0), w = (int)a.GetInt("Width", 0), h = (int)a.GetInt("Height", 0);
                // Exterior is a point, not a tiebreaker: without it a roomy interior
                // always outscores the overworld.
                scored.Add((r, Math.Min(w * h, 64) + ((flags & 1) == 0 ? 40 : 0)
                             + ((flags & 4) != 0 ? 20 : 0) - ((flags & 2) != 0 ? 30 : 0)));
            }
            // The highest score wins, and the ordering keeps list order among ties. If no area
            // could be read, the module's entry area is used instead.
            resref = scored.OrderByDescending(s => s.S).Select(s => (string?)s.R).FirstOrDefault()
                     ?? ifo.GetString("Mod_Entry_Area", "");
        }
        var rawAre = rm.ReadGff(resref, ResType.Are);
        if (rawAre == null) return null;
        // A missing git file gives an empty struct, so the area still builds, but without objects
        // or music settings.
        var rawGit = rm.ReadGff(resref, ResType.Git) ?? new GffStruct(0);
        var la = Describe(resref, rawAre, rawGit, rm.Talk, night);

        // Placeables and doors only; the rest are not rendered here.
        var rawObjs = new List<SpawnMessage>();
        // Object ids are local to the backdrop and count up from 1, placeables first, then doors.
        uint oid = 1;
        foreach (var p in rawGit.GetList("Placeable List"))
            rawObjs.Add(new SpawnMessage { ObjectId = oid++, Kind = ObjectKind.Placeable, Position = Pos(p), Facing = p.GetFloat("Bearing", 0), Appearance = new Appearance { Type = (int)p.GetInt("Appearance") },
                // The placed animation state becomes the object's starting flags.
                Flags = p.GetInt("AnimationState") switch
                {
                    1 => ObjectFlags.Open,
                    3 => ObjectFlags.Destroyed,
                    4 => ObjectFlags.Locked,
                    _ => 0,
                } });
        foreach (var d in rawGit.GetList("Door List"))
            rawObjs.Add(new SpawnMessage { ObjectId = oid++, Kind = ObjectKind.Door, Position = Pos(d), Facing = d.GetFloat("Bearing", 0), Appearance = new Appearance { Type = (int)d.GetInt("Appearance"), GenericDoorType = (int)d.GetInt("GenericType") } });
        return new Plan(rm, la, rawObjs);
    }

    /// <summary>
    /// Each axis prefers the X/Y/Z field and falls back to the XPosition/YPosition/ZPosition form.
    /// </summary>
    private static System.Numerics.Vector3 Pos(GffStruct s) => new(s.GetFloat("X", s.GetFloat("XPosition")), s.GetFloat("Y", s.GetFloat("YPosition")), s.GetFloat("Z", s.GetFloat("ZPosition")));

    private static LoadAreaMessage Describe(string resref, GffStruct are, GffStruct git, TalkTable talk, bool night)
    {
        var tiles = are.GetList("Tile_List");
        var wireTiles = new TileInfo[tiles.Count];
        for (int i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            wireTiles[i] = new TileInfo
            {
                Id = (int)t.GetInt("Tile_ID"), Orientation = (byte)t.GetInt("Tile_Orientation"), Height = (sbyte)t.GetInt("Tile_Height"),
                MainLight1 = (byte)t.GetInt("Tile_MainLight1"), MainLight2 = (byte)t.GetInt("Tile_MainLight2"),
                SourceLight1 = (byte)t.GetInt("Tile_SrcLight1"), SourceLight2 = (byte)t.GetInt("Tile_SrcLight2"),
                AnimLoops = (byte)(t.GetInt("Tile_AnimLoop1") | t.GetInt("Tile_AnimLoop2") << 1 | t.GetInt("Tile_AnimLoop3") << 2),
            };
        }

        int flags = (int)are.GetInt("Flags");
        var props = git.GetStruct("AreaProperties") ?? new GffStruct(0);
        return new LoadAreaMessage
        {
            ResRef = resref,
            Name = are.GetLocString("Name").Resolve(talk),
            Tileset = are.GetString("Tileset", ""),
            Width = (int)are.GetInt("Width"), Height = (int)are.GetInt("Height"), Tiles = wireTiles,
            IsNight = are.GetInt("IsNight") != 0 || night, IsInterior = (flags & 1) != 0, IsUnderground = (flags & 2) != 0, IsNatural = (flags & 4) != 0,
            SunAmbient = (uint)are.GetInt("SunAmbientColor"), SunDiffuse = (uint)are.GetInt("SunDiffuseColor"), SunFogColor = (uint)are.GetInt("SunFogColor"),
            MoonAmbient = (uint)are.GetInt("MoonAmbientColor"), MoonDiffuse = (uint)are.GetInt("MoonDiffuseColor"), MoonFogColor = (uint)are.GetInt("MoonFogColor"),
            SunFogAmount = (byte)are.GetInt("SunFogAmount"), MoonFogAmount = (byte)are.GetInt("MoonFogAmount"),
            SunShadows = are.GetInt("SunShadows") != 0, MoonShadows = are.GetInt("MoonShadows") != 0,
            FogClipDistance = are.GetFloat("FogClipDist", 45f),
            SkyBox = are.GetInt("SkyBox").ToString(),
            MusicDay = (int)props.GetInt("MusicDay"), MusicNight = (int)props.GetInt("MusicNight"), DayNightCycle = false,
        };
    }

    /// <summary>The scene, on the scene thread.</summary>
    private void Build(Plan? plan)
    {
        // If the node left the tree while the read ran off-thread, nothing is built and false is
        // reported.
        if (!IsInsideTree() || plan is null)
        {
            Ready_?.Invoke(false);
            return;
        }

        try
        {
            var content = new ClientContent(plan.Rm);
            // Rotating -90 degrees about X turns Aurora's Z-up space into Godot's Y-up, so Aurora
            // Y ends up along negative Godot Z.
            var view = new Node3D { Name = "AuroraSpace", RotationDegrees = new Vector3(-90, 0, 0) };
            AddChild(view);
            var area = AreaView.Build(plan.Area, content, out var env, out var sun);
            view.AddChild(area);
            env.TonemapMode = Godot.Environment.ToneMapper.Aces;
            env.AdjustmentEnabled = true;
            bool night = plan.Area.IsNight;
            // Night scenes are brightened and desaturated more than day scenes.
            env.AdjustmentBrightness = night ? 1.35f : 0.92f;
            env.AdjustmentContrast = 1.12f;
            env.AdjustmentSaturation = night ? 0.62f : 0.82f;
            env.GlowEnabled = true;
            env.GlowIntensity = 0.7f;
            env.GlowBloom = 0.06f;
            AddChild(new WorldEnvironment { Environment = env });
            AddChild(sun);
            // Bind runs after the environment and sun nodes are in the tree.
            area.Bind(env, sun, content);

            foreach (var o in plan.Objects)
            {
                // Create can return null; such objects are skipped.
                var v = StaticObjectView.Create(o, content);
                if (v != null) view.AddChild(v);
            }

            AreaName = plan.Area.Name;

            // The area: Tile_Height in 5m steps, origin at a corner, Z negated.
            float w = plan.Area.Width * 10f, hgt = plan.Area.Height * 10f;
            // Tiles are 10m wide and heights step in 5m. For tile heights 0, 1 and 2, the average
            // is 1, which gives elev 5m.
            float elev = plan.Area.Tiles.Length > 0 ? (float)plan.Area.Tiles.Average(t => t.Height) * 5f : 0f;
            // For an 8x6 area, w=80 and hgt=60, so the centre is (40, elev+1.5, -30).
            _center = new Vector3(w / 2f, elev + 1.5f, -hgt / 2f);
            area.FogCentre = _center;

            // Far enough to take the area in.
            _radius = Math.Clamp(Math.Min(w, hgt) * 0.42f, 12f, 48f);
            // World-space tops of all mesh bounds, sorted so a high percentile can be taken.
            var ys = view.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
                         .Select(mi => (mi.GlobalTransform * mi.GetAabb()).End.Y).Where(y => !float.IsNaN(y)).OrderBy(y => y).ToList();
            // Taking the 99.5th percentile ignores a few outlying tall meshes. The index stays in
            // range: for 200 tops it is 199, and for one top it is 0.
            float top = ys.Count > 0 ? ys[(int)(ys.Count * 0.995f)] : elev + 10f;
            // The camera sits 4m above that top, kept between 10m and 42m above the ground. With
            // elev 5 and top 30, height is 34, and radius becomes at least 29*1.2=34.8.
            _height = Math.Clamp(top + 4f, elev + 10f, elev + 42f);
            _radius = Math.Max(_radius, (_height - elev) * 1.2f);
            _angle = 0.6f;

            _camera = new Camera3D { Current = true, Fov = 48f };
            AddChild(_camera);
            // Placing the camera once here avoids a frame drawn from the origin before _Process
            // runs.
            Place();
            Ready_?.Invoke(true);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException
                                      or NullReferenceException or IndexOutOfRangeException)
        {
            GD.PrintErr($"[menu] backdrop build: {e.Message}");
            Ready_?.Invoke(false);
        }
    }

    public override void _Process(double delta)
    {
        if (_camera == null) return;
        // At 0.022 rad/s, a full orbit takes about 286 seconds.
        _angle += _speed * (float)delta;
        Place();
    }

    private void Place()
    {
        var target = _center + new Vector3(0, 1.5f, 0);
        // The camera moves on a horizontal circle around the centre, and the Y offset puts it at
        // an absolute height of _height. It looks at a point 1.5m above the centre.
        var pos = _center + new Vector3(MathF.Cos(_angle) * _radius, _height - _center.Y, MathF.Sin(_angle) * _radius);
        _camera!.GlobalPosition = pos;
        _camera.LookAt(target);
    }
}
