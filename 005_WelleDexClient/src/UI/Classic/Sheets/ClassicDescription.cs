/*
 * Keeps one shared description dialog that every spell, feat or skill slot reuses. Show checks the
 * slot and creates the dialog only when none is alive in the tree, then Request fills in the local
 * name and icon, clears the text and asks the server with "chargen-describe". OnNotify takes the
 * matching reply, replaces the name and text, then opens the dialog or raises it above its
 * siblings. Build subscribes to session notifications and drops the subscription when the dialog
 * leaves the tree.
 */
using System.Text.Json;
using Godot;
using WelleDex.Client.Views;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic.Sheets;

// Description dialog for spells, feats and skills, opened from the character sheet rows
// and spell bar slots. The name and icon come from the caller or the local tables; the
// server is asked for the name and text in its own language.
public partial class ClassicDescription : ClassicWindow
{
	GuiLabel? _name;
	GuiList? _text;
	Control? _icon;
	string[] _icons = [];
	(string kind, int id) _showing;

	static ClassicDescription? _current;
	public static bool Show(ClassicContext ctx, BarSlot slot, SlotLook look)
	{
		// Because && binds tighter than ||, this rejects any other kind and also any negative id,
		// so the caller can tell from the false result that nothing was shown.
		if (slot.Kind != "spell" && slot.Kind != "feat" && slot.Kind != "skill" || slot.Id < 0)
			return false;
		// A freed or detached instance is replaced; otherwise the open dialog is reused and simply
		// switched to the new slot.
		if (_current == null || !GodotObject.IsInstanceValid(_current) || !_current.IsInsideTree())
		{
			_current = new ClassicDescription { Ctx = ctx, Name = "ClassicDescription" };
			ctx.Hud.AddChild(_current);
		}
		_current.Request(slot.Kind, slot.Id, look);
		return true;
	}

	protected override GuiPanel Build()
	{
		Anchor = LayoutPreset.Center;
		var p = GuiPanel.FromLayout(Assets, "examine_item")
			?? GuiPanel.FromModel(Assets, "pnl_exam_item")!;
		_name = p.Get<GuiLabel>("Name");
		// The name label is widened to the panel width less the same margin on both sides; with a
		// panel 400 wide and the label at x 20, it becomes 360 wide.
		if (_name != null) _name.Size = new Vector2(p.Size.X - _name.Position.X * 2, _name.Size.Y);
		_text = p.Get<GuiList>("Description");
		_text?.UseClassicScrollBar();
		_text?.MoveContentLeft(-36);
		var use = p.Get<GuiButton>("IdentifyButton");
		if (use != null) use.Visible = false;
		var ignore = p.Get<GuiButton>("XButton");
		if (ignore != null) ignore.Visible = false;
		var ok = p.Get<GuiButton>("CloseButton");
		if (ok != null) { ok.Caption = "OK"; ok.Pressed += Close; }
		// The icon lives inside the panel rather than as a HUD child, so it moves
		// and stacks together with the panel.
		_icon = new Control { MouseFilter = MouseFilterEnum.Ignore, Name = "Icon",
			Size = new Vector2(32, 32), Position = new Vector2(22, 54) };
		_icon.Draw += () =>
		{
			var content = Ctx.Session.Content;
			if (content == null || _icons.Length == 0) return;
			var look = new SlotLook("", _icons, "", -1, false, true);
			ClassicIcons.Draw(_icon, content, look, _icons, new Rect2(Vector2.Zero, _icon.Size), Colors.White);
		};
		p.AddChild(_icon);
		Ctx.Session.NotifyReceived += OnNotify;
		TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
		return p;
	}

	void Request(string kind, int id, SlotLook look)
	{
		// Replies are matched against this pair, so a late answer to an earlier click cannot
		// overwrite the current entry.
		_showing = (kind, id);
		// Icons supplied by the caller win, and the game table is consulted only when the caller
		// has none.
		_icons = look.Icons.Length != 0 ? look.Icons : TableIcon(kind, id);
		if (_name != null) _name.Text = NwnText.Strip(look.Name);
		_text?.Clear();
		_icon?.QueueRedraw();
		Ctx.Session.Request("chargen-describe", new { kind, id });
	}

	string[] TableIcon(string kind, int id)
	{
		var (table, column) = kind switch
		{
			"spell" => ("spells", "IconResRef"),
			"feat" => ("feat", "ICON"),
			_ => ("skills", "Icon"),
		};
		var icon = Ctx.Session.Content?.Resources.TwoDA(table).Get(id, column) ?? "";
		// "****" marks an empty table cell, so it gives no icon, the same as a missing value.
		return icon.Length > 0 && icon != "****" ? [icon.ToLowerInvariant()] : [];
	}

	void OnNotify(NotifyMessage m)
	{
		if (m.Kind != "chargen-describe") return;
		using var doc = JsonDocument.Parse(m.Json);
		var r = doc.RootElement;
		var kind = r.GetProperty("kind").GetString() ?? "";
		var id = r.GetProperty("id").GetInt32();
		// Stale replies for some other kind or id are dropped here.
		if (kind != _showing.kind || id != _showing.id) return;
		var name = NwnText.Strip(r.GetProperty("name").GetString() ?? "");
		// An empty name from the server keeps the local name set in Request.
		if (_name != null && name.Length > 0) _name.Text = name;
		if (_text != null)
		{
			_text.Clear();
			// Carriage returns are removed and the text is split on line feeds, so "a\r\nb"
			// becomes two list entries, "a" and "b".
			var body = NwnText.Strip(r.GetProperty("text").GetString() ?? "").Trim()
				.Replace("\r", "").Split('\n');
			for (var i = 0; i < body.Length; i++)
				_text.AddText(body[i]);
		}
		// When already visible it refreshes and moves to the last child slot so it draws on top;
		// otherwise it opens.
		if (Visible) { Refresh(); GetParent()?.MoveChild(this, -1); }
		else Open();
	}
}
