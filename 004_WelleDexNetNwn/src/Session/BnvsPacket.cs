namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Client → server: the authentication answer.
/// </summary>
/// <remarks>
/// Layout: <c>u8(first)</c> where <c>first</c> is ASCII <c>'P'</c> (0x50) if a game password
/// response is present, else <c>'V'</c> (0x56); <c>u8(hasCdKeyResponse)</c>, then
/// <c>u8len CdKeyResponse</c> when present, <c>u8len MasterPasswordResponse</c>, then
/// <c>u8len GamePasswordResponse</c> (only when the first byte is <c>'P'</c>).
/// </remarks>
/// <param name="CdKeyResponse">The CD-key response (possibly empty).</param>
/// <param name="MasterPasswordResponse">The master-password response (possibly empty).</param>
/// <param name="GamePasswordResponse">The game-password response (possibly empty).</param>
public sealed record BnvsPacket(byte[] CdKeyResponse, byte[] MasterPasswordResponse, byte[] GamePasswordResponse) : NwnPacket
{
    public override string Head => "BNVS";

    protected override void WriteBody(PacketWriter w)
    {
        // Presence is signalled by a nonzero length, so an empty game-password response sends 'V'
        // and is the same as none.
        w.U8(GamePasswordResponse.Length != 0 ? (byte)'P' : (byte)'V')
            .U8(CdKeyResponse.Length != 0 ? (byte)1 : (byte)0);
        // An empty CD-key response writes flag 0 and no length byte.
        if (CdKeyResponse.Length != 0) w.Bytes8(CdKeyResponse);
        w.Bytes8(MasterPasswordResponse);
        if (GamePasswordResponse.Length != 0) w.Bytes8(GamePasswordResponse);
    }

    internal static BnvsPacket Read(PacketReader r)
    {
        // Any first byte other than 'P' means no game-password response follows.
        var hasPassword = r.U8() == 'P';
        // Only flag value 1 means a CD-key response follows.
        var cdKey = r.U8() == 1 ? r.Bytes8() : [];
        var master = r.Bytes8();
        return new BnvsPacket(cdKey, master, hasPassword ? r.Bytes8() : []);
    }
}
