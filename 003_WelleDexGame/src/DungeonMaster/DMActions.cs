/*
 * Carries out Dungeon Master commands on creatures, objects, players, the clock and the weather.
 * Most commands go through Group or Single. These get the DM avatar through Dm, which gives null
 * for a session that is not a DM. They then fire a before-event that can veto, run the action
 * lambda, fire the after-event and return what the lambda returned. Group builds the event data
 * from the target, while Single takes a dictionary the caller filled in. GiveItem and Vfx fire
 * their events themselves. SetMuted, Boot and SetWeather only check for a DM, and Possess hands
 * everything to DungeonMasterSystem.
 */
using System.Globalization;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting.Functions;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.DungeonMaster;

/// <summary>
/// Dungeon Master commands.
///
/// Shape of most methods: make sure the caller is a DM, fire the before-event
/// (which may veto), do the thing, fire the after-event.
/// </summary>
public static class DMActions
{
    /// <summary>
    /// Looks the system up on every call, so this class keeps no state of its own.
    /// </summary>
    private static DungeonMasterSystem DM(World w) => w.System<DungeonMasterSystem>();
    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the invariant culture so event data reads the same on any server locale; F keeps at
    /// most three decimals, so 12.34567f becomes "12.346" and 3f becomes "3".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null here is the DM check every command depends on: a session that is not a DM never gets an
    /// avatar.
    /// </summary>
    private static Creature Dm(World w, PlayerSession s) => s.IsDM ? DM(w).Avatar(s) : null;

    // --- Character panel ------------------------------------------

    public static bool Heal(World w, PlayerSession s, GameObject target)
        => Group(w, s, "HEAL", target, () =>
        {
            // A dead creature is brought back first, so the heal that follows acts on a living
            // target.
            if (target is Creature c && c.IsDead)
                HitPoints.Resurrect(w, target);
            if (target is Creature t)
                CreatureRules.EnsureInit(w, t);
            // Heals by the missing amount: with maximum 40 and current 25 it heals 15; Math.Max
            // stops the amount going negative if current is above maximum.
            HitPoints.Heal(w, target, Math.Max(0, HitPoints.Maximum(target) - HitPoints.Current(target)));
            return true;
        });

    public static bool Kill(World w, PlayerSession s, GameObject target)
        => Group(w, s, "KILL", target, () =>
        {
            // A DM-owned creature is refused, but the after-event still fires, because Group fires
            // it whenever the before-event did not veto.
            if (target is Creature c && c.DMOwner != null)
                return false;
            // The kill is credited to the DM avatar's id, or to a fixed fallback id when there is
            // no avatar.
            HitPoints.Kill(w, target, Dm(w, s)?.Id ?? 0x7F000000u);
            // Success is read back from the target, so a target still alive after the kill makes
            // the command return false.
            return HitPoints.IsDead(target);
        });

    public static bool ToggleInvulnerable(World w, PlayerSession s, GameObject target)
        => Group(w, s, "TOGGLE_INVULNERABLE", target, () =>
        {
            // Invulnerable means flipping Plot, which works on any object; ToggleImmortal below
            // only works on creatures and does not call MarkChanged.
            target.Plot = !target.Plot;
            w.MarkChanged(target);
            return true;
        });

    public static bool ToggleImmortal(World w, PlayerSession s, GameObject target)
        => Group(w, s, "TOGGLE_IMMORTAL", target, () =>
        {
            if (target is not Creature c) return false;
            c.IsImmortal = !c.IsImmortal;
            return true;
        });

    public static bool ToggleAI(World w, PlayerSession s, GameObject target)
        => Group(w, s, "TOGGLE_AI", target, () =>
        {
            // Player characters are refused; only NPC AI can be switched off.
            if (target is not Creature c || c.IsPC) return false;
            c.DMAIOff = !c.DMAIOff;
            // AILevel is set to 0 while AI is off and back to -1 when it is turned on.
            c.AILevel = c.DMAIOff ? 0 : -1;
            // Clearing the queue and zeroing the move direction stops the creature where it stands
            // instead of letting it finish queued actions.
            if (c.DMAIOff) { ActionQueues.Clear(w, c); c.MoveDirection = Vector3.Zero; }
            return true;
        });

