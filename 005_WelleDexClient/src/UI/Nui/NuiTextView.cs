/*
 * Shows the bound "value" text word-wrapped in a scroll area whose content control paints it.
 * Refresh and ApplyLayout both end in Reflow, which sizes that content from the measured wrapped
 * height and tells the scroll area which bars to show. The view itself draws only the optional
 * border frame.
 */
using System.Text.Json.Nodes;
using Godot;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// text, a scrolling, word-wrapped paragraph that reflows to the width of its scroll area.
/// </summary>
public partial class NuiTextView : NuiElement
{
    private string _text = "";
    private NuiScrollArea? _scroll;
    private Control? _painter;

    protected override void Build()
    {
        _scroll = new NuiScrollArea { Skin = Ctx.Skin };
        AddChild(_scroll);

        // Pass lets mouse input go on past the painter instead of stopping there.
        _painter = new Control { MouseFilter = Control.MouseFilterEnum.Pass };
        _painter.Draw += () =>
        {
            var skin = Ctx.Skin;
            // The first baseline sits at the font ascent so the top line starts at the painter's
            // top edge, and the wrap width is at least 1.
            _painter.DrawMultilineString(skin.Font, new Vector2(0, skin.Font.GetAscent(skin.FontSize)), _text,
                width: Math.Max(1, _painter.Size.X), fontSize: skin.FontSize,
                modulate: Foreground(NuiSkin.Text));
        };
        _scroll.Content.AddChild(_painter);
    }

    public override void Refresh()
    {
        _text = Text("value");
        base.Refresh();
        // Reflow runs after _text is updated so the new text is the one measured.
        Reflow();
    }

    public override void ApplyLayout()
    {
        base.ApplyLayout();
        Reflow();
    }

    private void Reflow()
    {
        // Does nothing until Build has created the scroll area.
        if (_scroll == null) return;

        // The 4 pixel inset leaves room for the group frame that _Draw paints when a border is
        // set.
        float pad = Node.Border ? 4 : 0;
        _scroll.Position = new Vector2(pad, pad);
        _scroll.Size = new Vector2(Math.Max(0, Size.X - 2 * pad), Math.Max(0, Size.Y - 2 * pad));

        int scrollbars = Node.Scrollbars;
        bool vertical = scrollbars is 2 or 3 or 4;

        var skin = Ctx.Skin;
        float width = _scroll.Size.X;
        float height = skin.Font.GetMultilineStringSize(_text,
            width: Math.Max(1, width), fontSize: skin.FontSize).Y;
        // Modes 2 and 3 always show the vertical bar, while mode 4 shows it only when the text is
        // taller than the area; modes 1 and 3 request the horizontal bar.
        bool vBar = scrollbars is 2 or 3 ||
                    (vertical && height > _scroll.Size.Y);
        if (vBar)
        {
            // The bar takes 12 pixels, and the text is measured again because a narrower wrap can
            // add lines.
            width = Math.Max(1, width - 12);
            height = skin.Font.GetMultilineStringSize(_text,
                width: width, fontSize: skin.FontSize).Y;
        }

        // With vertical scrolling the content is at least the area's height; without it, the
        // content keeps the area's height whatever the text measures.
        var content = new Vector2(width, vertical ? Math.Max(height, _scroll.Size.Y) : _scroll.Size.Y);
        _painter!.Size = content;
        _scroll.SetContent(content, scrollbars is 1 or 3, vBar);
        _painter.QueueRedraw();
    }

    public override void _Draw()
    {
        if (Node.Border)
            DrawStyleBox(Ctx.Skin.Group, new Rect2(Vector2.Zero, Size));
        DrawEncouraged();
    }
}
