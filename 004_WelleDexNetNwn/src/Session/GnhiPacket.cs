namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Both ways: the WebSocket layer's hello, sent first by the client and answered in kind by the
/// server.
/// </summary>
/// <remarks>
/// Layout: <c>u32(ProtocolVersion) u32(Caps)</c>.
/// </remarks>
/// <param name="ProtocolVersion">The layer's protocol version; this client speaks 1.</param>
/// <param name="Caps">Capability bits; this client asks for none.</param>
public sealed record GnhiPacket(uint ProtocolVersion, uint Caps) : NwnPacket
{
    public override string Head => "GNHI";

    protected override void WriteBody(PacketWriter w) => w.U32(ProtocolVersion).U32(Caps);

    internal static GnhiPacket Read(PacketReader r) => new(r.U32(), r.U32());
}
