/*
 * Adds scalar functions to a SQLite connection through the raw SQLitePCL API: buffer wrapping
 * under a 4-character magic, base64, SHA-1, xxHash and regular expressions. Every body runs inside
 * Guard, so bad input turns into a SQL error and never into an exception in the native callback.
 * Text and Blob read SQL NULL as an empty string or an empty array. Compiled patterns live in one
 * static cache, locked because every connection shares it. XxHash supplies the 32-bit and 64-bit
 * hashes behind xxh32 and xxh64.
 */
using System.Buffers.Binary;
using System.Numerics;
using SQLitePCL;

namespace WelleDex.Game.Persistence;

/// <summary>Scalar SQL functions registered on each SQLite connection.</summary>
internal static class SqlBuiltins
{
    /// <summary>
    /// The SQLite flags for a deterministic function, meaning the same arguments always give the
    /// same result, and for UTF-8 text arguments.
    /// </summary>
    const int Deterministic = 0x000800;
    const int Utf8 = 0x000001;

    /// <summary>
    /// Keyed by pattern and flags, since the same pattern with different flags compiles
    /// differently.
    /// </summary>
    static readonly Dictionary<(string, int), System.Text.RegularExpressions.Regex> _cache = new();

    /// <summary>Registers the lot on one connection.</summary>
    public static void Register(SqlDb db)
    {
        // Functions belong to this one handle, so each connection must call Register.
        var c = db.Handle;

        // The bytes wrapped under a 4-byte magic.
        raw.sqlite3_create_function(c, "nwbufcompress", 2, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () =>
            {
                var magic = Text(a[0]);
                // The magic is checked before any work, and a wrong length becomes an
                // ArgumentException, which Guard reports as a SQL error.
                if (System.Text.Encoding.ASCII.GetByteCount(magic) != 4)
                    throw new ArgumentException("nwbufcompress: MAGIC must be exactly 4 bytes");
                raw.sqlite3_result_blob(ctx, WelleDex.Aurora.Formats.CompressedBuffer.Wrap(magic, Blob(a[1]), 2));
            }));

