/*
 * Finds the chain of door and trigger objects to pass through to get from one area to another.
 * Plan runs depth-limited searches with a rising limit, so the first route found uses the fewest
 * transitions. Search walks exits depth-first, and Exits lists, for one area, the live doors and
 * triggers whose resolved target lies in a different area.
 */
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

public static class AreaRoutes
{
    /// <summary>
    /// Longest route Plan will try, counted in transitions.
    /// </summary>
    public const int MaxTransitions = 9;

    public static List<GameObject>? Plan(World world, Area from, Vector3 position, Area to)
    {
        // The same area needs no transition, so the result is an empty list, distinct from null,
        // which means no route within the limit.
        if (from == to)
            return [];

        for (var depth = 1; depth <= MaxTransitions; depth++)
        {
            var seen = new HashSet<Area> { from };
            var route = new List<GameObject>();
            if (Search(world, from, to, depth, seen, route))
                return route;
        }
        return null;
    }

    private static bool Search(World world, Area area, Area to, int remaining, HashSet<Area> seen, List<GameObject> route)
    {
        // Ordering by trigger X makes ties repeatable: with two direct exits to the target, the
        // one with the smaller X is taken.
        var exits = Exits(world, area)
            .OrderBy(e => e.Trigger.Position.X)
            .ToList();

        foreach (var (trigger, destinationArea, _) in exits)
        {
            if (destinationArea != to)
                continue;
            route.Add(trigger);
            return true;
        }

        if (remaining <= 1)
            return false;

        // All unseen destinations are claimed before any is explored, so one branch cannot pass
        // through a sibling area; each is released only after its own branch fails.
        var queued = new List<(GameObject Trigger, Area Area)>();
        foreach (var (trigger, destinationArea, _) in exits)
        {
            // Each area is claimed while it is on the current path, which stops cycles.
            if (!seen.Add(destinationArea))
                continue;
            queued.Add((trigger, destinationArea));
        }

        foreach (var item in queued)
        {
            route.Add(item.Trigger);
            if (Search(world, item.Area, to, remaining - 1, seen, route))
                return true;
            route.RemoveAt(route.Count - 1);
            seen.Remove(item.Area);
        }
        return false;
    }

    public static IEnumerable<(GameObject Trigger, Area Area, Vector3 EntrancePosition)> Exits(World world, Area area)
    {
        foreach (var gameObject in area.Objects)
        {
            if (gameObject.IsDestroyed ||
                (gameObject is not Door and not Trigger))
                continue;
            if (gameObject is Trigger { TriggerType: not 1, TransitionTargetId: 2130706432u })
                continue;
            var target = TransitionService.ResolveTarget(world, gameObject);
            // Unresolved targets and targets back into the same area are dropped, so a route never
            // stays in place.
            if (target?.Area is not { } destinationArea || destinationArea == area)
                continue;
            yield return (gameObject, destinationArea, target.Position);
        }
    }
}
