using System.Collections.Generic;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic;

/// <summary>One equip slot. It holds a single item, draws its frame, the item or the slot's
/// empty silhouette, and hands a dragged item that it accepts on to <see cref="Accept"/>.</summary>
public partial class ClassicEquipSlot : ClassicItemControl
{
    public int Slot;
    public ItemEntry Item;
    public bool RightDivider, BottomDivider;
    public Vector2? IconCentre;
    public float BottomReserve;
    public System.Action<ItemDrag> Accept;

    private bool _canTake, _cannotTake, _hot;

    public ClassicEquipSlot() { Source = "equip"; }
    /// <summary>
    /// Item and silhouette draw above a strip of BottomReserve pixels; a 40x50 cell with
    /// BottomReserve 10 gives a 40x40 area.
    /// </summary>
    private Rect2 Area => new(Vector2.Zero, new Vector2(Size.X, Size.Y - BottomReserve));
    /// <summary>
    /// Hit testing covers the whole cell, reserve strip included, while drawing uses only Area.
    /// </summary>
    protected override ItemEntry ItemAt(Vector2 local) => Item is not null && new Rect2(Vector2.Zero, Size).HasPoint(local) ? Item : null;
    protected override Rect2 ItemRect(ItemEntry item) => Area;
    public void SetItem(ItemEntry item) { Item = item; QueueRedraw(); }

    public override void _Draw()
    {
        // The 1px frame art, stretched into the cell's edges.
        var frame = Assets.Texture("gui_boxes_ingame");
        if (frame is not null)
        {
            var full = new Rect2(0, 0, 1, 1);
            // Top and left edges are always drawn; the right and bottom ones only when the divider
            // flags ask, so neighbouring cells don't draw a shared edge twice.
            DrawTextureRectRegion(frame, new Rect2(0, 0, Size.X, 1), full);
            DrawTextureRectRegion(frame, new Rect2(0, 0, 1, Size.Y), full);
            if (RightDivider) DrawTextureRectRegion(frame, new Rect2(Size.X - 1, 0, 1, Size.Y), full);
            if (BottomDivider) DrawTextureRectRegion(frame, new Rect2(0, Size.Y - 1, Size.X, 1), full);
        }

        // A live drop target shows the hilite even when the drag was first marked as not takeable.
        if (_canTake || _hot) ClassicItemArt.DrawCells(this, Assets.Texture("gui_inv_hilite"), new Rect2(Vector2.Zero, Size), Size);
        else if (_cannotTake) ClassicItemArt.DrawCells(this, Assets.Texture("gui_inv_unhilite"), new Rect2(Vector2.Zero, Size), Size);
        if (Item is null)
        {
            // The empty slot's silhouette, where the slot has one.
            var silhouette = Assets.Texture(ClassicItemArt.Silhouette(Slot));
            if (silhouette is not null) ClassicItemArt.DrawFitted(this, silhouette, Area, Colors.White, IconCentre);
            return;
        }

        // An item being carried off this slot draws faded and without its count.
        bool lifted = Carried?.Item.Id == Item.Id;
        if (HoverItem is not null) ClassicItemArt.DrawCells(this, Assets.Texture("gui_invm_hl"), Area, Area.Size);
        ClassicItemArt.DrawIcon(this, Assets, Item, Area.Grow(-1), lifted ? new Color(1, 1, 1, 0.3f) : Colors.White, IconCentre);
        if (!lifted) ClassicItemArt.DrawCount(this, Assets, Item.Stack, Area);
    }

    protected override void OnDragBegan()
    {
        var drag = CurrentDrag();
        // A drag that started on this slot gets neither mark, and a slot with no AcceptsFrom
        // treats every other drag as one it cannot take.
        _canTake = drag is not null && drag != Carried && (AcceptsFrom?.Invoke(drag) ?? false);
        _cannotTake = drag is not null && !_canTake && drag != Carried;
    }

    protected override void OnDragEnded() => _canTake = _cannotTake = _hot = false;

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        var incoming = ItemDragging.From(data);
        // The slot's own carried item is accepted so it can be put back where it came from.
        bool accept = incoming is not null && (incoming == Carried || (AcceptsFrom?.Invoke(incoming) ?? false));
        if (accept != _hot) { _hot = accept; QueueRedraw(); }
        return accept;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        _hot = false;
        QueueRedraw();
        // Dropping the carried item back on its own slot ends here without calling Accept.
        if (ItemDragging.From(data) is not { } drag || DropBack(drag, Pointer) || drag == Carried) return;
        Accept?.Invoke(drag);
    }

    // Clears the drop hilite once the pointer has left the slot.
    public override void _Process(double delta)
    {
        // Godot stops calling _CanDropData once the pointer leaves, so the hilite would otherwise
        // stay lit.
        if (_hot && !GetGlobalRect().HasPoint(GetGlobalMousePosition())) { _hot = false; QueueRedraw(); }
    }
}
