/*
 * Opens a read-only description window for a spell, feat or skill slot. The icon and name show at
 * once, and the body text is filled in when the server answers. The handler subscribes to session
 * notifications before sending a chargen-describe request. It applies only the answer for this
 * slot and unsubscribes when the window closes.
 */
using System.Text;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Descriptions for spells, feats and skills: a read-only window whose text is requested from the
/// server and filled in when the answer arrives.</summary>
public static class DescriptionWindow
{
	public static UiTheme.Window? Show(Control near, ClientSession session, BarSlot slot, SlotLook look)
	{
		// Any other slot kind has no description, so the caller gets null and no window is built.
		if (slot.Kind != "spell" && slot.Kind != "feat" && slot.Kind != "skill") return null;
		var window = UiTheme.Window.Create<UiTheme.Window>(NwnText.Strip(look.Name), new Vector2(440, 420), "eye");
		var row = Ui.HBox(12);
		window.Body.AddChild(row);
		var (table, column) = slot.Kind switch { "spell" => ("spells", "IconResRef"), "feat" => ("feat", "ICON"), _ => ("skills", "Icon") };
		// The first non-empty icon from the look wins. Failing that, the icon column of the kind's
		// 2DA row for the slot id is used, and an empty result shows no image.
		string icon = look.Icons.FirstOrDefault(i => i.Length > 0) ?? session.Content?.Resources.TwoDA(table).Get(slot.Id, column) ?? "";
		if (icon.Length > 0 && session.Content?.Textures.Get(icon.ToLowerInvariant()) is { } art)
			row.AddChild(new TextureRect { Texture = art.Texture, CustomMinimumSize = new Vector2(40, 40),
				ExpandMode = TextureRect.ExpandModeEnum.FitWidth, StretchMode = TextureRect.StretchModeEnum.KeepAspect });
		var title = Ui.Text(NwnText.Strip(look.Name), Ui.TextStyle.Title);
		row.AddChild(title);
		var text = new RichTextLabel { FitContent = false, ScrollActive = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			CustomMinimumSize = new Vector2(0, 300) };
		window.Body.AddChild(text);
		void OnNotify(NotifyMessage m)
		{
			// Guards against writing to a label that has already been freed.
			if (m.Kind != "chargen-describe" || !GodotObject.IsInstanceValid(text)) return;
			using JsonDocument doc = JsonDocument.Parse(m.Json);
			var r = doc.RootElement;
			// Several windows may have requests in flight, so only an answer matching this slot's
			// kind and id is applied.
			if (r.GetProperty("kind").GetString() != slot.Kind || r.GetProperty("id").GetInt32() != slot.Id) return;
			text.Text = NwnText.Strip(r.GetProperty("text").GetString() ?? "").Trim();
			string fetchedName = NwnText.Strip(r.GetProperty("name").GetString() ?? "");
			// The server's name, when non-empty, replaces the locally known one in both the
			// heading and the window title.
			if (fetchedName is { Length: > 0 }) { title.Text = fetchedName; window.TitleLabel.Text = fetchedName; }
		}
		session.NotifyReceived += OnNotify;
		// Unsubscribing here keeps the session from calling the handler after the window is gone.
		window.Closed += () => { session.NotifyReceived -= OnNotify; window.QueueFree(); };
		near.GetParent().AddChild(window);
		window.Position = ((near.GetViewportRect().Size - window.Size) / 2).Floor();
		window.Visible = true;
		// The handler is already subscribed when the request goes out, so a fast answer is not
		// lost.
		session.Request("chargen-describe", new { kind = slot.Kind, id = slot.Id });
		return window;
	}
}
