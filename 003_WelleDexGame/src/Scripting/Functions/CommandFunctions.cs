using System;
using System.Linq;
using System.Numerics;
using WelleDex.Game.Combat;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>The command/action system: DelayCommand, AssignCommand, the action
/// queue (ActionDoCommand, ActionMoveToObject, ActionWait, ActionSpeakString, ...),
/// SpeakString, and the per-script event accessors.</summary>
internal static class CommandFunctions
{
    public const int EventHeartbeat = 1001, EventPerceive = 1002, EventEndCombatRound = 1003,
        EventDialogue = 1004, EventAttacked = 1005, EventDamaged = 1006, EventDisturbed = 1008,
        EventSpawn = 1009, EventSpellCastAt = 1011, EventActivateItem = 1012, EventUserDefined = 1111;

    private const uint ObjectInvalid = 0x7F000000;

    private static void Enqueue(Call c, GameObject o, GameAction a)
    {
        // Silently drops the action when there is no object or ActionQueues refuses it, so every
        // Action* function below becomes a no-op in those cases.
        if (o != null && ActionQueues.Accepts(o)) o.Actions.Add(a);
    }

    // `void DelayCommand(float fSeconds, action aActionToDelay);` -- queue the captured
    // situation to run later as the caller.
    [NwFunc("DelayCommand")]
    static object? Delay(Call c)
    {
        var s = c.A(1);
        // A null situation is ignored. The delayed situation runs as the calling object, whatever
        // object it was captured on.
        if (s != null) c.Host.Schedule(c.F(0), s, c.SelfId);
        return null;
    }

    // `void AssignCommand(object oAction, action aActionToAssign);` -- queue the captured
    // situation to run as another object.  Waypoints and Sounds cannot run scripts, so the
    // action is dropped for them.
    [NwFunc("AssignCommand")]
    static object? Assign(Call c)
    {
        var s = c.A(1);
        // The target is only looked up when there is a situation. An id that resolves to nothing
        // drops the action.
        var o = s != null ? c.World.Get(c.O(0)) : null;
        if (s != null && o is not null and not Waypoint and not Sound) c.Host.Schedule(0, s, o.Id);
        return null;
    }

    // `void ActionDoCommand(action aActionToDoInstantly);`
    [NwFunc("ActionDoCommand")]
    static object? DoCommand(Call c)
    {
        var s = c.A(0);
        if (s != null) Enqueue(c, c.Self, new DoCommandAction { Situation = s });
        return null;
    }

    // `void ExecuteScript(string sScript, object oTarget);` -- run another script on
    // `oTarget` synchronously, handing over the pending script parameters and copying the
    // event payload back afterwards.
    [NwFunc("ExecuteScript")]
    static object? Execute(Call c)
    {
        var target = c.World.Get(c.O(1));
        // The child runs on a copy of the event. DirectEventScriptType 0 is what
        // GetCurrentlyRunningEvent(FALSE) reports inside the child.
        var child = c.Event.Clone().Set("DirectEventScriptType", 0);
        // Removes the parameters inherited from the parent's event, so the child sees only the
        // ones set since the last execute call. ToList is needed because the dictionary is changed
        // inside the loop.
        foreach (var k in child.Values.Keys.Where(k => k.StartsWith("param:", StringComparison.Ordinal)).ToList())
            child.Values.Remove(k);
        foreach (var (k, v) in c.Host.PendingParams) child.Set("param:" + k, v);
        // Pending parameters are consumed by this one call. A second ExecuteScript gets none
        // unless SetScriptParam is called again.
        c.Host.PendingParams.Clear();
        try { c.Host.Run(c.S(0), target?.Id ?? ObjectInvalid, child); }
        finally { c.Event.CopyPayloadFrom(child); }
        return null;
    }

