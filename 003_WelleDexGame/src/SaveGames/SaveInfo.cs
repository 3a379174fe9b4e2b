using System;

namespace WelleDex.Game.SaveGames;

/// <summary>What the game menu lists and an in-game Save/Load reads back: a save game folder and what it records.</summary>
/// <param name="PlayedSeconds">How long the save's player has been playing.</param>
public sealed record SaveInfo(
    string Folder, string Name, SaveSlotKind Kind, DateTime SavedAt, string Module,
    string AreaName, string AreaResRef, string PlayerName, string GameTime, string ModulePath = "",
    double PlayedSeconds = 0, bool HasScreen = false);

/// <summary>A loaded game: the save's world and the description of it.</summary>
public sealed class LoadedGame
{
    /// <summary>The save's world, which takes over the running server.</summary>
    public required World World;
    /// <summary>
    /// The loaded ModulePath replaces the server's only when it is nonempty and the save's archive
    /// is the loaded world's module.
    /// </summary>
    public required SaveInfo Info;
    /// <summary>What its load produced, including its players.</summary>
    public required WorldSnapshot.Restored Restored;
}
