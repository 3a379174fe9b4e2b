/*
 * Draws a wordmark one letter at a time, using the font size and extra spacing for each advance.
 * _Ready sets the minimum size from the measured width, and _Process redraws every frame so the
 * halo can pulse. Each frame draws four gold outlines, then a thin dark outline, then the letter
 * fills.
 */
using Godot;
using static WelleDex.Client.UI.Kit.Palette;
using static WelleDex.Client.UI.Kit.Fonts;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>Branding wordmark: warm parchment letters with a slow breathing gold halo.</summary>
public partial class GlowTitle : Control
{
	public string Text = "";
	public int FontSize = 96;
	public Font Font = DisplayBold;
	public Color Color = new("f4dca6");
	public Color GlowColor = Accent;
	public float Spacing = 0.12f;
	public HorizontalAlignment Align = HorizontalAlignment.Left;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		CustomMinimumSize = new Vector2(Measure(), FontSize * 1.25f);
	}

	float Measure()
	{
		var w = 0f;
		foreach (var c in Text)
			w += Font.GetStringSize(c.ToString(), fontSize: FontSize).X + FontSize * Spacing;
		// Drops the gap after the last letter. With FontSize 96 and Spacing 0.12 each gap is 11.52
		// px, so empty Text gives -11.52.
		return w - FontSize * Spacing;
	}

	public override void _Process(double delta) => QueueRedraw();

	public override void _Draw()
	{
		// Alpha scale swings between 0.5 and 1.0, one cycle about every 7 seconds.
		var breathe = 0.75f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 0.9f);
		var width = Measure();
		var x = Align switch {
			HorizontalAlignment.Center => (Size.X - width) / 2,
			HorizontalAlignment.Right => Size.X - width,
			_ => 0f
		};
		// Centers the ascent-to-descent box vertically within Size.Y.
		var baseline = (Size.Y + Font.GetAscent(FontSize) - Font.GetDescent(FontSize)) / 2;
		// outer glow: the same letters outlined in gold at decreasing outline widths
		(int outline, float alpha)[] halo = { (44, 0.035f), (30, 0.05f), (18, 0.07f), (9, 0.09f) };
		foreach (var (outline, alpha) in halo)
			DrawLetters(x, baseline, (pos, s) => DrawStringOutline(Font, pos, s, fontSize: FontSize,
				size: outline, modulate: GlowColor with { A = alpha * breathe }));
		// dark anti-halo grounds it against the sky
		DrawLetters(x, baseline, (pos, s) => DrawStringOutline(Font, pos, s, fontSize: FontSize,
			size: 3, modulate: new Color(0.08f, 0.05f, 0.02f, 0.6f)));
		DrawLetters(x, baseline, (pos, s) => DrawString(Font, pos, s, fontSize: FontSize, modulate: Color));
	}

	void DrawLetters(float x, float baseline, System.Action<Vector2, string> draw)
	{
		foreach (var c in Text)
		{
			var s = c.ToString();
			draw(new Vector2(x, baseline), s);
			// Same advance as Measure, so the alignment offset matches the drawn width.
			x += Font.GetStringSize(s, fontSize: FontSize).X + FontSize * Spacing;
		}
	}
}
