using System;
using System.Linq;
using Godot;

namespace WelleDex.Client.UI.Classic.Creation;

public partial class CgText : Control
{
    public ClassicAssets Assets;
    public GuiFont Font;
    public float Pitch = 17f;             // GUI line_pitch
    public bool Justify;
    public Color Color = Godot.Colors.White;
    private ClassicScrollBar? _bar;
    private float _offset;
    private System.Collections.Generic.List<(string, bool)> _lines = new();
    private string _text = "";

    public CgText() { ClipContents = true; MouseFilter = MouseFilterEnum.Pass; }

    /// <summary>Text box in galahad14.  If <paramref name="bar"/> is given a scrollbar is added to
    /// <paramref name="parent"/> beside the text and scrolls it.</summary>
    public static CgText Create(ClassicAssets assets, Rect2 box, Rect2? bar, Control parent)
    {
        var t = new CgText { Assets = assets, Font = assets.Font("fnt_galahad14"), Position = box.Position, Size = box.Size };
        parent.AddChild(t);
        if (bar is { } b)
        {
            t._bar = new ClassicScrollBar { Assets = assets, Position = b.Position, Size = b.Size,
                                            Scrolled = o => { t._offset = o; t.QueueRedraw(); } };
            parent.AddChild(t._bar);
        }
        return t;
    }

    public string Text
    {
        get => _text;
        // Lines must be rebuilt before Sync so the bar gets the new total; new text always starts
        // at the top.
        set { _text = value ?? ""; Relayout(); _offset = 0; Sync(); }
    }

    public void Relayout()
    {
        // Wraps to the current width; call again after Size.X or Font changes.
        _lines = CgKit.WrapLines(Font, CgKit.Clean(_text), Size.X);
        QueueRedraw();
    }

    private void Sync()
    {
        if (_bar == null) return;
        _bar.Total = _lines.Count * Pitch; _bar.Page = Size.Y; _bar.Step = Pitch; _bar.Offset = _offset;
        _bar.QueueRedraw();
    }

    public override void _Draw()
    {
        float y = -_offset;
        foreach (var (raw, hard) in _lines)
        {
            // A line starting up to one pitch above the top still shows its lower part, so it is
            // drawn.
            if (y > -Pitch && y < Size.Y)
                CgKit.DrawJustified(this, Font, new Vector2(0, MathF.Round(y)), Size.X, raw, Color, Justify && !hard);
            y += Pitch;
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed
            && (b.ButtonIndex == MouseButton.WheelUp || b.ButtonIndex == MouseButton.WheelDown))
        {
            // Zero when the text fits, so it cannot scroll. Example: 30 lines × 17 = 510 minus a
            // height of 310 gives 200.
            float max = Math.Max(0, _lines.Count * Pitch - Size.Y);
            // Each wheel notch moves three lines (51 px at the default pitch of 17), kept between
            // 0 and the last full page.
            _offset = Math.Clamp(_offset + (b.ButtonIndex == MouseButton.WheelUp ? -3 : 3) * Pitch, 0, max);
            Sync(); QueueRedraw(); AcceptEvent();
        }
    }
}

/// <summary>A help panel laid over a scroll list's frame: a title and a scrolling body text, placed at
/// the frame's title0/title1 and text0/text1 nodes, with fixed boxes where those nodes are missing.</summary>
public sealed class CgHelp
{
    public GuiLabel Title = null!;
    public CgText Body = null!;

    public static CgHelp? Attach(GuiPanel panel, string tag)
    {
        var scroll = panel.Get<GuiList>(tag);
        GuiModelView? frame = scroll?.Frame;
        if (scroll == null || frame == null) return null;
        var a = panel.Assets;
        scroll.Bar.Visible = false;
        foreach (var c in scroll.GetChildren().OfType<Control>())
            if (c != frame) c.Visible = false;                     // only the frame stays visible
        var box = scroll.Position;
        Rect2 Box(string n0, string n1, Rect2 fallback)
        {
            var a0 = frame.Node(n0); var a1 = frame.Node(n1);
            // Expand takes the nodes in either corner order.
            return a0 is { } p0 && a1 is { } p1 ? new Rect2(p0, Vector2.Zero).Expand(p1) : fallback;
        }
        var title = Box("title0", "title1", new Rect2(8, 4, 340, 18));
        var h = new CgHelp
        {
            Title = GuiLabel.Create(a, "", "fnt_galahad14", Godot.Colors.White, 0f, 0.5f)
        };
        // One pixel higher and two taller than the node box.
        h.Title.Position = box + title.Position + new Vector2(0, -1);
        h.Title.Size = title.Size + new Vector2(0, 2);
        panel.AddChild(h.Title);
        var text = Box("text0", "text1", new Rect2(8, 92, 320, 310));
        Rect2 col = BarRect(a, frame, text);
        h.Body = CgText.Create(a, new Rect2(box + text.Position, text.Size), new Rect2(box + col.Position, col.Size), panel);
        return h;
    }

    /// <summary>The scrollbar's box: as wide as the up-arrow button, at the scrollmin node's x, running
    /// from scrollmin to scrollmax (the text box's right edge and height where those nodes are missing).</summary>
    public static Rect2 BarRect(ClassicAssets a, GuiModelView frame, Rect2 text)
    {
        var sz = a.Model("pb_scrl_up")?.Bounds.Size ?? new Vector2(16, 16);
        var min = frame.Node("scrollmin") ?? new Vector2(text.End.X + 4, text.Position.Y);
        var max = frame.Node("scrollmax") ?? new Vector2(text.End.X + 4, text.End.Y);
        float y0 = Math.Min(min.Y, max.Y), y1 = Math.Max(min.Y, max.Y);
        // Example: nodes at y 92 and 402 with a 16 px arrow give a bar from y 76, 336 tall.
        return new Rect2(min.X + 1, y0 - sz.Y, sz.X, y1 - y0 + sz.Y + 10);
    }

    public void Show(string title, string body) { Title.Text = CgKit.Clean(title); Body.Text = body; }
}
