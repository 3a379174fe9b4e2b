using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// A trigger's footprint: the even-odd containment test and an ear-clipping
/// triangulation of its outline.
/// </summary>
public static class TriggerPolygon
{
    /// <summary>Whether <paramref name="q"/> lies inside the footprint. Horizontal
    /// crossings only; the walkmesh answers the height.</summary>
    public static bool Contains(IReadOnlyList<Vector2> poly, Vector2 q)
    {
        bool result = false;
        // j trails i and starts at the last vertex, so the closing edge is tested too. An empty
        // outline contains nothing.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // The Y test skips horizontal edges, so the division never meets a zero denominator.
            // It also counts a vertex shared by two edges only once.
            if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y)
                    / (poly[j].Y - poly[i].Y) + poly[i].X)
                result = !result;
        }
        return result;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>Ear-clip <paramref name="polygon"/> (trigger outlines are drawn
    /// in order around the perimeter, so consecutive vertices are neighbours)
    /// into triangles.  Unlike a fan around the first vertex, this also handles
    /// outlines with reflex corners.  An outline that cannot be clipped further
    /// returns the triangles found so far.</summary>
    public static List<(Vector2 A, Vector2 B, Vector2 C)> Triangulate(IReadOnlyList<Vector2> polygon)
    {
        var tris = new List<(Vector2, Vector2, Vector2)>();
        if (polygon.Count < 3) return tris;

        var idx = Enumerable.Range(0, polygon.Count).ToList();
        // Work counter-clockwise so "convex corner" means cross > 0.
        float area = 0; for (int i = 0, j = polygon.Count - 1;
            i < polygon.Count; j = i++)
            area += Cross(polygon[j], polygon[i]);
        // The sum of the cross products is twice the signed area, and a negative sum means the
        // outline runs clockwise.
        if (area < 0) idx.Reverse();

        while (idx.Count > 3)
        {
            bool clipped = false;
            for (int k = 0; k < idx.Count && !clipped; k++)
            {
                int a = idx[(k + idx.Count - 1) % idx.Count],
                    b = idx[k], c = idx[(k + 1) % idx.Count];
                var pa = polygon[a];
                var pb = polygon[b];
                var pc = polygon[c];
                if (Cross(pb - pa, pc - pb) <= 0) continue;        // reflex or flat
                bool ear = true;
                foreach (int o in idx)
                    if (o != a && o != b && o != c)
                    {
                        var p = polygon[o];
                        // A point on the candidate's edges counts as inside, so an ear that
                        // touches another vertex is rejected.
                        if (Cross(pb - pa, p - pa) >= 0 && Cross(pc - pb, p - pb) >= 0
                            && Cross(pa - pc, p - pc) >= 0) { ear = false; break; }
                    }
                if (!ear) continue;
                tris.Add((pa, pb, pc));
                // Removing the tip leaves its two neighbours adjacent, and the scan starts over
                // from the front.
                idx.RemoveAt(k);
                clipped = true;
            }
            // A degenerate outline clips nothing: stop with what was found.
            if (!clipped) return tris;
        }
        // The last three indices form the final triangle. A fully clipped outline of n vertices
        // gives n - 2 triangles, so a square gives 2.
        tris.Add((polygon[idx[0]], polygon[idx[1]], polygon[idx[2]]));
        return tris;
    }
}
