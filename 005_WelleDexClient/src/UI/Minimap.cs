/*
 * Draws a round minimap with a zoom control and the area's name. _Ready builds a clipping disc
 * around a compact MapView, a drawn rim with a north mark, two zoom buttons on the rim and a name
 * plate on the bottom arc, then lays them out again whenever the control resizes. Each frame
 * _Process eases the view's zoom toward the chosen level, centres it on the player, eases its
 * rotation toward the camera heading, and redraws the rim so the north mark follows. Session is
 * read in _Ready, so it has to be assigned before the node enters the tree.
 */
using System;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.Map;

namespace WelleDex.Client.UI;

public partial class Minimap : Control
{
    public ClientSession Session;
    public System.Action OpenMap;

    /// <summary>
    /// Index into ZoomLevels, so the default of 2 starts the view at 2.8; SetZoom keeps it within
    /// 0..4.
    /// </summary>
    private int _zoomLevel = 2;
	private static readonly float[] ZoomLevels = { 1.4f, 2f, 2.8f, 4f, 5.6f };
    public bool RotateWithCamera = true;
    /// <summary>
    /// Current eased rotation in radians, shared by the view and the rim's north mark.
    /// </summary>
    private float _angle;
    private MapView _view;
    private Control _mask;
    private Control _ring;
    private Label _name;
    private PanelContainer _plate;
    private const float Diameter = 176;

