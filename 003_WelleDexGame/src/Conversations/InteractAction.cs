/*
 * Performs one use of a target, chosen by its runtime type. A living enemy creature gets an
 * AttackAction queued, any other creature is spoken to, a locked or stocked placeable goes through
 * DoorService.Use, other placeables run their conversation or OnUsed event, and doors raise
 * OnClick. With Talk set, a door or placeable goes straight to its dialog instead. All paths
 * finish in one call except a clicked container that opens: it sets a half-second timer, and later
 * calls only count that timer down.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Conversations
{
    /// <summary>Uses an object: attacks a hostile creature or talks to another one, opens a
    /// container or tries a lock, uses a placeable, or clicks a door.</summary>
    public sealed class InteractAction : GameAction
    {
        public required uint Target;
        public bool Talk;
        public bool Clicked;

        /// <summary>Time left while a container is being opened.</summary>
        private float _useRemaining;
        public override int ActionType => Type;
        public int Type = 15;

        public override ActionStatus Step(World world, GameObject owner, float dt)
        {
            if (owner is not Creature who || world.Get(Target) is not { } target) return ActionStatus.Failed;
            if (_useRemaining > 0)
            {
                _useRemaining -= dt;
                // The timer counts down by dt; with dt 0.2 it goes 0.3, then 0.1, then below zero,
                // which gives Done. The 1e-5 margin ends it when float rounding leaves a tiny
                // positive remainder, so that no extra call is spent.
                return _useRemaining > 1e-5f ? ActionStatus.InProgress : ActionStatus.Done;
            }

            ConversationService talking = world.System<ConversationService>();
            if (Talk && target is (Door or Placeable))
            {
                if (!talking.RunObjectDialog(target, who)) talking.Start(target, who, "");
                return ActionStatus.Done;
            }

            switch (target)
            {
                case Creature npc:
                    // A living hostile creature is attacked right after the current action.
                    if (npc != who && !npc.IsDead && world.Factions.IsEnemy(npc, who))
                    {
                        // Math.Min puts the attack at index 0 when the queue is empty and at index
                        // 1 otherwise, right after the action at the head. This action itself then
                        // returns Done.
                        who.Actions.Insert(Math.Min(1, who.Actions.Count), new AttackAction { Target = npc.Id });
                        break;
                    }
                    if (npc == who || talking.Refuses(who, npc)) break;
                    if (npc.Script("ScriptDialogue").Length > 0)
                        world.RunEvent(npc, "ScriptDialogue", new EventContext()
                            .Set("Speaker", who.Id).Set("PCSpeaker", who.Id).Set("ListenPatternNumber", -1));
                    else talking.Start(npc, who, npc.Conversation);
                    break;
                // This guarded case comes before the plain Placeable case. When Use fails or
                // Clicked is false, the switch breaks to Done without reaching the case below.
                case Placeable pl when pl.HasInventory || pl.Locked:
                    if (DoorService.Use(world, pl, who) && pl.HasInventory && Clicked)
                    {
                        // Face the container while it opens.
                        Vector3 to = pl.Position - who.Position;
                        // The squared horizontal distance check keeps the old facing when the
                        // creature stands on the container, where Atan2 would give no useful
                        // angle.
                        if (to.X * to.X + to.Y * to.Y > 1e-6f) who.Facing = MathF.Atan2(to.Y, to.X);
                        world.MarkChanged(who);
                        world.Output?.Notify("object-use", who, new { Target = pl.Id, Animation = "getmid" });
                        _useRemaining = 0.5f;
                        return ActionStatus.InProgress;
                    }
                    break;
                case Placeable pl:
                    string conversation = pl.Template.GetString("Conversation");
                    if (conversation.Length > 0 && Talk) talking.Start(pl, who, conversation);
                    else if (pl.Useable)
                    {
                        world.RunEvent(pl, "OnUsed", new EventContext().Set("UsedBy", who.Id));
                        // The conversation starts only if the OnUsed script has not already put
                        // the user into one.
                        if (conversation.Length > 0 && !talking.IsInConversation(who)) talking.Start(pl, who, conversation);
                    }
                    break;
                case Door d:
                    world.RunEvent(d, "OnClick", new EventContext().Set("Clicking", who.Id));
                    break;
            }
            return ActionStatus.Done;
        }
    }
}
