/*
 * Keeps area triangles in a uniform XY grid and answers queries about ground height, blocking,
 * door panels, snapping to the floor and walking along a line. Each triangle carries a surface id,
 * a walkable flag and an owner id. Owner 0 marks plain tile geometry, and owned triangles can be
 * disabled, marked placeable or marked as closed doors, which changes how their non-walkable
 * triangles block. Add, Clear and owner toggles bump Version and record a change box that readers
 * poll through ChangedSince. Trace and ClosedDoorBetween split a segment at triangle edges and
 * then call GroundHeight or ClosedDoorAt on each piece.
 */
using System.Numerics;

namespace WelleDex.Game.Areas;

public sealed class Walkmesh
{
    /// <summary>
    /// Side of a grid cell in world units; a triangle is listed in every cell its XY bounding box
    /// touches.
    /// </summary>
    private const float CellSize = 2.5f;
    /// <summary>
    /// Slack on the step comparisons in GroundHeight so that a height exactly at maxStep still
    /// counts.
    /// </summary>
    private const float HeightTolerance = 0.001f;

    private readonly List<Triangle> _triangles = [];
    /// <summary>
    /// Packed cell key from Key mapped to indices into _triangles; indices stay valid until Clear
    /// because triangles are only appended.
    /// </summary>
    private readonly Dictionary<long, List<int>> _cells = [];
    /// <summary>
    /// Owner flags set by SetOwnerEnabled, SetPlaceableOwner and SetClosedDoorOwner; Clear does not
    /// reset them.
    /// </summary>
    private readonly HashSet<int> _disabledOwners = [], _placeableOwners = [], _closedDoorOwners = [];
    /// <summary>
    /// Union of the XY boxes of every triangle added for an owner; it is the change box reported
    /// when that owner is toggled.
    /// </summary>
    private readonly Dictionary<int, (float MinX, float MinY, float MaxX, float MaxY)> _ownerBounds = [];
    /// <summary>
    /// Version stamp with an optional box; a null box means the whole mesh counts as changed.
    /// </summary>
    private readonly List<(int Version, (float MinX, float MinY, float MaxX, float MaxY)? Box)> _changes = [];
    /// <summary>
    /// Scratch split lists reused by ClosedDoorBetween and Trace so that each call does not
    /// allocate.
    /// </summary>
    private readonly List<float> _doorTraceTs = [], _traceTs = [];
    /// <summary>
    /// Triangle i has already been visited in the current Trace when _traceStamp[i] equals
    /// _traceSearch, so bumping _traceSearch clears every mark at once.
    /// </summary>
    private int[] _traceStamp = [];
    private int _traceSearch;

    /// <summary>
    /// Neither this nor SetPlaceableOwner calls Changed, so Version does not move when an owner is
    /// marked.
    /// </summary>
    public void SetClosedDoorOwner(int owner) => _closedDoorOwners.Add(owner);
    public int TriangleCount => _triangles.Count;

    /// <summary>
    /// Bumped by every Add and Clear and by each SetOwnerEnabled call that actually changes state.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Bumped only by Add and Clear, never by owner toggles.
    /// </summary>
    public int GeometryVersion { get; private set; }

    public IReadOnlyList<Triangle> Triangles => _triangles;

