namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Server → client: the answer to <see cref="BnesPacket"/>, naming the session.
/// </summary>
/// <remarks>
/// Layout: <c>U16(Port) u8(EnumerateType) u8len.String SessionName</c>.
/// </remarks>
/// <param name="Port">The port the request named, echoed.</param>
/// <param name="EnumerateType">The enumerate type the request named, echoed.</param>
/// <param name="SessionName">The server's session name.</param>
public sealed record BnerPacket(ushort Port, byte EnumerateType, string SessionName) : NwnPacket
{
    public override string Head => "BNER";

    protected override void WriteBody(PacketWriter w) => w.U16(Port).U8(EnumerateType).Str8(SessionName);

    internal static BnerPacket Read(PacketReader r) => new(r.U16(), r.U8(), r.Str8());
}
