/*
 * Turns mouse input on the window into hover highlights, title-bar clicks, drags and corner
 * resizes. A left press in the top 33 pixels of a window with a title bar closes it, toggles
 * collapse or starts a drag. Motion then moves the window from the recorded start, clamped by the
 * edge constraint, and the release writes the geometry back. Resizing is a separate public
 * sequence: CanResizeAt tests the grip, BeginResize records the grab offset, ResizeTo applies each
 * step and EndResize writes the result.
 */
using System;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

// Dragging, collapsing, resizing and closing. Local and immediate: the window
// moves with the drag every frame, and the one message that follows it is the
// new rest, written to the window's own bind.
public partial class NuiWindowView
{
    public void ToggleCollapsed()
    {
        if (CanCollapse) SetCollapsed(!_collapsed, user: true);
    }

    public void Activate() => Manager.Focus(this);

    public override void _GuiInput(InputEvent e)
    {
        // With input switched off the event is not accepted here.
        if (!AcceptsInput) return;

        if (e is InputEventMouseMotion motion)
        {
            // Grow(3) widens each 16-pixel button by 3 pixels on every side, a 22 by 22 hit area;
            // the redraw below runs only when a hover state actually flips.
            var overClose = Closable && CloseRect.Grow(3).HasPoint(motion.Position);
            var overCollapse = CanCollapse && HasTitleBar && CollapseRect.Grow(3).HasPoint(motion.Position);
            if (overClose != _hoverClose || overCollapse != _hoverCollapse)
            {
                _hoverClose = overClose;
                _hoverCollapse = overCollapse;
                QueueRedraw();
            }
            if (_dragging)
            {
                // Measured from the press point against the position at press time, so clamping on
                // one frame does not shift where later frames put the window.
                var delta = motion.GlobalPosition - _dragStart;
                var moved = new NuiRect(_rectStart.X + delta.X, _rectStart.Y + delta.Y, _rect.W, _rect.H);
                _rect = ConstrainEdges(moved);
                Position = new Vector2(_rect.X, _rect.Y);
            }
        }
        else if (e is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            Activate();
            // 33 is the title bar height, the same value TitleH gives when a title bar is shown.
            if (button.Pressed && HasTitleBar && button.Position.Y < 33)
            {
                if (Closable && CloseRect.Grow(3).HasPoint(button.Position))
                {
                    Manager.CloseByUser(this);
                    AcceptEvent();
                    return;
                }
                if (CanCollapse && CollapseRect.Grow(3).HasPoint(button.Position))
                {
                    SetCollapsed(!_collapsed, user: true);
                    AcceptEvent();
                    return;
                }
                // Close and collapse return above, so a press on either button never starts a
                // drag.
                _dragging = true;
                _dragStart = button.GlobalPosition;
                _rectStart = new Vector2(_rect.X, _rect.Y);
            }
            else if (!button.Pressed && _dragging)
            {
                _dragging = false;
                // Geometry is written only on release, so the bind receives the resting position
                // and not each motion step.
                WriteGeometry();
            }
            AcceptEvent();
        }
        else if (e is InputEventMouseButton)
        {
            // Other mouse buttons are accepted too, so they stop at the window.
            AcceptEvent();
        }
    }

    // The orientation edges win over the drag: the window may leave its own
    // rest, never escape the space it lies in.
    private NuiRect ConstrainEdges(NuiRect r)
    {
        // X and Y act as minimum left and top margins, W and H as right and bottom margins, and a
        // zero field is skipped. Example: screen 1920 wide, c.W 10, window 400 wide gives x at
        // most 1510. The Max steps run last, so the left or top margin wins a conflict.
        if (EdgeConstraint is not { } c) return r;

        var screen = GetViewportRect().Size;
        var x = r.X;
        var y = r.Y;
        if (c.W > 0) x = Math.Min(x, screen.X - c.W - r.W);
        if (c.H > 0) y = Math.Min(y, screen.Y - c.H - r.H);
        if (c.X > 0) x = Math.Max(x, c.X);
        if (c.Y > 0) y = Math.Max(y, c.Y);
        return r with { X = x, Y = y };
    }

    // Resize, anchored at the point where the drag began.
    private Vector2 _resizeGrab;

    public void BeginResize(Vector2 globalMouse)
    {
        // The offset from the pointer to the bottom-right corner, so the corner keeps its distance
        // from the mouse instead of jumping under it.
        _resizeGrab = new Vector2(_rect.Right, _rect.Bottom) - globalMouse;
    }

    public void ResizeTo(Vector2 globalMouse)
    {
        var end = globalMouse + _resizeGrab;
        // Floors of 80 wide and title plus 30 high come first, then constraint X and Y raise and W
        // and H lower. Min runs last, so a maximum beats a floor: a drag to 50 gives 80, and with
        // c.W 60 it gives 60.
        var w = Math.Max(80, end.X - _rect.X);
        var h = Math.Max(TitleH + 30, end.Y - _rect.Y);
        if (SizeConstraint is { } c)
        {
            if (c.X > 0) w = Math.Max(w, c.X);
            if (c.Y > 0) h = Math.Max(h, c.Y);
            if (c.W > 0) w = Math.Min(w, c.W);
            if (c.H > 0) h = Math.Min(h, c.H);
        }
        // An axis NuiGeometry reports as fixed keeps its current size.
        if (!NuiGeometry.Resizable(SizeConstraint, horizontal: true)) w = _rect.W;
        if (!NuiGeometry.Resizable(SizeConstraint, horizontal: false)) h = _rect.H;

        _rect = _rect with { W = MathF.Round(w), H = MathF.Round(h) };
        ApplyRect();
    }

    public void EndResize() => WriteGeometry();

    /// <summary>
    /// No resize on a collapsed or hidden window or one that does not accept input.
    /// </summary>
    public bool CanResizeAt(Vector2 globalMouse)
        => Resizable && !_collapsed && Visible && GripRect.HasPoint(globalMouse);
}
