/*
 * Builds a scrollable list from a frame model view, a clipped area holding a zero-spacing
 * VBoxContainer of rows, and a sprite scroll bar. The area and bar are placed from the frame's
 * text0/text1 and scrollmin/scrollmax nodes when those exist. Scrolling moves the row container up
 * by an offset. Layout is the one place that recomputes content height, clamps the offset and
 * pushes Total, Page and Offset to the sprite bar and, once swapped in, the classic bar. Rows size
 * themselves from their wrapped text, and clickable rows raise Pressed on a left click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// Classic list_box - a mouse-passing viewport over the frame (text_ext),
/// a 14-wide right scrollbar,
/// rows stacked in a clipped scroll container.
public partial class GuiList : Control
{
    public ClassicAssets Assets = null!;
    public GuiModelView Frame = null!;
    public GuiScrollBar Bar = null!;
    private readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
    private readonly VBoxContainer _rows = new() { MouseFilter = MouseFilterEnum.Pass };
    private ClassicScrollBar? _nativeBar; // the original unsprited scrollbar, when swapped in
    private float _offset;

    public static GuiList Create(ClassicAssets assets, string resref)
    {
        var list = new GuiList { Assets = assets, Name = resref, MouseFilter = MouseFilterEnum.Pass };
        var content = assets.Model(resref);
        list.Frame = new GuiModelView { Assets = assets };
        list.Frame.Model = content;
        list.AddChild(list.Frame);
        list.Size = list.CustomMinimumSize = list.Frame.Size;

        // The area runs from the text0 corner to the text1 corner. Without both nodes it is inset
        // 6 at left and top, with 26 taken off the width for the bar and 12 off the height; a
        // 200x100 frame gives a 174x88 area at (6,6).
        var area = list.Frame.Node("text0") is { } t0 && list.Frame.Node("text1") is { } t1
            ? new Rect2(t0, Vector2.Zero).Expand(t1) : new Rect2(new Vector2(6, 6), list.Size - new Vector2(26, 12));
        list._clip.Position = area.Position;
        list._clip.Size = area.Size;
        list.AddChild(list._clip);
        list._rows.Size = new Vector2(area.Size.X, 0);
        list._rows.AddThemeConstantOverride("separation", 0);
        list._clip.AddChild(list._rows);

        list.Bar = new GuiScrollBar { Assets = assets };
        // Missing nodes fall back to area edges. Min and Max make the bar span correctly whichever
        // of scrollmin and scrollmax is higher.
        var x = list.Frame.Node("scrollmin")?.X ?? area.End.X + 2;
        var barTop = Math.Min(list.Frame.Node("scrollmin")?.Y ?? area.Position.Y, list.Frame.Node("scrollmax")?.Y ?? area.End.Y);
        var barBottom = Math.Max(list.Frame.Node("scrollmin")?.Y ?? area.Position.Y, list.Frame.Node("scrollmax")?.Y ?? area.End.Y);
        // Subtracting 7 centres the 14-wide bar on the node's x. The height is never below 28.
        list.Bar.Position = new Vector2(x - 7, barTop);
        list.Bar.Size = new Vector2(14, Math.Max(28, barBottom - barTop));
        // The callback only stores the offset; Layout then clamps it to the valid range.
        list.Bar.Scrolled = o => { list._offset = o; list.Layout(); };
        list.AddChild(list.Bar);
        // Any change in the rows' size re-runs Layout, so the bar tracks content height.
        list._rows.Resized += list.Layout;
        return list;
    }

    /// Hide the sprite scroll bar and swap in the classic one, extended by one button
    /// (pb_scrl_up's size) above and below.
    public void UseClassicScrollBar()
    {
        // Guards against adding a second classic bar.
        if (_nativeBar != null) return;
        var buttonSize = Assets.Model("pb_scrl_up")?.Bounds.Size ?? new Vector2(14, 14);
        Bar.Visible = false;
        // Adding 7 puts the classic bar's left edge at the scrollmin x. Its scrolls go through
        // ScrollTo and so into the hidden sprite bar's Set.
        _nativeBar = new ClassicScrollBar
        {
            Assets = Assets,
            Position = Bar.Position + new Vector2(7, -buttonSize.Y),
            Size = new Vector2(buttonSize.X, Bar.Size.Y + buttonSize.Y * 2),
            Scrolled = ScrollTo,
        };
        AddChild(_nativeBar);
        Layout();
    }

    public Vector2 ContentSize => _clip.Size;

    /// Shift the row area's left edge by dx. Rows are cleared afterwards.
    public void MoveContentLeft(float dx)
    {
        // The width shrinks by the same dx so the right edge stays put. Rows are cleared because
        // they were sized to the old width.
        _clip.Position += new Vector2(dx, 0);
        _clip.Size -= new Vector2(dx, 0);
        Clear();
    }

    /// The frame's authored origin, or zero without a frame.
    public Vector2 Origin => Frame?.Origin ?? Vector2.Zero;

    /// Place the frame origin at a point (the same authored-origin contract GuiModelView uses).
    public void PlaceOrigin(Vector2 point) => Position = point - Origin;

    public IEnumerable<Control> Rows => _rows.GetChildren().OfType<Control>();

    public void Clear()
    {
        // Rows are detached before QueueFree so the container's minimum size drops right away
        // rather than at frame end.
        foreach (var row in _rows.GetChildren()) { _rows.RemoveChild(row); row.QueueFree(); }
        _offset = 0;
        _rows.Size = new Vector2(_clip.Size.X, 0);
        Layout();
    }

    public T AddRow<T>(T row) where T : Control
    {
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _rows.AddChild(row);
        // Deferred so the container has re-measured the new row first.
        Callable.From(Layout).CallDeferred(); // after the container resizes to fit
        return row;
    }

    public GuiListRow AddText(string text, Action? pressed = null, string font = "", Color? color = null, bool wrap = false)
    {
        var row = new GuiListRow { Assets = Assets, Font = Assets.Font(font), Text = text,
            Color = color ?? Colors.White, Wrap = wrap, Clickable = pressed != null };
        if (pressed != null) row.Pressed += pressed;
        // The width is set before the row enters the tree, so its height is computed against the
        // clip width.
        row.Width = _clip.Size.X;
        return AddRow(row);
    }

    private void Layout()
    {
        var total = _rows.GetCombinedMinimumSize().Y;
        _rows.Size = new Vector2(_clip.Size.X, total);
        Bar.Total = total; Bar.Page = _clip.Size.Y;
        // The offset is kept in [0, total - page]: total 300 with a 100-high clip allows 0..200,
        // and content shorter than the clip pins it to 0.
        _offset = Math.Clamp(_offset, 0, Math.Max(0, total - _clip.Size.Y));
        Bar.Offset = _offset;
        _rows.Position = new Vector2(0, -_offset);
        Bar.QueueRedraw();
        if (_nativeBar != null) { _nativeBar.Total = total; _nativeBar.Page = Bar.Page; _nativeBar.Offset = _offset; _nativeBar.QueueRedraw(); }
    }

    public void ScrollTo(float offset) => Bar.Set(offset);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
        { Bar.Set(_offset + (wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1) * (3 * Assets.Font(GuiFont.DefaultName).LineHeight)); AcceptEvent(); }
    }
}

/// A text row: wraps (the classic wraptext=true rows) and highlights on hover.
public partial class GuiListRow : Control
{
    public ClassicAssets Assets = null!;
    public GuiFont Font = null!;
    public string Text = "";
    public Color Color = Colors.White;
    public bool Wrap;
    public bool Clickable;
    public bool Selected;
    public float Width;
    public object? Tag;
    public event Action? Pressed;

    public override void _Ready()
    {
        // Rows pass unhandled mouse events on, so wheel scrolling reaches the list.
        MouseFilter = MouseFilterEnum.Pass;
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        UpdateHeight();
    }

    private void UpdateHeight()
    {
        // Uses the Width assigned by the list, falling back to the current size when it is zero.
        var w = Width > 0 ? Width : Size.X;
        var lines = Wrap ? Font.Wrap(Kit.NwnText.Strip(Text), w - 4).Count : 1;
        // The extra 2 matches the 1-pixel top and bottom inset used when drawing.
        CustomMinimumSize = new Vector2(0, lines * Font.LineHeight + 2);
    }

    public override void _Draw()
    {
        // Hover is read at draw time; the MouseEntered and MouseExited redraws keep it current.
        var hover = Clickable && GetGlobalRect().HasPoint(GetGlobalMousePosition());
        var color = Selected || hover ? GuiDraw.Selected : Color;
        Font.DrawBox(this, new Rect2(2, 1, Size.X - 4, Size.Y - 2), Kit.NwnText.Strip(Text), color, wrap: Wrap);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only left presses on clickable rows are consumed; other events pass on to the list.
        if (Clickable && e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
        { Pressed?.Invoke(); AcceptEvent(); }
    }
}
