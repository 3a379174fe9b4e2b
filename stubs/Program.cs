using WelleDex.Stubs;

// Writes the stand-in game data into the folder given (default out/standin) and prints its config file,
// which the server reads through WELLEDEX_CONFIG.
Console.WriteLine(StandIn.Write(args.Length > 0 ? args[0] : Path.Combine("out", "standin")));
