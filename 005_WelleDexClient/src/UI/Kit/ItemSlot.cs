using System.Linq;
using Godot;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Kit;

// A slot for an inventory or container item. Drag and drop are this class' concern.
public partial class ItemSlot : Button
{
	public ItemEntry? Item { get; private set; }
	public ClientContent Content;
	public string EmptyTooltip = "";
	public string Placeholder;             // panel image shown when there's nothing in this slot
	public System.Func<ItemEntry, ItemTooltip.Extra>? TooltipExtra;
	public System.Func<ItemDrag, bool>? CanAccept;
	public System.Action<ItemDrag>? Accept;
	public System.Action<ItemDrag>? DroppedOnWorld;   // released over the world
	public System.Action<ItemEntry>? Clicked;
	public System.Action<ItemEntry>? DoubleClicked;
	public System.Action<ItemEntry, Vector2>? ContextRequested;   // right-click, at a global position
	public string DragSource = "";
	public int EquipSlot = -1;
	public bool ShowDropHighlight = true;

	private int _size;
	private bool _target;
	private bool _dropHover;

	public static ItemSlot Create(int size = 56, string? placeholder = null, string emptyTooltip = "")
		=> Create(new Vector2(size, size), placeholder, emptyTooltip);

	// Same widget, any shape: belt and hotbar slots run wider than they are tall.
	public static ItemSlot Create(Vector2 size, string? placeholder = null, string emptyTooltip = "")
	{
		// Icons are sized from the shorter side so they stay square and fit in wide belt and
		// hotbar slots, e.g. 80×56 gives 56.
		var slot = new ItemSlot
		{
			_size = (int)System.Math.Min(size.X, size.Y),
			Placeholder = placeholder,
			EmptyTooltip = emptyTooltip,
			CustomMinimumSize = size,
			Size = size,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand
		};
		// Builds the placeholder icon and the style overrides before the slot is first shown.
		slot.SetItem(null, null);
		return slot;
	}

	public void SetItem(ItemEntry? item, ClientContent? content)
	{
		Item = item;
		Content = content!;
		// The old icon is freed first; otherwise every SetItem would stack another icon child.
		_icon?.QueueFree();
		_icon = null;
		// An item without Info counts as usable.
		_unusable = item?.Info?.Requirements.Any(r => !r.Met) ?? false;
		TooltipText = item?.Name ?? EmptyTooltip;
		if (item is not null && content is not null)
		{
			// The 8 matches the 4px offsets on each side below, so a 56 slot gets a 48 icon.
			_icon = UiTheme.Icon(content, item.Icon, item.Stack, _size - 8);
		}
		else if (item is null && Placeholder is not null)
		{
			// The placeholder covers 52% of the shorter side, e.g. 56 gives 29.
			_icon = Icons.Rect(Placeholder, (int)(_size * 0.52f), new Color(1, 1, 1, 0.11f));
		}
		if (_icon is not null)
		{
			_icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			_icon.OffsetLeft = _icon.OffsetTop = 4f;
			_icon.OffsetRight = _icon.OffsetBottom = -4f;
			_icon.MouseFilter = MouseFilterEnum.Ignore;
			if (_unusable)
			{
				// Can't use it yet: tinting red makes it read that way at a glance.
				_icon.Modulate = new Color(1f, 0.66f, 0.62f, 1f);
			}
			AddChild(_icon);
		}
		MouseDefaultCursorShape = item is null ? CursorShape.Arrow : CursorShape.PointingHand;
		RefreshStyle();
	}

	private void RefreshStyle()
	{
		// Items worth looking at keep their rarity tint all the time.
		Color? tint = ItemUi.RarityTint(Item);

		// One builder for every state: normal, hover, pressed and disabled.
		StyleBoxFlat Box(bool hover, bool pressed)
		{
			StyleBoxFlat box = Styles.Slot(hover, pressed);
			// Pressed boxes keep the base border from Styles.Slot instead of the rarity colour.
			if (tint is { } c && !pressed)
			{
				// Hovering brightens the rarity-coloured border.
				box.BorderColor = new Color(c, hover ? 0.95f : 0.55f);
			}
			if (_target)
			{
				box.BorderColor = _dropHover ? Palette.AccentBright : Palette.AccentDim;
				box.SetBorderWidthAll(_dropHover ? 2 : 1);
				if (_dropHover)
				{
					box.BgColor = Palette.AccentGlow;
				}
			}
			// A drop highlight takes precedence over the unusable background.
			if (_unusable && !_target)
			{
				// Reads as a warning the instant you look; tipping this slot explains it.
				box.BgColor = new Color(0.32f, 0.07f, 0.06f, 0.42f);
			}
			return box;
		}

		AddThemeStyleboxOverride("normal", Box(false, false));
		AddThemeStyleboxOverride("hover", Box(true, false));
		AddThemeStyleboxOverride("pressed", Box(true, true));
		AddThemeStyleboxOverride("hover_pressed", Box(true, true));
		AddThemeStyleboxOverride("disabled", Box(false, false));
		QueueRedraw();
	}