    // `int ExecuteScriptChunk(string sScriptChunk, object oTarget, int bWrapIntoMain=TRUE);`
    // -- compile the given source (wrapped in `void main() {...}` unless told otherwise) and
    // run it on `oTarget`.  Returns the compiler errors, a run failure message, or "".
    [NwFunc("ExecuteScriptChunk")]
    static object? Chunk(Call c)
    {
        var body = c.S(0);
        // The wrap flag defaults to 1, so "x = 1;" is compiled as "void main() {x = 1;}".
        var source = c.I(2, 1) != 0 ? "void main() {" + body + "}" : body;
        var image = Compiler.NssCompiler.Compile(source, "Chunk", c.Host.Definitions,
            c.Host.ScriptSource, out var errors, mainOnly: true);
        // On a compile failure this returns before the parameters are handed over, so they stay
        // pending for the next execute call. The message ends with a newline.
        if (image == null) return "ERROR: FILE NOT COMPILED SUCCESSFULLY: " + errors + "\n";
        var program = new NcsProgram("!Chunk", image);
        ScriptChunks.Attach(program, body);
        var target = c.World.Get(c.O(1));
        var child = c.Event.Clone().Set("DirectEventScriptType", 0);
        foreach (var k in child.Values.Keys.Where(k => k.StartsWith("param:", StringComparison.Ordinal)).ToList())
            child.Values.Remove(k);
        foreach (var (k, v) in c.Host.PendingParams) child.Set("param:" + k, v);
        c.Host.PendingParams.Clear();
        try { c.Host.Run(program, "!Chunk", target?.Id ?? ObjectInvalid, child); }
        finally { c.Event.CopyPayloadFrom(child); }
        // This is checked after the run, so it reflects this chunk's run only.
        return c.Host.LastRunFailed ? "ERROR: FILE NOT OPENED: " : "";
    }

    // `GetScriptParam` / `SetScriptParam` parameter pairs.
    [NwFunc("GetScriptParam")]
    static object? GetParam(Call c) => c.Event.Str("param:" + c.S(0));

    /// <summary>
    /// SetScriptParam writes to the host's pending set, not the current event. The value is only
    /// read by the next ExecuteScript or ExecuteScriptChunk, and setting the same name twice keeps
    /// the last value.
    /// </summary>
    [NwFunc("SetScriptParam")]
    static object? SetParam(Call c)
    {
        c.Host.PendingParams[c.S(0)] = c.S(1);
        return null;
    }

    // `GetCurrentlyRunningEvent(int bInheritParent = TRUE)` -- the EVENT_SCRIPT_TYPE_*
    // of the event whose script is running; with FALSE a directly executed script reports
    // its own direct event type.
    [NwFunc("GetCurrentlyRunningEvent")]
    static object? RunningEvent(Call c) =>
        c.I(0, 1) == 0 && c.Event.Values.ContainsKey("DirectEventScriptType")
            ? c.Event.Int("DirectEventScriptType") : c.Event.Int("EventScriptType");

    // `ClearAllActions(int iClearCombatState = FALSE)`.
    [NwFunc("ClearAllActions")]
    static object? Clear(Call c)
    {
        var o = c.Self;
        if (o != null) ActionQueues.Clear(c.World, o);
        // The combat flag is cleared only when the argument is nonzero and self is a creature. The
        // queue is cleared either way.
        if (c.I(0) != 0 && c.Self is Creature psc) psc.InCombat = false;
        return null;
    }

    // `SetCommandable(int bCommandable, object oTarget=OBJECT_SELF)`
    [NwFunc("SetCommandable")]
    static object? SetCommandable(Call c)
    {
        // An id that resolves to nothing, including the invalid object, falls back to self, so
        // self's commandable state changes instead.
        var o = c.World.Get(c.O(1)) ?? c.Self;
        if (o != null) o.Commandable = c.I(0) != 0;
        return null;
    }

    // `GetCommandable(object oTarget=OBJECT_SELF)`
    [NwFunc("GetCommandable")]
    static object? GetCommandable(Call c) => (c.World.Get(c.O(0)) ?? c.Self)?.Commandable == true ? 1 : 0;

    // CurrentAction reports the ACTION_* of the current action, or 65535 when idle.
    [NwFunc("GetCurrentAction")]
    static object? CurrentAction(Call c)
    {
        var o = c.World.Get(c.O(0)) ?? c.Self;
        // 65535 is also returned when there is no object at all.
        return o is { Actions: { Count: > 0 } a } ? a[0].ActionType : 65535;
    }

    // `int GetNumActions(object oCreature)` -- the queue length.
    [NwFunc("GetNumActions")]
    static object? NumActions(Call c) => (c.World.Get(c.O(0)) ?? c.Self)?.Actions.Count ?? 0;

    // `void ActionWait(float fSeconds);`
    [NwFunc("ActionWait")]
    static object? Wait(Call c)
    {
        Enqueue(c, c.Self, new WaitAction { Remaining = c.F(0) });
        return null;
    }

    // `void ActionSpeakString(string sStringToSpeak, int nTalkVolume = TALKVOLUME_TALK);`
    [NwFunc("ActionSpeakString")]
    static object? ActionSpeak(Call c)
    {
        Enqueue(c, c.Self, new SpeakAction { Text = c.S(0), Volume = c.I(1) });
        return null;
    }

