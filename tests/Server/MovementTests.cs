/*
 * Checks how a player's creature moves. A held direction turns and moves it, and a zero direction
 * stops it with no drift afterwards. A MoveTo click walks it to a target while its route stays out
 * of a square block that lies across the straight line to that target.
 */
using System.Numerics;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class MovementTests
{
    [Fact]
    public void AHeldDirectionTurnsAndMovesTheCreatureAndLettingGoStopsIt()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var start = player.Seen[self].Position;

        player.Send(new MoveInputMessage { Direction = Vector3.UnitY }.Write());
        // Moving along +Y, the test waits for an update more than 2 units past the start; the
        // facing must then be π/2 radians, within 0.05.
        var moved = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position.Y > start.Y + 2);
        Assert.Equal(MathF.PI / 2, moved.Facing, 0.05f);

        player.Send(new MoveInputMessage { Direction = Vector3.Zero }.Write());
        var stopped = player.Next(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Speed == 0);
        // After the stop, no update at a different position may come for half a second.
        Assert.Null(player.TryNext(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self && u.Position != stopped.Position, 0.5));
    }

    [Fact]
    public void AClickOnTheGroundWalksTheCreatureThereAroundTheBlock()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();

        // The block fills (13..17, 13..17), across the straight line from the start at (5, 5).
        var target = new Vector3(18.5f, 18.5f, 0);
        player.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = target }.Write());
        var route = new List<Vector3>();
        // Updates are gathered, each waited for up to 5 seconds, until one lands within 0.5 of the
        // target.
        while (player.TryNext(MessageType.Update, UpdateMessage.Read, u => u.ObjectId == self, 5) is { } update)
        {
            route.Add(update.Position);
            if (Vector3.Distance(update.Position, target) < 0.5f) break;
        }
        Assert.InRange(Vector3.Distance(route[^1], target), 0, 0.5f);
        // The bounds are open, so points on the block's edge are allowed; only its interior is
        // forbidden.
        Assert.DoesNotContain(route, p => p.X is > 13 and < 17 && p.Y is > 13 and < 17);
    }
}
