using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Classic.Creation;

public partial class CgList : Control
{
    public ClassicAssets Assets;
    public GuiModelView Frame;
    public float Pitch = 44;

    private readonly Control _clip = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    private ClassicScrollBar _bar;
    private Vector2 _first;
    private int _top;
    private readonly List<Control> _rows = [];

    /// <summary>
    /// Counts a partly visible last row as well. For example, 190px of usable height at a pitch of
    /// 44 gives 5 here, while FullRows gives 4.
    /// </summary>
    public int VisibleRows => Math.Max(1, (int)MathF.Ceiling((_clip.Size.Y - (_first.Y - _clip.Position.Y)) / Pitch));

    /// <summary>
    /// Replaces the GuiList panel intrinsically - frame borders, decorations and static texts stay in
    /// place (text0/text1 in the .mdl mark the data box). The caller hides its own static text inside:
    /// from Add() on, rows are managed by the instance.
    /// </summary>
    public static CgList Attach(GuiPanel panel, string tag, float rowWidth = 0)
    {
        // Returns null when the tag names no GuiList or the list has no frame; callers must check.
        if (panel.Get<GuiList>(tag) is not { Frame: { } frame } gl)
        {
            return null;
        }
        gl.Bar.Visible = false;
        // everything but the frame itself is hidden
        foreach (var n in gl.GetChildren(false).OfType<Control>())
        {
            if (n != frame)
            {
                n.Visible = false;
            }
        }
        var list = new CgList
        {
            Assets = panel.Assets, Frame = frame, Position = gl.Position, Size = gl.Size,
            MouseFilter = MouseFilterEnum.Ignore, Name = tag + "_rows"
        };
        panel.AddChild(list);

        // text0/text1: the data box as laid out in lists.mdl; without text far
        // enough apart, fall back to the classic inner frame: 4,4 - right/bottom side strip
        var data = frame.Node("text0") is { } a && frame.Node("text1") is { } b
            ? new Rect2(a, Vector2.Zero).Expand(b)
            : new Rect2(4, 4, gl.Size.X - BarSide(panel.Assets), gl.Size.Y - 8);
        var first = frame.Node("listitem") ?? data.Position;
        var bottom = frame.Node("bottom") is { } b2 ? b2.Y : data.End.Y;
        // top edge exactly at the first list item: the y-offset of the first row comes only from
        // listitem (top) vs. text0 (content <20px off)
        list._clip.Position = new Vector2(0, MathF.Min(first.Y, data.Position.Y));
        list._clip.Size = new Vector2(gl.Size.X, bottom - list._clip.Position.Y);
        list._first = new Vector2(first.X, first.Y);
        list.AddChild(list._clip);

        // between the data box and the right edge of the panel is the scrollbar, overlaid on the texts
        var bar = CgHelp.BarRect(panel.Assets, frame, data);
        list._bar = new ClassicScrollBar
        {
            Assets = panel.Assets, Position = bar.Position, Size = bar.Size,
            Scrolled = o => list.ScrollTo((int)MathF.Round(o / list.Pitch))
        };
        list.AddChild(list._bar);
        return list;
    }

    /// <summary>Width the fallback data box leaves on its right for the scrollbar: the up-arrow's width
    /// (as <see cref="CgHelp.BarRect"/> sizes the bar), the 4 px gap before the bar, and the 4 px insets
    /// on the left and right.</summary>
    private static float BarSide(ClassicAssets a) => (a.Model("pb_scrl_up")?.Bounds.Size.X ?? 16f) + 12f;

    public IReadOnlyList<Control> Rows => _rows;

    public void Clear()
    {
        foreach (var r in _rows)
        {
            // Detach the row now, because QueueFree only frees it at the end of the frame.
            _clip.RemoveChild(r);
            r.QueueFree();
        }
        _rows.Clear();
        // An emptied list always starts back at the top.
        _top = 0;
        Layout();
    }

    public T Add<T>(T row) where T : Control
    {
        _rows.Add(row);
        _clip.AddChild(row);
        Layout();
        return row;
    }

    public void ScrollTo(int top)
    {
        // When the last row is cut off, one extra row of scroll is allowed so it can be shown
        // whole. With 10 rows, 5 visible and a partial last row, top goes up to 6.
        _top = Math.Clamp(top, 0, Math.Max(0, _rows.Count - VisibleRows + (PartialLast ? 1 : 0)));
        Layout();
    }

    public void Reveal(int index)
    {
        if (index < _top)
        {
            ScrollTo(index);
        }
        else if (index >= _top + FullRows)
        {
            // Scrolls just far enough that the row becomes the last fully visible one.
            ScrollTo(index - FullRows + 1);
        }
    }

    private int FullRows => Math.Max(1, (int)((_clip.Size.Y - (_first.Y - _clip.Position.Y)) / Pitch));
    private bool PartialLast => FullRows < VisibleRows;
    public int Top => _top;

    private void Layout()
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            // anchor is the upper left of the invisible box; buttons anchor at their visible
            // bottom-left (their frame overhangs below), so pass their origin through - otherwise the
            // communal buttons drift into the row above once scrolled
            var pos = new Vector2(_first.X, _first.Y - _clip.Position.Y + (i - _top) * Pitch);
            r.Position = r is GuiButton bb ? (pos - bb.Origin).Floor() : pos;
            // One row beyond each edge stays visible so rows overhanging the window still draw;
            // the clip trims them.
            r.Visible = i >= _top - 1 && i < _top + VisibleRows + 1;
        }

        _bar.Total = _rows.Count * Pitch;
        // The page covers whole rows only, matching what Reveal treats as visible.
        _bar.Page = FullRows * Pitch;
        _bar.Step = Pitch;
        _bar.Offset = _top * Pitch;
        _bar.Visible = true;
        _bar.QueueRedraw();
    }

    /// <summary>
    /// Wheel scrolling for screens that use GuiList panels as list frames.
    /// Mouse-wheel events pass through rows with MouseFilter.Ignore, so wheel control is the screen's
    /// _GuiInput: it reaches up to the enclosing CgList and scrolls it. Returns whether it was handled.
    /// </summary>
    public static bool Wheel(Control from, InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } mb)
        {
            return false;
        }
        // The nearest enclosing CgList gets the scroll; returns false when there is none.
        for (var p = from.GetParent(); p != null; p = p.GetParent())
        {
            if (p is CgList cg)
            {
                cg.ScrollTo(cg._top + (mb.ButtonIndex == MouseButton.WheelUp ? -3 : 3));
                return true;
            }
        }
        return false;
    }

    // On list rows (MouseFilter.Ignore): wheel events land on the CgList itself instead.
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed
            && (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown))
        {
            ScrollTo(_top + (mb.ButtonIndex == MouseButton.WheelUp ? -3 : 3));
            // Keeps the wheel event from reaching parent controls as well.
            AcceptEvent();
        }
    }
}
