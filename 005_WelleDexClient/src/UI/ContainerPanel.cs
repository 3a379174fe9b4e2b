using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelleDex.Client.UI;

/// <summary>
/// Window for a shared container — pile, chest, sack.
/// Opens with "container-open", addressed by the container's object id,
/// and closes with "container-close". Clicking an item takes it; items
/// dragged in from the pack or a bag are put into the container.
/// The container id rides along with item moves inside the container.
/// </summary>
public partial class ContainerPanel : UiTheme.Window
{
    public ClientSession Session;
    public InventoryPanel Inventory;        // its bags feed this, and it gives its bags here
    public Action<uint> Examine;            // item id → examine popup

    private List<ItemEntry> _items = new();
    private GridSpec _spec = new(6, 6);
    private uint _container;    // the object holding us here; sent with item actions
    private const int ModernColumns = 5;
    private const int SlotSize = 56;
    private const float Cell = 52f;

    private GridContainer _uniform;     // modern view: uniform item tiles
    private ItemGrid _grid;             // classic view: spatial NWN grid
    private Control _classic, _modern;
    private Label _count;
    private Button _takeAll;
    private bool _serverClosed;         // the server closed it; don't tell it to again
    private bool _placed;

    public static ContainerPanel Create(ClientSession session, InventoryPanel inventory)
    {
        var p = Create<ContainerPanel>("Container", new Vector2(0, 0));
        p.Session = session;
        p.Inventory = inventory;
        return p;
    }

    public override void _Ready()
    {
        // Classic grid — used when the modern view is off.
        _grid = new ItemGrid
        {
            Cell = Cell,
            DragSource = "container",
            MinRows = 6,
            AcceptsFrom = d => d.Source is "pack" or "bag" or "container",
            Dropped = (d, x, y) =>
            {
                // A drag that starts inside this container is a move and carries the holder id;
                // anything else is a put into the container at the dropped cell.
                if (d.Source == "container")
                    Session.Request("item-move", new { item = d.Item.Id, x, y, target = _container });
                else
                    Session.Request("container-put", new { item = d.Item.Id, x, y });
            },
            Clicked = Take,
            ContextRequested = (i, _) => Examine?.Invoke(i.Id),
            TooltipExtra = _ => new ItemTooltip.Extra { Hint = "Click or drag to your backpack to take  ·  right-click to examine" },
        };
        var gridScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(6 * Cell + 22, 324),
        };
        var gridArea = new PanelContainer();
        gridArea.AddThemeStyleboxOverride("panel", Styles.Inset(6));
        gridArea.AddChild(_grid);
        gridScroll.AddChild(gridArea);
        _classic = gridScroll;
        Body.AddChild(gridScroll);