    /// <summary>
    /// Appends the triangle at index i, grows the owner's bounds and lists i in each cell of its
    /// box; for example, x from 1 to 6 covers cells 0 to 2.
    /// </summary>
    public void Add(Vector3 a, Vector3 b, Vector3 c, int surface, bool walkable, int owner = 0)
    {
        int i = _triangles.Count;
        GeometryVersion++;
        // A null box makes any reader that is behind rebuild, since new geometry can land
        // anywhere.
        Changed(null);
        _triangles.Add(new Triangle(a, b, c, surface, walkable, owner));
        float minX = MathF.Min(a.X, MathF.Min(b.X, c.X)), maxX = MathF.Max(a.X, MathF.Max(b.X, c.X));
        float minY = MathF.Min(a.Y, MathF.Min(b.Y, c.Y)), maxY = MathF.Max(a.Y, MathF.Max(b.Y, c.Y));
        // Owner-less tile triangles get no bounds entry.
        if (owner != 0)
            _ownerBounds[owner] = _ownerBounds.TryGetValue(owner, out var openDoorBounds)
                ? (MathF.Min(openDoorBounds.MinX, minX), MathF.Min(openDoorBounds.MinY, minY), MathF.Max(openDoorBounds.MaxX, maxX), MathF.Max(openDoorBounds.MaxY, maxY))
                : (minX, minY, maxX, maxY);
        // Cell floors, so -0.1 falls in cell -1 and not 0.
        for (int cx = Cell(minX); cx <= Cell(maxX); cx++)
            for (int cy = Cell(minY); cy <= Cell(maxY); cy++)
            {
                long k = Key(cx, cy);
                if (!_cells.TryGetValue(k, out var list)) _cells[k] = list = [];
                list.Add(i);
            }
    }

    public void Clear()
    {
        GeometryVersion++;
        Changed(null);
        _triangles.Clear();
        _cells.Clear();
        _ownerBounds.Clear();
    }

    public void SetPlaceableOwner(int owner) => _placeableOwners.Add(owner);

    /// <summary>
    /// HashSet Add and Remove report whether membership changed, so repeating the same state
    /// records nothing; an owner without bounds records a null, whole-mesh change.
    /// </summary>
    public void SetOwnerEnabled(int owner, bool enabled)
    {
        bool changed = enabled ? _disabledOwners.Remove(owner) : _disabledOwners.Add(owner);
        if (changed) Changed(_ownerBounds.TryGetValue(owner, out var box) ? box : null);
    }

    // One entry per version step: an owner's enable/disable edit reads
    // back as a single (minX, minY, maxX, maxY), so a reader can invalidate
    // only what lies near it. A gap — because something unowned changed,
    // or the list trimmed past the reader — means rebuild everything rather
    // than risk stale data.
    private void Changed((float MinX, float MinY, float MaxX, float MaxY)? box)
    {
        Version++;
        if (!box.HasValue && _changes.Count > 0 && !_changes[^1].Box.HasValue)
            _changes[^1] = (Version, null); // a gap stays a gap
        else _changes.Add((Version, box));
        // Once there are more than 256 entries the oldest 128 are dropped; readers older than the
        // first remaining entry then get false.
        if (_changes.Count > 256) _changes.RemoveRange(0, 128);
    }

