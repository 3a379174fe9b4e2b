using Vector2 = System.Numerics.Vector2;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Inventory;

/// <summary>
/// The client notice for a get-low face that ends on the ground: picking up, laying
/// down, the gold drop. It is sent once, and once more if a reaching action is found to
/// follow the current one; cancelling sends a closing notice.
/// </summary>
public sealed class GroundReachNotice
{
    bool _sent;
    bool _chained;

    /// <param name="target">The object the face is aimed at, or the invalid object.</param>
    public void Update(World world, Creature creature, uint target, float remaining)
    {
        var chained = FollowedByReach(world, creature);
        // After the first notice, a second is sent only when a following reach first shows up;
        // after that nothing more is sent. Sequence: unchained sent, then chained sent, then
        // silent.
        if (_sent && (_chained || !chained))
        {
            return;
        }

        _sent = true;
        _chained = chained;
        world.Output?.Notify(
            "object-use", creature,
            new { Target = target, Animation = "getlow", Duration = Math.Max(0f, remaining), Chain = chained });
    }

    /// <summary>Ends the face when the action ends, if a notice was sent.</summary>
    public void Cancel(World world, GameObject owner)
    {
        if (!_sent || owner is not Creature creature)
        {
            return;
        }

        // Reset so a later Update sends afresh; _chained keeps its value.
        _sent = false;
        world.Output?.Notify("object-use",
            creature,
            new { Target = GameObject.InvalidId, Animation = "getlow", Duration = 0f, Chain = false, Cancelled = true });
    }

    /// <summary>
    /// Whether the first of the owner's actions after the current one, skipping any
    /// DoCommandAction, is a ground reach that lands where the owner stands.
    /// </summary>
    public static bool FollowedByReach(World world, GameObject owner)
    {
        var actions = owner.Actions;
        // Index 0 is the current action.
        for (var i = 1; i < actions.Count; i++)
        {
            if (actions[i] is DoCommandAction)
            {
                continue;
            }

            // Only the first action that is not a DoCommandAction decides the answer.
            return actions[i] is IGroundReach behind && behind.ReachesWhereItStands(world, owner);
        }

        return false;
    }

    /// <summary>
    /// A null destination is always near. Distance ignores height. A destination in another area,
    /// or an owner with no area, is never near.
    /// </summary>
    internal static bool Near(GameObject owner, Location? destination) =>
        destination is not { } at ||
        at.Area == owner.Area?.Id &&
        Vector2.Distance(new(at.Position.X, at.Position.Y),
                         new(owner.Position.X, owner.Position.Y)) <= 1.001f;
}
