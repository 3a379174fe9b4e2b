using System.Globalization;
using System.Text;
using WelleDex.Aurora.Resources;

namespace WelleDex.Client.UI.Classic;

/// <summary>A GUI font: glyphs cut from a bitmap page by the <c>.txi</c> sheet beside it, or a TrueType face.</summary>
public sealed partial class GuiFont
{
    /// <summary>The button font the GUI scripts name.</summary>
    public const string DefaultName = "fnt_galahad14";

    internal static GuiFont? Load(ClassicAssets assets, string name)
    {
        var res = assets.Content.Resources;
        // Resources are looked up by the lower-cased key, while Name keeps the caller's spelling.
        var key = name.ToLowerInvariant();
        // Some faces are drawn from a substitute TrueType face at a size of their own.
        if (TrueTypeFor.TryGetValue(key, out var tt) &&
            TrueType(res, name, tt.face, tt.size, SubstituteTracking) is { } truetype)
            return truetype;
        // A missing sheet reads as empty text and so falls through to the TrueType path.
        var txi = res.Read(key, (ushort)ResType.Txi) is { } tb ? System.Text.Encoding.ASCII.GetString(tb) : "";
        if (txi.Contains("upperleftcoords", StringComparison.OrdinalIgnoreCase) && assets.Texture(key) is { } tex)
            return Bitmap(name, tex, txi);
        // No bitmap sheet: the name as a TrueType face at 14.
        return TrueType(res, name, key, 14);
    }

