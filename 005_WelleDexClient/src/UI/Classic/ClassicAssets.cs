using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.UI.Nui;
using WelleDex.Client.Views;
using WelleDex.Content;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Per-ClientContent texture / layout / font cache. Single owner of resource
/// loading for classic widgets. Lifetime tied to the content view instance.
/// </summary>
public sealed class ClassicAssets
{
    /// <summary>
    /// Missing resources are cached as null, so a failed lookup runs only once; keys ignore case,
    /// so "Foo" and "foo" share one entry.
    /// </summary>
    private readonly Dictionary<string, Texture2D?> _textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GuiModel?>  _models = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GuiLayout?> _layouts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GuiFont?>   _fonts = new(StringComparer.OrdinalIgnoreCase);
    public readonly ClientContent Content;

    /// <summary>
    /// The weak table keeps no strong reference to the content, so each cache is dropped together
    /// with its content view.
    /// </summary>
    private static readonly ConditionalWeakTable<ClientContent, ClassicAssets> All = new();

    /// <summary>One per content view.</summary>
    public static ClassicAssets For(ClientContent content)
    {
        return All.GetValue(content, c => new ClassicAssets(c));
    }
    private ClassicAssets(ClientContent content) { Content = content; }

    /// <summary>Decoded texture for a resref; icon-palette resrefs come from the
    /// content's texture cache, all others from the skin loader.</summary>
    public Texture2D? Texture(string resref)
    {
        if (string.IsNullOrEmpty(resref)) return null;
        if (_textures.TryGetValue(resref, out var cached)) return cached;

        // This prefix match is case-sensitive, unlike the cache keys.
        if (resref.StartsWith("iconplt:", StringComparison.Ordinal))
            return _textures[resref] = Content.Textures.Get(resref)?.Texture;
        return _textures[resref] =
            NuiSkin.LoadTexture(Content, resref.ToLowerInvariant());
    }

    public GuiModel? Model(string resref)
    {
        if (string.IsNullOrEmpty(resref)) return null;
        if (_models.TryGetValue(resref, out var cached)) return cached;
        // The store is queried in lower case, while the cache key keeps the caller's casing.
        var m = Content.Models.Get(resref.ToLowerInvariant());
        return _models[resref] = m is null ? null : new GuiModel(m);
    }

    public GuiLayout? Layout(string name)
    {
        if (_layouts.TryGetValue(name, out var cached)) return cached;
        GuiLayout? parsed = null;
        try
        {
            var bytes = Content.Resources.Read(name, (ushort)ResType.Gui);
            if (bytes is not null) parsed = GuiReader.Read(bytes, name);
        }
        catch (Exception ex)
            when (ex is System.IO.InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            Content.WarnOnce($"interface layout {name} could not be read ({ex.Message})");
        }
        return _layouts[name] = parsed;
    }
    /// <summary>
    /// FNT glyph table, with fallbacks: the default dialog font when a widget
    /// names none or the named font is absent, and the engine's fallback font
    /// when the default itself is absent.
    /// </summary>
    public GuiFont Font(string name)
    {
        if (string.IsNullOrEmpty(name)) name = "fnt_galahad14";
        if (_fonts.TryGetValue(name, out var cached)) return cached;
        // The recursion is at most one level deep, because the default name takes the Fallback
        // branch, so Font never returns null.
        var f = GuiFont.Load(this, name)
            ?? (name.Equals("fnt_galahad14", StringComparison.OrdinalIgnoreCase)
                ? GuiFont.Fallback()
                : Font("fnt_galahad14"));
        return _fonts[name] = f;
    }

    /// <summary>Localized string from the loaded TLK; an invalid strref shows blank.</summary>
    public string Tlk(uint strref) =>
        strref == uint.MaxValue ? "" : Content.Resources.TlkString(strref);

    /// <summary>Caption text (TLK strref when set, else the caption's own text).</summary>
    public string Text(GuiCaption? caption) =>
        caption is null ? ""
        : caption.StrRef == uint.MaxValue ? caption.Text
        : Tlk(caption.StrRef);
}
