/*
 * A vertical scroll bar drawn from model parts: an up arrow at the top, a down arrow at the
 * bottom, and a 12px thumb in the track between them. The owner sets Page, Total and Offset, and
 * the thumb's length and top are derived from them on each draw. Arrows and wheel move by Step, a
 * track click moves by Page, and dragging maps the pointer back to an offset. Every move goes
 * through Set. Assets must be assigned before _Ready, which loads the arrow models.
 */
using Godot;

namespace WelleDex.Client.UI.Classic
{
    /// <summary>The narrow scroll bar (gui_scrollbar) on the classic skin, drawn rather than using
    /// Godot's own scrollbar. Arrows, track, drag and wheel all move it.</summary>
    public partial class ClassicScrollBar : Control
    {
        public ClassicAssets Assets;
        public float Page = 1, Total = 1, Offset, Step = 16;
        public System.Action<float> Scrolled;
        private GuiModel _up, _down;
        private bool _drag;
        private float _grab;
        private int _pressed;   // The arrow held by the mouse: -1 up, 1 down, 0 none.

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            _up = Assets.Model("pb_scrl_up");
            _down = Assets.Model("pb_scrl_down");
        }

        // One arrow's height, or 16px without the arrow model.
        private float Arrow => _up?.Bounds.Size.Y ?? 16f;
        private float Track => Mathf.Max(1f, Size.Y - 2f * Arrow);
        /// <summary>
        /// When everything fits the thumb fills the track; otherwise it is proportional with a 12px
        /// minimum, e.g. Track 200, Page 50, Total 200 gives 50.
        /// </summary>
        private float ThumbLength => Total <= Page ? Track : Mathf.Max(12f, Track * Page / Total);
        /// <summary>
        /// Continuing the example, Offset 75 of a possible 150 puts the top at Arrow + (200 - 50) *
        /// 75 / 150 = Arrow + 75.
        /// </summary>
        private float ThumbTop => Arrow + (Total <= Page ? 0f : (Track - ThumbLength) * Offset / Mathf.Max(1f, Total - Page));

        public override void _Draw()
        {
            if (_up != null)
                GuiDraw.Model(this, Assets, _up.Rest, -_up.Bounds.Position + new Vector2(0, _pressed < 0 ? 1 : 0), Colors.White);
            if (_down != null)
                GuiDraw.Model(this, Assets, _down.Rest,
                    -_down.Bounds.Position + new Vector2(0, Size.Y - Arrow + (_pressed > 0 ? 1 : 0)), Colors.White);
            if (Assets.Texture("gui_scrollbar") is not { } tex) return;
            // Only the thumb, centred in the track; the arrows are drawn above.
            float width = 12, x = Mathf.Round((Size.X - width) / 2f);
            GuiDraw.ScrollThumbCapped(this, tex, new Rect2(x, Mathf.Round(ThumbTop), width, Mathf.Round(ThumbLength)));
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
            {
                if (b.Pressed)
                {
                    // Arrows are tested first, then the thumb, then the track. _grab keeps the
                    // pointer's place within the thumb so a drag does not make it jump.
                    if (b.Position.Y < Arrow) { _pressed = -1; Set(Offset - Step); }
                    else if (b.Position.Y > Size.Y - Arrow) { _pressed = 1; Set(Offset + Step); }
                    else if (b.Position.Y >= ThumbTop && b.Position.Y <= ThumbTop + ThumbLength)
                    { _drag = true; _grab = b.Position.Y - ThumbTop; }
                    else Set(Offset + (b.Position.Y < ThumbTop ? -Page : Page));   // Track click: a page.
                }
                else { _drag = false; _pressed = 0; }
                QueueRedraw();
                AcceptEvent();
            }
            else if (e is InputEventMouseMotion m && _drag)
            {
                // The inverse of ThumbTop. The Max keeps the divisor at least one when the thumb
                // fills the track.
                float f = (m.Position.Y - _grab - Arrow) / Mathf.Max(1f, Track - ThumbLength);
                Set(f * (Total - Page));
                AcceptEvent();
            }
            else if (e is InputEventMouseButton w && w.Pressed && w.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                Set(Offset + (w.ButtonIndex == MouseButton.WheelDown ? Step : -Step));
                AcceptEvent();
            }
        }

        public void Set(float offset)
        {
            // With Total at or below Page the upper bound is zero, so Offset stays at 0. Scrolled
            // fires even when the value is unchanged.
            Offset = Mathf.Clamp(offset, 0, Mathf.Max(0, Total - Page));
            Scrolled?.Invoke(Offset);
            QueueRedraw();
        }
    }
}
