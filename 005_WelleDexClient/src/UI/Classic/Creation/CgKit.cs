using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Content;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>What the layouts need over GuiKit. Everything here answers a question one of the dumps answers.</summary>
public static class CgKit
{
    /// <summary>cg dm_cg_generic13. Other controls name their own face in the .glf.</summary>
    public const string Font = "fnt_galahad14";

    /// <summary>Leading from the dm_cg_generic13 .glf. Its overall height is 21.7; the leading is 17.</summary>
    public const float HelpPitch = 17;

    /// <summary>Panels are exactly 640x480 in both guis, so they sit on the pixel grid with no scaling. Any other offset lands the frame on fractional UI coordinates.</summary>
    public static void Centre(GuiPanel panel, Vector2 area) =>
        panel.Position = (area / 2 - panel.ModelOrigin).Floor();

    public static readonly Color Grey = new(125 / 255f, 125 / 255f, 125 / 255f);

    /// <summary>How many v to leave at the bottom of a pressed frame, per texture and frame top.</summary>
    private static readonly System.Collections.Generic.Dictionary<(string Texture, float FrameV), float> Shifts = new();

    /// <summary>How much of a pressed frame (from FrameV down) to crop, in v: the distance from the paper's dark edge to the bluer sunken base below the frame. The frame's own height where neither edge is found.</summary>
    public static float CheckedShift(ClassicAssets assets, string texture, float v0, float v1)
    {
        // Keyed on texture and frame top only, so a later call with another v1 gets the first
        // result back.
        if (Shifts.TryGetValue((texture, v0), out var cached)) return cached;
        // Without a result, the whole frame is cropped.
        float shift = v1 - v0;
        var txs = assets.Texture(texture);
        var im = txs?.GetImage();
        if (im != null)
        {
            // GetPixel needs uncompressed data.
            if (im.IsCompressed()) im.Decompress();
            int h = im.GetHeight();
            int mid = im.GetWidth() / 2;
            static float Lum(Color p) => (p.R + p.G + p.B) / 3;
            int paper = -1, bed = -1;
            bool seen = false;
            // Starts 2 px above the frame top, clamped into the image. Dark rows count only after
            // a bright one has been seen.
            for (int y = Math.Clamp((int)(v0 * h) - 2, 0, h - 1); y < h && paper < 0; y++)
            {
                var lum = Lum(im.GetPixel(mid, y));
                if (lum > 0.2f) seen = true;
                else if (seen && lum < 0.06f) paper = y;
            }
            // The first row below the frame bottom that is clearly bluer than red and not near
            // black.
            for (int y = Math.Clamp((int)(v1 * h) - 2, 0, h - 1); y < h && bed < 0; y++)
            {
                var p = im.GetPixel(mid, y);
                if (p.B > p.R + 0.04f && p.B > 0.12f) bed = y;
            }
            // Only a bed below the paper counts. With h 512, paper at 100 and bed at 132, the
            // shift is 32/512 = 0.0625.
            if (paper >= 0 && bed > paper) shift = (float)(bed - paper) / h;
        }
        // The fallback is cached too, so a texture that does not load is not looked up again.
        return Shifts[(texture, v0)] = shift;
    }

    /// <summary>The frame a model's buttons share: the largest opaque textured mesh of the rest pose, other than gui_replace01, with the v range its uvs cover.</summary>
    public static (string Texture, float V0, float V1)? FrameOf(GuiModel model)
    {
        if (model is null) return null;
        // Size is the bounding box of each mesh's points, and on a tie the first mesh wins.
        var pm = model.Rest.Meshes.Where(m => m.Alpha > .5f && m.Uvs.Length > 0 && !m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase))
                                  .OrderByDescending(m => (m.Points.Max(p => p.X) - m.Points.Min(p => p.X)) * (m.Points.Max(p => p.Y) - m.Points.Min(p => p.Y))).FirstOrDefault();
        return pm == null ? null : (pm.Texture, pm.Uvs.Min(u => u.Y), pm.Uvs.Max(u => u.Y));
    }

    /// <summary>Wrap to width, breaking on what the line breaks on. The cg texts come with their own \n.</summary>
    public static List<(string line, bool last)> WrapLines(GuiFont font, string text, float width)
    {
        var lines = new List<(string, bool)>();
        foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var ws = font.Wrap(para, width);
            // The last flag marks each paragraph's final line, so those lines stay unjustified at
            // every paragraph break.
            for (int i = 0; i < ws.Count; i++) lines.Add((ws[i], i == ws.Count - 1));
        }
        return lines;
    }

    /// <summary>cg texts are Justified. Every line but the last is spread between its words to fill the width.</summary>
    public static void DrawJustified(CanvasItem ci, GuiFont font, Vector2 at, float width, string line, Color color, bool justify)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!justify || words.Length < 2) { font.Draw(ci, at, line, color); return; }
        // With width 200 and three words measuring 150, free is 50 and each gap is 25.
        float free = width - words.Sum(font.Measure);
        float gap = free / (words.Length - 1);
        // A line this far short belongs at its ragged width (that is what RaggedRight is for), and stretching it would scatter it.
        if (gap > font.Measure(" ") * 4) { font.Draw(ci, at, line, color); return; }
        float x = at.X;
        // Each word is rounded to a whole pixel while x keeps the exact gaps, so rounding does not
        // add up along the line.
        foreach (var w in words) { font.Draw(ci, new Vector2(MathF.Round(x), at.Y), w, color); x += font.Measure(w) + gap; }
    }

    /// <summary>Display text for a UI label: \n paragraph breaks and the ~ highlight markup are source escapes.</summary>
    public static string Clean(string s) => Kit.NwnText.Strip(s ?? "");
}
