/*
 * Decides whether two points or objects in the same area can see each other by testing a segment
 * at eye height against the area's walkmesh triangles that can block sight. Those triangles are
 * bucketed into a per-walkmesh grid of square XY cells, which is rebuilt when the walkmesh's
 * geometry version changes. A query walks the cells that the segment's XY projection crosses and
 * runs a ray-triangle test only on candidates it has not already tested. Whether a surface or a
 * door type blocks sight comes from world resource tables that are cached per world, and a door's
 * faces also depend on the door being closed and intact.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Society;

public static class LineOfSight
{
    public const float EyeHeight = 1.5f;

    /// <summary>
    /// Weak keys let cached grids and tables be collected together with their walkmesh or world.
    /// </summary>
    private static readonly ConditionalWeakTable<Walkmesh, Grid> _grids = [];

    private static readonly ConditionalWeakTable<World, bool[]> _surfaceBlocks = [];

    private static readonly ConditionalWeakTable<World, DoorSight> _doorSight = [];

    private sealed class Grid
    {
        public int GeometryVersion;
        public int Query;
        public readonly Dictionary<long, List<int>> Cells = [];
        /// <summary>
        /// Holds the query number of each triangle's last test, so a triangle listed in several
        /// cells is tested only once per query.
        /// </summary>
        public int[] Stamp = [];
    }

    private sealed class DoorSight
    {
        public readonly Dictionary<int, bool> DoorTypes = [];
        public readonly Dictionary<int, bool> GenericDoors = [];
    }

    public static bool Between(World world, GameObject a, GameObject b)
    {
        // Objects in different areas, or with no area, never see each other.
        if (a.Area == null || a.Area != b.Area) return false;

        if (a == b) return true;

        return Clear(world, a.Area, a.Position, b.Position, Margin(a), Margin(b));
    }

    /// <summary>
    /// Sets how far from each end of the segment blockers are ignored. Placeables and doors use a
    /// full eye height.
    /// </summary>
    private static float Margin(GameObject o) => o switch
    {
        Creature => 0.3f,
        Placeable or Door => EyeHeight,
        _ => 0.3f
    };

    public static bool Clear(World world, Area area, Vector3 from, Vector3 to, float marginFrom = 0.3f, float marginTo = 0.3f)
    {
        var p0 = from + new Vector3(0, 0, EyeHeight);
        var p1 = to + new Vector3(0, 0, EyeHeight);
        var d = p1 - p0;
        float len = d.Length();
        if (len < 0.0001f) return true;

        // Margins become fractions of the segment. For len 10 with margins 0.3 and 1.5, t0 is 0.03
        // and t1 is 0.85. When the margins overlap, as with len 0.5 and 0.3 on each side, t0 is
        // 0.6 and t1 is 0.4, so t0 ≥ t1 and sight is clear.
        float t0 = Math.Clamp(marginFrom / len, 0f, 1f);
        float t1 = Math.Clamp(1f - marginTo / len, 0f, 1f);
        if (t0 >= t1) return true;

        var walkmesh = area.Walkmesh;
        var surfaceBlocks = SurfaceBlocks(world);
        var doorSight = _doorSight.GetValue(world, _ => new DoorSight());
        var grid = GridFor(walkmesh, surfaceBlocks);
        var triangles = walkmesh.Triangles;
        // Stamps are reallocated, all zero, whenever the triangle count changes.
        if (grid.Stamp.Length != triangles.Count) grid.Stamp = new int[triangles.Count];
        int query = ++grid.Query;

        // When the counter reaches int.MaxValue, the stamps are zeroed and numbering restarts at
        // 1, so no old stamp can equal a new query.
        if (query == int.MaxValue) { Array.Clear(grid.Stamp); grid.Query = query = 1; }
        foreach (long key in CellsAlong(new Vector2(p0.X, p0.Y), new Vector2(p1.X, p1.Y)))
        {
            if (!grid.Cells.TryGetValue(key, out var candidates)) continue;

            foreach (int i in candidates)
            {
                if (grid.Stamp[i] == query) continue; // already tested this query
                grid.Stamp[i] = query;
                var tri = triangles[i];
                if (!Blocks(world, tri, surfaceBlocks, doorSight)) continue;

                // t is a fraction of p0→p1, on the same scale as t0 and t1. Only a hit strictly
                // between the margins blocks.
                if (Intersect(p0, d, tri.A, tri.B, tri.C, out float t) && t > t0 && t < t1) return false;
            }
        }
        return true;
    }

    private static bool Blocks(World world, in Walkmesh.Triangle t,
                               bool[] surfaceBlocks, DoorSight doorSight)
    {
        // An owned triangle blocks only if its owner is a closed, unbroken door whose type blocks
        // sight, and the face is either non-walkable or has a blocking surface.
        if (t.Owner != 0)
            return world.Get((uint)t.Owner) is Door d && !d.IsOpen && !d.Broken
                && DoorBlocksSight(world, d, doorSight)
                && (!t.Walkable || SurfaceBlocks(surfaceBlocks, t.Surface));

        return SurfaceBlocks(surfaceBlocks, t.Surface);
    }

    public static bool DoorBlocksSight(World world, Door door) =>
        DoorBlocksSight(world, door, _doorSight.GetValue(world, _ => new DoorSight()));

    private static bool DoorBlocksSight(World world, Door door, DoorSight cache)
    {
        // A positive Appearance selects a doortypes row; otherwise the GenericType row of
        // genericdoors is used. Each result is cached per row in the matching dictionary.
        bool fromTable = door.Appearance > 0;
        int row = fromTable ? door.Appearance : door.GenericType;
        var table = fromTable ? cache.DoorTypes : cache.GenericDoors;
        if (table.TryGetValue(row, out bool cached)) return cached;

        // GetInt is given a default of 1, so whenever that default applies the door counts as
        // blocking.
        bool blocks = world.Resources
                                        .TwoDA(fromTable ? "doortypes" : "genericdoors")
                                        .GetInt(row, "BlockSight", 1)
                      != 0;
        table[row] = blocks;
        return blocks;
    }

    /// <summary>
    /// Surface ids outside the table do not block.
    /// </summary>
    private static bool SurfaceBlocks(bool[] table, int surface) =>
        surface >= 0 && surface < table.Length && table[surface];

    private static bool[] SurfaceBlocks(World world)
    {
        if (_surfaceBlocks.TryGetValue(world, out var cached)) return cached;

        var surfaceMat = world.Resources.TwoDA("surfacemat");
        // The table always has at least one entry.
        var table = new bool[Math.Max(surfaceMat.RowCount, 1)];
        for (int i = 0; i < surfaceMat.RowCount; i++) table[i] = surfaceMat.GetInt(i, "LineOfSight", 0) != 0;

        // Built-in defaults, used only when surfacemat.2da has no rows.
        if (surfaceMat.RowCount == 0)
            table = Enumerable.Range(0, 31).Select(i => i is not (0 or 8 or 18 or 23 or 24 or 25
                                                                  or 26 or 27 or 28 or 29 or 30)).ToArray();

        _surfaceBlocks.AddOrUpdate(world, table);
        return table;
    }

    private static Grid GridFor(Walkmesh wm, bool[] surfaceBlocks)
    {
        // A cached grid is reused only while the walkmesh's GeometryVersion still matches.
        if (_grids.TryGetValue(wm, out var cached) && cached.GeometryVersion == wm.GeometryVersion) return cached;

        var grid = new Grid { GeometryVersion = wm.GeometryVersion };
        var triangles = wm.Triangles;
        for (int i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];

            // Only door faces and sight-blocking surfaces are indexed.
            if (t.Owner == 0 && !SurfaceBlocks(surfaceBlocks, t.Surface)) continue;

            float minX = MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X));
            float maxX = MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X));
            float minY = MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y));
            float maxY = MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y));
            // Each triangle is listed in every cell its XY bounding box overlaps. For example, X
            // from 1 to 6 spans cells 0 to 2 with 2.5-unit cells.
            for (int cx = Cell(minX); cx <= Cell(maxX); cx++)
                for (int cy = Cell(minY); cy <= Cell(maxY); cy++)
                {
                    long key = Key(cx, cy);
                    if (!grid.Cells.TryGetValue(key, out var list)) grid.Cells[key] = list = [];
                    list.Add(i);
                }
        }
        _grids.AddOrUpdate(wm, grid);
        return grid;
    }

    private const float CellSize = 2.5f;

    private static int Cell(float v) => (int)MathF.Floor(v / CellSize);

    /// <summary>
    /// Packs x into the high 32 bits and y into the low bits. y is cast to uint so sign extension
    /// cannot overwrite x, which keeps negative cells such as Cell(-0.1) = -1 distinct.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    // Amanatides & Woo 2D grid traversal: accumulate tMax by comparison, where tx/ty are parameters along the *unscaled* ray a->b.
    private static IEnumerable<long> CellsAlong(Vector2 a, Vector2 b)
    {
        int x = Cell(a.X), y = Cell(a.Y);
        int ex = Cell(b.X), ey = Cell(b.Y);
        var d = b - a;
        int sx = Math.Sign(d.X), sy = Math.Sign(d.Y);
        // tdx and tdy are the ray fraction covered by one cell width; tx and ty are the fraction
        // to the first X or Y boundary. For a (1,1) to b (6,1), tdx is 0.5, tx is 0.3 and ty is
        // infinite, yielding cells (0,0), (1,0) and (2,0).
        float tdx = d.X != 0 ? MathF.Abs(CellSize / d.X) : float.PositiveInfinity;
        float tdy = d.Y != 0 ? MathF.Abs(CellSize / d.Y) : float.PositiveInfinity;
        float nextX = d.X > 0 ? (x + 1) * CellSize : x * CellSize;
        float nextY = d.Y > 0 ? (y + 1) * CellSize : y * CellSize;
        float tx = d.X != 0 ? (nextX - a.X) / d.X : float.PositiveInfinity;
        float ty = d.Y != 0 ? (nextY - a.Y) / d.Y : float.PositiveInfinity;
        yield return Key(x, y);
        // Stops at the end cell or after 4096 steps. On a tie, Y is stepped.
        for (int guard = 0; guard < 4096 && (x != ex || y != ey); guard++)
        {
            if (tx < ty) { x += sx; tx += tdx; }
            else { y += sy; ty += tdy; }
            yield return Key(x, y);
        }
    }

    private static bool Intersect(Vector3 p0, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0;
        var e1 = b - a;
        var e2 = c - a;
        // Möller–Trumbore test: a det near zero means the segment is parallel to the triangle's
        // plane. u and v are barycentric coordinates and must fall inside the triangle.
        var q = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, q);
        if (MathF.Abs(det) < 1e-9f) return false;

        float inv = 1f / det;
        var s = p0 - a;
        float u = Vector3.Dot(s, q) * inv;
        if (u is < 0 or > 1) return false;

        var r = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, r) * inv;
        if (v < 0 || u + v > 1) return false;

        // Because d spans the whole segment, only hits with t in [0, 1] lie between the two eye
        // points.
        t = Vector3.Dot(e2, r) * inv;
        return t is >= 0 and <= 1;
    }
}
