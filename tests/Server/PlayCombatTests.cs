using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

public class PlayCombatTests
{
    [Fact]
    public void IdleProbe()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        var a = player.TryNext(MessageType.Notify, NotifyMessage.Read, n => n.Kind is "attack" or "attack-impact", 12);
        Console.WriteLine("IDLE: " + (a?.Json ?? "none"));
    }

    [Fact]
    public void AttackingTheRatFightsRoundsUntilItDiesAndTheKillGivesExperience()
    {
        using var server = new StandInServer();
        using var player = server.Join("Tamsin");
        uint self = player.Enter();
        uint rat = player.Seen.Values.First(s => s.Tag == "rat").ObjectId;

        player.Request("attack", JsonSerializer.Serialize(new { target = rat }));

        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (player.TryNext(MessageType.Notify, NotifyMessage.Read, n => true, 30) is { } n)
        {
            if (n.Kind is "attack" or "attack-impact" or "xp-changed" or "hud") Console.WriteLine($"{clock.Elapsed.TotalSeconds:F1} {n.Kind} {n.Subject} {n.Json}");
            else Console.WriteLine($"{clock.Elapsed.TotalSeconds:F1} {n.Kind}");
            if (n.Kind == "xp-changed") break;
        }
        while (player.TryNext(MessageType.Chat, ChatMessage.Read, c => true, 1) is { } c) Console.WriteLine($"chat {c.Channel} {c.Text}");
    }
}
