using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Net;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

/// <summary>The merchant and the pack side by side. Whenever this needs item data the inventory
/// panel already has (cost, manipulation flags) it asks, never restates — the two only ever
/// drift when they each keep their own copy. The window opens on <c>store-open</c>, and closes
/// on <c>store-close</c> from the server or when the player closes it.</summary>
public partial class StorePanel : UiTheme.Window
{
	public ClientSession Session;
	public InventoryPanel Inventory;
	public System.Action<uint> Examine;

	/// <summary>
	/// Gold at or above which every purchase or sale asks for confirmation first.
	/// </summary>
	public const int ConfirmAbove = 1_000;
	private const float Cell = 42f;

	private List<ItemEntry> _stock = new();
	private readonly Dictionary<uint, int> _offers = new();
	/// <summary>
	/// -1 means unlimited: no gold cap is checked when selling, and the header shows "Unlimited
	/// gold".
	/// </summary>
	private int _storeGold = -1;
	/// <summary>
	/// -1 means this merchant does not identify, so the Identify button and its hints stay hidden.
	/// </summary>
	private int _identifyCost = -1;
	/// <summary>
	/// Percentages, shown in the terms line. Prices themselves come from the server.
	/// </summary>
	private int _markUp = 100;
	private int _markDown = 100;
	/// <summary>
	/// Starts on 4, the Weapons shelf, which is first in Categories.
	/// </summary>
	private int _category = 4;
	private uint _store;
	private ItemFilter _buyFilter;
	private ItemFilter _sellFilter;
	private uint _selBuy;
	private uint _selSell;
	/// <summary>
	/// Used until a store-open describes the merchant's grid. GridSpec.From falls back to the
	/// current value when "grid" is absent.
	/// </summary>
	private GridSpec _spec = new(10, 6, 0);
	private bool _serverClosed;
	private bool _placed;
	/// <summary>NWN's own merchant categories, numbered in its own order: Armor Store, Miscellaneous Store,
	/// Potion/Scroll Store, Ring/Amulet Store, Weapon Store.</summary>
	private static readonly (int Panel, string Label, string Icon)[] Categories =
	{
		(4, "Weapons", "weapon"),
		(0, "Armour", "armor"),
		(3, "Jewellery", "ring"),
		(2, "Potions & scrolls", "potion"),
		(1, "Miscellaneous", "chest"),
	};

	private Pane _merchant;
	private Pane _mine;
	/// <summary>The merchant's terms: markup, markdown and the identify fee.</summary>
	private Label _terms;

	public static StorePanel Create(ClientSession session, InventoryPanel inventory)
	{
		var panel = UiTheme.Window.Create<StorePanel>("Store", new Vector2(0, 0), null);
		panel.Session = session;
		panel.Inventory = inventory;
		return panel;
	}

	public override void _Ready()
	{
		var panes = Ui.HBox(16);
		panes.SizeFlagsVertical = SizeFlags.ExpandFill;
		Body.AddChild(panes);

		_merchant = BuildPane(panes, "Merchant", merchant: true);
		_mine = BuildPane(panes, "Your pack", merchant: false);

		_terms = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
		_terms.HorizontalAlignment = HorizontalAlignment.Center;
		Body.AddChild(_terms);

		Closed += () =>
		{
			// Letting go of the pack: a double-click on it sells nothing once the store is gone.
			Inventory.SellHandler = null;
			Inventory.CanSellHandler = null;
			// A close the server ordered must not be echoed back as a store-close request. The
			// flag is reset so the next close, made by the player, does send one.
			if (!_serverClosed)
				Session.Request("store-close");
			_serverClosed = false;
		};
		VisibilityChanged += () =>
		{
			// Centred over the world, and once, so dragging it somewhere that suits you is not
			// argued with.
			if (!Visible || _placed) return;
			_placed = true;
			// Deferred because the minimum size is only known after layout. The window is kept at
			// least 16px from the top-left, and sits 20px above true centre.
			Callable.From(() =>
			{
				var view = GetViewportRect().Size;
				var window = GetCombinedMinimumSize();
				Position = new Vector2(Mathf.Max(16, (view.X - window.X) / 2),
					Mathf.Max(16, (view.Y - window.Y) / 2 - 20));
			}).CallDeferred();
		};

		Inventory.Changed += () =>
		{
			if (Visible)
				FillMine();
		};
		InventorySettings.Changed += OnViewChanged;
		Session.NotifyReceived += OnNotify;
	}

