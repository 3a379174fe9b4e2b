using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using WelleDex.Aurora.Formats;

namespace WelleDex.Aurora.Resources;

/// <summary>
/// Priority-ordered list of resource sources. First listed wins.
/// </summary>
public sealed class ResMan : IDisposable
{
	/// <summary>
	/// Index 0 is searched first. Add appends, so earlier sources shadow later ones.
	/// </summary>
	readonly List<IResourceSource> _sources = new();
	readonly ConcurrentDictionary<string, TwoDA> _twoDAs = new(StringComparer.OrdinalIgnoreCase);
	readonly ConcurrentDictionary<ResKey, string> _overrides = new();

	public GamePaths Paths { get; }
	public IReadOnlyList<IResourceSource> Sources => _sources;
	public TalkTable Talk { get; private set; }

	/// <summary>Haks named by the loaded module that are not installed anywhere.</summary>
	public readonly List<string> MissingHaks = new();

	/// <summary>The module's own container, listed after its haks by
	/// <see cref="ForModule(GamePaths, string)"/>. Null for any other manager.</summary>
	public IResourceSource? ModuleSource { get; private set; }

	public ResMan(GamePaths paths)
	{
		Paths = paths;
		Talk = new TalkTable(File.Exists(paths.BaseTlk) ? File.ReadAllBytes(paths.BaseTlk) : null);
	}

	/// <summary>Adds a source behind every existing one.</summary>
	public void Add(IResourceSource source) => _sources.Add(source);

	/// <summary>Adds a source ahead of every existing one.</summary>
	public void AddFirst(IResourceSource source) => _sources.Insert(0, source);

	public bool Remove(IResourceSource source) => _sources.Remove(source);

	/// <summary>Base game data: user override, retail key, ovr, music and portrait folders, texture
	/// packs and the base keys.</summary>
	public void AddBaseGame(bool includeUserOverride = true)
	{
		if (includeUserOverride)
			Add(new DirectorySource(Path.Combine(Paths.UserRoot, "override")));

		var chitinKey = Path.Combine(Paths.GameRoot, "data", "nwn_retail.key");
		if (File.Exists(chitinKey))
			Add(new KeyBifSource(chitinKey, Paths.GameRoot));

		Add(new DirectorySource(Path.Combine(Paths.GameRoot, "ovr")));

		// Missing folders are skipped here, while override and ovr are added even when absent and
		// then index nothing.
		foreach (var music in new[]
		{
			Path.Combine(Paths.UserRoot, "music"),
			Path.Combine(Paths.UserRoot, "portraits"),
			Path.Combine(Paths.GameRoot, "data", "mus"),
			Path.Combine(Paths.GameRoot, "data", "amb"),
			Path.Combine(Paths.GameRoot, "data", "prt"),
		})
			if (Directory.Exists(music)) Add(new DirectorySource(music));

		foreach (var erf in new[]
		{
			"Textures_Tpa", "Tiles_Tpa", "xp1_tex_tpa", "xp2_tex_tpa",
			"GUI_32bit", "XP1_GUI", "xp2_gui",
		})
		{
			var path = Path.Combine(Paths.GameRoot, "data", "txpk", erf + ".erf");
			if (File.Exists(path)) Add(new ErfSource(path));
		}

		// The localized key is added first, so its entries shadow the base key.
		foreach (var key in new[]
		{
			Path.Combine("lang", Paths.Language, "data", "nwn_base_loc.key"),
			Path.Combine("data", "nwn_base.key"),
		})
		{
			var path = Path.Combine(Paths.GameRoot, key);
			if (File.Exists(path)) Add(new KeyBifSource(path, Paths.GameRoot));
		}
	}

