/*
 * Provides two character-creation pickers: a swatch that paints one 16×16 palette cell over the
 * model's gui_replace01 meshes, and a scrolling grid of portrait thumbnails. Place builds the
 * grid's frame, clip window and scroll bar, and SetPortraits fills it. Layout positions tiles from
 * the current top row, which both the scroll bar and the mouse wheel change. Thumbnails share the
 * grid's selected id: a click updates it, redraws every tile and reports the id through Picked.
 * Place must run before SetPortraits, because Layout writes to the bar that Place creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Game;
using WelleDex.Content;

namespace WelleDex.Client.UI.Classic.Creation;
using WelleDex.Client.UI.CharGen;

/// <summary>A palette swatch: the current value's 16×16 cell drawn over the
/// model's gui_replace01 meshes.</summary>
public partial class CgSwatch : GuiButton
{
	public int Channel;

	public string Texture_ = "";

	public Func<int> Value = () => 0;

	public override void _Draw()
	{
		if (Model == null) return;
		var pose = Model.Rest;
		GuiDraw.Model(this, Assets, pose, Origin, Colors.White, null,
			m => m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase));
		var texture = Assets.Texture(Texture_);
		if (texture == null) return;
		int value = Value();
		// The value indexes a grid 16 cells wide, row by row. For example, value 37 gives column 5
		// and row 2, so the source cell starts at (80, 32).
		var cell = new Rect2(value % 16 * 16, value / 16 * 16, 16, 16);
		foreach (var mesh in pose.Meshes)
			if (mesh.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase))
			{
				// Starts with a zero-size rect at the first point and grows it over the rest,
				// giving the mesh's bounding box in model space. Origin then shifts that box into
				// control space.
				var bounds = new Rect2(mesh.Points[0], Vector2.Zero);
				foreach (var p in mesh.Points) bounds = bounds.Expand(p);
				DrawTextureRectRegion(texture, new Rect2(bounds.Position + Origin, bounds.Size), cell);
			}
	}
}

/// <summary>ctl_cg_portraits — a windowed grid of portrait thumbnails with its own
/// scroll bar.</summary>
public partial class CgPortraitGrid : Control
{
	private const int Columns = 6;
	private const float Dx = 72;
	private const float Dy = 107;
	private const float W = 64;
	private const float H = 100;

	public ClassicAssets Assets;
	public Action<int> Picked;
	private GuiModelView _frame;
	private ClassicScrollBar _bar;
	private readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
	private List<(int id, string robe)> _items = [];
	private int _selected = -1;
	private int _topRow;
	private Vector2 _first;

	public void Place(Vector2 origin)
	{
		MouseFilter = MouseFilterEnum.Pass;
		AddChild(_frame = GuiModelView.Create(Assets, "ctl_cg_portraits"));
		Position = origin - _frame.Origin;
		Size = _frame.Size;

		var top = _frame.Node("top") ?? new Vector2(Size.X - 20f, 3);
		var bottom = _frame.Node("bottom") ?? new Vector2(5, Size.Y - 3f);
		_clip.Position = new Vector2(bottom.X, top.Y);
		_clip.Size = new Vector2(top.X - bottom.X, bottom.Y - top.Y);
		AddChild(_clip);
		var nextrow = _frame.Node("nextrow") ?? new Vector2(6, 106);
		// Gives the top-left of the first tile in clip coordinates, found by stepping up one tile
		// height from the nextrow node.
		_first = new Vector2(nextrow.X - _clip.Position.X + 1, nextrow.Y - H - _clip.Position.Y - 2);

		var window = new Rect2(_clip.Position, _clip.Size);
		var bar = CgHelp.BarRect(Assets, _frame, window);
		AddChild(_bar = new ClassicScrollBar
		{
			Assets = Assets,
			Position = bar.Position,
			Size = bar.Size,
			Scrolled = offset =>
			{
				// The bar reports a pixel offset, and rounding snaps it to a whole row. For
				// example, an offset of 200 gives row 2.
				_topRow = (int)MathF.Round(offset / Dy);
				Layout();
			},
		});
	}

	public void SetPortraits(List<(int id, string robe)> items, int selected)
	{
		// An unchanged list keeps the existing tiles and only repaints them for the new selection.
		// Any change rebuilds the tiles and resets scrolling to the top.
		bool same = items.Count == _items.Count && items.SequenceEqual(_items);
		_items = [..items];
		_selected = selected;
		if (!same) Rebuild();
		else
			foreach (var tile in _clip.GetChildren(false).OfType<Thumb>()) tile.QueueRedraw();
	}

	private void Rebuild()
	{
		// Each tile is detached before being freed, so Layout's walk over the clip's children
		// never sees tiles that are still waiting to be freed.
		foreach (var old in _clip.GetChildren(false))
		{
			_clip.RemoveChild(old);
			old.QueueFree();
		}
		foreach (var (id, robe) in _items)
		{
			var tile = new Thumb
			{
				Grid = this,
				Id = id,
				Texture_ = ChargenModel.Portrait(Assets.Content, robe, "m"),
				Size = new Vector2(W, H),
			};
			_clip.AddChild(tile);
		}
		_topRow = 0;
		Layout();
	}

	private void Layout()
	{
		int index = 0;
		foreach (var tile in _clip.GetChildren(false).OfType<Thumb>())
		{
			int row = index / Columns, col = index % Columns;
			tile.Position = _first + new Vector2(col * Dx, (row - _topRow) * Dy);
			// The row above and a fifth row clip under the window.
			tile.Visible = row >= _topRow - 1 && row <= _topRow + 4;
			index++;
		}
		// Ceiling division: 13 portraits in 6 columns make 3 rows.
		int rows = (_items.Count + Columns - 1) / Columns;
		_bar.Total = rows * Dy;
		// The page covers only the whole rows that fit in the window, measured in pixels.
		_bar.Page = MathF.Floor(_clip.Size.Y / Dy) * Dy;
		_bar.Step = Dy;
		_bar.Offset = _topRow * Dy;
		_bar.QueueRedraw();
	}

	public override void _GuiInput(InputEvent e)
	{
		// The wheel scrolls one row at a time.
		if (e is InputEventMouseButton wheel && wheel.Pressed
			&& wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
		{
			int rows = (_items.Count + Columns - 1) / Columns;
			// The largest top row still lets the last row end inside the window. For example, 3
			// rows in a 214-pixel window give a max of 1.
			int max = Math.Max(0, rows - (int)(_clip.Size.Y / Dy));
			_topRow = Math.Clamp(_topRow + (wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1), 0, max);
			Layout();
			AcceptEvent();
		}
	}

	/// <summary>One portrait thumbnail, drawn at tile size.</summary>
	private partial class Thumb : Control
	{
		public CgPortraitGrid Grid;
		public int Id;
		public Texture2D Texture_;

		public override void _Ready() => MouseFilter = MouseFilterEnum.Stop;

		public override void _Draw()
		{
			if (Texture_ != null) DrawTextureRect(Texture_, new Rect2(Vector2.Zero, Size), false);
			// A 2-pixel frame, inset by half a pixel, marks the tile whose id matches the grid's
			// selection.
			if (Id == Grid._selected) DrawRect(new Rect2(Vector2.Zero, Size).Grow(-0.5f), new(0.85f, 0.85f, 0.8f), false, 2);
		}

		public override void _GuiInput(InputEvent e)
		{
			if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
			{
				ClassicSounds.Play(Grid.Assets, "gui_select");
				Grid._selected = Id;
				foreach (var tile in Grid._clip.GetChildren(false).OfType<Thumb>()) tile.QueueRedraw();
				Grid.Picked?.Invoke(Id);
				AcceptEvent();
			}
			else if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
				// Let the wheel reach the grid above.
				Grid._GuiInput(e);
		}
	}
}
