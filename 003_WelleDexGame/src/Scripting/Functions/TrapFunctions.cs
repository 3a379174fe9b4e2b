/*
 * Script functions over traps on any object implementing ITrappable: flag getters and setters,
 * DCs, detection, disarming, nearest-trap lookup, and creating trap triggers or arming doors and
 * placeables. Argument 0 is cast to ITrappable, and a non-trappable object gives the getter's
 * default. The default is 0 for most flags and DCs, 1 for Active and Recoverable, and -1 for the
 * base type. The disarmable, recoverable and active setters call Changed, which publishes through
 * TrapSystem only while the object is trapped. Disarming is queued on the world rather than run
 * inline.
 */
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Nwnx;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Traps: what a script may read and change, and how it builds one. The mechanism is
/// <see cref="TrapSystem"/>'s; these are the hooks a script has into it, atop <c>trappable.Trap</c>
/// and the last-trap-detected member on <see cref="Creature"/>. Objects that carry no traps read
/// as trap-free here.
/// </summary>
static class TrapFunctions
{
    static ITrappable Trap(Call c, int i) { return c.Obj(i) as ITrappable; }

    static readonly object MissingObject = 2130706432u;      // OBJECT_INVALID

    // ---- reading ----

    [NwFunc("GetIsTrapped")]
    static object IsTrapped(Call c) { ITrappable t = Trap(c, 0); return t != null && t.IsTrapped ? 1 : 0; }

    [NwFunc("GetTrapFlagged")]
    static object Flagged(Call c) { ITrappable t = Trap(c, 0); return t?.Trap != null && t.Trap.Flagged ? 1 : 0; }

    [NwFunc("GetTrapBaseType")]
    static object BaseType(Call c) { ITrappable t = Trap(c, 0); return t != null ? t.TrapBaseType : -1; }

    [NwFunc("GetTrapDisarmable")]
    static object Disarmable(Call c) { ITrappable t = Trap(c, 0); return t?.Trap != null && t.Trap.Disarmable ? 1 : 0; }

    [NwFunc("SetTrapDisarmable")]
    static object SetDisarmable(Call c)
    {
        ITrappable t = Trap(c, 0);
        if (t != null) { t.Trap.Disarmable = c.I(1) != 0; Changed(c); }
        return null;
    }

    [NwFunc("GetTrapDetectable")]
    static object Detectable(Call c) { ITrappable t = Trap(c, 0); return t?.Trap != null && t.Trap.Detectable ? 1 : 0; }

    [NwFunc("SetTrapDetectable")]
    static object SetDetectable(Call c) { ITrappable t = Trap(c, 0); if (t != null) t.Trap.Detectable = c.I(1) != 0; return null; }

    [NwFunc("GetTrapOneShot")]
    static object OneShot(Call c) { ITrappable t = Trap(c, 0); return t?.Trap != null && t.Trap.OneShot ? 1 : 0; }

    [NwFunc("SetTrapOneShot")]
    static object SetOneShot(Call c) { ITrappable t = Trap(c, 0); if (t != null) t.Trap.OneShot = c.I(1) != 0; return null; }

    [NwFunc("GetTrapRecoverable")]
    static object Recoverable(Call c) { ITrappable t = Trap(c, 0); return t != null ? (t.Trap.Recoverable ? 1 : 0) : 1; }

    [NwFunc("SetTrapRecoverable")]
    static object SetRecoverable(Call c) { ITrappable t = Trap(c, 0); if (t != null) { t.Trap.Recoverable = c.I(1) != 0; Changed(c); } return null; }

    [NwFunc("GetTrapActive")]
    static object Active(Call c) { ITrappable t = Trap(c, 0); return t != null ? (t.Trap.Active ? 1 : 0) : 1; }

    [NwFunc("SetTrapActive")]
    static object SetActive(Call c) { ITrappable t = Trap(c, 0); if (t != null) { t.Trap.Active = c.I(1) != 0; Changed(c); } return null; }

