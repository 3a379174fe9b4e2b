/*
 * Static drawing helpers that issue immediate CanvasItem draw calls, so they only take effect when
 * invoked while the target is drawing, such as from its Draw handler; none keep state between
 * calls. Colours come from Palette and fonts from Fonts. Button is the exception: it builds a
 * Godot Button, overrides four state style boxes, and hooks its own Draw event to paint the chosen
 * Kind glyph, queueing a redraw on mouse enter and exit so the hover colour updates.
 */
using System;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Map;

/// <summary>
/// Immediate-mode drawing for map-specific glyphs: the "you are here" arrow, the field-of-view cone, the
/// pin. Dark outlines under every stroke so the 2D glyphs read against the 3D scene as well as the overlay.
/// </summary>
public static class MapGlyphs
{
    public static void PlayerArrow(CanvasItem c, Vector2 at, Vector2 dir, float scale = 1)
    {
        dir = dir.Normalized();
        // side is dir turned a quarter turn, so Shape is laid out in a frame aligned with dir: tip
        // 1.25·s ahead, wing points 0.85·s back and 0.95·s out, notch 0.35·s back.
        var side = new Vector2(-dir.Y, dir.X);
        float s = 9f * scale;
        // A chevron with a barbed tail notch — reads as "you" and points the way.
        Vector2[] Shape(float k) => new[]
        {
            at + dir * s * 1.25f * k,
            at - dir * s * 0.85f * k + side * s * 0.95f * k,
            at - dir * s * 0.35f * k,
            at - dir * s * 0.85f * k - side * s * 0.95f * k,
        };
        // The faint halo goes under everything; then three scaled copies of the chevron are
        // painted largest first (1.35 dark outline, 1.10 near-white rim, 0.80 blue core), each
        // covering the centre of the one before.
        c.DrawCircle(at, s * 1.7f, new Color(0.45f, 0.85f, 1f, 0.12f));
        c.DrawColoredPolygon(Shape(1.35f), new Color(0, 0, 0, 0.7f));
        c.DrawColoredPolygon(Shape(1.10f), new Color(0.95f, 0.98f, 1f));
        c.DrawColoredPolygon(Shape(0.80f), new Color("4fc3f7"));
    }

    /// <summary>The engine's per-creature field-of-view cone, faded out at the rim.</summary>
    public static void ViewCone(CanvasItem c, Vector2 at, Vector2 dir, float length, float halfAngle = 0.55f)
    {
        dir = dir.Normalized();
        const int steps = 12;
        // Fan polygon: index 0 is the apex and steps+1 = 13 rim points follow, giving steps+2 = 14
        // entries.
        var pts = new Vector2[steps + 2];
        var cols = new Color[steps + 2];
        // Per-vertex colours are interpolated across the polygon, so alpha fades from 0.22 at the
        // apex to 0 along the rim.
        pts[0] = at; cols[0] = new Color(1, 1, 1, 0.22f);
        for (int i = 0; i <= steps; i++)
        {
            // With the default halfAngle, i=0 gives -0.55 rad, i=6 lies on dir and i=12 gives
            // +0.55 rad.
            float a = -halfAngle + 2 * halfAngle * i / steps;
            pts[i + 1] = at + dir.Rotated(a) * length;
            cols[i + 1] = new Color(1, 1, 1, 0f);
        }
        c.DrawPolygon(pts, cols);
    }

    /// <summary>A map pin: teardrop body, white well, small ground shadow. Tip sits at <paramref name="at"/>.</summary>
    public static void Pin(CanvasItem c, Vector2 at, float scale = 1, bool hot = false)
    {
        float r = 6.5f * scale;
        // The head centre sits 2.1·r above the tip; at scale 1, r = 6.5, so about 13.65 px above
        // at.
        var head = at + new Vector2(0, -r * 2.1f);
        Vector2[] Tail(float f) => new[] { head + new Vector2(-r * 0.78f * f, r * 0.55f), at, head + new Vector2(r * 0.78f * f, r * 0.55f) };
        // Scaling y by 0.4 flattens the shadow circle into an ellipse under the tip; the transform
        // is reset right after so later shapes are unscaled.
        c.DrawSetTransform(at, 0, new Vector2(1, 0.4f));
        c.DrawCircle(Vector2.Zero, r * 0.9f, new Color(0, 0, 0, 0.45f));
        c.DrawSetTransform(Vector2.Zero);
        var fill = Palette.Accent;
        var outline = new Color(0.1f, 0.07f, 0.03f, 0.9f);
        // Outline shapes (tail widened 1.25×, head grown 1.6 px) are drawn before the fill,
        // leaving a dark border only at the edges.
        c.DrawColoredPolygon(Tail(1.25f), outline);
        c.DrawCircle(head, r + 1.6f, outline);
        c.DrawColoredPolygon(Tail(1f), fill);
        c.DrawCircle(head, r, hot ? Palette.AccentBright : fill);
        c.DrawCircle(head + new Vector2(-r * 0.25f, -r * 0.3f), r * 0.45f, new Color(1, 1, 1, 0.18f));
        // The small dark disc forms the well; hot pins also get a bright ring 4 px outside the
        // head.
        c.DrawCircle(head, r * 0.38f, outline);
        if (hot) c.DrawArc(head, r + 4, 0, Mathf.Tau, 28, Palette.AccentBright with { A = 0.6f }, 1.5f, true);
    }

