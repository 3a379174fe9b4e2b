/*
 * Shows a two-level quick-chat popup. Opening it lists groups; a letter key or a left click picks
 * a group, and a second pick chooses an entry. Choosing an entry sends a voice-chat request with
 * the entry's slot and closes the menu. Opening, each pick and cancelling are each reported to the
 * session as a gui-event with a numeric type. While visible, the menu resizes and re-anchors above
 * the bottom of the viewport every frame, and draws its rows on a separate text layer.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Classic;
using static WelleDex.Content.QuickChat;
using WelleDex.Net;
using Group = WelleDex.Content.QuickChat.Group;

namespace WelleDex.Client.UI;

public partial class QuickChatMenu : Control
{
    public ClientSession Session;
    private Group? _group;
    private ClassicAssets? _assets;
    private ClassicText? _font;
    private Control? _text;
    /// <summary>
    /// Keys pressed while the menu is visible, kept until released, so CapturingKeys stays true
    /// after the menu hides until those keys come up.
    /// </summary>
    private readonly HashSet<Key> _held = [];
    private StyleBoxFlat? _modernStyle;
    public bool CapturingKeys => Visible || _held.Count > 0;
    private float RowHeight => Settings.Current.Interface.Classic ? 14 : 24;
    /// <summary>
    /// Rows of the chosen group, or the number of groups while no group is chosen.
    /// </summary>
    private int Count => _group?.Entries.Length ?? Groups.Length;

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        Session.AreaLoading += OnArea;
    }

    public override void _ExitTree() => Session.AreaLoading -= OnArea;
    private void OnArea(LoadAreaMessage a) => Hide();

    public void Toggle()
    {
        if (Visible) { Cancel(); return; }
        var content = Session.Content;
        if (content is null || Session.Controlled is null) return;
        _assets = ClassicAssets.For(content);
        _font = ClassicText.For(_assets, "fnt_default", 12);
        // The text layer is created once and reused; later openings only refresh it.
        _text ??= _font.CreateLayer(this, DrawText);
        _text.Sellarenl = Settings.Current.Interface.Classic ? _font.Sellarenl : null;
        // Every opening starts at the group level, even if a group was chosen last time.
        _group = null;
        Show();
        Layout();
        QueueRedraw();
        _text.QueueRedraw();
        Session.Request("gui-event", new { type = 18 });
    }

    private void Cancel()
    {
        if (!Visible) return;
        Session.Request("gui-event", new { type = 20 });
        Hide();
    }

    private void Layout()
    {
        // For 5 groups in classic mode, height is 5 * 14 + 6 = 76 and y is viewport height - 135 -
        // 76. The 3 px padding at top and bottom matches the offset in _GuiInput.
        var size = new Vector2(350, Count * RowHeight + 6);
        var position = new Vector2(5, GetViewportRect().Size.Y - 135 - size.Y);
        // _Process calls this every frame, so an unchanged layout returns early without queueing
        // redraws.
        if (Size == size && Position == position) return;
        Size = size;
        Position = position;
        QueueRedraw();
        _text?.QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Drops keys whose release event never arrived here.
        _held.RemoveWhere(k => !Input.IsKeyPressed(k));
        if (Visible) Layout();
    }

    public override void _Input(InputEvent e)
    {
        if (e is InputEventKey { Pressed: false } release) _held.Remove(release.Keycode);
        // Blocked input hides the menu without sending the cancel gui-event.
        if (!Visible || PlayerInput.Blocked)
        {
            if (PlayerInput.Blocked) Hide();
            return;
        }

        if (e is InputEventKey { Pressed: true, Echo: false } k)
        {
            _held.Add(k.Keycode);
            if (k.Keycode == Key.Escape)
                Cancel();
            else if (InputBindings.Pressed(e, "quick_chat"))
                Cancel();
            else
                Select((char) k.Keycode);
            // While the menu is visible, every non-echo key press is consumed, so none of them
            // reach other input handlers.
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton b && b.Pressed && !GetGlobalRect().HasPoint(b.Position))
            Hide();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b) return;
        // In classic mode with 14 px rows, a click at y = 31 gives (31 - 3) / 14 = 2, the third
        // row.
        var index = (int) ((b.Position.Y - 3) / RowHeight);
        if (index < 0 || index >= Count) return;
        Select(_group is null ? Groups[index].Key : _group.Entries[index].Key);
        AcceptEvent();
    }

    private void Select(char key)
    {
        if (_group is null)
        {
            var group = Groups.FirstOrDefault(g => g.Key == key);
            if (group is null) { CancelInvalidLetter(key); return; }
            // The group is stored only after the server has been told which key was picked.
            Session.Request("gui-event", new { type = 19, integer = (int)key });
            _group = group;
            Layout();
            return;
        }
        var entry = _group.Entries.FirstOrDefault(e => e.Key == key);
        if (entry is null) { CancelInvalidLetter(key); return; }
        Session.Request("gui-event", new { type = 19, integer = (int)key });
        Session.Request("voice-chat", new { id = entry.Slot });
        Hide();
    }

    private void CancelInvalidLetter(char key)
    {
        // Only unmatched letters cancel; other unmatched keys leave the menu open.
        if (key is >= 'A' and <= 'Z') Cancel();
    }

    public override void _Draw()
    {
        if (_assets is null) return;
        if (Settings.Current.Interface.Classic)
        {
            var model = _assets.Model("pnl_quickchat");
            var mesh = model?.Rest.Meshes.FirstOrDefault();
            var texture = mesh is null ? null : _assets.Texture(mesh.Texture);
            if (texture is not null)
            {
                // The column comes from the mesh's leftmost U coordinate times the texture width.
                // Column x fills the interior, and column x - 1 is stretched into the one-pixel
                // frame.
                var x = MathF.Round(mesh!.Uvs.Min(v => v.X) * texture.GetWidth());
                var border = new Rect2(x, 1, 1, 1);
                var shaded = new Rect2(x - 1, 1, 1, 1);
                DrawTextureRectRegion(texture, new Rect2(Vector2.One, Size - Vector2.One * 2), border);
                DrawTextureRectRegion(texture, new Rect2(0, 0, Size.X, 1), shaded);
                DrawTextureRectRegion(texture, new Rect2(0, Size.Y - 1, Size.X, 1), shaded);
                DrawTextureRectRegion(texture, new Rect2(0, 1, 1, Size.Y - 2), shaded);
                DrawTextureRectRegion(texture, new Rect2(Size.X - 1, 1, 1, Size.Y - 2), shaded);
                return;
            }
        }
        // Also used in classic mode when the panel texture cannot be found; the style box is built
        // once and cached.
        DrawStyleBox(_modernStyle ??= Kit.Styles.Card(12), new Rect2(Vector2.Zero, Size));
    }

    private void DrawText(CanvasItem canvas)
    {
        if (_font is null || _assets is null) return;
        for (var i = 0; i < Count; i++)
        {
            var key = _group is null ? Groups[i].Key : _group.Entries[i].Key;
            var strRef = _group is null ? Groups[i].StringRef : _group.Entries[i].StringRef;
            var label = _assets.Tlk(strRef);
            // Falls back to the built-in label when the TLK lookup returns an empty string.
            if (label.Length == 0) label = _group is null ? Groups[i].Label : _group.Entries[i].Label;
            var modern = !Settings.Current.Interface.Classic;
            var font = modern ? Kit.Fonts.Ui : _font.Font;
            var size = modern ? 13 : _font.Size;
            var ascent = modern ? font.GetAscent(size) : _font.Ascent;
            // Each baseline sits ascent below the top padding of row i, so the text lines up with
            // the rows that _GuiInput hit-tests.
            canvas.DrawString(font, new Vector2(modern ? 12 : 7, 2 + ascent + i * RowHeight),
                $"{key}: {label}",
                fontSize: size,
                modulate: modern ? Kit.Palette.Text : new Color(0.4f, 0.8f, 1));
        }
    }
}
