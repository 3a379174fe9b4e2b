/*
 * Drives a creature with Driving.Step across a flat walkable floor of two triangles in a 2 by 2
 * tile area, checking the movement mode it picks.
 */
using System.Numerics;
using WelleDex.Aurora.Resources;
using WelleDex.Game;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Tests.Game;

/// <summary>Driving a creature by <see cref="Driving"/> on a flat floor.</summary>
public class DrivingTests
{
    [Fact]
    public void HoldingForwardWithoutWalkRunsAndShowsTheRunMode()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-driving-tests");
        var world = new World(new ResMan(new GamePaths(root, root)));
        var area = new Area { Width = 2, Height = 2 };
        area.Walkmesh.Add(new(0, 0, 0), new(20, 0, 0), new(20, 20, 0), 0, true, 0);
        area.Walkmesh.Add(new(0, 0, 0), new(20, 20, 0), new(0, 20, 0), 0, true, 0);
        var c = new Creature();
        world.AddToArea(c, area, new Vector3(5, 5, 0), 0, true);
        // Forward is +Y and no walk flag is set, so after one 0.05 second step this input should
        // choose running.
        c.DriveInput = new DriveInputMessage { Direction = Vector3.UnitY, Active = true };
        c.DriveStepRemaining = 0.4f;

        Driving.Step(world, c, 0.05f);

        Assert.Equal(MovementMode.Run, c.Mode);
    }
}
