using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Net;
using Cursors = WelleDex.Client.UI.HudParts.Cursors;

namespace WelleDex.Client.UI.Classic;

public partial class ClassicInventoryWindow : ClassicWindow
{
    public ClassicItems Items;

    /// <summary>
    /// Equip box names paired with their NWN equip slot codes
    /// </summary>
    public static readonly (string Name, int Slot)[] Boxes =
    {
        ("HelmetBox", 0), ("ArmorBox", 1), ("BootBox", 2), ("GauntletBox", 3),
        ("RightWeaponBox", 4), ("LeftWeaponBox", 5), ("CloakBox", 6), ("RingBox1", 7),
        ("RingBox2", 8), ("AmuletBox", 9), ("BeltBox", 10),
        ("AmmoBox3", 11), ("AmmoBox1", 12), ("AmmoBox2", 13)
    };

    /// <summary>
    /// The page tab row up the right side. Each picks a backpack page;
    /// the checked one is the current page. Clicking a tab or hovering a
    /// dragged item over it turns to that page
    /// </summary>
    public partial class InvTab : Control
    {
        public ClassicAssets Assets;
        public GuiModel Model;
        public int Page;

        /// <summary>
        /// Clicking a tab asks for its page
        /// </summary>
        public Action<int> Turn;
        private bool _checked;
        private double _dragHover;
        private bool _dragWasOver;

