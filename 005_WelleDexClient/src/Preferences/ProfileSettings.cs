namespace WelleDex.Client.Preferences;

/// <summary>the player's identity in game: their display name and the servers they have joined before</summary>
public sealed class ProfileSettings
{
    /// <summary>at most 32 characters</summary>
    public string PlayerName { get; set; } = "";

    /// <summary>most recent first; a join moves the address to the front</summary>
    public List<RecentServer> RecentServers { get; set; } = [];

    /// <summary>records a joined server (addresses compared case-insensitively, capped at MaxRecent)</summary>
    public void Remember(string address, DateTime when)
    {
        // The address is trimmed before it is compared and stored, and a blank address records
        // nothing.
        var key = address.Trim();
        if (key.Length == 0) { return; }
        // Removing the old entry keeps a single entry per address, and the newest spelling of its
        // casing wins.
        RecentServers.RemoveAll(r => string.Equals(r.Address, key, StringComparison.OrdinalIgnoreCase));
        RecentServers.Insert(0, new RecentServer { Address = key, LastJoined = when });
        // Entries past MaxRecent are the oldest, so they are the ones dropped.
        if (RecentServers.Count > MaxRecent) { RecentServers.RemoveRange(MaxRecent, RecentServers.Count - MaxRecent); }
    }

    internal void Normalize()
    {
        PlayerName ??= "";
        // The name is cut to its first 32 characters.
        if (PlayerName.Length > 32) { PlayerName = PlayerName[..32]; }
        // Null and blank entries are dropped and at most MaxRecent are kept in file order.
        // Duplicates are not merged here.
        RecentServers = (RecentServers ?? []).Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Address)).Take(MaxRecent).ToList();
    }

    public const int MaxRecent = 8;
}

public sealed class RecentServer
{
    public string Address { get; set; } = "";
    public DateTime LastJoined { get; set; }
}