    // `void ActionSpeakStringByStrRef(int nStrRef, int nTalkVolume=TALKVOLUME_TALK);`
    [NwFunc("ActionSpeakStringByStrRef")]
    static object? ActionSpeakRef(Call c)
    {
        Enqueue(c, c.Self,
            new SpeakAction { Text = c.World.Resources.TlkString((uint)c.I(0)), Volume = c.I(1) });
        return null;
    }

    // `void SpeakString(string sStringToSpeak, int nTalkVolume = TALKVOLUME_TALK);`
    [NwFunc("SpeakString")]
    static object? Speak(Call c)
    {
        if (c.Self != null) WorldSpeech.Speak(c.World, c.Self, c.S(0), c.I(1));
        return null;
    }

    // `void SpeakStringByStrRef(int nStrRef, int nTalkVolume=TALKVOLUME_TALK);`
    [NwFunc("SpeakStringByStrRef")]
    static object? SpeakRef(Call c)
    {
        if (c.Self != null)
            WorldSpeech.Speak(c.World, c.Self, c.World.Resources.TlkString((uint)c.I(0)), c.I(1));
        return null;
    }

    // `ActionPlayAnimation(int nAnimation, float fSpeed=1.0, float fSeconds=0.0)`
    [NwFunc("ActionPlayAnimation")]
    static object? ActionAnim(Call c)
    {
        // The speed defaults to 1 and the duration to 0 when the arguments are omitted.
        Enqueue(c, c.Self, new AnimationAction { Animation = c.I(0), Speed = c.F(1, 1f), Duration = c.F(2) });
        return null;
    }

    // `PlayAnimation(int nAnimation, float fSpeed=1.0, float fSeconds=0.0)` -- immediate.
    [NwFunc("PlayAnimation")]
    static object? Anim(Call c)
    {
        if (c.Self != null) c.World.Output?.PlayAnimation(c.Self, c.I(0), c.F(1, 1f), c.F(2));
        return null;
    }

    // `void ActionMoveToObject(object oMoveTo, int bRun=FALSE, float fRange=1.0f);`
    [NwFunc("ActionMoveToObject")]
    static object? MoveToObject(Call c)
    {
        // A missing target or a non-creature mover gives a same-area move. That move may pass
        // closed doors and take a door's transition.
        if (OtherArea(c, c.Obj(0))) Enqueue(c, c.Self, new WorldObjects.InterAreaMoveAction
        { TargetObject = c.O(0), Run = c.I(1) != 0, Range = c.F(2, 1f) });
        else Enqueue(c, c.Self, new MoveAction
        { TargetObject = c.O(0), Run = c.I(1) != 0, Range = c.F(2, 1f), PassClosedDoors = true,
          TakeDoorTransition = true });
        return null;
    }

    // Is the (existing) target object in another area than the moving creature.
    private static bool OtherArea(Call c, GameObject? target)
    {
        // Non-creatures never count as being in another area, so they always get a plain move.
        var own = c.Self is Creature ? c.Self.Area : null;
        return target?.Area != null && own != null && target.Area != own;
    }

    // `void ActionForceFollowObject(object oFollow, float fFollowDistance=0.0)` -- keep
    // following `oFollow` until the action is aborted.
    [NwFunc("ActionForceFollowObject")]
    static object? ForceFollow(Call c)
    {
        // A negative follow distance is clamped to 0.
        Enqueue(c, c.Self, new FollowAction { Leader = c.O(0), Distance = Math.Max(0f, c.F(1)) });
        return null;
    }

    // `void ActionMoveToLocation(location lDestination, int bRun=FALSE);` -- a location in
    // another area walks through the transition.
    [NwFunc("ActionMoveToLocation")]
    static object? MoveToLocation(Call c)
    {
        var loc = c.L(0);
        if (c.Self?.Area?.Id == loc.Area)
        {
            // A living creature gets the move appended straight to its queue without the
            // ActionQueues check. Dead or dying creatures and non-creatures go through Enqueue.
            if (c.Self is Creature follower && !follower.IsDead && !follower.IsDying)
                follower.Actions.Add(new MoveAction
                { Target = loc.Position, Run = c.I(1) != 0, PassClosedDoors = true });
            else Enqueue(c, c.Self, new MoveAction
            { Target = loc.Position, Run = c.I(1) != 0, PassClosedDoors = true });
        }
        else if (c.World.Get(loc.Area) is Areas.Area && c.Self is Creature)
            Enqueue(c, c.Self, new WorldObjects.InterAreaMoveAction
            { Kind = WorldObjects.InterAreaMoveAction.Goal.Location,
              TargetLocation = loc, Run = c.I(1) != 0 });
        return null;
    }

