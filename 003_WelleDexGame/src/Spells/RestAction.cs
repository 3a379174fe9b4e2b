/*
 * Runs a timed rest as a per-tick state machine. The first Step checks CanRest and then either
 * finishes a non-PC's rest at once or, for a PC, records hit points, fires the module rest event,
 * schedules removal of the PC's own magical effects and picks a duration. Later Steps count that
 * duration down and cancel on any hit point loss or, once a second, on a nearby enemy. Stop is the
 * shared exit for finishing, cancelling and Cancel, and sets _ended so that any later Step fails.
 */
using System;
using System.Linq;
using System.Numerics;
using WelleDex.Game.Combat;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Spells;

/// <summary>
/// Sit down and rest.
///
/// Resting is refused in combat, in an area that forbids it, and with an
/// enemy within the ruleset's REST_ENEMY_CHECK_DISTANCE (optionally only one
/// in line of sight). Once started, losing hit points or an enemy coming
/// near (checked every second) interrupts it.
/// The duration is the restduration.2da DURATION for the resting character's
/// level (falling back to 10 + 0.5 x level), unless the NWNX object state
/// holds a restDuration.
/// </summary>
public sealed class RestAction : GameAction
{
    /// <summary>
    /// These values are passed to scripts as RestEventType.
    /// </summary>
    public const int RestStarted = 1;
    public const int RestFinished = 2;
    public const int RestCancelled = 3;

    private const int StrResting = 7952;
    private const int StrDone = 7953;
    private const int StrCancelled = 7957;
    private const int StrEnemies = 66234;
    private const int StrNoRest = 10492;

    /// <summary>Emote played while resting.</summary>
    private const int AnimationSitCross = 7;
    private const int AnimationPause = 0;

    public bool LineOfSightCheck;
    /// <summary>
    /// _started separates the one-time setup of the first Step from the countdown of later Steps,
    /// and _ended turns further Steps and Cancel into no-ops after Stop.
    /// </summary>
    private bool _started;
    private bool _ended;
    /// <summary>
    /// _remaining and _nextCheck are in seconds, and _hp is the last hit point total seen, compared
    /// each step to detect damage.
    /// </summary>
    private float _remaining;
    private float _nextCheck;
    private int _hp;

    public override int ActionType => _ended ? 0xFFFF : 17; // no action once ended, else the rest action

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (owner is not Creature c || c.IsDead || c.Area == null)
            return ActionStatus.Failed;

        if (!_started)
        {
            if (!CanRest(world, c, LineOfSightCheck, out var reason))
            {
                if (c.IsPC)
                    world.Output?.SendMessage(c, reason);
                return ActionStatus.Failed;
            }

            _started = true;
            c.IsResting = true;
            // A non-PC skips the timed rest: ScriptRested fires with RestFinished, the rest rules
            // apply immediately and the action is done in one step.
            if (!c.IsPC)
            {
                _ended = true;
                world.RunEvent(c, "ScriptRested", new EventContext()
                    .Set("Rester", c.Id).Set("RestEventType", RestFinished));
                CreatureRules.Rest(world, c);
                c.IsResting = false;
                return ActionStatus.Done;
            }
            _hp = HitPoints.Current(c);
            _nextCheck = 1f; // "Checked every X seconds."

            world.Output?.SendMessage(c, world.TlkStringOverridden(StrResting));
            ModuleEvent(world, c, RestStarted);
            if (_ended) return ActionStatus.Failed; // the mod script interrupted us

            // Remove every magical effect the rester created, on any object.
            world.After(0d, () =>
            {
                // The deferred work is skipped if the rest already ended or the id no longer
                // resolves to this same creature.
                if (_ended || world.Get<Creature>(c.Id) != c) return;
                var effects = world.System<EffectSystem>();
                int magical = EffectConstants.Of(world).Magical;
                foreach (var o in world.AllObjects.ToArray())
                    effects.RemoveWhere(o, e => e.Creator == c.Id && e.SubType == magical, false);
                CreatureRules.SyncHitPoints(world, c);
                // The baseline is reset after effects are removed, so hit points lost with those
                // effects do not count as damage and cancel the rest.
                _hp = HitPoints.Current(c);
            }, true);

            // The NWNX object state may carry a rest duration (milliseconds)
            // and a rest animation that replace the defaults.
            var camp = world.System<NwnxRegistry>().ObjectState(c.Id);
            // Only a positive int is used: 45000 gives 45 seconds, while zero, a negative value or
            // another type falls back to the table.
            if (camp.TryGetValue("restDuration", out var duration)
                && duration.Value is int milliseconds and > 0)
                _remaining = milliseconds / 1000f;
            else
                _remaining = Duration(world, c);

            // When no restAnimation is stored, the value is -1 and the cross-legged sit plays for
            // the whole duration; a stored value only reaches the notification.
            int animation = camp.TryGetValue("restAnimation", out var pose) && pose.Value is int p ? p : -1;
            if (animation < 0) world.Output?.PlayAnimation(c, AnimationSitCross, 1f, _remaining);

            world.System<SpellSystem>().Notify("rest", c, new { state = "started", duration = _remaining, animation });
            return ActionStatus.InProgress;
        }

