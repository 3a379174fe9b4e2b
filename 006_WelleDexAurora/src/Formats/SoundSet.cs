/*
 * Reads an SSF V1.0 sound set. The header gives the entry count at offset 8 and the table offset
 * at offset 12. The table holds one 32-bit offset per slot, and each offset points at a 16-byte
 * sound name followed by a 32-bit string reference. Get returns an empty entry with uint.MaxValue
 * for any slot outside the table.
 */
using System.Buffers.Binary;
using System.IO;
using WelleDex.Content;

namespace WelleDex.Aurora.Formats;

public sealed class SoundSet
{
    public IReadOnlyList<Entry> Entries { get; }

    public readonly record struct Entry(
        string Sound,
        uint StringRef
    );

    private SoundSet(Entry[] entries) => Entries = entries;

    public Entry Get(int slot) => slot >= 0 && slot < Entries.Count ? Entries[slot] : new Entry("", uint.MaxValue);

    public static SoundSet Read(byte[] data)
    {
        if (data.Length < 40 || !data.AsSpan(0, 8).SequenceEqual("SSF V1.0"u8))
            throw new InvalidDataException("Invalid SSF V1.0 header.");

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        uint tableOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        // The count check guarantees that count four-byte offsets fit between tableOffset and the
        // end of the data.
        if (tableOffset < 40 || tableOffset > data.Length || count > (data.Length - tableOffset) / 4)
            throw new InvalidDataException("Invalid SSF entry table.");

        var entries = new Entry[checked((int)count)];

        for (int slot = 0; slot < entries.Length; slot++)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)tableOffset + slot * 4));
            // Each entry needs 20 bytes: 16 for the name and 4 for the string reference.
            if (offset > data.Length || data.Length - offset < 20)
                throw new InvalidDataException("Invalid SSF data offset.");

            entries[slot] = new Entry(Bin.FixedString(data, (int)offset, 16), BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)offset + 16)));
        }

        return new SoundSet(entries);
    }
}
