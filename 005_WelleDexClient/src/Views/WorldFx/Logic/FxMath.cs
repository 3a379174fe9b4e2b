using System.Numerics;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>Pure math helpers for world effects.</summary>
public static class FxMath
{
    /// <summary>NWN color parameters are BBGGRR. Godot vertex colors are normal RGB.</summary>
    public static uint RgbToBgr(uint rgb) => ((rgb & 0xFF) << 16) | rgb & 0xFF00 | (rgb >> 16 & 0xFF);

    /// <summary>
    /// Swapping the first and third bytes undoes itself, so one swap converts both ways, e.g.
    /// 0x112233 to 0x332211. Bits above 24 are dropped.
    /// </summary>
    public static uint BgrToRgb(uint bgr) => RgbToBgr(bgr);

    /// <summary>Aurora's linked widths are constant per size, not geometric per segment.</summary>
    public const float LinkedWidthPerSize = 2.2f;

    /// <summary>Channelwise interpolation of packed 0xBBGGRR colors.</summary>
    public static uint LerpBgr(uint a, uint b, float t)
    {
        // Ch reads t only when called below, after the clamp, so every channel uses t in [0, 1].
        // Example: red 0x00 to 0xFF at t = 0.5 rounds 127.5 to 128 (0x80).
        uint Ch(int shift) => (uint)Math.Round((float)(a >> shift & 0xFF) + ((float)(b >> shift & 0xFF) - (float)(a >> shift & 0xFF)) * t) & 0xFF;
        t = Math.Clamp(t, 0f, 1f);
        return Ch(0) | Ch(8) << 8 | Ch(16) << 16;
    }

    /// <summary>
    /// Uniform sampling of up-facing triangles. Each returned position has a random heading and a size factor.
    /// </summary>
    public static List<(Vector3 Pos, float Rotation, float Scale)> ScatterGrass(IReadOnlyList<Vector3> triangles, float density, int seed)
    {
        var result = new List<(Vector3, float, float)>();
        if (density <= 0f) return result;
        var rng = new Random(seed);
        // Vertices are flat triples. One or two trailing vertices are ignored.
        for (var i = 0; i + 2 < triangles.Count; i += 3)
        {
            var a = triangles[i];
            var b = triangles[i + 1];
            var c = triangles[i + 2];
            var normal = Vector3.Cross(b - a, c - a);
            // Degenerate triangles are skipped. This also keeps the division on the next line from
            // dividing by zero.
            if (normal.LengthSquared() < 1e-8f) continue;
            // Independent of winding: the normal's tilt from Z must have an absolute cosine of at
            // least 0.6, about 53 degrees.
            if (Math.Abs(normal.Z) / normal.Length() < 0.6f) continue;                // walls/ceilings carry no grass
            // Half the cross product's length is the triangle's area, so expected = area ×
            // density.
            var expected = normal.Length() * 0.5f * density;
            // The fractional part becomes one extra blade with that probability. For example, 2.3
            // gives 3 blades 30% of the time and 2 otherwise.
            var count = (int)expected + (rng.NextDouble() < expected - (int)expected ? 1 : 0);
            for (var k = 0; k < count; k++)
            {
                var u = (float)rng.NextDouble();
                var v = (float)rng.NextDouble();
                // Reflecting points that fall past the diagonal keeps the samples uniform inside
                // the triangle.
                if (u + v > 1f)
                {
                    u = 1f - u;
                    v = 1f - v;
                }

                // Heading is in [0, 2π) and scale in [0.75, 1.25). Reordering the random draws
                // changes the output for a given seed.
                result.Add((a + (b - a) * u + (c - a) * v, (float)(rng.NextDouble() * Math.PI * 2), 0.75f + 0.5f * (float)rng.NextDouble()));
            }
        }

        return result;
    }

    /// <summary>Jittered polyline between two points. Endpoints stay exact; the jitter shrinks toward both ends.</summary>
    public static Vector3[] LightningPath(Vector3 from, Vector3 to, int segments, float jitter, Random rng)
    {
        // Fewer than one segment becomes one, which returns just the two endpoints.
        segments = Math.Max(1, segments);
        var d = to - from;
        var length = d.Length();
        // A zero-length span gets a +Z forward so the side and up axes stay defined.
        var forward = length > 1e-5f ? d / length : Vector3.UnitZ;
        // Near-vertical beams cross with X instead of Z so the cross product does not collapse.
        var side = Vector3.Normalize(Vector3.Cross(forward, Math.Abs(forward.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX));
        var up = Vector3.Cross(side, forward);
        var points = new Vector3[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            var t = (float)i / segments;
            var p = from + d * t;
            if (i > 0 && i < segments)
            {
                // The sine envelope is 0 at both ends and 1 at mid-span. Endpoints are never
                // jittered and draw no random numbers.
                var envelope = MathF.Sin(t * MathF.PI);
                p += side * ((float)(rng.NextDouble() * 2 - 1) * jitter * envelope)
                   + up * ((float)(rng.NextDouble() * 2 - 1) * jitter * envelope);
            }

            points[i] = p;
        }

        return points;
    }

    /// <summary>Beam path between two points: a straight line when the lightning radius is 0 (unless it is the legacy fallback),
    /// otherwise a bolt whose jitter grows with the span.</summary>
    public static Vector3[] BeamPath(Vector3 from, Vector3 to, int segments, float lightningRadius, Random rng, bool legacyFallback = false)
    {
        // Example: a 10-unit span gets jitter 0.08 + 0.25 = 0.33. Zero jitter still goes through
        // LightningPath and still draws random numbers.
        var jitter = !legacyFallback && lightningRadius == 0 ? 0 : 0.08f + Vector3.Distance(from, to) * 0.025f;
        return LightningPath(from, to, segments, jitter, rng);
    }

    /// <summary>Beam width from the effect's larger size, capped at 0.6; non-positive sizes get the minimum width.</summary>
    public static float BeamWidth(float sizeStart, float sizeEnd)
    {
        var size = Math.Max(sizeStart, sizeEnd);
        // Examples: size 0.1 gives 0.22, size 1 is capped at 0.6, and a size of 0 or less gives
        // 0.06.
        return size > 0 ? Math.Min(size * LinkedWidthPerSize, 0.6f) : Math.Clamp(size * LinkedWidthPerSize, 0.06f, 0.6f);
    }

    /// <summary>Linked strips: width constant along the strip, proportional to size and never negative.</summary>
    public static float LinkedWidth(float size) => Math.Max(0f, size) * LinkedWidthPerSize;

    /// <summary>Weather beyond rain/snow is a dead request in this client.</summary>
    public static int NormalizeWeather(int weather) => weather is 1 or 2 ? weather : 0;
}
