using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Every state change here marks the object changed, and for doors resyncs the walkmesh, so
/// walkable space always follows the door's open and broken flags.
/// </summary>
public static class DoorService
{
    // Time between a door breaking (with no linked door) and its object being destroyed.
    public const float BrokenDoorRemoval = 2f;

    /// <summary>
    /// Sentinel for "no object" in the chair and sitter links; StandUp treats a creature whose
    /// SittingOn equals it as not seated.
    /// </summary>
    const uint InvalidObject = 0x7F000000;

    /// <summary>Lock skill check used for picking and locking without a key.</summary>
    public static Func<World, Creature, GameObject, int, bool> OpenLockCheck =
        (world, c, target, dc) => world.System<SkillSystem>().OpenLockCheck(c, target, dc);

    /// <summary>First key matching <paramref name="tag"/> carried or worn by <paramref name="c"/>,
    /// searching nested containers too. An empty tag matches nothing.</summary>
    public static Item FindKey(Creature c, string tag)
    {
        if (string.IsNullOrEmpty(tag)) return null;
        // Inventory is searched before equipment, and each item depth-first, so the first match in
        // that order wins.
        foreach (var item in c.Inventory.Concat(c.Equipment.Values))
        {
            var keyItem = FindKeyIn(item, tag);
            if (keyItem != null) return keyItem;
        }
        return null;
    }

    internal static Item FindKeyIn(Item item, string tag)
    {
        // A destroyed item never matches, but its contents are still searched; the tag comparison
        // ignores case.
        if (!item.IsDestroyed && item.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) return item;
        foreach (var inner in item.Inventory)
        {
            var keyItem = FindKeyIn(inner, tag);
            if (keyItem != null) return keyItem;
        }
        return null;
    }

    /// <summary>Floating feedback text over <paramref name="by"/>; shown only for a player creature.</summary>
    static void Feedback(World world, GameObject by, string text)
    {
        if (by is Creature pc && pc.IsPC) world.Output?.FloatingText(pc, text, false);
    }

    /// <summary>The side a door opens to for <paramref name="by"/>: 1 when a creature stands in front of
    /// the door's facing, otherwise 2 (also for anything that is not a creature).</summary>
    public static int OpenSide(Door d, GameObject by)
    {
        if (by is not Creature) return 2;
        var rel = by.Position - d.Position;
        // Unit vector of the door's facing: a facing of 0 gives (0, 1). A door at the origin with
        // facing 0 puts a creature at (0, 2) on side 1 (dot 2) and one at (0, -2) on side 2; a dot
        // of exactly 0 also gives side 2.
        var facing = new Vector2(-MathF.Sin(d.Facing), MathF.Cos(d.Facing));
        return Vector2.Dot(new Vector2(rel.X, rel.Y), facing) > 0 ? 1 : 2;
    }

    /// <summary>A closed, locked target clicked by <paramref name="by"/> with no key for it reports the
    /// failure to open. <returns>True if the failure was reported.</returns></summary>
    public static bool RefuseLockedOpen(World world, GameObject target, GameObject by)
    {
        // This only reports the failure; it never unlocks, even for a creature that has the key.
        if (IsOpen(target) || target is not ILockable L || !L.IsLocked || by == target
                || by is Creature C && FindKey(C, L.LockKeyTag) != null)
            return false;
        FailToOpen(world, target, by);
        return true;
    }