    // `void ActionMoveAwayFromObject(object oFleeFrom, int bRun = FALSE, float fMoveAwayRange=40.0);`
    [NwFunc("ActionMoveAwayFromObject")]
    static object? MoveAway(Call c)
    {
        // The range defaults to 40, the distance to get away from the object.
        Enqueue(c, c.Self, new MoveAction
        { TargetObject = c.O(0), Run = c.I(1) != 0, Range = c.F(2, 40f), Away = true });
        return null;
    }

    // `void ActionMoveAwayFromLocation(location lMoveAwayFrom, int bRun = FALSE, float fMoveAwayRange=40.0);`
    [NwFunc("ActionMoveAwayFromLocation")]
    static object? MoveAwayLoc(Call c)
    {
        Enqueue(c, c.Self, new MoveAction
        { Target = c.L(0).Position, Run = c.I(1) != 0, Range = c.F(2, 40f), Away = true });
        return null;
    }

    // `void ActionForceMoveToObject(object oMoveToObject, int bRun=FALSE,
    // float fRange=1.0f, float fTimeout=30.0f)` -- a forced move jumps on timeout.
    [NwFunc("ActionForceMoveToObject")]
    static object? ForceMoveObj(Call c)
    {
        if (OtherArea(c, c.Obj(0))) Enqueue(c, c.Self, new WorldObjects.InterAreaMoveAction
        { TargetObject = c.O(0), Run = c.I(1) != 0, Range = c.F(2, 1f),
          Timeout = c.F(3, 30f), JumpOnTimeout = true });
        else Enqueue(c, c.Self, new MoveAction
        { TargetObject = c.O(0), Run = c.I(1) != 0, Range = c.F(2, 1f),
          Timeout = c.F(3, 30f), JumpOnTimeout = true });
        return null;
    }

    // `void ActionForceMoveToLocation(location lDestination, int bRun=FALSE, float fTimeout=30.0f)`
    [NwFunc("ActionForceMoveToLocation")]
    static object? ForceMoveLoc(Call c)
    {
        var loc = c.L(0);
        // When self is not a creature, has no area, or the area id does not resolve, this falls
        // back to a same-area move to the position alone, even if the location names another area.
        if (c.Self is Creature sc && sc.Area is { } own && loc.Area != own.Id
            && c.World.Get(loc.Area) is Areas.Area)
            Enqueue(c, c.Self, new WorldObjects.InterAreaMoveAction
            { Kind = WorldObjects.InterAreaMoveAction.Goal.Location,
              TargetLocation = loc, Run = c.I(1) != 0,
              Timeout = c.F(2, 30f), JumpOnTimeout = true });
        else Enqueue(c, c.Self, new MoveAction
        { Target = loc.Position, Run = c.I(1) != 0,
          Timeout = c.F(2, 30f), JumpOnTimeout = true });
        return null;
    }

    // `ActionRandomWalk()`
    [NwFunc("ActionRandomWalk")]
    static object? RandomWalk(Call c)
    {
        Enqueue(c, c.Self, new RandomWalkAction());
        return null;
    }

    // `void ActionJumpToLocation(location lLocation);`
    [NwFunc("ActionJumpToLocation")]
    static object? ActionJumpLoc(Call c)
    {
        Enqueue(c, c.Self, new JumpAction { Destination = c.L(0) });
        return null;
    }

    // `void ActionJumpToObject(object oToJumpTo, int iWalkStraightLineToPoint = TRUE);`
    [NwFunc("ActionJumpToObject")]
    static object? ActionJumpObj(Call c)
    {
        // A target that does not resolve queues nothing. Without a self the target's own location
        // is used.
        if (c.Obj(0) is { } t)
            Enqueue(c, c.Self, new JumpAction { Destination = c.Self is { } s ? JumpTarget(c.World, s, t) : t.Location });
        return null;
    }

    // `void JumpToLocation(location lLocation);` -- unlike `ActionJumpToLocation` this
    // enqueues nothing: the queue is cleared and the object teleports at once.
    [NwFunc("JumpToLocation")]
    static object? JumpLoc(Call c)
    {
        if (c.Self is { } o)
        {
            // The queue is cleared first so that queued actions do not resume from the old spot
            // after the teleport.
            ActionQueues.Clear(c.World, o);
            JumpToPoint(c.World, o, c.L(0));
        }
        return null;
    }