    /// <summary>A TrueType face from the resources at <c>size</c>; a non-negative <c>tracking</c> draws it glyph by
    /// glyph with that spacing.</summary>
    static GuiFont? TrueType(ResMan res, string name, string face, int size, float tracking = -1)
    {
        if (res.Read(face, (ushort)ResType.Ttf) is not { Length: > 0 } data)
            return null;
        // A face Godot fails to load yields null rather than an exception.
        try
        {
            var font = new Godot.FontFile
            {
                Data = data,
                Antialiasing = Godot.TextServer.FontAntialiasing.Gray,
                Hinting = Godot.TextServer.Hinting.Light,
            };
            // Glyph-by-glyph drawing advances the pen on fractional positions, so place glyphs at quarter pixels
            // rather than snapping them to whole pixels.
            if (tracking >= 0)
                font.SubpixelPositioning = Godot.TextServer.SubpixelPositioning.OneQuarter;
            return new GuiFont
            {
                Name = name,
                _ttf = font,
                _ttfSize = size,
                _tracking = tracking,
                Height = font.GetHeight(size),
                Baseline = font.GetAscent(size)
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The engine's own fallback face at 14.</summary>
    internal static GuiFont Fallback()
    {
        var font = Godot.ThemeDB.FallbackFont;
        return new GuiFont { Name = "fallback", _ttf = font, _ttfSize = 14, Height = font.GetHeight(14),
            Baseline = font.GetAscent(14) };
    }

    /// <summary>The faces drawn from a substitute TrueType face, and the size they are drawn at.</summary>
    static readonly Dictionary<string, (string face, int size)> TrueTypeFor = new(StringComparer.OrdinalIgnoreCase)
    {
        [DefaultName] = ("fnt_maintext", 16),
    };

    /// <summary>The pen spacing, in pixels, of the substituted TrueType faces.</summary>
    const float SubstituteTracking = 0.5f;

    public string Name { get; private init; } = "";

    /// <summary>The cell height and the baseline inside it.</summary>
    public float Height { get; private init; }
    public float Baseline { get; private init; }

    public bool IsBitmap => _texture != null;
    Godot.Texture2D? _texture;
    Godot.Font? _ttf;
    int _ttfSize;
    Godot.Rect2[] _src = [];
    float[] _advance = [];
    /// <summary>
    /// Both spacings are sheet values scaled to pixels (×100).
    /// </summary>
    float _spacingR, _spacingB;

    /// <summary>The TrueType pen spacing between glyphs; negative draws the face as whole strings.</summary>
    float _tracking;

    /// <summary>The pitch lines advance by – the cell height plus the bottom spacing.</summary>
    public float LineHeight => Height + _spacingB;

    /// <summary>Builds from the parsed `.txi` text: per-glyph page rectangles (normalised to the image), advance
    /// widths, the line metrics and the spacing the sheet sets on the font.</summary>
    static GuiFont Bitmap(string name, Godot.Texture2D tex, string txi)
    {
        // Trimming also drops the \r of CRLF line ends.
        var lines = txi.Split('\n').Select(l => l.Trim()).ToArray();
        var topLeft = Coords("upperleftcoords", ref lines);
        var bottomRight = Coords("lowerrightcoords", ref lines);
        // A glyph's advance is its share of the texture's width, in the units the sheet gives it.
        var unit = Num("texturewidth", tex.GetWidth() / 100f, ref lines) * 100f;
        // The glyph count is the shorter list; codes past it are skipped by Measure and Draw.
        var n = Math.Min(topLeft.Length, bottomRight.Length);
        var src = new Godot.Rect2[n];
        var adv = new float[n];
        var w = tex.GetWidth();
        var h = tex.GetHeight();
        for (int i = 0; i < n; i++)
        {
            float x0 = topLeft[i].x * w, x1 = bottomRight[i].x * w;
            // Sheet v runs up from the bottom of the image, so v 0.75 on a 256-pixel page gives y
            // 64.
            float y0 = (1f - topLeft[i].y) * h, y1 = (1f - bottomRight[i].y) * h;
            // Reversed corners give an empty rectangle; Draw then skips the glyph but still
            // advances past it.
            src[i] = new Godot.Rect2(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
            adv[i] = (bottomRight[i].x - topLeft[i].x) * unit;
        }
        return new GuiFont
        {
            Name = name,
            _texture = tex,
            _src = src,
            _advance = adv,
            Height = Num("fontheight", 0.17f, ref lines) * 100f,
            Baseline = Num("baselineheight", 0.14f, ref lines) * 100f,
            _spacingR = Num("spacingR", 0f, ref lines) * 100f,
            _spacingB = Num("spacingB", 0f, ref lines) * 100f,
        };
    }

    /// <summary>A `.txi` field of the font, falling back when the sheet does not carry it.</summary>
    static float Num(string key, float fallback, ref string[] lines)
    {
        // The key must be followed by a space. The first line that matches and parses wins; an
        // unparseable value moves on to later lines.
        foreach (var l in lines)
            if (l.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase) &&
                float.TryParse(l[(key.Length + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
        return fallback;
    }

    /// <summary>A `.txi` coordinate list (<c>upperleftcoords</c>/<c>lowerrightcoords</c>): a count, then one <c>u v</c>
    /// pair per glyph.</summary>
    static (float x, float y)[] Coords(string key, ref string[] lines)
    {
        // Any line starting with the key matches, with no separator required, and the first such
        // line is used.
        var at = Array.FindIndex(lines, l => l.StartsWith(key, StringComparison.OrdinalIgnoreCase));
        if (at < 0)
            return [];
        var head = lines[at].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The count is the header's second token; a missing or unparseable count yields no glyphs.
        int n = head.Length > 1 && int.TryParse(head[1], out var count) ? count : 0;
        // A sheet that ends early yields only the pairs it holds.
        int avail = Math.Min(n, lines.Length - at - 1);
        var result = new (float, float)[Math.Max(0, avail)];
        for (int i = 0; i < result.Length; i++)
        {
            var p = lines[at + 1 + i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An unreadable coordinate becomes 0.
            float x = p.Length > 0 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? px : 0;
            float y = p.Length > 1 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py) ? py : 0;
            result[i] = (x, y);
        }
        return result;
    }

    /// <summary>Windows-1252, or Latin-1 on hosts without the code page data.</summary>
    static readonly Encoding Cp1252 = CodePages();

    static Encoding CodePages()
    {
        // Registering the provider is what makes code page 1252 available on .NET; if that fails,
        // Latin-1 is used.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252); }
        catch (Exception) { return Encoding.Latin1; }
    }

    /// <summary>The glyph a character takes on a bitmap sheet: characters up to 255 as they are, others their
    /// Windows-1252 byte.</summary>
    static int Code(char c) => c <= 255 ? c : Cp1252.GetBytes(new[] { c }) is [var b] ? b : 255;

    /// <summary>Total pixel width of <paramref name="text"/> at the font's spacing.</summary>
    public float Measure(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0f;
        if (_ttf != null && _tracking >= 0)
            return text.Sum(c => _ttf.GetCharSize(c, _ttfSize).X + _tracking) - _tracking;
        if (_ttf != null)
            return _ttf.GetStringSize(text, fontSize: _ttfSize).X;
        // Bitmap width counts spacingR after every glyph, the last included, matching how Draw
        // advances the pen.
        float w = 0;
        foreach (var ch in text)
        {
            int i = Code(ch);
            // Codes outside the sheet add no width.
            if (i < _advance.Length)
                w += _advance[i] + _spacingR;
        }
        return w;
    }

    /// <summary>Draws <paramref name="text"/> with its cell's top-left at <paramref name="at"/>: TrueType faces from
    /// their baseline, bitmap faces glyph by glyph.</summary>
    public void Draw(Godot.CanvasItem ci, Godot.Vector2 at, string text, Godot.Color color)
    {
        if (string.IsNullOrEmpty(text))
            return;
        if (_ttf != null && _tracking >= 0)
        {
            float pen = at.X;
            foreach (var ch in text)
            {
                // DrawChar and DrawString take the baseline point, hence the offset by Baseline
                // from the cell top.
                ci.DrawChar(_ttf, new Godot.Vector2(pen, at.Y + Baseline), ch.ToString(), _ttfSize, color);
                pen += _ttf.GetCharSize(ch, _ttfSize).X + _tracking;
            }
            return;
        }
        if (_ttf != null)
        {
            ci.DrawString(_ttf, at + new Godot.Vector2(0, Baseline), text, modulate: color, fontSize: _ttfSize);
            return;
        }
        float x = at.X;
        foreach (var ch in text)
        {
            int i = Code(ch);
            // Codes outside the sheet are skipped without advancing, as in Measure.
            if (i >= _advance.Length)
                continue;
            float w = _advance[i];
            // Pen positions land on fractional pixels, and drawing bitmap glyphs blended between those
            // positions splits every glyph pair's overlap across two texels, so the letters lose their
            // joints and read as scratched. Snapping each glyph to a whole pixel (both axes: the line can
            // sit on a fraction of a pixel too) keeps every glyph aligned.
            if (w > 0 && _src[i].Size.Y > 0)
                ci.DrawTextureRectRegion(_texture!, new Godot.Rect2(MathF.Round(x), MathF.Round(at.Y), w, Height),
                    _src[i], color);
            // The pen advances even for glyphs not drawn, so blank cells keep their width.
            x += w + _spacingR;
        }
    }

    /// <summary>Breaks <paramref name="text"/> into lines that fit <paramref name="width"/> pixels: existing line
    /// breaks are kept and words that overflow move to the next line. A width of zero or less keeps each paragraph
    /// whole.</summary>
    public List<string> Wrap(string text, float width)
    {
        var lines = new List<string>();
        // Null text gives one empty line, and \r is dropped so CRLF and LF break alike.
        foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
        {
            if (width <= 0)
            {
                lines.Add(para);
                continue;
            }
            var line = "";
            // Runs of spaces give empty words, which keeps the extra spaces in the joined line.
            foreach (var word in para.Split(' '))
            {
                var joined = line.Length == 0 ? word : line + " " + word;
                // A word only moves when the line already holds something, so a single word wider
                // than the box stays on its own overlong line.
                if (line.Length > 0 && Measure(joined) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = joined;
            }
            // An empty paragraph still adds an empty line, so blank lines survive.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Lays <paramref name="text"/> inside <paramref name="box"/>: lines at a pitch of
    /// <see cref="LineHeight"/>, each aligned by <paramref name="alignH"/> and the block by
    /// <paramref name="alignV"/> (0–1: left/top to right/bottom), and returns the height the block took so the caller
    /// can clip it to the box. With <paramref name="wrap"/> the text breaks into lines that fit the box; otherwise only
    /// its first line is drawn.</summary>
    public float DrawBox(Godot.CanvasItem ci, Godot.Rect2 box, string text, Godot.Color color,
        float alignH = 0, float alignV = 0, bool wrap = false)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        var lines = wrap
            ? Wrap(text, box.Size.X)
            : [text.Replace("\r", "").Split('\n')[0]];
        // The last line has no bottom spacing below it, so 3 lines at pitch 19 with spacingB 2
        // take 55 pixels.
        float height = lines.Count * LineHeight - _spacingB;
        // For example, alignV 0.5 in a 100-pixel box with a 55-pixel block starts 22.5 down; a
        // block taller than the box starts above its top.
        float y = box.Position.Y + (box.Size.Y - height) * Math.Clamp(alignV, 0f, 1f);
        if (wrap && alignV == 0)
            y = box.Position.Y;
        foreach (var line in lines)
        {
            float w = Measure(line);
            // Each line is aligned on its own; a line wider than the box overhangs its left edge
            // when alignH is above 0.
            float x = box.Position.X + (box.Size.X - w) * Math.Clamp(alignH, 0f, 1f);
            Draw(ci, new Godot.Vector2(x, y), line, color);
            y += LineHeight;
        }
        return height;
    }
}
