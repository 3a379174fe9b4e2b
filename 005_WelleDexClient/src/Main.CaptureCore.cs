/*
 * Scripted capture and benchmark routines for the client, plus front-end setup for the main menu.
 * The capture routines drive the character windows, camera, input and session, wait on timers,
 * frames or the frame-post-draw signal between steps, save viewport images as PNGs, and most end
 * by quitting the tree. The front-end code cleans `_args` when returning to the menu, initialises
 * `Settings` (in staging mode when a capture, look, bench or playtest verb is present), and
 * previews command-line interface overrides without saving them. It also builds the front-end
 * canvas layers and the loading screen, then shows the main menu, whose start choice is merged
 * into `_args` before the game starts a few frames later. `_args`, `_camera`, `_session` and
 * `Settings` are the state these routines share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Content;
using WelleDex.Net;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.Views;
using FrontEndContent = WelleDex.Client.UI.FrontEnd.FrontEndContent;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using FileAccess = Godot.FileAccess;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>Regression demo: the whole character lifecycle — create, screenshot a few steps to spot rendering
    /// problems, enter the world, read the sheet, level up and learn spells — saving PNGs to <paramref name="dir"/>.</summary>
    private async Task CaptureChargen(string dir, CharacterSelectPanel select, CharGenWindow gen, LevelUpWindow lvl)
    {
        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // exists, so every later `Shot` into `dir` has a target.
        Directory.CreateDirectory(dir);
        // The longer first wait gives the selection screen time to settle before the first image;
        // the later waits are sized per step.
        await Wait(2.5);
        await Shot(dir, "00_select");
        // The selection panel is hidden so it does not appear behind the creation window in the
        // images that follow.
        select.Visible = false;

        // Every step in one run: class defaults first, then the options that depend on the class.
        gen.Open();
        await Wait(2);
        await Shot(dir, "01a_first_step");
        gen.SetGender(1);
        await Wait(0.3);
        await Shot(dir, "01_gender");
        gen.GoTo(CharGenWindow.Step.Race);
        gen.SetRace(1);
        await Wait(0.4);
        await Shot(dir, "02_race");
        gen.GoTo(CharGenWindow.Step.Portrait);
        await Wait(1.5); // portraits are built as the picker's children appear, one layout pass behind
        // Index 2 exists only when there are at least three portraits; with fewer, the step keeps
        // whatever portrait it already had.
        if (gen.Portraits.Count > 2)
            gen.SetPortrait(gen.Portraits[2].Item1);
        await Wait(0.5);
        await Shot(dir, "03_portrait");
        gen.GoTo(CharGenWindow.Step.Class);
        gen.SetClass(10);
        await Wait(0.6);
        await Shot(dir, "04_class");
        gen.GoTo(CharGenWindow.Step.Alignment);
        gen.SetAlignment(50, 85);
        await Wait(0.4);
        await Shot(dir, "05_alignment");
        gen.GoTo(CharGenWindow.Step.Abilities);
        gen.RecommendAbilities();
        await Wait(0.8);
        await Shot(dir, "06_abilities");
        gen.GoTo(CharGenWindow.Step.Package);
        await Wait(0.6);
        await Shot(dir, "07_package");
        // Recommend("all") fills the class-dependent picks for the class chosen above before the
        // options step is captured.
        gen.Recommend("all");
        await Wait(1.2);
        gen.GoTo(CharGenWindow.Step.Options);
        await Wait(1.5);
        await Shot(dir, "08_options");
        // A familiar picked by name, shown on the options step.
        gen.Character.Level.Familiar = gen.Model.Familiars.Values.FirstOrDefault(f => f.Name.Contains("Pseudo", StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
        gen.Character.Level.FamiliarName = "Ember";
        // The familiar fields were written straight onto the character level, so the same step is
        // opened again before the image is taken.
        gen.GoTo(CharGenWindow.Step.Options);
        await Wait(1.5);
        await Shot(dir, "08b_familiar");
        // A class with an animal companion, with the wolf picked.
        gen.SetClass(3);
        gen.Recommend("all");
        await Wait(1.2);
        // Unlike the familiar above, a missing "Wolf" leaves the companion already chosen by
        // Recommend in place.
        gen.Character.Level.Companion = gen.Model.Companions.Values.FirstOrDefault(f => f.Name.Contains("Wolf", StringComparison.OrdinalIgnoreCase))?.Id ?? gen.Character.Level.Companion;
        gen.GoTo(CharGenWindow.Step.Options);
        await Wait(1.5);
        await Shot(dir, "08c_companion");
        // Switching back to class 10 and recommending again restores that class's picks, so the
        // skill, feat and spell steps show that class.
        gen.SetClass(10);
        gen.Recommend("all");
        await Wait(1.2);
        gen.GoTo(CharGenWindow.Step.Skills);
        await Wait(0.8);
        await Shot(dir, "09_skills");
        gen.GoTo(CharGenWindow.Step.Feats);
        await Wait(0.8);
        await Shot(dir, "10_feats");
        gen.GoTo(CharGenWindow.Step.Spells);
        await Wait(0.8);
        await Shot(dir, "11_spells");
        // Every appearance group, one at a time, in case a hair or tail model is missing
        gen.GoTo(CharGenWindow.Step.Appearance);
        await Wait(1.5);
        await Shot(dir, "12a_appearance_default");
        var heads = gen.AvailableHeads;
        // The fourth head is used only when at least four are available; otherwise the default
        // head stays.
        if (heads.Count > 3) gen.SetHead(heads[3]);
        gen.SetColor(1, 22);
        await Wait(1.5);
        await Shot(dir, "12b_hair");
        gen.SetColor(0, 4);
        if (gen.Preview != null)
            gen.Preview.Zoom = 0; // fit the model, or a wide torso gets cropped
        await Wait(1.5);
        await Shot(dir, "12_appearance");
        // Channel 2 is selected in the window before it is coloured, while the earlier SetColor
        // calls set channels without selecting them.
        gen.SelectColourChannel(2);
        gen.SetColor(2, 30);
        await Wait(1.0);
        await Shot(dir, "12c_tattoo");
        // Extended body parts on top of the hair, to check the attachment points
        gen.SetColor(1, 141);
        await Wait(1.5);
        await Shot(dir, "12d_extended");
        gen.GoTo(CharGenWindow.Step.Details);
        gen.SetName("Lirael", "Starwind");
        gen.SetDetails("Corellon Larethian", "A young elven wizard who left the forest to study the ruins.");
        await Wait(0.4);
        await Shot(dir, "13_details");
        gen.GoTo(CharGenWindow.Step.Finish);
        await Wait(1.0);
        await Shot(dir, "14_finish");
        // Finish leaves character creation; the six-second wait covers entering the world before
        // the "entered" image.
        gen.Finish();
        await Wait(6);
        await Shot(dir, "15_entered");

        // Character sheet
        _session.Send(new ChatSendMessage { Text = "/xp 1000" }.Write(), true);
        await Wait(1.0);
        Character.Toggle();
        await Wait(1.2);
        await Shot(dir, "16_sheet");

        // Level up
        lvl.Open();
        await Wait(1.5);
        // As in creation, class 10 is captured, then class 3 for its companion, then class 10
        // again before recommending and walking the remaining steps.
        lvl.SetClass(10);
        await Wait(1.0);
        await Shot(dir, "17_levelup_class");
        // A class with a companion shows its pick on the options step
        lvl.SetClass(3);
        await Wait(1.0);
        lvl.GoTo(LevelUpWindow.Step.Options);
        await Wait(1.5);
        await Shot(dir, "17b_levelup_companion");
        lvl.SetClass(10);
        await Wait(1.0);
        lvl.Recommend("all");
        await Wait(1.2);
        lvl.GoTo(LevelUpWindow.Step.Skills);
        await Wait(0.6);
        await Shot(dir, "18_levelup_skills");
        lvl.GoTo(LevelUpWindow.Step.Spells);
        await Wait(0.6);
        await Shot(dir, "19_levelup_spells");
        lvl.GoTo(LevelUpWindow.Step.Confirm);
        await Wait(0.6);
        await Shot(dir, "20_levelup_confirm");
        // Apply commits the level-up; the following image shows the result.
        lvl.Apply();
        await Wait(1.5);
        await Shot(dir, "21_after_levelup");

        // Spellbook
        Character.Close();
        Spellbook.Toggle();
        await Wait(1.2);
        await Shot(dir, "22_spellbook");
        // Quitting ends the run once the final image is saved.
        GetTree().Quit();
    }

    /// <summary>This installation's player key, created and stored on first use.</summary>
    private static string PlayerKey()
    {
        // A stored key is returned trimmed, so a trailing newline added by hand does not change
        // it.
        if (FileAccess.FileExists("user://player_key.txt"))
            return FileAccess.GetFileAsString("user://player_key.txt").Trim();
        // Format "N" gives 32 hex digits with no hyphens, uppercased here.
        string key = Guid.NewGuid().ToString("N").ToUpperInvariant();
        using var file = FileAccess.Open("user://player_key.txt", FileAccess.ModeFlags.Write);
        // If the file cannot be opened, `Open` returns null, nothing is stored, and the next run
        // creates a different key.
        file?.StoreString(key);
        return key;
    }

    /// <summary>Turns the camera for the given time, prints frame times and render counters, then quits.</summary>
    private async Task Bench(double seconds)
    {
        // The first three seconds are not measured, so loading work right after start does not
        // count toward the frame times.
        await Wait(3);
        var frames = new List<double>();
        // GetTicksMsec counts milliseconds, so dividing by 1000 gives seconds for both the
        // deadline and the per-frame deltas.
        double start = Time.GetTicksMsec() / 1000.0;
        double last = start;
        long drawCalls = 0, primitives = 0, samples = 0;
        while (Time.GetTicksMsec() / 1000.0 - start < seconds)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            double now = Time.GetTicksMsec() / 1000.0;
            // Each sample is the time between two processed frames; the first is measured from
            // `start`.
            frames.Add(now - last);
            last = now;
            // The turn is per frame, not per second, so a faster frame rate turns the camera
            // faster over the same run.
            _camera.Yaw += 0.01f;
            drawCalls += (long)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
            primitives += (long)Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame);
            samples++;
        }
        // Sorting ascending puts the longest frames at the end, which the percentile index below
        // depends on.
        frames.Sort();
        double avg = frames.Average();
        // For 500 frames the index is 495, so `low` is a frame time near the slowest 1% and 1 /
        // low gives the "1% low" frame rate.
        double low = frames[(int)(frames.Count * 0.99)];
        // Draw calls and primitives are averaged over the samples (Math.Max keeps the divisor at
        // least 1), while objects, nodes and video memory are read once at the end; bytes divided
        // by 1048576 give MB.
        GD.Print($"[bench] {_session.Area?.Info.Name}: {frames.Count} frames, avg {1 / avg:0.0} fps ({avg * 1000:0.00} ms), 1% low {1 / low:0.0} fps, "
            + $"draw calls {drawCalls / Math.Max(1L, samples)}, primitives {primitives / Math.Max(1L, samples)}, objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)}, "
            + $"nodes {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)}, video mem {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0} MB");
        GetTree().Quit();
    }

    /// <summary>Drags with the left mouse button from one screen point to another, in eight steps.</summary>
    private async Task MouseDrag(Vector2 from, Vector2 to)
    {
        // A hover is sent first so controls see the pointer over `from` before the press.
        var hover = new InputEventMouseMotion { Position = from, GlobalPosition = from };
        Input.ParseInputEvent(hover);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var press = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = from,
            GlobalPosition = from,
            ButtonMask = MouseButtonMask.Left,
        };
        // Each event is followed by one processed frame, so the press, every motion step and the
        // release arrive in separate frames.
        Input.ParseInputEvent(press);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        for (int i = 1; i <= 8; i++)
        {
            // i / 8 runs from 1/8 to 1, so the last step lands exactly on `to`; for a drag from
            // (0,0) to (80,0) each step moves 10 px.
            Vector2 at = from.Lerp(to, i / 8f);
            var motion = new InputEventMouseMotion
            {
                Position = at,
                GlobalPosition = at,
                Relative = (to - from) / 8f,
                ButtonMask = MouseButtonMask.Left,
            };
            Input.ParseInputEvent(motion);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // The release carries no button mask because no button is held after it.
        var release = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = false,
            Position = to,
            GlobalPosition = to,
        };
        Input.ParseInputEvent(release);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds)
    {
        // One-shot tree timer; Godot's CreateTimer defaults to processing even while the tree is
        // paused, so waits still finish behind a pausing menu.
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>Saves the next drawn frame as <c>name.png</c> in <paramref name="dir"/>.</summary>
    private async Task Shot(string dir, string name)
    {
        // Waiting for FramePostDraw means the viewport texture holds a fully drawn frame when it
        // is read.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // The image is copied from the viewport texture and written as `name.png`; the folder must
        // already exist.
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, name + ".png"));
        GD.Print("captured " + name);
    }

    /// <summary>Screenshots each view in <paramref name="spec"/> ("x,y,z,yaw,pitch,distance", separated by ';'), then quits.</summary>
    private async Task Look(string spec)
    {
        // The "out" argument chooses the folder, defaulting to out/look.
        string dir = _args.GetValueOrDefault("out", "out/look");
        Directory.CreateDirectory(dir);
        await Wait(1);
        int n = 0;
        foreach (string view in spec.Split(';'))
        {
            // Invariant culture means '.' is the decimal point in any locale; each view needs six
            // numbers, for example "10,0,5,90,-30,12" puts the anchor at (10,0,5), yaw 90°, pitch
            // -30° and distance 12.
            float[] c = view.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // A temporary node at the requested point serves as the camera target and is freed
            // after its image.
            var anchor = new Node3D { Position = new Vector3(c[0], c[1], c[2]) };
            _session.Space.AddChild(anchor);
            _camera.Target = anchor;
            _camera.Yaw = Mathf.DegToRad(c[3]);
            _camera.Pitch = Mathf.DegToRad(c[4]);
            _camera.Distance = c[5];
            _camera.HeightOffset = 0f;
            // Snap is called after every camera field for the view has been set.
            _camera.Snap();
            await Wait(0.5);
            // The counter gives look_00, look_01 and so on, in the order the views appear in the
            // spec.
            await Shot(dir, $"look_{n++:00}");
            anchor.QueueFree();
        }
        GetTree().Quit();
    }

    /// <summary>Screenshots the player idle, walking, running, in combat and from above, then talks to the nearest creature.</summary>
    private async Task Capture(string dir)
    {
        Directory.CreateDirectory(dir);
        _camera.Distance = 5.5f;
        _camera.Pitch = Mathf.DegToRad(-12);
        _camera.HeightOffset = 1f;
        _camera.Snap();
        await Wait(1);
        await Shot(dir, "01_idle");

        // A close view of the face, then back to the previous framing
        float yaw = _camera.Yaw;
        float dist = _camera.Distance;
        float height = _camera.HeightOffset;
        float pitch = _camera.Pitch;
        // The yaw is the controlled object's Z rotation plus π, so the camera sits on the opposite
        // side; with no controlled object it uses π.
        _camera.Yaw = (_session.Controlled?.Rotation.Z ?? 0f) + Mathf.Pi;
        _camera.Distance = 2.6f;
        _camera.HeightOffset = 1.45f;
        _camera.Pitch = Mathf.DegToRad(-6);
        _camera.Snap();
        await Wait(0.4);
        await Shot(dir, "00_portrait");
        _camera.Yaw = yaw;
        _camera.Distance = dist;
        _camera.HeightOffset = height;
        _camera.Pitch = pitch;
        _camera.Snap();

        // The tuple is a movement direction and a flag: true is used for the walk shot and false
        // for the run shot below.
        _input.Scripted = (new Vector2(1, 0), true);
        await Wait(1.6);
        await Shot(dir, "02_walk");
        _input.Gesture();
        await Wait(0.7);
        await Shot(dir, "03_walk_gesture");
        _input.Scripted = (new Vector2(1, 0), false);
        await Wait(1.5);
        await Shot(dir, "04_run");
        // A zero direction stops scripted movement before the stance change.
        _input.Scripted = (Vector2.Zero, false);
        _input.ToggleStance();
        await Wait(1.3);
        await Shot(dir, "05_combat");
        _input.Attack();
        await Wait(0.35);
        await Shot(dir, "06_attack");

        // The far overview changes distance and pitch without calling Snap, unlike the framings
        // above.
        _camera.Distance = 45f;
        _camera.Pitch = Mathf.DegToRad(-55);
        await Wait(1.2);
        await Shot(dir, "07_overview");

        // Another slash command sent as chat; the camera then returns to the controlled object.
        _session.Send(new ChatSendMessage { Text = "/vfx 20" }.Write(), true);
        _camera.Target = _session.Controlled;
        _camera.Distance = 9f;
        _camera.Pitch = Mathf.DegToRad(-25);
        await Wait(0.6);
        await Shot(dir, "09_vfx");
        _session.Send(new ChatSendMessage { Text = "/attack" }.Write(), true);
        await Wait(5);
        await Shot(dir, "10_combat");

        ObjectView me = _session.Controlled;
        // Creatures other than the controlled object are ordered by distance from it, and the
        // closest is taken, or null when none exist.
        ObjectView nearest = _session.Objects.Values
            .Where(v => v.Kind == ObjectKind.Creature && v != me)
            .OrderBy(v => v.GlobalPosition.DistanceTo(me.GlobalPosition))
            .FirstOrDefault();
        GD.Print($"[capture] creatures visible: {_session.Objects.Values.Count(v => v.Kind == ObjectKind.Creature)}, nearest: {nearest?.DisplayName}");
        if (nearest != null)
        {
            // A talk request goes to the nearest creature, and the eight-second wait covers the
            // reply before the dialog image.
            _session.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = nearest.ObjectId }.Write(), true);
            _camera.Target = nearest;
            _camera.Distance = 7f;
            _camera.Pitch = Mathf.DegToRad(-20);
            await Wait(8);
            await Shot(dir, "08_dialog");
        }
        GetTree().Quit();
    }

    /// <summary>
    /// The modern game menu, if it exists. Classic's Esc menu pauses the world itself, so code
    /// that asks "is this menu open?" should use <see cref="WorldPaused"/>.
    /// </summary>
    public GameMenu GameMenu => _gameMenu;

    /// <summary>Whether any game menu is holding the world paused.</summary>
    private bool WorldPaused => _gameMenu?.Pausing == true || ClassicGameMenu.Pausing
        || (_options?.Visible == true && Settings.Current.Gameplay.PauseInMenus)
        || (!Settings.WindowFocused && Settings.Current.Gameplay.PauseOnFocusLoss);

    private void InitFrontEnd()
    {
        // The flag is cleared at once, so this cleanup runs only for the first setup after a
        // return to the menu.
        if (_returnToMenu)
        {
            _returnToMenu = false;
            // Returning to the menu (from the Esc menu's Exit) lets the game auto re-enter as the
            // same character, so strip character/test flags and go through the menu.
            string shot = _args.GetValueOrDefault("capture-connection-failure")
                ?? (_args.ContainsKey("exit-test") ? _args.GetValueOrDefault("capture-frontend") : null);
            // Keys are copied to a list because removing from a dictionary while enumerating it
            // throws; `shot` was read above because every capture key is removed here.
            foreach (var k in _args.Keys.ToList())
                if (k is "module" or "connect" or "connect-nwn" or "character" or "exit-test" or "area" or "load"
                    || k is "look" or "dm" or "bench" || k.StartsWith("capture"))
                    _args.Remove(k);
            // The exit test screenshots the menu itself, afterwards, proving the GUI took focus.
            if (shot != null)
            {
                // The after-exit images go in a subfolder of the failure or front-end capture
                // folder, and the run stays on the menu.
                _args["capture-menu"] = shot + "/after_exit";
                _args["menu-only"] = "true";
            }
        }
        TakePortalJoin();
        // Stage-setting verbs are for bringing the client up and screenshotting its frames; they
        // must never reach into the player's saved preferences.
        bool staging = _args.Keys.Any(k => k.StartsWith("capture") || k is "look" or "bench" or "playtest");
        // Staging is true when any capture, look, bench or playtest key is present, which is
        // passed on to Settings initialisation.
        Settings.Initialize(GetTree(), staging);
        // Command-line overrides are previewed only, never saved over the player's choice.
        if (int.TryParse(_args.GetValueOrDefault("text-bubble-mode"), out int bubbleMode))
            Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.TextBubbleMode = bubbleMode));
        // Each override previews a modified clone of the current settings; values that fail to
        // parse leave the setting as it is.
        if (bool.TryParse(_args.GetValueOrDefault("large-font"), out bool largeFont))
            Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.HighResolutionFont = largeFont));
        // Invariant culture makes "1.5" parse the same in every locale.
        if (float.TryParse(_args.GetValueOrDefault("ui-scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out float uiScale))
            Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.UiScale = uiScale));
        // With no "ui" argument, staging runs default to the modern style and normal runs keep the
        // saved one.
        string style = _args.GetValueOrDefault("ui") ?? (staging ? "modern" : null);
        if (style != null)
            Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.Style = style == "classic" ? "classic" : "modern"));
        WatchInterfaceStyle();
        // Layer 10 draws above the default canvas layer 0; the window layer 11 draws above this
        // one.
        _frontLayer = new CanvasLayer { Layer = 10, Name = "FrontEnd" };
        AddChild(_frontLayer);
        // Windows go above the front end's screens.
        _windowLayer = new CanvasLayer { Layer = 11, Name = "FrontEndWindows" };
        AddChild(_windowLayer);
        _loading = new LoadingScreen { Name = "Loading" };
        AddChild(_loading);
        // The classic loading view is a child of the loading screen and holds a reference back to
        // it.
        _loading.AddChild(new WelleDex.Client.UI.Classic.ClassicLoading { Screen = _loading, Name = "ClassicLoading" });
        AddChild(new FpsOverlay { Name = "Fps" });
        AddChild(new ScreenshotKey { Name = "Screenshots" });
    }

    /// <summary>Re-applies the interface style whenever the settings change.</summary>
    private void WatchInterfaceStyle()
    {
        // The guard makes the subscription happen once even if front-end setup runs again.
        if (_styleHooked)
            return;
        _styleHooked = true;
        Settings.Changed += QueueInterfaceStyle;
        // The handler is removed when this node leaves the tree, so Settings.Changed stops calling
        // into it.
        TreeExiting += () => Settings.Changed -= QueueInterfaceStyle;
    }

    private void ApplyInterfaceStyle()
    {
        bool classic = Settings.Current.Interface.Classic;
        // Nothing is attached or removed until the classic front end exists.
        if (_classic == null)
            return;
        // Attach runs only when classic is wanted and absent, Remove only when it is present and
        // unwanted, so repeated calls change nothing.
        if (classic && ClassicGame.Current == null)
            WelleDex.Client.UI.Classic.ClassicGame.Attach(_classic);
        else if (!classic && ClassicGame.Current != null)
            WelleDex.Client.UI.Classic.ClassicGame.Remove();
    }

    private void ShowMainMenu()
    {
        var menu = new MainMenu
        {
            Config = _cfg,
            Paths = _paths,
            Scene = _args.GetValueOrDefault("menu-scene"),
        };
        _menu = menu;
        // Start runs when the player makes a choice in the menu.
        menu.Start = choice =>
        {
            // The menu's choice is copied over the command-line flags.
            foreach (var (k, v) in choice)
                _args[k] = v;
            // "connect" is checked before "connect-nwn"; any server makes the screen read "Joining
            // server", otherwise a "load" key gives "Loading saved game" and anything else
            // "Starting module" with the module's title.
            string server = choice.GetValueOrDefault("connect") ?? choice.GetValueOrDefault("connect-nwn");
            string subject = server ?? ModuleTitle(choice.GetValueOrDefault("module", ""));
            _loading.Present(server != null ? "Joining server" : choice.ContainsKey("load") ? "Loading saved game" : "Starting module",
                subject, FrontEndContent.Base, status: server != null ? "Connecting…" : "Loading the module…");
            // Not awaited: the callback returns while the menu is removed and the game started a
            // few frames later.
            StartAfterFrames(menu);
        };
        AddChild(menu);
        if (_args.TryGetValue("capture-menu-switch", out string dir))
        {
            // The key is removed before capturing, so showing the menu again does not repeat the
            // style-switch capture.
            _args.Remove("capture-menu-switch");
            CaptureMenuSwitch(dir);
        }
        // Unlike the switch capture, "capture-menu" stays in `_args`.
        if (_args.TryGetValue("capture-menu", out string menuDir))
            CaptureMenu(menuDir, menu);
    }

    private string ModuleTitle(string path)
    {
        // An empty group is given and Describe fills the module's title from its path.
        var module = new FrontEndContent.ModuleInfo { Path = path, Group = "" };
        // When FrontEndContent.Base is null, null is passed for the talk resources.
        FrontEndContent.Describe(module, _paths, FrontEndContent.Base?.Resources.Talk);
        return module.Title;
    }

    /// <summary>Screenshots the menu in its current style, switched to the other style, and switched back, then quits.</summary>
    private async Task CaptureMenuSwitch(string dir)
    {
        // Either options flag hands the whole capture to its own routine, and nothing below runs.
        if (_args.ContainsKey("options-open"))
        {
            await CaptureOpenOptionsSwitch(dir);
            return;
        }
        if (_args.ContainsKey("options-gameplay"))
        {
            await CaptureOptionsGameplay(dir);
            return;
        }
        Directory.CreateDirectory(dir);
        await Wait(4);
        // The style is read once, so the file names follow the starting style: starting modern
        // gives a_modern, b_classic, c_modern.
        bool classic = Settings.Current.Interface.Classic;
        await Shot(dir, classic ? "a_classic" : "a_modern");
        // The switch is previewed only, so the saved choice is not overwritten.
        Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.Style = classic ? "modern" : "classic"));
        await Wait(3);
        await Shot(dir, classic ? "b_modern" : "b_classic");
        Settings.Preview(Settings.Current.Clone().Also(s => s.Interface.Style = classic ? "classic" : "modern"));
        await Wait(3);
        await Shot(dir, classic ? "c_classic" : "c_modern");
        GetTree().Quit();
    }

    /// <summary>Waits three frames, then removes the menu and starts the game.</summary>
    private async Task StartAfterFrames(MainMenu menu)
    {
        // Three processed frames pass after the loading screen is presented, before the menu is
        // freed and StartGame runs.
        for (int i = 0; i < 3; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        menu.QueueFree();
        StartGame();
    }
}