	/// <summary>Stack for a module: the user's development folder, haks from <c>Mod_HakList</c> in
	/// order, the module container, then the base game. Haks missing from disk are recorded rather
	/// than thrown.</summary>
	public static ResMan ForModule(GamePaths paths, string modulePath)
	{
		var man = new ResMan(paths);
		IResourceSource? module = null;
		try
		{
			// Loose development files come ahead of everything else.
			var development = Path.Combine(paths.UserRoot, "development");
			if (Directory.Exists(development))
				man.Add(new DirectorySource(development));
			// A folder is read as an unpacked module. Anything else is opened as an ERF, which
			// throws on a bad file.
			module = Directory.Exists(modulePath) ? new DirectorySource(modulePath) : new ErfSource(modulePath);
			// module.ifo is read from the module source directly, so redirects and haks do not
			// affect it.
			var ifo = Gff.Read(module.Read(ResKey.Of("module", ResType.Ifo))
				?? throw new FileNotFoundException("module.ifo missing", modulePath));

			foreach (var hak in ModuleHaks(ifo))
			{
				var path = paths.Hak(hak);
				// Hak gives an empty path for unsafe names, so those land in MissingHaks too.
				if (File.Exists(path)) man.Add(new ErfSource(path));
				else man.MissingHaks.Add(hak);
			}

			// Module after haks: a hak shadows module-supplied resources.
			man.Add(module);
			// Set only after the manager holds the module, so the catch below leaves its disposal
			// to man.Dispose.
			man.ModuleSource = module;
			man.AddBaseGame();

			var tlk = ifo.GetString("Mod_CustomTlk");
			// The base table is kept when the custom table is found nowhere.
			if (!string.IsNullOrEmpty(tlk) && paths.Tlk(tlk) is { } file)
				man.Talk = new TalkTable(
					File.Exists(paths.BaseTlk) ? File.ReadAllBytes(paths.BaseTlk) : null,
					File.ReadAllBytes(file));
			return man;
		}
		catch
		{
			// The module source is disposed here unless the manager already owns it.
			if (module is IDisposable own && !man.Sources.Contains(module)) own.Dispose();
			man.Dispose();
			throw;
		}
	}

	/// <summary>Stack for a module whose files the caller has already placed on disk.
	/// <paramref name="downloaded"/> maps keys (<c>"hak:" + name</c>, <c>"module:" + moduleFile</c>,
	/// <c>"tlk:" + name</c>) to files; anything not listed there is looked up in the game folders.</summary>
	public static ResMan ForClient(GamePaths paths, IEnumerable<string> haks, string? customTlk,
		IReadOnlyDictionary<string, string>? downloaded = null,
		IEnumerable<string>? modulePackages = null)
	{
		var man = new ResMan(paths);

		foreach (var hak in haks)
		{
			var path = downloaded is not null && downloaded.TryGetValue("hak:" + hak, out var got)
				? got
				: paths.Hak(hak);
			if (File.Exists(path)) man.Add(new ErfSource(path));
			else man.MissingHaks.Add(hak);
		}

		// Packages without a downloaded file are skipped without being recorded. The ones added
		// come after the haks, so haks shadow them.
		foreach (var file in modulePackages ?? [])
		{
			if (downloaded is not null && downloaded.TryGetValue("module:" + file, out var got))
				man.Add(new ErfSource(got));
		}

		man.AddBaseGame();

		var tlk = string.IsNullOrEmpty(customTlk) ? null :
			downloaded is not null && downloaded.TryGetValue("tlk:" + customTlk, out var gotTlk)
				? gotTlk
				: paths.Tlk(customTlk);
		if (tlk is not null)
			man.Talk = new TalkTable(
				File.Exists(paths.BaseTlk) ? File.ReadAllBytes(paths.BaseTlk) : null,
				File.ReadAllBytes(tlk));
		return man;
	}

	public static IEnumerable<string> ModuleHaks(GffStruct ifo)
	{
		// A non-empty Mod_HakList wins, and Mod_Hak is read only when the list is empty.
		var list = ifo.GetList("Mod_HakList");
		if (list.Count > 0)
		{
			foreach (var entry in list)
				yield return entry.GetString("Mod_Hak");
		}
		else
		{
			// Single-hak modules store the name directly.
			var single = ifo.GetString("Mod_Hak");
			if (single is { Length: > 0 })
				yield return single;
		}
	}