    // `void JumpToObject(object oToJumpTo, int iWalkStraightLineToPoint = TRUE);`
    [NwFunc("JumpToObject")]
    static object? JumpObj(Call c)
    {
        if (c.Self is { } o && c.Obj(0) is { } t)
        {
            ActionQueues.Clear(c.World, o);
            // The NWNX event is raised only for creatures. A Before() that returns true skips the
            // jump, but After() is still called.
            var nwnx = o is Creature ? NwnxEvent.Begin(c.World, "NWNX_ON_CREATURE_JUMP_TO_OBJECT", o)
                ?.Add("OBJECT", t) : null;
            if (nwnx?.Before() != true) c.World.Jump(o, JumpTarget(c.World, o, t));
            nwnx?.After();
        }
        return null;
    }

    internal static void JumpToPoint(World world, GameObject o, Location loc)
    {
        // Same pattern as JumpToObject: a Before() that returns true suppresses the jump, and
        // After() always runs for creatures.
        var nwnx = o is Creature ? NwnxEvent.Begin(world, "NWNX_ON_CREATURE_JUMP_TO_POINT", o)
            ?.AddObject("TARGET_AREA", loc.Area).Position("POS_", loc.Position) : null;
        if (nwnx?.Before() != true) world.Jump(o, loc);
        nwnx?.After();
    }

    // Where an object jumps "to" a door: its transition destination (the player's or the
    // NPC's variant).
    private static Location JumpTarget(World world, GameObject self, GameObject t) =>
        t is Door d ? self is Creature { IsPC: true } ? WorldObjects.TransitionService.Destination(world, d)
            : WorldObjects.TransitionService.NpcDestination(world, d) : t.Location;

    // `event EventUserDefined(int nUserDefinedEventNumber);`
    [NwFunc("EventUserDefined")]
    static object? UserEvent(Call c) => new ScriptEvent { Type = EventUserDefined, UserDefinedNumber = c.I(0) };

    // `event EventSpellCastAt(object oCaster, int nSpell, int bHarmfulIfKnown);`
    [NwFunc("EventSpellCastAt")]
    static object? SpellCastAtEvent(Call c) =>
        new ScriptEvent { Type = EventSpellCastAt, Caster = c.O(0), SpellId = c.I(1), Harmful = c.I(2) != 0 };

    // `event EventConversation();`
    [NwFunc("EventConversation")]
    static object? ConversationEvent(Call _) => new ScriptEvent { Type = EventDialogue };

    // `event EventActivateItem(object oItem, location lTarget, object oTarget);`
    [NwFunc("EventActivateItem")]
    static object? ActivateItemEvent(Call c) => new ScriptEvent
    { Type = EventActivateItem, Caster = c.O(0), Position = c.L(1).Position, Location = c.L(1), Target = c.O(2) };

    // `int GetUserDefinedEventNumber();` -- reads the event the script is running under.
    [NwFunc("GetUserDefinedEventNumber")]
    static object? UserEventNumber(Call c) => c.Event.Int("UserDefined");

