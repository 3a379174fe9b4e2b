/*
 * Registers input bindings, then sends synthetic key events and queries PlayerInput with one
 * reused mouse release, checking WalkHeld and WalkAtPointer after each change. The checks expect
 * WalkAtPointer to follow the modifier flags on the click and the AlwaysWalk setting, even while
 * the walk action still reads as held. Settings.Current is changed and bindings are registered
 * again partway through, so each stage depends on the state the previous one left. A failed check
 * throws, logs the error and exits with code 1; otherwise the probe prints the count and exits
 * with 0.
 */
using System;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;

namespace WelleDex.Client.Diagnostics;

/// <summary>Native Shift-input discrimination.</summary>
public partial class PointerWalkProbe : Node
{
    private int _checks;

    private void Check(bool value, string name)
    {
        if (!value) throw new InvalidOperationException(name);
        _checks++;
    }

    private static void KeyEvent(Key key, bool down)
    {
        var e = new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = down };
        // The Shift flag is set only on a Shift key-down, as a real press reports it.
        e.ShiftPressed = key == Key.Shift && down;
        Input.ParseInputEvent(e);
        Input.FlushBufferedEvents();
    }

    public override void _Ready()
    {
        try
        {
            InputBindings.Register(Settings.Bindings);
            // This one release event is reused throughout, and only its modifier flags change
            // between checks.
            using var click = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false };

            // The invariant that walking is determined by held state at the
            // pointer-down frame rather than by consuming keyboard events.
            KeyEvent(Key.Shift, true);
            Check(PlayerInput.WalkHeld, "positive: Shift keydown reaches InputMap");
            click.ShiftPressed = true;
            // Repeating the query checks that asking WalkAtPointer does not use up or alter the
            // held state.
            for (int i = 0; i < 20; i++)
                Check(PlayerInput.WalkAtPointer(click), "Shift click walks");
            click.ShiftPressed = false;
            // No key-up has been sent yet, so the action still reads as held, which models a
            // missed release.
            Check(PlayerInput.WalkHeld, "positive: missed release leaves stale action");
            Check(!PlayerInput.WalkAtPointer(click), "unmodified click must run despite stale Shift action");

            // With AlwaysWalk on, a plain click walks and a Shift click runs, so Shift toggles the
            // setting.
            Settings.Current.Gameplay.AlwaysWalk = true;
            Check(PlayerInput.WalkAtPointer(click), "Always Walk is preserved");
            click.ShiftPressed = true;
            Check(!PlayerInput.WalkAtPointer(click), "Shift inverts Always Walk");
            Settings.Current.Gameplay.AlwaysWalk = false;
            KeyEvent(Key.Shift, false);
            click.ShiftPressed = false;
            Check(!PlayerInput.WalkHeld && !PlayerInput.WalkAtPointer(click), "normal release also runs");

            Settings.Current.Controls.Bindings["walk"] = new()
            {
                new KeyBind("Z", ctrl: true),
            };
            // Registering again is what pushes the edited binding into the InputMap.
            InputBindings.Register(Settings.Bindings);
            KeyEvent(Key.Z, true);
            Check(!PlayerInput.WalkAtPointer(click), "rebound chord requires Ctrl");
            click.CtrlPressed = true;
            // Z is still held, so only the click's CtrlPressed flag differs from the previous
            // check.
            Check(PlayerInput.WalkAtPointer(click), "rebound Ctrl+Z walks");
            KeyEvent(Key.Z, false);
            // The click still carries Ctrl here, so releasing Z alone must be enough to make it
            // run.
            Check(!PlayerInput.WalkAtPointer(click), "rebound key release runs");

            Settings.Current.Controls.Bindings["walk"] = new()
            {
                new KeyBind("Shift"),
                new KeyBind("Z"),
            };
            InputBindings.Register(Settings.Bindings);
            KeyEvent(Key.Z, true);
            // The click still has CtrlPressed set, yet a plain Z binding is expected to walk.
            Check(PlayerInput.WalkAtPointer(click), "secondary binding remains usable");
            KeyEvent(Key.Z, false);
            GD.Print($"[pointer-walk] {_checks} checks passed");
            GetTree().Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            GetTree().Quit(1);
        }
    }
}
