using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>A square icon-only button - the HUD's dock, the map's tools. A real <b>Button</b> carrying an icon
/// *texture*, not a flat <b>TextureRect</b>: the pointer shape and the
/// screen-reader label come free.</summary>
public partial class IconButton : Button
{
    public static IconButton Create(string icon, string tooltip, int size = 36, int iconSize = 20,
        Action? pressed = null)
    {
        var button = new IconButton
        {
            Icon = Icons.Get(icon, iconSize * 2), //>1x it scales down smoothly, like the emblems
            TooltipText = tooltip,
            FocusMode = FocusModeEnum.None, //mouse-driven panel; Tab shouldn't stop here - use its
                                            // shortcut instead.
            CustomMinimumSize = new Vector2(size, size),
            IconAlignment = HorizontalAlignment.Center,
            ExpandIcon = true,
            ThemeTypeVariation = "GhostButton"
        };
        // Size 36 with icon 20 gives 8 px per side. An odd difference rounds down, leaving the
        // extra pixel on the far side.
        int inset = (size - iconSize) / 2; //the content margin centres the icon, whatever the button size
        // Every state gets an override, so the GhostButton variation never shows its own
        // background. Focus is left out, as the button cannot take focus.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            var box = state switch
            {
                "hover" => new(1, 1, 1, 0.07f),
                "pressed" or "hover_pressed" =>
                    new Color(Palette.Accent.R, Palette.Accent.G, Palette.Accent.B, 0.16f),
                _ => Colors.Transparent
            };
            var normal = Styles.Box(box, 6, null, 0, inset, inset);
            
            button.AddThemeStyleboxOverride(state, normal);
        }

        // Only these icon colours are set; disabled keeps the theme's.
        button.AddThemeColorOverride("icon_normal_color", Palette.TextSecondary);
        button.AddThemeColorOverride("icon_hover_color", Palette.AccentBright);
        button.AddThemeColorOverride("icon_pressed_color", Palette.AccentBright);
        button.AddThemeColorOverride("icon_hover_pressed_color", Palette.AccentBright);
        // With no callback, the caller wires Pressed itself.
        if (pressed != null) button.Pressed += pressed;
        return button;
    }
}
