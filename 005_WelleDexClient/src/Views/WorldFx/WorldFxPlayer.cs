/*
 * Turns server notifications into client-side presentation. Handle drops kinds outside Kinds,
 * parses the payload as JSON and hands it to Dispatch. Dispatch routes each kind to a child effect
 * node, the session's area audio, the current AreaView, the camera, or a timed colour crossfade.
 * _Process advances those crossfades each frame and updates the ambience state and listener
 * position. Session must be assigned before the node enters the tree, because _Ready passes it to
 * the children and subscribes to its area events; _ExitTree removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Audio;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Net;
// Consumes the server's presentation commands (NotifyMessage) and performs
// them. Every notification's payload is read as a JSON document.

namespace WelleDex.Client.Views.WorldFx;

public partial class WorldFxPlayer : Node
{
    /// <summary>
    /// Static, so one switch turns on tracing for every instance; Handle and the area-tiles case
    /// read it.
    /// </summary>
    public static bool Verbose;
    /// <summary>
    /// Set only after a sound has actually started playing, so failed lookups leave the previous
    /// value in place.
    /// </summary>
    public string LastSound { get; private set; } = "";
    public ClientSession Session;
    public WeatherFx Weather { get; private set; }
    public GrassFx Grass { get; private set; }
    public ObjectFx Objects { get; private set; }
    public BeamFx Beams { get; private set; }
    public TrapFx Traps { get; private set; }
    public OrbitCamera Camera;
    /// <summary>
    /// Pending crossfades, at most one per key, because FadeColor removes an existing entry before
    /// adding another.
    /// </summary>
    readonly List<ColorFade> _colorFades = new();

    // The channels this player performs.
    public static readonly HashSet<string> Kinds = new()
    {
        "area-audio", "battle-music", "play-sound", "sound-object", "weather",
        "area-fog", "fog-color", "area-light-color", "area-skybox",
        "area-light-direction", "area-wind", "area-recompute-lighting",
        "area-tiles", "area-reload", "area-grass",
        "day-night", "tile-light", "camera-lock", "visual-transform",
        "visual-transform-clear", "object-texture", "object-animation",
        "texture-override",
        "sellarenl-uniform", "sellarenl-uniform-reset", "shader-uniform",
        "hilite-color", "beam", "effect-removed", "trap-triggered",
        "trap-detected", "trap-disarmed"
    };

    /// <summary>
    /// Each child gets the same Session reference before AddChild, so it already has the session
    /// when its own _Ready runs.
    /// </summary>
    public override void _Ready()
    {
        Weather = new WeatherFx { Name = "Weather", Session = Session };
        Grass = new GrassFx { Name = "Grass", Session = Session };
        Objects = new ObjectFx { Name = "ObjectFx", Session = Session };
        Beams = new BeamFx { Name = "Beams", Session = Session };
        Traps = new TrapFx { Name = "Traps", Session = Session };
        foreach (Node c in new Node[] { Weather, Grass, Objects, Beams, Traps })
        {
            AddChild(c);
        }

        // Shader globals: the current weather and its density.
        ShaderGlobals.Weather = () => (Weather.Current, Weather.Density);
        Session.AreaLoaded += OnAreaLoaded;
        Session.AreaLoading += OnLoading;
    }

    public override void _ExitTree()
    {
        Session.AreaLoaded -= OnAreaLoaded;
        Session.AreaLoading -= OnLoading;
    }

    /// <summary>
    /// Clears pending fades first, so their setters can no longer write into the previous area's
    /// info once the new area arrives.
    /// </summary>
    void OnLoading(LoadAreaMessage a)
    {
        _colorFades.Clear();
        Weather.Reset();
        Beams.Clear();
        Traps.Clear();
        Objects.AreaChanged();
    }

    /// <summary>
    /// Runs after loading finishes; a null Area means nothing was loaded, and the audio and grass
    /// steps are skipped.
    /// </summary>
    void OnAreaLoaded()
    {
        AreaView area = Session.Area;
        if (area == null)
        {
            return;
        }

        Session.AreaAudio?.Remember(area.Info);
        Grass.Build(area);
    }

    /// <summary>
    /// Kinds acts as a gate; a kind outside the set is ignored silently, with no warning.
    /// </summary>
    public void Handle(NotifyMessage m)
    {
        if (!Kinds.Contains(m.Kind))
        {
            return;
        }

        try
        {
            // A null or empty payload is parsed as "{}", so handlers get an empty object rather
            // than a parse error.
            JsonDocument json =
                JsonDocument.Parse(string.IsNullOrEmpty(m.Json) ? "{}" : m.Json);
            // The root element is only valid while the document is undisposed, so Dispatch must
            // finish using it before this block exits.
            using (json)
            {
                if (Verbose)
                {
                    GD.Print($"[worldfx] {m.Kind} {m.Subject:X} {m.Json}");
                }

                Dispatch(m.Kind, m.Subject, json.RootElement);
            }
        }
        catch (Exception e)
        {
            GD.PushWarning($"[worldfx] {m.Kind} failed: {e.Message}");
        }
    }

    /// <summary>
    /// A guarded case such as "area-fog" when area != null does not match when its condition is
    /// false. Control then reaches default, so that command goes to Objects.Handle. Kinds with no
    /// case of their own, such as shader-uniform or hilite-color, also end up there.
    /// </summary>
    void Dispatch(string kind, uint subject, JsonElement d)
    {
        AreaView area = Session.Area;
        switch (kind)
        {
            case "area-audio":
                Session.AreaAudio?.ApplyScript(d);
                break;
            case "battle-music":
                Session.AreaAudio?.SetAutoBattle(J.B(d, "on"));
                break;
            case "play-sound":
                PlaySound(subject, d);
                break;
            case "sound-object":
                (Session.Objects.GetValueOrDefault(subject) as SoundView)?.ApplyScript(d);
                break;
            case "weather":
                Weather.Set(J.I(d, "weather"), J.I(d, "lightning", -1));
                break;

            case "area-fog" when area != null:
                // A missing key keeps the current amount; out-of-range values are clamped before
                // the byte cast, so 150 becomes 100 and -5 becomes 0.
                area.Info.SunFogAmount =
                    (byte)Math.Clamp(J.I(d, "sun", area.Info.SunFogAmount), 0, 100);
                area.Info.MoonFogAmount =
                    (byte)Math.Clamp(J.I(d, "moon", area.Info.MoonFogAmount), 0, 100);
                break;
            case "fog-color" when area != null:
                {
                    // The mask keeps the low 24 bits, so 0xFF336699 becomes 0x336699 before
                    // conversion.
                    uint bgr = FxMath.RgbToBgr(J.U(d, "color") & 0xffffff);
                    int fogtype = J.I(d, "fogType");
                    float secs = J.F(d, "fadeTime");
                    LoadAreaMessage info = area.Info;
                    // fogType 0 affects both fogs, 1 only sun fog and 2 only moon fog; any other
                    // value changes neither.
                    if (fogtype is 0 or 1)
                    {
                        FadeColor("sunfog", info.SunFogColor, bgr, secs,
                            c => info.SunFogColor = c);
                    }

                    if (fogtype is 0 or 2)
                    {
                        FadeColor("moonfog", info.MoonFogColor, bgr, secs,
                            c => info.MoonFogColor = c);
                    }
                }
                break;
            case "area-light-color" when area != null:
                {
                    uint bgr = FxMath.RgbToBgr(J.U(d, "color") & 0xffffff);
                    float secs = J.F(d, "fadeTime");
                    LoadAreaMessage info = area.Info;
                    // Colour type: 0 moon ambient, 1 moon diffuse, 2 sun
                    // ambient, 3 sun diffuse.
                    switch (J.I(d, "colorType", -1))
                    {
                        case 0:
                            FadeColor("moonamb", info.MoonAmbient, bgr, secs,
                                c => info.MoonAmbient = c);
                            break;
                        case 1:
                            FadeColor("moondif", info.MoonDiffuse, bgr, secs,
                                c => info.MoonDiffuse = c);
                            break;
                        case 2:
                            FadeColor("sunamb", info.SunAmbient, bgr, secs,
                                c => info.SunAmbient = c);
                            break;
                        case 3:
                            FadeColor("sundif", info.SunDiffuse, bgr, secs,
                                c => info.SunDiffuse = c);
                            break;
                    }
                }
                break;
            case "area-skybox" when area != null:
                {
                    // A skybox is given as a number; zero or less means no
                    // skybox.
                    int box = J.I(d, "skybox");
                    // For example 3 is stored as "3"; 0 or a negative number stores an empty name
                    // and also clears the sky that is shown.
                    area.Info.SkyBox = box > 0 ? box.ToString() : "";
                    if (box <= 0)
                    {
                        area.ClearSky();
                    }
                }
                break;
            case "area-light-direction" when area != null:
                {
                    Vector3? dir = J.V(d, "direction");
                    // Without a direction the command is dropped, and the type and fade are never
                    // read.
                    if (dir.HasValue)
                    {
                        area.SetLightDirection(J.I(d, "type"), dir.Value,
                            J.F(d, "fade"));
                    }
                }
                break;
            case "area-wind":
                // When no direction is sent, (1,1,0) is used; the direction is read twice, once
                // for the grass and once for the shader globals.
                Grass.SetWind(J.V(d, "direction") ?? new Vector3(1, 1, 0),
                    J.F(d, "magnitude"), J.F(d, "yaw"), J.F(d, "pitch"));
                ShaderGlobals.SetWind(J.V(d, "direction") ?? new Vector3(1, 1, 0),
                    J.F(d, "magnitude"), J.B(d, "scripted"));
                break;
            case "area-recompute-lighting":
                if (d.TryGetProperty("placeables", out JsonElement placeables) &&
                    placeables.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in placeables.EnumerateArray())
                    {
                        if (Session.Objects.GetValueOrDefault(J.U(item, "id")) is StaticObjectView sv)
                        {
                            // Search is recursive across every descendant, not just direct
                            // children; each light's visibility follows "on" for that placeable.
                            foreach (OmniLight3D l in sv.FindChildren("*", "OmniLight3D", true, false).OfType<OmniLight3D>())
                            {
                                l.Visible = J.B(item, "on", true);
                            }
                        }
                    }
                }
                break;
            case "area-tiles" when area != null:
                {
                    var replacements = new List<(int index, int id, int orientation, int height, byte animFlags)>();
                    if (d.TryGetProperty("tiles", out JsonElement tiles) &&
                        tiles.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement t in tiles.EnumerateArray())
                        {
                            // Animation flags pack three booleans into bits: animLoop1 and
                            // animLoop3 set gives 1|4 = 5.
                            replacements.Add((J.I(t, "index", -1), J.I(t, "id"),
                                J.I(t, "orientation"), J.I(t, "height"),
                                (byte)((J.B(t, "animLoop1") ? 1 : 0) | (J.B(t, "animLoop2") ? 2 : 0)
                                       | (J.B(t, "animLoop3") ? 4 : 0))));
                        }
                    }

                    List<int> changed = area.ReplaceTiles(J.S(d, "tileset"), replacements);
                    // Bit 1 of flags asks for a grass rebuild; placeables are refreshed whatever
                    // the flags.
                    if ((J.I(d, "flags") & 1) != 0)
                    {
                        Grass.Build(area);
                    }
                    // The placeables are rebuilt against the new tiles.
                    Objects.RefreshArea();
                    if (Verbose)
                    {
                        GD.Print("[worldfx] rebuilt tiles " + string.Join(",", changed));
                    }
                }
                break;
            case "area-reload" when area != null:
                if (J.S(d, "what") == "grass")
                {
                    Grass.Build(area);
                }
                break;
            case "area-grass" when area != null:
                Grass.ApplyOverride(d, area);
                break;
            case "day-night" when area != null:
                // night true forces 0, and anything else forces 1, over the given transition time.
                area.ForceDaylight(J.B(d, "night") ? 0f : 1f, J.F(d, "transition"));
                break;
            case "tile-light" when area != null:
                area.RelightTile(J.I(d, "x", -1), J.I(d, "y", -1), J.I(d, "mainLight1"),
                    J.I(d, "mainLight2"), J.I(d, "sourceLight1"), J.I(d, "sourceLight2"));
                break;
            case "camera-lock" when Camera != null:
                {
                    bool on = J.B(d, "locked", true);
                    // "direction" controls yaw; any other value of which leaves all locks
                    // unchanged.
                    switch (J.S(d, "which"))
                    {
                        case "pitch":
                            Camera.LockPitch = on;
                            break;
                        case "distance":
                            Camera.LockDistance = on;
                            break;
                        case "direction":
                            Camera.LockYaw = on;
                            break;
                    }
                }
                break;
            case "beam":
                Beams.Add(subject, d);
                break;
            case "effect-removed":
                Beams.Remove(J.L(d, "id"));
                break;
            case "trap-triggered":
            case "trap-detected":
            case "trap-disarmed":
                Traps.Handle(kind, subject, d);
                break;
            default:
                Objects.Handle(kind, subject, d);
                break;
        }
    }
    // Colour command channels that move between two colours are crossfaded by
    // the presentation loop; a second one for the same light replaces the first.

    void FadeColor(string key, uint from, uint to, float seconds, Action<uint> apply)
    {
        // Removing first means a new command for the same light replaces an unfinished fade. The
        // new fade starts from the colour already applied at that moment.
        _colorFades.RemoveAll(f => f.Key == key);
        // Zero or negative durations apply at once, which also keeps Duration positive for the
        // division in _Process.
        if (seconds <= 0f)
        {
            apply(to);
        }
        else
        {
            _colorFades.Add(new ColorFade { Key = key, Apply = apply, From = from, To = to, Duration = seconds });
        }
    }

    public override void _Process(double delta)
    {
        // While presentation is loading, Elapsed does not advance, so fades pause instead of
        // jumping ahead.
        if (Session.PresentationLoading)
        {
            return;
        }

        // Iterating backwards lets RemoveAt drop a finished fade without skipping the next entry.
        for (int i = _colorFades.Count - 1; i >= 0; i--)
        {
            ColorFade f = _colorFades[i];
            f.Elapsed += (float)delta;
            // Example: Duration 2 and Elapsed 0.5 give t = 0.25; the final frame applies exactly
            // To before the fade is removed.
            float t = Math.Clamp(f.Elapsed / f.Duration, 0f, 1f);
            f.Apply(FxMath.LerpBgr(f.From, f.To, t));
            if (t >= 1f)
            {
                _colorFades.RemoveAt(i);
            }
        }

        AreaView area = Session.Area;
        if (area != null)
        {
            // Night state and the clock's current hour for the ambience.
            Session.AreaAudio?.SetNight(!area.IsDaytime);
            AudioWorld.Night = !area.IsDaytime;
            // Example: 1530 minutes is 25.5 hours, truncated to 25, and 25 % 24 gives hour 1.
            AudioWorld.Hour = (int)(area.ClockMinutes / 60.0) % 24;
        }

        // The listener sits near the controlled object, a little toward the
        // camera; without one it is at the camera.
        Camera3D cam = GetViewport()?.GetCamera3D();
        ObjectView ctrl = Session.Controlled;
        // With the controlled object at (0,0,0) and the camera at (10,0,0), the listener sits at
        // (1.9,0,0). With no camera the listener is null.
        AudioWorld.Listener = ctrl != null && GodotObject.IsInstanceValid(ctrl) && cam != null
            ? ctrl.GlobalPosition + (cam.GlobalPosition - ctrl.GlobalPosition) * 0.19f
            : (Vector3?)cam?.GlobalPosition;
    }

    // PlaySound: detached=0 parents the player to the emitter so it stops
    // with it; everything else plays at a point in the world.
    void PlaySound(uint subject, JsonElement d)
    {
        string resref = J.S(d, "resref");
        // The command is dropped if the resref is empty or content has no audio stream for it.
        if (string.IsNullOrEmpty(resref) || Session.Content?.Audio.Get(resref) is not AudioStream stream)
        {
            return;
        }

        var player = new AudioStreamPlayer3D
        {
            Stream = stream,
            UnitSize = 6f,
            MaxDistance = 45f,
            AttenuationFilterCutoffHz = 20500f,
            Name = "Sound_" + resref
        };
        player.Bus = "Effects3D";
        // Attached sounds sit 1.2 units along local Z from the emitter and are freed with it.
        // Detached sounds go under the session's Space at the sent position, or at the origin when
        // none is sent.
        if (!J.B(d, "detached") && Session.Objects.GetValueOrDefault(subject) is ObjectView parent)
        {
            player.Position = new Vector3(0, 0, 1.2f);
            parent.AddChild(player);
        }
        else
        {
            Session.Space.AddChild(player);
            player.Position = J.V(d, "position") ?? Vector3.Zero;
        }

        // QueueFree on Finished frees the player after a single playback, so one-shot sounds do
        // not pile up in the tree.
        player.Finished += player.QueueFree;
        player.Play();
        LastSound = resref;
    }

    /// <summary>
    /// Mutable per-fade state: _process only changes Elapsed. Key identifies the light channel, for
    /// example "sunfog" or "moonamb".
    /// </summary>
    sealed class ColorFade
    {
        public required string Key;
        public required Action<uint> Apply;
        public uint From;
        public uint To;
        public float Duration;
        public float Elapsed;
    }
}
