/*
 * Pulls units-per-em, per-glyph advance widths and a code-point-to-glyph map out of a TrueType
 * font so that text widths can be measured. Read creates an instance and calls Load, which finds
 * the head, hhea, hmtx and cmap tables, reads the scale and advances, then passes the chosen cmap
 * subtable to ReadCmap. A missing table, no usable cmap or a read past the data end gives null.
 * Advance scales the advance in font units by pixel size over UnitsPerEm.
 */
using System.Buffers.Binary;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>A view over the scalable-font metrics required by GUIs.</summary>
public sealed class TrueTypeMetrics
{
    public int UnitsPerEm { get; private set; } = 1000;
    /// <summary>
    /// Filled by ReadCmap. Code points absent from it resolve to glyph 0.
    /// </summary>
    private readonly Dictionary<int, int> _glyphOf = new();
    private ushort[] _advances = Array.Empty<ushort>();

    public static TrueTypeMetrics? Read(ReadOnlySpan<byte> data)
    {
        // Truncated data makes a slice or index throw, and both exception kinds become null rather
        // than partial metrics.
        try
        {
            var result = new TrueTypeMetrics();
            return result.Load(data) ? result : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    public int AdvanceUnits(int codepoint)
    {
        int glyph = _glyphOf.TryGetValue(codepoint, out int found) ? found : 0;
        // A font without advances reports zero rather than clamping into an empty array.
        return _advances.Length == 0 ? 0 : _advances[Math.Clamp(glyph, 0, _advances.Length - 1)];
    }

    /// <summary>Returns a code point's advance in target pixels.</summary>
    public float Advance(int codepoint, float pixelSize) => AdvanceUnits(codepoint) * pixelSize / UnitsPerEm;

    private bool Load(ReadOnlySpan<byte> d)
    {
        // The table count sits at offset 4. Table records start at offset 12 and are 16 bytes
        // each: tag, checksum, offset at +8, length.
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(d[4..]);
        int head = -1;
        int hhea = -1;
        int hmtx = -1;
        int cmap = -1;

        for (int i = 0; i < numTables; i++)
        {
            var tag = d.Slice(12 + 16 * i, 16);
            int off = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[8..]);
            switch (Encoding.ASCII.GetString(tag[..4]))
            {
                case "head": head = off; break;
                case "hhea": hhea = off; break;
                case "hmtx": hmtx = off; break;
                case "cmap": cmap = off; break;
            }
        }

        if (head < 0 || hhea < 0 || hmtx < 0 || cmap < 0) return false;
        // Clamping to at least 1 keeps Advance from dividing by zero.
        UnitsPerEm = Math.Max(1, (int)BinaryPrimitives.ReadUInt16BigEndian(d[(head + 18)..]));

        // The hhea value at +34 counts the hmtx entries. Each entry is 4 bytes with the advance
        // first, and glyphs past that count clamp to the last advance in AdvanceUnits.
        int glyphCount = BinaryPrimitives.ReadUInt16BigEndian(d[(hhea + 34)..]);
        _advances = new ushort[glyphCount];
        for (int i = 0; i < glyphCount; i++)
            _advances[i] = BinaryPrimitives.ReadUInt16BigEndian(d[(hmtx + 4 * i)..]);

        return ReadCmap(d, cmap);
    }

    private bool ReadCmap(ReadOnlySpan<byte> d, int cmap)
    {
        int count = BinaryPrimitives.ReadUInt16BigEndian(d[(cmap + 2)..]);
        int best = -1;
        int bestScore = -1;
        for (int i = 0; i < count; i++)
        {
            var rec = d[(cmap + 4 + 8 * i)..];
            int platform = BinaryPrimitives.ReadUInt16BigEndian(rec);
            int encoding = BinaryPrimitives.ReadUInt16BigEndian(rec[2..]);
            int offset = cmap + (int)BinaryPrimitives.ReadUInt32BigEndian(rec[4..]);
            int format = BinaryPrimitives.ReadUInt16BigEndian(d[offset..]);

            // Full-range format 12 subtables rank highest, then the platform 3 BMP format 4, then
            // any platform 0 format 4. The strict > means the first subtable with the top score
            // wins.
            int score = platform switch
            {
                3 when encoding == 10 && format == 12 => 3,
                0 when (encoding is 4 or 6) && format == 12 => 3,
                3 when encoding == 1 && format == 4 => 2,
                0 when format == 4 => 1,
                _ => -1
            };
            if (score > bestScore) { best = offset; bestScore = score; }
        }
        if (best < 0) return false;

        // Caps the total code points mapped across all groups or segments.
        long budget = 0x220000;
        if (BinaryPrimitives.ReadUInt16BigEndian(d[best..]) == 12)
        {
            // Format 12 groups are 12 bytes from +16: start, end, first glyph. Start 0x41, end
            // 0x43, glyph 36 maps A, B and C to 36, 37 and 38.
            int groups = (int)BinaryPrimitives.ReadUInt32BigEndian(d[(best + 12)..]);
            for (int i = 0; i < groups; i++)
            {
                var g = d[(best + 16 + 12 * i)..];
                int start = (int)BinaryPrimitives.ReadUInt32BigEndian(g);
                int end = (int)BinaryPrimitives.ReadUInt32BigEndian(g[4..]);
                int glyph = (int)BinaryPrimitives.ReadUInt32BigEndian(g[8..]);
                if (end < start || (long)end - start > 0x10000) continue;
                if ((budget -= (end - start + 1)) < 0) break;
                for (long cp = start; cp <= end; ++cp) _glyphOf[(int)cp] = glyph + (int)(cp - start);
            }
            return true;
        }

        // The format 4 segment count is stored doubled. The arrays follow in order: end codes at
        // +14, two pad bytes, start codes, deltas, then range offsets.
        int segments = BinaryPrimitives.ReadUInt16BigEndian(d[(best + 6)..]) / 2;
        int ends = best + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, ranges = deltas + 2 * segments;
        for (int i = 0; i < segments; i++)
        {
            int end = BinaryPrimitives.ReadUInt16BigEndian(d[(ends + 2 * i)..]);
            int start = BinaryPrimitives.ReadUInt16BigEndian(d[(starts + 2 * i)..]);
            short delta = BinaryPrimitives.ReadInt16BigEndian(d[(deltas + 2 * i)..]);
            int rangeOffset = ranges + 2 * i;
            int mode = BinaryPrimitives.ReadUInt16BigEndian(d[rangeOffset..]);
            if (end >= start && (budget -= (end - start + 1)) < 0) break;
            // Code point 0xFFFF is the end marker and is never mapped.
            for (int cp = start; cp <= end && cp != 0xFFFF; ++cp)
            {
                int glyph;
                // With no range offset the glyph is the code point plus delta modulo 65536. For
                // 0x41 with delta -29 that gives 36.
                if (mode == 0) glyph = (cp + delta) & 0xFFFF;
                else
                {
                    // A nonzero range offset counts bytes from its own position to the glyph index
                    // for this code point.
                    glyph = BinaryPrimitives.ReadUInt16BigEndian(d[(rangeOffset + mode + 2 * (cp - start))..]);
                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                }
                // Glyph 0 is not stored because lookups already fall back to it.
                if (glyph != 0) _glyphOf[cp] = glyph;
            }
        }
        return true;
    }
}