    /// <summary>A round compass for the map corner: ring, four diamonds, rotateable needle.</summary>
    public static void Compass(CanvasItem c, Vector2 at, float radius, float angle)
    {
        c.DrawCircle(at, radius, new Color(0.04f, 0.045f, 0.06f, 0.8f));
        c.DrawArc(at, radius, 0, Mathf.Tau, 48, Palette.AccentDim, 1.2f, true);
        c.DrawArc(at, radius * 0.82f, 0, Mathf.Tau, 48, Palette.Line, 1f, true);
        for (int i = 0; i < 4; i++)
        {
            // i=0 is the north diamond, turned by angle from screen up; the others follow at
            // quarter turns, shorter (0.5 versus 0.62 of radius) and muted.
            var dir = Vector2.Up.Rotated(angle + i * Mathf.Pi / 2);
            var side = new Vector2(-dir.Y, dir.X);
            var tip = at + dir * radius * (i == 0 ? 0.62f : 0.5f);
            c.DrawColoredPolygon(new[] { tip, at + side * radius * 0.15f, at - side * radius * 0.15f }, i == 0 ? Palette.AccentBright : Palette.TextMuted);
        }
        c.DrawCircle(at, radius * 0.1f, Palette.Bg0);
        // N caption just outside the tip, over a dark disc so the rotating needle doesn't cut through it.
        var font = Fonts.DisplayBold;
        // Font size follows radius but never drops below 9; radius 30 gives 13.5, truncated to 13.
        int size = (int)Math.Max(9, radius * 0.45f);
        var t = at + Vector2.Up.Rotated(angle) * radius * 0.86f;
        var ext = font.GetStringSize("N", HorizontalAlignment.Left, -1, size);
        c.DrawCircle(t, size * 0.72f, new Color(0.04f, 0.045f, 0.06f, 0.95f));
        // DrawString places text by baseline, so shifting left by half the width and down by half
        // the ascent roughly centres the N on t.
        c.DrawString(font, t + new Vector2(-ext.X / 2, font.GetAscent(size) / 2 - 1), "N", HorizontalAlignment.Left, -1, size,
            Palette.AccentBright);
    }

    /// <summary>Round translucent button with a drawn glyph (zoom +/−, locate ring, tile corners).</summary>
    public enum Kind
    {
        /// <summary>
        /// Each value matches one case in the draw switch inside Button.
        /// </summary>
        Plus,
        Minus,
        Locate,
        Fit,
    }

    public static Button Button(Kind glyph, string tooltip, Action pressed, int size = 32, bool round = false)
    {
        var b = new Button
        {
            CustomMinimumSize = new Vector2(size, size),
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            ThemeTypeVariation = "GhostButton",
        };
        // Round buttons get a corner radius of half the size, making a circle; others a fixed 6.
        int corner = round ? size / 2 : 6;
        // Round buttons keep a visible background and a border that brightens from AccentDim to
        // Accent outside the normal state; square ones are transparent when normal and pass no
        // border colour.
        foreach (var (state, bg) in new[] {
            ("normal", round ? Palette.Bg1 with { A = 0.95f } : Colors.Transparent),
            ("hover", round ? Palette.Bg2 : Palette.Bg3),
            ("pressed", round ? Palette.Accent with { A = 0.18f } : Palette.Bg2),
            ("hover_pressed", round ? Palette.Bg2 : Palette.Bg3)})
            b.AddThemeStyleboxOverride(state,
                Styles.Box(bg, corner, round ? (state == "normal" ? Palette.AccentDim : Palette.Accent) : null, shadow: 4, shadowAlpha: 0.45f));
        b.Pressed += pressed;
        // Glyphs are centred at half the current Size, so they follow resizing; arm is 22% of the
        // requested size, e.g. 7.04 px for size 32.
        b.Draw += () =>
        {
            var c = b.Size / 2;
            var color = b.IsHovered() ? Palette.AccentBright : round ? Palette.Accent : Palette.TextSecondary;
            float arm = size * 0.22f; float lw = round ? 1.8f : 2f;
            switch (glyph)
            {
                case Kind.Plus:
                    b.DrawLine(c - new Vector2(arm, 0), c + new Vector2(arm, 0), color, lw);
                    b.DrawLine(c - new Vector2(0, arm), c + new Vector2(0, arm), color, lw);
                    break;
                case Kind.Minus:
                    b.DrawLine(c - new Vector2(arm, 0), c + new Vector2(arm, 0), color, lw);
                    break;
                case Kind.Locate:
                    b.DrawArc(c, arm * 0.8f, 0, Mathf.Tau, 24, color, 1.6f);
                    b.DrawCircle(c, arm * 0.3f, color);
                    foreach (var d in new[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right })
                        b.DrawLine(c + d * arm * 0.8f, c + d * arm * 1.35f, color, 1.6f);
                    break;
                case Kind.Fit:
                    // Fit draws four L-shaped corner marks at ±1.1·arm, each leg 0.55·arm long
                    // pointing back toward the centre.
                    float o = arm * 1.1f, l = arm * 0.55f;
                    foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        var p = c + new Vector2(x * o, y * o);
                        b.DrawLine(p, p - new Vector2(x * l, 0), color, 1.6f);
                        b.DrawLine(p, p - new Vector2(0, y * l), color, 1.6f);
                    }
                    break;
            }
        };
        // The glyph colour depends on IsHovered, which is only read during drawing, so entering
        // and leaving queue a redraw.
        b.MouseEntered += b.QueueRedraw;
        b.MouseExited += b.QueueRedraw;
        return b;
    }
}
