/*
 * Wires the client's front end (loading screen, connection-failure screen, game menu, options
 * window, character select and portal prompt) into the shared fields of `Main`, and holds the
 * async screenshot scripts that drive those screens. Many callbacks lead to `ExitToMainMenu`,
 * which tears down the embedded server's persistence and the connection before reloading the
 * scene. `JoinPortal` stores connection arguments in `_portalJoin` before that return, and
 * `TakePortalJoin` copies them into `_args` once. Each `Capture*` method polls with `Wait` in
 * fixed steps, drives the UI or injects key events, calls `Shot`, and most end by quitting the
 * tree with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.Views;
using WelleDex.Client.UI.DM;
using WelleDex.Client.Gameplay;
using WelleDex.Game;
using WelleDex.Game.Persistence;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main
{
    // ------------------------------------------------------------------ front end

    /// <summary>Wire up the loading screen, the game menu, save/load, and options.</summary>
    private void AttachFrontEnd(Hud hud, SaveLoadPanel saves, CharacterSelectPanel select)
    {
        _saves = saves;
        // Single player is inferred from the presence of an embedded server; the portal prompt
        // uses the same test.
        bool singlePlayer = _server != null;

        // Whether the module is one of the original campaigns.
        var module = _args.GetValueOrDefault("module", _cfg.Module).Replace('\\', '/');
        // Backslashes are turned into slashes first, so a path such as `C:\x\data\nwm\y` also
        // matches, without regard to case.
        bool originalCampaign = module.Contains("/data/nwm/", StringComparison.OrdinalIgnoreCase);

        // The second argument is a callback the loading screen can query; it reports true while
        // any child is on the window layer.
        _loading.Attach(_session, () => _windowLayer.GetChildCount() > 0);
        // Each area hint raised by the loading screen becomes a HUD toast.
        _loading.AreaHint += hint => hud.Toasts.Show(hint);

        // Abort hands back to the title: kill the connection and the server.
        _loading.Abort = ExitToMainMenu;

        // The failure screen watches the session's own connection, and its Back action returns to
        // the title like Abort does.
        var failure = new ConnectionFailureScreen { Connection = _session.Connection, Back = ExitToMainMenu };
        AddChild(failure);
        // Started without awaiting, so attaching goes on while the capture polls in the
        // background.
        if (_args.TryGetValue("capture-connection-failure", out var failureDir))
            _ = CaptureConnectionFailure(failureDir, failure);

        // The initial loading screen is skipped if one is already up or for look and bench runs.
        // The subtitle is `connect`, else `connect-nwn`, else the module's file name:
        // `modules/Foo.mod/` is trimmed to `modules/Foo.mod`, which gives `Foo`.
        if (!_loading.Showing && !_args.ContainsKey("look") && !_args.ContainsKey("bench"))
            _loading.Present(singlePlayer ? "Starting module" : "Joining server",
                _args.GetValueOrDefault("connect") ?? _args.GetValueOrDefault("connect-nwn")
                    ?? System.IO.Path.GetFileNameWithoutExtension(
                        _args.GetValueOrDefault("module", _cfg.Module).TrimEnd('/', '\\')),
                FrontEndContent.Base, 0, "", false, "Loading…");

        _gameMenu = new GameMenu { Name = "GameMenu", Session = _session, SinglePlayer = singlePlayer };
        _frontLayer.AddChild(_gameMenu);

        _options = OptionsWindow.Create();
        _windowLayer.AddChild(_options);

        // Options opens the window. BeforeOpen takes a screenshot of the world for the saves.
        _gameMenu.Options = () => _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Graphics);
        _gameMenu.BeforeOpen = _saves.TakeScreenshot;
        _gameMenu.SaveGame = () => _saves.Open(SaveLoadPanel.Mode.Save, true);
        _gameMenu.LoadGame = () => _saves.Open(SaveLoadPanel.Mode.Load, true);
        _gameMenu.ExitToMenu = ExitToMainMenu;
        // The input layer's game-menu action toggles rather than opens, so the same key both shows
        // and hides the menu.
        _input.OpenGameMenu = _gameMenu.Toggle;
        // This shortcut opens the Interface page, while the game menu and character select open
        // Graphics.
        _input.OpenOptions = () => _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Interface);

        // The select panel is detached from any current parent and moved onto the front layer at
        // index 0, so it is drawn beneath later front-layer siblings such as the game menu.
        select.GetParent()?.RemoveChild(select);
        _frontLayer.AddChild(select);
        _frontLayer.MoveChild(select, 0);
        select.ExitToMenu = ExitToMainMenu;
        select.OpenOptions = () => _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Graphics);

        // Loading a save: character selection must not open over the load window.
        if (_args.ContainsKey("load")) select.Suppressed = true;
    }

    /// <summary>Back to the title menu: dispose the embedded server's persistence and drop the
    /// connection, then reload the current scene.</summary>
    public void ExitToMainMenu()
    {
        // Only IO and invalid-operation errors from disposing persistence are logged and
        // swallowed, so the return to the title still happens; any other exception propagates.
        try { _server?.World.System<PersistenceSystem>().Dispose(); }
        catch (Exception error) when (error is System.IO.IOException or InvalidOperationException)
        { GD.PrintErr($"[client] {error.Message}"); }
        _session?.Connection.Disconnect();
        _returnToMenu = true;

        // These are reached through their types rather than through nodes, so the scene reload
        // does not reset them; input and typing are unblocked so the title screen receives keys.
        ClassicGame.Detach();
        PlayerInput.Blocked = false;
        ChatInput.Typing = false;
        GetTree().ReloadCurrentScene();
    }

    /// <summary>
    /// Polls up to 300 × 0.1 s (about 30 s) for the failure screen. If it never shows, the run
    /// quits with exit code 1. Otherwise it settles for 0.3 s, takes one shot and invokes Back,
    /// which `AttachFrontEnd` set to `ExitToMainMenu`.
    /// </summary>
    private async Task CaptureConnectionFailure(string dir, ConnectionFailureScreen failure)
    {
        System.IO.Directory.CreateDirectory(dir);
        for (int i = 0; i < 300 && !failure.Showing; i++) await Wait(0.1f);
        if (!failure.Showing) { GD.PrintErr("[capture] expected a connection failure"); GetTree().Quit(1); return; }
        await Wait(0.3f);
        await Shot(dir, "connection_failure");
        failure.Back?.Invoke();
    }

    /// <summary>
    /// Waits up to 20 s for the menu stage, then goes on even if it is not ready. After the first
    /// shot, `menu-only`, `start-module` or `continue` selects a short run; otherwise it tours the
    /// menu screens and the options pages and then quits with code 0.
    /// </summary>
    private async Task CaptureMenu(string dir, MainMenu menu)
    {
        System.IO.Directory.CreateDirectory(dir);
        for (int i = 0; i < 200 && !menu.StageReady; i++) await Wait(0.1f);
        await Wait(2.2f);
        await Shot(dir, "40_menu");
        if (_args.ContainsKey("menu-only")) { GetTree().Quit(0); return; }
        if (_args.TryGetValue("start-module", out var startModule))
        {
            menu.Start?.Invoke(new Dictionary<string, string> { ["module"] = startModule });
            await Wait(0.4f); await Shot(dir, "53_start_loading");
            // Wait for the session to exist and the loading screen to go down.
            int guard = 0;
            while (guard++ < 600 && (_session == null || _loading.Showing)) await Wait(0.1f);
            await Wait(1.2f); await Shot(dir, "54_start_select");
            GetTree().Quit(0); return;
        }
        if (_args.ContainsKey("continue"))
        {
            menu.Continue();
            await Wait(1.0f); await Shot(dir, "51_continue_loading");
            int guard = 0;
            while (guard++ < 600 && (_session?.Controlled == null || _loading.Showing)) await Wait(0.1f);
            await Wait(1.0f); await Shot(dir, "52_continued");
            GetTree().Quit(0); return;
        }
        menu.Open("new"); await Wait(3.0f); await Shot(dir, "41_modules");
        menu.Open("load"); await Wait(1.0f); await Shot(dir, "42_load");
        menu.Open("multiplayer"); await Wait(0.8f); await Shot(dir, "43_multiplayer");
        menu.Open("options"); await Wait(0.8f); await Shot(dir, "44_options_graphics");
        // `FindChild("*")` returns non-null only when the screen has at least one descendant, so
        // the options pages are photographed only once the screen is populated.
        if (menu.Screen?.FindChild("*", recursive: true, owned: false) != null)
        {
            var view = FindOptions(menu.Screen);
            if (view != null)
            {
                view.Show(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Audio); await Wait(0.5f);
                await Shot(dir, "45_options_audio");
                view.Show(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Controls); await Wait(0.5f);
                await Shot(dir, "46_options_controls");
                // Press Attack's binding, then a key to rebind it.
                var rebind = view.FindChildren("*", "Button", recursive: true, owned: false)
                    .OfType<Button>().FirstOrDefault(b => b.TooltipText.StartsWith("Attack (primary"));
                if (rebind != null)
                {
                    rebind.EmitSignal(BaseButton.SignalName.Pressed);
                    await Wait(0.3f);
                    await Shot(dir, "46a_rebind_waiting");
                    await PressKey(Key.I);
                    await Wait(0.4f);
                    await Shot(dir, "46b_rebound");
                }
                view.Show(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Interface); await Wait(0.5f);
                await Shot(dir, "47_options_interface");
                view.Show(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Gameplay); await Wait(0.5f);
                await Shot(dir, "48_options_gameplay");
                view.Show(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Credits); await Wait(0.5f);
                await Shot(dir, "49_options_credits");
            }
        }
        menu.Open("credits"); await Wait(0.8f); await Shot(dir, "50_credits");
        GetTree().Quit(0);
    }

    /// <summary>Press and release one key through the engine's input pipeline.</summary>
    private async Task PressKey(Key key)
    {
        // Both `Keycode` and `PhysicalKeycode` are set, so bindings on either kind of key match.
        // One frame passes between press and release, and one after the release.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Depth-first search that returns the node itself if it is an `OptionsView`. Otherwise it
    /// checks children in order and, because `Select` is lazy, stops at the first subtree that
    /// yields one; it returns null if there is none.
    /// </summary>
    private static WelleDex.Client.UI.FrontEnd.OptionsView? FindOptions(Node n) =>
        n is WelleDex.Client.UI.FrontEnd.OptionsView found ? found
            : n.GetChildren().Select(FindOptions).FirstOrDefault(x => x != null);

    /// <summary>
    /// Waits up to 600 × 0.1 s for a controlled creature plus 3 s to settle, then stages the
    /// loading screen, inventory, game menu, options, save, load and exit confirmation, each with a
    /// shot.
    /// </summary>
    private async Task CaptureFrontEnd(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        for (int i = 0; i < 600 && _session.Controlled == null; i++) await Wait(0.1f);
        await Wait(3.0f);

        // ── The loading screen: the wait, a download in progress, and the release.
        var area = _session.Area;
        // The loading screen is re-presented for the current area only when one exists; otherwise
        // the capture goes straight to the inventory.
        if (area != null)
        {
            _loading.Present(_session.ModuleName, area.Info.Name,
                _session.Content, area.Info.LoadScreen, area.Info.Tileset, false, "Building the area…");
            await Wait(1.2f);
            await Shot(dir, "60_loading");
            // The status text and fraction are staged together: 48.2 / 120.5 = 0.40, the bar value
            // passed.
            _loading.SetStatus("Downloading module content  ·  48.2 of 120.5 MB", 0.40f);
            await Wait(0.6f);
            await Shot(dir, "61_loading_download");
            _loading.Finish(0, null);
            await Wait(1.0f);
        }

        Inventory.Toggle();
        await Wait(0.6f);
        await Shot(dir, "62a_inventory_open");
        // Escape with the inventory open, then again to bring up the game menu.
        await PressKey(Key.Escape);
        await Wait(0.5f);
        GD.Print($"[capture] after Esc: inventory {(Inventory.Visible ? "open" : "closed")}, menu {(_gameMenu.IsOpen ? "open" : "closed")}");
        await PressKey(Key.Escape);
        await Wait(0.8f);
        GD.Print($"[capture] after 2nd Esc: menu {(_gameMenu.IsOpen ? "open" : "closed")}");

        // ── Game menu open over the world.
        await Shot(dir, "62_game_menu");

        await PressKey(Key.Escape);
        await Wait(0.5f);
        GD.Print($"[capture] after 3rd Esc: menu {(_gameMenu.IsOpen ? "open" : "closed")}");

        // ── Options window.
        _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Graphics);
        await Wait(0.8f);
        await Shot(dir, "63_options_window");
        _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Controls);
        await Wait(0.6f);
        await Shot(dir, "64_options_controls");
        _options.Close();
        await Wait(0.3f);

        // ── Save.
        _saves.Open(SaveLoadPanel.Mode.Save, false);
        await Wait(1.5f);
        await Shot(dir, "65_save");
        // The save gets 2.5 s to be written before the shot and the load listing that reads it
        // back.
        _saves.SaveAs("Capture save");
        await Wait(2.5f);
        await Shot(dir, "66_saved");

        // ── Load, read back off the disk the save just wrote.
        _saves.Open(SaveLoadPanel.Mode.Load, false);
        await Wait(1.5f);
        await Shot(dir, "67_load");

        // ── Exit to menu goes through a confirmation.
        _saves.Close();
        await Wait(0.3f);
        _gameMenu.Open();
        await Wait(0.4f);
        // The confirm action is an empty lambda, so the shot shows the dialog without exiting.
        Dialogs.Confirm(_gameMenu, "Exit to the main menu?",
            "Progress since your last save will be lost.", "Exit", () => { }, true, "Cancel", null);
        await Wait(0.5f);
        await Shot(dir, "68_confirm");

        // With exit-test the run goes on to the title; every other run exits after its screenshots.
        if (_args.ContainsKey("exit-test")) ExitToMainMenu();
        else GetTree().Quit(0);
    }

    /// <summary>
    /// Null until `AttachPortal` has run.
    /// </summary>
    public PortalPrompt? Portal => _portal;

    /// <summary>The portal prompt, mounted into the window layer's portal host.</summary>
    private void AttachPortal(ChatLog chat)
    {
        // Portal feedback goes to chat as yellow system lines, and a join request goes through
        // `JoinPortal`. `ModernHost` is read through `_windowHost`, which creates the host node on
        // first use.
        _portal = new PortalPrompt
        {
            Name = "PortalPrompt", Session = _session, SinglePlayer = _server != null,
            ModernHost = _windowHost,
            Feedback = line => chat.Feedback(line, "#ffff00", ChatLog.Category.System), Join = JoinPortal
        };
        AddChild(_portal);

        if (_args.TryGetValue("capture-portal", out var portalDir))
            _ = CapturePortal(portalDir);
    }

    /// <summary>The portal window when activated, activated again, answered, and cancelled.</summary>
    private async Task CapturePortal(string dir)
    {
        // Waits up to 60 s for a controlled creature with no loading screen showing, then
        // photographs a first activation, a second one while the first is pending, a supplied
        // check answer and a cancel.
        System.IO.Directory.CreateDirectory(dir);
        for (int i = 0; i < 600 && (_session.Controlled == null || _loading.Showing); i++) await Wait(0.1f);
        await Wait(3.0f);

        // Forced false for the capture, whatever the embedded server's presence set.
        _portal.SinglePlayer = false;

        _portal.Activate(new PortalRequest("127.0.0.1:5199", "secret", "WP_PORTAL", false));
        await Wait(1.5f);
        await Shot(dir, "a_portal");

        // And again, while the first is still being checked.
        _portal.Activate(new PortalRequest("127.0.0.2:5200", "", "", false));
        await Wait(1.0f);
        await Shot(dir, "b_again");

        // The server check's answer.
        _portal.ShowAnswer(new PortalPrompt.ServerCheck.Result(true, "welledex-mp", "vis_mp_portal",
            1, 3, 1, 40, false, false));
        await Wait(0.5f);
        await Shot(dir, "c_answered");

        _portal.Press("cancel");
        await Wait(1.0f);
        await Shot(dir, "d_cancelled");

        GetTree().Quit(0);
    }

    /// <summary>What a portal window mounts into: a full-rect host on the window layer,
    /// reused if one is there.</summary>
    private Control _windowHost
    {
        get
        {
            var existing = _windowLayer.GetNodeOrNull<Control>("PortalHost");
            if (existing != null) return existing;
            existing = new Control { Name = "PortalHost", MouseFilter = Control.MouseFilterEnum.Ignore };
            existing.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _windowLayer.AddChild(existing);
            return existing;
        }
    }

    /// <summary>Join the server a portal asked for: the arguments are kept for the next run,
    /// then the game returns to the title.</summary>
    public void JoinPortal(PortalRequest request)
    {
        _portalJoin = new()
        {
            ["connect"] = request.Address,
            ["name"] = _args.GetValueOrDefault("name", "Player")
        };
        if (request.Waypoint.Length > 0) _portalJoin["portal-waypoint"] = request.Waypoint;
        if (request.Password.Length > 0) _portalJoin["password"] = request.Password;

        ExitToMainMenu();
    }

    /// <summary>Hand the arguments to the run that is starting — once.</summary>
    private void TakePortalJoin()
    {
        if (_portalJoin == null) return;
        foreach (var (key, value) in _portalJoin) _args[key] = value;
        _portalJoin = null;
    }

    /// <summary>The Controls page of the options, then the camera, interface, inventory,
    /// player list and pause bindings.</summary>
    private async Task CaptureControls(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        await Wait(3.0f);
        _options.Open(WelleDex.Client.UI.FrontEnd.OptionsView.Page.Controls);
        await Wait(0.8f);

        // Page through the tallest scroll port until it stops moving.
        var scroll = Descendants<ScrollContainer>(_options).OrderByDescending(s => s.Size.Y).First();
        int page = 0;
        // At most 8 pages (c00 to c07). Each step scrolls 90% of the viewport height, so a 600 px
        // view moves 540 px and shots overlap by a tenth. The loop stops early when the scroll
        // position no longer changes, meaning the end was reached.
        while (page < 8)
        {
            await Shot(dir, $"c{page:00}_options_controls");
            int before = scroll.ScrollVertical;
            scroll.ScrollVertical += (int)(scroll.Size.Y * 0.9f);
            await Wait(0.3f);
            if (scroll.ScrollVertical == before) break;
            page++;
        }
        _options.Close();
        await Wait(0.5f);

        // The shot is named for a latched tooltip state after two Tab presses.
        await Press(Key.Tab); await Press(Key.Tab); await Wait(0.6f);
        await Shot(dir, "c09_tooltips_latched");

        // ── The radial.
        await Press(Key.Tab); await Press(Key.Kp0); await Wait(0.6f);
        await Shot(dir, "c10_radial_self");
        await Press(Key.Kp6); await Wait(0.6f);
        await Shot(dir, "c11_radial_numpad_right");
        await Press(Key.Kp5); await Wait(0.4f);
        await Shot(dir, "c12_radial_numpad_back");
        await Press(Key.Kp0); await Wait(0.4f);

        // ── Camera zoom and pitch.
        await Press(Key.End); await Wait(1.0f);
        await Shot(dir, "c20_zoom_out_full");
        await Press(Key.Insert); await Wait(0.8f);
        await Shot(dir, "c21_camera_up_full");
        await Press(Key.Home); await Press(Key.Delete); await Wait(0.8f);
        await Shot(dir, "c22_zoom_in_full_down_full");

        // Chase and driving camera modes, with the yaw logged before and after a scripted move.
        _camera.Distance = 9.0f; _camera.Pitch = Mathf.DegToRad(-40f);
        // Each entry is a target mode and a scripted move direction. (1, 0.4) normalizes to about
        // (0.93, 0.37), and Driving mirrors it with x = -1.
        foreach (var (mode, dx, dy) in new[] { (CameraMode.Chase, 1f, 0.4f), (CameraMode.Driving, -1f, 0.4f) })
        {
            while (_camera.Mode != mode) await Press(Key.KpMultiply);
            float before = _camera.Yaw;
            _input.Scripted = (new Vector2(dx, dy).Normalized(), false);
            await Wait(1.2f);
            // Clearing the scripted input and waiting 0.6 s lets the camera settle before the yaw
            // is read again.
            _input.Scripted = null; await Wait(0.6f);
            GD.Print($"[capture-controls] {mode}: camera yaw {Mathf.RadToDeg(before):0}"
                + $" -> {Mathf.RadToDeg(_camera.Yaw):0} degrees");
            await Shot(dir, mode == CameraMode.Chase ? "c23_camera_chase" : "c24_camera_driving");
        }
        while (_camera.Mode != CameraMode.TopDown) await Press(Key.KpMultiply);
        await Wait(0.5f);

        // ── Hiding the interface.
        await Press(Key.H); await Wait(0.4f);
        await Shot(dir, "c31_interface_hidden");
        await Press(Key.H); await Wait(0.4f);

        // ── Inventory, next page.
        await Press(Key.I); await Wait(1.5f);
        await Press(Key.Bracketright); await Wait(0.5f);
        await Shot(dir, "c40_inventory_next_page");
        await Press(Key.I);

        // ── Player list.
        await Press(Key.P); await Wait(0.8f);
        await Shot(dir, "c41_player_list");
        await Press(Key.P);

        // ── Pause.
        await Press(Key.Space); await Wait(0.6f);
        await Shot(dir, "c42_paused");
        await Press(Key.Space); await Wait(0.3f);
        GetTree().Quit(0);
    }

    /// <summary>
    /// Like `PressKey`, but the key is held for two frames before release.
    /// </summary>
    private async Task Press(Key key)
    {
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = true });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = false });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // ══════════════════════════════════════════════════════════════ cutscenes

    /// <summary>Cutscenes, end to end: picks the reply named by <c>reply</c>, photographs the
    /// conversation and the scene that follows, then pages past the closing lines.
    /// <c>seconds</c> bounds the wait.</summary>
    private async Task CaptureCutscene(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);

        var want = _args.GetValueOrDefault("reply", "Automatic");
        float limit = float.TryParse(_args.GetValueOrDefault("seconds"), out var limitParsed) ? limitParsed : 240f;

        DialogMessage? dialog = null;
        bool cutscene = false, sawCutscene = false;
        string fade = "none";
        double clock = 0;
        // `dialog` always holds the latest message. A cutscene notify sets `cutscene` from the
        // JSON's `enabled` flag, and `sawCutscene` latches true once any enabled notify arrives. A
        // new area clears the cutscene state.
        _session.DialogReceived += d => dialog = d;
        _session.NotifyReceived += n => { if (n.Kind == "cutscene") sawCutscene |= cutscene = System.Text.Json.JsonDocument.Parse(n.Json).RootElement.GetProperty("enabled").GetBoolean(); };
        _session.AreaLoaded += () => { fade = "none"; cutscene = false; };

        // Advances a local clock by the nominal wait. The limit and shot times are measured on
        // this clock, not on real time.
        async Task Tick(double seconds)
        {
            await Wait(seconds);
            clock += seconds;
        }

        // Waits up to 120 ticks of 0.5 s (60 s of clock) for an open dialog.
        for (int i = 0; i < 120 && (dialog is null || dialog.Ended); i++) await Tick(0.5);
        await Tick(1.5); await Shot(dir, "c01_dialog");
        if (_args.ContainsKey("line-shots")) { await Tick(0.8); await Shot(dir, "c01_dialog_b"); }

        // ── Page the conversation, picking the wanted reply where there is one.
        int shot = 2;
        // At most 12 replies are sent. The loop ends when no new dialog arrives within a tick or
        // one arrives already ended.
        for (int i = 0; i < 12 && dialog is not null && !dialog.Ended; i++)
        {
            var d = dialog;
            // This overload of `FirstOrDefault` returns the supplied fallback when no reply text
            // contains the wanted string.
            var pick = d.Replies.FirstOrDefault(r => r.Text.Contains(want), d.Replies.Count > 0 ? d.Replies[0] : (Id: -1, Text: ""));
            // The choice shot is taken only when a reply matched; otherwise the first reply, or -1
            // when there is none, is sent without a shot.
            if (pick.Text.Contains(want)) await Shot(dir, $"c{shot++:00}_choice");
            // Cleared before sending, so a non-null `dialog` after the tick can only be a new
            // message from the server.
            dialog = null;

            _session.Send(new DialogReplyMessage { Choice = pick.Id }.Write(), true);
            await Tick(1.5);

            if (_args.ContainsKey("line-shots") && dialog is { Ended: false })
                await Shot(dir, $"c{shot++:00}_line");
        }
        await Tick(0.5); await Shot(dir, $"c{shot++:00}_after_choice");

        // The first timed shot comes 4 s after the conversation, then every 9 s. From clock 20 the
        // shots fall at 24, 33 and 42 and are named like `c05_t024_cutscene` while a cutscene is
        // on.
        double next = clock + 4;
        while (clock < limit)
        {
            await Tick(0.5);
            if (clock >= next)
            {
                next = clock + 9;
                await Shot(dir, $"c{shot++:00}_t{(int)clock:000}{(cutscene ? "_cutscene" : "")}");
            }
            if (sawCutscene && !cutscene && dialog is { Ended: false }) break;  // control back before the module closed
        }

        await Tick(2.5);
        await Shot(dir, $"c{shot++:00}_control_returned");
        GD.Print($"[cutscene-capture] done at {clock:0.0}s: cutscene seen={sawCutscene}, "
            + $"in cutscene={cutscene}, last fade {fade}, dialog open={dialog is { Ended: false }}");

        // Page past the closing lines.
        while (dialog is { Ended: false })
        {
            var d = dialog;
            dialog = null;
            _session.Send(new DialogReplyMessage { Choice = d.Replies.Count > 0 ? d.Replies[0].Id : -1 }.Write(), true);
            await Tick(1.0);
        }
        // The counter is not advanced here because this is the last shot.
        await Tick(2.0); await Shot(dir, $"c{shot:00}_playing");
        GetTree().Quit(0);
    }
}
