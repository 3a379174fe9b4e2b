using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Inventory;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Barter: both packs in one indivisible window. One picker per side, each a well shaped by the
/// template, with a gold strip below it. The server relays the dealing, so no net widget.
/// </summary>
public partial class ClassicBarterWindow : ClassicWindow
{
    public ClassicItems Items;

    ClassicItemGrid _theirs, _mine;
    TextureRect _theirPortrait, _myPortrait;
    GuiLabel _title, _theirGold, _myGold;
    GuiButton _offer, _accept, _theirOffer, _theirAccept;                // _theirOffer/_theirAccept are the side indicators, not controls
    int _cols = 3, _rows = 10;                                           // refit per template
    int _myGoldOffer;
    bool _serverClosed;                                                  // barter-close from the server, so Close sends no cancel back
    uint _selected;                                                      // clicked in theirs
    ClassicPopup _prompt;                                                // "X wants to barter" ask

    /// <summary>The ask as its own window, not a floating title button: the two buttons
    /// speak for the pair. Gone on answer, and when the barter window closes.</summary>
    void DropPrompt()
    {
        // The popup may already be freed by its own buttons, so validity is checked before
        // freeing.
        if (_prompt != null && GodotObject.IsInstanceValid(_prompt)) _prompt.QueueFree();
        _prompt = null;
    }

    protected override GuiPanel Build()
    {
        var panel = GuiPanel.FromLayout(Assets, "ingame_barter") ?? GuiPanel.FromModel(Assets, "pnl_barter");
        _title = panel.Get<GuiLabel>("TitleText");
        _offer = panel.Get<GuiButton>("LeftDeclineBut");                 // their left = my 'offer', blue X
        _accept = panel.Get<GuiButton>("LeftAcceptBut");
        _theirOffer = panel.Get<GuiButton>("RightDeclineBut");
        _theirAccept = panel.Get<GuiButton>("RightAcceptBut");
        foreach (var b in new[] { _theirOffer, _theirAccept })           // lamps show; clicks pass through them
            if (b != null) b.MouseFilter = Control.MouseFilterEnum.Ignore;
        var examine = panel.Get<GuiButton>("ExamineButton");             // their left = my 'examine', magnifier
        if (examine != null) examine.SetMeta("classic_hover", "Examine");
        var gold = panel.Get<GuiButton>("GoldButton");                   // their right = my 'offer gold', pile
        if (gold != null) gold.SetMeta("classic_hover", "Offer gold");

        _theirs = Grid(panel, "BarterItems", "barter-theirs");           // left well: the other's pack, read-only; a click selects for examine
        _mine = Grid(panel, "PlayerItems", "barter");                    // right well: mine, draggable to offer, click to take back
        // Only drags that start in my pack can become an offer.
        _mine.AcceptsFrom = d => d.Source == "pack";
        _mine.Dropped = (d, _, _) => Ctx.Session.Request("barter-offer", new { item = d.Item.Id });
        _mine.Clicked = i => { Ctx.Session.Request("barter-withdraw", new { item = i.Id }); return true; };
        // Their well takes no drops at all.
        _theirs.AcceptsFrom = d => false;
        _theirs.Clicked = i => { _selected = i.Id; return true; };
        foreach (var g in new[] { _theirs, _mine })
        {
            g.Context = (i, at) => Items.ShowForeignMenu(i, at, () => IsOpen, (0, "Examine", "", () => Items.ExamineItem(i.Id)));
            g.Tip = i => i.Name;
        }
        _theirPortrait = Portrait(panel, "BarratorPortrait");
        _myPortrait = Portrait(panel, "PlayerPortrait");
        _theirGold = GoldLabel(panel, _theirs);
        _myGold = GoldLabel(panel, _mine);

        panel.ButtonPressed += tag =>
        {
            switch (tag)
            {
                case "XButton": case "LeftCancelBut":
                    Close();
                    break;
                case "LeftDeclineBut":                                   // their offer lock; the server's readiness recompute clears my accept
                    Ctx.Session.Request("barter-lock");
                    break;
                case "LeftAcceptBut":
                    Ctx.Session.Request("barter-accept");
                    break;
                case "GoldButton":
                    // The limit is the purse plus the gold already on the table, e.g. 50 in
                    // Items.Data.Gold and 30 offered allows up to 80.
                    Items.Split.ShowGold(Items.Data.Gold + _myGoldOffer, n => Ctx.Session.Request("barter-gold", new { amount = n }));
                    break;
                case "ExamineButton":
                    if (_selected != 0) Items.ExamineItem(_selected);
                    break;
            }
        };
        Ctx.Session.NotifyReceived += OnNotify;
        // Unhooked on tree exit so the session never calls into a freed window.
        TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
        return panel;
    }

