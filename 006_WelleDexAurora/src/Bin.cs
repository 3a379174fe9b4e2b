using System.Text;

namespace WelleDex.Aurora;

/// <summary>
/// Little-endian binary-read helpers and the game's text encoding.
/// </summary>
internal static class Bin {
    // Win-1252 is outside the .NET default set, and NWN's string tables are single-byte.
    public static readonly Encoding Text = CreateText();

    private static Encoding CreateText() {
        // The code-page provider must be registered before GetEncoding(1252), which otherwise
        // throws on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// A fixed-width, NUL-padded ASCII name. The column is rarely fully occupied: parsing to
    /// the full <paramref name="size"/> captures the trailing bytes left behind by an earlier,
    /// longer name, which then match nothing.
    /// </summary>
    public static string FixedString(ReadOnlySpan<byte> buf, int offset, int size) {
        // An offset outside the buffer gives an empty name instead of throwing.
        if (offset < 0 || offset >= buf.Length) return "";
        // A field running past the buffer end is cut short at the end rather than throwing.
        var field = buf.Slice(offset, Math.Min(size, buf.Length - offset));
        var nul = field.IndexOf((byte)0);
        if (nul >= 0) field = field[..nul];
        return Text.GetString(field);
    }
}
