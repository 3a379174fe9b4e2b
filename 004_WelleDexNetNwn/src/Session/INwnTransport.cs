using System;

namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// Framed byte transport carrying protocol packets.
/// </summary>
public interface INwnTransport : IDisposable
{
    /// <summary> False once closed or if never connected. </summary>
    bool IsOpen { get; }

    /// <summary> Reason the transport was closed, if any. </summary>
    string? CloseReason { get; }

    /// <summary>
    /// Takes one whole frame per call, in keeping with the framed contract. TryReceive likewise
    /// yields whole frames.
    /// </summary>
    void Send(byte[] frame);

    /// <summary> Returns false if no frame is waiting. </summary>
    bool TryReceive(out byte[] frame);

    void Close(string reason);
}
