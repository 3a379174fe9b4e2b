using System;
using Godot;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Map;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>The minimap - pnl_minimap: the current area (MiniMap.cs).
/// A framed map canvas with a 1:1 zoom step, map pins and the hake-cursor pin placer.</summary>
public partial class ClassicMiniMap : ClassicWindow
{
    private MapCanvas _canvas = null!;
    /// <summary>Closes this window and opens the enlarged map (pnl_minimap MaximizeBtn).</summary>
    public Action? Enlarge;
    private bool _addingPin;
    /// <summary>Area the pending pin belongs to, so changing the map mid-placement won't leave
    /// the new pin on a map that isn't there (MiniMap.cs).</summary>
    private uint _pinArea;
    private ClassicPopup? _pinEditor;
    private const int PushpinCursor = 45;
    private FrameBox _frame = null!;
    private GuiButton _close = null!;
    private static readonly Vector2 WindowSize = new(74, 94);

    protected override GuiPanel Build()
    {
        var a = Assets;
        var p = GuiPanel.FromModel(a, "gui_empty")!;
        p.Size = p.CustomMinimumSize = WindowSize;
        _frame = new() { Size = WindowSize, Divider = 19 };
        p.AddChild(_frame);
        // Pin editing sits on the title bar: hake cursor + push-pin on the bar, as MiniMap.cs.
        var pin = PieceButton(a, 0, new(2, 2));
        pin.SetMeta("classic_hover", a.Tlk(67591));
        pin.Pressed += () => SetAddingPin(!_addingPin);
        p.AddChild(pin);
        p.Register("AddPin", pin);
        // Shrink / Enlarge step the map magnification between its two levels (pnl_minimap
        // MinimizeBtn / MaximizeBtn).
        var zoomIn  = GuiButton.Create(a, "ctl_map_zoomin", "");
        zoomIn.Position = new(19, 2);
        // Zoom only ever steps between 1 and 2. Doubling is capped at 2 and halving is floored at
        // 1, so repeated presses stay put.
        zoomIn.Pressed += () => SetZoom(Math.Min(2, _canvas.Zoom * 2));
        p.AddChild(zoomIn);
        p.Register("ZoomIn", zoomIn);
        var zoomOut = GuiButton.Create(a, "ctl_map_zoomout", "");
        zoomOut.Position = new(36, 2);
        zoomOut.Pressed += () => SetZoom(Math.Max(1, _canvas.Zoom / 2));
        p.AddChild(zoomOut);
        p.Register("ZoomOut", zoomOut);
        var close = _close = GuiButton.Create(a, "ctl_btn_x", "");
        close.Position = new(56, 1);
        p.AddChild(close);
        p.Register("XButton", close);
        _canvas = new()
        {
            Name = "MapCanvas", Assets = a, Map = AreaMap.Of(Ctx.Session), Session = Ctx.Session,
            Position = new(5, 24), Size = new(64, 64), PointClicked = OnMapPoint,
        };
        p.AddChild(_canvas);
        Anchor = Control.LayoutPreset.TopLeft;
        Offset = new(8, 64);
        return p;
    }

    public override void _Ready()
    {
        base._Ready();
        _canvas.Map.Changed += OnMapChanged;
    }

    public override void _ExitTree()
    {
        _canvas.Map.Changed -= OnMapChanged;
        SetAddingPin(false);
        if (GodotObject.IsInstanceValid(_pinEditor)) _pinEditor!.Cancel();
    }

    /// <summary>Lets the player turn the minimap smaller or larger (MiniMap.cs): zoom I is 16
    /// px/tile, zoom II doubles it, and the window follows the map up to its ceiling.</summary>
    private void SetZoom(float zoom)
    {
        _canvas.Zoom = zoom;
        ResizeMap();
    }

    /// <summary>Sizes the canvas to the map, capped at a fixed maximum (MiniMap.cs), and
    /// fits the window frame around it.</summary>
    private void ResizeMap()
    {
        // Panel is null until Build has run. A map with no width or height would collapse the
        // window, so the current size is kept.
        if (Panel is null || _canvas.Map.Width <= 0 || _canvas.Map.Height <= 0) return;
        // At 16 px per tile times zoom, a 10x12-tile map is 160x192 at zoom 1 and 320x384 at zoom
        // 2. The result is capped at 336x384.
        var canvas = (new Vector2(_canvas.Map.Width, _canvas.Map.Height) * (16 * _canvas.Zoom))
            .Min(new Vector2(336, 384));
        // The extra 10 is the 5px margin each side of the canvas, which sits at x=5. The extra 30
        // is the 24px title bar plus 6 below. A 3x3 map at zoom 1 gives 58x78, and the width is
        // then raised to 74 so the title-bar buttons still fit.
        var size = canvas + new Vector2(10, 30);
        size.X = Math.Max(74, size.X);
        Panel.Size = Panel.CustomMinimumSize = _frame.Size = size;
        // The canvas width follows the window, so a narrow map still fills the minimum-width
        // frame. Its height stays the map height.
        _canvas.Size = new(size.X - 10, canvas.Y);
        // The close button keeps 18px from the right edge. At the minimum width of 74 this is the
        // 56 set in Build.
        _close.Position = new(size.X - 18, 1);
        _frame.QueueRedraw();
        Place();
    }

