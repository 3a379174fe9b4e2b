/*
 * Draws a vertical list of numbered steps, one RowHeight band per entry, with rows placed by
 * index. Set replaces the entries, resizes the minimum height and redraws. Mouse motion tracks the
 * hovered row for highlight and cursor. A left click on a reachable row that is not current raises
 * StepClicked with its index. The rail never changes its own entries, so the caller must call Set
 * again to show the new state. Drawing runs in two passes: first the rail segments between
 * circles, then each row's background, circle and label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>Numbered step list — the character-creation sidebar, and
/// reusable anywhere a guided flow wants visible progress.</summary>
public partial class StepRail : Control
{
    /// <summary>
    /// Current takes priority over Done when both are set. Done with HasError draws like an
    /// unfinished step with a Danger outline.
    /// </summary>
    public sealed record Entry(string Label, bool Done, bool Current, bool Reachable,
        bool HasError = false);

    public const int RowHeight = 36;
    /// <summary>
    /// CircleX is both the circle's x position and its vertical offset within a row.
    /// </summary>
    const float CircleX = 18, Radius = 11;

    public event Action<int> StepClicked;

    List<Entry> _entries = new();
    int _hover = -1;

    public StepRail()
    {
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(190, 0);
    }

    public void Set(IEnumerable<Entry> entries)
    {
        _entries = entries.ToList();
        // For example, 5 entries give a minimum height of 5 × 36 = 180.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, _entries.Count * RowHeight);
        QueueRedraw();
    }

    /// <summary>
    /// The int cast truncates toward zero, so y = −10 would map to row 0 without the p.Y &lt; 0
    /// check. Otherwise y = 80 maps to row 2, and anything past the last row maps to −1.
    /// </summary>
    int At(Vector2 p) => p.Y < 0 || (int)(p.Y / RowHeight) >= _entries.Count ? -1 : (int)(p.Y / RowHeight);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion m)
        {
            var i = At(m.Position);
            // A redraw is queued only when the hovered row changes.
            if (i != _hover) { _hover = i; QueueRedraw(); }
            MouseDefaultCursorShape = i >= 0 && _entries[i].Reachable
                ? CursorShape.PointingHand : CursorShape.Arrow;
        }
        else if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && b.Pressed)
        {
            var i = At(b.Position);
            if (i >= 0 && _entries[i].Reachable && !_entries[i].Current) StepClicked?.Invoke(i);
            // The click is accepted even when it does not raise StepClicked, so it never falls
            // through to controls behind the rail.
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // Clearing the hover on exit removes a highlight left behind when the pointer leaves the
        // rail.
        if (what == NotificationMouseExit && _hover >= 0) { _hover = -1; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var font = Fonts.UiMedium;
        var bold = Fonts.UiBold;
        // With no current entry this is −1, so no segment is drawn in the accent colour.
        var current = _entries.FindIndex(e => e.Current);

        // connecting rail
        for (int i = 0; i < _entries.Count - 1; i++)
        {
            // Each segment runs from the bottom of circle i to the top of circle i+1. For row 0
            // that is 18 + 11 = 29 to 36 + 18 − 11 = 43.
            float y1 = i * RowHeight + CircleX + Radius, y2 = (i + 1) * RowHeight + CircleX - Radius;
            DrawLine(new Vector2(CircleX, y1), new Vector2(CircleX, y2),
                i < current ? Palette.AccentDim : Palette.LineStrong, 2f);
        }

        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            float cy = i * RowHeight + CircleX;
            // The highlight band is inset 3 px at the top and bottom of its row.
            var rowRect = new Rect2(0, i * RowHeight + 3, Size.X, RowHeight - 6);

            if (e.Current)
            {
                var sb = Styles.Box(Palette.Accent with { A = 0.12f }, 6, null, 0,
                    12, -1, 0, 0.45f);
                DrawStyleBox(sb, rowRect);
            }
            else if (i == _hover && e.Reachable)
            {
                var sb = Styles.Box(new Color(1, 1, 1, 0.05f), 6, null, 0, 12, -1, 0,
                    0.45f);
                DrawStyleBox(sb, rowRect);
            }

            var c = new Vector2(CircleX, cy);
            Color circleFg;
            if (e.Current)
            {
                DrawCircle(c, Radius + 4, Palette.AccentGlow);
                DrawCircle(c, Radius, Palette.Accent);
                Number(bold, c, (i + 1).ToString(), Palette.TextOnAccent);
                circleFg = Palette.AccentBright;
            }
            else if (e.Done && !e.HasError)
            {
                DrawCircle(c, Radius, Palette.AccentDim with { A = 0.55f });
                DrawArc(c, Radius, 0, Mathf.Tau, 32, Palette.Accent, 1.2f, antialiased: true);
                DrawPolyline(new[] { c + new Vector2(-4.5f, 0.5f), c + new Vector2(-1.2f, 3.8f),
                    c + new Vector2(4.8f, -3.6f) }, Palette.AccentBright, 2f, true);
                circleFg = Palette.Text;
            }
            else
            {
                DrawCircle(c, Radius, Palette.Bg1);
                DrawArc(c, Radius, 0, Mathf.Tau, 32, e.HasError ? Palette.Danger
                    : e.Reachable ? Palette.TextSecondary with { A = 0.6f } : Palette.LineStrong, 1.2f, true);
                Number(bold, c, (i + 1).ToString(), e.Reachable ? Palette.TextSecondary : Palette.TextMuted);
                circleFg = e.Reachable ? Palette.TextSecondary : Palette.TextMuted;
            }

            const int ts = 15;
            // Offsetting by half of ascent minus descent places the baseline so the text sits
            // centred on the circle's y.
            float ty = cy + (font.GetAscent(ts) - font.GetDescent(ts)) / 2;
            // The label starts at x = 43, with a maximum width of Size.X − 47.
            DrawString(e.Current ? bold : font, new Vector2(18 + 25, ty), e.Label, HorizontalAlignment.Left,
                Size.X - CircleX - Radius - CircleX, ts,
                circleFg);
        }
    }

    void Number(Font font, Vector2 center, string s, Color color)
    {
        const int fs = 11;
        // The measured width is halved to centre the number horizontally on the circle.
        float w = font.GetStringSize(s, HorizontalAlignment.Left, -1, fs).X;
        DrawString(font, new Vector2(center.X - w / 2,
            center.Y + (font.GetAscent(fs) - font.GetDescent(fs)) / 2), s,
            HorizontalAlignment.Left, -1, fs, color);
    }
}
