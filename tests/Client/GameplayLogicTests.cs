/*
 * Tests BumpMotion: stepping a bump from where it is shown to its destination, and picking the
 * walk clip from the direction the block lay.
 */
using System.Numerics;
using WelleDex.Client.Gameplay.Logic;

namespace WelleDex.Tests.Client;

public class GameplayLogicTests
{
    [Fact]
    public void ABumpWalksFromWhereItIsShownAndLandsOnTheDestination()
    {
        var bump = new BumpMotion();
        // The bump is shown at x=1, heads for x=3 and lasts 1, so a half-step lands at x=2. A step
        // of 5 overshoots, lands on the destination and ends the bump.
        bump.Begin(new Vector3(1, 0, 0), Vector3.Zero, new Vector3(3, 0, 0), 1f);
        Assert.Equal(new Vector3(2, 0, 0), bump.Step(0.5f));
        Assert.True(bump.Active);
        Assert.Equal(new Vector3(3, 0, 0), bump.Step(5f));
        Assert.False(bump.Active);
    }

    /// <summary>
    /// At facing 0, +x gives forward, -x back, +y left and -y right.
    /// </summary>
    [Theory]
    [InlineData(2, 0, "cwalkf")]
    [InlineData(-2, 0, "cwalkb")]
    [InlineData(0, 2, "cwalkl")]
    [InlineData(0, -2, "cwalkr")]
    public void TheBumpClipFollowsWhereTheBlockLay(float x, float y, string clip) =>
        Assert.Equal(clip, BumpMotion.Clip(new Vector3(x, y, 0), 0f));
}