    public static bool ForceRest(World w, PlayerSession s, GameObject target)
        => Group(w, s, "FORCE_REST", target, () =>
        {
            // A dead creature cannot be made to rest.
            if (target is not Creature c || c.IsDead) return false;
            CreatureRules.Rest(w, c);
            return true;
        });

    public static bool Limbo(World w, PlayerSession s, GameObject target)
        => Group(w, s, "LIMBO", target, () => DM(w).SendToLimbo(target));

    public static bool ToggleLock(World w, PlayerSession s, GameObject target)
        => Group(w, s, "TOGGLE_LOCK", target, () =>
        {
            // Only doors and placeables have a lock; any other target returns false and is not
            // marked changed.
            switch (target)
            {
                case Door dr: dr.Locked = !dr.Locked; break;
                case Placeable pl: pl.Locked = !pl.Locked; break;
                default: return false;
            }
            w.MarkChanged(target);
            return true;
        });

    /// <summary>Destroys the target; players, DM-owned creatures, areas and the module are refused.</summary>
    public static bool Destroy(World w, PlayerSession s, GameObject target)
    {
        // && binds tighter than ||, so this refuses a creature that is a PC or DM-owned, and also
        // any area or the module. The check runs before Group, so refused targets fire no events
        // at all.
        if (target is Creature c && (c.IsPC || c.DMOwner != null) || target is Areas.Area or Module)
            return false;
        return Group(w, s, "DESTROY", target, () => { w.Destroy(target); return true; });
    }

    // --- Departures & Arrivals ------------------------------------

    public static bool JumpTo(World w, PlayerSession s, GameObject target)
        => Group(w, s, "GOTO", target, () =>
        {
            // Moves the session's own creature rather than the avatar that Dm looks up.
            var avatar = s.Creature;
            if (avatar == null || target.Area == null) return false;
            ActionQueues.Clear(w, avatar);
            // Lands beside the target rather than on it, with the target's facing; the offset
            // depends on the target's kind.
            w.Jump(avatar, new Location(target.Area.Id, target.Position + Offset(target), target.FacingDegrees));
            return true;
        });

    /// <summary>
    /// The <b>target itself</b> is carried to where the DM is.
    /// </summary>
    public static bool JumpHere(World w, PlayerSession s, GameObject target)
    {
        Creature me = s.Creature;
        // Refuses when the DM or the target has no area, or when the target is the DM itself.
        if (me == null || me.Area is not { } area || target.Area == null || target == me) return false;
        var data = DungeonMasterSystem.Targets(target);
        // The event data starts from the target's fields and adds the destination, the DM's area
        // and position.
        data["TARGET_AREA"] = DungeonMasterSystem.Hex(area.Id);
        data["POS_X"] = F(me.Position.X); data["POS_Y"] = F(me.Position.Y); data["POS_Z"] = F(me.Position.Z);
        return Single(w, s, "JUMP_TARGET_TO_POINT", data, () =>
        {
            ActionQueues.Clear(w, target);
            w.Jump(target, new Location(area.Id,
                me.Position + new Vector3(1.2f, 0, 0), me.FacingDegrees));
            return true;
        });
    }

    /// <summary>Moves the DM to a point.</summary>
    public static bool JumpToPoint(World w, PlayerSession s, Area area, Vector3 pos)
    {
        Creature me = s.Creature;
        if (me == null) return false;
        var data = new Dictionary<string, string>
        {
            ["TARGET_AREA"] = DungeonMasterSystem.Hex(area.Id),
            ["POS_X"] = F(pos.X), ["POS_Y"] = F(pos.Y), ["POS_Z"] = F(pos.Z),
        };
        return Single(w, s, "JUMP_TO_POINT", data, () =>
        {
            ActionQueues.Clear(w, me);
            w.Jump(me, new Location(area.Id, pos, me.FacingDegrees));
            return true;
        });
    }