    /// <summary>
    /// Fills boxes with the regions changed after version and returns true, or returns false when
    /// the caller must rebuild everything. For example, with entries at 5 to 8, a caller at 6 gets
    /// the boxes of 7 and 8, while a caller at 3 gets false because 5 is greater than 4.
    /// </summary>
    public bool ChangedSince(int version, List<(float MinX, float MinY, float MaxX, float MaxY)> boxes)
    {
        boxes.Clear();
        if (version == Version) return true;
        // The first entry must be no newer than version + 1, or some step between the caller and
        // the list is gone.
        if (_changes.Count == 0 || _changes[0].Version > version + 1) return false;
        foreach (var (v, box) in _changes)
        {
            if (v <= version) continue;
            if (box is null) return false;
            boxes.Add(box.Value);
        }
        return true;
    }
    private static int Cell(float v) => (int)MathF.Floor(v / CellSize);
    /// <summary>
    /// x goes into the high 32 bits and y is cast to uint so that a negative y does not sign-extend
    /// over x.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    /// <summary>Ground height under (x,y) on the walkable triangle closest to
    /// nearZ; null off the mesh or when a blocking triangle sits just above it.
    /// maxStep bounds the step a mover may take. noPlaceables ignores placeable
    /// blockers; ignoreClosedDoors ignores closed door panels; tilesOnly
    /// considers owner-less triangles alone.</summary>
    public float? GroundHeight(float x, float y, float nearZ, float maxStep = 1f, bool noPlaceables = false, bool ignoreClosedDoors = false, bool tilesOnly = false)
    {
        // Scanning only the point's own cell is enough, because each triangle is listed in every
        // cell its box overlaps.
        if (!_cells.TryGetValue(Key(Cell(x), Cell(y)), out var list)) return null;
        float? best = null; float bestGap = float.MaxValue;
        foreach (int i in list)
        {
            var t = _triangles[i];
            // First pass: among enabled walkable triangles under the point, keep the height
            // nearest nearZ within maxStep.
            if (!t.Walkable || (tilesOnly && t.Owner != 0) || (t.Owner != 0 && _disabledOwners.Contains(t.Owner))) continue;
            if (!t.TryHeightAt(x, y, out float z)) continue;
            float gap = MathF.Abs(z - nearZ);
            if (gap <= maxStep + HeightTolerance && gap < bestGap) { best = z; bestGap = gap; }
        }
        if (best is null) return null;
        // Second pass: an enabled non-walkable triangle blocks if its height lies between best -
        // maxStep and a top of best + maxStep for tiles and placeables, or best + 3.5 for other
        // owned triangles. With best 0 and maxStep 1, a tile at 0.5 blocks, a tile at 1.2 does
        // not, and a door panel at 2 does.
        foreach (int i in list)
        {
            var t = _triangles[i];
            if (t.Walkable || (tilesOnly && t.Owner != 0) || (t.Owner != 0 && _disabledOwners.Contains(t.Owner))) continue;
            bool placeable = t.Owner != 0 && _placeableOwners.Contains(t.Owner);
            // && binds tighter than ||, so the triangle is skipped for (placeable and
            // noPlaceables) or (ignoreClosedDoors and a closed door).
            if (placeable && noPlaceables || ignoreClosedDoors && _closedDoorOwners.Contains(t.Owner)) continue;
            if (t.TryHeightAt(x, y, out float z) && z > best.Value - maxStep + HeightTolerance && z < best.Value + (t.Owner == 0 || placeable ? maxStep : 3.5f) - HeightTolerance) return null;
        }
        return best;
    }

    /// <summary>Tile floor under (x,y): owner-less triangles that are walkable
    /// or whose surface the floor predicate accepts; null when another
    /// owner-less, non-floor triangle sits within maxStep of it.</summary>
    public float? TileFloorHeight(float x, float y, float nearZ, float maxStep, Func<int, bool> floor)
    {
        // Looks only at owner-less triangles, so disabled owners play no part, and it adds no
        // HeightTolerance.
        if (!_cells.TryGetValue(Key(Cell(x), Cell(y)), out var list)) return null;
        float? best = null; float bestGap = float.MaxValue;
        foreach (int i in list)
        {
            var t = _triangles[i];
            if ((t.Owner != 0 || (!t.Walkable && !floor(t.Surface))) || !t.TryHeightAt(x, y, out float z)) continue;
            float gap = MathF.Abs(z - nearZ);
            if (gap <= maxStep && gap < bestGap) { best = z; bestGap = gap; }
        }
        if (best is null) return null;
        foreach (int i in list)
        {
            var t = _triangles[i];
            // Blockers here are owner-less, non-walkable triangles whose surface the floor
            // predicate rejects.
            if (t.Owner != 0 || t.Walkable || floor(t.Surface)) continue;
            if (t.TryHeightAt(x, y, out float z) && z > best.Value - maxStep && z < best.Value + maxStep) return null;
        }
        return best;
    }

    /// <summary>The owner of the closed door panel standing at the point within
    /// reach of the ground under it, else 0.</summary>
    public int ClosedDoorAt(Vector3 point, float maxStep)
    {
        // Returns the first closed, enabled panel in the cell that covers the point within ground
        // - maxStep to ground + 3.5.
        if (_closedDoorOwners.Count == 0 || !_cells.TryGetValue(Key(Cell(point.X), Cell(point.Y)), out var list)) return 0;
        foreach (int i in list)
        {
            var t = _triangles[i];
            if (t.Walkable || !_closedDoorOwners.Contains(t.Owner) || _disabledOwners.Contains(t.Owner)) continue;
            if (!t.TryHeightAt(point.X, point.Y, out float height)) continue;
            // Ground is looked up with closed doors ignored, so the panel cannot block its own
            // ground lookup; it is recomputed for each panel that matches.
            float? terrain = GroundHeight(point.X, point.Y, point.Z, maxStep, ignoreClosedDoors: true);
            if (terrain is null) return 0; // off the mesh: GroundHeight said nothing here
            if (height > terrain.Value - maxStep && height < terrain.Value + 3.5f) return t.Owner;
        }
        return 0;
    }

