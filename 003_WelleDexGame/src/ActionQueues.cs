/*
 * Runs each object's queue of game actions. Each tick the head action is stepped, and it is
 * removed once it reports Done or Failed; the next action then gets a zero-time step in the same
 * tick. Player orders replace a leading attack. Dead creatures and broken doors have their queues
 * cleared.
 */
using System.Numerics;

namespace WelleDex.Game;

using Areas;
using Combat;
using Objects;

public static class ActionQueues
{
    public static void EnqueuePlayerTask(World world, Creature player, GameAction action)
    {
        if (!Accepts(player)) return;
        // A leading attack is cancelled and dropped so the new order can run sooner; any other
        // queued actions stay ahead of it.
        if (player.Actions.FirstOrDefault() is AttackAction attack)
        {
            attack.Cancel(world, player);
            player.Actions.Remove(attack);
        }
        player.Actions.Add(action);
    }

    public static void Step(World world, GameObject o, float dt)
    {
        var queue = o.Actions;
        if (queue.Count == 0) return;
        if (o is Creature { IsDead: true } or Door { Broken: true })
        {
            Clear(world, o);
            return;
        }

        // A zero-time failure must not spin the world.
        for (int guard = 0; guard < 256 && queue.Count > 0; guard++)
        {
            GameAction a = queue[0];
            var status = a.Step(world, o, dt);
            if (status == ActionStatus.InProgress) return;
            // The head is removed only if it is still the action just stepped, because an action
            // such as MoveAction may already have removed itself on failure.
            if (queue.Count > 0 && ReferenceEquals(queue[0], a)) queue.RemoveAt(0);
            dt = 0; // A Done or Failed action's time is spent.
        }
    }

    public static bool Accepts(GameObject o) => o.Commandable && o is not Module and not Area
        && o is not (Creature { IsDead: true } or Door { Broken: true });

    public static void Clear(World world, GameObject o)
    {
        GameAction? head = o.Actions.FirstOrDefault();
        // If the head asks to survive clearing, it is spared cancellation and re-added as the only
        // entry.
        GameAction? kept = head != null && head.RetainsAfterQueueClear(world, o) ? head : null;
        foreach (GameAction a in o.Actions) if (!ReferenceEquals(a, kept)) a.Cancel(world, o);
        o.Actions.Clear();
        if (kept != null) o.Actions.Add(kept);
    }
}
