using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// The trap service. Arming, springing and disarming live here, and this system gives
/// creatures a chance to <i>discover</i> a (detectable) trap around them.
/// </summary>
public sealed class TrapSystem : IWorldSystem
{
    /// <summary>
    /// The sweep times itself against this world's clock, while the spring, detect and disarm
    /// helpers are static and take the world as a parameter.
    /// </summary>
    readonly World _world;

    public TrapSystem(World world) => _world = world;

    public int Order => 15;

    /// <summary>Hook for trap detection. Provided by the host; left unset, traps simply never
    /// get discovered, and walking into one still springs it.</summary>
    public static Func<Creature, GameObject, bool>? DetectCheck;

    public const string TriggeredMessage = "You triggered a Trap!";

    /// <summary>How often, in game seconds, the detection sweep runs.</summary>
    const double ScanInterval = 1;

    /// <summary>Squared distance within which a creature may discover a trap.</summary>
    const float TrapRange2 = 400f;

    const int PlayerFaction = 0;
    const int TriggerTypeTrap = 2;
    const int ImmunityTypeTrap = 5;
    /// <summary>
    /// Marks no object: the default creator, and the disarmer recorded when none is given or when a
    /// one-shot trap spends itself.
    /// </summary>
    const uint NoObject = 0x7F000000;

    /// <summary>Sweep: every detectable trap in an area rolls against each creature near it that
    /// has not found it yet, about once a second. Walking into one still goes through
    /// <see cref="TrySpring"/>.</summary>
    double _nextDetect;

    public void Step(float dt)
    {
        // With no hook the sweep does nothing and the timer is left alone, so setting the hook
        // later starts a sweep on the next step.
        if (DetectCheck is null || _world.Time < _nextDetect) return;
        // Timed from this sweep, so a long gap between steps gives one sweep, not a run of
        // catch-up sweeps.
        _nextDetect = _world.Time + ScanInterval;

        foreach (Area area in _world.Areas)
        {
            // A pass round the area — a handful of traps and a few dozen creatures — is cheaper
            // than keeping an index in step with every one that appears, vanishes or disarms.
            List<GameObject>? traps = null;
            // Traps are collected first so an area with no live, detectable trap never walks its
            // creatures.
            foreach (GameObject o in area.Objects)
                if (o is ITrappable { IsTrapped: true, Trap.Detectable: true })
                    (traps ??= []).Add(o);
            if (traps is null) continue;

            // A creature that has already found the trap, or is out of range, is never handed to
            // the hook. The list is copied so that changes to the area's objects during the rolls
            // cannot disturb the loop.
            foreach (Creature c in area.Objects.OfType<Creature>().ToList())
                foreach (GameObject trap in traps)
                    if (!((ITrappable)trap).Trap.DetectedBy.Contains(c.Id)
                        && Vector3.DistanceSquared(c.Position, trap.Position) <= TrapRange2
                        && DetectCheck(c, trap))
                        SetDetected(_world, trap, c, true);
        }
    }

    /// <summary>The PC a creature answers to, following its chain of masters.</summary>
    public static Creature? PlayerOf(World world, Creature c)
    {
        // At most eight links are followed, so a loop of masters ends. A longer chain, or a master
        // that is not a creature, gives null.
        for (int depth = 0; depth < 8 && c is not null; depth++)
        {
            if (c.IsPC) return c;
            c = world.Get(c.Master) as Creature;
        }
        return null;
    }

    /// <summary>Whether a creature is on the player side — a PC, someone a PC leads, or a
    /// member of a player faction.</summary>
    public static bool IsPlayerSide(World world, Creature c)
        => PlayerOf(world, c) is not null
        || world.Factions.FactionOf(c) is { } f && IsPlayerFaction(f);

    /// <summary>
    /// A party faction or faction zero counts as the player's.
    /// </summary>
    static bool IsPlayerFaction(int faction) => FactionTable.IsPartyFaction(faction) || faction == PlayerFaction;