	public void Dispose()
	{
		// Distinct, so a source added twice is disposed once.
		foreach (var d in _sources.OfType<IDisposable>().Distinct())
			d.Dispose();
		_sources.Clear();
		// Redirects survive disposal.
		_twoDAs.Clear();
	}

	/// <summary>Redirects reads of one resource name to another; an empty new name removes the
	/// redirect.</summary>
	public void SetOverride(ushort type, string oldName, string newName)
	{
		var key = ResKey.Of(oldName, type);
		// The target is lower-cased to match keys built by ResKey.Of, which also lower-cases
		// oldName.
		if (newName.Length == 0) _overrides.TryRemove(key, out _);
		else _overrides[key] = newName.ToLowerInvariant();

		// A 2DA cached under the old name would bypass the redirect, so evict it.
		if (type == ResType.TwoDA)
			_twoDAs.TryRemove(oldName, out _);
	}

	public string? GetOverride(ushort type, string name)
		=> _overrides.TryGetValue(ResKey.Of(name, type), out var v) ? v : null;

	/// <summary>
	/// One step only: a redirect target is not itself redirected.
	/// </summary>
	ResKey Redirect(ResKey key) => !_overrides.IsEmpty && _overrides.TryGetValue(key, out var target)
		? new ResKey(target, key.Type)
		: key;

	public void ClearCaches() => _twoDAs.Clear();

	public bool Contains(string resref, ushort type) => Contains(ResKey.Of(resref, type));
	public bool Contains(ResKey key)
	{
		key = Redirect(key);
		foreach (var s in _sources)
			if (s.Contains(key)) return true;
		return false;
	}

	/// <summary>
	/// An empty resref returns null without searching.
	/// </summary>
	public byte[]? Read(string resref, ushort type) => resref.Length == 0 ? null : Read(ResKey.Of(resref, type));
	public byte[]? Read(ResKey key)
	{
		key = Redirect(key);
		foreach (var s in _sources)
			if (s.Contains(key)) return s.Read(key);
		return null;
	}

	/// <summary>Reads and parses a GFF resource, or null when it is missing.</summary>
	public GffStruct? ReadGff(string resref, ushort type)
	{
		var bytes = Read(resref, type);
		return bytes is null ? null : Gff.Read(bytes);
	}

	/// <summary>
	/// Cached by the name as asked, before redirects. A missing table is cached as null and served
	/// as Empty until ClearCaches, so sources added later are not seen.
	/// </summary>
	public TwoDA TwoDA(string name) => _twoDAs.GetOrAdd(name, n =>
	{
		var bytes = Read(n, ResType.TwoDA);
		return bytes is null ? null! : Formats.TwoDA.Parse(bytes);
	}) ?? Formats.TwoDA.Empty;

	public string TlkString(uint strref) => Talk.Get(strref);

	public IEnumerable<ResKey> All(ushort type)
	{
		// Each key is yielded once, from the highest-priority source holding it.
		var seen = new HashSet<ResKey>();
		foreach (var s in _sources)
			foreach (var k in s.Keys)
				if (k.Type == type && seen.Add(k))
					yield return k;
	}
}

/// <summary>Resource type ids and their file extensions.</summary>
public static class ResType
{
	public const ushort Bmp = 1, Tga = 3, Wav = 4, Plt = 6, Ini = 7, Bmu = 8, Txt = 10;
	public const ushort Mdl = 2002, Nss = 2009, Ncs = 2010;
	public const ushort Are = 2012, Set = 2013, Ifo = 2014, Bic = 2015, Wok = 2016;
	public const ushort TwoDA = 2017, Tlk = 2018, Txi = 2022, Git = 2023;
	public const ushort Uti = 2025, Utc = 2027, Dlg = 2029, Itp = 2030, Utt = 2032;
	public const ushort Dds = 2033, Uts = 2035, Ltr = 2036, Gff = 2037, Fac = 2038;
	public const ushort Ute = 2040, Utd = 2042, Utp = 2044, Dft = 2045, Gic = 2046, Gui = 2047;
	public const ushort Utm = 2051, Dwk = 2052, Pwk = 2053, Jrl = 2056, Utw = 2058;
	public const ushort Ssf = 2060, Ndb = 2064, Ptm = 2065, Ptt = 2066;
	public const ushort Shd = 2069, Mtr = 2072, Ktx = 2073, Ttf = 2074, Sql = 2075;
	public const ushort Tml = 2076, Sq3 = 2077, Png = 2080, Jpg = 2081, Caf = 2082;
	public const ushort Jui = 2083;
	/// <summary>Package types.</summary>
	public const ushort Erf = 9997, Bif = 9998, Key = 9999;