    [NwFunc("GetTrapCreator")]
    static object Creator(Call c)
    {
        ITrappable t = Trap(c, 0);
        // The creator id is returned only while that object still exists in the world; otherwise
        // the invalid id is returned.
        uint id = t != null && c.World.Get(t.Trap.Creator) != null ? t.Trap.Creator : GameObject.InvalidId;
        return (uint)id;
    }

    [NwFunc("GetTrapKeyTag")]
    static object KeyTag(Call c) { return Trap(c, 0)?.Trap.KeyTag ?? ""; }

    [NwFunc("SetTrapKeyTag")]
    static object SetKeyTag(Call c) { ITrappable t = Trap(c, 0); if (t != null) t.Trap.KeyTag = c.S(1); return null; }

    [NwFunc("GetTrapDisarmDC")]
    static object DisarmDC(Call c) { return Trap(c, 0)?.TrapDisarmDCValue ?? 0; }

    /// <summary>
    /// DCs are clamped to 0..250, e.g. 300 stores 250 and -4 stores 0.
    /// </summary>
    [NwFunc("SetTrapDisarmDC")]
    static object SetDisarmDC(Call c) { ITrappable t = Trap(c, 0); if (t != null) t.TrapDisarmDCValue = System.Math.Clamp(c.I(1), 0, 250); return null; }

    [NwFunc("GetTrapDetectDC")]
    static object DetectDC(Call c) { return Trap(c, 0)?.TrapDetectDCValue ?? 0; }

    [NwFunc("SetTrapDetectDC")]
    static object SetDetectDC(Call c) { ITrappable t = Trap(c, 0); if (t != null) t.TrapDetectDCValue = System.Math.Clamp(c.I(1), 0, 250); return null; }

    /// <summary>A scripted change to an armed trap is published to observers.</summary>
    static void Changed(Call c)
    {
        // Argument 0 must be both a GameObject to publish and an ITrappable to test. A trap that
        // is not armed changes silently.
        if (c.Obj(0) is GameObject g && c.Obj(0) is ITrappable t && t.IsTrapped) TrapSystem.Publish(c.World, g);
    }

    // ---- detection ----

    [NwFunc("GetTrapDetectedBy")]
    static object DetectedBy(Call c)
    {
        ITrappable t = Trap(c, 0);
        // DetectedBy holds object ids, so argument 1 is compared as an id.
        return t != null && t.Trap.DetectedBy.Contains(c.O(1)) ? 1 : 0;
    }

    [NwFunc("SetTrapDetectedBy")]
    static object SetDetectedBy(Call c)
    {
        // Returns 0 when argument 0 has no trap or argument 1 is not a creature. A return of 1
        // means TrapSystem was asked to change the detection.
        if (!(c.Obj(0) is ITrappable t) || c.Obj<Creature>(1) is not { } who) return 0;
        bool on = c.I(2) != 0;
        // clearing a detection that was never made changes nothing
        if (!on && !t.Trap.DetectedBy.Contains(who.Id)) return 0;
        TrapSystem.SetDetected(c.World, c.Obj(0), who, on, false);
        return 1;
    }

    [NwFunc("GetLastTrapDetected")]
    static object LastDetected(Call c)
    {
        Creature cr = c.ObjOrSelf(0) as Creature;
        // As with the creator, a remembered trap that no longer exists reads as the invalid id.
        return (uint)(cr != null && c.World.Get(cr.LastTrapDetected) != null ? cr.LastTrapDetected : GameObject.InvalidId);
    }

    // ---- disarming and recovery ----

    [NwFunc("SetTrapDisabled")]
    static object Disable(Call c)
    {
        GameObject o = c.Obj(0);
        // Only a trapped object is disarmed; anything else returns at once.
        if (o is not ITrappable t || !t.IsTrapped) return null;
        World w = c.World;
        // World and Self are copied into locals, so the callback queued with delay 0 uses this
        // call's values when it runs later.
        GameObject owner = c.Self;
        w.After(0, () => TrapSystem.Disarm(w, o, owner), true);
        return null;
    }

