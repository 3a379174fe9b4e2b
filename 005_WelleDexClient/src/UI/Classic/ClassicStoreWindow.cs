using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Content;
using static WelleDex.Game.World;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>Store window: the store's stock in a ClassicItemGrid, category tabs above it, Examine below it. Builds from
/// the ingame_store layout, or from the pnl_store model when there is none.</summary>
public partial class ClassicStoreWindow : ClassicWindow
{
	/// <summary>
	/// Index drives the tab model name, position and order; Panel is the category id matched
	/// against ItemEntry.Panel and used to index _categoryPages, so both orders must stay as they
	/// are.
	/// </summary>
	private static readonly (int Panel, string Tip)[] Categories =
	[
		(0, "Clothing and Armor"),
		(4, "Weapons"),
		(2, "Scrolls and Potions"),
		(3, "Magic Items"),
		(1, "Miscellaneous"),
	];

	public ClassicItems Items;

	/// <summary>Page count per category, as sent with store-open.</summary>
	private int[] _categoryPages = [1, 1, 1, 1, 1];
	/// <summary>Store's own gold and its identify price; -1 when not sent.</summary>
	private int _storeGold = -1, _identifyCost = -1;

	private readonly List<GuiButton> _tabs = [];
	public ClassicItemGrid Grid => _grid;
	private ClassicItemGrid _grid;
	private GuiButton _pageLabel;
	private List<ItemEntry> _stock = [];
	/// <summary>What the store pays per item id; an item without an entry is not bought.</summary>
	private readonly Dictionary<uint, int> _offers = [];
	private GuiLabel _title, _info;
	private int _category;
	private uint _store;
	private uint _selected;
	/// <summary>True when the server closed the store (store-close notify), so Close sends no store-close of its own.</summary>
	private bool _serverClosed;

	/// <summary>The id of the open store.</summary>
	public uint StoreId => _store;

	protected override GuiPanel Build()
	{
		GuiPanel panel = GuiPanel.FromLayout(Assets, "ingame_store") ?? GuiPanel.FromModel(Assets, "pnl_store");
		_title = panel.Get<GuiLabel>("Title");
		_info = panel.Get<GuiLabel>("ItemInfo");
		if (_info != null) _info.Wrap = true;
		_pageLabel = panel.Get<GuiButton>("ScrollPageLabel");
		if (_pageLabel != null) _pageLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
		panel.Get<GuiButton>("ExamineButton")?.SetMeta("classic_hover", "Examine");

		GuiModelView modelGrid = panel.Get<GuiModelView>("InvBox");
		_grid = new ClassicItemGrid
		{
			Assets = Assets, Columns = 10, Rows = 10, Name = "StoreGrid",
			Source = "store", DropAnywhere = true,
			AcceptsFrom = d => d.Source is "pack" or "bag",
			Dropped = (d, _, _) => Sell(d.Item, confirm: false),
			Activated = i => Buy(i, null, confirm: true),
			// Left click examines in examine mode, otherwise it buys.
			Clicked = i => ClickWare(i, confirm: true),
			ShiftClicked = i => ClickWare(i, confirm: false),
			Context = (i, at) => Items.ShowForeignMenu(i, at, () => IsOpen,
				(0, "Examine", "", () => Items.ExamineItem(i.Id)),
				(2, "Buy", "ir_buy", i.Price <= Items.Data.Gold ? () => Buy(i, null, confirm: true) : null)),
			Hovered = i => ShowInfo(i, false),
			Tip = i => i.Name,
		};
		if (modelGrid != null)
		{
			_grid.Position = modelGrid.Position;
			_grid.Size = modelGrid.Size;
			// Ten cells each way, e.g. a 400 by 300 model gives 40 by 30 cells.
			_grid.Cell = new Vector2(modelGrid.Size.X / 10f, modelGrid.Size.Y / 10f);
		}
		_grid.PageChanged += RefreshPageLabel;
		panel.AddChild(_grid);

		Vector2 tabOffset = Assets.Model("ctl_inv_sto_tab1")?.Node("next") ?? new Vector2(66, 0);
		Vector2 tabOrigin = panel.Node("tabs") ?? new Vector2(14, 57);
		for (int index = 0; index < Categories.Length; index++)
		{
			int category = Categories[index].Panel;
			GuiButton tab = GuiButton.Create(Assets, $"ctl_inv_sto_tab{index + 1}", "", "");
			tab.SetMeta("classic_hover", Categories[index].Tip);
			tab.ToggleMode = true;
			tab.TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled;
			tab.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
			// Named by category id, not by tab index.
			tab.Name = "Tab" + category;
			// Tab index 2 with the fallback values lands at (146, 57).
			tab.PlaceOrigin(tabOrigin + tabOffset * index);
			tab.Pressed += () => SelectCategory(category);
			_tabs.Add(tab);
			panel.AddChild(tab);
		}

		panel.ButtonPressed += tag =>
		{
			switch (tag)
			{
				case "ScrollUp": _grid.Page--; break;
				case "ScrollDown": _grid.Page++; break;
				// Examines the selected ware, if there is one.
				case "ExamineButton": if (_selected != 0) Items.ExamineItem(_selected); break;
			}
		};
		Ctx.Session.NotifyReceived += OnNotify;
		// Unhooks so the session stops calling into a window that has left the tree.
		TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
		return panel;
	}