	// A quiet lift from the bottom edge, in the item's rarity colour.
	public override void _Draw()
	{
		if (ItemUi.RarityTint(Item) is not { } tint)
		{
			return;
		}
		var inset = new Rect2(Vector2.Zero, Size).Grow(-2f);
		const int steps = 12;
		for (int i = 0; i < steps; i++)
		{
			float t = i / (float)steps;
			// Twelve bands fill the bottom 55% of the inset, stacked upward, with alpha falling
			// from 0.16 toward 0.013. A 56 slot gives 52 × 0.55 / 12 ≈ 2.4px per band.
			float h = inset.Size.Y * 0.55f / steps;
			var band = new Rect2(inset.Position.X, inset.End.Y - (i + 1) * h, inset.Size.X, h);
			DrawRect(band, new Color(tint, 0.16f * (1f - t)));
		}
	}

	public override GodotObject? _MakeCustomTooltip(string forText)
		=> Item is null ? null : ItemTooltip.Build(Item, Content, TooltipExtra?.Invoke(Item));

	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseButton { Pressed: true } mouse && Item is not null)
		{
			if (mouse.ButtonIndex == MouseButton.Left && mouse.DoubleClick)
			{
				DoubleClicked?.Invoke(Item);
				AcceptEvent();
			}
			else if (mouse.ButtonIndex == MouseButton.Right)
			{
				// The callback gets a global position, so the local click point goes through the
				// global transform.
				ContextRequested?.Invoke(Item, GetGlobalTransform() * mouse.Position);
				AcceptEvent();
			}
		}
	}

	public override void _Ready()
	{
		Pressed += () => { if (Item is not null) { Clicked?.Invoke(Item); } };
		// _CanDropData stops running once the mouse leaves, so the hover highlight has to be
		// cleared here.
		MouseExited += () => { if (_dropHover) { _dropHover = false; RefreshStyle(); } };
	}

	// Dragging.  Escape or right-click cancels a drag in progress, which
	// puts the item back as if nothing was dropped.

	private bool _dragging;
	private bool _unusable;
	private Control? _icon;
	private ItemDrag? _drag;
	public float CellSize;
	public uint GridHolder;
	private bool _dragCancelled;

	// Every input passes by the drag tracker first.
	public override void _Input(InputEvent e)
	{
		ItemDragging.Observe(e);
		// Every slot sees this input, but only the slot that started the drag cancels it.
		if (_dragging && GetViewport().GuiIsDragging()
			&& ((e is InputEventKey { Keycode: Key.Escape, Pressed: true })
				|| (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })))
		{
			// Drag end reads this flag, so a cancelled drag plays no drop sound and never counts
			// as dropped on the world.
			_dragCancelled = true;
			GetViewport().GuiCancelDrag();
			GetViewport().SetInputAsHandled();
		}
	}

	public override Variant _GetDragData(Vector2 atPosition)
	{
		// An empty DragSource makes the slot non-draggable, and a nil Variant starts no drag.
		if (Item is null || DragSource.Length == 0)
		{
			return default;
		}
		_drag = ItemDragging.Begin(this, Item, Content, DragSource, EquipSlot, CellSize, atPosition, GridHolder);
		_dragging = true;
		_dragCancelled = false;
		if (_icon is not null)
		{
			// The item itself stays where it is, ghosted.
			_icon.Modulate = new Color(_icon.Modulate, 0.3f);
		}
		return _drag;
	}

	public override bool _CanDropData(Vector2 atPosition, Variant data)
	{
		var drag = ItemDragging.From(data);
		// A slot rejects its own drag unless highlighting is off. Without CanAccept, nothing is
		// accepted.
		bool ok = drag is not null && (drag != _drag || !ShowDropHighlight)
			&& (CanAccept?.Invoke(drag) ?? false);
		if (ShowDropHighlight && ok != _dropHover)
		{
			_dropHover = ok;
			RefreshStyle();
		}
		return ok;
	}

	public override void _DropData(Vector2 atPosition, Variant data)
	{
		// Watch _dropHover: if it's left true then the next fresh hover "resumes"
		// from the previous visit and the slot only highlights after a little extra
		// motion (Godot skips _CanDropData when the mouse hasn't really moved).
		_dropHover = false;
		var drag = ItemDragging.From(data);
		if (drag is not null)
		{
			Accept?.Invoke(drag);
		}
	}

	public override void _Notification(int what)
	{
		if (what == NotificationDragBegin)
		{
			// Slots that could take the dragged item light up while it's dragged.
			bool ok = ShowDropHighlight && ItemDragging.Current(this) is { } current
				&& current != _drag
				&& current.Item != Item && (CanAccept?.Invoke(current) ?? false);
			if (ok != _target)
			{
				_target = ok;
				RefreshStyle();
			}
		}
		else if (what == NotificationDragEnd)
		{
			// Only the originating slot handles the end of the drag, and it clears _drag
			// afterwards.
			if (_dragging && _drag is not null)
			{
				_dragging = false;
				if (_icon is not null)
				{
					_icon.Modulate = new Color(_icon.Modulate, 1f);
				}
				if (!_dragCancelled && GetViewport().GuiIsDragSuccessful())
				{
					ItemDragging.PlayDropSound(Content, _drag);
				}
				if (!_dragCancelled && !GetViewport().GuiIsDragSuccessful()
					&& ItemDragging.OverWorld(this))
				{
					DroppedOnWorld?.Invoke(_drag);
				}
				_drag = null;
			}
			// Every slot drops its target and hover highlights when any drag ends.
			if (_target || _dropHover)
			{
				_target = _dropHover = false;
				RefreshStyle();
			}
		}
	}
}