        // Modern uniform grid — uniform tiles that wrap to fill the width.
        var modernScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(5 * (SlotSize + 6) + 4, 180),
        };
        // The whole container is a drop target, including empty space below
        // the last item.
        var modernDrop = new ItemDropArea();
        modernDrop.AddThemeStyleboxOverride("panel", Styles.Inset(8));
        modernDrop.CanAccept = d => d.Source is "pack" or "bag";
        modernDrop.Accept = d => Session.Request("container-put", new { item = d.Item.Id });
        modernDrop.AddChild(modernScroll);
        _uniform = new GridContainer { Columns = ModernColumns };
        _uniform.AddThemeConstantOverride("h_separation", 6);
        _uniform.AddThemeConstantOverride("v_separation", 6);
        modernScroll.AddChild(_uniform);
        _modern = modernDrop;
        Body.AddChild(modernDrop);

        var footer = Ui.HBox(8);
        _count = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
        _count.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _count.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        footer.AddChild(_count);
        _takeAll = Ui.Primary("Take all", () => Session.Request("container-take-all"));
        _takeAll.CustomMinimumSize = new Vector2(110, 34);
        _takeAll.TooltipText = "Move everything into your inventory";
        footer.AddChild(_takeAll);
        Body.AddChild(footer);

        Closed += () =>
        {
            // Inventory puts must stop targeting a container that is no longer shown.
            Inventory.PutHandler = null;
            // Reset after each close so a later close by the player still notifies the server.
            if (!_serverClosed) Session.Request("container-close");
            _serverClosed = false;
        };
        // Open above the game HUD's bottom bar rather than covering it — same
        // reason as the inventory window.
        VisibilityChanged += () =>
        {
            // Positioned only on the first showing; later openings keep wherever the window was
            // left.
            if (!Visible || _placed) return;
            _placed = true;
            Callable.From(() =>
            {
                var view = GetViewportRect().Size;
                var size = GetCombinedMinimumSize();
                // Deferred so the minimum size reflects the filled layout. A 720-high view with a
                // 400-high window gives y = 120; a short view clamps to 16.
                Position = new Vector2(24, Math.Max(16, (view.Y - size.Y) / 2 - 40));
            }).CallDeferred();
        };

        InventorySettings.Changed += OnViewChanged;
        Session.NotifyReceived += OnNotify;
    }

    private void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            case "container-open":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var root = doc.RootElement;
                    TitleLabel.Text = root.GetProperty("name").GetString() is { Length: > 0 } n
                        ? NwnText.Strip(n) : "Container";
                    // Falls back to the notification's subject when the payload names no
                    // container.
                    _container = root.TryGetProperty("container", out var c) ? c.GetUInt32() : m.Subject;
                    _spec = GridSpec.From(root, "grid", _spec);
                    _items = root.GetProperty("items").EnumerateArray()
                        .Select(e => ItemEntry.From(e, -1)).ToList();
                }
                Fill();
                Visible = true;
                // While the container is open, items put from the inventory go here.
                Inventory.PutHandler = item => Session.Request("container-put", new { item = item.Id });
                // When the inventory window is already showing, a fresh inventory listing is
                // requested.
                if (Inventory.Visible) Session.Request("inventory");
                break;
            case "container-close":
                // Set before closing so the Closed handler skips sending "container-close" back.
                _serverClosed = true;
                Close();
                break;
        }
    }

    private void Take(ItemEntry item) => Session.Request("container-take", new { item = item.Id });

    private void Fill()
    {
        var content = Session.Content;
        var modern = InventorySettings.ModernView;
        _classic.Visible = !modern;
        _modern.Visible = modern;

        if (!modern)
        {
            _grid.Holder = _container; // move-within-container includes our container
            _grid.Spec = _spec;
            _grid.SetItems(_items, content);
        }
        else
        {
            // The children are copied first because they are removed during the loop. They are
            // detached before being freed so the old tiles drop out of the grid layout at once,
            // not at frame end.
            foreach (var child in _uniform.GetChildren(false).ToArray())
            {
                _uniform.RemoveChild(child);
                child.QueueFree();
            }
            foreach (var item in _items)
            {
                var slot = ItemSlot.Create(SlotSize);
                slot.SetItem(item, content);
                slot.DragSource = "container";
                slot.GridHolder = _container;
                slot.Clicked = Take;
                slot.ContextRequested = (i, _) => Examine?.Invoke(i.Id);
                slot.CanAccept = d => d.Source is "pack" or "bag";
                slot.Accept = d => Session.Request("container-put", new { item = d.Item.Id });
                slot.TooltipExtra = _ => new ItemTooltip.Extra
                {
                    Hint = "Click or drag to your inventory to take  ·  right-click to examine",
                };
                _uniform.AddChild(slot);
            }
            // Pad out to full rows, at least three of them.
            var total = Math.Max(ModernColumns * 3, ((_items.Count + ModernColumns - 1) / ModernColumns) * ModernColumns);
            for (var extra = _items.Count; extra < total; extra++)
            {
                var blank = ItemSlot.Create(SlotSize);
                // Empty tiles accept only pack or bag items. This view sends no coordinates, so a
                // drag within the container has nothing to do.
                blank.CanAccept = d => d.Source is "pack" or "bag";
                blank.Accept = d => Session.Request("container-put", new { item = d.Item.Id });
                _uniform.AddChild(blank);
            }
        }
        _count.Text = _items.Count == 0 ? "Empty" : _items.Count == 1 ? "1 item" : $"{_items.Count} items";
        _takeAll.Disabled = _items.Count == 0;
        // Deferred so the window shrinks to the new content after layout. The tree check guards
        // against a close before the call runs.
        Callable.From(() => { if (IsInsideTree()) ResetSize(); }).CallDeferred();
    }

    private void OnViewChanged()
    {
        // A hidden panel is refilled on its next open, so only a visible one refreshes on a view
        // switch.
        if (Visible) Fill();
    }

    public override void _EnterTree()
    {
        // _Ready runs only once, so a panel returning to the tree listens for notifications and
        // view changes again.
        if (!IsNodeReady()) return;
        InventorySettings.Changed += OnViewChanged;
        Session.NotifyReceived += OnNotify;
    }

    public override void _ExitTree()
    {
        InventorySettings.Changed -= OnViewChanged;
        Session.NotifyReceived -= OnNotify;
    }
}
