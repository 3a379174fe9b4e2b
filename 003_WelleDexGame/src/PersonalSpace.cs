using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game;

/// <summary>
/// Two creatures standing near each other: the clearance each keeps (the appearance table's
/// <c>PERSPACE</c> and <c>CREPERSPACE</c>, unless overridden), whether a walker pushes another
/// aside or is stopped by it, and where a creature can be placed clear of the rest.
/// </summary>
public static class PersonalSpace
{
    /// <summary>The cutscene-ghost effect: a creature carrying it neither bumps nor is bumped.</summary>
    public const int EffectCutsceneGhost = 83;

    /// <summary>The gap a pushed creature is left beyond the two clearances.</summary>
    public const float PushMargin = 0.1f;

    /// <summary>How far around the mover the obstacle list reaches.</summary>
    public const float PlanRange = 10;

    /// <summary>Obstacle edges land a little past their solid bubbles.</summary>
    public const float PlanMargin = 0.02f;

    /// <summary>The largest clearance another creature is searched for with.</summary>
    const float MaxCreatureSpace = 2.5f;

    /// <summary>
    /// Widens the west side of the Fits box, and is the smallest ring spacing FindSpot uses.
    /// </summary>
    const float WestMargin = 0.01f;

    /// <summary>How many rings around a wanted spot are searched for a free one.</summary>
    const int MaxRings = 30;

    /// <summary>
    /// One list per thread, reused by every query. A nested clearance query refills it, so a caller
    /// that keeps results across one must copy them first.
    /// </summary>
    [ThreadStatic] static List<Creature>? _near;

    /// <summary>The creature list gathered for a clearance query, one per thread.</summary>
    static List<Creature> NearBuffer() => _near ??= new(32);

    /// <summary>Reads the creature's clearances from the appearance table, once per appearance.</summary>
    static void Radii(World world, Creature c)
    {
        // Cached per appearance type; the table is read again only when the appearance changes.
        // 0.3 and 0.5 are passed as the table fallbacks.
        if (c.SpaceAppearance == c.AppearanceType) return;
        var appearance = world.Resources.TwoDA("appearance");
        c.SpaceRadius = appearance.GetFloat(c.AppearanceType, "PERSPACE", 0.3f);
        c.SpaceCreature = appearance.GetFloat(c.AppearanceType, "CREPERSPACE", 0.5f);
        c.SpaceAppearance = c.AppearanceType;
    }

    /// <summary>The creature's clearance against the walkmesh.</summary>
    public static float Radius(World world, Creature c)
    {
        // An override bypasses both the table and its cache.
        if (c.Overrides?.PersonalSpace is { } radius) return radius;
        Radii(world, c);
        return c.SpaceRadius;
    }

    /// <summary>The creature's clearance against other creatures.</summary>
    public static float CreatureSpace(World world, Creature c)
    {
        if (c.Overrides?.CreaturePersonalSpace is { } space) return space;
        Radii(world, c);
        return c.SpaceCreature;
    }

    public static bool IsGhost(Creature c)
    {
        foreach (var e in c.Effects) if (e.Type == EffectCutsceneGhost) return true;
        return false;
    }

    /// <summary>Standing still: no actions, or a blocked walk, and no direct heading.</summary>
    public static bool IsIdle(Creature c) => (c.Actions.Count == 0 || c.MoveBlockedBy != 0x7f000000) && c.MoveDirection == Vector3.Zero;

    /// <summary>Whether <paramref name="other"/> gives way to <paramref name="mover"/> and may be pushed aside.</summary>
    static bool Yields(World world, Creature mover, Creature other) =>
        world.Factions.IsFriend(other, mover) && (!other.IsPC || mover.IsPC)
        && (IsIdle(other) || mover.IsPC && (mover.MoveGoal == null || other.Master == mover.Id && other.MoveGoal == null) && other.MoveDirection == Vector3.Zero);

    /// <summary>Whether <paramref name="other"/> is a live, perceived, solid creature in the same area.</summary>
    static bool Bumps(Creature c, Creature other) =>
        other != c && !other.IsDestroyed && !other.IsDead && other.Area == c.Area
        && (c.Society.Seen.Contains(other.Id) || c.Society.Heard.Contains(other.Id)) && !IsGhost(other);

