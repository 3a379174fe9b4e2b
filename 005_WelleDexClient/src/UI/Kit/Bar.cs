using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>A slim value bar - health, shields, XP, encumbrance. The fill eases toward the set value, so
/// a hit *drains* instead of snapping.
/// An optional overlay shows an *extra* amount - temporary HP, say.</summary>
public partial class Bar : Control
{
    public Color Fill = Palette.Health;
    public Color FillTop = Palette.HealthBright;
    public Color Trail = Palette.HealthTrail;
    public Color Extra = Palette.TempHealth;
    public Color Track = new(0, 0, 0, 0.5f);
    public float Radius = 4f;
    public bool ShowText = true;
    public bool ShowTrail = true;
    public int FontSize = 12;

    /// <summary>
    /// All three are fractions of _max in 0..1. The bar starts full, with the trail level with the
    /// fill.
    /// </summary>
    private float _value = 1, _trail = 1,_extra = 0,_max=1, _current=0;

    /// <summary><paramref name="extra"/> is in the same units as the max - the bar scales itself.</summary>
    public void Set(float current, float max, float extra = 0)
    {
        _current = current;
        // Floored at 1 so the division never hits zero; a max of 0 draws as a max of 1.
        _max = Math.Max(1, max);
        // 30 of 40 gives 0.75. An overheal of 50 of 40 clamps to a full bar.
        float pct= Math.Clamp(current / _max, 0, 1);
        if (pct > _trail) //a rise lifts the trail at once
            _trail = pct;
       _value=pct;
        // Scaled like current: 10 extra on a max of 40 covers a quarter of the width.
        _extra = Math.Clamp(extra / _max, 0, 1);
        QueueRedraw();
    }

    public string? TextOverride;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public override void _Process(double delta)
    {
        if (_trail > _value) //...and the faded trail drains down to meet it
        {
            // Drains half the width per second, so a full-to-empty drop fades out in 2 s. The Max
            // stops it below the fill.
            _trail = Math.Max(_value, _trail - (float)delta * 0.5f);
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(Rounded(Track,Palette.LineStrong), rect);
        var inner = rect.Grow(-1f);

        if (ShowTrail && _trail > _value) //the fading wake of the last change - drawn, not kept as a view
        {
            var t = Trail; t.A = 0.55f;
            DrawStyleBox(Rounded(t), new Rect2(inner.Position, new Vector2(inner.Size.X * _trail, inner.Size.Y)));
        }
        if (_value > 0)
        {
            // At least two radii wide, so a tiny value still draws as a rounded pill rather than a
            // broken corner.
            var fill = new Rect2(inner.Position, new Vector2(Math.Max(Radius * 2, inner.Size.X * _value), inner.Size.Y));
            DrawStyleBox(Rounded(Fill), fill);
            var sheen = FillTop; sheen.A = 0.35f; //a top-half sheen, so a full bar reads as a lit surface
            DrawStyleBox(Rounded(sheen), new Rect2(fill.Position, new Vector2(fill.Size.X, fill.Size.Y * 0.45f)));
        }
        if (_extra > 0)
        {
            // The extra overlay ends where the fill ends and reaches left over it. With a 200 px
            // inner width, value 0.75 and extra 0.25, it spans 100 to 150. If the extra is wider
            // than the fill, it is pinned at 0.
            float end = inner.Size.X * Math.Min(1, _value);
            var extra = Extra; extra.A = 0.85f;
            DrawStyleBox(Rounded(extra), new Rect2(
                inner.Position + new Vector2(Math.Max(0, end - inner.Size.X * _extra), 0),
                new Vector2(inner.Size.X * _extra, inner.Size.Y)));
        }
        // Bars under 10 px tall are too thin for a label.
        if (ShowText && Size.Y >= 10)
        {
            var s = TextOverride ?? $"{(int)_current} / {(int)_max}";
            var f = Fonts.UiBold;
            var ss=f.GetStringSize(s,fontSize:FontSize);
            // Centres the baseline: half of the height plus ascent minus descent.
            var pos = new Vector2((Size.X - ss.X) / 2, (Size.Y + f.GetAscent(FontSize) - f.GetDescent(FontSize)) / 2);
            DrawStringOutline(f,pos,s,fontSize:FontSize,size:4,modulate:new Color(0,0,0,0.7f));
            DrawString(f,pos,s,fontSize:FontSize,modulate:Palette.Text);


        }
    }
    private StyleBoxFlat Rounded(Color c, Color? border = null)
    {
        var sb = new StyleBoxFlat
        {
            BgColor = c,
            AntiAliasing = true
        };
        sb.SetCornerRadiusAll((int)Radius);
        if (border is Color b)
        {
            sb.BorderColor = b;
            sb.SetBorderWidthAll(1);
        }
        return sb;
    }

}
