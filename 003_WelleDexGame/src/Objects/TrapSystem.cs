/*
 * Holds the trap and lock state objects and copies lock, trap and open state from a persisted GFF
 * template onto a live world object. Load picks a branch by runtime type: doors and placeables
 * read both lock and trap fields, triggers read trap fields only, and waypoints and encounters
 * read their own data. Any other object type is left unchanged.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Inventory;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Objects;

/// <summary>Persisted trap facts (UT* GFFs, trap fields of the live instance).</summary>
public sealed class TrapData
{
    /// <summary>
    /// Flagged starts false, and LoadTrap does not set it.
    /// </summary>
    public bool Flagged;
    public bool Detectable = true;
    public bool Disarmable = true;
    public bool OneShot = true;     // single-fire = deactivate
    public bool Recoverable = true;
    public bool Active = true;
    /// <summary>
    /// Holds the ids that have detected this trap. It is a set, so repeat detections add nothing,
    /// and LoadTrap does not clear it.
    /// </summary>
    public readonly HashSet<uint> DetectedBy = [];
    /// <summary>
    /// All three object-id fields start at the same value, 0x7F000000.
    /// </summary>
    public uint LastDisarmedBy = 0x7F000000;
    public uint LastTriggeredBy = 0x7F000000;
    public uint Creator = 0x7F000000;
    public string KeyTag = "";
    public int Faction = 1;         // reaction faction (1 = hostile)
}

/// <summary>Lock metadata of a live object (Door/Placeable fields).
/// Persisted to UTD/UTP.</summary>
public sealed class LockData
{
    public bool Lockable;
    public bool AutoRemoveKey;
    public string KeyFeedback = "";
}

/// <summary>Load of lock, trap and open state off the object's persisted template.</summary>
public static class WorldObjectFields
{
    public static void Load(GameObject o, GffStruct s)
    {
        switch (o)
        {
            case Door d:
                d.KeyRequired = (int)s.GetInt("KeyRequired");
                d.KeyName = s.GetString("KeyName");
                d.OpenLockDC = (int)s.GetInt("OpenLockDC");
                d.CloseLockDC = (int)s.GetInt("CloseLockDC");
                d.Hardness = (int)s.GetInt("Hardness");
                LoadLock(d.Lock, s);
                d.TrapFlag = (int)s.GetInt("TrapFlag");
                d.TrapType = (int)s.GetInt("TrapType");
                d.TrapDetectDC = (int)s.GetInt("TrapDetectDC");
                d.TrapDisarmDC = (int)s.GetInt("DisarmDC");
                LoadTrap(d.Trap, s);
                // AnimationState 1 and 2 both count as open. OpenedSide is 2 only for state 2 and
                // is 1 otherwise, so a closed door (state 0) reports side 1.
                d.IsOpen = s.GetInt("AnimationState") is 1 or 2; // opened to either side
                d.OpenedSide = s.GetInt("AnimationState") == 2 ? 2 : 1;
                break;
            case Placeable d:
                d.KeyRequired = (int)s.GetInt("KeyRequired");
                d.KeyName = s.GetString("KeyName");
                d.OpenLockDC = (int)s.GetInt("OpenLockDC");
                d.CloseLockDC = (int)s.GetInt("CloseLockDC");
                d.Hardness = (int)s.GetInt("Hardness");
                LoadLock(d.Lock, s);
                d.TrapFlag = (int)s.GetInt("TrapFlag");
                d.TrapType = (int)s.GetInt("TrapType");
                d.TrapDetectDC = (int)s.GetInt("TrapDetectDC");
                d.TrapDisarmDC = (int)s.GetInt("DisarmDC");
                LoadTrap(d.Trap, s);
                // For a placeable, only state 1 counts as open, and only state 5 turns Illuminated
                // off. State 0, for example, is closed and lit.
                long anim = s.GetInt("AnimationState");
                d.IsOpen = anim == 1; // open / flipped / raised
                d.Illuminated = anim != 5; // 5 = off
                break;
            case Trigger d:
                d.KeyName = s.GetString("KeyName");
                // The same Faction field is read again by LoadTrap into the trap's own Faction.
                d.Faction = (int)s.GetInt("Faction", 1);
                d.TrapFlag = (int)s.GetInt("TrapFlag");
                d.TrapType = (int)s.GetInt("TrapType");
                d.TrapDetectDC = (int)s.GetInt("TrapDetectDC");
                d.TrapDisarmDC = (int)s.GetInt("DisarmDC");
                LoadTrap(d.Trap, s);
                break;
            case Waypoint d:
                // The map note is enabled when the field is absent.
                d.MapNoteEnabled = s.GetInt("MapNoteEnabled", 1) != 0;
                break;
            case Encounter d:
                d.State.Load(s);
                break;
        }
    }

    private static void LoadLock(LockData l, GffStruct s)
    {
        l.Lockable = s.GetInt("Lockable") != 0;
        l.AutoRemoveKey = s.GetInt("AutoRemoveKey") != 0;
        // KeyFeedback is empty when the template has no KeyReqFeedback field.
        l.KeyFeedback = s.Has("KeyReqFeedback") ? s.GetString("KeyReqFeedback") : "";
    }

    private static void LoadTrap(TrapData t, GffStruct s)
    {
        // Detectable, disarmable and one-shot all default to true when their fields are absent.
        t.Detectable = s.GetInt("TrapDetectable", 1) != 0;
        t.Disarmable = s.GetInt("TrapDisarmable", 1) != 0;
        t.OneShot = s.GetInt("TrapOneShot", 1) != 0;
        t.Recoverable = true; // not persisted
        // Active and Recoverable are reset to true on every load, overwriting earlier runtime
        // values. DetectedBy, Flagged and the id fields are left as they were.
        t.Active = true;
        t.Faction = (int)s.GetInt("Faction", 1); // 1 = hostile default
    }
}
