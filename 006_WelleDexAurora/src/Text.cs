using System.Text;

namespace WelleDex.Aurora;

/// <summary>
/// Public access to the game's text encoding. <see cref="Bin"/> itself stays internal; this is
/// the one surface callers need it through.
/// </summary>
public static class Text {
    /// <summary>NWN's string tables are Windows-1252 single-byte text.</summary>
    public static Encoding Windows1252 => Bin.Text;
}
