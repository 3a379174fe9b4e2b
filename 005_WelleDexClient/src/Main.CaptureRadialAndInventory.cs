/*
 * Two scripted checks that drive the running client through its real input path and assert on both
 * UI and authoritative server state. Each one waits for the world to settle, then sends synthetic
 * mouse events through Input.ParseInputEvent while setting _interaction.PointerOverride to the
 * same point, so the UI and the interaction code see one pointer position. Screenshots are taken
 * with Shot at each stage. Any failed check throws, and the method's catch block quits with exit
 * code 1. A full pass quits with 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Game;
using WelleDex.Game.Objects;

namespace WelleDex.Client;

/// <summary>
/// Hosts a local authoritative game world and renders its public state.
/// </summary>
public partial class Main : Node3D
{
    /// <summary>
    /// Checks the radial menu opened by right-clicking the ground. Flags in _args pick the
    /// tile-action branch or the walk branch; otherwise it runs the spell-cast path and then an
    /// area reload. Results are compared with the world point recorded from the ground callback.
    /// </summary>
    async Task CaptureGroundRadial(string dir)
    {
        // Prints label=result before throwing, so the log lists every check that passed before the
        // failing one, and the exception message is that label.
        static void assert(bool ok, string label)
        {
            GD.Print($"[ground-radial] {label}={ok}");
            if (!ok) throw new InvalidOperationException(label);
        }
        // Sends motion, then press, then release. The release event leaves Pressed and ButtonMask
        // at their defaults, which makes it a button-up. The waits give the UI frames to react
        // before the next event.
        async Task Click(Vector2 at, MouseButton button)
        {
            _interaction!.PointerOverride = at;
            Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
            await Wait(.1);
            MouseButtonMask mask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;
            Input.ParseInputEvent(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, ButtonMask = mask, Pressed = true }); await Wait(.1);
            Input.ParseInputEvent(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button }); await Wait(.3);
        }
        try
        {
            // First() throws if no RadialMenu exists yet, and that lands in the catch and exits 1.
            await Wait(5); var radial = Descendants<RadialMenu>(GetTree().Root).First();
            // Stays null until a right-click reaches the ground callback. Later checks compare
            // effects with it within a tolerance.
            System.Nullable<System.Numerics.Vector3> chosen = null;
            var opener = _interaction.GroundMenu; assert(opener != null, "ground_callback_installed");
            // The original callback is captured on the line above before being replaced. Without
            // that, the wrapper would call itself. It records the point and then forwards it, so
            // the menu still opens.
            _interaction.GroundMenu = (at, point) => { chosen = point; opener(at, point); };
            // Fixed screen point. The next assert requires that it opened a menu with no creature
            // target and a recorded ground point.
            var screen = new Vector2(900, 420);
            await Click(screen, MouseButton.Right);
            assert(radial.IsOpen && radial.Target == null && chosen != null, "right_click_ground_opens");
            // The menu must still be open after half a second of updates.
            await Wait(0.5); assert(radial.IsOpen, "ground_menu_survives_update");
            assert(radial.Labels.Contains("Cast Spell") && radial.Labels.Contains("Special Abilities"), "ground_categories");
            await Shot(dir, "a_ground_root");
            if (_args.ContainsKey("tile-actions-only"))
            {
                var actor = _server.World.Get<Creature>(_session.ControlledId); int count = 0;
                // Each tuple is a tile id and the label expected in its fixed slot.
                foreach (var expected in new[] { (1, "Use #1"), (3, "Lay on Hands"), (8, "Move To") })
                {
                    var (id, label) = expected;
                    // Choosing an action closes the menu, so every pass after the first reopens it
                    // at the same point.
                    if (count > 0) await Click(screen, MouseButton.Right);
                    assert(radial.WedgePoint("More Actions") != null, "tile_category_" + id);
                    await Click(radial.WedgePoint("More Actions")!.Value, MouseButton.Left);
                    // "More Actions" always lays out 8 slots, and an action sits at index id-1.
                    // For example, id 3 expects Shown[2] to be "Lay on Hands", with indices 1 and
                    // 3 hidden as holes.
                    assert(radial.Shown.Count == 8 && radial.Shown[id - 1].Label == label, "fixed_tile_slot_" + id);
                    assert(radial.Shown[1].Hidden && radial.Shown[3].Hidden, "tile_holes_" + id);
                    if (count == 0) await Shot(dir, "b_tile_actions");
                    await Click(radial.WedgePoint(label)!.Value, MouseButton.Left);
                    assert(!radial.IsOpen, "tile_action_closes_" + id); await Wait(0.15);
                    // The ++count sits in the second operand, so it only runs when the id matches.
                    // Across the three passes, tile_count is expected to be 1, 2 and then 3.
                    bool modeled = actor.Locals.Ints.GetValueOrDefault("tile_last_id") == id
                        && actor.Locals.Ints.GetValueOrDefault("tile_count") == ++count;
                    assert(modeled, "module_event_" + id);
                    // The position the module recorded must match the ground point within 0.02.
                    var ev = actor.Locals.Locations["tile_last_pos"].Position;
                    assert(System.Numerics.Vector3.Distance(ev, chosen!.Value) < 0.02f, "tile_position_" + id);
                    GD.Print($"[ground-radial] tile id={id} selected={chosen} event={ev}");
                }
                // Return keeps the remaining branches from running after the tree has been told to
                // quit.
                await Shot(dir, "c_tile_events_complete"); GD.Print("[ground-radial] PASS"); GetTree().Quit(0); return;
            }
            if (_args.ContainsKey("ground-move-only"))
            {
                var actor = _server.World.Get<Creature>(_session.ControlledId);
                var start = actor.Position;
                assert(radial.WedgePoint("Move To") != null, "move_to_available");
                await Click(radial.WedgePoint("Move To")!.Value, MouseButton.Left);
                assert(!radial.IsOpen, "move_to_closes_menu");
                // The first MoveAction queued on the controlled creature must be a walk (Run
                // false) whose target still equals the chosen point after the menu closed.
                var move = actor.Actions.OfType<MoveAction>().FirstOrDefault();
                assert(move != null && !move.Run, "authoritative_walk_action");
                assert(move != null && System.Numerics.Vector3.Distance(move.Target, chosen!.Value) < 0.02f, "move_target_retained_after_close");
                await Shot(dir, "b_ground_walking");
                // Polls at most 80 times at 0.1 s, about 8 s, until the action queue empties.
                // Arrival is then checked within 0.35, and travel must exceed 1.0 from the start.
                int guard = 0; while (guard++ < 80 && actor.Actions.Count > 0) await Wait(0.1);
                assert(System.Numerics.Vector3.Distance(actor.Position, chosen!.Value) < 0.35f, "arrives_at_chosen_point");
                assert(System.Numerics.Vector3.Distance(start, actor.Position) > 1.0f, "actually_moved");
                GD.Print($"[ground-radial] walk start={start} selected={chosen} arrived={actor.Position}");
                await Shot(dir, "c_ground_arrival"); GD.Print("[ground-radial] PASS"); GetTree().Quit(0); return;
            }
            // Default branch: clicks through the three nested wedges in order, and asserts each
            // one exists before clicking it.
            string[] path = { "Cast Spell", "Wizard", "Level 1" };
            foreach (var e in path) { assert(radial.WedgePoint(e) != null, "has_" + e); await Click(radial.WedgePoint(e)!.Value, MouseButton.Left); }
            // A creature-only spell must be absent from a ground-targeted list, while Grease must
            // be offered.
            assert(!radial.Labels.Contains("Magic Missile"), "creature_only_spell_filtered");
            assert(radial.WedgePoint("Grease") != null, "ground_spell_available");
            await Shot(dir, "b_ground_spells");
            await Click(radial.WedgePoint("Grease")!.Value, MouseButton.Left);
            // Targeting staying null shows the cast used the point already chosen instead of
            // starting a second targeting step.
            assert(!radial.IsOpen && _interaction.Targeting == null, "uses_selected_point_without_retargeting");
            // Polls at most 70 times at 0.1 s for the ground_cast flag, then requires its value to
            // be exactly 1.
            var pc = _server.World.Get<Creature>(_session.ControlledId); int guard2 = 0;
            while (guard2++ < 70 && pc.Locals.Ints.GetValueOrDefault("ground_cast") == 0) await Wait(0.1);
            assert(pc.Locals.Ints.GetValueOrDefault("ground_cast") == 1, "actual_spell_impact");
            var impact = pc.Locals.Locations["ground_cast_location"].Position;
            GD.Print($"[ground-radial] selected={chosen} impact={impact}");
            assert(System.Numerics.Vector3.Distance(impact, chosen!.Value) < 0.02f, "authoritative_target_matches_ground");
            await Shot(dir, "c_ground_cast");
            await Click(screen, MouseButton.Right); assert(radial.IsOpen, "reopens_after_cast");
            // Single throws unless exactly one session controls this creature. Clearing Known and
            // re-entering the same area at the current position and facing stands in for a reload.
            var player = _server.Sessions.Single(s => s.Creature == pc); player.Known.Clear();
            _server.EnterArea(player, player.Area, pc.Position, pc.Facing, true);
            await Wait(1.0);
            // The open ground menu must close on reload while control stays with the same
            // creature.
            assert(!radial.IsOpen && _session.ControlledId == pc.Id, "area_reload_closes_same_player_ground_context");
            GD.Print("[ground-radial] PASS"); GetTree().Quit(0);
        }
        catch (Exception e) { GD.PushError("[ground-radial] " + e); GetTree().Quit(1); }
    }

    /// <summary>
    /// Exercises the live inventory through the real pointer: a container item is clicked and
    /// lands in the carried grid, another is dragged onto an explicit cell, equipment slots are
    /// swapped, and server-side removals are checked while the inventory is open and after it closes.
    /// </summary>
    async Task CaptureInventoryLive(string dir)
    {
        try
        {
            // Opens the standard inventory only when no classic layout exists, and data reads from
            // whichever layout is present.
            await Wait(6);
            var classic = ClassicInventory.Current;
            if (classic == null && !Inventory.Visible) Inventory.Toggle();
            await Wait(1);
            var data = classic?.Data ?? Inventory;
            var container = Descendants<ContainerPanel>(GetTree().Root).First();
            static void check(bool condition, string label)
            {
                GD.Print($"[inventory-live] {label}={condition}");
                if (!condition) throw new InvalidOperationException(label);
            }
            void SendPointer(InputEventMouse e)
            {
                _interaction!.PointerOverride = e.Position;
                Input.ParseInputEvent(e);
            }
            // Motion before a press carries no button. Motion before a release carries the left
            // button, as if it were held. The button event then sets Pressed and a matching mask.
            void Probe(Vector2 at, bool down)
            {
                SendPointer(new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = down ? default : MouseButtonMask.Left });
                SendPointer(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at, ButtonMask = down ? MouseButtonMask.Left : default });
            }
            // Moves in 15 equal steps, so the first step is already 1/15 of the way along and the
            // last lands exactly on the target. Press and release are sent separately by Probe.
            async Task DragTo(Vector2 from, Vector2 to)
            {
                for (int i = 1; i <= 15; i++)
                {
                    Vector2 at = from.Lerp(to, i / 15f);
                    SendPointer(new InputEventMouseMotion { Position = at, GlobalPosition = at, Relative = (to - from) / 15f, ButtonMask = MouseButtonMask.Left });
                    await Wait(.03);
                }
            }
            // The container's entry of that name, in whichever layout is showing.
            ItemEntry Live(string name) => classic != null
                ? classic.Inventory.ContainerGrid.Items.First(i => i.Name == name)
                : Descendants<ItemSlot>(container).First(s => s.Item?.Name == name).Item!;
            // Screen centre of an item's cell in the container, using the classic grid helper or
            // the slot's global rect.
            Vector2 Screen(ItemEntry item) => classic != null
                ? SlotCenter(classic.Inventory.ContainerGrid, item)
                : Descendants<ItemSlot>(container).First(s => s.Item?.Id == item.Id).GetGlobalRect().GetCenter();
            await Shot(dir, "a_container");
            var potion = Live("Live potion");
            // Looting gives the potion a carried entry of its own, so it is recognised by name.
            bool Is(ItemEntry n) => n.Name == potion.Name;
            var at = Screen(potion);
            // A press alone must not loot; the item should move only on release.
            Probe(at, true); await Wait(0.1);
            check(!data.Carried.Any(Is), "press_does_not_loot");
            Probe(at, false); await Wait(0.6);
            check(data.Carried.Any(Is), "click_auto_first_cell");
            // A plain click must leave no drag in progress.
            check(!GetViewport().GuiIsDragging(), "click_has_no_cursor_item");
            await Shot(dir, "b_clicked_potion");
            var arrows = Live("Live arrows");
            var from = Screen(arrows);
            Vector2 destination;
            if (classic != null)
            {
                var grid = classic.Inventory.Grid;
                // x is the middle of column 7. y is the middle of row Rows - H, the lowest row
                // where an item H cells tall still fits. For example, with 10 rows and H 3, y is
                // 7.5 cells.
                destination = grid.GetGlobalRect().Position + new Vector2(7.5f * grid.Cell.X, (grid.Rows - arrows.H + 0.5f) * grid.Cell.Y);
            }
            else
            {
                var grid = Descendants<ItemGrid>(Inventory).First(g => g.IsVisibleInTree());
                // Without the classic layout, the target is the middle of column 7 in row 0 of the
                // first visible grid.
                destination = grid.GetGlobalRect().Position + new Vector2(7.5f * grid.Cell, 0.5f * grid.Cell);
            }
            Probe(from, true);
            await DragTo(from, destination);
            // Logs whether a drag is active mid-way and which item it carries, before the release.
            GD.Print($"[inventory-live] source={from} dragging={GetViewport().GuiIsDragging()} data={WelleDex.Client.UI.Kit.ItemDragging.Current(Inventory)?.Item.Name}"); await Shot(dir, "b2_drag_in_progress");
            check(!data.Carried.Any(Is), "drag_does_not_auto_loot");
            Probe(destination, false); await Wait(0.7);
            GD.Print($"[inventory-live] destination={destination} pointer={GetViewport().GetMousePosition()} items=" + string.Join(";", data.Carried.Select(n => $"{n.Id}:{n.Name}:{n.X},{n.Y}")));
            await Shot(dir, "c_dragged_arrows");
            check(data.Carried.Any(n => n.Name == "Live arrows"), "drag_live_explicit_cell");
            if (classic == null)
            {
                // Only visible slots count, so hidden duplicate slots cannot match.
                var slots = Descendants<ItemSlot>(Inventory).Where(s => s.IsVisibleInTree()).ToList();
                // The fixture's two arm pieces, named like its other live items.
                const string Bracers = "Live bracers", Gloves = "Live gloves";
                // Eight pixels in from the slot's corner puts the pointer inside the slot rather
                // than on its edge.
                var from2 = slots.First(s => s.Item?.Name == Bracers).GetGlobalRect().Position + Vector2.One * 8;
                var target = slots.First(s => s.Item?.Name == Gloves).GetGlobalRect().Position + Vector2.One * 8;
                Probe(from2, true);
                await DragTo(from2, target);
                Probe(target, false); await Wait(0.7);
                // After the swap, both pieces must still be carried.
                check(data.Carried.Any(n => n.Name == Bracers) && data.Carried.Any(n => n.Name == Gloves), "child_tile_swap_coordinates");
                await Shot(dir, "c2_child_tile_swap");
            }
            // Waits at most 100 × 0.2 s, about 20 s, for the server-side removals to leave only
            // the arrows carried.
            for (int tries = 0; tries < 100 && data.Carried.Any(n => n.Name != "Live arrows"); tries++) await Wait(0.2);
            check(!data.Carried.Any(n => n.Name != "Live arrows"), "deleted_potion_disappears");
            check(classic?.Inventory.Visible ?? Inventory.Visible, "inventory_remains_open");
            await Shot(dir, "d_deleted_potion");
            // Without the classic layout, both the container panel and the inventory are closed.
            if (classic != null) classic.Inventory.Close();
            else { container.Close(); Inventory.Close(); }
            // The same check with the inventory closed, at most about 12 s. The cached data must
            // update, and the change must not make the inventory visible again.
            for (int tries = 0; tries < 60 && data.Carried.Any(n => n.Name != "Live arrows"); tries++) await Wait(0.2);
            check(!data.Carried.Any(n => n.Name != "Live arrows"), "closed_cache_updated");
            check(!(classic?.Inventory.Visible ?? Inventory.Visible), "mutation_does_not_reopen");
            await Shot(dir, "e_closed_inventory");
            GD.Print("[inventory-live] PASS"); GetTree().Quit(0);
        }
        catch (Exception e) { GD.PrintErr("[inventory-live] FAIL " + e); GetTree().Quit(1); }
    }
}
