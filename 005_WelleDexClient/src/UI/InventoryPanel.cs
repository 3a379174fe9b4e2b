/*
 * Builds and runs the character inventory window: equipment slots around a paper-doll preview, a
 * backpack drawn either as a paged grid (classic view) or as a sorted box of uniform slots (modern
 * view), and a footer with gold and carried weight. State comes from session notifications. An
 * "inventory-open" message replaces Gold, the load limits, Equipped, Carried and BagContents, and
 * Rebuild then pushes that state into the slot widgets, the grid or uniform box, the count label,
 * the footer and the bag window. Drags, double-clicks and menu choices do not edit those lists;
 * they send session requests such as equip, item-move or drop. The display changes when the next
 * inventory message arrives. The nested BagWindow reads the same lists to show one container's
 * contents, and _Ready must build the widgets before Rebuild or UpdateFooter do anything.
 */
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>NWN-style inventory: equipment slots around a paper doll beside a paged
/// backpack grid. Right-click an item for the same options the double-click offers.</summary>
public partial class InventoryPanel : UiTheme.Window
{
    /// <summary>
    /// Must be set before _Ready runs, because _Ready subscribes to its events and the doll preview
    /// receives it. Create assigns it right after making the window.
    /// </summary>
    public ClientSession Session = null!;

    /// <summary>Picks the ground point under a screen position, for drops into the world.</summary>
    public Func<Vector2, System.Numerics.Vector3?> PickGround = null!;

    /// <summary>Set while a store is open — the menu then offers Sell.</summary>
    public Func<ItemEntry, bool>? SellHandler;

    /// <summary>
    /// Only used when SellHandler is also set: ShowMenu passes it to the radial menu only together
    /// with a sell action.
    /// </summary>
    public Func<ItemEntry, bool>? CanSellHandler;

    /// <summary>When set — a container is open — the menu offers Put in container,
    /// sending the item straight in.</summary>
    public Action<ItemEntry>? PutHandler;

    /// <summary>Right-click Examine hands the item to this.</summary>
    public Action<uint>? Examine;

    /// <summary>
    /// Replaced by "inventory-open" and "gold-changed" messages for the controlled creature; the
    /// footer reads it through UpdateFooter.
    /// </summary>
    public int Gold { get; private set; }
    /// <summary>
    /// This and the two load limits default to 0 when an inventory message omits them. UpdateFooter
    /// treats a 0 limit as no limit.
    /// </summary>
    public int Weight { get; private set; }
    public int NormalLoad { get; private set; }
    public int HeavyLoad { get; private set; }

    /// <summary>The radial item menu. Without one — and for bags, or while a container
    /// is open — the flat options menu is used.</summary>
    public RadialMenu? Radial;

    /// <summary>
    /// Items lying directly in the backpack, with Bag 0. Each inventory message replaces the whole
    /// list rather than merging into it.
    /// </summary>
    public List<ItemEntry> Carried { get; private set; } = new();

    /// <summary>Items grouped by the container they're inside.</summary>
    public Dictionary<uint, List<ItemEntry>> BagContents { get; private set; } = new();
    /// <summary>
    /// Keyed by equipment slot number. Built with ToDictionary, so two equipped entries with the
    /// same slot in one message would throw while parsing.
    /// </summary>
    public Dictionary<int, ItemEntry> Equipped { get; private set; } = new();
    /// <summary>
    /// Taken from the message's "grid" object, falling back to GridSpec.Backpack when it is absent.
    /// </summary>
    public GridSpec Grid { get; private set; } = GridSpec.Backpack;
    /// <summary>
    /// Falls back to its previous value when a message carries no "bagGrid", so the last known bag
    /// layout persists between messages.
    /// </summary>
    public GridSpec BagGrid { get; private set; } = new(10, 6, 0);

    /// <summary>Fired when the contents change, so rulesets can refresh a carrying
    /// display of their own without reading the grid.</summary>
    public event Action? Changed;

    /// <summary>
    /// Equipment slot number to widget, filled by MakeEquipSlot as the doll is built. Rebuild walks
    /// it to put each equipped item, or nothing, into its slot.
    /// </summary>
    private readonly Dictionary<int, ItemSlot> _slots = new();

    // Equipment slots, grouped by function.
    private static readonly (int Slot, string Icon, string Name)[] LeftColumn =
    {
        (0, "helm", "Head"), (9, "amulet", "Neck"),
        (6, "cloak", "Cloak"), (1, "armor", "Armour"),
        (10, "belt", "Belt"),
    };
    /// <summary>
    /// The numbers are equipment slot indices that Fits tests as bits of an item's Slots mask. For
    /// example, slot 8 (Right ring) accepts only items whose mask has bit 1 &lt;&lt; 8 = 256 set.
    /// </summary>
    private static readonly (int Slot, string Icon, string Name)[] RightColumn =
    {
        (3, "gloves", "Arms"), (8, "ring", "Right ring"),
        (7, "ring", "Left ring"), (2, "boots", "Boots"),
    };
    /// <summary>
    /// Drawn at full SlotSize in a row under the doll, not in a side column.
    /// </summary>
    private static readonly (int Slot, string Icon, string Name)[] WeaponRow =
    {
        (4, "weapon", "Main hand"), (5, "offhand", "Off hand"),
    };
    /// <summary>
    /// Drawn at 46 pixels, smaller than the 58-pixel weapon slots beside them.
    /// </summary>
    private static readonly (int Slot, string Icon, string Name)[] AmmoRow =
    {
        (11, "arrows", "Arrows"), (13, "bolts", "Bolts"),
        (12, "bullets", "Bullets"),
    };

    /// <summary>The open bag's window — one, reused for whichever bag was opened last.</summary>
    private BagWindow? _bag;

    /// <summary>
    /// The window starts 900 wide with a 0 height, so its height comes from its content's minimum
    /// size.
    /// </summary>
    public static InventoryPanel Create(ClientSession session)
    {
        var panel = UiTheme.Window.Create<InventoryPanel>("Inventory", new Vector2(900, 0), null);
        panel.Session = session;
        return panel;
    }

