using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Inventory;
using Godot;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Kit;

public partial class ItemGrid : Control
{
    public GridSpec Spec = GridSpec.Backpack;
    public float Cell = 48;

    public uint Holder;
    public string DragSource = "pack";
    public ClientContent? Content;

    public Func<ItemDrag, bool>? AcceptsFrom;
    public Action<ItemDrag, int, int>? Dropped;
    public Action<ItemEntry>? Clicked, DoubleClicked;
    public Action<ItemEntry, Vector2>? ContextRequested;
    public Action<ItemDrag>? DroppedOnWorld;
    public Func<ItemEntry, ItemTooltip.Extra>? TooltipExtra;
    public Func<ItemEntry, bool>? Highlight;
    public uint SelectedId;
    public Func<ItemEntry, string>? Badge;

    public int MinRows = 6;

    private List<ItemEntry> _items = new();
    private readonly List<ItemSlot> _tiles = new();
    private int _page;

    // last mouse position seen in _Input; before any _Input the viewport's mouse position is used instead.
    private Vector2? _pointer;

    // mouse position in this control's local coordinates
    private Vector2 Pointer
    {
        get
        {
            // inverse of this node's transform relative to the canvas, so the point ends up local to the grid
            var inv = GetGlobalTransformWithCanvas().AffineInverse();
            return inv * (_pointer ?? GetViewport().GetMousePosition());
        }
    }

    public override void _Input(InputEvent e)
    {
        if (e is InputEventMouse em) _pointer = em.Position;
    }