    /// <summary>Checks the segment between every crossing of a closed door
    /// panel's edges, then its end point.</summary>
    /// <returns>Owner of the panel the segment crosses, else 0.</returns>
    public int ClosedDoorBetween(Vector3 from, Vector3 to, float maxStep)
    {
        if (_closedDoorOwners.Count == 0) return 0;
        // Seeding 0 and 1 makes the whole segment a single interval when no panel edge is crossed.
        var ts = _doorTraceTs; ts.Clear(); ts.Add(0); ts.Add(1);
        var segment = new Vector2(from.X, from.Y);
        var delta = new Vector2(to.X - from.X, to.Y - from.Y);
        for (int cx = Cell(MathF.Min(from.X, to.X)); cx <= Cell(MathF.Max(from.X, to.X)); cx++)
            for (int cy = Cell(MathF.Min(from.Y, to.Y)); cy <= Cell(MathF.Max(from.Y, to.Y)); cy++)
            {
                if (!_cells.TryGetValue(Key(cx, cy), out var cell)) continue;
                foreach (int i in cell)
                {
                    var t = _triangles[i];
                    if (t.Walkable || !_closedDoorOwners.Contains(t.Owner) || _disabledOwners.Contains(t.Owner)) continue;
                    Cross(segment, delta, t.A, t.B, ts); Cross(segment, delta, t.B, t.C, ts); Cross(segment, delta, t.C, t.A, ts);
                }
            }
        ts.Sort();
        // Tests the midpoint of each interval between sorted crossings and skips near-empty ones
        // from duplicate crossings; crossings at 0.3 and 0.5 give tests at 0.15, 0.4 and 0.75.
        for (int i = 1; i < ts.Count; i++)
        {
            if (ts[i] - ts[i-1] < 1e-6f) continue;
            if (ClosedDoorAt(Vector3.Lerp(from, to, (ts[i] + ts[i-1]) / 2f), maxStep) is int owner and not 0) return owner;
        }
        // The end point is checked as well, since it is not an interval midpoint.
        return ClosedDoorAt(to, maxStep);
    }

    /// <summary>Snap a point to the nearest walkable surface within radius:
    /// nearest in XY first, nearest in height second.</summary>
    public Vector3? NearestWalkable(Vector3 p, float radius = 10)
    {
        Vector3? best = null;
        float bestXy = float.MaxValue, bestZ = float.MaxValue;
        var seen = new HashSet<int>();
        for (int cx = Cell(p.X - radius); cx <= Cell(p.X + radius); cx++)
            for (int cy = Cell(p.Y - radius); cy <= Cell(p.Y + radius); cy++)
            {
                if (!_cells.TryGetValue(Key(cx, cy), out var cell)) continue;
                foreach (int i in cell)
                {
                    if (!seen.Add(i)) continue;
                    var t = _triangles[i];
                    if (!t.Walkable || (t.Owner != 0 && _disabledOwners.Contains(t.Owner))) continue;
                    Vector2 q = ClosestInXY(t, new Vector2(p.X, p.Y));
                    // Interpolate the floor AT the clamped XY; fall back to
                    // the triangle's mean height.
                    if (!t.TryHeightAt(q.X, q.Y, out float z)) z = (t.A.Z + t.B.Z + t.C.Z) / 3;
                    float xy = Vector2.Distance(q, new Vector2(p.X, p.Y));
                    float gap = MathF.Abs(z - p.Z);
                    if (xy > radius) continue;
                    // XY distances within 1e-3 of each other count as a tie, and the smaller
                    // height gap wins.
                    if (xy < bestXy - 1e-3f || (xy < bestXy + 1e-3f && gap < bestZ))
                    {
                        best = new Vector3(q, z);
                        bestXy = xy;
                        bestZ = gap;
                    }
                }
            }
        return best;
    }

