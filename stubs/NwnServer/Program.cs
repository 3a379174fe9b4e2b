using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Net.Nwn.Bridge;
using WelleDex.Stubs.NwnServer;

// Runs the remote-server stand-in on 127.0.0.1 until Ctrl+C: the port (default 5121) and the game password
// (default none) are the arguments. The client plays it with --connect-nwn ws://127.0.0.1:<port>. It reads the
// game install the client reads: the config WELLEDEX_CONFIG names, else the first config/local.json found upward.
int port = args.Length > 0 ? int.Parse(args[0]) : 5121;
string password = args.Length > 1 ? args[1] : "";
if (LocalConfig.Find() is not { } config)
{
    Console.Error.WriteLine("no config/local.json: write the stand-in with `dotnet run --project stubs -- out/standin` and set WELLEDEX_CONFIG=out/standin/config/local.json");
    return 1;
}
using var server = new NwnStandInServer(new NwnResManData(new GamePaths(config.GameRoot, config.UserRoot, config.Language)), password, port)
    { Log = Console.WriteLine };
Console.WriteLine($"stand-in server on {server.Address}" + (password.Length > 0 ? " (password required)" : ""));
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
