/*
 * Builds and drives a Godot AnimationTree for one creature model. Setup stacks the layers: a
 * stance state machine of locomotion blend spaces, a transition with one input per MovementMode, a
 * bump one-shot, a bone-filtered arm blend, an upper-body gesture one-shot and a seekable action
 * one-shot, optionally topped by a switch to a death and down-state machine. Setup must run before
 * the other calls, and _Process does nothing until it has. Public calls mostly record clips and
 * deadlines on a private clock. _Process advances that clock each frame, then settles death and
 * down states, swaps in cast loops, switches drive inputs, expires actions and gestures, and eases
 * the arm weight and locomotion speed. PlayAction, StopAction, EndCustomSequence and RestoreAction
 * bump ActionVersion, and retimes carrying an older version are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Game;
using WelleDex.Game.Combat;
using WelleDex.Net;

namespace WelleDex.Client.Anim;

/// Code-built, pose-driven animation for one creature. It expects the exact
/// clip names from `docs/creature-animations.md` — a missing clip degrades to
/// another of the model's clips rather than erroring, so an unanimated subrace still works.
///
/// Three stances share one state machine (peaceful / combat / item-ready), each
/// with its own locomotion blend space played at the *ground* speed the server
/// streams. A one-shot layer plays combat swings and spells above the base.
public partial class CreatureAnimator : AnimationTree
{
    /// <summary>
    /// Stance names double as node names in the base state machine and in parameter paths such as
    /// parameters/base/peace/move/blend_position; the Stance setter accepts only names Setup
    /// actually built.
    /// </summary>
    public const string Peace = "peace";
    public const string Combat = "combat";
    public const string ItemReady = "item-ready";

    /// <summary>
    /// Default instance used until Setup assigns the model's profile.
    /// </summary>
    AnimationProfile _profile = new();
    /// <summary>
    /// Clip actually wired to each drive input after Setup's fallbacks; it holds every mode except
    /// the one with byte value 0, which routes to the stance machine, and UpdateDrive reads it for
    /// crossfade times and turn-step lengths.
    /// </summary>
    readonly Dictionary<MovementMode, string> _driveClips = [];
    /// <summary>
    /// Clip of the bump in flight, or empty; BeginBump compares against it so a repeated call with
    /// the same clip does not restart the one-shot.
    /// </summary>
    string _bumpAnimation = "";
    /// <summary>
    /// Arm pose clip, empty when none; _Process eases the arm blend weight toward 1 while it is set
    /// and toward 0 otherwise, over _armFade seconds.
    /// </summary>
    string _armPose = "";
    float _armFade = 0.25f;
    string _stance = Peace;
    /// <summary>
    /// Stances Setup built, in the order Peace, then Combat and ItemReady when their clips exist;
    /// _Process writes the speed parameters of each one every frame.
    /// </summary>
    readonly List<string> _stances = [];
    /// <summary>
    /// Gesture that PlayGesture asked to repeat; EndGesture refires it until _loopGestureEnd.
    /// </summary>
    string _loopGesture = "";
    /// <summary>
    /// End clip of the custom emote in progress, played by EndCustomSequence when the action runs
    /// out while the creature stands still; PlayAction clears it for any new request.
    /// </summary>
    string _customEnd = "";

    /// <summary>
    /// Nodes kept so their clips and fade times can change after the tree is built, without
    /// rebuilding it.
    /// </summary>
    AnimationNodeAnimation _gestureClip;
    AnimationNodeAnimation _actionClip;
    AnimationNodeAnimation _armClip;
    AnimationNodeAnimation _bumpClip;
    AnimationNodeTransition _drive;
    AnimationNodeOneShot _bumpShot;
    AnimationNodeOneShot _actionShot;
    AnimationNodeBlend2 _arm;
    Skeleton3D _skeleton;
    /// <summary>
    /// Current arm blend weight from 0 to 1, pushed into parameters/arm/blend_amount only when it
    /// changes.
    /// </summary>
    float _armWeight;
    AnimationLibrary _library;
    /// <summary>
    /// The absolute times below are on _clock; _actionEnd and _gestureEnd use 0 to mean nothing is
    /// scheduled.
    /// </summary>
    double _loopGestureEnd;
    /// <summary>
    /// Seconds accumulated by _Process. It does not advance while effects are frozen, so every
    /// deadline pauses with it.
    /// </summary>
    double _clock;
    double _actionEnd;
    double _gestureEnd;
    /// <summary>
    /// Clock time the current action clip began; CaptureAction reports the clip position from it.
    /// </summary>
    double _actionStarted;
    /// <summary>
    /// Seconds after an action starts during which movement does not cancel it.
    /// </summary>
    float _actionMoveGrace;
    bool _effectFrozen;
    /// <summary>
    /// Callback mode in effect before a freeze, restored when the freeze ends.
    /// </summary>
    AnimationMixer.AnimationCallbackModeProcess _unfrozenProcess;
    bool _dead;
    /// <summary>
    /// True when Setup found a corpse clip and built the death layer; without it SetDown does
    /// nothing and SetDead only ends the action, gesture and bump.
    /// </summary>
    bool _hasDeath;
    /// <summary>
    /// True while a get-up chain plays; UpdateLife switches back to the alive input once the death
    /// machine reaches recovered.
    /// </summary>
    bool _recovering;
    /// <summary>
    /// Clock time the current fall began, set back by the fall length when the fall should count as
    /// already finished.
    /// </summary>
    double _deathStartedAt;
    string _fallClip = "";
    string _corpseClip = "";
    /// <summary>
    /// First recovery node AddLifeLayer created, recover or stand, or empty when the model has no
    /// get-up clip.
    /// </summary>
    string _recoverState = "";

    /// Ground speed streamed by the server; it drives locomotion blending and
    /// the playback rate of the directional clips.
    public float GroundSpeed;
    /// <summary>
    /// _requestedDrive is what the server asked for; _shownDrive is the input actually playing,
    /// which UpdateDrive may hold back or demote.
    /// </summary>
    MovementMode _requestedDrive;
    MovementMode _shownDrive;
    /// <summary>
    /// Seconds left in the turn step being shown; a turn plays at least one full clip length before
    /// a stand request takes effect.
    /// </summary>
    float _turnStepRemaining;
    bool _hasCombatWalk;
    /// <summary>
    /// Blend between the plain and combat walk clips on the Walk input, moved toward 1 in the
    /// combat stance.
    /// </summary>
    float _combatWalkWeight;
    /// <summary>
    /// Smoothed ground speed feeding the stance blend spaces; it trails GroundSpeed and is zeroed
    /// when a stop freezes the outgoing drive clip.
    /// </summary>
    float _baseSpeed;
    public MovementMode DriveMode => _shownDrive;
    /// <summary>
    /// Counts every switch of the drive input made by UpdateDrive.
    /// </summary>
    public int DriveTransitions { get; private set; }

    /// <summary>
    /// Preferred clip per drive mode; Setup replaces a missing one with the idle clip for turns and
    /// the walk clip otherwise, so these names need not exist in the model.
    /// </summary>
    string DriveClip(MovementMode mode) => mode switch
    {
        MovementMode.TurnLeft or MovementMode.TurnRight => "pauseturn",
        MovementMode.StrafeLeft => "pausewalkl",
        MovementMode.StrafeRight => "pausewalkr",
        MovementMode.Walk or MovementMode.Backward or MovementMode.MouseWalk =>
            _profile.Walk,
        MovementMode.Run or MovementMode.MouseRun => _profile.Run,
        MovementMode.WalkForwardLeft => "pausewalkfl",
        MovementMode.WalkForwardRight => "pausewalkfr",
        MovementMode.RunForwardLeft => "runfl",
        MovementMode.RunForwardRight => "runfr",
        _ => _profile.Idle
    };

    /// <summary>
    /// Only records the request; UpdateDrive applies it on the next frame. Passing finishTurn false
    /// drops the remaining turn time, so a stop is not held back by a turn step.
    /// </summary>
    public void SetDrive(MovementMode mode, bool finishTurn = true)
    {
        _requestedDrive = mode;
        if (!finishTurn) _turnStepRemaining = 0;
    }

    void UpdateDrive(float dt)
    {
        if (_hasCombatWalk)
        {
            // The weight moves by dt / Fade(CombatWalk) each frame, so a full swap takes that fade
            // time: with a 0.3 s fade and 0.1 s frames it reaches 1 in three frames.
            _combatWalkWeight = Mathf.MoveToward(
                _combatWalkWeight, _stance == Combat ? 1 : 0, dt / Fade(_profile.CombatWalk));
            Set("parameters/drive_Walk/stance/blend_amount", _combatWalkWeight);
        }
        bool turningStep =
            _shownDrive is MovementMode.TurnLeft or MovementMode.TurnRight;
        _turnStepRemaining = Math.Max(0, _turnStepRemaining - dt);
        var requested = _requestedDrive;
        // A stand request while a turn step still runs keeps the turn showing until the step has
        // played out.
        if (requested == MovementMode.Stand && turningStep && _turnStepRemaining > 0)
            requested = _shownDrive;
        // Any motion below walk speed uses the idle clip's slower playback.
        if (requested is MovementMode.Walk or MovementMode.Run)
        {
            // Hysteresis: entering Walk or Run needs 99.9% of the profile speed, staying in it
            // needs 99%. With WalkSpeed 2, walking starts at 1.998 and stops below 1.98, so small
            // jitter in the streamed speed cannot flip the drive every frame.
            float threshold = (requested == MovementMode.Run ? _profile.RunSpeed : _profile.WalkSpeed)
                * (_shownDrive == requested ? 0.99f : 0.999f);
            if (GroundSpeed < threshold) requested = MovementMode.Stand;
        }
        if (requested != _shownDrive)
        {
            // The crossfade time comes from the clip being left when stopping, and from the clip
            // being entered otherwise.
            string outgoing = requested == MovementMode.Stand
                ? _driveClips[_shownDrive] : _driveClips[requested];
            // True only for a real stop request, not for a walk or run demoted to Stand by low
            // speed.
            bool turnIn = requested == MovementMode.Stand && _requestedDrive == MovementMode.Stand;
            // Settling to a stop freezes the outgoing clip and the base
            // locomotion speed, so the body fades out in place.
            if (turnIn)
            {
                Set($"parameters/drive_{_shownDrive}/rate/scale", 0f);
                _baseSpeed = 0;
            }
            DriveTransitions++;
            _shownDrive = requested;
            // Stops blend in at most 0.1 s; other switches use the full profile fade of the chosen
            // clip.
            _drive.XfadeTime = turnIn ? Math.Min(0.1f, Fade(outgoing)) : Fade(outgoing);
            // Transition input names are the MovementMode names set in Setup, so ToString selects
            // the matching port.
            Set("parameters/drive/transition_request", requested.ToString());
            // Entering a turn arms a step lasting one full turn clip; any other mode clears it.
            _turnStepRemaining = requested is MovementMode.TurnLeft or MovementMode.TurnRight
                ? (float)_library.GetAnimation(outgoing).Length : 0;
        }
        else if (turningStep && _requestedDrive != MovementMode.Stand
            && _turnStepRemaining <= 0)
            _turnStepRemaining = (float)
                _library.GetAnimation(_driveClips[_shownDrive]).Length;
        if (_shownDrive == MovementMode.Stand) return;
        // Walk and run clips play at ground speed divided by the profile speed: with WalkSpeed 2
        // and GroundSpeed 1 the walk plays at 0.5. Backward negates the rate so the walk clip
        // plays in reverse, and other modes keep rate 1. The 0.01 floor avoids dividing by a zero
        // profile speed.
        float speedScale = _shownDrive switch
        {
            MovementMode.Backward => -GroundSpeed / Math.Max(0.01f, _profile.WalkSpeed),
            MovementMode.Walk or MovementMode.MouseWalk =>
                GroundSpeed / Math.Max(0.01f, _profile.WalkSpeed),
            MovementMode.Run or MovementMode.MouseRun =>
                GroundSpeed / Math.Max(0.01f, _profile.RunSpeed),
            _ => 1f
        };
        Set($"parameters/drive_{_shownDrive}/rate/scale", speedScale);
    }

    /// <summary>
    /// Pending holding loop and the clock time to switch to it; an empty name means no switch is
    /// scheduled.
    /// </summary>
    string _castLoop = "";
    double _castLoopAt;
    /// <summary>
    /// Down-state nodes AddChain actually created; SetDown refuses or reroutes any target missing
    /// here.
    /// </summary>
    readonly HashSet<string> _downStates = new();
    CreatureAnimator.DownKind _down;
    double _downStartedAt;
    /// <summary>
    /// Fall clip chosen for each down kind; its length times the move to the resting pose in
    /// UpdateDown.
    /// </summary>
    string _sleepFall = "";
    string _kdFall = "";
    string _kdFrontFall = "";

    /// <summary>
    /// Extra seconds a chained reach holds beyond its budget.
    /// </summary>
    public const float ReachChainHold = 0.5f;

    public enum DownKind { None, Asleep, KnockedDown, KnockedForward }

    /// <summary>
    /// Stages one of the listed casting clips as its shot followed by its holding loop. It returns
    /// false for any other clip, a non-positive duration or a missing loop clip, and PlayAction
    /// then plays the clip plainly.
    /// </summary>
    bool TryCastSequence(string clip, float duration)
    {
        // Only casting clips with a holding loop are staged as shot then hold.
        if (duration <= 0f || clip switch
        {
            "castout" or "ccastout" or "castself" or "castarea"
                or "sitcross" or "castpoint" or "castup" or "getlow" => false,
            _ => true
        }) return false;
        // sitcross holds in sitcrossps; every other staged clip holds in its own name plus lp.
        var loop = clip == "sitcross" ? "sitcrossps" : clip + "lp";
        if (!HasClip(loop)) return false;

        var shot = _library.GetAnimation(clip);
        shot.LoopMode = Animation.LoopModeEnum.Pingpong;
        // PlayAction gets no duration here, so its own TryCastSequence call returns false and it
        // plays the clip plainly. It also resets any earlier cast loop before the one scheduled
        // below.
        PlayAction(clip);
        // The clip plays at its own length; whatever remains of the server's
        // budget is spent in its holding loop.
        _actionEnd = _clock + duration;
        // Example: a 3 s budget on a 1.2 s shot switches to the loop at 1.2 s and ends at 3 s. A
        // budget no longer than the shot schedules no loop.
        if (duration > shot.Length)
        {
            _castLoop = loop;
            _castLoopAt = _clock + shot.Length;
        }
        return true;
    }

    /// Reaches for something. `duration` is the server's put-down budget; a
    /// `chained` reach holds a little longer so the next item's reach continues
    /// the same motion instead of straightening between takes.
    public void PlayReach(float duration, bool chained)
    {
        if (_dead) return;
        // Resolved name, possibly a c-prefixed or aliased variant, used to recognise a reach that
        // is already playing.
        var clip = Resolve("getlow");
        // Same clip as the reach already in flight: extend it in place. The
        // blend never restarts, so the motion cannot change speed between two
        // items of one call. Any other animation playing (the reader's sit) is
        // interrupted like any other emote.
        var wait = chained ? ReachChainHold : 0f;
        if (duration > 0f && _actionEnd > _clock && (_actionClip.Animation == clip || _actionClip.Animation == clip + "lp"))
        {
            // Example: with the 0.5 s hold, a chained item with a 1 s budget sets the end 1.5 s
            // from now.
            _actionEnd = _clock + duration + wait;
            return;
        }
        // Passes the unresolved name; PlayAction resolves it again and, given a budget and a
        // getlowlp clip, stages it through TryCastSequence.
        PlayAction("getlow", duration);
        // A chained reach adds its hold on top of the budget.
        if (_actionEnd > _clock && _actionClip.Animation == clip)
            _actionEnd += wait;
    }
    /// Ends an open reach whose hold may outlive it, but only while it is
    /// still the one playing.
    public void EndReach()
    {
        // Stops only the reach or its loop, so a later action that replaced it is left alone.
        var clip = Resolve("getlow");
        if (_actionEnd > _clock && (_actionClip.Animation == clip
            || _actionClip.Animation == clip + "lp"))
            StopAction();
    }

    /// <summary>
    /// Retimes when ccastout gives way to ccastoutlp. The seconds count from now, so zero switches
    /// on the next frame, and a negative or non-finite time is ignored.
    /// </summary>
    public void SetCreatureCastRelease(ulong version, float seconds)
    {
        // Only the creature cast still playing for this version is retimed.
        if (version != ActionVersion || _actionEnd <= _clock
            || !float.IsFinite(seconds) || seconds < 0
            || _actionClip.Animation != "ccastout" || !HasClip("ccastoutlp")) return;
        // Switch to the holding loop at the release time the server declared.
        _castLoop = "ccastoutlp";
        _castLoopAt = _clock + seconds;
    }

    /// <summary>
    /// Cancels any scheduled loop switch. Each fresh action and each stop calls it, so a stale
    /// switch cannot swap the clip of a later action.
    /// </summary>
    void ResetCastSequence()
    {
        _castLoop = "";
        _castLoopAt = 0;
    }

    /// <summary>
    /// Once the scheduled time passes, swaps the one-shot's clip to the holding loop. It does not
    /// bump ActionVersion, so retimes keyed to the original action still apply, and _actionEnd is
    /// kept.
    /// </summary>
    void UpdateCastSequence()
    {
        if (_castLoop.Length == 0 || _clock < _castLoopAt) return;
        _library.GetAnimation(_castLoop).LoopMode = Animation.LoopModeEnum.Linear;
        _actionClip.Animation = _castLoop;
        // The reach and sit holds start with no fade-in and fade out over their profile time.
        if (_castLoop is "getlowlp" or "sitcrossps")
        {
            _actionShot.FadeInTime = 0;
            _actionShot.FadeOutTime = Fade(_castLoop);
        }
        // New clip, same one-shot: rewind and request again.
        _actionStarted = _clock;
        Set("parameters/action_seek/seek_request", 0.0);
        Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        ResetCastSequence();
    }

    /// <summary>
    /// Adds the sleep and knock-down chains to the death machine. Each First call takes the first
    /// clip the model has; an empty pick makes AddChain skip that step, so the state is absent from
    /// _downStates and SetDown refuses or bypasses it.
    /// </summary>
    void AddDownStates(AnimationNodeStateMachine death)
    {
        string idle = Pick(_profile.Idle);
        // Guards against a second recovered node, which AddLifeLayer normally adds already.
        if (!death.HasNode("recovered")) death.AddNode("recovered",
            new AnimationNodeAnimation { Animation = idle });
        _sleepFall = First("kdfnt", "ckdfnt", "kdbck", "ckdbck");
        _kdFall = First("kdbck", "ckdbck", "kdfnt", "ckdfnt");
        // Falls, rests and get-ups are separate chains. Each fall advances to its resting pose at
        // its end, and SetDown starts a get-up chain directly, since no transition leads from a
        // resting pose to a get-up.
        AddChain(death,
            ("sleepfall", _sleepFall, false),
            ("sleep", First("deadfnt", "cdeadfnt", "kdfntps", "ckdfntps",
                "cdead", "deadbck"), false));
        AddChain(death, ("wake", First("gutokdf", "cgutokdf", "cguptokdf",
            "gutokdb", "cgutokdb")), ("wakestand", First("gustandf",
            "cgustandf", "gustandb", "cgustandb")), ("recovered", "", true));
        // Loop flags are set on the shared library clip, so when one clip serves two states the
        // later chain's setting holds; kdfntps, for example, can be picked for both sleep and kdf.
        AddChain(death,
            ("kdfall", _kdFall, false),
            ("kd", First("kdbckps", "ckdbckps", "kdfntps", "ckdfntps"), true));
        AddChain(death, ("kdstand", First("gustandb", "cgustandb", "gustandf",
            "cgustandf")), ("recovered", "", true));
        _kdFrontFall = First("kdfnt", "ckdfnt", "kdbck", "ckdbck");
        AddChain(death,
            ("kdffall", _kdFrontFall, false),
            ("kdf", First("kdfntps", "ckdfntps", "kdbckps", "ckdbckps"),
                true));
        AddChain(death, ("kdfstand", First("gustandf", "cgustandf",
            "gustandb", "cgustandb")), ("recovered", "", true));
    }

    /// <summary>
    /// Empty when the model has none of the candidates.
    /// </summary>
    string First(params string[] clips) =>
        clips.FirstOrDefault(HasClip) ?? "";

    /// <summary>
    /// Adds each step as a node and links it to the last step added with an automatic transition. A
    /// step with an empty clip is skipped without becoming the previous node, so its neighbours
    /// link directly: with no wake clip the chain is just wakestand to recovered. The recovered
    /// step is only linked, never created or looped here.
    /// </summary>
    void AddChain(AnimationNodeStateMachine sm,
        params (string Node, string Clip, bool Loop)[] chain)
    {
        string previous = "";
        foreach (var (node, clip, loop) in chain)
        {
            if (node != "recovered")
            {
                if (clip.Length == 0) continue;
                if (!sm.HasNode(node)) sm.AddNode(node,
                    new AnimationNodeAnimation { Animation = clip });
                _library.GetAnimation(clip).LoopMode = loop
                    ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
                _downStates.Add(node);
            }
            // HasTransition keeps the same pair from being linked twice, and HasNode above lets a
            // state reused by name keep its first clip.
            if (previous.Length > 0 && !sm.HasTransition(previous, node))
                sm.AddTransition(previous, node,
                    new AnimationNodeStateMachineTransition
                    {
                        AdvanceMode = AnimationNodeStateMachineTransition.AdvanceModeEnum.Auto,
                        // Each step plays to its end before the next begins.
                        SwitchMode =
                            AnimationNodeStateMachineTransition.SwitchModeEnum.AtEnd,
                        XfadeTime = node == "recovered" ? 0.2f
                            : Math.Min(0.25f, Fade(clip))
                    });
            previous = node;
        }
    }

    /// <summary>
    /// Shorthand overloads for chains whose leading steps do not loop.
    /// </summary>
    void AddChain(AnimationNodeStateMachine sm,
        (string Node, string Clip) a, (string Node, string Clip) b,
        (string Node, string Clip, bool Loop) c) =>
        AddChain(sm, (a.Node, a.Clip, false), (b.Node, b.Clip, false), c);

    void AddChain(AnimationNodeStateMachine sm,
        (string Node, string Clip) a, (string Node, string Clip, bool Loop) b) =>
        AddChain(sm, (a.Node, a.Clip, false), b);

    /// <summary>
    /// Lays the creature down or stands it back up through the death machine. Nothing happens for a
    /// repeat of the current kind, while dead, or without a death layer; otherwise any action,
    /// gesture and bump end first.
    /// </summary>
    public void SetDown(DownKind kind, bool immediate = false)
    {
        if (_down == kind || _dead || !_hasDeath) return;
        var previous = _down;
        _down = kind;
        var death = (AnimationNodeStateMachinePlayback)Get("parameters/death/playback");
        StopAction();
        StopGesture();
        EndBump();
        // A fall state is used unless the call is immediate or the fall is missing, in which case
        // the resting pose starts at once. For None the get-up follows the kind being left: Asleep
        // uses wake, or wakestand when wake is missing; KnockedForward uses kdfstand; KnockedDown
        // uses kdstand. An immediate None jumps to recovered.
        string target = kind switch
        {
            DownKind.Asleep => immediate || !_downStates.Contains("sleepfall")
                ? "sleep" : "sleepfall",
            DownKind.KnockedDown => immediate || !_downStates.Contains("kdfall")
                ? "kd" : "kdfall",
            DownKind.KnockedForward => immediate || !_downStates.Contains("kdffall")
                ? "kdf" : "kdffall",
            _ => immediate ? "recovered" : previous switch
            {
                DownKind.Asleep => _downStates.Contains("wake") ? "wake" : "wakestand",
                DownKind.KnockedForward => "kdfstand",
                _ => "kdstand"
            }
        };
        // A down kind whose state the model lacks is refused and the previous down state is kept.
        if (kind != DownKind.None && !_downStates.Contains(target))
        { _down = previous; return; }
        // A missing get-up state falls back to recovered, so the stand-up is instant.
        if (kind == DownKind.None && target != "recovered"
            && !_downStates.Contains(target)) target = "recovered";
        _downStartedAt = _clock;
        death.Start(target, true);
        // While a get-up chain plays, the death machine stays on screen until UpdateLife sees
        // recovered.
        _recovering = kind == DownKind.None && target != "recovered";
        Set("parameters/life/transition_request",
            kind != DownKind.None || _recovering ? "dead" : "alive");
    }
    public bool IsDown => _down != DownKind.None;

    /// <summary>
    /// Moves from a fall to its resting pose once the fall clip's full length has passed since
    /// SetDown. Example: a 1.4 s fall started at clock 10 travels to its resting state from clock
    /// 11.4.
    /// </summary>
    void UpdateDown()
    {
        if (_down == DownKind.None) return;
        var death = (AnimationNodeStateMachinePlayback)Get("parameters/death/playback");
        var node = (string)death.GetCurrentNode();
        string final = _down switch
        {
            DownKind.Asleep => _sleepFall,
            DownKind.KnockedForward => _kdFrontFall,
            _ => _kdFall
        };
        if ((node == "sleepfall" || node == "kdfall" || node == "kdffall")
            && final.Length > 0 && _clock - _downStartedAt
                >= _library.GetAnimation(final).Length)
            death.Travel(node switch
            {
                "sleepfall" => "sleep",
                "kdffall" => "kdf",
                _ => "kd"
            }, true);
    }

    /// Builds the state machine once the model and its bones are known.
    public void Setup(AnimationLibrary library, Skeleton3D skeleton, AnimationProfile profile)
    {
        // Most other methods read the library, skeleton and nodes stored here, so Setup must come
        // first.
        _profile = profile;
        _library = library;
        _skeleton = skeleton;
        AddAnimationLibrary("", library);

        // Stance clips present in the model are set to loop; missing ones are skipped.
        foreach (var clip in new[] { profile.Idle, profile.Walk, profile.Run,
            profile.CombatIdle, profile.CombatWalk, profile.ItemReady })
            if (library.HasAnimation(clip))
                library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;

        var root = new AnimationNodeBlendTree();
        var stance = new AnimationNodeStateMachine();
        // Peace is always built; Pick substitutes the library's first clip for any missing idle,
        // walk or run.
        stance.AddNode(Peace, Locomotion(Pick(profile.Idle), Pick(profile.Walk), Pick(profile.Run)),
            new Vector2(200, 0));
        _stances.Add(Peace);
        // An automatic transition from Start makes Peace the initial stance.
        var peaceIn = new AnimationNodeStateMachineTransition
        { AdvanceMode = AnimationNodeStateMachineTransition.AdvanceModeEnum.Auto };
        stance.AddTransition("Start", Peace, peaceIn);

        // Combat is built only when the model has the combat idle clip; its walk falls back to the
        // plain walk.
        bool hasCombat = library.HasAnimation(profile.CombatIdle);
        if (hasCombat)
        {
            string walk = library.HasAnimation(profile.CombatWalk)
                ? profile.CombatWalk : Pick(profile.Walk);
            stance.AddNode(Combat, Locomotion(profile.CombatIdle, walk, Pick(profile.Run)),
                new Vector2(400, 0));
            stance.AddTransition(Peace, Combat, Crossfade(Fade(profile.CombatIdle)));
            stance.AddTransition(Combat, Peace, Crossfade(Fade(profile.Idle)));
            _stances.Add(Combat);
        }
        if (library.HasAnimation(profile.ItemReady))
        {
            stance.AddNode(ItemReady, Locomotion(profile.ItemReady, Pick(profile.Walk), Pick(profile.Run)),
                new Vector2(600, 0));
            // ItemReady links both ways with every stance built so far, so any stance can enter or
            // leave it.
            foreach (var other in _stances)
            {
                stance.AddTransition(other, ItemReady, Crossfade(Fade(profile.ItemReady)));
                stance.AddTransition(ItemReady, other, Crossfade(Fade(profile.Idle)));
            }
            _stances.Add(ItemReady);
        }
        root.AddNode("base", stance, new Vector2(0, 0));

        // Directional locomotion is chosen by the server command. Each
        // direction owns its own clip and playback rate.
        var modes = Enum.GetValues<MovementMode>();
        // One input per MovementMode. Each mode's byte value is its port, so the enum values must
        // run from 0 to one below the number of modes.
        _drive = new() { InputCount = modes.Length, XfadeTime = Fade(profile.Idle) };
        root.AddNode("drive", _drive);
        foreach (var mode in modes)
        {
            int port = (byte)mode;
            _drive.SetInputName(port, mode.ToString());
            // Port 0 carries the stance machine and is not reset on entry, which keeps its
            // locomotion phase; the directional inputs restart their clips each time they are
            // chosen.
            _drive.SetInputReset(port, (byte)mode != 0);
            if ((byte)mode == 0) { root.ConnectNode("drive", port, "base"); continue; }
                string clip = DriveClip(mode);
                // A missing directional clip becomes the idle clip for turns and the walk clip
                // otherwise.
                if (!HasClip(clip)) clip = Pick(mode is MovementMode.TurnLeft
                    or MovementMode.TurnRight
                    ? profile.Idle : profile.Walk);
                _driveClips[mode] = clip;
                _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
                var input = new AnimationNodeBlendTree();
                input.AddNode("clip", new AnimationNodeAnimation { Animation = clip });
                input.AddNode("rate", new AnimationNodeTimeScale());
                // The Walk input blends its clip with the combat walk through a Blend2 that
                // UpdateDrive weights by stance; without a combat walk clip it is just the clip
                // and its rate.
                if (mode == MovementMode.Walk && HasClip(profile.CombatWalk))
                {
                    _hasCombatWalk = true;
                    input.AddNode(Combat,
                        new AnimationNodeAnimation { Animation = profile.CombatWalk });
                    input.AddNode("stance", new AnimationNodeBlend2());
                    input.ConnectNode("stance", 0, "clip");
                    input.ConnectNode("stance", 1, Combat);
                    input.ConnectNode("rate", 0, "stance");
                }
                else input.ConnectNode("rate", 0, "clip");
                input.ConnectNode("output", 0, "rate");
                root.AddNode("drive_" + mode, input);
                root.ConnectNode("drive", port, "drive_" + mode);
        }

        // Bump plays a looping clip over the drive output with 0.1 s fades; BeginBump swaps its
        // clip before firing.
        _bumpClip = new() { Animation = Pick(profile.Idle) };
        _bumpShot = new()
        {
            FadeInTime = 0.1f, FadeOutTime = 0.1f
        };
        root.AddNode("bump_clip", _bumpClip, new(0, -200));
        root.AddNode("bump", _bumpShot, new(100, 0));

        // The arm layer blends its clip over only those bones SetArmPose enables in the filter.
        _armClip = new() { Animation = Pick(profile.Idle) };
        _arm = new AnimationNodeBlend2 { FilterEnabled = true };
        root.AddNode("arm_clip", _armClip, new(0, 200));
        root.AddNode("arm", _arm, new(150, 0));

        // Gestures fade in over 0.25 s and out over 0.35 s.
        _gestureClip = new() { Animation = Pick(profile.Idle) };
        var gesture = new AnimationNodeOneShot { FadeInTime = 0.25, FadeOutTime = 0.35f, FilterEnabled = true };
        // Gestures play on the upper body only; without that bone they play whole.
        int upperBody = skeleton.FindBone(profile.UpperBodyRoot);
        if (upperBody < 0) upperBody = ModelBuilder.FindBone(skeleton, profile.UpperBodyRoot);
        if (upperBody >= 0)
        {
            // Every bone under the upper-body root, the root included, passes the gesture filter.
            foreach (int bone in Subtree(skeleton, upperBody))
                gesture.SetFilterPath(
                    new NodePath($"{skeleton.Name}:{skeleton.GetBoneName(bone)}"), true);
        }
        else gesture.FilterEnabled = false;
        root.AddNode("gesture_clip", _gestureClip, new(0, 200));
        root.AddNode("gesture", gesture, new(250, 0));

        // The action one-shot sits highest in the chain, so an active action overrides gestures,
        // arm poses, bumps and locomotion.
        _actionClip = new() { Animation = Pick(profile.Idle) };
        var action = new AnimationNodeOneShot { FadeInTime = 0.12f, FadeOutTime = 0.25 };
        _actionShot = action;
        root.AddNode("action_clip", _actionClip, new(250, 200));
        // A time seek ahead of the action clip lets a restarted or restored
        // action begin at an exact position.
        root.AddNode("action_seek", new AnimationNodeTimeSeek());
        root.AddNode("action", action, new(500, 0));

        // Layer order from bottom to top is drive, bump, arm, gesture, action; AddLifeLayer
        // connects the top to the output.
        root.ConnectNode("bump", 0, "drive");
        root.ConnectNode("bump", 1, "bump_clip");
        root.ConnectNode("arm", 0, "bump");
        root.ConnectNode("arm", 1, "arm_clip");
        root.ConnectNode("gesture", 0, "arm");
        root.ConnectNode("gesture", 1, "gesture_clip");
        root.ConnectNode("action", 0, "gesture");
        root.ConnectNode("action_seek", 0, "action_clip");
        root.ConnectNode("action", 1, "action_seek");
        AddLifeLayer(root);
        TreeRoot = root;
        Active = true;
    }

    /// <summary>
    /// Returns the clip if present, otherwise the library's first clip; the requested name comes
    /// back only when the library is empty.
    /// </summary>
    string Pick(string clip)
    {
        if (_library.HasAnimation(clip)) return clip;
        return _library.GetAnimationList().FirstOrDefault()?.ToString() ?? clip;
    }

    public bool HasClip(string clip) =>
        _library != null && _library.HasAnimation(clip);

    /// <summary>
    /// Returns the bump clip's length, at least 0.01 s, or 0.5 s when not even the fallback exists.
    /// A missing clip falls back to cwalk, then to the profile walk.
    /// </summary>
    public float BeginBump(string clip)
    {
        if (!HasClip(clip)) clip = HasClip("cwalk") ? "cwalk" : Pick(_profile.Walk);
        if (!HasClip(clip)) return 0.5f;
        // A bump that is already active with the same clip keeps running instead of refiring.
        bool running = _bumpAnimation == clip && (bool)Get("parameters/bump/active");
        _bumpAnimation = clip;
        _bumpClip.Animation = clip;
        _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
        if (!running)
            Set("parameters/bump/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        return (float)Math.Max(0.01, _library.GetAnimation(clip).Length);
    }

    public void EndBump()
    {
        _bumpAnimation = "";
        if ((bool)Get("parameters/bump/active"))
            Set("parameters/bump/request", (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
    }

    /// <summary>
    /// Tries the name as given, then its c-prefixed form, then the weapon swing alias. It returns
    /// the original name when none exists, so callers still check HasClip.
    /// </summary>
    public string Resolve(string clip)
    {
        if (HasClip(clip)) return clip;
        if (HasClip("c" + clip)) return "c" + clip;
        string alias = WeaponStances.SwingAlias(clip);
        return alias == null || !HasClip(alias) ? clip : alias;
    }

    public string Stance
    {
        get => _stance;
        set
        {
            // Unknown or unbuilt stances are ignored, for example Combat on a model without a
            // combat idle clip.
            if (value == _stance || !_stances.Contains(value)) return;
            _stance = value;
            ((AnimationNodeStateMachinePlayback)Get("parameters/base/playback")).Travel(value, true);
        }
    }

    /// <summary>
    /// Sets a limb pose layered on the bones under root. An unknown clip clears the pose, and
    /// clearing keeps the current arm clip while _Process fades the weight out. A root bone that
    /// cannot be found leaves the existing pose unchanged.
    /// </summary>
    public void SetArmPose(string clip, string root, float fade = 0.25f)
    {
        if (clip.Length > 0 && !HasClip(clip)) clip = "";
        if (clip == _armPose) return;
        // The floor keeps _Process from dividing by zero when it eases the weight.
        _armFade = Math.Max(0.01f, fade);
        if (clip.Length == 0)
        {
            _armPose = "";
            return;
        }
        int rootBone = _skeleton.FindBone(root);
        if (rootBone < 0) rootBone = ModelBuilder.FindBone(_skeleton, root);
        if (rootBone < 0) return;
        _armPose = clip;
        _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
        _armClip.Animation = clip;
        // Every bone is filtered out first and then the subtree under the root is filtered in, so
        // bones from a previous pose do not linger.
        for (int bone = 0; bone < _skeleton.GetBoneCount(); bone++)
            _arm.SetFilterPath(
                new NodePath($"{_skeleton.Name}:{_skeleton.GetBoneName(bone)}"), false);
        foreach (int bone in Subtree(_skeleton, rootBone))
            _arm.SetFilterPath(
                new NodePath($"{_skeleton.Name}:{_skeleton.GetBoneName(bone)}"), true);
    }

    public string ArmPose => _armPose;

    /// <summary>
    /// Resolves and fires a gesture. A positive duration loops the clip until that time has passed;
    /// otherwise it plays once for its length, at least 0.1 s.
    /// </summary>
    public void PlayGesture(string clip, float duration = 0f)
    {
        if (_dead) return;
        clip = Resolve(clip);
        if (!HasClip(clip)) return;
        if (duration > 0f)
        {
            _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
            _loopGesture = clip;
            _loopGestureEnd = _clock + duration;
        }
        FireGesture(clip, duration > 0f ? duration
            : Math.Max(0.1f, _library.GetAnimation(clip).Length));
    }

    /// <summary>
    /// Each firing restarts the gesture one-shot and sets the clock time at which _Process calls
    /// EndGesture.
    /// </summary>
    void FireGesture(string clip, double seconds)
    {
        _gestureClip.Animation = clip;
        Set("parameters/gesture/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        _gestureEnd = _clock + seconds;
    }

    public void StopGesture()
    {
        _loopGesture = "";
        EndGesture();
    }

    void EndGesture()
    {
        _gestureEnd = 0;
        // A looping gesture refires until its own end.
        if (_loopGesture.Length > 0 && _clock < _loopGestureEnd)
        {
            FireGesture(_loopGesture, _loopGestureEnd - _clock);
            return;
        }
        _loopGesture = "";
        if ((bool)Get("parameters/gesture/active"))
            Set("parameters/gesture/request", (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
    }

    /// <summary>
    /// Starts a full-body action; a dead creature ignores it. Custom emotes, the idle clips, staged
    /// casts and plain clips each take their own path, and a positive duration loops a plain clip
    /// for that long instead of its own length.
    /// </summary>
    public void PlayAction(string clip, float duration = 0f)
    {
        if (_dead) return;
        // A pending custom end clip is saved and cleared; only an idle request puts it back, so
        // the emote can finish with it.
        string customEnd = _customEnd;
        _customEnd = "";
        if (TryCustomSequence(clip, duration)) return;
        // CustomFallback runs before Resolve, so a custom emote the model lacks plays its
        // substitute clip.
        clip = Resolve(CustomFallback(clip));
        if (!HasClip(clip)) return;
        ResetCastSequence();
        // Asking for the idle pose ends whatever is playing.
        if (clip == Pick(_profile.Idle) || clip == _profile.CombatIdle)
        {
            _customEnd = customEnd;
            // EndCustomSequence plays the saved end clip if there is one; otherwise the action
            // stops in a way that lets a sitter stand up.
            if (!EndCustomSequence()) StopAction(true);
            StopGesture();
            return;
        }
        if (TryCastSequence(clip, duration)) return;
        if (duration > 0f)
            _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
        _actionClip.Animation = clip;
        _actionClip.PlayMode = AnimationNodeAnimation.PlayModeEnum.Forward;
        // The new version invalidates pending RetimeAction and SetCreatureCastRelease calls meant
        // for the previous action.
        ActionVersion++;
        _actionStarted = _clock;
        // drwright and drwleft fade in and out over their profile times, and the getlow clips fade
        // out over theirs; every other clip fades in over 0.12 s and out over 0.25 s.
        _actionShot.FadeInTime = clip is "drwright" or "drwleft" ? Fade(clip) : 0.12f;
        _actionShot.FadeOutTime = clip is "getlow" or "getlowlp" or "drwright" or "drwleft"
            ? Fade(clip) : 0.25f;
        // Seeking to 0 restarts the clip even when the one-shot is already playing another action.
        Set("parameters/action_seek/seek_request", 0.0);
        Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        _actionEnd = _clock + (duration > 0f ? duration
            : Math.Max(0.1f, _library.GetAnimation(clip).Length));
        // For the first 0.3 s, movement faster than 0.3 does not cut the action short.
        _actionMoveGrace = 0.3f;
    }

    /// <summary>
    /// Ends the current action. With recoverSitting, a sitting creature stands up through
    /// TryStandFromSitting instead of snapping out of the pose.
    /// </summary>
    public void StopAction(bool recoverSitting = false)
    {
        // A sitter already standing up finishes doing so.
        if (recoverSitting && !_dead && _actionEnd > _clock
            && _actionClip.Animation == "sitcross"
            && _actionClip.PlayMode == AnimationNodeAnimation.PlayModeEnum.Backward) return;
        if (recoverSitting && TryStandFromSitting()) return;
        _customEnd = "";
        // Bumping the version turns late retimes of the stopped action into no-ops.
        ActionVersion++;
        ResetCastSequence();
        _actionEnd = 0;
        if (IsActionPlaying)
            Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
    }

    public bool IsActionPlaying => (bool)Get("parameters/action/active");

    public ulong ActionVersion { get; private set; }

    /// <summary>
    /// Applies a server correction to the action with the given version: the remaining seconds
    /// count from now, and zero or less stops it. A stale version, no scheduled action or a
    /// non-finite value is ignored.
    /// </summary>
    public void RetimeAction(ulong version, float remaining)
    {
        if (version != ActionVersion || _actionEnd <= 0 || !float.IsFinite(remaining)) return;
        if (remaining <= 0f)
        {
            StopAction();
            return;
        }
        _actionEnd = _clock + remaining;
    }

    public override void _Process(double delta)
    {
        // Does nothing before Setup or while frozen, so _clock and every deadline pause.
        if (TreeRoot == null || _effectFrozen) return;
        _clock += delta;
        UpdateLife();
        UpdateCastSequence();
        UpdateDrive((float)delta);
        _actionMoveGrace -= (float)delta;
        // An action ends on time, or once the creature starts moving.
        if (_actionEnd > 0 && (_clock >= _actionEnd
            || GroundSpeed > 0.3f && _actionMoveGrace <= 0f))
        {
            // An action that ends while the creature stands still first tries the custom emote's
            // end clip, then sitter recovery. Once the creature starts moving, the action is cut
            // off directly.
            bool standing = GroundSpeed <= 0.3f;
            if (!standing || !EndCustomSequence()) StopAction(standing);
        }
        // With no deadline left, a one-shot that is still internally active is faded out as well.
        if (_actionEnd <= 0 && (bool)Get("parameters/action/internal_active"))
            Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
        if (_gestureEnd > 0 && _clock >= _gestureEnd) EndGesture();

        float armTarget = _armPose.Length > 0 ? 1f : 0f;
        if (_armWeight != armTarget)
        {
            // Example: a 0.25 s fade moves the weight by 0.064 per 16 ms frame, so it reaches full
            // after about 0.25 s.
            _armWeight = Mathf.MoveToward(_armWeight, armTarget, (float)delta / _armFade);
            Set("parameters/arm/blend_amount", _armWeight);
        }

        float walk = _profile.WalkSpeed;
        float run = _profile.RunSpeed;
        // Base speed chases GroundSpeed at a rate that covers RunSpeed in about one idle fade:
        // with RunSpeed 6 and a 0.3 s fade it moves 20 units per second.
        float rate = Math.Max(run, Math.Max(_baseSpeed, GroundSpeed)) / Fade(_profile.Idle);
        _baseSpeed = Mathf.MoveToward(_baseSpeed, GroundSpeed, (float)delta * rate);
        // Clamped to the blend space range, 0 to 1.6 times RunSpeed.
        float speed = Math.Clamp(_baseSpeed, 0f, run * 1.6f);
        // Nominal is the walk speed below WalkSpeed, the speed itself between walk and run, and
        // the run speed above. Clips therefore play at rate 1 while the blend space mixes walk and
        // run, and are slowed or sped up outside that range. With walk 2 and run 6: speed 1 gives
        // 0.5, raised to 0.6; speed 4 gives 1; speed 7.5 gives 1.25.
        float nominal = speed >= run ? run
            : speed > walk ? walk + (run - walk) * (speed - walk) / Math.Max(0.01f, run - walk)
            : walk;
        // Below 0.05 the rate stays at 1, so the idle clip plays at normal speed.
        float scale = speed < 0.05f ? 1f : Math.Clamp(speed / nominal, 0.6f, 1.6f);
        // Every stance gets the same values, so a stance switch carries the speed over.
        foreach (var name in _stances)
        {
            Set("parameters/base/" + name + "/move/blend_position", speed);
            Set("parameters/base/" + name + "/rate/scale", scale);
        }
    }

    /// <summary>
    /// Builds a stance's locomotion: a synced 1D blend space with idle at 0, walk at WalkSpeed and
    /// run at RunSpeed, reaching up to 1.6 times RunSpeed, followed by a time scale that _Process
    /// sets.
    /// </summary>
    AnimationNodeBlendTree Locomotion(string idle, string walk, string run)
    {
        var move = new AnimationNodeBlendSpace1D
        { MinSpace = 0f, MaxSpace = _profile.RunSpeed * 1.6f, Sync = true };
        move.AddBlendPoint(new AnimationNodeAnimation { Animation = idle }, 0f, -1);
        move.AddBlendPoint(new AnimationNodeAnimation { Animation = walk }, _profile.WalkSpeed, -1);
        move.AddBlendPoint(new AnimationNodeAnimation { Animation = run }, _profile.RunSpeed, -1);
        var tree = new AnimationNodeBlendTree();
        tree.AddNode("move", move, new Vector2(0, 0));
        tree.AddNode("rate", new AnimationNodeTimeScale(), new Vector2(200, 0));
        tree.ConnectNode("rate", 0, "move");
        tree.ConnectNode("output", 0, "rate");
        return tree;
    }

    /// <summary>
    /// The profile's crossfade for a clip, or 0.3 s when none, or a non-positive one, is given.
    /// </summary>
    float Fade(string clip) =>
        _profile.Transitions.TryGetValue(clip, out var seconds) && seconds > 0f
            ? seconds : 0.3f;

    /// <summary>
    /// Stance switches cut in immediately and blend over the given seconds.
    /// </summary>
    static AnimationNodeStateMachineTransition Crossfade(float seconds) => new()
    {
        XfadeTime = seconds,
        SwitchMode = AnimationNodeStateMachineTransition.SwitchModeEnum.Immediate
    };

    /// <summary>
    /// Breadth-first walk over a bone and all its descendants, yielding the bone itself first.
    /// </summary>
    static IEnumerable<int> Subtree(Skeleton3D skeleton, int bone)
    {
        var queue = new Queue<int>();
        queue.Enqueue(bone);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            yield return current;
            foreach (int child in skeleton.GetBoneChildren(current))
                queue.Enqueue(child);
        }
    }

    /// Custom emotes play as `<clip>start`, `<clip>lp` and, when it exists,
    /// `<clip>end`.
    bool TryCustomSequence(string clip, float duration)
    {
        // Only names of the form custom plus an integer that have a loop clip take this path.
        // Names built from them, such as custom12start, fail IsCustom, so the inner PlayAction
        // calls do not come back here.
        if (!IsCustom(clip) || !HasClip(clip + "lp")) return false;
        string start = clip + "start";
        string loop = clip + "lp";
        string end = clip + "end";
        _library.GetAnimation(loop).LoopMode = Animation.LoopModeEnum.Linear;
        if (HasClip(start))
        {
            var intro = _library.GetAnimation(start);
            intro.LoopMode = Animation.LoopModeEnum.Pingpong;
            PlayAction(start);
            // Example: a 1 s start and a 2 s loop with no duration run for 3 s, and with a 5 s
            // duration for 5 s. A duration shorter than the start is raised to the start's length.
            _actionEnd = _clock + (duration > 0f ? Math.Max(duration, intro.Length)
                : intro.Length + _library.GetAnimation(loop).Length);
            // Set after PlayAction, which resets any cast loop, so the switch to the loop is kept.
            _castLoop = loop;
            _castLoopAt = _clock + intro.Length;
        }
        else PlayAction(loop, duration > 0f ? duration
            : (float)_library.GetAnimation(loop).Length);
        // Also set after PlayAction, because PlayAction clears _customEnd.
        _customEnd = HasClip(end) ? end : "";
        return true;
    }

    /// <summary>
    /// Only a custom emote the model lacks in both plain and c-prefixed form is replaced, and only
    /// when a fallback exists.
    /// </summary>
    string CustomFallback(string clip)
    {
        if (IsCustom(clip) && !HasClip(clip) && !HasClip("c" + clip))
        {
            string fallback = Animations.CustomFallback(clip);
            if (fallback != null) return fallback;
        }
        return clip;
    }

    /// <summary>
    /// Matches names that start with custom, in any case, followed by text that parses as an int:
    /// custom7 matches, custom and customx do not.
    /// </summary>
    static bool IsCustom(string clip) =>
        clip.Length > 6 && clip.StartsWith("custom", StringComparison.OrdinalIgnoreCase)
        && int.TryParse(clip.AsSpan(6), out _);

    /// <summary>
    /// Plays the custom emote's end clip once, with no fade-in, for its length of at least 0.1 s.
    /// Returns false and clears the name when there is no end clip, no action is scheduled, or the
    /// clip is missing.
    /// </summary>
    bool EndCustomSequence()
    {
        if (_customEnd.Length == 0 || _actionEnd <= 0 || !HasClip(_customEnd))
        {
            _customEnd = "";
            return false;
        }
        string end = _customEnd;
        _customEnd = "";
        ResetCastSequence();
        var animation = _library.GetAnimation(end);
        animation.LoopMode = Animation.LoopModeEnum.None;
        _actionClip.Animation = end;
        _actionClip.PlayMode = AnimationNodeAnimation.PlayModeEnum.Forward;
        ActionVersion++;
        _actionStarted = _clock;
        _actionShot.FadeInTime = 0;
        Set("parameters/action_seek/seek_request", 0.0);
        Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        _actionEnd = _clock + Math.Max(0.1f, animation.Length);
        return true;
    }

    /// <summary>
    /// Freezing switches the tree to manual processing so it stops advancing, and _Process then
    /// returns before the clock moves; unfreezing restores the saved callback mode.
    /// </summary>
    public void SetEffectFrozen(bool frozen)
    {
        if (_effectFrozen == frozen) return;
        _effectFrozen = frozen;
        if (frozen)
        {
            _unfrozenProcess = CallbackModeProcess;
            CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
            return;
        }
        CallbackModeProcess = _unfrozenProcess;
    }

    /// Layers a death state machine over everything else: the fall, the
    /// corpse, the recovery and the down states, all built from the model's
    /// exact clip names.
    void AddLifeLayer(AnimationNodeBlendTree root)
    {
        // The fall clip is the first of these the model has. The corpse falls back to the fall
        // clip, and with neither clip the death layer is skipped.
        _fallClip = new[] { "kdbck", "ckdbck", "kdfnt", "ckdfnt" }
            .FirstOrDefault(HasClip) ?? "";
        _corpseClip = new[] { "deadbck", "cdead", "deadfnt", "dead" }
            .FirstOrDefault(HasClip) ?? _fallClip;
        _hasDeath = _corpseClip.Length > 0;
        if (!_hasDeath)
        {
            // Without a death layer, the action one-shot feeds the output directly.
            root.ConnectNode("output", 0, "action");
            return;
        }
        var death = new AnimationNodeStateMachine();
        death.AddNode("corpse", new AnimationNodeAnimation { Animation = _corpseClip });
        if (_fallClip.Length > 0)
        {
            death.AddNode("fall", new AnimationNodeAnimation { Animation = _fallClip });
            // The move from fall to corpse is enabled but not automatic; UpdateLife travels there
            // once the fall clip's length has passed.
            death.AddTransition("fall", "corpse", new AnimationNodeStateMachineTransition
            {
                AdvanceMode = AnimationNodeStateMachineTransition.AdvanceModeEnum.Enabled,
                SwitchMode = AnimationNodeStateMachineTransition.SwitchModeEnum.Immediate,
                XfadeTime = Fade(_corpseClip)
            });
        }
        // Recovery plays a get-up clip, then a stand, then the idle pose.
        string wakeUp = new[] { "gutokdb", "cguptokdb", "cgutokdb",
            "gutokdf", "cgutokdf" }.FirstOrDefault(HasClip) ?? "";
        string standUp = new[] { "gustandb", "cgustandb", "gustandf", "cgustandf" }
            .FirstOrDefault(HasClip) ?? "";
        string previous = "";
        // Recovery links recover, stand and recovered in that order, skipping missing clips, and
        // each step plays to its end before the next.
        foreach (var (node, clip) in new[] { ("recover", wakeUp),
            ("stand", standUp), ("recovered", Pick(_profile.Idle)) })
        {
            if (clip.Length == 0) continue;
            death.AddNode(node, new AnimationNodeAnimation { Animation = clip });
            if (node != "recovered")
            {
                _library.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.None;
                // The first present step other than recovered is where SetDead starts a recovery.
                if (_recoverState.Length == 0) _recoverState = node;
            }
            if (previous.Length > 0)
                death.AddTransition(previous, node,
                    new AnimationNodeStateMachineTransition
                    {
                        AdvanceMode =
                            AnimationNodeStateMachineTransition.AdvanceModeEnum.Auto,
                        SwitchMode =
                            AnimationNodeStateMachineTransition.SwitchModeEnum.AtEnd
                    });
            previous = node;
        }
        AddDownStates(death);
        // "alive" plays the action layer, "dead" the death machine.
        var state = new AnimationNodeTransition
        { InputCount = 2, XfadeTime = 0.1f };
        state.SetInputName(0, "alive");
        state.SetInputName(1, "dead");
        root.AddNode("death", death);
        root.AddNode("life", state);
        root.ConnectNode("life", 0, "action");
        root.ConnectNode("life", 1, "death");
        root.ConnectNode("output", 0, "life");
    }

    /// <summary>
    /// Switches between alive and dead. Both directions end any action, gesture and bump; the death
    /// machine only changes when the model has a death layer.
    /// </summary>
    public void SetDead(bool dead, bool immediate = false)
    {
        if (_dead == dead) return;
        _dead = dead;
        _recovering = false;
        // Any action, gesture or bump in flight ends with the change of life state.
        StopAction();
        StopGesture();
        EndBump();
        if (!_hasDeath) return;
        if (dead)
        {
            // A sleeper already lies on the floor: keep its pose and count
            // its fall as finished.
            if (_down == DownKind.Asleep && _downStates.Contains("sleep"))
            {
                // Backdating by the fall length makes DeathFallRemaining 0 at once, and the death
                // machine is not restarted.
                _deathStartedAt = _clock - (_fallClip.Length > 0
                    ? _library.GetAnimation(_fallClip).Length : 0);
                _down = DownKind.None;
            }
            else
            {
            _down = DownKind.None;
            // An immediate death starts with its fall already finished.
            _deathStartedAt = immediate && _fallClip.Length > 0
                ? _clock - _library.GetAnimation(_fallClip).Length : _clock;
            if (_fallClip.Length > 0)
                _library.GetAnimation(_fallClip).LoopMode = Animation.LoopModeEnum.None;
            // Neither clip loops. An immediate death, or a model without a fall clip, starts
            // straight on the corpse; any other death starts on the fall.
            _library.GetAnimation(_corpseClip).LoopMode = Animation.LoopModeEnum.None;
            ((AnimationNodeStateMachinePlayback)Get("parameters/death/playback"))
                .Start(immediate || _fallClip.Length == 0 ? "corpse" : "fall", true);
            }
        }
        else if (!immediate && _recoverState.Length > 0)
        {
            // Revival plays the get-up chain while the death layer stays shown. An immediate
            // revival, or a model with no get-up clip, returns to the alive input at once.
            _recovering = true;
            ((AnimationNodeStateMachinePlayback)Get("parameters/death/playback"))
                .Start(_recoverState, true);
        }
        Set("parameters/life/transition_request", dead || _recovering ? "dead" : "alive");
    }

    /// <summary>
    /// Seconds of the fall clip still to play since death, never below 0; it is always 0 while
    /// alive or without a fall clip.
    /// </summary>
    public double DeathFallRemaining => _dead && _fallClip.Length != 0
        ? Math.Max(0, _library.GetAnimation(_fallClip).Length - (_clock - _deathStartedAt))
        : 0;

    /// <summary>
    /// Runs first in each frame. It settles a finished fall on the corpse, advances down states,
    /// and ends a recovery once the machine reaches recovered.
    /// </summary>
    void UpdateLife()
    {
        if (_dead && _hasDeath && _fallClip.Length > 0 && DeathFallRemaining <= 0)
        {
            // The fall has played out; settle on the corpse.
            var death = (AnimationNodeStateMachinePlayback)Get("parameters/death/playback");
            if ((string)death.GetCurrentNode() == "fall")
                death.Travel("corpse", true);
        }
        UpdateDown();
        if (!_recovering) return;
        if ((string)((AnimationNodeStateMachinePlayback)Get("parameters/death/playback"))
            .GetCurrentNode() == "recovered")
        { _recovering = false; Set("parameters/life/transition_request", "alive"); }
    }

    /// <summary>
    /// Snapshots the running action for RestoreAction, or returns null when no action is scheduled.
    /// Times are relative to now; UntilCastLoop means nothing when no cast loop is pending.
    /// </summary>
    public ActionPlayback CaptureAction()
    {
        if (_actionEnd <= _clock) return null;
        string clip = _actionClip.Animation;
        var animation = _library.GetAnimation(clip);
        return new ActionPlayback(clip, _clock - _actionStarted, _actionEnd - _clock,
            animation.LoopMode, _castLoop, _castLoopAt - _clock, _actionMoveGrace,
            _actionClip.PlayMode == AnimationNodeAnimation.PlayModeEnum.Backward);
    }

    /// <summary>
    /// Replays a captured action with the same clip, loop mode, direction and position, its
    /// remaining time, move grace and any pending cast loop. A null snapshot or a clip this model
    /// lacks is ignored.
    /// </summary>
    public void RestoreAction(ActionPlayback playback)
    {
        if (playback == null || !HasClip(playback.Clip)) return;
        var animation = _library.GetAnimation(playback.Clip);
        animation.LoopMode = playback.Loop;
        _actionClip.Animation = playback.Clip;
        _actionClip.PlayMode = playback.Backward
            ? AnimationNodeAnimation.PlayModeEnum.Backward
            : AnimationNodeAnimation.PlayModeEnum.Forward;
        ActionVersion++;
        // The fade-in is shortened by the time already played: 0.05 s into a 0.12 s fade leaves
        // 0.07 s, and past 0.12 s there is none.
        _actionShot.FadeInTime = Math.Max(0, (playback.Clip is "drwright" or "drwleft"
            ? Fade(playback.Clip) : 0.12) - playback.Position);
        _actionShot.FadeOutTime = playback.Clip is "getlow" or "getlowlp" or "drwright" or "drwleft"
            ? Fade(playback.Clip) : 0.25f;
        double position = playback.Position;
        // Looping clips seek to the position modulo their length, so 2.3 s into a 1 s loop seeks
        // to 0.3 s. The start time below still uses the full position.
        if (animation.Length > 0 && playback.Loop != Animation.LoopModeEnum.None)
            position %= animation.Length;
        Set("parameters/action_seek/seek_request", position);
        Set("parameters/action/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        _actionStarted = _clock - playback.Position;
        _actionEnd = _clock + playback.Remaining;
        _actionMoveGrace = playback.MoveGrace;
        if (playback.CastLoop.Length > 0 && HasClip(playback.CastLoop))
        {
            _castLoop = playback.CastLoop;
            _castLoopAt = _clock + playback.UntilCastLoop;
        }
    }

    /// <summary>
    /// Makes a sit that is still going down or holding last until movement or StopAction ends it,
    /// by pushing its end out by float.MaxValue seconds.
    /// </summary>
    public void HoldSittingUntilStopped()
    {
        if (_actionEnd > _clock
            && _actionClip.PlayMode == AnimationNodeAnimation.PlayModeEnum.Forward
            && (string)_actionClip.Animation is "sitcross" or "sitcrossps")
            _actionEnd = _clock + float.MaxValue;
    }

    /// Plays the sit clip backwards from the point it reached, so a sitter
    /// stands up instead of popping upright.
    bool TryStandFromSitting()
    {
        // Only a forward sit or sit hold can be reversed, and only while an action is scheduled.
        if (_dead || _actionEnd <= 0 || !HasClip("sitcross")
            || _actionClip.PlayMode != AnimationNodeAnimation.PlayModeEnum.Forward
            || (string)_actionClip.Animation is not ("sitcross" or "sitcrossps"))
            return false;
        var sit = _library.GetAnimation("sitcross");
        // Time spent sitting down: the elapsed time capped at the clip length while still in
        // sitcross, or the full length once in the hold.
        double seated = _actionClip.Animation == "sitcross"
            ? Math.Min(sit.Length, _clock - _actionStarted) : sit.Length;
        // PlayAction resets the clip, version and fades; the lines after it turn the clip into a
        // single backward pass.
        PlayAction("sitcross");
        sit.LoopMode = Animation.LoopModeEnum.None;
        _actionClip.PlayMode = AnimationNodeAnimation.PlayModeEnum.Backward;
        // Example: a 2 s sit stopped after 0.5 s seeks to 1.5 s and ends 0.5 s from now, so
        // standing up takes as long as the sitting had.
        double start = Math.Max(0, sit.Length - seated);
        Set("parameters/action_seek/seek_request", start);
        _actionStarted = _clock - start;
        _actionEnd = _clock + Math.Max(0.01, seated);
        return true;
    }

    /// <summary>
    /// Snapshot fields, all in seconds relative to the capture: Position since the action started,
    /// Remaining until it ends and UntilCastLoop until the pending loop switch. It also holds the
    /// loop mode, the move grace and whether the clip was playing backward.
    /// </summary>
    public sealed record ActionPlayback(string Clip, double Position, double Remaining,
        Animation.LoopModeEnum Loop, string CastLoop, double UntilCastLoop, float MoveGrace,
        bool Backward = false);
}
