/*
 * Appends one line to the file at Path for each mouse button or motion event, once from _Input and
 * again from _UnhandledInput, so comparing the two stages shows which events were consumed. Each
 * line holds the milliseconds since construction, the stage, the event text and whether the window
 * had focus.
 */
using System.Diagnostics;
using System.IO;
using Godot;
using GodotNode = Godot.Node;

namespace WelleDex.Client.Diagnostics;

/// <summary>Passive timestamped input trace for native automation.</summary>
public partial class InputLog : GodotNode
{
    public string Path = "";
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// ProcessMode Always keeps the trace running while the tree is paused.
    /// </summary>
    public InputLog() => ProcessMode = ProcessModeEnum.Always;

    private void Write(string stage, InputEvent e)
    {
        string text = e is InputEventMouseButton button
            ? $"button {button.ButtonIndex} {(button.Pressed ? "down" : "up")} at {button.Position} mask {button.ButtonMask}"
            : e is InputEventMouseMotion motion
                ? $"motion at {motion.Position} mask {motion.ButtonMask}"
                : "";
        // Any other event type, keys included, gives empty text and is skipped.
        if (text.Length == 0) return;
        File.AppendAllText(Path, $"{_clock.ElapsedMilliseconds}|{stage}|{text}|focus={GetWindow().HasFocus()}\n");
    }

    public override void _Input(InputEvent e) => Write("input", e);
    public override void _UnhandledInput(InputEvent e) => Write("unhandled", e);
}
