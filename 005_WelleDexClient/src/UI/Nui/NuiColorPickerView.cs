/*
 * Draws the picker from the bound colour on every redraw and writes edits back through the same
 * binding. A left press chooses which region is being dragged and picks at once, pointer motion
 * keeps picking while that drag lasts, and release ends it. Each pick re-reads the current colour
 * as HSV, replaces only the component of the dragged region, stores the hue in _hue, and writes
 * the result back as 0–255 integers.
 */
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// Saturation/value square + hue bar + alpha bar + preview, backed by element.value (an
/// NWN {r,g,b,a} int color). The hue is remembered here so a drag at zero saturation does
/// not collapse the hue back to red.
/// </summary>
public partial class NuiColorPickerView : NuiElement
{
    private const float Bar = 16, Gap = 4;
    private float _hue;

    /// <summary>
    /// The square takes the width left over after two bars and two gaps, and is floored at zero on
    /// narrow controls. At width 100 the square spans 0–60, the hue bar 64–80 and the alpha bar
    /// 84–100.
    /// </summary>
    private Rect2 Square => new Rect2(0, 0, Mathf.Max(0, Size.X - Bar * 2 - Gap * 2), Size.Y);
    private Rect2 HueBar => new Rect2(Size.X - Bar * 2 - Gap, 0, Bar, Size.Y);
    private Rect2 AlphaBar => new Rect2(Size.X - Bar, 0, Bar, Size.Y);

    private Color Current()
    {
        // Falls back to opaque white when the binding yields no colour.
        var c = Ctx.Binds.Color(Node["value"], Row) ?? new NuiColor(255, 255, 255, 255);
        return NuiSkin.ToColor(c);
    }

    public override void _Draw()
    {
        var c = Current();
        // Keep the remembered hue when the colour has no saturation to carry it.
        var hue = c.S > 0.001f && c.V > 0.001f ? c.H : _hue;

        var sq = Square;
        var pure = Color.FromHsv(hue, 1f, 1f);
        // This white-to-hue fill runs left to right, and the next polygon darkens it from clear at
        // the top to black at the bottom, so X gives saturation and Y gives value.
        DrawPolygon(new[] { sq.Position, sq.Position + new Vector2(sq.Size.X, 0),
            sq.End, sq.Position + new Vector2(0, sq.Size.Y) },
            new[] { Colors.White, pure, pure, Colors.White });
        DrawPolygon(new[] { sq.Position, sq.Position + new Vector2(sq.Size.X, 0),
            sq.End, sq.Position + new Vector2(0, sq.Size.Y) },
            new[] { new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), Colors.Black, Colors.Black });

        // Hue strip, one gradient segment per sextant.
        var hb = HueBar;
        for (var i = 0; i < 6; i++)
        {
            var y0 = hb.Position.Y + hb.Size.Y * i / 6f;
            var y1 = hb.Position.Y + hb.Size.Y * (i + 1) / 6f;
            var ca = Color.FromHsv(i / 6f, 1f, 1f);
            var cb = Color.FromHsv((i + 1) / 6f, 1f, 1f);
            DrawPolygon(new[] { new Vector2(hb.Position.X, y0), new Vector2(hb.End.X, y0),
                new Vector2(hb.End.X, y1), new Vector2(hb.Position.X, y1) }, new[] { ca, ca, cb, cb });
        }

        var ab = AlphaBar;
        var noAlpha = new Color(c, 1f);
        DrawRect(ab, new Color(0.3f, 0.3f, 0.3f));
        // The colour is drawn opaque at the top and fades to clear at the bottom over a grey
        // backing, which matches the marker placing alpha 1 at the top.
        DrawPolygon(new[] { ab.Position, ab.Position + new Vector2(ab.Size.X, 0),
            ab.End, ab.Position + new Vector2(0, ab.Size.Y) },
            new[] { noAlpha, noAlpha, new Color(noAlpha, 0f), new Color(noAlpha, 0f) });

        // Markers: ringed for legibility on any colour.
        var m = sq.Position + new Vector2(c.S * sq.Size.X, (1 - c.V) * sq.Size.Y);
        DrawArc(m, 5f, 0, Mathf.Tau, 16, Colors.Black, 2f);
        DrawArc(m, 4f, 0, Mathf.Tau, 16, Colors.White, 1f);

        // Hue 0–1 maps from the top to the bottom of the bar, the same direction the strip is
        // drawn.
        var y = hb.Position.Y + hue * hb.Size.Y;
        DrawRect(new Rect2(hb.Position.X - 1, y - 2, hb.Size.X + 2, 4), Colors.White, false, 1);

        var ay = ab.Position.Y + (1 - c.A) * ab.Size.Y;
        DrawRect(new Rect2(ab.Position.X - 1, ay - 2, ab.Size.X + 2, 4), Colors.White, false, 1);

        foreach (var r in new[] { sq, hb, ab }) DrawRect(r, NuiSkin.Bronze, false, 1);
        DrawEncouraged();
    }

    /// <summary>
    /// -1 means no drag is active.
    /// </summary>
    private int _drag = -1;  // 0 square, 1 hue, 2 alpha

    protected override void OnMouse(InputEventMouseButton mb, int button)
    {
        if (button != 0) return;
        if (!mb.Pressed) { _drag = -1; return; }
        // A press outside all three regions leaves _drag at -1, so the following Pick does
        // nothing.
        _drag = Square.HasPoint(mb.Position) ? 0
              : HueBar.HasPoint(mb.Position) ? 1
              : AlphaBar.HasPoint(mb.Position) ? 2 : -1;
        Pick(mb.Position);
    }

    public override void _GuiInput(InputEvent e)
    {
        base._GuiInput(e);
        // Motion only continues a drag begun by a left press, and only while the element is
        // Interactive.
        if (e is InputEventMouseMotion && _drag >= 0 && Interactive) Pick(((InputEventMouseMotion)e).Position);
    }

    private void Pick(Vector2 p)
    {
        if (_drag < 0) return;
        var c = Current();
        // Uses the same hue rule as _Draw, so dragging in grey or black keeps the hue that was
        // chosen before.
        var hue = c.S > 0.001f && c.V > 0.001f ? c.H : _hue;
        var sat = c.S;
        var val = c.V;
        var a = c.A;

        var sq = Square;
        switch (_drag)
        {
            case 0:
                sat = Mathf.Clamp((p.X - sq.Position.X) / Mathf.Max(1, sq.Size.X), 0, 1);
                val = 1 - Mathf.Clamp((p.Y - sq.Position.Y) / Mathf.Max(1, sq.Size.Y), 0, 1);
                break;
            // The bars start at y 0 and fill the full height, so the raw pointer Y is used. The
            // upper clamp keeps hue below 1.
            case 1: hue = Mathf.Clamp(p.Y / Mathf.Max(1, Size.Y), 0, 0.9999f); break;
            case 2: a = 1 - Mathf.Clamp(p.Y / Mathf.Max(1, Size.Y), 0, 1); break;
        }
        _hue = hue;

        var col = Color.FromHsv(hue, sat, val, a);
        // Each channel is scaled and rounded, for example 0.2 becomes 51.
        var n = new NuiColor(
            (int)Mathf.Round(col.R * 255), (int)Mathf.Round(col.G * 255),
            (int)Mathf.Round(col.B * 255), (int)Mathf.Round(col.A * 255));
        WriteValue("value", n.ToJson());
    }
}
