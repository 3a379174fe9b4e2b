using System.IO;

namespace WelleDex.Aurora.Resources;

/// <summary>Where a module, hak or talk table lives. Haks and talk tables are looked up in the
/// user's folders first and then in the install.</summary>
public sealed record GamePaths(string GameRoot, string UserRoot, string Language = "en")
{
	/// <summary>Windows reserved separators plus the NUL that C treats as the filename end. A GFF list
	/// can hold any string, so <see cref="Hak"/> and <see cref="Tlk"/> refuse these on every platform.</summary>
	static readonly char[] Unsafe = { '/', '\\', ':', '\0' };

	/// <summary>
	/// An unsafe name gives an empty path, and a hak found nowhere still gives the install path, so
	/// callers test File.Exists and record it as missing.
	/// </summary>
	public string Hak(string name) => IsPlainName(name)
		? Find(Path.Combine(UserRoot, "hak"), name + ".hak")
			?? Find(Path.Combine(GameRoot, "data", "hak"), name + ".hak")
			?? Path.Combine(GameRoot, "data", "hak", name + ".hak")
		: "";

	/// <summary>
	/// Unlike Hak, returns null when the table is in neither folder; callers then keep only the
	/// base table.
	/// </summary>
	public string? Tlk(string name) => IsPlainName(name)
		? Find(Path.Combine(UserRoot, "tlk"), name + ".tlk")
			?? Find(Path.Combine(GameRoot, "data", "tlk"), name + ".tlk")
		: null;

	/// <summary>A module by name in the user's modules folder or the game's nwm and mod folders (an archive or an
	/// unpacked folder), else by path: what the dedicated server's and the local game's <c>--module</c> name.</summary>
	public string FindModule(string name)
	{
		foreach (var folder in name.Length == 0 ? [] : new[] { Path.Combine(UserRoot, "modules"),
			Path.Combine(GameRoot, "data", "nwm"), Path.Combine(GameRoot, "data", "mod") })
			foreach (var file in new[] { name + ".mod", name + ".nwm", name })
				if (Path.Combine(folder, file) is var path && (File.Exists(path) || Directory.Exists(path)))
					return path;
		if (File.Exists(name) || Directory.Exists(name)) return Path.GetFullPath(name);
		throw new FileNotFoundException($"Module '{name}' not found", name);
	}

	/// <summary>First existing <c>{folder}/{file}</c>. Outside Windows the folder is also searched
	/// for a name that differs only in case.</summary>
	public static string? Find(string folder, string file)
	{
		// Checked before combining, so the file cannot name a path outside the folder.
		if (!IsPlainName(file))
			return null;
		var exact = Path.Combine(folder, file);
		if (File.Exists(exact))
			return exact;
		// The scan takes the first case-insensitive match in enumeration order, so with two case
		// variants the pick is not fixed.
		if (OperatingSystem.IsWindows() || !Directory.Exists(folder))
			return null;
		return Directory.EnumerateFiles(folder)
			.FirstOrDefault(f => string.Equals(Path.GetFileName(f), file, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>No separators and no drive colon, on any platform, so an archive’s name is the same
	/// file wherever it was packaged. This also covers a Linux archive whose names hold a backslash.</summary>
	public static bool IsPlainName(string name) => name.Length > 0
		&& name != "." && name != ".."
		&& name.IndexOfAny(Unsafe) < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

	/// <summary>Resolves a relative path against a root, refusing rooted paths, colons, NULs and
	/// anything that steps outside the root. Returns null when the path escapes.</summary>
	public static string? Contained(string root, string relative)
	{
		// A rooted path would replace the root in Path.Combine, so it is refused before combining.
		if (relative.Length == 0 || Path.IsPathRooted(relative)
			|| relative.Contains(':') || relative.Contains('\0'))
			return null;
		try
		{
			var full = Path.GetFullPath(Path.Combine(root, relative));
			// The trailing separator stops "/games/mod" from matching "/games/modx/a", and the
			// root itself does not count as contained.
			var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
			// Ordinal: culture aliasing (Turkish dotted I) would let "…\ModulesX" pass for "…\Modules".
			return full.StartsWith(folder, OperatingSystem.IsWindows()
				? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
				? full : null;
		}
		catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return null;
		}
	}

	/// <summary><c>{root}/lang/{code}/data/dialog.tlk</c>.</summary>
	public string BaseTlk => Path.Combine(GameRoot, "lang", Language, "data", "dialog.tlk");

	/// <summary>True when <paramref name="path"/> lies inside one of the module directories, or inside
	/// <paramref name="extraFolder"/> when one is given.</summary>
	public bool IsModulePath(string path, string? extraFolder = null)
	{
		if (path.Length == 0)
			return false;
		string full;
		try
		{
			full = Path.GetFullPath(path);
		}
		catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
		string[] handled =
		{
			Path.Combine(UserRoot, "modules"),
			Path.Combine(GameRoot, "data", "nwm"),
			Path.Combine(GameRoot, "data", "mod"),
			extraFolder!,
		};
		foreach (var folder in handled)
		{
			if (string.IsNullOrEmpty(folder))
				continue;
			var relative = Path.GetRelativePath(folder, full);
			// GetRelativePath gives "." for the folder itself and a ".." or rooted result for
			// anything outside, and Contained refuses those.
			if (relative != "." && Contained(folder, relative) is not null)
				return true;
		}
		return false;
	}
}