    /// <summary>Whether a trap springs on a body. DMs, the dead and plot creatures never spring
    /// one; anything other than a <see cref="Trigger"/> springs on everyone else, while a trigger
    /// asks <see cref="SidesClash"/> and <see cref="NpcClash"/>.</summary>
    public static bool SpringsFor(World world, GameObject trapObject, Creature victim)
    {
        if (victim.IsDMAvatar || victim.IsDead || victim.Plot) return false;
        // A placeable or door springs on anyone not excluded above; only a trigger weighs sides.
        return trapObject is not Trigger
            ? true
            : SidesClash(world, ((ITrappable)trapObject).Trap.Faction, victim) || NpcClash(world, ((ITrappable)trapObject).Trap, victim);
    }

    /// <summary>A trap laid by a non-player faction against an NPC outside the player side: it
    /// springs when the victim's standing toward the trap's creator — or, if the creator is gone,
    /// toward the trap's faction — is below friendly.</summary>
    public static bool NpcClash(World world, TrapData trap, Creature victim)
    {
        // A player-faction trap is left to SidesClash, and a victim on the player side is never an
        // NPC clash.
        if (victim.IsDMAvatar || victim.IsDead || victim.Plot || IsPlayerFaction(trap.Faction) || IsPlayerSide(world, victim))
            return false;
        if (CreatureRules.IsImmune(world, victim, ImmunityTypeTrap)) return false;
        // Falls back to the creature's own field when the faction table has none for it.
        int faction = world.Factions.FactionOf(victim) ?? victim.Faction;
        if (faction == trap.Faction) return false;

        // The creator is looked up rather than trusted; one that is gone leaves only the
        // faction's standing.
        var creator = world.Get<Creature>(trap.Creator);
        int attitude = creator is not null && !creator.IsDestroyed
            ? world.Factions.Reputation(victim, creator)
            : world.Factions.FactionReputation(faction, trap.Faction);
        // Strictly below 90: a standing of 89 springs, 90 does not.
        return attitude < 90; // AREACLICK_ENEMY
    }

    /// <summary><see cref="NpcClash"/> for any trappable — a trigger defers to it, a placeable
    /// reads the standing of its own faction toward the victim's, anything else the creator's
    /// standing toward the victim.</summary>
    public static bool NpcCriticalClash(World world, GameObject trapObject, Creature victim)
    {
        TrapData trap = ((ITrappable)trapObject).Trap;
        if (trapObject is Trigger) return NpcClash(world, trap, victim);
        if (victim.IsDMAvatar || victim.IsDead || victim.Plot
            || IsPlayerFaction(trap.Faction) || IsPlayerSide(world, victim)) return false;
        if (CreatureRules.IsImmune(world, victim, ImmunityTypeTrap)) return false;
        int faction = world.Factions.FactionOf(victim) ?? victim.Faction;
        if (faction == trap.Faction) return false;

        // A placeable uses its table faction and falls back to the trap's. Anything else uses a
        // live creator and then the trap faction, read from the trap side toward the victim.
        int attitude = trapObject is Placeable
            ? world.Factions.FactionReputation(world.Factions.FactionOf(trapObject) ?? trap.Faction, faction)
            : world.Get<Creature>(trap.Creator) is { IsDestroyed: false } creator
                ? world.Factions.Reputation(creator, victim)
                : world.Factions.FactionReputation(trap.Faction, faction);
        return attitude < 90; // AREACLICK_ENEMY
    }

    /// <summary>Whether two sides clash — one of them the player party, the other not — and
    /// whether the standing between them is hostile (ten or under).</summary>
    public static bool SidesClash(World world, int trapFaction, Creature victim)
    {
        // Plot creatures are not excluded here; SpringsFor excludes them before calling.
        if (victim.IsDMAvatar || victim.IsDead) return false;
        bool trapSide = IsPlayerFaction(trapFaction), victimSide = IsPlayerSide(world, victim);
        // Both on the player side, or both off it, never clash.
        if (trapSide == victimSide) return false;

        // The standing is read from the side that is not the player's.
        int source = trapSide ? world.Factions.FactionOf(victim) ?? victim.Faction : trapFaction;
        // A victim led by a PC who has a table faction is weighed with that PC's base standing.
        // Otherwise it is weighed against faction zero. A standing of 10 springs, 11 does not.
        return victimSide && PlayerOf(world, victim) is { } pc && world.Factions.FactionOf(pc) is { } pcFaction
            ? world.Factions.BaseReputation(source, pcFaction, pc) <= 10
            : world.Factions.FactionReputation(source, PlayerFaction) <= 10;
    }