	private Pane BuildPane(HBoxContainer parent, string title, bool merchant)
	{
		var p = new Pane();
		var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
		var box = Styles.Card(14);
		// Semi-translucent, so a window folded over your own is not a solid shadow of it.
		box.BgColor = Palette.Bg2 with { A = 0.7f };
		card.AddThemeStyleboxOverride("panel", box);
		parent.AddChild(card);
		var column = Ui.VBox(10);
		card.AddChild(column);

		var header = Ui.HBox(8);
		header.AddChild(Ui.Text(title, Ui.TextStyle.Title, Palette.AccentBright, 18));
		p.Count = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
		p.Count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		header.AddChild(p.Count);
		header.AddChild(Ui.Spacer());
		p.Gold = Ui.HBox(4);
		header.AddChild(p.Gold);
		column.AddChild(header);

		// The item filters, one chip each; the list shows only what the pressed one lets through.
		p.Chips = Ui.HBox(6);
		foreach (ItemFilter tab in System.Enum.GetValues<ItemFilter>())
		{
			var filter = tab;
			p.Chips.AddChild(ItemUi.Chip(ItemUi.FilterIcon(tab), tab == ItemFilter.All ? "All" : "",
				ItemUi.FilterName(tab), tab == ItemFilter.All, b =>
			{
				if (merchant) _buyFilter = filter; else _sellFilter = filter;
				foreach (var sibling in p.Chips.GetChildren().OfType<Button>())
					sibling.SetPressedNoSignal(sibling == b);
				if (merchant) FillMerchant(); else FillMine();
			}));
		}
		column.AddChild(p.Chips);

		// What the merchant deals in, as NWN's own categories — Armor / Miscellaneous /
		// Potion & Scroll / Ring & Amulet / Weapon. Only the merchant's: your own pack has no
		// such shelves.
		if (merchant)
		{
			p.Categories = Ui.HBox(6);
			foreach (var (panel, label, icon) in Categories)
				p.Categories.AddChild(ItemUi.Chip(icon, "", label, panel == _category, b =>
				{
					_category = panel;
					// The selected ware may not be on the new shelf. A filter change, by contrast,
					// keeps the selection.
					_selBuy = 0;
					foreach (var sibling in p.Categories.GetChildren().OfType<Button>())
						sibling.SetPressedNoSignal(sibling == b);
					FillMerchant();
				}));
			column.AddChild(p.Categories);
		}

		// Buy by dropping a stock cell onto the pack, sell by dropping from either; a click
		// selects, a double-click trades.
		var list = new ItemDropArea { SizeFlagsVertical = SizeFlags.ExpandFill };
		list.AddThemeStyleboxOverride("panel", Styles.Inset(6));
		// Buying drops off the merchant's pane, and once the store is up the player's own pack
		// drops straight through to the merchant too. Dropping a pane's own cells on it is a no-op.
		list.CanAccept = merchant
			? (d => d.Source is "pack" or "bag")
			: (d => d.Source == "store");
		// On the merchant's pane a drop sells; on the pack's pane a drop from the store buys.
		list.Accept = merchant ? d => TrySell(d.Item) : d => BuyDrop(d);
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(422, 252) };
		list.AddChild(scroll);
		p.List = Ui.VBox(2);
		p.List.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		scroll.AddChild(p.List);
		p.ListArea = list;
		column.AddChild(list);

