/*
 * Shows the HUD's current target as a panel with a portrait, name, caption and health bar. _Ready
 * builds the controls and subscribes Refresh to State.Changed, so Session and State must be
 * assigned before the node enters the tree. Refresh hides the panel while State.Target is null.
 */
using System;
using Godot;
using WelleDex.Client.UI.Kit;
namespace WelleDex.Client.UI.HudParts {
public partial class TargetFrame : PanelContainer {
	static readonly string[] HealthWords = { "Dead", "Near death", "Badly wounded", "Wounded", "Barely injured", "Uninjured" };
	public WelleDex.Client.Gameplay.ClientSession Session;
	public HudState State;
	TextureRect _portrait;
	Label _name;
	Label _sub;
	Bar _hp;
	/// <summary>
	/// The sentinel differs from any real portrait string, so the first target always loads its
	/// portrait; after that the portrait reloads only when the string changes.
	/// </summary>
	string _shownPortrait = "\0";
	public override void _Ready() {
		Ui.Glass(this, Styles.Hud(8, 10), 0.84f);
		MouseFilter = MouseFilterEnum.Ignore;
		CustomMinimumSize = new Vector2(340, 0);
		var row = Ui.HBox(10);
		AddChild(row);
		_portrait = Portraits.View(new Vector2(40, 40), 20);
		row.AddChild(_portrait);
		var col = Ui.VBox(4);
		col.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(col);
		var line = Ui.HBox(8);
		col.AddChild(line);
		_name = Ui.Text("", Ui.TextStyle.Title, Palette.Text, 16);
		_name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_name.ClipText = true;
		line.AddChild(_name);
		_sub = Ui.Text("", Ui.TextStyle.Caption);
		line.AddChild(_sub);
		_hp = new Bar { CustomMinimumSize = new Vector2(0, 12), FontSize = 10 };
		col.AddChild(_hp);
		State.Changed += Refresh;
		Refresh();
	}
	public void Refresh() {
		var t = State.Target;
		Visible = t != null;
		if (t == null) return;
		if (_shownPortrait != t.Portrait) {
			_shownPortrait = t.Portrait;
			Portraits.Show(_portrait, Session.Content, t.Portrait, t.Dead);
		}
		_name.Text = t.Name;
		int pct = (int)(t.Health * 100);
		// The health band is pct / 20, clamped to 1..5, so a living target never reads "Dead". For
		// example, Health 0.55 gives pct 55, band 2, "Badly wounded", and 1.0 gives band 5,
		// "Uninjured". A level of 0 leaves out the "Lv" part.
		_sub.Text = t.Dead ? HealthWords[0] : $"{(t.Level > 0 ? $"Lv {t.Level}  " : "")}{HealthWords[Math.Clamp(pct / 20, 1, 5)]}  ·  {t.Attitude}";
		// The server sends only a fraction for a target, so the bar reads in percent.
		_hp.Set(Math.Clamp(t.Health, 0, 1) * 100, 100);
		// For example, pct 24 fills red with Danger, 49 uses Warning, and 50 or above uses Health.
		_hp.Fill = pct < 25 ? Palette.Danger : pct < 50 ? Palette.Warning : Palette.Health;
	}
}
}
