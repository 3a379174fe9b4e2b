using System.Numerics;

namespace WelleDex.Content;

/// <summary>
/// Tile wall fading: picks the tiles whose wall footprint stands between the focus and the camera,
/// so those walls can be faded out of the view.
/// </summary>
public static class TileFade
{
    /// <summary>
    /// Fade (1), Base (2) and Neighbour (4) are separate bits, so a mode may combine them and Role
    /// picks one. Mode 6 gives Base and mode 8 gives Fade.
    /// </summary>
    public const int Base = 2;

    public const int Neighbour = 4;

    /// <summary>
    /// The role a fade mode stands for: Fade before Base before Neighbour; 0 stays 0, and any other
    /// mode with none of those bits counts as Fade.
    /// </summary>
    public static int Role(int mode) => mode == 0 ? 0 : (mode & Fade) != 0 ? Fade : (mode & Base) != 0 ? Base : (mode & Neighbour) != 0 ? Neighbour : Fade;

    public const int Fade = 1;

    /// <summary>Edge length of a tile in world units.</summary>
    public const float TileSize = 10f;

    /// <summary>
    /// 0-3 when the box lies against the tile's edge on that side (0 east, 1 north, 2 west, 3 south,
    /// checked in that order), within <paramref name="tolerance"/>. -1 when it touches none.
    /// </summary>
    public static int EdgeOf(Vector3 min, Vector3 max, float tolerance = 0.35f)
    {
        // Box coordinates are tile-local around the centre, so edges sit at ±5. With tolerance
        // 0.35, a min.X above 4.65 means east.
        var edge = TileSize / 2;
        if (min.X > edge - tolerance) return 0;
        if (min.Y > edge - tolerance) return 1;
        if (max.X < -edge + tolerance) return 2;
        if (max.Y < -edge + tolerance) return 3;
        return -1;
    }

    /// <summary>
    /// Turns an edge by <paramref name="orientation"/> quarter turns; -1 stays -1.
    /// </summary>
    public static int RotateEdge(int edge, int orientation) => edge < 0 ? -1 : (edge + orientation) & 3;

    /// <summary>
    /// The grid step toward an edge: 0 east, 1 north, 2 west, 3 south; anything else gives no step.
    /// </summary>
    public static (int X, int Y) Offset(int edge) => edge switch
    {
        0 => (1, 0),
        1 => (0, 1),
        2 => (-1, 0),
        3 => (0, -1),
        _ => (0, 0),
    };

    /// <summary>
    /// The plan rectangle of a tile's wall in world space and the heights of its top and bottom.
    /// </summary>
    /// <param name="Bottom">
    /// The lowest height of the wall; negative infinity when none is known.
    /// </param>
    public readonly record struct Footprint(Vector2 Min, Vector2 Max, float Top, float Bottom = float.NegativeInfinity);

    /// <summary>The tiles beside <paramref name="focus"/> whose footprints lie between it and the camera.</summary>
    public static HashSet<int> TilesToFade(int width, int height, Vector3 focus, Vector3 camera,
        IReadOnlyList<Footprint?> footprints, float margin = 1.5f)
    {
        var result = new HashSet<int>();
        TilesToFade(width, height, focus, camera, footprints, result, margin);
        return result;
    }

    /// <summary>
    /// Clears and fills a caller-owned set.
    /// </summary>
    /// <param name="footprints">One entry per tile, in row-major order. Null entries have nothing to fade.</param>
    public static void TilesToFade(int width, int height, Vector3 focus, Vector3 camera,
        IReadOnlyList<Footprint?> footprints, HashSet<int> result, float margin = 1.5f)
    {
        result.Clear();
        // An empty grid leaves the set cleared and empty.
        if (width <= 0 || height <= 0) return;

        var lookAt = new Vector2(focus.X, focus.Y);
        var eye = new Vector2(camera.X, camera.Y);
        var min = Vector2.Min(lookAt, eye) - new Vector2(margin);
        var max = Vector2.Max(lookAt, eye) + new Vector2(margin);
        // Floor rather than truncation, so slightly negative coordinates give -1 and clamp to 0.
        // Focus (12,3) and camera (27,3) with margin 1.5 span x 10.5 to 28.5, which is tiles 1 to
        // 2. A range off the grid leaves x0 > x1, so no tile is visited.
        var x0 = Math.Max(0, (int)MathF.Floor(min.X / TileSize));
        var x1 = Math.Min(width - 1, (int)MathF.Floor(max.X / TileSize));
        var y0 = Math.Max(0, (int)MathF.Floor(min.Y / TileSize));
        var y1 = Math.Min(height - 1, (int)MathF.Floor(max.Y / TileSize));

        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                var index = y * width + x;
                // A list shorter than the grid is tolerated, and tiles past its end are skipped.
                if (index >= footprints.Count || footprints[index] is not { } f) continue;
                if (Blocks(f, focus, camera, margin)) result.Add(index);
            }
    }

    /// <summary>
    /// Whether a footprint, grown by <paramref name="margin"/>, meets the focus-to-camera segment.
    /// When the camera is above the focus only the part of the segment between the footprint's
    /// bottom (less the margin) and its top counts.
    /// </summary>
    public static bool Blocks(Footprint f, Vector3 focus, Vector3 camera, float margin)
    {
        var lookAt = new Vector2(focus.X, focus.Y);
        var eye = new Vector2(camera.X, camera.Y);
        var dh = camera.Z - focus.Z;
        var t0 = 0f;
        var t1 = 1f;
        // Only a camera above the focus clips by height; otherwise the whole segment counts. Focus
        // Z 0, camera Z 20 and top 5 give t1 = 0.25.
        if (dh > 0.001f)
        {
            t1 = Math.Clamp((f.Top - focus.Z) / dh, 0f, 1f);
            if (!float.IsNegativeInfinity(f.Bottom))
                t0 = Math.Clamp((f.Bottom - margin - focus.Z) / dh, 0f, 1f);
        }
        // A top at or below the focus height cannot block, nor can a bottom (less the margin) at
        // or above the clipped top.
        if (t1 <= 0f || t0 >= t1) return false;
        return SegmentHitsBox(lookAt + (eye - lookAt) * t0, lookAt + (eye - lookAt) * t1,
            f.Min - new Vector2(margin), f.Max + new Vector2(margin));
    }

    /// <summary>
    /// Slab test on the closed segment from a to b; touching a box edge counts as a hit.
    /// </summary>
    public static bool SegmentHitsBox(Vector2 a, Vector2 b, Vector2 min, Vector2 max)
    {
        var t0 = 0f;
        var t1 = 1f;
        var d = b - a;
        for (var axis = 0; axis < 2; axis++)
        {
            var p = axis == 0 ? a.X : a.Y;
            var v = axis == 0 ? d.X : d.Y;
            var lo = axis == 0 ? min.X : min.Y;
            var hi = axis == 0 ? max.X : max.Y;
            // On a near-parallel axis, it is a hit only if the start lies within that slab.
            if (MathF.Abs(v) < 1e-6f)
            {
                if (p < lo || p > hi) return false;
                continue;
            }
            var ta = (lo - p) / v;
            var tb = (hi - p) / v;
            // Swap so that ta is the entry point when the direction is negative.
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = Math.Max(t0, ta);
            t1 = Math.Min(t1, tb);
            if (t0 > t1) return false;
        }
        return true;
    }
}
