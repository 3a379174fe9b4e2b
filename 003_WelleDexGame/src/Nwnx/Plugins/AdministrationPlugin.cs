/*
 * Maps the script-callable "Administration" functions onto the shared ServerAdministration state,
 * world flags and progression settings. Each handler first pops its arguments from the call in a
 * fixed order and then pushes any result back onto it. Changes to ServerOptions go through
 * SetOption, which runs the setter and then reports the named option through Changed.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Players;
using WelleDex.Game.Progression;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>nwnx_administration.</summary>
/// <remarks>The option numbers are NWNX's own enumeration: ServerOption.PVPSetting,
/// PAUSE_AND_PLAY_TOGGLE, ONE_PARTY_ONLY, ENFORCE_LEGAL_CHARACTERS, ITEM_LEVEL_RESTRICTIONS,
/// USE_MAX_HP_PER_LEVEL_UP, PLAYER_PARTY_CONTROL.</remarks>
internal static class AdministrationPlugin
{
    private const string P = "Administration";

    /// <summary>
    /// These ordinals map to live world or progression state; any other number goes to the
    /// administration's generic option table in GetPlayOption and SetPlayOption.
    /// </summary>
    private const int PvpSetting = 10, PauseAndPlay = 11, OnePartyOnly = 12,
        EnforceLegalCharacters = 13, ItemLevelRestrictions = 14,
        UseMaxHitPoints = 23, PlayerPartyControl = 27;

    /// <summary>
    /// This is null when the world's output is not a GameServer, and DeleteCharacter then uses its
    /// fallback disconnect path.
    /// </summary>
    private static GameServer? Server(NwnxCall n) => n.World.Output as GameServer;
    private static ServerAdministration Admin(NwnxCall n) => n.World.System<ServerAdministration>();

    /// <summary>
    /// Changed runs after the setter, so whatever it does sees the new value already stored in
    /// Options.
    /// </summary>
    private static void SetOption(NwnxCall n, string option, Action<ServerOptions> set)
    { set(Admin(n).Options); Admin(n).Changed(option); }


    [NwnxFunc(P, "GetPlayerPassword")] private static void GetPlayerPassword(NwnxCall n) => n.Push(Admin(n).PlayerPassword);
    [NwnxFunc(P, "SetPlayerPassword")] private static void SetPlayerPassword(NwnxCall n) => Admin(n).PlayerPassword = n.PopString();
    [NwnxFunc(P, "ClearPlayerPassword")] private static void ClearPlayerPassword(NwnxCall n) => Admin(n).PlayerPassword = "";
    /// <summary>
    /// A null DM password comes back as an empty string, mirroring SetDMPassword, which stores an
    /// empty string as null.
    /// </summary>
    [NwnxFunc(P, "GetDMPassword")] private static void GetDMPassword(NwnxCall n) => n.Push(Admin(n).Options.DMPassword ?? "");
    [NwnxFunc(P, "SetDMPassword")]
    private static void SetDMPassword(NwnxCall n)
    {
        string password = n.PopString();
        SetOption(n, "DMPassword", o => o.DMPassword = password.Length == 0 ? null : password);
    }
    [NwnxFunc(P, "ShutdownServer")]
    private static void Shutdown(NwnxCall n)
    {
        // The handler only raises the flag and logs the request; nothing here stops the server
        // directly.
        Admin(n).ShutdownRequested = true;
        n.Registry.Log("[nwnx] server shutdown requested by script");
    }

    [NwnxFunc(P, "DeletePlayerCharacter")]
    private static void DeleteCharacter(NwnxCall n)
    {
        Creature? pc = n.PopObject<Creature>();
        bool rename = n.PopInt() != 0;
        string reason = n.PopString();
        // All three arguments are popped before this guard, so the call's arguments are consumed
        // even when it returns early.
        if (pc is not { IsPC: true } || FamiliarPossession.SessionOf(pc) is not { } session) return;
        // The session's PlayerCreature takes priority over the popped creature when the vault file
        // is looked up, and pc is used only when PlayerCreature is null.
        Creature body = session.PlayerCreature ?? pc;

        // An empty VaultFile skips all file work, but the player is still booted below.
        if (body.VaultFile.Length > 0)
        {
            string file = Path.Combine(ServerVault.VaultDir(n.World, body), body.VaultFile + ".bic");
            // IO and permission errors are logged and the boot still goes ahead; any other
            // exception type propagates.
            try
            {
                if (File.Exists(file))
                {
                    if (rename)
                    {
                        // Rename picks the first free suffix: if file.deleted0 and file.deleted1
                        // already exist, the file moves to file.deleted2.
                        int i = 0;
                        while (File.Exists($"{file}.deleted{i}")) i++;
                        File.Move(file, $"{file}.deleted{i}");
                    }
                    else File.Delete(file);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { n.Registry.Log($"[nwnx] deleting {file} failed: {e.Message}"); }
        }

        // An empty reason falls back to the fixed text shown to the booted player.
        string text = reason.Length > 0 ? reason : "Delete Character";
        // Without a GameServer, the session is flagged SkipVaultSave before its connection is
        // dropped.
        if (Server(n) is { } server) server.Boot(session, text, true);
        else { session.SkipVaultSave = true; session.Connection.Disconnect(); }
    }

    /// <summary>
    /// Adds go through the static ServerAdministration.Add helper, while removals call Remove
    /// directly on the collection.
    /// </summary>
    [NwnxFunc(P, "AddBannedIP")] private static void AddIp(NwnxCall n) => ServerAdministration.Add(Admin(n).BannedAddresses, n.PopString());
    [NwnxFunc(P, "RemoveBannedIP")] private static void RemoveIp(NwnxCall n) => Admin(n).BannedAddresses.Remove(n.PopString());
    [NwnxFunc(P, "AddBannedCDKey")] private static void AddKey(NwnxCall n) => ServerAdministration.Add(Admin(n).BannedKeys, n.PopString());
    [NwnxFunc(P, "RemoveBannedCDKey")] private static void RemoveKey(NwnxCall n) => Admin(n).BannedKeys.Remove(n.PopString());
    [NwnxFunc(P, "AddBannedPlayerName")] private static void AddName(NwnxCall n) => ServerAdministration.Add(Admin(n).BannedNames, n.PopString());
    [NwnxFunc(P, "RemoveBannedPlayerName")] private static void RemoveName(NwnxCall n) => Admin(n).BannedNames.Remove(n.PopString());
    [NwnxFunc(P, "GetBannedList")] private static void BannedList(NwnxCall n) => n.Push(Admin(n).BannedList());

    [NwnxFunc(P, "SetModuleName")] private static void SetModuleName(NwnxCall n) => Admin(n).ModuleName = n.PopString();
    [NwnxFunc(P, "SetServerName")]
    private static void SetServerName(NwnxCall n)
    {
        string name = n.PopString();
        SetOption(n, "ServerName", o => o.ServerName = name);
    }
    [NwnxFunc(P, "GetServerName")] private static void GetServerName(NwnxCall n) => n.Push(Admin(n).Options.ServerName);

    [NwnxFunc(P, "GetPlayOption")]
    private static void GetPlayOption(NwnxCall n)
    {
        int option = n.PopInt();
        World world = n.World;
        ProgressionSystem progression = world.System<ProgressionSystem>();
        // Known ordinals read live state converted to 0/1, or the Pvp enum cast to int. An unknown
        // number reads the admin table when Has accepts it and otherwise yields -1.
        n.Push(option switch
        {
            PvpSetting => (int)world.Pvp,
            PauseAndPlay => Admin(n).Options.AllowPlayerPausing ? 1 : 0,
            OnePartyOnly => world.OneParty ? 1 : 0,
            EnforceLegalCharacters => progression.EnforceLegalCharacters ? 1 : 0,
            ItemLevelRestrictions => world.ItemLevelRestrictions ? 1 : 0,
            UseMaxHitPoints => progression.AlwaysMaxHitPoints ? 1 : 0,
            PlayerPartyControl => world.PlayerPartyControl ? 1 : 0,
            _ => Admin(n).Has(option) ? Admin(n).Option(option) : -1,
        });
    }

    [NwnxFunc(P, "SetPlayOption")]
    private static void SetPlayOption(NwnxCall n)
    {
        int option = n.PopInt();
        int value = n.PopInt();
        World world = n.World;
        ProgressionSystem progression = world.System<ProgressionSystem>();
        bool on = value != 0;
        switch (option)
        {
            case PvpSetting:
                // Only 0 to 2 are accepted; for example, value 3 leaves Pvp unchanged.
                if (value is >= 0 and <= 2) world.Pvp = (PvpSetting)value;
                break;
            case PauseAndPlay:
                SetOption(n, "AllowPlayerPausing", o => o.AllowPlayerPausing = on);
                break;
            case OnePartyOnly:
                world.OneParty = on;
                break;
            // This option and UseMaxHitPoints set both the progression flag and ServerOptions, so
            // the two stores hold the same value.
            case EnforceLegalCharacters:
                progression.EnforceLegalCharacters = on;
                SetOption(n, "EnforceLegalCharacters", o => o.EnforceLegalCharacters = on);
                break;
            case ItemLevelRestrictions:
                world.ItemLevelRestrictions = on;
                break;
            case UseMaxHitPoints:
                progression.AlwaysMaxHitPoints = on;
                SetOption(n, "MaxHitPointsPerLevel", o => o.MaxHitPointsPerLevel = on);
                break;
            case PlayerPartyControl:
                world.PlayerPartyControl = on;
                break;
            default:
                // An unknown option that Has rejects is silently ignored.
                if (Admin(n).Has(option)) Admin(n).SetOption(option, value);
                break;
        }
    }

    [NwnxFunc(P, "DeleteTURD")]
    private static void DeleteTurd(NwnxCall n)
    {
        // Both string arguments are consumed and 0 is always pushed; no other state is touched.
        n.PopString();
        n.PopString();
        n.Push(0);
    }
    [NwnxFunc(P, "GetDebugValue")]
    private static void GetDebug(NwnxCall n)
    {
        int debug = n.PopInt();
        bool[] levels = Admin(n).Debug;
        // An index outside the Debug array pushes false; for example, -1 or levels.Length both
        // give false.
        n.Push(debug >= 0 && debug < levels.Length && levels[debug]);
    }
    [NwnxFunc(P, "SetDebugValue")]
    private static void SetDebug(NwnxCall n)
    {
        int debug = n.PopInt();
        bool on = n.PopInt() != 0;
        bool[] levels = Admin(n).Debug;
        // An index outside the array leaves every level unchanged.
        if (debug >= 0 && debug < levels.Length) levels[debug] = on;
    }
    /// <summary>
    /// Only the resource caches are cleared, so later lookups go back to the resources.
    /// </summary>
    [NwnxFunc(P, "ReloadRules")] private static void ReloadRules(NwnxCall n) => n.World.Resources.ClearCaches();
    [NwnxFunc(P, "GetMinLevel")] private static void GetMinLevel(NwnxCall n) => n.Push(Admin(n).MinLevel);
    [NwnxFunc(P, "SetMinLevel")]
    private static void SetMinLevel(NwnxCall n) { int v = n.PopInt(); if (v is >= 1 and <= 255) Admin(n).MinLevel = v; }
    [NwnxFunc(P, "GetMaxLevel")] private static void GetMaxLevel(NwnxCall n) => n.Push(Admin(n).MaxLevel);
    [NwnxFunc(P, "SetMaxLevel")]
    private static void SetMaxLevel(NwnxCall n) { int v = n.PopInt(); if (v is >= 1 and <= 255) Admin(n).MaxLevel = v; }
}
