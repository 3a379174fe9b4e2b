/*
 * Scripted capture runs that drive the live client and then quit with an exit code. The inventory
 * run builds a fixture in the server world and feeds synthetic mouse input to the classic or the
 * modern inventory grids. It records named checks and click snapshots, and writes them to a JSON
 * file whatever happens. The multiplayer trace adds a tracing node and can answer the character
 * list automatically. The two camera runs log the camera's direction, pitch, distance and target
 * next to screenshots: one is driven by chat steps, the other by a fixed timer. All four share
 * _session, _camera and _args with the rest of Main, as well as the helpers Wait, Shot, Button,
 * MovePushed and Mouse.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// A failed Check only records ok=false and never throws. So passed means the script reached
    /// its end without an exception, and the individual results live in checks. The exit code in
    /// finally follows passed alone.
    /// </summary>
    async Task CaptureInventoryPlacement(string dir)
    {
        var checks = new List<object>();
        var clickTrace = new List<object>();
        bool passed = false;
        // The setting is forced to false below, so the user's value is saved here and put back in
        // finally, even when a step throws.
        bool oldView = InventorySettings.ModernView;
        try
        {
            void Check(string name, bool ok) => checks.Add(new { name, ok });
            await Wait(3.0);
            var world = _server.World;
            var pc = world.Get<Creature>(_session.ControlledId);
            // Empties the player's inventory through a snapshot list, so only the items created
            // below are present. The footprint and placement checks rely on that.
            foreach (var e in pc.Inventory.ToList())
                world.Destroy(e);
            var chest = new Placeable { HasInventory = true, Useable = true, CurrentHitPoints = 50, HitPoints = 50 };
            // The chest goes one unit along X from the player and has an inventory, so
            // ContainerService can show it as a loot grid.
            world.AddToArea(chest, pc.Area, pc.Position + System.Numerics.Vector3.UnitX, 0, false, true);
            var shield = world.Inventory.CreateOn("nw_ashsw001", pc, 1, "placement_shield");
            var club = world.Inventory.CreateOn("nw_wblcl001", pc, 1, "placement_club");
            // classic is read once. Every later branch picks the classic or the modern grids by
            // whether it was null.
            var classic = ClassicInventory.Current;
            InventorySettings.ModernView = false;
            if (classic != null) classic.Inventory.Open(); else Inventory.Toggle();
            // Asks the server for a fresh inventory, so the client's Carried entries, which Cell
            // reads, include the two new items.
            _session.Request("inventory", null);
            await Wait(0.6);
            await Shot(dir, "a_paperdoll");
            world.System<WelleDex.Game.Requests.ContainerService>().Show(pc, chest);
            _session.Request("inventory", null);
            await Wait(1.0);
            // These lookups run only on the modern path. Single throws when there is no match or
            // more than one, and the catch then records the run as failed.
            var pack = classic == null ? Descendants<ItemGrid>(Inventory).Single(g => g.DragSource == "pack") : null;
            var container = classic == null ? Descendants<ItemGrid>(this).Single(g => g.DragSource == "container" && g.IsVisibleInTree()) : null;
            // Returns the screen point at the centre of the item's cell (grabX, grabY), counted
            // from its top-left. Modern grids count rows from the top. The classic grid counts
            // them from the bottom within each page of Rows rows. With 6 rows, an entry at Y=1 and
            // H=2 grabbed at grabY=0 gives 6-1-2+0+.5 = 3.5 cells down from the grid's top.
            Vector2 Cell(Item item, int grabX = 0, int grabY = 0)
            {
                ItemEntry entry = Inventory.Carried.Single(i => i.Id == item.Id);
                if (classic == null)
                    return pack.GetGlobalRect().Position +
                        new Vector2((entry.X + grabX + .5f) * pack.Cell, (entry.Y + grabY + .5f) * pack.Cell);
                return classic.Inventory.Grid.GetGlobalRect().Position +
                    new Vector2(
                        (entry.X + grabX + .5f) * classic.Inventory.Grid.Cell.X,
                        (classic.Inventory.Grid.Rows - entry.Y % classic.Inventory.Grid.Rows -
                            entry.H + grabY + .5f) * classic.Inventory.Grid.Cell.Y);
            }
            // Points a quarter cell into cell (x, top), near its top-left corner, so the drop
            // lands in that cell even when grid edges round. Container coordinates are taken as
            // screen rows on both views, with no flip.
            Vector2 ContainerCell(int x, int top)
            {
                if (classic == null)
                    return container.GetGlobalRect().Position +
                        new Vector2((x + .25f) * container.Cell, (top + .25f) * container.Cell);
                return classic.Inventory.ContainerGrid.GetGlobalRect().Position +
                    new Vector2(
                        (x + .25f) * classic.Inventory.ContainerGrid.Cell.X,
                        (top + .25f) * classic.Inventory.ContainerGrid.Cell.Y);
            }
            // Grabbing at an inner cell makes the drop preview line that cell up with the target.
            // The check records whether Godot actually began a GUI drag.
            async Task DragInventoryCell(Item item, Vector2 to, int grabX = 0, int grabY = 0)
            {
                Vector2 from = Cell(item, grabX, grabY);
                // Presses at the item and moves in 10 steps with the button held. The pause lets the
                // GUI start its drag before the check.
                Button(from, MouseButton.Left, true);
                await MovePushed(from, to, true, 10);
                await Wait(.12);
                Check("actual drag active", GetViewport().GuiIsDragging());
            }
            // Releases the carried item and gives the server's answer time to arrive.
            async Task DropCarried(Vector2 at)
            {
                Button(at, MouseButton.Left, false);
                await Wait(.4);
            }
            // The left press alone, flagged as a double click or not.
            void Press(Vector2 point, bool doubleClick)
            {
                Mouse(new InputEventMouseButton
                {
                    Position = point, GlobalPosition = point, ButtonIndex = MouseButton.Left,
                    Pressed = true, ButtonMask = MouseButtonMask.Left, DoubleClick = doubleClick,
                });
            }

            // Classic-only block. Activated, Dropped and Clicked are swapped for counters, so no
            // routing reaches the server and the shield must stay with the player. The finally
            // below puts the original delegates back, even if a step throws.
            if (classic != null)
            {
                var grid = classic.Inventory.Grid;
                var onActivate = grid.Activated;
                var onDrop = grid.Dropped;
                var onClick = grid.Clicked;
                int activated = 0, dropped = 0;
                uint activatedItem = 0;
                grid.Activated = item => { activated++; activatedItem = item.Id; };
                grid.Dropped = (_, _, _) => dropped++;
                grid.Clicked = _ => false;
                try
                {
                    var from = Cell(shield, 0, 0);
                    var r0 = grid.GetGlobalRect();
                    // Centre of the last column in the top screen row. In the grid's bottom-up
                    // rows that is item row Rows-1, so the check below confirms that no item
                    // covers that cell.
                    var empty = r0.Position + new Vector2((grid.Columns - 0.5f) * grid.Cell.X, .5f * grid.Cell.Y);
                    Check("double-click fixture destination is empty", !grid.Items.Any(i =>
                        i.X <= grid.Columns - 1 && i.X + i.W > grid.Columns - 1 &&
                        i.Y % grid.Rows <= grid.Rows - 1 && i.Y % grid.Rows + i.H > grid.Rows - 1));
                    // Four ways to finish a carry. Both "return" variants press again on the
                    // shield's own cell. One variant flags a double click on that same cell, and
                    // another flags it on the empty cell. The last never releases until after a
                    // held drag out and back.
                    foreach (var variant in new[] { "unflagged_return", "flagged_same_item", "flagged_empty_cell", "held_return" })
                    {
                        // The counters are reset per variant, so each check sees only its own
                        // routing.
                        activated = dropped = 0;
                        activatedItem = 0;
                        Press(from, false);
                        if (variant == "held_return")
                        {
                            var away = from + new Vector2(36, 0);
                            await MovePushed(from, away, true, 4);
                            Check($"{variant} begins a held drag", GetViewport().GuiIsDragging());
                            await MovePushed(away, from, true, 4);
                            Button(from, MouseButton.Left, false);
                        }
                        else
                        {
                            // Press and release without moving starts a click carry, which the
                            // check confirms through GuiIsDragging.
                            Button(from, MouseButton.Left, false);
                            await Wait(.03);
                            Check($"{variant} begins click carry", GetViewport().GuiIsDragging());
                            var away = variant == "flagged_empty_cell" ? empty : from;
                            // The pointer moves with the button up, as in a click carry, before
                            // the second press.
                            await MovePushed(from, away, false, 2);
                            Press(away, variant != "unflagged_return");
                            Button(away, MouseButton.Left, false);
                        }
                        await Wait(.08);
                        bool sameItem = variant == "flagged_same_item";
                        clickTrace.Add(new { variant, activated, activatedItem, dropped, guiDragging = GetViewport().GuiIsDragging() });
                        // Only the double click on the same item must activate once and drop
                        // nothing. Every other variant must drop once and activate nothing.
                        Check($"{variant} routes exactly once", activated == (sameItem ? 1 : 0) && dropped == (sameItem ? 0 : 1));
                        // The holder must still be the player because the replaced delegates never
                        // forward to the server.
                        Check($"{variant} ends carry without server equip", !GetViewport().GuiIsDragging() &&
                            ReferenceEquals(world.Inventory.Holder(shield), pc) &&
                            (!sameItem || activatedItem == shield.Id));
                    }
                    await Shot(dir, "a_doubleclick_routing");
                }
                finally
                {
                    grid.Activated = onActivate;
                    grid.Dropped = onDrop;
                    grid.Clicked = onClick;
                }
            }
            // The 2 by 2 footprint is what the edge preview and the clamped placement below are
            // measured against.
            Check("shield footprint is two by two", world.Inventory.Footprint(shield) == (2, 2));
            await Shot(dir, "a_before");

            var edge = ContainerCell(0, 0);
            // Grabbing the shield by its lower-right cell (1,1) and pointing at container cell
            // (0,0) would put its top-left at (-1,-1). The grid must clamp that to (0,0) and keep
            // the full size, giving the preview (0,0, 2,2, true). The last field is the accept
            // flag read as Item5 further down.
            await DragInventoryCell(shield, edge, 1, 1);
            var preview = classic != null ? classic.Inventory.ContainerGrid.CaptureDropTarget : container.CaptureDropTarget;
            Check("edge preview retains full clamped footprint",
                preview != null && preview.Value == (0, 0, 2, 2, true));
            await Shot(dir, "b_edge_preview");
            await DropCarried(edge);
            // For the same top-left screen cell, the expected stored row is 3 in the classic view
            // and 0 in the modern one.
            Check("edge drop reaches clamped cell",
                ReferenceEquals(world.Inventory.Holder(shield), chest) &&
                shield.InvX == 0 && shield.InvY == (classic != null ? 3 : 0));
            await Shot(dir, "c_edge_placed");

            // The 1 by 3 club is aimed at the same cell, which the shield now covers. The preview
            // must still show the requested (0,0) as accepted, while the placement is left to the
            // server.
            await DragInventoryCell(club, edge, 0, 0);
            var occupied = classic != null ? classic.Inventory.ContainerGrid.CaptureDropTarget : container.CaptureDropTarget;
            Check("occupied preview remains requested accepted footprint",
                occupied != null && occupied.Value == (0, 0, 1, 3, true));
            await Shot(dir, "d_occupied_preview");
            await DropCarried(edge);
            // In the modern view the shield covers columns 0 to 1 of rows 0 to 1, so the first
            // free spot for a 1 by 3 item is (2,0). In the classic view the shield sits at stored
            // row 3, which leaves (0,0) free.
            Check("occupied drop uses first free cells",
                ReferenceEquals(world.Inventory.Holder(club), chest) &&
                club.InvX == (classic != null ? 0 : 2) && club.InvY == 0);
            Check("occupied drop leaves shield in place",
                shield.InvX == 0 && shield.InvY == (classic != null ? 3 : 0));
            await Shot(dir, "e_relocated");
            // Classic-only click-carry transfers into the chest, pressed over the cell the shield
            // appears in. They run with a 40 ms hold and a 10-step move, with no pause, and with a
            // second, stray release.
            if (classic != null)
            {
                foreach (var variant in new[] { "normal", "rapid", "duplicate_release" })
                {
                    // Each variant starts from the same layout: club with the player and shield at
                    // chest cell (0,3). The refresh and the inventory request let the UI show that
                    // layout before any input.
                    world.Inventory.MoveTo(club, pc);
                    world.Inventory.MoveToCell(shield, chest, 0, 3);
                    world.System<WelleDex.Game.Requests.ContainerService>().Refresh(pc);
                    _session.Request("inventory", null);
                    await Wait(.35);

                    int clicked = 0, dropped = 0;
                    void ClassicTrace(string phase) =>
                        clickTrace.Add(new {
                            Variant = variant, Phase = phase, Clicked = clicked,
                            Dropped = dropped, Dragging = GetViewport().GuiIsDragging(),
                            ShieldHolder = world.Inventory.Holder(shield)?.Id,
                            ClubHolder = world.Inventory.Holder(club)?.Id,
                            Shield = new[] { shield.InvX, shield.InvY },
                            Club = new[] { club.InvX, club.InvY }
                        });
                    var controller = classic.Inventory.ContainerGrid;
                    var onClick = controller.Clicked;
                    var onDrop = controller.Dropped;
                    // Unlike the first block, these wrappers count calls but still forward to the
                    // original handlers. The transfer therefore really reaches the server.
                    controller.Clicked = item => { clicked++; return onClick?.Invoke(item) ?? false; };
                    controller.Dropped = (drag, x, y) => { dropped++; onDrop?.Invoke(drag, x, y); };
                    var clubCell = Cell(club, 0, 0);
                    Button(clubCell, MouseButton.Left, true);
                    if (variant == "normal") await Wait(.04);
                    Button(clubCell, MouseButton.Left, false);
                    await Wait(.06);
                    Check($"{variant} click picks up club without transfer",
                        GetViewport().GuiIsDragging() && ReferenceEquals(world.Inventory.Holder(club), pc));
                    // The button stays up during the move, so this is a click carry and not a held
                    // drag.
                    await MovePushed(clubCell, edge, false, variant == "normal" ? 10 : 2);
                    ClassicTrace("before_target_press");
                    // This press lands on the shield while the club is carried. The checks below
                    // require it to be taken as one drop and never as a click that picks the
                    // shield up.
                    Button(edge, MouseButton.Left, true);
                    ClassicTrace("after_target_press");
                    if (variant == "normal") await Wait(.1);
                    Button(edge, MouseButton.Left, false);
                    ClassicTrace("after_target_release");
                    // A second release with no press before it must not dispatch another drop.
                    if (variant == "duplicate_release")
                    {
                        await Wait(.02);
                        Button(edge, MouseButton.Left, false);
                        ClassicTrace("after_duplicate_release");
                    }
                    await Wait(.4);
                    ClassicTrace("settled");
                    await Shot(dir, "e_click_" + variant);
                    Check($"{variant} click drop moves club into chest",
                        ReferenceEquals(world.Inventory.Holder(club), chest) &&
                        club.InvX == 0 && club.InvY == 0);
                    Check($"{variant} target release does not loot shield",
                        ReferenceEquals(world.Inventory.Holder(shield), chest) &&
                        shield.InvX == 0 && shield.InvY == 3);
                    Check($"{variant} occupied drop dispatched once without click",
                        dropped == 1 && clicked == 0 && !GetViewport().GuiIsDragging());
                }
                // With nothing carried, the same press and release on the shield must still move
                // it to the player. This shows the carry handling does not block ordinary clicks.
                Button(edge, MouseButton.Left, true);
                await Wait(.04);
                Button(edge, MouseButton.Left, false);
                await Wait(.4);
                Check("ordinary chest click still takes shield", ReferenceEquals(world.Inventory.Holder(shield), pc));
            }

            // The chest is refilled with 35 fillers before a 36th item is dropped. The check
            // expects that item to open a new page, landing at row 5, column 0.
            foreach (var item in chest.Inventory.ToList()) world.Destroy(item);
            for (int i = 0; i < 35; i++)
                world.Inventory.CreateOn("nw_wswdg001", chest, 1, $"chest_filler{i}");
            var extra = world.Inventory.CreateOn("nw_wswdg001", pc, 1, "placement_extra");
            world.System<WelleDex.Game.Requests.ContainerService>().Refresh(pc);
            _session.Request("inventory", null);
            await Wait(.7);
            await DragInventoryCell(extra, edge, 0, 0);
            await DropCarried(edge);
            Check("full chest opens another page",
                ReferenceEquals(world.Inventory.Holder(extra), chest) &&
                extra.InvX == 0 && extra.InvY == 5 && chest.Inventory.Count == 36);
            if (classic != null)
            {
                Check("classic container exposes second page", classic.Inventory.ContainerGrid.PageCount == 2);
                // The classic grid pages through its RightButton. The modern grid scrolls with
                // eight wheel notches, each sent as a press and a release.
                Click((classic.Inventory.ContainerGrid.GetParent() as GuiPanel)!.Get<GuiButton>("RightButton"), MouseButton.Left);
            }
            else
                for (int i = 0; i < 8; i++) { Button(edge, MouseButton.WheelDown, true); Button(edge, MouseButton.WheelDown, false); }
            await Wait(.3);
            await Shot(dir, "f_second_page");
            world.System<WelleDex.Game.Requests.ContainerService>().Close(pc, true);
            await Wait(.3);
            // The bag gets 35 fillers, the same count as the chest. The check expects the opposite
            // result, though: the bag must refuse the drop and keep one page, while the chest grew
            // a second page.
            var bag = world.Inventory.CreateOn("nw_it_contain001", pc, 1, "placement_bag");
            for (int i = 0; i < 35; i++)
                world.Inventory.CreateOn("nw_wswdg001", bag, 1, $"bag_filler{i}");
            var refused = world.Inventory.CreateOn("nw_wblcl001", pc, 1, "placement_refused");
            _session.Request("inventory", null);
            await Wait(.6);
            if (classic != null)
            {
                classic.Inventory.Open();
                classic.Inventory.OpenBag(Inventory.Carried.Single(i => i.Id == bag.Id));
            }
            else
            {
                if (!Inventory.Visible) Inventory.Toggle();
                Inventory.OpenBag(Inventory.Carried.Single(i => i.Id == bag.Id));
            }
            await Wait(.4);
            var bagGrid = classic == null ? Descendants<ItemGrid>(this).Single(g => g.DragSource == "bag" && g.IsVisibleInTree()) : null;
            // Both views aim at the centre of the grid's first cell.
            var bagPoint = classic == null
                ? bagGrid.GetGlobalRect().Position + Vector2.One * bagGrid.Cell * .5f
                : classic.Inventory.ContainerGrid.GetGlobalRect().Position + (Vector2)classic.Inventory.ContainerGrid.Cell * .5f;
            await DragInventoryCell(refused, bagPoint, 0, 0);
            var fullTarget = classic != null ? classic.Inventory.ContainerGrid.CaptureDropTarget : bagGrid!.CaptureDropTarget;
            // The pattern matches only a non-null target whose accept flag is false.
            Check("full bag preview rejects incoming item", fullTarget is { Item5: false });
            await Shot(dir, "g_full_bag_preview");
            await DropCarried(bagPoint);
            // After the refused drop, the item must still be with the player and the bag must hold
            // exactly its 35 fillers.
            Check("full bag drop preserves source ownership",
                ReferenceEquals(world.Inventory.Holder(refused), pc) && bag.Inventory.Count == 35);
            Check("bag remains single page", classic != null ? classic.Inventory.ContainerGrid.PageCount == 1 : bagGrid!.Spec.Pages == 1);
            await Shot(dir, "h_bag_unchanged");
            if (classic != null)
            {
                // The gold is set and the inventory requested first, so the gold button has an
                // amount behind it. The split dialog must then open with a count of 0.
                pc.Gold = 198;
                _session.Request("inventory", null);
                await Wait(.2);
                Click(classic.Inventory.Panel.Get<GuiButton>("GoldButton"), MouseButton.Left);
                await Wait(.1);
                Check("gold amount starts empty", classic.Split.Visible && classic.Split.Count == 0);
                // The caret is reset before the screenshot.
                Descendants<ClassicNumberLabel>(classic.Split).Single().ResetCaret();
                await Shot(dir, "i_gold_caret");
            }
            // Reached only when no step above has thrown.
            passed = true;
            GD.Print("VISUAL|done");
        }
        catch (Exception ex)
        {
            // Logs the exception and saves a "failed" screenshot. The finally below still writes
            // the JSON and exits with code 1.
            GD.PrintErr("[inventory-placement] " + ex);
            await Shot(dir, "failed");
        }
        finally
        {
            // This runs on both paths, so the setting is always put back and the report always
            // written before the tree quits.
            InventorySettings.ModernView = oldView;
            File.WriteAllText(Path.Combine(dir, "inventory-placement.json"),
                System.Text.Json.JsonSerializer.Serialize(new { passed, checks, clickTrace },
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }

    /// <summary>
    /// Adds the trace node with the session, interaction, effects and HUD it reports on.
    /// Screenshots are on unless the "mp-no-shots" argument is present.
    /// </summary>
    void StartMultiplayerTrace(string dir, EffectPlayer effects, HudState hud)
    {
        AddChild(new MultiplayerTrace
        {
            Name = nameof(MultiplayerTrace),
            Session = _session,
            Interaction = _interaction,
            Effects = effects,
            Hud = hud,
            Directory = Path.GetFullPath(dir),
            Quit = () => GetTree().Quit(0),
            Screenshots = !_args.ContainsKey("mp-no-shots"),
        });
        // The handler is attached only when "mp-character" is given, and then it answers every
        // character list received.
        if (_args.TryGetValue("mp-character", out var characterFile))
            _session.CharacterListReceived += list =>
            {
                // The file name is compared ignoring case. If nothing matches, the first character
                // in the list is taken, so entry is null only when the list is empty.
                var entry = list.Characters.FirstOrDefault(c =>
                    c.File.Equals(characterFile, StringComparison.OrdinalIgnoreCase))
                    ?? list.Characters.FirstOrDefault();
                if (entry is null)
                {
                    GD.PrintErr($"[mp] no character {characterFile} in the server vault");
                    return;
                }
                _session.Send(new CharacterChoiceMessage { File = entry.File }.Write(), true);
                GD.Print($"[mp] chose {entry.File} ({entry.Name})");
                // Hiding the select panels is queued with CallDeferred, so it runs later rather
                // than inside the session's event handler.
                Callable.From(() =>
                {
                    // The search is recursive, matches the panels by class name and includes nodes
                    // without an owner.
                    foreach (var panel in FindChildren("*", nameof(CharacterSelectPanel), true, false).OfType<CharacterSelectPanel>())
                        panel.Visible = false;
                }).CallDeferred();
            };
    }

    private async Task CaptureNwnCamera(string dir)
    {
        // Each step pairs a chat prefix with a shot name and the delays, in seconds, after that
        // chat line. Steps with several delays give numbered shots, such as p_custom1_0 to
        // p_custom1_3.
        var plan = new[]
        {
            ("C all ", "c_all", new[] { 1.5 }),
            ("C dir ", "c_dir", new[] { 1.5 }),
            ("C dist ", "c_dist", new[] { 1.5 }),
            ("C pitch ", "c_pitch", new[] { 1.5 }),
            ("C medium ", "t_medium", new[] { .5, 1.5, 2.5, 3.5, 5.0 }),
            ("C fast ", "t_fast", new[] { .5, 1.5, 2.5, 3.5 }),
            ("H 3.00", "h_3", new[] { 1.5 }),
            ("H 0.00", "h_0", new[] { 1.5 }),
            ("H -1.00", "h_m1", new[] { 1.5 }),
            ("C away ", "s_away", new[] { 1.5 }),
            ("S restore", "s_restored", new[] { 1.5 }),
            ("T Actor", "a_attached", new[] { 1.5 }),
            ("A pause1 custom3lp", "r_idle", new[] { 2.0 }),
            ("P custom3", "p_custom3", new[] { .4, 2.0, 4.5, 7.5 }),
            ("P custom6", "p_custom6", new[] { .4, 2.0, 4.5, 7.5 }),
            ("P custom4", "p_custom4", new[] { .4, 2.0, 4.5, 7.5 }),
            ("P custom1", "p_custom1", new[] { .4, 2.0, 4.5, 7.5 }),
        };
        Directory.CreateDirectory(dir);
        bool done = false;
        // Not awaited by OnChat, so every delay runs at once and each counts from when the chat
        // line arrived. done is set by the fourth shot of the last step, which has the longest
        // delay at 7.5 s.
        async Task ShotAfter(string name, double after)
        {
            await Wait(after);
            // The yaw is shifted by 90 degrees and folded into 0 to 360. For example, -110 becomes
            // -20, then -20 % 360 = -20, plus 360 gives 340, and 340 % 360 stays 340.
            var yaw = Mathf.RadToDeg(_camera.Yaw) + 90;
            var pitch = 90 + Mathf.RadToDeg(_camera.Pitch);
            GD.Print($"[nwn-camera] {name}: direction {(yaw % 360 + 360) % 360:0.0} pitch {pitch:0.0} distance {_camera.Distance:0.00} " +
                $"height {_camera.HeightOffset:0.00} target {(_camera.Target as ObjectView)?.ObjectId}");
            await Shot(dir, name);
            if (name == "p_custom1_3") done = true;
        }
        void OnChat(ChatMessage m)
        {
            // The first step whose prefix starts the message wins, and the return stops the
            // search.
            foreach (var (text, name, steps) in plan)
                if (m.Text.StartsWith(text, System.StringComparison.Ordinal))
                {
                    GD.Print($"[nwn-camera] step \"{m.Text}\"");
                    for (var i = 0; i < steps.Length; ++i)
                        ShotAfter(steps.Length > 1 ? $"{name}_{i}" : name, steps[i]);
                    return;
                }
        }
        _session.ChatReceived += OnChat;
        // Polls every 0.1 s for up to 2400 rounds, about 240 s. If the run times out, done stays
        // false and the exit code is 1.
        for (int i = 0; i < 2400 && !done; i++)
            await Wait(.1);
        _session.ChatReceived -= OnChat;
        await Wait(1.0);
        GetTree().Quit(done ? 0 : 1);
    }

    /// <summary>
    /// Logs camera notifications and animations as they arrive, and takes a labelled screenshot at
    /// a fixed interval until the set time is reached.
    /// </summary>
    private async Task CaptureCameraTimeline(string dir)
    {
        Directory.CreateDirectory(dir);
        var invariant = System.Globalization.CultureInfo.InvariantCulture;

        // Parsing uses the invariant culture, so "1.5" reads the same in every locale. A missing
        // argument makes TryParse fail, and the defaults of 1.5 s and 40 s apply.
        double every = double.TryParse(_args.GetValueOrDefault("every"), System.Globalization.NumberStyles.Float, invariant, out var v) ? v : 1.5;
        double seconds = double.TryParse(_args.GetValueOrDefault("seconds"), System.Globalization.NumberStyles.Float, invariant, out var total) ? total : 40;
        _session.NotifyReceived += n =>
        {
            if (n.Kind is "camera" or "camera-store" or "cutscene" or "object-animation")
                GD.Print($"[camera-timeline] {n.Kind} {n.Subject} {n.Json}");
        };
        _session.AnimationReceived += m =>
            GD.Print($"[camera-timeline] animation {m.ObjectId} {m.Animation} {m.Duration:0.#}");
        // Waits up to 1200 rounds of 0.1 s, about 120 s, for a controlled object. The loop below
        // starts even if none appears.
        for (int timeout = 0; timeout < 1200 && _session.Controlled is null; timeout++)
            await Wait(.1);
        // With the defaults, shots are taken at 0, 1.5, … 39.0, which is 27 shots. The next one,
        // at 40.5, would pass 40.
        for (int i = 0; i * every <= seconds; i++)
        {
            float yaw = ((Mathf.RadToDeg(_camera.Yaw) + 90) % 360 + 360) % 360;
            float pitch = 90 + Mathf.RadToDeg(_camera.Pitch);
            GD.Print($"[camera-timeline] t{i * every:000.0}: direction {yaw:0.0} pitch {pitch:0.0} distance {_camera.Distance:0.00} " +
                $"height {_camera.HeightOffset:0.00} target {(_camera.Target as ObjectView)?.ObjectId} area {_session.Area?.Name}");
            // The dot in the time label becomes an underscore, so t001.5 is saved as t001_5.
            await Shot(dir, $"t{i * every:000.0}".Replace('.', '_'));
            await Wait(every);
        }
        GetTree().Quit(0);
    }
}
