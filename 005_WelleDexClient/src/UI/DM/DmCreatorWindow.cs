/*
 * Shows a window that requests a blueprint palette for each kind from the session, caches each
 * JSON reply and draws it as a filtered Godot tree. Switching kind or typing a search redraws from
 * the cache; a request goes out only the first time a kind is shown. Choosing a blueprint stores
 * its kind, resref and name in Selected. Place then arms a one-shot targeting callback that sends
 * a dm-spawn request. Session must be set before _Ready runs, because _Ready subscribes to its
 * notifications.
 */
using System.Text.Json;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.HudParts;
using WelleDex.Net;
using Godot;
using GC = Godot.Control;

namespace WelleDex.Client.UI.DM;

/// <summary>DM creator palette: browse the blueprints of each kind, search them and place the picked one.</summary>
public partial class DmCreatorWindow : UiTheme.Window
{
	/// <summary>
	/// Create sets this and Interaction; _Ready needs Session already set.
	/// </summary>
	public ClientSession Session = null!;
	public Interaction Interaction = null!;
	private OptionButton _kind = null!;
	private LineEdit _search = null!;
	private Tree _tree = null!;
	private Label _status = null!;
	private Button _place = null!;

	/// <summary>The picked blueprint: kind, resref and name.</summary>
	public (string Kind, string Resref, string Name)? Selected { get; private set; }

	/// <summary>
	/// The array order is the order of the OptionButton items, so an item index maps straight back
	/// to an entry here.
	/// </summary>
	private static readonly (string Value, string Label)[] Kinds =
	[
		("creature", "Creatures"), ("item", "Items"), ("placeable", "Placeables"),
		("encounter", "Encounters"), ("waypoint", "Waypoints"), ("trigger", "Triggers"),
		("sound", "Sounds"), ("store", "Stores"),
	];

	public static DmCreatorWindow Create(ClientSession session, Interaction interaction)
	{
		// This is a 400-pixel-wide window placed 20 px in from the right edge (offsets −420 to
		// −20) and 70 px from the top.
		var win = Create<DmCreatorWindow>("Creator", new Vector2(400, 600));
		win.Session = session;
		win.Interaction = interaction;
		// Anchored to the right edge
		win.AnchorLeft = win.AnchorRight = 1;
		win.OffsetLeft = -420;
		win.OffsetRight = -20;
		win.OffsetTop = 70;
		return win;
	}

