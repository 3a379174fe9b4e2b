/*
 * Binds the script-facing conversation built-ins to the world's ConversationService. Most calls go
 * straight to the service. ActionStartConversation instead queues a StartConversationAction on the
 * caller. Each time the action's Step is called, it first walks the owner toward the target. It
 * then chooses between object dialog, a ScriptDialogue event or a service-started conversation,
 * depending on whether the owner or the target is a PC.
 */
using System.Numerics;
using WelleDex.Game.Conversations;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting.Functions;

internal static class ConversationFunctions
{
    /// <summary>
    /// Looks up the service from the call's world on every use instead of caching it, so it follows
    /// whichever World the call belongs to.
    /// </summary>
    private static ConversationService Convo(Call c) => c.World.System<ConversationService>();

    [NwFunc("ActionStartConversation")]
    static object? ActionStart(Call c)
    {
        var owner = c.Self;
        // Only queues the action; nothing starts until the owner's action queue steps it.
        // Non-commandable or missing owners are silently ignored.
        if (owner is { Commandable: true })
            owner.Actions.Add(new StartConversationAction { Target = c.O(0), ResRef = c.S(1), Private = c.I(2) != 0 });
        return null;
    }

    [NwFunc("BeginConversation")]
    static object Begin(Call c)
    {
        var owner = c.Self;
        // The first non-null source wins: the explicit argument, then the event's DialogInitiator,
        // Speaker and PCSpeaker ids.
        var speaker = c.Obj(1) ?? c.World.Get(c.Event.Obj("DialogInitiator")) ?? c.World.Get(c.Event.Obj("Speaker")) ?? c.World.Get(c.Event.Obj("PCSpeaker"));
        // Returns 0 without starting anything unless the resolved speaker is a player creature.
        if (owner is null || speaker is not Creature { IsPC: true } pc) return 0;
        // An empty dialog name falls back to the event's DialogResRef.
        var res = c.S(0); if (res.Length == 0) res = c.Event.Str("DialogResRef");
        return Convo(c).Start(owner, pc, res) ? 1 : 0;
    }

    [NwFunc("SpeakOneLinerConversation")]
    static object OneLiner(Call c) { if (c.Self is { } o) Convo(c).OneLiner(o, c.S(0), c.Obj<Creature>(1)); return null!; }

    [NwFunc("SetCustomToken")]
    static object CustomToken(Call c) { Convo(c).SetCustomToken(c.I(0), c.S(1)); return null!; }

    [NwFunc("IsInConversation")]
    static object InConversation(Call c) => c.Obj(0) is { } o && Convo(c).IsInConversation(o) ? 1 : 0;

    [NwFunc("ActionPauseConversation")]
    static object Pause(Call c) { if (Speaker(c) is { } pc) Convo(c).Pause(pc, true); return null!; }

    [NwFunc("ActionResumeConversation")]
    static object Resume(Call c) { if (Speaker(c) is { } pc) Convo(c).Pause(pc, false); return null!; }

    /// <summary>
    /// Prefers the event's PCSpeaker. Failing that, it uses the player from the caller's current
    /// session, but only when that session is not marked NoSpeaker.
    /// </summary>
    internal static Creature? Speaker(Call c) => c.World.Get(c.Event.Obj("PCSpeaker")) as Creature
        ?? (c.Self is { } o && Convo(c).SessionWith(o) is { NoSpeaker: false } s ? s.Pc : null);

    private sealed class StartConversationAction : GameAction
    {
        public required uint Target;
        public required string ResRef;
        public bool Private;
        MoveAction? _approach;
        bool _approached;
        const float Reach = 2.2f;

        public override int ActionType => 7;

        public override ActionStatus Step(World world, GameObject owner, float dt)
        {
            var target = world.Get(Target);
            if (target is not null && !ReferenceEquals(target, owner) && owner is Creature mover && target.Area == owner.Area)
            {
                if (_approach is null)
                {
                    var d = target.Position - owner.Position;
                    _approach = new MoveAction { TargetObject = Target, Run = true, Range = Reach };
                    // The walk is skipped when the target is a creature already within Reach on
                    // the ground plane; Z is ignored. For example, an offset of (1.5, 1.5) gives
                    // 4.5 ≤ 4.84, so no move happens.
                    _approached = target is Creature && d.X * d.X + d.Y * d.Y <= Reach * Reach;
                }
                // Any status other than InProgress counts as arrived, so a failed move still falls
                // through to starting the dialog.
                if (!_approached && _approach.Step(world, mover, dt) == ActionStatus.InProgress) return ActionStatus.InProgress;
                _approached = true;
            }
            var svc = world.System<ConversationService>();
            if (target is null || svc.Refuses(owner, target)) return ActionStatus.Done;
            if (owner is Creature { IsPC: true } pc)
            {
                // Object dialog handled by the service takes precedence over every other branch.
                if (svc.RunObjectDialog(target, pc, ResRef)) return ActionStatus.Done;
                // With no dialog name and a dialogue script on the target, a ScriptDialogue event
                // with listen pattern -1 is raised in place of a conversation.
                if (ResRef.Length == 0 && target is Creature t && !ReferenceEquals(t, pc) && t.Script("ScriptDialogue").Length > 0)
                    world.RunEvent(t, "ScriptDialogue", new EventContext().Set("Speaker", pc.Id)
                        .Set("PCSpeaker", pc.Id).Set("ListenPatternNumber", -1));
                else svc.Start(target, pc, ResRef, Private);
            }
            else if (target is Creature { IsPC: true } pcT) svc.Start(owner, pcT, ResRef, Private);
            else if (owner is Creature && target is Creature t2 && !ReferenceEquals(t2, owner))
                world.RunEvent(t2, "ScriptDialogue", new EventContext().Set("Speaker", owner.Id).Set("ListenPatternNumber", -1));
            return ActionStatus.Done;
        }

        /// <summary>
        /// Only the pending approach movement needs cancelling; the dialog itself has not started
        /// yet.
        /// </summary>
        public override void Cancel(World world, GameObject owner) => _approach?.Cancel(world, owner);
    }
}
