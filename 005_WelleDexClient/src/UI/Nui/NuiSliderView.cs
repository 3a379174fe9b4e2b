/*
 * Draws a slider from min, max, step and value read from the node. A "sliderf" node is a float
 * slider whose defaults are 0 to 1 with step 0.01; any other type defaults to an integer 0 to 100
 * with step 1. Pressing the mouse starts a drag, and each motion event maps the pointer x back to
 * a snapped value through SetFrom. The wheel moves the value by one step per unit. Every change
 * goes through Set, which rounds the value and skips the write when it is unchanged.
 */
using System;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui
{
    /// <summary>Slider: min/max/step/value. Wheel steps it, dragging snaps to step.</summary>
    public partial class NuiSliderView : NuiElement
    {
        /// <summary>
        /// Set by a button-0 press and cleared by its release; only motion events that arrive while
        /// it is set move the value.
        /// </summary>
        private bool _drag;
        private bool IsFloat => Node.Type == "sliderf";

        /// <summary>
        /// Width kept for the handle: the rail is inset by half of it on each side, so the handle's
        /// centre never passes the rail ends.
        /// </summary>
        private const float Cursor = 12;

        private (double min, double max, double step) Range()
        {
            double min = Float("min", 0), max = Float("max", IsFloat ? 1 : 100);
            double step = Float("step", IsFloat ? 0.01 : 1);
            // Swapping reversed bounds and replacing a non-positive step keeps the divisions in
            // SetFrom and the wheel step meaningful.
            if (max < min) (min, max) = (max, min);
            if (step <= 0) step = IsFloat ? 0.01 : 1;
            return (min, max, step);
        }

        public override void _Draw()
        {
            var (min, max, _) = Range();
            double value = Math.Clamp(Float("value", min), min, max);
            // When min equals max there is no range, so the handle sits at the left instead of
            // dividing by zero.
            float t = max > min ? (float)((value - min) / (max - min)) : 0;

            float track = 6, y = (Size.Y - track) / 2, w = Math.Max(0, Size.X - Cursor);
            var rail = new Rect2(Cursor / 2, y, w, track);
            DrawRect(rail, NuiSkin.Track);
            DrawRect(new Rect2(rail.Position, new Vector2(w * t, track)), Foreground(NuiSkin.Bronze));
            DrawRect(rail, new Color(0, 0, 0, 0.8f), false, 1);

            // Cursor.
            float ch = Math.Min(Size.Y - 2, 18), cw = ch * 0.75f;
            var c = new Rect2(Cursor / 2 + w * t - cw / 2, (Size.Y - ch) / 2, cw, ch);
            var handle = Ctx.Skin.Texture("nui_slider");
            if (handle != null)
                DrawTextureRect(handle, c, false, Interactive ? Colors.White : new Color(0.6f, 0.6f, 0.6f));
            else
                DrawRect(c, NuiSkin.Accent);

            DrawEncouraged();
        }

        protected override void OnMouse(InputEventMouseButton mb, int button)
        {
            if (button != 0) return;
            _drag = mb.Pressed;
            if (_drag) SetFrom(mb.Position.X);
        }

        public override void _GuiInput(InputEvent e)
        {
            base._GuiInput(e);
            if (e is InputEventMouseMotion m && _drag && Interactive)
                SetFrom(m.Position.X);
        }

        protected override bool OnWheel(float dx, float dy)
        {
            if (!Interactive) return false;
            var (min, max, step) = Range();
            // The vertical wheel delta wins, and the horizontal one is used only when it is zero:
            // value 5, step 1 and dy 2 give 7, clamped to the range.
            Set(Math.Clamp(Float("value", min) + (dy != 0 ? dy : dx) * step, min, max));
            return true;
        }

        /// <summary>Map an x coordinate to a value, snapped to the step.</summary>
        private void SetFrom(float x)
        {
            var (min, max, step) = Range();
            float w = Math.Max(1, Size.X - Cursor);
            // Example: width 112 gives w 100; with x 43, t is 0.37. For 0 to 100 in steps of 10
            // that is 3.7 steps, which rounds to 4, giving 40.
            double t = Math.Clamp((x - Cursor / 2) / w, 0, 1);
            double raw = min + Math.Round(t * (max - min) / step) * step;
            Set(Math.Clamp(raw, min, max));
        }

        private void Set(double v)
        {
            if (IsFloat)
            {
                v = Math.Round(v, 6);
                // A NaN default makes the comparison false when no value is stored, so the first
                // value is always written.
                if (Math.Abs(Float("value", double.NaN) - v) < 1e-9) return;
                WriteValue("value", JsonValue.Create(v));
            }
            else
            {
                int i = (int)Math.Round(v);
                // int.MinValue as the default serves the same purpose for integer sliders.
                if (Int("value", int.MinValue) == i) return;
                WriteValue("value", JsonValue.Create(i));
            }
        }
    }
}
