/*
 * Encodes and decodes the BNXI packet: a leading 16-bit value, then the player name, two keys,
 * language, connection type, platform and four build strings, each string with an 8-bit length.
 * Read must consume fields in exactly the order WriteBody emits them.
 */
namespace WelleDex.Net.Nwn.Session;

/// <summary>Client login announce.</summary>
public sealed record BnxiPacket(
    string PlayerName, string PublicKey, string LegacyPublicKey,
    byte Language, NwnConnectionType ConnectionType, byte Platform,
    string BuildNumber, string BuildRevision, string BuildPostfix, string BuildGitCommit)
    : NwnPacket
{
    public override string Head => "BNXI";

    protected override void WriteBody(PacketWriter w)
        => w.U16(5121)
            .Str8(PlayerName).Str8(PublicKey).Str8(LegacyPublicKey)
            .U8(Language).U8((byte)ConnectionType).U8(Platform)
            .Str8(BuildNumber).Str8(BuildRevision).Str8(BuildPostfix).Str8(BuildGitCommit);

    internal static BnxiPacket Read(PacketReader r)
    {
        // The leading 16-bit value is read and discarded without a check, so any value parses,
        // while WriteBody always emits 5121.
        r.U16(); // file version
        return new BnxiPacket(
            r.Str8(), r.Str8(), r.Str8(),
            r.U8(), (NwnConnectionType)r.U8(), r.U8(),
            r.Str8(), r.Str8(), r.Str8(), r.Str8());
    }
}