    /// <summary>
    /// The free spot nearest <paramref name="p"/>, searched in square rings around it; a spot
    /// must be reachable from <paramref name="p"/> where that lies on the walkmesh.
    /// </summary>
    public static Vector3 FindSpot(World world, Area area, Creature c, Vector3 p)
    {
        // Rings are spaced one walkmesh radius apart, and never less than WestMargin; with radius
        // 0.3 the 30 rings reach 9 units out.
        var step = Math.Max(WestMargin, Radius(world, c));
        var z = Ground(area, p.X, p.Y, p.Z) ?? p.Z;
        // The wanted spot is tested with requested set, which rejects a west edge within 1e-5
        // instead of allowing that much overlap.
        if (Free(world, area, c, p.X, p.Y, z, null, true)) return new Vector3(p.X, p.Y, z);
        // Candidates must be reachable by a straight trace only when the origin has ground within
        // 1 of z; an off-mesh origin takes any free spot.
        var onMesh = area.Walkmesh.GroundHeight(p.X, p.Y, z, 1f, false, false, false).HasValue;
        var origin = new Vector3(p.X, p.Y, z);
        for (var ring = 1; ring <= MaxRings; ring++)
        {
            for (var i = 0; i <= ring; i++)
            {
                // Ring n visits 8n cells. Each offset i along a side is taken with both signs,
                // except 0 and the corner, and rotated through the four sides, so ring 1 tries the
                // four axis cells before the four diagonals.
                var signs = i == 0 || i == ring ? 1 : 2;
                for (var s = 0; s < signs; s++)
                {
                    int dx = s == 0 ? i : -i, dy = ring;
                    for (var side = 0; side < 4; side++)
                    {
                        var x = p.X + (double)(dx * step);
                        var y = p.Y + (double)(dy * step);
                        if (Ground(area, (float)x, (float)y, p.Z) is { } ground && Free(world, area, c, x, y, ground)
                            && (!onMesh || area.Walkmesh.Trace(origin, new Vector3((float)x, (float)y, ground), 1f, false) >= 0.999f))
                            return new Vector3((float)x, (float)y, ground);
                        (dx, dy) = (dy, -dx);
                    }
                }
            }
        }
        // When no ring has room, the wanted spot is returned anyway, grounded, and possibly
        // overlapping others.
        return new Vector3(p.X, p.Y, z);
    }

    /// <summary>The floor at a point near <paramref name="nearZ"/>, else the highest one there.</summary>
    static float? Ground(Area area, float x, float y, float nearZ) =>
        area.Walkmesh.GroundHeight(x, y, nearZ, 2f, false, false, false) ?? area.Walkmesh.HighestGround(x, y);

    /// <summary>Whether <paramref name="c"/> could stand at the point: inside the area, clear of creatures, and on the walkmesh.</summary>
    public static bool Free(World world, Area area, Creature c, double x, double y, float z, Creature? ignore = null, bool requested = false)
    {
        var r = Radius(world, c);
        // Area width and height are in tiles of PlanRange units, so a 4-tile area is 40 units
        // across. X is tested with the radius, y only at the centre.
        var width = area.Width * PlanRange;
        var height = area.Height * PlanRange;
        if ((requested ? x - r <= 1e-5 : x - r < -1e-5) || x + r > width + 1e-5 || y < 0 || y >= height) return false;
        if (Crowded(world, area, c, x, y, ignore)) return false;
        return Fits(area, (float)x, (float)y, z, r);
    }