    /// <summary>
    /// Returns p itself when it lies inside the triangle; otherwise the nearest edge point, moved
    /// up to 0.05 toward the centroid.
    /// </summary>
    private static Vector2 ClosestInXY(Triangle t, Vector2 p)
    {
        var a = new Vector2(t.A.X, t.A.Y);
        var b = new Vector2(t.B.X, t.B.Y);
        var c = new Vector2(t.C.X, t.C.Y);
        if (t.TryHeightAt(p.X, p.Y, out _)) return p;
        var q = ClosestOnSegment(p, a, b);
        foreach (var edgePoint in new[] { ClosestOnSegment(p, b, c), ClosestOnSegment(p, c, a) })
            if ((edgePoint - p).LengthSquared() < (q - p).LengthSquared()) q = edgePoint;
        // Move the edge point a small bounded step towards the centroid so
        // it lands inside the triangle.
        var inward = (a + b + c) / 3 - q;
        const float margin = 0.05f;
        return inward.LengthSquared() > 1e-6f ? q + Vector2.Normalize(inward) * MathF.Min(margin, inward.Length()) : q;
    }

    // The closest point of segment [u,v] to p.
    internal static Vector2 ClosestOnSegment(Vector2 p, Vector2 u, Vector2 v)
    {
        Vector2 dir = v - u;
        float lengthSquared = dir.LengthSquared();
        // t is clamped to [0,1], so points beyond an end snap to that end; a zero-length segment
        // returns u.
        float t = lengthSquared < 1e-9f ? 0 : float.Clamp(Vector2.Dot(p - u, dir) / lengthSquared, 0, 1);
        return u + dir * t;
    }

    /// <summary>
    /// Topmost walkable triangle under the point; owner flags, including disabled owners, are not
    /// checked.
    /// </summary>
    public float? HighestGround(float x, float y)
    {
        if (!_cells.TryGetValue(Key(Cell(x), Cell(y)), out var list)) return null;
        float? best = null;
        foreach (int i in list)
        {
            var t = _triangles[i];
            if (t.Walkable && t.TryHeightAt(x, y, out float z) && (best is null || z > best.Value)) best = z;
        }
        return best;
    }

    /// <summary>
    /// Surface of the walkable triangle nearest p in height, or 0 when none covers the point;
    /// disabled owners are not filtered.
    /// </summary>
    public int SurfaceAt(Vector3 p)
    {
        if (!_cells.TryGetValue(Key(Cell(p.X), Cell(p.Y)), out var list)) return 0;
        int surface = 0; float bestGap = float.MaxValue;
        foreach (int i in list)
        {
            var t = _triangles[i];
            if (t.Walkable && t.TryHeightAt(p.X, p.Y, out float z) && MathF.Abs(z - p.Z) < bestGap)
            { bestGap = MathF.Abs(z - p.Z); surface = t.Surface; }
        }
        return surface;
    }

