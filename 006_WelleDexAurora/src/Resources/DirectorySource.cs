using System.IO;

namespace WelleDex.Aurora.Resources;

/// <summary>A plain directory of extracted resources, e.g. <c>&lt;user&gt;/override</c>.
/// Files are indexed once at construction; call <see cref="Refresh"/> after adding files at runtime.</summary>
public sealed class DirectorySource : IResourceSource
{
	readonly Dictionary<ResKey, string> _files = new();

	public string Description { get; }

	public DirectorySource(string path)
	{
		Description = path;
		Refresh();
	}

	public void Refresh()
	{
		_files.Clear();
		// A missing folder leaves the index empty instead of throwing.
		if (!Directory.Exists(Description)) return;
		foreach (var file in Directory.EnumerateFiles(Description))
		{
			// Only top-level files are indexed, and unknown extensions are skipped. Names
			// differing only in case share a key, and the last one enumerated wins.
			if (ResKey.TryParse(Path.GetFileName(file), out var key))
				_files[key] = file;
		}
	}

	public bool Contains(ResKey key) => _files.ContainsKey(key);
	public byte[]? Read(ResKey key) => _files.TryGetValue(key, out var p) ? File.ReadAllBytes(p) : null;
	public IEnumerable<ResKey> Keys => _files.Keys;
}
