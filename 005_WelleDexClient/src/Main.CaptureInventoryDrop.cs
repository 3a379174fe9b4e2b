/*
 * Drags the first non-plot carried item out of the inventory onto a fixed world point twice,
 * recording each stage. The first time key 27 is pressed before release, after which the item must
 * still be carried with page 0 shown. The second drag passes over a page tab on the way, after
 * which the item must leave the carried list with the page still 0. Record adds a row and a
 * screenshot per stage; the rows go to inventory-drop.json. With no catch, a failed condition
 * throws through the finally, which still writes the rows, restores ModernView and quits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Game;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;

namespace WelleDex.Client;

public partial class Main
{
    /// <summary>Headless manual inventory gesture evidence.</summary>
    private async Task CaptureInventoryDrop(string dir)
    {
        await Wait(2.0);
        // Audio evidence is started, and saved in finally, only when the visual-audio argument is
        // present.
        if (_args.ContainsKey("visual-audio")) StartVisualAudioEvidence();
        _input.ToggleInventory?.Invoke();
        await Wait(1.0);
        var classic = ClassicInventory.Current;
        var oldView = InventorySettings.ModernView;
        // Only the modern layout switches ModernView off here; finally restores the captured value
        // either way.
        if (classic == null)
        {
            InventorySettings.ModernView = false;
            await Wait(0.2);
        }
        var grid = classic == null ? Descendants<ItemGrid>(Inventory).First(g => g.DragSource == "pack") : null;
        var carried = classic?.Data.Carried ?? Inventory.Carried;
        var item = carried.First(i => i.Info?.Plot != true);
        var world = classic != null ? new Vector2(700, 450) : new Vector2(150, 250);
        // In the classic window this is the centre of the tab for page 1; in the modern one, of
        // the first page-tab control.
        var page = classic != null
            ? Descendants<ClassicInventoryWindow.InvTab>(classic.Inventory).First(t => t.Page == 1).GetGlobalRect().GetCenter()
            : Descendants<GridPageTabs>(Inventory).First().GetGlobalRect().GetCenter();
        var rows = new List<object>();
        var passed = false;
        int CurrentPage(ClassicItems? classic, ItemGrid? grid) => classic?.Inventory.Grid.Page ?? grid!.Page;
        // Same flip as the classic grid's rows. Y is taken modulo Rows so items on later pages map
        // onto the visible page: Rows 6, Y 8, H 1 gives 6 - 2 - 1 + .5 = 3.5.
        Vector2 PointForEntry(ItemEntry item)
        {
            if (classic != null)
            {
                ClassicItemGrid grid = classic.Inventory.Grid;
                return grid.GetGlobalRect().Position +
                    new Vector2(
                        (item.X + .5f) * grid.Cell.X,
                        (grid.Rows - item.Y % grid.Rows - item.H + .5f) *
                            grid.Cell.Y);
            }
            // The modern point is the centre of the first cell of the slot showing this item.
            return Descendants<ItemSlot>(grid).First(s => s.Item?.Id == item.Id)
                .GetGlobalRect().Position + Vector2.One * grid.Cell / 2;
        }
        // Rereads the carried list on each call, so it reflects transfers made after the start.
        bool IsCarried(ItemEntry entry) =>
            (classic?.Data.Carried ?? Inventory.Carried).Any(i => i.Id == entry.Id);
        async Task Record(string dir, List<object> rows, string name)
        {
            RecordVisualAudioNote($"VISUAL|note|{name}");
            rows.Add(new {
                Name = name, ItemId = item.Id, Open = IsCarried(item), Page = CurrentPage(classic, grid),
                Dragging = GetViewport().GuiIsDragging(),
                ObjectPosition = _session.Objects.TryGetValue(item.Id, out WelleDex.Client.Views.ObjectView view) ? view.Position.ToString() : null
            });
            await Shot(dir, name);
        }
        try
        {
            await Record(dir, rows, "a_before");
            var from = PointForEntry(item);
            Button(from, MouseButton.Left, true);
            await MovePushed(from, world, true, 10);
            await Wait(0.20);
            VisualKey(27, true);
            VisualKey(27, false);
            await Wait(0.10);
            Button(world, MouseButton.Left, false);
            await Wait(1.50);
            await Record(dir, rows, "b_cancelled");
            if (!IsCarried(item) || CurrentPage(classic, grid) != 0)
                throw new InvalidOperationException("Cancelled drag changed inventory ownership/page");
            from = PointForEntry(item);
            Button(from, MouseButton.Left, true);
            // Six steps onto the tab, a pause, then six on to the world point, with the button
            // held throughout.
            await MovePushed(from, page, true, 6);
            await Wait(0.10);
            await MovePushed(page, world, true, 6);
            await Record(dir, rows, "c_crossed_tab");
            Button(world, MouseButton.Left, false);
            await Wait(0.20);
            await Record(dir, rows, "d_queued");
            // Polls up to 100 times at 0.15s, about 15 seconds, for the item to leave the carried
            // list.
            for (var wait = 0; wait < 100 && IsCarried(item); wait++) await Wait(0.15);
            await Record(dir, rows, "e_finished");
            if (IsCarried(item) || CurrentPage(classic, grid) != 0)
                throw new InvalidOperationException("Completed ground drop failed or changed the page");
            passed = true;
            GD.Print("[inventory-drop] cancellation, page retention and completed ground drop passed");
        }
        finally
        {
            if (_args.ContainsKey("visual-audio")) SaveVisualAudioEvidence(dir);
            InventorySettings.ModernView = oldView;
            File.WriteAllText(Path.Combine(dir, "inventory-drop.json"), System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }
}
