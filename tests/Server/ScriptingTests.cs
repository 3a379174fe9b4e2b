using System.Diagnostics;
using WelleDex.Game;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Compiler;
using WelleDex.Net;

namespace WelleDex.Tests.Server;

/// <summary>The stand-in server with scripts of a test's own added to its module, compiled by the project's compiler
/// against the module's declarations, and the dev commands on, so that a player runs one with <c>/script name</c>.
/// A script tells the player what it found with <c>Tell</c>.</summary>
static class Scripted
{
    /// <summary>
    /// Tell sends to OBJECT_SELF, so it reaches the player only when a script runs on the player's
    /// creature, as /script does.
    /// </summary>
    const string Tell = "void Tell(string s) { SendMessageToPC(OBJECT_SELF, \"= \" + s); }\n";

    public static StandInServer Server(string switches, (string Name, string Body)[] scripts, Action<GameServer>? setUp = null) =>
        new(switches, game =>
        {
            game.Options.DevCommands = true;
            // A body that fails to compile throws with the compiler's error, which stops the
            // server's set-up.
            foreach (var (name, body) in scripts)
                game.World.Scripts!.Register(name, new NcsProgram(name,
                    NssCompiler.Compile(Tell + "void main()\n{\n" + body + "\n}\n", name + ".nss", game.World.Scripts.Definitions,
                        null, out var error) ?? throw new InvalidDataException(error)));
            // Runs after the scripts are registered, so a test's set-up can hook them into events
            // or switch dev commands back off.
            setUp?.Invoke(game);
        });

    public static void Say(Player player, string text) => player.Send(new ChatSendMessage { Channel = ChatChannel.Talk, Text = text }.Write());

    /// <summary>Runs <paramref name="script"/> on the player's creature and returns the first thing it told the player.</summary>
    public static string Run(Player player, string script)
    {
        Say(player, "/script " + script);
        return Told(player);
    }

    /// <summary>The next thing a script told the player.</summary>
    public static string Told(Player player, double seconds = 10) =>
        (player.TryNext(MessageType.Chat, ChatMessage.Read, c => c.Text.StartsWith("= "), seconds)
         ?? throw new TimeoutException("no script told the player anything")).Text[2..];
}

public class ScriptingTests
{
    [Fact]
    public void AModuleEventScriptIsCompiledAndRunWhenItsEventComes()
    {
        // Set-up points the module's client-enter event at sc_enter, which greets the entering
        // object by name.
        using var server = Scripted.Server("", [("sc_enter", "SendMessageToPC(GetEnteringObject(), \"= Welcome, \" + GetName(GetEnteringObject()) + \".\");")],
            game => game.World.Module.Scripts["Mod_OnClientEntr"] = "sc_enter");
        using var player = server.Join("Tamsin");

        // The event comes before the area is loaded.
        Assert.Equal("Welcome, Tamsin.", Scripted.Told(player));
        // Enter completes the join that the greeting came before.
        player.Enter();
    }

