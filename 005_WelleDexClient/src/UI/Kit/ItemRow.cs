/*
 * Builds one selectable, draggable item line for item lists. Create assembles an icon frame, a
 * name-and-subtitle column and an empty trailing box, then applies the first panel style through
 * Refresh. Hover and selection flags feed Refresh, which swaps the panel stylebox, and mouse input
 * is forwarded to caller-supplied delegates. A drag starts only when DragSource is non-empty: it
 * fades the icon, and the drag-end notification restores it and plays a sound if the drop
 * succeeded. ItemDrag is the payload such drags carry.
 */
using Godot;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Kit;

/// <summary>One item line shared by inventory, loot, merchant buy/sell panes and the player-content
/// list: a slot-chrome icon, the name (in its rarity colour), and an optional secondary line. The
/// trailing slot is left empty for callers to fill with action widgets (equip/unequip/sell/use), which
/// are exposed via <see cref="Trailing"/>. Drags carry an <see cref="ItemDrag"/>.</summary>
public partial class ItemRow : PanelContainer
{
    public ItemEntry Item { get; private set; } = null!;
    public bool Selected
    {
        get => _selected;
        // Reapplies the stylebox at once, so selection shows without waiting for a hover change.
        set { _selected = value; Refresh(); }
    }
    public bool Dimmed
    {
        get => _dim;
        // Fades the whole row and its children through Modulate, separately from the stylebox that
        // Refresh manages.
        set { _dim = value; Modulate = value ? new Color(1, 1, 1, 0.55f) : Colors.White; }
    }

    public ClientContent Content = null!;
    /// <summary>"" on panes that don't initiate drags (loot/merchant/player-content).</summary>
    public string DragSource = "";
    public System.Func<ItemEntry, ItemTooltip.Extra>? TooltipExtra;
    /// <summary>
    /// Left null, every drop on this row is refused.
    /// </summary>
    public System.Func<ItemDrag, bool>? CanAccept;
    public System.Action<ItemDrag>? Accept;
    public System.Action<ItemEntry>? Clicked, DoubleClicked;
    public System.Action<ItemEntry, Vector2>? ContextRequested;

    public HBoxContainer Trailing = null!;
    private bool _hover, _selected, _dim;
    /// <summary>
    /// Set between _GetDragData and the drag-end notification, so this row can tell its own drag
    /// apart from others.
    /// </summary>
    private ItemDrag? _drag;
    private Control? _iconHost;

    public static ItemRow Create(ItemEntry item, ClientContent content, string? subtitle = null)
    {
        // Stop lets the row itself receive clicks and drags, while the children below use Ignore
        // so events pass through to it.
        var row = new ItemRow { Item = item, Content = content, MouseFilter = MouseFilterEnum.Stop,
            TooltipText = item.Name, MouseDefaultCursorShape = CursorShape.PointingHand };
        var h = Ui.HBox(10);
        h.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(h);

        var iconFrame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(44, 44),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var slotStyle = Styles.Slot(false, false);
        slotStyle.SetContentMarginAll(2);
        // Items with a rarity tint get a slot border in that colour at alpha 0.6.
        if (ItemUi.RarityTint(item) is { } tint)
        {
            var border = tint;
            border.A = 0.6f;
            slotStyle.BorderColor = border;
        }
        iconFrame.AddThemeStyleboxOverride("panel", slotStyle);
        // Without content the frame stays empty and no icon is added.
        if (content is not null)
        {
            iconFrame.AddChild(UiTheme.Icon(content, item.Icon, item.Stack, 40));
        }
        row._iconHost = iconFrame;
        h.AddChild(iconFrame);

        var v = Ui.VBox(1);
        v.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        v.Alignment = BoxContainer.AlignmentMode.Center;
        v.MouseFilter = MouseFilterEnum.Ignore;
        var name = Ui.Text(item.Name, Ui.TextStyle.Body, Classic.ClassicItemArt.NameColor(item), 14);
        name.AddThemeFontOverride("font", Fonts.UiMedium);
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        v.AddChild(name);
        // An explicit subtitle wins, then the item type, then nothing; an unidentified "Sword"
        // shows "Sword  ·  unidentified", and an empty one shows "Unidentified".
        var sub = subtitle ?? item.Info?.Type ?? "";
        if (!item.Identified)
        {
            sub = sub.Length > 0 ? sub + "  ·  unidentified" : "Unidentified";
        }
        // An empty secondary line is left out, so the name is centred on its own.
        if (sub.Length > 0)
        {
            var secondary = Ui.Text(sub, Ui.TextStyle.Caption, Palette.TextSecondary, 0);
            secondary.ClipText = true;
            secondary.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            v.AddChild(secondary);
        }
        h.AddChild(v);

        row.Trailing = Ui.HBox(6);
        row.Trailing.MouseFilter = MouseFilterEnum.Ignore;
        row.Trailing.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        h.AddChild(row.Trailing);
        // Gives the row its first panel style before any hover or selection happens.
        row.Refresh();
        return row;
    }

