using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Conversations;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Combat
{
    /// <summary>Attacks an object: breaks a door open, follows the target into other areas and
    /// starts combat rounds against it.</summary>
    public sealed class AttackAction : GameAction
    {
        public required uint Target;
        public bool Passive;
        /// <summary>
        /// While a pursuit exists and it, or an earlier one, has changed area, the action reports
        /// the pursuit's type instead of 3.
        /// </summary>
        public override int ActionType => _pursuit != null && (_pursuit.Transitioned || _pursued) ? _pursuit.ActionType : 3;
        private InterAreaMoveAction? _pursuit;
        private KnockOpenAction? _knock;

        /// <summary>A pursuit has already carried the attacker into another area.</summary>
        private bool _pursued;

        private bool _pvpChecked;

        public override ActionStatus Step(World world, GameObject owner, float dt)
        {
            if (owner is not Creature who || world.Get(Target) is not { } target) return ActionStatus.Failed;

            // A broken door that is still closed is knocked open in place rather than attacked.
            if (target is Door { Broken: true, IsOpen: false } || _knock != null)
            {
                // Once knocking has started it carries on even after the door stops matching, and
                // its status is returned unchanged.
                _knock ??= new KnockOpenAction { Target = Target };
                return _knock.Step(world, who, dt);
            }

            if (HitPoints.IsDead(target))
            {
                // A player's attack moves on to the nearest enemy still in reach, or ends.
                if (!who.IsPC || NearestEnemyInReach(world, who, target) is not { } alive)
                    return ActionStatus.Done;
                // The new target is attacked passively and the current round is stopped. Returning
                // InProgress lets the next step attack it.
                Target = alive.Id;
                Passive = true;
                world.System<CombatSystem>().Stop(who, false);
                return ActionStatus.InProgress;
            }

            // This runs once per action. A later retarget within the same action does not repeat
            // it.
            if (!_pvpChecked)
            {
                _pvpChecked = true;
                if (world.RefusesPvp(who, target)) return ActionStatus.Failed;
                world.System<ConversationService>().Fights(who);
                // An NPC does not attack a friendly NPC of its own faction.
                if (!who.IsPC && target is Creature { IsPC: false } tc
                    && world.Factions.FactionOf(tc) == world.Factions.FactionOf(who)
                    && world.Factions.IsFriendOf(who, tc)) return ActionStatus.Failed;
            }

            CombatSystem combat = world.System<CombatSystem>();
            // A target under sanctuary ends the attack when the attacker fails to see through it.
            if (target is Creature sanctuaryChecked && who.Society.PerceivedOnce
                && sanctuaryChecked.Effects.Any(e => e.Type == CombatK.EffectSanctuary)
                && world.System<PerceptionSystem>().SanctuaryFailedNow(who, sanctuaryChecked))
            {
                combat.Stop(who, false);
                return ActionStatus.Done;
            }
            // Item1 is the target's area, which may be null.
            Area? targetArea = world.Whereabouts(target).Item1;
            // A player's attack does not follow its target into another area: it moves on to the
            // nearest enemy in reach, or ends.
            if (who.IsPC && who.Area != null && targetArea != who.Area)
            {
                Creature? replacement = NearestEnemyInReach(world, who, target);
                if (replacement == null) { combat.Stop(who, false); return ActionStatus.Done; }
                Target = replacement.Id;
                Passive = true;
                combat.Stop(who, false);
                return ActionStatus.InProgress;
            }
            // A passive attack by an NPC against a target in another area does the same.
            if (Passive && !who.IsPC && targetArea != who.Area)
            {
                // Passive is already true here, so it is left as it is.
                Creature? replacement = NearestEnemyInReach(world, who, target);
                if (replacement == null) { combat.Stop(who, false); return ActionStatus.Done; }
                Target = replacement.Id;
                combat.Stop(who, false);
                return ActionStatus.InProgress;
            }
            // Any other NPC pursues its target into the target's area, and finishes a pursuit that
            // has already changed area.
            if (!who.IsPC && who.Area != null && targetArea != null)
            {
                if (targetArea != who.Area || _pursuit?.Transitioned == true)
                {
                    // The pursuit is built lazily. Once any pursuit has changed area, later ones
                    // run without Run and FirstPlan.
                    _pursuit ??= new InterAreaMoveAction
                    {
                        Kind = InterAreaMoveAction.Goal.Pursuit,
                        TargetObject = Target,
                        Run = !_pursued,
                        FirstPlan = !_pursued
                    };
                    combat.State(who).Pursuing = true;
                    if (_pursuit.Step(world, who, dt) == ActionStatus.InProgress) return ActionStatus.InProgress;
                    // Kept across pursuits, so later ones walk and ActionType still reports the
                    // pursuit.
                    _pursued |= _pursuit.Transitioned;
                    _pursuit = null;
                    combat.State(who).Pursuing = false;
                    // The target is still elsewhere, so the next step builds a fresh pursuit.
                    if (targetArea != who.Area) return ActionStatus.InProgress;
                }
                else if (_pursuit != null)
                {
                    // The target is back in this area before the pursuit changed area, so the
                    // pursuit is dropped.
                    _pursuit.Cancel(world, who);
                    _pursuit = null;
                    combat.State(who).Pursuing = false;
                }
            }
            if (target is Creature dying
                && world.System<PerceptionSystem>().SanctuaryBars(who, dying))
            {
                combat.Stop(who, true);
                return ActionStatus.Failed;
            }
            // CanAttack is not enforced while the attacker's own player is loading an area.
            if (who.Player is not { IsAreaLoading: true } && !CombatSystem.CanAttack(who))
            {
                combat.Stop(who, false);
                return ActionStatus.Failed;
            }
            // A player target still loading into the attacker's area is waited for.
            if (target is Creature { Player.IsAreaLoading: true }
                && target.Area == null && targetArea == who.Area)
                return ActionStatus.InProgress;
            combat.Attack(who, target);
            // The action stays in progress only while combat goes on against this same target. A
            // switch of target or the end of combat finishes it.
            return combat.IsInCombat(who) && combat.State(who).Target == Target ? ActionStatus.InProgress : ActionStatus.Done;
        }

        /// <summary>The nearest living creature that <paramref name="c"/> is an enemy of, within its
        /// melee reach plus 1.5; null when there is none.</summary>
        private static Creature? NearestEnemyInReach(World world, Creature c, GameObject? old)
        {
            Area? area = c.Area;
            if (area == null) return null;
            CombatSystem combat = world.System<CombatSystem>();
            Creature? best = null;
            float bestDist = float.MaxValue;
            foreach (GameObject item in area.Objects)
            {
                // Skips the attacker, the old target, and destroyed or dead creatures.
                if (item is not Creature e || e == c || e == old || e.IsDestroyed || HitPoints.IsDead(e)) continue;
                if (!world.Factions.IsEnemyOf(c, e)) continue;
                // Distance is measured in the X/Y plane, and height is ignored.
                float dist = Vector2.Distance(new Vector2(c.Position.X, c.Position.Y),
                                              new Vector2(e.Position.X, e.Position.Y));
                float reach = combat.MeleeDistance(c, e);
                // Allows 1.5 of slack past melee reach; for example, a reach of 2.0 accepts up to
                // 3.5. On an equal distance, the creature found first is kept.
                if (dist > reach + 1.5f || dist >= bestDist) continue;
                best = e;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>Moves the attack at the head of the owner's queue, or the one a feat use carries,
        /// onto another target, cancelling any pursuit and stopping the current round; false when
        /// there is no such attack.</summary>
        public static bool Retarget(World world, GameObject owner, uint target, bool passive = false)
        {
            // Only the head of the queue is examined. A feat use at the head is retargeted through
            // the attack it carries.
            if (owner is not Creature who || owner.Actions.Count == 0) return false;
            GameAction top = owner.Actions[0];
            AttackAction? attack = top is AttackAction a ? a
                : top is WelleDex.Game.Scripting.Functions.UseFeatAction f ? f.Attack : null;
            if (attack == null) return false;
            CombatSystem combat = world.System<CombatSystem>();
            // The old pursuit is cancelled and the flag cleared before the target changes, so
            // nothing keeps chasing the old target.
            if (attack._pursuit != null) { attack._pursuit.Cancel(world, who); attack._pursuit = null; combat.State(who).Pursuing = false; }
            if (attack._knock != null) { attack._knock.Cancel(world, who); attack._knock = null; }
            attack.Target = target;
            attack.Passive = passive;
            combat.Stop(who, false);
            return true;
        }

        /// <summary>Cancels any door knocking and pursuit, and stops the attacker's combat.</summary>
        public override void Cancel(World world, GameObject owner)
        {
            _knock?.Cancel(world, owner);
            _pursuit?.Cancel(world, owner);
            // Pursuing is cleared only when a pursuit existed. Combat is stopped either way.
            if (_pursuit != null && owner is Creature who) world.System<CombatSystem>().State(who).Pursuing = false;
            if (owner is Creature attacker) world.System<CombatSystem>().Stop(attacker, false);
        }
    }
}
