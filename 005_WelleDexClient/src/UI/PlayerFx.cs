/*
 * Turns server notify messages into client-side visual state. OnNotify parses each message's JSON
 * and dispatches on its kind to fades, the death overlay, cutscene hiding, camera operations,
 * posted screen strings, effect icons, rest and pause tracking, and action targeting. _Process
 * then advances the time-based parts every frame: the pending camera attachment, rest elapsed
 * time, fade opacity, posted-string expiry, icon flashing and the death overlay's close check. The
 * public collaborators must be assigned before _Ready, which subscribes to Session events and
 * builds the child nodes; _ExitTree unsubscribes. Module clearing resets the attachment, cutscene,
 * pause and rest state, and area loading resets the attachment.
 */
using System.Text.Json;
using Godot;
using static Godot.Control;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// Visual player-state: popup strings, fades, local Rest, the death
/// overlay, cut-scene hiding, camera instructions, action targeting.
/// </summary>
public partial class PlayerFx : CanvasLayer
{
    /// <summary>
    /// Set by whoever adds this node, before _Ready runs. _Ready subscribes to Session at once, and
    /// SetCutscene uses Hud, Input_ and Interaction with no null checks; only Dialog is checked for
    /// null there.
    /// </summary>
    public ClientSession Session = null!;
    public OrbitCamera Camera = null!;
    public CanvasLayer Hud = null!;
    public DialogPanel Dialog = null!;
    public ChatLog Chat = null!;
    public PlayerInput Input_ = null!;
    public Interaction Interaction = null!;
    /// <summary>
    /// Optional. If set before _Ready, effect icons go into this container. Otherwise _Ready
    /// creates its own container anchored to the right edge and adds it as a child.
    /// </summary>
    public HBoxContainer EffectsHost;
    /// <summary>
    /// When set, ShowDeath forwards (respawn, wait, help) here and the built-in overlay is never
    /// shown.
    /// </summary>
    public Action<bool, bool, string> DeathPanel;

    /// <summary>
    /// Sent as the object id of a target request when nothing was picked, and passed into camera
    /// attachment requests.
    /// </summary>
    const uint InvalidObject = 0x7F000000u;

    public bool RestActive { get; private set; }
    public float RestDuration { get; private set; }
    public float RestElapsed { get; private set; }
    /// <summary>
    /// Fraction of the rest done, in the range 0 to 1. For example, 3 s elapsed of a 12 s rest
    /// gives 0.25. A zero duration yields 0 instead of dividing by zero.
    /// </summary>
    public float RestProgress =>
        RestDuration > 0f ? Math.Clamp(RestElapsed / RestDuration, 0f, 1f) : 0f;
    public bool RestPaused => _paused;
    /// <summary>
    /// _paused is true for any nonzero pause state, while _playerPaused only tracks bit 2. Only a
    /// change in _playerPaused writes PAUSED/UNPAUSED to chat.
    /// </summary>
    bool _paused, _playerPaused;
    bool _classicRest;
    /// <summary>
    /// Classic rest suppresses the rest chat lines and the "Resting…" banner. The banner is updated
    /// immediately if a rest is running and not paused.
    /// </summary>
    public void UseClassicRest(bool enabled)
    {
        _classicRest = enabled;
        if (RestActive && !_paused && _banner is not null) _banner.Text = enabled ? "" : "Resting…";
    }
    /// <summary>
    /// Keyed by the server's string id, or by negative keys for id 0. Each entry holds the expiry
    /// in seconds since engine start, or double.MaxValue for no expiry.
    /// </summary>
    readonly Dictionary<int, (Label Label, double Expires)> _posted = new();
    /// <summary>
    /// Effect id to its icon tile. _flashingIcons holds the ids whose tiles pulse in _Process.
    /// </summary>
    readonly Dictionary<int, Control> _effectIcons = new();
    readonly HashSet<int> _flashingIcons = new();

