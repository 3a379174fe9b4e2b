using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelleDex.Game.Conversations;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;

namespace WelleDex.Game.SaveGames;

/// <summary>The GUI save flow: ask the server for the save list, write a name, save it, load one of the
/// saves — straight into a running world. Handling a request never touches <see
/// cref="World"/> directly; every change is deferred to the server loop so nothing else is stepping.</summary>
public static class SaveGameRequests
{
    /// <summary>The game server, when this world is being served with save games on.</summary>
    private static GameServer? Server(World world) =>
        world.Output is GameServer server && server.Options is { SaveGames: true } && server.World == world ? server : null;

    [ClientRequest("list-saves")]
    static void ListSaves(Request r)
    {
        // With save games off, or for a world the server is not running, the request gets no reply
        // at all.
        if (Server(r.World) is null) return;
        SendList(r.World, r.Player);
    }

    [ClientRequest("save-game")]
    static void SaveGame(Request r)
    {
        // The client's "folder" names the save of this name it overwrites; the service finds that
        // save by its name, so the running world is what is written.
        string name = r.Str("name");
        byte[]? screen = null;
        string shot = r.Str("screenshot");
        // Text that is not valid base64 is dropped, and the game is saved without a screen rather
        // than refused.
        if (shot is { Length: > 0 }) { try { screen = Convert.FromBase64String(shot); } catch (FormatException) { } }
        RequestSave(r.World, r.Player, name, SaveSlotKind.Manual, screen);
    }

    [ClientRequest("quicksave")]
    static void QuickSave(Request r)
    {
        // With the tweak on, a DM (or a DM's avatar) cannot quick save.
        if (WelleDex.Game.Nwnx.Plugins.NwnxTweaks.Of(r.World).DisableQuicksave && (r.Player.Player?.IsDM == true || r.Player.IsDMAvatar)) return;
        byte[]? screen = null;
        string shot = r.Str("screenshot");
        if (shot is { Length: > 0 }) { try { screen = Convert.FromBase64String(shot); } catch (FormatException) { } }
        RequestSave(r.World, r.Player, "", SaveSlotKind.Quick, screen);
    }

    /// <summary>Send back one save folder's screen (empty text when it has none).</summary>
    [ClientRequest("save-screenshot")]
    static void SaveScreenshot(Request r)
    {
        if (Server(r.World) is null) return;
        string folder = r.Str("folder");
        byte[]? bytes = SaveGameService.ReadScreen(SaveGameService.SavesDir(r.World), folder);
        r.World.Output?.Notify("save-screenshot", r.Player,
            new { folder, tga = bytes is null ? "" : Convert.ToBase64String(bytes) }, r.Player);
    }

    [ClientRequest("load-game")]
    static void LoadGame(Request r) => RequestLoad(r.World, r.Player, r.Str("folder"));

    [ClientRequest("quickload")]
    static void QuickLoad(Request r)
    {
        if (Server(r.World) is null) return;
        // This is null until a quick save exists, and the player is told so.
        string? folder = SaveGameService.QuickSaveFolder(r.World);
        if (folder is not null) RequestLoad(r.World, r.Player, folder);
        else Result(r.World, r.Player, "load", false, "There is no quick save yet.");
    }

    // ------------------------------------------------------------------ Saving / loading

    /// <summary>Auto-save: the same path as a manual save, without a screen. Deferred to the server loop; a world that has
    /// been replaced by then is not saved.</summary>
    public static void RequestAutoSave(World world)
    {
        if (Server(world) is not { } server) return;
        // The first player only receives the autosave message. With no players pc is null and the
        // save runs silently.
        Creature? pc = AuroraSaveResources.Players(world).FirstOrDefault();
        server.Defer(() => SaveNow(server, world, pc, "", SaveSlotKind.Auto, null));
    }

    /// <summary>From a GUI request the client asked for: saving under a name or into the quick-save slot.</summary>
    /// <param name="importFolder">When not null, copy this imported save into the library instead of taking the running world.</param>
    static void RequestSave(World world, Creature player, string name, SaveSlotKind kind, byte[]? screen, string? importFolder = null)
    {
        if (Server(world) is not { } server) return;
        if (world.System<ConversationService>().IsInConversation(player))
        {
            Result(world, player, "save", false, "You cannot save during a conversation.");
            return;
        }
        server.Defer(() => SaveNow(server, world, player, name, kind, screen, importFolder));
    }

