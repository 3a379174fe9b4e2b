using System;
using Godot;
using WelleDex.Client.UI.Map;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>The area map - pnl_map_area: the whole area map with pins hovering their note
/// (MapArea.cs), a Shrink step to the minimap.</summary>
public partial class ClassicAreaMap : ClassicWindow
{
    private MapCanvas _canvas = null!;
    private GuiLabel? _name, _pin;
    /// <summary>Closes this window and opens the minimap (pnl_map_area's shrink button).</summary>
    public Action? Shrink;

    protected override GuiPanel Build()
    {
        var a = Assets;
        // A layout definition wins. The panel model is the fallback.
        var p = GuiPanel.FromLayout(a, "map_area") ?? GuiPanel.FromModel(a, "pnl_map_area")!;
        var shrink = p.Get<GuiButton>("MinMaximize");
        // The shrink button is optional, so without it the window simply has no shrink step.
        if (shrink is not null) shrink.Pressed += () => Shrink?.Invoke();
        _name = p.Get<GuiLabel>("MapNameLabel"); // set to the area's name on refresh
        _pin = p.Get<GuiLabel>("PinTextLabel");  // a hovered pin's note (MapArea.cs)
        var pinLabel = p.Get<GuiLabel>("TGuiLabel");
        if (pinLabel is not null) pinLabel.Text = a.Tlk(6379); // pin (AddressBar.cs TLKCaptions)
        // The viewport (MapArea.cs ViewPortChanged): Offset0 is the canvas' bottom-left and
        // Offset1 its top-right.
        var o0 = p.Node("Viewport0") ?? new Vector2(20, 421);
        var o1 = p.Node("Viewport1") ?? new Vector2(340, 135);
        // The position takes x from the bottom-left point and y from the top-right one. Height is
        // the bottom y minus the top y.
        _canvas = new()
        {
            Assets = a, Map = AreaMap.Of(Ctx.Session), Session = Ctx.Session, FitToView = true,
            Position = new(o0.X, o1.Y), Size = new(o1.X - o0.X, o0.Y - o1.Y),
            // A hovered pin's note shows in the pin label (MapArea.cs MapMouseOver).
            PinHovered = text => { if (_pin is not null) _pin.Text = text; },
        };
        p.AddChild(_canvas);
        return p;
    }

    public override void Refresh()
    {
        _canvas.Map.Refresh();
        if (_name is not null) _name.Text = _canvas.Map.Name;
    }
}