    /// <summary>Fraction of the from->to segment walkable (1 = clear path).</summary>
    public float Trace(Vector3 from, Vector3 to, float maxStep = 0.6f, bool ignoreClosedDoors = false)
    {
        Vector3 d = to - from;
        float len = new Vector2(d.X, d.Y).Length();
        if (len < 1e-5f) return 1;
        var ts = _traceTs; ts.Clear();
        // At most 0.25 units between fixed samples; a length of 1 gives samples at 0.25, 0.5, 0.75
        // and 1.
        int steps = Math.Max(1, (int)MathF.Ceiling(len / 0.25f));
        for (int s = 1; s <= steps; s++) ts.Add((float)s / steps);
        // Every triangle under the walked box splits the walk where the
        // segment crosses one of its edges, in addition to the fixed samples.
        if (_traceStamp.Length < _triangles.Count) _traceStamp = new int[_triangles.Count];
        // On reaching int.MaxValue every stamp is cleared and counting restarts at 1.
        if (++_traceSearch == int.MaxValue) { Array.Clear(_traceStamp); _traceSearch = 1; }
        int minX = Cell(MathF.Min(from.X, to.X)), maxX = Cell(MathF.Max(from.X, to.X));
        int minY = Cell(MathF.Min(from.Y, to.Y)), maxY = Cell(MathF.Max(from.Y, to.Y));
        var segment = new Vector2(from.X, from.Y);
        var delta = new Vector2(d.X, d.Y);
        for (int cx = minX; cx <= maxX; cx++)
            for (int cy = minY; cy <= maxY; cy++)
            {
                if (!_cells.TryGetValue(Key(cx, cy), out var cell)) continue;
                foreach (int i in cell)
                {
                    if (_traceStamp[i] == _traceSearch) continue;
                    _traceStamp[i] = _traceSearch;
                    var t = _triangles[i];
                    Cross(segment, delta, t.A, t.B, ts); Cross(segment, delta, t.B, t.C, ts); Cross(segment, delta, t.C, t.A, ts);
                }
            }
        ts.Sort();
        // z is carried forward so each GroundHeight picks the floor near the previous step,
        // following stairs instead of jumping between levels.
        float z = from.Z, prev = 0;
        foreach (float cur in ts)
        {
            if (cur - prev < 1e-6f) continue;
            float mid = (prev + cur) / 2;
            // A failure at the midpoint returns prev, the last good point; a failure at cur
            // returns mid.
            float? hNear = GroundHeight(from.X + d.X * mid, from.Y + d.Y * mid, z, maxStep, false, ignoreClosedDoors);
            if (hNear is null) return prev;
            z = hNear.Value;
            float? h = GroundHeight(from.X + d.X * cur, from.Y + d.Y * cur, z, maxStep, false, ignoreClosedDoors);
            if (h is null) return mid;
            z = h.Value;
            prev = cur;
        }
        return 1;
    }

    /// <summary>
    /// Solves a + t·d = p + s·(q − p). t must lie strictly inside (0,1), and s gets 1e-4 slack at
    /// each end so a crossing through a vertex is kept; edges parallel to the walk add nothing.
    /// </summary>
    private static void Cross(Vector2 a, Vector2 d, Vector3 p3, Vector3 q3, List<float> ts)
    {
        var p = new Vector2(p3.X, p3.Y);
        var q = new Vector2(q3.X, q3.Y) - p;
        float den = d.X * q.Y - d.Y * q.X;
        if (MathF.Abs(den) < 1e-12f) return;
        var w = p - a;
        float t = (w.X * q.Y - w.Y * q.X) / den, s = (w.X * d.Y - w.Y * d.X) / den;
        if (t > 0 && t < 1 && s >= -1e-4f && s <= 1.0001f) ts.Add(t);
    }

    public readonly struct Triangle(Vector3 a, Vector3 b, Vector3 c, int surface, bool walkable, int owner)
    {
        public readonly Vector3 A = a, B = b, C = c;
        public readonly int Surface = surface;
        public readonly bool Walkable = walkable;
        public readonly int Owner = owner;

        /// <summary>
        /// Barycentric weights in XY; triangles that are degenerate in XY, such as vertical walls,
        /// never report a height.
        /// </summary>
        public bool TryHeightAt(float x, float y, out float z)
        {
            z = 0;
            float den = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
            if (MathF.Abs(den) < 1e-9f) return false;
            float u = ((B.Y - C.Y) * (x - C.X) + (C.X - B.X) * (y - C.Y)) / den;
            float v = ((C.Y - A.Y) * (x - C.X) + (A.X - C.X) * (y - C.Y)) / den;
            float w = 1 - u - v;
            // 1e-4 so that points on a shared edge fall in both triangles.
            if (u < -0.0001f || v < -0.0001f || w < -0.0001f) return false;
            z = u * A.Z + v * B.Z + w * C.Z;
            return true;
        }
    }
}
