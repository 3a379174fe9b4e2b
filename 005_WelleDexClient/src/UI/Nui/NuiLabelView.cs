/*
 * Draws the bound "value" string across the whole view with its text_halign and text_valign
 * alignment and its foreground colour.
 */
using Godot;

namespace WelleDex.Client.UI.Nui;

/// <summary>label, a single line of text.</summary>
public partial class NuiLabelView : NuiElement
{
    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        Ctx.Skin.DrawText(this, rect, Text("value"), Int("text_halign"), Int("text_valign"), Foreground(NuiSkin.Text));
        DrawEncouraged();
    }
}