        if (_ended)
            return ActionStatus.Failed;

        _remaining -= dt;
        _nextCheck -= dt;

        int hp = HitPoints.Current(c);
        // Any drop cancels, and a rise becomes the new baseline below.
        if (hp < _hp)
        {
            Stop(world, c, cancelled: true);
            return ActionStatus.Failed;
        }
        _hp = hp;

        // The timer is reset to a full second rather than carrying the overshoot, so with dt 0.25
        // the enemy scan runs every fourth step.
        if (_nextCheck <= 0f)
        {
            _nextCheck = 1f;
            if (EnemyNear(world, c, LineOfSightCheck))
            {
                Stop(world, c, cancelled: true);
                return ActionStatus.Failed;
            }
        }

        if (_remaining > 0f)
            return ActionStatus.InProgress;

        Stop(world, c, cancelled: false);
        return ActionStatus.Done;
    }

    public override void Cancel(World world, GameObject owner)
    {
        if (owner is Creature c && _started && !_ended)
            Stop(world, c, cancelled: true);
    }

    /// <summary>
    /// A finish applies the rest rules immediately, but the module event is deferred and looks the
    /// creature up again by id, so it is skipped if the creature is gone.
    /// </summary>
    private void Stop(World world, Creature c, bool cancelled)
    {
        _ended = true;
        c.IsResting = false;
        world.Output?.PlayAnimation(c, AnimationPause, 1f, 0f);
        world.System<SpellSystem>().Notify("rest", c,
            new { state = cancelled ? "cancelled" : "finished", duration = 0f });

        if (c.IsPC)
            world.Output?.SendMessage(c, world.TlkStringOverridden(cancelled ? StrCancelled : StrDone));

        if (cancelled)
        {
            var id = c.Id;
            world.After(0d, () =>
            {
                if (world.Get<Creature>(id) is { } cc)
                    ModuleEvent(world, cc, RestCancelled);
            }, true);
        }
        else
        {
            CreatureRules.Rest(world, c);
            var finishedId = c.Id;
            world.After(0d, () =>
            {
                if (world.Get<Creature>(finishedId) is { } cc)
                    ModuleEvent(world, cc, RestFinished);
            }, true);
        }
    }

    /// <summary>
    /// Only PCs raise the module's rest event.
    /// </summary>
    private static void ModuleEvent(World world, Creature c, int type)
    {
        if (c.IsPC)
            world.RunEvent(world.Module, "Mod_OnPlrRest",
                new EventContext().Set("Rester", c.Id).Set("RestEventType", type));
    }

    /// <summary>
    /// The row is the total level clamped to the table: level 25 in a 21-row table uses row 20.
    /// DURATION is in milliseconds, with a missing cell giving 10 seconds and a negative one giving
    /// 0. An empty table gives 14 seconds at level 8.
    /// </summary>
    public static float Duration(World world, Creature c)
    {
        var table = world.Resources.TwoDA("restduration");
        if (table.RowCount == 0)
            return 10f + 0.5f * c.TotalLevel;

        int row = Math.Clamp(c.TotalLevel, 0, table.RowCount - 1);
        return Math.Max(0, table.GetInt(row, "DURATION", 10000)) / 1000f;
    }

    /// <summary>
    /// Checks run in order (combat, then a no-rest area, which applies only to PCs, then a nearby
    /// enemy), and reason stays empty when resting is allowed.
    /// </summary>
    public static bool CanRest(World world, Creature c, bool lineOfSight, out string reason)
    {
        reason = "";
        if (world.System<CombatSystem>().IsInCombat(c))
        {
            reason = world.TlkStringOverridden(StrEnemies);
            return false;
        }
        if (c.IsPC && c.Area != null && AreaSettings.Of(world, c.Area).NoRest)
        {
            reason = world.TlkStringOverridden(StrNoRest);
            return false;
        }
        if (EnemyNear(world, c, lineOfSight))
        {
            reason = world.TlkStringOverridden(StrEnemies);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A creature counts if it is living, other than the rester, within range (30 when the ruleset
    /// has no value), hostile in either direction and, when requested, in line of sight.
    /// </summary>
    private static bool EnemyNear(World world, Creature c, bool lineOfSight)
    {
        if (c.Area == null)
            return false;

        float range = Ruleset.Float(world, "REST_ENEMY_CHECK_DISTANCE", 30f);
        foreach (var other in c.Area.Objects.OfType<Creature>())
        {
            if (other == c || other.IsDead || Vector3.Distance(other.Position, c.Position) > range)
                continue;
            if (!world.Factions.IsEnemyOf(other, c) && !world.Factions.IsEnemyOf(c, other))
                continue;
            if (lineOfSight && !LineOfSight.Between(world, c, other))
                continue;
            return true;
        }
        return false;
    }
}