	public static string Extension(ushort type) => ById.TryGetValue(type, out var e) ? e : "";

	/// <summary>
	/// An unknown extension yields 0, which TryParse treats as failure.
	/// </summary>
	public static ushort FromExtension(string ext)
		=> ByExtension.TryGetValue(ext.TrimStart('.'), out var t) ? t : (ushort)0;

	/// <summary>
	/// Each id may appear only once here, because ById is built with ToDictionary, which throws on
	/// a repeated id.
	/// </summary>
	static readonly Dictionary<string, ushort> ByExtension = new(StringComparer.OrdinalIgnoreCase)
	{
		["bmp"] = Bmp, ["tga"] = Tga, ["wav"] = Wav, ["plt"] = Plt, ["ini"] = Ini, ["bmu"] = Bmu, ["txt"] = Txt,
		["mdl"] = Mdl, ["nss"] = Nss, ["ncs"] = Ncs, ["are"] = Are, ["set"] = Set, ["ifo"] = Ifo, ["bic"] = Bic, ["wok"] = Wok,
		["2da"] = TwoDA, ["tlk"] = Tlk, ["txi"] = Txi, ["git"] = Git, ["uti"] = Uti, ["utc"] = Utc, ["dlg"] = Dlg,
		["itp"] = Itp, ["utt"] = Utt, ["dds"] = Dds, ["uts"] = Uts, ["ltr"] = Ltr, ["gff"] = Gff, ["fac"] = Fac,
		["ute"] = Ute, ["utd"] = Utd, ["utp"] = Utp, ["dft"] = Dft, ["gic"] = Gic, ["gui"] = Gui,
		["utm"] = Utm, ["dwk"] = Dwk, ["pwk"] = Pwk, ["jrl"] = Jrl, ["utw"] = Utw,
		["ssf"] = Ssf, ["ndb"] = Ndb, ["ptm"] = Ptm, ["ptt"] = Ptt, ["shd"] = Shd, ["mtr"] = Mtr, ["ktx"] = Ktx,
		["ttf"] = Ttf, ["sql"] = Sql, ["tml"] = Tml, ["sq3"] = Sq3, ["png"] = Png, ["jpg"] = Jpg,
		["caf"] = Caf, ["jui"] = Jui,
		["erf"] = Erf, ["bif"] = Bif, ["key"] = Key,
	};

	/// <summary>Reverse of <see cref="ByExtension"/>.</summary>
	static readonly Dictionary<ushort, string> ById = ByExtension
		.ToDictionary(kv => kv.Value, kv => kv.Key.ToLowerInvariant());
}

/// <summary>A resource identity: resref plus resource type. <see cref="Of"/> lower-cases the resref.</summary>
public readonly record struct ResKey(string ResRef, ushort Type)
{
	public static ResKey Of(string resref, ushort type) => new(resref.ToLowerInvariant(), type);

	public static bool TryParse(string fileName, out ResKey key)
	{
		// LastIndexOf means "a.b.tga" gives resref "a.b". dot <= 0 rejects ".tga" and names
		// without an extension.
		var dot = fileName.LastIndexOf('.');
		key = default;
		if (dot <= 0) return false;
		var type = ResType.FromExtension(fileName[(dot + 1)..]);
		if (type == 0) return false;
		key = Of(fileName[..dot], type);
		return true;
	}

	public override string ToString() => ResRef + "." + ResType.Extension(Type);
}
