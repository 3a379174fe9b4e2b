using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using WelleDex.Aurora.Formats;
using static WelleDex.Aurora.Text;
using WelleDex.Aurora.Textures;
using WelleDex.Aurora.Resources;
using WelleDex.Client;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// BioWare <c>fnt_*</c> rendering with the TXI parameters (<c>spacingR</c>,
/// <c>outlinealpha</c>/<c>outlinebrightness</c>, <c>ttfcontrast</c>).<para/>
/// <b>Tracking.</b> When the font's metrics can be read, tracked drawing places each text element at its
/// metric advance plus the TXI spacing; otherwise Godot's own string metrics are used.
/// </summary>
public sealed class ClassicText
{
    /// <summary>The high-resolution face (13 by default).</summary>
    public const string TextFont = "fnt_default_hr";

    /// <summary>The face used for names.</summary>
    public const string NameFont = "fnt_maintext";

    /// <summary><see cref="TextFont"/> when the high-resolution font setting is on, otherwise <c>fnt_default</c>.</summary>
    public static string DefaultTextFont => Settings.Current.Interface.HighResolutionFont ? TextFont : "fnt_default";

    public readonly Font Font;
    public readonly int Size;
    public readonly float OutlineAlpha, OutlineBrightness;
    public readonly ShaderSellarenl Sellarenl;
    private static Shader _coverage = null!;

    public readonly float LineHeight, Ascent;

    /// <summary>Advance after each char — TXI spacingR scaled by <see cref="TrackingPerSpacingR"/>.</summary>
    public readonly float Tracking;
    public const float TrackingPerSpacingR = 128f;

    private static readonly ConditionalWeakTable<ClassicAssets, Dictionary<(string, int), ClassicText>> All = new();

    public static readonly Color Action = new(0.004f, 0.996f, 0.004f, 1f);
    public static readonly Color Check = new(0.996f, 0.004f, 0.004f, 1f);
    public static readonly Color Highlight = new(0.004f, 0.004f, 0.996f, 1f);

    /// <param name="resref">The font; <see cref="DefaultTextFont"/> resolves the build's default face.</param>
    /// <param name="size">0: 13 for <see cref="TextFont"/>, otherwise 11.</param>
    public static ClassicText For(ClassicAssets assets, string? resref = null, int size = 0)
    {
        resref ??= DefaultTextFont;
        if (size <= 0) size = resref == TextFont ? 13 : 11;
        // Without the high-resolution face, a request for it falls back to the default face.
        if (resref == TextFont && !assets.Content.Resources.Contains(resref, ResType.Ttf))
            resref = "fnt_default";
        // The cache is per asset set, and its entries go when the set is collected. It is keyed
        // after fallback, so both requests share one entry.
        var cache = All.GetValue(assets, _ => new());
        if (cache.TryGetValue((resref, size), out var cached)) return cached;

        Font font = ThemeDB.FallbackFont; // the build's UI font
        ResMan rm = assets.Content.Resources;
        TrueTypeMetrics? metrics = null;
        // A missing or empty blob keeps the UI face and leaves no metrics, so tracked drawing uses
        // the untracked path.
        byte[]? blob = rm.Read(resref, ResType.Ttf);
        if (blob is { Length: > 0 })
        {
            // Codepoint advances are read from the face itself.
            metrics = TrueTypeMetrics.Read(blob);
            try
            {
                font = new FontFile
                {
                    Data = blob,
                    Antialiasing = TextServer.FontAntialiasing.Gray,
                    Hinting = TextServer.Hinting.Light,
                    SubpixelPositioning = TextServer.SubpixelPositioning.Disabled,
                    KeepRoundingRemainders = false,
                };
            }
            catch (Exception) { font = ThemeDB.FallbackFont; metrics = null; } // malformed font: keep the UI face rather than crash a CustomControl's first Draw
        }

        // Without a TXI, the default settings apply.
        TextureInfo ti = rm.Read(resref, ResType.Txi) is { } txi ? TextureDecoder.ParseTxi(txi) : new TextureInfo();

        return cache[(resref, size)] = new(font, size, ti, metrics);
    }

