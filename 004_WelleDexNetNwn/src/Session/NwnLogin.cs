namespace WelleDex.Net.Nwn.Session;

public readonly record struct NwnVersion(uint Build, uint Patch, uint Postfix)
{
    public static readonly NwnVersion Supported = new(8193, 37, 17);

    /// <summary>
    /// Build must match exactly, and patch and postfix compare as a pair, so 8193.37.17 satisfies
    /// (8193, 36, 99) but not (8193, 38, 0).
    /// </summary>
    public bool Satisfies(int build, int patch, int postfix) =>
        Build == build && (Patch > patch || (Patch == patch && Postfix >= postfix));

    public override string ToString() => $"{Build}.{Patch}.{Postfix}";
}

/// <summary>What the login conversation needs to know to get a character
/// into a module.</summary>
public sealed record NwnLogin(
    string PlayerName,
    NwnCdKey Key,
    string Password = "",
    NwnConnectionType ConnectionType = NwnConnectionType.Player,
    string DmPassword = "",
    byte Language = 0);
