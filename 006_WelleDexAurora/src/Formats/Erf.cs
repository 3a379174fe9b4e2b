using System.Buffers.Binary;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>One resource to pack: its resref, resource type and bytes.</summary>
public sealed record ErfEntry(string ResRef, ushort Type, byte[] Data);

/// <summary>
/// Writes an ERF package (ERF/MOD/HAK/SAV), the form <see cref="Resources.ErfSource"/> reads: a
/// 160-byte header, the localized description strings, the key list, the resource list, then each
/// resource's bytes in entry order. V1.0 keeps resrefs of up to 16 characters; a longer one makes
/// the package V1.1, whose resrefs hold 32.
/// </summary>
public static class Erf
{
    private const int HeaderSize = 160;

    /// <summary>Packs <paramref name="entries"/> in the order given. <paramref name="fileType"/> is
    /// the 4-character signature, e.g. "ERF ", "MOD " or "HAK ". <paramref name="description"/>
    /// maps language ids to the package's description. The build date defaults to today.</summary>
    public static byte[] Write(IEnumerable<ErfEntry> entries, string fileType, uint descStrRef = 0xFFFFFFFF,
        IReadOnlyDictionary<int, string>? description = null, DateTime? buildDate = null)
    {
        var list = entries.ToList();
        var longest = list.Count == 0 ? 0 : list.Max(e => e.ResRef.Length);
        if (longest > 32) throw new ArgumentException("A resref is longer than 32 characters.", nameof(entries));
        var resRefSize = longest > 16 ? 32 : 16;
        var keySize = resRefSize + 8;

        var strings = (description ?? new Dictionary<int, string>())
            .Select(kv => (Language: kv.Key, Text: Bin.Text.GetBytes(kv.Value))).ToList();
        var stringsSize = strings.Sum(s => 8 + s.Text.Length);
        var keyList = HeaderSize + stringsSize;
        var resList = keyList + list.Count * keySize;
        var data = resList + list.Count * 8;
        var total = data + list.Sum(e => (long)e.Data.Length);
        if (total > uint.MaxValue) throw new ArgumentException("The package would be larger than 4 GB.", nameof(entries));

        var b = new byte[total];
        Encoding.ASCII.GetBytes(fileType.PadRight(4).AsSpan(0, 4), b.AsSpan(0, 4));
        Encoding.ASCII.GetBytes(resRefSize == 16 ? "V1.0" : "V1.1", b.AsSpan(4, 4));
        var date = buildDate ?? DateTime.UtcNow;
        Le32(b, 8, (uint)strings.Count);
        Le32(b, 12, (uint)stringsSize);
        Le32(b, 16, (uint)list.Count);
        Le32(b, 20, HeaderSize);
        Le32(b, 24, (uint)keyList);
        Le32(b, 28, (uint)resList);
        // The build year counts from 1900 and the day from January 1st, which is day 0.
        Le32(b, 32, (uint)(date.Year - 1900));
        Le32(b, 36, (uint)(date.DayOfYear - 1));
        Le32(b, 40, descStrRef);

        var at = HeaderSize;
        foreach (var (language, text) in strings)
        {
            Le32(b, at, (uint)language);
            Le32(b, at + 4, (uint)text.Length);
            text.CopyTo(b, at + 8);
            at += 8 + text.Length;
        }

        long offset = data;
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            var key = keyList + i * keySize;
            Bin.Text.GetBytes(entry.ResRef, b.AsSpan(key, resRefSize));
            Le32(b, key + resRefSize, (uint)i);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(key + resRefSize + 4), entry.Type);
            Le32(b, resList + i * 8, (uint)offset);
            Le32(b, resList + i * 8 + 4, (uint)entry.Data.Length);
            entry.Data.CopyTo(b, offset);
            offset += entry.Data.Length;
        }
        return b;
    }

    private static void Le32(byte[] b, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), value);
}
