using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Objects;

public sealed class Waypoint : GameObject
{
    public bool HasMapNote;
    public LocString MapNote = new();
    public bool MapNoteEnabled = true;
    public override ObjectType Type => ObjectType.Waypoint;
}

/// <summary>Door blueprint state (UTD): open/locked, trap, key, lock/unlock DCs, plus transition
/// links via LinkedTo when the door is a module exit.</summary>
public sealed class Door : GameObject, ITrappable, ILockable
{
    /// <summary>
    /// Explicit interface members map the shared trap and lock names onto the UTD-named fields.
    /// Both views read and write the same storage.
    /// </summary>
    int ITrappable.TrapBaseType { get => TrapType; set => TrapType = value; }
    int ITrappable.TrapDetectDCValue { get => TrapDetectDC; set => TrapDetectDC = value; }
    int ITrappable.TrapDisarmDCValue { get => TrapDisarmDC; set => TrapDisarmDC = value; }
    bool ITrappable.IsTrapped { get => TrapFlag != 0; set => TrapFlag = value ? 1 : 0; }
    TrapData ITrappable.Trap => Trap;
    string ILockable.LockKeyTag { get => KeyName; set => KeyName = value; }
    int ILockable.UnlockDC { get => OpenLockDC; set => OpenLockDC = value; }
    int ILockable.LockDC { get => CloseLockDC; set => CloseLockDC = value; }
    bool ILockable.IsLocked { get => Locked; set => Locked = value; }
    bool ILockable.KeyRequiredFlag { get => KeyRequired != 0; set => KeyRequired = value ? 1 : 0; }
    LockData ILockable.Lock => Lock;

    public int TrapFlag, TrapType, TrapDetectDC, TrapDisarmDC;
    public int KeyRequired;
    public string KeyName = "";
    public int OpenLockDC, CloseLockDC;
    public int Appearance, GenericType; // 2DA row / door-model choice (spawn-time)
    public bool IsOpen;
    public bool Locked;
    public int OpenedSide = 1; // side the door is opened to: 1 or 2
    public GffStruct Template = new(0);
    public readonly TrapData Trap = new();
    public readonly LockData Lock = new();
    public string LinkedTo = "";       // transition target tag (module exit)
    public byte LinkedToFlags;
    public int HitPoints, CurrentHitPoints;
    public bool Broken;

    public override ObjectType Type => ObjectType.Door;
    public int WalkmeshOwner;
    public int Hardness;

    /// <summary>Pathfinding owner of one leaf of this door: 0 when the door has no walkmesh
    /// owner, otherwise a negative id that differs between side 2 and the other side.</summary>
    public int LeafOwner(int side) => WalkmeshOwner == 0 ? 0 : -(WalkmeshOwner * 2 + (side == 2 ? 1 : 0));
    /// <summary>
    /// An unresolved non-empty LinkedTo counts as a pending transition. Once TransitionResolved is
    /// set, only a valid TransitionTargetId counts.
    /// </summary>
    public bool IsTransition => TransitionTargetId != InvalidId || (!TransitionResolved && LinkedTo.Length > 0);
}

/// <summary>Spatial trigger volume (UTT): a transition when LinkedTo is set, else a script hook.
/// XY containment by ray casting against the geometry outline; the bounds are recomputed
/// whenever the vertex count changes.</summary>
public sealed class Trigger : GameObject, ITrappable
{
    bool ITrappable.IsTrapped { get => TrapFlag != 0; set => TrapFlag = value ? 1 : 0; }
    int ITrappable.TrapBaseType { get => TrapType; set => TrapType = value; }
    int ITrappable.TrapDetectDCValue { get => TrapDetectDC; set => TrapDetectDC = value; }
    int ITrappable.TrapDisarmDCValue { get => TrapDisarmDC; set => TrapDisarmDC = value; }
    TrapData ITrappable.Trap => Trap;

