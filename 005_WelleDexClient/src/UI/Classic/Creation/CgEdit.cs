/*
 * Builds Godot text-entry controls laid over a GuiList box's inner rectangle: Over makes a
 * single-line LineEdit, and Area makes a word-wrapping TextEdit. Both use fnt_maintext at size 16
 * with white text and caret, and give every state an empty stylebox so the box's own frame shows
 * through. Both add the control to the given parent and return it.
 */
using Godot;

namespace WelleDex.Client.UI.Classic.Creation;

public static class CgEdit
{
    // The inlay comes from the frame's text0/text1 nodes, else a fixed margin inside the box
    public static LineEdit Over(ClassicAssets a, Control parent, GuiList box, int maxLength)
    {
        var f = box.Frame;
        // Expanding a zero-size rect at a0 by a1 spans both points in either order; a0=(10,5) and
        // a1=(90,20) give position (10,5) and size (80,15).
        var inlay = f.Node("text0") is Vector2 a0 && f.Node("text1") is Vector2 a1
            ? new Rect2(a0, Vector2.Zero).Expand(a1)
            : new Rect2(4, 2, box.Size.X - 8, box.Size.Y - 4);
        var edit = new LineEdit
        {
            MaxLength = maxLength,
            Flat = true,
            CaretBlink = true,
            ContextMenuEnabled = false,
            SelectAllOnFocus = false,
            Position = box.Position + inlay.Position + new Vector2(-2, -3),
            Size = inlay.Size + new Vector2(4, 6)
        };
        Style(a, edit);
        parent.AddChild(edit);
        return edit;
    }

    // A multi-line, word-wrapped text field over the box's inlay
    public static TextEdit Area(ClassicAssets a, Control parent, GuiList box)
    {
        var f = box.Frame;
        var inlay = f.Node("text0") is Vector2 a0 && f.Node("text1") is Vector2 a1
            ? new Rect2(a0, Vector2.Zero).Expand(a1)
            : new Rect2(4, 4, box.Size.X - 24, box.Size.Y - 8);
        var edit = new TextEdit
        {
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            ContextMenuEnabled = false,
            Position = box.Position + inlay.Position + new Vector2(-3, -2),
            Size = inlay.Size + new Vector2(6, 4)
        };
        var text = ClassicText.For(a, "fnt_maintext", 16);
        edit.AddThemeFontOverride("font", text.Font);
        edit.AddThemeFontSizeOverride("font_size", text.Size);
        edit.AddThemeColorOverride("font_color", Colors.White);
        edit.AddThemeColorOverride("caret_color", Colors.White);
        edit.AddThemeConstantOverride("line_spacing", 0);
        foreach (string state in new[] { "normal", "focus", "read_only" })
            edit.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        parent.AddChild(edit);
        return edit;
    }

    private static void Style(ClassicAssets a, LineEdit edit)
    {
        var text = ClassicText.For(a, "fnt_maintext", 16);
        edit.AddThemeFontOverride("font", text.Font);
        edit.AddThemeFontSizeOverride("font_size", text.Size);
        edit.AddThemeColorOverride("font_color", Colors.White);
        edit.AddThemeColorOverride("caret_color", Colors.White);
        // Zero keeps a minimum character count from imposing its own width on the control.
        edit.AddThemeConstantOverride("minimum_character_width", 0);
        foreach (string state in new[] { "normal", "focus", "read_only" })
            edit.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
    }
}
