/*
 * Draws a skinned button and turns a button-0 press followed by a release inside its bounds into a
 * "click" event. The press only sets _pressed and redraws, and the release decides whether the
 * click counts. For button_select, the bound "value" is flipped just before the event is sent.
 * Click() takes the same path from code, with no mouse position, and only when the view is
 * interactive.
 */
using System.Text.Json.Nodes;
using Godot;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// button, button_image and button_select. The last toggles its value when clicked.
/// </summary>
public partial class NuiButtonView : NuiElement
{
    private bool _pressed;

    /// <summary>
    /// Only button_select can be selected; any other type reads false whatever its value.
    /// </summary>
    private bool Selected => Node.Type == "button_select" && Bool("value", false);

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        bool interactive = Interactive;
        // The active look shows while the button is held and the pointer is still over it, or at
        // any time it is selected, so dragging off a held button drops the pressed look.
        DrawStyleBox(Ctx.Skin.Button(hover: Hover && interactive, active: (_pressed && Hover) || Selected,
            disabled: !interactive), rect);

        if (Node.Type == "button_image")
        {
            // For button_image, the label string is used as the texture key; if no texture is
            // found, only the frame is drawn.
            var tex = Ctx.Skin.Texture(Text("label"));
            if (tex != null)
                NuiImageView.DrawImage(this, tex, rect.Grow(-3), 0, 0, 0, Ctx.Binds.Rect(Node["image_region"], Row),
                    Colors.White);
        }
        else
        {
            var color = Foreground(interactive ? NuiSkin.Text : NuiSkin.TextDisabled);
            Ctx.Skin.DrawText(this, rect.Grow(-4), Text("label"), 0, 0, color);
        }
        DrawEncouraged();
    }

    protected override void OnMouse(InputEventMouseButton mb, int button)
    {
        if (button != 0) return;
        if (mb.Pressed)
        {
            _pressed = true;
            QueueRedraw();
            return;
        }
        // A release counts only if the press began on this view and the pointer is still inside;
        // _pressed is cleared either way.
        bool inside = _pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position);
        _pressed = false;
        QueueRedraw();
        if (!inside) return;

        if (Node.Type == "button_select")
            WriteValue("value", JsonValue.Create(!Selected)!);
        SendEvent("click");
    }

    /// <summary>
    /// Unlike the mouse path, this checks Interactive and skips both the toggle and the event when
    /// it is false.
    /// </summary>
    public void Click()
    {
        if (!Interactive) return;
        if (Node.Type == "button_select")
            WriteValue("value", JsonValue.Create(!Selected)!);
        SendEvent("click");
    }
}