	/// <summary>Shows a category's wares from its first page.</summary>
	public void SelectCategory(int panel)
	{
		_category = panel;
		_selected = 0;
		_grid.SelectedId = 0;
		_grid.Page = 0;
		Fill();
	}

	private void Fill()
	{
		// Tabs were added in Categories order, so tab index and Categories index line up.
		for (int index = 0; index < _tabs.Count; index++) _tabs[index].SetPressedNoSignal(Categories[index].Panel == _category);
		// _categoryPages is indexed by category id, not by tab index; a category past the end of
		// the sent array gets 0 pages.
		_grid.Spec = _grid.Spec with { Pages = _categoryPages.ElementAtOrDefault(_category) };
		_grid.SetItems(_stock.Where(s => s.Panel == _category));
		RefreshPageLabel();
		// With nothing selected this finds no ware and clears the info text.
		ShowInfo(_stock.FirstOrDefault(s => s.Id == _selected), false);
	}

	/// <summary>Shows the category name and the page of pages on the page label.</summary>
	private void RefreshPageLabel()
	{
		if (_pageLabel == null) return;
		// No match yields the default tuple, whose Tip is null.
		string category = Categories.FirstOrDefault(c => c.Panel == _category).Tip ?? "";
		_pageLabel.Caption = $"{category} {_grid.Page + 1}/{_grid.PageCount}";
	}

	/// <summary>Shows the buy or sell text for the item; no item clears it.</summary>
	public void ShowInfo(ItemEntry item, bool selling)
	{
		if (!Visible || _info == null) return;
		if (item == null)
		{
			_info.Text = "";

			return;
		}

		if (selling)
		{
			int offer = Offer(item);
			_info.Text = offer < 0 ? "The store will not buy this." : TradeText(item, selling: true);
		}
		else _info.Text = TradeText(item, selling: false);
		_info.Color = Colors.White;
	}

	public override void Close()
	{
		if (!Visible) { _serverClosed = false; return; }
		base.Close();
		Items.Confirm.Close();
		// A close from the player tells the server; a close the server sent needs no answer.
		if (!_serverClosed) Ctx.Session.Request("store-close");
		// Reset so the next close made by the player tells the server again.
		_serverClosed = false;
		if (Items.Inventory.IsOpen) Items.Inventory.Reposition();
	}

	private string TradeText(ItemEntry item, bool selling) => Assets.Tlk((uint)(selling ? 61619 : 61620))
		.Replace("<CUSTOM0>", item.Name)
		.Replace("<CUSTOM1>", (selling ? Offer(item) : item.Price).ToString());

	/// <summary>
	/// -1 means no offer; 0 is a valid offer, so callers test for &gt;= 0.
	/// </summary>
	public int Offer(ItemEntry item) => _offers.TryGetValue(item.Id, out int price) ? price : -1;

	/// <summary>Only items not in an equipment slot that the store makes an offer for, and only when the store's gold
	/// covers the offer.</summary>
	public bool CanSell(ItemEntry item) => Visible && item.Slot < 0 && Offer(item) is >= 0 and var offer
		&& (_storeGold < 0 || offer <= _storeGold);

	/// <summary>Examines the ware in examine mode; otherwise buys it, asking first unless shift is held.</summary>
	private bool ClickWare(ItemEntry item, bool confirm)
	{
		_selected = item.Id;
		ShowInfo(item, false);
		if (Items.Inventory.ExamineMode) return Examine(item);
		Buy(item, null, confirm: confirm);
		return true;
	}

	private bool Examine(ItemEntry item)
	{
		Items.ExamineItem(item.Id);
		return true;
	}

