/*
 * Draws one row of a sheet tree with an optional arrow box, an optional icon box and a name box,
 * and turns mouse input into click, right-click and drag actions. Hover state is read from the
 * mouse position during drawing, so entering or leaving the row queues a redraw. A left click
 * fires only when press and release both land on the row and no drag has started.
 */
using System;
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

/// Tree row: the open/closed arrow box, an icon box, and a name box that is the
/// click/drag target. With no arrow the arrow box is hidden.
public partial class TreeRow : Control
{
    public ClassicAssets Assets;
    /// <summary>
    /// A positive value draws the arrow pointing up, a negative value points it down, and zero
    /// hides the arrow box and highlights the name on hover instead.
    /// </summary>
    public int Arrow;
    public Texture2D Icon;
    public string Text = "";
    public bool Dim;
    public bool HideIconBox;
    public Action Clicked;       // left-click action
    public Action RightClicked;
    public Godot.Collections.Dictionary Drag; // payload dragged out
    /// <summary>
    /// Set on a left press and cleared on release or when a drag starts, so a release with no
    /// matching press does nothing.
    /// </summary>
    private bool _down;

    public TreeRow() => MouseFilter = MouseFilterEnum.Pass;

    public override void _Ready()
    {
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    public override void _Draw()
    {
        float h = Size.Y;
        bool hot = GetGlobalRect().HasPoint(GetGlobalMousePosition());
        if (Arrow != 0)
        {
            SheetKit.RowBox(this, new Rect2(0, 0, 34, h));
            DrawArrow(this, Assets, new Vector2(17, h / 2), Arrow > 0);
        }
        // The name box starts at 66 after the icon box, or at 33 when the icon box is hidden.
        float tx = 33;
        if (!HideIconBox)
        {
            SheetKit.RowBox(this, new Rect2(33, 0, 34, h), Godot.Colors.Black);
            if (Icon != null)
                DrawTextureRect(Icon, new Rect2(34, 1, h - 2, h - 2), false,
                    Dim ? new Color(0.5f, 0.5f, 0.5f) : Godot.Colors.White);
            tx = 66;
        }
        // The hover tint appears only when the row has a click action.
        SheetKit.RowBox(this, new Rect2(tx, 0, Size.X - tx, h), hot && Clicked != null ? new Color(1, 1, 1, 0.05f) : (Color?)null);
        Assets.Font("fnt_galahad14").DrawBox(this, new Rect2(tx + 8, 0, Size.X - tx - 22, h),
            Text, Dim ? SheetKit.Caption : hot && Arrow == 0 ? GuiDraw.Selected : SheetKit.White,
            0, 0.5f);
    }

    /// The tree's arrow glyph, pointing up or down.
    public static void DrawArrow(CanvasItem ci, ClassicAssets assets, Vector2 centre, bool up)
    {
        var icons = assets.Texture("gui_actionqueue");
        // With no texture, no arrow is drawn.
        if (icons == null) return;
        var sz = icons.GetSize();
        // The source region is given as fractions of the texture size, so it follows whatever size
        // the texture loads at.
        var src = new Rect2(0.656f * sz.X, 0.172f * sz.Y, 0.141f * sz.X, 0.203f * sz.Y);
        ci.DrawSetTransform(centre, up ? Mathf.Pi / 2 : -Mathf.Pi / 2, Vector2.One);
        ci.DrawTextureRectRegion(icons, new Rect2(-src.Size / 2, src.Size), src);
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } && _down)
        {
            _down = false;
            // A release that ends a drag does not count as a click.
            if (!GetViewport().GuiIsDragging()) Clicked?.Invoke();
            AcceptEvent();
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        { _down = true; AcceptEvent(); }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
        { RightClicked?.Invoke(); AcceptEvent(); }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        _down = false; // never commit a row the mouse is dragging
        // With no payload this returns a nil Variant, so Godot starts no drag.
        if (Drag == null) return default;
        SetDragPreview(SpellCell.Preview(Icon));
        return Drag;
    }
}
