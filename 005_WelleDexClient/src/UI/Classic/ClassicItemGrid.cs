using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Inventory;

namespace WelleDex.Client.UI.Classic;

/// Paged inventory grid. `Page` indexes which vertical slice of `Rows` rows is currently shown.
public partial class ClassicItemGrid : ClassicItemControl {
    public int Columns = 10, Rows = 6;
    public Vector2 Cell = new(33.1f, 33.1f);
    public GridSpec Spec = GridSpec.Backpack;

    /// Raised with the dropped drag and the inventory cell (x, y) it lands on, or (-1, -1) where
    /// the grid drops anywhere.
    public Action<ItemDrag, int, int> Dropped;

    /// Whether an item's icon is drawn dimmed.
    public Func<ItemEntry, bool> Dim;

    /// The item to show as selected/inspected (a secondary highlight distinct from hover).
    public uint SelectedId;

    /// Whether a drop is handed on wherever it is released rather than placed at a cell of this grid.
    public bool DropAnywhere;

    /// Size of one grid cell.
    protected override Vector2 GridCell => Cell;

    public IReadOnlyList<ItemEntry> Items => _items;
    private List<ItemEntry> _items = [];
    private int _page;
    public event Action PageChanged;

    /// Where a dragged icon would land if it were released now — the cells it would occupy on this
    /// page (top-left x, y, w, h) and whether that is a legal drop.
    internal (int X, int Y, int W, int H, bool Fits)? CaptureDropTarget => _target;

    public void SetItems(IEnumerable<ItemEntry> items) {
        // Items with a negative X or Y are not on the grid and are left out.
        _items = items.Where(i => i.X >= 0 && i.Y >= 0).ToList();
        // Fewer items can mean fewer pages, so the page is pulled back into range.
        if (_page >= PageCount) _page = Math.Max(0, PageCount - 1);
        QueueRedraw();
    }

    /// The page shown, clamped to the pages there are.
    public int Page {
        get => _page;
        set {
            var p = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (p == _page) return;
            _page = p;
            // The hovered item is no longer on screen.
            HoverItem = null;
            QueueRedraw();
            PageChanged?.Invoke();
        }
    }

    public int PageCount {
        get {
            // Without fixed pages the count follows the lowest item bottom: Rows 6 and a bottom of
            // 13 give (13 + 5) / 6 = 3, and no items give 1.
            if (Spec.Pages <= 0)
                return Math.Max(1, ((_items.Select(i => i.Y + i.H).DefaultIfEmpty(0).Max()) + Rows - 1) / Rows);
            // A fixed spec counts only whole pages of `Rows` rows.
            return Math.Max(1, Spec.Pages * Spec.PageHeight / Rows);
        }
    }

    /// <summary>
    /// An item belongs to the page of its Y anchor alone, even if it reaches into the next page.
    /// </summary>
    public int CountOnPage(int page) => _items.Count(i => i.Y / Rows == page);

    // Inventory rows count up from the bottom of a page; screen rows count down from its top.
    private int TopRow(ItemEntry item) => Rows - item.Y % Rows - item.H;
    private bool OnPage(ItemEntry item) => item.Y / Rows == _page;

    protected override Rect2 ItemRect(ItemEntry item)
        => new(item.X * Cell.X, TopRow(item) * Cell.Y, item.W * Cell.X, item.H * Cell.Y);

    /// <summary>
    /// Items are drawn in list order, so the last match is the one drawn on top.
    /// </summary>
    protected override ItemEntry ItemAt(Vector2 local)
        => _items.LastOrDefault(i => OnPage(i) && ItemRect(i).HasPoint(local));

    public override void _Draw() {
        var bounds = new Rect2(Vector2.Zero, Size);
        // Cover the full item, not just its anchor cell.
        foreach (var it in _items)
        {
            if (!OnPage(it)) continue;
            var r = ItemRect(it).Intersection(bounds);
            if (r.Size.X <= 0 || r.Size.Y <= 0) continue;
            bool dragging = Carried?.Item.Id == it.Id;
            // Highlighted only when hovered or selected and not being dragged; a SelectedId of 0
            // selects nothing.
            var frame = dragging || it.Id != HoverItem?.Id && (SelectedId == 0 || it.Id != SelectedId)
                ? "gui_invm_unhl"
                : ClassicItemArt.Unusable(it) ? "gui_invm_hl_xuse" : "gui_invm_hl";
            if (frame != "gui_invm_unhl") ClassicItemArt.DrawCells(this, Assets.Texture(frame), r, Cell);
            var colour = dragging || Dim?.Invoke(it) == true ? new Color(1, 1, 1, 0.3f) : Colors.White;
            ClassicItemArt.DrawIcon(this, Assets, it, r, colour);
            // A dragged item shows no count.
            if (!dragging) ClassicItemArt.DrawCount(this, Assets, ClassicItemArt.CountOf(it), r);
        }

        if (_target is { } t) {
            var r = new Rect2(t.X * Cell.X, t.Y * Cell.Y, t.W * Cell.X, t.H * Cell.Y).Intersection(bounds);
            if (r.Size.X > 0 && r.Size.Y > 0)
                ClassicItemArt.DrawCells(this, Assets.Texture(t.Fits ? "gui_invm_hl" : "gui_invm_hl_xuse"), r, Cell);
        }
    }