    // `void SignalEvent(object oObject, event evEvent);` -- runs the target's matching
    // handler on the next world update.
    [NwFunc("SignalEvent")]
    static object? Signal(Call c)
    {
        // A target that does not resolve discards the event, and no handler runs.
        if (c.Obj(0) is not { } target) return null;
        var ev = c.Ev(1);
        var ctx = new EventContext();
        string field;
        switch (ev.Type)
        {
            // Modules, creatures and triggers, and every other object type each read the
            // user-defined handler from a differently named field.
            case CommandFunctions.EventUserDefined:
                ctx.Set("UserDefined", ev.UserDefinedNumber);
                field = target is Module ? "Mod_OnUsrDefined"
                    : target is Creature or Trigger ? "ScriptUserDefine" : "OnUserDefined";
                break;
            case CommandFunctions.EventSpellCastAt:
                // When the caster is an area of effect, its creator counts as the caster.
                if (c.World.Get(ev.Caster) is AreaOfEffect aoe)
                    ev = new ScriptEvent { Type = ev.Type, Caster = Society.SocietyService.AreaOfEffectCreator(aoe),
                        SpellId = ev.SpellId, Harmful = ev.Harmful };
                ctx.Set("SpellCaster", ev.Caster).Set("SpellId", ev.SpellId)
                   .Set("SpellHarmful", ev.Harmful ? 1 : 0);
                field = target is Creature ? "ScriptSpellAt" : "OnSpellCastAt";
                break;
            // Dialogue on anything but a creature, door or placeable leaves the field empty, and
            // nothing runs.
            case CommandFunctions.EventDialogue:
                field = target is Creature ? "ScriptDialogue"
                    : target is Door or Placeable ? "OnDialog" : "";
                break;
            // Item activation is only delivered to the module. For any other target it falls to
            // default and is dropped.
            case CommandFunctions.EventActivateItem when target is Module:
                // The activator is the signalling script's self, not a value carried in the event.
                ctx.Set("ActivatedItem", ev.Caster).Set("Activator", c.Self?.Id ?? ObjectInvalid)
                   .Set("ActivatedTarget", ev.Target).Set("ActivatedLocation", ev.Location);
                field = "Mod_OnActvtItem";
                break;
            default: field = ""; break;
        }
        // An empty field means the target type has no handler for this event, and nothing is
        // scheduled.
        if (field.Length > 0)
        {
            // The time and caster are captured now, so the hostility is recorded against the
            // moment of signalling. A caster destroyed before the run was resolved while still
            // present.
            var requestedAt = c.World.Time;
            var caster = c.World.Get(ev.Caster);
            var harmfulSpell = ev.Type == EventSpellCastAt && ev.Harmful;
            c.World.After(0, () =>
            {
                // A spell-cast-at event stamps the last-spell fields onto the target first.
                if (ev.Type == EventSpellCastAt && !target.IsDestroyed)
                {
                    target.LastSpellCaster = ev.Caster;
                    target.LastSpellCastAt = ev.SpellId;
                    target.LastSpellHarmful = ev.Harmful;
                    if (ev.Harmful) Society.SocietyService.SetLastHostileActor(
                        c.World, target, c.World.Get(ev.Caster));
                }
                c.World.RunEvent(target, field, ctx);
                // Hostility is recorded after the handler has run, and only for harmful spell
                // events.
                if (harmfulSpell)
                    c.World.System<CombatSystem>().RecordScriptHostility(caster, target, requestedAt, false);
            });
        }
        return null;
    }

    /// <summary>The triggering object of the current event (0x7F000000 = invalid).</summary>
    private static uint Ev(Call c, string key) => (uint)(c.World.Get(c.Event.Obj(key)) != null ? c.Event.Obj(key) : ObjectInvalid);

    [NwFunc("GetEnteringObject")] static object? Entering(Call c) => Ev(c, "Entering");
    [NwFunc("GetExitingObject")] static object? Exiting(Call c) => Ev(c, "Exiting");
    [NwFunc("GetLastUsedBy")] static object? UsedBy(Call c) => Ev(c, "UsedBy");
    [NwFunc("GetClickingObject")] static object? Clicking(Call c) => Ev(c, "Clicking");
    [NwFunc("GetLastSpeaker")] static object? Speaker(Call c) => Ev(c, "Speaker");

    // The conversation's PC object.
    [NwFunc("GetPCSpeaker")] static object? PcSpeaker(Call c) => ConversationFunctions.Speaker(c)?.Id ?? ObjectInvalid;
    [NwFunc("GetLastOpenedBy")] static object? OpenedBy(Call c) => Ev(c, "OpenedBy");
    [NwFunc("GetLastClosedBy")] static object? ClosedBy(Call c) => Ev(c, "ClosedBy");
    [NwFunc("GetLastLocked")] static object? Locked(Call c) => Ev(c, "LockedBy");
    [NwFunc("GetLastUnlocked")] static object? Unlocked(Call c) => Ev(c, "UnlockedBy");
    [NwFunc("GetLastDisturbed")] static object? Disturbed(Call c) => Ev(c, "Disturber");
    [NwFunc("GetInventoryDisturbItem")] static object? DisturbItem(Call c) => Ev(c, "DisturbItem");
    [NwFunc("GetInventoryDisturbType")] static object? DisturbType(Call c) => c.Event.Int("DisturbType");
    [NwFunc("GetLastPCToCancelCutscene")] static object? CancelCutscene(Call c) =>
        c.World.Get(c.World.Module.LastCutsceneCanceller)?.Id ?? ObjectInvalid;
    [NwFunc("GetPlaceableLastClickedBy")] static object? PlcClicked(Call c) => Ev(c, "Clicking");

    /// <summary>True while running an EVENT_SPELL_CAST_AT event: the spell
    /// accessors then read the event payload, not the object's stored fields.</summary>
    private static bool InSpellCastAt(Call c) => c.Event.Values.ContainsKey("SpellHarmful");

