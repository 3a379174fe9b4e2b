using System.Collections.Concurrent;
using WelleDex.Content;
using WelleDex.Aurora.Resources;

namespace WelleDex.Aurora.Textures;

/// <summary>
/// The decoded texture an mdl sellarenl or a walkmesh face asks for by resref: a chunk's tint, a
/// tree's bark, a door's wall (design.md §9.2). Lookups by resref rather than slot because a
/// .mdl names them and an .mtr names others. Shared across models and streamed cells: a module
/// reuses the same ground textures in hundreds of places, and decodes in parallel.
/// </summary>
public sealed class TextureCache(ResMan rm) {
    /// <summary>
    /// Keys ignore case, so resrefs that differ only in case share one entry. Null results are
    /// cached too, so an absent texture is searched for only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, TextureData?> _textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PaletteTextureData?> _palettes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What <paramref name="resref"/> resolves to: plain pixels, an icon PLT, or nothing.
    /// Checked without decoding anything.</summary>
    public enum Kind { Missing, Image, Palette }

    public Kind KindOf(string resref) {
        if (string.IsNullOrEmpty(resref)) return Kind.Missing;
        foreach (var source in rm.Sources) {
            // Sources are checked in order and the first hit wins. Within one source, an image
            // outranks a PLT of the same name.
            if (source.Contains(ResKey.Of(resref, ResType.Dds)) || source.Contains(ResKey.Of(resref, ResType.Tga))) return Kind.Image;
            if (source.Contains(ResKey.Of(resref, ResType.Plt))) return Kind.Palette;
        }
        return Kind.Missing;
    }

    /// <summary>Null when the texture is absent or not a form the format layer decodes.</summary>
    public TextureData? Get(string resref) {
        if (string.IsNullOrEmpty(resref)) return null;
        // Under concurrent misses, Load may run more than once for a key, but only one result is
        // stored.
        return _textures.GetOrAdd(resref, Load);
    }

    /// <summary>A portrait's icon texture: the art's own dimensions and every one of its palette
    /// layers' rows, for <see cref="PltIcon"/> to colour each greyscale pixel.</summary>
    public PaletteTextureData? GetPalette(string resref) {
        if (string.IsNullOrEmpty(resref)) return null;
        return _palettes.GetOrAdd(resref, static (r, rm) => {
            var bytes = rm.Read(r, ResType.Plt);
            return bytes is null ? null : TextureDecoder.DecodePlt(bytes);
        }, rm);
    }

    /// <remarks>
    /// Searches by source rather than by format: a DDS near clutter can share its resref with the
    /// PLT in the base module, and within one source .dds outranks .tga. A PLT found first stops
    /// the search rather than being shadowed by a DDS further down.
    /// </remarks>
    private TextureData? Load(string resref) {
        TextureData? texture = null;
        foreach (var source in rm.Sources) {
            var bytes = source.Read(ResKey.Of(resref, ResType.Dds));
            if (bytes is not null) {
                texture = TextureDecoder.DecodeDds(bytes);
                // A DDS that fails to decode falls through to this source's TGA, then to later
                // sources.
                if (texture is not null) break;
            }
            var tga = source.Read(ResKey.Of(resref, ResType.Tga));
            if (tga is not null) {
                texture = TextureDecoder.DecodeTga(tga);
                if (texture is not null) break;
            }
            // A PLT here ends the search, even if a later source holds an image.
            if (source.Contains(ResKey.Of(resref, ResType.Plt))) return null;
        }
        if (texture is null) return null;

        // The TXI is looked up across all sources, not only the one that supplied the image.
        var txi = rm.Read(resref, ResType.Txi);
        if (txi is not null) texture.Info = TextureDecoder.ParseTxi(txi);
        return texture;
    }

    /// <summary>A texture's tiling and wind descriptor; empty when it has none.</summary>
    public TextureInfo Info(string resref)
        => Get(resref)?.Info
           ?? (rm.Read(resref, ResType.Txi) is { } txi
               ? TextureDecoder.ParseTxi(txi)
               : new TextureInfo());
}
