// The classic vertical scroll bar (opt_scrollvert): a dark body with a
// gold border, a 14px cap at each end carrying an arrow triangle, and a
// thumb sized to its proportion of the track, drawn from the
// "gui_scrollbar" texture. Page and Total say how large a slice of the
// content is visible; Set moves the offset and reports it.
using System;
using Godot;

namespace WelleDex.Client.UI.Classic;

public partial class GuiScrollBar : Control
{
    public const float Width = 14;

    public ClassicAssets Assets;
    public float Page = 1, Total = 1, Offset;
    public Action<float> Scrolled;

    private bool _drag;
    private float _grab;

    public GuiScrollBar()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    // The length of the body strip between the two caps.
    private float Track => Math.Max(1, Size.Y - Width * 2);

    /// <summary>
    /// The thumb is proportional and at least one cap tall. With Track 72, Page 10 and Total 40, it
    /// is 18px.
    /// </summary>
    private float ThumbLength => Total > Page ? Math.Max(Width, Track * Page / Total) : Track;
    /// <summary>
    /// Maps Offset over 0..Total-Page onto the free track below the top cap. With Offset 15 of
    /// travel 30, it is 14 + 54 * 0.5 = 41.
    /// </summary>
    private float ThumbTop => Width + (Total > Page ? (Track - ThumbLength) * Offset / (Total - Page) : 0);

    public override void _Draw()
    {
        Texture2D texture = Assets.Texture("gui_scrollbar");
        float width = Size.X;
        Color border = new(0.55f, 0.45f, 0.28f, 1);
        DrawRect(new Rect2(0, 0, width, Size.Y), new Color(0.08f, 0.07f, 0.05f, 0.9f));
        DrawRect(new Rect2(0, 0, width, Size.Y), border, false, 1);
        // When all content fits, only the empty body is drawn.
        if (Total <= Page) return;
        Rect2 up = new(0, 0, width, Width), down = new(0, Size.Y - Width, width, Width);
        Rect2 thumb = new(1, ThumbTop, width - 2, ThumbLength);
        if (texture != null) GuiDraw.ScrollThumb(this, texture, thumb);
        else DrawRect(thumb, border);
        // The arrows in the caps, in the border's gold.
        DrawArrow(up, true, border);
        DrawArrow(down, false, border);
    }

    // A triangle in the cap, pointing up or down.
    private void DrawArrow(Rect2 r, bool up, Color c)
    {
        Vector2 center = r.GetCenter();
        float h = r.Size.X * 0.3f;
        Vector2[] pts = up
            ? [center + new Vector2(-h, h * 0.6f), center + new Vector2(h, h * 0.6f), center + new Vector2(0, -h * 0.6f)]
            : [center + new Vector2(-h, -h * 0.6f), center + new Vector2(h, -h * 0.6f), center + new Vector2(0, h * 0.6f)];
        DrawColoredPolygon(pts, c);
    }

    public override void _GuiInput(InputEvent e)
    {
        // There is nothing to scroll, so input is left unhandled.
        if (Total <= Page) return;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            if (mb.Pressed)
            {
                // A cap steps a quarter page, the thumb starts a drag,
                // elsewhere pages.
                if (mb.Position.Y < Width) Set(Offset - Page / 4);
                else if (mb.Position.Y > Size.Y - Width) Set(Offset + Page / 4);
                else if (mb.Position.Y >= ThumbTop && mb.Position.Y <= ThumbTop + ThumbLength)
                {
                    _drag = true;
                    // Keeps the grabbed point of the thumb under the cursor, so the thumb does not
                    // jump on the first move.
                    _grab = mb.Position.Y - ThumbTop;
                }
                else Set(Offset + (mb.Position.Y < ThumbTop ? -Page : Page));
            }
            else _drag = false;
            AcceptEvent();
            return;
        }
        if (e is InputEventMouseMotion motion && _drag)
        {
            float travel = Total - Page;
            // Inverts ThumbTop. The floor of 1 covers a thumb that fills the track.
            float fraction = (motion.Position.Y - _grab - Width) / Math.Max(1, Track - ThumbLength);
            Set(fraction * travel);
            AcceptEvent();
        }
    }

    public void Set(float offset)
    {
        // Scrolled fires even when the clamped offset is unchanged.
        Offset = Math.Clamp(offset, 0, Math.Max(0, Total - Page));
        Scrolled?.Invoke(Offset);
        QueueRedraw();
    }
}
