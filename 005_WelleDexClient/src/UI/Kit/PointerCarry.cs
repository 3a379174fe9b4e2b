using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// The layer a dragged control is carried on, so that what follows the cursor is drawn over
/// the windows it can be dropped on.
/// </summary>
public static class PointerCarry
{
    /// The canvas layer a carried control is drawn on.
    public const int Layer = 150;
    private const string LayerName = "PointerCarry";

    /// <summary>Put <paramref name="carry"/> on <see cref="Layer"/>, creating the layer the
    /// first time it is needed.</summary>
    public static void Add(Node anyNode, Control carry)
    {
        var root = anyNode.GetTree().Root;
        // The layer is looked up by name among the root's direct children, so every caller shares
        // one layer.
        var layer = root.GetNodeOrNull<CanvasLayer>(LayerName);
        if (layer is null)
        {
            layer = new CanvasLayer { Name = LayerName, Layer = Layer };
            root.AddChild(layer);
        }
        // Carry must have no parent yet. The layer stays once created, and removing carry is the
        // caller's job.
        layer.AddChild(carry);
    }
}
