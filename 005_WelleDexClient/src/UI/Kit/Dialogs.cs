using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>Full-screen confirmation overlay: scrim + centred card + Yes/No.
/// Escape, click-outside and No all answer "no"; the overlay frees itself.</summary>
public partial class Dialogs : Control
{
    Action _yes, _no;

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
