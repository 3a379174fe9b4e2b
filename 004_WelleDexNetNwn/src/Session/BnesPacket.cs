namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Client → server: "enumerate your session", the first request after the hello.
/// </summary>
/// <remarks>
/// Layout: <c>U16(Port) u8(EnumerateType)</c>.
/// </remarks>
/// <param name="Port">The game port asked about, 5121 by default.</param>
/// <param name="EnumerateType">What to enumerate; 0 asks for the session itself.</param>
public sealed record BnesPacket(ushort Port = 5121, byte EnumerateType = 0) : NwnPacket
{
    public override string Head => "BNES";

    protected override void WriteBody(PacketWriter w) => w.U16(Port).U8(EnumerateType);

    internal static BnesPacket Read(PacketReader r) => new(r.U16(), r.U8());
}
