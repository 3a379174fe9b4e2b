using WelleDex.Stubs.NwnServer;

// Runs the remote-server stand-in on 127.0.0.1 until Ctrl+C: the port (default 5121) and the game password
// (default none) are the arguments. The client plays it with --connect-nwn ws://127.0.0.1:<port>.
int port = args.Length > 0 ? int.Parse(args[0]) : 5121;
string password = args.Length > 1 ? args[1] : "";
using var server = new NwnStandInServer(password, port) { Log = Console.WriteLine };
Console.WriteLine($"stand-in server on {server.Address}" + (password.Length > 0 ? " (password required)" : ""));
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
