/*
 * Static decoders that turn raw texture file bytes into TextureData or PaletteTextureData, plus a
 * line-based parser that fills a TextureInfo. TGA decoding expands every pixel to RGBA8 through
 * Convert, which writes into the buffer held by an Emitter struct passed by ref, so the hasAlpha
 * flag it sets carries back to DecodeTga. DDS input either decodes uncompressed masked pixels to
 * RGBA8, expands single-channel blocks to gray, or keeps DXT blocks compressed, with Compressed
 * trimming them to the mip levels the data holds. Header checks return null on bad sizes or
 * unsupported formats, and truncated TGA pixel data leaves the unfilled pixels as zeros.
 */
using System.Buffers.Binary;
using WelleDex.Content;

namespace WelleDex.Aurora.Textures;

public static class TextureDecoder
{
    /// <summary>
    /// Reads the 18-byte header, validates it, then decodes raw or run-length packets one pixel at
    /// a time into a width*height*4 RGBA buffer.
    /// </summary>
    public static TextureData? DecodeTga(byte[] b)
    {
        if (b.Length < 18)
        {
            return null;
        }

        int idLength = b[0], cmapType = b[1], imageType = b[2];
        int cmapLength = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(5));
        int cmapBits = b[7];
        int width = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(12));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(14));
        int bpp = b[16];
        // Bit 0x20 of the descriptor marks rows stored top to bottom; otherwise Convert writes
        // rows in reverse, so the output is top-down either way.
        bool topDown = (b[17] & 0x20) != 0;
        // The 16384 cap keeps width*height*4 within int: 16384*16384*4 = 2^30.
        if (width == 0 || height == 0 || width > 16384 || height > 16384)
        {
            return null;
        }

        // Skips the image ID field that follows the header.
        int offset = 18 + idLength;
        if (offset > b.Length)
        {
            return null;
        }

        byte[]? palette = null;
        if (cmapType == 1)
        {
            // Palette entry size is rounded up to whole bytes, so 24 bits gives 3 and 15 bits
            // gives 2.
            int entryBytes = (cmapBits + 7) / 8;
            // The copy is clamped to the bytes present, but offset advances by the full declared
            // length; a short file then pushes offset past the end, and the packetBytes check
            // returns null.
            palette = b.AsSpan(offset, Math.Min(cmapLength * entryBytes, b.Length - offset)).ToArray();
            offset += cmapLength * entryBytes;
        }

        int bytesPer = (bpp + 7) / 8;
        // Types 9, 10 and 11 are the run-length forms of 1, 2 and 3 (color-mapped, true-color and
        // grayscale).
        bool compressed = imageType is 9 or 10 or 11;
        bool gray = imageType is 3 or 11;
        bool mapped = imageType is 1 or 9;
        if (imageType is not (1 or 2 or 3 or 9 or 10 or 11))
        {
            return null;
        }

        // Mapped images need 1-byte indices and a palette, grayscale needs 1 or 2 bytes (value
        // plus optional alpha), and true-color needs 2 to 4 bytes.
        if (mapped && (bytesPer != 1 || palette == null) ||
            !mapped && (gray ? bytesPer is < 1 or > 2 : bytesPer is < 2 or > 4))
        {
            return null;
        }

        long packetBytes = b.Length - offset;
        // Rejects data too short for the pixel count: raw data needs bytesPer bytes per pixel, and
        // one run-length byte can expand to at most 128 pixels, so 100 remaining bytes cap a
        // compressed image at 12800 pixels.
        if (packetBytes <= 0 ||
            (long)width * height > (compressed ? packetBytes * 128 : packetBytes / bytesPer))
        {
            return null;
        }

        byte[] output = new byte[width * height * 4];
        int pixels = width * height;
        var emitter = new Emitter
        {
            w = width,
            h = height,
            topDown = topDown,
            mapped = mapped,
            palette = palette,
            cmapBits = cmapBits,
            outp = output,
            gray = gray,
            bytesPer = bytesPer
        };
        int pixel = 0;
        if (!compressed)
        {
            // Stops at the end of the image or of the data, whichever comes first.
            for (; pixel < pixels && offset + bytesPer <= b.Length; pixel++, offset += bytesPer)
            {
                Convert(pixel, b.AsSpan(offset, bytesPer), ref emitter);
            }
        }
        else
        {
            // Four bytes hold the largest pixel size allowed above.
            var rle = new byte[4];
            while (pixel < pixels && offset < b.Length)
            {
                // A control byte with the high bit set is a run; the low seven bits give count
                // minus one, so 0x85 repeats the next pixel 6 times and 0x05 is followed by 6
                // literal pixels.
                int control = b[offset++];
                int count = (control & 0x7F) + 1;
                if ((control & 0x80) != 0)
                {
                    // A run whose pixel value is cut off ends decoding.
                    if (offset + bytesPer > b.Length)
                    {
                        break;
                    }

                    b.AsSpan(offset, bytesPer).CopyTo(rle);
                    offset += bytesPer;
                    // The pixel < pixels test clips a run that would spill past the last pixel.
                    for (int i = 0; i < count && pixel < pixels; i++)
                    {
                        Convert(pixel++, rle.AsSpan(0, bytesPer), ref emitter);
                    }
                }
                else
                {
                    for (int i = 0; i < count && pixel < pixels && offset + bytesPer <= b.Length; i++, offset += bytesPer)
                    {
                        Convert(pixel++, b.AsSpan(offset, bytesPer), ref emitter);
                    }
                }
            }
        }

        return new TextureData
        {
            Width = width,
            Height = height,
            Format = TextureFormat.Rgba8,
            Data = output,
            HasAlpha = emitter.hasAlpha
        };
    }

    /// <summary>
    /// Takes the standard layout when the "DDS " magic is present and the data is longer than the
    /// 128-byte header; otherwise it reads a 20-byte headerless layout.
    /// </summary>
    public static TextureData? DecodeDds(byte[] b)
    {
        if (b.Length > 128 && b[0] == 'D' && b[1] == 'D' && b[2] == 'S' && b[3] == ' ')
        {
            return DecodeStandardDds(b);
        }

        // Headerless variant: width, height, then a format code (3 selects DXT1, anything else DXT5).
        if (b.Length < 20)
        {
            return null;
        }

        int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(b);
        int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4));
        int format = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8));
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
        {
            return null;
        }

        var fmt = format == 3 ? TextureFormat.Dxt1 : TextureFormat.Dxt5;
        // Pixel data starts after the 20-byte header, and int.MaxValue lets Compressed keep every
        // mip level that fits. Alpha detection runs only for format code 4, so other codes give
        // HasAlpha false.
        return Compressed(b.AsSpan(20), width, height, fmt, int.MaxValue, format == 4);
    }

    /// <summary>
    /// Reads height at 12, width at 16, the mip count at 28 (0 is treated as 1), pixel-format flags
    /// at 80 and the four-character code at 84.
    /// </summary>
    private static TextureData? DecodeStandardDds(byte[] b)
    {
        int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12));
        int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(16));
        int mipCount = Math.Max(1, (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(28)));
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
        {
            return null;
        }

        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(80));
        string four = System.Text.Encoding.ASCII.GetString(b, 84, 4);
        // Flag 0x4 means the four-character code names the format; without it the masked
        // uncompressed path below is used.
        if ((flags & 0x4) != 0)
        {
            if (four is "ATI1" or "BC4U")
            {
                return SingleChannel(b.AsSpan(128), width, height);
            }

            // The DX10 extended header adds 20 bytes, so its block data starts at offset 148.
            if (four == "DX10" && b.Length > 148)
            {
                uint dx = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(128));
                if (dx is 79 or 80)
                {
                    return SingleChannel(b.AsSpan(148), width, height);
                }
            }

            var fmt = four switch
            {
                "DXT1" => TextureFormat.Dxt1,
                "DXT3" => TextureFormat.Dxt3,
                "DXT5" => TextureFormat.Dxt5,
                _ => (TextureFormat?)null
            };
            // An unknown code returns null; DXT3 and DXT5 are passed as possibly having alpha.
            return fmt == null ? null : Compressed(b.AsSpan(128), width, height, fmt.Value, mipCount, fmt != TextureFormat.Dxt1);
        }

        int bitCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(88));
        uint red = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(92));
        uint green = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(96));
        uint blue = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(100));
        uint alpha = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(104));
        int bytesPer = bitCount / 8;
        // Accepts 8 to 32 bits per pixel, and the whole base level must fit after the 128-byte
        // header.
        if (bytesPer is < 1 or > 4 || 128L + (long)width * height * bytesPer > b.Length)
        {
            return null;
        }

        byte[] output = new byte[width * height * 4];
        bool hasAlpha = false;
        for (int pixel = 0; pixel < width * height; pixel++)
        {
            uint value = 0;
            for (int i = 0; i < bytesPer; i++)
            {
                // Assembles the pixel little-endian, so bytes 0x10 0x20 0x30 give 0x302010.
                value |= (uint)b[128 + pixel * bytesPer + i] << (8 * i);
            }

            output[pixel * 4] = Channel(value, red);
            output[pixel * 4 + 1] = Channel(value, green);
            output[pixel * 4 + 2] = Channel(value, blue);
            // A zero alpha mask means the format has no alpha, so pixels are opaque.
            output[pixel * 4 + 3] = alpha == 0 ? (byte)255 : Channel(value, alpha);
            if (output[pixel * 4 + 3] < 255)
            {
                hasAlpha = true;
            }
        }

        return new TextureData
        {
            Width = width,
            Height = height,
            Format = TextureFormat.Rgba8,
            Data = output,
            HasAlpha = hasAlpha,
            FlipV = true
        };
    }

    /// <summary>
    /// Expands 8-byte blocks, each covering 4x4 texels, into gray RGBA; only the base level is
    /// read. Each block holds two endpoints, then 48 bits of 3-bit palette indices.
    /// </summary>
    private static TextureData? SingleChannel(ReadOnlySpan<byte> data, int w, int h)
    {
        int bw = (w + 3) / 4, bh = (h + 3) / 4;
        if (data.Length < bw * bh * 8)
        {
            return null;
        }

        byte[] output = new byte[w * h * 4];
        Span<byte> discrete = stackalloc byte[8];
        for (int by = 0; by < bh; by++)
        {
            for (int bx = 0; bx < bw; bx++)
            {
                var block = data.Slice((by * bw + bx) * 8, 8);
                int a0 = block[0], a1 = block[1];
                discrete[0] = (byte)a0;
                discrete[1] = (byte)a1;
                // With a0 > a1 there are six interpolated values: for a0 = 210 and a1 = 0, index 2
                // is 6*210/7 = 180. Otherwise there are four interpolated values, plus 0 and 255.
                if (a0 > a1)
                {
                    for (int i = 1; i < 7; i++)
                    {
                        discrete[i + 1] = (byte)(((7 - i) * a0 + i * a1) / 7);
                    }
                }
                else
                {
                    for (int i = 1; i < 5; i++)
                    {
                        discrete[i + 1] = (byte)(((5 - i) * a0 + i * a1) / 5);
                    }

                    discrete[6] = 0;
                    discrete[7] = 255;
                }

                ulong bits = 0;
                // Texel (x, y) uses the 3 bits at 3*(y*4+x) of this little-endian 48-bit value.
                for (int i = 0; i < 6; i++)
                {
                    bits |= (ulong)block[2 + i] << (8 * i);
                }

                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        int px = bx * 4 + x, py = by * 4 + y;
                        // Blocks on the right and bottom edges overhang images whose size is not a
                        // multiple of 4; those texels are skipped.
                        if (px >= w || py >= h)
                        {
                            continue;
                        }

                        byte r = discrete[(int)((bits >> (3 * (y * 4 + x))) & 7)];
                        int offset = (py * w + px) * 4;
                        output[offset] = output[offset + 1] = output[offset + 2] = r;
                        output[offset + 3] = 255;
                    }
                }
            }
        }

        return new TextureData
        {
            Width = w,
            Height = h,
            Format = TextureFormat.Rgba8,
            Data = output,
            FlipV = true
        };
    }

    /// <summary>
    /// Isolates the masked bits, shifts them down and rescales by the mask's maximum; mask 0xF800
    /// gives shift 11 and maximum 31, so a field of 31 becomes 255. This scaling works for a
    /// contiguous mask.
    /// </summary>
    private static byte Channel(uint v, uint mask)
    {
        if (mask == 0)
        {
            return 0;
        }

        int shift = BitOperations(mask);
        uint bits = mask >> shift;
        return (byte)(((v & mask) >> shift) * 255 / Math.Max(1, bits));
    }

    private static int BitOperations(uint mask) => System.Numerics.BitOperations.TrailingZeroCount(mask);

    /// <summary>
    /// The first pass counts how many mip levels, up to maxMips, fit in the data. Each level takes
    /// (w+3)/4 * (h+3)/4 blocks of 8 bytes for DXT1 or 16 bytes otherwise, so an 8x8 DXT1 chain is
    /// 32+8+8+8 = 56 bytes.
    /// </summary>
    private static TextureData? Compressed(ReadOnlySpan<byte> data, int w, int h, TextureFormat format, int maxMips, bool maybeAlpha)
    {
        int blockSize = format == TextureFormat.Dxt1 ? 8 : 16;
        int used = 0;
        int count = 0;
        int levelWidth = w, levelHeight = h;
        while (count < maxMips)
        {
            int size = Math.Max(1, (levelWidth + 3) >> 2) * Math.Max(1, (levelHeight + 3) >> 2) * blockSize;
            if (used + size > data.Length)
            {
                break;
            }

            used += size;
            count++;
            if (levelWidth == 1 && levelHeight == 1)
            {
                break;
            }

            levelWidth = Math.Max(1, levelWidth >> 1);
            levelHeight = Math.Max(1, levelHeight >> 1);
        }

        if (count == 0)
        {
            return null;
        }

        // A mipmap chain reaching 1x1 is complete; partial chains are clamped to the base level.
        bool completeChain = levelWidth == 1 && levelHeight == 1;
        if (!completeChain) count = 1;

        // used is recomputed so that it covers exactly the levels kept: the base level alone, or
        // all count levels.
        used = Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * blockSize;
        if (count > 1)
        {
            used = 0;
            levelWidth = w; levelHeight = h;
            for (int level = 0; level < count; level++)
            {
                used += Math.Max(1, (levelWidth + 3) / 4) * Math.Max(1, (levelHeight + 3) / 4) * blockSize;
                levelWidth = Math.Max(1, levelWidth >> 1);
                levelHeight = Math.Max(1, levelHeight >> 1);
            }
        }

        // Copies only the kept levels; any trailing bytes are dropped.
        byte[] bytes = data.Slice(0, used).ToArray();
        bool hasAlpha = maybeAlpha && format != TextureFormat.Dxt1 && Dxt5HasAlpha(bytes, w, h, format);
        return new TextureData
        {
            Width = w,
            Height = h,
            Format = format,
            MipCount = count,
            Data = bytes,
            HasAlpha = hasAlpha,
            FlipV = true
        };
    }

    // DXT5 blocks count as transparent when an alpha endpoint is below 250 or a six-value block
    // uses its zero code (6); DXT3 blocks when any explicit alpha byte is not fully opaque.
    private static bool Dxt5HasAlpha(byte[] data, int w, int h, TextureFormat format)
    {
        // Only base-level blocks are scanned. For both formats, alpha sits in the first 8 bytes of
        // each 16-byte block.
        int blocks = Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4);
        for (int block = 0; block < blocks; block++)
        {
            int offset = block * 16;
            if (format == TextureFormat.Dxt5)
            {
                byte a0 = data[offset], a1 = data[offset + 1];
                if (a0 < 250 || a1 < 250) return true;
                // In eight-value mode every code interpolates between endpoints that are both at
                // least 250.
                if (a0 > a1) continue;
                ulong bits = 0;
                for (int i = 0; i < 6; i++) bits |= (ulong)data[offset + 2 + i] << (8 * i);
                for (int i = 0; i < 16; i++) if (((bits >> (3 * i)) & 7) == 6) return true;
            }
            else
            {
                // DXT3 stores sixteen 4-bit alphas in 8 bytes, so any byte other than 0xFF has a
                // nibble below 15.
                for (int i = 0; i < 8; i++) if (data[offset + i] != 255) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads width at 16 and height at 20, then 2 bytes per pixel (shade, then layer) into two
    /// separate planes.
    /// </summary>
    public static PaletteTextureData? DecodePlt(byte[] b)
    {
        if (b.Length < 24)
        {
            return null;
        }

        int width = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(16));
        int height = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(20));
        // The long arithmetic keeps the size check from overflowing for large dimensions.
        if (width <= 0 || height <= 0 || 24L + (long)width * height * 2 > b.Length)
        {
            return null;
        }

        var plt = new PaletteTextureData
        {
            Width = width,
            Height = height,
            Shades = new byte[width * height],
            Layers = new byte[width * height]
        };
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Rows are read in reverse order.
                int offset = 24 + ((height - 1 - y) * width + x) * 2;
                // For height 4, output row 0 comes from file row 3.
                plt.Shades[y * width + x] = b[offset];
                plt.Layers[y * width + x] = b[offset + 1];
            }
        }

        return plt;
    }

    /// <summary>
    /// Splits each line on whitespace and uses the first token as a case-insensitive key and the
    /// second as its value. Extra tokens and unknown keys are ignored, and a repeated key
    /// overwrites the earlier value. The method always returns an object with HasInfo set, even for
    /// empty input.
    /// </summary>
    public static TextureInfo? ParseTxi(byte[] b)
    {
        var info = new TextureInfo { HasInfo = true };
        foreach (string raw in Bin.Text.GetString(b).Replace("\r", "").Split('\n'))
        {
            string[] p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2)
            {
                continue;
            }

            string v = p[1];
            switch (p[0].ToLowerInvariant())
            {
                case "blending":
                    info.Blending = v.ToLowerInvariant();
                    break;
                case "decal":
                    // Any value other than "0" turns decal on.
                    info.Decal = v != "0";
                    break;
                case "envmaptexture":
                    info.EnvironmentMap = v;
                    break;
                case "bumpmaptexture":
                    info.BumpMap = v;
                    break;
                case "proceduretype":
                    info.Procedure = v.ToLowerInvariant();
                    // "cycle" maps to 1, a number is kept as is, and any other text gives 0;
                    // Procedure keeps the lowercased text.
                    info.ProcedureType = v.Equals("cycle", StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : int.TryParse(v, out int type) ? type : 0;
                    break;
                case "bumpyshinytexture":
                    info.BumpyShiny = v;
                    break;
                case "numx":
                    info.NumX = int.TryParse(v, out int nx) ? nx : 1;
                    break;
                case "numy":
                    info.NumY = int.TryParse(v, out int ny) ? ny : 1;
                    break;
                case "fps":
                    // The invariant culture makes "12.5" parse the same under any locale.
                    info.Fps = float.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float fps) ? fps : 0f;
                    break;
                case "ttfcontrast":
                    info.TtfContrast = FontValue(v, 1f, 0.01f, 10f);
                    break;
                case "ttfoutlineopacity":
                    info.TtfOutlineOpacity = FontValue(v, 0.35f, 0f, 1f);
                    break;
                case "ttfoutlinebrightness":
                    info.TtfOutlineBrightness = FontValue(v, 0f, 0f, 1f);
                    break;
                case "spacingr":
                    info.FontSpacingR = FontValue(v, 0f, -1f, 1f);
                    break;
            }
        }

        return info;
    }

    /// <summary>
    /// Unparsable, NaN or infinite input gives the fallback, and anything else is clamped, so a
    /// ttfcontrast of "20" becomes 10.
    /// </summary>
    private static float FontValue(string value, float fallback, float min, float max)
        => float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) && float.IsFinite(parsed)
            ? Math.Clamp(parsed, min, max)
            : fallback;

    /// <summary>
    /// Turns the linear source index into x and y, picks the output row by orientation, and writes
    /// one RGBA pixel.
    /// </summary>
    private static void Convert(int index, ReadOnlySpan<byte> src, ref Emitter e)
    {
        int x = index % e.w;
        int y = index / e.w;
        int destY = e.topDown ? y : e.h - 1 - y;
        int outOffset = (destY * e.w + x) * 4;
        if (e.mapped && e.palette != null)
        {
            // Palette entries are stored B, G, R (and A) and are written out as R, G, B, A; an
            // index past the palette end leaves the pixel zero.
            int entry = src[0] * (((e.cmapBits + 7) / 8));
            if (entry + 2 < e.palette.Length)
            {
                e.outp[outOffset] = e.palette[entry + 2];
                e.outp[outOffset + 1] = e.palette[entry + 1];
                e.outp[outOffset + 2] = e.palette[entry];
                e.outp[outOffset + 3] = e.cmapBits == 32 && entry + 3 < e.palette.Length ? e.palette[entry + 3] : (byte)255;
            }
        }
        else if (e.gray)
        {
            e.outp[outOffset] = e.outp[outOffset + 1] = e.outp[outOffset + 2] = src[0];
            e.outp[outOffset + 3] = e.bytesPer > 1 ? src[1] : (byte)255;
        }
        else if (e.bytesPer == 2)
        {
            // Reads a 16-bit pixel as three 5-bit channels with the top bit ignored, scaling each
            // to 0 to 255: 31 becomes 255 and 16 becomes 131.
            int value = src[0] | (src[1] << 8);
            e.outp[outOffset] = (byte)(((value >> 10) & 31) * 255 / 31);
            e.outp[outOffset + 1] = (byte)(((value >> 5) & 31) * 255 / 31);
            e.outp[outOffset + 2] = (byte)((value & 31) * 255 / 31);
            e.outp[outOffset + 3] = 255;
        }
        else
        {
            // 24- and 32-bit pixels are stored B, G, R (and A).
            e.outp[outOffset] = src[2];
            e.outp[outOffset + 1] = src[1];
            e.outp[outOffset + 2] = src[0];
            e.outp[outOffset + 3] = e.bytesPer == 4 ? src[3] : (byte)255;
        }

        // Emitter is a struct passed by ref, so this flag carries back to DecodeTga.
        if (e.outp[outOffset + 3] < 255)
        {
            e.hasAlpha = true;
        }
    }

    /// <summary>
    /// Holds per-image decode state shared by every Convert call: dimensions, orientation, pixel
    /// kind, palette, the output buffer and the running alpha flag.
    /// </summary>
    private struct Emitter
    {
        public int w;
        public bool topDown;
        public int h;
        public bool mapped;
        public byte[]? palette;
        public int cmapBits;
        public byte[] outp;
        public bool gray;
        public int bytesPer;
        public bool hasAlpha;
    }
}
