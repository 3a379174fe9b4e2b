using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Requests;

static class ObjectRadialRequests
{
    /// <summary>The radial's padlock: locks or unlocks a door or placeable in the
    /// player's area; locking is refused when the object is not lockable.</summary>
    [ClientRequest("lock-object")]
    static void Lock(Request request)
    {
        var target = request.World.Get(request.Id("target"));
        // The target must be a lockable door or placeable that is not destroyed and lies in the
        // player's area.
        if (!(target is ILockable lockable && target is Door or Placeable
              && target.Area != null && target.Area == request.Player.Area && !target.IsDestroyed)
            || !ActionQueues.Accepts(request.Player)) return;
        bool locked = request.Bool("locked");
        // Unlock requests skip the Lockable check and are always queued.
        if (locked && !lockable.Lock.Lockable) return;
        ActionQueues.EnqueuePlayerTask(request.World, request.Player,
            locked ? new LockAction { Target = target.Id }
                   : new UnlockAction { Target = target.Id });
    }
}
