using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>Full-screen confirmation overlay: scrim + centred card + Yes/No.
/// Escape, click-outside and No all answer "no"; the overlay frees itself.</summary>
public partial class Dialogs : Control
{
    Action _yes, _no;

    /// <summary>
    /// Shows the overlay over <paramref name="host"/> and returns it. <paramref name="accent"/> draws
    /// the yes button as the primary action; otherwise both buttons are plain.
    /// </summary>
    public static Dialogs Confirm(Node host, string title, string body, string yes, Action onYes,
        bool accent = false, string no = "Cancel", Action onNo = null)
    {
        var d = new Dialogs { _yes = onYes, _no = onNo, MouseFilter = MouseFilterEnum.Stop };
        d.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        d.AddChild(new ColorRect { Color = Palette.Scrim, MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1 });
        // The container ignores the mouse, so a click beside the card reaches the overlay.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
        d.AddChild(center);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(360, 0), MouseFilter = MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", Styles.Card(20));
        center.AddChild(card);
        var v = Ui.VBox(12);
        card.AddChild(v);
        v.AddChild(Ui.Text(title, Ui.TextStyle.Title));
        if (body.Length > 0)
        {
            var text = Ui.Text(body, Ui.TextStyle.Secondary);
            text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            text.CustomMinimumSize = new Vector2(320, 0);
            v.AddChild(text);
        }
        var buttons = Ui.HBox(8);
        buttons.Alignment = BoxContainer.AlignmentMode.End;
        buttons.AddChild(Ui.Ghost(no, () => d.Finish(false)));
        buttons.AddChild(accent ? Ui.Primary(yes, () => d.Finish(true)) : Ui.Button(yes, () => d.Finish(true)));
        v.AddChild(buttons);
        host.AddChild(d);
        return d;
    }

    void Finish(bool yes)
    {
        // Once the overlay has left the tree, further input gives no answer.
        if (!IsInsideTree()) return;
        QueueFree();
        (yes ? _yes : _no)?.Invoke();
    }

    public override void _GuiInput(InputEvent e)
    {
        // A left press that reaches this control means the click fell outside the card, which
        // answers "no".
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        { Finish(false); AcceptEvent(); }
    }

    public override void _Input(InputEvent e)
    {
        // Key auto-repeat is ignored, so only a fresh press answers.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        switch (k.Keycode)
        {
            case Key.Escape: Finish(false); break;
            case Key.Enter or Key.KpEnter: Finish(true); break;
            // Other keys return without being marked handled, so they still reach the rest of the
            // UI.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }
}