        /// <summary>
        /// The current page draws checked. It is a game state, not a mouse
        /// state, so the app sets it; assigning redraws.
        /// </summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                // Setting the same value does nothing, so assigning every refresh costs no redraw.
                if (_checked == value) return;
                _checked = value;
                QueueRedraw();
            }
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseEntered += QueueRedraw;
            MouseExited += QueueRedraw;
            SetMeta("classic_hover", $"Page {Page + 1}");
        }

        /// <summary>
        /// The item's own origin, which its meshes draw from and which is
        /// not (0,0) for a tab
        /// </summary>
        private Vector2 Origin => Model != null ? -Model.Bounds.Position : Vector2.Zero;

        // Places the tab so that its item's origin is at point
        public void PlaceOrigin(Vector2 point)
        {
            var size = Model?.Bounds.Size ?? new Vector2(16, 33);
            Size = CustomMinimumSize = size;
            // Puts the model's origin, not the control's corner, on the point. With bounds
            // starting at (-8,-16), the origin is (8,16), and placing at (334,219) gives the
            // position (326,203).
            Position = point - Origin;
        }

        public override void _Draw()
        {
            if (Model == null) return;
            var pose = Model.PoseOf(_checked ? "checkedup" : "uncheckedup", 0);
            bool over = GetGlobalRect().HasPoint(GetGlobalMousePosition());
            var icon = pose.Meshes.FirstOrDefault(m =>
                m.Texture.Equals("gui_inv_icons", StringComparison.OrdinalIgnoreCase));
            GuiDraw.Model(this, Assets, pose, Origin, over ? GuiDraw.Hilite : Colors.White, null,
                m => m == icon);
            // The page icon sits on the icon mesh's centre: the texture's
            // upper half unchecked, the lower half checked
            if (icon == null) return;
            var icons = Assets.Texture("gui_inv_icons");
            if (icons == null) return;
            var box = new Rect2(icon.Points[0], Vector2.Zero);
            foreach (var p in icon.Points) box = box.Expand(p);
            var center = box.GetCenter() + Origin;
            float half = icons.GetHeight() / 2f, width = icons.GetWidth();
            // The texture holds both icon states stacked. For a 32x64 texture, half is 32, a 32x32
            // square is drawn centred on the mesh, and the source starts at y 32 when checked or 0
            // when not. Rounding the corner keeps the icon on whole pixels.
            DrawTextureRectRegion(icons, new Rect2((center - new Vector2(width, half) / 2).Round(),
                    new Vector2(width, half)),
                new Rect2(0, _checked ? half : 0, width, half));
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                Turn(Page);
                // Accepting keeps the click from reaching the panel beneath.
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            // An item dragged over turns to its page after a moment
            if (GetViewport().GuiIsDragging() && _dragWasOver &&
                GetGlobalRect().HasPoint(ItemDragging.Pointer(this)) && !_checked)
            {
                _dragHover += delta;
                if (_dragHover >= 0.5)
                {
                    Turn(Page);
                    // After turning, the grid's page change rechecks this tab, and the !_checked
                    // test then stops the count.
                    _dragHover = 0;
                }
            }
            else _dragHover = 0;
        }

        // _CanDropData just notes whether an item drag is over this tab;
        // the tab itself never accepts the drop
        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            // Godot asks this for each move of a drag over the control, so it serves as the hover
            // probe. Returning false leaves the drop to whatever is beneath.
            if (new Rect2(Vector2.Zero, Size).HasPoint(atPosition) && ItemDragging.From(data) != null)
                _dragWasOver = true;
            return false;
        }
    }

    /// <summary>
    /// The tab row
    /// </summary>
    private readonly List<InvTab> _tabs = new();

    /// <summary>
    /// Character screen equip panel (pnl_equip model)
    /// </summary>
    private GuiPanel _equip;

    /// <summary>
    /// Character screen container panel (pnl_container model)
    /// </summary>
    private GuiPanel _cont;
    private ClassicItemGrid _grid;
    private ClassicItemGrid _contGrid;
    private readonly Dictionary<int, ClassicEquipSlot> _slots = new();
    private GuiLabel _title, _weight, _maxWeight, _gold, _ac, _contTitle;
    private GuiButton _contLabel, _inspect;
    private GuiModelView _contBox;
    private int _armorClass = -1;
    private bool _examineMode;
    private uint _container;
    private string _contName = "";
    private List<ItemEntry> _contItems = new();
    private GridSpec _contSpec = new(7, 5);
    private ItemEntry _bag;
    private bool _serverClosed;
    private bool _openedForContainer;
    private const float PartyBarWidth = 80;

    public ClassicItemGrid Grid => _grid;
    public ClassicItemGrid ContainerGrid => _contGrid;
    public IReadOnlyDictionary<int, ClassicEquipSlot> Slots => _slots;

    /// <summary>
    /// Whether the container view (a container or a bag) is showing
    /// </summary>
    public bool ContainerOpen => _cont.Visible;
    public bool ExamineMode => _examineMode;

    protected override GuiPanel Build()
    {
        // The panel from its layout, else from its GUI model
        var p = GuiPanel.FromLayout(Assets, "inv_panel") ?? GuiPanel.FromModel(Assets, "pnl_inv");
        _weight = p.Get<GuiLabel>("WeightLabel");
        _maxWeight = p.Get<GuiLabel>("MaxWeightLabel");
        _gold = p.Get<GuiLabel>("GPLabel");
        _inspect = p.Get<GuiButton>("InspectButton");
        _inspect?.SetMeta("classic_hover", "Examine an item");
        var gold = p.Get<GuiButton>("GoldButton");
        gold?.SetMeta("classic_hover", "Drop gold");
        p.ButtonPressed += tag =>
        {
            if (tag == "InspectButton") SetExamineMode(!_examineMode);
            if (tag == "GoldButton") Items.Split.ShowGold(Items.Data.Gold);
        };

        // The backpack in its panel box, so its grid sits where the panel
        // drew it. The panel box is the backpack's 10x6; let the grid adopt
        // the box size so cells match it exactly.
        var box = GuiModelView.Create(Assets, "inv_box_10x6");
        box.PlaceOrigin(p.Node("repository") ?? new Vector2(3, 418));
        p.AddChild(box);
        _grid = new ClassicItemGrid
        {
            Assets = Assets,
            Columns = 10,
            Rows = 6,
            Position = box.Position,
            Size = box.Size,
            Name = "Backpack"
        };
        // Cells follow the box exactly. A 320x192 box gives 32x32 cells.
        _grid.Cell = new Vector2(box.Size.X / 10f, box.Size.Y / 6f);
        WirePack(_grid);
        p.AddChild(_grid);
        // Its six page tabs, up the right side. Each picks a backpack page
        // and shows its contents -- clicking, or hovering a held item over it
        var tab = Assets.Model("ctl_inv_btn_tab");
        var next = tab?.Node("next") ?? new Vector2(0, 33);
        var start = p.Node("tabs") ?? new Vector2(334, 219);
        for (int n = 0; n < 6; n++)
        {
            var button = new InvTab
            {
                Assets = Assets,
                Model = tab,
                Page = n,
                Turn = page => _grid.Page = page,
                Name = $"Tab{n + 1}"
            };
            // Tabs step by the model's "next" offset. With the default (0,33), the third tab (n =
            // 2) sits 66 below the start.
            button.PlaceOrigin(start + next * n);
            _tabs.Add(button);
            p.AddChild(button);
        }
        _grid.PageChanged += RefreshTabs;

        // The character screen has its own panel in the same place as the
        // container one, the two swapping when a container opens
        _equip = GuiPanel.FromLayout(Assets, "inv_equip") ?? GuiPanel.FromModel(Assets, "pnl_equip");
        _equip.Position = (p.Node("Equip") ?? new Vector2(0, 217)) - _equip.OriginOf(_equip.Frame);
        // The panel itself takes no mouse events. Its slots and buttons still do.
        _equip.MouseFilter = Control.MouseFilterEnum.Ignore;
        p.AddChild(_equip);
        _title = _equip.Get<GuiLabel>("TGuiLabel");
        _ac = _equip.Get<GuiLabel>("ArmorClassLabel");
        foreach (var (name, slot) in Boxes)
        {
            var box2 = _equip.Get<GuiModelView>(name);
            if (box2 == null) continue;
            var s = new ClassicEquipSlot
            {
                Assets = Assets,
                Slot = slot,
                Position = box2.Position,
                Size = box2.Size,
                IconCentre = box2.Node("icon"),
                Name = "Slot" + slot
            };
            // Keeps the bottom of the armour slot clear for the AC counter.
            if (slot == 1) s.BottomReserve = 24; // the armour's AC counter under it
            WireEquip(s);
            _equip.AddChild(s);
            _slots[slot] = s;
        }
        // The slots on the outermost right and bottom edges draw their
        // divider there
        if (_slots.Count > 0)
        {
            float left = _slots.Values.Max(s => s.Position.X + s.Size.X);
            float bottom = _slots.Values.Max(s => s.Position.Y + s.Size.Y);
            foreach (var s in _slots.Values)
            {
                // The slots whose right or bottom edge matches the outermost one get the divider.
                // The 0.1 tolerance absorbs float error in the layout positions.
                s.RightDivider = Math.Abs(s.Position.X + s.Size.X - left) < 0.1f;
                s.BottomDivider = Math.Abs(s.Position.Y + s.Size.Y - bottom) < 0.1f;
            }
        }

        // The armour class counter draws above all of the paperdoll
        if (_ac != null) _equip.MoveChild(_ac, -1);

        // The container panel, plus a grid over its item box
        _cont = GuiPanel.FromLayout(Assets, "inv_container") ?? GuiPanel.FromModel(Assets, "pnl_container");
        _cont.Position = (p.Node("Container") ?? new Vector2(0, 217)) - _cont.OriginOf(_cont.Frame);
        _cont.Visible = false;
        _cont.MouseFilter = Control.MouseFilterEnum.Ignore;
        p.AddChild(_cont);
        _contTitle = _cont.Get<GuiLabel>("Title");
        _contLabel = _cont.Get<GuiButton>("Label");
        if (_contLabel != null) _contLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        _contBox = _cont.Get<GuiModelView>("ItemGrid");
        _contGrid = new ClassicItemGrid { Assets = Assets, Columns = 7, Rows = 5, Name = "ContainerGrid" };
        if (_contBox != null)
        {
            _contGrid.Position = _contBox.Position;
            _contGrid.Size = _contBox.Size;
            // The cells are sized the same way for the 7x5 box. Without a box, the grid keeps its
            // default placement.
            _contGrid.Cell = new Vector2(_contBox.Size.X / 7f, _contBox.Size.Y / 5f);
        }
        _contGrid.PageChanged += RefreshContainerLabel;
        _cont.AddChild(_contGrid);
        _cont.ButtonPressed += tag =>
        {
            switch (tag)
            {
                // Page arrows
                case "LeftButton": _contGrid.Page -= 1; break;
                case "RightButton": _contGrid.Page += 1; break;
                // "Close" closes just the container view, "X" both
                case "CloseButton": CloseContainer(); break;
                case "XButton": Close(); break;
            }
        };

        Items.Data.Changed += () =>
        {
            // This can fire after the window is freed. The check keeps Fill off a freed node.
            if (GodotObject.IsInstanceValid(this)) Fill();
        };
        CharacterSheetRefresh.Attach(this, Ctx.Session);
        Ctx.Session.NotifyReceived += OnNotify;
        Ctx.Session.ControlledChanged += ControlChanged;
        // The session outlives the window, so its handlers are removed on leaving the tree.
        TreeExiting += () => Ctx.Session.ControlledChanged -= ControlChanged;
        TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
        return p;
    }

    /// <summary>
    /// The backpack grid: everything to and from the pack
    /// </summary>
    private void WirePack(ClassicItemGrid g)
    {
        g.Source = "pack";
        g.Holder = 0;
        g.AcceptsFrom = d => d.Source is "pack" or "equip" or "store" or "container" or "bag" or "ground" or "barter";
        g.Dropped = (d, x, y) =>
        {
            // An item from a container, the ground or a store is placed by
            // the server, which plays its sound
            d.ServerPlacementSound = d.Source is "container" or "ground" or "store";
            switch (d.Source)
            {
                // Picked up from the ground, at the cell it was dropped on
                case "ground":
                    Ctx.Session.Request("pickup", new { item = d.Item.Id, x, y });
                    break;
                case "container":
                    Ctx.Session.Request("container-take", new { item = d.Item.Id, x, y });
                    break;
                // Bought, into the cell it was dropped on
                case "store":
                    Items.Store.Buy(d.Item, (x, y));
                    break;
                // Barter, back from the offer table
                case "barter":
                    Ctx.Session.Request("barter-withdraw", new { item = d.Item.Id });
                    break;
                default:
                    Ctx.Session.Request("item-move", new { item = d.Item.Id, x, y });
                    break;
            }
        };
        g.Activated = Items.Primary;
        g.Context = Items.ShowMenu;
        g.DroppedOnWorld = d => Items.DropOnWorld(d.Item);
        g.SplitRequested = i => Items.Split.Show(i);
        // Clicks examine; shift-clicking sells to an open store
        g.Clicked = ExamineClick;
        g.ShiftClicked = QuickSell;
        // Hovering an item shows the store's description of it
        g.Hovered = item => Items.Store.ShowInfo(item, true);
        g.Tip = PackTip;
    }

    /// <summary>
    /// An equip slot: accepts the item if it fits there; activating unequips
    /// </summary>
    private void WireEquip(ClassicEquipSlot s)
    {
        int slot = s.Slot;
        // As with the bag grid, the source test groups first. Items from any of the three sources
        // must also fit this slot.
        s.AcceptsFrom = d => d.Source is "pack" or "bag" or "ground" && ClassicItems.Fits(d.Item, slot);
        s.Accept = d => Ctx.Session.Request(d.Source == "ground" ? "equip-ground" : "equip",
            new { item = d.Item.Id, slot });
        s.Activated = i => Ctx.Session.Request("unequip", new { item = i.Id });
        s.Context = Items.ShowMenu;
        s.DroppedOnWorld = d => Items.DropOnWorld(d.Item);
        s.Clicked = ExamineClick;
        s.Tip = i => i.Name;
    }

    /// <summary>
    /// The plain tooltip for the backpack: just the item's name
    /// </summary>
    private string PackTip(ItemEntry item) => item.Name;

    /// <summary>
    /// A left click with the inspect tool examines, but only once. A pending
    /// item target still gets its click first
    /// </summary>
    private bool ExamineClick(ItemEntry item)
    {
        // A pending item target takes the click even in examine mode. Examine mode is then left
        // on.
        if (Ctx.Interaction.TargetItem(item.Id)) return true;
        if (!_examineMode) return false; // a plain left click does nothing
        // Examine mode ends after one use.
        SetExamineMode(false);
        Items.ExamineItem(item.Id);
        return true;
    }

    private void SetExamineMode(bool on)
    {
        _examineMode = on;
        if (_inspect != null) _inspect.ForcedState = on ? "down" : null;
        Cursors.InterfaceCursor = on ? 17 : null;
    }

    /// <summary>
    /// A change of controlled creature closes the window. Its contents belonged to the previous
    /// one.
    /// </summary>
    private void ControlChanged(uint _) => Close();

    public override void Close()
    {
        if (!Visible) return;
        SetExamineMode(false);
        // Back to the equip view, so the next open shows it
        if (_cont.Visible) CloseContainer(false);
        base.Close();
    }

    public override void Refresh() => Fill();

    /// <summary>
    /// Recentred to wherever the panels are now. On open too: another panel
    /// opening in the meantime means ours weren't even on screen then.
    /// </summary>
    public void Reposition()
    {
        ArrangeWithPanels = true;
        Place();
    }

    public override void Open()
    {
        // The memorize sheet closes first
        ClassicSheets.Memorize?.Close();
        // Placed before the base open, so it uses the panels' current layout.
        Reposition();
        base.Open();
        // Contents and AC come back as notifications. Until then the window shows what it last
        // had.
        Ctx.Session.Request("inventory");
        // The AC counter is off the character sheet, which the server only
        // sends on request
        Ctx.Session.Request("character");
    }

    public void Cycle(int step)
    {
        if (!Visible) return;
        int n = _grid.PageCount;
        // Wraps both ways. The first modulo can go negative, so n is added before the second one.
        // With six pages, page 0 and step -1 give ((-1 % 6) + 6) % 6 = 5, the last page. PageCount
        // must be at least one, since it is the divisor.
        _grid.Page = ((_grid.Page + step) % n + n) % n;
    }

    /// <summary>
    /// The backpack and equip slots from the panel's current contents
    /// </summary>
    private void Fill()
    {
        if (_grid == null) return;
        var d = Items.Data;
        // An empty or missing name leaves the title as plain "Inventory".
        string owner = Ctx.Session.Controlled?.DisplayName is { Length: > 0 } dn ? NwnText.Strip(dn) : "";
        if (_title != null) _title.Text = owner.Length > 0 ? $"Inventory: {owner}" : "Inventory";
        _grid.Spec = d.Grid;
        _grid.SetItems(d.Carried);
        foreach (var (slot, box) in _slots)
            box.SetItem(d.Equipped.GetValueOrDefault(slot));
        // Rounds half up from tenths of a pound: 124 shows 12 and 125 shows 13. The load limit
        // below is truncated instead, so 1239 shows 123.
        if (_weight != null) _weight.Text = ((d.Weight + 5) / 10).ToString(); // tenths to whole pounds
        if (_maxWeight != null) _maxWeight.Text = (d.NormalLoad / 10).ToString();
        if (_gold != null) _gold.Text = $"GP: {d.Gold}";
        // -1 means no character sheet has arrived yet, and the counter then shows just "AC:".
        if (_ac != null) _ac.Text = _armorClass >= 0 ? $"AC: {_armorClass}" : "AC:";
        RefreshTabs();
        // A bag we're looking into is refreshed with its contents, or closed
        // when it leaves the pack
        if (_bag != null)
        {
            if (d.Carried.All(i => i.Id != _bag.Id))
            {
                // The bag left the pack. Returning skips ShowContainerItems, which would show the
                // container panel again.
                CloseContainer(false);
                return;
            }
            ShowContainerItems(d.BagContents.GetValueOrDefault(_bag.Id) ?? new List<ItemEntry>());
        }
    }

    /// <summary>
    /// Each tab checked while the backpack is on its page
    /// </summary>
    private void RefreshTabs()
    {
        for (int n = 0; n < _tabs.Count; n++)
            _tabs[n].Checked = n == _grid.Page;
    }

    private void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            case "inventory-denied":
                // Denied for our creature: the window closes
                if (m.Subject == Ctx.Session.ControlledId) Close();
                break;
            case "character-sheet":
                // The AC on our creature's sheet, as the game computes it
                if (m.Subject != Ctx.Session.ControlledId) break;
                // Without an integer "ac", the previous value stays.
                using (var d = JsonDocument.Parse(m.Json))
                {
                    if (d.RootElement.TryGetProperty("ac", out var ac) && ac.TryGetInt32(out int value))
                        _armorClass = value;
                }
                if (_ac != null) _ac.Text = $"AC: {_armorClass}";
                break;
            case "creature-equipment":
                // The gear changed somehow; refetch while the window is open
                if (m.Subject != Ctx.Session.ControlledId || !Visible) break;
                Ctx.Session.Request("inventory");
                Ctx.Session.Request("character");
                break;
            case "container-open":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var root = doc.RootElement;
                    // The container's id, else the notification's subject
                    _bag = null;
                    _container = root.TryGetProperty("container", out var holder) ? holder.GetUInt32() : m.Subject;
                    _contName = root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name
                        ? NwnText.Strip(name) : "Container";
                    _contSpec = GridSpec.From(root, "grid", new GridSpec(7, 5));
                    // The message must carry "items". GetProperty throws when it is absent.
                    var items = root.GetProperty("items").EnumerateArray().Select(e => ItemEntry.From(e)).ToList();
                    // A container opening fresh starts at its first page; one
                    // updated underneath us keeps the page we're on
                    if (!_cont.Visible) _contGrid.Page = 0;
                    WireContainer();
                    ShowContainerItems(items);
                    if (!Visible)
                    {
                        // Remembered so that closing the container also closes the window.
                        _openedForContainer = true;
                        Open();
                    }
                }
                break;
            case "container-close":
                // The server closed the container: its view closes, and the
                // window too if it was opened for it
                if (_bag == null && _cont.Visible)
                {
                    // Set before closing, so CloseContainer does not send a close request back for
                    // a container the server already closed.
                    _serverClosed = true;
                    CloseContainer(_openedForContainer);
                }
                break;
        }
    }

    /// <summary>
    /// Wires the container grid for its current container
    /// </summary>
    private void WireContainer()
    {
        // This grid is shared with the bag view, so every handler is set here, including the
        // nulls. Otherwise handlers left over from a bag would act on container items.
        var g = _contGrid;
        g.Source = "container";
        g.Holder = _container;
        g.Spec = _contSpec;
        g.AcceptsFrom = d => d.Source is "pack" or "bag" or "container";
        g.Dropped = (d, x, y) =>
        {
            if (d.Source == "container")
                Ctx.Session.Request("item-move", new { item = d.Item.Id, x, y, target = _container });
            else
                Ctx.Session.Request("container-put", new { item = d.Item.Id, x, y });
        };
        g.Activated = item => Ctx.Session.Request("container-take", new { item = item.Id });
        g.Context = (item, at) =>
            Items.ShowForeignMenu(item, at, () => IsOpen && _cont.Visible && _bag == null,
                (0, "Examine", "", () => Items.ExamineItem(item.Id)),
                (4, "Take", "ir_pickup", () => Ctx.Session.Request("container-take", new { item = item.Id })),
                (3, "Take All", "", () => Ctx.Session.Request("container-take-all")));
        g.DroppedOnWorld = null;
        g.SplitRequested = null;
        g.ShiftClicked = null;
        g.Clicked = item =>
        {
            if (!ExamineClick(item)) Ctx.Session.Request("container-take", new { item = item.Id });
            // Always consumes the click. A click that does not examine or target takes the item.
            return true;
        };
        g.Hovered = null;
        g.Tip = null;
    }

    /// <summary>
    /// Wires the container grid for a bag in the pack: its items act like
    /// the pack's, and touching one is an interaction, not a take
    /// </summary>
    private void WireBag(ItemEntry bag)
    {
        var g = _contGrid;
        g.Source = "bag";
        g.Holder = bag.Id;
        g.Spec = Items.Data.BagGrid;
        // The "is" pattern binds before &&, so bags are refused whatever their source, and a bag
        // never goes into a bag.
        g.AcceptsFrom = d => d.Source is "pack" or "bag" or "equip" && !d.Item.IsBag;
        g.Dropped = (d, x, y) => Ctx.Session.Request("item-move", new { item = d.Item.Id, x, y, target = bag.Id });
        g.Activated = Items.Primary;
        g.Context = Items.ShowMenu;
        g.DroppedOnWorld = d => Items.DropOnWorld(d.Item);
        g.SplitRequested = i => Items.Split.Show(i);
        g.Clicked = ExamineClick;
        g.ShiftClicked = QuickSell;
        g.Hovered = item => Items.Store.ShowInfo(item, true);
        g.Tip = PackTip;
    }

    /// <summary>
    /// Shift-clicking sells an item straight to the open store, if it
    /// takes it
    /// </summary>
    private bool QuickSell(ItemEntry item)
    {
        if (!Items.Store.CanSell(item))
            return false;
        Items.Store.Sell(item);
        return true;
    }

    /// <summary>
    /// Opens a bag into the character view as the container grid
    /// </summary>
    public void OpenBag(ItemEntry bag)
    {
        // A server container is closed properly first, with its close request sent, but the window
        // stays open for the bag.
        if (_cont.Visible && _bag == null) CloseContainer(false);
        _bag = bag;
        _contName = bag.Name;
        // A bag always opens at its first page, unlike a container that is updated in place.
        _contGrid.Page = 0;
        WireBag(bag);
        if (!Visible) Open();
        ShowContainerItems(Items.Data.BagContents.GetValueOrDefault(bag.Id) ?? new List<ItemEntry>());
    }

    private void ShowContainerItems(List<ItemEntry> items)
    {
        _contItems = items;
        _contGrid.SetItems(items);
        _equip.Visible = false;
        _cont.Visible = true;
        if (_contTitle != null) _contTitle.Text = _contName;
        RefreshContainerLabel();
    }

    private void RefreshContainerLabel()
    {
        if (_contLabel == null) return;
        int n = _contGrid.PageCount;
        // Two digits each way: page 0 of 3 shows "01/03".
        _contLabel.Caption = $"{_contGrid.Page + 1:00}/{n:00}";
    }

    /// <summary>
    /// An item put into the open container view goes into the bag we're
    /// looking into, or into the container itself
    /// </summary>
    public void PutInContainer(ItemEntry item)
    {
        if (_bag != null)
            Ctx.Session.Request("item-move", new { item = item.Id, target = _bag.Id });
        else
            Ctx.Session.Request("container-put", new { item = item.Id });
    }

    /// <summary>
    /// Back to our own inventory / equip view, closing one opened just for
    /// a container
    /// </summary>
    public void CloseContainer(bool closeWindow = true)
    {
        if (!_cont.Visible) return;
        bool wasPouch = _bag == null;
        _cont.Visible = false;
        _equip.Visible = true;
        _bag = null;
        // A container (not a bag) is closed on the server too, unless the
        // server is the one closing it
        if (wasPouch && !_serverClosed) Ctx.Session.Request("container-close");
        // Cleared on every close, so a server-side close never suppresses the request on a later
        // close made by the user.
        _serverClosed = false;
        // Opened just to look into that container, and done with it
        bool shutWindow = closeWindow && _openedForContainer && wasPouch;
        _openedForContainer = false;
        if (shutWindow) Close();
    }

    /// <summary>
    /// The open container's id, or 0 when none is open or a bag is shown
    /// </summary>
    public uint OpenContainerId => _cont.Visible && _bag == null ? _container : 0;
}
