using System.Diagnostics;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Server;
using WelleDex.Stubs;

namespace WelleDex.Tests.Server;

/// <summary>The dedicated server on a freshly written stand-in, its loop running on a thread of its own and
/// listening on 127.0.0.1 as a real server does.</summary>
sealed class StandInServer : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("welledex-server").FullName;
    public readonly GameServer Game;
    readonly NetServerHost _host = new(0);
    readonly CancellationTokenSource _stop = new();
    readonly Thread _loop;
    readonly List<Player> _players = [];

    /// <param name="switches">The server's command-line switches.</param>
    /// <param name="setUp">Runs on the loaded server before its loop starts.</param>
    public StandInServer(string switches = "", Action<GameServer>? setUp = null)
    {
        var config = LocalConfig.Load(StandIn.Write(Root));
        var parsed = DedicatedServer.Switches(switches.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Game = DedicatedServer.Load(config, DedicatedServer.Options(parsed, config), parsed.GetValueOrDefault("password"));
        setUp?.Invoke(Game);
        _loop = new Thread(() => DedicatedServer.Run(Game, _host, _stop.Token)) { IsBackground = true };
        _loop.Start();
    }

    /// <summary>Whether the loop has ended within <paramref name="seconds"/>.</summary>
    public bool Stopped(double seconds = 10) => _loop.Join(TimeSpan.FromSeconds(seconds));

    /// <summary>Connects a client and says hello.</summary>
    public Player Join(string name, string password = "", bool dm = false, string dmPassword = "")
    {
        var player = new Player(_host.Port);
        _players.Add(player);
        player.Send(new HelloMessage { PlayerName = name, PlayerKey = name + "-key", Password = password, DM = dm, DMPassword = dmPassword }.Write());
        return player;
    }

    public void Dispose()
    {
        foreach (var player in _players) player.Dispose();
        _stop.Cancel();
        _loop.Join();
        _host.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>A client connected to the server over UDP.</summary>
sealed class Player(int port) : IDisposable
{
    readonly NetClientConnection _connection = new("127.0.0.1", port);
    readonly List<byte[]> _inbox = [];

    /// <summary>Every object the server has spawned for this client so far, among the messages used up.</summary>
    public readonly Dictionary<uint, SpawnMessage> Seen = [];
    public void Send(byte[] message) => _connection.Send(message);
    public void Request(string kind, string json = "") => Send(new ClientRequestMessage { Kind = kind, Json = json }.Write());

    /// <summary>The first message of <paramref name="type"/> that <paramref name="match"/> takes, waiting for it;
    /// it and every message before it are used up.</summary>
    public T Next<T>(MessageType type, Func<MessageReader, T> read, Func<T, bool>? match = null) where T : class
        => TryNext(type, read, match, 10) ?? throw new TimeoutException($"no {type} message came");

    /// <summary>As <see cref="Next{T}"/>, or null when none comes within <paramref name="seconds"/>.</summary>
    public T? TryNext<T>(MessageType type, Func<MessageReader, T> read, Func<T, bool>? match = null, double seconds = 1)
        where T : class
    {
        var clock = Stopwatch.StartNew();
        do
        {
            while (_connection.TryReceive(out var raw)) _inbox.Add(raw);
            for (int i = 0; i < _inbox.Count; i++)
            {
                var reader = new MessageReader(_inbox[i]);
                if (reader.Type != type || read(reader) is not { } message || !(match?.Invoke(message) ?? true)) continue;
                foreach (var used in _inbox.Take(i + 1).Select(m => new MessageReader(m)).Where(m => m.Type == MessageType.Spawn))
                    Seen[SpawnMessage.Read(used) is var spawn ? spawn.ObjectId : 0] = spawn;
                _inbox.RemoveRange(0, i + 1);
                return message;
            }
            Thread.Sleep(5);
        } while (clock.Elapsed.TotalSeconds < seconds);
        return null;
    }

    public NotifyMessage Notice(string kind) => Next(MessageType.Notify, NotifyMessage.Read, n => n.Kind == kind);
    public ChatMessage Chat(Func<ChatMessage, bool> match) => Next(MessageType.Chat, ChatMessage.Read, match);

    /// <summary>Waits until the server has closed the connection.</summary>
    public bool Dropped(double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (_connection.IsConnected && clock.Elapsed.TotalSeconds < seconds)
        {
            while (_connection.TryReceive(out var raw)) _inbox.Add(raw);
            Thread.Sleep(5);
        }
        return !_connection.IsConnected;
    }

    /// <summary>Logs in and waits for the area: the creature this client controls.</summary>
    public uint Enter()
    {
        Next(MessageType.LoadArea, LoadAreaMessage.Read);
        return Next(MessageType.ControlObject, ControlObjectMessage.Read).ObjectId;
    }

    public void Dispose() => _connection.Dispose();
}
