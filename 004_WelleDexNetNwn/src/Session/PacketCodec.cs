/*
 * Builds and parses packet bodies as little-endian integers and length-prefixed Windows-1252
 * strings, with PacketWriter appending to a growing buffer and PacketReader walking a byte array
 * with a cursor. Fields must be read back in the exact order and width they were written, since
 * nothing in the bytes marks field boundaries. NwnRecording stores each datagram of a connection
 * as one JSON row in a gzip file and replays those rows as tuples.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using WelleDex.Aurora;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Session;

public sealed class PacketWriter
{
    private readonly MemoryStream _ms = new();
    /// <summary>
    /// All string helpers encode through this single-byte code page, so each character in a string
    /// costs exactly one byte of the length prefix.
    /// </summary>
    private static Encoding Text => WelleDex.Aurora.Text.Windows1252;

    public PacketWriter Bytes(ReadOnlySpan<byte> b)
    {
        _ms.Write(b);
        return this;
    }

    public PacketWriter U8(byte v) => Bytes(stackalloc[] { v });
    public PacketWriter Bool(bool v) => U8(v ? (byte)1 : (byte)0);

    public PacketWriter U16(ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, v);
        return Bytes(b);
    }

    public PacketWriter I16(short v) => U16((ushort)v);

    public PacketWriter U32(uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return Bytes(b);
    }

    public PacketWriter I32(int v) => U32((uint)v);

    public PacketWriter U64(ulong v)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(b, v);
        return Bytes(b);
    }

    /// <summary>
    /// The length is written as a single byte, so for { 1, 2 } the output is 02 01 02.
    /// </summary>
    public PacketWriter Bytes8(byte[] v) => U8((byte)v.Length).Bytes(v);

    public PacketWriter Str8(string v) => Bytes8(Text.GetBytes(v ?? ""));

    /// <summary>
    /// "ab" becomes 02 00 61 62: a two-byte little-endian length followed by the raw bytes, with no
    /// terminator.
    /// </summary>
    public PacketWriter Str16(string v)
    {
        byte[] d = Text.GetBytes(v ?? "");
        return U16((ushort)d.Length).Bytes(d);
    }

    public PacketWriter Str32(string v)
    {
        byte[] d = Text.GetBytes(v ?? "");
        return U32((uint)d.Length).Bytes(d);
    }

    /// <summary>
    /// Returns a copy, so the writer can keep appending afterwards without changing arrays already
    /// handed out.
    /// </summary>
    public byte[] ToArray() => _ms.ToArray();
}

public sealed class PacketReader(byte[] data)
{
    private int _pos;
    private static Encoding Text => WelleDex.Aurora.Text.Windows1252;

    public bool AtEnd => _pos >= data.Length;

    /// <summary>
    /// Every read funnels through here, so any field that would run past the end throws rather than
    /// returning partial data, and the cursor stays where it was.
    /// </summary>
    private ReadOnlySpan<byte> Take(int n)
    {
        if (_pos + n > data.Length) throw new NwnWireException($"packet truncated at {_pos}");
        Span<byte> s = data.AsSpan(_pos, n);
        _pos += n;
        return s;
    }

    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public byte[] Bytes8() => Take(U8()).ToArray();
    /// <summary>
    /// NUL characters are trimmed from both ends, so zero-padded fixed fields and empty strings
    /// both come back without padding.
    /// </summary>
    public string Str8() => Text.GetString(Take(U8())).Trim('\0');
    public string Str16() => Text.GetString(Take(U16())).Trim('\0');
    public string Str32() => Text.GetString(Take((int)U32())).Trim('\0');
}

/// <summary>Captures one connection as gzipped jsonl, one datagram per
/// row, "c2s" being client to server and "s2c" server to client.</summary>
public static class NwnRecording
{
    /// <summary>A sink to hand to a connection: appends one row per
    /// datagram, elapsed time from <paramref name="clock"/>.</summary>
    public static Action<bool, byte[]> Writer(string path, System.Diagnostics.Stopwatch clock)
    {
        // The parent directory is created first so that File.Create in the sink does not fail on a
        // new path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var sink = new Sink(path, clock);
        return sink.Write;
    }

    public static IEnumerable<(bool Sent, long Ms, byte[] Frame)> Read(string path)
    {
        // The iterator is lazy, so the file stays open until enumeration finishes or the
        // enumerator is disposed.
        using var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress));
        while (reader.ReadLine() is { } line)
        {
            JsonElement row = JsonDocument.Parse(line).RootElement;
            // A row is counted as sent only when dir is exactly "c2s"; any other value is treated
            // as server to client.
            yield return (row.GetProperty("dir").GetString() == "c2s",
                row.GetProperty("ms").GetInt64(), Convert.FromHexString(row.GetProperty("hex").GetString()!));
        }
    }

    private sealed class Sink : IDisposable
    {
        private readonly System.Diagnostics.Stopwatch _clock;
        private readonly StreamWriter _w;
        public Sink(string path, System.Diagnostics.Stopwatch clock)
        {
            _clock = clock;
            _w = new StreamWriter(new GZipStream(File.Create(path), CompressionLevel.SmallestSize));
        }
        public void Write(bool sent, byte[] frame)
        {
            // Locking on the writer lets sends and receives on different threads share one sink
            // without interleaving partial rows.
            lock (_w)
            {
                _w.WriteLine(JsonSerializer.Serialize(new { dir = sent ? "c2s" : "s2c", ms = _clock.ElapsedMilliseconds, hex = Convert.ToHexString(frame) }));
                // Flushing after every row pushes it through the gzip stream toward the file
                // instead of leaving it in the writer's buffer.
                _w.Flush();
            }
        }
        public void Dispose()
        {
            lock (_w) _w.Dispose();
        }
    }
}
