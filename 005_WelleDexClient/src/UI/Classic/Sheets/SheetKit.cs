using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

// shared plumbing for the remade character sheets: colours, fonts, labels and outlined rows
public static class SheetKit
{
    // the default caption and value colours
    public static readonly Color Caption = new Color(0.667f, 0.667f, 0.667f);
    public static readonly Color White = Colors.White;
    public const string Body = "fnt_default", Label = "fnt_galahad14";
    // a faint olive hairline outlining rows
    public static readonly Color RowLine = new Color(0.78f, 0.78f, 0.66f, 0.32f);

    // the box spanned by two authored nodes of a model view; null when either is missing
    public static Rect2? NodeBox(GuiModelView view, string a, string b)
    {
        if (view.Node(a) is not { } start || view.Node(b) is not { } end) return null;
        // Growing a zero-size box from the first node covers both points in either order, and
        // adding the view position gives parent coordinates.
        return new Rect2(start + view.Position, Vector2.Zero).Expand(end + view.Position);
    }

    // a label placed in the given box and added to the parent
    public static GuiLabel Text(Control parent, ClassicAssets assets, Rect2 box, string text = "", string font = Label, Color? color = null, float alignH = 0, float alignV = 0.5f)
    {
        // No colour given means white.
        GuiLabel label = GuiLabel.Create(assets, text, font, color ?? White, alignH, alignV);
        label.Position = box.Position;
        label.Size = box.Size;
        parent.AddChild(label);
        return label;
    }

    // a row: optionally filled, outlined all round with the hairline
    public static void RowBox(CanvasItem ci, Rect2 r, Color? fill = null)
    {
        if (fill is { } c) ci.DrawRect(r, c);
        Frame(ci, r, RowLine);
    }

    // a 1px outline: the top and left always, the bottom and right only where no neighbour shares the edge
    public static void Frame(CanvasItem ci, Rect2 r, Color line, bool right = true, bool bottom = true)
    {
        // The top line owns the first row, so the sides start one pixel down and stop above the
        // bottom line when there is one. Without a right edge the horizontal lines end one pixel
        // short. A 20x20 box with all edges has sides 18 tall and its bottom at y 19.
        int x = right ? 0 : 1, y = bottom ? 2 : 1;
        ci.DrawRect(new Rect2(r.Position, new Vector2(r.Size.X - x, 1)), line);
        if (bottom) ci.DrawRect(new Rect2(r.Position.X, r.End.Y - 1, r.Size.X - x, 1), line);
        ci.DrawRect(new Rect2(r.Position.X, r.Position.Y + 1, 1, r.Size.Y - y), line);
        if (right) ci.DrawRect(new Rect2(r.End.X - 1, r.Position.Y + 1, 1, r.Size.Y - y), line);
    }

    // scores and saves read signed, positive values carry a plus
    public static string Signed(int v) => v > 0 ? $"+{v}" : $"{v}";
}
