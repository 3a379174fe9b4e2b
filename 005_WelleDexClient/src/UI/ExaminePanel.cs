/*
 * Shows a floating panel that describes one object the server reports on. Examine sends an
 * "examine" request for an id. The reply arrives later as an "examine" notify, and OnNotify clears
 * the content box and rebuilds it: first a header with an item slot, trap icon or portrait beside
 * a coloured title, then stat chips, properties and requirements for items, then the description.
 * Create must be used so that Session is set before _Ready subscribes to its notifications. The
 * window is centred only the first time it is shown, and its height is recomputed on the next idle
 * frame after each rebuild.
 */
using System;
using System.Linq;
using System.Text.Json;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;
using Godot;

namespace WelleDex.Client.UI;

/// <summary>
/// The side panel for EXAMINE (NwN2 <c>ExamineObject.xml</c> / <c>ItemExamine.xml</c>): what the server
/// tells about a thing. Driven by the one-way "examine" notify: the name, the model icon, the portrait,
/// and — for an item — type, properties, requirements, weight, value and description. <c>name</c> and
/// <c>description</c> may carry NWN colour codes; <c>NwnText.ToBbcode</c> renders them in colour.
/// </summary>
public partial class ExaminePanel : UiTheme.Window
{
	/// <summary>
	/// Builds the window 520 wide with zero height, leaving the height to be set from content
	/// later, and attaches the session that _Ready and Examine both dereference.
	/// </summary>
	public static ExaminePanel Create(ClientSession session)
	{
		ExaminePanel panel = UiTheme.Window.Create<ExaminePanel>("Examine", new Vector2(520, 0));
		panel.Session = session;
		return panel;
	}

	/// <summary>
	/// Must be assigned before the node enters the tree, because _Ready subscribes to it.
	/// </summary>
	public ClientSession Session = null!;

	private VBoxContainer _content = null!;
	private ScrollContainer _scroll = null!;
	/// <summary>
	/// Set once the window has been centred, so later showings keep wherever it was moved to.
	/// </summary>
	private bool _placed;

	public override void _Ready()
	{
		// The scroll holds the body.
		_scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		Body.AddChild(_scroll);
		_content = Ui.VBox(14);
		_content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MarginContainer pad = Ui.Pad(_content, right: 10);
		pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_scroll.AddChild(pad);
		// Centres the window on its first visible moment only, at least 16 pixels from the top and
		// left edges and lifted 30 pixels above centre; e.g. a 1920x1080 viewport with a 520x400
		// window gives (700, 310).
		void Fit() { if (!Visible || _placed) return; _placed = true; Vector2 s = GetViewportRect().Size; Position = new Vector2(MathF.Max(16, (s.X - Size.X) / 2), MathF.Max(16, (s.Y - Size.Y) / 2 - 30)); }
		VisibilityChanged += Fit;
		// The answer to an examine request comes back through this event, not as a return value of
		// Request.
		Session.NotifyReceived += OnNotify;
	}

	public void Examine(uint id)
	{
		// Only an explicit false from the current panel set blocks the request; a missing panel
		// set or true lets it through.
		if (GuiPanels.Current?.AllowExamine(id) == false) return;
		Session.Request("examine", new { @object = id });
	}

