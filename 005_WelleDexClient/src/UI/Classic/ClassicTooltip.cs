using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic;

/// <summary>The classic's hover tooltip: a translucent dark box that shrinks to its own text, offset from the pointer, clamped on-screen. Held as the
/// on-screen control's tip source and filled in by <see cref="ClassicHud"/> — so it renders on one CanvasLayer above every window, menu, and
/// dialog, to all their edges.</summary>
public partial class ClassicTooltip : Control
{
	private ClassicText _font;

	/// <summary>The label meta that carries a tip: hosts (the equipment slots) set it and leave <see cref="Control.TooltipText"/> empty so the
	/// engine's own tooltip stays off them.</summary>
	public const string Meta = "classic_hover";

	/// <summary>Held still this long before a tip appears — a click or drag never draws one.</summary>
	public const double Delay = 0.4;
	/// <summary>Gap between the rows.</summary>
	public const float LinePad = 6f;
	/// <summary>Narrowest the box is: a one-word tip stays a box, not a sliver.</summary>
	public const float MinWidth = 112f;
	/// <summary>What the text leaves on either side of the box — it shrinks to the text plus this.</summary>
	public const float SidePad = 12f;

	/// <summary>Where the text is drawn — a control of its own, so the tooltip's children line up for the layer sort (see <see
	/// cref="Menus.FieldMenu.Popup"/>).</summary>
	private Control _text;

	/// <summary>Widest a wrapped tip's text runs (logical pixels): longer lines are broken on their spaces so a tip stays a tip, not a banner
	/// across the screen.</summary>
	public const float MaxTextWidth = 420f;

	/// <summary>The small dark box hugging the cursor, hidden until <see cref="SetLines"/> gives it a tip to show.</summary>
	public static ClassicTooltip Create(ClassicAssets assets)
	{
		var tip = new ClassicTooltip
		{
			_font = ClassicText.For(assets),
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		// The draw layer is made after the initializer so that _font is already set.
		tip._text = tip._font.CreateLayer(tip, tip.DrawText);
		return tip;
	}

	/// <summary>The tip's rows as shown — what <see cref="ClassicHud.ShowHover"/> checks to leave a tip that hasn't changed untouched.</summary>
	public string[] Lines => _lines;
	private string[] _lines = Array.Empty<string>();

	/// <summary>The cursor's offset from where the tip starts: down and right of the pointer so it never hides what's under it, flipping upward
	/// to about the cursor's height when there's no room below (a bottom slot).</summary>
	public static readonly Vector2 PointerOffset = new(5, 40);

	/// <summary>The box's colour: black, partly see-through.</summary>
	public static readonly Color Fill = new(0f, 0f, 0f, 0.6f);

	public void SetLines(string[] lines)
	{
		var wrapped = lines.SelectMany(l => (l ?? "").Replace("\r", "").Split('\n')).Select(l => NwnText.Strip(l).Trim()).Where(l => l is { Length: > 0 })
			.SelectMany(Wrap).ToArray();   // a long tip ("Use [Seed]") wraps instead of running off the screen
		if (wrapped.SequenceEqual(_lines)) return;   // same tip as last frame — nothing to redo
		_lines = wrapped;
		var width = _lines.Length == 0 ? 0f : _lines.Max(_font.Measure);
		// Example: text 50 wide gives ceil(50) + 24 = 74, raised to MinWidth 112. Two rows give a
		// height of 2 × LineHeight + 6.
		Size = new Vector2(MathF.Max(MinWidth, MathF.Ceiling(width) + SidePad * 2), _lines.Length * _font.LineHeight + LinePad);
		QueueRedraw();
		_text.QueueRedraw();
	}

	/// <summary>Lines past <see cref="MaxTextWidth"/> are broken on their spaces, as many to a line as fit — measured in the font's own faces,
	/// bold/italic runs included, so a wrapped tooltip reads exactly like the lines the source game built by hand.</summary>
	private IEnumerable<string> Wrap(string line)
	{
		// A line that fits keeps its spacing. A wrapped line loses repeated spaces.
		if (_font.Measure(line) <= MaxTextWidth)
		{
			yield return line;
			yield break;
		}
		var row = "";
		foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			var joined = row.Length == 0 ? word : row + " " + word;
			// A row always takes its first word, so a single word wider than MaxTextWidth gets a
			// row of its own rather than being split.
			if (row.Length > 0 && _font.Measure(joined) > MaxTextWidth) { yield return row; row = word; }
			else row = joined;
		}
		if (row.Length > 0) yield return row;
	}

	public void PlaceAt(Vector2 pointer, Vector2 view)
	{
		var want = pointer + PointerOffset;
		// When the box would run past the bottom, its bottom edge goes 4px above the pointer.
		// Example: pointer y 700, height 80, view 720 gives 820 > 720, so y = 616.
		if (want.Y + Size.Y > view.Y) want.Y = pointer.Y - Size.Y - 4f;   // flip above to at least the pointer's height
		// Math.Max keeps the clamp's upper bound at or above 0 when the box is wider than the
		// view; the box is then pinned to the left edge.
		want.X = Math.Clamp(want.X, 0f, Math.Max(0f, view.X - Size.X));
		want.Y = Math.Clamp(want.Y, 0f, Math.Max(0f, view.Y - Size.Y));
		Position = want.Floor();
	}

	public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), Fill);

	/// <summary>Every segment's own face (bold/italic runs included), scaled as one line.</summary>
	private void DrawText(CanvasItem ci)
	{
		var y = 1f;
		foreach (var line in _lines)
		{
			var x = MathF.Round((Size.X - _font.Measure(line)) / 2);
			_font.DrawLine(ci, new Vector2(x, y), line, Colors.White);
			y += _font.LineHeight;
		}
	}

	/// <summary>Hosts filling our shape return their lines and whether to show at once, on the first control with a tooltip walking up from
	/// the pointer — and the control that resolved it, whose rect the tip's scope is checked against (a slot, too small to carry the cursor
	/// offset, hands that check its own little cell). A stringed META is the same thing spelled as a label's data, for the simple hosts
	/// (the equipment panel's bodypart cells).</summary>
	public static (Control source, string[] lines, bool instant)? LinesFor(Control c)
	{
		while (c is not null)
		{
			// A host that offers no lines ends the walk with null, so its ancestors' tips stay
			// hidden too; it does not fall through to them.
			if (c is IClassicHover h) return h.HoverLines() is { Length: > 0 } l ? (c, l, h.HoverInstant) : null;
			// Meta tips never show at once. An empty meta splits to one empty row, which SetLines
			// drops, leaving no tip.
			if (c.HasMeta(Meta)) return (c, c.GetMeta(Meta, "").AsString().Split('\n'), false);
			c = c.GetParent() as Control;   // a child covering the host's name still shows it
		}
		return null;
	}
}
