/*
 * Shows a face-to-face trade window that is driven by server notifications. It listens on the
 * session for barter prompts, state updates and close messages, and draws each "barter-state" into
 * two item grids, status labels and a gold field. Every user action is sent as a session request,
 * and the grids change only on the next state update: offering by drag or inventory put,
 * withdrawing by click, setting gold, locking, accepting and cancelling. _filling keeps server-set
 * gold from being sent back, and _serverClosed keeps a server-initiated close from sending a
 * cancel. While a classic game is active, prompts and showing the panel are left to that
 * interface.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI;

// Face-to-face trade with another player.
public partial class BarterPanel : UiTheme.Window
{
    /// <summary>
    /// Columns is the grid's column count and SlotSize the pixel size given to each ItemSlot; the
    /// grid's minimum size repeats these values as literals.
    /// </summary>
    private const int Columns = 3, SlotSize = 52;

    public ClientSession Session;
    public InventoryPanel Inventory;
    // Called to examine an item of either side.
    public System.Action<uint> Examine;

    private GridContainer _theirs, _mine;
    private Label _theirName, _theirStatus, _myStatus, _theirGold;
    private SpinBox _gold;
    private Button _offer, _accept;
    private bool _serverClosed;  // the server closed the session
    /// <summary>
    /// True only while Fill writes the gold value, so the ValueChanged handler does not send that
    /// value back as a request.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Set on the first show, so the initial placement runs once and later shows keep the window
    /// where it is.
    /// </summary>
    private bool _placed;
    private Dialogs _prompt;

    /// <summary>
    /// IsInstanceValid skips a dialog that has already been freed before QueueFree is called on it.
    /// </summary>
    private void DropPrompt()
    {
        if (_prompt != null && GodotObject.IsInstanceValid(_prompt)) _prompt.QueueFree();
        _prompt = null;
    }

    /// <summary>
    /// Session and Inventory are assigned here because _Ready subscribes to Session and the close
    /// handler uses Inventory.
    /// </summary>
    public static BarterPanel Create(ClientSession session, InventoryPanel inventory)
    {
        var panel = Create<BarterPanel>("Barter", new Vector2(0, 0));
        panel.Session = session;
        panel.Inventory = inventory;
        return panel;
    }

    public override void _Ready()
    {
        var row = Ui.HBox(16);
        Body.AddChild(row);
        (_theirs, _theirName, _theirStatus, _theirGold) = Column(row, false);
        (_mine, _, _myStatus, _) = Column(row, true);

        var goldRow = Ui.HBox(8);
        goldRow.AddChild(Ui.Text("Your gold offer", Ui.TextStyle.Caption, Palette.TextMuted));
        _gold = new SpinBox { MinValue = 0, MaxValue = 1_000_000_000, Step = 1,
            CustomMinimumSize = new Vector2(140, 0) };
        _gold.ValueChanged += v =>
        {
            // The cast truncates the SpinBox double; Step 1 keeps it whole anyway.
            if (!_filling) Session.Request("barter-gold", new { amount = (int)v });
        };
        goldRow.AddChild(_gold);
        Body.AddChild(goldRow);

        var buttons = Ui.HBox(8);
        buttons.AddChild(Ui.Ghost("Cancel", Close));
        var pad = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        buttons.AddChild(pad);
        _offer = Ui.Ghost("Offer", () => Session.Request("barter-lock", null));
        _offer.TooltipText = "Lock your offer";
        buttons.AddChild(_offer);
        _accept = Ui.Primary("Accept", () => Session.Request("barter-accept", null));
        _accept.TooltipText = "Accept the trade once both offers are locked";
        buttons.AddChild(_accept);
        Body.AddChild(buttons);

        // Clearing PutHandler stops inventory puts from reaching the trade, and cancel is sent
        // only when the user, not the server, closed the panel.
        Closed += () =>
        {
            Inventory.PutHandler = null;
            if (!_serverClosed) Session.Request("barter-cancel", null);
            _serverClosed = false;
        };
        // The panel is first shown at the left edge, vertically centred.
        VisibilityChanged += () =>
        {
            if (!Visible || _placed) return;
            _placed = true;
            // Deferred so the combined minimum size reflects the laid-out contents; e.g. a
            // 720-high view and 400-high panel give y = (720 - 400) / 2 - 40 = 120, floored at 16.
            Callable.From(() =>
            {
                var view = GetViewportRect().Size;
                Position = new Vector2(24,
                    Mathf.Max(16, (view.Y - GetCombinedMinimumSize().Y) / 2 - 40));
            }).CallDeferred();
        };
        Session.NotifyReceived += OnNotify;
        // Unsubscribing here keeps the session from calling OnNotify on a panel that has left the
        // tree.
        TreeExiting += () =>
        {
            Session.NotifyReceived -= OnNotify;
        };
    }

    /// <summary>
    /// Builds one side's heading, drop area, grid and labels; only your side gets a heading text
    /// and a drop area that accepts items dragged from the pack.
    /// </summary>
    private (GridContainer grid, Label name, Label status, Label gold) Column(
        HBoxContainer parent, bool mine)
    {
        var column = Ui.VBox(6);
        var name = Ui.Text(mine ? "Your offer" : "", Ui.TextStyle.Heading);
        column.AddChild(name);

        // 3 columns; your own side accepts items dragged from the pack.
        var area = new ItemDropArea();
        area.AddThemeStyleboxOverride("panel", Styles.Inset(8));
        if (mine)
        {
            area.CanAccept = d => d.Source == "pack";
            area.Accept = d => Session.Request("barter-offer", new { item = d.Item.Id });
        }
        var grid = new GridContainer { Columns = Columns,
            CustomMinimumSize = new Vector2(3 * 52 + 2 * 6, 4 * 52 + 3 * 6) };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        area.AddChild(grid);
        column.AddChild(area);

        var gold = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
        column.AddChild(gold);
        var status = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
        column.AddChild(status);
        parent.AddChild(column);
        return (grid, name, status, gold);
    }

    private void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            case "barter-prompt":
                // A player asks to trade: accept or refuse.
                if (ClassicGame.Current != null)
                {
                    // The classic interface owns the prompt.
                    break;
                }
                {
                    // The payload carries the requesting player's id in "from" and the prompt text
                    // in "text".
                    using var doc = JsonDocument.Parse(m.Json);
                    var from = doc.RootElement.GetProperty("from").GetUInt32();
                    var text = doc.RootElement.GetProperty("text").GetString() ?? "Barter";
                    DropPrompt();
                    // Both buttons answer with the same "from" id and differ only in the accept
                    // flag.
                    _prompt = Dialogs.Confirm(GetParent(), "Barter", NwnText.Strip(text),
                        "Barter", () => Session.Request("barter-answer",
                            new { from, accept = true }),
                        false, "Decline",
                        () => Session.Request("barter-answer", new { from, accept = false }));
                }
                break;
            case "barter-state":
                DropPrompt();
                // Fill runs even in classic mode, so the panel's contents stay current while that
                // interface is in charge.
                using (var doc = JsonDocument.Parse(m.Json)) Fill(doc.RootElement);
                if (ClassicGame.Current != null) break;
                Visible = true;
                Inventory.PutHandler = item =>
                    Session.Request("barter-offer", new { item = item.Id });
                // Opens the pack so the player can put items into the offer.
                if (!Inventory.Visible) Inventory.Toggle();
                break;
            case "barter-close":
                DropPrompt();
                // The flag brackets Close so the Closed handler skips sending "barter-cancel".
                _serverClosed = true;
                Close();
                _serverClosed = false;
                break;
        }
    }

    private List<ItemEntry> _myItems = new();

    /// <summary>
    /// Expects "mine" and "theirs" objects, each with "items", "gold", "offered" and "accepted",
    /// plus "name" on theirs; GetProperty throws if a key is absent.
    /// </summary>
    private void Fill(JsonElement d)
    {
        var mine = d.GetProperty("mine");
        var theirs = d.GetProperty("theirs");
        _myItems = mine.GetProperty("items").EnumerateArray()
            .Select(e => ItemEntry.From(e)).ToList();
        Slots(_theirs, theirs.GetProperty("items").EnumerateArray()
            .Select(e => ItemEntry.From(e)).ToList(), false);
        // Accepted takes precedence over offered, so a side that has locked and accepted shows
        // "Accepted".
        string Status(JsonElement side) => side.GetProperty("accepted").GetBoolean() ? "Accepted"
            : side.GetProperty("offered").GetBoolean() ? "Offer locked" : "Choosing";
        Slots(_mine, _myItems, true);

        _theirName.Text = NwnText.Strip(theirs.GetProperty("name").GetString() ?? "");
        _theirGold.Text = $"{theirs.GetProperty("gold").GetInt32():N0} gold";
        _theirStatus.Text = Status(theirs);
        _myStatus.Text = Status(mine);
        TitleLabel.Text = "Barter with " + _theirName.Text;

        bool offered = mine.GetProperty("offered").GetBoolean();
        _filling = true;
        _gold.Value = mine.GetProperty("gold").GetInt32();
        _filling = false;
        // Once your offer is locked, the gold field and Offer button are frozen.
        _gold.Editable = !offered;
        _offer.Disabled = offered;
        // Accept is enabled only when both sides have locked and you have not yet accepted.
        _accept.Disabled = !offered || !theirs.GetProperty("offered").GetBoolean()
            || mine.GetProperty("accepted").GetBoolean();
        // The grids grow as items arrive; refit the panel around them
        // so every slot is shown and the buttons stay visible.
        Callable.From(() => { if (IsInsideTree()) ResetSize(); }).CallDeferred();
    }

    // Fill a grid with item slots; `mine` makes the slots act on
    // your own side (withdraw on click).
    private void Slots(GridContainer grid, List<ItemEntry> items, bool mine)
    {
        // Removing each child before QueueFree means the grid holds only the new slots at once,
        // since freeing is deferred.
        foreach (var child in grid.GetChildren(false))
        {
            grid.RemoveChild(child);
            child.QueueFree();
        }
        // At least twelve slots fill the 3 x 4 grid; e.g. 14 items make 14 slots and a fifth row.
        int totalSlots = System.Math.Max(3 * 4, items.Count);
        for (int i = 0; i < totalSlots; i++)
        {
            var slot = ItemSlot.Create(SlotSize);
            if (i < items.Count)
            {
                var item = items[i];
                slot.SetItem(item, Session.Content);
                slot.ContextRequested = (it, _) => Examine?.Invoke(it.Id);
                if (mine) slot.Clicked = it => Session.Request("barter-withdraw",
                    new { item = it.Id });
            }
            // Empty slots on your side accept pack drops as well, so any cell of the grid is a
            // drop target.
            if (mine)
            {
                slot.CanAccept = d => d.Source == "pack";
                slot.Accept = d => Session.Request("barter-offer", new { item = d.Item.Id });
            }
            grid.AddChild(slot);
        }
    }
}