	/// <summary>Buys a ware the store stocks and the player can afford; a cell names the x and y of the pack cell it should land in.</summary>
	public void Buy(ItemEntry item, (int X, int Y)? cell, bool confirm = true, bool playPickup = true)
	{
		// Stock and gold are checked when the buy is asked for, not when a confirmation is
		// accepted.
		if (!Visible || _stock.All(s => s.Id != item.Id) || item.Price > Items.Data.Gold) return;
		if (playPickup) ItemDragging.PlayPickupSound(Assets.Content);

		void Send()
		{
			if (cell is { } at) Ctx.Session.Request("store-buy", new { item = item.Id, x = at.X, y = at.Y });
			else Ctx.Session.Request("store-buy", new { item = item.Id });
		}

		if (confirm)
		{
			Items.Confirm.Ask(TradeText(item, selling: false), Send);
			_grid.ClearHover();
		}
		else Send();
	}

	/// <summary>Sells an item to the store, asking first when confirm is set.</summary>
	public void Sell(ItemEntry item, bool confirm = true)
	{
		if (!CanSell(item)) return;
		int offer = Offer(item);
		// The selection clears only once the sale is actually sent.
		if (confirm) Items.Confirm.Ask(TradeText(item, selling: true), () =>
		{
			Ctx.Session.Request("store-sell", new { item = item.Id });
			if (_selected == item.Id) _selected = 0;
		});
		else
		{
			Ctx.Session.Request("store-sell", new { item = item.Id });
			if (_selected == item.Id) _selected = 0;
		}
	}

	/// <summary>An unidentified item the player carries, when the store identifies and the player can pay its price.</summary>
	public bool CanIdentify(uint id)
	{
		// An identify cost of -1 means this store does not identify.
		if (!Visible || _identifyCost < 0 || Items.Data.Gold < _identifyCost) return false;
		// Carried items are searched first, then every bag's contents.
		ItemEntry item = Items.Data.Carried.FirstOrDefault(i => i.Id == id)
			?? Items.Data.BagContents.Values.SelectMany(v => v).FirstOrDefault(i => i.Id == id);
		// An id found nowhere gives null and so false.
		return item is { Identified: false };
	}

	/// <summary>Asks the store to identify the item.</summary>
	public void Identify(uint id)
	{
		if (CanIdentify(id)) Ctx.Session.Request("store-identify", new { item = id });
	}

	private void OnNotify(NotifyMessage m)
	{
		switch (m.Kind)
		{
			case "store-open":
			{
				using JsonDocument document = JsonDocument.Parse(m.Json);
				// Without a store field, the notify's subject is the store id.
				_store = document.RootElement.TryGetProperty("store", out JsonElement v) ? v.GetUInt32() : m.Subject;
				// Items is required; GetProperty throws when it is absent.
				_stock = document.RootElement.GetProperty("items").EnumerateArray().Select(e => ItemEntry.From(e)).ToList();
				_storeGold = document.RootElement.TryGetProperty("gold", out JsonElement storeGold) ? storeGold.GetInt32() : -1;
				_identifyCost = document.RootElement.TryGetProperty("identifyCost", out JsonElement idCost) ? idCost.GetInt32() : -1;
				_grid.Spec = GridSpec.From(document.RootElement, "grid", new GridSpec(10, 10));
				_categoryPages = document.RootElement.TryGetProperty("categoryPages", out JsonElement pca)
					? pca.EnumerateArray().Select(p => p.GetInt32()).ToArray() : [1, 1, 1, 1, 1];
				// Cleared so prices from an earlier store do not carry over.
				_offers.Clear();
				if (document.RootElement.TryGetProperty("offers", out JsonElement jOffers))
					foreach (JsonElement offer in jOffers.EnumerateArray())
						_offers[offer.GetProperty("id").GetUInt32()] = offer.GetProperty("price").GetInt32();
				_grid.Holder = _store;
				// A store-open while already shown refreshes the stock but keeps the category and
				// selection.
				if (!Visible)
				{
					_selected = 0;
					// The first category in tab order that has stock; with no stock this is 0.
					_category = Categories.Select(c => c.Panel).FirstOrDefault(c => _stock.Any(s => s.Panel == c));
					Items.Inventory.Close();
					CloseLeftPanel();
					Open();
					Items.Inventory.Open();
				}
				// Ask for the inventory so the pack beside the store is current.
				Ctx.Session.Request("inventory");
				Fill();
				break;
			}
			case "store-close":
				// The server closed the store, so the window closes without answering.
				_serverClosed = true;
				Close();
				break;
		}
	}
}
