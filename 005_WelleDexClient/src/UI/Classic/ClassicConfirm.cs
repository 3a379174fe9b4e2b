using Godot;

namespace WelleDex.Client.UI.Classic;

// Yes/no confirmation dialog; the action runs only when the player accepts.
public sealed class ClassicConfirm
{
    public required ClassicContext Ctx;
    private ClassicPopup _open;

    public bool IsOpen => _open is not null && GodotObject.IsInstanceValid(_open) && _open.IsInsideTree();

    public void Ask(string question, System.Action ok)
    {
        // Cancels any earlier dialog first, so only one is tracked and asking again replaces it.
        Close();
        // Prefer the game's own confirm layout; fall back to a plain OK/Cancel popup.
        ClassicPopup popup = ClassicPopup.Show(Ctx.Hud, Ctx.Assets, "buysell_confirm", question,
            ("OkButton", ok), ("CancelButton", null))
            ?? ClassicPopup.OkCancel(Ctx.Hud, Ctx.Assets, question, ok);
        // Popup may be null if neither layout opens, and a layout may lack ItemDesc.
        var text = popup?.Panel.Get<GuiList>("ItemDesc");
        if (text is not null)
        {
            text.UseClassicScrollBar();
            text.Clear();
            text.AddText(question, font: "fnt_galahad14");
        }
        _open = popup;
    }

    public void Close()
    {
        if (IsOpen) _open.Cancel();
        // Cleared even when the popup was already freed or left the tree.
        _open = null;
    }
}
