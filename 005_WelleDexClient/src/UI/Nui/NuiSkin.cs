using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Nui.Model;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Aurora;

namespace WelleDex.Client.UI.Nui;

/// The shared look of the NUI windows: font, palette, textures and 9-slice panels, with flat
/// fallbacks wherever the retail art is missing.
public sealed class NuiSkin
{
    public readonly ClientContent Content;
    public Font Font { get; }

    public NuiSkin(ClientContent content)
    {
        Content = content;
        // No UI font, no content or an unreadable file all end in the theme's default font.
        Font = LoadFont() ?? ThemeDB.FallbackFont;
    }

    /// The opacity of a window's background panel.
    public const float WindowAlpha = 0.94f;

    // palette
    public static readonly Color Text = UiTheme.Text;
    public static readonly Color TextDisabled = new(0.55f, 0.53f, 0.5f);
    public static readonly Color Placeholder = new(0.55f, 0.52f, 0.46f);
    public static readonly Color Title = new(0.95f, 0.9f, 0.78f);
    public static readonly Color Bronze = new(0.62f, 0.45f, 0.25f);
    public static readonly Color FieldBg = new(0.03f, 0.03f, 0.03f, 0.95f);
    public static readonly Color Track = new(0.16f, 0.13f, 0.1f, 1);
    public static readonly Color Accent = new(0.85f, 0.68f, 0.38f, 1);
    public static readonly Color Highlight = new(0.2f, 0.32f, 0.47f, 1);