	// NwN2 lays a thing's thumbnail in a rarity-tinted slot on the same backing as a hotbar icon — so
	// does this, and a trap shows its trap-kit icon the same way.
	private void OnNotify(NotifyMessage m)
	{
		// Every notify kind reaches this handler, and anything other than "examine" is ignored.
		if (m.Kind != "examine") return;
		using JsonDocument root = JsonDocument.Parse(m.Json);
		JsonElement e = root.RootElement;

		// Old rows are detached before being freed, so the new content is laid out without them in
		// this same pass.
		foreach (Node child in _content.GetChildren()) { _content.RemoveChild(child); child.QueueFree(); }
		ClientContent? content = Session.Content;

		// name, icon, portrait and description are read with GetProperty, so they must be present
		// (and object too for items); kind, subtitle, info and identified are optional.
		string name = e.GetProperty("name").GetString() ?? "";
		string kind = e.TryGetProperty("kind", out JsonElement kindEl) ? kindEl.GetString() ?? "" : "";
		string[] icons = e.GetProperty("icon").EnumerateArray().Select(i => i.GetString() ?? "").ToArray();
		string portrait = e.GetProperty("portrait").GetString() ?? "";
		string subtitle = e.TryGetProperty("subtitle", out JsonElement subEl) ? subEl.GetString() ?? "" : "";
		ItemInfo? info = e.TryGetProperty("info", out JsonElement infoEl) ? ItemInfo.From(infoEl) : null;
		// A missing identified flag counts as identified; only an explicit false marks the item as
		// unknown.
		bool identified = !e.TryGetProperty("identified", out JsonElement idEl) || idEl.GetBoolean();

		// An item you hold is drawn like one — the tooltip's slot, rarity and all — so its examine
		// agrees with its tooltip and its icon reads through in every skin. Nothing else has a rarity.
		ItemEntry? item = kind == "item" ? new ItemEntry(e.GetProperty("object").GetUInt32(), NwnText.Strip(name), 0, 1, icons, -1, 0, identified, 0) { Info = info, RawName = name } : null;

		// Any kind that is not listed falls back to the generic heading.
		TitleLabel.Text = kind switch { "item" => "Item", "creature" => "Creature", "placeable" => "Object", "door" => "Door", "trap" => "Trap", _ => "Examine" };
		HBoxContainer head = Ui.HBox(16);
		_content.AddChild(head);
		// The header shows one picture: a slot for items, the icon for traps that have one,
		// otherwise the portrait. Without loaded content there is no picture at all.
		if (item is not null && content is not null)
		{
			// The examined item is drawn as an object on a rarity-tinted plate, not as a button.
			PanelContainer slot = new() { CustomMinimumSize = new Vector2(84, 84) };
			StyleBoxFlat box = Styles.Slot(false, false);
			box.SetContentMarginAll(6);
			// Only the border takes the rarity colour, at 70% opacity; with no tint the slot keeps
			// its default border.
			Color? tint = ItemUi.RarityTint(item);
			if (tint is Color c) box.BorderColor = c with { A = 0.7f };
			slot.AddThemeStyleboxOverride("panel", box);
			slot.AddChild(UiTheme.Icon(content, icons, 1, 72));
			head.AddChild(slot);
		}
		else if (kind == "trap" && content is not null && icons.Length > 0) head.AddChild(UiTheme.Icon(content, icons, 1, 72));
		else if (content is not null)
		{
			Control? portraitView = Portrait(content, portrait);
			if (portraitView is not null) head.AddChild(portraitView);
		}
		VBoxContainer headText = Ui.VBox(4);
		headText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		headText.Alignment = BoxContainer.AlignmentMode.Center;
		head.AddChild(headText);
		// Item titles use the item's name colour and are 20 pixels wider than other titles; colour
		// codes in the name become BBCode over that base colour.
		RichTextLabel title = new() { BbcodeEnabled = true, FitContent = true, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(item is not null ? 360 : 340, 0), Text = NwnText.ToBbcode(name, Palette.Hex(item is not null ? Classic.ClassicItemArt.NameColor(item) : Palette.AccentBright)) };
		title.AddThemeFontOverride("normal_font", Fonts.Display);
		title.AddThemeFontSizeOverride("normal_font_size", 22);
		headText.AddChild(title);
		string sub = item is not null ? info?.Type ?? "" : subtitle;
		// For armour, the weight class is put in front of the lower-cased type; e.g. weight
		// "Heavy" and type "Full Plate" give "Heavy full plate". Shields keep the bare type.
		if (item is not null && info is not null && info.HasArmor && info.ArmorWeight is { Length: > 0 } weight && weight != "Shield") sub = weight + " " + sub.ToLowerInvariant();
		if (sub.Length > 0) headText.AddChild(Ui.Text(sub, Ui.TextStyle.Body));
		// The tag row is added only when at least one of the four flags applies, so no empty row
		// is left.
		if (item is not null && (info?.Plot == true || !identified || info?.Stolen == true || info?.Cursed == true))
		{
			HBoxContainer tags = Ui.HBox(6);
			if (info?.Plot == true) tags.AddChild(ItemTooltip.Tag("PLOT", Palette.Plot));
			if (!identified) tags.AddChild(ItemTooltip.Tag("UNIDENTIFIED", Palette.TextSecondary));
			if (info?.Stolen == true) tags.AddChild(ItemTooltip.Tag("STOLEN", Palette.Warning));
			if (info?.Cursed == true) tags.AddChild(ItemTooltip.Tag("CURSED", Palette.Danger));
			headText.AddChild(tags);
		}

		// The numbers first: they answer "what is this" before "what does it do".
		if (item is not null && info is not null)
		{
			HFlowContainer stats = new();
			stats.AddThemeConstantOverride("h_separation", 8);
			stats.AddThemeConstantOverride("v_separation", 8);
			if (info.Damage.Length > 0) stats.AddChild(Chip("Damage", info.Damage, info.DamageType));
			if (info.Critical.Length > 0) stats.AddChild(Chip("Critical", info.Critical));
			// Negative numbers mark a stat the item lacks, so AC, Max Dex and Charges appear only
			// from zero up, and spell failure appears only above zero.
			if (info.AC >= 0) stats.AddChild(Chip("Armour class", info.AC.ToString()));
			if (info.HasArmor && info.MaxDex >= 0) stats.AddChild(Chip("Max Dex", "+" + info.MaxDex));
			if (info.HasArmor && info.SpellFailure > 0) stats.AddChild(Chip("Spell failure", info.SpellFailure + "%"));
			if (info.Charges >= 0) stats.AddChild(Chip("Charges", info.Charges.ToString()));
			stats.AddChild(Chip("Weight", ItemText.Weight(info.Weight)));
			// Weight and value are always shown; a negative value reads as Unknown.
			stats.AddChild(Chip("Value", info.Value < 0 ? "Unknown" : ItemUi.Gp(info.Value), color: Palette.AccentBright));
			_content.AddChild(stats);
			// Unidentified items show a hint instead of their properties, but their requirements
			// below are still listed.
			if (!identified)
			{
				Label lore = Ui.Text("Its properties are unknown until it is identified: a merchant can, or a character skilled in Lore.", Ui.TextStyle.ReadingItalic, Palette.TextSecondary, 17);
				lore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
				_content.AddChild(lore);
			}
			else if (info.Properties.Count > 0)
			{
				_content.AddChild(Ui.Section("Properties"));
				VBoxContainer list = Ui.VBox(4);
				foreach (ItemLine line in info.Properties)
				{
					// Harmful lines are coloured as danger and the rest as magic; temporary ones
					// carry a marker.
					Label l = Ui.Text("◆  " + line.Text + (line.Temporary ? "  (temporary)" : ""), Ui.TextStyle.Body, line.Bad ? Palette.Danger : Palette.Magic);
					l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
					list.AddChild(l);
				}
				_content.AddChild(list);
			}
			if (info.Requirements.Count > 0)
			{
				_content.AddChild(Ui.Section("Requires"));
				foreach (ItemLine line in info.Requirements)
				{
					Label l = Ui.Text(line.Text + (line.Met ? "" : "  (you don't meet this)"), Ui.TextStyle.Body, line.Met ? Palette.TextSecondary : Palette.Danger);
					l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
					_content.AddChild(l);
				}
			}
		}
		else if (e.TryGetProperty("properties", out JsonElement props)) foreach (JsonElement p in props.EnumerateArray()) _content.AddChild(Ui.Text(NwnText.Strip(p.GetString() ?? ""), Ui.TextStyle.Body, Palette.Magic));

		// The description is trimmed, and a blank one adds no section.
		string description = e.GetProperty("description").GetString() ?? "";
		if (description.Trim().Length > 0)
		{
			_content.AddChild(Ui.Section("Description"));
			RichTextLabel body = new() { CustomMinimumSize = new Vector2(470, 0), BbcodeEnabled = true, FitContent = true, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill, SelectionEnabled = true, Text = NwnText.ToBbcode(description.Trim()) };
			body.AddThemeFontOverride("normal_font", Fonts.Reading);
			body.AddThemeFontSizeOverride("normal_font_size", 18);
			body.AddThemeColorOverride("default_color", Palette.Text with { A = 0.92f });
			body.AddThemeConstantOverride("line_separation", 3);
			_content.AddChild(body);
		}

		// A new thing opens at its top and at its meaningful height, not stretched.
		_scroll.ScrollVertical = 0;
		// A window that is already open is brought forward; a hidden one is just shown, which also
		// triggers the one-time centring.
		if (Visible) WindowStack.Activate(this);
		Visible = true;
		// Sizing waits until layout has produced minimum sizes for the new children. The scroll
		// height is the content height plus 4, clamped between 140 and the smaller of 560 and the
		// viewport height minus 200. For example, in a 1080 viewport, content 700 tall gives 560
		// and content 100 tall gives 140. ResetSize then shrinks the window to fit.
		Callable.From(() =>
		{
			if (!IsInsideTree()) return;
			float wanted = _content.GetCombinedMinimumSize().Y + 4;
			_scroll.CustomMinimumSize = new Vector2(0, Math.Clamp(wanted, 140, Math.Min(560, GetViewportRect().Size.Y - 200)));
			ResetSize();
		}).CallDeferred();
	}

