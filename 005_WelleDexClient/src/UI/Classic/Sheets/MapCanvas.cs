/*
 * Draws an area map's explored tiles, its pins and an arrow for the controlled object, converting
 * between world coordinates (10 units per tile, Y up) and local pixels. The view either shows the
 * whole area or follows the controlled object, clamped so it does not run past the map edges.
 * Mouse motion records the pointer for pin hover text, and a left press reports the clicked world
 * point through PointClicked. ClassicMapFlowCapture drives the classic UI through panel reflow,
 * map sizing, zoom and pin add, edit, cancel and delete, saving screenshots as it goes. It stops
 * at the first failed check and always calls quit.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Map;

namespace WelleDex.Client.UI.Classic.Sheets;

public partial class MapCanvas : Control, IClassicHover
{
	/// <summary>
	/// These must be assigned before the control enters the tree, because _Ready subscribes to
	/// Map.Changed and drawing reads all three.
	/// </summary>
	public ClassicAssets Assets = null!;
	public AreaMap Map = null!;
	public Gameplay.ClientSession Session = null!;
	public bool FitToView = false;
	/// <summary>
	/// Invoked on every draw with the note under the mouse, or an empty string when no pin is
	/// hovered.
	/// </summary>
	public Action<string>? PinHovered;
	// Click in world coordinates (classic delta): Y up-positive, tile height 10.
	public Action<Vector2>? PointClicked;

	const float TilePixels = 16f;
	private float _zoom = 1f;
	/// <summary>
	/// Setting the zoom queues a redraw so the new scale shows at once.
	/// </summary>
	public float Zoom { get => _zoom; set { _zoom = value; QueueRedraw(); } }
	/// <summary>
	/// Last pointer position in local pixels, cleared on mouse exit; HoverLines reads it.
	/// </summary>
	Vector2? _pointer;

	public MapCanvas()
	{
		ClipContents = true;
		MouseFilter = MouseFilterEnum.Pass;
	}

	public override void _Ready() => Map.Changed += QueueRedraw;

	public override void _ExitTree() => Map.Changed -= QueueRedraw;

	public override void _Process(double delta)
	{
		// Redraws every visible frame, because the controlled object's position and rotation and
		// the hovered pin change without Map.Changed firing.
		if (IsVisibleInTree()) QueueRedraw();
	}

	/// <summary>
	/// Pixels per tile. With FitToView, a 200x150 control and a 20x10 map give floor(min(10, 15)) =
	/// 10; otherwise it is 16 times the zoom, so zoom 2 gives 32.
	/// </summary>
	float Scale => FitToView && Map.Width > 0
		? MathF.Floor(Math.Min(Size.X / Map.Width, Size.Y / Map.Height))
		: TilePixels * _zoom;

	/// <summary>
	/// Defaults to the area's midpoint. While following, the visible half-size in world units is
	/// Size*10/Scale/2, e.g. 320x240 at scale 16 gives 100x75. The controlled position is clamped
	/// only on an axis where that half-size is smaller than the map's half extent.
	/// </summary>
	Vector2 Centre
	{
		get
		{
			var area = Map.Extent / 2f;
			if (!FitToView && Session.Controlled is { } self)
			{
				var half = Size * (10f / Math.Max(0.001f, Scale)) / 2f;
				if (half.X < area.X)
					area.X = Math.Clamp(self.Position.X, half.X, Map.Extent.X - half.X);
				if (half.Y < area.Y)
					area.Y = Math.Clamp(self.Position.Y, half.Y, Map.Extent.Y - half.Y);
			}
			return area;
		}
	}

	/// <summary>
	/// Scale/10 is pixels per world unit and Y is negated. At scale 16, a point 50 units right of
	/// and 20 units above the centre lands 80 px right and 32 px up from the control's middle.
	/// </summary>
	public Vector2 WorldToScreen(Vector2 world)
	{
		var centre = Centre;
		float scale = Scale / 10f;
		var delta = new Vector2(world.X - centre.X, -(world.Y - centre.Y));
		return (Size / 2f + delta * scale).Round();
	}

	public Vector2 ScreenToWorld(Vector2 screen)
	{
		// Inverse of WorldToScreen without rounding; the 0.001 floor keeps a zero scale from
		// dividing by zero.
		float scale = 10f / Math.Max(0.001f, Scale);
		var delta = (screen - Size / 2f) * scale;
		return Centre + new Vector2(delta.X, -delta.Y);
	}

	/// <summary>
	/// Returns the first explored pin within 8 px, so the order of Map.Pins decides between
	/// overlapping pins; unexplored pins cannot be hit.
	/// </summary>
	public MapPin? PinAt(Vector2 screen)
	{
		foreach (var pin in Map.Pins)
		{
			if (!Map.IsExplored(pin.Position)) continue;
			var at = WorldToScreen(pin.Position);
			if (at.DistanceTo(screen) < 8) return pin;
		}
		return null;
	}

	public string[]? HoverLines()
	{
		if (_pointer is not { } screen || PinAt(screen) is not { } pin) return null;
		return [pin.Note];
	}

	public bool HoverInstant => true;

	public override void _Notification(int what)
	{
		if (what == NotificationMouseExit) _pointer = null;
	}

	public override void _GuiInput(InputEvent e)
	{
		// Motion only updates the pointer and falls through; only a left-button press is reported
		// and consumed.
		if (e is InputEventMouseMotion motion) _pointer = motion.Position;
		if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mouse) return;
		PointClicked?.Invoke(ScreenToWorld(mouse.Position));
		AcceptEvent();
	}

	public override void _Draw()
	{
		// Nothing is drawn, pins included, until the tile texture exists and the map has a width.
		if (Map.Tiles is not { } tiles || Map.Width <= 0) return;
		float scale = Scale;
		int textureTile = Map.PixelsPerTile;
		for (int y = 0; y < Map.Height; y++)
			for (int x = 0; x < Map.Width; x++)
			{
				if (!Map.IsExplored(x, y)) continue;
				// World-origin lies at the image's top-left, so a tile's corner
				// in world space is the lower/right edge of its square.
				var at = WorldToScreen(new Vector2(x, y + 1) * 10f);
				var rect = new Rect2(at, new Vector2(scale, scale));
				// Tiles wholly outside the control are skipped.
				if (!rect.Intersects(new Rect2(Vector2.Zero, Size))) continue;
				// Source rows are counted from the image's top, so world row y reads image row
				// Height-1-y: with Height 8, y 0 reads row 7.
				DrawTextureRectRegion(tiles,
					rect,
					new Rect2(x * textureTile, (Map.Height - 1 - y) * textureTile,
						textureTile, textureTile));
			}
		// Without the pin model, a small circle marks each pin instead.
		var pin = Assets.Model("ctl_map_pin");
		string note = "";
		var mouse = GetLocalMousePosition();
		foreach (var mapPin in Map.Pins)
		{
			if (!Map.IsExplored(mapPin.Position)) continue;
			var at = WorldToScreen(mapPin.Position);
			if (pin != null)
				GuiDraw.Model(this, Assets, pin.Rest, at, Colors.White);
			else
				DrawCircle(at, 3f, GuiDraw.Selected);
			// The loop keeps overwriting, so the last pin under the mouse wins, unlike PinAt,
			// which returns the first.
			if (at.DistanceTo(mouse) < 8f) note = mapPin.Note;
		}
		PinHovered?.Invoke(note);
		if (Session.Controlled is { } self
			&& Assets.Texture("gui_map_arrow") is { } arrow)
		{
			var at = WorldToScreen(new Vector2(self.Position.X, self.Position.Y));
			float turn = self.Rotation.Z + MathF.PI / 2f;
			// This works out to -Rotation.Z, turning the object's rotation into screen rotation
			// with Y pointing down.
			float display = MathF.PI / 2f - turn;
			DrawSetTransform(at, display);
			DrawTextureRect(arrow, new Rect2(-7, -7, 14, 14), false);
			// Resets the transform so later drawing is not rotated.
			DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
		}
	}
}

public static class ClassicMapFlowCapture
{
	/// <summary>
	/// shot saves a screenshot named by its second argument in dir, wait pauses for the given
	/// seconds, and quit runs in finally whether checks pass or not.
	/// </summary>
	public static async System.Threading.Tasks.Task Run(string dir, Func<string, string, System.Threading.Tasks.Task> shot,
		Func<double, System.Threading.Tasks.Task> wait, Action quit)
	{
		System.IO.Directory.CreateDirectory(dir);
		int checks = 0;
		try
		{
			await wait(2.0);
			var ctx = ClassicGame.Current ?? throw new InvalidOperationException("Run with --ui classic");
			var inventory = ClassicInventory.Current.Inventory;
			var character = ClassicSheets.Character;
			var journal = ClassicSheets.Journal;
			foreach (var window in ClassicWindow.OpenWindows.ToArray()) window.Close();
			inventory.Open(); await wait(.4);
			character.Open(); await wait(.4);
			journal.Open(); await wait(.4);
			var view = ctx.Hud.GetViewport().GetVisibleRect();
			float right = view.Size.X - 80 - 360;
			// Expected layout: inventory at the left, character at the right column, journal
			// halfway between.
			Check(inventory.Position.X == 0 && character.Position.X == right
				&& journal.Position.X == right / 2, "left-right-middle", ref checks);
			await shot(dir, "01_three_panels");
			character.Close();
			Check(journal.Position.X == right && inventory.Position.X == 0,
				"middle-promotes-right", ref checks);
			character.Open(); inventory.Close();
			Check(character.Position.X == 0 && journal.Position.X == right,
				"middle-promotes-left", ref checks);
			await shot(dir, "02_reflow");
			character.Close(); journal.Close();
			var mini = ClassicSheets.MiniMap;
			var map = AreaMap.Of(ctx.Session);
			ctx.Input.ToggleMap?.Invoke(); await wait(.8);
			Check(mini.IsOpen, "M-route-opens", ref checks);
			var canvas = mini.Panel.GetNode<MapCanvas>("MapCanvas");
			void ClickWorld(Vector2 world) => canvas._GuiInput(new InputEventMouseButton
			{
				ButtonIndex = MouseButton.Left,
				Pressed = true,
				Position = canvas.WorldToScreen(world),
			});
			// One 16 px tile per cell plus 10 wide (at least 74) and plus 30 tall; a 4x3 map gives
			// 74x78.
			var expected = new Vector2(Math.Max(74, map.Width * 16 + 10), map.Height * 16 + 30);
			Check(mini.Panel.Size == expected, "dimension-derived-default", ref checks);
			// Compare against the actual aligned control size, not the target
			// available on a later frame after Godot applies the lower minimum.
			var expectedCentre = map.Extent / 2;
			var screenCenter = canvas.WorldToScreen(expectedCentre);
			var visibleCenter = canvas.Size / 2;
			// With the whole area shown, its midpoint must map to the canvas middle.
			Check(screenCenter == visibleCenter.Round(), "whole-area-center", ref checks);
			await shot(dir, "03_map_default");
			PressWindowButton(mini.Panel, "ZoomIn");
			// ZoomIn doubles tile size to 32 px, and the panel grows to match.
			Check(mini.Panel.Size == new Vector2(
				Math.Max(74, map.Width * 32 + 10), map.Height * 32 + 30),
				"zoom-resizes", ref checks);
			await shot(dir, "04_map_zoom");
			PressWindowButton(mini.Panel, "ZoomOut");
			Check(mini.Panel.Size == expected, "zoom-out-restores", ref checks);
			// OpenMap toggles, so the first call closes the map and the second reopens it.
			ctx.Hud.OpenMap?.Invoke(); Check(!mini.IsOpen, "portrait-map-route-toggles", ref checks);
			ctx.Hud.OpenMap?.Invoke(); await wait(.3);
			var at = map.Extent / 2;
			int personalPins = map.Pins.Count(p => p.Personal);
			PressWindowButton(mini.Panel, "AddPin");
			Check(Cursors.InterfaceCursor.GetValueOrDefault() == 45, "pin-cursor", ref checks);
			ClickWorld(at);
			Check(Cursors.InterfaceCursor.GetValueOrDefault() != 45
				&& Editor().Panel.GetChildren(false).OfType<TextEdit>().Any(),
				"point-opens-editor", ref checks);
			// 4097 characters must disable OK, and Enter must leave the same editor open.
			SetFlowEditText(new string('x', 4097));
			Check(Editor().Panel.Get<GuiButton>("OkButton").Disabled,
				"overlength-disables-save", ref checks);
			var overlengthPopup = Editor();
			overlengthPopup._Input(new InputEventKey
			{
				Keycode = Key.Enter,
				Pressed = true,
			});
			Check(ClassicPopup.Top == overlengthPopup && !overlengthPopup.IsQueuedForDeletion(),
				"overlength-enter-keeps-editor",
				ref checks);
			SetFlowEditText("Capture pin");
			await shot(dir, "05_pin_editor");
			PressWindowButton(Editor().Panel, "OkButton");
			await wait(.8);
			MapPin pin;
			// Single throws unless exactly one matching pin exists, which also ends the run as a
			// failure.
			pin = map.Pins.Single(p => p.Personal && p.Note == "Capture pin");
			Check(map.Pins.Count(p => p.Personal) == personalPins + 1, "authoritative-add",
				ref checks);
			Check(canvas.PinAt(canvas.WorldToScreen(pin.Position))?.Note == "Capture pin",
				"pin-hover-hit", ref checks);
			await shot(dir, "06_pin_added");
			// Converts canvas-local pixels to viewport coordinates so the injected motion event
			// hits the pin.
			var hoverPoint = canvas.GetGlobalTransformWithCanvas()
				* canvas.WorldToScreen(pin.Position);
			Input.ParseInputEvent(new InputEventMouseMotion
			{
				Position = hoverPoint,
				GlobalPosition = hoverPoint,
			});
			// Two frames pass so the motion and the hover update are processed before checking.
			await ctx.Hud.ToSignal(ctx.Hud.GetTree(), SceneTree.SignalName.ProcessFrame);
			await ctx.Hud.ToSignal(ctx.Hud.GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(ClassicHud.Current?.HoverShown is { Length: 1 } hlines
				&& hlines[0] == "Capture pin", "pin-hover-instant", ref checks);
			await shot(dir, "06b_pin_hover");
			var away = new Vector2(900, 600);
			Input.ParseInputEvent(new InputEventMouseMotion
			{
				Position = away,
				GlobalPosition = away,
			});
			// Clicking an existing pin opens the editor on it for editing.
			ClickWorld(pin.Position);
			SetFlowEditText("Edited capture pin");
			PressWindowButton(Editor().Panel, "OkButton");
			await wait(.8);
			Check(map.Pins.Any(p => p.Id == pin.Id && p.Note == "Edited capture pin"),
				"authoritative-edit", ref checks);
			ClickWorld(pin.Position);
			SetFlowEditText("Canceled edit");
			Editor().Cancel();
			await wait(.3);
			Check(map.Pins.Any(p => p.Id == pin.Id && p.Note == "Edited capture pin"),
				"cancel-preserves-note", ref checks);
			ClickWorld(pin.Position);
			PressWindowButton(Editor().Panel, "DeleteButton");
			await wait(.8);
			Check(!map.Pins.Any(p => p.Id == pin.Id), "authoritative-delete", ref checks);
			PressWindowButton(mini.Panel, "AddPin");
			ClickWorld(at);
			SetFlowEditText("Must not survive close");
			mini.Close();
			await wait(.3);
			Check(ClassicPopup.Top == null && Cursors.InterfaceCursor.GetValueOrDefault() != 45,
				"map-close-clears-editor", ref checks);
			Check(map.Pins.Count(p => p.Personal) == personalPins,
				"cancel-no-new-pin", ref checks);
			// An area id that differs from the current one; the pin must not appear.
			map.AddPin(map.AreaId + 100000u, at, "Wrong area");
			await wait(.3);
			Check(!map.Pins.Any(p => p.Note == "Wrong area"), "stale-area-request-rejected",
				ref checks);
			mini.Open();
			await wait(.3);
			await shot(dir, "07_after_delete");
			mini.Close();
			Godot.GD.Print($"[classic-map-flow] COMPLETE checks={checks}");
		}
		catch (Exception ex) { Godot.GD.PrintErr(ex.ToString()); }
		finally { quit(); }
	}

	/// <summary>
	/// Throws on failure, so the run stops at the first failing check; Run's catch prints it.
	/// </summary>
	static void Check(bool pass, string name, ref int checks)
	{
		if (!pass) throw new InvalidOperationException($"[classic-map-flow] FAIL {name}");
		checks++;
		Godot.GD.Print($"[classic-map-flow] PASS {name}");
	}

	static void PressWindowButton(GuiPanel panel, string name)
	{
		// Emits Pressed directly instead of simulating a click.
		panel.Get<BaseButton>(name).EmitSignal(BaseButton.SignalName.Pressed);
	}

	static ClassicPopup Editor()
	{
		// Assumes the topmost popup is the pin editor.
		return ClassicPopup.Top ?? throw new InvalidOperationException("pin editor missing");
	}

	static void SetFlowEditText(string text)
	{
		var edit = Editor().Panel.GetChildren(false).OfType<TextEdit>().Single();
		edit.Text = text;
		// Emits TextChanged after setting Text so the editor's listeners see the new text.
		edit.EmitSignal(TextEdit.SignalName.TextChanged);
	}
}
