using WelleDex.Content;

namespace WelleDex.Aurora.Textures;

/// <summary>
/// Composites a character's inventory portrait from per-slot palettes (design.md §10.2).
/// </summary>
/// <remarks>
/// Every model part's portrait is its own PLT, each pixel a palette layer and a greyscale
/// shade. The stack of palettes is engine content, not data, so the palette NAMES are as
/// fixed as <see cref="Layers"/> is.
/// </remarks>
public static class PltIcon {
    /// <summary>Layers drawn back to front: 0 skin, 1 hair, 2 metal 1, 3 metal 2, 4 cloth 1,
    /// 5 cloth 2, 6 leather 1, 7 leather 2, 8 tattoo 1, 9 tattoo 2.</summary>
    public const int Layers = 10;

    /// <summary>
    /// Indexed by layer. The paired slots share one template, so they pick different rows of the
    /// same art.
    /// </summary>
    public static readonly string[] Palettes = [
        "pal_skin01", "pal_hair01", "pal_armor02", "pal_armor02", "pal_cloth01",
        "pal_cloth01", "pal_leath01", "pal_leath01", "pal_tattoo01", "pal_tattoo01"];

    /// <summary>The canvas the UI paints into: the height is capped at 1.5x the width.</summary>
    public static (int Width, int Height) Canvas(int width, int height)
        => (width, Math.Min(height, width * 3 / 2));

    /// <summary>
    /// <paramref name="rows"/> is each slot's <c>color1</c>-<c>color10</c>; <paramref name="palette"/>
    /// resolves a palette's template (<c>pal_cloth01</c>) to its art: RGBA bytes and the art's own
    /// width and height.
    /// </summary>
    public static byte[] Paint(PaletteTextureData plt, byte[] rows, Func<string, Palette?> palette) {
        var output = new byte[plt.Width * plt.Height * 4];
        for (var i = 0; i < plt.Shades.Length; i++) {
            var layer = plt.Layers[i];
            // Shade 255 and layers past the ten known ones are skipped, so that pixel stays
            // all-zero RGBA.
            if (plt.Shades[i] == 255 || layer >= Layers) continue;
            var pal = palette(Palettes[layer]);
            if (pal is null || pal.Width <= 0 || pal.Height <= 0) continue;
            // A slot with no entry in rows uses row 0. A row past the art's height uses its last
            // row.
            var row = layer < rows.Length ? rows[layer] : 0;
            var y = Math.Min(row, pal.Height - 1);
            // Maps shade 0-254 onto the art's width: shade 128 gives x 128 on 256-wide art and x
            // 32 on 64-wide art. x always stays below the width.
            var x = plt.Shades[i] * pal.Width / 256;
            Buffer.BlockCopy(pal.Rgba, (y * pal.Width + x) * 4, output, i * 4, 4);
        }
        return output;
    }

    /// <summary>Everything <see cref="Paint"/> needs about one palette: its decoded RGBA and
    /// its own dimensions, not a fleet-wide 256x256.</summary>
    public sealed record Palette(byte[] Rgba, int Width, int Height);
}
