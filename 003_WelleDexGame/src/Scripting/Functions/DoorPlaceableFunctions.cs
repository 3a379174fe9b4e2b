/*
 * Script-callable functions, each registered under its NwFunc name, that read and change doors,
 * placeables, their locks and the key names of triggers. Calls that make the caller do something
 * build a WorldObjects action and append it to the caller's queue through Enqueue. Bash is the
 * exception: it empties the creature's queue before adding an attack. Getters return 1 or 0,
 * strings, ids or -1 rather than booleans. A target of the wrong type makes a setter do nothing
 * and a getter return a neutral value. The GetIs...ActionPossible and Do...Action pairs read their
 * action code from argument 1 and share the Act constants.
 */
using WelleDex.Game.Objects;
using Aurora = WelleDex.Aurora;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>Doors, placeables and the locks both inherit.</summary>
internal static class DoorPlaceableFunctions
{
    /// <summary>
    /// Action codes for the possible/do pairs. ActIgnore is answered true only for doors, and
    /// neither Do function has a case for it, so it queues nothing.
    /// </summary>
    private const int ActOpenOrUse = 0, ActUnlock = 1, ActBash = 2, ActIgnore = 3, ActKnock = 4;

    /// <summary>
    /// A null caller or a queue that refuses (Accepts false) drops the action silently, with no
    /// error back to the script.
    /// </summary>
    private static void Enqueue(GameObject o, GameAction a)
    {
        if (o is null || !ActionQueues.Accepts(o)) return;
        o.Actions.Add(a);
    }

    [NwFunc("ActionOpenDoor")]
    private static object? ActionOpen(Call c)
    {
        // Placeables pass this check too, so the same open action is queued for them. Any nonzero
        // argument 1 makes the caller run.
        if (c.Obj(0) is Door or Placeable) Enqueue(c.Self, new WorldObjects.OpenDoorAction { Target = c.O(0), Run = c.I(1) != 0 });
        return null;
    }

    [NwFunc("ActionCloseDoor")]
    private static object? ActionClose(Call c)
    {
        if (c.Obj(0) is Door or Placeable) Enqueue(c.Self, new WorldObjects.CloseDoorAction { Target = c.O(0), Run = c.I(1) != 0 });
        return null;
    }

    [NwFunc("ActionUnlockObject")]
    private static object? ActionUnlock(Call c)
    {
        if (c.Obj(0) is ILockable) Enqueue(c.Self, new WorldObjects.UnlockAction { Target = c.O(0) });
        return null;
    }

    [NwFunc("ActionLockObject")]
    private static object? ActionLock(Call c)
    {
        if (c.Obj(0) is ILockable) Enqueue(c.Self, new WorldObjects.LockAction { Target = c.O(0) });
        return null;
    }

    [NwFunc("ActionInteractObject")]
    private static object? ActionInteract(Call c)
    {
        // Broken doors are refused here, while any placeable is accepted.
        if (c.Obj(0) is Placeable or Door { Broken: false })
            Enqueue(c.Self, new WorldObjects.InteractAction { Target = c.O(0) });
        return null;
    }

    [NwFunc("ActionSit")]
    private static object? ActionSit(Call c)
    {
        // Both sides are checked: the caller must be a creature and the target a placeable. Run is
        // fixed to true.
        if (c.Self is Creature && c.Obj(0) is Placeable)
            Enqueue(c.Self, new WorldObjects.SitAction { Target = c.O(0), Run = true });
        return null;
    }

    [NwFunc("GetIsOpen")]
    private static object IsOpen(Call c) => WorldObjects.DoorService.IsOpen(c.Obj(0)) ? 1 : 0;

    [NwFunc("SetLocked")]
    private static object? SetLocked(Call c)
    {
        var o = c.Obj(0);
        // The caller is passed along as the third argument. A null target does nothing.
        if (o is not null) WorldObjects.DoorService.SetLocked(c.World, o, c.I(1) != 0, c.Self);
        return null;
    }

    [NwFunc("GetLocked")]
    private static object GetLocked(Call c) => c.Obj(0) is ILockable { IsLocked: true } ? 1 : 0;

    [NwFunc("GetLockKeyRequired")]
    private static object KeyRequired(Call c) => c.Obj(0) is ILockable { KeyRequiredFlag: true } ? 1 : 0;

