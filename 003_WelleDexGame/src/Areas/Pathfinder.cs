using System.Numerics;

namespace WelleDex.Game.Areas;

/// <summary>
/// Plans walks over an area's walkmesh: an A* search over a square grid of half-unit cells laid on
/// the walkable ground, then the cell chain is pulled straight wherever the walkmesh trace lets a
/// leg through. Other creatures in the way come in as circles the path keeps out of.
/// </summary>
public sealed class Pathfinder
{
    /// <summary>Grid cells are this many units wide; cell (0, 0) covers x and y from 0 to 0.5.</summary>
    const float CellSize = 0.5f;

    /// <summary>The largest height change a walker takes in one step, as the movement code uses.</summary>
    const float MaxStep = 0.9f;

    /// <summary>A leg counts as walkable when the trace gets through all but this much of it.</summary>
    const float TraceClear = 0.999f;

    static readonly (int Dx, int Dy)[] Directions =
        [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)];

    readonly Area _area;
    readonly bool _movementMode;

    /// <param name="area">The area whose walkmesh is searched.</param>
    /// <param name="movementMode">
    /// Plans for a creature actually moving, which opens closed doors as it reaches them: closed
    /// door panels do not block its path.
    /// </param>
    public Pathfinder(Area area, bool movementMode = false)
    {
        _area = area;
        _movementMode = movementMode;
    }

    /// <summary>
    /// The waypoints from <paramref name="from"/> to <paramref name="goal"/>, the start left out
    /// and the goal last; null when the goal is off the walkmesh, cannot be reached, or the search
    /// expands more than <paramref name="maxSearch"/> cells first. Obstacles are circles (centre,
    /// radius) the path stays out of; one that already holds the start or the goal is ignored.
    /// <paramref name="radius"/> is the walker's clearance from the walkmesh's edges, kept wherever
    /// the ground allows it (the start and goal cells are exempt).
    /// </summary>
    public List<Vector3>? FindPath(Vector3 from, Vector3 goal, int maxSearch, List<(Vector2, float)>? obstacles, float radius)
    {
        var mesh = _area.Walkmesh;
        // The goal is grounded near its own height first, else on the highest floor under it.
        if ((mesh.GroundHeight(goal.X, goal.Y, goal.Z, 2f, false, _movementMode) ?? mesh.HighestGround(goal.X, goal.Y)) is not { } goalZ)
            return null;
        goal.Z = goalZ;

        var circles = new List<(Vector2 Centre, float Radius)>();
        if (obstacles != null)
            foreach (var (centre, r) in obstacles)
                if (!Inside(centre, r, from) && !Inside(centre, r, goal)) circles.Add((centre, r));

        var search = new Search(this, circles, radius);
        if (search.Clear(from, goal)) return [goal];

        long startKey = Key(CellOf(from.X), CellOf(from.Y));
        long goalKey = Key(CellOf(goal.X), CellOf(goal.Y));
        if (startKey == goalKey) return [goal];
        search.Fix(goalKey, goal);

        var nodes = new Dictionary<long, Node> { [startKey] = new Node { Position = from, G = 0, Parent = startKey } };
        var open = new PriorityQueue<long, float>();
        open.Enqueue(startKey, Vector2.Distance(Flat(from), Flat(goal)));
        int expanded = 0;
        while (open.TryDequeue(out long key, out _))
        {
            var node = nodes[key];
            if (node.Closed) continue;
            node.Closed = true;
            nodes[key] = node;
            if (key == goalKey) return search.Smooth(Chain(nodes, key, startKey));
            if (++expanded > maxSearch) return null;

            int cx = (int)(key >> 32), cy = (int)key;
            foreach (var (dx, dy) in Directions)
            {
                long next = Key(cx + dx, cy + dy);
                bool seen = nodes.TryGetValue(next, out var known);
                if (seen && known.Closed) continue;
                if (search.Ground(next, node.Position.Z) is not { } at) continue;
                // A diagonal step may not cut a corner: both cells it passes between need ground.
                if (dx != 0 && dy != 0
                    && (search.Ground(Key(cx + dx, cy), node.Position.Z) is null || search.Ground(Key(cx, cy + dy), node.Position.Z) is null))
                    continue;
                // The ground must also hold halfway, so a step cannot hop a thin wall or gap.
                var half = (node.Position + at) / 2;
                if (mesh.GroundHeight(half.X, half.Y, node.Position.Z, MaxStep, false, _movementMode) is null) continue;
                float g = node.G + Vector2.Distance(Flat(node.Position), Flat(at));
                if (seen && g >= known.G) continue;
                nodes[next] = new Node { Position = at, G = g, Parent = key };
                open.Enqueue(next, g + Vector2.Distance(Flat(at), Flat(goal)));
            }
        }
        return null;
    }

    struct Node
    {
        public Vector3 Position;
        public float G;
        public long Parent;
        public bool Closed;
    }

    /// <summary>The cell positions from the start to <paramref name="key"/>, start included.</summary>
    static List<Vector3> Chain(Dictionary<long, Node> nodes, long key, long startKey)
    {
        var chain = new List<Vector3>();
        while (true)
        {
            chain.Add(nodes[key].Position);
            if (key == startKey) break;
            key = nodes[key].Parent;
        }
        chain.Reverse();
        return chain;
    }

    /// <summary>The cell state of one FindPath call: grounded cell centres, obstacles and clearance.</summary>
    sealed class Search(Pathfinder owner, List<(Vector2 Centre, float Radius)> circles, float radius)
    {
        readonly Dictionary<long, Vector3?> _cells = [];
        readonly Area _area = owner._area;
        readonly Walkmesh _mesh = owner._area.Walkmesh;
        readonly bool _doors = owner._movementMode;

        /// <summary>Pins a cell to a known point (the goal), skipping the clearance tests.</summary>
        public void Fix(long key, Vector3 at) => _cells[key] = at;

        /// <summary>
        /// The grounded centre of a cell, or null where the walker cannot stand: outside the area,
        /// off the walkmesh, inside an obstacle, or without its clearance to the walkmesh's edge.
        /// A cell is grounded once, near the height it is first reached from.
        /// </summary>
        public Vector3? Ground(long key, float nearZ)
        {
            if (_cells.TryGetValue(key, out var known)) return known;
            float x = ((int)(key >> 32) + 0.5f) * CellSize, y = ((int)key + 0.5f) * CellSize;
            Vector3? at = null;
            if (InArea(x, y) && _mesh.GroundHeight(x, y, nearZ, MaxStep, false, _doors) is { } z)
            {
                var p = new Vector3(x, y, z);
                if (!Blocked(p) && Roomy(p)) at = p;
            }
            _cells[key] = at;
            return at;
        }

        bool InArea(float x, float y) =>
            _area.Width <= 0 || _area.Height <= 0
            || x >= 0 && y >= 0 && x < _area.Width * Area.TileSize && y < _area.Height * Area.TileSize;

        bool Blocked(Vector3 p)
        {
            foreach (var (centre, r) in circles)
                if (Inside(centre, r, p)) return true;
            return false;
        }

        /// <summary>Ground all round the point at the walker's clearance.</summary>
        bool Roomy(Vector3 p)
        {
            if (radius <= 0) return true;
            float d = radius * 0.70710677f;
            ReadOnlySpan<Vector2> around = [new(radius, 0), new(-radius, 0), new(0, radius), new(0, -radius),
                new(d, d), new(d, -d), new(-d, d), new(-d, -d)];
            foreach (var o in around)
                if (_mesh.GroundHeight(p.X + o.X, p.Y + o.Y, p.Z, 1f, false, _doors) is null) return false;
            return true;
        }

        /// <summary>
        /// Whether a straight leg is walkable: the walkmesh trace gets through, it passes no
        /// obstacle, and the walker keeps its clearance along the way.
        /// </summary>
        public bool Clear(Vector3 a, Vector3 b)
        {
            if (_mesh.Trace(a, b, MaxStep, _doors) < TraceClear) return false;
            foreach (var (centre, r) in circles)
                if (Vector2.DistanceSquared(Walkmesh.ClosestOnSegment(centre, Flat(a), Flat(b)), centre) < r * r) return false;
            if (radius <= 0) return true;
            float length = Vector2.Distance(Flat(a), Flat(b));
            int samples = (int)MathF.Ceiling(length / CellSize);
            // The two ends are left out: the walker may already stand, or be sent, close to an edge.
            for (int i = 1; i < samples; i++)
            {
                var p = Vector3.Lerp(a, b, (float)i / samples);
                if (_mesh.GroundHeight(p.X, p.Y, p.Z, 1f, false, _doors) is not { } z || !Roomy(p with { Z = z })) return false;
            }
            return true;
        }

        /// <summary>
        /// Pulls a cell chain straight: from each waypoint, the furthest later cell reached by a
        /// clear leg is the next waypoint. Neighbouring cells are always joined. The start is left
        /// out of the result.
        /// </summary>
        public List<Vector3> Smooth(List<Vector3> chain)
        {
            var path = new List<Vector3>();
            int anchor = 0;
            while (anchor < chain.Count - 1)
            {
                int next = anchor + 1;
                while (next + 1 < chain.Count && Clear(chain[anchor], chain[next + 1])) next++;
                path.Add(chain[next]);
                anchor = next;
            }
            return path;
        }
    }

    static bool Inside(Vector2 centre, float r, Vector3 p) => Vector2.DistanceSquared(centre, Flat(p)) < r * r;

    static Vector2 Flat(Vector3 v) => new(v.X, v.Y);

    /// <summary>Floor, so negative coordinates land in the cell below.</summary>
    static int CellOf(float v) => (int)MathF.Floor(v / CellSize);

    /// <summary>(uint) keeps a negative y from sign-extending into x's bits.</summary>
    static long Key(int x, int y) => ((long)x << 32) | (uint)y;
}
