namespace WelleDex.Client.UI;

using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;
using WelleDex.Net;

/// <summary>
/// The game's front door: a rendered NWN area behind a small board of classic choices (MenuEntry rows).
///
/// Off the board sit the secondary screens -- the module browser, saves, multiplayer, options and credits --
/// in one glass window beside it, so the scene stays visible. The module browser is the default New Game screen.
/// </summary>
public partial class MainMenu : Control {
	/// <summary>
	/// The atmosphere scenes the front end can use, as (setting key, description, file, first waypoint, night).
	/// </summary>
	public static readonly (string Key, string Description, string File, string Waypoint, bool Night)[] Scenes =
		{
			("city-night", "Neverwinter by night", "Chapter1.nwm", "map_m1q1a", true),
			("city", "Neverwinter, City Core", "Chapter1.nwm", "map_m1q1a", false),
			("hilltop", "Hilltop foothills", "XP1-Chapter 1.nwm", "q1rural", false),
			("waterdeep", "Waterdeep docks", "XP2_Chapter1.nwm", "waterdeep", true),
			("eastroad", "The East Road", "Chapter2.nwm", "east_road", false)
		};

	public LocalConfig Config;
	public GamePaths Paths;
	public Action<Dictionary<string, string>> Start;

	/// <summary>
	/// The scene to render, as "path|waypoint|night". Set by an embedding host; empty means the game resolves
	/// it from its own settings.
	/// </summary>
	public string Scene;

	/// <summary>
	/// Resolves a menu-scene setting to a scene file, waypoint and night flag: "none" gives no scene, "module"
	/// the configured module, anything else the first installed scene that matches (any scene for an empty
	/// setting). Null means no scene.
	/// </summary>
	public static (string File, string Waypoint, bool Night)? ResolveScene(string setting, LocalConfig config, GamePaths paths) {
		if (setting == "none") return null;
		if (setting == "module") return config.Module.Length > 0 ? (config.Module, "", false) : null;
		// An empty setting matches every scene, so the first installed one in array order wins,
		// e.g. "city-night" before "city".
		var found =
			Scenes.Where(s => setting.Length == 0 || s.Key == setting)
			   .Select(s => (Path: Path.Combine(paths.GameRoot, "data", "nwm", s.File), s.Waypoint, s.Night))
			   .Where(s => File.Exists(s.Path))
			   .Cast<(string File, string Waypoint, bool Night)?>()
			   .FirstOrDefault();
		// The cast to a nullable tuple makes FirstOrDefault yield null rather than a default tuple
		// when no installed scene matches.
		if (found is not null) return found;
		// A scene the install doesn't have defers to the module rather than starting empty.
		return config.Module.Length > 0 ? (config.Module, "", false) : null;
	}

	private string _screenId = "";
	private GamePathsHolder _paths;
	private readonly Dictionary<string, MenuEntry> _entries = [];
	private MenuStage _stage;
	private Atmosphere _atmosphere;
	private ColorRect _fade;
	private VBoxContainer _rows;
	private PanelContainer _host;
	private Control _screen;
	/// <summary>
	/// The Continue row, kept apart so it can take up where the last game stopped.
	/// </summary>
	private MenuEntry _continue;
	private SaveEntry _latest;
	private Label _sceneCaption;

	/// <summary>
	/// Whether the rendered scene has cleared, or there is no scene to wait for.
	/// </summary>
	public bool StageReady { get { return _atmosphere.Smoke < 0.01f || _stage == null; } }

	/// <summary>
	/// The secondary screen currently open, if any.
	/// </summary>
	public Control Screen => _screen;