    public int TriggerType; // 0=generic, 1=transition, 2=trap
    public string LinkedTo = "";
    public byte LinkedToFlags;
    public int Cursor;
    public List<Vector3> Geometry = [];
    public readonly HashSet<uint> Inside = [];
    public string KeyName = "";
    public int Faction = 1;
    public int TrapFlag, TrapType, TrapDetectDC, TrapDisarmDC;
    public readonly TrapData Trap = new();
    public const int TypeGeneric = 0, TypeTransition = 1, TypeTrap = 2;

    private Vector2 _min, _max;
    /// <summary>
    /// -1 forces the first Contains call to compute bounds. After moving vertices without changing
    /// their count, call UpdateBounds yourself.
    /// </summary>
    private int _boundsCount = -1; // geometry size at last bounds computation

    public override ObjectType Type => ObjectType.Trigger;

    /// <summary>
    /// With empty geometry, min stays above max, so Contains rejects every point.
    /// </summary>
    public void UpdateBounds()
    {
        _boundsCount = Geometry.Count;
        _min = new Vector2(float.MaxValue);
        _max = new Vector2(float.MinValue);
        foreach (Vector3 v in Geometry)
        {
            _min = Vector2.Min(_min, new Vector2(v.X, v.Y));
            _max = Vector2.Max(_max, new Vector2(v.X, v.Y));
        }
    }

    /// <summary>Distance (XY) from a point to the nearest edge of the outline.</summary>
    public float OutlineDistance(Vector3 p)
    {
        Vector2 q = new(p.X, p.Y);
        float best = float.MaxValue;
        for (int i = 0, j = Geometry.Count - 1; i < Geometry.Count; j = i++)
        {
            Vector2 a = new(Geometry[j].X, Geometry[j].Y), b = new(Geometry[i].X, Geometry[i].Y);
            Vector2 ab = b - a;
            // t projects q onto the segment, clamped to its ends. For example, with a=(0,0),
            // b=(10,0) and q=(15,3), t=1.5 clamps to 1, giving a distance of about 5.83. A
            // zero-length edge measures to a.
            float t = ab.LengthSquared() > 1e-8f ? Math.Clamp(Vector2.Dot(q - a, ab) / ab.LengthSquared(), 0, 1) : 0;
            best = MathF.Min(best, Vector2.Distance(q, a + ab * t));
        }
        return best;
    }

    /// <summary>
    /// Even-odd ray cast in XY; Z is ignored.
    /// </summary>
    public bool Contains(Vector3 p)
    {
        if (_boundsCount != Geometry.Count) UpdateBounds();
        if (p.X < _min.X || p.X > _max.X || p.Y < _min.Y || p.Y > _max.Y) return false;
        bool inside = false;
        for (int i = 0, j = Geometry.Count - 1; i < Geometry.Count; j = i++)
        {
            Vector3 a = Geometry[i], b = Geometry[j];
            // Only edges that straddle p.Y are tested. The strict '>' counts a vertex lying
            // exactly on p.Y once, not twice.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + 1e-12f) + a.X) inside = !inside;
        }
        return inside;
    }
}

/// <summary>Placed sound emitter (UTS): looping/one-shot, positional or global,
/// with a set of sounds played while active.</summary>
public sealed class Sound : GameObject
{
    public bool Active, Continuous, Looping, Positional;
    public float MaxDistance, MinDistance;
    public int Volume;
    public List<string> Sounds = [];
    public GffStruct Template = new(0);

    public override ObjectType Type => ObjectType.Sound;
}

/// <summary>Placed encounter (UTE): active flag, geometry outline, and runtime spawn
/// state.</summary>
public sealed class Encounter : GameObject
{
    public int ActiveValue; // UTE.GFF "Active", 1=yes, default 0.
    public bool Active { get => ActiveValue != 0; set => ActiveValue = value ? 1 : 0; }
    public List<Vector3> Geometry = [];
    public GffStruct Template = new(0);
    public readonly WorldObjects.EncounterState State = new();

    public override ObjectType Type => ObjectType.Encounter;
}
