namespace WelleDex.Client.UI;

using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;

/// <summary>
/// Drives the radial menu the way a person would - clicking on the world and on wedges - and hands the captured
/// screenshots back, so the code that owns the clients can own the whole act.
/// </summary>
public static class RadialCapture
{
    /// <summary>Move the pointer onto a spot, press, let a frame run, release, let the frame land. The frames are what let Godot deliver it.</summary>
    static async Task Click(Node n, MouseButton button, Vector2 at)
    {
        SceneTree tree = n.GetTree();
        // Move first, in its own frame, so the press lands where the pointer already is rather
        // than jumping there.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        // The press carries the held button in its mask; the release carries none, since nothing
        // is held after it.
        MouseButtonMask mask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = at, GlobalPosition = at, ButtonMask = mask });
        await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = at, GlobalPosition = at });
        await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        await n.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
    }

    public static async Task Run(string dir, ClientSession session, Camera3D camera, RadialMenu radial, Func<string, string, Task> shot, Func<double, Task> wait, Action quit)
    {
        Directory.CreateDirectory(dir);
        await wait(4);

        // The controlled object must exist by now; the ! only quiets the compiler, and a null here
        // throws.
        ObjectView pc = session.Controlled!;
        // Aims one unit above the controlled object's origin and turns that into screen pixels.
        Vector2 onSelf = camera.UnprojectPosition(pc.GlobalPosition + Vector3.Up * 1f);
        GD.Print($"[radial] right-click on self at {onSelf}");
        await Click(radial, MouseButton.Right, onSelf);
        await wait(0.5);
        GD.Print($"[radial] open={radial.Visible} wedges=[{string.Join(", ", radial.Labels)}]");
        await shot(dir, "r1_open");

        // Where Godot says the radial is, and where the node says it is.
        GD.Print($"[radial] rect={radial.GetGlobalRect()} visibleInTree={radial.IsVisibleInTree()} filter={radial.MouseFilter} parent={radial.GetParent()?.GetType().Name} layer={radial.GetCanvasLayerNode()?.Layer}");
        // Recursive, and owned=false so layers added at runtime without an owner are listed too.
        foreach (CanvasLayer layer in radial.GetTree().Root.FindChildren("*", "CanvasLayer", true, false).OfType<CanvasLayer>())
        {
            GD.Print($"[radial] layer {layer.Name} {layer.Layer} visible={layer.Visible}");
        }

        // Hover each wedge first and log which control the viewport reports under the pointer, then click it.
        foreach (string label in new[] { "Character Sheet" })
        {
            Vector2? p = radial.WedgePoint(label);
            // A missing wedge is logged and skipped, so the run still reaches quit.
            if (p is null)
            {
                GD.Print($"[radial] no '{label}' wedge");
                continue;
            }

            // Motion alone plus one frame lets the viewport update its hovered control before we
            // ask for it.
            Input.ParseInputEvent(new InputEventMouseMotion { Position = p.Value, GlobalPosition = p.Value });
            await radial.ToSignal(radial.GetTree(), SceneTree.SignalName.ProcessFrame);
            Control? hovered = radial.GetViewport().GuiGetHoveredControl();
            GD.Print($"[radial] left-click '{label}' at {p.Value}; control under the mouse: {hovered?.GetType().Name} '{hovered?.Name}' path {hovered?.GetPath()}");
            await Click(radial, MouseButton.Left, p.Value);
            await wait(1.5);
            GD.Print($"[radial] after '{label}': open={radial.Visible}");
            // The name keeps spaces, e.g. "Character Sheet" gives "r2_after_character sheet".
            await shot(dir, "r2_after_" + label.ToLowerInvariant());
        }

        quit();
    }
}
