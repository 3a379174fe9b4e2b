/*
 * Loads a FactionTable from a game folder holding no repute file, so it uses its fallback
 * factions, found here by name, in which Hostile and Defender rate each other 0 in both
 * directions.
 */
using WelleDex.Aurora.Resources;
using WelleDex.Game;

namespace WelleDex.Tests.Game;

/// <summary>Reputations set up by <see cref="FactionTable"/>.</summary>
public class FactionTableTests
{
    [Fact]
    public void WithoutAReputeFileTheFallbackFactionsAreHostileToHostile()
    {
        var root = Path.Combine(Path.GetTempPath(), "welledex-faction-tests");
        var table = new FactionTable();
        table.Load(new ResMan(new GamePaths(root, root)));
        int hostile = table.FindByName("Hostile"), defender = table.FindByName("Defender");

        Assert.True(table.Fallback);
        Assert.Equal(0, table.FactionReputation(defender, hostile));
        Assert.Equal(0, table.FactionReputation(hostile, defender));
    }
}
