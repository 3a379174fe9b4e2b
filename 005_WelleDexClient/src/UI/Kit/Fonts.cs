using System;
using System.Collections.Generic;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>The display set: Cinzel for headings, Inter for interface text and EB Garamond for
/// reading text.
///
/// Weight is a registered variation axis, so regular, bold and italic all come off the same four
/// files. Each variant is built once and cached.</summary>
public static class Fonts
{
    public static Font Display => Get("Cinzel.ttf", weight: 600, tracking: 1.2f);

    public static Font DisplayBold => Get("Cinzel.ttf", weight: 700, tracking: 1.5f);

    public static Font Ui => Get("Inter.ttf", weight: 440);

    public static Font UiMedium => Get("Inter.ttf", weight: 520);

    public static Font UiBold => Get("Inter.ttf", weight: 650);

    /// <summary>EB Garamond at 430 rather than the 400 regular.</summary>
    public static Font Reading => Get("EBGaramond.ttf", weight: 430);

    public static Font ReadingBold => Get("EBGaramond.ttf", weight: 620);

    /// <summary>The italic cut of the reading face.</summary>
    public static Font ReadingItalic => Get("EBGaramond-Italic.ttf", weight: 430);

    private static readonly Dictionary<string, FontFile> Files = new();
    private static readonly Dictionary<(string File, int Weight, float Tracking), Font> Variants = new();

    private static Font Get(string file, int weight, float tracking = 0f)
    {
        // Tracking is part of the key, so the same file and weight with different tracking get
        // separate variants.
        if (Variants.TryGetValue((file, weight, tracking), out var cached))
            return cached;
        Font built;
        var font = LoadFile(file);
        if (font is not null)
        {
            var variation = new FontVariation { BaseFont = font };
            var server = TextServerManager.GetPrimaryInterface();
            variation.VariationOpentype = new Godot.Collections.Dictionary
            {
                [server.NameToTag("wght")] = weight,
            };
            if (tracking != 0f)
                variation.SpacingGlyph = (int)Math.Round(tracking);
            built = variation;
        }
        else
        {
            built = ThemeDB.FallbackFont;
        }
        // The engine default is cached under the same key, so later calls return it without going
        // back to LoadFile.
        Variants[(file, weight, tracking)] = built;
        return built;
    }

    private static FontFile LoadFile(string file)
    {
        if (Files.TryGetValue(file, out var cached))
            return cached;

        var path = $"res://Assets/Fonts/{file}";
        FontFile font = null;

        // The imported resource when the editor has produced one; otherwise the font file itself
        // is read from disk.
        if (ResourceLoader.Exists(path))
        {
            font = ResourceLoader.Load<FontFile>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        }
        else
        {
            var absolute = ProjectSettings.GlobalizePath(path);
            if (System.IO.File.Exists(absolute))
            {
                font = new FontFile();
                // A file that exists but fails to load is treated the same as a missing one.
                if (font.LoadDynamicFont(absolute) != Error.Ok)
                    font = null;
            }
        }

        if (font is not null)
        {
            // Greyscale antialiasing with light hinting and automatic subpixel placement, and
            // mipmaps so the text holds up when the window is scaled down.
            font.Antialiasing = TextServer.FontAntialiasing.Gray;
            font.Hinting = TextServer.Hinting.Light;
            font.SubpixelPositioning = TextServer.SubpixelPositioning.Auto;
            font.GenerateMipmaps = true;
            // Glyphs this face lacks are drawn from the engine default font.
            font.Fallbacks = new Godot.Collections.Array<Font> { ThemeDB.FallbackFont };
        }
        else
        {
            GD.PrintErr($"[ui] font {file} not found; using the default");
        }

        // A missing file is cached as null, so the error is printed once per file and the disk is
        // not checked again.
        return Files[file] = font;
    }
}
