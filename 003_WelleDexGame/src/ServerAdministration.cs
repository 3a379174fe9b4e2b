using System.Linq;
using WelleDex.Game.Rules;
using WelleDex.Net;

namespace WelleDex.Game;

// The server-side administration of the DM client commands: its Options block,
// its BannedKeys / BannedAddresses / BannedNames lists, its player/DM passwords, the Minimum/
// Maximum level, the Debug Mode flags, ShutdownRequested and the option dictionary.
// A fresh instance can take over the state of an outgoing one across a restart.

public sealed class ServerAdministration : IWorldSystem
{
    public const int CdKeyAllowList = 15;
    public const int DisallowShouting = 16;
    public const int ShowDMJoinMessage = 17;
    public const int BackupSavedCharacters = 18;
    public const int AutoFailSaveOn1 = 19;
    public const int ValidateSpells = 20;
    public const int ExamineEffects = 21;
    public const int ExamineChallengeRating = 22;
    public const int RestoreSpellUses = 24;
    public const int ResetEncounterSpawnPool = 25;
    public const int HideHitPointsGained = 26;
    public const int ShowPlayerJoinMessages = 28;

    public string? ModuleName;
    public bool ShutdownRequested;
    public ServerOptions Options { get; private set; } = new();
    private readonly System.Collections.Generic.HashSet<string> _changed = new();

    // The Debug Mode flags.
    public readonly bool[] Debug = new bool[4];
    public string PlayerPassword = ""; // (the DM password lives in Options.DMPassword)
    public int MinLevel = 1;
    public int MaxLevel = CreatureRules.MaxLevel;

    // The banned-key / banned-IP-address / banned-name lists.
    public readonly System.Collections.Generic.List<string> BannedKeys = new();
    public readonly System.Collections.Generic.List<string> BannedAddresses = new();
    public readonly System.Collections.Generic.List<string> BannedNames = new();

    // The option values, keyed on option indices.
    private readonly System.Collections.Generic.Dictionary<int, int> _options = new()
    {
        [CdKeyAllowList] = 0, [DisallowShouting] = 0, [ShowDMJoinMessage] = 1, [BackupSavedCharacters] = 0,
        [AutoFailSaveOn1] = 1, [ValidateSpells] = 1, [ExamineEffects] = 1, [ExamineChallengeRating] = 1,
        [RestoreSpellUses] = 0, [ResetEncounterSpawnPool] = 0, [HideHitPointsGained] = 0, [ShowPlayerJoinMessages] = 1,
    };

    public ServerAdministration(World world) { }

    public void Step(float dt) { }

    public void Changed(string option) => _changed.Add(option);

    // A fresh system adopts the outgoing one's state (the passwords, the banned lists, the levels
    // and the Debug flags).
    public void TakeOver(ServerAdministration previous)
    {
        PlayerPassword = previous.PlayerPassword;
        ModuleName = previous.ModuleName;
        foreach (var (list, old) in new[] { (BannedKeys, previous.BannedKeys), (BannedAddresses, previous.BannedAddresses), (BannedNames, previous.BannedNames) })
        {
            // Clear first, so the lists are replaced rather than merged.
            list.Clear();
            list.AddRange(old);
        }
        MinLevel = previous.MinLevel;
        MaxLevel = previous.MaxLevel;
        // Debug is readonly, so its contents are copied in rather than the array being replaced.
        System.Array.Copy(previous.Debug, Debug, Debug.Length);
        ShutdownRequested = previous.ShutdownRequested;
        _options.Clear();
        foreach (var kv in previous._options) _options[kv.Key] = kv.Value;
        // The block is shared by reference with the outgoing system. _changed is not carried over,
        // so a later Adopt keeps none of the outgoing run's changes.
        Options = previous.Options;
    }

    // Takes the new options block but keeps the current values of the options
    // that have been changed this run.
    public void Adopt(ServerOptions server)
    {
        // The same block has nothing to merge.
        if (ReferenceEquals(server, Options)) return;
        var previous = Options;
        // The kept values are written into the incoming block itself, so the caller's object is
        // changed.
        if (_changed.Contains(nameof(ServerOptions.DMPassword))) server.DMPassword = previous.DMPassword;
        if (_changed.Contains(nameof(ServerOptions.ServerName))) server.ServerName = previous.ServerName;
        if (_changed.Contains(nameof(ServerOptions.AllowPlayerPausing))) server.AllowPlayerPausing = previous.AllowPlayerPausing;
        if (_changed.Contains(nameof(ServerOptions.EnforceLegalCharacters))) server.EnforceLegalCharacters = previous.EnforceLegalCharacters;
        if (_changed.Contains(nameof(ServerOptions.MaxHitPointsPerLevel))) server.MaxHitPointsPerLevel = previous.MaxHitPointsPerLevel;
        Options = server;
    }

    public int Option(int option) => _options.GetValueOrDefault(option);
    /// <summary>
    /// Indices 0 to 9 count as known even without an entry, and Option returns 0 for them until
    /// they are set.
    /// </summary>
    public bool Has(int option) => _options.ContainsKey(option) || option is >= 0 and <= 9;

    /// <summary>Apply a DM toggle: options outside 7 to 9 are flags, normalized to 0 or 1.</summary>
    public void SetOption(int option, int value)
    {
        // Options 7 to 9 keep the raw value; all others become 0 or 1. For example, SetOption(16,
        // 5) stores 1, while SetOption(8, 5) stores 5.
        _options[option] = option is < 7 or > 9
            ? (value == 0 ? 0 : 1)
            : value;
    }

    public bool Enabled(int option) => Option(option) != 0;

    // The ban list text for the DM client.
    public string BannedList()
    {
        var sb = new System.Text.StringBuilder();
        void Section(string title, System.Collections.Generic.List<string> list, bool last)
        {
            sb.Append(title).Append(": ").Append(list.Count).Append('\n');
            foreach (var entry in list) sb.Append(entry).Append('\n');
            // A " \n" line separates sections; none follows the last one.
            if (!last) sb.Append(" \n");
        }
        Section("CD Keys", BannedKeys, false);
        Section("IP Addresses", BannedAddresses, false);
        Section("Player Names", BannedNames, true);
        return sb.ToString();
    }

    // Insert only if absent; stored verbatim.
    public static void Add(System.Collections.Generic.List<string> list, string entry)
    {
        // Contains is case-sensitive here, so "Bob" and "bob" are both stored, even though the key
        // and name checks treat them alike.
        if (!list.Contains(entry)) list.Add(entry);
    }

    // The ban check: a player whose CD key / address / name is on a ban list is refused.
    // Keys and names are compared case-insensitively; addresses are exact.
    public string? BanRefusal(string playerName, string key, string address)
    {
        var keyBanned = key.Length > 0 && BannedKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase);
        // When CdKeyAllowList is enabled, BannedKeys acts as an allow list: a key not on it is
        // refused, and so is an empty key, since an empty key never counts as listed.
        if (Enabled(CdKeyAllowList) ? !keyBanned : keyBanned) return "You have been banned from this server.";
        if (address.Length > 0 && BannedAddresses.Contains(address)) return "You have been banned from this server.";
        if (playerName.Length > 0 && BannedNames.Contains(playerName, System.StringComparer.OrdinalIgnoreCase))
            return "You have been banned from this server.";
        return null;
    }
}
