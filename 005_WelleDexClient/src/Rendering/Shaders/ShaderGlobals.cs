using System.Globalization;
using System.Text.RegularExpressions;
using Godot;
using WelleDex.Aurora.Shaders;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.Rendering.Shaders;

// Engine frame state the NWN shaders read (clock, scene/player/camera/area
// values), set as Godot global shader parameters.
public static class ShaderGlobals
{
    // Fixed when the class is first used; wraps at 24h.
    private static readonly DateTime Start = DateTime.UtcNow;
    /// <summary>
    /// Script writes made before Register only land here, and Register replays them as the initial
    /// value of each global.
    /// </summary>
    private static readonly Dictionary<string, Variant> Script = [];
    private static readonly HashSet<string> Pinned = [];
    public static readonly List<string> History = [];
    private static bool _registered;
    private static bool _presets;
    private static Vector3 _wind;

    // Godot's view matrix looks down -Z with X right, while the game space the
    // view matrix is built in has +Z up. The view matrix converts with this
    // change of basis before reaching the shaders.
    private static readonly Transform3D AuroraToGodot =
        new(new Basis(new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
            Vector3.Zero);

    // Area-of-effect geometry for the spell-targeting shader; pushed only while
    // targeting, zero otherwise.
    private static TargetingShape? _target;
    private static Func<bool>? _targetActive;
    private static Func<System.Numerics.Vector3?>? _targetPoint;
    private static bool _targetShown;

    // Current weather: the active type and its density.
    public static Func<(int Type, float Density)>? Weather;
    private static int _lastWeather;

    // Declares every engine global with its default value, or the recorded
    // script override where there is one. Idempotent. Needs the scene tree.
    public static void Register()
    {
        if (_registered) return;
        // Presets runs while _registered is still false, so its writes reach only Script and are
        // then declared in the loop below instead of being set on undeclared globals.
        Presets();
        _registered = true;
        foreach (var g in EngineNames.Globals)
        {
            var (type, value) = g.Type switch
            {
                "int" => (RenderingServer.GlobalShaderParameterType.Int, (Variant)0),
                "vec2" => (RenderingServer.GlobalShaderParameterType.Vec2, Vector2.Zero),
                "vec3" => (RenderingServer.GlobalShaderParameterType.Vec3, Vector3.Zero),
                "vec4" => (RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero),
                "ivec2" => (RenderingServer.GlobalShaderParameterType.Ivec2, Vector2I.Zero),
                "mat4" => (RenderingServer.GlobalShaderParameterType.Mat4, Projection.Identity),
                _ => (RenderingServer.GlobalShaderParameterType.Float, (Variant)0f),
            };
            RenderingServer.GlobalShaderParameterAdd(g.Name, type,
                Script.TryGetValue(g.Name, out var v) ? v : value);
        }
    }

    // Launch --shader-uniforms debug presets, applied once; they are pinned, so
    // later scripted writes to the same uniforms are ignored.
    private static void Presets()
    {
        if (_presets) return;
        _presets = true;
        var args = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, "--shader-uniforms");
        // A flag with no value after it sets nothing.
        if (i < 0 || i + 1 >= args.Length) return;
        foreach (var item in args[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An item reads "<type><n>=<values>" with n counted from 1, e.g. "vec2=1,0,0,1" writes
            // vec4 index 1.
            var m = Regex.Match(item, @"^(float|int|vec)(\d+)=(.+)$");
            if (!m.Success) continue;
            // Components that fail to parse become 0.
            var vals = m.Groups[3].Value.Split(',').Select(p => float.TryParse(p,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f).ToArray();
            // The first component is also parsed as an integer so int uniforms keep values a float
            // would round, e.g. 16777217.
            long? exact = long.TryParse(m.Groups[3].Value.Split(',')[0],
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw) ? raw : null;
            SetScriptUniform(m.Groups[1].Value == "vec" ? "vec4" : m.Groups[1].Value,
                int.Parse(m.Groups[2].Value) - 1, vals, exact, pin: true);
        }
    }

    private static void Set(string name, Variant value)
    {
        // Before registration this is a no-op, so nothing reaches RenderingServer for undeclared
        // globals.
        if (_registered) RenderingServer.GlobalShaderParameterSet(name, value);
    }

    // Script uniform write: rewrites an engine global in place. Returns false
    // when type and index name no script uniform.
    public static bool SetScriptUniform(string type, int index, float[] value, long? exact = null)
        => SetScriptUniform(type, index, value, exact, pin: false);

    // pin: a launch preset (--shader-uniforms): later scripted writes are
    // ignored for the rest of the run, so scripts can't overwrite the test value.
    private static bool SetScriptUniform(string type, int index, float[] value, long? exact, bool pin)
    {
        var name = EngineNames.ScriptUniform(type, index);
        if (name == null) return false;
        // Presets runs before the pin check so a script write arriving before Register still loses
        // to a launch preset.
        Presets();
        if (pin) Pinned.Add(name);
        else if (Pinned.Contains(name)) { History.Add($"{name} kept (script sent {exact?.ToString() ?? string.Join(",", value)})"); return true; }
        var v = type switch
        {
            "int" => (Variant)(int)(exact ?? (long)value.ElementAtOrDefault(0)),
            "float" => value.ElementAtOrDefault(0),
            // Any other type is a vec4.
            _ => new Vector4(value.ElementAtOrDefault(0), value.ElementAtOrDefault(1),
                value.ElementAtOrDefault(2), value.ElementAtOrDefault(3)),
        };
        Script[name] = v;
        History.Add($"{name} = {v}");
        Set(name, v);
        return true;
    }

    // Reads back a script-rewritten engine global (null when never written).
    public static Variant? ScriptUniform(string name) => Script.TryGetValue(name, out var v) ? v : (Variant?)null;

    // Godot space to game space: (x, -z, y).
    private static Vector3 Aurora(Vector3 g) => new(g.X, -g.Z, g.Y);

    // Global wind for vegetation/bush sway: direction times magnitude.
    public static void SetWind(Vector3 direction, float magnitude, bool scripted)
    {
        // Normalizing a zero direction would produce NaN.
        _wind = (scripted || direction.LengthSquared() < 1e-8f ? direction : direction.Normalized()) * magnitude;
    }

    public sealed record TargetingShape(int Shape, float SizeX, float SizeY, int Flags, float Range, int Spell, int Feat);

    public static void SetTargeting(TargetingShape? shape, Func<bool> active, Func<System.Numerics.Vector3?> point)
    {
        // A shape whose Shape and Range are both zero or less counts as no targeting.
        _target = shape?.Shape > 0 || shape?.Range > 0 ? shape : null;
        _targetActive = active;
        _targetPoint = point;
    }

    private static void UpdateTargeting()
    {
        // Targeting ends when the callback is gone or no longer returns true, and all three
        // references are dropped together.
        if (_target != null && _targetActive?.Invoke() != true)
        {
            _target = null;
            _targetActive = null;
            _targetPoint = null;
        }
        if (_target == null)
        {
            // The zeros are pushed once when targeting ends; later frames skip. Spell, feat, flag
            // and coordinate globals keep their last values.
            if (!_targetShown) return;
            _targetShown = false;
            Set("targetShape", 0); Set("targetShapeSpellRange", 0f);
            Set("targetShapeSizeX", 0f); Set("targetShapeSizeY", 0f);
            return;
        }
        _targetShown = true;
        Set("targetShape", _target.Shape);
        Set("targetShapeSizeX", _target.SizeX);
        Set("targetShapeSizeY", _target.SizeY);
        Set("targetShapeSpellRange", _target.Range);
        Set("targetShapeSpellId", _target.Spell);
        Set("targetShapeFeatId", _target.Feat);
        const int HarmsEnemies = 1, HarmsAllies = 2, HelpsAllies = 4, IgnoresSelf = 8, OriginOnSelf = 16;
        Set("targetShapeHarmsEnemies", (_target.Flags & HarmsEnemies) != 0 ? 1 : 0);
        Set("targetShapeHarmsAllies", (_target.Flags & HarmsAllies) != 0 ? 1 : 0);
        Set("targetShapeHelpsAllies", (_target.Flags & HelpsAllies) != 0 ? 1 : 0);
        Set("targetShapeIgnoresSelf", (_target.Flags & IgnoresSelf) != 0 ? 1 : 0);
        Set("targetShapeOriginOnSelf", (_target.Flags & OriginOnSelf) != 0 ? 1 : 0);
        var hit = _targetPoint?.Invoke();
        // With no hit point the previous coordinates stay.
        if (hit is { } p) Set("targetWorldCoords", new Vector3(p.X, p.Y, p.Z));
    }

    // Per-frame values the shaders read (game-space positions where noted).
    public static void Update(ClientSession session, Camera3D? camera)
    {
        // Nothing is pushed before Register has declared the globals.
        if (!_registered) return;

        // Ms since start, wrapping every 24h.
        Set("worldtimerTimeOfDay", (int)((DateTime.UtcNow - Start).TotalMilliseconds % 86_400_000));
        // Cumulative rendered frames.
        Set("sceneCurrentFrame", Engine.GetFramesDrawn());
        var player = session.Controlled;
        if (player != null && GodotObject.IsInstanceValid(player) && player.IsInsideTree())
            Set("playerPosition", Aurora(player.GlobalPosition));
        if (camera != null && camera.IsInsideTree())
        {
            // ow_pp_* values: view/projection, their inverses and viewport size.
            var viewportXform = camera.GlobalTransform;
            // The game-to-Godot basis is applied before the inverse camera transform, so the view
            // matrix takes game-space positions.
            var view = new Projection(viewportXform.AffineInverse() * AuroraToGodot);
            var proj = camera.GetCameraProjection();
            Set("ow_pp_view", view);
            Set("ow_pp_view_inv", view.Inverse());
            Set("ow_pp_proj", proj);
            Set("ow_pp_proj_inv", proj.Inverse());
            var viewport = camera.GetViewport();
            // A Window reports its pixel size; other viewports use their visible rect.
            Set("ow_pp_size", viewport is Window w ? (Vector2)w.Size : viewport.GetVisibleRect().Size);
            var pos = camera.GlobalPosition;
            Set("cameraPosition", Aurora(pos));
            // Near, far and 1 - near/far.
            Set("clipParams", new Vector3(camera.Near, camera.Far, 1f - camera.Near / camera.Far));
            Set("cameraViewAngle", camera.Fov);
            if (camera is OrbitCamera orbit)
            {
                Set("cameraPitch", 90f + Mathf.RadToDeg(orbit.Pitch));
                Set("cameraYaw", Mathf.RadToDeg(orbit.Yaw));
                if (orbit.Target is { } focus && GodotObject.IsInstanceValid(focus))
                {
                    Set("cameraFocus", Aurora(focus.GlobalPosition));
                    Set("playerCameraDist", pos.DistanceTo(focus.GlobalPosition));
                }
            }
        }
        Set("areaGlobalWind", _wind);
        if (Weather?.Invoke() is { } weather)
        {
            var (wt, wd) = weather;
            // The last nonzero type is kept while the density stays above zero.
            if (wt != 0) _lastWeather = wt;
            // e.g. type 3, then type 0 at density 0.4, still sends 3; density 0 with type 0 sends
            // 0.
            Set("areaWeatherType", wt != 0 || wd > 0 ? _lastWeather : 0);
            // Density is sent scaled by 100, e.g. 0.25 becomes 25.
            Set("areaWeatherDensity", wd * 100f);
        }
        UpdateTargeting();
        var area = session.Area;
        // Without a valid area the area globals keep their last values.
        if (area == null || !GodotObject.IsInstanceValid(area)) return;
        var info = area.Info;
        Set("areaFlags", (info.IsInterior ? 1 : 0)
            | (info.IsUnderground ? 2 : 0)
            | (info.IsNatural ? 4 : 0));
        // Area fog and ambient light mirror the area's Environment.
        if (area.Environment is { } env)
        {
            var fc = env.FogLightColor;
            Set("fogColor", new Vector4(fc.R, fc.G, fc.B, 1));
            float depthBegin = Math.Max(0, env.FogDepthBegin),
                depthEnd = Math.Max(depthBegin + 0.01f, env.FogDepthEnd);
            Set("fogParams", new Vector4(env.FogEnabled ? 1 : 0, depthBegin, depthEnd,
                1f / (depthEnd - depthBegin)));
            var amb = env.AmbientLightColor.SrgbToLinear();
            Set("lightAreaAmbient", new Vector3(amb.R, amb.G, amb.B));
        }
        if (area.SunLight is { } sun && GodotObject.IsInstanceValid(sun))
        {
            var ls = sun.LightColor.SrgbToLinear();
            Set("lightAreaDiffuse", new Vector3(ls.R, ls.G, ls.B));
            if (camera != null && camera.IsInsideTree())
                // Camera-space light direction: the sun's basis Z taken into
                // the camera's frame.
                Set("lightAreaDiffuseDirection",
                    (camera.GlobalTransform.Basis.Inverse() * sun.GlobalTransform.Basis.Z).Normalized());
        }
        // Area clock.
        double hours = area.ClockMinutes / 60.0;
        // Hours are truncated before wrapping, e.g. 1530 minutes is 25.5 hours, which gives hour
        // 1.
        Set("moduleHour", (int)hours % 24);
        Set("moduleMinutesPerHour", area.MinutesPerHour);
        Set("moduleDawnHour", area.DawnHour);
        Set("moduleDuskHour", area.DuskHour);
    }
}
