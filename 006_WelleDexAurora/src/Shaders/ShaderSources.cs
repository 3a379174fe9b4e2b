using WelleDex.Aurora.Resources;

namespace WelleDex.Aurora.Shaders;

/// <summary>
/// Finds the shader sources that are in the module being compiled, and the
/// ones that came with the installed game.
/// </summary>
public static class ShaderSources
{
    /// <summary>
    /// KeyBif sources always count as installed. Directory and ERF sources count only when their
    /// full path starts with the game root, ignoring case. Any other source type never counts.
    /// </summary>
    public static bool IsInstalled(ResMan resources, IResourceSource source)
    {
        if (source is KeyBifSource)
            return true;

        var root = Path.GetFullPath(resources.Paths.GameRoot);
        var dir = (source as DirectorySource)?.Description
               ?? (source as ErfSource)?.Description;
        return dir is not null && Path.GetFullPath(dir).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Shaders supplied by the module being compiled.</summary>
    public static Func<string, string?> Module(ResMan resources) =>
        Reader(resources, resources.Sources.Where(s => !IsInstalled(resources, s)).ToList());

    /// <summary>Shaders that came with the installed game.</summary>
    public static Func<string, string?> Installed(ResMan resources) =>
        Reader(resources, resources.Sources.Where(s => IsInstalled(resources, s)).ToList());

    private static Func<string, string?> Reader(ResMan resources, List<IResourceSource> sources) =>
        name =>
        {
            var key = ResKey.Of(name, ResType.Shd);
            // Sources are searched in list order, so the first one holding the key shadows later
            // ones.
            foreach (var s in sources)
            {
                var data = s.Read(key);
                if (data is not null)
                    return Text.Windows1252.GetString(data);
            }
            // Null when no source has a GLSL resource of that name.
            return null;
        };
}
