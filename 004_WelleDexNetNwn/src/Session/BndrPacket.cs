namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Game → master: a server registers itself for listing.
/// </summary>
/// <remarks>
/// Layout: <c>U16(5121) u32len.String GameDetails u32len.String ModuleDescription</c>
/// <c>u32len.String Build I16(GameType)</c>.
/// </remarks>
/// <param name="GameDetails">Server name and options.</param>
/// <param name="ModuleDescription">Module name and description.</param>
/// <param name="Build">Build string.</param>
/// <param name="GameType">The game type ID.</param>
public sealed record BndrPacket(
    string GameDetails,
    string ModuleDescription,
    string Build,
    short GameType = 0) : NwnPacket
{
    public override string Head => "BNDR";
    /// <summary>
    /// The leading U16 is always 5121, whatever port the server uses, and the field order must
    /// match Read.
    /// </summary>
    protected override void WriteBody(PacketWriter w) =>
        w.U16(5121).Str32(GameDetails).Str32(ModuleDescription).Str32(Build).I16(GameType);

    internal static BndrPacket Read(PacketReader r)
    {
        // Discards the fixed leading U16 without checking its value, so a round trip never carries
        // another port.
        r.U16();
        return new BndrPacket(r.Str32(), r.Str32(), r.Str32(), r.I16());
    }
}
