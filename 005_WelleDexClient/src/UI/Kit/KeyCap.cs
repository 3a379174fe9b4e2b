using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>A keyboard key shown in a lifted chip. Shared by the keybind rows and the shortcut hints, so a key
/// reads the same wherever the client names it; each call site sets its own <b>minimum size</b>.</summary>
public partial class KeyCap : PanelContainer
{
    public static KeyCap Create(string key, int fontSize = 10)
    {
        // Ignore, so a hint chip never takes clicks meant for the control beneath it.
        var cap = new KeyCap { MouseFilter = MouseFilterEnum.Ignore };
        var box = Styles.Box(new Color(0, 0, 0, 0.55f), 4, Palette.LineStrong, 1, 4, 1);
        // Twice the other border widths, which gives the chip its lifted lower edge.
        box.BorderWidthBottom = 2;
        cap.AddThemeStyleboxOverride("panel", box);
        var label = Ui.Text(key, Ui.TextStyle.Caption, Palette.TextSecondary, fontSize);
        label.AddThemeFontOverride("font", Fonts.UiBold);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        cap.AddChild(label);
        return cap;
    }
}
