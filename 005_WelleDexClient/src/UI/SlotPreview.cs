/*
 * Draws a slot icon on a bordered, shadowed panel at 92% opacity and ignores the mouse. Centered
 * wraps a 46×46 preview in an empty root so that positioning the root positions the preview's
 * center.
 */
using Godot;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Kit;
namespace WelleDex.Client.UI;

// Non-interactive copy of SlotArt used while its source is being dragged.
public partial class SlotPreview : Control
{
    public SlotLook Look;
    public ClientContent Content;

    public static Control Centered(SlotLook look, ClientContent content)
    {
        Control root = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddChild(new SlotPreview
        {
            Look = look,
            Content = content,
            Position = new Vector2(-23f, -23f),
            Size = new Vector2(46f, 46f),
        });
        return root;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Modulate = new Color(1f, 1f, 1f, 0.92f);
    }

    public override void _Draw()
    {
        Rect2 r = new(Vector2.Zero, Size);
        DrawStyleBox(Kit.Styles.Box(Palette.Bg0, 6, Palette.Accent, borderWidth: 1, shadow: 10, shadowAlpha: 0.45f), r);
        SlotArt.DrawIcon(this, Content, Look, r.Grow(-3), Colors.White, null);
    }
}