    public override void _Ready()
    {
		// The 200-pixel width leaves room for the 192-pixel rim.
		CustomMinimumSize = new Vector2(200, 204);
		MouseFilter = MouseFilterEnum.Ignore;
		AreaMap map = AreaMap.Of(Session);
		// ClipChildrenMode.Only uses the mask's own drawing as the clip, so the circle drawn below
		// shapes the view into a disc. Its radius of 87 stays one pixel inside the inner accent
		// edge at 88.
		_mask = new Control { ClipChildren = ClipChildrenMode.Only, MouseFilter = MouseFilterEnum.Ignore, Size = new(Diameter, Diameter) };
		_mask.Draw += () => _mask.DrawCircle(_mask.Size / 2, Diameter / 2 - 1, Colors.White);
		AddChild(_mask);
		_view = new MapView
        {
            Session = Session,
            Map = map,
            Compact = true,
            AnchorRight = 1,
            AnchorBottom = 1,
            Zoom = ZoomLevels[_zoomLevel],
			TooltipText = "Open the map (M)",
			MouseDefaultCursorShape = CursorShape.PointingHand
        };
		// Input is taken on the view itself, because the mask, rim and plate all ignore the mouse.
		_view.GuiInput += OnInput;
		_mask.AddChild(_view);
		// 192 by 192: the radius plus the 8-pixel band, doubled.
		_ring = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(2 * (Diameter / 2 + 8), 2 * (Diameter / 2 + 8)) };
		_ring.Draw += DrawRing;
		AddChild(_ring);
		// The buttons only move the zoom index; _Process then eases the view toward it.
		Button zoomIn = MapGlyphs.Button(MapGlyphs.Kind.Plus, "Zoom in", () => SetZoom(_zoomLevel + 1)), zoomOut = MapGlyphs.Button(MapGlyphs.Kind.Minus, "Zoom out", () => SetZoom(_zoomLevel - 1));
		AddChild(zoomIn);
        AddChild(zoomOut);
		// The area's name, pill-shaped on the rim's bottom arc.
		_plate = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		_plate.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0.05f, 0.055f, 0.07f, 0.94f), 6, Palette.AccentDim, 1, 10, 3, 6, 0.45f));
		_name = Ui.Text("", Ui.TextStyle.Caption, Palette.AccentBright);
		_name.AddThemeFontOverride("font", Fonts.Display);
		_name.AddThemeFontSizeOverride("font_size", 11);
		_name.HorizontalAlignment = HorizontalAlignment.Center;
		_name.ClipText = true;
		_name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_plate.AddChild(_name);
		AddChild(_plate);

		void Layout()
        {
            // Centres the disc horizontally in the current width, never narrower than 200. The
            // centre's y is 96, so the rim's outer edge reaches 192.
            float width = Mathf.Max(Size.X, CustomMinimumSize.X);
            Vector2 disc = new(width / 2, Diameter / 2 + 8);
            _mask.Position = disc - _mask.Size / 2;
            _ring.Position = disc - _ring.Size / 2;
			// The buttons sit on the rim inside the corners.
			const float a = 0.62f, reach = Diameter / 2 + 2;
            zoomIn.Position = disc + new Vector2(MathF.Cos(a), MathF.Sin(a)) * reach - new Vector2(12, 12);
            zoomOut.Position = disc + new Vector2(-MathF.Cos(a), MathF.Sin(a)) * reach - new Vector2(12, 12);
			PlacePlate();
		}
		Resized += Layout;
		map.Changed += OnMapChanged;
		// Unsubscribing on exit stops the map from calling back into a control that has left the
		// tree.
		TreeExiting += () => map.Changed -= OnMapChanged;
		// Sets the initial name before the first layout.
		OnMapChanged();
		Layout();
	}

	// The name rides the bottom arc of the ring: a pill from the label's
	// own metrics, centred and dropped onto the arc. Deferred, so the
	// label is laid out first.
	private void OnMapChanged()
    {
		string name = AreaMap.Of(Session).Name;
		_name.Text = name;
		// An empty name hides the plate entirely.
		_plate.Visible = name.Length > 0;
		_plate.TooltipText = name;
		CallDeferred(MethodName.PlacePlate);
    }
    private void PlacePlate()
    {
		float width = Mathf.Max(Size.X, CustomMinimumSize.X);
		Vector2 want = _plate.GetCombinedMinimumSize();
		// Text width at size 11 plus 24 pixels of padding, at least 96 and at most the width less
		// 4. At width 200, a 40-pixel name gives 96 and a 150-pixel name gives 174.
		float w = Mathf.Min(Mathf.Max(Fonts.Display.GetStringSize(_name.Text, fontSize: 11).X + 24, 96), width - 4);
		_plate.Size = new Vector2(w, want.Y);
		// Centres the plate vertically at y = 180, straddling the disc's bottom edge at 184.
		_plate.Position = new((width - w) / 2, Diameter + 8 - want.Y / 2 - 4);
    }
    /// <summary>The rim around the disc: a dark band 8 pixels wide between two accent edges, and a north
    /// mark that turns with the map (at angle 0 it sits at the top). _Process redraws it every frame.</summary>
    private void DrawRing()
    {
        Vector2 centre = _ring.Size / 2;
        float r = Diameter / 2;
        _ring.DrawArc(centre, r + 4, 0, Mathf.Tau, 96, new Color(0.05f, 0.055f, 0.07f, 0.94f), 8, true);
        _ring.DrawArc(centre, r, 0, Mathf.Tau, 96, Palette.AccentDim, 1.5f, true);
        _ring.DrawArc(centre, r + 8, 0, Mathf.Tau, 96, Palette.AccentDim, 1.5f, true);
        // The side vector is perpendicular to north and 4 pixels long, so the mark is a triangle
        // with an 8-pixel base at r+1 and its tip at r+7.
        Vector2 north = Vector2.Up.Rotated(_angle), side = new Vector2(-north.Y, north.X) * 4;
        _ring.DrawColoredPolygon([centre + north * (r + 7), centre + north * (r + 1) + side, centre + north * (r + 1) - side],
            Palette.AccentBright);
    }

    private void SetZoom(int level) => _zoomLevel = Math.Clamp(level, 0, ZoomLevels.Length - 1);

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree() || _view is null) return;
        // An exponential ease: at 60 fps k is about 0.17 per frame, and any frame longer than 0.1
        // s snaps straight to the target.
        float k = Math.Clamp((float)delta * 10, 0, 1);
        _view.Zoom = Mathf.Lerp(_view.Zoom, ZoomLevels[_zoomLevel], k);
        _view.Center = _view.PlayerPosition;
        float target = 0;
        // With no camera direction, or with rotation turned off, the target stays 0 and north
        // points up. A direction of (1, 0) gives -π/2, and (0, -1) gives -π.
        if (RotateWithCamera && _view.CameraDirection() is { } dir) target = -MathF.PI / 2 - MathF.Atan2(-dir.Y, dir.X);
        // LerpAngle takes the short way around, so crossing ±π does not spin the map the long way.
        _angle = Mathf.LerpAngle(_angle, target, Math.Clamp((float)delta * 12, 0, 1));
        _view.Angle = _angle;
        _ring.QueueRedraw();
    }
    private void OnInput(InputEvent e)
    {
		// Only presses are handled, so releases and motion pass through untouched.
		if (e is InputEventMouseButton { Pressed: true } b)
        {
            if (b.ButtonIndex == MouseButton.Left)
            {
                OpenMap?.Invoke();
                AcceptEvent();
            }
            else if (b.ButtonIndex == MouseButton.WheelUp)
            {
                SetZoom(_zoomLevel + 1);
                AcceptEvent();
            }
            else if (b.ButtonIndex == MouseButton.WheelDown)
            {
                SetZoom(_zoomLevel - 1);
                AcceptEvent();
            }
		}
	}
}