    [NwFunc("GetLastDisarmed")]
    static object LastDisarmed(Call c)
    {
        if (!(c.Self is ITrappable t)) return MissingObject;
        // The current event's Disarmer wins if it resolves to a live object. Otherwise the trap's
        // LastDisarmedBy is used, if that object still exists.
        uint disarmer = c.Event.Obj("Disarmer");
        if (c.World.Get(disarmer) != null) return disarmer;
        return c.World.Get(t.Trap.LastDisarmedBy) != null ? t.Trap.LastDisarmedBy : MissingObject;
    }

    [NwFunc("GetNearestTrapToObject")]
    static object NearestTrap(Call c)
    {
        GameObject o = c.ObjOrSelf(0);
        if (o?.Area == null) return MissingObject;
        // Argument 1 defaults to 1, so only traps the object itself has detected are considered
        // unless the script passes 0.
        bool detectedOnly = c.I(1, 1) != 0;
        GameObject best = null;
        float bestD = float.MaxValue;
        foreach (GameObject g in o.Area.Objects)
        {
            if (ReferenceEquals(g, o) || g.IsDestroyed || !(g is ITrappable t) || !t.IsTrapped) continue;
            if (detectedOnly && !t.Trap.DetectedBy.Contains(o.Id)) continue;
            // Squared distances rank candidates the same as real distances. A tie keeps the first
            // object found.
            float d = Vector3.DistanceSquared(g.Position, o.Position);
            if (d < bestD) { bestD = d; best = g; }
        }
        return (uint)(best?.Id ?? GameObject.InvalidId);
    }

    // ---- creation ----

    /// <summary>nw's standard faction numbering (Hostile/Commoner/Merchant/Defender) mapped onto
    /// the module's own factions.</summary>
    static int StandardFaction(Call c, int standard) { return c.World.Factions.StandardFaction(System.Math.Clamp(standard, 0, 3)); }

    [NwFunc("CreateTrapAtLocation")]
    static object CreateAt(Call c)
    {
        int type = c.I(0);
        float size = c.F(2, 2f);
        // Size defaults to 2 and must be at least 1, and the type must be a known trap type;
        // otherwise no trigger is created.
        if (size < 1f || !TrapSystem.IsTrapType(c.World, type)) return MissingObject;
        // the trap's name is the StrRef in the traps table's TrapName column
        LocString tag = uint.TryParse(c.World.Resources.TwoDA("traps").Get(type, "TrapName"), out uint nameRef)
                        ? new LocString { StrRef = (int)nameRef } : null;
        // The tag stays null when the TrapName cell is not an unsigned integer. The faction is
        // clamped to 0..3 before mapping, and a null trigger returns the invalid id.
        Trigger t = TrapSystem.CreateAt(c.World, type, c.L(1), size, c.S(3),
                           StandardFaction(c, c.I(4)), c.S(5), c.S(6), GameObject.InvalidId, tag, 0);
        return (uint)(t?.Id ?? GameObject.InvalidId);
    }

    [NwFunc("CreateTrapOnObject")]
    static object CreateOn(Call c)
    {
        GameObject o = c.Obj(1);
        // Only doors and placeables not already trapped can be armed, and only with a known trap
        // type. The function returns null either way, so the script cannot tell whether arming
        // happened.
        if ((o is Door || o is Placeable) && o is ITrappable t && !t.IsTrapped && TrapSystem.IsTrapType(c.World, c.I(0)))
            TrapSystem.Arm(c.World, c.Obj(1), c.I(0), StandardFaction(c, c.I(2)), c.S(3), c.S(4), GameObject.InvalidId, 0);
        return null;
    }
}
