using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game.DungeonMaster;

public sealed partial class DungeonMasterSystem
{
    #region Possession

    /// <summary>
    /// Takes over another creature in the DM's area. Possessing the avatar itself releases
    /// whatever was possessed.
    /// </summary>
    public bool Possess(PlayerSession s, Objects.Creature target)
    {
        // This fails for non-DMs and for sessions with no avatar found.
        if (!s.IsDM || Avatar(s) is not { } avatar) return false;
        if (target == avatar) { Unpossess(s); return true; }
        // Players, DM avatars, creatures already possessed and those in no area cannot be taken
        // over.
        if (target.IsDestroyed || target.Player is not null || target.IsDMPossessed || target.DMOwner is not null
            || target.Area is null) return false;
        // Only within the area the DM is in.
        if (target.Area != s.Creature?.Area) return false;
        // A script can cancel the possession here, before anything has changed.
        if (Before(avatar, "POSSESS", Targets(target))) return false;

        // A creature possessed before is released first.
        if (s.Creature != avatar) Release(s, avatar);

        // The avatar is left undriven, and both creatures lose queued actions and movement so
        // neither keeps going on its own.
        avatar.Player = null;
        avatar.MoveDirection = Vector3.Zero;
        ActionQueues.Clear(_world, avatar);
        ActionQueues.Clear(_world, target);
        target.MoveDirection = Vector3.Zero;
        // DMPossessor is what Avatar and OnRemoved use to find the way back to the avatar.
        target.DMPossessor = avatar.Id;
        target.Player = s;
        s.Creature = target;
        // The client switches which object it controls only on this message, so it is sent
        // reliably.
        s.Send(new ControlObjectMessage { ObjectId = target.Id }.Write(), reliable: true);
        _world.MarkChanged(target);
        After(avatar, "POSSESS", Targets(target));
        NotifyState(s);
        return true;
    }

    /// <summary>Stops controlling whatever was possessed and takes the avatar back.</summary>
    public void Unpossess(PlayerSession s)
    {
        if (Avatar(s) is not { } avatar || s.Creature == avatar) return;
        Release(s, avatar, jumpBack: true);
        NotifyState(s);
    }

    /// <summary>
    /// The released creature is cleared first. The avatar then always ends up driven by the session
    /// and sent as the controlled object.
    /// </summary>
    void Release(PlayerSession s, Objects.Creature avatar, bool jumpBack = false)
    {
        var was = s.Creature;
        if (was is not null && was != avatar)
        {
            was.Player = null;
            // This is the same value OnRemoved and NotifyState treat as no possessor.
            was.DMPossessor = 0x7f00_0000u;
            was.MoveDirection = Vector3.Zero;
            ActionQueues.Clear(_world, was);
            _world.MarkChanged(was);
            // When asked, an avatar in another area jumps to the creature it was driving.
            if (jumpBack && !was.IsDestroyed && was.Area is not null && was.Area != avatar.Area)
            {
                // The avatar is bound to the session before the jump so it moves as the session's
                // creature.
                avatar.Player = s;
                s.Creature = avatar;
                _world.Jump(avatar, was.Location);
            }
        }
        avatar.Player = s;
        s.Creature = avatar;
        // An avatar that is in no area is placed in the session's area.
        if (avatar.Area is null && s.Area is not null)
            _world.AddToArea(avatar, s.Area, avatar.Position, avatar.Facing, false, true);
        // The client is told to control the avatar again.
        s.Send(new ControlObjectMessage { ObjectId = avatar.Id }.Write(), reliable: true);
        _world.MarkChanged(avatar);
    }
    #endregion

    #region Limbo, logout and the engine's own event

    /// <summary>
    /// When a possessed creature is destroyed, the DM driving it is put back in the avatar.
    /// </summary>
    void OnRemoved(GameObject o)
    {
        // This only acts for destroyed creatures that still record a possessor and a driving
        // session.
        if (o is not Objects.Creature { IsDestroyed: true } gone || gone.DMPossessor == 0x7f00_0000u
            || gone.Player is not { } s) return;
        if (_world.Get<Objects.Creature>(gone.DMPossessor) is { } avatar)
        {
            // If the avatar no longer resolves, nothing is released.
            Release(s, avatar);
            NotifyState(s);
        }
    }

    /// <summary>Things put somewhere to be looked at later, with their id so they can be found again.</summary>
    public IReadOnlyList<uint> Limbo => _limbo;

