using System.Text;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// One login packet: four ASCII head bytes ("BNCS", "GNHI" …), then a little-endian body.
/// </summary>
public abstract record NwnPacket
{
    /// <summary>The four-letter head that names the packet on the wire.</summary>
    public abstract string Head { get; }

    protected abstract void WriteBody(PacketWriter w);

    /// <summary>The whole frame: head, then body.</summary>
    public byte[] ToBytes()
    {
        var w = new PacketWriter();
        w.Bytes(Encoding.ASCII.GetBytes(Head));
        WriteBody(w);
        return w.ToArray();
    }

    /// <summary>
    /// Reads a frame by its head. A frame shorter than a head, or a body that runs short, throws
    /// <see cref="NwnWireException"/>; a head this client does not know gives null.
    /// </summary>
    public static NwnPacket? Parse(byte[] frame)
    {
        if (frame.Length < 4)
            throw new NwnWireException($"login packet of {frame.Length} bytes has no head");
        var r = new PacketReader(frame[4..]);
        return Encoding.ASCII.GetString(frame, 0, 4) switch
        {
            "GNHI" => GnhiPacket.Read(r),
            "BNES" => BnesPacket.Read(r),
            "BNER" => BnerPacket.Read(r),
            "BNXI" => BnxiPacket.Read(r),
            "BNXR" => BnxrPacket.Read(r),
            "BNDS" => new BndsPacket(r.U16()),
            "BNDR" => BndrPacket.Read(r),
            "BNCS" => BncsPacket.Read(r),
            "BNCR" => BncrPacket.Read(r),
            "BNVS" => BnvsPacket.Read(r),
            "BNVR" => BnvrPacket.Read(r),
            "BNLM" => new BnlmPacket(r.U16(), r.U8(), r.U32()),
            "BNLR" => new BnlrPacket(r.U16(), r.U8(), r.U32()),
            _ => null,
        };
    }
}
