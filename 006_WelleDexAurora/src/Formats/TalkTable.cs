using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>
/// A dialog string table with a base and a custom part.
/// References with bit <see cref="CustomFlag"/> (<c>0x0100_0000</c>) index the custom table.
/// </summary>
public sealed class TalkTable
{
    /// <summary>Bit that selects the custom string table.</summary>
    public const uint CustomFlag = 0x100_0000;

    private readonly byte[]? _base;
    private readonly byte[]? _custom;
    private ConcurrentDictionary<uint, string>? _overrides;

    public TalkTable(byte[]? baseTable, byte[]? customTable = null)
    {
        _base = Valid(baseTable) ? baseTable : null;
        _custom = Valid(customTable) ? customTable : null;
    }

    /// <summary>
    /// Only the "TLK" tag and a 20-byte header are checked. A rejected table becomes null, and its
    /// lookups return "".
    /// </summary>
    private static bool Valid(byte[]? b) => b is { Length: >= 20 } && b[0] == 'T' && b[1] == 'L' && b[2] == 'K';

    /// <summary>The text for a string reference, or empty when the reference is absent.</summary>
    public string Get(uint strref)
    {
        // The no-reference value is checked before overrides, so it can never be overridden.
        if (strref == uint.MaxValue) return "";
        // Overrides are keyed by the full reference including the custom bit, and they win over
        // both tables.
        if (_overrides != null && _overrides.TryGetValue(strref, out string? o)) return o;
        return (strref & CustomFlag) != 0
            ? Lookup(_custom, strref & 0xFFFFFF)
            : Lookup(_base, strref);
    }

    /// <summary>Sets a per-reference text override; an empty string restores the table text.</summary>
    public void SetOverride(uint strref, string text)
    {
        // The dictionary is created on first use. Empty text removes the override instead of
        // storing "".
        if (text.Length > 0) (_overrides ??= new())[strref] = text;
        else _overrides?.TryRemove(strref, out _);
    }

    /// <summary>The active per-reference overrides.</summary>
    public IEnumerable<KeyValuePair<uint, string>> Overrides => _overrides ?? (IEnumerable<KeyValuePair<uint, string>>)new ConcurrentDictionary<uint, string>();

    /// <summary>The sound reference for a string reference, or empty when absent.</summary>
    public string Sound(uint strref)
    {
        byte[]? table = (strref & CustomFlag) != 0 ? _custom : _base;
        uint index = strref & 0xFFFFFF;
        if (table == null || !HasEntry(table, index)) return "";

        // Records follow a 20-byte header at 40 bytes each: flags at +0, a 16-byte sound name at
        // +4, text offset at +28 and length at +32. Index 2 starts at byte 100.
        int rec = 20 + (int)index * 40;
        return Bin.FixedString(table, rec + 4, 16);
    }

    private static uint Count(byte[] t) => BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(12));
    private static bool HasEntry(byte[] t, uint index)
        => index < Count(t) && 20UL + index * 40UL + 40UL <= (ulong)t.Length;

    private static string Lookup(byte[]? t, uint index)
    {
        if (t == null || !HasEntry(t, index)) return "";

        int rec = 20 + (int)index * 40;

        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(rec));
        // Bit 0 of the flags marks that text is present. Sound does not check it.
        if ((flags & 1) == 0) return "";

        // The header offset at byte 16 is where string data begins. Entry offsets are relative to
        // it, and the sum is computed in long.
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(16));
        long entryOffset = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(rec + 28));
        long len = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(rec + 32));
        if (offset + entryOffset + len > t.Length) return "";

        return Bin.Text.GetString(t, (int)(offset + entryOffset), (int)len);
    }
}