    [Fact]
    public void ADelayedCommandRunsAsItsCallerAfterTheDelay()
    {
        // The delayed Tell is queued and the script carries on, so "now" is told first.
        using var server = Scripted.Server("", [("sc_delay", "DelayCommand(1.0, Tell(\"later\")); Tell(\"now\");")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Assert.Equal("now", Scripted.Run(player, "sc_delay"));
        // The clock starts only once "now" has arrived, which is why the lower bound sits below
        // the 1-second delay.
        var clock = Stopwatch.StartNew();
        Assert.Equal("later", Scripted.Told(player));
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.7, 3);
    }

    [Theory]
    [InlineData("SendMessageToPC(OBJECT_SELF, \\\"= from the chunk\\\");", "from the chunk")]
    [InlineData("Tell(\\\"the caller's own function\\\");", "ERROR: FILE NOT COMPILED SUCCESSFULLY")]
    public void AScriptChunkIsCompiledAndRunOnItsTargetOrItsErrorsReturned(string chunk, string told)
    {
        // The chunk arrives with escaped quotes so that it fits inside the script's string
        // literal. A non-empty result is an error, and the script tells it.
        using var server = Scripted.Server("", [("sc_chunk", $"string e = ExecuteScriptChunk(\"{chunk}\", OBJECT_SELF, TRUE); if (e != \"\") Tell(e);")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        // StartsWith is used because the error text may go on. The second chunk fails because Tell
        // exists only in the calling script, not in the chunk.
        Assert.StartsWith(told, Scripted.Run(player, "sc_chunk"));
    }

    /// <summary>Each dev command, and how the player who typed it sees it act.</summary>
    static readonly Dictionary<string, Func<Player, bool>> DevCommands = new()
    {
        ["/script sc_hello"] = p => Scripted.Told(p) == "hello",
        ["/vfx 7"] = p => p.Notice("vfx").Json.Contains("\"vfx\":7"),
        ["/xp 50"] = p => p.Notice("xp-changed").Json.Contains("\"xp\":50"),
        ["/god"] = p => p.Chat(c => c.Text == "God mode on.") is not null,
        ["/time 20"] = p => p.Next(MessageType.Time, r => r) is not null,
        ["/store shop"] = p => p.Notice("store-open").Json.Contains("\"name\":\"Shop\""),
        ["/journal q_cellar 1"] = p => p.Notice("journal").Json.Contains("\"tag\":\"q_cellar\""),
        ["/attack"] = p => p.Chat(c => c.Text.StartsWith("Tamsin attacks Rat")) is not null,
        ["/spawn rat"] = p => p.Next(MessageType.Spawn, SpawnMessage.Read, s => s.Tag == "rat" && s.Position.X > 7.5f) is not null,
        ["/kill"] = p => p.Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == "hud" && n.Json.Contains("\"dead\":true")) is not null,
    };

    /// <summary>
    /// Each key becomes one theory case, and the test looks up its check again by the same key.
    /// </summary>
    public static TheoryData<string> DevCommandLines => new(DevCommands.Keys);

    [Theory]
    [MemberData(nameof(DevCommandLines))]
    public void ADevCommandActsForThePlayerWhoTypesIt(string command)
    {
        using var server = Scripted.Server("", [("sc_hello", "Tell(\"hello\");")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        Scripted.Say(player, command);

        // Each check waits for the command's visible effect, such as the vfx notice or the dead
        // flag in the hud.
        Assert.True(DevCommands[command](player));
    }

    [Theory]
    [InlineData(true, "/nonsense")]
    [InlineData(true, "/xp many")]
    [InlineData(false, "/script sc_hello")]
    public void ALineThatIsNoDevCommandIsSaidAsChat(bool devCommands, string line)
    {
        // Set-up runs after Scripted turns dev commands on, so false here leaves them off for the
        // last case.
        using var server = Scripted.Server("", [("sc_hello", "Tell(\"hello\");")], game => game.Options.DevCommands = devCommands);
        using var player = server.Join("Tamsin");
        using var hearer = server.Join("Corin");
        player.Enter();
        hearer.Enter();

        Scripted.Say(player, line);

        // The other player hears the line unchanged, so it went out as chat.
        hearer.Chat(c => c.Text == line);
        // In the last case this shows that sc_hello did not run.
        Assert.Null(player.TryNext(MessageType.Chat, ChatMessage.Read, c => c.Text == "= hello"));
    }

    [Fact]
    public void StartNewModuleMovesThePlayersToTheOtherModuleWithTheirCharacters()
    {
        using var server = Scripted.Server("", [("sc_switch", "StartNewModule(\"other\");")], game =>
        {
            string modules = Path.Combine(game.World.Resources.Paths.UserRoot, "modules");
            // A copy of the module serves as the other module.
            File.Copy(Path.Combine(modules, "standin.mod"), Path.Combine(modules, "other.mod"));
        });
        using var player = server.Join("Tamsin");
        player.Enter();
        // Gaining 50 xp before the switch lets the xp afterwards show that the character came
        // along.
        Scripted.Say(player, "/xp 50");
        player.Notice("xp-changed");

        Scripted.Say(player, "/script sc_switch");

        // The switch restarts the join: a new welcome arrives, then Enter goes into the other
        // module.
        player.Next(MessageType.Welcome, WelcomeMessage.Read);
        uint self = player.Enter();
        Assert.Equal("Tamsin", player.Seen[self].Name);
        Assert.EndsWith("other.mod", server.Game.Options.ModulePath);
        Scripted.Say(player, "/xp 1");
        // One more xp giving 51 shows that the 50 gained earlier were carried over.
        Assert.Contains("\"xp\":51", player.Notice("xp-changed").Json);
    }

    [Fact]
    public void AModuleThatCannotBeFoundLeavesThePlayersWhereTheyAre()
    {
        using var server = Scripted.Server("", [("sc_switch", "StartNewModule(\"nowhere\"); Tell(\"asked\");"), ("sc_hello", "Tell(\"hello\");")]);
        using var player = server.Join("Tamsin");
        player.Enter();

        // The script carries on past the failed switch.
        Assert.Equal("asked", Scripted.Run(player, "sc_switch"));

        Assert.Equal("hello", Scripted.Run(player, "sc_hello"));
        // No new welcome and an unchanged module path show that the players stayed in the module.
        Assert.Null(player.TryNext(MessageType.Welcome, WelcomeMessage.Read));
        Assert.EndsWith("standin.mod", server.Game.Options.ModulePath);
    }
}
