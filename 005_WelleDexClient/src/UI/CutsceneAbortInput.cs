using Godot;
using WelleDex.Client.Gameplay;
using System;

namespace WelleDex.Client.UI;

/// <summary>
/// Watches for Escape while a cutscene can be ended and asks the server to end
/// it, marking the key press as handled.
/// </summary>
public partial class CutsceneAbortInput : Node
{
    public ClientSession Session;
    public Func<bool> CanRequest;

    public override void _UnhandledInput(InputEvent e)
    {
        // Only while a cutscene can still be ended; otherwise Escape passes
        // through untouched.
        if (!CanRequest()) return;
        // Echoes are ignored, so holding Escape sends one request.
        if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
        // Either code matches, so a remapped layout still works.
        if (k.PhysicalKeycode != Key.Escape && k.Keycode != Key.Escape) return;
        Session.Request("cutscene-abort");
        // Stops other handlers acting on this Escape.
        GetViewport().SetInputAsHandled();
    }
}
