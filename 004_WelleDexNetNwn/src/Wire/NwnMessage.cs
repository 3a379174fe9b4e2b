namespace WelleDex.Net.Nwn.Wire;

/// <summary>
/// One game message: its major and minor id, the direction it travels in, and a body that
/// <see cref="Read"/> and <see cref="Write"/> move field by field. As an <see cref="INwnStruct"/>
/// it dumps through <see cref="NwnDump.ToJson"/> like any other decoded struct.
/// </summary>
public abstract class NwnMessage : INwnStruct
{
    /// <summary>The message family; the frame's second byte.</summary>
    public abstract byte Major { get; }

    /// <summary>The message within its family; the frame's third byte.</summary>
    public abstract byte Minor { get; }

    /// <summary>Which side sends it. <see cref="NwnDirection.Both"/> means either may.</summary>
    public abstract NwnDirection Direction { get; }

    /// <summary>Reads the body, in the same field order <see cref="Write"/> writes it.</summary>
    public abstract void Read(NwnReader r);

    public abstract void Write(NwnWriter w);
}