		// Six rows of 42px is 252px; with the 6px inset on each side that gives the 264px height
		// of the merchant's scroll area.
		p.Grid = new ItemGrid { Cell = Cell, MinRows = 6 };
		var mat = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
		mat.AddThemeStyleboxOverride("panel", Styles.Inset(6));
		mat.AddChild(p.Grid);
		if (merchant)
		{
			// What the merchant's shelves look like, once the server describes them: the same cells a bag is, laid out the same way.
			p.Grid.DragSource = "store";
			p.Grid.AcceptsFrom = d => d.Source is "pack" or "bag";
			p.Grid.Dropped = (d, _, _) => TrySell(d.Item);
			p.Grid.Clicked = i => { _selBuy = i.Id; FillMerchant(); };
			p.Grid.DoubleClicked = TryBuy;
			p.Grid.ContextRequested = WareMenu;
			p.Grid.TooltipExtra = BuyTooltip;
			// No badge on wares priced at 0.
			p.Grid.Badge = i => i.Price > 0 ? i.Price.ToString("N0") : null;
			var wrap = new ScrollContainer
			{
				HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
				// Six 42px rows so a common stock reads without a scroll.
				CustomMinimumSize = new Vector2(442, 264),
				SizeFlagsVertical = SizeFlags.ExpandFill,
			};
			wrap.AddChild(mat);
			p.GridArea = wrap;
		}
		else
		{
			// Your own bag as a grid, with its pages alongside it.
			p.Grid.DragSource = "pack";
			p.Grid.Holder = 0;
			p.Grid.AcceptsFrom = d => d.Source is "store" or "pack" or "bag";
			p.Grid.Dropped = (d, x, y) =>
			{
				if (d.Source == "store")
					BuyDrop(d, (x, y));
				else
					Session.Request("item-move", new { item = d.Item.Id, x, y });
			};
			p.Grid.Clicked = i => { _selSell = i.Id; FillMine(); };
			p.Grid.DoubleClicked = TrySell;
			// The pack's own menu.
			p.Grid.ContextRequested = PackMenu;
			p.Grid.TooltipExtra = SellTooltip;
			p.Grid.Highlight = i => _sellFilter == ItemFilter.All || i.Filter == _sellFilter;

			var wrap = Ui.HBox(8);
			wrap.AddChild(mat);
			p.Pages = GridPageTabs.Create(p.Grid);
			p.Pages.SizeFlagsVertical = SizeFlags.ShrinkBegin;
			wrap.AddChild(p.Pages);
			p.GridArea = wrap;
		}
		column.AddChild(p.GridArea);

