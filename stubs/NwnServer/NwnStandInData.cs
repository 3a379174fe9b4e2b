namespace WelleDex.Stubs.NwnServer;

/// <summary>
/// Stands in for what a real server knows of the game install it runs on: the rows and the talk-table line of the
/// stand-in install (written by <c>dotnet run --project stubs</c>) that the server's world names. Both ends read
/// that install, the server as the client does (NwnResManData), so they agree on every data-dependent field.
/// </summary>
public static class NwnStandInData
{
    /// <summary>The guard's name in the install's base talk table.</summary>
    public const uint GuardName = 10;

    /// <summary>Class rows, as the classes table numbers them.</summary>
    public const int Fighter = 4, Wizard = 10;
}