    /// <summary>Open a door or container for <paramref name="by"/>: a locked one opens only with its key,
    /// a trap may spring on the way, then the open animation and sound play, a linked door follows and
    /// OnOpen fires.</summary>
    public static bool Open(World world, GameObject target, GameObject by)
    {
        if (target is not Door && target is not Placeable) return false;
        if (target.IsDestroyed) return false;
        if (IsOpen(target)) return true;
        // Only the target itself skips the lock. A null opener is still compared with the target
        // here, so it has no key and the open fails.
        if (target is ILockable L && L.IsLocked && by != target)
        {
            Creature C = by as Creature;
            Item key = C != null ? FindKey(C, L.LockKeyTag) : null;
            // The unlock sticks even if a trap below then stops the door from opening.
            if (key != null) UnlockWithKey(world, target, C, key);
            else { FailToOpen(world, target, by); return false; }
        }
        // A sprung trap stops only a door from opening; a container goes on opening after its trap
        // fires.
        if (by is Creature byC && TrapSystem.TrySpring(world, target, byC)
                && target is Door)
            return false;
        if (target.IsDestroyed) return false;   // the spring destroyed it; no open animation for a door that is already gone
        // The target stands in for the opener in effects and events when none was passed
        by ??= target;
        switch (target)
        {
            case Door d:
                d.IsOpen = true;
                // When the target stands in for a missing opener, it is not a Creature, so the
                // door opens to side 2.
                d.OpenedSide = OpenSide(d, by);
                if (d.Area != null) SyncWalkmesh(d.Area.Walkmesh, d);
                if (!d.Broken) world.Output?.PlayAnimation(d, d.OpenedSide == 1 ? 205 : 206, 1f, 0f);
                ObjectSound(world, d, "Opened");
                break;
            case Placeable p:
                p.IsOpen = true;
                world.Output?.PlayAnimation(p, 202, 1f, 0f);
                ContainerSound(world, p, "Opened");
                break;
        }
        world.MarkChanged(target);
        // The partner is set directly rather than through Open, so its own lock, trap and OnOpen
        // are not run.
        if (target is Door d3) SyncLinkedDoor(world, d3, by);
        EventContext events = new EventContext().Set("OpenedBy", by.Id);
        world.RunEvent(target, "OnOpen", events);
        return true;
    }

    public static bool Close(World world, GameObject target, GameObject by)
    {
        if (target is not Door && target is not Placeable) return false;
        if (target.IsDestroyed) return false;
        // Closing an already closed target succeeds silently, without sound or OnClosed.
        if (!IsOpen(target)) return true;
        by ??= target;
        switch (target)
        {
            case Door d:
                d.IsOpen = false;
                if (d.Area != null) SyncWalkmesh(d.Area.Walkmesh, d);
                if (!d.Broken) world.Output?.PlayAnimation(d, 204, 1f, 0f);
                ObjectSound(world, d, "Closed");
                break;
            case Placeable p:
                p.IsOpen = false;
                world.Output?.PlayAnimation(p, 203, 1f, 0f);
                ContainerSound(world, p, "Closed");
                break;
        }
        world.MarkChanged(target);
        if (target is Door d3) SyncLinkedDoor(world, d3, by);
        world.RunEvent(target, "OnClosed", new EventContext().Set("ClosedBy", by.Id));
        return true;
    }

    /// <summary>Doors and placeables share the open flag; anything else is never open.</summary>
    public static bool IsOpen(GameObject o) => o is Door d ? d.IsOpen : o is Placeable p && p.IsOpen;

    /// <summary>Brings a door's transition partner to the same open state, side, animation and sound.</summary>
    static void SyncLinkedDoor(World world, Door source, GameObject by)
    {
        // Skipped when the partner already matches, so a pair of linked doors never bounces state
        // back and forth.
        if (TransitionService.ResolveTarget(world, source) is not Door linked || linked == source || linked.IsDestroyed
                || linked.IsOpen == source.IsOpen)
            return;
        linked.IsOpen = source.IsOpen;
        // The partner takes the source's side number rather than one worked out from its own
        // facing; on close it keeps its old side.
        if (linked.IsOpen) linked.OpenedSide = source.OpenedSide;
        if (linked.Area != null) SyncWalkmesh(linked.Area.Walkmesh, linked);
        if (!linked.Broken) world.Output?.PlayAnimation(linked, linked.IsOpen ? linked.OpenedSide == 1 ? 205 : 206 : 204, 1f, 0f);
        ObjectSound(world, linked, linked.IsOpen ? "Opened" : "Closed");
        world.MarkChanged(linked);
    }

