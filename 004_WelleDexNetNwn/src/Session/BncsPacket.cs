namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Client → server: "connect me to a game."
/// </summary>
/// <remarks>
/// Layout: <c>U16(5121) u8(ConnectionType) u32(VersionNumber) U16(0xFFFF) u8(Language) u32(AppId)
/// u8len.String PlayerName u8len.String CdKey u8len.String LegacyCdKey u8(Platform)
/// u8len.String Psid I32(PatchRevision) u8len.String GitCommit I32(PatchPostfix)</c>.
/// </remarks>
/// <param name="PlayerName">The player name of the human client.</param>
/// <param name="Language">A language byte.</param>
public sealed record BncsPacket(
    NwnConnectionType ConnectionType,
    uint VersionNumber,
    byte Language,
    uint AppId,
    string PlayerName,
    string CdKey,
    string LegacyCdKey,
    byte Platform,
    string Psid,
    int PatchRevision,
    string GitCommit,
    int PatchPostfix) : NwnPacket
{
    public override string Head => "BNCS";

    /// <summary>
    /// The field order must match Read exactly, and the U16 after VersionNumber is always 0xFFFF.
    /// </summary>
    protected override void WriteBody(PacketWriter w) =>
        w.U16(5121).U8((byte)ConnectionType).U32(VersionNumber).U16(0xFFFF)
            .U8(Language).U32(AppId).Str8(PlayerName).Str8(CdKey).Str8(LegacyCdKey).U8(Platform)
            .Str8(Psid).I32(PatchRevision).Str8(GitCommit).I32(PatchPostfix);

    internal static BncsPacket Read(PacketReader r)
    {
        // Discards the leading port field without checking it.
        r.U16();
        var ct = (NwnConnectionType)r.U8();
        var vn = r.U32();
        // Skips the fixed 0xFFFF field, and any other value is accepted silently.
        r.U16();
        // C# evaluates arguments left to right, so this argument order is the wire order.
        return new BncsPacket(ct, vn, r.U8(), r.U32(), r.Str8(), r.Str8(), r.Str8(), r.U8(), r.Str8(), r.I32(), r.Str8(), r.I32());
    }
}