    public void SetTrailing(Control c)
    {
        // Clears earlier trailing widgets, so each call replaces them rather than adding to them.
        foreach (var child in Trailing.GetChildren())
        {
            child.QueueFree();
        }
        Trailing.AddChild(c);
    }

    private void Refresh()
    {
        // Selection takes priority over hover, and hover over the transparent default.
        var bg = _selected ? new Color(Palette.Accent, 0.13f) : _hover ? new Color(Colors.White, 0.05f) : Colors.Transparent;
        var border = _selected ? Palette.AccentDim : _hover ? Palette.LineStrong : Colors.Transparent;
        var style = Styles.Box(bg, 6, border, 1, 8, 5, 0, 0.45f);
        if (_selected)
        {
            // A selected row also gets a 3px left border in full accent colour.
            style.BorderWidthLeft = 3;
            style.BorderColor = Palette.Accent;
        }
        AddThemeStyleboxOverride("panel", style);
    }

    public override void _Ready()
    {
        MouseEntered += () => { _hover = true; Refresh(); };
        MouseExited += () => { _hover = false; Refresh(); };
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only presses count; releases are ignored.
        if (e is not InputEventMouseButton b || !b.Pressed)
        {
            return;
        }
        if (b.ButtonIndex == MouseButton.Left)
        {
            // In Godot the first press of a double-click arrives as a normal click, so Clicked has
            // already fired before DoubleClicked.
            if (b.DoubleClick)
            {
                DoubleClicked?.Invoke(Item);
            }
            else
            {
                Clicked?.Invoke(Item);
            }
            AcceptEvent();
        }
        else if (b.ButtonIndex == MouseButton.Right)
        {
            Clicked?.Invoke(Item); // right-click also selects
            // Clicked runs first, so the selection is updated before the context menu opens.
            ContextRequested?.Invoke(Item, GetGlobalMousePosition());
            AcceptEvent();
        }
    }

    /// <summary>
    /// Godot calls this only because Create set a non-empty TooltipText.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText) =>
        ItemTooltip.Build(Item, Content, TooltipExtra?.Invoke(Item));

    public override Variant _GetDragData(Vector2 atPosition)
    {
        if (DragSource.Length == 0)
        {
            // A nil Variant means Godot starts no drag.
            return default;
        }
        _drag = ItemDragging.Begin(this, Item, Content, DragSource, -1, 0, default, 0);
        // The faded icon stays until NotificationDragEnd resets it.
        _iconHost!.Modulate = new Color(1, 1, 1, 0.3f); // faint slot marker at the source
        return _drag;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Refuses this row's own drag, checked by reference, and anything that is not an ItemDrag.
        return ItemDragging.From(data) is { } d && d != _drag && (CanAccept?.Invoke(d) ?? false);
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        if (ItemDragging.From(data) is { } d)
        {
            Accept?.Invoke(d);
        }
    }

    public override void _Notification(int what)
    {
        // Drag-end reaches every control; the _drag check limits this to the row that started the
        // drag.
        if (what == NotificationDragEnd && _drag is not null)
        {
            // The sound plays only on a successful drop, but the icon is restored either way.
            if (GetViewport().GuiIsDragSuccessful())
            {
                ItemDragging.PlayDropSound(Content, _drag);
            }
            _drag = null;
            _iconHost!.Modulate = Colors.White;
        }
    }
}

/// <summary>Carried by every item drag: the dragged item and where it came from.</summary>
public partial class ItemDrag : RefCounted
{
    public ItemEntry Item = null!;
    public string Source = "";
    public int Slot = -1;
    public uint Holder;
    /// <summary>Where on the source icon the cursor grabbed (icon-space).</summary>
    public int GrabX, GrabY;
    public bool ServerPlacementSound;
}