    [NwFunc("SetLockKeyRequired")]
    private static object? SetKeyRequired(Call c)
    {
        if (c.Obj(0) is ILockable lk) lk.KeyRequiredFlag = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetLockKeyTag")]
    private static object KeyTag(Call c) => c.Obj(0) switch { ILockable lk => lk.LockKeyTag, Trigger t => t.KeyName, _ => "" };

    [NwFunc("SetLockKeyTag")]
    private static object? SetKeyTag(Call c)
    {
        switch (c.Obj(0))
        {
            case ILockable lk: lk.LockKeyTag = c.S(1); break;
            case Trigger t: t.KeyName = c.S(1); break;
        }
        return null;
    }

    [NwFunc("GetLockLockable")]
    private static object Lockable(Call c) => c.Obj(0) is ILockable { Lock.Lockable: true } ? 1 : 0;

    [NwFunc("SetLockLockable")]
    private static object? SetLockable(Call c)
    {
        if (c.Obj(0) is ILockable lk) lk.Lock.Lockable = c.I(1) != 0;
        return null;
    }

    [NwFunc("GetLockUnlockDC")]
    private static object UnlockDC(Call c) => c.Obj(0) is ILockable lk ? lk.UnlockDC : 0;

    [NwFunc("SetLockUnlockDC")]
    private static object? SetUnlockDC(Call c)
    {
        // The DC is kept in 0..250: 300 is stored as 250, and -5 as 0.
        if (c.Obj(0) is ILockable lk) lk.UnlockDC = Math.Clamp(c.I(1), 0, 250);
        return null;
    }

    [NwFunc("GetLockLockDC")]
    private static object LockDC(Call c) => c.Obj(0) is ILockable lk ? lk.LockDC : 0;

    [NwFunc("SetLockLockDC")]
    private static object? SetLockDC(Call c)
    {
        if (c.Obj(0) is ILockable lk) lk.LockDC = Math.Clamp(c.I(1), 0, 250);
        return null;
    }

    [NwFunc("GetKeyRequiredFeedback")]
    private static object KeyFeedback(Call c) => c.Obj(0) is ILockable lk ? lk.Lock.KeyFeedback : "";

    [NwFunc("SetKeyRequiredFeedback")]
    private static object? SetKeyFeedback(Call c)
    {
        if (c.Obj(0) is ILockable lk) lk.Lock.KeyFeedback = c.S(1);
        return null;
    }

    [NwFunc("GetHardness")]
    private static object Hardness(Call c) => c.ObjOrSelf(0) switch
    {
        Door d => d.Hardness,
        Placeable p => p.Hardness,
        _ => -1,
    };

    [NwFunc("SetHardness")]
    private static object? SetHardness(Call c)
    {
        // The value comes first and the object second, the reverse of most setters here. The value
        // is clamped before the type is checked.
        var h = Math.Clamp(c.I(0), 0, 250);
        switch (c.ObjOrSelf(1))
        {
            case Door d: d.Hardness = h; break;
            case Placeable p: p.Hardness = h; break;
        }
        return null;
    }

    [NwFunc("GetBlockingDoor")]
    private static object BlockingDoor(Call c)
    {
        // Only creatures track a blocking door, so any other caller gets InvalidId.
        if (c.Self is not Creature cr) return GameObject.InvalidId;
        // The id from the current event is preferred. The creature's remembered LastBlockingDoor
        // is the fallback. Either is returned only if it still resolves to a Door or a Creature.
        var id = c.Event.Obj("BlockingDoor");
        if (c.World.Get(id) is Door or Creature) return id;
        return c.World.Get(cr.LastBlockingDoor) is Door or Creature ? cr.LastBlockingDoor : GameObject.InvalidId;
    }

    [NwFunc("GetIsDoorActionPossible")]
    private static object DoorActionPossible(Call c)
    {
        if (c.Obj(0) is not Door d) return 0;
        // Example: a closed, locked door checked by a creature that carries the door's key gives 1
        // for ActOpenOrUse. The same door checked by a non-creature caller gives 0.
        bool ok = c.I(1) switch
        {
            ActOpenOrUse => !d.IsOpen && (!d.Locked || (c.Self is Creature cr && WorldObjects.DoorService.FindKey(cr, d.KeyName) is not null)),
            ActUnlock => d.Locked && !d.Broken && (d.KeyRequired == 0 || (c.Self is Creature cr2 && WorldObjects.DoorService.FindKey(cr2, d.KeyName) is not null)),
            ActBash => !d.Plot,
            ActIgnore => true,
            ActKnock => d.Locked && !d.Broken && d.KeyRequired == 0,
            _ => false,
        };
        return ok ? 1 : 0;
    }