    // `GetLastSpellCaster()` / `GetLastSpell()` / `GetLastSpellHarmful()` read the object's
    // stored fields outside a cast event, and the cast payload while one is running.
    [NwFunc("GetLastSpellCaster")] static object? SpellCaster(Call c)
    {
        if (!InSpellCastAt(c))
        {
            var o = c.Self;
            // A stored caster that no longer exists is reported as invalid.
            return o != null && c.World.Get(o.LastSpellCaster) != null ? o.LastSpellCaster : ObjectInvalid;
        }
        return Ev(c, "SpellCaster");
    }
    [NwFunc("GetLastSpell")] static object? LastSpell(Call c) =>
        InSpellCastAt(c) ? c.Event.Int("SpellId") : c.Self?.LastSpellCastAt ?? -1;
    [NwFunc("GetLastSpellHarmful")] static object? SpellHarmful(Call c) =>
        InSpellCastAt(c) ? c.Event.Int("SpellHarmful")
        : c.Self?.LastSpellHarmful == true ? 1 : 0;

    // Module item acquired / lost events.
    [NwFunc("GetModuleItemAcquired")] static object? Acquired(Call c) => Ev(c, "AcquiredItem");
    [NwFunc("GetModuleItemAcquiredFrom")] static object? AcquiredFrom(Call c) => Ev(c, "AcquiredFrom");
    [NwFunc("GetModuleItemAcquiredBy")] static object? AcquiredBy(Call c) => Ev(c, "AcquiredBy");
    [NwFunc("GetModuleItemAcquiredStackSize")] static object? AcquiredStack(Call c) => c.Event.Int("AcquiredStack");
    [NwFunc("GetModuleItemLost")] static object? Lost(Call c) => Ev(c, "LostItem");
    [NwFunc("GetModuleItemLostBy")] static object? LostBy(Call c) => Ev(c, "LostBy");

    // Module item activation event.
    [NwFunc("GetItemActivated")] static object? Activated(Call c) => Ev(c, "ActivatedItem");
    [NwFunc("GetItemActivator")] static object? Activator(Call c) => Ev(c, "Activator");
    [NwFunc("GetItemActivatedTarget")] static object? ActivatedTarget(Call c) => Ev(c, "ActivatedTarget");
    [NwFunc("GetItemActivatedTargetLocation")] static object? ActivatedLocation(Call c) =>
        c.Event.Values.TryGetValue("ActivatedLocation", out var l) && l is Location lv ? lv : Location.Invalid;

    // Player level-up, death, respawn and rest events.
    [NwFunc("GetPCLevellingUp")] static object? LevellingUp(Call c) => Ev(c, "LevellingUp");
    [NwFunc("GetLastPlayerDied")] static object? PlayerDied(Call c) => Ev(c, "PlayerDied");
    [NwFunc("GetLastPlayerDying")] static object? PlayerDying(Call c) => Ev(c, "PlayerDying");
    [NwFunc("GetLastRespawnButtonPresser")] static object? Respawner(Call c) => Ev(c, "Respawner");
    [NwFunc("GetLastPCRested")] static object? Rested(Call c) => Ev(c, "Rester");
    [NwFunc("GetLastRestEventType")] static object? RestType(Call c) => c.Event.Int("RestEventType");

    // Module player chat event.
    [NwFunc("GetPCChatSpeaker")] static object? ChatSpeaker(Call c) => Ev(c, "ChatSpeaker");
    [NwFunc("GetPCChatMessage")] static object? ChatMessage(Call c) => c.Event.Str("ChatMessage");
    [NwFunc("GetPCChatVolume")] static object? ChatVolume(Call c) => c.Event.Int("ChatVolume");
    [NwFunc("SetPCChatMessage")]
    static object? SetChat(Call c)
    {
        // ChatChanged marks the message as rewritten by the script. Changing the volume sets no
        // such flag.
        c.Event.Set("ChatMessage", c.S(0)); c.Event.Set("ChatChanged", 1); return null;
    }
    [NwFunc("SetPCChatVolume")]
    static object? SetChatVolume(Call c)
    {
        c.Event.Set("ChatVolume", c.I(0)); return null;
    }

    // ----- Client messages and floating text -----

