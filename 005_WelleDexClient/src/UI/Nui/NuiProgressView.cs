/*
 * Draws a progress bar as a field style box with a fill strip whose width is the value's fraction
 * of a slightly inset rectangle. The fill uses the bound foreground color when there is one, drawn
 * as a darker base with a full-color middle band. Otherwise it uses the skin's texture, or a flat
 * fallback color if the skin has none.
 */
using System;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui
{
    /// <summary>Progress bar: a fraction drawn as a filled strip.</summary>
    public partial class NuiProgressView : NuiElement
    {
        public override void _Draw()
        {
            var bounds = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(Ctx.Skin.Field, bounds);

            // Out-of-range values are clamped, so 1.5 draws a full strip and -0.2 draws nothing.
            float fraction = (float)Math.Clamp(Float("value", 0), 0, 1);
            // Grow(-3) trims 3 pixels from every side, so a 106-wide bar has a 100-wide inner
            // area, and a value of 0.25 fills 25 of it.
            var inner = bounds.Grow(-3);
            var fill = new Rect2(inner.Position, new Vector2(inner.Size.X * fraction, inner.Size.Y));
            if (fill.Size.X > 0)
            {
                var color = Ctx.Binds.Color(Node["foreground_color"], Row);
                if (color != null)
                {
                    var c = NuiSkin.ToColor(color.Value);
                    DrawRect(fill, c.Darkened(0.35f));
                    // The band starts 30% down the fill and covers 40% of its height, so a 20-high
                    // fill gets a bright stripe from y 6 to 14.
                    var top = new Rect2(fill.Position + new Vector2(0, fill.Size.Y * 0.3f),
                        new Vector2(fill.Size.X, fill.Size.Y * 0.4f));
                    DrawRect(top, c);
                }
                else
                {
                    var shader = Ctx.Skin.Texture("nui_progress");
                    if (shader != null)
                        DrawTextureRect(shader, fill, false);
                    else
                        DrawRect(fill, new Color(0.45f, 0.38f, 0.90f));
                }
            }
            DrawEncouraged();
        }
    }
}
