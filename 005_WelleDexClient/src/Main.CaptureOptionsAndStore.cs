/*
 * Scripted capture runs for the client: each Capture method drives the live UI and game session
 * through one scenario, saves screenshots with Shot into the given directory, and ends the program
 * through GetTree().Quit with an exit code. They share Main's session, server, menu,
 * loading-screen and camera fields. They pace themselves with Wait because UI and world changes
 * land over later frames. Four of the five runs record named checks and write them as JSON after a
 * catch or in a finally, so a report is still written when a step throws. Exit code 1 marks a
 * failed run.
 */
using System.Text.Json;
using Godot;
using WelleDex.Client.UI;
using WelleDex.Client.UI.FrontEnd;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Walks character creation step by step, taking a screenshot at most steps, then finishes the
    /// character and waits for the world to hand over control.
    /// </summary>
    async Task CaptureNwnChargen(string dir)
    {
        Directory.CreateDirectory(dir);
        // The class id comes from the "chargen-class" argument; a missing or unparseable value
        // falls back to 4.
        int cls = int.TryParse(_args.GetValueOrDefault("chargen-class"), out int rc) ? rc : 4;
        CharacterSelectPanel? select = null;
        // Polls for a visible character select panel for up to 300 × 0.1 s = 30 s. If it never
        // shows, select may still hold an invisible panel and the run goes on.
        for (int i = 0; i < 300; ++i)
        {
            if ((select = Find<CharacterSelectPanel>()) is { Visible: true }) break;
            await Wait(0.1);
        }
        await Wait(2);
        await Shot(dir, "00_characters");
        var gen = Find<WelleDex.Client.UI.CharGen.CharGenWindow>();
        // Both windows are needed to drive creation; without either, the run exits with code 1
        // before any creation step.
        if (gen == null || select == null) { GetTree().Quit(1); return; }
        // The select panel is hidden before requesting a new character so it does not cover the
        // creation window in later shots.
        select.Visible = false; select.NewCharacterRequested?.Invoke();
        await Wait(2);

        // Gender is set before leaving the first step; each later GoTo follows the creation order,
        // so choices made earlier are in place when later steps read them.
        gen.SetGender(0); gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Race);
        gen.SetRace(6);
        await Wait(0.5); await Shot(dir, "01_race");

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Portrait);
        // Portraits fill in after the step opens, so this polls for up to 5 s; with none loaded,
        // no portrait is chosen and the shot shows the empty list.
        for (int i = 0; i < 50 && gen.Portraits.Count == 0; ++i) await Wait(0.1);
        if (gen.Portraits.Count > 0) gen.SetPortrait(gen.Portraits[0].Id);
        await Wait(0.5); await Shot(dir, "02_portrait");

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Class);
        gen.SetClass(cls); await Wait(0.6); await Shot(dir, "03_class");

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Alignment);
        // Both alignment axes are set to 50.
        gen.SetAlignment(50, 50);

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Abilities);
        gen.RecommendAbilities(); await Wait(0.8); await Shot(dir, "04_abilities");

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Package);
        // Recommending the package with "all" fills skills and feats, so the next two steps are
        // only visited and photographed.
        gen.Recommend("all"); await Wait(1.2);
        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Skills);
        await Wait(0.8); await Shot(dir, "05_skills");
        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Feats);
        await Wait(0.8); await Shot(dir, "06_feats");

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Details);
        // The second name carries the current time as HHmmss.
        gen.SetName("Bridget", $"Probe{DateTime.Now:HHmmss}");
        await Wait(0.4);

        gen.GoTo(WelleDex.Client.UI.CharGen.CharGenWindow.Step.Finish);
        await Wait(1); await Shot(dir, "07_finish");

        gen.Finish();
        // Waits up to 30 s for the session to get a controlled creature, then 3 s more for the
        // scene to settle before the last shot.
        for (int i = 0; i < 300 && _session!.Controlled == null; ++i) await Wait(0.1);
        await Wait(3);
        await Shot(dir, "08_entered");

        // Logs whether the creation window was still visible; the exit code is 0 either way.
        GD.Print($"[nwn-chargen] {(gen.Visible ? "creation window still open" : "created")}; controlling {_session!.ControlledId}");
        GetTree().Quit(0);
    }

    /// <summary>
    /// Opens the options menu on its gameplay page and takes one screenshot, named after whichever
    /// interface style is active.
    /// </summary>
    async Task CaptureOptionsGameplay(string dir)
    {
        Directory.CreateDirectory(dir);
        await Wait(3);
        _menu!.Open("options");
        var del = FindOptions(_menu);
        del.Show(OptionsView.Page.Gameplay);
        await Wait(0.6);
        await Shot(dir, Settings.Current.Interface.Classic ? "classic_gameplay" : "modern_gameplay");
        GetTree().Quit(0);
    }

    /// <summary>
    /// Switches the interface style through the options menu and back, checking that Preview keeps
    /// the options open, Discard reverts, and Apply followed by Close rebuilds the menu.
    /// </summary>
    async Task CaptureOpenOptionsSwitch(string dir)
    {
        Directory.CreateDirectory(dir);
        var readings = new List<object>();
        bool passed = true;
        // Check records each named result and folds it into passed, so one false result fails the
        // whole run.
        void Check(string name, bool result)
        {
            readings.Add(new { name, result });
            passed &= result;
            GD.Print($"[options-switch] {name}={result}");
        }
        try
        {
            await Wait(3);
            // Two passes: the first switches away from the current style and the closing step
            // flips the setting, so the second pass starts in the other style and switches back.
            for (int direction = 0; direction < 2; ++direction)
            {
                // _menu is read again on each pass because closing after Apply replaces it with a
                // rebuilt menu.
                var menu = _menu!;
                bool classic = Settings.Current.Interface.Classic;
                string prefix = classic ? "classic_to_modern" : "modern_to_classic";
                menu.Open("options");
                var view = FindOptions(menu);
                view.Show(OptionsView.Page.Interface);
                await Wait(0.4);
                // Records how many OptionsView nodes sit under the menu as a reading only; it does
                // not affect passed.
                readings.Add(new { check = prefix + ".native_filter_count", count = menu.FindChildren("*", "OptionsView", true, false).Count });
                var preview = view.PreviewButton!;
                preview.EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(0.6);
                // Preview must leave the same menu and options view alive and visible; a rebuilt
                // menu would fail ReferenceEquals.
                bool kept = GodotObject.IsInstanceValid(menu) && ReferenceEquals(_menu, menu) && GodotObject.IsInstanceValid(view) && view.IsVisibleInTree();
                Check(prefix + ".preview_keeps_options", kept);
                await Shot(dir, prefix + "_preview");
                // If the view was torn down, the remaining steps would touch freed nodes, so the
                // pass stops here.
                if (!kept) break;
                Check(prefix + ".preview_changed", Settings.Current.Interface.Classic != classic);
                view.RequestClose();
                await Wait(0.3);
                await Shot(dir, prefix + "_confirmation");
                Node root = GetTree().Root;
                // Finds the visible Discard button of the confirmation that closing with a
                // previewed change raises; First throws if none is shown, which the catch reports.
                var discard = root.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text == "Discard" && b.IsVisibleInTree());
                discard.EmitSignal(BaseButton.SignalName.Pressed); await Wait(0.8);
                // After Discard, the menu must be the same instance and the style must be back to
                // what it was before Preview.
                Check(prefix + ".discard_keeps_menu", ReferenceEquals(_menu, menu) && Settings.Current.Interface.Classic == classic);

                menu.Open("options");
                view = FindOptions(menu);
                view.Show(OptionsView.Page.Interface);
                await Wait(0.3);
                preview = view.PreviewButton!;
                preview.EmitSignal(BaseButton.SignalName.Pressed);
                // Previews and applies at once; the view must stay open until it is asked to
                // close.
                view.Apply();
                await Wait(0.4);
                kept = GodotObject.IsInstanceValid(menu) && ReferenceEquals(_menu, menu) && GodotObject.IsInstanceValid(view) && view.IsVisibleInTree();
                Check(prefix + ".apply_keeps_options_until_closed", kept);
                if (!kept) break;
                view.RequestClose();
                await Wait(1.5);
                // Closing after Apply must both replace _menu and keep the switched style.
                Check(prefix + ".close_rebuilds_menu", !ReferenceEquals(_menu, menu) && Settings.Current.Interface.Classic != classic);
                await Shot(dir, prefix + "_closed");
            }
        }
        catch (Exception ex)
        {
            // An exception adds a failing capture_completed entry, which also sets passed to
            // false.
            Check("capture_completed", false);
            GD.PushError(ex.ToString());
        }
        // The report holds the overall result and every reading in order.
        File.WriteAllText(Path.Combine(dir, "options-switch.json"), JsonSerializer.Serialize(new { passed, readings }, new JsonSerializerOptions { WriteIndented = true }));
        GetTree().Quit(passed ? 0 : 1);
    }

    /// <summary>
    /// Checks that entering an area suspends the player and presentation while it loads, shows the
    /// loading bar at three fill levels, and tests radial-menu opening and selection on the player,
    /// a door and the ground.
    /// </summary>
    async Task CapturePrologue(string dir)
    {
        Directory.CreateDirectory(dir);
        var checks = new List<object>();
        bool passed = false;
        // Forwards to the instance Check overload with this run's list.
        void Check(string name, bool ok) => this.Check(checks, name, ok);
        async Task WaitUntil(Func<bool> ready)
        {
            // Polls every 0.1 s for at most a minute; the checks that follow judge the outcome.
            for (int i = 0; i < 600 && !ready(); i++) await Wait(0.1);
        }
        // Sets the pointer override as well as feeding a motion event, so the interaction layer
        // sees the position at once.
        void Move(Vector2 at)
        {
            _interaction.PointerOverride = at;
            Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        }
        static void Press(Vector2 at, MouseButton button, bool down)
        {
            var e = new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = down };
            Godot.Input.ParseInputEvent(e);
        }
        try
        {
            // Starts only once a creature is controlled and neither the presentation nor the
            // loading screen is busy.
            await WaitUntil(() => _session!.Controlled != null && !_session.PresentationLoading && !_loading!.Showing);
            var pc = _server!.World.Get<WelleDex.Game.Objects.Creature>(_session!.ControlledId)!;
            var session = pc.Player!;
            var area = pc.Area!;
            // Exercise GameServer's synchronous load boundary through a real transition.
            _server.EnterArea(session, area, pc.Position, pc.Facing);
            await Wait(0.1);
            // Wait(0.1) lets the transition begin; during loading, the player must report loading
            // and the creature must have no area.
            Check("loading excludes player from world", session.IsAreaLoading && pc.Area == null);
            Check("loading suspends presentation", _session.PresentationLoading && _session.Space.ProcessMode == Godot.Node.ProcessModeEnum.Disabled);
            Check("loading has no area audio", !Descendants<AudioStreamPlayer>(_session!).Any(p => p.Playing)
                && !Descendants<AudioStreamPlayer3D>(_session!).Any(p => p.Playing));
            await Shot(dir, "a_loading");
            // Loading ends when the creature is placed back into an area.
            await WaitUntil(() => pc.Area != null);
            Check("ready resumes scene", _session.Space.ProcessMode == Godot.Node.ProcessModeEnum.Inherit && !session.IsAreaLoading);

            // Presents the loading screen at 0, 0.5 and 1 progress; (int)(progress * 100) names
            // the shots bar_0, bar_50 and bar_100.
            foreach (float progress in new[] { 0f, 0.5f, 1f })
            {
                _loading!.Present(_session.ModuleName, area.Name.FirstString, _session.Content, _session.Area!.Info.LoadScreen, area.Tileset, false, "Loading test");
                _loading.SetStatus("Loading test", progress);
                await Wait(0.8);
                await Shot(dir, $"bar_{(int)(progress * 100)}");
                _loading.Finish();
                await Wait(0.7);
            }

            // Single throws unless exactly one radial menu exists under Main; the catch then saves
            // a failed shot.
            var radial = Descendants<RadialMenu>(this).Single();
            // Aims one unit above the controlled creature's origin, projected to screen
            // coordinates.
            Vector2 point = _camera!.UnprojectPosition(_session.Controlled!.GlobalPosition + Vector3.Up);
            Move(point);
            Press(point, MouseButton.Right, true);
            await Wait(0.2);
            Check("world radial opens on right down", radial.IsOpen);
            // Releasing the button that opened the ring must not count as a choice.
            Press(point, MouseButton.Right, false);
            await Wait(0.1);
            Check("opening release keeps radial open", radial.IsOpen);
            radial.Close();

            // Second way to select: hold right, move onto the Character Sheet wedge, and release
            // there.
            Move(point);
            Press(point, MouseButton.Right, true);
            await Wait(0.1);
            Vector2 choice = radial.WedgePoint("Character Sheet")!.Value;
            Move(choice); await Wait(0.1);
            Press(choice, MouseButton.Right, false); await Wait(0.2);
            Check("held right release selects", !radial.IsOpen);
            await Shot(dir, "b_held_selection");
            // A window left open is topmost afterwards and takes the next press
            WindowStack.CloseAll();
            foreach (var w in Descendants<WelleDex.Client.UI.Classic.ClassicWindow>(this).Where(w => w.IsOpen).ToArray()) w.Close();
            await Wait(0.2);
            // Third way to select: right press and release open the ring, then a left click on a
            // wedge picks it.
            Move(point);
            Press(point, MouseButton.Right, true);
            await Wait(0.1);
            Press(point, MouseButton.Right, false);
            await Wait(0.1);
            choice = radial.WedgePoint("Character Sheet")!.Value;
            Move(choice);
            Press(choice, MouseButton.Left, true);
            Press(choice, MouseButton.Left, false);
            await Wait(0.2);
            Check("left click selects after right release", !radial.IsOpen);
            WindowStack.CloseAll();
            foreach (var w in Descendants<WelleDex.Client.UI.Classic.ClassicWindow>(this).Where(w => w.IsOpen).ToArray()) w.Close();
            await Wait(0.2);

            // Single requires exactly one door among the session's objects.
            var door = _session.Objects.Values.Single(v => v.Kind == Net.ObjectKind.Door);
            point = _camera.UnprojectPosition(door.GlobalPosition + Vector3.Up * 1.2f);
            Move(point);
            Press(point, MouseButton.Right, true);
            await Wait(0.2);
            Check("door radial opens while held", radial.IsOpen && ReferenceEquals(radial.Target, door));
            choice = radial.WedgePoint("Examine")!.Value;
            Move(choice);
            Press(choice, MouseButton.Right, false);
            await Wait(0.2);
            Check("door held release selects", !radial.IsOpen);
            WindowStack.CloseAll();
            foreach (var w in Descendants<WelleDex.Client.UI.Classic.ClassicWindow>(this).Where(w => w.IsOpen).ToArray()) w.Close();
            await Wait(0.2);

            // A point 2 units off on x and z from the creature is meant to hit bare ground, so the
            // ring must have no target and must offer Move To.
            point = _camera.UnprojectPosition(_session.Controlled.GlobalPosition + new Vector3(2, 0, 2));
            Move(point);
            Press(point, MouseButton.Right, true);
            await Wait(0.2);
            Check("ground radial opens while held", radial.IsOpen && radial.Target == null
                && radial.WedgePoint("Move To") != null);
            choice = radial.WedgePoint("Move To")!.Value;
            Move(choice);
            Press(choice, MouseButton.Right, false);
            await Wait(0.2);
            Check("ground held release selects", !radial.IsOpen);

            // Reached only if no step threw; failed checks are recorded in the list but do not
            // clear passed.
            passed = true;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[prologue] " + ex);
            await Shot(dir, "failed");
        }
        finally
        {
            // Runs even after an exception, so the checks gathered up to the failure are still
            // written.
            File.WriteAllText(Path.Combine(dir, "checks.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }

    /// <summary>
    /// Places a store beside the player, gives the player items, and checks that shift-clicking
    /// items in the pack sells them at once.
    /// </summary>
    async Task CaptureQuickSell(string dir)
    {
        var checks = new List<object>();
        bool passed = false;
        void Check(string name, bool ok) => this.Check(checks, name, ok);
        try
        {
            await Wait(3);
            var world = _server!.World;
            var pc = world.Get<WelleDex.Game.Objects.Creature>(_session!.ControlledId)!;
            // The store is built from a template read by resource name and type number,
            // registered, then placed at the player's position in the player's area.
            var store = new WelleDex.Game.Objects.Store { Template = world.Resources.ReadGff("nw_storgenral001", 2051) };
            world.Register(store);
            world.AddToArea(store, pc.Area!, pc.Position, 0, false, true);
            // Three potions and one other item are created in the player's pack before the store
            // opens.
            world.Inventory.CreateOn("nw_it_mpotion001", pc, 3, "");
            world.Inventory.CreateOn("nw_wswdg001", pc, 1, "");
            world.Inventory.OpenStore(store, pc, 0, 0);
            await Wait(1.5);

            // The null-forgiving ! assumes the classic inventory opened with the store; otherwise
            // this throws and the run fails.
            var items = WelleDex.Client.UI.Classic.ClassicInventory.Current!;
            // Shift-clicks the carried entry in the pack and reports whether it left the pack.
            async Task<bool> SellByShift(WelleDex.Client.UI.ItemEntry item)
            {
                // Presses at the centre of the entry's grid cell, with Shift held on both the
                // press and the release.
                var at = items.Inventory.Grid.ScreenCentreOf(item);
                Mouse(new InputEventMouseMotion { Position = at, GlobalPosition = at });
                Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, ShiftPressed = true,
                    Position = at, GlobalPosition = at, ButtonMask = MouseButtonMask.Left });
                Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, ShiftPressed = true,
                    Position = at, GlobalPosition = at });
                await Wait(1.2);
                // Sold means no carried entry still has this item's id.
                return !items.Data.Carried.Any(i => i.Id == item.Id);
            }
            Check("store and inventory open", items.Store.Visible && items.Inventory.IsOpen);
            var potion = items.Data.Carried.First(i => i.BaseItem == 49);
            int gold = pc.Gold;
            bool sold = await SellByShift(potion);
            // A sale must raise gold and must not open the confirm dialog.
            Check("shift-click sells a single item at once", sold && pc.Gold > gold && !items.Confirm.IsOpen);
            await Shot(dir, "a_sold_single");

            var dagger = items.Data.Carried.First(i => i.BaseItem == 22);
            gold = pc.Gold;
            sold = await SellByShift(dagger);
            // Neither the confirm dialog nor the split dialog may open.
            Check("shift-click sells a whole stack instead of splitting it",
                sold && pc.Gold > gold && !items.Confirm.IsOpen && !items.Split.IsOpen);
            await Shot(dir, "b_sold_stack");
            passed = true;
        }
        catch (Exception ex)
        {
            GD.PrintErr(ex);
        }
        finally
        {
            File.WriteAllText(Path.Combine(dir, "quick-sell.json"), JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }

    /// <summary>
    /// Checks the radial ring shown on pack items and shop wares while a store is open: wedge
    /// layout by position, selling a sword, the stack ring, and buying a ware. It handles both the
    /// classic and the other inventory layout.
    /// </summary>
    async Task CaptureStoreRadial(string dir)
    {
        var checks = new List<object>();
        bool passed = false;
        void Check(string name, bool ok) => this.Check(checks, name, ok);
        try
        {
            await Wait(3);
            var world = _server!.World;
            var pc = world.Get<WelleDex.Game.Objects.Creature>(_session!.ControlledId)!;
            var store = new WelleDex.Game.Objects.Store { Template = world.Resources.ReadGff("nw_storgenral001", 2051) };
            world.Register(store);
            world.AddToArea(store, pc.Area!, pc.Position, 0, false, true);
            world.Inventory.CreateOn("nw_wswls001", pc, 1, "");      // long sword
            world.Inventory.CreateOn("nw_it_mpotion001", pc, 3, "");
            // 5000 gold is set so the later purchase can be afforded.
            pc.Gold = 5000;
            world.Inventory.OpenStore(store, pc, 0, 0);
            await Wait(1.5);

            _session.Request("inventory");
            await Wait(0.5);
            var radial = Inventory!.Radial;
            var items = WelleDex.Client.UI.Classic.ClassicInventory.Current;
            // items is null when the classic inventory is not in use; the check then falls back to
            // the separate Store window.
            Check("store open", items != null ? items.Store.Visible && items.Inventory.IsOpen : Store!.Visible);
            // Where an entry is shown in the pack, in whichever layout is open.
            Vector2 RowScreenPoint(WelleDex.Client.UI.ItemEntry entry) => items != null
                ? items.Inventory.Grid.ScreenCentreOf(entry)
                : Inventory.FindChildren("*", "Control", true, false).OfType<Control>()
                    .First(c => c.IsVisibleInTree() && (c is WelleDex.Client.UI.Kit.ItemSlot s ? s.Item : (c as WelleDex.Client.UI.Kit.ItemRow)?.Item)?.Id == entry.Id)
                    .GetGlobalRect().GetCenter();
            async Task OpenRadialOn(WelleDex.Client.UI.ItemEntry entry, Vector2 at)
            {
                // A right press and release in place open the ring; it then waits 0.6 s and logs
                // whether it opened.
                MouseAt(at);
                RightButton(at, true);
                RightButton(at, false);
                await Wait(0.6);
                GD.Print($"[store-radial] ring on {entry.Name}: open={radial.IsOpen}");
            }
            // The ring clockwise from north; a hidden wedge reads as "".
            string[] RingLabels() => radial.Shown.Select(e => e.Hidden ? "" : e.Label).ToArray();
            async Task ChooseLabel(string label)
            {
                radial.Choose(label);
                await Wait(0.4);
            }
            async Task CloseRadial()
            {
                radial.Close();
                await Wait(0.3);
            }

            var sword = Inventory.Carried.First(i => i.BaseItem == 1);
            await OpenRadialOn(sword, RowScreenPoint(sword));
            string[] ring = RingLabels();
            GD.Print("[store-radial] sword ring: " + string.Join(" | ", ring));
            Check("sword: Examine N, Cast Spell NE, Sell E, Drop S, nothing W",
                ring[0] == "Examine" && ring[1] == "Cast Spell" && ring[2] == "Sell"
                && ring[4] == "Drop" && ring[6] == "" && !ring.Contains("Equip"));
            await Shot(dir, "a_sword_ring");

            // Sell goes the hard way: the confirm window, then the shop prices it
            int gold = pc.Gold;
            await ChooseLabel("Sell");
            // Only the classic layout shows a confirm here; in the other layout asked counts as
            // true.
            bool asked = items == null || items.Confirm.IsOpen;
            await Shot(dir, "b_sell_confirm");
            // PressEnter accepts the confirm window.
            if (items != null) PressEnter();
            await Wait(1.2);
            // The sword counts as sold if it no longer exists or is no longer owned by the player.
            bool gone = world.Get<WelleDex.Game.Objects.Item>(sword.Id) == null || !ReferenceEquals(world.Inventory.Owner(world.Get<WelleDex.Game.Objects.Item>(sword.Id)!), pc);
            Check("ring Sell sells the sword", asked && gone);
            Check("and pays for it", pc.Gold > gold);

            // Stack: Sell, Split, Use beside it
            _session.Request("inventory");
            await Wait(0.5);
            // First carried entry with a stack above 1, which the three potions provide.
            var stk = Inventory.Carried.First(i => i.Stack > 1);
            await OpenRadialOn(stk, RowScreenPoint(stk));
            ring = RingLabels();
            GD.Print("[store-radial] stack ring: " + string.Join(" | ", ring));
            Check("stack: Sell E, Split W, its power SE",
                ring[2] == "Sell" && ring[6] == "Split" && ring[3].StartsWith("Use"));
            await Shot(dir, "c_stack_ring");

            // A ware: its price belongs to the shop, and Examine still leads
            await CloseRadial();
            Check("ring closed", !radial.IsOpen);
            Vector2 wareAt;
            WelleDex.Client.UI.ItemEntry ware;
            if (items != null)
            {
                var grid = items.Store.Grid;
                // Takes the first ware whose cell centre lies inside the grid's visible rectangle,
                // so an entry scrolled out of view is skipped.
                ware = grid.Items.First(i => grid.GetGlobalRect().HasPoint(grid.ScreenCentreOf(i)));
                wareAt = grid.ScreenCentreOf(ware);
            }
            else
            {
                // In the other layout a ware is the first visible slot or row in the store whose
                // item is not carried and has a price above 0.
                var carried = Inventory.Carried.Select(i => i.Id).ToHashSet();
                (Control c, WelleDex.Client.UI.ItemEntry e) = Store!.FindChildren("*", "Control", true, false)
                    .OfType<Control>()
                    .Select(c => (Control: c, Item: c is WelleDex.Client.UI.Kit.ItemSlot s ? s.Item : (c as WelleDex.Client.UI.Kit.ItemRow)?.Item))
                    .First(x => x.Item != null && x.Control.IsVisibleInTree() && !carried.Contains(x.Item!.Id) && x.Item.Price > 0)!;
                ware = e;
                wareAt = c.GetGlobalRect().GetCenter();
            }
            await OpenRadialOn(ware, wareAt);
            ring = RingLabels();
            GD.Print("[store-radial] ware ring: " + string.Join(" | ", ring));
            Check("ware: Examine N, Buy E, nothing else",
                ring[0] == "Examine" && ring[2] == "Buy" && ring.Count(x => x.Length > 0) == 2);
            await Shot(dir, "d_ware_ring");

            int before = pc.Gold;
            await ChooseLabel("Buy");
            if (items != null)
            {
                // In the classic layout a confirm must open before the purchase; Enter accepts it.
                Check("ring Buy asks first", items.Confirm.IsOpen);
                PressEnter();
            }
            await Wait(1.2);
            // The purchase is judged only by gold going down.
            Check("ring Buy buys the ware", pc.Gold < before);
            passed = true;
        }
        catch (Exception ex)
        {
            GD.PrintErr(ex);
            await Shot(dir, "failed");
        }
        finally
        {
            // Only the checks list is serialized; the overall result is carried by the exit code.
            File.WriteAllText(Path.Combine(dir, "store-radial.json"), JsonSerializer.Serialize(checks, new JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }
}