    /// <summary>Breaks a door and its linked partner: both shatter open, OnDeath fires on the next frame,
    /// and a door without a transition target is removed shortly after.</summary>
    public static void Break(World world, Door d, uint killer)
    {
        // Breaking twice is a no-op, so OnDeath and the removal timer are scheduled once.
        if (d.Broken || d.IsDestroyed) return;
        var target = TransitionService.ResolveTarget(world, d);
        // The partner is chosen before the source shatters; a partner that is already broken is
        // left alone and gets no OnDeath.
        Door linked = target is Door other && other != d && !other.IsDestroyed && !other.Broken ? other : null;
        Shatter(world, d);
        if (linked != null) Shatter(world, linked);
        var ctx = new EventContext().Set("Killer", killer);
        // Both events share one context; the partner's OnDeath is queued first.
        if (linked != null) world.After(0, () => world.RunEvent(linked, "OnDeath", ctx));
        world.After(0, () => world.RunEvent(d, "OnDeath", ctx));
        // Removal happens only when there is no transition target at all; a door with any target,
        // even one that is not a door, stays.
        if (target == null) world.After(BrokenDoorRemoval, () =>
        {
            // Something else may have destroyed the door during the delay.
            if (!d.IsDestroyed) world.Destroy(d);
        });
    }

    static void Shatter(World world, Door d)
    {
        d.Broken = true;
        // OpenedSide is left as it was; with Broken set, SyncWalkmesh turns off all three walkmesh
        // owners anyway.
        d.IsOpen = true;
        if (d.Area != null) SyncWalkmesh(d.Area.Walkmesh, d);
        ObjectSound(world, d, "Destroyed");
        world.MarkChanged(d);
    }

    /// <summary>Opens a broken door that stands closed, without animation, and fires OnOpen.</summary>
    public static void KnockOpen(World world, Door d, GameObject by)
    {
        // Close does not check Broken, so a broken door can stand closed; only that case is
        // handled.
        if (!(d.Broken && !d.IsOpen) || d.IsDestroyed) return;
        d.IsOpen = true;
        if (d.Area != null) SyncWalkmesh(d.Area.Walkmesh, d);
        ObjectSound(world, d, "Opened");
        world.MarkChanged(d);
        SyncLinkedDoor(world, d, by);
        world.RunEvent(d, "OnOpen", new EventContext().Set("OpenedBy", by.Id));
    }

    /// <summary>Keeps a door with a transition target standing open instead of being destroyed.
    /// <returns>True when the door is kept.</returns></summary>
    public static bool KeepOnDestroy(World world, Door d)
    {
        if (d.IsDestroyed || TransitionService.ResolveTarget(world, d) == null) return false;
        if (!d.IsOpen)
        {
            d.IsOpen = true;
            // Always opens to side 1, whatever the door's facing.
            d.OpenedSide = 1;
            if (d.Area != null) SyncWalkmesh(d.Area.Walkmesh, d);
            if (!d.Broken) world.Output?.PlayAnimation(d, 205, 1f, 0f);
            world.MarkChanged(d);
        }
        return true;
    }

    static void ContainerSound(World world, Placeable p, string state) => ObjectSound(world, p, state);

    /// <summary>A door's or container's state sound, looked up through its appearance row's
    /// 'SoundAppType' in placeableobjsnds. The destroyed sound is sent as a positional notification.</summary>
    public static void ObjectSound(World world, GameObject target, string state)
    {
        // A door with appearance 0 falls back to genericdoors by its generic type; anything else
        // gets -1 and makes no sound.
        var (table, appearance) = target switch
        {
            Door d when d.Appearance > 0 => ("doortypes", d.Appearance),
            Door d                       => ("genericdoors", d.GenericType),
            Placeable p                  => ("placeables", p.Appearance),
            _                            => ("", -1)
        };
        // A missing or non-numeric SoundAppType means no sound.
        if (appearance < 0 || !int.TryParse(world.Resources.TwoDA(table).Get(appearance, "SoundAppType"), out int appType)) return;
        string res = world.Resources.TwoDA("placeableobjsnds").Get(appType, state);
        // An empty cell or "****" means this state has no sound.
        if (res.Length == 0 || res == "****") return;
        if (state == "Destroyed")
            world.Output?.Notify("play-sound", target, new { Resref = res, Position = SoundService.Vec(target.Position), Positional = true });
        else SoundService.Play(world, target, res);
    }