    private ClassicText(Font font, int size, TextureInfo style, TrueTypeMetrics? metrics = null)
    {
        _metrics = metrics;
        // For example, spacingR 0.0078125 × 128 gives 1 px of tracking per element.
        Tracking = style.FontSpacingR * TrackingPerSpacingR;
        Font = font;
        Size = size;
        OutlineAlpha = style.TtfOutlineOpacity;
        OutlineBrightness = style.TtfOutlineBrightness;
        // ttfcontrast thins the antialiasing ramp to crisp the strokes: a > 1 saturates partial coverage
        // toward opaque. Modeled as an alpha-coverage shader (not CanvasItem.Modulate, which tints — it
        // would darken both the strokes and the outline halo blended beneath them).
        _coverage ??= new Shader
        {
            Code = "shader_type canvas_item; uniform float contrast = 1.0; "
                 + "void fragment() { COLOR.a = clamp(COLOR.a * contrast, 0.0, 1.0); }",
        };
        Sellarenl = new ShaderSellarenl { Shader = _coverage };
        Sellarenl.SetShaderParameter("contrast", style.TtfContrast);
        Ascent = font.GetAscent(size);
        // Size 13 gives 16.25, which rounds to 16. Size 11 gives 13.75, which rounds to 14.
        LineHeight = MathF.Round(size * 1.25f);
    }

