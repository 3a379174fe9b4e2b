/*
 * A player uses the transition tagged to_cellar, and the test checks that the cellar area loads
 * and that the player's creature respawns within one unit of (5, 5, 0).
 */
using System.Numerics;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class TransitionTests
{
    [Fact]
    public void AClickOnATransitionCarriesThePlayerToTheLinkedWaypointInTheOtherArea()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        // Seen holds the spawns used up by Enter; Single throws unless exactly one of them carries
        // the tag.
        uint trigger = player.Seen.Values.Single(s => s.Tag == "to_cellar").ObjectId;

        player.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = trigger }.Write());

        Assert.Equal("cellar", player.Next(MessageType.LoadArea, LoadAreaMessage.Read).ResRef);
        var arrived = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.ObjectId == self);
        Assert.InRange(Vector3.Distance(arrived.Position, new Vector3(5, 5, 0)), 0, 1f);
    }
}
