using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;
namespace WelleDex.Client.UI.Classic;

public abstract partial class ClassicItemControl : Control, IClassicHover
{
  // Where a dragged item from here was carried from ("pack", "page", ...).
  public string Source = "pack";
  // The stack holder for gestures here.
  public uint Holder;
  // Whether an item's drag may begin here.
  public bool CanPickUp = true;
  public ClassicAssets Assets;

  public Func<ItemDrag, bool> AcceptsFrom;
  public Action<ItemEntry> Activated;
  public Func<ItemEntry, bool> Clicked;
  // The modified verbs, each returning false to leave that click to the flow.
  public Func<ItemEntry, bool> ShiftClicked;
  public Action<ItemEntry> SplitRequested;
  public Action<ItemEntry, Vector2> Context;
  public Action<ItemDrag> DroppedOnWorld;
  public Action<ItemEntry> Hovered;
  public Func<ItemEntry, string> Tip;

  // The carried drag, none but while it is in flight.
  protected ItemDrag Carried;
  // The press awaiting its release.
  private ItemEntry _pressed;
  // The current press is a double click on the carried stack.
  private bool _doubleClickDrop;
  // The open drag was cancelled (escape or the right button) rather than dropped.
  private bool _cancelled;
  protected ItemEntry HoverItem;
  /// <summary>
  /// Static, so every pane shares the last pointer position any pane saw, and tooltips can be
  /// resolved outside an input event.
  /// </summary>
  private static Vector2 _mouse;

  protected ClassicItemControl()
  {
    MouseFilter = MouseFilterEnum.Stop;
  }

  public override void _Input(InputEvent e)
  {
    ItemDragging.Observe(e);
    if (e is InputEventMouse m)
      _mouse = m.Position;
    if (e is InputEventMouseButton m2 && m2.ButtonIndex == MouseButton.Left && m2.Pressed)
      _doubleClickDrop = Carried != null && GetViewport().GuiIsDragging() && m2.DoubleClick;
    // Escape or the right button cancels the open drag.
    if (Carried != null && GetViewport().GuiIsDragging() &&
        (e is InputEventMouseButton cb && cb.ButtonIndex == MouseButton.Right && cb.Pressed ||
         e is InputEventKey k && k.Keycode == Key.Escape && k.Pressed))
    {
      _cancelled = true;   // the cancel's own end, never a fall to the world
      GetViewport().GuiCancelDrag();
      GetViewport().SetInputAsHandled();
    }
  }

  // The pointer in this control's own space.
  protected Vector2 Pointer => GetGlobalTransformWithCanvas().AffineInverse() * _mouse;

  // A slot's screen centre.
  public Vector2 ScreenCentreOf(ItemEntry item) => GetGlobalTransformWithCanvas() * ItemRect(item).GetCenter();

  protected abstract ItemEntry ItemAt(Vector2 local);
  protected abstract Rect2 ItemRect(ItemEntry item);
  // A grid pane's cell size, zero for a list or a single cell.
  protected virtual Vector2 GridCell => Vector2.Zero;

  // The drag a press starts, with the cell of the item that was grabbed and a
  // preview held where the press landed. The item's pickup sound plays here.
  private ItemDrag Make(ItemEntry item, Vector2 at, out Control preview)
  {
    // Each new drag clears the previous drag's cancel.
    _cancelled = false;
    ItemDragging.PlayPickupSound(Assets.Content);
    var rect = ItemRect(item);
    var offset = at - rect.Position;
    int gx = 0, gy = 0;
    Vector2 preview_offset;
    if (GridCell.X > 0)
    {
      // The cell of the footprint that was grabbed. For example, an offset of (50, 10) with
      // 32-pixel cells on a 2-wide item gives GrabX 1 and GrabY 0. The clamp keeps it inside W by
      // H.
      gx = Math.Clamp((int)(offset.X / GridCell.X), 0, item.W - 1);
      gy = Math.Clamp((int)(offset.Y / GridCell.Y), 0, item.H - 1);
    }
    var size = ClassicItemArt.IconSize(Assets, item);
    // Capped at 1 so icons only shrink to fit the slot. A 64x32 icon in a 32x32 rect gives 0.5.
    var fit = Math.Min(1f, Math.Min(rect.Size.X / size.X, rect.Size.Y / size.Y));
    var at_draw = rect.GetCenter() - size * fit / 2f;
    // The press within the icon's own bounds.
    preview_offset = (at - at_draw).Clamp(Vector2.Zero, size);
    preview = ClassicItemArt.DragPreview(Assets, item,
      GridCell.X > 0 ? preview_offset : size / 2f);
    return new ItemDrag { Item = item, Source = Source, Slot = item.Slot,
      Holder = Holder, GrabX = gx, GrabY = gy };
  }

  public override Variant _GetDragData(Vector2 atPosition)
  {
    if (!CanPickUp || ItemAt(atPosition) is not {} item)
      return default;
    Carried = Make(item, atPosition, out var preview);
    // Drops the pending press so starting a drag never also ends in a click on release.
    _doubleClickDrop = false;
    _pressed = null;
    SetDragPreview(preview);
    QueueRedraw();
    return ClassicItemArt.DragData(Carried);
  }

