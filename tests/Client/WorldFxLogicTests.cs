/*
 * Tests the pure helpers behind world effects: colour byte order and fades, fractional particle
 * births on moving emitters, lightning paths, point-to-point particles and grass scattering.
 */
using System.Numerics;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;

namespace WelleDex.Tests.Client;

public class WorldFxLogicTests
{
    [Theory]
    [InlineData(0x112233u, 0x332211u)]
    public void ScriptColoursSwapToTheEnginesByteOrder(uint rgb, uint bgr) => Assert.Equal(bgr, FxMath.RgbToBgr(rgb));

    [Fact]
    public void AColourFadeRunsChannelByChannel()
    {
        // Half of 0xFF is 127.5 and comes out as 0x80. A factor of 7 goes past 1 and gives the end
        // colour exactly.
        Assert.Equal(0x000080u, FxMath.LerpBgr(0x000000, 0x0000FF, 0.5f));
        Assert.Equal(0xFFFFFFu, FxMath.LerpBgr(0x000000, 0xFFFFFF, 7f));
    }

    [Fact]
    public void AMovingEmitterCarriesItsFractionalBirthsOn()
    {
        double carry = 0.5;
        // With 1 and 2 plus the carried 0.5, the asserted numbers give 2.5 births' worth: two
        // births come out and 0.5 carries on. NaN gives none.
        var births = ParticleTrail.Advance(1, 2, ref carry);
        Assert.Equal(2, births.Count);
        Assert.Equal(0.25f, births.Fraction(0), 3);
        Assert.Equal(0.5, carry, 6);
        Assert.Equal(0, ParticleTrail.Advance(double.NaN, 2, ref carry).Count);
    }

    [Fact]
    public void ALightningBoltKeepsItsEndsAndJittersBetween()
    {
        var from = new Vector3(0, 0, 0);
        var to = new Vector3(10, 0, 0);
        // Eight segments need nine points; the ends are fixed and some point between them must
        // leave the x-axis.
        var path = FxMath.LightningPath(from, to, 8, 1f, new Random(1));
        Assert.Equal(9, path.Length);
        Assert.Equal(from, path[0]);
        Assert.Equal(to, path[^1]);
        Assert.Contains(path[1..^1], p => p.Y != 0 || p.Z != 0);
    }

    [Fact]
    public void PointToPointParticlesArriveAtTheirTarget()
    {
        var e = new EmitterData { P2P = true };
        Assert.True(PointToPoint.Supports(e));
        // P2P alone is supported, but an Explosion update is not.
        Assert.False(PointToPoint.Supports(new EmitterData { P2P = true, Update = "Explosion" }));
        var target = new Vector3(4, 0, 0);
        // Arguments 1 of 2 give halfway, (2,0,0). Arguments 5 of 2 land on the target and go no
        // further.
        Assert.Equal(new Vector3(2, 0, 0), PointToPoint.Position(Vector3.Zero, target, 1, 2));
        Assert.Equal(target, PointToPoint.Position(Vector3.Zero, target, 5, 2));
    }

    [Fact]
    public void GrassGrowsOnFloorsAndNotOnWalls()
    {
        var floor = new List<Vector3> { new(0, 0, 0), new(10, 0, 0), new(0, 10, 0) };
        var wall = new List<Vector3> { new(0, 0, 0), new(10, 0, 0), new(0, 0, 10) };
        // The floor triangle lies flat with legs of 10, area 50, so a density of 1 gives about 50
        // blades. The wall triangle stands upright and gets none.
        Assert.InRange(FxMath.ScatterGrass(floor, 1f, 7).Count, 49, 51);
        Assert.Empty(FxMath.ScatterGrass(wall, 1f, 7));
    }
}
