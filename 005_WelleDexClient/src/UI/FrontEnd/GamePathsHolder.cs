/*
 * Holds game paths and local config, and derives the saves folder from the config.
 */
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using System.IO;

namespace WelleDex.Client.UI.FrontEnd;

public sealed class GamePathsHolder
{
    /// <summary>
    /// Recomputed on every read; a null WriteRoot falls back to UserRoot, so "/u" gives "/u/saves".
    /// </summary>
    public string SavesDir => Path.Combine(Config.WriteRoot ?? Config.UserRoot, "saves");
    public required GamePaths Paths;
    public required LocalConfig Config;
}