    /// <summary>Moves every connected player who is not a DM to a point.</summary>
    public static bool JumpAllPlayers(World w, PlayerSession s, Area area, Vector3 pos)
    {
        var data = new Dictionary<string, string>
        {
            ["TARGET_AREA"] = DungeonMasterSystem.Hex(area.Id),
            ["POS_X"] = F(pos.X), ["POS_Y"] = F(pos.Y), ["POS_Z"] = F(pos.Z),
        };
        return Single(w, s, "JUMP_ALL_PLAYERS_TO_POINT", data, () =>
        {
            // ToList takes a snapshot before any jump, so jumps cannot change the sequence being
            // enumerated. DM avatars and creatures whose player is a DM are skipped, while a
            // creature with no Player passes the second test.
            foreach (Creature p in w.ConnectedPCs.Where(p => !p.IsDMAvatar && p.Player is not { IsDM: true }).ToList())
            {
                ActionQueues.Clear(w, p);
                w.Jump(p, new Location(area.Id, pos, p.FacingDegrees));
            }
            return true;
        });
    }

    /// <summary>
    /// The offset is along world X, not along the target's facing: 1.2 units for creatures and 1.6
    /// for anything else.
    /// </summary>
    private static Vector3 Offset(GameObject target) => target is Creature ? new Vector3(1.2f, 0, 0) : new Vector3(1.6f, 0, 0);

    // --- Awarding -------------------------------------------------

    /// <summary>Gives experience; a negative amount takes it away.</summary>
    public static bool GiveXP(World w, PlayerSession s, GameObject target, int amount)
    {
        // A zero amount is refused before any event fires.
        if (target is not Creature c || amount == 0) return false;
        var data = new Dictionary<string, string> { ["AMOUNT"] = I(amount), ["TARGET"] = DungeonMasterSystem.Hex(c.Id) };
        return Single(w, s, "GIVE_XP", data, () =>
        {
            // A positive amount is added through GiveXP; a negative one sets the total directly,
            // so 1000 XP with -300 becomes SetXP 700.
            if (amount > 0) CreatureRules.GiveXP(w, c, amount); else CreatureRules.SetXP(w, c, c.Experience + amount);
            return true;
        });
    }

    /// <summary>Sets the experience to the bottom of the wanted level.</summary>
    public static bool GiveLevel(World w, PlayerSession s, GameObject target, int amount)
    {
        if (target is not Creature c || amount == 0) return false;
        var data = new Dictionary<string, string> { ["AMOUNT"] = I(amount), ["TARGET"] = DungeonMasterSystem.Hex(c.Id) };
        return Single(w, s, "GIVE_LEVEL", data, () =>
        {
            // Takes the higher of the recorded level and the level the XP reaches, so XP not yet
            // spent on levels counts. With TotalLevel 3 and XP enough for 5, an amount of +2 wants
            // level 7. That is clamped to 1..MaxLevel, and the XP is set to the minimum for that
            // level.
            int now = Math.Max(c.TotalLevel, CreatureRules.LevelForXP(w, c.Experience));
            int wanted = Math.Clamp(now + amount, 1, CreatureRules.MaxLevel);
            CreatureRules.SetXP(w, c, CreatureRules.XPForLevel(w, wanted));
            return true;
        });
    }

    public static bool GiveGold(World w, PlayerSession s, GameObject target, int amount)
    {
        if (target is not Creature c || amount == 0) return false;
        var data = new Dictionary<string, string> { ["AMOUNT"] = I(amount), ["TARGET"] = DungeonMasterSystem.Hex(c.Id) };
        // The amount goes to AddGold with its sign, so a negative amount passes straight through.
        return Single(w, s, "GIVE_GOLD", data, () => { w.Inventory.AddGold(c, amount); return true; });
    }

