/*
 * Shows a modal confirmation panel inside a host control. It covers the host with a scrim and
 * centres a card holding a title, an optional wrapped message, an optional extra control, and
 * Cancel and confirm buttons. Any earlier ConfirmOverlay on the same host is freed first. The
 * buttons, Enter and Escape all go through Confirm or Cancel, and each of those frees the overlay
 * before running its callback.
 */
using System;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>In-game confirmation panel — replaces engine AcceptDialogs. One at a
/// time per host: showing another replaces it (a confirm then an error of a
/// half-failed action should land on the newest one).</summary>
public partial class ConfirmOverlay : PanelContainer
{
    Action _confirm;
    public Action Cancelled;

    public static ConfirmOverlay Show(Control host, string title, string message,
        string confirmText, Action confirm, Control extra = null, bool danger = false)
    {
        // QueueFree is deferred, so a replaced overlay stays in the tree until the end of the
        // frame.
        foreach (var o in host.GetChildren().OfType<ConfirmOverlay>()) o.QueueFree();

        var overlay = new ConfirmOverlay { _confirm = confirm, MouseFilter = MouseFilterEnum.Stop };
        overlay.AddThemeStyleboxOverride("panel",
            Styles.Box(Palette.Scrim, 14, null, 0, 0, 0, 0, 0.45f));
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        overlay.AddChild(center);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(340, 0) };
        card.AddThemeStyleboxOverride("panel",
            Styles.Box(Palette.Bg2, 10, Palette.AccentDim with { A = 0.6f }, 1, 20,
                18, 18, 0.55f));
        center.AddChild(card);

        var v = Ui.VBox(12);
        card.AddChild(v);
        v.AddChild(Ui.Text(title, Ui.TextStyle.Title));
        // An empty message adds no label; a null message would throw here.
        if (message.Length > 0)
        {
            var m = Ui.Text(message, Ui.TextStyle.Secondary);
            m.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            m.CustomMinimumSize = new Vector2(300, 0);
            v.AddChild(m);
        }
        if (extra != null) v.AddChild(extra);

        var buttons = Ui.HBox(8);
        buttons.Alignment = BoxContainer.AlignmentMode.End;
        buttons.AddChild(Ui.Ghost("Cancel", overlay.Cancel));
        var ok = Ui.Primary(confirmText, overlay.Confirm);
        // The danger flag only tints the confirm button reddish through Modulate; its behaviour is
        // unchanged.
        if (danger) ok.Modulate = new Color(1f, 0.75f, 0.7f);
        buttons.AddChild(ok);
        v.AddChild(buttons);

        host.AddChild(overlay);
        // Alpha starts at 0 and the tween raises it to 1 over 0.12 seconds.
        overlay.Modulate = overlay.Modulate with { A = 0 };
        overlay.CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(overlay, "modulate:a", 1f, 0.12);
        return overlay;
    }

    public void Confirm()
    {
        // The callback is copied and cleared first, so a second Enter or click in the same frame
        // invokes nothing.
        var a = _confirm;
        _confirm = null;
        QueueFree();
        a?.Invoke();
    }

    public void Cancel()
    {
        _confirm = null;
        QueueFree();
        // Cancelled is a public field, so a caller sets it after Show returns.
        Cancelled?.Invoke();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only key presses count, and only while the overlay is visible in the tree.
        if (e is not InputEventKey k || !k.Pressed || !IsVisibleInTree()) return;
        if (k.Keycode is Key.Enter or Key.KpEnter) { Confirm(); GetViewport().SetInputAsHandled(); }
        else if (k.Keycode == Key.Escape) { Cancel(); GetViewport().SetInputAsHandled(); }
    }
}