    /// <summary>
    /// Order matters here: the doll, backpack and footer widgets must exist before ApplyView runs
    /// at the end, because ApplyView and Rebuild return early while those fields are still null.
    /// </summary>
    public override void _Ready()
    {
        var row = Ui.HBox(16);
        row.SizeFlagsVertical = SizeFlags.ExpandFill;
        Body.AddChild(row);
        row.AddChild(BuildDoll());
        row.AddChild(BuildBackpack());
        Body.AddChild(BuildFooter());

        _menu = new PopupMenu { Theme = GameTheme.Theme };
        _menu.IdPressed += OnMenu;
        AddChild(_menu);

        // Inventory, gold, equipment and ground-carry messages all arrive through OnNotify.
        Session.NotifyReceived += OnNotify;
        Session.ControlledChanged += ControlChanged;
        // The control-change handler is removed when the panel leaves the tree, so the session
        // stops calling into it.
        TreeExiting += () => Session.ControlledChanged -= ControlChanged;
        InventorySettings.Changed += ApplyView;
        // Hiding the inventory also closes the bag window, which only makes sense next to it.
        VisibilityChanged += () =>
        {
            if (!Visible)
            {
                _bag?.Close();
                return;
            }
            // Positioning happens on the first showing only, so a window the player has moved
            // keeps its place when reopened.
            if (_placed)
            {
                return;
            }
            _placed = true;
            // First showing: against the right edge, roughly centred vertically.
            Callable.From(() =>
            {
                // Deferred so the minimum size reflects the laid-out contents. On a 1920×1080
                // screen with a 900×600 window, X = max(16, 1920 − 900 − 32) = 988 and Y = max(16,
                // (1080 − 600) / 2 − 24) = 216.
                var screen = GetViewportRect().Size;
                var size = GetCombinedMinimumSize();
                Position = new Vector2(Math.Max(16f, screen.X - size.X - 32f), Math.Max(16f, (screen.Y - size.Y) / 2f - 24f));
            }).CallDeferred();
        };
        ApplyView();
    }

    /// <summary>
    /// Stacks the creature's name, then the left slot column, the preview and the right slot column
    /// side by side, then the weapon and ammo row. Every slot widget created here is registered in
    /// _slots.
    /// </summary>
    private Control BuildDoll()
    {
        var card = new PanelContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        var doll = Styles.Card(14);
        doll.BgColor = Palette.Bg2 with { A = 0.7f };
        card.AddThemeStyleboxOverride("panel", doll);
        var box = Ui.VBox(10);
        card.AddChild(box);

        // Left empty here; Rebuild fills it with the controlled creature's name.
        _name = Ui.Text("", Ui.TextStyle.Title, Palette.AccentBright, 18);
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        // Truncate — a long name must never widen the panel past its cap.
        _name.ClipText = true;
        box.AddChild(_name);

        var stage = Ui.HBox(10);
        stage.SizeFlagsVertical = SizeFlags.ExpandFill;
        box.AddChild(stage);
        stage.AddChild(SlotColumn(LeftColumn));
        // The preview receives the session directly and expands to fill the space between the two
        // slot columns.
        stage.AddChild(new PaperDollPreview
        {
            Session = Session,
            CustomMinimumSize = new Vector2(196, 330),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        });
        stage.AddChild(SlotColumn(RightColumn));

        // Main hand, off hand, then the smaller ammo slots beside them.
        var hand = Ui.HBox(8);
        hand.Alignment = BoxContainer.AlignmentMode.Center;
        foreach (var (slot, icon, name) in WeaponRow)
        {
            hand.AddChild(MakeEquipSlot(slot, icon, name, SlotSize));
        }
        // A fixed 10-pixel gap between the weapon and ammo slots. It ignores the mouse so drags
        // and clicks pass through it.
        hand.AddChild(new Control { CustomMinimumSize = new Vector2(10, 0), MouseFilter = MouseFilterEnum.Ignore });
        var ammo = Ui.HBox(6);
        // ShrinkEnd lines the 46-pixel ammo slots up with the bottom of the 58-pixel weapon slots
        // instead of the top.
        ammo.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        foreach (var (slot, icon, name) in AmmoRow)
        {
            ammo.AddChild(MakeEquipSlot(slot, icon, name, 46));
        }
        hand.AddChild(ammo);
        box.AddChild(hand);
        return card;
    }

