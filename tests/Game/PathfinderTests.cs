/*
 * Builds areas with a walkable 20 by 20 floor and a blocking wall strip from x 9 to 11, then
 * checks the paths planned from (5,5) to (15,5). A found path must end exactly at the goal, and
 * each leg from the start through every point must trace clear over the walkmesh or keep clear of
 * a circle standing for a creature. Unreachable goals give null, and a wall owned by a closed door
 * stops Pathfinder while MovementPathfinder goes straight through it.
 */
using System.Numerics;
using WelleDex.Game.Areas;

namespace WelleDex.Tests.Game;

/// <summary>
/// Walks planned by an area's <see cref="Pathfinder"/> over a walkmesh built in code: a 20 by 20
/// floor, with walls laid over it as blocking triangles.
/// </summary>
public class PathfinderTests
{
    /// <summary>
    /// Owner id given to the wall in the door test, which Walled then marks as a closed door.
    /// </summary>
    const int ClosedDoor = 7;

    static void Quad(Walkmesh mesh, float x0, float y0, float x1, float y1, bool walkable, int owner = 0)
    {
        // Two triangles split along the diagonal from (x0,y0) to (x1,y1) cover the rectangle.
        mesh.Add(new(x0, y0, 0), new(x1, y0, 0), new(x1, y1, 0), 0, walkable, owner);
        mesh.Add(new(x0, y0, 0), new(x1, y1, 0), new(x0, y1, 0), 0, walkable, owner);
    }

    /// <summary>A 2 by 2 tile area floored all over, with a wall from x 9 to 11 up to <paramref name="wallTop"/>.</summary>
    static Area Walled(float wallTop, int wallOwner = 0)
    {
        var area = new Area { Width = 2, Height = 2 };
        Quad(area.Walkmesh, 0, 0, 20, 20, true);
        Quad(area.Walkmesh, 9, 0, 11, wallTop, false, wallOwner);
        if (wallOwner != 0) area.Walkmesh.SetClosedDoorOwner(wallOwner);
        return area;
    }

    static Vector2 Closest(Vector2 p, Vector2 a, Vector2 b)
    {
        var d = b - a;
        // Projects p onto the segment and clamps to its ends, giving the nearest point of the leg.
        return a + d * Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0, 1);
    }

    static readonly Vector3 West = new(5, 5, 0), East = new(15, 5, 0);

    [Fact]
    public void APathGoesRoundAWallInLegsTheWalkmeshLetsThrough()
    {
        var area = Walled(15);

        var path = area.Pathfinder.FindPath(West, East, 60000, null, 0.3f);

        Assert.NotNull(path);
        Assert.Equal(East, path[^1]);
        Assert.Contains(path, p => p.Y > 15);
        var from = West;
        foreach (var to in path)
        {
            // A trace reaching 0.999 or more of the way means nothing blocks the leg.
            Assert.True(area.Walkmesh.Trace(from, to, 0.9f) >= 0.999f, $"leg {from} -> {to} is blocked");
            from = to;
        }
    }

    [Theory]
    [InlineData(20f, 15f, 5f)]    // the wall cuts the floor in two
    [InlineData(15f, 25f, 5f)]    // the goal lies beyond the floor
    public void NoPathToAPointThatCannotBeReached(float wallTop, float goalX, float goalY)
    {
        var area = Walled(wallTop);

        Assert.Null(area.Pathfinder.FindPath(West, new Vector3(goalX, goalY, 0), 60000, null, 0f));
    }

    [Fact]
    public void APathKeepsOutOfACreatureStandingInTheWay()
    {
        // A wall top of 0 leaves the strip with no area, so only the creature stands between West
        // and East.
        var area = Walled(0);
        var creature = (Centre: new Vector2(10, 5), Radius: 1.5f);

        var path = area.Pathfinder.FindPath(West, East, 60000, [creature], 0f);

        Assert.NotNull(path);
        Assert.True(path.Count > 1);
        var from = West;
        foreach (var to in path)
        {
            var closest = Closest(creature.Centre, new Vector2(from.X, from.Y), new Vector2(to.X, to.Y));
            Assert.True(Vector2.Distance(closest, creature.Centre) >= creature.Radius, $"leg {from} -> {to} crosses the creature");
            from = to;
        }
    }

    [Fact]
    public void AClosedDoorBlocksThePlanButNotTheWalkOfACreatureOpeningIt()
    {
        var area = Walled(20, ClosedDoor);

        Assert.Null(area.Pathfinder.FindPath(West, East, 60000, null, 0f));
        // MovementPathfinder passes the door wall and returns the goal alone as one straight leg.
        Assert.Equal([East], area.MovementPathfinder.FindPath(West, East, 60000, null, 0f));
    }
}
