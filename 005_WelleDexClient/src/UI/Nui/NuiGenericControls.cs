/*
 * Radio and toggle groups share a base that resolves labels from "elements" and splits the control
 * into equal cells along one axis. Releasing the left button over a cell writes that cell's index
 * to "value". The radio view draws a round indicator plus label per cell, and the toggle view
 * draws each cell as a button shown pressed for the selected index. Mouse motion queues a redraw
 * so the hover highlight follows the pointer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>Base for radio and toggle: elements is an array of label strings, value is the selection.</summary>
public abstract partial class NuiChoiceView : NuiElement
{
	protected List<string> Labels = new();

	/// <summary>direction 1 = vertical, otherwise horizontal.</summary>
	protected bool Vertical => Int("direction", 0) == 1;

	public override void Refresh()
	{
		Labels = Ctx.Binds.Resolve(Node["elements"], Row) is JsonArray arr
			? arr.Select(x => Ctx.Binds.Text(x)).ToList() : [];
		base.Refresh();
	}

	/// <summary>Cell rectangle for the I-th choice.</summary>
	protected Rect2 Cell(int i)
	{
		// Max avoids dividing by zero with no labels; for width 300 and 3 labels, cell 1 spans x
		// 100 to 200.
		int n = System.Math.Max(1, Labels.Count);
		return Vertical
			? new Rect2(0, Size.Y * i / n, Size.X, Size.Y / n)
			: new Rect2(Size.X * i / n, 0, Size.X / n, Size.Y);
	}

	/// <summary>Index of the hovered choice, or -1.</summary>
	protected int HoverIndex()
	{
		if (!Hover) return -1;
		var mouse = GetLocalMousePosition();
		for (int i = 0; i < Labels.Count; i++)
			if (Cell(i).HasPoint(mouse)) return i;
		return -1;
	}

	public override void _GuiInput(InputEvent e)
	{
		base._GuiInput(e);
		if (e is InputEventMouseMotion) QueueRedraw();
	}

	protected override void OnMouse(InputEventMouseButton mb, int button)
	{
		// Selection happens on release of button 0.
		if (button != 0 || mb.Pressed) return;
		for (int i = 0; i < Labels.Count; i++)
		{
			if (Cell(i).HasPoint(mb.Position))
			{
				// The stored value is the cell index itself.
				WriteValue("value", JsonValue.Create(i));
				return;
			}
		}
	}
}

/// <summary>Radio button group - radial textures, one choice is selected.</summary>
public partial class NuiOptionsView : NuiChoiceView
{
	public override void _Draw()
	{
		var skin = Ctx.Skin;
		bool enabled = Interactive;
		int value = Int("value", -1);
		int hot = HoverIndex();
		for (int i = 0; i < Labels.Count; i++)
		{
			var cell = Cell(i);
			// The disabled texture wins over hover.
			var radio = Ctx.Skin.Texture(!enabled ? "nui_radial_d" : hot == i ? "nui_radial_h" : "nui_radial_n");
			// Side is the smallest of cell height, 22 and cell width, centered vertically in the
			// cell.
			float s = System.Math.Min(System.Math.Min(cell.Size.Y, 22), cell.Size.X);
			var box = new Rect2(cell.Position.X, cell.Position.Y + (cell.Size.Y - s) / 2, s, s);
			if (radio != null) DrawTextureRect(radio, box, false);
			else DrawCircle(box.GetCenter(), s / 2, NuiSkin.FieldBg);
			if (i == value)
			{
				// The selection dot is inset by 22 percent of the side on every edge.
				var dot = box.Grow(-s * 0.22f);
				var tex = Ctx.Skin.Texture("nui_radial_x");
				if (tex != null) DrawTextureRect(tex, dot, false);
				else DrawCircle(dot.GetCenter(), dot.Size.X / 2, NuiSkin.Accent);
			}
			// The label starts 5 pixels right of the indicator and gets the rest of the cell,
			// never a negative width.
			var label = new Rect2(box.End.X + 5, cell.Position.Y, System.Math.Max(0, cell.End.X - box.End.X - 5), cell.Size.Y);
			skin.DrawText(this, label, Labels[i], 1, 0,
				color: Foreground(enabled ? NuiSkin.Text : NuiSkin.TextDisabled));
		}
		DrawEncouraged();
	}
}

/// <summary>Toggle group - every element is a push button, the value is the selected index.</summary>
public partial class NuiTogglesView : NuiChoiceView
{
	public override void _Draw()
	{
		bool enabled = Interactive;
		int value = Int("value", -1);
		int hot = HoverIndex();
		for (int i = 0; i < Labels.Count; i++)
		{
			var cell = Cell(i);
			// The second flag is set only for the selected index, so that cell is shown pressed.
			DrawStyleBox(Ctx.Skin.Button(hot == i && enabled, i == value, !enabled), cell);
			Ctx.Skin.DrawText(this, cell.Grow(-4), Labels[i], 0, 0,
				color: Foreground(enabled ? NuiSkin.Text : NuiSkin.TextDisabled));
		}
		DrawEncouraged();
	}
}