    /// <summary>Whether a trap trigger notices a body at all — an active, live trap trigger
    /// that <see cref="SpringsFor"/> the creature.</summary>
    public static bool Notices(World world, Trigger t, Creature c)
        => t.TriggerType == TriggerTypeTrap && t.TrapFlag != 0 && ((ITrappable)t).Trap.Active && !t.IsDestroyed
           && SpringsFor(world, t, c);

    /// <summary>An NPC using a trapped container springs it only when
    /// <see cref="NpcCriticalClash"/> says the trap is hostile to it.</summary>
    public static bool TrySpringOnNpcUse(World world, Placeable container, Creature user)
    {
        if (container is not ITrappable { IsTrapped: true, Trap.Active: true } || container.IsDestroyed) return false;
        if (!NpcCriticalClash(world, container, user)) return false;
        // Fire comes before Spent: spending may destroy a trigger and clear the trapped flag.
        Fire(world, container, user);
        Spent(world, container);
        return true;
    }

    /// <summary>Springs a trap on a creature that has just walked into one: the script runs,
    /// and a one-shot trap spends itself.</summary>
    public static bool TrySpring(World world, GameObject trapObject, Creature victim)
    {
        if (trapObject is not ITrappable { IsTrapped: true, Trap.Active: true } trap || trapObject.IsDestroyed) return false;
        if (!SpringsFor(world, trapObject, victim)) return false;
        Fire(world, trapObject, victim);
        // Does nothing unless the trap is one-shot.
        Spent(world, trapObject);
        return true;
    }

    /// <summary>The springing itself — the object's own trap script, or the one the trap type
    /// carries. Unconditional: the caller decides whether it runs.</summary>
    public static void Fire(World world, GameObject trapObject, Creature victim)
    {
        ITrappable trap = (ITrappable)trapObject;
        // Set before the script runs so the script can read who sprang it.
        trap.Trap.LastTriggeredBy = victim.Id;
        string script = trapObject.Script("OnTrapTriggered");
        // The object's own script wins; the type's TrapScript column is the fallback.
        if (script.Length == 0) script = world.Resources.TwoDA("traps").Get(trap.TrapBaseType, "TrapScript");

        if (victim.IsPC) world.Output?.SendMessage(victim, TriggeredMessage);

        // Clients are told of every firing.
        world.Output?.Notify("trap-triggered", trapObject, new { Creature = victim.Id, TrapType = trap.TrapBaseType });
        EventContext ctx = new EventContext()
            .Set("Entering", victim.Id) // ST_SpringTrap
            .Set("Clicking", victim.Id); // TRAP_TRIGGER, the DM's button
        // The notice and message go out even when there is no script or no script host.
        if (script.Length > 0 && world.Scripts is not null) world.Scripts.Run(script, trapObject.Id, ctx);
    }

    /// <summary>A one-shot trap spends itself: no longer trapped, its detection forgotten, and a
    /// trap trigger removes itself from the world.</summary>
    public static void Spent(World world, GameObject trapObject)
    {
        // A trap that is not one-shot, already untrapped, or destroyed is left as it is.
        if (trapObject is not ITrappable { IsTrapped: true } trap || !trap.Trap.OneShot || trapObject.IsDestroyed)
            return;
        trap.IsTrapped = false;
        trap.Trap.DetectedBy.Clear();
        world.MarkChanged(trapObject);
        // A spent trap is announced as disarmed, with no disarmer.
        world.Output?.Notify("trap-disarmed", trapObject, new { DisarmedBy = NoObject });
        // Only a trap trigger is removed; a trapped placeable or door stays, untrapped.
        if (trapObject is Trigger t && t.TriggerType == TriggerTypeTrap) world.Destroy(t);
    }

