/*
 * Drives the Main node once per frame and holds the scripted capture routines it can start. Each
 * frame the embedded server, if there is one, is stepped on a fixed clock, and the camera is kept
 * on the object the session controls. On the first frame a controlled object exists, at most one
 * capture or bench mode chosen by command-line arguments is started. The capture routines shown
 * here are async scripts. They act through the shared _session, _camera, _args and panel members:
 * they send chat commands and movement messages, open and close panels, wait fixed times, save
 * screenshots through Shot, and then quit the tree. Because dispatch waits for attachment, these
 * routines can rely on _session.Controlled being set when they start.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Numerics;
using WelleDex.Aurora;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.Views;
using WelleDex.Net;
using WelleDex.Net.Nwn;
using Godot;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Classic.Sheets;
using Environment = System.Environment;
using FileAccess = Godot.FileAccess;
using Thread = System.Threading.Thread;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Client;

public partial class Main : Node3D
{

    /// <summary>
    /// Each tick consumes one step of 1/TickRate seconds, and any remainder below a step carries
    /// over to the next frame. A frame 2.4 steps long runs two ticks and keeps 0.4 of a step in
    /// _accumulator, so the server's pace does not depend on the frame rate.
    /// </summary>
    public override void _Process(double delta)
    {
        // The embedded server steps at the game's clock rate, however fast frames come. While a
        // menu holds the world paused no time passes, but requests (a save, say) are still served.
        if (_server != null && WorldPaused)
            _server.Tick(0);
        else if (_server != null)
            for (_accumulator += delta; _accumulator >= 1 / WelleDex.Game.GameServer.TickRate; _accumulator -= 1 / WelleDex.Game.GameServer.TickRate)
                _server.Tick(1 / WelleDex.Game.GameServer.TickRate);
        // With no session there is nothing to follow or capture, so the camera and dispatch logic
        // below are skipped.
        if (_session == null)
            return;
        // Once attached, this branch only keeps the camera in sync, and the early return stops the
        // capture dispatch from ever running a second time.
        if (_attached && _session.Controlled is { } cam)
        {
            // The camera is re-targeted when control moves to another object id, or when the old
            // target node is gone. IsInstanceValid catches a node that was freed while the C#
            // reference to it survived.
            if (_cameraControlledId != _session.ControlledId
                || _camera.Target == null
                || !GodotObject.IsInstanceValid(_camera.Target))
            {
                _cameraControlledId = _session.ControlledId;
                _camera.Target = cam;
                _camera.Snap();
            }
            return;
        }
        // This is reached only when not yet attached or when nothing is controlled. While attached
        // with no controlled object, the camera keeps its last target until control returns.
        if (_attached || _session.Controlled == null)
            return;
        // _attached is set before dispatch, so the chosen mode starts exactly once. The async
        // routines then continue on later frames through their own awaits.
        _attached = true;
        _cameraControlledId = _session.ControlledId;
        _camera.Target = _session.Controlled;
        _camera.Snap();
        // Only the first key matched in this else-if order runs, so passing two modes starts only
        // the earlier one. The returned tasks are not awaited here. Lookups with First() for a
        // RadialMenu throw if no such Control is in the tree. Some handlers get a quit callback
        // that takes an exit code, and others quit without one. The bench count is parsed with the
        // invariant culture, so "2.5" reads the same everywhere.
        if (_args.TryGetValue("look", out var look)) Look(look);
        else if (_args.TryGetValue("capture", out var capture)) Capture(capture);
        else if (_args.TryGetValue("capture-ui", out var ui)) CaptureUi(ui);
        else if (_args.TryGetValue("capture-action-queue", out var aq)) CaptureActionQueue(aq);
        else if (_args.TryGetValue("capture-drop-freeze", out var df)) CaptureDropFreeze(df);
        else if (_args.TryGetValue("capture-hotbar-state", out var hs)) CaptureHotbarState(hs);
        else if (_args.TryGetValue("capture-classic-rest", out var rest))
            ClassicRestCapture.Run(rest, Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-quickbar", out var quickbar))
            QuickbarCapture.Run(quickbar, _session, ActionBar, Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-quickbar-radial", out var quickbarRadial))
            QuickbarRadialCapture.Run(
                quickbarRadial,
                ActionBar,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot,
                Wait,
                code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-hud", out var hud)) CaptureHud(hud);
        else if (_args.TryGetValue("capture-nwn", out var nwn)) CaptureNwn(nwn);
        else if (_args.TryGetValue("capture-nwn-nui", out var nwnNuiDir)) CaptureNwnNui(nwnNuiDir);
        else if (_args.TryGetValue("capture-nwn-camera", out var nwnCamera)) CaptureNwnCamera(nwnCamera);
        else if (_args.TryGetValue("capture-camera-timeline", out var cameraTimeline)) CaptureCameraTimeline(cameraTimeline);
        else if (_args.TryGetValue("capture-nwn-actions", out var nwnActions)) CaptureNwnActions(nwnActions);
        else if (_args.TryGetValue("capture-nwn-inventory", out var nwnInventory)) CaptureNwnInventory(nwnInventory);
        else if (_args.TryGetValue("capture-nwn-dialog", out var nwnDialog)) CaptureNwnDialog(nwnDialog);
        else if (_args.TryGetValue("capture-nwn-fx", out var nwnFx)) CaptureNwnFx(nwnFx);
        else if (_args.TryGetValue("capture-nwn-play", out var nwnPlay)) CaptureNwnPlay(nwnPlay);
        else if (_args.TryGetValue("capture-nwn-combat", out var nwnCombat)) CaptureNwnCombat(nwnCombat);
        else if (_args.TryGetValue("capture-nwn-party", out var nwnParty)) CaptureNwnParty(nwnParty);
        else if (_args.TryGetValue("capture-nwn-levelup", out var nwnLevelUp)) CaptureNwnLevelUp(nwnLevelUp);
        else if (_args.TryGetValue("capture-nwn-gui", out var nwnGui)) CaptureNwnGui(nwnGui);
        else if (_args.TryGetValue("capture-cutscene", out var cutsceneDir)) CaptureCutscene(cutsceneDir);
        else if (_args.TryGetValue("capture-world", out var mapDir)) CaptureWorld(mapDir);
        else if (_args.TryGetValue("capture-items", out var itemsDir)) CaptureItems(itemsDir);
        else if (_args.TryGetValue("capture-spells", out var spellsDir)) CaptureSpells(spellsDir);
        else if (_args.TryGetValue("capture-item-center", out var itemCenter))
            ItemCenterCapture.Run(itemCenter, _session, _camera, _interaction,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-inventory-radial", out var inventoryRadial))
            InventoryRadialCapture.Run(
                inventoryRadial,
                _session,
                _interaction,
                Inventory,
                Inventory.Radial,
                Shot,
                Wait,
                code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-small-item-radial", out var smallItemRadial))
            SmallItemRadialCapture.Run(
                smallItemRadial,
                _session,
                _camera,
                _interaction,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot,
                Wait,
                code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-ground-item", out var groundItem))
            GroundItemCapture.Run(groundItem, _session, _camera, _interaction,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-trap-radial", out var trapRadial))
            TrapRadialCapture.Run(trapRadial, _session, _camera, _interaction,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-object-radial", out var objectRadial))
            ObjectRadialCapture.Run(objectRadial, _session, _camera, _interaction,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot, Wait, code => GetTree().Quit(code));
        else if (_args.TryGetValue("capture-radial", out var radial))
            RadialCapture.Run(radial, _session, _camera,
                GetTree().Root.FindChildren("*", "Control").OfType<RadialMenu>().First(),
                Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-abilities", out var abilities))
            AbilitiesCapture.Run(abilities, _session, _camera, ActionBar,
                Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-character", out var chars))
            CaptureCharacter(chars);
        else if (_args.TryGetValue("bench", out var iters))
            Bench(double.Parse(iters, CultureInfo.InvariantCulture));
        else if (_args.TryGetValue("capture-nui", out var nuiDir))
            CaptureNui(nuiDir);
        else if (_args.TryGetValue("capture-fx", out var fxDir))
            WelleDex.Client.Views.WorldFx.FxCapture.Run(this, _session, _camera, fxDir);
        else if (_args.TryGetValue("capture-beam-lifetime", out var beamLifetimeDir))
            WelleDex.Client.Views.WorldFx.BeamLifetimeCapture.Run(this, _session, beamLifetimeDir);
        else if (_args.TryGetValue("capture-controls", out var controlsDir))
            CaptureControls(controlsDir);
        else if (_args.TryGetValue("capture-modern-map-flow", out var modernMapFlow))
            Map.CapturePins(modernMapFlow, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-classic-map-flow", out var classicMapFlow))
            ClassicMapFlowCapture.Run(classicMapFlow, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-visual", out var visualDir))
            CaptureVisual(visualDir);
        else if (_args.TryGetValue("capture-shaders", out var shadersDir))
            CaptureShaders(shadersDir);
        else if (_args.TryGetValue("capture-classic-sheets", out var classicSheetsDir))
            SheetsCapture.Run(classicSheetsDir, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-dm", out var dmDir))
            _dm.Capture(dmDir, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-style-switch", out var styleSwitchDir))
            StyleSwitchCapture.Run(styleSwitchDir, new StyleSwitchCapture.PlayerInputHandle(_input), Shot, Wait,
                () => GetTree().Quit());
        else if (_args.TryGetValue("capture-classic-hud", out var classicHudDir))
            ClassicHudCapture.Run(classicHudDir, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-classic-chat", out var classicChatDir))
            ClassicChatCapture.Run(classicChatDir, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-classic-dialogs", out var classicDialogsDir))
            ClassicDialogsCapture.Run(classicDialogsDir, _session, Shot, Wait, () => GetTree().Quit());
        else if (_args.TryGetValue("capture-classic-inventory", out var classicInventoryDir))
            ClassicInventoryScene(classicInventoryDir);
    }

    string? ScriptDir()
    {
        if (_args.TryGetValue("script-dir", out var d)) return Path.GetFullPath(d);
        return _args.ContainsKey("capture-nui")
            ? Path.GetFullPath(ProjectSettings.GlobalizePath("res://../tests/scripts"))
            : null;
    }

    /// <summary>
    /// For each script name in nui-script (comma-separated, default nui_form), this runs the script
    /// with a /script chat command and takes a shot. It then optionally plays a click sequence and
    /// shoots again with a "_clicked" suffix. When all scripts are done it quits.
    /// </summary>
    async Task CaptureNui(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        await Wait(1.5);
        // nui-click entries are separated by ';' and each has the form script=sequence. Splitting
        // stops at the first '=', so a sequence may itself contain '='. Entries with no '=' are
        // dropped, and a script named twice makes ToDictionary throw. For example,
        // "nui_form=win:ok|win:next" maps nui_form to "win:ok|win:next".
        var clicks = _args.GetValueOrDefault("nui-click", "")
            .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
        foreach (var script in _args.GetValueOrDefault("nui-script", "nui_form").Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            _session!.Send(new ChatSendMessage { Text = "/script " + script }.Write());
            await Wait(1.2);
            await Shot(dir, script);
            if (clicks.TryGetValue(script, out var sequence))
            {
                // Actions are separated by '|'. An action starting with '@' is a mouse drag such
                // as "@10,20>40,60>90,80". Every point is parsed, but only the first and last are
                // used, so that example drags from (10,20) to (90,80).
                foreach (var action in sequence.Split('|'))
                {
                    if (action.StartsWith('@'))
                    {
                        var path = action[1..].Split('>').Select(v => v.Split(',')).Select(v => new Vector2(float.Parse(v[0]), float.Parse(v[1]))).ToArray();
                        await MouseDrag(path[0], path[^1]);
                        GD.Print("[capture] mouse " + action);
                        await Wait(0.4);
                        continue;
                    }
                    // Any other action has the form window:element[:index]. An action with fewer
                    // than two parts is skipped. The index is -1 when it is missing or not an
                    // integer, so "win:list:2" calls Click("win", "list", 2). A failed click is
                    // only logged; the sequence goes on.
                    var parts = action.Split(':');
                    if (parts.Length < 2) continue;
                    var ok = Nui.Click(parts[0], parts[1], parts.Length > 2 && int.TryParse(parts[2], out var k) ? k : -1);
                    GD.Print("[capture] click " + action + ": " + (ok ? "ok" : "not found"));
                    await Wait(0.4);
                }
                await Wait(0.6);
                await Shot(dir, script + "_clicked");
            }
            // All NUI windows are closed between scripts, so the next script's first shot shows
            // only its own window.
            Nui.CloseAll();
            await Wait(0.3);
        }
        GetTree().Quit();
    }

    /// <summary>
    /// Walks the HUD through a fixed timed sequence: idle, object highlight, highlight after two
    /// goblins spawn, target selection, buffed combat and death. Each stage is saved as a numbered
    /// shot. The cursor sheet is saved only if a Cursors child exists.
    /// </summary>
    async Task CaptureHud(string dir)
    {
        Directory.CreateDirectory(dir);
        _camera.Distance = 9;
        await Wait(4.5);
        await Shot(dir, "30_hud");
        GetChildren().OfType<Cursors>().FirstOrDefault()?.SaveSheet(Path.Combine(dir, "cursors.png"));
        // The highlight action is pressed only around the shot and released right after, so later
        // shots are taken without highlighting.
        Godot.Input.ActionPress("highlight_objects");
        await Wait(0.5);
        await Shot(dir, "30b_highlight_all");
        Godot.Input.ActionRelease("highlight_objects");
        _session!.Send(new ChatSendMessage { Text = "/spawn nw_goblina" }.Write());
        _session.Send(new ChatSendMessage { Text = "/spawn nw_goblina 4" }.Write());
        await Wait(2.0);
        Godot.Input.ActionPress("highlight_objects");
        await Wait(0.5);
        await Shot(dir, "30c_highlight_reactions");
        Godot.Input.ActionRelease("highlight_objects");
        var me = _session.Controlled!;
        // The target is the creature nearest to the controlled object by straight-line distance,
        // excluding that object itself. If no other creature exists, the target shot is skipped.
        var goblin = _session.Objects.Values.Where(v => v.Kind == ObjectKind.Creature && v != me)
            .OrderBy(v => v.GlobalPosition.DistanceTo(me.GlobalPosition)).FirstOrDefault();
        if (goblin != null)
        {
            _hudState.Select(goblin.ObjectId);
            await Wait(1.0);
            await Shot(dir, "31_target");
        }
        _session.Send(new ChatSendMessage { Text = "/effect haste" }.Write());
        _session.Send(new ChatSendMessage { Text = "/effect ac_increase" }.Write());
        _session.Send(new ChatSendMessage { Text = "/attack" }.Write());
        await Wait(3.2);
        await Shot(dir, "32_combat");
        await Wait(2.0);
        await Shot(dir, "33_combat2");
        _session.Send(new ChatSendMessage { Text = "/kill" }.Write());
        await Wait(5.0);
        await Shot(dir, "34_death");
        GetTree().Quit();
    }

    /// <summary>
    /// Visits each panel in turn. Each one is opened, given time to settle, shot, and closed before
    /// the next, so no two panels overlap in a screenshot.
    /// </summary>
    async Task CaptureUi(string dir)
    {
        Directory.CreateDirectory(dir);
        await Wait(1.5);
        Inventory.Toggle();
        await Wait(1.0);
        await Shot(dir, "11_inventory");
        // An optional store argument is appended to the /store command; without it the command is
        // sent bare.
        _session!.Send(new ChatSendMessage { Text = "/store" + (_args.TryGetValue("store", out var st) ? " " + st : "") }.Write());
        await Wait(1.5);
        await Shot(dir, "12_store");
        Store.Close();
        Inventory.Close();
        Character.Toggle();
        await Wait(1.0);
        await Shot(dir, "13_character");
        Character.Close();
        _session.Send(new ChatSendMessage { Text = "/journal" }.Write());
        await Wait(0.5);
        Journal.Toggle();
        await Wait(1.0);
        await Shot(dir, "14_journal");
        Journal.Close();
        // The character walks along +Y for 2.5 seconds, then a zero direction is sent to end the
        // walk before the map shot.
        _session.Send(new MoveInputMessage { Direction = new Vector3(0, 1, 0) }.Write());
        await Wait(2.5);
        _session.Send(new MoveInputMessage { Direction = Vector3.Zero }.Write());
        Map.Toggle();
        await Wait(1.2);
        await Shot(dir, "15_map");
        Map.Close();
        // The examine target is the item in equipped slot 4, or else the first carried item. When
        // there is neither, the shot is skipped, but Examine.Close is still called.
        var carried = Inventory.Equipped.GetValueOrDefault(4) ?? Inventory.Carried.FirstOrDefault();
        if (carried != null)
        {
            Examine.Examine(carried.Id);
            await Wait(1.0);
            await Shot(dir, "16_examine");
        }
        Examine.Close();
        _session.Send(new ChatSendMessage { Text = "/loot" }.Write());
        await Wait(2.0);
        await Shot(dir, "16b_loot");
        // Effects are applied just before /kill, and again after it for the 18_effects shot, which
        // shows the effect display after the death shot.
        _session.Send(new ChatSendMessage { Text = "/effect haste" }.Write());
        _session.Send(new ChatSendMessage { Text = "/effect ac_increase" }.Write());
        await Wait(0.5);
        _session.Send(new ChatSendMessage { Text = "/kill" }.Write());
        await Wait(2.5);
        await Shot(dir, "17_death");
        _session.Send(new ChatSendMessage { Text = "/effect haste" }.Write());
        _session.Send(new ChatSendMessage { Text = "/effect ac_increase" }.Write());
        _session.Send(new ChatSendMessage { Text = "/effect ability_increase" }.Write());
        await Wait(1.0);
        await Shot(dir, "18_effects");
        GetTree().Quit();
    }

    /// <summary>
    /// Captures world features in order: minimap after a short walk, journal on both tabs, map
    /// before and after /explore, then a conversation with the nearest creature, with hover and
    /// reply shots. Quits at the end.
    /// </summary>
    async Task CaptureWorld(string dir)
    {
        Directory.CreateDirectory(dir);
        await Wait(1.5);
        _session!.Send(new MoveInputMessage { Direction = new Vector3(0, 1, 0) }.Write());
        await Wait(2.0);
        _session.Send(new MoveInputMessage { Direction = Vector3.Zero }.Write());
        await Wait(1.0);
        await Shot(dir, "w1_minimap");
        _session.Send(new ChatSendMessage { Text = "/journal demo" }.Write());
        await Wait(0.6);
        Journal.Toggle();
        await Wait(1.0);
        await Shot(dir, "w2_journal");
        Journal.SetTab(false);
        await Wait(0.4);
        await Shot(dir, "w2b_journal_active");
        Journal.Close();
        Map.Toggle();
        await Wait(1.2);
        await Shot(dir, "w3_map");
        Map.Close();
        // The map is shown a second time after /explore, so w3 and w3b can be compared.
        _session.Send(new ChatSendMessage { Text = "/explore" }.Write());
        await Wait(0.5);
        Map.Toggle();
        await Wait(1.2);
        await Shot(dir, "w3b_map_explored");
        Map.Close();
        var me = _session.Controlled!;
        var goblin = _session.Objects.Values.Where(v => v.Kind == ObjectKind.Creature && v != me)
            .OrderBy(v => v.GlobalPosition.DistanceTo(me.GlobalPosition)).FirstOrDefault();
        if (goblin != null)
        {
            _session.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = goblin.ObjectId }.Write());
            await Wait(6.0);
            // The dialog panel is searched for after a 6-second wait. If it or a reply position is
            // missing, the null checks skip the hover step, but the shots are still taken.
            var dialog = GetTree().Root.FindChildren("*", "Control").OfType<DialogPanel>().FirstOrDefault();
            if (dialog?.ReplyPosition(0) is { } r1)
                Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = r1, GlobalPosition = r1 });
            await Wait(0.4);
            await Shot(dir, "w4_dialog");
            // Injects a press of the 1 key; no release event is sent.
            Godot.Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = Key.Key1, Pressed = true });
            await Wait(2.5);
            await Shot(dir, "w5_dialog_next");
            if (dialog?.ReplyPosition(1) is { } r2)
            {
                // WarpMouse moves the real pointer, and the injected motion event makes the GUI
                // update hover. The path of the hovered control is printed so the hover can be
                // checked against the w6 shot.
                Godot.Input.WarpMouse(r2);
                Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = r2, GlobalPosition = r2 });
                await Wait(0.4);
                GD.Print($"[capture] hovered: {GetViewport().GuiGetHoveredControl()?.GetPath()}");
                await Shot(dir, "w6_dialog_hover");
            }
        }
        GetTree().Quit();
    }

    /// <summary>
    /// Shoots the spellbook, then casts the spell id from the spell argument (default "58") at the
    /// nearest target with the camera pulled in to 6. Shots at about 0.8, 2.2 and 3.2 seconds after
    /// sending catch successive stages of the cast.
    /// </summary>
    async Task CaptureSpells(string dir)
    {
        Directory.CreateDirectory(dir);
        await Wait(1.5);
        Spellbook.Toggle();
        await Wait(1.0);
        await Shot(dir, "20_spellbook");
        Spellbook.Close();
        _camera.Distance = 6;
        _session!.Send(new ChatSendMessage { Text = "/cast " + _args.GetValueOrDefault("spell", "58") + " nearest" }.Write());
        await Wait(0.8);
        await Shot(dir, "21_conjure");
        await Wait(1.4);
        await Shot(dir, "22_cast");
        await Wait(1.0);
        await Shot(dir, "23_after");
        GetTree().Quit();
    }

    /// <summary>
    /// Shoots the character select panel, calls Play on it, shoots again four seconds later, then
    /// quits.
    /// </summary>
    async Task CaptureSelect(string dir, CharacterSelectPanel select)
    {
        Directory.CreateDirectory(dir);
        await Wait(2.5);
        await Shot(dir, "00_select");
        select.Play();
        await Wait(4.0);
        await Shot(dir, "01_entered");
        GetTree().Quit();
    }
}
