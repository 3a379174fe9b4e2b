namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Game → master: listening port for server auto-detection.
/// </summary>
/// <remarks>
/// Layout: <c>U16(port)</c>.
/// </remarks>
/// <param name="Port">The game's listen port.</param>
public sealed record BndsPacket(ushort Port = 5121) : NwnPacket
{
    public override string Head => "BNDS";
    /// <summary>
    /// The body is only the port, which defaults to 5121.
    /// </summary>
    protected override void WriteBody(PacketWriter w) => w.U16(Port);
}