    /// <summary>
    /// A spacer is inserted only before the second and later slots, so n slots get n − 1 spacers.
    /// The five-slot left column gets four spacers and no padding at its ends.
    /// </summary>
    private Control SlotColumn((int Slot, string Icon, string Name)[] slots)
    {
        var column = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 8);
        for (var i = 0; i < slots.Length; i++)
        {
            // Slots stay slot-sized; expanding spacers between them spread the column
            // over the doll's height.
            if (i > 0)
            {
                column.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
            }

            var (slot, icon, name) = slots[i];
            column.AddChild(MakeEquipSlot(slot, icon, name, SlotSize));
        }
        return column;
    }

    private const int SlotSize = 58;

    /// <summary>
    /// The widget accepts drags from the backpack, a bag or the ground, but only if the item's slot
    /// mask allows this slot. Double-click unequips, and right-click opens the same menu as the
    /// backpack.
    /// </summary>
    private ItemSlot MakeEquipSlot(int slot, string? icon, string name, int size)
    {
        var widget = ItemSlot.Create(size, icon, name);
        widget.EquipSlot = slot;
        widget.DragSource = "equip";
        widget.CanAccept = d =>
            d.Source is "pack" or "bag" or "ground" && Fits(d.Item, slot);
        // A ground item is equipped straight from the world with "equip-ground". Backpack and bag
        // items use plain "equip", both naming the target slot.
        widget.Accept = d => Session.Request(d.Source == "ground" ? "equip-ground" : "equip",
            new { item = d.Item.Id, slot });
        widget.DoubleClicked = item => Session.Request("unequip", new { item = item.Id });
        widget.ContextRequested = (item, at) => ShowMenu(item, at);
        widget.DroppedOnWorld = d => DropOnWorld(d.Item);
        widget.TooltipExtra = _ => new ItemTooltip.Extra
        {
            Hint = $"{name}  ·  double-click to take off  ·  right-click for options",
        };
        // A second call with the same slot number would replace the earlier widget in the map.
        _slots[slot] = widget;
        return widget;
    }

    /// <summary>
    /// An item with no Info never fits. Otherwise slot 4 (Main hand) needs bit 16 set in
    /// info.Slots.
    /// </summary>
    private static bool Fits(ItemEntry item, int slot) =>
        item.Info is { } info && (info.Slots & 1 << slot) != 0;

    // ------------------------------------------------------------------------
    // Backpack grid

    private Control BuildBackpack()
    {
        // Builds the header (title, count, sort, arrange, view toggles), the filter chips, the
        // classic paged grid with its hint, and the modern scrolling slot box. ApplyView shows
        // only one of the two bodies at a time.
        var panel = Ui.VBox(10);
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var header = Ui.HBox(6);
        header.AddChild(Ui.Text("Backpack", Ui.TextStyle.Title, Palette.AccentBright, 18));
        _count = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
        _count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        header.AddChild(_count);
        header.AddChild(Ui.Spacer());
        _sort = new OptionButton { FocusMode = FocusModeEnum.None, TooltipText = "Sort (modern view)" };
        // The list order is load-bearing: Sorted switches on the selected index, with 0 as grid
        // order and 1 to 4 as Type, Name, Value and Weight.
        foreach (var s in new[] { "Grid order", "Type", "Name", "Value", "Weight" })
        {
            _sort.AddItem(s);
        }
        // Changing the sort only changes the modern view's order. Rebuild ignores it in the
        // classic view.
        _sort.ItemSelected += _ => Rebuild();
        _sort.AddThemeFontSizeOverride("font_size", 13);
        header.AddChild(_sort);
        // The repacking is done by the server; the new layout arrives with the next inventory
        // message.
        header.AddChild(IconButton.Create("arrange", "Arrange: repack the backpack, largest items first", pressed: () =>
            Session.Request("inventory-arrange")));
        header.AddChild(new VSeparator());
        // These buttons only change the setting. The settings change event then calls ApplyView,
        // which swaps the bodies and updates both buttons' pressed state.
        _viewGrid = IconButton.Create("grid", "Classic view: the original grid", pressed: () => InventorySettings.ModernView = false);
        _viewList = IconButton.Create("list", "Modern view: uniform slots, sorting", pressed: () => InventorySettings.ModernView = true);
        // Toggle mode lets the active view's button stay pressed. ApplyView sets that state
        // without signals so it does not trigger itself.
        _viewGrid.ToggleMode = _viewList.ToggleMode = true;
        header.AddChild(_viewGrid);
        header.AddChild(_viewList);
        panel.AddChild(header);

        _filters = Ui.HBox(6);
        // One chip per enum value, in enum order. ShowFilter treats chip i as filter value i.
        foreach (ItemFilter f in Enum.GetValues<ItemFilter>())
        {
            _filters.AddChild(FilterChip(f));
        }
        panel.AddChild(_filters);

        var gridRow = Ui.HBox(8);
        gridRow.SizeFlagsVertical = SizeFlags.ExpandFill;
        // Holder 0 marks the backpack, matching the Bag value of 0 that inventory parsing gives to
        // items not inside a container.
        _grid = new ItemGrid { Spec = Grid, Cell = CellSize, Holder = 0, DragSource = "pack" };
        // Every accepted drop, whatever its source, goes to DropOnGrid with the target cell.
        _grid.AcceptsFrom = d => d.Source is "pack" or "equip" or "container" or "bag" or "ground";
        _grid.Dropped = DropOnGrid;
        _grid.DoubleClicked = Primary;
        _grid.ContextRequested = (item, at) => ShowMenu(item, at);
        _grid.DroppedOnWorld = d => DropOnWorld(d.Item);
        _grid.TooltipExtra = PackTooltip;
        // In the classic view the filter does not remove items from their cells; it only decides
        // which items this predicate reports to the grid.
        _grid.Highlight = item => _filter == ItemFilter.All || item.Filter == _filter;
        var frame = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        frame.AddThemeStyleboxOverride("panel", Styles.Inset(6));
        frame.AddChild(_grid);
        gridRow.AddChild(frame);
        _pages = GridPageTabs.Create(_grid);
        _pages.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        gridRow.AddChild(_pages);
        _classic = gridRow;

        var hint = Ui.Text("Drag to move or swap  ·  onto the doll to equip  ·  outside the window to drop", Ui.TextStyle.Caption, Palette.TextMuted);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(540, 0);
        // The hint sits under the grid and is shown and hidden with it.
        var gridColumn = Ui.VBox(8);
        gridColumn.AddChild(gridRow);
        gridColumn.AddChild(hint);
        // This assignment is what ApplyView shows and hides, so the hint under the grid goes with
        // it.
        _classic = gridColumn;
        panel.AddChild(gridColumn);

        // In the modern view, a drop anywhere on the box goes to IntoPack with no target cell.
        var box = new ItemDropArea { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeStyleboxOverride("panel", Styles.Inset(8));
        box.CanAccept = AcceptsIntoPack;
        box.Accept = IntoPack;
        // The scroll gives the box its size, so a long list scrolls instead of
        // growing the window.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(ModernColumns * (ModernSlot + 6) + 20, 320) };
        // The scroll's minimum width is 9 × (56 + 6) + 20 = 578 pixels: nine slots with their
        // 6-pixel gaps plus a margin.
        box.AddChild(scroll);
        _uniform = new GridContainer { Columns = ModernColumns };
        _uniform.AddThemeConstantOverride("h_separation", 6);
        _uniform.AddThemeConstantOverride("v_separation", 6);
        scroll.AddChild(_uniform);
        _modern = box;
        panel.AddChild(box);
        return panel;
    }

    /// <summary>
    /// Does the same as clicking a chip, so other code can select a filter; the matching chip is
    /// pressed without firing its handler.
    /// </summary>
    public void ShowFilter(ItemFilter f)
    {
        _filter = f;
        var chips = _filters.GetChildren(false).OfType<Button>().ToList();
        for (var i = 0; i < chips.Count; i++)
        {
            chips[i].SetPressedNoSignal(i == (int)f);
        }
        Rebuild();
    }

    /// <summary>
    /// Sets the classic grid's page directly and refreshes the page tabs to match.
    /// </summary>
    public void ShowPage(int page)
    {
        _grid.Page = page;
        _pages.Refresh();
    }

    /// <summary>Moves one step around whichever tab row is showing.</summary>
    public void Cycle(int step)
    {
        // In the modern view this steps through the filters; in the classic view it steps through
        // the grid pages.
        if (!Visible)
        {
            return;
        }
        if (InventorySettings.ModernView)
        {
            var all = Enum.GetValues<ItemFilter>();
            // Wraps in both directions. With five filters, current 0 and step −1: −1 % 5 = −1,
            // then (0 − 1 + 5) % 5 = 4, the last filter. A step of −6 gives the same result.
            ShowFilter(all[((int)_filter + step % all.Length + all.Length) % all.Length]);
            return;
        }
        // With a single page there is nothing to cycle. The return also keeps the modulo below
        // from dividing by zero when Pages is 0.
        if (_grid.Spec.Pages <= 1)
        {
            return;
        }
        // Same wrapping as the filters. With 3 pages on page 2 and step +1: (2 + 1 + 3) % 3 = 0,
        // the first page.
        ShowPage((_grid.Page + step % _grid.Spec.Pages + _grid.Spec.Pages) % _grid.Spec.Pages);
    }

    /// <summary>
    /// Clicking a chip sets the filter, presses only that chip and rebuilds. Each chip starts
    /// pressed only if it matches the current filter.
    /// </summary>
    private Button FilterChip(ItemFilter f) =>
        ItemUi.Chip(ItemUi.FilterIcon(f), f == ItemFilter.All ? "All" : "", ItemUi.FilterName(f),
            f == _filter, b => { _filter = f; foreach (var chip in _filters.GetChildren(false).OfType<Button>()) chip.SetPressedNoSignal(chip == b); Rebuild(); });

    // ------------------------------------------------------------------------

    private const int ModernColumns = 9;
    private const int ModernSlot = 56;
    /// <summary>
    /// 45 cells is five full rows of the nine modern columns.
    /// </summary>
    private const int MinCells = 45; // always show at least five rows, even empty

    /// <summary>One backpack cell's size.</summary>
    private const float CellSize = 54f;

    private ItemGrid _grid = null!;
    private GridPageTabs _pages = null!;
    private Control _classic = null!;
    private Control _modern = null!;
    private GridContainer _uniform = null!;
    private HBoxContainer _filters = null!;
    private OptionButton _sort = null!;
    private IconButton _viewGrid = null!;
    private IconButton _viewList = null!;

    /// <summary>
    /// Removes the handler added in _Ready, so settings changes stop reaching a panel that has left
    /// the tree.
    /// </summary>
    public override void _ExitTree() => InventorySettings.Changed -= ApplyView;

    /// <summary>Swaps between the gridded backpack and the uniform slot box — same
    /// contents, same doll, only the carried block is drawn two ways.</summary>
    private void ApplyView()
    {
        // The setting can change before _Ready has built the widgets; this guard lets the call do
        // nothing then.
        if (_classic == null)
        {
            return;
        }
        // The sort box is shown only in the modern view, the only view whose order it affects.
        var modern = InventorySettings.ModernView;
        _classic.Visible = !modern;
        _modern.Visible = modern;
        _sort.Visible = modern;
        _viewGrid.SetPressedNoSignal(!modern);
        _viewList.SetPressedNoSignal(modern);
        Rebuild();
        // The window is sized by its minimum size — let it shrink or grow now.
        Callable.From(() => { if (IsInsideTree()) ResetSize(); }).CallDeferred();
    }

    /// <summary>
    /// A strip with a drop-gold button, the gold total, a load warning, and a weight figure and
    /// bar. UpdateFooter fills all of it.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new PanelContainer();
        // Docked flat under the two columns, sharing the panel's own edges.
        footer.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.25f), 10,
            Palette.Line, 1, 14, 9, 0, 0.45f));
        var row = Ui.HBox(10);
        footer.AddChild(row);

        // Opens the gold-drop dialog described at DropGold.
        var gold = IconButton.Create("gold", "Drop gold", 28, 20, DropGold);
        gold.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(gold);
        _gold = Ui.Text("0", Ui.TextStyle.Number, Palette.AccentBright);
        _gold.TooltipText = "Gold pieces";
        // Labels ignore the mouse by default in Godot. Pass lets this one receive hovers so its
        // tooltip can show.
        _gold.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(_gold);
        row.AddChild(Ui.Spacer());

        _loadNote = Ui.Text("", Ui.TextStyle.Small, Palette.Warning);
        _loadNote.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_loadNote);
        var weightIcon = Icons.Rect("weight", 15, Palette.TextSecondary);
        weightIcon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(weightIcon);
        _weightText = Ui.Text("", Ui.TextStyle.Small, Palette.Text);
        _weightText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_weightText);
        _weightBar = new Bar { CustomMinimumSize = new Vector2(150, 8), ShowText = false, SizeFlagsVertical = SizeFlags.ShrinkCenter, Radius = 3 };
        row.AddChild(_weightBar);
        return footer;
    }

    /// <summary>
    /// When the controlled creature changes, the shown contents belong to the old one, so the
    /// panel, bag window and menu all close rather than showing stale items.
    /// </summary>
    private void ControlChanged(uint _)
    {
        Close();
        _bag?.Close();
        _menu.Hide();
    }

    /// <summary>
    /// Opening the panel asks for fresh contents. The previous state shows until the
    /// "inventory-open" reply rebuilds it.
    /// </summary>
    public void Toggle()
    {
        if (Visible)
        {
            Close();
        }
        else
        {
            Visible = true;
            Session.Request("inventory");
        }
    }

    private void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            // A refusal for the creature being controlled closes everything, the same as a control
            // change.
            case "inventory-denied":
                if (m.Subject == Session.ControlledId)
                {
                    ControlChanged(m.Subject);
                }

                break;

            case "ground-item-carry":
                ReceiveGroundItem(m);
                break;

            // Replies about any creature other than the controlled one are ignored, so a late
            // reply after a switch cannot fill the panel with the wrong items.
            case "inventory-open":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var root = doc.RootElement;
                    var subject = root.GetProperty("creature").GetUInt32();
                    if (subject != Session.ControlledId)
                    {
                        break;
                    }

                    Gold = root.GetProperty("gold").GetInt32();
                    // Weight and both load limits are optional and become 0 when missing.
                    Weight = root.TryGetProperty("weight", out var w) ? w.GetInt32() : 0;
                    NormalLoad = root.TryGetProperty("normalLoad", out var n) ? n.GetInt32() : 0;
                    HeavyLoad = root.TryGetProperty("heavyLoad", out var h) ? h.GetInt32() : 0;
                    Grid = GridSpec.From(root, "grid", GridSpec.Backpack);
                    BagGrid = GridSpec.From(root, "bagGrid", BagGrid);
                    // Equipped entries carry their own slot number, which becomes the map key.
                    Equipped = root.GetProperty("equipped").EnumerateArray()
                        .Select(e => ItemEntry.From(e, e.GetProperty("slot").GetInt32()))
                        .ToDictionary(e => e.Slot);
                    // Items inside a container carry that container's id — split them out
                    // so the bag window draws its own.
                    var all = root.GetProperty("items").EnumerateArray()
                        .Select(e =>
                        {
                            // An item with no "container", or with the creature's own id as
                            // container, is in the backpack and gets Bag 0. With creature 42, an
                            // item in container 42 goes to Carried, and one in container 77 goes
                            // to BagContents[77].
                            var bag = e.TryGetProperty("container", out var c) ? c.GetUInt32() : subject;
                            return ItemEntry.From(e, -1) with { Bag = bag == subject ? 0 : bag };
                        })
                        .ToList();
                    Carried = all.Where(i => i.Bag == 0).ToList();
                    BagContents = all.Where(i => i.Bag != 0).GroupBy(i => i.Bag).ToDictionary(g => g.Key, g => g.ToList());
                    // Changed fires after the rebuild, so listeners see the new Gold, weights and
                    // lists.
                    Rebuild();
                    Changed?.Invoke();
                }

                break;

            // Gold alone changed: only the footer updates, with no full rebuild.
            case "gold-changed":
                if (m.Subject != Session.ControlledId)
                {
                    break;
                }

                using (var doc = JsonDocument.Parse(m.Json))
                {
                    Gold = doc.RootElement.GetProperty("gold").GetInt32();
                    UpdateFooter();
                    Changed?.Invoke();
                }

                break;

            case "creature-equipment":
                // Re-ask while open so the slots follow the change.
                if (m.Subject == Session.ControlledId && Visible)
                {
                    // The request goes out only while the panel is open; a closed panel gets fresh
                    // data when Toggle opens it.
                    Session.Request("inventory");
                }

                break;
        }
    }

    /// <summary>
    /// Reads the sort box's selected index, and falls to grid order when the box is not built. Grid
    /// order sorts by row then column, with unplaced items (negative Y) last. Value and Weight sort
    /// descending, counting a missing Info as 0, and break ties by name.
    /// </summary>
    private IEnumerable<ItemEntry> Sorted(IEnumerable<ItemEntry> items) => _sort?.Selected switch
    {
        1 => items.OrderBy(i => i.Filter).ThenBy(i => i.Info?.Type).ThenBy(i => i.Name),
        2 => items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase),
        3 => items.OrderByDescending(i => i.Info?.Value ?? 0).ThenBy(i => i.Name),
        4 => items.OrderByDescending(i => i.Info?.Weight ?? 0).ThenBy(i => i.Name),
        _ => items.OrderBy(i => i.Y < 0 ? int.MaxValue : i.Y).ThenBy(i => i.X),
    };

    private void Rebuild()
    {
        // Nothing is built before _Ready, so a message arriving earlier only updates the
        // properties.
        if (_grid == null)
        {
            return;
        }
        var content = Session.Content;
        var who = Session.Controlled?.DisplayName;
        // An empty or missing display name clears the label; otherwise NwnText.Strip is applied
        // first.
        _name.Text = who is { Length: > 0 } n ? NwnText.Strip(n) : "";
        foreach (var (slot, widget) in _slots)
        {
            // Slots with no equipped entry get null, which clears anything left from the previous
            // inventory.
            widget.SetItem(Equipped.GetValueOrDefault(slot), content);
        }

        var visibleCount = Carried.Count(i => _filter == ItemFilter.All || i.Filter == _filter);
        if (!InventorySettings.ModernView)
        {
            _grid.Spec = Grid;
            _grid.SetItems(Carried, content);
            _pages.Refresh();
        }
        else
        {
            foreach (var child in _uniform.GetChildren())
            {
                // Removing each child before QueueFree empties the container at once, since
                // freeing is deferred. New slots then lay out from the first cell instead of after
                // the old ones.
                _uniform.RemoveChild(child);
                child.QueueFree();
            }

            // Unlike the classic grid, the modern view leaves out items that fail the filter and
            // orders the rest with Sorted.
            var items = Sorted(Carried.Where(i => _filter == ItemFilter.All || i.Filter == _filter)).ToList();
            foreach (var item in items)
            {
                var slot = ItemSlot.Create(ModernSlot, null, "");
                slot.SetItem(item, content);
                slot.DragSource = "pack";
                slot.CanAccept = AcceptsIntoPack;
                slot.Accept = IntoPack;
                slot.DoubleClicked = Primary;
                slot.ContextRequested = ShowMenu;
                slot.DroppedOnWorld = d => DropOnWorld(d.Item);
                slot.TooltipExtra = PackTooltip;
                _uniform.AddChild(slot);
            }
            // Rounds up to whole rows and always leaves at least one empty slot to drop on. With
            // 10 items, (10 + 9) / 9 × 9 = 18, raised to the 45 minimum. With 45 items, (45 + 9) /
            // 9 × 9 = 54.
            var cells = Math.Max(MinCells, (items.Count + ModernColumns) / ModernColumns * ModernColumns);
            // The padding slots hold nothing and only take drops into the pack; they have no drag
            // source, click or menu.
            for (var i = items.Count; i < cells; i++)
            {
                var slot = ItemSlot.Create(ModernSlot, null, "");
                slot.CanAccept = AcceptsIntoPack;
                slot.Accept = IntoPack;
                _uniform.AddChild(slot);
            }
        }

        // Summed, not counted — an item may take more than one cell.
        var used = Carried.Sum(i => i.W * i.H);
        // Pages of 0 count as 1. A 10-wide grid with 6 rows per page and 2 pages gives 10 × 6 × 2
        // = 120 cells.
        var cap = Grid.Width * Grid.PageHeight * Math.Max(1, Grid.Pages);
        // Shows "N items" when unfiltered, or "shown of total" under a filter. The cell usage
        // counts every carried item either way.
        _count.Text = $"{(_filter == ItemFilter.All ? $"{Carried.Count} items" : $"{visibleCount} of {Carried.Count}")}"
            + $"  ·  {used}/{cap} cells";

        UpdateFooter();
        // The bag window follows every rebuild, which is also where it notices that its bag has
        // gone.
        _bag?.Refresh();
    }

    private void UpdateFooter()
    {
        // Guards against gold messages arriving before the footer is built.
        if (_gold == null)
        {
            return;
        }
        _gold.Text = Gold.ToString("N0");
        // Without a known normal load, the bar's limit is the current weight itself, at least 1.
        // The bar then reads full instead of dividing by zero: weight 0 with no limits sets the
        // bar to 0 of 1.
        var cap = NormalLoad > 0 ? NormalLoad : Math.Max(Weight, 1);
        // The first figure loses its " lb" suffix so the unit appears once, after the limit.
        _weightText.Text = ItemText.Weight(Weight).Replace(" lb", "") + " / " + ItemText.Weight(cap);
        _weightBar.Set(Weight, cap);
        var over = HeavyLoad > 0 && Weight > HeavyLoad;
        var encumbered = NormalLoad > 0 && Weight > NormalLoad;
        // Overloaded takes precedence over encumbered, and each check only applies when its limit
        // is above 0.
        var tint = over ? Palette.Danger : encumbered ? Palette.Warning : Palette.Accent;
        _weightBar.Fill = tint;
        _weightBar.FillTop = tint.Lightened(0.3f);
        _weightText.TooltipText = $"Carried weight. Encumbered above {ItemText.Weight(NormalLoad)}, overloaded above {ItemText.Weight(HeavyLoad)}.";
        _weightText.MouseFilter = MouseFilterEnum.Pass;
        _loadNote.Text = over ? "Overloaded" : encumbered ? "Encumbered" : "";
        _loadNote.AddThemeColorOverride("font_color", over ? Palette.Danger : Palette.Warning);
    }

    // ------------------------------------------------------------------------
    // Drops onto the grid

    private ItemTooltip.Extra PackTooltip(ItemEntry item) => new()
    {
        Hint = $"Double-click to {PrimaryVerb(item)}  ·  drag to move, equip or drop  ·  right-click for options",
    };

    /// <summary>Bags open, usable non-gear is used, gear is equipped, the rest examined.</summary>
    private static string PrimaryVerb(ItemEntry item) => item.IsBag ? "open"
        : item.Info?.Usable == true && item.Info.Slots == 0 ? "use"
        : item.Info?.Slots > 0 ? "equip" : "examine";

    /// <summary>
    /// "pack" is left out: in the modern view a backpack item dropped on the box has no cell to
    /// move to.
    /// </summary>
    private bool AcceptsIntoPack(ItemDrag d) => d.Source is "equip" or "container" or "store" or "bag" or "ground";

    /// <summary>
    /// No cell is given, so where the item lands is left to the server. A "bag" source sends
    /// item-move with no target, which takes the item out of its bag into the pack.
    /// </summary>
    private void IntoPack(ItemDrag d)
    {
        d.ServerPlacementSound = d.Source is "container" or "ground" or "store";
        switch (d.Source)
        {
            case "ground":
                Session.Request("pickup", new { item = d.Item.Id });
                break;
            case "equip":
                Session.Request("unequip", new { item = d.Item.Id });
                break;
            case "container":
                Session.Request("container-take", new { item = d.Item.Id });
                break;
            case "store":
                Session.Request("store-buy", new { item = d.Item.Id });
                break;
            case "bag":
                Session.Request("item-move", new { item = d.Item.Id });
                break;
        }
    }

    /// <summary>
    /// Grid drops carry the target cell. The default branch covers pack, equip and bag sources.
    /// Store drags are never accepted by the grid, so they never reach here.
    /// </summary>
    private void DropOnGrid(ItemDrag d, int x, int y)
    {
        d.ServerPlacementSound = d.Source is "container" or "ground" or "store";
        switch (d.Source)
        {
            case "ground":
                Session.Request("pickup", new { item = d.Item.Id, x, y });
                break;
            case "container":
                Session.Request("container-take", new { item = d.Item.Id, x, y });
                break;
            default:
                Session.Request("item-move", new { item = d.Item.Id, x, y });
                break;
        }
    }

    // ------------------------------------------------------------------------
    // Right-click menu and double-click

    /// <summary>Double-click does what the item itself suggests — a bag opens,
    /// something usable gets used, equipment gets equipped, and anything else
    /// falls back to Examine.</summary>
    private void Primary(ItemEntry item)
    {
        // Uses the same PrimaryVerb as the tooltip, so the hint always names what the double-click
        // does.
        switch (PrimaryVerb(item))
        {
            case "open":
                OpenBag(item);
                break;
            case "use":
                Session.Request("item-use", new { item = item.Id });
                break;
            case "equip":
                Session.Request("equip", new { item = item.Id });
                break;
            default:
                Examine?.Invoke(item.Id);
                break;
        }
    }

    /// <summary>Throws an item on the ground — plot items never drop, and anything
    /// worth 1000 gold or more asks first.</summary>
    private void Drop(ItemEntry item)
    {
        // A plain drop sends only the item id, with no area or position.
        Drop(item, new { item = item.Id });
    }

    /// <summary>
    /// Shared by menu drops and world drops. Plot items are refused silently. An item worth 1000 or
    /// more asks first; one with no Info counts as value 0 and drops straight away.
    /// </summary>
    private void Drop(ItemEntry item, object request)
    {
        if (item.Info?.Plot == true)
        {
            return;
        }
        if ((item.Info?.Value ?? 0) >= 1000)
        {
            ConfirmOverlay.Show(this, "Drop item?",
                $"Drop {item.Name} on the ground?", "Drop", () => Session.Request("drop", request));
            return;
        }
        Session.Request("drop", request);
    }

    private PopupMenu _menu = null!;
    /// <summary>
    /// The item the flat menu was opened for. OnMenu reads it because the menu's signal carries
    /// only the chosen id.
    /// </summary>
    private ItemEntry? _menuItem;
    private ItemFilter _filter;
    private Label _count = null!;
    private Label _gold = null!;
    private Label _weightText = null!;
    private Label _name = null!;
    private Label _loadNote = null!;
    private Bar _weightBar = null!;
    /// <summary>
    /// Set on the first showing so the automatic placement runs only once.
    /// </summary>
    private bool _placed;

    /// <summary>
    /// Without a visibility check, the radial falls back to whether this panel is visible in the
    /// tree.
    /// </summary>
    public void ShowMenu(ItemEntry item, Vector2 at) => ShowMenu(item, at, null);

    /// <summary>Right-click or card menu — the open radial follows its card while
    /// it stays visible, so the wheel travels with the window being dragged.</summary>
    public void ShowMenu(ItemEntry item, Vector2 at, Func<bool>? visible)
    {
        // The radial is used only for non-bag items while no container is open and a radial
        // exists. Every other case builds the flat popup below.
        if (!item.IsBag && PutHandler == null && Radial is { } radial)
        {
            var sell = SellHandler;
            // Sell and its availability check are passed only while a store is open; otherwise the
            // radial receives null for both.
            radial.OpenInventory(item, at, this, visible ?? (() => IsVisibleInTree()),
                i => Drop(i), ShowSplit, null,
                sell != null ? i => sell(i) : null, sell != null ? CanSellHandler : null);
            return;
        }
        // Each entry's id is the case OnMenu switches on, so ids and cases must stay paired.
        _menuItem = item;
        _menu.Clear();
        _menu.AddSeparator(item.Name);
        if (item.IsBag)
        {
            _menu.AddItem("Open", 9);
        }
        // Only equipped entries have Slot 0 or above; carried and bag items are parsed with −1.
        if (item.Slot >= 0)
        {
            _menu.AddItem("Take off", 1);
        }
        else if (item.Info?.Slots > 0)
        {
            _menu.AddItem("Equip", 2);
        }
        if (item.Info?.Usable == true)
        {
            _menu.AddItem("Use", 7);
        }
        _menu.AddItem("Examine", 5);
        // Split needs at least 2 in the stack so the slider range 1 to Stack − 1 is not empty.
        // Equipped stacks are never offered it.
        if (item.Stack > 1 && item.Slot < 0)
        {
            _menu.AddItem("Split stack…", 8);
        }
        if (SellHandler != null && item.Slot < 0)
        {
            _menu.AddItem("Sell", 4);
        }
        if (PutHandler != null && item.Slot < 0)
        {
            _menu.AddItem("Put in container", 6);
        }
        _menu.AddSeparator();
        _menu.AddItem("Drop", 3);
        if (item.Info?.Plot == true)
        {
            // Plot items still show Drop, but disabled, matching the guard in Drop.
            _menu.SetItemDisabled(_menu.GetItemIndex(3), true);
        }
        _menu.ResetSize();
        // The popup is its own window, so its position is in integer screen coordinates.
        _menu.Position = (Vector2I)at;
        _menu.Popup();
    }

    private void OnMenu(long id)
    {
        var item = _menuItem;
        // Nothing to act on if the menu fired without ShowMenu having set an item.
        if (item == null)
        {
            return;
        }
        switch (id)
        {
            case 1:
                Session.Request("unequip", new { item = item.Id });
                break;
            case 2:
                Session.Request("equip", new { item = item.Id });
                break;
            case 3:
                Drop(item);
                break;
            case 4:
                SellHandler?.Invoke(item);
                break;
            case 5:
                Examine?.Invoke(item.Id);
                break;
            case 6:
                PutHandler?.Invoke(item);
                break;
            case 7:
                Session.Request("item-use", new { item = item.Id });
                break;
            case 8:
                SplitStack(item);
                break;
            case 9:
                OpenBag(item);
                break;
        }
    }

    /// <summary>Splits part of a stack off into its own — asks how many go into
    /// the new stack.</summary>
    public void ShowSplit(ItemEntry item)
    {
        // The public entry the radial menu receives for splitting, so it opens the same dialog as
        // the flat menu.
        SplitStack(item);
    }

    /// <summary>Drop gold — asks how many pieces, all of them pre-filled.</summary>
    private void DropGold()
    {
        // Plays the interface button sound once content is loaded, and does nothing before then.
        void Click()
        {
            var content = Session.Content;
            if (content != null)
            {
                ClassicSounds.Play(ClassicAssets.For(content), "gui_button");
            }
        }

        Click();
        // The icon click still sounds, but with no gold there is no dialog.
        if (Gold <= 0)
        {
            return;
        }
        // The count runs from 1 to all the gold carried, starting at all of it.
        var count = new SpinBox { MinValue = 1, MaxValue = Gold, Value = Gold, Step = 1 };
        var dialog = ConfirmOverlay.Show(this, "Drop gold",
            "How many gold pieces do you want to put on the ground?", "Drop",
            () => GoldCarry.Start(this, Session, (int)count.Value, PickGround),
            count);
        // Each button found in the dialog also plays the click sound when pressed.
        foreach (var b in dialog.FindChildren("*", nameof(Button), true, false).OfType<Button>())
        {
            b.Pressed += Click;
        }
    }

    private void SplitStack(ItemEntry item)
    {
        var box = Ui.VBox(6);
        var value = Ui.Text("", Ui.TextStyle.Number, Palette.AccentBright);
        value.HorizontalAlignment = HorizontalAlignment.Center;
        // For a stack of 7 the slider runs 1 to 6 and starts at 7 / 2 = 3 (integer division), so
        // the label first reads "3 | 4".
        var slider = new HSlider
        {
            MinValue = 1,
            MaxValue = item.Stack - 1,
            Value = item.Stack / 2,
            Step = 1,
            CustomMinimumSize = new Vector2(280, 24),
            FocusMode = FocusModeEnum.None,
        };
        void Update() => value.Text = $"{(int)slider.Value}   |   {item.Stack - (int)slider.Value}";
        slider.ValueChanged += _ => Update();
        Update();
        box.AddChild(value);
        box.AddChild(slider);
        ConfirmOverlay.Show(this, "Split stack", $"How many {item.Name} go into the new stack?", "Split",
            () => Session.Request("item-split", new { item = item.Id, count = (int)slider.Value }), box);
    }

    /// <summary>Opens a second window onto a container's contents, which live in the
    /// same item list, tagged by their container id. It sits to the left of the
    /// inventory.</summary>
    public void OpenBag(ItemEntry bag)
    {
        // Created once and added to this panel's parent, so it is a separate window beside the
        // inventory rather than part of its layout.
        if (_bag == null)
        {
            _bag = BagWindow.Create(this);
            GetParent().AddChild(_bag);
        }
        _bag.Show(bag);
        var size = _bag.GetCombinedMinimumSize();
        // Placed 12 pixels left of the inventory and 40 lower, but never past 16 from the screen
        // edge. With the inventory at X 988 and a 480-wide bag, X = 988 − 480 − 12 = 496.
        _bag.Position = new Vector2(Math.Max(16f, Position.X - size.X - 12f), Position.Y + 40f);
    }

    /// <summary>Whether an inventory the player can carry items into is open — the
    /// classic one when it is in use, otherwise this window.</summary>
    private bool ItemInventoryOpen()
    {
        // When a classic inventory exists, its open state decides; this window's visibility counts
        // only when there is none.
        var classic = ClassicInventory.Current;
        if (classic == null)
        {
            return IsVisibleInTree();
        }
        return classic.Inventory.IsOpen;
    }

    /// <summary>
    /// The requested item, area and controlled creature are kept so the server's later reply can be
    /// checked against the situation it was asked in.
    /// </summary>
    private uint _groundRequested;
    private AreaView? _groundArea;
    private uint _groundOwner;
    /// <summary>
    /// Returns false without asking the server when no inventory is open to carry into. Otherwise
    /// it records the request and returns true.
    /// </summary>
    public bool CarryGroundItem(uint id)
    {
        if (!ItemInventoryOpen())
        {
            return false;
        }
        _groundRequested = id;
        _groundArea = Session.Area;
        _groundOwner = Session.ControlledId;
        Session.Request("ground-item-carry", new { item = id });
        return true;
    }

    private void ReceiveGroundItem(NotifyMessage message)
    {
        // The reply is dropped if it is for another item, if the inventory was closed, if the area
        // changed or if control moved to another creature since the request.
        if (message.Subject != _groundRequested || !ItemInventoryOpen() || Session.Area != _groundArea ||
            Session.ControlledId != _groundOwner)
        {
            return;
        }
        // Cleared before parsing, so a repeated reply for the same item is ignored.
        _groundRequested = 0;
        using var document = JsonDocument.Parse(message.Json);
        var current = Session.Area?.Info.AreaId;
        var area = document.RootElement.GetProperty("area").GetUInt32();
        // The server's area id must match the current area's id; otherwise the carry is not
        // started.
        if (current != area)
        {
            return;
        }
        // The carry gets ItemInventoryOpen as a check it can call while the carry is under way.
        GroundItemCarry.Start(this, Session, ItemEntry.From(document.RootElement, -1),
            ItemInventoryOpen);
    }

    public void DropOnWorld(ItemEntry item)
    {
        var area = Session.Area;
        // Nothing happens when there is no area or no ground under the pointer.
        if (area == null || PickGround(ItemDragging.Pointer(this)) is not { } point)
        {
            return;
        }
        // Goes through Drop, so plot items and the 1000-gold confirmation apply here too. The
        // point is sent as an x, y, z array with the area id.
        Drop(item, new { item = item.Id, area = area.Info.AreaId, position = new[] { point.X, point.Y, point.Z } });
    }

    /// <summary>A container's own inventory, shown beside your backpack. One window
    /// is reused for whichever bag was opened last.</summary>
    public partial class BagWindow : UiTheme.Window
    {
        /// <summary>
        /// The owning inventory. The bag window reads its Session, Carried, BagContents and
        /// BagGrid, and reuses its item actions.
        /// </summary>
        private InventoryPanel _inv = null!;
        private ItemGrid _grid = null!;
        /// <summary>
        /// The bag being shown. It is null until Show is first called, and Refresh does nothing
        /// while it is null.
        /// </summary>
        private ItemEntry? _bag;

        /// <summary>
        /// Starts at size 0×0, so its size comes from the scroll's minimum size.
        /// </summary>
        public static BagWindow Create(InventoryPanel inv)
        {
            var window = UiTheme.Window.Create<BagWindow>("Bag", new Vector2(0, 0), "chest");
            window._inv = inv;
            return window;
        }

        public override void _Ready()
        {
            // Holder and Spec are left for Refresh, which sets them for whichever bag is shown.
            _grid = new ItemGrid { Cell = 44, DragSource = "bag", MinRows = 4 };
            // Bags are refused, so a bag cannot be put inside another. Ground, container and store
            // drags are not accepted here.
            _grid.AcceptsFrom = d => d.Source is "pack" or "bag" or "equip" && !d.Item.IsBag;
            // Moves the item into the shown bag at the target cell by naming it as the target.
            // Without a bag there is nothing to aim at, so the drop is ignored.
            _grid.Dropped = (d, x, y) =>
            {
                if (_bag != null)
                {
                    _inv.Session.Request("item-move", new { item = d.Item.Id, x, y, target = _bag.Id });
                }
            };
            // Double-click and the context menu behave exactly as in the backpack.
            _grid.DoubleClicked = i => _inv.Primary(i);
            _grid.ContextRequested = _inv.ShowMenu;
            // A drop outside the window goes through Drop without a world position, unlike the
            // backpack's DropOnWorld.
            _grid.DroppedOnWorld = d => _inv.Drop(d.Item);
            _grid.TooltipExtra = _inv.PackTooltip;

            // Scrolls rather than growing past a few rows.
            var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(456, 182) };
            // The inset frame sits inside the scroll, so taller bags scroll within a 456×182 area.
            var frame = new PanelContainer();
            frame.AddThemeStyleboxOverride("panel", Styles.Inset(6));
            frame.AddChild(_grid);
            scroll.AddChild(frame);
            Body.AddChild(scroll);
            Body.AddChild(Ui.Text("Drag items between the bag and your backpack.",
                Ui.TextStyle.Caption, Palette.TextMuted));
        }

        /// <summary>
        /// Re-targets the single reused window at a bag and rebuilds it right away from the
        /// inventory's current lists.
        /// </summary>
        public void Show(ItemEntry bag)
        {
            _bag = bag;
            TitleLabel.Text = bag.Name;
            Visible = true;
            WindowStack.Activate(this);
            Refresh();
        }

        /// <summary>Rebuilds the bag's contents in place — called whenever the
        /// inventory refreshes.</summary>
        public void Refresh()
        {
            // Also guards a Refresh that arrives before _Ready has built the grid.
            if (_bag == null || _grid == null)
            {
                return;
            }
            // Closed once the bag is no longer in the backpack.
            if (!_inv.Carried.Any(i => i.Id == _bag.Id))
            {
                // Carried holds only top-level backpack items, so the window also closes when the
                // bag is equipped, dropped or moved inside another container.
                Close();
                return;
            }
            // The holder is the bag's id, the same id its contents carry as Bag.
            _grid.Holder = _bag.Id;
            _grid.Spec = _inv.BagGrid;
            // A bag with no contents listed gets an empty list and is drawn empty.
            _grid.SetItems(_inv.BagContents.GetValueOrDefault(_bag.Id) ?? new List<ItemEntry>(), _inv.Session.Content);
        }
    }
}
