using System.Buffers.Binary;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WelleDex.Aurora.Resources;

// Reads the game's chitin.key and the BIF archives it indexes directly.
public sealed class KeyBifSource : IResourceSource
{
    public string Description { get; }
    private readonly Dictionary<ResKey, uint> _entries = new();
    private readonly Dictionary<int, Bif> _bifs = new();
    private readonly string[] _bifPaths;
    private readonly object _lock = new();

    public KeyBifSource(string keyPath, string gameRoot)
    {
        Description = keyPath;
        var key = File.ReadAllBytes(keyPath);
        if (key.Length < 24 || Encoding.ASCII.GetString(key, 0, 4) != "KEY ")
            throw new InvalidDataException("Not a KEY file: " + keyPath);
        // Counts and offsets are read as unsigned and held in long, so the range check below
        // cannot overflow and every later int cast stays inside the buffer.
        long bifCount = Le32(key, 8), keyCount = Le32(key, 12);
        long fileTable = Le32(key, 16), keyTable = Le32(key, 20);
        if (fileTable + bifCount * 12 > key.Length || keyTable + keyCount * 22 > key.Length)
            throw new InvalidDataException("KEY tables out of range: " + keyPath);

        _bifPaths = new string[bifCount];
        for (int i = 0; i < bifCount; i++)
        {
            int o = (int)(fileTable + i * 12);
            int offset = (int)Le32(key, o + 4);
            int len = BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(o + 8));
            var rel = Bin.FixedString(key, offset, len).Replace('\\', '/');
            // A BIF that cannot be placed under the game root maps to no file, so its
            // resources read as absent.
            _bifPaths[i] = GamePaths.Contained(gameRoot, rel) ?? "";
        }
        for (int i = 0; i < keyCount; i++)
        {
            int o = (int)(keyTable + i * 22);
            // When a name and type repeat, the later row replaces the earlier one.
            var name = Bin.FixedString(key, o, 16);
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(o + 16));
            uint resId = Le32(key, o + 18);
            // BIF index = high 12 bits; resource index within BIF = low 20 bits.
            _entries[ResKey.Of(name, type)] = resId;
        }
    }

    public bool Contains(ResKey key) => _entries.ContainsKey(key);

    public byte[]? Read(ResKey key)
    {
        if (!_entries.TryGetValue(key, out uint resId)) return null;
        // Example: resId 0x00300005 reads entry 5 of BIF 3. The shift leaves 0 to 4095, so the
        // index is never negative.
        var bif = GetBif((int)(resId >> 20));
        if (bif is null || !bif.Table.TryGetValue((int)(resId & 0xFFFFF), out var vr)) return null;
        // A length above int.MaxValue casts negative. That, or a span past the end of the BIF,
        // yields null rather than a short or failing read.
        if (vr.Length < 0 || vr.Off + vr.Length > bif.Length) return null;
        var data = new byte[vr.Length];
        RandomAccess.Read(bif.Handle, data, vr.Off);
        return data;
    }

    public IEnumerable<ResKey> Keys => _entries.Keys;

    private sealed class Bif
    {
        public required SafeFileHandle Handle;
        public required Dictionary<int, (long Off, int Length)> Table;
        public required long Length;
    }

    // Each BIF's handle is opened once, under the lock, and left open. The shared handle
    // only ever does offset Reads, which are independent per call.
    private Bif? GetBif(int index)
    {
        lock (_lock)
        {
            if (_bifs.TryGetValue(index, out var b)) return b;
            // A missing BIF is not cached, so each later Read looks for the file again.
            if (index >= _bifPaths.Length || !File.Exists(_bifPaths[index])) return null;
            var handle = File.OpenHandle(_bifPaths[index], FileMode.Open,
                FileAccess.Read, FileShare.Read, FileOptions.None, 0);
            Span<byte> hdr = stackalloc byte[20];
            RandomAccess.Read(handle, hdr, 0);
            long length = RandomAccess.GetLength(handle);
            int count = (int)Le32(hdr, 8);
            long offset = Le32(hdr, 16);
            // Each entry is a 16-byte (ResID + offset + length) table row; a corrupt/mismatched
            // BIF claiming more rows than the file holds is treated as empty.
            if (count < 0 || offset + (long)count * 16 > length) count = 0;
            var tables = new byte[(int)(count * 16L)];
            RandomAccess.Read(handle, tables, offset);
            var dict = new Dictionary<int, (long, int)>(count);
            for (int i = 0; i < count; i++)
            {
                int o = i * 16;
                // Rows are keyed by the same low 20 bits that Read masks out, and a repeated index
                // keeps the last row.
                dict[(int)Le32(tables, o + 0) & 0xFFFFF] =
                    (Le32(tables, o + 4), (int)Le32(tables, o + 8));
            }
            var bif = new Bif { Handle = handle, Table = dict, Length = length };
            _bifs[index] = bif;
            return bif;
        }
    }

    private static uint Le32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
}