    /// <summary>Creates an item in the target's inventory.</summary>
    public static Item GiveItem(World w, PlayerSession s, GameObject target, string resref)
    {
        Creature dm = Dm(w, s);
        // Fires its own events instead of using Single, because it returns the created item rather
        // than a bool.
        if (dm == null || !w.Inventory.HasInventory(target) || resref.Length == 0) return null;
        var data = new Dictionary<string, string> { ["TARGET"] = DungeonMasterSystem.Hex(target.Id), ["RESREF"] = resref };
        // On a veto it returns null without firing the after-event.
        if (DM(w).Before(dm, "GIVE_ITEM", data)) return null;
        Item item = w.Inventory.CreateOn(resref, target, 1, "");
        // ITEM is added only when creation worked; the after-event fires either way.
        if (item != null) data["ITEM"] = DungeonMasterSystem.Hex(item.Id);
        DM(w).After(dm, "GIVE_ITEM", data);
        return item;
    }

    /// <summary>The holder gives, the DM receives.</summary>
    public static bool TakeItem(World w, PlayerSession s, Item item)
    {
        Creature dm = Dm(w, s);
        // The holder is looked up only for a DM session.
        GameObject holder = dm == null ? null : w.Inventory.Owner(item);
        // Refuses items that are unowned or already held by the DM.
        if (dm == null || holder == null || holder == dm) return false;
        var data = new Dictionary<string, string>
        {
            ["TARGET"] = DungeonMasterSystem.Hex(holder.Id), ["ITEM"] = DungeonMasterSystem.Hex(item.Id),
        };
        // Succeeds when MoveTo returns a result, with the DM as both destination and mover.
        return Single(w, s, "TAKE_ITEM", data, () => w.Inventory.MoveTo(item, dm, dm) != null);
    }

    // --- Visualize Effect -----------------------------------------

    /// <summary>Plays a visual effect on the target, or at a point in the area.</summary>
    public static bool Vfx(World w, PlayerSession s, GameObject target, Area area, Vector3 pos, int vfx)
    {
        Creature dm = Dm(w, s);
        if (dm == null || vfx < 0) return false;
        // Begin may give null, hence the ?. chain. TARGET_POSITION is zero whenever a target
        // object is given.
        NwnxEvent ev = NwnxEvent.Begin(w, "NWNX_ON_DEBUG_PLAY_VISUAL_EFFECT", dm)?
            .Add("TARGET_OBJECT_ID", target).Add("VISUAL_EFFECT", vfx).Add("DURATION", 0f)
            .Position("TARGET_POSITION_", target != null ? Vector3.Zero : pos);
        // On a veto the after-event still fires before returning false; with no event, execution
        // goes straight to the effect.
        if (ev?.Before() ?? false)
        {
            ev.After();
            return false;       // a hook vetoed it
        }
        // The scope is disposed as the block exits, including through the return inside it.
        using (new NwnxEvent.AfterScope(ev))
        {
            float[] zero = new float[3];
            // A target object takes precedence over the area. With both null nothing is sent, yet
            // the call still returns true.
            if (target != null)
                w.Output?.Notify("vfx", target,
                    new { vfx, missile = false, scale = 1f, translate = zero, rotate = zero, duration = 0f, source = 0L });
            else if (area != null)
                w.Output?.Notify("vfx", area,
                    new
                    {
                        vfx, missile = false, scale = 1f, pos = new[] { pos.X, pos.Y, pos.Z }, facing = 0f,
                        translate = zero, rotate = zero, duration = 0f, source = 0L,
                    });
            return true;
        }
    }

    // --- Game panel -----------------------------------------------

    /// <summary>Mutes or unmutes a player who is not a DM and tells them so.</summary>
    public static bool SetMuted(World w, PlayerSession s, Creature pc, bool muted)
    {
        // The pattern refuses a null pc, a creature without a player, and a player who is a DM.
        if (Dm(w, s) == null || pc is not { Player: { IsDM: false } player }) return false;
        DM(w).SetMuted(player, muted);
        w.Output?.SendMessage(pc, muted ? "A Dungeon Master has muted you." : "A Dungeon Master has unmuted you.");
        return true;
    }