	public override void _Ready() {
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = GameTheme.Theme;
		// SafeLatestSave reads _paths.SavesDir below, so the holder must exist first; Paths and
		// Config must be set before the menu enters the tree.
		_paths = new GamePathsHolder { Paths = Paths, Config = Config };
		FrontEndContent.Begin(Paths);
		_atmosphere = new Atmosphere();
		AddChild(_atmosphere);
		StartStage();

		// Left column: the game's identity over the options.
		var column = new VBoxContainer {
			AnchorBottom = 1f, OffsetLeft = 92, OffsetRight = 562,
			OffsetTop = 0, OffsetBottom = 0
		};
		column.AddThemeConstantOverride("separation", 0);
		AddChild(column);

		// A stretch spacer parks the title in the column's upper part rather than centring it.
		column.AddChild(
			new Control {
				CustomMinimumSize = new Vector2(0, 40), SizeFlagsVertical = SizeFlags.ExpandFill,
				SizeFlagsStretchRatio = 0.55f
			});
		var title = new GlowTitle { Text = "WELLEDEX", FontSize = 88, Spacing = 0.1f };
		column.AddChild(title);
		// Wide viewports get the large title, narrower ones a smaller size.
		Action fitTitle = () => {
			var size = GetViewportRect().Size.X >= 1500 ? 88 : 68;
			// Resized fires often, so an unchanged size returns before the title is rebuilt.
			if (title.FontSize == size) return;
			title.FontSize = size;
			// Clearing the old minimum lets the title shrink when stepping from 88 down to 68.
			title.CustomMinimumSize = Vector2.Zero;
			title._Ready();
			title.QueueRedraw();
		};
		Resized += fitTitle;
		// Resized fires only on later changes, so the size is also fitted once, at idle time after
		// _Ready.
		Callable.From(fitTitle).CallDeferred();
		var tagline = Ui.Text("A NEVERWINTER NIGHTS ENGINE", Ui.TextStyle.Caption, Palette.TextSecondary, 13);
		column.AddChild(Ui.Pad(Tracked(tagline), 6, 2, 0, 0));
		column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 22) });

		// A long, faint rule under the tagline, fading toward its end.
		column.AddChild(
			new Divider {
				Color = Palette.Accent with { A = 0.7f }, Fade = Divider.FadeMode.End,
				CustomMinimumSize = new Vector2(380, 1), SizeFlagsHorizontal = SizeFlags.ShrinkBegin
			});
		column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 26) });

		_rows = Ui.VBox(2);
		_rows.CustomMinimumSize = new Vector2(360, 0);
		_rows.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		column.AddChild(_rows);
		// AllowUnpress lets the open screen's row be pressed off, which Open treats as a close.
		var group = new ButtonGroup { AllowUnpress = true };
		// The newest save, read once rather than per frame -- the listing is a directory scan.
		_latest = SafeLatestSave();
		_continue = Entry(
			"continue", "Continue", _latest is null ? null : ContinueCaption(_latest), Continue, null);
		_continue.Visible = _latest is not null;
		Entry("new", "New Game", null, () => Open("new"), group);
		Entry("load", "Load Game", null, () => Open("load"), group);
		Entry("multiplayer", "Multiplayer", null, () => Open("multiplayer"), group);
		Entry("options", "Options", null, () => Open("options"), group);
		Entry("credits", "Credits", null, () => Open("credits"), group);
		Entry("quit", "Quit", null, () => GetTree().Quit(), null);

		// The scene stays the subject, so it gets the bottom of the column to itself: which place's atmosphere
		// this is, and the product line.
		column.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
		_sceneCaption = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
		column.AddChild(_sceneCaption);
		column.AddChild(
			Ui.Text(
				"WelleDex  ·  " + NetworkVersion.Current.Engine, Ui.TextStyle.Caption,
				Palette.TextMuted with { A = 0.7f }));
		column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 30) });

		// Right of the board: the host for secondary screens, behind the game's own glass.
		_host = new PanelContainer {
			AnchorLeft = 0.36f, AnchorRight = 1f, AnchorBottom = 1f, OffsetLeft = 0, OffsetRight = -64,
			OffsetTop = 64, OffsetBottom = -76, Visible = false
		};
		_host.AddThemeStyleboxOverride("panel", Styles.Window(26));
		Styles.ApplyGlass(_host);
		AddChild(_host);

		// Key legend, bottom-right.
		var legend = FrontEndUi.KeyHints(("↑ ↓", "Navigate"), ("Enter", "Select"), ("Esc", "Back"));
		legend.AnchorLeft = legend.AnchorRight = legend.AnchorTop = legend.AnchorBottom = 1;
		legend.OffsetLeft = -420;
		legend.OffsetRight = -64;
		legend.OffsetTop = -50;
		legend.OffsetBottom = -26;
		legend.Alignment = BoxContainer.AlignmentMode.End;
		AddChild(legend);

		// A black cover that fades out over the menu.
		_fade = new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(_fade);
		CreateTween().TweenProperty(_fade, "color:a", 0f, 0.9).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);

		// The rows fade in one after another.
		var i = 0;
		foreach (var entry in _rows.GetChildren(false).OfType<Control>()) {
			entry.Modulate = entry.Modulate with { A = 0 };
			// Each row starts 0.05 s after the one above; with seven rows the last starts at 0.25
			// + 6 × 0.05 = 0.55 s. The hidden Continue row still takes a slot.
			CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic).TweenProperty(entry, "modulate:a", 1f, 0.35).SetDelay(0.25 + i * 0.05);
			i += 1;
		}
		// Deferred so the rows are in the tree before focus is taken; New Game gets it when there
		// is no save.
		Callable.From(() => ((_continue is { Visible: true } ? _continue : _entries["new"]) as Control).GrabFocus())
			.CallDeferred();
	}

	/// <summary>
	/// A spaced-caps wall measures wider than its own font's metrics claim, so it reserves the width its own
	/// glyphs need rather than overflowing into the next column.
	/// </summary>
	private static Control Tracked(Label l, int spacing = 5) {
		l.AddThemeFontOverride(
			"font",
			new FontVariation { BaseFont = Fonts.UiMedium, SpacingGlyph = spacing });
		return l;
	}

	/// <summary>
	/// One row of the board, optionally part of a toggle group.
	/// </summary>
	private MenuEntry Entry(string id, string title, string caption, Action pressed, ButtonGroup group) {
		var row = MenuEntry.Create(title, caption, pressed);
		if (group is not null) {
			row.ToggleMode = true;
			row.ButtonGroup = group;
		}
		_rows.AddChild(row);
		_entries[id] = row;
		return row;
	}

	/// <summary>
	/// The atmosphere behind the board, taken from the host's scene or the menu-scene setting: setting name
	/// "none", or a scene with nothing installed behind it, leaves the flat backdrop standing instead.
	/// </summary>
	private void StartStage() {
		string path;
		string waypoint;
		var night = false;
		// The host's own resolution overrides the client's guess: an editor and a game that disagree about a
		// scene file get different atmospheres for no visible reason.
		if (Scene is { Length: > 0 } forced) {
			// "path" alone gives no waypoint and day; only an exact third part "night" turns night
			// on.
			var parts = forced.Split('|');
			path = parts[0];
			waypoint = parts.Length > 1 ? parts[1] : "";
			night = parts.Length > 2 && parts[2] == "night";
		} else {
			var resolved = ResolveScene(Settings.Current.Interface.MenuScene, Config, Paths);
			if (resolved is null) return;
			(path, waypoint, night) = resolved.Value;
		}
		// A scene may be a file or a folder; a missing one leaves the flat backdrop, with _stage
		// null so StageReady is true.
		if (path.Length == 0 || (!File.Exists(path) && !Directory.Exists(path))) return;
		var stage = new MenuStage();
		_stage = stage;
		AddChild(stage);
		stage.Ready_ += ok => {
			// The load can outlive the menu that asked for it, and a freed control can't be updated.
			if (!ok || !GodotObject.IsInstanceValid(this)) return;
			_sceneCaption.Text = stage.AreaName.Length > 0 ? NwnText.Strip(stage.AreaName) : "";
			// Clear the smoke once the scene is there.
			CreateTween().TweenMethod(Callable.From<float>(v => { _atmosphere.Smoke = v; _atmosphere.Refresh(); }), 1f, 0f, 1.6).SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Sine);
		};
		stage.Load(Paths, path, waypoint.Length > 0 ? waypoint : null, night);
	}

	/// <summary>
	/// The newest save for the Continue row, if there is one, ordered by save time.
	/// </summary>
	private SaveEntry SafeLatestSave() {
		// An empty or missing listing gives null; only I/O and access errors are swallowed, others
		// propagate.
		try { return LoadGameScreen.ReadSaves(_paths.SavesDir).OrderByDescending(s => s.SavedAt).FirstOrDefault(); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>
	/// The Continue row's caption: the save's name, its area and how long ago it was made.
	/// </summary>
	private static string ContinueCaption(SaveEntry s) =>
		string.Join("  ·  ", new[] { s.Name, s.Area, FrontEndContent.FormatAgo(s.SavedAt) }.Where(x => x.Length > 0));

	/// <summary>
	/// Loads the newest save without going through the Load Game screen.
	/// </summary>
	public void Continue() {
		// _latest is the snapshot taken in _Ready; saves made later are not seen here.
		if (_latest is not null) LoadSave(_latest);
	}

	/// <summary>
	/// Starts a save on its module; a module that cannot be found on this machine stops with a dialog.
	/// </summary>
	public void LoadSave(SaveEntry s) {
		var module = ResolveModule(s);
		if (module is null) {
			Dialogs.Confirm(
				this, "Module not found",
				"The module this game was saved in (" + (s.Module.Length > 0 ? s.Module : "unknown") + ") is not in your modules folder or the campaign.", "OK", () => { }, false, "Close");
			return;
		}
		// With no Start handler the press does nothing.
		Start?.Invoke(new Dictionary<string, string> { ["module"] = module, ["load"] = s.Folder });
	}

	/// <summary>
	/// Where the save's module lives on this machine, from its exact path first and its name second.
	/// </summary>
	private string ResolveModule(SaveEntry s) {
		// The stored path is used only when it passes IsModulePath and still exists; otherwise the
		// name is matched.
		if (Paths.IsModulePath(s.ModulePath)) {
			if (File.Exists(s.ModulePath) || Directory.Exists(s.ModulePath)) return s.ModulePath;
		}
		var talk = FrontEndContent.BaseTalk(Paths);
		foreach (var info in FrontEndContent.FindModules(Paths)) {
			// Each module is described before its name is compared; the first case-insensitive
			// match wins.
			FrontEndContent.Describe(info, Paths, talk);
			if (info.Name.Equals(s.Module, StringComparison.OrdinalIgnoreCase)) return info.Path;
		}
		return null;
	}

	/// <summary>
	/// Opens the module browser from anywhere; it stays the default New Game screen.
	/// </summary>
	public void ShowModules() => Open("new");

	public void Open(string id) {
		// Pressing the open screen's row again closes it.
		if (_screenId == id && _screen is not null) { RequestCloseScreen(); return; }
		// Options waits for the view to save its pending input before the next screen replaces it.
		if (_screen is OptionsHost { View: { } view } host && view.IsInsideTree()) {
			var next = id;
			// Replacing Done means the view's default CloseScreen does not run; `next` keeps the
			// id requested at press time.
			view.Done = () => { _screenId = ""; ReplaceScreen(next); };
			view.RequestClose();
			return;
		}
		ReplaceScreen(id);
	}

	private void ReplaceScreen(string id) {
		// QueueFree frees at frame end; _screen is nulled so nothing refers to the outgoing screen
		// meanwhile.
		_screen?.QueueFree();
		_screen = null;
		// Controls are handlers capturing `this`, so a new one is built per use rather than kept around.
		Control screen = id switch {
			"new" => new ModuleBrowser {
				Paths = _paths, Play = m => Start?.Invoke(new Dictionary<string, string> { ["module"] = m.Path })
			},
			"load" => new LoadGameScreen { Paths = _paths, Load = LoadSave },
			"multiplayer" => new MultiplayerScreen { Join = args => Start?.Invoke(args) },
			"options" => OptionsScreen(),
			"credits" => CreditsScreen(),
			_ => new Control()
		};
		_screenId = id;
		_screen = screen;
		_host.AddChild(screen);
		// The first open reveals the whole panel; later switches only fade the new screen in.
		if (!_host.Visible) { _host.Visible = true; FrontEndUi.Reveal(_host); } else FrontEndUi.FadeIn(screen);
		// Continue and Quit rows are never active since no screen uses their ids.
		foreach (var (key, entry) in _entries) entry.SetActive(key == id);
	}

	/// <summary>
	/// Game options with Done -> close, under a page header.
	/// </summary>
	private Control OptionsScreen() {
		var page = Ui.VBox(16);
		page.SizeFlagsVertical = SizeFlags.ExpandFill;
		page.AddChild(FrontEndUi.Header("Settings", "Options"));
		var options = new OptionsView { Done = CloseScreen };
		page.AddChild(options);
		return new OptionsHost(page, options);
	}

	/// <summary>
	/// Wraps the options page and keeps its view, so closing or switching screens can let it save first.
	/// </summary>
	private sealed partial class OptionsHost : MarginContainer {
		public OptionsView View;

		/// <summary>
		/// Godot needs a parameterless constructor to create the type itself.
		/// </summary>
		public OptionsHost() { }

		public OptionsHost(Control content, OptionsView view) {
			View = view;
			SizeFlagsVertical = SizeFlags.ExpandFill;
			AddChild(content);
		}
	}

	private static Control CreditsScreen() {
		var page = Ui.VBox(16);
		page.SizeFlagsVertical = SizeFlags.ExpandFill;
		page.AddChild(FrontEndUi.Header("About", "Credits"));
		page.AddChild(new CreditsView());
		return page;
	}

	/// <summary>
	/// Closes the secondary screen, letting Options save its pending input first.
	/// </summary>
	private void RequestCloseScreen() {
		if (_screen is OptionsHost { View: { } view }) {
			view.Done = CloseScreen;
			view.RequestClose();
		} else {
			CloseScreen();
		}
	}

	private void CloseScreen() {
		if (_screen is null) return;
		var screen = _screen;
		var id = _screenId;
		_screen = null;
		_screenId = "";
		// No row stays highlighted once the panel closes.
		foreach (var entry in _entries.Values) entry.SetActive(false);
		var curtain = _host.CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
		// State is cleared before the fade, so an Open during these 0.14 s builds a fresh screen
		// instead of toggling the closing one.
		curtain.TweenProperty(_host, "modulate:a", 0f, 0.14);
		curtain.TweenCallback(Callable.From(() => {
			screen.QueueFree();
			// Hide the host only if no new screen was opened while the fade ran; the white
			// modulate lets the next reveal start visible.
			if (_screen is null) _host.Visible = false;
			_host.Modulate = Colors.White;
		}));
		(_entries.GetValueOrDefault(id) ?? _entries["new"]).GrabFocus();
	}

	public override void _UnhandledInput(InputEvent e) {
		// Echo is ignored so a held Escape does not close repeatedly; with no screen open the key
		// passes on.
		if (e is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape && _screen is not null) {
			RequestCloseScreen();
			// Marked handled so the same press doesn't reach other handlers.
			GetViewport().SetInputAsHandled();
		}
	}
}
