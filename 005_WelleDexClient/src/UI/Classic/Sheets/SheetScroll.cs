/*
 * Scrolls a clipped Control by moving its Content child up by an offset, which it shares with a
 * SheetScrollBar. Create adds the region and the bar to the parent as siblings. The bar's Scrolled
 * callback writes the offset and moves Content. Callers add children to Content and then call
 * SetContentHeight, which sets the bar's total and page and clamps the offset; a resize reruns it.
 * SheetLine draws a caption with its value.
 */
using System;
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

/// A clipped scroll region: a content panel moved by a SheetScrollBar placed beside it
public partial class SheetScroll : Control
{
    public readonly Control Content = new() { MouseFilter = MouseFilterEnum.Pass };
    public SheetScrollBar Bar;
    private float _offset;
    public SheetScroll() { ClipContents = true; MouseFilter = MouseFilterEnum.Pass; }

    public static SheetScroll Create(ClassicAssets assets, Rect2 area, Rect2 bar, Control parent)
    {
        var s = new SheetScroll { Position = area.Position, Size = area.Size };
        s.AddChild(s.Content);
        s.Content.Size = new Vector2(area.Size.X, 0);
        parent.AddChild(s);
        s.Bar = new SheetScrollBar { Assets = assets, Position = bar.Position, Size = bar.Size };
        // Content sits at -o, so an offset of 30 shows content starting at its y=30.
        s.Bar.Scrolled = o => { s._offset = o; s.Content.Position = new Vector2(0, -o); };
        parent.AddChild(s.Bar);
        s.Resized += () => s.SetContentHeight(s.Content.Size.Y);
        return s;
    }

    public void SetContentHeight(float height)
    {
        Content.Size = new Vector2(Size.X, height);
        Bar.Total = height;
        Bar.Page = Size.Y;
        // With a height of 500 and a view of 200, the offset is kept within 0..300. Content
        // shorter than the view forces the offset to 0.
        _offset = Math.Clamp(_offset, 0, Math.Max(0, height - Size.Y));
        Bar.Offset = _offset;
        Content.Position = new Vector2(0, -_offset);
        Bar.QueueRedraw();
    }

    public void ScrollTo(float offset) => Bar.Set(offset);

    public void Clear()
    {
        foreach (Node child in Content.GetChildren())
        {
            // The child is detached now rather than when the queued free runs.
            Content.RemoveChild(child);
            child.QueueFree();
        }
        SetContentHeight(0);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } m)
        {
            // Each wheel notch moves by two bar steps, with up being negative, and goes through
            // Bar.Set like ScrollTo.
            Bar.Set(_offset + (m.ButtonIndex == MouseButton.WheelUp ? -1 : 1) * Bar.Step * 2);
            // Accepting the event keeps the wheel from reaching parent controls.
            AcceptEvent();
        }
    }
}

/// A caption followed by its value on one line, or both wrapped in a box
public partial class SheetLine : Control
{
    public ClassicAssets Assets;
    public string Caption = "";
    public string Value = "";
    public string Font = "fnt_default";
    public Color CaptionColor = SheetKit.Caption;
    public Color ValueColor = SheetKit.White;
    public bool Wrap;
    public SheetLine() { MouseFilter = MouseFilterEnum.Pass; }

    public override void _Draw()
    {
        var font = Assets.Font(Font);
        // This is the top offset that centres one line vertically: with Size.Y 20 and font height
        // 14 it is 3.
        float baseline = (Size.Y - font.Height) / 2;
        if (Wrap)
        {
            // In wrap mode the caption and value are joined and drawn in ValueColor, so
            // CaptionColor is not used.
            font.DrawBox(this, new Rect2(0, 0, Size.X, Size.Y),
                Kit.NwnText.Strip(Caption + Value), ValueColor);
            return;
        }
        font.Draw(this, new Vector2(0, baseline), Caption, CaptionColor);
        font.Draw(this, new Vector2(font.Measure(Caption), baseline),
            Kit.NwnText.Strip(Value), ValueColor);
    }
}
