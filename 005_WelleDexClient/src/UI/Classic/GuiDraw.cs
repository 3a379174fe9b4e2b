/*
 * Draws GUI models, glows and scrollbar thumbs on a Godot CanvasItem. Model sends each posed mesh
 * to the RenderingServer as a textured triangle array. Its texture coordinates come from Inset,
 * which pulls narrow spans in half a texel and caches the result per mesh. Glow finds the texels
 * bordering enclosed dark shapes in a mesh's bitmap region, caches them per texture and texel
 * rectangle, and draws them as rects scaled to the mesh's screen box. The two thumb painters
 * rotate the canvas transform a quarter turn, tile the texture down the thumb and reset the
 * transform afterwards.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Godot;

using WelleDex.Content;

namespace WelleDex.Client.UI.Classic;

/// <summary>Painting GUI meshes, their glows and scrollbar thumbs.</summary>
public static class GuiDraw
{
    /// <summary>
    /// Components above 1 brighten the texture it modulates rather than only tinting it.
    /// </summary>
    public static readonly Color Hilite
        = new Color(1.25f, 1.22f, 1.12f, 1f);
    public static readonly Color DisabledText
        = new Color(0.5f, 0.5f, 0.5f, 1f);
    public static readonly Color Selected
        = new Color(1f, 0.85f, 0.40f, 1f);

    /// <summary>Each mesh of the pose at screen position
    /// <c>origin + <paramref name="offset"/></c>, tinted by
    /// <paramref name="modulate"/> with its alpha scaled by the mesh's;
    /// <paramref name="skip"/> leaves meshes out.</summary>
    public static void Model(
        CanvasItem            ci,
        ClassicAssets         assets,
        GuiModel.Pose         pose,
        Vector2               origin,
        Color                 modulate,
        Func<GuiModel.PosedMesh, Vector2> offset = null,
        Func<GuiModel.PosedMesh, bool>    skip   = null,
        // Added to every corner's texture coordinate.
        Vector2               uvShift = default)
    {
        // Triangles are added through the RenderingServer against this item's RID rather than
        // through a CanvasItem draw method.
        var rs = ci.GetCanvasItem();
        foreach (var mesh in pose.Meshes)
        {
            // Near-invisible meshes are dropped before any texture lookup or array building.
            if (mesh.Alpha <= 0.001f) continue;
            if (skip != null && skip(mesh)) continue;
            var tex = assets.Texture(mesh.Texture);
            if (tex == null) continue;

            // With no offset function the offset is zero.
            var at = origin + (offset?.Invoke(mesh) ?? Vector2.Zero);
            var pts = new Vector2[mesh.Points.Length];
            for (var i = 0; i < pts.Length; ++i)
                pts[i] = mesh.Points[i] + at;

            var a  = modulate;
            // Only alpha is combined with the mesh: modulate alpha 0.8 on a mesh of alpha 0.5
            // gives 0.4, while RGB stays as given.
            a.A    = modulate.A * mesh.Alpha;
            var cs = new Color[pts.Length];
            Array.Fill(cs, a);
            // Inset's array is cached and shared per mesh, so the shift builds a new array instead
            // of changing it in place.
            var uvs = Inset(mesh, tex);
            if (uvShift != Vector2.Zero)
                uvs = uvs.Select(uv => uv + uvShift).ToArray();

            // Indices address the points array; the two nulls leave out bones and weights.
            RenderingServer.CanvasItemAddTriangleArray(
                rs, mesh.Indices, pts, cs, uvs, null, null,
                tex.GetRid());
        }
    }

    /// <summary>
    /// Each Glow call replaces its alpha.
    /// </summary>
    public static readonly Color GlowColor = new Color(0.94f, 0.7f, 0.38f, 1f);
    /// <summary>
    /// Per texture name and texel rectangle, holds the region's size in texels and its glow cells,
    /// so the pixel scan and flood fill run once per region.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<
        (string Tex, int L, int T, int R, int B),
        (int W, int H, System.Collections.Generic.List<Vector2I> Cells)> Glows
        = new();

    /// <summary>A glow round the dark shapes that the mesh's bitmap
    /// region encloses: the texels bordering them, drawn as rects across
    /// the mesh's screen box.</summary>
    public static void Glow(CanvasItem ci, ClassicAssets assets,
        GuiModel.PosedMesh m, Vector2 origin, float alpha)
    {
        if (alpha <= 0.01f || m.Uvs.Length == 0) return;
        var tex = assets.Texture(m.Texture);
        if (tex == null) return;
        var w      = tex.GetWidth();
        var h      = tex.GetHeight();
        // The UV extent widens outward to whole texels: a U range of 0.1 to 0.3 on a 64-wide
        // texture gives left 6 (floor of 6.4) and right 20 (ceiling of 19.2).
        var left   = (int) MathF.Floor(m.Uvs.Min(p => p.X) * w);
        var right  = (int) MathF.Ceiling(m.Uvs.Max(p => p.X) * w);
        var top    = (int) MathF.Floor(m.Uvs.Min(p => p.Y) * h);
        var bottom = (int) MathF.Ceiling(m.Uvs.Max(p => p.Y) * h);
        var key    = (m.Texture, left, top, right, bottom);
        if (!Glows.TryGetValue(key,
            out var g))
        {
            // An inverted or empty extent clamps to zero size and caches an empty cell list.
            var cw = Math.Max(0, right - left);
            var ch = Math.Max(0, bottom - top);
            var cells = new System.Collections.Generic.List<Vector2I>();
            var img = tex.GetImage();
            if (img != null && cw > 0 && ch > 0)
            {
                // GetPixel can't read compressed formats, so the image is decompressed first.
                if (img.IsCompressed()) img.Decompress();
                var mat = new bool[cw, ch];
                for (var y = 0; y < ch; ++y)
                    for (var x = 0; x < cw; ++x)
                    {
                        // The ceilinged extent can reach w or h, so reads clamp to the last column
                        // or row.
                        var p = img.GetPixel(
                            Math.Min(left + x, w - 1),
                            Math.Min(top + y, h - 1));
                        // A texel counts as dark when it is mostly opaque and its weighted
                        // luminance is under 0.3.
                        mat[x, y] = p.A > 0.5f
                            && 0.3f * p.R + 0.59f * p.G + 0.11f * p.B < 0.3f;
                    }
                // Every border texel seeds the fill; duplicate and out-of-range pushes are
                // discarded when popped.
                var open = new System.Collections.Generic.Stack<Vector2I>();
                for (var x = 0; x < cw; ++x)
                {
                    open.Push(new Vector2I(x, 0));
                    open.Push(new Vector2I(x, ch - 1));
                }
                for (var y = 0; y < ch; ++y)
                {
                    open.Push(new Vector2I(0, y));
                    open.Push(new Vector2I(cw - 1, y));
                }
                // The four-way fill clears every dark texel connected to the region's border, so
                // only dark shapes enclosed by lighter texels stay set.
                while (open.Count > 0)
                {
                    var p = open.Pop();
                    if (p.X < 0 || p.Y < 0 || p.X >= cw || p.Y >= ch) continue;
                    if (!mat[p.X, p.Y]) continue;
                    // Clearing before pushing neighbours marks the texel visited, which lets the
                    // fill end.
                    mat[p.X, p.Y] = false;
                    open.Push(new Vector2I(p.X + 1, p.Y));
                    open.Push(new Vector2I(p.X - 1, p.Y));
                    open.Push(new Vector2I(p.X, p.Y + 1));
                    open.Push(new Vector2I(p.X, p.Y - 1));
                }
                // A cleared texel with any of its eight neighbours still dark becomes a glow cell,
                // giving a one-texel ring round each enclosed shape.
                for (var y = 0; y < ch; ++y)
                    for (var x = 0; x < cw; ++x)
                        if (!mat[x, y])
                        {
                            var edge = false;
                            for (var dy = -1; dy <= 1 && !edge; ++dy)
                                for (var dx = -1; dx <= 1 && !edge; ++dx)
                                    edge = x + dx >= 0 && y + dy >= 0
                                        && x + dx < cw && y + dy < ch
                                        && mat[x + dx, y + dy];
                            if (edge) cells.Add(new Vector2I(x, y));
                        }
            }
            // Empty results are cached too, so a region with nothing to glow is not rescanned.
            g = Glows[key] = (cw, ch, cells);
        }
        if (g.Cells.Count == 0) return;
        // The mesh's bounding box, in screen points.
        var box  = new Rect2(m.Points[0] + origin, Vector2.Zero);
        foreach (var p in m.Points) box = box.Expand(p + origin);
        // Each texel gets an equal share of the box: a 40-point-wide box over a 20-texel region
        // gives cells 2 points wide.
        var csz  = new Vector2(box.Size.X / g.W, box.Size.Y / g.H);
        Color gc = GlowColor;
        gc.A = alpha;
        foreach (var c in g.Cells)
            ci.DrawRect(new Rect2(
                box.Position + new Vector2(c.X * csz.X, c.Y * csz.Y),
                csz), gc);
    }

    /// <summary>
    /// Weakly keyed by the mesh alone, so an entry goes with its mesh and the texture size seen on
    /// the first call fixes the result.
    /// </summary>
    static readonly ConditionalWeakTable<GuiModel.PosedMesh, Vector2[]> Insets
        = new();

    /// <summary>Each axis whose corners span under four texels has their
    /// coordinates pulled in half a texel.</summary>
    static Vector2[] Inset(GuiModel.PosedMesh m, Texture2D tex)
    {
        if (Insets.TryGetValue(m, out var set)) return set;

        var uvs = m.Uvs;
        // An empty array is returned uncached.
        if (uvs.Length == 0) return uvs;
        var x0 = uvs.Min(p => p.X);
        var x1 = uvs.Max(p => p.X);
        var y0 = uvs.Min(p => p.Y);
        var y1 = uvs.Max(p => p.Y);
        var w  = tex.GetWidth();
        var h  = tex.GetHeight();
        // A span is narrow when it covers under four texels and is not zero wide: a U span of 0.01
        // on a 256-wide texture covers 2.56 texels.
        var sx = (x1 - x0) * w < 4f && x1 > x0;
        var sy = (y1 - y0) * h < 4f && y1 > y0;
        // Unchanged arrays are cached too, so later calls skip the min and max scans.
        if (!sx && !sy)
        {
            Insets.AddOrUpdate(m, uvs);
            return uvs;
        }

        // Half a texel in UV units on each narrow axis, zero on the other.
        var half = new Vector2(sx ? 0.5f / w : 0f, sy ? 0.5f / h : 0f);
        var r    = new Vector2[uvs.Length];
        for (var i = 0; i < uvs.Length; ++i)
            r[i] = new Vector2(
                sx ? Squeeze(uvs[i].X, x0, x1, half.X) : uvs[i].X,
                sy ? Squeeze(uvs[i].Y, y0, y1, half.Y) : uvs[i].Y);
        Insets.AddOrUpdate(m, r);
        return r;
    }

    /// <summary>Linear between the span's own inset corners; a span too
    /// narrow for them collapses to its middle.</summary>
    static float Squeeze(float x, float lo, float hi, float half)
    {
        // With lo 0.5, hi 0.51 and half 0.002, a is 0.502 and b 0.508; lo maps to a, hi to b, and
        // points between spread linearly.
        var a = lo + half;
        var b = hi - half;
        // A span under one texel wide puts b below a, and every corner takes the midpoint.
        if (b < a) return (lo + hi) / 2f;
        return a + (x - lo) / (hi - lo) * (b - a);
    }

    /// <summary>The scrollbar's thumb: the bitmap turned a quarter,
    /// tiling down the thumb's height.</summary>
    public static void ScrollThumb(CanvasItem ci, Texture2D tex, Rect2 r)
    {
        var t = tex.GetSize();
        // Returns before setting the transform; a zero texture width would otherwise never advance
        // the loop.
        if (r.Size.X <= 0 || r.Size.Y <= 0 || t.X <= 0) return;
        // Origin at the thumb's top-right, turned a quarter clockwise: local x runs down the
        // thumb, local y leftward across it, so each tile is one texture width tall.
        ci.DrawSetTransform(r.Position + new Vector2(r.Size.X, 0),
            MathF.PI / 2, Vector2.One);
        for (var y = 0f; y < r.Size.Y; y += t.X)
        {
            // The last tile is cut to the remaining height, and its source shrinks with it so the
            // texture is cropped, not squeezed.
            var h = Math.Min(t.X, r.Size.Y - y);
            // Only the source rows from 3/16 to 13/16 of the texture height are drawn, stretched
            // across the thumb's width.
            ci.DrawTextureRectRegion(tex, new Rect2(y, 0, h, r.Size.X),
                new Rect2(0, t.Y * 3 / 16f, h, t.Y * 10 / 16f));
        }
        // The transform would stay set for later draw calls, so it is reset.
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>Wide thumbs: the face's cap ends pinned at the thumb's
    /// top and bottom, the middle repeating in between.</summary>
    public static void ScrollThumbCapped(CanvasItem ci, Texture2D tex, Rect2 r)
    {
        var t = tex.GetSize();
        if (r.Size.X <= 0 || r.Size.Y <= 0 || t.X <= 0) return;
        // The texture is read as a 16 by 16 grid; cu and cv are one grid step in texels.
        var cu = t.X / 16;
        var cv = t.Y / 16;
        // Caps are two points tall, less on short thumbs: a 3-point thumb gets caps of floor(1.5)
        // = 1.
        var cap = Mathf.Min(2f, Mathf.Floor(r.Size.Y / 2f));
        // Each cap point takes one grid row from the middle twelve grid columns.
        ci.DrawTextureRectRegion(tex,
            new Rect2(r.Position, new Vector2(r.Size.X, cap)),
            new Rect2(2 * cu, 0, 12 * cu, cap * cv));
        ci.DrawTextureRectRegion(tex,
            new Rect2(r.Position.X, r.End.Y - cap, r.Size.X, cap),
            new Rect2(2 * cu, t.Y - cap * cv, 12 * cu, cap * cv));
        var h = r.Size.Y - 2 * cap;
        // Thumbs no taller than their caps end here.
        if (h <= 0) return;
        // The middle, turned a quarter, tiles down between the caps.
        ci.DrawSetTransform(new Vector2(r.End.X, r.Position.Y + cap),
            MathF.PI / 2, Vector2.One);
        // Tiles are 16 points long, one grid column per point, from grid rows 2 to 14.
        for (var y = 0f; y < h; y += 16f)
        {
            var sh = Math.Min(16f, h - y);
            ci.DrawTextureRectRegion(tex, new Rect2(y, 0, sh, r.Size.X),
                new Rect2(0, 2 * cv, sh * cu, 12 * cv));
        }
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>The box spanned by two named nodes of the pose, or null
    /// where either node is missing or the box is empty.</summary>
    public static Rect2? Box(GuiModel.Pose pose, string a, string b)
    {
        // A missing node from either lookup fails the pattern and gives null.
        if (pose.Node(a) is not Vector2 p0 || pose.Node(b) is not Vector2 p1)
            return null;
        var r = new Rect2(p0, Vector2.Zero).Expand(p1);
        // Nodes sharing an x or y give a zero-width or zero-height box, which counts as missing.
        return r.Size.X > 0 && r.Size.Y > 0 ? r : null;
    }
}
