using System.Text.Json;
using Godot;
using WelleDex.Client.Views;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic.Sheets;

// The `examine` dialog: pnl_exam_item. The server can send a creature / door / placeable
// (portrait + name + description) or a trap (icon + name + the trap report). Anything
// arriving as kind "item" is ignored here. The HUD's own examine popup is hidden while
// this one is shown.
public partial class ClassicExamine : ClassicWindow
{
	GuiLabel? _name;
	GuiList? _text;
	TextureRect _portrait = null!;

	protected override GuiPanel Build()
	{
		var a = Assets;
		var p = GuiPanel.FromLayout(a, "examine_basic")
			?? GuiPanel.FromModel(a, "pnl_exam_item")!;
		_name = p.Get<GuiLabel>("Name");
		if (_name != null) _name.Size = new Vector2(330, _name.Size.Y);
		_text = p.Get<GuiList>("Description");
		_text?.UseClassicScrollBar();
		var ok = p.Get<GuiButton>("CloseButton");
		if (ok != null) ok.Pressed += Close;
		// The 64x100 portrait is centred on the Icon node: the default (57,127) gives a top-left
		// of (25,77).
		var portraitPos = p.Node("Icon") ?? new Vector2(57, 127);
		_portrait = new TextureRect
		{
			Position = (portraitPos - new Vector2(32, 50)).Floor(), Size = new Vector2(64, 100),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore
		};
		p.AddChild(_portrait);
		Anchor = LayoutPreset.Center;
		return p;
	}

	public override void _Ready()
	{
		base._Ready();
		// Subscribed here and removed on TreeExiting, so a detached window stops reacting.
		Ctx.Session.NotifyReceived += OnNotify;
		TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
	}

	void OnNotify(NotifyMessage m)
	{
		if (m.Kind != "examine") return;
		using var doc = JsonDocument.Parse(m.Json);
		var r = doc.RootElement;
		// Kind is optional. When absent it counts as empty, so the portrait path is used.
		var kind = r.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
		if (kind == "item") return;
		((CanvasItem)Ctx.Examine).Visible = false;
		// Name is required. GetProperty throws when it is absent.
		if (_name != null) _name.Text = NwnText.Strip(r.GetProperty("name").GetString() ?? "");
		// Portrait is optional. A missing one passes an empty resref.
		var resref = r.TryGetProperty("portrait", out var p) ? p.GetString() ?? "" : "";
		// A trap has no portrait; it ships the placeable icon instead.
		_portrait.Texture = kind == "trap" && r.TryGetProperty("icon", out var ic) && ic.GetArrayLength() > 0
			? Assets.Texture(ic[0].GetString() ?? "")
			: ChargenModel.Portrait(Ctx.Session.Content, resref, "m");
		if (_text != null)
		{
			_text.Clear();
			// The subtitle is added only when it is non-empty after stripping, in caption colour
			// above the body.
			if (r.TryGetProperty("subtitle", out var s) && NwnText.Strip(s.GetString() ?? "") is { Length: > 0 } sub)
				_text.AddText(sub, null, "fnt_default", SheetKit.Caption);
			var body = r.TryGetProperty("description", out var d)
				? NwnText.Strip(d.GetString() ?? "").Trim() : "";
			// The body is added even when empty.
			_text.AddText(body);
		}
		if (!Visible)
			Open();
		else
		{
			// A detached window is left as it is. Otherwise it moves to the last child so it draws
			// on top.
			var parent = GetParent();
			if (parent == null) return;
			parent.MoveChild(this, -1);
		}
	}
}
