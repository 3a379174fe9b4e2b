using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI.HudParts;

/// <summary>The quest card: the name and newest entry of the last updated quest. A click opens the
/// journal; a removed or ended quest hides its card.</summary>
public partial class QuestTracker : PanelContainer
{
    public ClientSession? Session;
    public Action? OpenJournal;
    private Label? _title;
    private RichTextLabel? _text;
    private string _tag = "";
    /// <summary>
    /// Milliseconds since engine start until which replayed entries don't replace the card.
    /// </summary>
    private ulong _bulkUntil;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Only a left press opens the journal.
        GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                OpenJournal?.Invoke();
        };
        var border = new Panel { MouseFilter = MouseFilterEnum.Ignore, ShowBehindParent = true };
        border.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = Colors.White, CornerDetail = 4, BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2, BorderColor = Palette.Accent,
        });
        // The body is 11% larger than 152 × 116 and moved back 5.5% on each axis, so it stays
        // centred: 168.7 wide at −8.4.
        var frameBody = new Panel { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(152 * 1.11f, 116 * 1.11f), Position = new Vector2(152 * -0.055f, 116 * -0.055f), ShowBehindParent = true };
        frameBody.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = Color.Color8(15, 15, 15), ShadowSize = 3, ShadowColor = Palette.Accent });
        AddChild(border);
        AddChild(frameBody);
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _title = new Label { MouseFilter = MouseFilterEnum.Ignore };
        Ui.Style(_title, Ui.TextStyle.Strong);
        _text = new RichTextLabel { FitContent = true, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        Ui.Style(_text, Ui.TextStyle.Small);
        box.AddChild(_title);
        box.AddChild(_text);
        AddChild(box);
        // Keeps the dark body centred on the card as the card grows with its text.
        void Reposition() => frameBody.Position = (Size - frameBody.Size) / 2;
        ResetSize();
        Reposition();
        Resized += Reposition;
        // The border and the dark body are chosen once, when the card is ready.
        border.Visible = Settings.ColoredInterface;
        frameBody.Visible = !Settings.ColoredInterface;
        // Redraw when the interface settings change; journal notices fill the card.
        Action<Preferences.GameSettings> redraw = _ => QueueRedraw();
        Settings.Changed += redraw;
        if (Session != null) Session.NotifyReceived += OnNotify;
        TreeExiting += () =>
        {
            Settings.Changed -= redraw;
            if (Session != null) Session.NotifyReceived -= OnNotify;
        };
    }

    /// <summary>
    /// Only journal and journal-reset notifications are handled; others are ignored.
    /// </summary>
    private void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "journal-reset")
        {
            // A reset opens a 500 ms window for the backlog that follows.
            _bulkUntil = Time.GetTicksMsec() + 500; return;
        }
        if (m.Kind != "journal")
            return;
        using var json = System.Text.Json.JsonDocument.Parse(m.Json);
        var root = json.RootElement;
        // "tag", "name" and "text" must be present; GetProperty throws on a missing property.
        string tag = root.GetProperty("tag").GetString() ?? "";
        bool removed = root.TryGetProperty("removed", out var removedProperty) && removedProperty.GetBoolean();
        // The end flag counts when true or a non-zero number; false or any other kind means not
        // ended.
        bool ended = root.TryGetProperty("end", out var endProperty)
            && (endProperty.ValueKind == JsonValueKind.True || endProperty.ValueKind == JsonValueKind.Number && endProperty.GetInt32() != 0);
        // A removed or ended quest hides the card only when it is the one shown.
        if (removed || ended)
        {
            if (tag == _tag)
            {
                Visible = false;
                _tag = "";
            }
            return;
        }
        // A backlog replayed right after a reset doesn't replace the card already shown.
        if (Godot.Time.GetTicksMsec() < _bulkUntil && _tag.Length > 0)
            return;
        _tag = tag;
        _title!.Text = NwnText.Strip(root.GetProperty("name").GetString() ?? "");
        // Long entries are cut at the last space that fits, or at the width when there is none.
        string text = NwnText.Strip(root.GetProperty("text").GetString() ?? "").Trim();
        if (text.Length > 150)
        {
            // The search runs backwards from index 147. A space at 60 or before is ignored, so the
            // text is cut at 147 and stays at most 148 characters with the ellipsis.
            int space = text.LastIndexOf(' ', 147);
            text = text[..(space > 60 ? space : 147)] + "…";
        }
        _text!.Text = NwnText.ToBbcode(text, null);
        Visible = true;
    }
}