    /// <summary>
    /// the page of a paginated grid being shown; setting it clamps to the available pages and rebuilds the tiles.
    /// </summary>
    public int Page
    {
        get => _page;
        // With zero or negative Pages this always clamps to 0.
        set { _page = Math.Clamp(value, 0, Math.Max(0, Spec.Pages - 1)); Layout(); }
    }
    public IReadOnlyList<ItemEntry> Items => _items;
    internal (int X, int Y, int W, int H, bool Ok)? CaptureDropTarget => _hover;
    public event Action? PageChanged;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        // clip to our own rect so nothing drawn by the tiles leaks outside the grid
        ClipContents = true;
        // the overlay is added as our own child and kept in sync in `Layout()`, so it always sits above the tiles
        _overlay = new Overlay { Grid = this, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_overlay);
        Layout();
    }

    public void SetItems(IEnumerable<ItemEntry> items, ClientContent content)
    {
        Content = content;
        _items = items.ToList();
        Layout();
    }

    // first grid row of the page actually on screen: page 0 is 0-(PageHeight-1), page 1 is PageHeight-(2*PageHeight-1)…
    private int FirstRow => Spec.Pages <= 0 ? 0 : _page * Spec.PageHeight;
    private int VisibleRows
    {
        get
        {
            // one page deep when there are pages; otherwise however tall the things being shown actually are
            // (a container, a corpse, a creature), never below MinRows so a small one doesn't collapse.
            if (Spec.Pages > 0) return Spec.PageHeight;
            // The bottom edge (Y+H) of the lowest placed item. Items with negative Y are ignored,
            // and it is 0 when nothing is placed.
            var rows = _items.Where(i => i.Y >= 0).Select(i => (int?)(i.Y + i.H)).DefaultIfEmpty(0).Max()!.Value;
            // Rounds up to whole page-height blocks with one spare row below the lowest item. With
            // MinRows 6, PageHeight 5 and a bottom edge of 7, max(6, 8) = 8 becomes 10.
            return ((Math.Max(MinRows, rows + 1) + Spec.PageHeight - 1) / Spec.PageHeight) * Spec.PageHeight;
        }
    }

    /// <summary>how many occupied tiles the given (0-based) page has (for page dots etc.)</summary>
    public int CountOnPage(int page) => _items.Count(i => i.Y >= 0 && i.Y / Spec.PageHeight == page);

    private void Layout()
    {
        // _overlay only exists after _Ready, so items set before the grid enters the tree are laid
        // out there.
        if (!IsInsideTree()) return;
        // `QueueFree`, not `Free`: a tile may still be in the middle of one of its own callbacks when the grid is rebuilt
        foreach (var t in _tiles) { RemoveChild(t); t.QueueFree(); }
        _tiles.Clear();
        var vis = VisibleRows;
        CustomMinimumSize = new Vector2(Spec.Width * Cell, vis * Cell);
        foreach (var it in _items)
        {
            if (it.X < 0 || it.Y < FirstRow || it.Y >= FirstRow + vis) continue;
            // Tiles are 2px smaller and offset by 1px, which leaves the same gap as the cell rects
            // drawn in _Draw.
            var slot = ItemSlot.Create(new Vector2(it.W * Cell - 2, it.H * Cell - 2), null, "");
            slot.Position = new Vector2(it.X * Cell + 1, (it.Y - FirstRow) * Cell + 1);
            slot.CellSize = Cell;
            slot.GridHolder = Holder;
            slot.ShowDropHighlight = false;
            slot.SetItem(it, Content);
            slot.DragSource = DragSource;
            slot.CanAccept = CanDropHere;
            slot.Accept = DropHere;
            slot.Clicked = i => Clicked?.Invoke(i);
            slot.DoubleClicked = i => DoubleClicked?.Invoke(i);
            slot.ContextRequested = (i, at) => ContextRequested?.Invoke(i, at);
            slot.DroppedOnWorld = d => DroppedOnWorld?.Invoke(d);
            slot.TooltipExtra = i => TooltipExtra?.Invoke(i);
            if (Highlight != null && !Highlight(it)) slot.Modulate = new Color(1, 1, 1, 0.22f);
            // SelectedId 0 means nothing is selected. The button is pressed without emitting its
            // toggled signal.
            if (it.Id == SelectedId && SelectedId != 0) { slot.ToggleMode = true; slot.SetPressedNoSignal(true); }
            var badge = Badge?.Invoke(it);
            if (!string.IsNullOrEmpty(badge))
            {
                var l = Ui.Overlay(badge, 11, color: Palette.AccentBright);
                l.SetAnchorsPreset(LayoutPreset.TopRight);
                l.OffsetLeft = -60; l.OffsetRight = -3; l.OffsetTop = 1;
                l.HorizontalAlignment = HorizontalAlignment.Right;
                slot.AddChild(l);
            }
            AddChild(slot);
            _tiles.Add(slot);
        }
        // Tiles were just re-added after the overlay, so it is moved back to the last child to
        // stay on top.
        MoveChild(_overlay, -1);
        _overlay.Size = CustomMinimumSize;
        QueueRedraw();
        _overlay.QueueRedraw();
    }

    // shows the drop target while you drag. Godot paints a Control's own `_draw()` *below* its child Controls, so
    // the highlight is drawn by a separate child node that comes after the tiles.
    private Overlay? _overlay;

    public override void _Draw()
    {
        var vis = VisibleRows;
        var bg = new Color(0.04f, 0.045f, 0.06f, 0.75f);
        var line = Palette.Line;
        for (int y = 0; y < vis; y++)
            for (int x = 0; x < Spec.Width; x++)
            {
                var r = new Rect2(x * Cell + 1, y * Cell + 1, Cell - 2, Cell - 2);
                DrawRect(r, bg, filled: true);
                DrawRect(r, line, filled: false, width: 1);
            }
        var strong = Palette.LineStrong;
        // a grid without pages shows all its rows at once, so mark where each page-height block ends
        if (Spec.Pages <= 0)
        {
            for (int y = Spec.PageHeight; y < vis; y += Spec.PageHeight)
                DrawLine(new Vector2(0, y * Cell), new Vector2(Spec.Width * Cell, y * Cell), strong, 1);
        }
    }

    // grid cell the dragged item would land on
    private (int X, int Y) CellUnderMouse(ItemDrag d)
    {
        // point → grid cell, then account for where on the icon you grabbed it (so the item sits under the
        // cursor where you dragged it from)
        var mouse = Pointer;
        // The row is absolute, because FirstRow is added. The column is shifted by the grab
        // offset. With Cell 48, mouse (100, 150), FirstRow 6 and GrabX 1, this gives r = 9 and c =
        // 1.
        int r = (int)System.MathF.Floor(mouse.Y / Cell) + FirstRow, c = (int)System.MathF.Floor(mouse.X / Cell) - d.GrabX;
        int dy = r - d.GrabY;
        // the drop has to fit fully on the page shown, not just on the grid (see ClampToPage)
        var clamped = InventoryGridPlacement.ClampToPage(new GridShape(Spec.Width, Spec.PageHeight, Spec.Pages), d.Item.W, d.Item.H, c, dy, r / Spec.PageHeight);
        // When ClampToPage yields nothing, the raw cell is used and Fits decides.
        return clamped ?? (c, dy);
    }

    public bool CanDropHere(ItemDrag d)
    {
        // A missing AcceptsFrom rejects every drag.
        if (AcceptsFrom?.Invoke(d) != true) { SetHover(null); return false; }
        var (x, y) = CellUnderMouse(d);
        bool ok = Fits(d, x, y);
        // The overlay draws from the top of the visible page, so Y is made page-relative.
        SetHover((x, y - FirstRow, d.Item.W, d.Item.H, ok));
        return ok;
    }

    public void DropHere(ItemDrag d)
    {
        var (x, y) = CellUnderMouse(d);
        SetHover(null);
        // a drop that doesn't fit is ignored
        if (Fits(d, x, y)) Dropped?.Invoke(d, x, y);
    }

    // whether the dragged item can be put down at x/y: a free area, a matching stack with room, its own
    // spot in this grid, or otherwise any free place left in the grid.
    private bool Fits(ItemDrag d, int x, int y)
    {
        var g = new GridShape(Spec.Width, Spec.PageHeight, Spec.Pages);
        if (!Spec.Contains(x, y, d.Item.W, d.Item.H)) return false;
        // An item moved within this same grid must not collide with its own old footprint.
        bool sameGrid = d.Holder == Holder && d.Source == DragSource;
        // This is a half-open rectangle overlap test. Unplaced items (negative X) never collide.
        var hits = _items.Where(o => o.X >= 0 && !(sameGrid && o.Id == d.Item.Id) &&
            x < o.X + o.W && o.X < x + d.Item.W && y < o.Y + o.H && o.Y < y + d.Item.H).ToList();
        if (hits.Count == 0) return true;
        // Stacking is only considered when exactly one item is hit.
        var on = hits.Count == 1 ? hits[0] : null;
        // A missing MaxStack counts as 1, so the item does not stack. Passing the > 1 test implies
        // Info is non-null for the `!`.
        if (on != null && on.Name == d.Item.Name && on.BaseItem == d.Item.BaseItem &&
            (on.Info?.MaxStack ?? 1) > 1 && on.Stack < on.Info!.MaxStack) return true; // topping the stack up
        // This also accepts an item of exactly the dragged size sitting exactly at x/y in this
        // grid, but only when the dragged item's Slot is negative.
        if (on != null && sameGrid && d.Item.Slot < 0 && on.W == d.Item.W && on.H == d.Item.H && on.X == x && on.Y == y) return true;
        // Otherwise the drop is accepted if the item fits anywhere in the grid, even though x/y
        // itself is occupied, and Dropped still receives x/y.
        return InventoryGridPlacement.FirstFit(g, d.Item.W, d.Item.H,
            InventoryGridPlacement.Occupied(_items.Where(o => !sameGrid || o.Id != d.Item.Id).Select(o => (o.X, o.Y, o.W, o.H)))) != null;
    }

    // drop target under the cursor: x/y in grid cells, w/h the drag's shape, accepted or not. null = none.
    private (int X, int Y, int W, int H, bool Ok)? _hover;
    private void SetHover((int, int, int, int, bool)? h)
    {
        // Repeated hover checks during a drag only redraw when the target actually changes.
        if (h == _hover) return;
        _hover = h;
        _overlay?.QueueRedraw();
    }
    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        return ItemDragging.From(data) is { } d && CanDropHere(d);
    }
    public override void _DropData(Vector2 atPosition, Variant data)
    {
        if (ItemDragging.From(data) is { } d) DropHere(d);
    }
    public override void _Notification(int what)
    {
        if (what == NotificationMouseExit || what == NotificationDragEnd) SetHover(null);
    }
    public override void _Process(double delta)
    {
        // Skips the transform work while no target is shown.
        if (_hover == null) return;
        // clear the highlight once the pointer has left the grid
        if (!new Rect2(Vector2.Zero, Size).HasPoint(Pointer)) SetHover(null);
    }

    // paints only the drop-target rectangle, layered above the tiles by sibling order so they don't overdraw it
    private partial class Overlay : Control
    {
        public ItemGrid Grid = null!;
        public override void _Draw()
        {
            if (Grid._hover is not { } h) return;
            float cell = Grid.Cell;
            var c = h.Ok ? Palette.Success : Palette.Danger;
            // Clipped to the overlay's size, so parts that fall off the visible page are not
            // drawn. A target entirely off the page draws nothing.
            var r = new Rect2(h.X * cell, h.Y * cell, h.W * cell, h.H * cell)
                .Intersection(new Rect2(Vector2.Zero, Size));
            if (r.Size.X <= 0 || r.Size.Y <= 0) return;
            var fill = r.Grow(-1);
            DrawRect(fill, new Color(c, 0.22f));
            // A 3px border inset by 1.5px lies entirely inside r.
            DrawRect(r.Grow(-1.5f), c, filled: false, width: 3);
        }
    }
}
