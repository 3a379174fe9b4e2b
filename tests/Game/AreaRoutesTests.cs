using System.Numerics;
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Tests.Game;

/// <summary>Routes across areas joined by doors, planned by <see cref="AreaRoutes"/>.</summary>
public class AreaRoutesTests
{
    static void Door(World world, Area from, Area to, float x)
    {
        var landing = new Waypoint();
        world.AddToArea(landing, to, Vector3.Zero, 0);
        var door = new Door();
        world.AddToArea(door, from, new Vector3(x, 0, 0), 0);
        door.TransitionTargetId = landing.Id;
        door.TransitionResolved = true;
    }

    [Fact]
    public void AnAreaFirstMetDownALongerBranchStillLiesOnTheShortestRoute()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-area-routes");
        var world = new World(new ResMan(new GamePaths(root, root)));
        Area a = new(), b = new(), c = new(), g = new(), e = new(), f = new(), t = new();
        // The lower-X door of a is tried first, and its branch meets e only at the third hop.
        Door(world, a, b, 1);
        Door(world, a, c, 2);
        Door(world, b, g, 1);
        Door(world, g, e, 1);
        Door(world, c, e, 1);
        Door(world, e, f, 1);
        Door(world, f, t, 1);

        var route = AreaRoutes.Plan(world, a, Vector3.Zero, t);

        Assert.NotNull(route);
        Assert.Equal(4, route.Count);
    }
}
