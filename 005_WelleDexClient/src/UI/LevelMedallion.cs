/*
 * Draws a round level badge: an optional two-layer glow, a dark disc with an outer and an inner
 * ring, the level number centred below the middle, and a small "LEVEL" caption above it. Its Level
 * and Glow fields are set when CharacterPanel builds its header.
 */
using System;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI;

public partial class CharacterPanel
{
    /// <summary>A direct level readout: a ring with the number drawn in
    /// display type.</summary>
    private partial class LevelMedallion : Control
    {
        public int Level;
        public bool Glow;

        public override void _Draw()
        {
            var centre = Size / 2f;
            // Kept 3 px in from the edge so the glow disc at radius + 3 exactly fills the shorter
            // side; 72 by 72 gives 33 and 36.
            var radius = MathF.Min(Size.X, Size.Y) / 2f - 3;
            if (Glow)
            {
                DrawCircle(centre, radius + 3, Palette.AccentGlow);
                DrawCircle(centre, radius + 1.5f, Palette.AccentGlow);
            }
            DrawCircle(centre, radius, Palette.Bg0);
            DrawArc(centre, radius, 0, Mathf.Tau, 64,
                Glow ? Palette.AccentBright : Palette.Accent, 2, true);
            DrawArc(centre, radius - 5, 0, Mathf.Tau, 64,
                Palette.AccentDim with { A = .6f }, 1, true);

            var digitFont = Fonts.DisplayBold;
            var digits = Level.ToString();
            // Two or more digits use size 24 instead of 28 so that they fit inside the ring.
            var digitSize = digits.Length > 1 ? 24 : 28;
            // Centre the digits on their width, with the baseline below the middle.
            var w = digitFont.GetStringSize(digits, HorizontalAlignment.Left, -1, digitSize).X;
            DrawString(digitFont, new Vector2(centre.X - w / 2f, centre.Y + 19), digits,
                HorizontalAlignment.Left, -1, digitSize, Palette.AccentBright);

            var uiFont = Fonts.UiBold;
            var label = "LEVEL";
            var lw = uiFont.GetStringSize(label, HorizontalAlignment.Left, -1, 9).X;
            DrawString(uiFont, new Vector2(centre.X - lw / 2f, centre.Y - 11), label,
                HorizontalAlignment.Left, -1, 9, Palette.TextSecondary);
        }
    }
}