    /// The game's own UI font, or null when it is missing or unreadable (the caller then
    /// falls back to the theme's default font).
    private Font LoadFont()
    {
        byte[] data = Content?.Resources.Read("fnt_maintext", 2074);
        if (data is not { Length: > 0 }) return null;
        try
        {
            // Any failure building the font is caught and becomes null.
            return new FontFile { Data = data, Antialiasing = TextServer.FontAntialiasing.Gray, Hinting = TextServer.Hinting.Light };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Pixel size used by DrawText when no size is passed.
    /// </summary>
    public int FontSize = 17;

    /// <summary>
    /// Case-insensitive, so resrefs that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StyleBox> _boxes = new();

    public Texture2D Texture(string resref)
    {
        // A null or empty resref, or no content, gives null and is not cached.
        if (string.IsNullOrEmpty(resref) || Content == null) return null;
        // Failed loads are cached as null too, so a missing texture is looked up only once.
        return _textures.TryGetValue(resref, out var tex) ? tex : _textures[resref] = LoadTexture(Content, resref);
    }

    /// Decodes a texture resource into an uncompressed, mipmap-free texture, flipped when the
    /// source is stored bottom-up.
    public static Texture2D LoadTexture(ClientContent content, string resref)
    {
        Texture2D texture = null;
        try
        {
            TextureData decoded = content.Textures.Source.Get(resref);
            if (decoded is not null && TextureFactory.ToImage(decoded) is { } img)
            {
                // Compressed data and mipmaps are removed before the texture is created.
                if (img.IsCompressed()) img.Decompress();
                img.ClearMipmaps();
                if (decoded.FlipV) img.FlipY();
                texture = ImageTexture.CreateFromImage(img);
            }
            else
            {
                // no decodable texture: try a PNG, then a JPG resource of the same name
                byte[] file = content.Resources.Read(resref, 2080);
                if (file != null)
                {
                    var png = new Image();
                    if (png.LoadPngFromBuffer(file) == Error.Ok) texture = ImageTexture.CreateFromImage(png);
                }
                else
                {
                    file = content.Resources.Read(resref, 2081);
                    if (file != null)
                    {
                        var jpg = new Image();
                        if (jpg.LoadJpgFromBuffer(file) == Error.Ok) texture = ImageTexture.CreateFromImage(jpg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, and the texture stays null.
            GD.PrintErr($"[ui] texture {resref}: {ex.Message}");
        }
        return texture;
    }

    /// A 9-slice panel: the retail art when it loads, a flat panel otherwise.
    public StyleBox Box(string resref, int slice, Color fallbackBg, Color? fallbackBorder = null, float alpha = 1f, bool center = true)
    {
        // The fallback colours are not in the key. Calls that differ only in them get whichever
        // box was built first, as Field and the disabled Button do.
        string key = $"{resref}|{slice}|{alpha}|{center}";
        if (_boxes.TryGetValue(key, out var box)) return box;
        Texture2D tex = Texture(resref);
        if (tex != null)
        {
            var sb = new StyleBoxTexture
            {
                Texture = tex,
                DrawCenter = center,
                ModulateColor = new Color(1, 1, 1, alpha),
            };
            // The same slice sets both the 9-slice margin and the content inset, so content starts
            // inside the frame.
            sb.SetTextureMarginAll(slice);
            sb.SetContentMarginAll(slice);
            box = sb;
        }
        else
        {
            var sb = new StyleBoxFlat
            {
                BgColor = new Color(fallbackBg, fallbackBg.A * alpha),
                BorderColor = fallbackBorder ?? UiTheme.Border,
                DrawCenter = center,
            };
            sb.SetBorderWidthAll(1);
            sb.SetCornerRadiusAll(2);
            sb.SetContentMarginAll(slice);
            box = sb;
        }
        _boxes[key] = box;
        return box;
    }

    /// The window panel: "nui_windowv" for tall windows, "nui_windowh" otherwise, blended at
    /// WindowAlpha. Without `background` the fill is suppressed; without `border` the frame
    /// is replaced by a plain translucent black panel.
    public StyleBox WindowBox(bool tall, bool border, bool background)
    {
        if (!border)
        {
            const string key = "noborder";
            // This key holds no '|', so it cannot collide with a Box key.
            return _boxes.TryGetValue(key, out var none) ? none : _boxes[key] = new StyleBoxFlat { BgColor = new Color(0, 0, 0, WindowAlpha) };
        }
        string art = tall ? "nui_windowv" : "nui_windowh";
        // Without background the panel is frame-only at full opacity: alpha 1 and no centre.
        return Box(art, 3, new Color(0, 0, 0, 1), null, background ? WindowAlpha : 1f, background);
    }

    /// The title bar panel
    public StyleBox Header => Box("nui_header", 3, new Color(0.10f, 0.20f, 0.32f));
    /// A group frame: the window art without its centre
    public StyleBox Group => Box("nui_windowh", 3, new Color(0, 0, 0, 0.25f), center: false);
    /// A text input field
    public StyleBox Field => Box("nui_button_d", 3, FieldBg);

    /// The button panel for its state: disabled, active (plain or hovered), hovered or normal
    public StyleBox Button(bool hover, bool active, bool disabled)
    {
        if (disabled) return Box("nui_button_d", 3, new Color(0.1f, 0.1f, 0.1f));
        if (active) return Box(hover ? "nui_button_ah" : "nui_button_a", 3, Highlight);
        return Box(hover ? "nui_button_h" : "nui_button_n", 3, hover ? new Color(0.16f, 0.13f, 0.1f) : new Color(0.06f, 0.05f, 0.04f));
    }

    /// One line of text in a rect, with NUI alignment: 0 centre/middle, 1 left/top,
    /// 2 right/bottom.
    public void DrawText(CanvasItem ci, Rect2 rect, string text, int halign, int valign, Color color, int? size = null)
    {
        // Empty text or a zero-width rect draws nothing.
        if (string.IsNullOrEmpty(text) || rect.Size.X <= 0) return;
        int px = size ?? FontSize;
        float lineHeight = Font.GetHeight(px);
        // Any valign other than 1 or 2 centres.
        float y = valign switch
        {
            1 => rect.Position.Y,
            2 => rect.End.Y - lineHeight,
            _ => rect.Position.Y + (rect.Size.Y - lineHeight) / 2f,
        };
        HorizontalAlignment align = halign switch
        {
            1 => HorizontalAlignment.Left,
            2 => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center,
        };
        // A static string is one line: if it does not fit the width it would clip at
        // the right edge when centred, so it left-anchors instead.
        float w = Font.GetStringSize(text, HorizontalAlignment.Left, -1, px).X;
        if (w > rect.Size.X) align = HorizontalAlignment.Left;
        // DrawString positions by baseline, so the ascent is added. Passing the rect width makes
        // the alignment relative to the rect.
        ci.DrawString(Font, new Vector2(rect.Position.X, y + Font.GetAscent(px)), text, align, rect.Size.X, px, color);
    }

    /// <summary>
    /// Channels go from 0–255 bytes to 0–1 floats, so 255 maps to 1.
    /// </summary>
    public static Color ToColor(NuiColor c) => new(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
}