    ColorRect _fade;
    /// <summary>
    /// _fadeAlpha is the black overlay's current opacity and _fadeTarget the opacity it moves
    /// toward. _fadeStep is the rate per second.
    /// </summary>
    float _fadeAlpha, _fadeTarget, _fadeStep;
    /// <summary>
    /// Stays -1 until the first xp-changed message, so that first message shows no gain toast.
    /// </summary>
    int _lastXp = -1;

    Control _death;
    bool _sawDead;          // the dialog only closes if the player has actually been dead
    Label _deathText;
    Button _respawn, _wait;
    Control _strings;
    HBoxContainer _effects;
    Label _banner;
    (float Yaw, float Pitch, float Dist)? _stored;
    /// <summary>
    /// Also read by the CutsceneAbortInput's CanRequest, so aborts can only be requested during a
    /// cutscene.
    /// </summary>
    bool _cutscene;

    // ============================ build ============================
    public override void _Ready()
    {
        Layer = 5;
        _strings = new Control { MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_strings);
        // The fallback container sits 48 px below the top edge, spanning from 520 to 16 px left of
        // the right edge, with icons packed to the right.
        _effects = EffectsHost ?? new HBoxContainer
        {
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -520, OffsetRight = -16, OffsetTop = 48,
            Alignment = BoxContainer.AlignmentMode.End,
        };
        _effects.AddThemeConstantOverride("separation", 4);
        // A supplied host is owned elsewhere, so only the fallback container becomes a child here.
        if (EffectsHost is null) AddChild(_effects);

        _banner = Ui.Overlay("", 30, Palette.AccentBright, Fonts.DisplayBold);
        _banner.AnchorLeft = _banner.AnchorRight = 0.5f;
        _banner.OffsetLeft = -300; _banner.OffsetRight = 300; _banner.OffsetTop = 200;
        _banner.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_banner);

        // Children draw in insertion order, so the fade rect added afterwards covers the death
        // overlay and the banner.
        BuildDeath();

        _fade = new() { Color = new(0, 0, 0, 0), MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_fade);

