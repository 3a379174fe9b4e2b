/*
 * Checks AreaRotation.TurnedFacing by quarter turns: one turn takes facing 0 to 270 and 180 to 90,
 * and three turns take 0 to 90.
 */
using WelleDex.Game.Areas;

namespace WelleDex.Tests.Game;

/// <summary>Facings turned with an area by <see cref="AreaRotation"/>.</summary>
public class AreaRotationTests
{
    [Fact]
    public void AFacingTurnsWithTheAreaByQuarterTurns()
    {
        Assert.Equal(270f, AreaRotation.TurnedFacing(0f, 1), 0.001f);
        Assert.Equal(90f, AreaRotation.TurnedFacing(0f, 3), 0.001f);
        Assert.Equal(90f, AreaRotation.TurnedFacing(180f, 1), 0.001f);
    }
}