    public bool SendToLimbo(GameObject o)
    {
        // Only non-player, non-avatar creatures that are in an area can be parked.
        if (o is not Objects.Creature c || c.IsPC || c.DMOwner is not null || c.Area is null) return false;
        ActionQueues.Clear(_world, c);
        c.MoveDirection = Vector3.Zero;
        // The creature leaves its area but is kept in the world so its id still resolves.
        _world.LiftFromArea(c);
        // Parking the same creature twice adds no duplicate id.
        if (!_limbo.Contains(c.Id)) _limbo.Add(c.Id);
        return true;
    }

    public bool FromLimbo(uint id, Location to)
    {
        // This fails, leaving the list unchanged, when the id is not parked, the creature is gone,
        // or the target area does not resolve.
        if (!_limbo.Contains(id) || _world.Get<Objects.Creature>(id) is not { } c
            || _world.Get(to.Area) is not Area area) return false;
        _limbo.Remove(id);
        // Facing is stored in degrees here, so 180 becomes π radians.
        _world.AddToArea(c, area, to.Position, to.FacingDegrees * MathF.PI / 180f, false, true);
        return true;
    }

    /// <summary>Logging out forgets the mute and releases any possessed creature.</summary>
    public void BeforeDisconnect(PlayerSession s)
    {
        // A mute lasts only for the session.
        _muted.Remove(s);
        // A DM leaving while possessing hands the creature back and ends with the avatar as the
        // session's creature.
        if (s.IsDM && Avatar(s) is { } avatar && s.Creature != avatar) Release(s, avatar);
    }

    /// <summary>Whether a session's chat is muted.</summary>
    public bool IsMuted(PlayerSession s) => _muted.Contains(s);
    /// <summary>
    /// Adding or removing twice has no extra effect.
    /// </summary>
    public void SetMuted(PlayerSession s, bool muted) { if (muted) _muted.Add(s); else _muted.Remove(s); }

    /// <summary>Sends a chat line to every DM.</summary>
    public void MessageDMs(string text)
    {
        // The message is serialized once and the same bytes go to every DM.
        var msg = new ChatMessage { Channel = ChatChannel.Dm, Text = text }.Write();
        foreach (var s in DMSessions) s.Send(msg, reliable: true);
    }
    #endregion

    #region Controlled creatures

    /// <summary>
    /// Keeps creatures whose AI a DM switched off, and that nobody drives, standing still.
    /// </summary>
    public void Step(float dt)
    {
        // This runs every step. A creature is only touched when it has queued actions or is
        // moving, and only when no session drives it.
        foreach (var area in _world.Areas)
            foreach (var o in area.Objects)
                if (o is Objects.Creature { DMAIOff: true, Player: null } c && (c.Actions.Count > 0 || c.MoveDirection != Vector3.Zero))
                {
                    ActionQueues.Clear(_world, c);
                    c.MoveDirection = Vector3.Zero;
                }
    }
    #endregion

    #region Possession and its events

    /// <summary>
    /// Signals NWNX_ON_DM_&lt;EVENT&gt;_BEFORE; true when a handler skipped the action.
    /// </summary>
    public bool Before(Objects.Creature dm, string evt, Dictionary<string, string> data)
        => EventsPlugin.Signal(_world, "NWNX_ON_DM_" + evt + "_BEFORE", dm, data).Item1;

    /// <summary>
    /// The AFTER event's result is ignored; it cannot undo the action.
    /// </summary>
    public void After(Objects.Creature dm, string evt, Dictionary<string, string> data)
        => EventsPlugin.Signal(_world, "NWNX_ON_DM_" + evt + "_AFTER", dm, data);

    /// <summary>
    /// Lowercase hex with no prefix, independent of the current culture.
    /// </summary>
    public static string Hex(uint id) => id.ToString("x", CultureInfo.InvariantCulture);

    /// <summary>NUM_TARGETS / TARGET_n with target ids in hex, the way every event's arguments are.</summary>
    public static Dictionary<string, string> Targets(params GameObject[] targets)
    {
        // For example, ids 0x1a and 0x2b give NUM_TARGETS "2", TARGET_1 "1a" and TARGET_2 "2b".
        var d = new Dictionary<string, string> { ["NUM_TARGETS"] = targets.Length.ToString(CultureInfo.InvariantCulture) };
        for (int i = 0; i < targets.Length; i++) d[$"TARGET_{i + 1}"] = Hex(targets[i].Id);
        return d;
    }
    #endregion
}