    /// <summary>Reports a failed open of a locked target: a door plays its locked sound, messages a
    /// player and fires OnFailToOpen; a container shows floating feedback.</summary>
    static void FailToOpen(World world, GameObject target, GameObject by)
    {
        // The cast throws for a target that is not ILockable.
        var lockable = (ILockable)target;
        if (target is Door)
        {
            ObjectSound(world, target, "Locked");
            if (by is Creature c && c.IsPC)
            {
                world.Output?.SendMessage(c, world.Resources.TlkString(8296));
                world.Output?.Notify("lock-feedback", c, new { Creature = c.Id, Feedback = world.Resources.TlkString(8307) }, c);
            }
            // The opener may be null when this comes from Open, so the target stands in as the
            // clicker.
            world.RunEvent(target, "OnFailToOpen", new EventContext().Set("Clicking", (by ?? target).Id));
        }
        else
        {
            Feedback(world, by, lockable.KeyRequiredFlag
                ? (lockable.Lock.KeyFeedback.Length > 0 ? lockable.Lock.KeyFeedback : "A specific key is required to open this lock.")
                : "Locked");
        }
    }

    static void UnlockWithKey(World world, GameObject target, Creature by, Item key)
    {
        Feedback(world, by, "Unlocked with " + key.Name.Resolve(world.Resources.Talk));
        SetUnlocked(world, target, by);
        // The key is consumed only after OnUnlock has run.
        if (((ILockable)target).Lock.AutoRemoveKey) world.Destroy(key);
    }

    /// <summary>Clear the locked flag and fire OnUnlock.</summary>
    static void SetUnlocked(World world, GameObject target, GameObject by)
    {
        ((ILockable)target).IsLocked = false;
        world.MarkChanged(target);
        world.RunEvent(target, "OnUnlock", new EventContext().Set("UnlockedBy", by.Id));
    }

    /// Unlock a door or container for a creature: a trap may spring first, the right key opens the lock,
    /// otherwise a skill check picks it unless a key is required or skill is not allowed.
    /// <returns>False on any failure.</returns>
    public static bool Unlock(World world, GameObject target, GameObject by, bool allowSkill = true)
    {
        if (target is not ILockable L) return false;
        if (target.IsDestroyed) return false;
        if (!L.IsLocked) return true;
        by ??= target;
        // Any non-creature opener, including a null one that became the target, unlocks without a
        // key, trap or check.
        if (by is not Creature c) { SetUnlocked(world, target, by); return true; }
        // Unlike Open, a sprung trap does not end the attempt; only the target's destruction does.
        TrapSystem.TrySpring(world, target, c);
        if (target.IsDestroyed) return false;
        Item key = FindKey(c, L.LockKeyTag);
        if (key != null) UnlockWithKey(world, target, c, key);
        else if (L.KeyRequiredFlag || !allowSkill)
        {
            if (target is Door)
            {
                if (c.IsPC) world.Output?.SendMessage(c,
                    L.Lock.KeyFeedback.Length > 0 ? L.Lock.KeyFeedback : world.Resources.TlkString(7944));
                world.RunEvent(target, "OnFailToOpen", new EventContext().Set("Clicking", c.Id));
            }
            else Feedback(world, c, L.Lock.KeyFeedback.Length > 0 ? L.Lock.KeyFeedback : "A specific key is required to open this lock.");
            return false;
        }
        else if (!OpenLockCheck(world, c, target, L.UnlockDC))
        {
            Feedback(world, c, "You failed to pick the lock.");
            return false;
        }
        else SetUnlocked(world, target, c);
        return true;
    }

    /// Lock a door or container, closing it first if it is open. A creature needs the key, or passes a
    /// skill check when no key is required.
    /// <returns>True if the target is locked afterwards (or was already); false on any failure.</returns>
    public static bool Lock(World world, GameObject target, GameObject by)
    {
        if (target is not ILockable L) return false;
        if (target.IsDestroyed) return false;
        if (L.IsLocked) return true;
        by ??= target;
        if (by is Creature c)
        {
            // The Lockable flag and key rules apply only to creatures; anything else locks any
            // lockable target.
            if (!L.Lock.Lockable) { Feedback(world, c, "This cannot be locked."); return false; }
            // Holding the key skips the check, even when a key is required.
            if (FindKey(c, L.LockKeyTag) == null)
            {
                if (L.KeyRequiredFlag || !OpenLockCheck(world, c, target, L.LockDC))
                {
                    Feedback(world, c, L.KeyRequiredFlag ? "A specific key is required to lock this." : "You failed to lock it.");
                    return false;
                }
            }
        }
        // The target is closed first, so OnClosed fires before OnLock.
        if (IsOpen(target)) Close(world, target, by);
        L.IsLocked = true;
        world.MarkChanged(target);
        world.RunEvent(target, "OnLock", new EventContext().Set("LockedBy", by.Id));
        return true;
    }