        raw.sqlite3_create_function(c, "nwbufdecompress", 2, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () =>
            {
                var magic = Text(a[0]);
                if (System.Text.Encoding.ASCII.GetByteCount(magic) != 4)
                    throw new ArgumentException("nwbufdecompress: MAGIC must be exactly 4 bytes");
                // Unwrap is given the same magic the caller expects the buffer to carry.
                raw.sqlite3_result_blob(ctx, WelleDex.Aurora.Formats.CompressedBuffer.Unwrap(magic, Blob(a[1])));
            }));

        raw.sqlite3_create_function(c, "base64encode", 1, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_text(ctx, Convert.ToBase64String(Blob(a[0])))));

        raw.sqlite3_create_function(c, "base64decode", 1, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () =>
            {
                // An empty or NULL input returns empty text, not a blob.
                var s = Text(a[0]);
                if (s.Length == 0)
                    // Empty in, empty out.
                    raw.sqlite3_result_text(ctx, "");
                else
                    raw.sqlite3_result_blob(ctx, Convert.FromBase64String(s));
            }));

        // Lowercase hex.
        raw.sqlite3_create_function(c, "sha1", 1, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_text(ctx,
                Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Blob(a[0]))).ToLowerInvariant())));

        // xxHash32/xxHash64 with seed 0 → int32/int64.
        raw.sqlite3_create_function(c, "xxh32", 1, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_int64(ctx,
                (int)XxHash.Hash32(Blob(a[0]), 0))));
        // The unsigned hash is cast to long bit for bit, so values above long.MaxValue come back
        // negative. xxh32 goes through int in the same way, so 0xFFFFFFFF becomes -1.
        raw.sqlite3_create_function(c, "xxh64", 1, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_int64(ctx,
                (long)XxHash.Hash64(Blob(a[0]), 0))));

        // Patterns use .NET's `RegexOptions.ECMAScript`.
        raw.sqlite3_create_function(c, "regexp", 2, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_int(ctx,
                Pattern(Text(a[0])).IsMatch(Text(a[1])) ? 1 : 0)));

        // The arguments are pattern, subject, then flags in the third position.
        raw.sqlite3_create_function(c, "regexp_match", 4, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_int(ctx,
                Pattern(Text(a[0]), raw.sqlite3_value_int(a[2])).IsMatch(Text(a[1])) ? 1 : 0)));

        // The arguments are pattern, subject, replacement, then flags in the fourth position.
        raw.sqlite3_create_function(c, "regexp_replace", 5, Deterministic | Utf8, null,
            (ctx, _, a) => Guard(ctx, () => raw.sqlite3_result_text(ctx,
                Pattern(Text(a[0]), raw.sqlite3_value_int(a[3])).Replace(Text(a[1]), Text(a[2])))));
    }

    /// <summary>An exception thrown across the native callback would take the process with it, so
    /// every scalar's body is wrapped: a bad input becomes a SQL error, which the statement reports.
    /// Only the kinds that are really about the input are caught; anything else is a bug.</summary>
    static void Guard(sqlite3_context ctx, Action body)
    {
        try { body(); }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidDataException
            or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // The exception message becomes the statement's error text.
            raw.sqlite3_result_error(ctx, e.Message);
        }
    }

    /// <summary>NULL is the empty string.</summary>
    static string Text(sqlite3_value v) => raw.sqlite3_value_type(v) == raw.SQLITE_NULL
        ? "" : raw.sqlite3_value_text(v).utf8_to_string() ?? "";

    /// <summary>
    /// ToArray copies the blob into a managed array the function can keep using.
    /// </summary>
    static byte[] Blob(sqlite3_value v) => raw.sqlite3_value_type(v) == raw.SQLITE_NULL
        ? Array.Empty<byte>() : raw.sqlite3_value_blob(v).ToArray();

    static System.Text.RegularExpressions.Regex Pattern(string pattern, int syntaxFlags = 0)
    {
        lock (_cache)
        {
            // A cache hit skips compiling again.
            if (_cache.TryGetValue((pattern, syntaxFlags), out var r))
                return r;
            var options = System.Text.RegularExpressions.RegexOptions.ECMAScript
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant;
            // Bit 1 asks for a case-insensitive match.
            if ((syntaxFlags & 1) != 0)
                options |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            // The timeout keeps a pathological pattern from hanging the thread.
            r = new System.Text.RegularExpressions.Regex(pattern, options, TimeSpan.FromSeconds(1));
            // Past 256 entries the whole cache is dropped, not just one entry, so it never holds
            // more than 257 patterns.
            if (_cache.Count > 256)
                _cache.Clear();
            _cache[(pattern, syntaxFlags)] = r;
            return r;
        }
    }
}

/// <summary>The reference xxHash32 / xxHash64.</summary>
internal static class XxHash
{
    /// <summary>
    /// The fixed multipliers the algorithm mixes with. Changing any of them changes every hash.
    /// </summary>
    const uint P32_1 = 2654435761U, P32_2 = 2246822519U, P32_3 = 3266489917U, P32_4 = 668265263U, P32_5 = 374761393U;
    const ulong P64_1 = 0x9E3779B185EBCA87UL, P64_2 = 0xC2B2AE3D27D4EB4FUL, P64_3 = 0x165667B19E3779F9UL,
        P64_4 = 0x85EBCA77C2B2AE63UL, P64_5 = 0x27D4EB2F165667C5UL;

