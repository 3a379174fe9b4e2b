/*
 * Drives the classic inventory UI through a fixed script of pointer presses, pointer moves and
 * direct window calls, saving a named capture after each step and then quitting the tree. Launch
 * arguments in _args choose the path. A texture dump runs first if it is asked for.
 * classic-inv-scene hands over to the other overload, classic-inv-tips walks tooltips and quits,
 * and otherwise the full pass covers the pack, menus, split, equipping, the hotbar, the store and
 * loot. Local helpers turn grid cell coordinates into screen points, so each synthetic click lands
 * on a cell the grid reports for an item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using static WelleDex.Client.UI.ActionBar;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Runs a scripted pass over the classic inventory window, saves a screenshot of each step
    /// into <paramref name="dir"/>, and quits. With classic-inv-scene it hands over to the scene
    /// overload; with classic-inv-tips it only walks the tooltips.
    /// </summary>
    private async Task ClassicInventoryScene(string dir)
    {
        // The grid's Y runs from the bottom and wraps every Rows rows, so an item's top row is Rows -
        // (Y % Rows) - H; both points are the centre of a single cell, not of the whole item.
        static Vector2 CellCenter(ClassicItemGrid g, int x, int topRow)
            => g.GetGlobalRect().Position + new Vector2((x + .5f) * g.Cell.X, (topRow + .5f) * g.Cell.Y);
        // Example: with Rows 10, an item at Y 13 and H 2 gives 13 % 10 = 3, so its top row is 10 -
        // 3 - 2 = 5, and the point is the centre of cell (X, 5).
        static Vector2 ItemCenter(ClassicItemGrid g, ItemEntry i)
            => CellCenter(g, i.X, g.Rows - (i.Y % g.Rows) - i.H);
        // Created before anything else so the texture dump and every Shot have a target;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // The stock pieces the pass looks for, by base item: the gold pile (as the gold-placement
        // capture finds it) and the potions (as the hotbar capture finds them).
        const int GoldCoins = 76, Potions = 49;
        // An item counts as a ring if its slot flags include either ring slot; a null Info gives 0
        // and so false.
        static bool IsRing(ItemEntry x) => ((x.Info?.Slots ?? 0) & (WelleDex.Game.Objects.EquipSlot.LeftRing | WelleDex.Game.Objects.EquipSlot.RightRing)) != 0;
        await Wait(2);

        // dump textures on demand
        if (_args.TryGetValue("dump-textures", out var names)
            && _session.Content is { } dev)
        {
            // Runs only when the session has Content; files go to a tex subfolder of dir.
            var cc = ClassicAssets.For(dev);
            var td = Path.Combine(dir, "tex");
            Directory.CreateDirectory(td);
            // Names are comma-separated with empty entries dropped; a name with no texture or no
            // image is skipped silently, the rest are saved as <name>.png.
            foreach (var n in names.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (cc.Texture(n) is not { } tx) continue;
                if (tx.GetImage() is not { } im) continue;
                im.SavePng(Path.Combine(td, n + ".png"));
            }
        }

        var client = ClassicInventory.Current;
        // Every later step needs the classic inventory, so without it the run logs an error and
        // quits at once.
        if (client is null)
        {
            GD.PrintErr("[classic-inv] not in classic mode (--ui classic)");
            GetTree().Quit();
            return;
        }

        if (_args.ContainsKey("classic-inv-scene"))
        {
            await ClassicInventoryScene(dir, client);
            return;
        }

        var inv = client.Inventory;
        Away();
        _input.ToggleInventory?.Invoke();
        await Wait(2);
        var lists = client.Data;
        // Only under classic-inv-tips does this poll, up to 20 times at 0.5 each, until the
        // carried list fills; in the other mode the condition is false on the first check.
        for (var i = 0; i < 20 && lists.Carried.Count == 0 && _args.ContainsKey("classic-inv-tips"); i++)
            await Wait(0.5);

        GD.Print($"[classic-inv] weight {lists.Weight} normal {lists.NormalLoad}" +
                 $" heavy {lists.HeavyLoad} gold {lists.Gold} items {lists.Carried.Count}");
        foreach (var it in lists.Carried)
            GD.Print($"[classic-inv]   {it.Name} at {it.X},{it.Y} {it.W}x{it.H} icon {string.Join('/', it.Icon)}");
        await Shot(dir, "inv_01_inventory");

        if (_args.ContainsKey("classic-inv-tips"))
        {
            var pack = inv.Grid;
            // at tracks where the pointer was last sent, so each Tips move starts from where the
            // previous one ended.
            var at = new Vector2(900, 600);
            var n = 0;
            // Reads HoverShown 0.05 after arriving and again 0.6 later, logging both with the
            // placement, so the immediate and settled tooltip can be compared; n numbers the
            // captures tip_00, tip_01 and so on.
            async Task Tips(string name, Vector2 to)
            {
                await MovePushed(at, to, false, 4);
                at = to;
                await Wait(0.05);
                // "(none)" stands in when there is no HUD or nothing is shown.
                var now = string.Join(" | ", ClassicHud.Current?.HoverShown ?? new[] { "(none)" });
                await Wait(0.6);
                GD.Print($"[classic-inv] tip {n} '{name}': at once '{now}', later '{string.Join(" | ", ClassicHud.Current?.HoverShown ?? new[] { "(none)" })}' {ClassicHud.Current?.HoverPlacement}");
                await Shot(dir, $"tip_{n++:00}");
            }
            // Gold piles are ordered by Y then X so the capture order is stable between runs.
            var gold = pack.Items.Where(x => x.BaseItem == GoldCoins)
                .OrderBy(x => x.Y).ThenBy(x => x.X);
            // Gold piles come first, then every equipment slot holding an item; ToList fixes the
            // list before any pointer moves.
            var sources = gold.Select(x => (x.Name, ItemCenter(pack, x)))
                .Concat(inv.Slots.Values.Where(s => s.Item is not null)
                    .Select(s => (s.Name.ToString(), s.GetGlobalRect().GetCenter())))
                .ToList();
            foreach (var (name, from) in sources)
                await Tips(name, from);

            // move a stack a few cells over and show its tooltip once more
            if (pack.Items.FirstOrDefault(x => x.BaseItem == GoldCoins) is { } moved)
            {
                var start = ItemCenter(pack, moved);
                // 9.5 and 2.5 cells from the grid's top-left corner is the centre of column 9, row
                // 2.
                var to = pack.GetGlobalRect().Position + new Vector2(9.5f * pack.Cell.X, 2.5f * pack.Cell.Y);
                await MovePushed(at, start, false, 4);
                // Picks up with a full press and release, carries with the button up over 6 steps,
                // then drops with a second press and release.
                Button(start, MouseButton.Left, true);      // pick up
                await Wait(0.05);
                Button(start, MouseButton.Left, false);
                await MovePushed(start, to, false, 6);
                Button(to, MouseButton.Left, true);         // put down
                await Wait(0.05);
                Button(to, MouseButton.Left, false);
                await Wait(1);
                // The tooltip is probed one pixel right of the drop point.
                await Tips(moved.Name + " (moved)", to + new Vector2(1, 0));
            }
            GetTree().Quit();
            return;
        }

        // hover over a carried item so its tooltip shows
        var grid = inv.Grid;
        // The item with the lowest Y, then the lowest X, is used for the hover and drag captures.
        var first = grid.Items.OrderBy(x => x.Y).ThenBy(x => x.X).FirstOrDefault();
        if (first is not null)
        {
            await MovePushed(new Vector2(640, 400), ItemCenter(grid, first), false, 10);
            await Wait(1.2);
            await Shot(dir, "inv_02_tooltip");

            // drag that item to an empty cell
            var start = ItemCenter(grid, first);
            // Column 9 of the top row is the drop target.
            var at2 = CellCenter(grid, 9, 0);
            Button(start, MouseButton.Left, true);
            // Unlike the stack steps below, this drag keeps the button held during the move and
            // releases at the target.
            await MovePushed(start, at2, true, 10);
            await Wait(0.3);
            await Shot(dir, "inv_03_drag");
            Button(at2, MouseButton.Left, false);
            await Wait(1);
            await Shot(dir, "inv_04_dropped");

            // Prefers a stack of at least 100 and falls back to the item just dragged.
            var pieces = grid.Items.FirstOrDefault(x => x.Stack >= 100) ?? first;
            var p = ItemCenter(grid, pieces);
            Button(p, MouseButton.Left, true);
            Button(p, MouseButton.Left, false);    // pick up
            await Wait(0.2);
            var off = CellCenter(grid, 0, 0);
            await MovePushed(p, off, false, 10);
            await Wait(0.3);
            await Shot(dir, "inv_05_carry");
            Button(off, MouseButton.Left, true);
            Button(off, MouseButton.Left, false);  // put back
            await Wait(1);
            await Shot(dir, "inv_06_put_down");
        }

        // second pack page
        grid.Page = 1;
        await Wait(0.3);
        await Shot(dir, "inv_07_page2");
        // The grid is set back to page 0 before the menu, split and equip steps.
        grid.Page = 0;
        await Wait(0.2);

        // context menu and examine window
        var food = grid.Items.FirstOrDefault();
        if (food is not null)
        {
            var fp = ItemCenter(grid, food);
            Button(fp, MouseButton.Right, true);
            Button(fp, MouseButton.Right, false);
            await Wait(0.4);
            await Shot(dir, "inv_08_menu");

            // Radial may be null, in which case no menu entry is chosen.
            client.Data.Radial?.Choose("Examine");
            await Wait(1.2);
            await Shot(dir, "inv_09_examine");
            client.Examine.Close();
        }

        // split dialog for a stack
        var stack = grid.Items.FirstOrDefault(x => x.Stack >= 2);
        if (stack is not null)
        {
            // The split dialog is opened directly, not through the pointer.
            client.Split.Show(stack);
            await Wait(0.4);
            await Shot(dir, "inv_10_split");
            client.Split.Close();
        }

        // equip drag: a ring into the hand
        var ring = grid.Items.FirstOrDefault(IsRing);
        // Skipped when there is no ring in the pack or no equipment slot with key 4.
        if (ring is not null && inv.Slots.TryGetValue(4, out var hand))
        {
            var rp = ItemCenter(grid, ring);
            var to = hand.GetGlobalRect().GetCenter();
            Button(rp, MouseButton.Left, true);
            await MovePushed(rp, to, true, 10);
            await Wait(0.3);
            await Shot(dir, "inv_11_equip_drag");
            Button(to, MouseButton.Left, false);
            await Wait(1.2);
            await Shot(dir, "inv_12_equipped");
        }

        // quick slot: drag a potion onto the first usable hotbar slot
        var potion = grid.Items.FirstOrDefault(x => x.BaseItem == Potions);
        // Classic quick slots under the HUD layer are tried before action bar slots, and the first
        // visible one wins; with none, the default tuple has a null control and the step is
        // skipped.
        var quick = ((IEnumerable<(Control, int)>)Descendants<ClassicQuickSlot>(_hudLayer()).Select(s => ((Control)s, s.Index)))
            .Concat(Descendants<ActionSlotView>(ActionBar).Select(s => ((Control)s, s.Index)))
            .FirstOrDefault(q => q.Item1.IsVisibleInTree());
        Control? hotbar = quick.Item1;
        var hotbarIndex = quick.Item2;
        if (potion is not null && hotbar is not null)
        {
            var target = new { Index = hotbarIndex };
            var pp = ItemCenter(grid, potion);
            var to = hotbar.GetGlobalRect().GetCenter();
            Button(pp, MouseButton.Left, true);
            await MovePushed(pp, to, true, 20);
            Button(to, MouseButton.Left, false);
            await Wait(0.5);
            // Reads the slot back from the current bar page and logs it beside the potion id, so
            // the result of the drop can be checked in the log.
            var slot = ActionBar.Get(ActionBar.Page, target.Index);
            GD.Print($"[classic-inv] quickbar slot {target.Index}: {slot?.Kind} {slot?.Item}" +
                     $" (potion {potion.Id})");
            await Shot(dir, "inv_12b_quickbar");
            ActionBar.Set(ActionBar.Page, target.Index, null);   // leave the live bar alone
        }

        // store: ask the server to open one, hover a ware and show the buy question
        Away();
        inv.Close();
        await Wait(0.3);
        // Any value of the store argument is appended after a space.
        _session.Send(new ChatSendMessage { Text = "/store" + (
            _args.TryGetValue("store", out var spots) ? " " + spots : "") }.Write(), true);
        await Wait(2.5);
        await Shot(dir, "inv_13_store");
        // Runs only if the store opened within the 2.5 wait.
        if (client.Store.IsOpen)
        {
            var grid2 = client.Store.Grid;
            // The first ware whose category is "weapon" is hovered.
            if (grid2.Items.FirstOrDefault(x => x.Info?.Category == "weapon") is { } ware)
            {
                await MovePushed(new Vector2(640, 400), ItemCenter(client.Store.Grid, ware), false, 10);
                await Wait(1.2);
                GD.Print($"[classic-inv] store hover over {GetViewport().GuiGetHoveredControl()?.GetPath()}:" +
                         $" '{string.Join(" | ", ClassicHud.Current?.HoverShown ?? ["(none)"])}'" +
                         $" ware '{ware.Name}'");
                await Shot(dir, "inv_14_store_hover");
                await DropFriendly(client.Store.Grid, client.Store.Grid.Items, "inv_14b_store_ware_ring", i => i.Name);
                // The callback is empty, so the dialog is only captured and nothing is bought; N0
                // formats the price with group separators.
                client.Confirm.Ask($"Buy {ware.Name} for {ware.Price:N0} gp?", () => { });
                await Wait(0.4);
                await Shot(dir, "inv_15_store_confirm");
                client.Confirm.Close();
                await Wait(0.6);
            }
            // If the pack is closed at this point, it is toggled open so the pack capture has a
            // visible grid.
            if (!inv.IsOpen)
            {
                _input.ToggleInventory?.Invoke();
                await Wait(1);
            }
            await DropFriendly(inv.Grid, inv.Grid.Items, "inv_15c_store_pack_ring", i => i.Name);
            Away();
            client.Store.Close();
            await Wait(0.5);
        }

        // a looted container
        _session.Send(new ChatSendMessage { Text = "/loot" }.Write(), true);
        await Wait(3);
        await Shot(dir, "inv_16_container");
        // The pack and container captures run only when the loot request opened a container.
        if (inv.ContainerOpen)
        {
            await DropFriendly(inv.Grid, inv.Grid.Items, "inv_17_container_pack_ring", null);
            await DropFriendly(inv.ContainerGrid, inv.ContainerGrid.Items, "inv_18_container_item_ring", null);
            // Only pack rings other than the entry with Id 1008 are used.
            await DropFriendly(inv.Grid, inv.Grid.Items.Where(x => IsRing(x) && x.Id != 1008), "inv_19_bag_ring", null);
        }
        inv.Close();
        await Wait(0.3);

        GetTree().Quit();

        // picks an item up from a grid, carries it to the first cell and takes a screenshot
        async Task DropFriendly(ClassicItemGrid from, IEnumerable<ItemEntry> items, string name,
            Func<ItemEntry, string>? caption)
        {
            // Takes the first ring, else the first item; an empty sequence returns without a
            // capture.
            var it = items.FirstOrDefault(IsRing) ?? items.FirstOrDefault();
            if (it is null) return;
            var p = ItemCenter(from, it);
            // A press and release picks the item up; it is then carried with the button up to cell
            // (0, 0) and captured there, not put down.
            Button(p, MouseButton.Left, true);
            Button(p, MouseButton.Left, false);
            await Wait(0.2);
            var pak = CellCenter(from, 0, 0);
            await MovePushed(p, pak, false, 10);
            await Wait(0.3);
            await Shot(dir, name);
        }
    }
}
