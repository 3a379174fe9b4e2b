/*
 * Shows a map pin note popup and lays a themed Godot TextEdit over the layout's PinTextEdit list
 * cell, so notes are typed into a real edit control. Okay passes the edited text to accept, Delete
 * runs the optional delete callback and is greyed out without one, and Cancel only closes. A
 * text-change handler keeps Okay disabled while the note is over 4096 characters.
 */
using Godot;
using WelleDex.Client;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>The classic personal note map popup: Okay, Delete and Cancel around an actual edit control.</summary>
public static class ClassicMapPinEditor
{
    public static ClassicPopup? Show(Node host, ClassicAssets assets, string text, System.Action<string> accept, System.Action? delete = null)
    {
        // The Okay lambda captures this before it is assigned; if it were still null there, accept
        // would receive an empty string.
        TextEdit? edit = null;
        ClassicPopup? popup = ClassicPopup.Show(host, assets, "map_pin_text", "", ("OkButton", () => accept(edit?.Text ?? "")), ("DeleteButton", delete), ("CancelButton", null));
        if (popup == null) return null;
        GuiLabel? title = popup.Panel.Get<GuiLabel>("Title");
        if (title != null) title.Text = assets.Tlk(6394);
        GuiButton? remove = popup.Panel.Get<GuiButton>("DeleteButton");
        if (remove != null) remove.Disabled = delete == null;
        GuiList? list = popup.Panel.Get<GuiList>("PinTextEdit");
        // Without the list cell there is nowhere to place the edit box, so the half-built popup is
        // cancelled instead of being returned.
        if (list == null) { popup.Cancel(); return null; }
        // The edit box covers the cell from text0 to text1; the list's own bar is hidden.
        Vector2 inner0 = list.Frame?.Node("text0") ?? new(6, 6);
        Vector2 inner1 = list.Frame?.Node("text1") ?? inner0 + list.ContentSize;
        // Expanding a zero-size rect at text0 to include text1 spans both points in either order;
        // (6,6) and (106,56) give position (6,6) and size (100,50).
        Rect2 inner = new Rect2(inner0, Vector2.Zero).Expand(inner1);
        edit = new TextEdit
        {
            Text = text, Position = list.Position + inner.Position, Size = inner.Size,
            WrapMode = TextEdit.LineWrappingMode.Boundary, CaretBlink = true
        };
        ClassicText body = ClassicText.For(assets);
        edit.AddThemeFontOverride("font", body.Font);
        edit.AddThemeFontSizeOverride("font_size", body.Size);
        edit.AddThemeColorOverride("font_color", Colors.White);
        edit.AddThemeColorOverride("caret_color", Colors.White);
        edit.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        edit.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        edit.AddThemeStyleboxOverride("read_only", new StyleBoxEmpty());
        list.Bar.Visible = false;
        popup.Panel.AddChild(edit);
        edit.TextChanged += updateLimit;
        updateLimit();
        // Focus is grabbed on a later idle step and skipped if the box has been freed by then.
        Callable.From(() => { if (GodotObject.IsInstanceValid(edit)) edit!.GrabFocus(); }).CallDeferred();
        return popup;

        void updateLimit()
        {
            if (popup.Panel.Get<GuiButton>("OkButton") is not { } ok) return;
            ok.Disabled = edit!.Text.Length > 4096;
            ok.SetMeta("classic_hover", ok.Disabled ? "Shorten this note to 4096 characters or fewer." : "Save this personal map pin.");
        }
    }
}
