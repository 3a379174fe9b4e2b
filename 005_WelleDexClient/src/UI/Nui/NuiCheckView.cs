/*
 * Draws a checkbox and its label, picking the box art by state and drawing plain rectangles when
 * the art is missing, and flips the bound "value" on a button-0 release inside its bounds.
 */
using System.Text.Json.Nodes;
using Godot;

namespace WelleDex.Client.UI.Nui;

/// <summary>check: a lit box with a square inside when the value is true. Toggling writes the value.</summary>
public partial class NuiCheckView : NuiElement
{
    public override void _Draw()
    {
        var skin = Ctx.Skin;
        bool interactive = Interactive;
        float d = Math.Min(Size.Y, 22); // the art is 22 pixels
        // The box is one pixel wider per 22 of height; at a height of 40, d is 22 and the box is
        // 23 by 22, centred at y 9.
        var box = new Rect2(0, (Size.Y - d) / 2, d * 23 / 22, d);
        // The disabled art takes precedence over the hover art.
        string key = !interactive ? "nui_checkbox_d" : Hover ? "nui_checkbox_h" : "nui_checkbox_n";
        var tex = skin.Texture(key);
        if (tex != null)
            DrawTextureRect(tex, box, false);
        else
        {
            DrawRect(box, NuiSkin.FieldBg);
            DrawRect(box, NuiSkin.Bronze, false, 1);
        }
        if (Bool("value", false))
        {
            // The mark is inset on each side by 18% of the box height, 3.96 pixels for a 22 pixel
            // box.
            var check = box.Grow(-box.Size.Y * 0.18f);
            var mark = skin.Texture("nui_checkbox_x");
            if (mark != null) DrawTextureRect(mark, check, false);
            else DrawRect(check, NuiSkin.Accent);
        }

        // The label starts 6 pixels right of the box, and its width never goes below zero.
        var label = new Rect2(box.End.X + 6, 0, Math.Max(0, Size.X - box.End.X - 6), Size.Y);
        skin.DrawText(this, label, Text("label"), halign: 1, valign: 0,
            color: Foreground(interactive ? NuiSkin.Text : NuiSkin.TextDisabled));
        DrawEncouraged();
    }

    protected override void OnMouse(InputEventMouseButton mb, int button)
    {
        // Only the release is acted on; where the press happened is not tracked.
        if (button != 0 || mb.Pressed) return;
        if (new Rect2(Vector2.Zero, Size).HasPoint(mb.Position))
            WriteValue("value", JsonValue.Create(!Bool("value", false))!);
    }
}
