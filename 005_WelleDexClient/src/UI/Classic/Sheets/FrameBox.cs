using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>A frame outlined the way the classic panels sit on the world (kit m_framecol -
/// GuiMapPin's background borders, GuiMap's taskbox_drawframe): a soft shading inside a
/// 1px line, with an optional internal divider (the taskbox's under the heading).</summary>
public partial class FrameBox : Control
{
    /// <summary>The divider's height, in pixels from the top; zero or negative draws none.</summary>
    public float Divider = -1;

    private static readonly Color Line = new(0.62f, 0.62f, 0.6f, 0.9f);

    /// <summary>
    /// Stop keeps clicks on the frame from passing through to whatever lies behind it.
    /// </summary>
    public FrameBox() => MouseFilter = MouseFilterEnum.Stop;

    public override void _Draw()
    {
        DrawRect(new(Vector2.Zero, Size), new(0, 0, 0, 0.35f));
        // The 0.5 offset puts the 1px line on pixel centres, and the size minus 1 keeps it inside
        // the control's bounds.
        DrawRect(new(0.5f, 0.5f, Size.X - 1, Size.Y - 1), Line, filled: false, width: 1);
        if (Divider > 0) DrawLine(new(1, Divider + 0.5f), new(Size.X - 1, Divider + 0.5f), Line, 1);
    }
}
