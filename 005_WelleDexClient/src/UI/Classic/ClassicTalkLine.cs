/*
 * Runs the bottom chat bar: _Ready builds the frame, mode button, mode label, line editor and
 * popup mode list, and Place must run afterwards to lay them out against the viewport's bottom
 * edge. While the editor is unfocused, the "chat" binding gives it focus. Enter trims the line,
 * keeps it in a recall history of up to 50 entries and sends it through Ctx.ChatInput on the
 * current channel. The popup draws one row per Modes entry, and a click on a row changes that
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.DM;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Bottom chat bar: the mode button with its popup list, and the line editor.
/// </summary>
public partial class ClassicTalkLine : Control
{
    /// <summary>
    /// _Ready reads Ctx.Assets, so this must be set before the node enters the tree.
    /// </summary>
    public ClassicContext Ctx;

    /// <summary>y of the prompt model's top edge.</summary>
    public float Top { get; private set; }

    private GuiModelView _frame;
    private GuiButton    _mode;
    private GuiLabel     _modeText;
    private LineEdit     _line;
    private ModeList     _list;
    /// <summary>
    /// Submit sends on this channel and the popup lights its row; it starts as Talk to match the
    /// initial "Talk:" label.
    /// </summary>
    private ChatChannel  _channel = ChatChannel.Talk;
    /// <summary>
    /// Oldest first, capped at 50 by Submit; _historyAt indexes it, with Count meaning a blank line
    /// past the newest entry.
    /// </summary>
    private readonly List<string> _history = new();
    private int                  _historyAt;

    /// <summary>Entries are (channel, label).</summary>
    private static readonly (ChatChannel Channel, string Label)[] Modes =
    {
        (ChatChannel.Talk,    "Talk"),
        (ChatChannel.Shout,   "Shout"),
        (ChatChannel.Whisper, "Whisper"),
        (ChatChannel.Party,   "Party"),
        (ChatChannel.Dm,      "DM"),
    };

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var assets = Ctx.Assets;

        _frame = GuiModelView.Create(assets, "pnl_chat_prompt");
        AddChild(_frame);

        _mode = GuiButton.Create(assets, "ctl_btn_chatmode", "", "");
        _mode.SetMeta("classic_hover", "Chat Mode");
        // SetChannel and Esc in the editor also hide the list.
        _mode.Pressed += () => _list.Visible = !_list.Visible;
        AddChild(_mode);

        _modeText = GuiLabel.Create(assets, "Talk:", ClassicChatStyle.FontName,
            ClassicChatStyle.Prompt, 0f, 0.5f);
        _mode.AddChild(_modeText);

        var font = ClassicChatStyle.Font(assets);
        _line = new LineEdit
        {
            MaxLength         = 1000,
            FocusMode         = FocusModeEnum.Click,
            ContextMenuEnabled = false,
            CaretBlink        = true,
        };
        _line.AddThemeFontOverride("font", font);
        _line.AddThemeFontSizeOverride("font_size", ClassicChatStyle.Size);
        _line.AddThemeColorOverride("font_color", ClassicChatStyle.Talk);
        _line.AddThemeColorOverride("caret_color", ClassicChatStyle.Talk);
        _line.AddThemeColorOverride("selection_color", new Color(0.40f, 0.35f, 0.20f, 1f));
        foreach (var box in new[] { "normal", "focus", "read_only" })
            _line.AddThemeStyleboxOverride(box, new StyleBoxEmpty());

        _line.TextSubmitted += Submit;
        _line.FocusEntered  += () => { ChatInput.Typing = true;  ChatInput.ReportFocus(true, _channel); };
        _line.FocusExited   += () => { ChatInput.Typing = false; ChatInput.ReportFocus(false, _channel); };
        _line.GuiInput      += LineInput;
        AddChild(_line);

        // Talk is set before AddChild so ModeList._Ready can reach Ctx; as the last child it draws
        // above the line editor.
        _list = new ModeList { Talk = this, Visible = false };
        AddChild(_list);
    }

    public void Place(Vector2 view)
    {
        Position = Vector2.Zero;
        Size     = view;

        // Frame and button both hang from a shared origin 36 px above the bottom edge.
        var origin = new Vector2(0, view.Y - 36f);
        _frame.PlaceOrigin(origin);
        _mode.PlaceOrigin(origin);

        // Falls back to a fixed offset when the button model has no "text" node.
        var text  = _mode.Model?.Node("text") ?? new Vector2(6, -8);
        _modeText.Position = new Vector2(text.X, 0);
        _modeText.Size     = new Vector2(_mode.Size.X - text.X, _mode.Size.Y);

        // E.g. view height 600 gives origin 564 and, with the -20 fallback, Top 544.
        Top = origin.Y + (_frame.Model?.Bounds.Position.Y ?? -20);
        // The editor starts 4 px right of the button and stops 4 px short of the right edge.
        float x = _mode.Position.X + _mode.Size.X + 4;
        _line.Position = new Vector2(x, _mode.Position.Y);
        _line.Size     = new Vector2(view.X - x - 4, _mode.Size.Y);

        // The popup's bottom edge sits on the button's top edge.
        _list.Place(_mode.Position);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Skips when hidden or already typing, so the chat key can still be typed as text.
        if (!IsVisibleInTree() || _line.HasFocus()) return;
        if (!Preferences.InputBindings.Pressed(e, "chat")) return;
        _line.GrabFocus();
        GetViewport().SetInputAsHandled();
    }

    private void LineInput(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed) return;

        // Esc gives focus back to the game.
        if (k.PhysicalKeycode == Key.Escape)
        {
            _line.Text = "";
            _line.ReleaseFocus();
            _list.Visible = false;
            _line.AcceptEvent();
            return;
        }
        if (k.PhysicalKeycode is Key.Up or Key.Down && _history.Count > 0)
        {
            // Up steps back, Down forward, clamped to 0..Count; with 3 entries at index 3, Up
            // shows entry 2, and Down stays at 3 and clears the line.
            _historyAt = Math.Clamp(_historyAt + (k.PhysicalKeycode == Key.Up ? -1 : 1),
                0, _history.Count);
            _line.Text      = _historyAt < _history.Count ? _history[_historyAt] : "";
            _line.CaretColumn = _line.Text.Length;
            _line.AcceptEvent();
        }
    }

    private void Submit(string text)
    {
        _line.Text = "";
        _line.ReleaseFocus();
        text = text.Trim();
        if (text.Length == 0) return;

        // Remove then Add moves a repeated line to the newest slot, so no duplicates build up;
        // recall then restarts past the end.
        _history.Remove(text);
        _history.Add(text);
        if (_history.Count > 50) _history.RemoveAt(0);
        _historyAt = _history.Count;

        // The channel is set before every send so the latest mode choice applies.
        Ctx.ChatInput.SetChannel(_channel);
        Ctx.ChatInput.Send(text);
    }

    private void SetChannel(ChatChannel channel)
    {
        _channel = channel;
        _modeText.Text  = Modes.First(m => m.Channel == channel).Label + ":";
        _list.Visible   = false;
    }

    /// <summary>
    /// The popup under the chat button. Built as its own control rather than a
    /// popup window, so it draws above the line editor and takes clicks like the
    /// rest of the stack.
    /// </summary>
    private sealed partial class ModeList : Control
    {
        public ClassicTalkLine Talk;

        private GuiModelView _frame;
        private Rect2 _text;
        private GuiFont _font;
        private Control _rows;
        private int _hover = -1;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            _frame = GuiModelView.Create(Talk.Ctx.Assets, "ctl_lst_chatmode");
            AddChild(_frame);
            Size = _frame.Size;

            // The text block spans the model's text0 and text1 nodes as corners; without them it
            // is the list inset 6 px on each side.
            _text = (_frame.Node("text0") is { } corner && _frame.Node("text1") is { } far)
                ? new Rect2(corner, Vector2.Zero).Expand(far)
                : new Rect2(6, 6, Size - new Vector2(12, 12));
            _font = Talk.Ctx.Assets.Font(ClassicChatStyle.FontName);

            // The row layer ignores the mouse so clicks and motion reach this control's _GuiInput.
            _rows = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = Size };
            _rows.Draw += DrawRows;
            AddChild(_rows);

            MouseExited    += () => { _hover = -1; _rows.QueueRedraw(); };
            VisibilityChanged += () => _rows.QueueRedraw();
        }

        /// <summary>One row per channel, the list's text block split evenly.</summary>
        private float Pitch => Math.Min(_font.LineHeight, _text.Size.Y / Modes.Length);

        public void Place(Vector2 buttonTopLeft) => Position = buttonTopLeft - new Vector2(0, Size.Y);

        private int RowAt(Vector2 p)
        {
            if (!_text.HasPoint(p)) return -1;
            // E.g. with a pitch of 12, a point 30 px below the block's top falls in row 2.
            int row = (int)((p.Y - _text.Position.Y) / Pitch);
            return row < 0 || row >= Modes.Length ? -1 : row;
        }

        private void DrawRows()
        {
            for (int i = 0; i < Modes.Length; i++)
            {
                var at    = _text.Position + new Vector2(0, i * Pitch);
                // Hover outranks the current-channel highlight.
                var color = i == _hover ? GuiDraw.Selected
                    // the current channel stays lit
                    : Modes[i].Channel == Talk._channel ? Colors.White : ClassicChatStyle.Prompt;
                _font.Draw(_rows, at, Modes[i].Label, color);
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion m)
            {
                int over = RowAt(m.Position);
                if (over != _hover) { _hover = over; _rows.QueueRedraw(); }
                return;
            }
            // Anything other than a left-button press is ignored.
            if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } b)
                return;
            int row = RowAt(b.Position);
            if (row >= 0)
            {
                ClassicSounds.Play(Talk.Ctx.Assets, "gui_button");
                Talk.SetChannel(Modes[row].Channel);
            }
            // Accepted even off the rows, so a click on the list frame does not fall through to
            // the game.
            AcceptEvent();
        }
    }
}
