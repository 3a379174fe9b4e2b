/*
 * A square spell slot that shows an optional icon and hover text, acts on a left release or a
 * right press, and can hand out a drag payload. Drawing goes in layers: the outline or black
 * plate, then the centred icon, then a pointer highlight that appears only while Clicked is set.
 * _down remembers a left press on this cell, so a release only clicks when the press also began
 * here, and a started drag clears it.
 */
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

// memorize/spellbook spell cells: a faint outline while the slot is empty, a black plate behind the icon, a highlight under the pointer while clickable
public partial class SpellCell : Control, IClassicHover
{
    public ClassicAssets Assets;
    public Texture2D Icon;
    public bool Dim;
    public bool Framed = true;
    public bool SharesRight;
    public bool SharesBottom;
    public string Tip = "";
    public System.Action Clicked, RightClicked;
    public Godot.Collections.Dictionary Drag;
    bool _down;

    static readonly Color EmptyEdge = new Color(1f, 1f, 1f, 0.1882353f);

    public SpellCell() => MouseFilter = MouseFilterEnum.Pass;

    // IClassicHover, the spell snapshot; empty while the slot is open
    public string[] HoverLines()
    {
        // Each line of Tip becomes one hover line; an empty Tip gives null.
        return Tip.Length > 0 ? Tip.Split('\n') : null;
    }

    public override void _Ready()
    {
        // The highlight depends on where the pointer is, so entering or leaving the cell has to
        // trigger a redraw.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    public override void _Draw()
    {
        // An empty slot drops the right and bottom edges it shares with a neighbour, letting that
        // neighbour's top or left edge draw the single line between them.
        if (Framed && Icon is null) SheetKit.Frame(this, new Rect2(Vector2.Zero, Size), EmptyEdge, !SharesRight, !SharesBottom);
        else if (Framed) SheetKit.RowBox(this, new Rect2(Vector2.Zero, Size), Colors.Black);
        if (Icon is not null)
        {
            // The icon is a square 2px smaller than the shorter side; a 36 by 40 cell gives 34,
            // placed at (1, 3).
            float s = Mathf.Min(Size.X, Size.Y) - 2f;
            Vector2 pos = (Size - new Vector2(s, s)) / 2f;
            DrawTextureRect(Icon, new Rect2(pos, new Vector2(s, s)), false, Dim ? new Color(0.5f, 0.5f, 0.5f, 1f) : Colors.White);
        }
        if (Clicked is not null && GetGlobalRect().HasPoint(GetGlobalMousePosition()))
        {
            Rect2 border = new Rect2(Vector2.One, Size - Vector2.One * 2f);
            Color c = GuiDraw.Selected;
            c.A = 0.6f;
            DrawRect(border, c, false, 1f);
        }
    }

    // left click acts on the release, unless a drag took over in between
    public override void _GuiInput(InputEvent e)
    {
        // The release is tested first and needs _down, so a release that follows a press elsewhere
        // is ignored.
        if (e is InputEventMouseButton up && !up.Pressed && up.ButtonIndex == MouseButton.Left && _down)
        {
            _down = false;
            if (!GetViewport().GuiIsDragging()) Clicked?.Invoke();
            AcceptEvent();
        }
        else if (e is InputEventMouseButton down && down.Pressed && down.ButtonIndex == MouseButton.Left)
        {
            _down = true;
            AcceptEvent();
        }
        else if (e is InputEventMouseButton right && right.Pressed && right.ButtonIndex == MouseButton.Right)
        {
            RightClicked?.Invoke();
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Clearing _down here keeps the release that ends this drag from counting as a click.
        _down = false;
        // Returning default leaves no drag data, so no drag begins.
        if (Drag is null) return default;
        SetDragPreview(Preview(Icon));
        return Drag;
    }

    // the held spell, recognisable under the cursor
    public static Control Preview(Texture2D icon)
    {
        Control c = new Control();
        // The offset of -16 centres the 32px icon on the cursor.
        c.AddChild(new TextureRect { Texture = icon, Size = new Vector2(32, 32), Position = new Vector2(-16, -16), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Modulate = new Color(1, 1, 1, 0.85f) });
        return c;
    }
}
