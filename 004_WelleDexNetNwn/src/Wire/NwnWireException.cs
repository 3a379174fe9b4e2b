namespace WelleDex.Net.Nwn.Wire;

/// <summary>A frame, packet or message body that does not decode or encode: truncated, a wrong
/// type byte, an unknown variant tag, a value that does not fit its field.</summary>
public sealed class NwnWireException(string message) : Exception(message);
