/*
 * Shows a combo box whose entries are re-resolved from the bound "elements" node on each Refresh,
 * and draws the text of the entry whose value equals the bound "value". A left-button press
 * rebuilds the popup menu created in Build, with one radio item per entry, and opens it under the
 * control. Picking an item writes that entry's value, not its position, back as "value".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>Combo box: current entry with a popup list.</summary>
public partial class NuiComboView : NuiElement
{
	/// <summary>
	/// Display text paired with the value written on selection; the value can differ from the
	/// entry's position in the list.
	/// </summary>
	private List<(string Text, int Value)> _entries = new();
	private PopupMenu _menu = null!;

	protected override void Build()
	{
		_menu = new PopupMenu();
		_menu.AddThemeFontOverride("font", Ctx.Skin.Font);
		_menu.AddThemeFontSizeOverride("font_size", Ctx.Skin.FontSize);
		_menu.AddThemeStyleboxOverride("panel",
			Ctx.Skin.Box("nui_windowh", 3, new Color(0, 0, 0, 0.95f), null, 1, true));
		_menu.AddThemeColorOverride("font_color", NuiSkin.Text);
		_menu.AddThemeColorOverride("font_hover_color", NuiSkin.Title);
		_menu.AddThemeStyleboxOverride("hover", new StyleBoxFlat { BgColor = NuiSkin.Highlight });
		// Item ids are entry indices assigned in OnMouse; the range check skips ids that no longer
		// fit if a Refresh shrank the list while the menu was open.
		_menu.IdPressed += id =>
		{
			if (id >= 0 && id < _entries.Count)
				WriteValue("value", JsonValue.Create(_entries[(int)id].Value));
		};
		AddChild(_menu);
	}

	public override void Refresh()
	{
		// Elements are resolved against the current Row, so the same view can list different
		// entries per row.
		_entries = Entries(Ctx.Binds.Resolve(Node["elements"], Row), Ctx.Binds);
		base.Refresh();
	}

	/// <summary>Entries as offered by combobox: plain string, number or [text, value] pair.</summary>
	public static List<(string Text, int Value)> Entries(JsonNode? elements, NuiBinds binds)
	{
		var result = new List<(string, int)>();
		if (elements is not JsonArray arr) return result;
		for (int i = 0; i < arr.Count; i++)
		{
			// A pair takes its text from the first item and its value from a numeric second item
			// (truncated to int), else the index; for [["Low",5],"High"] this yields (Low,5) and
			// (High,1). Null items add nothing but still use up an index.
			if (arr[i] is JsonArray pair && pair.Count > 0)
				result.Add((binds.Text(pair[0]), pair.Count > 1 && NuiBinds.Number(pair[1]) is double d ? (int)d : i));
			else if (arr[i] is not null)
				result.Add((binds.Text(arr[i]), i));
		}
		return result;
	}

	public override void _Draw()
	{
		var rect = new Rect2(Vector2.Zero, Size);
		bool enabled = Interactive;
		DrawStyleBox(Ctx.Skin.Button(Hover && enabled, false, !enabled), rect);
		int value = Int("value", -1);
		// With no matching value the default tuple has null Text, so an empty label is drawn.
		string text = _entries.FirstOrDefault(e => e.Value == value).Text ?? "";
		// The arrow button at the right edge
		float arrow = System.Math.Min(14, Size.Y - 6);
		Ctx.Skin.DrawText(this, new Rect2(6, 0, System.Math.Max(0, Size.X - arrow - 14), Size.Y),
			text, 1, 0, color: Foreground(enabled ? NuiSkin.Text : NuiSkin.TextDisabled));
		var button = new Rect2(Size.X - arrow - 6, (Size.Y - arrow) / 2, arrow, arrow);
		var tex = Ctx.Skin.Texture("nui_cnt_down");
		// Without the skin texture, a downward triangle in the accent color is drawn instead.
		if (tex != null) DrawTextureRect(tex, button, false);
		else DrawPolygon(
		[
			button.Position, button.Position + new Vector2(arrow, 0), button.Position + new Vector2(arrow / 2, arrow),
		], [NuiSkin.Accent]);
		DrawEncouraged();
	}

	protected override void OnMouse(InputEventMouseButton mb, int button)
	{
		// Opens only on a press of button 0; other buttons and releases are ignored.
		if (button != 0 || !mb.Pressed) return;
		// The menu is rebuilt on every open so it reflects the current entries, with the matching
		// value checked.
		_menu.Clear();
		int value = Int("value", -1);
		for (int i = 0; i < _entries.Count; i++)
		{
			_menu.AddRadioCheckItem(_entries[i].Text, i);
			_menu.SetItemChecked(i, _entries[i].Value == value);
		}
		// Placed just below the control in screen coordinates and at least as wide as it.
		_menu.Position = (Vector2I)(GetScreenPosition() + new Vector2(0, Size.Y));
		_menu.MinSize = new Vector2I((int)Size.X, 0);
		_menu.Popup();
	}
}
