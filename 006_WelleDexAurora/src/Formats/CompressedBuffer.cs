using System.Buffers.Binary;
using System.IO;
using System.Text;
using ZstdSharp;

namespace WelleDex.Aurora.Formats;

/// <summary>
/// Bytes stored compressed behind a 16-byte header: a 4-byte ASCII magic naming what the bytes are
/// (XRES for a packaged resource, SQL3 for a database image, CPDB for a campaign value), the
/// header version, the algorithm and the uncompressed size, all little-endian.
/// </summary>
public static class CompressedBuffer
{
    /// <summary>Algorithm 0: stored as it is.</summary>
    public const int None = 0;
    /// <summary>Algorithm 2: Zstandard.</summary>
    public const int Zstd = 2;

    /// <summary>The header version written and accepted.</summary>
    public const uint Version = 1;

    private const int HeaderSize = 16;

    /// <summary>Compresses <paramref name="data"/> with <paramref name="algorithm"/> behind a header
    /// carrying <paramref name="magic"/>, which must be 4 ASCII characters.</summary>
    public static byte[] Wrap(string magic, byte[] data, int algorithm)
    {
        var tag = Magic(magic);
        byte[] payload = algorithm switch
        {
            None => data,
            Zstd => new Compressor().Wrap(data).ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "unknown compression algorithm"),
        };
        var result = new byte[HeaderSize + payload.Length];
        tag.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(8), (uint)algorithm);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(12), (uint)data.Length);
        payload.CopyTo(result, HeaderSize);
        return result;
    }

    /// <summary>The bytes <see cref="Wrap"/> stored under <paramref name="magic"/>. Throws
    /// <see cref="InvalidDataException"/> when the header, its magic, version or algorithm, or the
    /// compressed bytes are not right.</summary>
    public static byte[] Unwrap(string magic, byte[] data)
    {
        var tag = Magic(magic);
        if (data.Length < HeaderSize) throw new InvalidDataException("Compressed buffer shorter than its header.");
        if (!data.AsSpan(0, 4).SequenceEqual(tag))
            throw new InvalidDataException($"Compressed buffer is not {magic}.");
        var version = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        if (version != Version) throw new InvalidDataException($"Unsupported compressed buffer version {version}.");
        var algorithm = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        if (size > Array.MaxLength) throw new InvalidDataException("Compressed buffer size out of range.");
        var payload = data.AsSpan(HeaderSize);
        byte[] result;
        switch (algorithm)
        {
            case None:
                result = payload.ToArray();
                break;
            case Zstd:
                try
                {
                    using var decompressor = new Decompressor();
                    result = decompressor.Unwrap(payload, (int)size).ToArray();
                }
                catch (ZstdException e)
                {
                    throw new InvalidDataException("Compressed buffer can't be decompressed.", e);
                }
                break;
            default:
                throw new InvalidDataException($"Unknown compression algorithm {algorithm}.");
        }
        if (result.Length != size) throw new InvalidDataException("Compressed buffer size doesn't match its header.");
        return result;
    }

    private static byte[] Magic(string magic)
    {
        if (magic.Length != 4 || !Ascii.IsValid(magic)) throw new ArgumentException("The magic must be 4 ASCII characters.", nameof(magic));
        return Encoding.ASCII.GetBytes(magic);
    }
}
