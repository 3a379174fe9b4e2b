/*
 * Clips a content control to a scrollable viewport and draws optional scrollbars beside it.
 * SetContent sets the content size and which bars show, then resizes the clip. Every offset change
 * goes through ScrollTo and Clamp, which place Content at the negated offset and raise Scrolled
 * only on a real change. _GuiInput turns wheel turns, thumb drags and track clicks into offsets.
 * Its hit tests use the same Track and Thumb geometry that _Draw paints, and _Ready must parent
 * Content into the clip before anything shows.
 */
using System;
using Godot;

namespace WelleDex.Client.UI.Nui;

/// A clipped scroll viewport for one NUI group. Scrolling is relative to the group, and each
/// scrollbar only appears when the caller asks for it on that axis, so a window that never
/// overflows sideways does not lose width to a useless horizontal bar.
public partial class NuiScrollArea : Control
{
    /// <summary>
    /// Thickness of each bar in pixels; a shown bar takes this much from the viewport on the other
    /// axis.
    /// </summary>
    private const float Bar = 12f;

    /// content lives in a clipping viewport; scroll = (content position = −scroll)
    public readonly Control Content = new() { MouseFilter = MouseFilterEnum.Pass };
    private readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Pass };

    private Vector2 _contentSize;
    private bool _showX, _showY;
    private Vector2 _scroll;
    private int _drag = -1;     // -1 none, 0 horizontal, 1 vertical
    private float _dragOffset;

    public NuiSkin Skin;

    public event Action Scrolled;

    public Vector2 ScrollOffset => _scroll;

    /// <summary>
    /// Example: a 300x200 area with only the vertical bar shown gives a 288x200 viewport.
    /// </summary>
    public Vector2 ViewportSize => new(Math.Max(0, Size.X - (_showY ? Bar : 0)), Math.Max(0, Size.Y - (_showX ? Bar : 0)));

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        _clip.AddChild(Content);
        AddChild(_clip);
    }

    /// Sets the real content size (max bounds + margins) and which scrollbars are shown.
    public void SetContent(Vector2 size, bool showX, bool showY)
    {
        _contentSize = size;
        _showX = showX;
        _showY = showY;
        _clip.Position = Vector2.Zero;
        // The clip is resized after the flags are set, because ViewportSize depends on them.
        _clip.Size = ViewportSize;
        Content.Size = size;
        // Clamping here keeps the offset within range when the content shrinks below the current
        // offset.
        Clamp();
        QueueRedraw();
    }

    /// <summary>
    /// Example: content 500 high in a 200-high viewport allows 300; content that fits gives 0,
    /// which disables scrolling on that axis.
    /// </summary>
    private Vector2 MaxScroll => new(Math.Max(0, _contentSize.X - ViewportSize.X),
        Math.Max(0, _contentSize.Y - ViewportSize.Y));

    private void Clamp()
    {
        Vector2 m = MaxScroll;
        _scroll = new Vector2(Math.Clamp(_scroll.X, 0, m.X), Math.Clamp(_scroll.Y, 0, m.Y));
        Content.Position = -_scroll;
    }

    public void ScrollTo(Vector2 offset)
    {
        Vector2 before = _scroll;
        _scroll = offset;
        Clamp();
        // Comparing after the clamp means a push past an edge neither redraws nor raises Scrolled.
        if (before != _scroll)
        {
            QueueRedraw();
            Scrolled?.Invoke();
        }
    }

    /// Mouse-wheel / trackpad: vertical first, then horizontal — and it reports whether it
    /// actually moved, so an enclosing group can take over at its limit (chained scrolling).
    public bool ScrollBy(float dx, float dy)
    {
        Vector2 before = _scroll;
        const float Step = 87f;
        // Vertical scrolling wins when dy is nonzero and the content can move vertically.
        // Otherwise horizontal scrolling uses dx with the opposite sign, or dy when dx is zero, so
        // a plain wheel scrolls sideways in an area that only overflows horizontally.
        if (dy != 0 && MaxScroll.Y > 0)
            ScrollTo(_scroll - new Vector2(0, dy * Step));
        else if (MaxScroll.X > 0)
            ScrollTo(_scroll - new Vector2((dx != 0 ? -dx : dy) * Step, 0));
        return before != _scroll;
    }

    private Rect2 Track(bool vertical)
    {
        Vector2 v = ViewportSize;
        // The vertical track sits right of the viewport and the horizontal one below it.
        return vertical ? new Rect2(v.X, 0, Bar, v.Y) : new Rect2(0, v.Y, v.X, Bar);
    }

    private Rect2 Thumb(bool vertical)
    {
        Rect2 t = Track(vertical);
        float view = vertical ? ViewportSize.Y : ViewportSize.X;
        float content = Math.Max(view, vertical ? _contentSize.Y : _contentSize.X);
        float extent = vertical ? t.Size.Y : t.Size.X;
        // Example: track 200, view 200, content 800 gives a 50-pixel thumb; the thumb never gets
        // shorter than 16.
        float length = content <= 0 ? extent : Math.Max(16f, extent * view / content);
        float max = vertical ? MaxScroll.Y : MaxScroll.X;
        float frac = max > 0 ? (vertical ? _scroll.Y : _scroll.X) / max : 0;
        // Example: extent 200, length 50, scroll 150 of a 600 maximum gives frac 0.25 and offset
        // 37.5.
        float offset = (extent - length) * frac;
        return vertical ? new Rect2(t.Position.X + 2, t.Position.Y + offset, t.Size.X - 4, length)
                        : new Rect2(t.Position.X + offset, t.Position.Y + 2, length, t.Size.Y - 4);
    }

    public override void _Draw()
    {
        for (int i = 0; i < 2; i++)
        {
            bool vertical = i == 1;
            if (vertical ? !_showY : !_showX) continue;
            Rect2 track = Track(vertical);
            DrawRect(track, new Color(0, 0, 0, 0.55f));
            DrawRect(track, new Color(NuiSkin.Bronze, 0.5f), false, 1f);
            // The track is drawn whenever its bar is shown, but a thumb only when that axis can
            // scroll.
            if ((vertical ? MaxScroll.Y : MaxScroll.X) <= 0) continue;
            Rect2 thumb = Thumb(vertical);
            Texture2D thumbTex = Skin?.Texture(vertical ? "nui_scrollv" : "nui_scrollh");
            if (thumbTex != null) DrawTextureRect(thumbTex, thumb, false);
            else DrawRect(thumb, NuiSkin.Accent);
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                // Wheel up passes dy 1, which lowers the offset. The event is accepted only when
                // the offset moved, so an enclosing area receives it at a limit.
                if (mb.Pressed && ScrollBy(0, mb.ButtonIndex == MouseButton.WheelUp ? 1 : -1)) AcceptEvent();
                return;
            }
            if (mb.ButtonIndex != MouseButton.Left) return;
            if (!mb.Pressed)
            {
                _drag = -1;
                return;
            }
            for (int i = 0; i < 2; i++)
            {
                bool vertical = i == 1;
                if (vertical ? !_showY : !_showX) continue;
                Rect2 track = Track(vertical);
                if (!track.HasPoint(mb.Position)) continue;
                Rect2 thumb = Thumb(vertical);
                if (thumb.HasPoint(mb.Position))
                {
                    _drag = i;
                    // The grab point within the thumb is kept so the thumb does not jump to the
                    // cursor while dragging.
                    _dragOffset = vertical ? mb.Position.Y - thumb.Position.Y : mb.Position.X - thumb.Position.X;
                }
                else
                {
                    // page scroll by a viewport
                    Vector2 page = vertical ? new Vector2(0, ViewportSize.Y) : new Vector2(ViewportSize.X, 0);
                    // A click before the thumb pages backward and one after it pages forward.
                    bool before = vertical ? mb.Position.Y < thumb.Position.Y : mb.Position.X < thumb.Position.X;
                    ScrollTo(_scroll + (before ? -page : page));
                }
                AcceptEvent();
            }
        }
        else if (e is InputEventMouseMotion mm && _drag >= 0)
        {
            bool vertical = _drag == 1;
            Rect2 track = Track(vertical);
            Rect2 thumb = Thumb(vertical);
            float span = vertical ? track.Size.Y - thumb.Size.Y : track.Size.X - thumb.Size.X;
            float pos = (vertical ? mm.Position.Y - track.Position.Y : mm.Position.X - track.Position.X) - _dragOffset;
            // Example: a 150-pixel span with the thumb's leading edge at 75 gives frac 0.5, which
            // is half of MaxScroll.
            float frac = span > 0 ? Math.Clamp(pos / span, 0, 1) : 0;
            Vector2 max = MaxScroll;
            ScrollTo(vertical ? new Vector2(_scroll.X, frac * max.Y) : new Vector2(frac * max.X, _scroll.Y));
            AcceptEvent();
        }
    }
}
