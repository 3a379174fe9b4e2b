using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Camera attachment state outside the Godot node: the requested target and
/// its clear-view latch, reported once the target can be followed.
/// </summary>
public sealed class CameraAttachment
{
    /// <summary>The object instance to follow, or 0 for no attachment.</summary>
    public uint Target { get; private set; }

    /// <summary>Whether following is withheld until a straight line to the
    /// target is clear.</summary>
    public bool ClearView { get; private set; }

    /// <summary>Whether the target has been reported since the request
    /// started.</summary>
    private bool _reached;

    /// <summary>Point the camera at a new target.  The player itself or an
    /// invalid instance detach it.</summary>
    public void Request(uint target, uint player, uint invalid, bool clearView)
    {
        // A new request re-arms the clear-view latch, even when it names the same target as
        // before.
        Target = target == player || target == invalid ? 0u : target;
        ClearView = clearView;
        _reached = false;
    }

    /// <summary>Drop the attachment without a new request.</summary>
    public void Reset()
    {
        Target = 0;
        ClearView = false;
        _reached = false;
    }

    /// <summary>Reports the target when a follow is due: there is a target, it is
    /// not already followed and <paramref name="shown"/> says it can be followed
    /// now.  LatchReached is true the first time a clear-view request is
    /// reported.</summary>
    public (uint Target, bool LatchReached)? Due(Func<uint, bool> shown, uint following)
    {
        // Nothing is reported while the camera already follows the target, so polling every frame
        // does not report it again.
        if (Target == 0 || following == Target || !shown(Target)) return null;
        bool latch = ClearView && !_reached;
        // This is set on every report, so only the first report after a request can carry the
        // latch.
        _reached = true;
        return (Target, latch);
    }
}
