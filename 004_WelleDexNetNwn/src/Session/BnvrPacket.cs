/*
 * Encodes the server's answer to a version check as a marker byte followed by either a rejection
 * code or an app id and three version numbers; the other two records write port, message number
 * and session id in that order.
 */
namespace WelleDex.Net.Nwn.Session;

public sealed record BnvrPacket(bool Accepted, NwnAuthResult Rejection, uint AppId,
    uint Build, uint Patch, uint Postfix) : NwnPacket
{
    public override string Head => "BNVR";
    protected override void WriteBody(PacketWriter w)
    {
        if (!Accepted) w.U8((byte)'R').U8((byte)Rejection);
        else w.U8((byte)'A').U32(AppId).U32(Build).U32(Patch).U32(Postfix);
    }

    internal static BnvrPacket Read(PacketReader r)
    {
        if (r.U8() == 'R') return new(false, (NwnAuthResult)r.U8(), 0, 0, 0, 0);
        // Any first byte other than 'R' counts as acceptance, and Build, Patch and Postfix are
        // read only while bytes remain, so a body ending after AppId yields 0 for each.
        return new(true, 0, r.U32(), r.AtEnd ? 0u : r.U32(), r.AtEnd ? 0u : r.U32(), r.AtEnd ? 0u : r.U32());
    }
}

public sealed record BnlmPacket(ushort Port, byte MessageNo, uint SessionId) : NwnPacket
{
    public override string Head => "BNLM";
    protected override void WriteBody(PacketWriter w) => w.U16(Port).U8(MessageNo).U32(SessionId);
}

public sealed record BnlrPacket(ushort Port, byte MessageNo, uint SessionId) : NwnPacket
{
    public override string Head => "BNLR";
    protected override void WriteBody(PacketWriter w) => w.U16(Port).U8(MessageNo).U32(SessionId);
}
