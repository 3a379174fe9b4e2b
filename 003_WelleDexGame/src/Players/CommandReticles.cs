/*
 * Keeps one pending command per player creature, recorded by Track, and on each Flush tells that
 * player's client where to draw its reticle or to clear it. Flush clears and drops an order when
 * the player disconnects, dies, changes area, no longer has the action queued, or has a move point
 * with no ground, or when an attack's victim is gone, elsewhere or dead. Otherwise it resends only
 * after the point shifts.
 */
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Players;

/// Shows each player where their command will act — on the target for an
/// attack, the destination for a move — and clears it once the action is done,
/// transferred to another area, or aimed at something dead.
public sealed class CommandReticles
{
    /// <summary>
    /// Default target meaning none; a move whose TargetObject equals it is checked against the
    /// walkmesh as a bare point.
    /// </summary>
    private const uint InvalidObject = 0x7F000000;

    private readonly World _world;
    private readonly Dictionary<uint, Order> _orders;

    public CommandReticles(World world)
    {
        _world = world;
        _orders = new Dictionary<uint, Order>();
    }

    /// <summary>
    /// A later call for the same creature replaces its earlier order; creatures outside any area
    /// are ignored.
    /// </summary>
    public void Track(Creature pc, GameAction action, Vector3 position, uint target = InvalidObject)
    {
        if (pc.Area == null)
            return;
        _orders[pc.Id] = new Order(pc, pc.Area, action, target, position);
    }

    public void Flush()
    {
        // Iterates a copy because orders are removed inside the loop.
        foreach (var (id, order) in _orders.ToArray())
        {
            var pc = order.Player;
            var attack = order.Action is AttackAction;
            var victim = attack ? _world.Get(order.Target) : null;
            var unreachableDestination = order.Action is MoveAction move
                && move.TargetObject == InvalidObject
                && !order.Area.Walkmesh.GroundHeight(
                    order.Position.X,
                    order.Position.Y,
                    order.Position.Z).HasValue;
            if (pc.Player?.Connection.IsConnected != true || pc.IsDestroyed || pc.IsDead ||
                pc.Area != order.Area || unreachableDestination || !pc.Actions.Contains(order.Action) ||
                attack && (victim == null || victim.IsDestroyed || victim.Area != pc.Area ||
                    HitPoints.IsDead(victim)))
            {
                _world.Output?.Notify("command-reticle", pc, new { kind = "clear" }, pc);
                _orders.Remove(id);
                continue;
            }

            var moveTarget = order.Action as MoveAction;
            // A move's planned destination, when set, overrides the recorded position, so the
            // reticle follows path planning.
            var position = moveTarget?.PlannedDestination ?? order.Position;
            // Skips resending unless the point moved at least 0.1 units: a 0.05 shift gives
            // 0.0025, below 0.01.
            if (order.Sent && Vector3.DistanceSquared(position,
                    order.SentAt) < 0.01f)
                continue;
            _world.Output?.Notify("command-reticle", pc, new
            {
                kind = attack ? "attack" : "move", target = order.Target, x = position.X, y = position.Y, z = position.Z
            }, pc);
            order.Sent = true;
            order.SentAt = position;
        }
    }

    private sealed record Order(Creature Player, Areas.Area Area, GameAction Action, uint Target, Vector3 Position)
    {
        public bool Sent;
        public Vector3 SentAt;
    }
}
