/*
 * Drives a CutsceneAbortInput node with synthetic key events and, after each one, checks whether
 * the server end of a loopback connection pair received a message. CanRequest reads the local
 * cutscene flag, so flipping that flag between events switches modes without touching the node.
 * The checks run in a fixed order, and each one expects the connection to be empty except where a
 * request is meant to arrive. Any failed check throws, which logs the error and exits with code 1;
 * otherwise the probe prints the count and exits with 0.
 */
using System;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Net;

namespace WelleDex.Client.Diagnostics;

/// <summary>One ordinary Escape/held cutscene discrimination test.</summary>
public partial class CutsceneAbortProbe : Node
{
    private int _checks;

    private void Check(bool passed, string name)
    {
        // Throwing ends the sequence at the first failure, so no later check runs on state left
        // behind by a failed step.
        if (!passed) throw new InvalidOperationException(name);
        _checks++;
    }

    private static void KeyEvent(Key key, bool pressed = true, bool echo = false)
    {
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = key,
            PhysicalKeycode = key,
            Pressed = pressed,
            Echo = echo,
        });
        // Flushing dispatches the event at once, so the TryReceive right after it can see the
        // event's effect.
        Input.FlushBufferedEvents();
    }

    /// <summary>
    /// Because the method is async void, the try inside it has to catch failures that happen after
    /// the await.
    /// </summary>
    public override async void _Ready()
    {
        try
        {
            var (connection, server) = LoopbackConnection.CreatePair();
            var session = new ClientSession { Connection = connection };
            bool cutscene = false;
            var input = new CutsceneAbortInput
            {
                Session = session,
                CanRequest = () => cutscene,
            };
            AddChild(input);
            // Waiting one frame lets the added input node enter the tree before any events are
            // sent.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            KeyEvent(Key.Escape);
            Check(!server.TryReceive(out _), "ordinary Escape sends no cutscene request");
            cutscene = true;
            KeyEvent(Key.Escape);
            Check(server.TryReceive(out byte[] payload), "cutscene Escape reaches connection");
            // The payload is decoded to confirm the message's kind and body, not only that
            // something arrived.
            ClientRequestMessage request = ClientRequestMessage.Read(new MessageReader(payload));
            Check(request.Kind == "cutscene-abort", "request identity");
            Check(request.Json == "", "request carries no chosen player");
            KeyEvent(Key.Escape, pressed: false);
            Check(!server.TryReceive(out _), "release ignored");
            KeyEvent(Key.Escape, echo: true);
            Check(!server.TryReceive(out _), "repeat ignored");
            KeyEvent(Key.Space);
            Check(!server.TryReceive(out _), "other keys preserved");
            KeyEvent(Key.Escape);
            // A fresh press after the release and the echo must send again, so one request per
            // distinct press is expected.
            Check(server.TryReceive(out _), "separate Escape can signal again");
            cutscene = false;
            KeyEvent(Key.Escape);
            Check(!server.TryReceive(out _), "mode exit stops requests");
            // The session is freed by hand because it was never added to the tree.
            session.Free();
            GD.Print($"[cutscene-abort] {_checks} checks passed");
            GetTree().Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            GetTree().Quit(1);
        }
    }
}