	public override void _Ready()
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);
		Body.AddChild(row);

		_kind = new OptionButton { FocusMode = GC.FocusModeEnum.None, CustomMinimumSize = new Vector2(130, 0) };
		foreach (var (_, label) in Kinds)
			_kind.AddItem(label);
		// Changing the kind reloads, either from the cache or with a request.
		_kind.ItemSelected += _ => Load();
		row.AddChild(_kind);

		_search = new LineEdit { PlaceholderText = "Search name or resref", SizeFlagsHorizontal = GC.SizeFlags.ExpandFill, ClearButtonEnabled = true };
		// Rebuild only reads the cache, so typing sends no requests.
		_search.TextChanged += _ => Rebuild();
		// Typing here isn't walking.
		_search.FocusEntered += () => ChatInputGuard(true);
		_search.FocusExited += () => ChatInputGuard(false);
		row.AddChild(_search);

		_tree = new Tree
		{
			SizeFlagsVertical = GC.SizeFlags.ExpandFill,
			HideRoot = true,
			SelectMode = Tree.SelectModeEnum.Single,
		};
		_tree.AddThemeStyleboxOverride("panel", UiTheme.Frame(UiTheme.Slot, margin: 4));
		_tree.AddThemeColorOverride("font_color", UiTheme.Text);
		_tree.AddThemeFontSizeOverride("font_size", 14);
		_tree.ItemSelected += OnSelected;
		// A double-click or Enter selects the blueprint and arms placement straight away.
		_tree.ItemActivated += () => { OnSelected(); Place(); };
		Body.AddChild(_tree);

		var foot = new HBoxContainer();
		foot.AddThemeConstantOverride("separation", 8);
		Body.AddChild(foot);
		_status = UiTheme.Label("", 13, UiTheme.Muted);
		_status.SizeFlagsHorizontal = GC.SizeFlags.ExpandFill;
		_status.ClipText = true;
		foot.AddChild(_status);
		// This stays disabled until OnSelected records a blueprint.
		_place = new Button { Text = "Place", Disabled = true, CustomMinimumSize = new Vector2(90, 0) };
		_place.Pressed += Place;
		foot.AddChild(_place);

		Session.NotifyReceived += OnNotify;
	}

	// ---------- data ----------

	/// <summary>Palette JSON per kind, cached for the dialog's life: reopening restores the last tree as-is
	/// and the last search re-filters it without another round trip.</summary>
	private readonly Dictionary<string, JsonElement> _palettes = new();

	/// <summary>
	/// Sets a static flag on ChatInput while the search box has focus.
	/// </summary>
	private static void ChatInputGuard(bool typing) => ChatInput.Typing = typing;

	public void Open(string kind = "creature")
	{
		Visible = true;
		// An unknown kind gives −1 and keeps the current selection; Load runs either way.
		var i = Array.FindIndex(Kinds, k => k.Value == kind);
		if (i >= 0 && _kind.Selected != i)
			_kind.Select(i);
		Load();
	}

	public void Search(string text)
	{
		_search.Text = text;
		Rebuild();
	}

	/// <summary>
	/// Selected is −1 when nothing is chosen; clamping it to 0 falls back to creatures.
	/// </summary>
	private string Kind => Kinds[Math.Max(0, _kind.Selected)].Value;

	private void Load()
	{
		if (_palettes.ContainsKey(Kind))
		{
			Rebuild();   // the last tree, as it was left
			return;
		}
		// Clearing here stops the previous kind's tree from showing while the reply is pending.
		_tree.Clear();
		_status.Text = "Loading palette...";
		// The reply comes back later through OnNotify.
		Session.Request("dm-palette", new { kind = Kind });
	}

	private void OnNotify(NotifyMessage m)
	{
		if (m.Kind != "dm-palette")
			return;
		var root = JsonDocument.Parse(m.Json).RootElement;
		// Clone keeps the tree usable apart from the parsed document. A reply is cached under its
		// own kind even if the user has switched kind since; a reply without a kind name is cached
		// under an empty key.
		_palettes[root.GetProperty("kind").GetString() ?? ""] = root.GetProperty("tree").Clone();
		// The tree is redrawn only if that kind is still the one shown.
		if (root.GetProperty("kind").GetString() == Kind)
			Rebuild();
	}

	/// <summary>Filter the current tree by the search text: categories collapse to nothing when all their
	/// children do.</summary>
	private void Rebuild()
	{
		_tree.Clear();
		if (!_palettes.TryGetValue(Kind, out var tree))
			return;
		// An empty query after trimming matches every blueprint.
		var q = _search.Text.Trim();
		// This hidden root holds the top-level nodes.
		var top = _tree.CreateItem();
		var count = 0;
		foreach (var node in tree.EnumerateArray())
			count += Add(top, node, q, 0);
		// For example, 1 shows "1 blueprint", 3 shows "3 blueprints" and 0 shows "Nothing
		// matches."
		_status.Text = count > 0 ? $"{count} blueprint{(count == 1 ? "" : "s")}" : "Nothing matches.";
	}

	/// <returns>Blueprint count under <paramref name="node"/> (after filtering).</returns>
	private int Add(TreeItem parent, JsonElement node, string q, int depth)
	{
		// Each node has a name in "n". A blueprint also has "r" and an optional "cr"; a category
		// has a "c" array of children.
		var name = node.GetProperty("n").GetString() ?? "";
		if (node.TryGetProperty("r", out var rr))
		{
			// A blueprint
			var resref = rr.GetString() ?? "";
			if (q.Length > 0 && !name.Contains(q, StringComparison.OrdinalIgnoreCase)
				&& !resref.Contains(q, StringComparison.OrdinalIgnoreCase))
				return 0;
			var item = _tree.CreateItem(parent);
			// A missing cr becomes −1, and then the label is the name alone. A cr of 2.5 shows
			// "(CR 2.5)", and 3 shows "(CR 3)" because the format drops trailing zeros.
			var cr = node.TryGetProperty("cr", out var crv) ? crv.GetSingle() : -1f;
			item.SetText(0, cr >= 0 ? $"{name}   (CR {cr:0.##})" : name);
			item.SetTooltipText(0, resref);
			// resref|name: the name rides along on the selection.
			item.SetMetadata(0, resref + "|" + name);
			return 1;
		}
		// A category, draws its children
		var cat = _tree.CreateItem(parent);
		cat.SetText(0, name);
		cat.SetCustomColor(0, UiTheme.Title);
		cat.SetSelectable(0, false);
		var n = 0;
		foreach (var child in node.GetProperty("c").EnumerateArray())
			n += Add(cat, child, q, depth + 1);
		// A category with no matching blueprints is detached and freed, so it takes no space in
		// the filtered tree.
		if (n == 0)
		{
			parent.RemoveChild(cat);
			cat.Free();
			return 0;
		}
		// Nested categories start collapsed unless a search is active
		cat.Collapsed = q.Length == 0 && depth > 0;
		return n;
	}

	private void OnSelected()
	{
		var item = _tree.GetSelected();
		// Only blueprints carry string metadata, so any other item is ignored.
		if (item is null || item.GetMetadata(0).VariantType != Variant.Type.String)
			return;
		// The split happens at the first bar only, so a name may contain bars. Metadata without a
		// bar uses the resref as the name.
		var meta = item.GetMetadata(0).AsString().Split('|', 2);
		// The kind is taken at selection time, so switching kinds later does not change what gets
		// placed.
		Selected = (Kind, meta[0], meta.Length > 1 ? meta[1] : meta[0]);
		_place.Disabled = false;
		_status.Text = Selected.Value.Name + " (" + meta[0] + ")";
	}

	/// <summary>Select the first blueprint in the open tree.</summary>
	public void SelectFirst()
	{
		var item = _tree.GetRoot();
		// Walks down the first children from the hidden root until it reaches an item with string
		// metadata, opening each category on the way. An empty tree ends with nothing selected.
		while (item != null && item.GetMetadata(0).VariantType != Variant.Type.String)
		{
			item.Collapsed = false;
			item = item.GetFirstChild();
		}
		if (item is null)
			return;
		item.Select(0);
		_tree.ScrollToItem(item);
		OnSelected();
	}

	public void Place()
	{
		if (Selected is not { } sel)
			return;
		_status.Text = "Click to place " + sel.Name + " (right-click cancels)";
		HudParts.Cursors.TargetCursor = HudParts.Cursors.BadTargetCursor = 47;
		// The callback clears itself first, so it fires only once. It keeps its own copy of sel,
		// so changing the selection afterwards does not affect this placement.
		Interaction.Targeting = (target, g) =>
		{
			Interaction.Targeting = null;
			_status.Text = sel.Name + " (" + sel.Resref + ")";
			// An item dropped on a clicked creature is sent with that creature's ObjectId as into;
			// otherwise a ground point spawns it there. If neither was hit, nothing is sent.
			if (sel.Kind == "item" && target?.Kind is ObjectKind.Creature or ObjectKind.Creature)
				// Items go to the clicked creature or player.
				Session.Request("dm-spawn", new { kind = sel.Kind, resref = sel.Resref, into = target.ObjectId });
			else if (g is { } ground)
				SpawnAt(ground);
		};
	}

	/// <summary>Spawn the current selection at a ground point.</summary>
	public void SpawnAt(System.Numerics.Vector3 g)
	{
		if (Selected is not { } sel)
			return;
		// The position is sent as an [X, Y, Z] array, and facing is always 0.
		Session.Request("dm-spawn", new { kind = sel.Kind, resref = sel.Resref, pos = new[] { g.X, g.Y, g.Z }, facing = 0f });
	}
}
