using System.Diagnostics;
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Persistence;
using WelleDex.Net;

namespace WelleDex.Server;

/// <summary>
/// The dedicated server: loads one module from the game data that <c>config/local.json</c> (or the file
/// <c>WELLEDEX_CONFIG</c> names) points at, and hosts it for players who join over UDP, with no window.
/// Switches: <c>--module name|path</c> (else the config's module), <c>--port n</c>, <c>--password p</c>,
/// <c>--dm-password p</c>, <c>--max-players n</c>, <c>--name text</c>, <c>--vault mode</c> (a
/// <see cref="VaultMode"/> name), <c>--character-selection</c>, <c>--export-interval seconds</c> and
/// <c>--serve-content</c> (joining clients download the module's haks, talk table and client package).
/// </summary>
public static class DedicatedServer
{
    public const int DefaultPort = 5121;

    public static int Main(string[] args)
    {
        var config = LocalConfig.Find();
        if (config is null)
        {
            Console.Error.WriteLine("[server] no config/local.json (or WELLEDEX_CONFIG) names the game data");
            return 1;
        }
        var switches = Switches(args);
        var server = Load(config, Options(switches, config), switches.GetValueOrDefault("password"));
        using var host = new NetServerHost(switches.TryGetValue("port", out var port) ? int.Parse(port) : DefaultPort);
        using var stop = new CancellationTokenSource();
        // Ctrl+C ends the loop the same way a scripted shutdown does, so characters are still saved.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine($"[server] {server.World.Module.Name.FirstString} on UDP port {host.Port}");
        Run(server, host, stop.Token);
        Console.WriteLine("[server] stopped");
        return 0;
    }

    /// <summary><c>--key value</c> pairs; a key with no value after it reads as <c>"true"</c>.</summary>
    public static Dictionary<string, string> Switches(string[] args)
    {
        var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--"))
                switches[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
        return switches;
    }

    /// <summary>The server's options from its switches; the module falls back to the config's.</summary>
    public static ServerOptions Options(IReadOnlyDictionary<string, string> switches, LocalConfig config)
    {
        var paths = new GamePaths(config.GameRoot, config.UserRoot, config.Language);
        var options = new ServerOptions
        {
            ModulePath = paths.FindModule(switches.GetValueOrDefault("module", config.Module)),
            DMPassword = switches.GetValueOrDefault("dm-password"),
            MaxPlayers = int.Parse(switches.GetValueOrDefault("max-players", "0")),
            ServerName = switches.GetValueOrDefault("name", ""),
            CharacterSelection = switches.ContainsKey("character-selection"),
            ServeContent = switches.ContainsKey("serve-content"),
            ExportInterval = float.Parse(switches.GetValueOrDefault("export-interval", "0"), System.Globalization.CultureInfo.InvariantCulture),
        };
        if (switches.TryGetValue("vault", out var vault)) options.Vault = Enum.Parse<VaultMode>(vault, ignoreCase: true);
        return options;
    }

    /// <summary>Loads the module into a new world with scripts and puts a server on it.</summary>
    public static GameServer Load(LocalConfig config, ServerOptions options, string? playerPassword = null)
    {
        NwnxRegistry.DedicatedServer = true;
        PersistenceSystem.SandboxRoot = config.WriteRoot;
        var world = new World(ResMan.ForModule(new GamePaths(config.GameRoot, config.UserRoot, config.Language), options.ModulePath!));
        world.EnableScripts();
        world.LoadModule();
        var server = new GameServer(world, options);
        server.Admin.PlayerPassword = playerPassword ?? "";
        return server;
    }

    /// <summary>Accepts the host's connections and ticks the server at <see cref="GameServer.TickRate"/> until a
    /// shutdown is requested or <paramref name="stop"/> fires; then every player is booted, which saves their
    /// characters, and the loop runs on until they have gone.</summary>
    public static void Run(GameServer server, NetServerHost host, CancellationToken stop)
    {
        host.Connected += c => server.Accept(c);
        const float dt = 1 / GameServer.TickRate;
        var clock = Stopwatch.StartNew();
        long ticks = 0;
        void Step()
        {
            host.Poll();
            server.Tick(dt);
            var wait = TimeSpan.FromSeconds(++ticks * dt) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
        while (!server.ShutdownRequested && !stop.IsCancellationRequested) Step();
        foreach (var session in server.Sessions.ToList()) server.Boot(session, "The server is shutting down.");
        for (int i = 0; i < 2 * GameServer.TickRate && server.Sessions.Count > 0; i++) Step();
    }
}