    /// The cell a drop would land on: the cell under the pointer less the carried icon's grab cell,
    /// clamped into the page, with the inventory row of the item's bottom. Floored rather than
    /// truncated: `−0.05 / 33.1` truncates to `0` where flooring gives `−1`, which would mis-place
    /// the top row.
    private (int X, int Y, int PageY) Under(ItemDrag d, Vector2 m) {
        var pad = Cell;
        int gx = (int)MathF.Floor(m.X / pad.X) - d.GrabX;
        int gy = (int)MathF.Floor(m.Y / pad.Y) - d.GrabY;
        // With no clamp result the raw cell is kept.
        var c = InventoryGridPlacement.ClampToPage(new(Columns, Rows, 1), d.Item.W, d.Item.H, gx, gy, 0);
        if (c is { } p) (gx, gy) = p;
        // Inverse of TopRow: page 1 of 6 rows, gy 1, H 2 gives 6 + 6 - 1 - 2 = 9, and TopRow of Y
        // 9 gives 6 - 3 - 2 = 1.
        return (gx, gy, _page * Rows + Rows - gy - d.Item.H);
    }

    /// Whether the carried item may land at column `x`, page-local row `top` and inventory row `y`:
    /// inside this page and the spec, and onto free cells, a stack it joins, its own unmoved place,
    /// or room still found elsewhere in the grid.
    private bool Fits(ItemDrag d, int x, int top, int y) {
        var it = d.Item;
        // Page-local bounds, with top counted down from the page's top row.
        if (top < 0 || top + it.H > Rows || x < 0 || x + it.W > Columns) return false;
        if (!Spec.Contains(x, y, it.W, it.H)) return false;
        // Stacking: only onto a lone occupant of the same kind with room left in its stack.
        bool sameGrid = d.Holder == Holder && d.Source == Source;
        // Within the same grid and source the dragged item is left out, so it never blocks its own
        // landing.
        var hit = _items.Where(o => !sameGrid || o.Id != it.Id)
            .Where(o => x < o.X + o.W && o.X < x + it.W && y < o.Y + o.H && o.Y < y + it.H)
            .ToList();
        if (hit.Count == 0) return true;
        var occupant = hit.Count == 1 ? hit[0] : null;
        // A null Info counts as a max stack of 1, so the second MaxStack read is reached only when
        // Info is set.
        if (occupant != null && occupant.Name == it.Name && occupant.BaseItem == it.BaseItem
            && (occupant.Info?.MaxStack ?? 1) > 1 && occupant.Stack < occupant.Info.MaxStack)
            return true;
        // An item of this grid dropped back onto its own unmoved place.
        if (occupant != null && sameGrid && it.Slot < 0
            && occupant.W == it.W && occupant.H == it.H && occupant.X == x && occupant.Y == y) return true;
        // Otherwise: whether W×H still fits anywhere in the grid once the dragged item is set aside.
        var occ = InventoryGridPlacement.Occupied(_items.Where(o => !sameGrid || o.Id != it.Id)
            .Select(o => (o.X, o.Y, o.W, o.H)));
        // The drop still counts as legal if W×H fits anywhere across all spec pages, not just at
        // this cell.
        return InventoryGridPlacement.FirstFit(new(Spec.Width, Spec.PageHeight, Spec.Pages), it.W, it.H, occ).HasValue;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data) {
        var d = ItemDragging.From(data);
        if (d == null || AcceptsFrom?.Invoke(d) != true) { SetTarget(null); return false; }
        if (DropAnywhere)
            return d != Carried;
        var (x, top, y) = Under(d, Pointer);
        bool fits = Fits(d, x, top, y);
        SetTarget((x, top, d.Item.W, d.Item.H, fits));
        // The grid's own carried drag is always accepted, so releasing it where it does not fit
        // still reaches DropBack.
        return fits || d == Carried;
    }

    public override void _DropData(Vector2 atPosition, Variant data) {
        SetTarget(null);
        var d = ItemDragging.From(data);
        if (d == null) return;
        // DropBack is tried first, before any placement.
        if (DropBack(d, Pointer)) return;
        if (DropAnywhere) {
            if (d != Carried) Dropped?.Invoke(d, -1, -1);
            return;
        }
        // Godot may hand a control a drop its `_CanDropData` refused, so the fit is checked again.
        var (x, top, y) = Under(d, Pointer);
        if (Fits(d, x, top, y)) Dropped?.Invoke(d, x, y);
    }

    private (int X, int Y, int W, int H, bool Fits)? _target;

    private void SetTarget((int X, int Y, int W, int H, bool Fits)? t) {
        // Tuples compare by value, so an unchanged target costs no redraw.
        if (_target == t) return;
        _target = t;
        QueueRedraw();
    }

    /// The drag is over; its target no longer applies.
    protected override void OnDragEnded() => _target = null;

    public override void _Process(double delta) {
        // Nothing guarantees `_CanDropData` runs again once the pointer has left the grid, so a
        // stale target is cleared here.
        if (_target != null && !new Rect2(Vector2.Zero, Size).HasPoint(Pointer)) SetTarget(null);
    }

    /// The wheel steps the grid a page at a time.
    public override void _GuiInput(InputEvent e) {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } mb && PageCount > 1) {
            // The Page setter clamps, so wheeling past either end changes nothing.
            Page += mb.ButtonIndex == MouseButton.WheelDown ? 1 : -1;
            AcceptEvent();
        } else base._GuiInput(e);
    }
}