	/// <summary>
	/// Draws one stat: an upper-cased muted caption, the value in the given colour or the default
	/// text colour, and an optional smaller detail line such as a damage type.
	/// </summary>
	private static Control Chip(string label, string value, string? detail = null, Color? color = null)
	{
		PanelContainer chip = new();
		chip.AddThemeStyleboxOverride("panel", Styles.Box(new Color(1,1,1,0.035f), 6, Palette.Line, 1, 12, 7, 0, 0.45f));
		VBoxContainer text = Ui.VBox(1);
		Label l = Ui.Text(label.ToUpperInvariant(), Ui.TextStyle.Caption, Palette.TextMuted, 10);
		l.AddThemeFontOverride("font", Fonts.UiBold);
		text.AddChild(l);
		text.AddChild(Ui.Text(value, Ui.TextStyle.Body, color ?? Palette.Text, 17));
		if (detail is { Length: > 0 }) text.AddChild(Ui.Text(detail, Ui.TextStyle.Caption, Palette.TextSecondary));
		chip.AddChild(text);
		return chip;
	}

	/// <summary>
	/// Looks up the portrait by trying the name with suffix h, then l, then m, and returns null
	/// when the name is empty or none of them exists.
	/// </summary>
	private static Control? Portrait(ClientContent content, string portrait)
	{
		if (portrait.Length == 0) return null;
		TextureFactory.Entry? entry = content.Textures.Get(portrait + "h") ?? content.Textures.Get(portrait + "l") ?? content.Textures.Get(portrait + "m");
		if (entry is null) return null;
		float width = entry.Texture.GetWidth(), height = entry.Texture.GetHeight();
		PanelContainer frame = new() { CustomMinimumSize = new Vector2(96, 150) };
		StyleBoxFlat box = Styles.Slot(false, false);
		box.SetContentMarginAll(3);
		box.BorderColor = Palette.AccentDim;
		frame.AddThemeStyleboxOverride("panel", box);
		// Shows only the top 100/128 of the picture. When the texture is stored flipped
		// vertically, the region starts 28/128 down so the same part of the picture is kept, and
		// FlipV turns it upright. For a texture 128 pixels high that is rows 0 to 100, or rows 28
		// to 128 when flipped.
		frame.AddChild(new TextureRect { Texture = new AtlasTexture { Atlas = entry.Texture, Region = new Rect2(0, entry.FlipV ? height * 28 / 128f : 0, width, height * 100 / 128f) }, FlipV = entry.FlipV, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered });
		return frame;
	}
}
