using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

/// <summary>
/// The client-initiated half of cutscene-abort. The client sends this when the
/// player aborts a cutscene; the server records the canceller and fires
/// Mod_OnCutsnAbort. Callers cannot name another object through this verb.
/// </summary>
internal static class CutsceneRequests
{
    [ClientRequest("cutscene-abort")]
    private static void Abort(Request r)
    {
        // Only a live PC that is actually in a cutscene may abort it.
        if (!r.Player.IsPC || r.Player.IsDestroyed || !r.Player.InCutscene) return;
        // Set before the event runs, so Mod_OnCutsnAbort scripts can read it. The payload is
        // ignored, so the canceller is always the sender.
        r.World.Module.LastCutsceneCanceller = r.Player.Id;
        r.World.RunEvent(r.World.Module, "Mod_OnCutsnAbort",
            new EventContext().Set("CutsceneCanceller", r.Player.Id));
    }
}