    /// <summary>Tells the player the reason and drops the connection.</summary>
    public static bool Boot(World w, PlayerSession s, Creature pc, string reason)
    {
        // A DM cannot boot their own session. The server sends the notice and disconnects only
        // once it has had time to arrive.
        if (Dm(w, s) == null || pc.Player is not { } player || player == s) return false;
        // A GameServer handles the notice and the disconnect itself; any other output is notified
        // and the connection dropped at once.
        if (w.Output is GameServer server) server.Boot(player, reason);
        else { w.Output?.Notify("boot", pc, new { reason }, pc); player.Connection.Disconnect(); }
        return true;
    }

    /// <summary>
    /// Sets the game clock, lets the world catch up on the skipped time and
    /// sends the new time to every player in an area.
    /// </summary>
    public static bool SetTime(World w, PlayerSession s, int hour, int minute)
    {
        // Out-of-range values are clamped, not refused: 25 becomes 23 and -5 becomes 0.
        hour = Math.Clamp(hour, 0, 23);
        minute = Math.Clamp(minute, 0, 59);
        var data = new Dictionary<string, string>
        {
            ["HOUR"] = I(hour), ["MINUTE"] = I(minute), ["SECOND"] = "0", ["MILLISECOND"] = "0",
        };
        return Single(w, s, "SET_TIME", data, () =>
        {
            GameClock clock = w.Clock;
            long before = clock.TotalMs;
            clock.SetTime(hour, minute, 0, 0);
            // The change in TotalMs is passed on as seconds, so a rise of 90000 gives SkipTime
            // 90.0.
            w.SkipTime((clock.TotalMs - before) / 1000.0);
            // Only a GameServer output gets the time message; the message is built once and sent
            // to each session.
            if (w.Output is { } session && session is GameServer server)
            {
                var msg = new TimeMessage
                {
                    Hour = clock.Hour, Minute = clock.Minute, Second = clock.Second,
                    MinutesPerHour = clock.MinutesPerHour, DawnHour = clock.DawnHour, DuskHour = clock.DuskHour,
                }.Write();
                // Sessions with no area receive nothing.
                foreach (PlayerSession p in server.Sessions)
                    if (p.Area != null) p.Send(msg, true);
            }
            return true;
        });
    }

    /// <summary>
    /// Overrides an outdoor area's weather; a value out of range clears the
    /// override. The new weather is announced to the area.
    /// </summary>
    public static bool SetWeather(World w, PlayerSession s, Area area, int weather)
    {
        // Interior areas are refused.
        if (Dm(w, s) == null || area.IsInterior) return false;
        AreaEnvironment env = AreaSettings.Of(w, area);
        // 0 to 2 is kept and anything else clears the override, so 5 becomes -1.
        env.WeatherOverride = weather is >= 0 and <= 2 ? weather : -1;
        w.Output?.Notify("weather", area,
            new { weather = WeatherSystem.Current(area, env) });
        return true;
    }

    // --- possession -----------------------------------------------

    public static bool Possess(World w, PlayerSession s, Creature target)
        => DM(w).Possess(s, target);

    // --- plumbing -------------------------------------------------

    /// <summary>Runs an action on one target between the before- and after-events.</summary>
    private static bool Group(World w, PlayerSession s, string evt, GameObject target, Func<bool> act)
    {
        // A veto returns false without the after-event; otherwise the after-event follows the
        // action whatever it returned.
        Creature dm = Dm(w, s);
        if (dm == null) return false;
        var data = DungeonMasterSystem.Targets(target);
        if (DM(w).Before(dm, evt, data)) return false;
        bool applied = act();
        DM(w).After(dm, evt, data);
        return applied;
    }

    /// <summary>
    /// Same as Group, but the caller builds the payload, so the keys differ from event to event.
    /// </summary>
    private static bool Single(World w, PlayerSession s, string evt,
        Dictionary<string, string> data, Func<bool> act)
    {
        Creature dm = Dm(w, s);
        if (dm == null) return false;
        if (DM(w).Before(dm, evt, data)) return false;
        bool applied = act();
        DM(w).After(dm, evt, data);
        return applied;
    }
}