  // A programmatic pick: the drag starts without a native mouse-down.
  // `at` is a point over the item's draw.
  public void PickUp(ItemEntry item, Vector2 at)
  {
    if (!CanPickUp)
      return;
    Carried = Make(item, at, out var preview);
    _doubleClickDrop = false;
    // Starts a native drag without a mouse-down, so a plain click picks the item up and carries
    // it.
    ForceDrag(ClassicItemArt.DragData(Carried), preview);
    QueueRedraw();
  }

  // A double click that drops the carried item back on itself activates it.
  protected bool DropBack(ItemDrag d, Vector2 at)
  {
    // Reference equality limits this to this pane's own drag, and the item under the drop must
    // have the same Id.
    if (d != Carried || !_doubleClickDrop || ItemAt(at)?.Id != d.Item.Id)
      return false;
    _doubleClickDrop = false;
    Activated?.Invoke(d.Item);
    return true;
  }

  public override void _GuiInput(InputEvent e)
  {
    if (e is InputEventMouseMotion mm)
    {
      var hover = ItemAt(mm.Position);
      // Compared by Id, so a replaced entry with the same Id fires no hover change.
      if (hover?.Id != HoverItem?.Id)
      {
        HoverItem = hover;
        Hovered?.Invoke(hover);
        QueueRedraw();
      }
      return;
    }
    if (e is not InputEventMouseButton mb)
      return;
    if (mb.ButtonIndex == MouseButton.Left && mb.Pressed)
    {
      if (GetViewport().GuiIsDragging())
      {
        // A press made while a drag is in flight is taken here and never starts a new press.
        _pressed = null;
        AcceptEvent();
        return;
      }
      var item = ItemAt(mb.Position);
      _pressed = item;
      if (item != null)
      {
        AcceptEvent();
        if (mb.DoubleClick)
        {
          _pressed = null;
          // A shift double click goes to ShiftClicked first and activates only if it declines.
          if (mb.ShiftPressed && (ShiftClicked?.Invoke(item) ?? false))
            return;
          Activated?.Invoke(item);
          return;
        }
        // Shift on a stack of one falls through to the ordinary press and release.
        if (mb.ShiftPressed && item.Stack > 1 && SplitRequested != null)
        {
          _pressed = null;
          if (ShiftClicked?.Invoke(item) == true)
            return;
          SplitRequested(item);
          return;
        }
      }
      return;
    }
    if (mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
    {
      var press = _pressed;
      _pressed = null;
      // A release over the pressed item with no drag started is a click.
      if (press != null && ItemAt(mb.Position)?.Id == press.Id
        && !GetViewport().GuiIsDragging())
      {
        AcceptEvent();
        if (mb.ShiftPressed && (ShiftClicked?.Invoke(press) ?? false))
          return;
        if (Clicked?.Invoke(press) == true)
          return;
        // A click that no handler claims carries the item.
        PickUp(press, mb.Position);
      }
      return;
    }
    if (mb.ButtonIndex == MouseButton.Right && mb.Pressed)
    {
      var item = ItemAt(mb.Position);
      if (item != null)
      {
        AcceptEvent();
        // Context receives the press in global coordinates.
        Context?.Invoke(item, GetGlobalTransform() * mb.Position);
      }
    }
  }

  public void ClearHover()
  {
    HoverItem = null;
    Hovered?.Invoke(null);
    QueueRedraw();
  }

  public string[] HoverLines()
  {
    if (GetViewport().GuiIsDragging())
      return null;
    var p = GetGlobalTransformWithCanvas().AffineInverse() * _mouse;
    var item = ItemAt(p);
    if (item == null)
      return null;
    var tip = Tip?.Invoke(item) ?? item.Name;
    // An empty tip shows nothing, and each newline starts a new tooltip line.
    return string.IsNullOrEmpty(tip) ? null : tip.Split('\n');
  }
  public bool HoverInstant => true;

  public override void _Notification(int what)
  {
    switch (what)
    {
      case (int)NotificationDragBegin:
      case (int)NotificationDragEnd:
        // The held press does not carry through a drag.
        _pressed = null;
        break;
    }
    if (what == NotificationMouseExit && HoverItem != null)
    {
      HoverItem = null;
      Hovered?.Invoke(null);
      QueueRedraw();
    }
    if (what == NotificationDragEnd)
    {
      _doubleClickDrop = false;
      if (Carried is { } dropped)
      {
        if (!_cancelled && GetViewport().GuiIsDragSuccessful())
          ItemDragging.PlayDropSound(Assets.Content, dropped);
        // Cleared before DroppedOnWorld runs, so its handler sees no drag carried from here.
        Carried = null;
        // Only a drag that was neither cancelled nor accepted by a pane, and that ends over the
        // world, is reported.
        if (!_cancelled && !GetViewport().GuiIsDragSuccessful() && ItemDragging.OverWorld(this))
          DroppedOnWorld?.Invoke(dropped);
      }
      OnDragEnded();
      QueueRedraw();
      return;
    }
    if (what == NotificationDragBegin)
    {
      OnDragBegan();
      QueueRedraw();
    }
  }

  protected virtual void OnDragBegan() {}
  protected virtual void OnDragEnded() {}
  protected ItemDrag CurrentDrag()
  {
    // The drag may come from any pane in the viewport. Outside the tree there is no viewport to
    // ask.
    if (!IsInsideTree() || !GetViewport().GuiIsDragging())
      return null;
    return ItemDragging.From(GetViewport().GuiGetDragData());
  }

}