    // `void SendMessageToPC(object oPlayer, string sMessage)` -- only reaches a creature
    // that has a connected player session.
    [NwFunc("SendMessageToPC")]
    static object? Message(Call c)
    {
        // Creatures without a player session, such as NPCs, get nothing, and no error is raised.
        if (c.Obj<Creature>(0) is { } pc && Players.FamiliarPossession.SessionOf(pc) != null)
            c.World.Output?.SendMessage(pc, c.S(1));
        return null;
    }

    [NwFunc("SendMessageToPCByStrRef")]
    static object? MessageRef(Call c)
    {
        if (c.Obj<Creature>(0) is { } pc && Players.FamiliarPossession.SessionOf(pc) != null)
            c.World.Output?.SendMessage(pc, c.World.Resources.TlkString((uint)c.I(1)));
        return null;
    }

    // `void SendMessageToAllDMs(string sMessage)`
    [NwFunc("SendMessageToAllDMs")]
    static object? MessageDMs(Call c)
    {
        // Every call scans all objects in the world to find the DM creatures.
        foreach (var dm in c.World.AllObjects.OfType<Creature>().Where(x => x.Player?.IsDM == true))
            c.World.Output?.SendMessage(dm, c.S(0));
        return null;
    }

    // `void FloatingTextStringOnCreature(string sString, object oCreature, int bBroadcastToFaction = TRUE)`
    [NwFunc("FloatingTextStringOnCreature")]
    static object? Floating(Call c)
    {
        // A non-creature target is ignored. Broadcasting defaults to on when the argument is
        // omitted.
        if (c.Obj<Creature>(1) is { } o) c.World.Output?.FloatingText(o, c.S(0), c.I(2, 1) != 0);
        return null;
    }

    [NwFunc("FloatingTextStrRefOnCreature")]
    static object? FloatingRef(Call c)
    {
        if (c.Obj<Creature>(1) is { } o)
            c.World.Output?.FloatingText(o, c.World.Resources.TlkString((uint)c.I(0)), c.I(2, 1) != 0);
        return null;
    }

    /// <summary>ActionForceFollowObject: walk toward the leader until aborted, holding
    /// `Distance` metres off it; while the leader is in another area the action waits.
    /// Once caught up, the follower stands until the leader moves more than 3 m beyond
    /// the follow distance.</summary>
    private sealed class FollowAction : GameAction
    {
        public uint Leader;
        public float Distance;
        private MoveAction? _move;
        private bool _caughtUp;
        public override int ActionType => 35; // ACTION_MOVE_FOLLOW
        public override ActionStatus Step(World world, GameObject owner, float dt)
        {
            var l = world.Get(Leader);
            if (l == null || l.IsDestroyed) return ActionStatus.Failed;
            // The action waits rather than fails while the leader is in another area. A
            // non-creature owner waits forever.
            if (l.Area != owner.Area || owner is not Creature z) return ActionStatus.InProgress;
            if (_move == null)
            {
                // Hysteresis. With Distance 2, a follower that has not yet caught up moves once it
                // is more than 2.05 m away. After catching up it stands until the gap exceeds 5 m.
                if (Vector2.Distance(new Vector2(l.Position.X, l.Position.Y),
                    new Vector2(owner.Position.X, owner.Position.Y)) <= Distance + (_caughtUp ? 3 : 0.05f))
                {
                    _caughtUp = true; // stand until the leader walks off again
                    return ActionStatus.InProgress;
                }
                // The move ends within both creatures' personal space; a non-creature
                // leader uses a fixed minimum range.
                var leaderCreature = l as Creature;
                var minDistance = leaderCreature == null
                    ? 0.3f
                    : MoveAction.PersonalSpace(world, z) + MoveAction.PersonalSpace(world, leaderCreature) + 0.1f;
                _move = new MoveAction
                { TargetObject = Leader, Range = Distance, MinRange = minDistance, Timeout = float.MaxValue };
            }
            // A moving leader sets whether the follower runs.
            if (l is Creature leader && leader.Mode != MovementMode.Stand)
                _move.Run = leader.Mode is MovementMode.Run
                    or MovementMode.RunForwardLeft or MovementMode.RunForwardRight or MovementMode.MouseRun;
            // Whether the inner move succeeds or fails, the follow goes on. The distance check is
            // redone on the next step with the caught-up margin.
            if (_move.Step(world, owner, dt) != ActionStatus.InProgress) { _move = null; _caughtUp = true; }
            return ActionStatus.InProgress;
        }
        /// <summary>
        /// Cancel is forwarded so that an inner move in progress is cancelled along with the
        /// follow.
        /// </summary>
        public override void Cancel(World world, GameObject owner) => _move?.Cancel(world, owner);
    }
}
