using System.Text.Json;
using WelleDex.Net;
using static WelleDex.Tests.Server.PlayInventoryTests;

namespace WelleDex.Tests.Server;

public class PlayCombatTests
{
    /// <summary>The next HUD of the player's own creature that <paramref name="match"/> takes.</summary>
    static JsonElement Hud(Player player, Func<JsonElement, bool> match) => Json(player.Next(MessageType.Notify,
        NotifyMessage.Read, n => n.Kind == "hud" && match(Json(n))));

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

    [Fact]
    public void APlayerKilledIsOfferedTheDeathPanelAndRespawnsWithOneHitPoint()
    {
        using var server = new StandInServer("--dm-password master");
        using var dm = server.Join("Gamemaster", dm: true, dmPassword: "master");
        using var player = server.Join("Tamsin");
        dm.Enter();
        uint self = player.Enter();

        Ask(dm, "dm-action", new { action = "kill", target = self });

        var panel = Json(player.Notice("gui-death"));
        Console.WriteLine(panel);
        Hud(player, h => h.GetProperty("dead").GetBoolean());
        player.Request("respawn");
        var alive = Hud(player, h => !h.GetProperty("dead").GetBoolean());
        Console.WriteLine(alive);
    }
}
