using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>Shared labels and widgets for showing items.</summary>
public static partial class ItemUi
{
	/// <summary>A magic item that has been identified: worth a shimmer.</summary>
	public static bool IsMagic(ItemEntry item) =>
		item.Identified && item.Info is { } info
		&& info.IsMagic && info.Category != "consumable";

	/// <summary>Rarity tint over a row or slot, or none for a mundane item.</summary>
	public static Color? RarityTint(ItemEntry item)
	{
		// A null item has no tint.
		if (item == null) return null;
		// Plot items take precedence over the magic tint.
		if (item.Info?.Plot ?? false) return Palette.Plot;
		if (IsMagic(item)) return Palette.Magic;
		return null;
	}

	/// <summary>Format an amount of gold for display.</summary>
	public static string Gp(int amount) => amount.ToString("N0") + " gp";

	/// <summary>An item name as a coloured RichTextLabel, wrap it for a wide box.</summary>
	public static RichTextLabel NameLabel(ItemEntry item, int size,
		float width = 0, Font font = null)
	{
		// RawName is used when non-empty, otherwise Name. A width of 0 means no wrapping.
		var label = new RichTextLabel
		{
			BbcodeEnabled = true,
			FitContent = true, ScrollActive = false,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			AutowrapMode = width > 0 ? TextServer.AutowrapMode.WordSmart
				: TextServer.AutowrapMode.Off,
			CustomMinimumSize = new Vector2(width, 0),
			Text = NwnText.ToBbcode(item.RawName.Length > 0 ? item.RawName : item.Name,
				Palette.Hex(Classic.ClassicItemArt.NameColor(item))),
		};
		label.AddThemeFontOverride("normal_font", font ?? Fonts.UiBold);
		label.AddThemeFontSizeOverride("normal_font_size", size);
		// An unwrapped label clips its text to its own bounds.
		if (width <= 0) label.ClipContents = true;
		return label;
	}

	/// <summary>
	/// A small, flat toggle button. Filter tabs are chips, not tiny soft buttons.
	/// </summary>
	public static Button Chip(string icon, string text, string tooltip,
		bool pressed, Action<Button> chosen)
	{
		// An icon-only chip is at least 44 wide with its icon centred; a chip with text sizes to
		// its content. The 36-pixel icon is drawn at no more than 17 wide.
		var b = new Button
		{
			ToggleMode = true, ButtonPressed = pressed,
			FocusMode = Control.FocusModeEnum.None, TooltipText = tooltip,
			Icon = Icons.Get(icon, 36), ExpandIcon = false,
			CustomMinimumSize = new Vector2(text.Length > 0 ? 0 : 44, 32),
			Text = text, IconAlignment = text.Length > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center,
		};
		b.AddThemeConstantOverride("icon_max_width", 17);
		b.AddThemeFontSizeOverride("font_size", 13);
		b.AddThemeStyleboxOverride("normal", Styles.Box(
			new Color(1, 1, 1, 0.03f), radius: 16, border: Palette.Line, shadow: 4));
		b.AddThemeStyleboxOverride("hover", Styles.Box(
			new Color(1, 1, 1, 0.07f), radius: 16, border: Palette.LineStrong, shadow: 4));
		// Pressed and hover-pressed share one box, so a chip stays lit while hovered.
		var lit = Styles.Box(Palette.Accent with { A = 0.16f },
			radius: 16, border: Palette.Accent, shadow: 4);
		b.AddThemeStyleboxOverride("pressed", lit);
		b.AddThemeStyleboxOverride("hover_pressed", lit);
		b.AddThemeColorOverride("icon_normal_color", Palette.TextSecondary);
		b.AddThemeColorOverride("icon_hover_color", Palette.Text);
		b.AddThemeColorOverride("icon_pressed_color", Palette.AccentBright);
		b.AddThemeColorOverride("icon_hover_pressed_color", Palette.AccentBright);
		b.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
		// Fires on each click, turning the chip on or off, and passes the chip itself to the
		// handler.
		b.Pressed += () => chosen(b);
		return b;
	}

	/// <summary>A gold coin and a figure.</summary>
	public static HBoxContainer Price(int amount, Color? color = null, int size = 14, string prefix = null)
	{
		var row = Ui.HBox(4);
		row.MouseFilter = Control.MouseFilterEnum.Ignore;
		if (prefix != null) row.AddChild(Ui.Text(prefix, Ui.TextStyle.Small));
		// The coin is drawn one pixel larger than the figure's text size.
		row.AddChild(Icons.Rect("gold", size + 1, Palette.Accent));
		// A negative amount shows a dash. Otherwise N0 uses the current culture, e.g. 12345
		// becomes "12,345" in en-US.
		var figure = Ui.Text(amount < 0 ? "—" : amount.ToString("N0"), color: color ?? Palette.AccentBright, size: size);
		row.AddChild(figure);
		return row;
	}

	/// <summary>The icon for an inventory category tab.</summary>
	public static string FilterIcon(ItemFilter f) => f switch
	{
		ItemFilter.Weapons => "weapon",
		ItemFilter.Armour => "armor",
		ItemFilter.Consumables => "potion",
		ItemFilter.Misc => "chest",
		_ => "inventory",
	};

	/// <summary>The tooltip for an inventory category tab.</summary>
	public static string FilterName(ItemFilter f) => f switch
	{
		ItemFilter.Weapons => "Weapons",
		ItemFilter.Armour => "Armour & apparel",
		ItemFilter.Consumables => "Consumables",
		ItemFilter.Misc => "Miscellaneous",
		_ => "All items",
	};
}
