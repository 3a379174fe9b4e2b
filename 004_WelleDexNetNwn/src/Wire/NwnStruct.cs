namespace WelleDex.Net.Nwn.Wire;

/// <summary>
/// Value written to / read from part of a packet payload.
/// </summary>
public interface INwnStruct
{
    /// <summary>
    /// Read and Write must visit fields in the same order, or every later field misaligns.
    /// </summary>
    void Read(NwnReader r);
    void Write(NwnWriter w);
}

/// <summary>
/// Both is the zero value and the default.
/// </summary>
public enum NwnDirection : byte { Both, ClientToServer, ServerToClient }