    /// A creature used a placeable: a locked one opens only with its key, a trap may spring, a player
    /// opening a container gets its inventory shown, anything else fires OnUsed.
    public static bool Use(World world, Placeable p, Creature by)
    {
        if (p.IsDestroyed || !p.Useable) return false;
        NwnxEvent nx;
        if (p.Locked)
        {
            Item key = FindKey(by, p.KeyName);
            if (key != null) UnlockWithKey(world, p, by, key);
            else { FailToOpen(world, p, by); return false; }
        }
        // For a player's container, the trap check happens inside Open below. An NPC's use of a
        // container ends when its trap springs.
        if (!p.HasInventory) TrapSystem.TrySpring(world, p, by);
        else if (!by.IsPC && TrapSystem.TrySpringOnNpcUse(world, p, by)) return false;
        if (p.IsDestroyed) return false;
        // The object-use event is raised only for players; nx stays null otherwise.
        nx = by.IsPC ? NwnxEvent.Begin(world, "NWNX_ON_OBJECT_USE", by)?.Add("OBJECT", p) : null;
        nx?.Before();
        // Disposed on every return path below, including the early ones.
        using var nxUse = new NwnxEvent.AfterScope(nx);
        if (p.HasInventory && by.IsPC)
        {
            // The open event is vetoable: the container opens only when it isn't skipped
            var nxOpen = NwnxEvent.Begin(world, "NWNX_ON_PLACEABLE_OPEN", p)?.Add("OBJECT", by);
            // Before() returning true means the open was skipped; that flag is recorded before
            // After() runs.
            bool vetoed = nxOpen?.Before() == true; nxOpen?.Add("BEFORE_SKIPPED", vetoed);
            if (vetoed) { nxOpen.After(); return false; }
            if (!Open(world, p, by)) { nxOpen?.After(); return false; }
            // The inventory is shown only after the container really opened.
            world.System<WelleDex.Game.Requests.ContainerService>().Show(by, p);
            nxOpen?.After();
        }
        else
        {
            // NPCs never open containers; they, and every use of a placeable without inventory,
            // fire OnUsed instead.
            world.RunEvent(p, "OnUsed", new EventContext().Set("UsedBy", by.Id));
        }
        return true;
    }

    /// Sets a lockable's lock state directly; OnLock/OnUnlock fire one frame after the write.
    public static void SetLocked(World world, GameObject target, bool locked, GameObject by)
    {
        if (target is not ILockable L) return;
        // The change mark is set only on a real change, but the event fires either way.
        if (L.IsLocked != locked) { L.IsLocked = locked; world.MarkChanged(target); }
        // The id is captured now, so the deferred event does not depend on the opener later on.
        uint id = (by ?? target).Id;
        world.After(0, () => world.RunEvent(target, locked ? "OnLock" : "OnUnlock",
            new WelleDex.Game.Scripting.EventContext().Set(locked ? "LockedBy" : "UnlockedBy", id)));
    }

    /// <summary>Where <paramref name="mover"/> should stand to use <paramref name="target"/>: the nearest
    /// use dummy of its walkmesh model (else its position), with the reach radius.</summary>
    public static (Vector3, float)? UsePoint(World world, Creature mover, GameObject target, bool closedOnly = false)
    {
        var model = target switch
        {
            Placeable p => world.Models.GetWalkmesh(world.Resources.TwoDA("placeables").Get(p.Appearance, "ModelName"), 2053),
            Door d => world.Loader is { } doorLoader ? world.Models.GetWalkmesh(doorLoader.DoorModel(d), 2052) : null,
            _ => null
        };
        // Reach is 0.75 for a door or 0.5 for a placeable, plus the mover's personal space.
        float radius = (target is Door ? 0.75f : 0.5f) + PersonalSpace.Radius(world, mover);
        if (model == null) return (target.Position, radius);
        var rest = model.RestGlobals();
        // Model dummies are rotated by the target's facing about the model origin, then moved to
        // the target's position.
        var xf = Matrix4x4.CreateRotationZ(target.Facing) * Matrix4x4.CreateTranslation(target.Position);
        Vector3? best = null;
        for (int i = 0; i < model.Parts.Count; i++)
        {
            string name = model.Parts[i].Name;
            // A door's closed dummies always count; its open dummies count only while it is open
            // and closedOnly is false.
            bool use = target is Door d
                ? name.Contains("dp_closed", StringComparison.OrdinalIgnoreCase)
                  || d.IsOpen && !closedOnly && name.Contains("dp_open", StringComparison.OrdinalIgnoreCase)
                : name.Contains("_use", StringComparison.OrdinalIgnoreCase);
            // Only mesh-less parts, the dummies, are use points.
            if (!use || model.Parts[i].Mesh != null) continue;
            var p = Vector3.Transform(rest[i].Translation, xf);
            p.Z = target.Position.Z;
            // The nearest point by 3D distance wins; on a tie the earlier part is kept.
            if (best == null || Vector3.DistanceSquared(p, mover.Position) < Vector3.DistanceSquared(best.Value, mover.Position)) best = p;
        }
        return (best ?? target.Position, radius);
    }