    /// <summary>A text-surface child node: draws on its own, so the owner's own _Draw stays its backdrop.</summary>
    public Control CreateLayer(Control parent, Action<CanvasItem> draw)
    {
        // Ignore lets clicks reach the parent.
        var layer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Sellarenl = Sellarenl };
        layer.Draw += () => draw(layer);
        parent.AddChild(layer);
        return layer;
    }

    public float Measure(string s) => s.Length == 0 ? 0 : Font.GetStringSize(s, fontSize: Size).X;

    /// <summary>One styled run of text.</summary>
    public readonly record struct Run(string Text, Color Color);

    /// <summary>
    /// <c>&lt;CRGB&gt;</c> colour, <c>&lt;/c&gt;</c> restore, <c>[[action]]</c>/<c>[[check]]</c>/
    /// <c>[[highlight]]</c> span colouring, <c>[[/]]</c> restore; other markup passes through as literal text.
    /// </summary>
    public static List<Run> Runs(string text, Color baseColor)
    {
        var runs = new List<Run>();
        var stack = new Stack<Color>();
        var color = baseColor;
        var sb = new StringBuilder();
        void Flush() { if (sb.Length > 0) runs.Add(new(sb.ToString(), color)); sb.Clear(); }
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // A colour tag is exactly six characters, "<C" plus three raw bytes plus ">". Each
            // character's code becomes one channel, so a character with code 255 gives full
            // intensity. The old colour is pushed so that "</c>" can restore it.
            if (ch == '<' && i + 5 < text.Length && (text[i + 1] is 'C' or 'c') && text[i + 5] == '>')
            {
                Flush();
                stack.Push(color);
                color = Color.Color8(Byte(text[i + 2]), Byte(text[i + 3]), Byte(text[i + 4]));
                i += 5;
            }
            else if (ch == '<' && (string.CompareOrdinal(text, i, "</c>", 0, 4) == 0
                                || string.CompareOrdinal(text, i, "</C>", 0, 4) == 0))
            {
                Flush();
                // An unmatched restore falls back to the base colour instead of failing on an
                // empty stack.
                color = stack.Count > 0 ? stack.Pop() : baseColor;
                // This advances three places, and the loop's increment skips the fourth character
                // of "</c>".
                i += 3;
            }
            else if (ch == '[' && i + 1 < text.Length && text[i + 1] == '[')
            {
                // The search starts at i + 2, so a found "]]" always gives end ≥ 2, and end > 0
                // just means it was found.
                int end = text.IndexOf("]]", i + 2, StringComparison.Ordinal);
                if (end > 0 && text[(i + 2)..end] is var tag
                    && (tag == "action" ? Action : tag == "check" ? Check : tag == "highlight" ? Highlight : (Color?)null)
                        is Color span)
                {
                    Flush();
                    stack.Push(color);
                    color = span;
                    i = end + 1;
                }
                else if (end > 0 && text[(i + 2)..end] == "/")
                {
                    Flush();
                    color = stack.Count > 0 ? stack.Pop() : baseColor;
                    i = end + 1;
                }
                else sb.Append(ch);
            }
            else if (ch != '\r') sb.Append(ch);
        }
        Flush();
        return runs;
    }

    /// <summary>
    /// Characters up to 255 are used as they are, others take their Windows-1252 byte, and anything
    /// without a single byte becomes 255.
    /// </summary>
    private static byte Byte(char c) =>
        c <= 255 ? (byte)c : Windows1252.GetBytes(new[] { c }) is [var b] ? b : (byte)255;

    public readonly record struct Piece(float X, int Line, string Text, Color Color);

    /// <returns>The pieces, and the line count.</returns>
    public (List<Piece> Pieces, int Lines) Layout(IEnumerable<Run> runs, float width)
    {
        var pieces = new List<Piece>();
        int line = 0;
        float x = 0;
        float space = Measure(" ");
        bool first = true;
        foreach (var (text, color) in runs)
        {
            var paragraphs = text.Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) { line++; x = 0; first = true; }
                var words = paragraphs[p].Split(' ');
                for (int w = 0; w < words.Length; w++)
                {
                    var word = words[w];
                    // Spaces between words are kept, even runs of them, but never at the start of
                    // a paragraph. A run starting at w == 0 adds no space, so a colour change
                    // mid-word stays joined.
                    if (w > 0 && !first) x += space;
                    if (word.Length == 0) continue;
                    float advance = Measure(word);
                    // A word wider than the width still goes alone on its own line, because x > 0
                    // stops an endless wrap. For example, with width 100, x = 80 and a 30-wide
                    // word, the word moves to the next line at x = 0.
                    if (!first && x + advance > width && x > 0) { line++; x = 0; }
                    pieces.Add(new(x, line, word, color));
                    x += advance;
                    first = false;
                }
            }
        }
        // The count is 0 only when every run is empty, so "\n" alone counts as 2 lines.
        return (pieces, pieces.Count > 0 || runs.Any(r => r.Text.Length > 0) ? line + 1 : 0);
    }

    /// <param name="tint">Multiplied over every run's colour (e.g. the disabled-button darken).</param>
    /// <param name="lineHeight">Row height; <see cref="LineHeight"/> when not given.</param>
    public void Draw(CanvasItem ci, Vector2 at, IEnumerable<Piece> pieces, Color? tint = null, float? lineHeight = null)
    {
        var outline = new Color(OutlineBrightness, OutlineBrightness, OutlineBrightness, OutlineAlpha);
        foreach (var (x, ln, text, color) in pieces)
        {
            // Positions snap to whole pixels, and the line top is moved down by Ascent to reach
            // the baseline.
            var pos = new Vector2(MathF.Round(at.X + x), MathF.Round(at.Y + ln * (lineHeight ?? LineHeight) + Ascent));
            var c = tint is { } darken ? color * darken : color;
            if (OutlineAlpha > 0)
                ci.DrawStringOutline(Font, pos, text, HorizontalAlignment.Left, -1, Size, 2,
                    outline with { A = outline.A * c.A });
            ci.DrawString(Font, pos, text, HorizontalAlignment.Left, -1, Size, c);
        }
    }

    /// <summary>Advance of one text element: the font's metric advance plus tracking, rounded.</summary>
    private float TrackedAdvance(string ch) => _metrics is { } m
        ? MathF.Round(m.Advance(char.ConvertToUtf32(ch, 0), Size) + Tracking, MidpointRounding.AwayFromZero)
        // No metrics (missing/broken font data): Godot's own metrics.
        : Font.GetStringSize(ch, fontSize: Size).X;

    private static IEnumerable<string> Characters(string s)
    {
        // Text elements keep surrogate pairs and combining marks together. ConvertToUtf32(ch, 0)
        // then reads the element's first codepoint.
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    private readonly TrueTypeMetrics? _metrics;

    public float MeasureTracked(string s) => Characters(s).Sum(TrackedAdvance);

    /// <summary>One line of single-element draws at tracked positions.</summary>
    public void DrawLineTracked(CanvasItem ci, Vector2 at, string text, Color color)
    {
        // With zero tracking or no metrics, this uses the untracked per-word path.
        if (Tracking == 0f || _metrics is null) { DrawLine(ci, at, text, color); return; }
        var outline = new Color(OutlineBrightness, OutlineBrightness, OutlineBrightness, OutlineAlpha * color.A);
        float x = MathF.Round(at.X), baseline = MathF.Round(at.Y + Ascent);
        foreach (var ch in Characters(text))
        {
            var pos = new Vector2(x, baseline);
            if (OutlineAlpha > 0) ci.DrawCharOutline(Font, pos, ch, Size, 2, outline);
            ci.DrawChar(Font, pos, ch, Size, color);
            x += TrackedAdvance(ch);
        }
    }

    public void DrawLine(CanvasItem ci, Vector2 at, string text, Color color)
        => Draw(ci, at, Layout(Runs(text, color), float.MaxValue).Pieces);
}
