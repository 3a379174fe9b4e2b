/*
 * Builds a chip: a PanelContainer whose panel style box is overridden, holding one centred bold
 * caption label, returned unparented for the caller to place.
 */
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>Small rounded text labels on a tinted or solid background.</summary>
public static class Chip
{
    public static PanelContainer Create(string text, Color color, bool solid = false, string tooltip = null, int fontSize = 12)
    {
        // Mouse input is stopped only when a tooltip is given, so chips without one let clicks
        // pass through to what lies beneath.
        var panel = new PanelContainer
        {
            MouseFilter = tooltip != null ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore,
            TooltipText = tooltip ?? "",
        };
        // Solid chips fill with the full colour and pass null as the third argument; tinted chips
        // fill at alpha 0.13 and pass the colour at alpha 0.45 instead.
        panel.AddThemeStyleboxOverride("panel", Styles.Box(solid ? color : color with { A = 0.13f}, 4,
            solid ? null : color with { A = 0.45f }, 1, 6, 1));
        var label = Ui.Text(text, Ui.TextStyle.Caption, solid ? Palette.TextOnAccent : color.Lightened(0.15f), fontSize);
        label.AddThemeFontOverride("font", Fonts.UiBold);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(label);
        panel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return panel;
    }
}
