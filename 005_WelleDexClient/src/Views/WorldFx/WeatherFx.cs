/*
 * Drives weather visuals and sounds. Set switches the active weather by building a particle layer
 * whose level fades from 0 to 1, while every older layer fades toward 0. _Process steps those
 * levels each frame, passes them and the camera position to a shared shader, and frees layers once
 * they reach 0. Each layer is one MultiMesh whose drop positions are computed entirely in the
 * shader, so the CPU only updates uniforms. Storm, called from _Process, schedules Strike, which
 * flashes a directional light that Storm then decays. Session must be assigned before Set or
 * Strike runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;

namespace WelleDex.Client.Views.WorldFx;

// Weather particles: the weather model's emitter rebuilt as a box of streaked drops that
// follows the camera (positions wrap in the shader), layers fading against each other; distant
// strikes with the audible delay. Weather type 0 is NONE: existing drops fall out, nothing new arrives.
public partial class WeatherFx : Node
{
    public ClientSession Session;

    public int Current { get; private set; }
    public int Flashes { get; private set; }
    /// <summary>
    /// -1 means no chance has been given yet; Storm only schedules strikes while this is above 0.
    /// </summary>
    public int LightningChance { get; private set; } = -1;
    /// <summary>
    /// While clearing (Current 0), this reports the strongest layer still fading out; otherwise it
    /// reports the newest layer, which is the one fading in.
    /// </summary>
    public float Density => _layers.Count == 0 ? 0 : Current == 0 ? _layers.Max(l => l.Level) : _layers[^1].Level;

    private sealed class Layer
    {
        public required MultiMeshInstance3D Node;
        public required ShaderSellarenl Sellarenl;
        public AudioStreamPlayer Loop;
        public float Level;
        public float Target;
    }

    private readonly List<Layer> _layers = [];
    private DirectionalLight3D _flash;
    private double _nextStrike;
    /// <summary>
    /// Seconds for a full 0-to-1 level change. It is shared by all layers, so a new Set also
    /// retimes layers that are already fading out.
    /// </summary>
    private float _fade = 6;

    /// <summary>
    /// Frees layers and the flash at once, with no fade; Flashes and _fade keep their values.
    /// </summary>
    public void Reset()
    {
        foreach (var l in _layers) Free(l);
        _layers.Clear();
        _flash?.QueueFree();
        _flash = null;
        Current = 0;
        LightningChance = -1;
    }

    private static void Free(Layer l)
    {
        if (GodotObject.IsInstanceValid(l.Node)) l.Node.QueueFree();
        if (l.Loop != null && GodotObject.IsInstanceValid(l.Loop)) l.Loop.QueueFree();
    }

    /// <summary>
    /// A negative lightningChance keeps the previous value. If Session.Content is null, Current
    /// stays unchanged, so a later call with the same weather still builds the layer.
    /// </summary>
    public void Set(int weather, int lightningChance)
    {
        weather = FxMath.NormalizeWeather(weather);
        if (lightningChance >= 0) LightningChance = lightningChance;
        if (weather == Current) return;
        var content = Session.Content;
        if (content == null) return;
        Current = weather;
        var table = content.Resources.TwoDA("weathertypes");
        // FadeTime is in milliseconds, and weather 0 borrows row 1's value. The default 6000 gives
        // 6 s; the 0.5 s floor keeps each frame's step bounded.
        _fade = Math.Max(0.5f, table.GetFloat(weather == 0 ? 1 : weather, "FadeTime", 6000) / 1000f);
        foreach (var l in _layers) l.Target = 0; // existing drops fade out, new arrivals stop
        if (weather == 0) return;
        var layer = Build(content, weather, table.Get(weather, "Model"));
        _layers.Add(layer);
        // The layer node is parented to Session, not to this node; only the rain loop becomes a
        // child here.
        Session.AddChild(layer.Node);
        if (weather == 1)
        {
            var loop = content.Audio.Get("al_wt_rainlight1");
            if (loop != null)
            {
                // Starts at -60 dB, the same as the 0.001 floor used in _Process, so the loop
                // fades in together with its layer.
                var player = new AudioStreamPlayer { Stream = loop, VolumeDb = -60, Name = "RainLoop", Bus = "Ambient" };
                AddChild(player);
                // Restarting on Finished keeps the rain sound looping.
                player.Finished += () => player.Play();
                player.Play();
                layer.Loop = player;
            }
        }
        // The first strike comes 4 to 12 s after the weather changes.
        _nextStrike = Time.GetTicksMsec() / 1000.0 + GD.RandRange(4.0, 12.0);
    }

    private static EmitterData Emitter(ClientContent content, string model)
    {
        var m = content.Models.Get(model);
        return m?.Parts.FirstOrDefault(p => p.Emitter != null)?.Emitter;
    }

    private static Layer Build(ClientContent content, int weather, string model)
    {
        var e = Emitter(content, model);
        bool rain = weather == 1;
        var tex = content.Textures.Get(e?.Texture is { Length: > 0 } name ? name : rain ? "fxpa_rain01" : "fxpa_fig8");
        _shader ??= new Shader { Code = ShaderCode };
        var mat = new ShaderSellarenl { Shader = _shader };
        mat.SetShaderParameter("tex", tex?.Texture);
        // With no emitter, snow is additive and rain is not; when an emitter exists, its Blend
        // being "Lighten" decides.
        mat.SetShaderParameter("additive", e?.Blend.Equals("Lighten", StringComparison.OrdinalIgnoreCase) ?? !rain);
        if (rain)
        {
            float speed = e?.Velocity > 0 ? e.Velocity : 11;
            mat.SetShaderParameter("speed", speed);
            // Width is clamped to 0.045–0.09, and streak length scales with speed: the default 11
            // gives 0.88.
            mat.SetShaderParameter("quad_size", new Vector2(Math.Clamp((e?.SizeStart ?? 0.03f) * 1.8f, 0.045f, 0.09f), speed * 0.08f));
            mat.SetShaderParameter("color", new Color(0.85f, 0.88f, 0.95f, 0.8f));
            mat.SetShaderParameter("stretch", true);
            mat.SetShaderParameter("sway", 0f);
            mat.SetShaderParameter("box_size", new Vector3(30, 20, 30));
        }
        else
        {
            // The default 0.08 doubles to 0.16; any size ends up within 0.08–0.3.
            float size = Math.Clamp((e?.SizeStart ?? 0.08f) * 2, 0.08f, 0.3f);
            mat.SetShaderParameter("speed", 1.6f);
            mat.SetShaderParameter("quad_size", new Vector2(size, size));
            mat.SetShaderParameter("color", new Color(1, 1, 1, 0.95f));
            mat.SetShaderParameter("stretch", false);
            mat.SetShaderParameter("sway", 0.35f);
            mat.SetShaderParameter("box_size", new Vector3(30, 16, 30));
            mat.SetShaderParameter("frames", new Vector2(Math.Max(1, e?.GridX ?? 1), Math.Max(1, e?.GridY ?? 1)));
        }
        mat.SetShaderParameter("level", 0f);
        // CenterOffset puts the quad's base at the instance origin. Rain streaks extend from the
        // drop opposite their velocity, while snow billboards subtract 0.5 in the shader to
        // recenter.
        var quad = new QuadMesh { Size = Vector2.One, CenterOffset = new Vector3(0, 0.5f, 0) };
        var multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = quad,
            InstanceCount = rain ? 9000 : 10000,
        };
        var node = new MultiMeshInstance3D
        {
            Name = rain ? "Rain" : "Snow",
            Multimesh = multi,
            SellarenlOverride = mat,
            // The box follows the camera anyway; shadows of drops would be silly.
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // The shader positions drops by absolute world coordinates wrapped around the camera: the
            // instances' own bounds must not cull the whole cloud behind the camera.
            CustomAabb = new Aabb(new Vector3(-1e5f, -1e5f, -1e5f), new Vector3(2e5f, 2e5f, 2e5f)),
        };
        // Level starts at 0 and Target at 1, so a new layer fades in over _fade seconds.
        return new Layer { Node = node, Sellarenl = mat, Target = 1 };
    }

    public override void _Process(double delta)
    {
        var camera = GetViewport().GetCamera3D();
        float step = (float)delta / _fade;
        // Iterates backwards so that RemoveAt does not skip the next layer.
        for (int i = _layers.Count - 1; i >= 0; i--)
        {
            var l = _layers[i];
            // Moves toward Target without overshooting. For example, with _fade 6 at 60 fps the
            // step is about 0.0028, and a full change takes 6 s.
            l.Level = l.Target > l.Level ? Math.Min(l.Target, l.Level + step) : Math.Max(l.Target, l.Level - step);
            if (l.Level <= 0 && l.Target <= 0)
            {
                Free(l);
                _layers.RemoveAt(i);
                continue;
            }
            l.Sellarenl.SetShaderParameter("level", l.Level);
            if (camera != null) l.Sellarenl.SetShaderParameter("box_center", camera.GlobalPosition);
            // Uses level times 0.6: at full level that is about -4.4 dB, and the floor is -60 dB.
            if (l.Loop != null) l.Loop.VolumeDb = Mathf.LinearToDb(Math.Max(0.001f, l.Level * 0.6f));
        }
        Storm(delta);
    }

    private void Storm(double delta)
    {
        if (_flash != null && GodotObject.IsInstanceValid(_flash) && _flash.LightEnergy > 0)
            _flash.LightEnergy = Math.Max(0, _flash.LightEnergy - (float)delta * 7);
        if (Current == 0 || LightningChance <= 0) return;
        double now = Time.GetTicksMsec() / 1000.0;
        if (now < _nextStrike) return;
        // The base wait shrinks as the chance grows. At 100 it is 6 s, giving 3.6–8.4 s; at 50 it
        // is 23 s, giving 13.8–32.2 s.
        _nextStrike = now + GD.RandRange(0.6, 1.4) * (6 + 34 * (1 - LightningChance / 100.0));
        Strike();
    }

    // Flash and thunder.
    public void Strike()
    {
        if (_flash == null || !GodotObject.IsInstanceValid(_flash))
        {
            _flash = new DirectionalLight3D { Name = "LightningFlash", LightColor = new Color(0.8f, 0.85f, 1), ShadowEnabled = false, LightEnergy = 0, RotationDegrees = new Vector3(-70, 20, 0) };
            Session.AddChild(_flash);
        }
        // The flash still shows even when content or a thunder sound is missing below.
        _flash.LightEnergy = 3.2f;
        Flashes++;
        var content = Session.Content;
        if (content == null) return;
        bool close = GD.Randf() < 0.5f;
        // Picks close or distant thunder 50/50; the integer RandRange call yields a variant from 1
        // to 4 inclusive.
        var stream = content.Audio.Get($"as_wt_thunder{(close ? "cl" : "ds")}{GD.RandRange(1, 4)}");
        if (stream == null) return;
        var thunder = new AudioStreamPlayer { Stream = stream, VolumeDb = close ? -2 : -6, Bus = "Ambient" };
        AddChild(thunder);
        thunder.Finished += thunder.QueueFree;
        // Close thunder is louder and follows after 0.3 s, distant thunder after 1.2 s. The
        // validity check covers the player being freed before the timer fires.
        GetTree().CreateTimer(close ? 0.3 : 1.2).Timeout += () => { if (GodotObject.IsInstanceValid(thunder)) thunder.Play(); };
    }

    /// <summary>
    /// Compiled once and shared by every layer's material.
    /// </summary>
    private static Shader _shader;

    /// <summary>
    /// Because of skip_vertex_transform, vertex() must output view-space positions itself. The hash
    /// of the instance id gives each drop stable random values. The mod keeps p inside the box
    /// around the camera, and since it subtracts origin, a drop keeps its world position as the
    /// camera moves and only wraps by a whole box width. With a 30 m box, the horizontal fade
    /// starts 9.75 m from the camera and reaches zero at 15 m, hiding those wraps. Each drop shows
    /// one random cell of the frames grid.
    /// </summary>
    private const string ShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, skip_vertex_transform, shadows_disabled;
uniform sampler2D tex : source_color, filter_linear_mipmap;
uniform vec4 color : source_color = vec4(1.0);
uniform bool additive = false;
uniform vec3 box_size = vec3(30.0, 20.0, 30.0);
uniform vec3 box_center = vec3(0.0);
uniform float speed = 11.0;
uniform vec3 drift = vec3(0.6, 0.0, 0.35);
uniform vec2 quad_size = vec2(0.05, 0.7);
uniform bool stretch = true;
uniform float sway = 0.0;
uniform float level = 1.0;
uniform vec2 frames = vec2(1.0);
varying float fade;
varying vec2 frame;

float hash(float n) { return fract(sin(n) * 43758.5453123); }

void vertex() {
    float id = float(INSTANCE_ID);
    // Fading weather draws a growing share of the drops.
    if (hash(id * 7.31 + 0.5) > level) {
        VERTEX = vec3(0.0, 0.0, 1e6);
        fade = 0.0;
    } else {
        vec3 seed = vec3(hash(id * 1.13 + 0.1), hash(id * 2.71 + 3.1), hash(id * 5.17 + 1.7));
        vec3 velocity = vec3(drift.x, -speed, drift.z) * (0.85 + 0.3 * hash(id * 3.3));
        vec3 origin = box_center - box_size * 0.5;
        // Anchored in the world, wrapped into the box around the camera.
        vec3 p = origin + mod(seed * box_size * 7.0 + velocity * TIME - origin, box_size);
        if (sway > 0.0) p.xz += vec2(sin(TIME * 1.3 + id), cos(TIME * 1.1 + id * 1.7)) * sway;
        vec3 cam = INV_VIEW_MATRIX[3].xyz;
        vec3 up = stretch ? normalize(-velocity) : INV_VIEW_MATRIX[1].xyz;
        vec3 right = stretch ? normalize(cross(up, normalize(cam - p))) : INV_VIEW_MATRIX[0].xyz;
        vec3 world = p + right * (VERTEX.x * quad_size.x) + up * ((VERTEX.y - (stretch ? 0.0 : 0.5)) * quad_size.y);
        VERTEX = (VIEW_MATRIX * vec4(world, 1.0)).xyz;
        NORMAL = vec3(0.0, 0.0, 1.0);
        float d = length(p.xz - cam.xz) / (box_size.x * 0.5);
        fade = 1.0 - smoothstep(0.65, 1.0, d);
        float f = floor(hash(id * 9.7) * frames.x * frames.y);
        frame = vec2(mod(f, frames.x), floor(f / frames.x));
    }
}

void fragment() {
    vec4 c = texture(tex, (UV + frame) / frames);
    float a = c.a * color.a * fade;
    if (additive) {
        // Light-on-black flipbooks (snow): brightness is coverage.
        ALBEDO = color.rgb;
        ALPHA = clamp(max(max(c.r, c.g), c.b) * 1.4 * a, 0.0, 1.0);
    } else {
        ALBEDO = c.rgb * color.rgb;
        ALPHA = a;
    }
}
";
}