    /// <summary>
    /// Records whether <paramref name="by"/> has found <paramref name="trapObject"/> and, for a
    /// PC, sends the trap's detection data. Returns <c>false</c> if nothing changed.
    /// </summary>
    public static bool SetDetected(World world, GameObject trapObject, Creature by, bool detected, bool found = false)
    {
        if (trapObject is not ITrappable trap) return false;
        if (detected)
        {
            // A second detection by the same creature changes nothing and sends nothing.
            if (!trap.Trap.DetectedBy.Add(by.Id)) return false;
            if (found) by.LastTrapDetected = trapObject.Id;
        }
        else if (!trap.Trap.DetectedBy.Remove(by.Id)) return false;

        // Only PCs are told, and only about a live trap. An undetected trap is still sent as
        // detected if it is flagged or the PC's own.
        if (by.IsPC && trap.IsTrapped && world.Output is not null)
            world.Output.Notify("trap-detected", trapObject,
                DetectedData(world, trapObject, by, detected || Shows(world, trapObject, by)), by);
        return true;
    }

    /// <summary>Whether a PC sees a live trap — found by it, flagged, or its own side's.</summary>
    public static bool Shows(World world, GameObject trapObject, Creature pc)
    {
        if (trapObject is not ITrappable { IsTrapped: true } trap || trapObject.IsDestroyed) return false;
        return trap.Trap.DetectedBy.Contains(pc.Id) || trap.Trap.Flagged || IsOwnTrap(world, trapObject, pc);
    }

    /// <summary>Whether a trap belongs to the PC's side: laid by the player faction, or by the
    /// party faction the PC is in.</summary>
    public static bool IsOwnTrap(World world, GameObject trapObject, Creature pc)
    {
        // A faction-zero trap is every PC's own; a party-faction trap is own only to PCs in that
        // faction.
        if (trapObject is not ITrappable trap || !IsPlayerFaction(trap.Trap.Faction)) return false;
        return trap.Trap.Faction == PlayerFaction || world.Factions.FactionOf(pc) == trap.Trap.Faction;
    }

    /// <summary>
    /// The detection data a PC is sent: whether it is detected, the trap type, the flagged bit,
    /// whether it is the PC's own, whether it is active, disarmable and recoverable, the trap's
    /// name, and a trigger's outline points.
    /// </summary>
    public static object DetectedData(World world, GameObject trapObject, Creature pc, bool detected)
    {
        ITrappable trap = (ITrappable)trapObject;
        // Only a trigger has an outline; other traps send null.
        List<float[]>? geometry = trapObject is Trigger t
            ? t.Geometry.Select(p => new[] { p.X, p.Y, p.Z }).ToList()
            : null;
        return new
        {
            Detected = detected,
            TrapBaseType = trap.TrapBaseType,
            Flagged = trap.Trap.Flagged,
            Own = IsOwnTrap(world, trapObject, pc),
            Activated = trap.Trap.Active,
            Disarmable = trap.Trap.Disarmable,
            Recoverable = trap.Trap.Recoverable,
            Name = TrapName(world, trap.TrapBaseType),
            Geometry = geometry,
        };
    }

    /// <summary>Sends a trap's detection data to every PC in its area that sees it.</summary>
    public static void Publish(World world, GameObject trapObject)
    {
        if (trapObject.Area is null || world.Output is null) return;
        // PCs who do not see the trap are sent nothing, not a not-detected notice.
        foreach (Creature c in trapObject.Area.Objects.OfType<Creature>().Where(x => x.IsPC).ToList())
            if (Shows(world, trapObject, c))
                world.Output.Notify("trap-detected", trapObject, DetectedData(world, trapObject, c, detected: true), c);
    }

    public static string TrapName(World world, int type)
    {
        var traps = world.Resources.TwoDA("traps");
        // A non-numeric TrapName or an empty talk string falls back to the row's Label.
        return uint.TryParse(traps.Get(type, "TrapName"), out uint strref)
            && world.Resources.TlkString(strref) is { Length: > 0 } name
                ? name
                : traps.Get(type, "Label");
    }

