using System.Linq;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// NUI chart. element.value is an array of series {type, legend, color, data}: type 1 is a
/// bar group, anything else a line. Values are scaled over the range shared by all series.
/// </summary>
public partial class NuiChartView : NuiElement
{
    public override void _Draw()
    {
        DrawStyleBox(Ctx.Skin.Field, new Rect2(Vector2.Zero, Size));
        var series = new System.Collections.Generic.List<(int type, string legend, Color color, float[] data)>();
        if (Ctx.Binds.Resolve(Node["value"], Row) is System.Text.Json.Nodes.JsonArray arr)
            foreach (var o in arr.OfType<System.Text.Json.Nodes.JsonObject>())
                series.Add((
                    (int)(NuiBinds.Number(o["type"]) ?? 0),
                    Ctx.Binds.Text(o["legend"], Row),
                    Ctx.Binds.Color(o["color"], Row) is { } nc ? NuiSkin.ToColor(nc) : NuiSkin.Accent,
                    NuiBinds.Floats(Ctx.Binds.Resolve(o["data"], Row))));

        var all = series.SelectMany(s => s.data).ToList();
        // With no data points at all, neither the series nor the legend is drawn.
        if (all.Count == 0) return;

        // The range always includes zero so bars have a base line.
        var min = Mathf.Min(0, all.Min());
        var max = Mathf.Max(0, all.Max());
        // Flat data gets a span of 1 to avoid dividing by zero. For example, all zeros plot over
        // 0..1.
        if (max - min < 1e-6f) max = min + 1;

        var plot = new Rect2(Vector2.Zero, Size).Grow(-6);

        int bars = series.Count(s => s.type == 1);
        int barIndex = 0;
        foreach (var s in series)
        {
            if (s.data.Length == 0) continue;
            if (s.type == 1)
            {
                // One column per point, bars side by side within it.
                float groupW = plot.Size.X / s.data.Length;
                // Each column is shared by every bar series, with 2px between bars and a minimum
                // width of 1. For example, a 300px plot with 10 points gives 30px columns. With 3
                // bar series, each bar is 8px wide, at offsets 1, 11 and 21.
                float w = Mathf.Max(1, groupW / Mathf.Max(1, bars) - 2);
                for (int i = 0; i < s.data.Length; i++)
                {
                    float x = plot.Position.X + i * groupW + barIndex * (w + 2) + 1;
                    // min is never above 0, so bars grow from the zero line. Negative values hang
                    // below it.
                    float baseY = ToY(Mathf.Max(0, min), min, max, plot);
                    float topY = ToY(s.data[i], min, max, plot);
                    // Min and Abs keep the rectangle height positive for bars below zero.
                    DrawRect(new Rect2(x, Mathf.Min(baseY, topY), w, Mathf.Abs(baseY - topY)), s.color);
                }
                barIndex++;
            }
            else
            {
                var pts = new Vector2[s.data.Length];
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = new Vector2(
                        plot.Position.X + (pts.Length == 1 ? plot.Size.X / 2 : plot.Size.X * i / (pts.Length - 1)),
                        ToY(s.data[i], min, max, plot));
                // A line needs at least two points.
                if (pts.Length > 1) DrawPolyline(pts, s.color, 2, true);
                // Points make single samples visible on an otherwise empty chart.
                foreach (var p in pts) DrawCircle(p, 2.5f, s.color);
            }
        }

        // Legend stacked down from the top-left corner.
        float lx = plot.Position.X, ly = plot.Position.Y;
        foreach (var s in series.Where(s => s.legend.Length > 0))
        {
            DrawRect(new Rect2(lx + 2, ly + 5, 8, 8), s.color);
            Ctx.Skin.DrawText(this, new Rect2(lx + 14, ly, plot.Size.X - 14, 18), s.legend, 1, 0, NuiSkin.Text, Ctx.Skin.FontSize - 2);
            ly += 16;
        }
        DrawEncouraged();
    }

    /// <summary>Value to pixel height; larger values sit higher.</summary>
    private static float ToY(float v, float min, float max, Rect2 plot)
        => plot.End.Y - (v - min) / (max - min) * plot.Size.Y;
}