    ClassicItemGrid Grid(GuiPanel p, string tag, string source)          // their well and my well are same-sized; the rest the canvas scales
    {
        var well = p.Get<GuiModelView>(tag);
        var g = new ClassicItemGrid { Assets = Assets, Name = tag + "Grid", Source = source, DropAnywhere = true };   // drag to the free window
        if (well != null)
        {
            // Both wells write these shared fields, so the well built last sets the shape Place
            // uses for both packs; a wide well gives 10x3, a tall or square one 3x10.
            _cols = well.Size.X > well.Size.Y ? 10 : 3;              // the template's well decides the shape
            _rows = well.Size.X > well.Size.Y ? 3 : 10;
            g.Position = well.Position;
            g.Size = well.Size;
            // Cells split the well evenly, e.g. a 300x90 well at 10x3 gives 30x30 cells.
            g.Cell = new Vector2(well.Size.X / _cols, well.Size.Y / _rows);
        }
        g.Columns = _cols;
        g.Rows = _rows;
        g.Spec = new GridSpec(_cols, _rows, 1);
        p.AddChild(g);
        return g;
    }

    static TextureRect Portrait(GuiPanel p, string tag)                  // 64x100, head-and-shoulders; barratorsPortrait <-> playersPortrait turn
    {
        var well = p.Get<GuiModelView>(tag);
        var t = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,          // the 64-wide bust scales its 64x100 region with the well's width, whatever the model put there
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,                // the well's portrait has no click; stands over the panel's own mesh, which would eat the drag
        };
        if (well != null)
        {
            t.Position = well.Position;
            // Height follows width at the 64:100 bust ratio, e.g. a 96-wide well gives a 150-tall
            // portrait.
            t.Size = new Vector2(well.Size.X, well.Size.X * 100f / 64f);
        }
        p.AddChild(t);
        return t;
    }

    GuiLabel GoldLabel(GuiPanel p, ClassicItemGrid under)                // the 'n GP' strip below each well, centered
    {
        var l = GuiLabel.Create(Assets, "", "fnt_dialog16x16", null, 0.5f, 0.5f);
        l.Position = under.Position + new Vector2(0, under.Size.Y + 2);
        l.Size = new Vector2(under.Size.X, 18);
        p.AddChild(l);
        return l;
    }

    void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "barter-prompt")                                   // the ask, as the server's own yes / no
        {
            // A missing key or malformed body throws here, and the notify is then not handled.
            using var d = JsonDocument.Parse(m.Json);
            var from = d.RootElement.GetProperty("from").GetUInt32();
            var text = d.RootElement.GetProperty("text").GetString() ?? "";
            // Only one ask at a time: a new request replaces any ask still showing.
            DropPrompt();
            // _prompt is cleared before the request, so a later DropPrompt does not free the popup
            // that just answered.
            void Answer(bool yes) { _prompt = null; Ctx.Session.Request("barter-answer", new { from, accept = yes }); }
            _prompt = ClassicPopup.OkCancel(GetParent(), Assets, text,
                () => Answer(true), () => Answer(false));
        }
        else if (m.Kind == "barter-state")
        {
            // A state means the barter is running, so any open ask is gone.
            DropPrompt();
            using var d = JsonDocument.Parse(m.Json);
            Fill(d.RootElement);
            if (!Visible)                                                // opening: this packs the left panel too
            {
                // The pack is closed before Open and reopened after it, so its opening comes after
                // the barter window's rather than before.
                Items.Inventory.Close();                                 // the most-recently-opened pack wins; mine stays underneath
                CloseLeftPanel();
                Open();
                Items.Inventory.Open();
            }
        }
        else if (m.Kind == "barter-close")
        {
            DropPrompt();
            // Raised only for the length of this Close call, so the override sees a server-driven
            // close and sends no barter-cancel back; it is lowered again so a later close by the
            // player still cancels.
            _serverClosed = true;
            Close();
            _serverClosed = false;
        }
    }

    void Fill(JsonElement d)                                             // packs arrive in server order; both wells shift the slot map to their shape
    {
        var mine = d.GetProperty("mine");
        var theirs = d.GetProperty("theirs");
        _theirs.SetItems(Place(theirs.GetProperty("items")));
        _mine.SetItems(Place(mine.GetProperty("items")));
        _myGoldOffer = mine.GetProperty("gold").GetInt32();
        // Zero or negative gold leaves the strip blank.
        _theirGold.Text = theirs.GetProperty("gold").GetInt32() is var g and > 0 ? $"{g} GP" : "";
        _myGold.Text = _myGoldOffer > 0 ? $"{_myGoldOffer} GP" : "";

        if (_title != null) _title.Text = Assets.Tlk(6836).Replace("<FullName>", theirs.GetProperty("name").GetString() ?? "");
        _theirPortrait.Texture = PortraitTexture(theirs.GetProperty("portrait").GetString());
        _myPortrait.Texture = PortraitTexture(mine.GetProperty("portrait").GetString());

        var mineOffered = mine.GetProperty("offered").GetBoolean();
        var theirOffered = theirs.GetProperty("offered").GetBoolean();
        if (_offer != null) { _offer.Disabled = mineOffered; _offer.ForcedState = mineOffered ? "down" : null; }      // your offer, greyed once you've made it
        if (_accept != null)
        {
            var mineAccepted = mine.GetProperty("accepted").GetBoolean(); // pressed once accepted, greyed while it waits on both offers
            // Accept stays greyed until both sides have offered, and again once mine is accepted.
            _accept.Disabled = !mineOffered || !theirOffered || mineAccepted;
            _accept.ForcedState = mineAccepted ? "down" : null;
        }
        if (_theirOffer != null) _theirOffer.Disabled = !theirOffered;
        if (_theirAccept != null) _theirAccept.Disabled = !theirs.GetProperty("accepted").GetBoolean();
        foreach (var b in new[] { _offer, _accept, _theirOffer, _theirAccept })
            b?.QueueRedraw();
    }

    List<ItemEntry> Place(JsonElement items)                             // slot-less: recompute the first free cells for my grid's shape
    {
        var shape = new GridShape(_cols, _rows, 1);
        var occupied = new HashSet<(int X, int Y)>();
        var placed = new List<ItemEntry>();
        foreach (var raw in items.EnumerateArray())
        {
            var entry = ItemEntry.From(raw, -1);
            // An item with no free cell left is dropped from the list and never shown in the well.
            if (InventoryGridPlacement.FirstFit(shape, entry.W, entry.H, occupied) is not { } c) continue;
            for (int px = 0; px < entry.W; px++)
                for (int py = 0; py < entry.H; py++)
                    occupied.Add((c.Item1 + px, c.Item2 + py));
            placed.Add(entry with { X = c.Item1, Y = c.Item2 });
        }
        return placed;
    }

    Texture2D PortraitTexture(string resref)                             // 64x128 source: only the bust's upper 100 rows are shown
    {
        // Null leaves the portrait empty, both when there is no resref and when the session has no
        // content yet.
        if (string.IsNullOrEmpty(resref) || Ctx.Session.Content is not { } content) return null;
        // The first suffix found wins, so "m" is tried before the others.
        foreach (var suffix in new[] { "m", "l", "h", "s" })             // the pick among the four sizes
            if (content.Textures.Get(resref + suffix) is { } entry)
            {
                var raw = entry.Texture.GetSize();
                // Keeps the top 100 of every 128 rows, e.g. 256 rows give 200; when FlipV is set
                // the region is taken from the bottom so the same rows show.
                var upper = raw.Y * 100f / 128f;
                return new AtlasTexture { Atlas = entry.Texture, Region = new Rect2(0, entry.FlipV ? raw.Y - upper : 0, raw.X, upper) };
            }
        return null;
    }

    public override void Close()
    {
        // Visibility is read before base.Close hides the window, so closing an already hidden
        // window never sends a cancel.
        var was = Visible;
        base.Close();
        if (was && !_serverClosed) Ctx.Session.Request("barter-cancel");
    }
}