    /// <summary>Seats a creature on a chair in the same area, unless another creature already sits there.</summary>
    public static bool Sit(World world, Creature c, Placeable chair)
    {
        if (chair.Area != c.Area) return false;
        // The seat counts as taken only while its recorded sitter still sits on this chair, so a
        // stale Sitter is overwritten. The same creature may sit again.
        if (chair.Sitter != c.Id && world.Get<Creature>(chair.Sitter) is { } other && other.SittingOn == chair.Id) return false;
        chair.Sitter = c.Id;
        c.SittingOn = chair.Id;
        c.MoveDirection = Vector3.Zero;
        c.Position = chair.Position;
        // The result is not wrapped: a chair facing 270 gives the creature 450.
        c.FacingDegrees = chair.FacingDegrees + 180f;
        world.MarkChanged(c);
        // The very long duration keeps the sitting pose until StandUp plays another animation.
        world.Output?.PlayAnimation(c, 6, 1f, 1000000f);
        return true;
    }

    /// <summary>Stands a seated creature up: the chair is released if it still held the creature, and a
    /// creature standing on the chair's spot steps off it.</summary>
    public static void StandUp(World world, Creature c)
    {
        if (c.SittingOn == InvalidObject) return;
        var chair = world.Get<Placeable>(c.SittingOn);
        // The chair is cleared only if it still points at this creature.
        if (chair != null && chair.Sitter == c.Id) chair.Sitter = InvalidObject;
        c.SittingOn = InvalidObject;
        // A creature still on the chair's spot, within 0.01 horizontally, steps 0.6 along +Y,
        // whatever its facing.
        if (chair != null && Vector2.Distance(new Vector2(chair.Position.X, chair.Position.Y), new Vector2(c.Position.X, c.Position.Y)) < 0.01f)
        {
            c.Position += new Vector3(0f, 0.6f, 0f);
            world.MarkChanged(c);
        }
        world.Output?.PlayAnimation(c, 0, 1f, 0f);
    }

    public static void ReportBlocked(World world, Creature c, Door door)
    {
        // Stored before the script runs, so the script can read it.
        c.LastBlockingDoor = door.Id;
        world.RunEvent(c, "ScriptOnBlocked", new EventContext().Set("BlockingDoor", door.Id));
    }

    /// Recompute walkmesh openings for an area after a door toggles.
    public static void SyncWalkmesh(Area area)
    {
        foreach (var d in area.Objects.OfType<Door>()) SyncWalkmesh(area.Walkmesh, d);
    }

    static void SyncWalkmesh(Walkmesh wm, Door d)
    {
        // An owner of 0 means the door has no walkmesh piece, so nothing is toggled.
        if (d.WalkmeshOwner == 0) return;
        // Closed: the door's own owner blocks; opened: only the leaf on the opened side stands.
        // A broken door blocks nothing.
        wm.SetOwnerEnabled(d.WalkmeshOwner, !d.IsOpen && !d.Broken);
        // Any side other than 2, including an unset one, uses leaf 1. Closed: owner on, both
        // leaves off. Open on side 2: only leaf 2 on. Broken: all off.
        wm.SetOwnerEnabled(d.LeafOwner(1), d.IsOpen && !d.Broken && d.OpenedSide is not 2);
        wm.SetOwnerEnabled(d.LeafOwner(2), d.IsOpen && !d.Broken && d.OpenedSide is 2);
    }
}