    /// <summary>The map changed while a pin was being placed: end placement (note lost)
    /// and scrap any open editor pointed at the old map.</summary>
    private void OnMapChanged()
    {
        ResizeMap();
        // A _pinArea of 0 means no placement or edit is pending. An unchanged area needs nothing
        // cancelled.
        if (_pinArea == 0 || _pinArea == _canvas.Map.AreaId) return;
        SetAddingPin(false);
        if (GodotObject.IsInstanceValid(_pinEditor)) _pinEditor!.Cancel();
        _pinEditor = null;
        _pinArea = 0;
    }

    public override void Close()
    {
        SetAddingPin(false);
        if (GodotObject.IsInstanceValid(_pinEditor)) _pinEditor!.Cancel();
        _pinEditor = null;
        base.Close();
    }

    /// <summary>Turn map placement on or off: on shows the push-pin cursor; off returns the
    /// cursor to the pointer (MiniMap.cs SetAddingPin).</summary>
    private void SetAddingPin(bool active)
    {
        _addingPin = active;
        if (active)
        {
            _pinArea = _canvas.Map.AreaId;
            Cursors.InterfaceCursor = PushpinCursor;
        }
        else if (Cursors.InterfaceCursor == PushpinCursor)
        {
            Cursors.InterfaceCursor = null;
        }
    }

    /// <summary>A map click while placing: open the note editor; otherwise a pin under the
    /// cursor opens it for editing, except classic statics, which stay inert
    /// (MiniMap.cs ScreenPanel_OnMapClick/AddPinInputCallback).</summary>
    private void OnMapPoint(Vector2 at)
    {
        var map = _canvas.Map;
        if (_addingPin)
        {
            // A click outside the map, or after the area changed, is ignored. Placement stays on
            // in that case.
            if (_pinArea != map.AreaId || at.X < 0 || at.Y < 0 ||
                at.X >= map.Extent.X || at.Y >= map.Extent.Y) return;
            // The area is captured at the click, so the editor callback can tell if the map moved
            // on in the meantime.
            var area = map.AreaId;
            SetAddingPin(false);
            // The editor opens at the push point and reports back with the typed note or the
            // x/Cancel (MiniMap.cs PinEditorCallback).
            _pinEditor = ClassicMapPinEditor.Show(Ctx.Hud, Assets, "", note =>
            {
                // The note is dropped if this window closed or the area changed while the editor
                // was open.
                if (IsOpen && map.AreaId == area) map.AddPin(area, at, note);
            }, null);
        }
        else if (_canvas.PinAt(_canvas.WorldToScreen(at)) is { Personal: true } pin)
        {
            // Recording the area lets OnMapChanged cancel this editor if the map changes before it
            // closes.
            var area = _pinArea = map.AreaId;
            _pinEditor = ClassicMapPinEditor.Show(Ctx.Hud, Assets, pin.Note, note =>
            {
                if (IsOpen && map.AreaId == area) map.EditPin(area, pin.Id, note);
            }, () =>
            {
                if (IsOpen && map.AreaId == area) map.RemovePin(area, pin.Id);
            });
        }
    }

    public override void Refresh()
    {
        _canvas.Map.Refresh();
        ResizeMap();
    }

    /// <summary>A 16px button over one of the kit's four map_n stamps: GuiMap's
    /// btn_MinimizeMap_Stamp / btn_MaximizeMap_Stamp under out, over, down.</summary>
    public static TextureButton PieceButton(ClassicAssets a, int cell, Vector2 at)
    {
        var tex = a.Texture("gui_map_pieces");
        // With no texture the button has no image but still works. Cell 0..3 picks a quarter of
        // the width, with a quarter of the height. On a 64x64 texture, cell 2 is (32, 0, 16, 16).
        Texture2D? frame = tex is null ? null
            : new AtlasTexture
            {
                Atlas = tex,
                Region = new(cell * tex.GetWidth() / 4f, 0, tex.GetWidth() / 4f, tex.GetHeight() / 4f),
            };
        return new()
        {
            TextureNormal = frame, Position = at, Size = new(16, 16),
            IgnoreTextureSize = true, StretchMode = TextureButton.StretchModeEnum.Scale,
            FocusMode = Control.FocusModeEnum.None,
        };
    }
}