		var footer = Ui.HBox(8);
		p.Summary = Ui.HBox(6);
		p.Summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		footer.AddChild(p.Summary);
		p.Second = Ui.Button("Identify", () =>
		{
			var item = Find(_selSell);
			if (item != null) Identify(item);
		});
		// Only the pack's footer ever shows this button; the merchant footer never touches it.
		p.Second.Visible = false;
		footer.AddChild(p.Second);
		// Which trade this column's button makes.
		p.Action = Ui.Primary(merchant ? "Buy" : "Sell", merchant
			? () => { var stock = _stock.FirstOrDefault(s => s.Id == _selBuy); if (stock != null) TryBuy(stock); }
			: () => { var item = Find(_selSell); if (item != null) TrySell(item); });
		p.Action.CustomMinimumSize = new Vector2(96, 34);
		footer.AddChild(p.Action);
		column.AddChild(footer);
		return p;
	}

	private ItemEntry Find(uint id) => Inventory.Carried.FirstOrDefault(i => i.Id == id);

	private void OnNotify(NotifyMessage m)
	{
		switch (m.Kind)
		{
			case "store-open":
			{
				// The server decided this before opening the window and now says so, so the
				// client never recomputes a price it could get wrong.
				using var doc = JsonDocument.Parse(m.Json);
				var root = doc.RootElement;
				// A missing or empty name falls back to "Store".
				TitleLabel.Text = root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name
					? NwnText.Strip(name) : "Store";
				// Without a "store" id the message subject is used as the merchant's holder id.
				_store = root.TryGetProperty("store", out var store) ? store.GetUInt32() : m.Subject;
				// "items" is required here; the other keys fall back to defaults when missing.
				_stock = root.GetProperty("items").EnumerateArray().Select(e => ItemEntry.From(e)).ToList();
				_storeGold = root.TryGetProperty("gold", out var g) ? g.GetInt32() : -1;
				_identifyCost = root.TryGetProperty("identifyCost", out var idCost) ? idCost.GetInt32() : -1;
				_markUp = root.TryGetProperty("markUp", out var up) ? up.GetInt32() : 100;
				_markDown = root.TryGetProperty("markDown", out var down) ? down.GetInt32() : 100;
				_spec = GridSpec.From(root, "grid", _spec);
				// Emptied before refilling, so an item the merchant no longer wants falls back to
				// -1 ("won't buy") rather than keeping a stale price. If an id repeats, the last
				// entry wins.
				_offers.Clear();
				if (root.TryGetProperty("offers", out var offers))
					foreach (var o in offers.EnumerateArray())
						_offers[o.GetProperty("id").GetUInt32()] = o.GetProperty("price").GetInt32();
				_terms.Text = $"The merchant sells at {_markUp}% of an item's value and buys at {_markDown}%"
					+ (_identifyCost >= 0 ? "  ·  identifies for " + ItemUi.Gp(_identifyCost) : "")
					+ "  ·  double-click or drag to trade";

				// store-open also arrives while the window is already up, to refresh it. Only a
				// fresh open resets the selections and picks a shelf, so a refresh keeps what the
				// player was looking at.
				if (!Visible)
				{
					Visible = true;
					_selBuy = _selSell = 0;
					// Open on the first shelf that holds a good: usually weapons, but a smith's stock may be all armour and an alchemist's all potions.
					foreach (var (panel, _, _) in Categories)
						if (_stock.Any(s => s.Panel == panel)) { SelectCategory(panel); break; }
				}
				// Installed on every open and removed again in Closed, so the pack's double-click
				// sells only while a store is up.
				Inventory.SellHandler = item => { TrySell(item); return true; };
				Inventory.CanSellHandler = CanSell;
				// Not both at once: this is the pack's window doing the selling.
				if (Inventory.Visible)
					Inventory.Close();
				// Asks for a fresh pack; its Changed event refills this side once the reply
				// arrives.
				Session.Request("inventory");
				FillMerchant();
				FillMine();
				break;
			}
			case "store-close":
				_serverClosed = true;
				Close();
				// Close does nothing while hidden, so the flag is cleared here as well.
				_serverClosed = false;
				break;
		}
	}

	/// <summary>Shows one of the merchant's shelves; the chips in its own bar play along.</summary>
	private void SelectCategory(int panel)
	{
		_category = panel;
		var chips = _merchant.Categories.GetChildren().OfType<Button>().ToList();
		// This relies on the category chips having been added in the order of Categories, so chip
		// i belongs to Categories[i].
		for (int i = 0; i < chips.Count; i++)
			chips[i].SetPressedNoSignal(Categories[i].Panel == panel);
	}

	private void FillMerchant()
	{
		if (_merchant == null) return;
		bool modern = InventorySettings.ModernView;
		// The modern view shows the filtered list; the classic view shows the grid and NWN's
		// category shelves. Only one is visible at a time.
		_merchant.Chips.Visible = _merchant.ListArea.Visible = modern;
		_merchant.Categories.Visible = _merchant.GridArea.Visible = !modern;
		var content = Session.Content;
		if (!modern)
		{
			_merchant.Grid.Holder = _store;
			_merchant.Grid.Spec = _spec;
			_merchant.Grid.SelectedId = _selBuy;
			// The grid shows only the current shelf, while the list ignores shelves and uses the
			// item filter instead.
			_merchant.Grid.SetItems(_stock.Where(s => s.Panel == _category), content);
		}
		else
		{
		Clear(_merchant.List);
		var list = _stock
			.Where(s => _buyFilter == ItemFilter.All || s.Filter == _buyFilter)
			.OrderBy(s => s.Filter).ThenBy(s => s.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
		foreach (var stock in list)
		{
			// What you'd pay for it, in red when your purse won't stretch to it.
			var row = ItemRow.Create(stock, content);
			bool affordable = stock.Price <= Inventory.Gold;
			row.SetTrailing(ItemUi.Price(stock.Price, affordable ? Palette.AccentBright : Palette.Danger));
			row.DragSource = "store";
			row.Selected = stock.Id == _selBuy;
			row.Clicked = i => { _selBuy = i.Id; Highlight(_merchant.List, i.Id); UpdateMerchantFooter(); };
			row.DoubleClicked = TryBuy;
			row.ContextRequested = WareMenu;
			// Selling works from here too, not only from the pack: dragging something from there onto the merchant sells it.
			row.CanAccept = d => d.Source is "pack" or "bag";
			row.Accept = d => TrySell(d.Item);
			row.TooltipExtra = BuyTooltip;
			_merchant.List.AddChild(row);
		}
		if (list.Count == 0)
			_merchant.List.AddChild(Empty(_stock.Count == 0 ? "The merchant has nothing for sale."
				: "Nothing of this kind for sale."));
		}
		// Counts the whole stock, not just what the current shelf or filter shows.
		_merchant.Count.Text = $"{_stock.Count} wares";
		Gold(_merchant.Gold, _storeGold, "The merchant's gold: the most they can pay you");
		UpdateMerchantFooter();
		// Both Fill methods shrink, because switching views or emptying a list can leave the
		// window wider than its content.
		Shrink();
	}

	/// <summary>
	/// The window has to shrink back when the grid or list turns out narrower than a whole 
	/// bag, otherwise it's wider than the viewport for the rest of the session.
	///
	/// Deferred, not immediate, since Godot 4 resizes from the minimum size only when the controls
	/// think it's necessary.
	/// </summary>
	private void Shrink() => Callable.From(() => { if (IsInsideTree()) ResetSize(); }).CallDeferred();

	private void FillMine()
	{
		if (_mine == null) return;
		bool modern = InventorySettings.ModernView;
		_mine.ListArea.Visible = modern;
		_mine.GridArea.Visible = !modern;
		var content = Session.Content;
		var carried = Inventory.Carried;
		if (!modern)
		{
			// Your own pack, same cells, same pages, same pager.
			_mine.Grid.Spec = Inventory.Grid;
			_mine.Grid.SelectedId = _selSell;
			_mine.Grid.SetItems(carried, content);
			// Selling may have emptied your last page out from under you.
			_mine.Pages?.Refresh();
		}
		else
		{
		Clear(_mine.List);
		var list = carried
			.Where(i => _sellFilter == ItemFilter.All || i.Filter == _sellFilter)
			.OrderBy(i => i.Filter).ThenBy(i => i.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
		foreach (var item in list)
		{
			var row = ItemRow.Create(item, content);
			int offer = Offer(item);
			if (offer < 0)
			{
				row.SetTrailing(Ui.Text("Won't buy", Ui.TextStyle.Caption, Palette.TextMuted));
				row.Dimmed = true;
			}
			else if (_storeGold >= 0 && offer > _storeGold)
				row.SetTrailing(ItemUi.Price(offer, Palette.Warning));
			else
				row.SetTrailing(ItemUi.Price(offer));
			row.DragSource = "pack";
			row.Selected = item.Id == _selSell;
			row.Clicked = i => { _selSell = i.Id; Highlight(_mine.List, i.Id); UpdateMineFooter(); };
			row.DoubleClicked = TrySell;
			row.ContextRequested = PackMenu;
			row.CanAccept = d => d.Source == "store";
			row.Accept = d => BuyDrop(d);
			row.TooltipExtra = SellTooltip;
			_mine.List.AddChild(row);
		}
		if (list.Count == 0)
			_mine.List.AddChild(Empty(carried.Count == 0 ? "Your pack is empty." : "Nothing of this kind in your pack."));
		}
		_mine.Count.Text = $"{carried.Count} items";
		Gold(_mine.Gold, Inventory.Gold, "Your gold");
		UpdateMineFooter();
		// The merchant footer is refreshed too, because affordability of the selected ware depends
		// on the player's gold.
		UpdateMerchantFooter();
		Shrink();
	}

	/// <summary>Buying a merchant's ware: what it costs against the coin in hand.</summary>
	private ItemTooltip.Extra BuyTooltip(ItemEntry i) => new()
	{
		PriceLabel = "Buy for",
		Price = i.Price,
		PriceBad = i.Price > Inventory.Gold,
		Note = i.Price > Inventory.Gold ? "You can't afford this." : null,
		NoteColor = Palette.Danger,
		Hint = "Double-click or drag to your pack to buy  ·  right-click for its ring",
	};

	private ItemTooltip.Extra SellTooltip(ItemEntry i)
	{
		int offer = Offer(i);
		return new()
		{
			PriceLabel = offer < 0 ? "The merchant won't buy this" : "Sell for",
			Price = offer,
			Note = offer >= 0 && _storeGold >= 0 && offer > _storeGold ? "The merchant can't afford this."
				: !i.Identified && _identifyCost >= 0 ? "The merchant can identify it for " + ItemUi.Gp(_identifyCost) + "." : null,
			NoteColor = offer > _storeGold && _storeGold >= 0 ? Palette.Warning : Palette.Info,
			Hint = "Double-click or drag to the merchant to sell  ·  right-click for its ring",
		};
	}

	/// <summary>
	/// -1 means the merchant won't buy the item. An offer of 0 is a real price and can still be
	/// sold.
	/// </summary>
	private int Offer(ItemEntry item)
		=> _offers.TryGetValue(item.Id, out var p) ? p : -1;

	/// <summary>Whether the pack may sell this: not equipped, wanted by the merchant, and within their gold.</summary>
	private bool CanSell(ItemEntry item) => item.Slot < 0 && Offer(item) is >= 0 and int p && (_storeGold < 0 || p <= _storeGold);

	/// <summary>A ware's ring: Examine, and Buy — greyed out when you can't afford it.</summary>
	private void WareMenu(ItemEntry item, Vector2 at)
	{
		var ring = Inventory.Radial;
		if (ring == null) return;
		// The ring stays valid only while the window is open and the ware is still in stock.
		ring.OpenItemMenu(item, at, () => Visible && _stock.Any(s => s.Id == item.Id), () => RadialMenu.FixedRing(
			(0, new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(item.Id) }),
			(2, RadialMenu.Icon(new RadialEntry
			{
				Label = "Buy", Glyph = "bag", Disabled = item.Price > Inventory.Gold,
				Act = () => TryBuy(item),
			}, "ir_buy"))));
	}

	/// <summary>Your own pack: the SAME ring and the inventory's pick-up/store guard — going through
	/// the inventory is what keeps this from writing its own copy of either.</summary>
	private void PackMenu(ItemEntry item, Vector2 at) => Inventory.ShowMenu(item, at, () => Visible);

	private void UpdateMerchantFooter()
	{
		var item = _stock.FirstOrDefault(s => s.Id == _selBuy);
		Clear(_merchant.Summary);
		if (item == null)
		{
			_merchant.Summary.AddChild(Ui.Text("Select an item to buy", Ui.TextStyle.Small, Palette.TextMuted));
			_merchant.Action.Disabled = true;
			return;
		}
		bool affordable = item.Price <= Inventory.Gold;
		var name = Ui.Text(item.Name, Ui.TextStyle.Small, Classic.ClassicItemArt.NameColor(item));
		name.ClipText = true;
		name.CustomMinimumSize = new Vector2(120, 0);
		name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_merchant.Summary.AddChild(name);
		_merchant.Summary.AddChild(ItemUi.Price(item.Price, affordable ? Palette.AccentBright : Palette.Danger, 15));
		_merchant.Action.Disabled = !affordable;
	}

	private void UpdateMineFooter()
	{
		var item = Find(_selSell);
		Clear(_mine.Summary);
		// Only for an unidentified pack item, and only when this merchant identifies at all.
		_mine.Second.Visible = item != null && !item.Identified && _identifyCost >= 0;
		if (_mine.Second.Visible)
		{
			_mine.Second.Text = "Identify (" + ItemUi.Gp(_identifyCost) + ")";
			_mine.Second.Disabled = Inventory.Gold < _identifyCost;
		}
		if (item == null)
		{
			_mine.Summary.AddChild(Ui.Text("Select an item to sell", Ui.TextStyle.Small, Palette.TextMuted));
			_mine.Action.Disabled = true;
			return;
		}
		int offer = Offer(item);
		var name = Ui.Text(item.Name, Ui.TextStyle.Small, Classic.ClassicItemArt.NameColor(item));
		name.ClipText = true;
		name.CustomMinimumSize = new Vector2(120, 0);
		name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_mine.Summary.AddChild(name);
		if (offer < 0)
			_mine.Summary.AddChild(Ui.Text("won't buy", Ui.TextStyle.Small, Palette.TextMuted));
		else
			_mine.Summary.AddChild(ItemUi.Price(offer, null, 15));
		// Disabled both when the merchant won't buy and when they can't pay.
		_mine.Action.Disabled = offer < 0 || (_storeGold >= 0 && offer > _storeGold);
	}

	private static void Highlight(VBoxContainer list, uint id)
	{
		foreach (var row in list.GetChildren().OfType<ItemRow>())
			row.Selected = row.Item.Id == id;
	}

	private static void Gold(HBoxContainer box, int amount, string tooltip)
	{
		Clear(box);
		// A negative amount means unlimited.
		if (amount < 0)
			box.AddChild(Ui.Text("Unlimited gold", Ui.TextStyle.Caption, Palette.TextSecondary));
		else
			box.AddChild(ItemUi.Price(amount, null, 15)); // gold's, same coin as everywhere else.
		box.TooltipText = tooltip;
		// Pass lets the tooltip show without swallowing clicks meant for the header.
		box.MouseFilter = Control.MouseFilterEnum.Pass;
	}

	private static Control Empty(string text)
	{
		var label = Ui.Text(text, Ui.TextStyle.ReadingItalic, Palette.TextMuted, 16);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		return Ui.Pad(label, 0, 24, 0, 0);
	}

	private static void Clear(Node n)
	{
		foreach (var c in n.GetChildren())
		{
			// Removed before freeing: QueueFree only deletes at the end of the frame, and until
			// then the old children would still be laid out next to the new ones.
			n.RemoveChild(c);
			c.QueueFree();
		}
	}

	/// <summary>
	/// Dropping the shelf ware onto the pack. A drop onto a grid cell keeps the cell —
	/// placed where it landed, not where there happened to be space.
	/// </summary>
	private void BuyDrop(ItemDrag drag, (int, int)? cell = null)
	{
		// The placement sound waits for the server's word, so a refused purchase plays none.
		drag.ServerPlacementSound = true;
		TryBuy(drag.Item, cell);
	}

	private void TryBuy(ItemEntry item) => TryBuy(item, null);

	private void TryBuy(ItemEntry item, (int, int)? cell)
	{
		// The item may be a stale reference from a row or ring built before the stock changed.
		if (_stock.All(s => s.Id != item.Id)) return; // sold since we last looked
		if (item.Price > Inventory.Gold) return; // the server refuses too (InsufficientGold)
		void Do()
		{
			// A drop onto a pack cell sends that cell; otherwise the request carries only the id
			// and the server chooses the place.
			if (cell is var (bx, by))
				Session.Request("store-buy", new { item = item.Id, x = bx, y = by });
			else
				Session.Request("store-buy", new { item = item.Id });
		}
		// A big sum, or more than half your purse once it's worth a second thought.
		if (item.Price >= ConfirmAbove || (item.Price > Inventory.Gold / 2 && item.Price >= 100))
			ConfirmOverlay.Show(this, "Confirm purchase",
				$"Buy {item.Name} for {ItemUi.Gp(item.Price)}? You will have "
				+ $"{ItemUi.Gp(Inventory.Gold - item.Price)} left.", "Buy", Do);
		else
			Do();
	}

	private void TrySell(ItemEntry item)
	{
		// Slot >= 0 means the item is equipped.
		if (item.Slot >= 0) return; // equipped items are not for sale
		int price = Offer(item);
		if (price < 0 || (_storeGold >= 0 && price > _storeGold)) return; // the server refuses the same (StoreGold)
		void Do()
		{
			Session.Request("store-sell", new { item = item.Id });
			// The selection is cleared as soon as the request is sent, without waiting for the
			// server's answer.
			if (_selSell == item.Id) _selSell = 0;
		}
		// Magic items are what you can't replace and the loss is the painful kind; big sums confirm on any item.
		if (price >= ConfirmAbove || (ItemUi.IsMagic(item) && price >= 200))
			ConfirmOverlay.Show(this, "Confirm sale",
				$"Sell {item.Name} for {ItemUi.Gp(price)}?", "Sell", Do);
		else
			Do();
	}

	private void Identify(ItemEntry item)
	{
		// Repeats the button's own conditions, since this can be reached while they no longer
		// hold.
		if (_identifyCost < 0 || Inventory.Gold < _identifyCost) return;
		Session.Request("store-identify", new { item = item.Id });
	}

	private void OnViewChanged()
	{
		if (Visible)
		{
			FillMerchant();
			FillMine();
		}
	}

	public override void _ExitTree()
	{
		InventorySettings.Changed -= OnViewChanged;
	}

	/// <summary>What the two sides have in common: a list view and a grid view of the same
	/// items, one shown at a time, with a footer for the selected one.</summary>
	private sealed class Pane
	{
		public VBoxContainer List;
		public HBoxContainer Chips;
		public HBoxContainer Categories;
		public HBoxContainer Gold;
		public HBoxContainer Summary;
		public Control ListArea;
		public Control GridArea;
		public ItemGrid Grid;
		public GridPageTabs Pages;
		public Label Count;
		public Button Action;
		public Button Second;
	}
}
