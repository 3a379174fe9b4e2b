/*
 * Loads a named colour sheet from client content as an uncompressed RGBA image plus texture,
 * caches one sheet per content object and name, and samples a colour by row and a 0..1 light value
 * mapped into the middle band of columns. Families splits the rows into groups of four, clusters
 * each group by hue and lists clusters brightest first, computing this once per sheet.
 * ColourSwatch draws one sheet row as a shaded disc by mapping each rim vertex's light to a
 * texture coordinate, and passes its index to Picked on a left click.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Content;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// The Aurora colour sheets: columns vary light, rows are hues grouped into families of four.
/// </summary>
public sealed class PaletteSheet
{
    /// <summary>Four consecutive rows make a family.</summary>
    public const int FamilySize = 4;
    /// <summary>Rows of the main gradient block.</summary>
    public const int MainRows = 64;

    /// <summary>
    /// The table holds content weakly, so a content object's cached sheets live only as long as it
    /// does; names inside match case-insensitively.
    /// </summary>
    static readonly ConditionalWeakTable<ClientContent, Dictionary<string, PaletteSheet>> Cache = new();

    public readonly string Name;
    public readonly Image Image;
    public readonly Texture2D Texture;
    public int Rows => Image?.GetHeight() ?? 0;
    public int Width => Image?.GetWidth() ?? 1;

    PaletteSheet(string name, Image image)
    {
        Name = name;
        Image = image;
        if (image != null) Texture = ImageTexture.CreateFromImage(image);
    }

    public static PaletteSheet Get(ClientContent content, string name)
    {
        // With no content, a fresh imageless sheet is returned and never cached, so Color yields
        // gray.
        if (content == null) return new PaletteSheet(name, null);
        var bag = Cache.GetValue(content, _ => new Dictionary<string, PaletteSheet>(StringComparer.OrdinalIgnoreCase));
        if (bag.TryGetValue(name, out var cached)) return cached;
        Image img = null;
        var data = content.Textures.Source.Get(name);
        if (data != null)
        {
            var src = TextureFactory.ToImage(data);
            if (src != null)
            {
                // Decompressing and dropping mipmaps first lets Convert produce plain Rgba8 pixels
                // for GetPixel to read.
                if (src.IsCompressed()) src.Decompress();
                src.ClearMipmaps();
                if (data.FlipV) src.FlipY();
                src.Convert(Image.Format.Rgba8);
                img = src;
            }
        }
        // A missing or unreadable texture is cached too, as an imageless sheet, so later lookups
        // skip the reload.
        return bag[name] = new PaletteSheet(name, img);
    }

    /// <summary>Sheet column for a 0..1 light reader.</summary>
    public float Column(float light) => Mathf.Lerp(Width * 0.16f, Width * 0.86f, Math.Clamp(light, 0, 1));
    /// <summary>
    /// Both coordinates are clamped; for a 100-pixel-wide sheet the default light 0.62 maps to 16 +
    /// 70 × 0.62 = 59.4, read as column 59.
    /// </summary>
    public Color Color(int row, float light = 0.62f)
    {
        if (Image == null) return Godot.Colors.Gray;
        return Image.GetPixel(Math.Clamp((int)Column(light), 0, Width - 1), Math.Clamp(row, 0, Rows - 1));
    }

    List<int[]> _families;
    /// <summary>
    /// The sheet's hue families: each group of four rows, clustered by hue, brightest first
    /// within a cluster. Families keep their sheet order.
    /// </summary>
    public IReadOnlyList<int[]> Families
    {
        get
        {
            if (_families != null) return _families;
            _families = new();
            // When Rows isn't a multiple of four the last group is short, e.g. 66 rows give
            // sixteen groups of four and one of two.
            for (int start = 0; start < Rows; start += FamilySize)
            {
                var rows = Enumerable.Range(start, Math.Min(FamilySize, Rows - start)).ToList();
                var clusters = new List<List<int>>();
                foreach (var r in rows)
                {
                    var col = Color(r);
                    // A row is compared only with each cluster's first row, so gradually shifting
                    // hues cannot chain into one cluster.
                    var hit = clusters.FirstOrDefault(k => SameHue(Color(k[0]), col));
                    if (hit != null) hit.Add(r); else clusters.Add(new() { r });
                }
                // Clusters keep the order their first row appeared in; only rows within a cluster
                // are sorted by luma.
                _families.Add(clusters.SelectMany(k => k.OrderByDescending(r => Luma(Color(r)))).ToArray());
            }
            return _families;
        }
    }

    static bool Grey(Color c) => c.S < 0.18f || c.V < 0.12f;
    static bool SameHue(Color a, Color b)
    {
        // Hue is meaningless for near-grey colours, so a grey matches only another grey.
        if (Grey(a) || Grey(b)) return Grey(a) && Grey(b);
        float d = Math.Abs(a.H - b.H);
        // Hue wraps at 1, so 0.98 and 0.01 differ by 0.03 and count as the same hue.
        return Math.Min(d, 1 - d) < 0.045f;
    }
    static float Luma(Color c) => 0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B;
}

/// <summary>
/// One swatch on a colour rotor: a disc shaded across the light gradient of its own sheet row.
/// </summary>
public partial class ColourSwatch : Control
{
    public PaletteSheet Sheet;
    public int Index;
    bool _selected, _hover;
    public bool Selected { get => _selected; set { _selected = value; QueueRedraw(); } }
    public Action<int> Picked;

    public static ColourSwatch Create(PaletteSheet sheet, int index, float size, string tooltip)
    {
        var s = new ColourSwatch
        {
            Sheet = sheet, Index = index,
            CustomMinimumSize = new Vector2(size, size), TooltipText = tooltip,
            MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand,
            FocusMode = FocusModeEnum.None
        };
        s.MouseEntered += () => { s._hover = true; s.QueueRedraw(); };
        s.MouseExited += () => { s._hover = false; s.QueueRedraw(); };
        return s;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
        {
            Picked?.Invoke(Index);
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var c = Size * 0.5f;
        float r = Math.Min(Size.X, Size.Y) * 0.5f - (_selected ? 4 : 2);
        if (_hover && !_selected) r += 1;
        const int seg = 32;
        var pts = new Vector2[seg];
        var uv = new Vector2[seg];
        var cols = new Color[seg];
        // The texture V coordinate points at the centre of row Index, e.g. row 3 of 64 gives 3.5 /
        // 64; Max avoids dividing by zero rows.
        float v = (Index + 0.5f) / Math.Max(1, Sheet.Rows);
        for (int i = 0; i < seg; i++)
        {
            float t = Mathf.Tau * i / seg;
            var d = new Vector2(MathF.Cos(t), MathF.Sin(t));
            pts[i] = c + d * r;
            // Light peaks at the top edge and slightly left: the top vertex gets 0.9 and the
            // bottom 0.3.
            float light = 0.6f - 0.3f * d.Y - 0.1f * d.X;
            uv[i] = new Vector2(Sheet.Column(light) / Sheet.Width, v);
        }
        // White vertex colours leave the sampled texture unchanged.
        Array.Fill(cols, Godot.Colors.White);
        if (Sheet.Texture != null) DrawPolygon(pts, cols, uv, Sheet.Texture);
        else DrawCircle(c, r, Godot.Colors.Gray);
        DrawArc(c, r, 0, Mathf.Tau, 40, new Color(1, 1, 1, _hover ? 0.5f : 0.16f), 1, true);
        if (_selected)
        {
            DrawArc(c, r + 1.5f, 0, Mathf.Tau, 48, Godot.Colors.White, 2, true);
            DrawArc(c, r + 3.5f, 0, Mathf.Tau, 48, Palette.Accent, 1.5f, true);
        }
    }
}
