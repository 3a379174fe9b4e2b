using System;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// A <c>group</c>: one child (a <c>layout</c>'s root, or a single element), laid out inside a
/// scroll area whose bars follow the node's scroll settings. The border is the theme's
/// recessed group box. The group takes no mouse input itself.
/// </summary>
public partial class NuiGroupView : NuiElement
{
  protected override bool TakesMouse => false;

  private NuiScrollArea _scroll = null!;

  protected override void Build()
  {
    _scroll = new NuiScrollArea { Skin = Ctx.Skin };
    AddChild(_scroll);
    RebuildChild();
  }

  private void RebuildChild()
  {
    // QueueFree only deletes at the end of the frame, so Kids is cleared now so that a later
    // ApplyLayout in the same frame never reaches the old views.
    foreach (NuiElement old in Kids) old.QueueFree();
    Kids.Clear();
    foreach (NuiNode n in Node.Children)
    {
      // Passing Row on means that a group built inside a list row binds its child to that same
      // row.
      NuiElement child = Create(n, Ctx, Row);
      Kids.Add(child);
      _scroll.Content.AddChild(child);
    }
  }

  /// <summary>Replace the child — a changed <c>layout</c> arrives as a whole new tree.</summary>
  public void SetLayout(NuiNode child)
  {
    // The model child is replaced first, because RebuildChild builds its views from Node.Children.
    Node.ReplaceChild(child);
    RebuildChild();
  }

  public override void ApplyLayout()
  {
    Position = new Vector2(Node.Frame.X, Node.Frame.Y);
    Size = new Vector2(Node.Frame.W, Node.Frame.H);

    float pad = Node.Padding;
    _scroll.Position = new Vector2(pad, pad);
    // Padding is taken from both sides and clamped at zero. For example, a frame 100 wide with
    // padding 8 gives a scroll area 84 wide, and padding 60 gives 0.
    _scroll.Size = new Vector2(Math.Max(0f, Node.Frame.W - 2f * pad), Math.Max(0f, Node.Frame.H - 2f * pad));
    _scroll.SetContent(new Vector2(Node.ContentSize.X, Node.ContentSize.Y),
      Node.ShowScrollX, Node.ShowScrollY);

    foreach (NuiElement kid in Kids) kid.ApplyLayout();
    QueueRedraw();
  }

  public override void _Draw()
  {
    if (Node.Border) DrawStyleBox(Ctx.Skin.Group, new Rect2(Vector2.Zero, Size));
  }
}
