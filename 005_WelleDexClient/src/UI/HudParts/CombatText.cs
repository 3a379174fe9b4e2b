using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI.HudParts;

/// <summary>Floating numbers above an object's head. They rise, settle, then fade.
/// Sizes and colours are the renderer's business; the server only describes what
/// happened.</summary>
public partial class CombatText : Control
{
	public ClientSession Session = null!;
	public Camera3D Camera = null!;

	/// <summary>Whether damage numbers (and the action notices riding this node) appear.</summary>
	public static bool Enabled = true;

	private sealed class Floater
	{
		public required Label Label;
		public uint Target;
		public Vector3 Anchor;
		public Vector2 Drift;
		public double Age;
		public double Life;
		public float Pop;
	}

	private readonly List<Floater> _floaters = [];

	/// <summary>Floaters per target still rising — a second number on a busy body should
	/// not sit exactly on the first.</summary>
	private readonly Dictionary<uint, int> _stack = [];

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		AnchorRight = AnchorBottom = 1f;
		Session.NotifyReceived += OnNotify;
	}

	/// <summary>Colour per damage type.</summary>
	private static Color TypeColor(int type) => type switch
	{
		16   => new Color("9be35a"),
		32   => new Color("8fd8ff"),
		64   => new Color("fff2a8"),
		128  => new Color("b9b4ff"),
		256  => new Color("ff8a3d"),
		512  => new Color("b67cff"),
		1024 => new Color("fffbe0"),
		2048 => new Color("7ff0e0"),
		8    => Palette.Magic,
		_    => Palette.Text,
	};

	private void OnNotify(NotifyMessage m)
	{
		if (!Enabled || !Settings.Current.Interface.CombatText) return;
		if (m.Kind is not ("attack" or "attack-impact" or "hp-change")) return;
		// The document is disposed on return, so every read of d must finish inside this call.
		using var doc = JsonDocument.Parse(m.Json);
		var d = doc.RootElement;
		// Animation feed — not a result, so it never produces a number.
		if (m.Kind == "attack" && Flag(d, "pending")) return;
		if (m.Kind is "attack" or "attack-impact") Attack(d); else HpChange(d);
	}

	private void Attack(JsonElement d)
	{
		var target = d.GetProperty("target").GetUInt32();
		// When several flags are set, the first in this order wins.
		var outcome = Flag(d, "parried") ? "Parried"
			: Flag(d, "deflected") ? "Deflected"
			: Flag(d, "concealed") ? "Concealed"
			: Flag(d, "epicDodge") ? "Dodged"
			: null;
		// The CdG's own lines say it all; a number on top of them only muddies who died.
		if (Flag(d, "coupDeGrace")) return;
		// Tactical events — flat turn, protecting blow, cover — speak in the affordance's
		// own language. One bright line; never a generic "hit" or a number.
		if (d.TryGetProperty("feedback", out var fb) && fb.ValueKind == JsonValueKind.Array &&
		    fb.GetArrayLength() > 0)
		{
			Spawn(target, string.Join(" · ", fb.EnumerateArray().Select(x => x.GetString())),
				Palette.AccentBright, 15, 1.8, 0.15f, false);
		}
		// The feedback line, if any, is already up; this outcome shows alongside it.
		if (outcome is not null) { Spawn(target, outcome, Palette.TextSecondary, 16, 1.0, 0.15f); return; }
		if (!d.GetProperty("hit").GetBoolean()) { Spawn(target, "Miss", Palette.TextSecondary, 16, 0.9, 0.15f); return; }
		var dealt = d.TryGetProperty("dealt", out var dl) ? dl.GetInt32() : d.GetProperty("damage").GetInt32();
		var crit = d.GetProperty("critical").GetBoolean();
		// Taking the hit is red no matter the type; dealing it is gold on crits.
		var color = target == Session.ControlledId
			? Palette.HealthBright
			: (crit ? new Color("ff9a3c") : Palette.Text);
		if (dealt <= 0) Spawn(target, "Absorbed", Palette.TextSecondary, 15, 1.0, 0.15f);
		else Spawn(target, crit ? $"{dealt}!" : $"{dealt}", color, crit ? 34 : 24, crit ? 1.4 : 1.1, crit ? 0.5f : 0.25f);
	}

	/// <summary>A change of hit points outside an attack: healing rises as a green gain, damage from spells,
	/// traps and scripts in its type's colour. Combat damage already floats with its attack.</summary>
	private void HpChange(JsonElement d)
	{
		if (Flag(d, "combat")) return;
		var target = d.GetProperty("target").GetUInt32();
		var amount = d.GetProperty("amount").GetInt32();
		if (amount == 0) return;
		if (amount > 0) { Spawn(target, $"+{amount}", Palette.Success, 22, 1.1, 0.2f); return; }
		// Taking damage is red no matter the type, as in Attack.
		var color = target == Session.ControlledId ? Palette.HealthBright
			: TypeColor(d.TryGetProperty("type", out var t) ? t.GetInt32() : 0);
		Spawn(target, $"{-amount}", color, 24, 1.1, 0.25f);
	}

	private static bool Flag(JsonElement d, string name) =>
		d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

	private void Spawn(uint target, string text, Color color, int size, double life, float pop = 0.15f, bool bold = true)
	{
		// An unknown target spawns nothing and takes no stacking slot.
		if (!Session.Objects.TryGetValue(target, out var view)) return;
		var label = Ui.Overlay(text, size, color, bold ? Fonts.UiBold : Fonts.UiMedium);
		label.AddThemeConstantOverride("outline_size", size >= 30 ? 8 : 6);
		AddChild(label);
		var slot = _stack.GetValueOrDefault(target);
		_stack[target] = slot + 1;
		// Fan alternate numbers sideways so same-target hits read as separate numbers.
		var side = (slot % 3 - 1) * 26f;
		_floaters.Add(new Floater
		{
			Label = label, Target = target, Anchor = view.GlobalPosition + Vector3.Up * 2.05f,
			Drift = new Vector2(side + GD.RandRange(-6, 6), 0), Life = life, Pop = pop,
		});
		// Release the slot after a short while so later hits start back in the middle.
		GetTree().CreateTimer(0.6).Timeout += () =>
			{ if (_stack.TryGetValue(target, out var n) && n > 0) _stack[target] = n - 1; };
	}

	public override void _Process(double delta)
	{
		// Iterate backwards so RemoveAt does not skip the next floater.
		for (var i = _floaters.Count - 1; i >= 0; i--)
		{
			var f = _floaters[i];
			f.Age += delta;
			// The label may already have been freed elsewhere, so drop the floater either way.
			if (f.Age >= f.Life || !GodotObject.IsInstanceValid(f.Label))
			{
				if (GodotObject.IsInstanceValid(f.Label)) f.Label.QueueFree();
				_floaters.RemoveAt(i);
				continue;
			}
			// If the target is gone, the floater stays at its last known anchor.
			if (Session.Objects.TryGetValue(f.Target, out var view)) f.Anchor = view.GlobalPosition + Vector3.Up * 2.05f;
			// A point behind the camera has no meaningful projection; the label is hidden but
			// keeps ageing.
			if (Camera.IsPositionBehind(f.Anchor)) { f.Label.Visible = false; continue; }
			f.Label.Visible = true;
			var t = (float)(f.Age / f.Life);
			var screen = Camera.UnprojectPosition(f.Anchor);
			// Ease-out cubic rise of up to 46 px: at t = 0.5 the label is 46 × (1 − 0.125) ≈ 40 px
			// up, so most of the climb happens early.
			var rise = 46f * (1f - MathF.Pow(1f - t, 3f));
			// The pop decays to nothing by t = 1/6; a crit's 0.5 starts the label at 1.5× scale.
			var pop = 1f + f.Pop * MathF.Max(0f, 1f - t * 6f);
			f.Label.PivotOffset = f.Label.Size / 2f;
			f.Label.Scale = new Vector2(pop, pop);
			f.Label.Position = screen + f.Drift * t - new Vector2(f.Label.Size.X / 2f, rise + f.Label.Size.Y / 2f);
			// Fully opaque until 66% of its life, then a linear fade to zero; at t = 0.83 alpha is
			// 0.5.
			f.Label.Modulate = f.Label.Modulate with { A = t < 0.66f ? 1f : 1f - (t - 0.66f) / 0.34f };
		}
	}
}
