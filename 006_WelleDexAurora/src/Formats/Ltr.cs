using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>
/// Letter-frequency table (<c>.ltr</c>) used for random name generation.
/// Supports a 26-letter alphabet, or a 28-letter one that adds an apostrophe and a hyphen.
/// </summary>
public sealed class Ltr
{
    /// <summary>
    /// Only the first LetterCount characters are used, so the apostrophe and hyphen exist only in
    /// 28-letter tables.
    /// </summary>
    private const string Alphabet28 = "abcdefghijklmnopqrstuvwxyz'-";

    /// <summary>Alphabet size (26 or 28).</summary>
    public readonly int LetterCount;

    /// <summary>Distribution over a word's <i>first</i> letter, indexed by <c>P(c)</c>.</summary>
    public readonly Block Singles;

    /// <summary>Distribution over the <i>second</i> letter, indexed by <c>P(first, c)</c>.</summary>
    public readonly Block[] Doubles;

    /// <summary>Distribution over each later letter, indexed by the previous two: <c>P(prev2, prev1, c)</c>.</summary>
    public readonly Block[,] Triples;

    /// <summary>The supported alphabet, in order (first <see cref="LetterCount"/> characters).</summary>
    public string Letters => Alphabet28[..LetterCount];

    private Ltr(int n)
    {
        LetterCount = n;
        Singles = new Block(n);
        Doubles = new Block[n];
        Triples = new Block[n, n];
    }

    /// <summary>
    /// Parses a <c>.ltr</c> file. The <c>LTR V1.0</c> header is followed by the letter count; an unsupported
    /// alphabet (other than 26 or 28 letters) is rejected.
    /// </summary>
    public static Ltr Parse(byte[] data)
    {
        // The 8-byte ASCII tag plus one letter-count byte make 9 bytes the minimum.
        if (data.Length < 9 || Encoding.ASCII.GetString(data, 0, 8) != "LTR V1.0")
            throw new InvalidDataException("not an LTR V1.0 file");

        int n = data[8];
        if (n != 26 && n != 28)
            throw new InvalidDataException($"LTR: unsupported letter count {n}");

        var ltr = new Ltr(n);
        var c = new Cursor { Data = data, N = n };
        c.Pos = 9;

        // Blocks are read in file order: one single block, then n double blocks, then n*n triple
        // blocks, each holding three arrays of n floats. For 28 letters that is (1 + 28 + 784) * 3
        // * 28 * 4 = 273,168 bytes after the header.
        ReadBlock(ltr.Singles, ref c);
        for (int i = 0; i < n; i++)
            ReadBlock(ltr.Doubles[i] = new Block(n), ref c);
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                ReadBlock(ltr.Triples[i, j] = new Block(n), ref c);

        return ltr;
    }

    /// <summary>Picks the index whose cumulative slice contains <paramref name="r"/> (in <c>[0,1)</c>).</summary>
    private static int Pick(float[] cumulative, double r)
    {
        // Returns the first index whose cumulative value exceeds r. An all-zero row never matches
        // and gives -1, which callers treat as a dead end.
        for (int i = 0; i < cumulative.Length; i++)
            if (r < cumulative[i]) return i;
        return -1;
    }

    /// <summary>
    /// Generates a random name from <paramref name="rng"/>: pick a first letter from the single distribution,
    /// a second from the double distribution, a third from the triple distribution; then, while the name is
    /// shorter than <paramref name="maxLength"/>, try each letter's <b>end-of-word</b> distribution once the name
    /// would reach <paramref name="minLength"/>, and otherwise continue with its <b>middle</b> distribution.
    /// The first character is upper-cased, and the pick is retried (up to 200 times) until the word ends and is
    /// letters-only at both ends. Returns <c>""</c> if no acceptable word is formed.
    /// </summary>
    public string Generate(Random rng, int minLength = 3, int maxLength = 12)
    {
        var sb = new StringBuilder();
        // At most 200 attempts are made, so a table that never ends a word still returns.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            sb.Clear();

            int a = Pick(Singles.Start, rng.NextDouble());
            if (a < 0) continue;
            int b = Pick(Doubles[a].Start, rng.NextDouble());
            if (b < 0) continue;
            int c = Pick(Triples[a, b].Start, rng.NextDouble());
            if (c < 0) continue;
            sb.Append(Letters[a]).Append(Letters[b]).Append(Letters[c]);

            bool reachedEnd = false;
            while (sb.Length < maxLength)
            {
                // Every character came from Letters, so both IndexOf calls find a valid index.
                var block = Triples[Letters.IndexOf(sb[^2]), Letters.IndexOf(sb[^1])];
                // The end distribution is tried only when one more letter would reach minLength.
                if (sb.Length + 1 >= minLength)
                {
                    int e = Pick(block.End, rng.NextDouble());
                    if (e >= 0) { sb.Append(Letters[e]); reachedEnd = true; break; }
                }

                int f = Pick(block.Middle, rng.NextDouble());
                if (f < 0) break;
                sb.Append(Letters[f]);
            }

            // A word that stops at maxLength without an end pick is rejected, as is one starting
            // or ending with an apostrophe or hyphen.
            if (reachedEnd && char.IsLetter(sb[0]) && char.IsLetter(sb[^1]))
                return char.ToUpperInvariant(sb[0]) + sb.ToString(1, sb.Length - 1);
        }
        return "";
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Cursor
    {
        public int Pos;
        public byte[] Data;
        public int N;
    }

    private static void ReadBlock(Block b, ref Cursor c)
    {
        foreach (float[] arr in new[] { b.Start, b.Middle, b.End })
        {
            // Values past the end of the data read as 0 while Pos still advances. A truncated file
            // therefore yields zero rows that Pick never selects.
            for (int i = 0; i < c.N; i++, c.Pos += 4)
                arr[i] = c.Pos + 4 <= c.Data.Length ? BinaryPrimitives.ReadSingleLittleEndian(c.Data.AsSpan(c.Pos)) : 0f;
        }
    }

    /// <summary>Three cumulative-probability distributions: where a word starts, where it continues, where it ends.</summary>
    public sealed class Block
    {
        public readonly float[] Start;
        public readonly float[] Middle;
        public readonly float[] End;

        public Block(int n) { Start = new float[n]; Middle = new float[n]; End = new float[n]; }
    }
}