    /// <summary>Disarms a trap and runs its disarm event. A trap trigger is removed from the
    /// world once the event has run.</summary>
    public static void Disarm(World world, GameObject trapObject, GameObject? by)
    {
        if (trapObject is not ITrappable { IsTrapped: true } trap || trapObject.IsDestroyed) return;
        trap.Trap.LastDisarmedBy = by?.Id ?? NoObject;
        EventContext ctx = new EventContext().Set("Disarmer", trap.Trap.LastDisarmedBy);
        world.Output?.Notify("trap-disarmed", trapObject, new { DisarmedBy = trap.Trap.LastDisarmedBy });

        // A trigger runs its event while still trapped. Clearing the flag and destroying it happen
        // in the callback given to After, which checks for a trigger already destroyed.
        if (trapObject is Trigger trigger && trigger.TriggerType == TriggerTypeTrap)
        {
            world.RunEvent(trapObject, "OnDisarm", ctx);
            trap.Trap.DetectedBy.Clear();
            world.After(0, () =>
            {
                trap.IsTrapped = false;
                if (!trigger.IsDestroyed) world.Destroy(trigger);
            }, true);
        }
        else
        {
            // Cleared before the event, so the disarm script sees an untrapped object.
            trap.IsTrapped = false;
            trap.Trap.DetectedBy.Clear();
            world.MarkChanged(trapObject);
            world.RunEvent(trapObject, "OnDisarm", ctx);
        }
    }

    /// <summary>Whether a row of <c>traps.2da</c> is a trap with a script.</summary>
    public static bool IsTrapType(World world, int type)
    {
        var traps = world.Resources.TwoDA("traps");
        // The bounds are checked before Get reads the row.
        return type >= 0 && type < traps.RowCount && traps.Get(type, "TrapScript").Length > 0;
    }

    /// <summary>Arms a trappable object with a trap of the given type.</summary>
    public static void Arm(World world, GameObject o, int trapType, int faction, string onDisarm, string onTriggered,
        uint creator = NoObject, int dcBonus = 0)
    {
        if (o is not ITrappable trap) return;
        var traps = world.Resources.TwoDA("traps");
        trap.IsTrapped = true;
        trap.TrapBaseType = trapType;
        // The DCs are clamped to 0..250: a modifier of 20 with a bonus of 240 gives 250; a
        // negative sum gives 0.
        trap.TrapDetectDCValue = Math.Clamp(traps.GetInt(trapType, "DetectDCMod", 0) + dcBonus, 0, 250);
        trap.TrapDisarmDCValue = Math.Clamp(traps.GetInt(trapType, "DisarmDCMod", 0) + dcBonus, 0, 250);
        trap.Trap.Active = true;
        trap.Trap.Detectable = true;
        trap.Trap.Disarmable = true;
        trap.Trap.OneShot = true;
        trap.Trap.Recoverable = true;
        trap.Trap.Flagged = false;
        // Rearming forgets who found the old trap.
        trap.Trap.DetectedBy.Clear();
        trap.Trap.Faction = faction;
        trap.Trap.Creator = creator;
        o.Scripts["OnDisarm"] = onDisarm;
        o.Scripts["OnTrapTriggered"] = onTriggered;
        world.MarkChanged(o);
    }

    /// <summary>Creates a square trap trigger of half-width <paramref name="size"/> at a location
    /// and arms it.</summary>
    public static Trigger? CreateAt(World world, int trapType, Location at, float size, string tag, int faction,
        string onDisarm, string onTriggered, uint creator = NoObject, LocString? name = null, int dcBonus = 0)
    {
        if (world.Get(at.Area) is not Area area) return null;
        var trigger = new Trigger { TriggerType = TriggerTypeTrap, Tag = tag, Position = at.Position, Faction = faction };
        if (name is not null) trigger.Name = name;
        // Corners are taken in turn round the square: size 2 at (10,10) gives (8,8), (12,8),
        // (12,12), (8,12), four units across.
        foreach (Vector3 corner in new Vector3[]
                 {
                     new(-size, -size, 0f), new(size, -size, 0f), new(size, size, 0f), new(-size, size, 0f),
                 })
            trigger.Geometry.Add(at.Position + corner);
        // Armed before it enters the area, so it arrives already trapped.
        Arm(world, trigger, trapType, faction, onDisarm, onTriggered, creator, dcBonus);
        world.AddToArea(trigger, area, at.Position, 0f, false, true);
        world.Factions.SetObjectFaction(trigger, faction);
        return trigger;
    }
}
