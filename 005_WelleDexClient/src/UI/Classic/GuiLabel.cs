/*
 * Draws a text string in a GUI font inside a control that ignores mouse input. Setting Text queues
 * a redraw only when the string changes. _Draw strips the text and hands it to the font's box
 * drawing. Create sets the backing field directly, skipping the setter.
 */
using Godot;

using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// <summary>A GUI text box, painted by its <see cref="Font"/>.
/// </summary>
public partial class GuiLabel : Control
{
    public ClassicAssets Assets;
    public GuiFont       Font;
    public Color         Color = Godot.Colors.White;
    public float         AlignH;
    public float         AlignV;
    public bool          Wrap;

    string _text = "";
    public string Text
    {
        get => _text;
        set
        {
            // The comparison comes before null is replaced, so setting null on an empty label
            // stores empty again and redraws.
            if (_text == value) return;
            _text = value ?? "";
            QueueRedraw();
        }
    }

    public GuiLabel() => MouseFilter = MouseFilterEnum.Ignore;

    public static GuiLabel Create(ClassicAssets assets, string text = "",
        string font = "", Color? color = null, float alignH = 0,
        float alignV = 0.5f)
        => new GuiLabel
        {
            Assets = assets,
            Font   = assets.Font(font),
            _text  = text,
            Color  = color ?? Godot.Colors.White,
            AlignH = alignH,
            AlignV = alignV,
        };

    public override void _Draw()
    {
        // With no Font, one is fetched from Assets by an empty name, so Assets must be set.
        var font  = Font ?? Assets.Font("");
        // Stripping runs on every draw, and the width is measured on the stripped text.
        var text  = Client.UI.Kit.NwnText.Strip(_text);
        var bound = new Rect2(Vector2.Zero, Size);
        if (!Wrap)
        {
            // Unwrapped text wider than the control keeps its full
            // width, placed by the horizontal alignment.
            var textWidth = font.Measure(text);
            // Size.X 100, text 140 wide and AlignH 0.5 give x = -20, spilling evenly on both
            // sides.
            if (textWidth > Size.X)
                bound = new Rect2(AlignH * (Size.X - textWidth), 0, textWidth,
                    Size.Y);
        }
        font.DrawBox(this, bound, text, Color, AlignH, AlignV, Wrap);
    }
}
