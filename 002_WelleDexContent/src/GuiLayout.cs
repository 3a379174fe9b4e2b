using System.Numerics;

namespace WelleDex.Content;

/// <summary>A GUI layout: one tree of nodes.</summary>
public sealed class GuiLayout
{
    /// <summary>Everything, depth-first.</summary>
    public IEnumerable<GuiNode> All()
    {
        var stack = new Stack<GuiNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            // Children go on in reverse so they pop in list order: a node, then its first child's
            // whole subtree, then the second child.
            for (var i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
        }
    }

    /// <summary>
    /// Tags match ignoring case; with duplicate tags the first in depth-first order wins, and no
    /// match gives null.
    /// </summary>
    public GuiNode? Find(string tag) =>
        All().FirstOrDefault(n => string.Equals(n.Tag, tag, StringComparison.OrdinalIgnoreCase));

    public string Name = "";
    public GuiNode Root = new();
}

/// <summary>One control. Fields a control doesn't carry stay zero/empty.</summary>
public sealed class GuiNode
{
    public string Tag = "", ResRef = "";
    public GuiKind Kind;
    public int Layer;
    public bool Locked;
    public Vector3 Position;

    /// <summary>Whether the panel carried a position at all.</summary>
    public bool HasPosition;

    public Vector3 LabelPosition;
    public Vector2 LabelSize;
    /// <summary>
    /// Unset positions stay zero, so this flag tells a missing label from one placed at the origin.
    /// </summary>
    public bool HasLabel;

    public GuiCaption? Caption;

    public bool? Checked;                    // CheckBox
    public int? Length;                      // Slider

    // The node this one is docked into, and at which hook.
    public string Parent = "";
    public string ParentHook = "";
    public readonly List<GuiNode> Children = [];
}

public sealed class GuiCaption
{
    /// <summary>0xFFFFFFFF when there is no string reference.</summary>
    public uint StrRef = 0xFFFFFFFF;

    public string Text = "";
    public string Font = "";
    public Vector4 Color = Vector4.One;
    public float AlignH, AlignV;
}
