using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>image: an art by resref, under the same aspect and alignment the toolset reads.</summary>
public partial class NuiImageView : NuiElement
{
    public override void _Draw()
    {
        var tex = Ctx.Skin.Texture(Text("value"));
        if (tex != null)
            DrawImage(this, tex, new Rect2(Vector2.Zero, Size), Int("image_aspect"),
                Int("image_halign"), Int("image_valign"), Ctx.Binds.Rect(Node["image_region"], Row),
                Foreground(Godot.Colors.White));
        DrawEncouraged();
    }

    /// <summary>
    /// The aspect, alignment and source region the Aurora display exposes.
    /// </summary>
    public static void DrawImage(CanvasItem ci, Texture2D tex, Rect2 box, int aspect, int halign, int valign,
        NuiRect? region, Color modulate)
    {
        // A region with a non-positive width or height falls back to the whole texture.
        var src = region is { W: > 0, H: > 0 } r
            ? new Rect2(r.X, r.Y, r.W, r.H)
            : new Rect2(Vector2.Zero, tex.GetSize());
        var s = src.Size;
        // An empty source or box draws nothing, which also keeps the divisions below finite.
        if (s.X <= 0 || s.Y <= 0 || box.Size.X <= 0 || box.Size.Y <= 0) return;
        float k = Math.Min(box.Size.X / s.X, box.Size.Y / s.Y);

        // Aspect 1 covers the box, 2 fits without enlarging, 3 and 4 keep native size, 5
        // stretches, and others fit; 100x50 in 200x200 fits as 200x100 or covers as 400x200.
        var size = aspect switch
        {
            1 => s * Math.Max(box.Size.X / s.X, box.Size.Y / s.Y),
            2 => s * Math.Min(k, 1),
            3 => s,
            4 => s,
            5 => box.Size,
            _ => s * k
        };
        float x = halign switch
        {
            1 => box.Position.X,
            2 => box.End.X - size.X,
            _ => box.Position.X + (box.Size.X - size.X) / 2
        };
        float y = valign switch
        {
            1 => box.Position.Y,
            2 => box.End.Y - size.Y,
            _ => box.Position.Y + (box.Size.Y - size.Y) / 2
        };
        var dest = new Rect2(x, y, size.X, size.Y);

        // Whatever over-draws is missing, as a crop: what of the box falls outside the image is
        // cut from the source at the same rate the dest does.
        var keep = dest.Intersection(box);
        // A dest lying wholly outside the box draws nothing.
        if (keep.Size.X <= 0 || keep.Size.Y <= 0) return;
        // This is source pixels per dest pixel; 64 source over 128 dest gives 0.5, so 10 cropped
        // dest pixels skip 5 source pixels.
        var scale = new Vector2(src.Size.X / dest.Size.X, src.Size.Y / dest.Size.Y);
        var sub = new Rect2(src.Position + (keep.Position - dest.Position) * scale, keep.Size * scale);
        ci.DrawTextureRectRegion(tex, keep, sub, modulate);
    }
}
