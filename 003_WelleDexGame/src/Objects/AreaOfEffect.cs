namespace WelleDex.Game.Objects;

/// <summary>A spawned area of effect, circular or rectangular; it keeps track of the objects of
/// one type that are inside it.</summary>
public sealed class AreaOfEffect : GameObject
{
    /// <summary>The AoE id the effect scripts switch on.</summary>
    public int AoeId;
    public override ObjectType Type => ObjectType.AreaOfEffect;
    public float Radius;
    public float Width, Length;
    public char Shape = 'C';               // C circle / R rectangle
    public long EffectId;                  // the wrapper effect it applies
    public uint Creator = InvalidId;       // instantiator - the "caller" of the scripts
    public uint AttachedTo = InvalidId;    // follows this object
    public int CasterLevel;
    public int SpellId = -1;
    public double ExpiresAt;
    public readonly List<uint> Inside = new();
    public ObjectType Tracks = ObjectType.Creature;
    /// <summary>Last position the tick evaluated at.</summary>
    internal System.Numerics.Vector3? LastPosition;
    internal readonly Dictionary<uint, System.Numerics.Vector3> LastSeen = new();

    /// <summary>Whether a point is inside the area; a rectangle is turned by the object's facing.</summary>
    public bool Contains(System.Numerics.Vector3 p)
    {
        var rel = new System.Numerics.Vector2(p.X - Position.X, p.Y - Position.Y);
        // Any shape other than 'R' is treated as a circle. The test uses full 3D distance, so
        // height counts, and compares squares to avoid a square root.
        if (Shape != 'R') return System.Numerics.Vector3.DistanceSquared(p, Position) <= Radius * Radius;
        float cos = MathF.Cos(Facing), sin = MathF.Sin(Facing);
        // The offset is rotated into the area's frame by Facing, in radians. along runs the facing
        // axis, across is perpendicular, and Z is ignored.
        float along = rel.X * cos + rel.Y * sin, across = -rel.X * sin + rel.Y * cos;
        // Edges are inclusive. With Length 10, a point 5 ahead along the facing is inside.
        return MathF.Abs(along) <= Length / 2 && MathF.Abs(across) <= Width / 2;
    }
}