    /// <summary>
    /// Input is eaten in 16-byte stripes spread over four lanes, then in 4-byte words, then in
    /// single bytes, and the result is finished by an avalanche. Example: 23 bytes give one stripe,
    /// one word at offset 16, and three single bytes at 20 to 22.
    /// </summary>
    public static uint Hash32(ReadOnlySpan<byte> d, uint seed = 0)
    {
        var i = 0;
        uint h;
        // Inputs shorter than 16 bytes skip the lanes and start from seed + P32_5.
        if (d.Length >= 16)
        {
            var v1 = seed + P32_1 + P32_2;
            var v2 = seed + P32_2;
            var v3 = seed;
            var v4 = seed - P32_1;
            for (; i <= d.Length - 16; i += 16)
            {
                v1 = R32(v1, BinaryPrimitives.ReadUInt32LittleEndian(d[i..]));
                v2 = R32(v2, BinaryPrimitives.ReadUInt32LittleEndian(d[(i + 4)..]));
                v3 = R32(v3, BinaryPrimitives.ReadUInt32LittleEndian(d[(i + 8)..]));
                v4 = R32(v4, BinaryPrimitives.ReadUInt32LittleEndian(d[(i + 12)..]));
            }
            h = BitOperations.RotateLeft(v1, 1) + BitOperations.RotateLeft(v2, 7)
                + BitOperations.RotateLeft(v3, 12) + BitOperations.RotateLeft(v4, 18);
        }
        else
            h = seed + P32_5;
        // The length is mixed in modulo 2^32.
        h += (uint)d.Length;

        for (; i <= d.Length - 4; i += 4)
            h = BitOperations.RotateLeft(h + BinaryPrimitives.ReadUInt32LittleEndian(d[i..]) * P32_3, 17) * P32_4;
        for (; i < d.Length; i++)
            h = BitOperations.RotateLeft(h + d[i] * P32_5, 11) * P32_1;

        // The closing shifts and multiplies spread every input bit across the whole result.
        h ^= h >> 15;
        h *= P32_2;
        h ^= h >> 13;
        h *= P32_3;
        h ^= h >> 16;
        return h;
    }

    static uint R32(uint acc, uint input) => BitOperations.RotateLeft(acc + input * P32_2, 13) * P32_1;

    /// <summary>
    /// Same shape as Hash32, but with 32-byte stripes of 64-bit words, and the tail is taken in
    /// 8-byte, then 4-byte, then single-byte pieces.
    /// </summary>
    public static ulong Hash64(ReadOnlySpan<byte> d, ulong seed = 0)
    {
        var i = 0;
        ulong h;
        if (d.Length >= 32)
        {
            var v1 = seed + P64_1 + P64_2;
            var v2 = seed + P64_2;
            var v3 = seed;
            var v4 = seed - P64_1;
            for (; i <= d.Length - 32; i += 32)
            {
                v1 = R64(v1, BinaryPrimitives.ReadUInt64LittleEndian(d[i..]));
                v2 = R64(v2, BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 8)..]));
                v3 = R64(v3, BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 16)..]));
                v4 = R64(v4, BinaryPrimitives.ReadUInt64LittleEndian(d[(i + 24)..]));
            }
            h = BitOperations.RotateLeft(v1, 1) + BitOperations.RotateLeft(v2, 7)
                + BitOperations.RotateLeft(v3, 12) + BitOperations.RotateLeft(v4, 18);
            // Unlike the 32-bit form, each lane is folded into h once more after the rotations are
            // added.
            h = Merge(h, v1);
            h = Merge(h, v2);
            h = Merge(h, v3);
            h = Merge(h, v4);
        }
        else
            h = seed + P64_5;
        h += (ulong)d.Length;

        for (; i <= d.Length - 8; i += 8)
            h = BitOperations.RotateLeft(h ^ R64(0, BinaryPrimitives.ReadUInt64LittleEndian(d[i..])), 27) * P64_1 + P64_4;
        for (; i <= d.Length - 4; i += 4)
            h = BitOperations.RotateLeft(h ^ BinaryPrimitives.ReadUInt32LittleEndian(d[i..]) * P64_1, 23) * P64_2 + P64_3;
        for (; i < d.Length; i++)
            h = BitOperations.RotateLeft(h ^ d[i] * P64_5, 11) * P64_1;

        h ^= h >> 33;
        h *= P64_2;
        h ^= h >> 29;
        h *= P64_3;
        h ^= h >> 32;
        return h;
    }

    static ulong R64(ulong acc, ulong input) => BitOperations.RotateLeft(acc + input * P64_2, 31) * P64_1;

    /// <summary>
    /// Folds one finished lane into the accumulator through a zero-based round.
    /// </summary>
    static ulong Merge(ulong acc, ulong v) => (acc ^ R64(0, v)) * P64_1 + P64_4;
}
