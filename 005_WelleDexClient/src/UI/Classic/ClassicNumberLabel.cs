using System;
using System.Linq;
using Godot;
using WelleDex.Game;

namespace WelleDex.Client.UI.Classic;

// Number label that draws a blinking cyan caret after its text.
public partial class ClassicNumberLabel : GuiLabel
{
    private double _elapsed;
    private bool _caretOn = true;

    // Restarts the blink with the caret shown.
    public void ResetCaret()
    {
        _elapsed = 0;
        _caretOn = true;
        QueueRedraw();
    }

    // Blinks once per second: shown for the first half, hidden for the second.
    public override void _Process(double delta)
    {
        // Hidden labels don't advance the blink, so it resumes where it stopped.
        if (!IsVisibleInTree()) return;
        _elapsed += delta;
        // E.g. elapsed 1.3 gives 0.3, shown; 1.7 gives 0.7, hidden.
        bool on = _elapsed % 1.0 < 0.5;
        // Redraws only when the state flips, not every frame.
        if (on != _caretOn) { _caretOn = on; QueueRedraw(); }
    }

    public override void _Draw()
    {
        base._Draw();
        if (!_caretOn) return;
        GuiFont face = Font ?? Assets.Font("fnt_galahad14");
        float w = face.Measure(Text);
        // E.g. width 100, text 40, AlignH 0.5: 30 + 40 + 1 = 71.
        float left = MathF.Round((Size.X - w) * AlignH + w + 1);
        float top = MathF.Round((Size.Y - face.Height) * AlignV);
        // Rounded to whole pixels and clamped inside the label's width.
        var bar = new Rect2(Math.Clamp(left, 1, Math.Max(1, Size.X - 2)), top, 1, face.Height);
        var cyan = new Color(0.1f, 0.85f, 1, 1);
        DrawRect(bar.Grow(2), cyan with { A = 0.12f });
        DrawRect(bar.Grow(1), cyan with { A = 0.4f });
        DrawRect(bar, new Color(0.65f, 1, 1, 1));
    }
}
