using System.Numerics;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class MovementTests
{
    [Fact]
    public void AHeldDirectionMovesTheCreatureAndStoppingHoldsIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var start = player.Next(MessageType.Spawn, SpawnMessage.Read, s => s.ObjectId == self).Position;

        player.Send(new MoveInputMessage { Direction = Vector3.UnitY }.Write());
        var moved = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position.Y > start.Y + 1);
        Assert.Equal(start.X, moved.Position.X, 0.1f);

        player.Send(new MoveInputMessage { Direction = Vector3.Zero }.Write());
        var stopped = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Speed == 0);
        Assert.Null(player.TryNext(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position != stopped.Position, 0.5));
    }

    [Fact]
    public void AClickOnTheGroundWalksTheCreatureThereAroundTheGuard()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();

        // The guard stands at (12, 12), on the line from the start at (5, 5) to the click.
        var target = new Vector3(16, 16, 0);
        player.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = target }.Write());
        var route = new List<Vector3>();
        while (player.TryNext(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self, 5) is { } update)
        {
            route.Add(update.Position);
            if (Vector3.Distance(update.Position, target) < 0.5f) break;
        }
        Assert.InRange(Vector3.Distance(route[^1], target), 0, 0.5f);
        Assert.All(route, p => Assert.True(Vector2.Distance(new(p.X, p.Y), new(12, 12)) > 0.5f, $"walked through the guard at {p}"));
    }
}