    static bool Crowded(World world, Area area, Creature c, double x, double y, Creature? ignore)
    {
        // Unlike Bumps, unperceived creatures and ghosts still crowd a spot. Others are looked up
        // within cs + MaxCreatureSpace of the point. Touching clearances are allowed; only overlap
        // crowds.
        var cs = CreatureSpace(world, c);
        var near = NearBuffer();
        area.CreatureGrid.Near(new Vector3((float)x, (float)y, 0), cs + MaxCreatureSpace, near);
        foreach (var other in near)
        {
            if (other == c || other == ignore || other.IsDestroyed || other.Area != area || other.IsDead) continue;
            double reach = cs + CreatureSpace(world, other);
            double dx = other.Position.X - x, dy = other.Position.Y - y;
            if (dx * dx + dy * dy < reach * reach) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the box around the point has floor under its corners, its edges and its inner
    /// grid. Samples past the area's sides or outside the point's tile row are not tested.
    /// </summary>
    public static bool Fits(Area area, float x, float y, float z, float r)
    {
        var walkmesh = area.Walkmesh;
        // Only samples in the point's own row of PlanRange-unit tiles are tested, so the box is
        // never checked across a row boundary.
        var rowBottom = MathF.Floor(y / PlanRange) * PlanRange;
        var width = area.Width * PlanRange;
        // The box reaches 2r east but only r plus WestMargin west. With r 0.3 it spans 0.91,
        // giving 19 edge intervals at 0.05 and 10 grid columns at PushMargin spacing.
        float left = x - r - WestMargin, right = x + 2f * r, bottom = y - r, top = y + r;

        bool Clear(float sx, float sy) =>
            sx < 0 || sx > width || sy < rowBottom || sy >= rowBottom + PlanRange
            || walkmesh.GroundHeight(sx, sy, z, 1f, true, false, false).HasValue;

        // The centre itself must have floor; after that the corners, the edges every 0.05 and the
        // inner grid are sampled.
        if (!walkmesh.GroundHeight(x, y, z, 1f, false, false, false).HasValue) return false;
        if (!Clear(left, bottom) || !Clear(right, bottom) || !Clear(left, top) || !Clear(right, top)) return false;
        var edgeX = Math.Max(1, (int)MathF.Ceiling((right - left) / 0.05f));
        var edgeY = Math.Max(1, (int)MathF.Ceiling((top - bottom) / 0.05f));
        for (var i = 1; i < edgeX; i++)
        {
            var sx = left + (right - left) * i / edgeX;
            if (!Clear(sx, bottom) || !Clear(sx, top)) return false;
        }
        for (var j = 1; j < edgeY; j++)
        {
            var sy = bottom + (top - bottom) * j / edgeY;
            if (!Clear(left, sy) || !Clear(right, sy)) return false;
        }
        var gridX = Math.Max(1, (int)MathF.Ceiling((right - left) / PushMargin));
        var gridY = Math.Max(1, (int)MathF.Ceiling((top - bottom) / PushMargin));
        for (var i = 1; i < gridX; i++)
            for (var j = 1; j < gridY; j++)
                if (!Clear(left + (right - left) * i / gridX, bottom + (top - bottom) * j / gridY)) return false;
        return true;
    }

    /// <summary>
    /// The creature that stops <paramref name="c"/> stepping to <paramref name="next"/>, or null.
    /// Creatures the step closes in on are handled in turn: a PC's moving follower replans, one
    /// that yields is pushed aside, and the first that doesn't blocks the step.
    /// </summary>
    public static Creature? Step(World world, Creature c, Vector3 next)
    {
        var area = c.Area;
        // A ghost mover passes through everyone.
        if (area == null || IsGhost(c)) return null;
        var delta = new Vector2(next.X - c.Position.X, next.Y - c.Position.Y);
        var length = delta.Length();
        if (length < 1e-6f) return null;
        var forward = delta / length;
        var cs = CreatureSpace(world, c);
        var near = NearBuffer();
        // Looked up around the destination, not the current position.
        area.CreatureGrid.Near(next, cs + MaxCreatureSpace, near);
        Creature[]? hits = null;
        var count = 0;
        foreach (var other in near)
        {
            if (!Bumps(c, other)) continue;
            var reach = cs + CreatureSpace(world, other);
            float dx = other.Position.X - next.X, dy = other.Position.Y - next.Y;
            var after = dx * dx + dy * dy;
            if (after >= reach * reach) continue;
            // a step that doesn't close in on the other is let through.
            float bx = other.Position.X - c.Position.X, by = other.Position.Y - c.Position.Y;
            // Equal distance counts as not closing in, so sliding past tangentially is allowed.
            if (after >= bx * bx + by * by) continue;
            // Hits are copied out because Push reaches Crowded, which refills the shared near
            // buffer.
            hits ??= new Creature[near.Count];
            hits[count++] = other;
        }
        for (var i = 0; i < count; i++)
        {
            var other = hits![i];
            // A PC's follower that is walking somewhere is told to replan and never blocks its
            // master.
            if (c.IsPC && other.Master == c.Id && other.MoveGoal != null) other.MoveReplan = true;
            else
            {
                // Hits are handled in buffer order, and pushes already made stay made when a later
                // creature blocks.
                if (!Yields(world, c, other)) return other;
                Push(world, c, next, forward, other);
            }
        }
        return null;
    }

    /// <summary>
    /// Move <paramref name="other"/> out of the mover's way: sideways, ahead, diagonally or to
    /// either side, to the first free spot clear of the mover's next position.
    /// </summary>
    static bool Push(World world, Creature mover, Vector3 moverNext, Vector2 forward, Creature other)
    {
        var area = other.Area!;
        // With both clearances at 0.5, clearance is 1.1. Diagonal spots use 1.15 along forward ±
        // side, whose length is √2, so they land about 1.63 away.
        var clearance = CreatureSpace(world, mover) + CreatureSpace(world, other) + PushMargin;
        var side = new Vector2(-forward.Y, forward.X);
        var offset = new Vector2(other.Position.X - mover.Position.X, other.Position.Y - mover.Position.Y);
        var lateral = Vector2.Dot(offset, side);
        var origin = new Vector2(other.Position.X, other.Position.Y);
        var diagonal = clearance + 0.05f;
        // Room for the optional sideways spot plus the five fixed ones.
        Span<Vector2> spots = stackalloc Vector2[6];
        var count = 0;
        // Tried first, and only when the other is off the mover's line but within clearance of it;
        // it moves just far enough to sit clearance from that line on its own side.
        if (MathF.Abs(lateral) > 1e-4f && MathF.Abs(lateral) < clearance)
            spots[count++] = origin + side * (MathF.Sign(lateral) * (clearance - MathF.Abs(lateral)));
        spots[count++] = origin + forward * clearance;
        spots[count++] = origin + (forward - side) * diagonal;
        spots[count++] = origin + (forward + side) * diagonal;
        spots[count++] = origin - side * clearance;
        spots[count++] = origin + side * clearance;
        for (var i = 0; i < count; i++)
        {
            var spot = spots[i];
            if (Ground(area, spot.X, spot.Y, other.Position.Z) is not { } z) continue;
            var reach = CreatureSpace(world, mover) + CreatureSpace(world, other);
            // A spot within touching reach of the mover's next position is rejected.
            if (Vector2.DistanceSquared(spot, new Vector2(moverNext.X, moverNext.Y)) < reach * reach) continue;
            // Free ignores the mover itself, so only the check above keeps the two apart.
            if (!Free(world, area, other, spot.X, spot.Y, z, mover)) continue;
            var old = other.Position;
            other.Position = new Vector3(spot.X, spot.Y, z);
            area.CreatureGrid.Update(other);
            world.Output?.Notify("creature-bump", other, new
            {
                from = new[] { old.X, old.Y, old.Z },
                to = new[] { other.Position.X, other.Position.Y, other.Position.Z },
                facing = other.Facing,
            }, null);
            // Marked changed so the new position is sent; the bump notification goes out only when
            // an output is set.
            world.MarkChanged(other);
            return true;
        }
        return false;
    }

    /// <summary>The creatures a walk plans around, as centres and radii, or null when there are none.</summary>
    public static List<(Vector2, float)>? Obstacles(World world, Creature c, GameObject? target)
    {
        var area = c.Area;
        if (area == null || IsGhost(c)) return null;
        // With no perceived creatures nothing can bump, so the grid query is skipped.
        if (c.Society.Seen.Count + c.Society.Heard.Count == 0) return null;

        var cs = CreatureSpace(world, c);
        var seen = NearBuffer();
        area.CreatureGrid.Near(c.Position, PlanRange, seen);
        List<(Vector2, float)>? obstacles = null;
        foreach (var other in seen)
        {
            if (other == target || !Bumps(c, other) || (c.IsPC && other.Master == c.Id)) continue; // the target itself, and a PC's own followers
            // An idle friend is not an obstacle.
            if (IsIdle(other) && world.Factions.IsFriend(other, c) && (!other.IsPC || c.IsPC)) continue;
            // Only creatures within PlanRange of the mover in the plane are kept. Each radius is
            // both clearances plus PlanMargin, so a planned edge ends just outside contact.
            if (Vector2.DistanceSquared(new(other.Position.X, other.Position.Y), new(c.Position.X, c.Position.Y)) > PlanRange * PlanRange) continue;
            (obstacles ??= []).Add((new(other.Position.X, other.Position.Y), cs + CreatureSpace(world, other) + PlanMargin));
        }
        return obstacles;
    }
}
