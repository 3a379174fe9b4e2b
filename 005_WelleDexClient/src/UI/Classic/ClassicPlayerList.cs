/*
 * Shows the player roster as a classic HUD window that replaces the player panel's own toggle and
 * invitation prompt. Attach builds the window, adds it to the HUD, installs the overrides and
 * subscribes Changed to the panel's StateChanged; Detach removes all of these. Build loads the
 * ingame_pvp layout, wires its buttons and lays a row-drawing control and a scroll bar over it,
 * with the scroll offset setting the first visible row. The selection is kept as a player id in
 * _selected, which Rows sets on click and the buttons read through Selected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Classic;

namespace WelleDex.Client.UI.Classic;

// The nwnclassic player-list window: the ingame_pvp layout with the roster and its scroll bar
// laid over it.
public partial class ClassicPlayerList : ClassicWindow
{
    private partial class Rows : Control
    {
        /// <summary>
        /// Column start positions: each text box ends 4px before the next column starts, and the
        /// last one runs to the right edge; the click test in _GuiInput uses the same 189 and 284
        /// bounds.
        /// </summary>
        private static readonly float[] Columns = { 7f, 189f, 284f };
        public ClassicPlayerList List;
        public const float RowHeight = 20f;
        public int First;

        public override void _Ready() => MouseFilter = MouseFilterEnum.Stop;

        public override void _Draw()
        {
            var assets = List.Assets; var font = assets.Font("fnt_galahad14");
            var state = List.Model.State;
            // Only whole rows are drawn: with a height of 200, rows First through First+9 pass,
            // because (i-First+1)*20 must stay at or below 200.
            for (var i = First; i < state.Players.Count && (i - First + 1) * RowHeight <= Size.Y; i++)
            {
                var p = state.Players[i]; var rect = new Rect2(0, (i - First) * RowHeight, Size.X, RowHeight);
                // The selection is matched by id, so the highlight stays with the player if the
                // list order changes.
                if (p.Id == List._selected) DrawRect(rect, new Color(1, 1, 1, 0.12f));
                // Own row takes priority over party colouring; everyone else is white.
                var color = p.Self ? new Color(1, 1, 0.6f) : p.Party ? new Color(0.55f, 1, 0.55f) : Colors.White;
                var name = p.Name + (p.LeadsParty ? " (" + assets.Tlk(66852) + ")" : "") + (p.InvitedMe ? " *" : "");
                font.DrawBox(this, new Rect2(Columns[0], rect.Position.Y, Columns[1] - Columns[0] - 4, RowHeight), name, color);
                // The own row has no like or dislike columns.
                if (!p.Self)
                {
                    font.DrawBox(this, new Rect2(Columns[1], rect.Position.Y, Columns[2] - Columns[1] - 4, RowHeight),
                        assets.Tlk(p.Dislike ? 8000u : 7999u), p.Dislike ? new Color(1, 0.4f, 0.4f) : Colors.White);
                    font.DrawBox(this, new Rect2(Columns[2], rect.Position.Y, Size.X - Columns[2], RowHeight),
                        assets.Tlk(p.DislikedBy ? 8000u : 7999u), p.DislikedBy ? new Color(1, 0.4f, 0.4f) : Colors.White);
                }
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
            // Row index comes from the click height: y=45 with First=3 gives 3+2=5.
            var players = List.Model.State.Players; var i = First + (int)(((InputEventMouse)e).Position.Y / RowHeight);
            if (i < 0 || i >= players.Count) return;
            var p = players[i]; List._selected = p.Id;
            List.Model.GuiEvent(12, p.Id);
            // Only a click inside the first like column of another player's row calls SetLike,
            // passing that player's current Dislike flag.
            if (!p.Self && ((InputEventMouse)e).Position.X is >= 189 and < 284) List.Model.SetLike(p.Id, p.Dislike);
            List.Changed(); AcceptEvent();
        }
    }

    private PlayerListPanel Model => Ctx.Players;
    private Rows _rows;
    private ClassicScrollBar _scroll;
    private uint _selected;
    private ClassicPopup _invitation;

    public new static ClassicPlayerList Current { get; private set; }

    // Takes over the player panel's toggle and invitation prompt while the classic layout is there.
    public static void Attach(ClassicContext ctx)
    {
        // Without the ingame_pvp layout nothing is attached, and the panel keeps its own toggle
        // and prompt.
        if (ctx.Assets.Layout("ingame_pvp") == null) return;
        var list = new ClassicPlayerList { Ctx = ctx, Name = nameof(ClassicPlayerList), Anchor = LayoutPreset.TopLeft };
        ctx.Hud.AddChild(list); Current = list;
        ctx.Players.ToggleOverride = list.Toggle; ctx.Players.InvitationOverride = list.Invitation;
        ctx.Players.StateChanged += list.Changed;
        // The default panel is closed if it is open, so the two views are not shown together.
        if (ctx.Players.Visible) ctx.Players.Close();
    }

    public static void Detach(ClassicContext ctx)
    {
        ctx.Players.ToggleOverride = null; ctx.Players.InvitationOverride = null;
        // The window may already be freed, so it is checked before unsubscribing and queueing it
        // for deletion.
        var list = Current; if (list != null && GodotObject.IsInstanceValid(list)) { ctx.Players.StateChanged -= list.Changed; list.QueueFree(); }
        Current = null;
    }

    protected override GuiPanel Build()
    {
        var panel = GuiPanel.FromLayout(Assets, "ingame_pvp");
        // Each button checks the selection: Tell needs another player, Invite someone outside the
        // party, and Transfer a party member.
        Icon(panel, "TellButton", "ir_chat", 66779, () => { if (Selected is { Self: false } p) Model.GuiEvent(28, p.Id); });
        Icon(panel, "LeaveButton", "ir_leave", 1071, () => { if (Model.State.CanLeave) Model.Leave(); });
        Icon(panel, "inviteButton", "ir_invite", 1067, () => { if (Selected is { Party: false } p) Model.Invite(p.Id); });
        Icon(panel, "TransferButton", "ir_transleader", 6383, () => { if (Selected is { Party: true } p) Model.Transfer(p.Id); });
        // Boot and Ban stay visible but are disabled and let mouse input pass through.
        foreach (var tag in new[] { "BootButton", "BanButton" }) if (panel.Get<GuiButton>(tag) is { } b) { b.Disabled = true; b.MouseFilter = MouseFilterEnum.Ignore; }

        // The rows and scroll bar fill the space between two layout points; the bottom uses the
        // playerlist node when present and a fixed layout point otherwise.
        var top = panel.At(default, 0, -1.28f).Y; var bottom = panel.Node("playerlist") is { } l ? l.Y : panel.At(default, 0, -4.56f).Y;
        var x = panel.At(default, 0, 0).X; var width = 342f;
        _rows = new Rows { List = this, Position = new Vector2(x, top + 2), Size = new Vector2(width, bottom - top - 2) };
        panel.AddChild(_rows);
        _scroll = new ClassicScrollBar { Assets = Assets, Name = "ListScroll", Step = 1, Position = new Vector2(x + width + 1, top + 2), Size = new Vector2(16, bottom - top - 2) };
        // The scroll offset is rounded to a whole first-row index.
        _scroll.Scrolled = offset => { _rows.First = (int)MathF.Round(offset); _rows.QueueRedraw(); };
        panel.AddChild(_scroll);
        return panel;
    }

    private void Icon(GuiPanel panel, string tag, string icon, uint tip, Action pressed)
    {
        if (panel.Get<GuiButton>(tag) is not { } b) return;
        b.Icon = Assets.Texture(icon); b.IconSize = new Vector2(32, 32); b.SetMeta("classic_hover", Assets.Tlk(tip)); b.Pressed += pressed;
    }

    /// <summary>
    /// Null when no player with the stored id is in the list, which makes every button handler do
    /// nothing.
    /// </summary>
    private PlayerListEntry Selected => Model.State.Players.FirstOrDefault(p => p.Id == _selected);

    public override void Open() { base.Open(); Model.Refresh(); }

    public override void Refresh() => Changed();

    private void Changed()
    {
        // StateChanged can arrive before Build has created the panel, the rows and the scroll bar.
        if (Panel == null) return;
        var state = Model.State;
        if (Panel.Get<GuiLabel>("PvPSettingLabel") is { } pvp) pvp.Text = state.PvpText.Length > 0 ? Assets.Tlk(8017) + ": " + state.PvpText : "";
        // Page counts the full rows that fit, and the current offset is set again against the new
        // page and total.
        _scroll.Page = (int)(_rows.Size.Y / Rows.RowHeight); _scroll.Total = state.Players.Count; _scroll.Set(_scroll.Offset);
        _rows.QueueRedraw();
    }

    // Pops the invitation prompt of a party_invitation, one at a time.
    private void Invitation(uint from, string name, string text, bool open)
    {
        // Any earlier prompt is freed first, so at most one is tracked in _invitation.
        if (_invitation is { } old && GodotObject.IsInstanceValid(old)) old.QueueFree();
        _invitation = null;
        // A close request or disabled invitation popups stops here, after the old prompt is gone.
        if (!open || !PlayerListPanel.InvitationPopups) return;
        var popup = ClassicPopup.Show(Ctx.Hud, Assets, "party_invitation", text, ("OkButton", () => Model.Answer(from, "accept")),
            ("RejectButton", () => Model.Answer(from, "reject")), ("CancelButton", null));
        if (popup == null) return;
        if (popup.Panel.Get<GuiButton>("OkButton") is { } ok) ok.Caption = Assets.Tlk(66774);
        if (popup.Panel.Get<GuiButton>("RejectButton") is { } rj) rj.Caption = Assets.Tlk(66775);
        // Ticking the box calls NeverShowInvitations; unticking it does nothing.
        if (popup.Panel.Get<GuiButton>("DisablePartyInviteCheck") is { } off) off.Toggled += on => { if (on) PlayerListPanel.NeverShowInvitations(); };
        _invitation = popup;
    }
}