    /// <param name="importFolder">When not null, copy this imported save into the library folder instead of taking the running world.</param>
    static void SaveNow(GameServer server, World world, Creature? player, string name, SaveSlotKind kind, byte[]? screen, string? importFolder = null)
    {
        // A load deferred ahead of this save replaced the world, so saving the old one now would
        // record a game no longer running.
        if (server.World != world) return; // a load outran the request
        // Only the listed exception types become a "Saving failed" reply. Any other exception
        // escapes the deferred action.
        try
        {
            SaveInfo info = SaveGameService.Save(world, name, kind, screen, importFolder);
            if (player is not null)
            {
                Result(world, player, "save", true, kind == SaveSlotKind.Auto ? "Game autosaved." : "Game saved: " + info.Name);
                SendList(world, player);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or NotSupportedException)
        {
            SaveGameService.Log("[save] failed: " + ex.Message);
            if (player is not null) Result(world, player, "save", false, "Saving failed: " + ex.Message);
        }
    }

    static void RequestLoad(World world, Creature player, string folder)
    {
        if (Server(world) is not { } server) return;
        // A load needs no conversation check: it builds the whole world first, and only then
        // replaces it on the server loop, between steps.
        server.Defer(() =>
        {
            // A load or save that ran first may have replaced the world. Acting on the stale one
            // would load over the newer game.
            if (server.World != world) return;
            // Every exception is reported here, not only I/O ones, because nothing has been
            // swapped yet when LoadInto throws.
            try { LoadInto(server, folder); }
            catch (Exception ex)
            {
                SaveGameService.Log($"[load] failed to load {folder}: {ex}");
                Result(world, player, "load", false, "Loading failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Build the save's world, take the running server's place, hand the sessions over, and tell them where they are.
    /// <b>Throws</b> while the save is still being read or built — the live world is untouched and the caller answers
    /// "Loading failed".
    /// </summary>
    public static LoadedGame LoadInto(GameServer server, string folder)
    {
        World old = server.World;
        // The whole save is read and built before anything else changes. If it throws here, the
        // running world, sessions and windows are still as they were.
        LoadedGame loaded = SaveGameService.Load(old, folder, null);

        // Close every player's NUI windows before the sessions move.
        NuiService nui = old.System<NuiService>();
        // This must run before SwapWorld. Afterwards each session's Creature belongs to the loaded
        // world and the old NuiService no longer describes it.
        foreach (PlayerSession session in server.Sessions)
            if (session.Creature is { } mine)
                foreach (NuiWindow window in nui.Windows(mine).ToList()) old.Output?.Notify("nui-close", mine, new { window.Token }, mine);

        // The new world's players: the save's, matched by player name; otherwise any unclaimed one, else none.
        List<(Creature Player, string PlayerName)> unclaimed = loaded.Restored.Players.ToList();
        // Each saved character is handed out at most once because a claimed one is removed.
        // FirstOrDefault on the tuple list gives a null Player when no name matches, so the
        // session takes the first unclaimed character instead. With none left it gets null and
        // comes back without one.
        server.SwapWorld(loaded.World, session =>
        {
            (Creature Player, string PlayerName) claim = unclaimed.FirstOrDefault(p => p.PlayerName.Equals(session.PlayerName, StringComparison.OrdinalIgnoreCase));
            if (claim.Player is null && unclaimed.Count > 0) claim = unclaimed[0];
            if (claim.Player is null) return null;
            unclaimed.Remove(claim);
            return claim.Player;
        });

        // The old world's persistence is disposed only after the sessions have moved. A failed
        // load never reaches this line, so it never loses it.
        old.System<WelleDex.Game.Persistence.PersistenceSystem>().Dispose();

        // The save's module is what the next start reads, when the save brought its own resources.
        if (loaded.Info.ModulePath.Length > 0 && loaded.World.Resources.ModuleSource?.Description == loaded.Info.ModulePath)
            server.Options.ModulePath = loaded.Info.ModulePath;

        // This runs after the swap, so each session's Creature is now the character from the save.
        foreach (PlayerSession session in server.Sessions)
        {
            if (session.Creature is not { } player) continue;
            loaded.World.Inventory.KeepPlayerItemFlags(player);
            loaded.World.System<JournalService>().SendAll(player);
            // PlayerCreature is preferred when the session has one, so the dialogue reopens for
            // that creature rather than the one found above.
            loaded.World.System<ConversationService>().Reshow(session.PlayerCreature ?? player); // a save in a dialogue brings it back up
            Result(loaded.World, player, "load", true, "Loaded: " + loaded.Info.Name);
        }
        return loaded;
    }

    /// <summary>One client's save list, re-sent after every save.</summary>
    static void SendList(World world, WelleDex.Game.Objects.Creature player) => world.Output?.Notify("saves-list", player, new
    {
        saves = SaveGameService.List(world).Select(s => new
        {
            folder = s.Folder, name = s.Name, kind = s.Kind.ToString().ToLowerInvariant(), savedAt = s.SavedAt.ToString("yyyy-MM-dd HH:mm"),
            module = s.Module, area = s.AreaName, player = s.PlayerName, gameTime = s.GameTime, played = (long)s.PlayedSeconds, screenshot = s.HasScreen
        }).ToList()
    }, player);

    static void Result(World world, WelleDex.Game.Objects.Creature player, string action, bool ok, string message) =>
        world.Output?.Notify("save-result", player, new { action, ok, message }, player);
}
