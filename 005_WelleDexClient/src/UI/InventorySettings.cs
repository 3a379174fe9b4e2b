using Godot;

namespace WelleDex.Client.UI;

// One setting: swaps between a list of what's carried and the panel's
// grid. Per-machine like every other UI setting, and a plain member
// everything reads at the moment it opens.

public static class InventorySettings
{
	/// <summary>
	/// Read once on first use and cached; later reads never touch the file.
	/// </summary>
	const string File = "user://interface.cfg";
	const string Section = "inventory";

	static bool? _modern;

	public static bool ModernView
	{
		get => _modern ??= Load();
		set
		{
			if (_modern == value)
				return;
			_modern = value;
			try
			{
				var cfg = new ConfigFile();
				// Load the existing file first so other sections survive the save. A missing file
				// just leaves the config empty.
				cfg.Load(File);
				cfg.SetValue(Section, "modern_view", value);
				cfg.Save(File);
			}
			catch (System.Exception ex) { GD.PrintErr($"[ui] saving {File}: {ex.Message}"); }
			// Raised even if saving failed, because the in-memory value has already changed.
			Changed?.Invoke();
		}
	}

	// Raised whenever the setting actually changes.
	public static event System.Action? Changed;

	// Off until somebody has said yes: the grid is the default.
	static bool Load()
	{
		var cfg = new ConfigFile();
		return cfg.Load(File) == Error.Ok && cfg.GetValue(Section, "modern_view", false).AsBool();
	}
}