    [NwFunc("DoDoorAction")]
    private static object? DoDoorAction(Call c)
    {
        if (c.Obj(0) is not Door d) return null;
        switch (c.I(1))
        {
            // Unlike ActionOpenDoor, this sets NoReachWhenOpen and takes the id directly from the
            // resolved door.
            case ActOpenOrUse: Enqueue(c.Self, new WorldObjects.OpenDoorAction { Target = d.Id, NoReachWhenOpen = true }); break;
            case ActUnlock: Enqueue(c.Self, new WorldObjects.UnlockAction { Target = d.Id }); break;
            // Knock is a magic unlock that works from range 20 instead of a skill attempt.
            case ActKnock: Enqueue(c.Self, new WorldObjects.UnlockAction { Target = d.Id, Magic = true, Range = 20 }); break;
            case ActBash: Bash(c, d); break;
        }
        return null;
    }

    [NwFunc("GetIsPlaceableObjectActionPossible")]
    private static object PlaceableActionPossible(Call c)
    {
        if (c.Obj(0) is not Placeable p) return 0;
        // Placeables have no ActIgnore case, so that code falls to false here, unlike doors.
        // Open/use depends only on Useable.
        bool ok = c.I(1) switch
        {
            ActOpenOrUse => p.Useable,
            ActUnlock => p.Locked && (p.KeyRequired == 0 || (c.Self is Creature cr && WorldObjects.DoorService.FindKey(cr, p.KeyName) is not null)),
            ActBash => !p.Plot,
            ActKnock => p.Locked && p.KeyRequired == 0,
            _ => false,
        };
        return ok ? 1 : 0;
    }

    [NwFunc("DoPlaceableObjectAction")]
    private static object? DoPlaceableAction(Call c)
    {
        if (c.Obj(0) is not Placeable p) return null;
        switch (c.I(1))
        {
            // Using a placeable is an interact action with a 1.5 range.
            case ActOpenOrUse: Enqueue(c.Self, new WorldObjects.InteractAction { Target = p.Id, Range = 1.5f }); break;
            case ActUnlock: Enqueue(c.Self, new WorldObjects.UnlockAction { Target = p.Id }); break;
            case ActKnock: Enqueue(c.Self, new WorldObjects.UnlockAction { Target = p.Id, Magic = true, Range = 20 }); break;
            case ActBash: Bash(c, p); break;
        }
        return null;
    }

    /// <summary>Bashing is an attack; discard anything else the creature was doing and go for it.</summary>
    private static void Bash(Call c, GameObject target)
    {
        // Accepts is checked before Clear, so a creature whose queue refuses is left with its
        // current actions.
        if (c.Self is not Creature cr || !ActionQueues.Accepts(cr)) return;
        ActionQueues.Clear(c.World, cr);
        cr.Actions.Add(new Combat.AttackAction { Target = target.Id });
    }

    private static bool HasLight(Call c, Placeable p)
    {
        // A placeable counts as a light only if its appearance row in the placeables 2DA has a
        // non-empty LightColor.
        var t2da = c.World.Resources.TwoDA("placeables");
        return !t2da.IsEmpty(p.Appearance, "LightColor");
    }

    [NwFunc("SetPlaceableIllumination")]
    private static object? SetIllumination(Call c)
    {
        if (c.ObjOrSelf(0) is Placeable p && HasLight(c, p))
        {
            var v = c.I(1) != 0;
            // Nothing is written when the value is unchanged or the placeable is in no area.
            // Otherwise the area's lighting is flagged dirty.
            if (p.Illuminated != v && p.Area is not null)
            {
                p.Illuminated = v;
                WorldObjects.AreaSettings.Of(c.World, p.Area).LightingDirty = true;
            }
        }
        return null;
    }

    [NwFunc("GetPlaceableIllumination")]
    private static object GetIllumination(Call c) => c.ObjOrSelf(0) is Placeable p && HasLight(c, p) && p.Illuminated ? 1 : 0;
}
