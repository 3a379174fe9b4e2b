/*
 * Drives the client through scripted screenshot captures and a log-driven visual run. CaptureItems
 * either hands off to one focused capture chosen by a command-line flag, or walks through
 * inventory, store, loot, examine and split views, waiting before each Shot and quitting at the
 * end. Every synthesized input goes through Mouse, which both points the interaction override at
 * the event position and pushes the event into the viewport; Hover, Click and MoveMouse are built
 * on it. CaptureShaders steps the camera through pitch and distance presets and writes a text
 * listing of shader programs, uniform history and player position. VisualLog turns VISUAL| log
 * lines into queued shots and input steps, delayed re-runs and flags, which the scene run
 * elsewhere consumes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    async Task CaptureItems(string dir)
    {
        Directory.CreateDirectory(dir);
        // The flags are tested in this order and the first one present wins, so passing two runs
        // only the earlier one; each returns without quitting the tree itself.
        if (_args.ContainsKey("inventory-placement-only")) { await CaptureInventoryPlacement(dir); return; }
        if (_args.ContainsKey("inventory-ground-only")) { await CaptureGroundInventory(dir); return; }
        if (_args.ContainsKey("gold-placement-only")) { await CaptureGoldPlacement(dir); return; }
        if (_args.ContainsKey("quick-sell-only")) { await CaptureQuickSell(dir); return; }
        if (_args.ContainsKey("store-radial-only")) { await CaptureStoreRadial(dir); return; }
        if (_args.ContainsKey("inventory-drop-only")) { await CaptureInventoryDrop(dir); return; }
        if (_args.ContainsKey("inventory-live-only")) { await CaptureInventoryLive(dir); return; }
        if (_args.ContainsKey("ground-radial-only"))
        {
            await CaptureGroundRadial(dir);
            return;
        }
        await Wait(2.0);

        /* Inventory and tooltips */
        Inventory.Toggle();
        await Wait(2.5);
        await Shot(dir, "items_01_inventory");

        // Pack slots are told apart from equipment slots by a negative EquipSlot; empty cells are
        // dropped so every entry has a non-null Item.
        var pack = Descendants<ItemSlot>(Inventory).Where(s => s.Item is not null && s.EquipSlot < 0).ToList();
        // Prefers a weapon with at least one property, falls back to any pack item, and is null
        // only for an empty pack, in which case the shot is skipped.
        var weapon = pack.FirstOrDefault(s => s.Item!.Info?.Category == "weapon" && s.Item.Info!.Properties.Count > 0)
            ?? pack.FirstOrDefault();
        if (weapon is not null) { await Hover(weapon); await Shot(dir, "items_02_tooltip_weapon"); }

        var armour = Descendants<ItemSlot>(Inventory).FirstOrDefault(s => s.EquipSlot == 1 && s.Item is not null);
        if (armour is not null) { await Hover(armour); await Shot(dir, "items_03_tooltip_armour"); }

        var consumable = pack.FirstOrDefault(s => s.Item!.Info?.Category == "consumable");
        if (consumable is not null) { await Hover(consumable); await Shot(dir, "items_04_tooltip_consumable"); }

        /* Filter the pack, then right-click an item for its menu */
        Inventory.ShowFilter(ItemFilter.Weapons);
        await Wait(0.4);
        // Re-queried after the filter so the right-click lands on a slot that still shows a
        // weapon.
        var packItem = Descendants<ItemSlot>(Inventory).FirstOrDefault(s =>
            s.Item is not null && s.EquipSlot < 0 && s.Item.Filter == ItemFilter.Weapons);
        if (packItem is not null)
        {
            Click(packItem, MouseButton.Right);
            await Wait(0.4);
            await Shot(dir, "items_05_filter_menu");
            // Hides every popup under the inventory so the context menu does not leak into later
            // shots.
            foreach (var m in Descendants<PopupMenu>(Inventory)) m.Hide();
            await Wait(0.2);
        }
        Inventory.ShowFilter(ItemFilter.All);
        await Wait(0.3);

        /* Drag an item smoothly across the grid: release on a free cell */
        var grid = Descendants<ItemGrid>(Inventory).FirstOrDefault();
        var drag = grid is not null ? Descendants<ItemSlot>(grid).FirstOrDefault(s => s.Item is not null) : null;
        if (grid is not null && drag is not null)
        {
            var item = drag.Item!;
            (int, int)? free = null;
            (int, int)? blocked = null;
            // The dragged item is left out so its own cells never count as occupied.
            var peers = grid.Items.Where(o => o != item).ToList();
            // Searches rows from the top and columns from the right for the first spot where the
            // item fits a 10 by 6 grid, overlaps no peer on both axes and differs from its current
            // place. A 2 by 1 item starts at x 8, covering columns 8 and 9.
            for (var y = 0; y + item.H <= 6 && free is null; y++)
                for (var x = 9 - item.W + 1; x >= 0 && free is null; x--)
                    if (!peers.Any(o => x < o.X + o.W && o.X < x + item.W
                        && y < o.Y + o.H && o.Y < y + item.H)
                        && (x != item.X || y != item.Y)) free = (x, y);
            // Top-left cell of the first peer larger than one cell, used only to hover the drag
            // over an occupied area; null when every peer is single-cell.
            blocked = peers.Where(o => o.W > 1 || o.H > 1).Select(o => ((int, int)?)(o.X, o.Y)).FirstOrDefault();

            // The press goes to the centre of the slot's first cell, half a cell in from its
            // top-left corner.
            var from = drag.GetGlobalRect().Position + new Vector2(grid.Cell / 2f, grid.Cell / 2f);
            Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
                Position = from, GlobalPosition = from, ButtonMask = MouseButtonMask.Left });

            // When a blocked target exists the drag passes over it first, and the free move then
            // continues from that point instead of the start.
            if (blocked is var (bx, by))
            {
                // Cell centre from cell indices. With Cell 40, cell (2,1) lies (100, 60) from the grid's corner.
                var overBlocked = grid.GetGlobalRect().Position
                    + new Vector2(grid.Cell / 2f + bx * grid.Cell, grid.Cell / 2f + by * grid.Cell);
                await MoveMouse(from, overBlocked, held: true);
                await Wait(0.3);
                await Shot(dir, "items_06b_drag_blocked");
                from = overBlocked;
            }
            if (free is var (fx, fy))
            {
                var overFree = grid.GetGlobalRect().Position
                    + new Vector2(grid.Cell / 2f + fx * grid.Cell, grid.Cell / 2f + fy * grid.Cell);
                await MoveMouse(from, overFree, held: true);
                await Wait(0.3);
                await Shot(dir, "items_06_drag_fits");
                var release = overFree;
                Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
                    Position = release, GlobalPosition = release });
                await Wait(0.8);
                await Shot(dir, "items_06c_moved");
            }
            else
            {
                // With no free cell the GUI drag is cancelled and the button released where it
                // stands, so no held button carries over into later steps.
                GetViewport().GuiCancelDrag();
                Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
                    Position = from, GlobalPosition = from });
            }
        }

        /* Second page and the modern costume */
        Inventory.ShowPage(1);
        await Wait(0.3);
        await Shot(dir, "items_06d_page2");
        Inventory.ShowPage(0);
        // Modern view is switched on for one shot and switched back, so the following captures use
        // the default look.
        InventorySettings.ModernView = true;
        await Wait(0.5);
        await Shot(dir, "items_06e_modern");
        InventorySettings.ModernView = false;
        await Wait(0.3);

        /* Open a bag from the pack */
        var bag = Inventory.Carried.FirstOrDefault(i => i.IsBag);
        if (bag is not null)
        {
            Inventory.OpenBag(bag);
            await Wait(0.6);
            await Shot(dir, "items_06f_bag");
        }
        Inventory.Close();

        /* Store: open, then hover a stocked entry and a carried item */
        _session.Send(new ChatSendMessage { Text = "/store" + (_args.TryGetValue("store", out var storeHp) ? " " + storeHp : "") }.Write());
        await Wait(2.0);
        await Shot(dir, "items_07_store");
        // Picks the stocked item with the most properties from the grid whose drag source is
        // "store"; items without Info count as zero.
        var ware = Descendants<ItemGrid>(Store).FirstOrDefault(g => g.DragSource == "store") is { } shop
            ? Descendants<ItemSlot>(shop).Where(t => t.Item is not null).OrderByDescending(t => t.Item!.Info?.Properties.Count ?? 0).FirstOrDefault() : null;
        if (ware is not null)
        {
            await Hover(ware);
            await Shot(dir, "items_08_store_tooltip");
            Click(ware, MouseButton.Left);
            await Wait(0.3);
            var bought = ware.Item!;
            // The confirm action does nothing and the overlay is cancelled after the shot, so no
            // purchase is made. The remaining gold is clamped: with 50 gold and a price of 80 it
            // reads 0 left.
            ConfirmOverlay.Show(Store, "Confirm purchase",
                $"Buy {bought.Name} for {ItemUi.Gp(bought.Price)}? You will have {ItemUi.Gp(Math.Max(0, Inventory.Gold - bought.Price))} left.",
                "Buy", () => { });
            await Wait(0.4);
            await Shot(dir, "items_09_store_confirm");
            foreach (var ov in Descendants<ConfirmOverlay>(Store)) ov.Cancel();
            await Wait(0.2);
        }
        // The seller side is the store's grid whose drag source is "pack".
        var sell = Descendants<ItemGrid>(Store).FirstOrDefault(g => g.DragSource == "pack") is { } mine ? Descendants<ItemSlot>(mine).FirstOrDefault(t => t.Item is not null) : null;
        if (sell is not null)
        {
            await Hover(sell);
            await Shot(dir, "items_10_store_sell_tooltip");
        }
        InventorySettings.ModernView = true;
        await Wait(0.5);
        await Shot(dir, "items_10b_store_modern");
        InventorySettings.ModernView = false;
        await Wait(0.2);
        Store.Close();
        await Wait(0.3);

        /* Loot: ask for a container, then hover its contents */
        _session.Send(new ChatSendMessage { Text = "/loot" }.Write());
        await Wait(3.0);
        Inventory.Toggle();
        await Wait(1.5);
        // Searched from this node down, because the container panel need not sit under the
        // inventory.
        var loot = Descendants<ContainerPanel>(this).FirstOrDefault();
        var looted = loot is not null ? Descendants<ItemSlot>(loot).FirstOrDefault(s => s.Item is not null) : null;
        if (looted is not null) await Hover(looted);
        // Taken even when no container or item was found, so the file exists either way.
        await Shot(dir, "items_11_loot");
        loot?.Close();
        Inventory.Close();

        /* Examine an item, then the nearest other object */
        var examined = Inventory.Equipped.GetValueOrDefault(4) ?? Inventory.Carried.FirstOrDefault();
        if (examined is not null)
        {
            Examine.Examine(examined.Id);
            await Wait(1.0);
            await Shot(dir, "items_12_examine_item");
        }
        var me = _session.Controlled;
        // Nearest other object by squared distance; with no controlled object distances are
        // measured from the origin, and with no other object the controlled object itself is
        // examined.
        var other = _session.Objects.Values.Where(o => o != me).OrderBy(o => o.GlobalPosition.DistanceSquaredTo(me?.GlobalPosition ?? default)).FirstOrDefault();
        Examine.Examine(other?.ObjectId ?? _session.ControlledId);
        await Wait(1.0);
        await Shot(dir, "items_13_examine_creature");
        Examine.Close();

        /* Split a stack */
        Inventory.Toggle();
        await Wait(1.0);
        // A slot with no item yields a null stack, which compares false, so only real stacks above
        // one qualify.
        var stackable = Descendants<ItemSlot>(Inventory).FirstOrDefault(s => s.Item?.Stack > 1);
        if (stackable is not null)
        {
            Inventory.ShowSplit(stackable.Item!);
            await Wait(0.4);
            await Shot(dir, "items_14_split");
        }
        GetTree().Quit();
    }

    /// <summary>
    /// Lazy depth-first walk that yields each node before its own descendants and never the root;
    /// it reads the tree as it is at enumeration time.
    /// </summary>
    static IEnumerable<T> Descendants<T>(Node root) where T : Node
    {
        foreach (var child in root.GetChildren())
        {
            if (child is T match) yield return match;
            foreach (var d in Descendants<T>(child)) yield return d;
        }
    }

    static Vector2 Center(Control c) => c.GetGlobalRect().GetCenter();

    /// <summary>A drag only starts on motion, so move a few steps with the button held.</summary>
    async Task MoveMouse(Vector2 from, Vector2 to, bool held, int steps = 10)
    {
        // Starting at 1 means the first event has already moved a tenth of the way (with 10 steps)
        // and the last lands exactly on the target; every step reports the same Relative offset.
        for (int i = 1; i <= steps; i++)
        {
            var p = from.Lerp(to, (float)i / steps);
            Mouse(new InputEventMouseMotion { Position = p, GlobalPosition = p, Relative = (to - from) / steps,
                ButtonMask = held ? MouseButtonMask.Left : default });
            await Wait(0.03);
        }
    }

    /// <summary>Every synthesized mouse event also sets the game's pointer override,
    /// so the object-under-cursor lookup sees where the capture is pointing.</summary>
    void Mouse(InputEvent e)
    {
        // Set before pushing so any lookup triggered by the event already sees the new position.
        if (e is InputEventMouse pointer) _interaction.PointerOverride = pointer.Position;
        GetViewport().PushInput(e);
    }

    async Task Hover(Control c)
    {
        // Moving to a corner first makes the final move an entry into the control even if the
        // pointer was already over it.
        var away = new Vector2(4, 4);
        Mouse(new InputEventMouseMotion { Position = away, GlobalPosition = away });
        await Wait(0.15);
        var over = Center(c);
        Mouse(new InputEventMouseMotion { Position = over, GlobalPosition = over, Relative = new Vector2(1, 0) });
        // The 1.1 second pause follows every hover, so callers can take a shot right after it.
        await Wait(1.1);
    }

    void Click(Control c, MouseButton button, bool doubleClick = false)
    {
        var p = Center(c);
        // Only the press carries the mask; the release is sent with no button held.
        var mask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;
        Mouse(new InputEventMouseButton
        {
            ButtonIndex = button, Pressed = true, Position = p, GlobalPosition = p,
            DoubleClick = doubleClick, ButtonMask = mask
        });
        Mouse(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = p, GlobalPosition = p });
    }

    async Task CaptureShaders(string dir)
    {
        Directory.CreateDirectory(dir);
        // Parsed with the invariant culture so "2.5" is read the same under any locale; a missing
        // or unreadable value falls back to 8 seconds.
        await Wait(_args.TryGetValue("shader-wait", out var sw)
                   && double.TryParse(sw, CultureInfo.InvariantCulture, out var swt) ? swt : 8.0);
        if (_args.TryGetValue("shader-script", out var script))
        {
            _session.Send(new ChatSendMessage { Text = "/script " + script }.Write());
            GD.Print("[capture] ran " + script);
            await Wait(_args.TryGetValue("shader-after", out var sa)
                       && double.TryParse(sa, CultureInfo.InvariantCulture, out var sat) ? sat : 4.0);
        }
        if (_args.TryGetValue("shader-focus", out var focus))
        {
            // Freed creature views are skipped and tags are matched ignoring case; when nothing
            // matches, every known tag is printed instead.
            var target = _session.Objects.Values.OfType<CreatureView>()
                .FirstOrDefault(c => GodotObject.IsInstanceValid(c) && c.Tag.Equals(focus, StringComparison.OrdinalIgnoreCase));
            if (target is not null) _camera.Target = target;
            else if (focus is not null) GD.Print("[capture] no creature tagged " + focus + ": "
                + string.Join(", ", _session.Objects.Values.OfType<CreatureView>().Select(c => c.Tag)));
        }
        // Pitch is in degrees, negative looking down; s5 repeats s4 from the opposite side.
        var shots = new List<(string Name, float Pitch, float Distance)>
        {
            ("s1_ground", -40f, 10f), ("s2_horizon", -6f, 12f), ("s3_above", -80f, 18f),
            ("s4_close", -35f, 3.5f), ("s5_back", -35f, 3.5f)
        };
        // The two near shots are added only when the camera follows something other than the
        // controlled object, which happens when a focus match was found.
        if (_camera.Target != _session.Controlled)
            shots.AddRange(
            [
                ("s6_near", -15f, 1.8f), ("s7_near_back", -15f, 1.8f)
            ]);
        foreach (var (name, pitch, distance) in shots)
        {
            _camera.Pitch = Mathf.DegToRad(pitch);
            _camera.Distance = distance;
            // The yaw change persists, so s6 is taken from the flipped side and s7's second half
            // turn brings the camera back to the starting yaw.
            if (name is "s5_back" or "s7_near_back") _camera.Yaw += Mathf.Pi;
            await Wait(1.5);
            await Shot(dir, name);
        }
        // The loaded shader programs and where the player stands.
        var listing = new List<string>();
        // Programs are sorted by key so the listing order is stable between runs.
        if (_session.Content?.Sellarenls.Shaders is { } shaders)
            foreach (var (hash, module) in shaders.Programs.OrderBy(p => p.Key))
                listing.Add(hash + ": " + module);
        // This session's uniform history -- what ran before this listing was captured.
        listing.AddRange(ShaderGlobals.History.Select(h => "uniform " + h));
        if (_session.Controlled is { } me && GodotObject.IsInstanceValid(me))
            listing.Add($"player {me.GlobalPosition.X:0.00} {-me.GlobalPosition.Z:0.00} {me.GlobalPosition.Y:0.00} (area coordinates)");
        File.WriteAllLines(Path.Combine(dir, "shaders.txt"), listing);
        GetTree().Quit();
    }

    /// <summary>Acts on a VISUAL| line from the scene log: a wall step re-runs the rest
    /// after that many seconds, a shot is queued for later in the run, and input steps
    /// go to the key queue.</summary>
    void VisualLog(string line)
    {
        var marker = line.IndexOf("VISUAL|", StringComparison.Ordinal);
        if (marker < 0) return;
        RecordVisualAudioNote(line);
        // Seven skips the marker itself; "VISUAL|wall|2|shot|a" splits into wall, 2, shot, a.
        var p = line[(marker + 7)..].Trim().Split('|');
        // A wall step rebuilds the remaining fields as a new line and feeds it back after the
        // delay, so "wall|2|shot|a" becomes "VISUAL|shot|a" two seconds later and passes through
        // the audio note again.
        if (p.Length > 2 && p[0] == "wall" && double.TryParse(p[1], CultureInfo.InvariantCulture, out var wait))
        {
            var later = "VISUAL|" + string.Join('|', p[2..]);
            Task.Delay(TimeSpan.FromSeconds(wait)).ContinueWith(_ => VisualLog(later));
            return;
        }
        // Queues the shot name together with the whole line from the marker on.
        if (p.Length >= 2 && p[0] == "shot") { _visualShots.Enqueue((p[1], line[marker..].Trim())); return; }
        // Split always returns at least one field, so p[0] is safe here even for an empty tail.
        if (p[0] == "done") { _visualDone = true; return; }
        if (p[0] == "note" && _visualDir is not null)
        {
            File.AppendAllText(Path.Combine(_visualDir, "notes.txt"), line[marker..].Trim() + "\n");
            return;
        }
        // Key 9 highlights every object while it is held down.
        if (p.Length >= 3 && p[0] == "key" && p[1] == "9") { Interaction.ForceHighlightAll = p[2] == "down"; return; }
        // Each queued step needs a minimum field count (key and keyshot 3, hover and clicks 2,
        // mouse 3, burst 4); shorter lines fall through and are ignored.
        if (p.Length >= 3 && p[0] is "key" or "keyshot")
        { _visualKeys.Enqueue(p); return; }
        if (p.Length >= 2 && p[0] == "hover") { _visualKeys.Enqueue(p); return; }
        if (p.Length >= 2 && p[0] is "click" or "rightclick") { _visualKeys.Enqueue(p); return; }
        // Mouse look is raw motion, not a key, so it cannot ride the key path.
        if (p.Length >= 3 && p[0] == "mouse") { _visualKeys.Enqueue(p); return; }
        if (p.Length >= 4 && p[0] == "burst") { _visualKeys.Enqueue(p); return; }
    }

    /// <summary>Counts denied item moves and records the character sheet, both only
    /// for the player's own character.</summary>
    void VisualNotify(NotifyMessage m)
    {
        // Both notifications count only when their subject is the controlled object's id.
        if (m.Kind == "inventory-denied" && m.Subject == _session.ControlledId) _visualInventoryDenials++;
        if (m.Kind == "character-sheet" && m.Subject == _session.ControlledId) _visualCharacterId = m.Subject;
    }

    /// <summary>A failing scene is logged and ends the run with exit code 1.</summary>
    async Task CaptureVisual(string dir)
    {
        // Any exception from the scene is printed and the tree quits with exit code 1.
        try
        {
            await RunVisualScene(dir);
        }
        catch (Exception e)
        {
            GD.PrintErr($"[visual] scene stopped by {e}");
            GetTree().Quit(1);
        }
    }
}
