/*
 * Keeps a wrapped node's rotation and scale matched to the nearest ancestor named AuroraSpace,
 * while its position still follows the parent. The basis is reapplied in _Ready and on every
 * frame.
 */
using Godot;

namespace WelleDex.Client.Rendering.Emitters;

/// <summary>
/// Keeps effect content in the axes of the enclosing AuroraSpace while its parent emitter travels; only the
/// position follows the parent.
/// </summary>
public partial class WorldAligned : Node3D
{
    public WorldAligned()
    {
    }

    public WorldAligned(Node3D content)
    {
        Name = content.Name + "_aligned";
        AddChild(content);
        Content = content;
        // The check is deferred so it runs after the tree change settles; the wrapper frees itself
        // once its content is gone, outside the tree, or moved to another parent.
        content.TreeExited += () => Callable.From(() =>
        {
            if (IsInstanceValid(this) && (!IsInstanceValid(content) || !content.IsInsideTree() || content.GetParent() != this))
            {
                QueueFree();
            }
        }).CallDeferred();
    }

    public Node3D Content { get; }
    private Node3D _space;

    public override void _Ready()
    {
        // If no AuroraSpace ancestor exists, _space stays null and Align does nothing.
        for (Node n = GetParent(); n != null; n = n.GetParent())
        {
            if (n.Name == "AuroraSpace" && n is Node3D space)
            {
                _space = space;
                break;
            }
        }
        Align();
    }

    public override void _Process(double delta)
    {
        Align();
    }

    private void Align()
    {
        if (_space == null)
        {
            return;
        }
        Transform3D t = GlobalTransform;
        // Keeps the current origin but replaces rotation and scale with the space's global basis.
        GlobalTransform = new Transform3D(_space.GlobalBasis, t.Origin);
    }
}
