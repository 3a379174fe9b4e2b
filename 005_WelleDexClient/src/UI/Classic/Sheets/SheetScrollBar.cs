/*
 * Draws a vertical scroll bar and turns arrow clicks, track clicks, thumb drags and wheel turns
 * into an offset that is reported through Scrolled. The owner sets Page and Total and reads back
 * Offset; the thumb's size and place are worked out from those three on every draw and hit test.
 * Every input path ends in Set, which clamps the offset, notifies the owner and redraws.
 */
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

// sheet scroll bar: a black track between the arrow button models, a skinned thumb or a plain one when the texture is missing
public partial class SheetScrollBar : Control
{
    public ClassicAssets Assets;
    public float Page = 1, Total = 1, Offset, Step = 20;
    public const float Width = 14f;
    public System.Action<float> Scrolled;
    bool _drag;
    float _grab;

    public SheetScrollBar()
    {
        MouseFilter = MouseFilterEnum.Stop;
        TextureRepeat = TextureRepeatEnum.Enabled;
    }

    float Arrow => Size.X;
    float Track => Mathf.Max(1, Size.Y - 2 * Arrow);
    /// <summary>
    /// The thumb shrinks with the visible share but never below one arrow; e.g. height 200 and
    /// width 14 give a track of 172, so Page 100 of Total 400 gives max(14, 43) = 43.
    /// </summary>
    float ThumbLength => Total <= Page ? Track : Mathf.Max(Arrow, Track * Page / Total);
    /// <summary>
    /// Continuing that example, Offset 150 of a possible 300 places the thumb at 14 + 129 * 150 /
    /// 300 = 78.5.
    /// </summary>
    float ThumbTop => Arrow + (Total <= Page ? 0 : (Track - ThumbLength) * Offset / Mathf.Max(1, Total - Page));

    public override void _Draw()
    {
        float w = Size.X;
        DrawRect(new Rect2(0, 0, w, Size.Y), Colors.Black);
        Button("ctl_cg_btn_skup", 0);
        Button("ctl_cg_btn_skdn", Size.Y - Arrow);
        // When everything fits there is no thumb, and the track only reacts to the arrows and the
        // wheel.
        if (Total <= Page) return;
        Rect2 thumb = new Rect2(1, ThumbTop, w - 2, ThumbLength);
        if (Assets.Texture("gui_scrollbar") is { } t) GuiDraw.ScrollThumb(this, t, thumb);
        else DrawRect(thumb, new Color(0.6f, 0.45f, 0.25f));
    }

    // the arrow buttons, scaled to the bar's width
    void Button(string model, float y)
    {
        GuiModel m = Assets.Model(model);
        if (m is null) return;
        float scale = Size.X / Mathf.Max(1, m.Bounds.Size.X);
        DrawSetTransform(new Vector2(0, y), 0, new Vector2(scale, scale));
        GuiDraw.Model(this, Assets, m.Rest, -m.Bounds.Position, Colors.White);
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                // A track press outside the thumb pages by Page; a press on the thumb starts a
                // drag and keeps the grab point so the thumb does not jump to the pointer.
                if (mb.Position.Y < Arrow) Set(Offset - Step);
                else if (mb.Position.Y > Size.Y - Arrow) Set(Offset + Step);
                else if (Total > Page && mb.Position.Y >= ThumbTop && mb.Position.Y <= ThumbTop + ThumbLength) { _drag = true; _grab = mb.Position.Y - ThumbTop; }
                else if (Total > Page) Set(Offset + (mb.Position.Y < ThumbTop ? -Page : Page));
            }
            else _drag = false;
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion mm && _drag)
        {
            // This inverts ThumbTop, turning the thumb's top back into a fraction of the travel;
            // Set clamps the result, so dragging past either end stops there.
            float t = (mm.Position.Y - _grab - Arrow) / Mathf.Max(1, Track - ThumbLength);
            Set(t * (Total - Page));
            AcceptEvent();
        }
        else if (e is InputEventMouseButton wheel && wheel.Pressed && (wheel.ButtonIndex == MouseButton.WheelUp || wheel.ButtonIndex == MouseButton.WheelDown))
        {
            Set(Offset + (wheel.ButtonIndex == MouseButton.WheelUp ? -Step : Step));
            AcceptEvent();
        }
    }

    public void Set(float offset)
    {
        // The Max keeps the upper bound at zero when Total is less than Page.
        Offset = Mathf.Clamp(offset, 0, Mathf.Max(0, Total - Page));
        Scrolled?.Invoke(Offset);
        QueueRedraw();
    }
}