        Session.NotifyReceived += OnNotify;
        Session.ModuleCleared += ClearModule;
        Session.AreaLoading += OnAreaLoading;
        AddChild(new CutsceneAbortInput { Session = Session, CanRequest = () => _cutscene });
    }

    public override void _ExitTree()
    {
        Session.NotifyReceived -= OnNotify;
        Session.ModuleCleared -= ClearModule;
        Session.AreaLoading -= OnAreaLoading;
    }

    /// <summary>
    /// A new area drops any pending camera attachment.
    /// </summary>
    void OnAreaLoading(LoadAreaMessage _) => _attach.Reset();

    void ClearModule()
    {
        _attach.Reset();
        // Leaving the cutscene turns the HUD, effects and player input back on before the rest
        // state is cleared.
        if (_cutscene) SetCutscene(false);
        _paused = false;
        RestActive = false;
        RestDuration = RestElapsed = 0f;
        _banner.Text = "";
    }

    // ============================ updates ============================
    void OnNotify(NotifyMessage m)
    {
        // Malformed JSON throws here, and each GetProperty below throws if a required key is
        // missing.
        using var doc = JsonDocument.Parse(m.Json);
        var d = doc.RootElement;
        // Only effect-icon-flash, xp-changed and rest are limited to messages about the controlled
        // creature.
        var mine = m.Subject == Session.ControlledId;

        switch (m.Kind)
        {
            case "fade":
                Fade(d);
                break;
            case "gui-death":
                ShowDeath(d.GetProperty("respawn").GetBoolean(), d.GetProperty("waitForHelp").GetBoolean(),
                    d.TryGetProperty("help", out JsonElement h) ? h.GetString() ?? "" : "");
                break;
            case "gui-death-close":
                // Closing directly also clears _sawDead, so the next ShowDeath starts the
                // dead/alive check afresh.
                _death.Visible = _sawDead = false;
                break;
            case "gui-panel":
                // Panel 0 opens the death overlay with both buttons and the default text.
                if (d.GetProperty("panel").GetInt32() == 0) ShowDeath(true, true, "");
                break;
            case "cutscene":
                SetCutscene(d.GetProperty("enabled").GetBoolean());
                break;
            case "camera":
                CameraOp(d);
                break;
            case "camera-store":
                _stored = (Camera.Yaw, Camera.Pitch, Camera.Distance);
                break;
            case "post-string":
                PostString(d);
                break;
            case "hud":
                // Only the self object's effects list is used. A hud message without one leaves
                // the icons as they are.
                if (d.GetProperty("self").TryGetProperty("effects", out JsonElement fx))
                    SyncEffects(fx);
                break;
            case "effect-icon-flash":
                if (mine)
                {
                    int icon = d.GetProperty("icon").GetInt32();
                    if (d.GetProperty("flashing").GetBoolean()) _flashingIcons.Add(icon);
                    else _flashingIcons.Remove(icon);
                }
                break;
            case "party":
                Party(d);
                break;
            case "pause":
                bool oldPaused = _playerPaused;
                // Example: state 2 sets both flags; state 1 sets _paused only and writes nothing
                // to chat.
                _paused = d.GetProperty("state").GetInt32() != 0;
                _playerPaused = (d.GetProperty("state").GetInt32() & 2) != 0;
                if (_playerPaused != oldPaused) Chat.Feedback(_playerPaused ? "PAUSED" : "UNPAUSED", "#ff0101", ChatLog.Category.System);
                // "Paused" wins in the non-classic interface. Otherwise the banner falls back to
                // the rest text or blank.
                _banner.Text = _paused && !Settings.Current.Interface.Classic ? "Paused" : (RestActive && !_classicRest ? "Resting…" : "");
                break;
            case "boot":
                _banner.Text = "Disconnected";
                Chat.Feedback("You were removed from the game: " +
                    (d.TryGetProperty("reason", out JsonElement reason) ? reason.GetString() : ""), "#ff8080", ChatLog.Category.System);
                break;
            case "achievement":
                Chat.Feedback("Achievement unlocked: " + d.GetProperty("id").GetString(), "#ffd060", ChatLog.Category.System);
                break;
            case "xp-changed":
                if (!mine) break;
                int xp = d.GetProperty("xp").GetInt32();
                // For example, going from 1200 to 1450 shows "+250 experience". A drop, or the
                // first message, shows no toast.
                if (_lastXp >= 0 && xp > _lastXp)
                    Toasts.Instance?.Show($"+{xp - _lastXp:N0} experience", "", "levelup", Palette.Xp, 2.5);
                _lastXp = xp;
                if (!_classicRest)
                    Chat.Feedback($"Experience: {xp:N0}" +
                        (d.TryGetProperty("canLevelUp", out JsonElement gone) && gone.GetBoolean()
                            ? "  ·  you can level up!" : ""), "#a0d0ff", ChatLog.Category.System);
                // The level-up sound plays only once content is loaded, since its asset set comes
                // from that content.
                if (d.TryGetProperty("levelUpReady", out JsonElement ready) && ready.GetBoolean()
                    && Session.Content is { } content)
                    ClassicSounds.Play(ClassicAssets.For(content), "gui_level_up");
                break;
            case "targeting-mode":
                Targeting(d);
                break;
            case "rest":
                if (!mine) break;
                // Any state other than "started" ends the rest, and elapsed time restarts from
                // zero each time. Duration is read only for a start.
                RestActive = d.GetProperty("state").GetString() == "started";
                RestElapsed = 0;
                RestDuration = RestActive ? d.GetProperty("duration").GetSingle() : 0;
                switch (d.GetProperty("state").GetString())
                {
                    case "started":
                        if (!_classicRest) Chat.Feedback($"Resting... ({d.GetProperty("duration").GetSingle():0} s)", "#b0c8ff", ChatLog.Category.System);
                        // Pause takes precedence over the resting banner.
                        _banner.Text = _paused ? "Paused" : (_classicRest ? "" : "Resting…");
                        break;
                    case "finished":
                        if (!_classicRest) Chat.Feedback("You feel refreshed.", "#b0c8ff", ChatLog.Category.System);
                        _banner.Text = _paused ? "Paused" : "";
                        Toasts.Instance?.Show("Rested", "You feel refreshed.", "rest", Palette.Info, 4);
                        break;
                    case "cancelled":
                        if (!_classicRest) Chat.Feedback("Your rest was interrupted.", "#ffb080", ChatLog.Category.System);
                        _banner.Text = _paused ? "Paused" : "";
                        Toasts.Instance?.Show("Rest interrupted", "", "rest", Palette.Warning, 4);
                        break;
                }
                break;
            case "action-mode":
                var actor = d.GetProperty("creature").GetUInt32();
                // Mode 1 toggles stealth and mode 0 toggles detect on the player's input, but only
                // for the controlled creature.
                var mode = d.GetProperty("mode").GetInt32(); var on = d.GetProperty("on").GetBoolean();
                if (actor == Session.ControlledId)
                {
                    if (mode == 1) Input_.Stealth = on;
                    else if (mode == 0) Input_.Detect = on;
                }
                // Only the controlled creature's own view is shown stealthed. Any other actor
                // entering stealth gets SetStealth(false).
                if (mode == 1 && Session.Objects.TryGetValue(actor, out var actorView)) actorView.SetStealth(on && actor == Session.ControlledId);
                break;
            case "stealth-visibility":
                if (Session.Objects.TryGetValue(d.GetProperty("target").GetUInt32(), out var seenActor))
                    seenActor.SetStealthVisibility(d.GetProperty("stealth").GetBoolean()
                        && !d.GetProperty("seen").GetBoolean() && !d.GetProperty("heard").GetBoolean());
                break;
        }
    }

    // ============================ fades ============================
    //   op: "to-black" | "from-black" | "black" | "stop"
    //   speed is a per-frame add; it is integrated over actual elapsed time so
    //   the visual pace is kept at any frame rate. "stop"/"black" set instead.
    void Fade(JsonElement d)
    {
        string op = d.GetProperty("op").GetString() ?? "";
        // The speed defaults to 0.01 per frame when absent.
        float speed = d.TryGetProperty("speed", out JsonElement sp) ? sp.GetSingle() : 0.01f;
        switch (op)
        {
            // Multiplying by 30 turns a per-frame add at 30 FPS into a per-second rate. For
            // example, 0.01 gives 0.3 per second, about 3.3 s from clear to fully black.
            case "to-black": _fadeTarget = 1; _fadeStep = speed * 30f; break;
            // Starts from full black whatever the current opacity, then clears.
            case "from-black": _fadeAlpha = Math.Max(_fadeAlpha, 1f); _fadeTarget = 0; _fadeStep = speed * 30f; break;
            // "black" and "stop" jump straight to the end state with no animation.
            case "black": _fadeAlpha = _fadeTarget = 1; break;
            case "stop": _fadeAlpha = _fadeTarget = 0; break;
        }
    }

    public override void _Process(double delta)
    {
        // A pending or active attachment is re-evaluated every frame.
        if (_attach.Target != 0) FollowAttached();

        // Rest time does not advance while paused, and stops at the duration.
        if (RestActive && !_paused) RestElapsed = Math.Min(RestDuration, RestElapsed + (float)delta);

        if (_fadeAlpha != _fadeTarget)
        {
            // The speed is a per-frame constant in a 30 FPS timebase. Integrating it
            // over real elapsed time instead of once per rendered frame keeps the
            // fade length the same at any display's frame rate.
            float step = (float)delta * Math.Max(0.05f, _fadeStep);
            _fadeAlpha = _fadeAlpha < _fadeTarget ? Math.Min(_fadeTarget, _fadeAlpha + step) : Math.Max(_fadeTarget, _fadeAlpha - step);
        }
        _fade.Color = new(0, 0, 0, _fadeAlpha);

        // expire posted strings
        double now = Time.GetTicksMsec() / 1000.0;
        // Iterates over a copy so entries can be removed during the loop.
        foreach (var (id, (l, expires)) in _posted.ToList())
            if (now > expires) { l.QueueFree(); _posted.Remove(id); }

        foreach (var (icon, tile) in _effectIcons)
            tile.Modulate = new Color(1, 1, 1, _flashingIcons.Contains(icon) ? 0.5f + 0.5f * MathF.Sin((float)now * MathF.Tau) : 1f);

        // The dialog only closes once the player has been seen to be dead and
        // then alive again, so it is never closed and reopened just because the
        // pointer update arrived before the death signal.
        if (_death.Visible && Session.Controlled is { } me)
        {
            if (me.Flags.HasFlag(ObjectFlags.Dead)) _sawDead = true;
            else if (_sawDead) _death.Visible = _sawDead = false;
        }
    }

    // ============================ death overlay ============================
    /// <summary>The built-in death overlay, hidden until ShowDeath: a dark wash over the screen, a title,
    /// the help text, and Respawn (asks the server) and Wait for help (only closes the overlay).</summary>
    void BuildDeath()
    {
        // Stop keeps clicks from reaching the world behind while the overlay is visible.
        _death = new ColorRect { Color = Palette.Scrim, AnchorRight = 1, AnchorBottom = 1, Visible = false,
            MouseFilter = MouseFilterEnum.Stop };
        AddChild(_death);
        var centre = new CenterContainer { AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
        _death.AddChild(centre);
        var box = Ui.VBox(18);
        box.Alignment = BoxContainer.AlignmentMode.Center;
        centre.AddChild(box);
        var title = Ui.Text("You have died", Ui.TextStyle.Display, Palette.Danger, 40);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(title);
        _deathText = Ui.Text("", Ui.TextStyle.Reading, Palette.Text, 17);
        _deathText.HorizontalAlignment = HorizontalAlignment.Center;
        _deathText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _deathText.CustomMinimumSize = new Vector2(520, 0);
        box.AddChild(_deathText);
        var buttons = Ui.HBox(12);
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        box.AddChild(buttons);
        // Respawn hides the overlay locally straight away rather than waiting for the server.
        _respawn = Ui.Primary("Respawn", () => { Session.Request("respawn"); _death.Visible = false; });
        _wait = Ui.Ghost("Wait for help", () => _death.Visible = false);
        buttons.AddChild(_respawn);
        buttons.AddChild(_wait);
    }

    void ShowDeath(bool respawn, bool wait, string help)
    {
        // A routed panel takes over completely, and no built-in state is touched.
        if (DeathPanel is { } routed) { routed(respawn, wait, help); return; }
        _respawn.Visible = respawn; _wait.Visible = wait;
        _deathText.Text = help.Length > 0 ? help :
            "Your journey is not over. Return to the living, or wait for an ally to raise you.";
        // When the overlay is already open, only the buttons and text are refreshed; neither the
        // fade-in nor _sawDead is restarted.
        if (_death.Visible) return;
        _sawDead = false;
        _death.Visible = true;
        // Starts transparent and fades in over 1.2 s.
        _death.Modulate = _death.Modulate with { A = 0 };
        _death.CreateTween().TweenProperty(_death, "modulate:a", 1f, 1.2)
            .SetEase(Tween.EaseType.Out);
    }

    void SetCutscene(bool enabled)
    {
        // Enabling hides the HUD and effect icons, stops player input processing and suspends
        // interaction. Disabling reverses each step.
        _cutscene = enabled;
        Hud.Visible = !enabled;
        if (Dialog is not null) Dialog.Cutscene = enabled;
        _effects.Visible = !enabled;
        Input_.SetProcessUnhandledInput(!enabled);
        Input_.SetProcess(!enabled);
        Interaction.SetProcessUnhandledInput(!enabled);
        Interaction.Suspended = enabled;
    }

    // ============================ camera ============================
    void CameraOp(JsonElement d)
    {
        switch (d.GetProperty("op").GetString())
        {
            case "facing":
                // A real view direction, not a yaw offset over the follow base. The
                // direction→orbit-angle conversion lives in CameraScript; this only
                // carries the values in.
                float dir = d.GetProperty("direction").GetSingle();
                float distance = d.GetProperty("distance").GetSingle();
                float pitch = d.GetProperty("pitch").GetSingle();
                // When CameraScript gives an angle, yaw is that angle minus 90 degrees, in
                // radians. A null result leaves yaw unchanged.
                float? yaw = CameraScript.Direction(dir) is { } ca ? Mathf.DegToRad(ca - 90f) : null;
                // Example: pitch 60 becomes 90−60 = 30 degrees, then about −0.52 rad, clamped to
                // the camera's pitch range. A negative pitch leaves pitch unchanged.
                float? orbitPitch = pitch >= 0
                    ? Math.Clamp(-Mathf.DegToRad(Math.Clamp(90f - pitch, 5f, 90f)), Camera.TopPitch, Camera.BottomPitch)
                    : null;
                // A negative distance leaves the distance unchanged. Otherwise it is clamped to
                // the camera's limits.
                float? dist = distance >= 0 ? Math.Clamp(distance, Camera.MinDistance, Camera.MaxDistance) : null;
                int transition = d.TryGetProperty("transition", out JsonElement tr) ? tr.GetInt32() : 0;
                // A positive transition glides. Otherwise the given values are set directly and
                // the camera snaps.
                if (transition > 0) Camera.GlideTo(yaw, orbitPitch, dist, transition);
                else { if (yaw is { } y) Camera.Yaw = y; if (orbitPitch is { } op) Camera.Pitch = op; if (dist is { } cd) Camera.Distance = cd; Camera.Snap(); }
                break;
            case "mode":
                Camera.Mode = CameraModes.FromInt(d.GetProperty("mode").GetInt32());
                break;
            case "restore":
                // Does nothing until a camera-store has saved a pose.
                if (_stored is { } s) { (Camera.Yaw, Camera.Pitch, Camera.Distance) = s; Camera.Snap(); }
                break;
            case "height":
                float h = d.GetProperty("height").GetSingle();
                // Zero or negative heights fall back to 1.
                Camera.HeightOffset = h > 0 ? h : 1f;
                break;
            case "limits":
                // Already-computed terms on the wire; the clamp lives in CameraScript.
                (Camera.MinDistance, Camera.MaxDistance) = CameraScript.DistanceLimits(
                    d.GetProperty("minDistance").GetSingle(), d.GetProperty("maxDistance").GetSingle(),
                    2.5f, 30f);
                // Keeps the current distance inside the new range.
                Camera.Distance = Math.Clamp(Camera.Distance, Camera.MinDistance, Camera.MaxDistance);
                Camera.SetPitchLimits(
                    d.TryGetProperty("minPitch", out JsonElement mp) ? mp.GetSingle() : -1f,
                    d.TryGetProperty("maxPitch", out JsonElement MP) ? MP.GetSingle() : -1f);
                break;
            case "flags":
                Camera.Flags = d.GetProperty("flags").GetInt32();
                break;
            case "attach":
                _attach.Request(d.GetProperty("target").GetUInt32(), Session.ControlledId, InvalidObject,
                    d.TryGetProperty("findClearView", out JsonElement f) && f.GetBoolean());
                // When the request leaves no target, the camera returns to the controlled
                // creature.
                if (_attach.Target == 0 && Session.Controlled is { } self)
                {
                    Camera.Target = self; Camera.Snap();
                    break;
                }
                // Otherwise it tries to follow at once instead of waiting for the next frame.
                FollowAttached();
                break;
        }
    }
    readonly CameraAttachment _attach = new();

    void FollowAttached()
    {
        // Id of the object currently followed, or 0 when the camera's target is not a live object
        // view.
        uint followed = Camera.Target is ObjectView f && IsInstanceValid(f) ? f.ObjectId : 0;
        // Due is given a check that the id has a live view, and returns nothing when no change is
        // needed.
        var due = _attach.Due(id => Session.Objects.TryGetValue(id, out var o) && IsInstanceValid(o), followed);
        if (due is not var (id, lookAt)) return;

        // The predicate passed to Due has already confirmed this id is in Session.Objects.
        Camera.Target = Session.Objects[id];
        if (lookAt) Camera.LookAlong(Camera.Target);
        Camera.Snap();
    }

    // ============================ strings ============================
    void PostString(JsonElement d)
    {
        int id = d.GetProperty("id").GetInt32();
        // A string with the same id replaces the earlier label. Empty text after stripping just
        // removes it.
        if (_posted.Remove(id, out var old)) old.Label.QueueFree();
        string text = NwnText.Strip(d.GetProperty("text").GetString() ?? "");
        if (text.Length == 0) return;
        int anchor = d.GetProperty("anchor").GetInt32(); // 9-point: 0=TL .. 8=BR
        var l = UiTheme.Label(text, 16, RgbaColor(d.GetProperty("rgba").GetUInt32()));
        l.AddThemeColorOverride("font_outline_color", Colors.Black);
        l.AddThemeConstantOverride("outline_size", 5);
        // Example: anchor 5 gives ax = 1 and ay = 0.5, which is the middle of the right edge.
        float ax = (anchor % 3) * 0.5f, ay = (anchor / 3) * 0.5f;
        l.AnchorLeft = l.AnchorRight = ax; l.AnchorTop = l.AnchorBottom = ay;
        // Offsets count in 9×18 px cells. For example, x 4 and y 2 give offsets of 36 and 36 px.
        l.OffsetLeft = d.GetProperty("x").GetInt32() * 9f;
        l.OffsetTop = d.GetProperty("y").GetInt32() * 18f;
        _strings.AddChild(l);
        float life = d.GetProperty("life").GetSingle();
        int key = id;
        // Strings with id 0 never replace each other; each takes the next free negative key, −1,
        // −2 and so on.
        if (key == 0) { key = -1; while (_posted.ContainsKey(key)) key--; }
        _posted[key] =
            (l, life > 0 ? Time.GetTicksMsec() / 1000.0 + life : double.MaxValue);
    }

    /// <summary>
    /// Bytes run R, G, B, A from high to low. For example, 0xFF8000FF gives (1, 0.502, 0, 1). Alpha
    /// is at least 1/255.
    /// </summary>
    static Color RgbaColor(uint rgba) => new(((rgba >> 24) & 255) / 255f, ((rgba >> 16) & 255) / 255f, ((rgba >> 8) & 255) / 255f, Math.Max(1u, rgba & 255) / 255f);

    public void SetEffectsHost(HBoxContainer host)
    {
        if (_effects == host) return;
        // Existing tiles move to the new host at their current screen position. They are then
        // resized to suit that host.
        foreach (var tile in _effectIcons.Values) tile.Reparent(host, keepGlobalTransform: true);
        _effects = host;
        ResizeEffects();
    }

    void ResizeEffects()
    {
        // A host carrying the classic_effects meta gets 40 px tiles; any other host gets 26 px
        // tiles.
        bool classic = _effects.HasMeta("classic_effects");
        foreach (var tile in _effectIcons.Values)
        {
            tile.CustomMinimumSize = new(classic ? 40 : 26, classic ? 40 : 26);
            tile.QueueRedraw();
        }
    }

    partial class EffectTile : Control
    {
        public string Resref = "";
        public ClassicAssets Assets;
        public override string _GetTooltip(Vector2 atPosition)
            => GetParent()?.HasMeta("classic_effects") == true ? "" : base.TooltipText;

        public override void _Draw()
        {
            bool framed = GetParent().HasMeta("classic_effects");
            // In a classic host, the frame model is drawn first, skipping its meshes that use the
            // gui_replace01 texture.
            if (framed && Assets.Model("ctl_ig_plreffect") is { } panel)
            {
                GuiDraw.Model(this, Assets, panel.Rest, -panel.Bounds.Position, Colors.White,
                    skip: m => m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase));
            }
            var tex = Assets.Texture(Resref);
            // A missing icon texture leaves only the frame.
            if (tex is null) return;
            var sz = new Vector2(framed ? 32 : 26, framed ? 32 : 26);
            // The icon is drawn centred at 32 px when framed, 26 px otherwise.
            DrawTextureRect(tex, new Rect2((Size - sz) / 2, sz), false);
        }
    }

    void SyncEffects(JsonElement effects)
    {
        var wanted = effects.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
        // Tiles whose id is no longer listed are detached, freed and dropped from the flashing
        // set.
        foreach (int stale in _effectIcons.Keys.Where(id => !wanted.Contains(id)).ToArray())
        {
            var n = _effectIcons[stale];
            n.GetParent()?.RemoveChild(n);
            n.QueueFree();
            _effectIcons.Remove(stale);
            _flashingIcons.Remove(stale);
        }
        var content = Session.Content;
        // Without content, stale tiles are still removed but no new ones are created.
        if (content is null) return;
        var effectIcons = content.Resources.TwoDA("effecticons");
        foreach (int id in effects.EnumerateArray().Select(e => e.GetInt32()))
        {
            // Existing tiles are kept, so a duplicated id yields one tile.
            if (_effectIcons.ContainsKey(id)) continue;
            string icon = effectIcons.Get(id, "Icon").ToLowerInvariant();
            // Rows with an empty Icon column get no tile.
            if (icon.Length == 0) continue;
            var tile = new EffectTile
            {
                Assets = ClassicAssets.For(content), Resref = icon,
                CustomMinimumSize = new(26, 26),
            };
            int strref = effectIcons.GetInt(id, "StrRef", -1);
            // The tooltip comes from the talk table when StrRef is zero or more, else from the
            // Label column.
            tile.TooltipText = strref >= 0 ? content.Resources.TlkString((uint)strref) : effectIcons.Get(id, "Label");
            tile.SetMeta("classic_hover", tile.TooltipText);
            tile.MouseFilter = MouseFilterEnum.Pass;
            _effects.AddChild(tile);
            _effectIcons[id] = tile;
        }
        // Applies the tile size for the current host to new tiles as well.
        ResizeEffects();
    }

    // ============================ party panel ============================
    static void Party(JsonElement d) { }

    // ============================ targeting ============================
    void Targeting(JsonElement d)
    {
        var types = d.GetProperty("types").GetInt32();
        // A types value of 0 cancels targeting.
        if (types == 0) { Interaction.Targeting = null; return; }
        // Replaces rather than accumulates, so repeated actions do not stack handlers.
        Cursors.TargetTypes = types;
        // Cursor ids fall back to fixed defaults when absent.
        Cursors.TargetCursor = d.TryGetProperty("cursor", out var tcJ) ? tcJ.GetInt32() : 29;
        Cursors.BadTargetCursor = d.TryGetProperty("badCursor", out var bcJ) ? bcJ.GetInt32() : 31;
        // The handler clears itself first, so one pick ends targeting. It sends the ground point,
        // else the target's converted position, else zero.
        Interaction.Targeting = (target, ground) =>
        {
            Interaction.Targeting = null;
            System.Numerics.Vector3 p = ground ?? (target is not null ? Rendering.Convert.N(target.Position) : System.Numerics.Vector3.Zero);
            Session.Request("target", new
            {
                @object = target?.ObjectId ?? InvalidObject,
                position = new[] { p.X, p.Y, p.Z },
            });
        };
        // Captured so the shader preview stays active only while this exact handler is installed.
        // Replacing or clearing it ends the preview.
        var handler = Interaction.Targeting;
        int Get(string name, int fallback) =>
            d.TryGetProperty(name, out var p) && p.TryGetInt32(out int v) ? v : fallback;
        float GetF(string name) => d.TryGetProperty(name, out var p) && p.TryGetSingle(out float v) ? v : 0;
        ShaderGlobals.SetTargeting(
            new(Get("shape", 0), GetF("sizeX"), GetF("sizeY"), Get("flags", 0), GetF("range"),
                Get("spell", -1), Get("feat", -1)),
            () => Interaction.Targeting == handler,
            () => Interaction.PickGround(Interaction.GetViewport().GetMousePosition()));
    }

}
