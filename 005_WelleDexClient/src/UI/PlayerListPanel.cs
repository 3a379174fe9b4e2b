/*
 * Shows the players on the module as a centred window of selectable rows and turns row clicks and
 * bottom buttons into requests on the session. Answers come back as session notifications.
 * "player-list" replaces State and redraws, and "party-invitation" updates OpenInvitation and may
 * pop up a separate answer panel. The selected id lives in _selected and survives each redraw, so
 * a row stays highlighted while its player is still listed. The notification handler is attached
 * in _Ready and detached in _ExitTree.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Players on the module, with party invite, remove and transfer.</summary>
public partial class PlayerListPanel : UiTheme.Window
{
    public ClientSession Session;
    public PlayerListState State { get; private set; } = PlayerListState.Empty;

    VBoxContainer _rows;
    Label _pvp;
    HBoxContainer _buttons;
    /// <summary>
    /// Id of the clicked row; zero until a row is clicked.
    /// </summary>
    uint _selected;

    /// <summary>The open party invitation, if one is waiting for an answer. Zero when none.</summary>
    public uint OpenInvitation { get; private set; }
    Control _invitation;
    /// <summary>Seam for tests: called with a waiting invitation instead of drawing it.</summary>
    public Action<uint, string, string, bool> InvitationOverride;
    /// <summary>Tests that drive the tabbed wrapper take over visibility here.</summary>
    public Action ToggleOverride;

    public event Action StateChanged;

    public static PlayerListPanel Create(ClientSession session)
    {
        // The offsets are half the 520 by 420 size on each side of the centre anchors, so the
        // window sits centred on its parent.
        var p = Create<PlayerListPanel>("Players", new Vector2(520, 420), "party");
        p.Session = session;
        p.AnchorLeft = p.AnchorRight = 0.5f;
        p.AnchorTop = p.AnchorBottom = 0.5f;
        p.OffsetLeft = -260;
        p.OffsetRight = 260;
        p.OffsetTop = -210;
        p.OffsetBottom = 210;
        return p;
    }

    public override void _Ready()
    {
        _pvp = Ui.Text("", style: Ui.TextStyle.Caption, color: Palette.TextMuted);
        Body.AddChild(_pvp);
        var scroll = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        scroll.AddThemeStyleboxOverride("panel", Styles.Inset(6));
        Body.AddChild(scroll);
        var inner = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.AddChild(inner);
        _rows = Ui.VBox(2);
        _rows.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        inner.AddChild(_rows);
        _buttons = Ui.HBox(8);
        Body.AddChild(_buttons);
        // Fill can draw only after the containers above exist, so subscribing and the first Fill
        // come last.
        Session.NotifyReceived += OnNotify;
        Fill();
    }

    public override void _ExitTree() => Session.NotifyReceived -= OnNotify;

    public void Toggle()
    {
        // When an override is set it handles showing and hiding on its own, and no list request is
        // sent.
        if (ToggleOverride != null) { ToggleOverride(); return; }
        if (Visible) Close();
        else { Visible = true; Session.Request("player-list", null); }
    }

    public void Refresh() => Session.Request("player-list", null);
    public void Invite(uint id) => Session.Request("party-invite", new { other = id });
    public void Kick(uint id) => Session.Request("party-kick", new { other = id });
    public void Transfer(uint id) => Session.Request("party-leader", new { other = id });
    public void Leave() => Session.Request("party-leave", null);
    public void SetLike(uint id, bool like) => Session.Request("pc-like", new { other = id, like });
    public void Answer(uint from, string answer) => Session.Request("party-answer", new { from, answer });
    public void GuiEvent(int type, uint id) => Session.Request("gui-event", new { type, @object = id });

    void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "player-list")
        {
            State = PlayerListState.Parse(m.Json);
            Fill();
            StateChanged?.Invoke();
        }
        else if (m.Kind == "party-invitation")
        {
            using var doc = System.Text.Json.JsonDocument.Parse(m.Json);
            var r = doc.RootElement;
            var from = r.GetProperty("from").GetUInt32();
            var name = NwnText.Strip(r.GetProperty("name").GetString() ?? "");
            var text = r.GetProperty("text").GetString() ?? "";
            var open = r.GetProperty("open").GetBoolean();
            // Opening from 7 sets 7. Closing from 7 while 7 is waiting clears it to 0. Closing
            // from 9 while 7 is waiting keeps 7, so an unrelated close cannot drop the invitation
            // that is still waiting.
            OpenInvitation = open ? from : OpenInvitation == from ? 0u : OpenInvitation;
            // A new invitation changes the invite flags shown on rows, so the list is fetched
            // again.
            if (open) Refresh();
            if (InvitationOverride != null) InvitationOverride(from, name, text, open);
            else ShowInvitation(from, text, open);
        }
    }

    /// <summary>The client's own preference. It decides whether an
    /// invitation draws a panel; answering from the player list always works.</summary>
    public static bool InvitationPopups => Settings.Current.Gameplay.PartyInvitePopup;
    public static void NeverShowInvitations() =>
        Settings.Update(s => s.Gameplay.PartyInvitePopup = false);

    void ShowInvitation(uint from, string text, bool open)
    {
        // At most one invitation panel exists; each notification removes the previous one before
        // deciding whether to draw another.
        _invitation?.QueueFree();
        _invitation = null;
        // A closed invitation, or turned-off popups, leaves only the removal above.
        if (!open || !InvitationPopups) return;
        PanelContainer panel = new() { Theme = GameTheme.Theme, ZIndex = 90, CustomMinimumSize = new Vector2(420, 0) };
        panel.Name = "PartyInvitation";
        panel.AddThemeStyleboxOverride("panel", Styles.Window(20));
        Styles.ApplyGlass(panel, 0.92f);
        panel.AnchorLeft = panel.AnchorRight = 0.5f;
        panel.OffsetLeft = -210;
        panel.OffsetRight = 210;
        panel.OffsetTop = 120;
        var col = Ui.VBox(12);
        panel.AddChild(col);
        col.AddChild(Ui.Text(Tlk(6382, "Party"), style: Ui.TextStyle.Title));
        var line = Ui.Text(NwnText.Strip(text), style: Ui.TextStyle.Secondary);
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.CustomMinimumSize = new Vector2(380, 0);
        col.AddChild(line);
        /* &gui_accept_dont_disturb (66777): a box beside the answers, read when one
           of them is chosen. */
        CheckBox never = new() { Text = Tlk(66777, "Never show this again."), FocusMode = Control.FocusModeEnum.None };
        col.AddChild(never);
        HBoxContainer answers = Ui.HBox(8);
        answers.Alignment = BoxContainer.AlignmentMode.End;
        col.AddChild(answers);
        // Shadows the instance Answer, hence this.Answer below. A null answer ("Later") only
        // closes the panel, and OpenInvitation stays set so the invitation can still be answered
        // from chat.
        void Answer(string answer)
        {
            // The checkbox is read at click time, so ticking it has no effect until one of the
            // three buttons is pressed.
            if (never.ButtonPressed) NeverShowInvitations();
            if (answer != null) this.Answer(from, answer);
            panel.QueueFree();
            // A newer invitation may already have replaced _invitation; only clear it if it still
            // points at this panel.
            if (_invitation == panel) _invitation = null;
        }
        answers.AddChild(Ui.Button(Tlk(66775, "Reject"), () => Answer("reject")));
        answers.AddChild(Ui.Button("Later", () => Answer(null)));
        answers.AddChild(Ui.Primary(Tlk(66774, "Accept"), () => Answer("accept")));
        // Added to the parent rather than this window, so the panel shows even when the player
        // list is hidden; it needs a parent to exist.
        GetParent().AddChild(panel);
        _invitation = panel;
    }

    /// <summary>The waiting invitation, answered from a chat line.</summary>
    public bool AnswerOpenInvitation(string answer)
    {
        // Zero means nothing is waiting, and the caller gets false.
        if (OpenInvitation == 0) return false;
        Answer(OpenInvitation, answer);
        _invitation?.QueueFree();
        _invitation = null;
        return true;
    }

    string Tlk(int strref, string fallback)
    {
        // A missing content set or an empty lookup both fall back to the built-in English text.
        var s = Session.Content?.Resources.TlkString((uint)strref);
        return s is { Length: > 0 } ? s : fallback;
    }

    /// <summary>
    /// Null when nothing matches, for example before any click or after the selected player leaves
    /// the list.
    /// </summary>
    PlayerListEntry Selected => State.Players.FirstOrDefault(p => p.Id == _selected);

    void Fill()
    {
        // Returns early until _Ready has built the rows.
        if (_rows == null) return;
        _pvp.Text = State.PvpText.Length > 0 ? Tlk(8017, "PvP Zone") + ": " + State.PvpText : "";
        // QueueFree removes old rows at the end of the frame, so the new rows are added alongside
        // them for the rest of this frame.
        foreach (var c in _rows.GetChildren()) c.QueueFree();
        // All is also true for an empty list, so the message shows when the list holds only you or
        // nobody at all.
        if (State.Players.All(p => p.Self))
        {
            var empty = Ui.Text("No other players are here.", style: Ui.TextStyle.Body, color: Palette.TextMuted);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            _rows.AddChild(Ui.Pad(empty, 12, 24, 12, 24));
        }
        foreach (var p in State.Players)
            _rows.AddChild(Row(p));
        FillButtons();
    }

    Control Row(PlayerListEntry p)
    {
        // The row stops mouse clicks, while the name and layout children ignore them, so a click
        // anywhere on the row except the controls selects it.
        PanelContainer row = new() { MouseFilter = Control.MouseFilterEnum.Stop };
        row.AddThemeStyleboxOverride("panel", p.Id == _selected
            ? Styles.Box(new Color(Palette.Accent, 0.16f), 4, borderWidth: 0) : new StyleBoxEmpty());
        row.GuiInput += e =>
        {
            if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
            {
                _selected = p.Id;
                GuiEvent(12, p.Id);
                // A full redraw moves the highlight and re-evaluates which buttons are enabled.
                Fill();
            }
        };
        HBoxContainer line = Ui.HBox(8);
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        var name = Ui.Text(p.Self ? $"{p.Name} (you)" : p.Name, style: Ui.TextStyle.Body,
            color: p.Dislike || p.DislikedBy ? Palette.Hostile : Palette.Text);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.ClipText = true;
        name.MouseFilter = Control.MouseFilterEnum.Ignore;
        line.AddChild(name);
        // The leader chip is green when the leader is in your party or is you, neutral otherwise.
        if (p.LeadsParty) line.AddChild(Chip.Create(Tlk(66852, "Party Leader"), p.Party || p.Self ? Palette.Friendly : Palette.Neutral));
        else if (p.Party && !p.Self) line.AddChild(Chip.Create(Tlk(6382, "Party"), Palette.Friendly));
        if (p.InvitedMe) line.AddChild(Chip.Create("Invited you", Palette.Accent));
        if (p.InvitedThem) line.AddChild(Chip.Create("Invited", Palette.Neutral));
        if (!p.Self)
        {
            /* &nwn_like / &nwn_dislike7999-8000 and &nwn_attitude7995-7996: the first is
               the button that changes it, the second the reaction it
               causes — the two are easy to confuse, so say which is which. */
            var like = Ui.Button(p.Dislike ? Tlk(8000, "Dislike") : Tlk(7999, "Like"),
                () => SetLike(p.Id, p.Dislike), p.Dislike ? "" : "GhostButton");
            like.FocusMode = Control.FocusModeEnum.None;
            // The tooltip tells the button's own setting apart from the other player's reaction
            // shown beside it.
            like.TooltipText = Tlk(7995, "Attitude") + ": click to " + (p.Dislike ? "make peace" : "allow fighting where the PvP setting permits");
            like.CustomMinimumSize = new Vector2(84, 0);
            line.AddChild(like);
            var reaction = Ui.Text(p.DislikedBy ? Tlk(8000, "Dislike") : Tlk(7999, "Like"),
                style: Ui.TextStyle.Caption, color: p.DislikedBy ? Palette.Hostile : Palette.TextMuted);
            reaction.TooltipText = Tlk(7996, "Reaction");
            // Pass lets the reaction label show its tooltip while the click still reaches the row
            // to select it.
            reaction.MouseFilter = Control.MouseFilterEnum.Pass;
            reaction.CustomMinimumSize = new Vector2(60, 0);
            line.AddChild(reaction);
        }
        row.AddChild(Ui.Pad(line, 8, 4, 8, 4));
        return row;
    }

    void FillButtons()
    {
        foreach (var c in _buttons.GetChildren()) c.QueueFree();
        // Every button is rebuilt on each Fill, with its enabled state taken from State at that
        // moment.
        void Add(string label, bool enabled, Action act)
        {
            var b = Ui.Button(label, act, "GhostButton");
            b.FocusMode = Control.FocusModeEnum.None;
            b.Disabled = !enabled;
            _buttons.AddChild(b);
        }
        var sel = Selected;
        // The actions read Selected again at click time instead of the captured sel, so they act
        // on the current selection or do nothing if that player has gone.
        Add(Tlk(1067, "Invite Into Party"), State.CanInvite(sel), () => { if (Selected is { } s) Invite(s.Id); });
        Add(Tlk(6383, "Transfer Leadership"), State.CanTransfer(sel), () => { if (Selected is { } t) Transfer(t.Id); });
        Add(Tlk(1068, "Remove From Party"), State.CanKick(sel), () => { if (Selected is { } s) Kick(s.Id); });
        Add(Tlk(1071, "Leave Party"), State.CanLeave, Leave);
        // Enabled only when a row other than yourself is selected.
        Add(Tlk(66779, "Tell Player"), sel is { Self: false }, () =>
        { if (Selected is { } s) GuiEvent(28, s.Id); });
    }
}
