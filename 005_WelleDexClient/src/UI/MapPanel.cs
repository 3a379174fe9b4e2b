/*
 * Shows the current area's explored map in a window, with a pannable, zoomable MapView on the left
 * and a side column on the right holding the explored percentage, a legend, a clickable list of
 * notes and key hints. Mouse input on the view goes through OnMapInput, where pin placement gets
 * first claim before wheel zoom, clicks and drag panning are handled. Each frame, _Process eases
 * the zoom toward _targetZoom around an anchor point, and ClampView keeps the centre on the map.
 * ZoomBy, GlideTo and dragging share the zoom state, and each one kills the running glide or drops
 * the anchor so that only one of them moves the view at a time. Personal pins are added, edited
 * and deleted in a separate editor window, which is closed when the panel closes or hides and when
 * a new area loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.Map;

namespace WelleDex.Client.UI;

/// <summary>
/// The explored map.
/// </summary>
public partial class MapPanel : UiTheme.Window
{
	/// <summary>
	/// Must be set before the panel enters the tree, because _Ready builds the map from it and
	/// subscribes to its AreaLoaded event; Create sets it.
	/// </summary>
	public ClientSession Session = null!;

	/// <summary>
	/// Built in _Ready from Session; its Changed event refreshes the title, the explored readout
	/// and the notes list.
	/// </summary>
	private AreaMap _map = null!;
	private MapView _view = null!;
	private Label _explored = null!;
	/// <summary>
	/// Text of the cursor tip in the map's bottom-left corner, rewritten every visible frame by
	/// _Process.
	/// </summary>
	private Label _coords = null!;
	/// <summary>
	/// The section header's first child, whose text gets the count of visible notes appended.
	/// </summary>
	private Label _notesTitle = null!;
	private VBoxContainer _notes = null!;

	/// <summary>
	/// Upper zoom bound shared by ClampView, GlideTo and ZoomBy.
	/// </summary>
	private const float MaxZoom = 22f;

	/// <summary>
	/// Set on any left, right or middle press over the view and cleared on release; _dragMoved
	/// tells a click from a pan.
	/// </summary>
	private bool _dragging;
	private bool _dragMoved;
	/// <summary>Hovering a row highlights its pin; hovering the map then shouldn't fight it.</summary>
	private bool _notesHover;
	/// <summary>
	/// Recentring waits for _Process, because the view has no usable size in the same call that
	/// makes the panel visible.
	/// </summary>
	private bool _recentre;

	/// <summary>Zoom is smoothed so wheel notches glide into place.</summary>
	private float _targetZoom;
	/// <summary>A zoom in progress is anchored to the point under the cursor until it reaches
	/// its target; panning or gliding elsewhere drops the anchor.</summary>
	private Vector2? _zoomAnchor;
	/// <summary>
	/// The running centre/zoom tween, if any; every other kind of view motion kills it first.
	/// </summary>
	private Tween? _glide;

	/// <summary>
	/// While true, HandlePinInput takes every mouse event on the view.
	/// </summary>
	private bool _addingPin;
	private Button _addPin = null!;
	/// <summary>
	/// At most one editor is open; its Closed handler clears this field.
	/// </summary>
	private UiTheme.Window? _pinEditor;

	public static MapPanel Create(ClientSession session)
	{
		// The window is anchored at the centre of its parent, so the symmetric offsets set in
		// Toggle size it around the middle.
		var panel = Create<MapPanel>("Map", new Vector2(980, 640));
		panel.Session = session;
		panel.AnchorLeft = panel.AnchorRight = 0.5f;
		panel.AnchorTop = panel.AnchorBottom = 0.5f;
		return panel;
	}

	public override void _Ready()
	{
		// Every later use of _map depends on this line, so Toggle and _Process rely on _Ready
		// having run.
		_map = AreaMap.Of(Session);

		var split = Ui.HBox(16);
		split.SizeFlagsVertical = SizeFlags.ExpandFill;
		Body.AddChild(split);

		// --- The map itself.
		var mapFrame = new PanelContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			ClipContents = true
		};
		mapFrame.AddThemeStyleboxOverride("panel", Styles.Box(new Color("0b0c10"), 10, Palette.LineStrong));
		split.AddChild(mapFrame);

		var mapArea = new Control
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			ClipContents = true
		};
		mapFrame.AddChild(mapArea);

		// Fills mapArea with a one-pixel inset on each side.
		_view = new MapView
		{
			Session = Session,
			Map = _map,
			AnchorRight = 1, AnchorBottom = 1,
			OffsetLeft = 1, OffsetTop = 1, OffsetRight = -1, OffsetBottom = -1
		};
		_view.GuiInput += OnMapInput;
		// ClampView reads the view's current size, so a resize re-clamps it, but only while the
		// panel is shown.
		_view.Resized += () => { if (Visible) ClampView(); };
		mapArea.AddChild(_view);

		// The fog beyond the explored area melts into the page instead of ending at a hard edge.
		mapArea.AddChild(Vignette());

		// A quiet compass in the corner of the world.
		mapArea.AddChild(Compass());

		mapArea.AddChild(ZoomControls());

		// Ignores the mouse so that hovering the tip doesn't interrupt a drag or zoom over the
		// map; it grows upward from 12 px above the bottom-left corner.
		var cursorTip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		cursorTip.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0.04f, 0.045f, 0.06f, 0.78f), 6, Palette.Line, 1, 10, 5));
		_coords = Ui.Text("", Ui.TextStyle.Caption, Palette.TextSecondary);
		cursorTip.AddChild(_coords);
		cursorTip.AnchorTop = cursorTip.AnchorBottom = 1f;
		cursorTip.OffsetLeft = 12;
		cursorTip.OffsetBottom = -12;
		cursorTip.GrowVertical = GrowDirection.Begin;
		mapArea.AddChild(cursorTip);

		// --- The readout and legend.
		var side = Ui.VBox(12);
		side.CustomMinimumSize = new Vector2(236, 0);
		split.AddChild(side);

		_explored = Ui.Text("", Ui.TextStyle.Small);
		side.AddChild(_explored);

		side.AddChild(Ui.Section("Legend"));

		var legend = Ui.VBox(4);
		legend.AddChild(LegendRow("You", (c, at) => MapGlyphs.PlayerArrow(c, at, Vector2.Up, 0.95f)));
		legend.AddChild(LegendRow("Party member", (c, at) =>
		{
			c.DrawCircle(at, 6.5f, new Color(0, 0, 0, 0.55f));
			c.DrawCircle(at, 4.5f, Palette.Friendly);
		}));
		legend.AddChild(LegendRow("Map note", (c, at) => MapGlyphs.Pin(c, at + new Vector2(0, 9), 0.85f, false)));
		legend.AddChild(LegendRow("Camera view", (c, at) => MapGlyphs.ViewCone(c, at + new Vector2(-10, 0), Vector2.Right, 24f, 0.55f)));
		legend.AddChild(LegendRow("Unexplored", (c, at) =>
		{
			var rect = new Rect2(at - new Vector2(10, 7), new Vector2(20, 14));
			c.DrawRect(rect, new Color("14161c"));
			c.DrawRect(rect, Palette.LineStrong, false, 1);
		}));
		side.AddChild(legend);

		var notesHead = Ui.Section("Map notes");
		// The cast expects Ui.Section to put a Label first.
		_notesTitle = (Label)notesHead.GetChild(0);
		side.AddChild(notesHead);

		_addPin = new Button
		{
			Text = "Add map pin",
			TooltipText = "Choose a position on the map for a personal note.",
			FocusMode = FocusModeEnum.None
		};
		// The same button enters placement mode and cancels it.
		_addPin.Pressed += () => SetAddingPin(!_addingPin);
		side.AddChild(_addPin);

		var notesScroll = new ScrollContainer
		{
			SizeFlagsVertical = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
		};
		_notes = Ui.VBox(2);
		_notes.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		notesScroll.AddChild(_notes);
		side.AddChild(notesScroll);

		// Works anywhere on the map — the cursor is a precision instrument, not a click.
		var hints = Ui.VBox(6);
		hints.AddChild(Hint("Wheel", "Zoom"));
		hints.AddChild(Hint("Drag", "Pan"));
		hints.AddChild(Hint("Space", "Centre on you"));
		hints.AddChild(Hint("M", "Close"));
		side.AddChild(hints);

		_map.Changed += OnMapChanged;
		Session.AreaLoaded += OnMapAreaLoaded;
		// Hiding the panel ends placement and closes any open pin editor, so neither survives to
		// the next opening.
		VisibilityChanged += () => { if (!Visible) { SetAddingPin(false); CancelPinEdit(); } };
		// Unsubscribing here keeps the map and session events from calling into a panel that has
		// left the tree.
		TreeExiting += () => { _map.Changed -= OnMapChanged; Session.AreaLoaded -= OnMapAreaLoaded; CancelPinEdit(); };
	}

	public void Toggle()
	{
		// When opening on a 1280×720 viewport, the size is min(1120, 1184) = 1120 by min(760, 648)
		// = 648, and the offsets are ±560 and ±324 around the centre anchor.
		if (Visible) { Close(); return; }

		// A workstation window: nearly the whole working area, with the world rather than the
		// default panel height sizing it.
		var area = GetViewportRect().Size;
		var size = new Vector2(Mathf.Min(1120, area.X - 96), Mathf.Min(760, area.Y - 72));
		CustomMinimumSize = size;
		Size = size;
		OffsetLeft = -size.X / 2; OffsetRight = size.X / 2;
		OffsetTop = -size.Y / 2; OffsetBottom = size.Y / 2;
		Visible = true;

		// The map data is refreshed and the readout rebuilt on every opening, and the recentre
		// then happens on the first frame with a real size.
		_map.Refresh();
		OnMapChanged();
		_recentre = true;
	}

	private void OnMapChanged()
	{
		// _view is only set in _Ready, so a null _view means the layout does not exist.
		if (_view == null) return; // Changed can fire while the tree is tearing down.
		TitleLabel.Text = _map.Name.Length > 0 ? _map.Name : "Map";

		// The Max guard prevents division by zero on an empty map, and the integer division
		// truncates, so 37 explored of 200 tiles gives 3700 / 200 = 18%.
		int total = Mathf.Max(1, _map.Width * _map.Height);
		_explored.Text = _map.Width > 0
			? $"{_map.ExploredCount * 100 / total}% explored  ·  {_map.Width} × {_map.Height} tiles"
			: "No map for this area.";

		RebuildNotes();
	}

	private void Recentre()
	{
		// Bails out without a map or before layout has given the view a width.
		if (_map.Width <= 0 || _view.Size.X <= 0) return;
		float fit = _view.FitZoom();
		// Open well in: the point of the map is finding yourself on it.
		_view.Zoom = _targetZoom = Mathf.Max(fit, 3.2f);
		// The view centres on the player only when the zoom is more than 5% past fit. With a fit
		// of 4, the zoom stays 4 and the map is centred; with a fit of 2, the zoom becomes 3.2,
		// which is above 2.1, so the view centres on the player.
		_view.Center = _view.Zoom > fit * 1.05f ? _view.PlayerPosition : _map.Extent / 2;
		// Clears any pin highlight left over from an earlier hover.
		_view.HighlightPin = -1;
		ClampView();
	}

	/// <summary>The furthest out the view may go. This is not the fit-to-window zoom: a pannable
	/// map overhangs the window by at most a quarter of its size in either direction, so it can
	/// show considerably more than fits at once before you would have run out of map.</summary>
	private float MinZoom => Mathf.Min(_view.FitZoom(), 3.2f) * 0.85f;

	/// <summary>Keeps the view on the map: zooming in never leaves a strip of nothing on an edge.</summary>
	private void ClampView()
	{
		if (_map.Width <= 0) return;
		// The zoom is clamped first because half is derived from it.
		_view.Zoom = Mathf.Clamp(_view.Zoom, MinZoom, MaxZoom);
		// half is half the view's size in world units. For a view 800 px wide at zoom 4, half.X is
		// 100; on a map 1000 wide the centre is clamped to [50, 950], so at most 50 units (200 px,
		// a quarter of the view) lie beyond the edge.
		var half = _view.Size / 2 / _view.Zoom;
		var extent = _map.Extent;
		// On an axis where the whole map fits inside the view, the map is simply centred on that
		// axis.
		float x = extent.X < half.X * 2 ? extent.X / 2 : Mathf.Clamp(_view.Center.X, half.X * 0.5f, extent.X - half.X * 0.5f);
		float y = extent.Y < half.Y * 2 ? extent.Y / 2 : Mathf.Clamp(_view.Center.Y, half.Y * 0.5f, extent.Y - half.Y * 0.5f);
		_view.Center = new Vector2(x, y);
	}

	private void GlideTo(Vector2 center, float? zoom = null)
	{
		// Killing the old tween and dropping the zoom anchor stops _Process and a previous glide
		// from fighting this one.
		_glide?.Kill();
		_zoomAnchor = null;
		_glide = CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
		if (zoom is { } z)
		{
			// Recording the clamped target lets later wheel steps build on where the glide will
			// end, not on a mid-glide zoom.
			_targetZoom = Mathf.Clamp(z, MinZoom, MaxZoom);
			_glide.TweenMethod(Callable.From<float>(v => _view.Zoom = v), (double)_view.Zoom, (double)_targetZoom, 0.3);
		}
		// Centre and zoom run in parallel over 0.3 s, and every centre step is re-clamped, so a
		// target near the edge stops at the clamp limit.
		_glide.TweenMethod(Callable.From<Vector2>(c => { _view.Center = c; ClampView(); }), _view.Center, center, 0.3);
	}

	private void ZoomBy(float factor, Vector2? at = null)
	{
		_glide?.Kill();
		// Steps compound on the pending target rather than the current zoom, so quick notches add
		// up even mid-ease. For example, two wheel-ups from 4 give 4.8 and then 5.76.
		_targetZoom = Mathf.Clamp((_targetZoom > 0 ? _targetZoom : _view.Zoom) * factor, MinZoom, MaxZoom);
		// Without a cursor position, keyboard and button zooms anchor on the view's centre.
		_zoomAnchor = at ?? _view.Size / 2;
	}

	public override void _Process(double delta)
	{
		if (!Visible || _view == null) return;
		// The 64 px threshold waits until layout has given the view a real width before Recentre
		// uses FitZoom.
		if (_recentre && _view.Size.X > 64 && _map.Width > 0) { _recentre = false; Recentre(); }

		// A zoom glides in and stays pinned to the point you aimed at.
		if (_zoomAnchor is { } anchor && Mathf.Abs(_view.Zoom - _targetZoom) > 0.001f)
		{
			// The world point under the anchor is sampled before and after the zoom step, and the
			// centre shifts by the difference so that the point stays under the cursor.
			var before = _view.ScreenToWorld(anchor);
			// The step covers delta*14 of the remaining gap, capped at all of it; at 60 fps that
			// is about 23% per frame.
			_view.Zoom = Mathf.Lerp(_view.Zoom, _targetZoom, Mathf.Clamp((float)delta * 14f, 0f, 1f));
			// Once within 0.002 of the target, the zoom snaps to it and the anchor is released,
			// ending the ease.
			if (Mathf.Abs(_view.Zoom - _targetZoom) < 0.002f)
			{
				_view.Zoom = _targetZoom;
				_zoomAnchor = null;
			}
			var after = _view.ScreenToWorld(anchor);
			_view.Center += before - after;
			ClampView();
		}

		var mouse = _view.GetLocalMousePosition();
		bool over = new Rect2(Vector2.Zero, _view.Size).HasPoint(mouse);
		if (over && _map.Width > 0)
		{
			var world = _view.ScreenToWorld(mouse);
			// Tiles are taken as 10 world units, so the point (125, 38) reads as Tile 12, 3.
			_coords.Text = world.X >= 0 && world.Y >= 0 && world.X < _map.Extent.X && world.Y < _map.Extent.Y
				? $"Tile {(int)(world.X / 10f)}, {(int)(world.Y / 10f)}   ·   {world.X:0}, {world.Y:0} m"
				: "Outside the area";
		}
		else
		{
			// Away from the map, the tip shows the controlled entity's position, or nothing if
			// there is none.
			_coords.Text = Session.Controlled is { } p ? $"You are at {p.Position.X:0}, {p.Position.Y:0} m" : "";
		}

		// A notes row being hovered owns the highlight; otherwise the pin under the cursor is
		// highlighted.
		if (!_notesHover) _view.HighlightPin = over ? _view.PinAt(mouse) : -1;
	}

	private void OnMapInput(InputEvent e)
	{
		// Placement mode claims mouse events before any zoom, pan or pin click can act on them.
		if (HandlePinInput(e))
		{
			AcceptEvent();
			return;
		}

		switch (e)
		{
			// Wheel zooms, smoothly, around the cursor.
			case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wu:
				// A wheel-up and a wheel-down cancel out (1.2 × 1/1.2), except where clamping
				// intervenes.
				ZoomBy(1.2f, wu.Position);
				AcceptEvent();
				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wd:
				ZoomBy(1f / 1.2f, wd.Position);
				AcceptEvent();
				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle } lm:
				// A double-click glides to the clicked point and zooms in 1.6×.
				if (lm.DoubleClick)
					GlideTo(_view.ScreenToWorld(lm.Position), _view.Zoom * 1.6f);
				else if (lm.Pressed) { _dragging = true; _dragMoved = false; }
				else
				{
					// A left press that never moved is a click: a personal note opens its editor, any other note is glided to.
					if (_dragging && !_dragMoved && lm.ButtonIndex == MouseButton.Left)
					{
						// Only a left release after a press with no movement reaches here.
						int note = _view.PinAt(lm.Position);
						if (note >= 0)
						{
							if (_map.Pins[note].Personal) EditPin(_map.Pins[note]);
							else GlideTo(_map.Pins[note].Position);
						}
					}
					// Every release ends the drag, whichever button it was.
					_dragging = false;
				}
				AcceptEvent();
				break;

			case InputEventMouseMotion mm when _dragging:
				_glide?.Kill();
				_zoomAnchor = null;
				// Panning from mid-glide should feel attached, not snap back to where it was scaled.
				_targetZoom = _view.Zoom;
				// A squared length over 1 means more than one pixel of movement.
				_dragMoved |= mm.Relative.LengthSquared() > 1; // A tremor is not a drag.
				// Grab the map, not the camera: content moves the way the cursor does at any angle.
				_view.Center -= new Vector2(mm.Relative.X, -mm.Relative.Y).Rotated(-_view.Angle) / _view.Zoom;
				ClampView();
				AcceptEvent();
				break;
		}

		// Refreshed after every event: a drag hand while dragging, a pointing hand over a pin,
		// otherwise an arrow. Placement's cross cursor is kept because HandlePinInput returns
		// before this line.
		_view.MouseDefaultCursorShape = _dragging ? CursorShape.Drag
			: _view.PinAt(_view.GetLocalMousePosition()) >= 0 ? CursorShape.PointingHand
			: CursorShape.Arrow;
	}

	public override void _UnhandledKeyInput(InputEvent e)
	{
		// Keys are ignored while hidden or while a text field has focus, so typing a space in the
		// pin editor doesn't recentre the map.
		if (!Visible || GetViewport().GuiGetFocusOwner() is TextEdit or LineEdit) return;
		// Echo events are dropped, so holding a key zooms only once per press.
		if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
		// Physical keycodes keep these bindings in the same place on any keyboard layout.
		if (k.PhysicalKeycode == Key.Space) { CentreOnPlayer(); GetViewport().SetInputAsHandled(); return; }
		if (k.PhysicalKeycode is Key.Equal or Key.KpAdd) { ZoomBy(1.25f); GetViewport().SetInputAsHandled(); return; }
		if (k.PhysicalKeycode is Key.Minus or Key.KpSubtract) { ZoomBy(1f / 1.25f); GetViewport().SetInputAsHandled(); }
	}

	/// <summary>
	/// Zooms in to at least 6 but never zooms out.
	/// </summary>
	private void CentreOnPlayer() => GlideTo(_view.PlayerPosition, Mathf.Max(_view.Zoom, 6f));

	private void RebuildNotes()
	{
		// QueueFree is deferred, so the old rows stay in the tree until the end of the frame.
		foreach (var child in _notes.GetChildren()) child.QueueFree();

		int shown = 0;
		for (int i = 0; i < _map.Pins.Count; i++)
		{
			var pin = _map.Pins[i];
			// Pins in fog are neither listed nor counted in shown.
			if (!_map.IsExplored(pin.Position)) continue; // Fog hides its own notes.
			shown++;
			// A per-iteration copy for the hover closures; the loop variable itself would be
			// shared.
			int index = i;

			var row = new Button
			{
				Text = pin.Note.Length > 0 ? pin.Note : "Unnamed note",
				ThemeTypeVariation = "MenuRow",
				Alignment = HorizontalAlignment.Left,
				FocusMode = FocusModeEnum.None,
				ClipText = true,
				TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
				TooltipText = pin.Note,
				SizeFlagsHorizontal = SizeFlags.ExpandFill
			};
			row.AddThemeFontOverride("font", Fonts.UiMedium);
			row.AddThemeFontSizeOverride("font_size", 14);
			// The pin belongs on this row, at its own indent, rather than floating in the list.
			foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed" })
			{
				// The theme's stylebox is duplicated before it is changed, so that other buttons
				// using it keep their margins; the cast requires it to be a StyleBoxFlat.
				var flat = (StyleBoxFlat)row.GetThemeStylebox(state).Duplicate();
				flat.ContentMarginLeft = 30;
				flat.ContentMarginRight = 8;
				flat.ContentMarginTop = flat.ContentMarginBottom = 6;
				row.AddThemeStyleboxOverride(state, flat);
			}
			// The glyph sits at x = 15, inside the 30 px left margin set above, and switches to
			// its hovered look with the row.
			row.Draw += () => MapGlyphs.Pin(row, new Vector2(15, row.Size.Y / 2f + 7), 0.7f, row.IsHovered());
			// _notesHover stops _Process from overwriting this highlight with the pin under the
			// mouse.
			row.MouseEntered += () => { _notesHover = true; _view.HighlightPin = index; row.QueueRedraw(); };
			row.MouseExited += () => { _notesHover = false; _view.HighlightPin = -1; row.QueueRedraw(); };
			// Glides to the pin and zooms in to at least 7.
			row.Pressed += () => GlideTo(pin.Position, Mathf.Max(_view.Zoom, 7f));

			// Only personal pins get an Edit button; other rows just glide.
			if (pin.Personal)
			{
				var line = Ui.HBox(4);
				line.AddChild(row);
				var edit = new Button
				{
					Text = "Edit",
					TooltipText = "Edit or delete this personal map pin.",
					ThemeTypeVariation = "GhostButton",
					FocusMode = FocusModeEnum.None
				};
				edit.Pressed += () => EditPin(pin);
				line.AddChild(edit);
				_notes.AddChild(line);
			}
			else
			{
				_notes.AddChild(row);
			}
		}

		_notesTitle.Text = shown > 0 ? $"MAP NOTES  ·  {shown}" : "MAP NOTES";
		// The empty message tells apart an area whose notes are all still in fog from an area with
		// no notes at all.
		if (shown == 0)
		{
			var none = Ui.Text(_map.Pins.Count > 0 ? "Explore further to find this area's notes." : "No notes in this area.",
				Ui.TextStyle.Small, Palette.TextMuted);
			none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_notes.AddChild(none);
		}
	}

	private Control ZoomControls()
	{
		// Stop keeps clicks on the buttons from reaching the view underneath as drags.
		var box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
		box.AddThemeStyleboxOverride("panel",
			Styles.Box(new Color(0.04f, 0.045f, 0.06f, 0.82f), 10, Palette.LineStrong, 1, 3, 3));
		var column = Ui.VBox(2);
		box.AddChild(column);

		// Button steps are 1.4×, coarser than the wheel's 1.2× and the keys' 1.25×.
		column.AddChild(MapGlyphs.Button(MapGlyphs.Kind.Plus, "Zoom in (+)", () => ZoomBy(1.4f)));
		column.AddChild(MapGlyphs.Button(MapGlyphs.Kind.Minus, "Zoom out (−)", () => ZoomBy(1f / 1.4f)));
		column.AddChild(new Divider { Fade = Divider.FadeMode.None, Color = Palette.Line, CustomMinimumSize = new Vector2(0, 1) });
		column.AddChild(MapGlyphs.Button(MapGlyphs.Kind.Locate, "Centre on you (Space)", CentreOnPlayer));
		column.AddChild(MapGlyphs.Button(MapGlyphs.Kind.Fit, "Show the whole area", () => GlideTo(_map.Extent / 2, _view.FitZoom())));

		// Anchored to the bottom-right corner with 12 px of margin, and growing up and left so
		// that its size doesn't push it off the map.
		box.AnchorLeft = box.AnchorRight = 1f;
		box.AnchorTop = box.AnchorBottom = 1f;
		box.OffsetRight = -12;
		box.OffsetBottom = -12;
		box.GrowHorizontal = GrowDirection.Begin;
		box.GrowVertical = GrowDirection.Begin;
		return box;
	}

	private static Control Compass()
	{
		// Fixed at the top-left and ignoring the mouse so that it never blocks panning.
		var c = new Control { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(12, 12), Size = new Vector2(56, 60) };
		c.Draw += () => MapGlyphs.Compass(c, new Vector2(28, 32), MaxZoom, 0f);
		return c;
	}

	/// <summary>A wash at the rim of the map so the unexplored surround dissolves rather than
	/// stopping at a hard edge.</summary>
	private static Control Vignette()
	{
		var v = new Control { MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
		v.Draw += () =>
		{
			var size = v.Size;
			// Each edge gets a 40 px strip fading from 0.45 alpha at the rim to clear inward; at
			// the corners two strips overlap and stack darker.
			const float depth = 40f;
			var solid = new Color(0, 0, 0, 0.45f);
			var clear = new Color(0, 0, 0, 0);

			v.DrawPolygon(new[] { new Vector2(0, 0), new Vector2(size.X, 0), new Vector2(size.X, depth), new Vector2(0, depth) },
				new[] { solid, solid, clear, clear });
			v.DrawPolygon(new[] { new Vector2(0, size.Y - depth), new Vector2(size.X, size.Y - depth), new Vector2(size.X, size.Y), new Vector2(0, size.Y) },
				new[] { clear, clear, solid, solid });
			v.DrawPolygon(new[] { new Vector2(0, 0), new Vector2(depth, 0), new Vector2(depth, size.Y), new Vector2(0, size.Y) },
				new[] { solid, clear, clear, solid });
			v.DrawPolygon(new[] { new Vector2(size.X - depth, 0), new Vector2(size.X, 0), new Vector2(size.X, size.Y), new Vector2(size.X - depth, size.Y) },
				new[] { clear, solid, solid, clear });
		};
		// The strips are computed from Size, so they must be redrawn when it changes.
		v.Resized += v.QueueRedraw;
		return v;
	}

	private static Control LegendRow(string text, System.Action<CanvasItem, Vector2> glyph)
	{
		var row = Ui.HBox(12);
		var swatch = new Control { CustomMinimumSize = new Vector2(28, 26), MouseFilter = MouseFilterEnum.Ignore };
		// The drawing delegate gets the swatch as its canvas and the swatch's centre as its point,
		// so each glyph is placed relative to the centre.
		swatch.Draw += () => glyph(swatch, swatch.Size / 2);
		row.AddChild(swatch);
		var label = Ui.Text(text, Ui.TextStyle.Small);
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(label);
		return row;
	}

	/// <summary>A key as a keycap, beside what it does — not two adjacent words in the same
	/// weight, which is hard to tell apart at a glance.</summary>
	private static Control Hint(string key, string action)
	{
		var row = Ui.HBox(8);
		var cap = KeyCap.Create(key);
		// A fixed keycap width lines up the action labels in one column.
		cap.CustomMinimumSize = new Vector2(52, 0);
		row.AddChild(cap);
		var meaning = Ui.Text(action, Ui.TextStyle.Caption, Palette.TextSecondary);
		meaning.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(meaning);
		return row;
	}

	public async Task CapturePins(string dir, Func<string, string, Task> shot, Func<double, Task> wait, System.Action quit)
	{
		// Counts passed checks for the final report.
		int checks = 0;

		// Runs the pin workflow end to end with scripted input, taking screenshots into dir. A
		// failed Check throws; the exception is logged with PushError, and quit runs in finally
		// whether the run passed or failed.
		try
		{
			Directory.CreateDirectory(dir);
			// The awaited delays give frames for deferred work, such as layout, editor teardown
			// and map updates, to happen before the next assertion.
			await wait(2);
			if (!Visible)
				Toggle();
			await wait(0.6);
			int before = _map.Pins.Count;
			// Emitting Pressed goes through the same handler as a real click.
			_addPin.EmitSignal(BaseButton.SignalName.Pressed);
			Check(_addingPin && _view.MouseDefaultCursorShape == CursorShape.Cross,
				"placement-cursor");
			// A left release, not a press, because HandlePinInput places pins on release.
			OnMapInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
				Position = _view.Size / 2 });
			Check(!_addingPin && _pinEditor?.Visible == true, "point-opens-editor");
			PinEditorText().Text = "Personal map note";
			await wait(0.3);
			await shot(dir, "01_editor");
			PinEditorButton("Save");
			await wait(0.5);
			// Single throws when there is no match or more than one, which also fails the run
			// through the catch.
			var local = _map.Pins.Single(p => p.Personal && p.Note == "Personal map note");
			Check(_map.Pins.Count == before + 1, "add-acknowledged");
			await shot(dir, "02_saved");
			EditPin(local);
			PinEditorText().Text = "Edited personal note";
			PinEditorButton("Save");
			await wait(0.5);
			local = _map.Pins.Single(p => p.Id == local.Id);
			Check(local.Note == "Edited personal note", "edit-acknowledged");
			EditPin(local);
			PinEditorText().Text = "Discard this change";
			PinEditorButton("Cancel");
			await wait(0.3);
			Check(_map.Pins.Single(p => p.Id == local.Id).Note == "Edited personal note",
				"cancel-keeps-note");
			EditPin(local);
			await wait(0.3);
			await shot(dir, "03_edit_delete");
			PinEditorButton("Delete");
			await wait(0.5);
			Check(_map.Pins.Count == before, "delete-acknowledged");
			_addPin.EmitSignal(BaseButton.SignalName.Pressed);
			// A right press cancels placement without needing a position.
			OnMapInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
			Check(!_addingPin, "right-click-cancels-placement");
			// Opens a fresh editor only to show that Close tears it down.
			ShowPinEditor(_map.Extent / 2, null);
			Close();
			Check(_pinEditor == null && !_addingPin, "close-cleans-editor");
			Toggle();
			await wait(0.3);
			await shot(dir, "04_complete");
			GD.Print($"[modern-map-flow] COMPLETE {checks} checks");
			GD.Print("VISUAL|done|1");
		}
		catch (Exception e)
		{
			GD.PushError(e.ToString());
		}
		finally
		{
			quit();
		}

		void Check(bool pass, string label)
		{
			// The first failure aborts the rest of the run.
			if (!pass)
				throw new InvalidOperationException($"[modern-map-flow] FAIL {label}");
			checks++;
			GD.Print($"[modern-map-flow] PASS {label}");
		}

		TextEdit PinEditorText()
			=> _pinEditor!.Body.GetChildren(false).OfType<TextEdit>().Single();

		void PinEditorButton(string label)
			=> _pinEditor!.FindChildren("*", "Button", true, false).OfType<Button>()
				.Single(b => b.Text == label).EmitSignal(BaseButton.SignalName.Pressed);
	}

	/// <summary>Enters or leaves pin placement mode. This is UI state only.</summary>
	private void SetAddingPin(bool active)
	{
		// Entering placement closes any open editor, so the editor and placement are never both
		// active.
		if (active)
			CancelPinEdit();
		_addingPin = active;
		// A press that was already under way must not continue as a pan once the mode changes.
		_dragging = false;
		_addPin.Text = active ? "Cancel pin placement" : "Add map pin";
		_view.MouseDefaultCursorShape = active ? CursorShape.Cross : CursorShape.Arrow;
	}

	private bool HandlePinInput(InputEvent e)
	{
		// Outside placement mode, every event falls through to OnMapInput's normal handling.
		if (!_addingPin)
			return false;

		if (_addingPin && e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
		{
			SetAddingPin(false);
		}
		else if (_addingPin && e is InputEventMouseButton
				{
					ButtonIndex: MouseButton.Left, Pressed: false
				} placement)
		{
			// A release outside the map keeps placement mode active, so the user can try again.
			var world = _view.ScreenToWorld(placement.Position);
			if (world.X >= 0 && world.Y >= 0 && world.X < _map.Extent.X && world.Y < _map.Extent.Y)
			{
				SetAddingPin(false);
				ShowPinEditor(world, null);
			}
		}

		// Every mouse button and motion event is swallowed while placing, which blocks zoom, pan
		// and pin clicks; keyboard events still pass.
		return e is InputEventMouseButton or InputEventMouseMotion;
	}

	private void EditPin(MapPin pin) => ShowPinEditor(pin.Position, pin);

	private void ShowPinEditor(Vector2 at, MapPin? pin)
	{
		// Any previous editor is closed first, keeping the rule of one editor at a time.
		CancelPinEdit();
		// The area is captured at opening, so that later actions can detect a change of area.
		var area = _map.AreaId;
		var editor = Create<UiTheme.Window>("Edit Pin Text", new Vector2(440, 280));
		_pinEditor = editor;
		var text = new TextEdit
		{
			Text = pin?.Note ?? "",
			WrapMode = TextEdit.LineWrappingMode.Boundary,
			CustomMinimumSize = new Vector2(0, 128),
			SizeFlagsVertical = SizeFlags.ExpandFill,
			TooltipText = "Text shown when you hover over this map pin."
		};
		editor.Body.AddChild(text);
		var buttons = Ui.HBox(8);
		editor.Body.AddChild(buttons);
		Button Add(string label, string hint, System.Action action, bool primary = false)
		{
			var button = new Button
			{
				Text = label,
				TooltipText = hint,
				ThemeTypeVariation = primary ? "PrimaryButton" : "Button"
			};
			button.Pressed += action;
			buttons.AddChild(button);
			return button;
		}
		// Save and Delete act only while the panel is visible and still showing the same area, so
		// a stale editor cannot write into another area's pins.
		bool IsCurrent() => Visible && _map.AreaId == area;
		var save = Add("Save", "Save this personal map pin.", () =>
		{
			// Notes over 4096 characters are rejected here as well as by the disabled button.
			if (!IsCurrent() || text.Text.Length > 4096)
				return;
			if (pin is { } existing)
				_map.EditPin(area, existing.Id, text.Text);
			else
				_map.AddPin(area, at, text.Text);
			editor.Close();
		}, true);
		text.TextChanged += () =>
		{
			save.Disabled = text.Text.Length > 4096;
			save.TooltipText = save.Disabled
				? "Shorten this note to 4096 characters or fewer."
				: "Save this personal map pin.";
		};
		Add("Cancel", "Discard changes.", editor.Close);
		if (pin is { } removable)
			Add("Delete", "Delete this personal map pin.", () =>
			{
				if (IsCurrent())
					_map.RemovePin(area, removable.Id);
				editor.Close();
			});
		// Clears the field only if it still points at this editor, since a newer one may already
		// have replaced it.
		editor.Closed += () =>
		{
			if (ReferenceEquals(_pinEditor, editor))
				_pinEditor = null;
			editor.QueueFree();
		};
		// Added as a sibling of the panel, then centred in the viewport using the size Create gave
		// it.
		GetParent().AddChild(editor);
		editor.Position = (GetViewportRect().Size - editor.Size) / 2;
		editor.Visible = true;
		text.GrabFocus();
	}

	/// <summary>Removes a placement editor whose map is no longer on screen.</summary>
	private void CancelPinEdit()
	{
		// IsInstanceValid skips an editor that has already been freed; the field is cleared either
		// way.
		if (GodotObject.IsInstanceValid(_pinEditor)) _pinEditor!.Close();
		_pinEditor = null;
	}

	private void OnMapAreaLoaded()
	{
		// A new area gets recentred on the next frame, and placement and editing from the old area
		// end.
		_recentre = true;
		SetAddingPin(false);
		CancelPinEdit();
	}

	public override void Close()
	{
		// Placement and any editor are ended before the base close runs.
		SetAddingPin(false);
		CancelPinEdit();
		base.Close();
	}
}
