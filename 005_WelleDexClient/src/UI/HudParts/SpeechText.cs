/*
 * Shows two kinds of overhead text: one speech line per creature, set by Say, and stacks of short
 * action-mode feedback lines built from server notify messages. Each frame, _Process ages every
 * line, frees expired ones and those whose creature has left Session.Objects, and calls Place to
 * project the label onto the screen above the creature through Camera. Session must be assigned
 * before _Ready, and Camera and Interaction before the first frame. Loading a new area frees all
 * mode lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Net;

namespace WelleDex.Client.UI.HudParts;

/// Overhead speech text: speech bubbles and spoken action mode feedback.
public partial class SpeechText : Control
{
	public ClientSession Session;
	public Camera3D Camera;
	public Interaction Interaction;

	/// <summary>
	/// Keyed by speaker, so a new Say replaces and frees that speaker's earlier line.
	/// </summary>
	private readonly Dictionary<uint, Line> _lines = [];
	/// <summary>
	/// Kept in arrival order, oldest first; one creature can have several entries at once.
	/// </summary>
	private readonly List<(uint Creature, Line Line)> _modes = [];
	/// <summary>
	/// Maximum label width at font size 16, scaled with the overhead size; at size 24 the cap is
	/// 510.
	/// </summary>
	private const float Column = 340f;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		AnchorRight = AnchorBottom = 1;
		Session.NotifyReceived += OnNotify;
		Session.AreaLoading += a => ClearModes();
	}

	private void OnNotify(NotifyMessage message)
	{
		// Only these kinds are handled, and the JSON must have a non-blank "feedback" and a
		// "creature" that is in Session.Objects.
		if (message.Kind is not ("action-mode" or "lock-feedback" or "xp-changed")) return;
		using var doc = System.Text.Json.JsonDocument.Parse(message.Json);
		var root = doc.RootElement;
		if (!root.TryGetProperty("feedback", out var text) || string.IsNullOrWhiteSpace(text.GetString())) return;
		if (!root.TryGetProperty("creature", out var creatureElement)) return;
		uint speaker = creatureElement.GetUInt32();
		if (!Session.Objects.ContainsKey(speaker)) return;
		var previous = _modes.LastOrDefault(m => m.Creature == speaker).Line;
		var line = MakeLine("*" + text.GetString() + "*", 1.5, true);
		// Staggers bursts: if the creature's latest mode line is younger than 0.4 s, the new one
		// starts with a negative age and waits. For example, a previous Age of 0.1 gives -0.3, so
		// it stays hidden for 0.3 s.
		line.Age = previous is null ? 0 : -Mathf.Max(0, 0.4 - previous.Age);
		line.Label.Visible = false;
		_modes.Add((speaker, line));
	}

	private void ClearModes()
	{
		foreach (var mode in _modes) mode.Line.Label.QueueFree();
		_modes.Clear();
	}

	/// <summary>Speak overhead above the given creature (NWN chat color: white).</summary>
	public void Say(uint speaker, string text)
	{
		if (!Session.Objects.ContainsKey(speaker) || string.IsNullOrWhiteSpace(UI.Kit.NwnText.Strip(text))) return;
		if (_lines.Remove(speaker, out var previous) && GodotObject.IsInstanceValid(previous.Label)) previous.Label.QueueFree();
		// Allows 0.08 s per visible character, clamped to 3–9 s; 50 characters last 4 s.
		_lines[speaker] = MakeLine(text, Math.Clamp(
			UI.Kit.NwnText.Strip(text).Length * 0.08, 3.0, 9.0));
		Place(speaker, _lines[speaker]);
	}

	private Line MakeLine(string text, double life, bool mode = false)
	{
		int overheadSize = Settings.Current.Interface.OverheadTextSize;
		Font font = UI.Kit.Fonts.UiMedium;
		UI.Classic.ClassicText classicText = null;
		// Mode lines switch to the classic font at 17/16 of the size, minimum 8, and only when
		// content is loaded.
		if (mode && Session.Content is { } content)
		{
			overheadSize = Math.Max(8, (int)MathF.Round(overheadSize * 17f / 16f));
			classicText = UI.Classic.ClassicText.For(UI.Classic.ClassicAssets.For(content), "fnt_maintext", overheadSize);
			font = classicText.Font;
		}
		string display = UI.Kit.NwnText.Strip(text);
		// Measured text width plus 4, capped at the column, so short lines get a tight box and
		// long ones wrap.
		float width = Math.Min(Column * overheadSize / 16f,
			font.GetStringSize(display, fontSize: overheadSize, justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X + 4);
		var label = new RichTextLabel
		{
			BbcodeEnabled = true, Text = "[center]" + UI.Kit.NwnText.ToBbcode(text) + "[/center]", FitContent = true,
			ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(width, 0), Size = new Vector2(width, 0)
		};
		label.AddThemeFontOverride("normal_font", font);
		label.AddThemeFontSizeOverride("normal_font_size", overheadSize);
		label.AddThemeColorOverride("default_color", new Color(1, 1, 1));
		label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
		label.AddThemeConstantOverride("outline_size", Math.Max(4, overheadSize / 3));
		if (classicText != null)
		{
			label.Sellarenl = classicText.Sellarenl;
			// The classic font sets its own outline colour and a thinner outline.
			label.AddThemeColorOverride("font_outline_color", new Color(classicText.OutlineBrightness, classicText.OutlineBrightness, classicText.OutlineBrightness, classicText.OutlineAlpha));
			label.AddThemeConstantOverride("outline_size", 2);
		}
		AddChild(label);
		return new Line { Label = label, Life = life };
	}

	public override void _Process(double delta)
	{
		// Uses a snapshot because entries are removed inside the loop.
		foreach (var (id, line) in _lines.ToArray())
		{
			line.Age += delta;
			if (line.Age >= line.Life || !GodotObject.IsInstanceValid(line.Label) || !Session.Objects.ContainsKey(id))
			{
				if (GodotObject.IsInstanceValid(line.Label)) line.Label.QueueFree();
				_lines.Remove(id);
				continue;
			}
			Place(id, line);
			float alpha = (float)(line.Life - line.Age);
			// Alpha drops to 0 over the last 0.4 s of life.
			line.Label.Modulate = line.Label.Modulate with { A = Mathf.Clamp(alpha / 0.4f, 0, 1) };
		}
		if (_modes.Count == 0) return;
		var columns = new Dictionary<uint, float>();
		// Runs newest to oldest, so the newest line sits lowest and older ones stack above it; the
		// backwards walk also keeps RemoveAt indices valid.
		for (int i = _modes.Count - 1; i >= 0; i--)
		{
			var mode = _modes[i];
			mode.Line.Age += delta;
			if (mode.Line.Age >= mode.Line.Life || !Session.Objects.ContainsKey(mode.Creature))
			{
				mode.Line.Label.QueueFree();
				_modes.RemoveAt(i);
				continue;
			}
			if (mode.Line.Age < 0)
			{
				mode.Line.Label.Visible = false;
				continue;
			}
			// Lines rise at 50 px per second but never overlap the line below. A newest line at
			// age 0.2 gets offset 10 and, at height 20, sets the column to 32; an older line at
			// age 0.5 then gets max(32, 25) = 32.
			float offset = Math.Max(columns.GetValueOrDefault(mode.Creature), (float)mode.Line.Age * 50);
			Place(mode.Creature, mode.Line, offset, true);
			mode.Line.Label.Modulate = mode.Line.Label.Modulate with { A = (float)Math.Clamp((mode.Line.Life - mode.Line.Age) / 0.3, 0, 1) };
			columns[mode.Creature] = offset + mode.Line.Label.Size.Y + 2;
		}
	}

	private void Place(uint id, Line line, float offset = 0, bool mode = false)
	{
		if (!Session.Objects.TryGetValue(id, out var view)) return;
		var top = mode ? Interaction.HeadTop(view) : Interaction.LabelTop(view);
		// Hidden when behind the camera; mode lines are also hidden while the creature's view is
		// not visible.
		if (Camera.IsPositionBehind(top) || (mode && !view.IsVisibleInTree()))
		{
			line.Label.Visible = false;
			return;
		}
		line.Label.Visible = true;
		var screen = Camera.UnprojectPosition(top);
		var size = line.Label.Size;
		var viewport = GetViewportRect().Size;
		var position = screen - new Vector2(size.X / 2, size.Y + offset);
		// Keeps the label 4 px inside the viewport; a label wider than the viewport is pinned at
		// 4.
		position.X = Math.Clamp(position.X, 4, Math.Max(4, viewport.X - size.X - 4));
		position.Y = Math.Clamp(position.Y, 4, Math.Max(4, viewport.Y - size.Y - 4));
		line.Label.Position = position;
	}

	private sealed class Line
	{
		public required RichTextLabel Label;
		public double Age, Life;
	}
}
