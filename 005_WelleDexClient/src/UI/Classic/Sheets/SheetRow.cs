/*
 * Draws one clickable list row 34 pixels high, with an icon square on the left, a name, and two
 * optional values at the right. The owner fills the public fields and the Clicked callback, and
 * the row redraws on mouse enter and exit to show hover.
 */
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

public partial class SheetRow : Control
{
	public ClassicAssets Assets = null!;
	public Texture2D? Icon;
	public string Name_ = "";
	public string Right = "";
	public string Right2 = "";
	public bool Selected;
	public bool Dim;
	public System.Action? Clicked;

	public SheetRow() => MouseFilter = MouseFilterEnum.Stop;

	public override void _Ready()
	{
		MouseEntered += QueueRedraw;
		MouseExited += QueueRedraw;
	}

	public override void _Draw()
	{
		// Hover is read from the mouse position at draw time, so it updates only through the
		// redraws queued in _Ready.
		var hover = GetGlobalRect().HasPoint(GetGlobalMousePosition());
		SheetKit.RowBox(this, new(0, 0, 34, 34), Colors.Black);
		if (Icon != null)
			DrawTextureRect(Icon, new(1, 1, 32, 32), false,
				Dim ? new Color(0.55f, 0.55f, 0.55f) : Colors.White);
		var r = new Rect2(34, 0, Size.X - 34, 34);
		SheetKit.RowBox(this, r, Selected ? new Color(0.35f, 0.30f, 0.15f, 0.45f)
			: (hover ? new Color(1, 1, 1, 0.06f) : null));
		var font = Assets.Font("fnt_galahad14");
		var fg = Selected || hover ? GuiDraw.Selected : (Dim ? SheetKit.Caption : SheetKit.White);
		// With a width of 300, the name spans x 42 to 202, Right spans 210 to 250 and Right2 spans
		// 254 to 292, so the columns never overlap.
		font.DrawBox(this, new Rect2(42, 0, Size.X - 140, 34),
			Name_, fg);
		if (Right.Length > 0)
			font.DrawBox(this, new Rect2(Size.X - 90, 0, 40, 34), Right, SheetKit.Caption, 1);
		if (Right2.Length > 0)
			font.DrawBox(this, new Rect2(Size.X - 46, 0, 38, 34), Right2, fg, 1);
	}

	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
		{
			// The select sound plays only when a handler is attached, but the click is accepted
			// either way.
			if (Clicked != null)
				ClassicSounds.Play(Assets, "gui_select");
			Clicked?.Invoke();
			AcceptEvent();
		}
	}
}
