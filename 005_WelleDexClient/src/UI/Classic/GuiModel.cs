using System.Numerics;
using WelleDex.Content;
using Vector2 = Godot.Vector2;
using Rect2 = Godot.Rect2;

namespace WelleDex.Client.UI.Classic;

/// <summary>A compiled MDL, posed in 2D: model space is projected orthographically at
/// <see cref="PixelsPerUnit"/> pixels per model unit.</summary>
public sealed class GuiModel
{
    /// <summary>Pixels per model unit.</summary>
    public const float PixelsPerUnit = 100f;
    public readonly string Name;
    public readonly ModelData Data;
    readonly Matrix4x4[] _rest;

    public GuiModel(ModelData data)
    {
        Name = data.Name;
        Data = data;
        _rest = data.RestGlobals();
        // Building the rest pose here fills its cache and fixes Bounds. Only meshes with alpha
        // above zero count, so a model with none visible gets an empty rectangle.
        Bounds = Rest.Bounds;
    }

    public Rect2 Bounds { get; }

    /// <summary>One posed mesh in pixels, with its mean depth and its alpha.</summary>
    public sealed record PosedMesh(int Part, string Node, string Texture, Vector2[] Points, Vector2[] Uvs,
        int[] Indices, float Z, float Alpha);

    /// <summary>Per-node world positions (in pixels) for one pose, so a control can follow its owner's
    /// articulation.</summary>
    public sealed class Pose
    {
        readonly Dictionary<string, Vector2> nodes;
        public readonly PosedMesh[] Meshes;
        public readonly Rect2 Bounds;

        public Pose(PosedMesh[] meshes, Dictionary<string, Vector2> nodes, Rect2 bounds)
        {
            this.nodes = nodes;
            Meshes = meshes;
            Bounds = bounds;
        }

        public Vector2? Node(string name)
            => nodes.TryGetValue(name, out var p) ? p : null;

        public IReadOnlyDictionary<string, Vector2> Nodes => nodes;
    }

    /// <summary>The rest pose – the part list exactly as the model has it.</summary>
    public Pose Rest => _rest_ ??= Build(anim: null, 0f);
    Pose? _rest_;

    /// <summary>The pose of <c>animation</c> at <c>time</c>, or the rest pose when the model does not play it.
    /// Frames are sampled 20 times a second, so the result is deterministic for a given clock.</summary>
    public Pose PoseOf(string? animation, float time = 0f)
    {
        if (string.IsNullOrEmpty(animation) || !Data.Animations.TryGetValue(animation, out var a))
            return Rest;
        // Sampling in 50 ms buckets keeps the cache small.
        var bucket = (int)(((a.Length > 0 && time > 0) ? time % a.Length : 0) * 20);
        // The cache compares keys case-insensitively, so animation names that differ only in case
        // share entries.
        var key = $"{animation}|{bucket}";
        if (_poses.TryGetValue(key, out var hit))
            return hit;
        // The pose is taken at the bucket's start (bucket 27 is 1.35 s), not at the exact time
        // asked for.
        var meshes = Build(a, bucket / 20f);
        return _poses[key] = meshes;
    }

    readonly Dictionary<string, Pose> _poses = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the model plays this animation.</summary>
    public bool HasAnimation(string name) => Data.Animations.ContainsKey(name);

    /// <summary>A node's position in the rest pose, in the model's own pixel space.</summary>
    public Vector2? Node(string name) => Rest.Node(name);

    /// <summary>The pose of <c>anim</c> at <c>time</c> (the rest pose without one), each mesh positioned by its own
    /// cumulative transform. Sorted back to front for the 2D draw order.</summary>
    Pose Build(ModelAnimation? anim, float time)
    {
        var parts = Data.Parts;
        var world = new Matrix4x4[parts.Count];
        var alpha = new float[parts.Count];
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var position = part.Position;
            var rotation = part.Rotation;
            alpha[i] = part.Mesh?.Alpha ?? 1f;
            if (anim != null && anim.Tracks.TryGetValue(part.Name, out var track))
            {
                if (track.Positions.Length != 0)
                    position = Sample(track.PositionTimes, track.Positions, time);
                if (track.Rotations.Length != 0)
                    // Rotations are keyed step by step (no interpolation between values).
                    rotation = track.Rotations[Index(track.RotationTimes, time)];
                if (track.Alphas.Length != 0)
                    alpha[i] = SampleF(track.AlphaTimes, track.Alphas, time);
            }
            // System.Numerics multiplies row vectors, so local * parent applies the part's own
            // rotation and translation first, then the parent's.
            var local = Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(position);
            // A parent must sit earlier in the part list; a later index would still hold an
            // all-zero matrix here.
            world[i] = part.Parent < 0 ? local : local * world[part.Parent];
            // A child of a fully transparent parent mesh is hidden too. A meshless parent passes
            // nothing on, so hiding only carries down through mesh-bearing parents.
            if (part.Parent >= 0 && alpha[part.Parent] <= 0 && parts[part.Parent].Mesh != null)
                alpha[i] = 0;
        }

        var meshes = new List<PosedMesh>();
        var nodes = new Dictionary<string, Vector2>(StringComparer.OrdinalIgnoreCase);
        Rect2? bounds = null;
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var origin = Vector3.Transform(Vector3.Zero, world[i]);
            // Every part becomes a node whether or not it draws; with duplicate names the first
            // part's position wins.
            nodes.TryAdd(part.Name, ToPixels(origin));
            if (part.Mesh is not { } mesh || (mesh.Vertices is not { Length: > 0 } vs) || mesh.Indices is not { Length: > 0 } ||
                !mesh.Render || mesh.IsWalkmesh)
                continue;
            var pts = new Vector2[mesh.Vertices.Length];
            var z = 0f;
            for (int v = 0; v < pts.Length; v++)
            {
                var p = Vector3.Transform(mesh.Vertices[v], world[i]);
                pts[v] = ToPixels(p);
                z += p.Z;
            }
            z /= pts.Length;
            var uvs = new Vector2[pts.Length];
            // UVs past the end of the mesh's own UV list stay at zero.
            for (int v = 0; v < uvs.Length && v < mesh.Uvs.Length; v++)
                uvs[v] = new Vector2(mesh.Uvs[v].X, mesh.Uvs[v].Y);
            var box = new Rect2(pts[0], Vector2.Zero);
            foreach (var p in pts)
                box = box.Expand(p);
            // Hidden meshes stay in the list with alpha 0 but do not widen the bounds.
            if (alpha[i] > 0)
                bounds = bounds?.Merge(box) ?? box;
            // Alpha is clamped to 0–1 only for drawing; the hiding test above used the raw sampled
            // value.
            meshes.Add(new PosedMesh(i, part.Name, mesh.Texture, pts, uvs, mesh.Indices, z,
                Math.Clamp(alpha[i], 0f, 1f)));
        }
        // Farthest first, so nearer geometry draws over it; ties keep the file's part order.
        return new Pose(
            [.. meshes.Select((m, idx) => (m, idx)).OrderBy(t => t.m.Z).ThenBy(t => t.idx).Select(t => t.m)],
            nodes,
            bounds ?? new Rect2());
    }

    /// <summary>Model space (Y up) to pixel space (Y down).</summary>
    static Vector2 ToPixels(Vector3 v)
        => new(v.X * PixelsPerUnit, -v.Y * PixelsPerUnit);

    /// <summary>The index of the last key at or before <c>time</c>.</summary>
    static int Index(float[] times, float time)
    {
        // This is a linear scan; an empty key list or a time before the second key gives 0. For
        // example, times 0, 1, 2 at 1.5 give 1.
        var i = 0;
        while (i + 1 < times.Length && times[i + 1] <= time)
            i++;
        return i;
    }

    static Vector3 Sample(float[] times, Vector3[] values, float time)
    {
        var i = Index(times, time);
        // Past the last key, or where the lists differ in length, the value holds; Math.Min keeps
        // the index inside values.
        if (i + 1 >= values.Length || times.Length <= i + 1)
            return values[Math.Min(i, values.Length - 1)];
        var span = times[i + 1] - times[i];
        // A time before the first key clamps to that key's value, and two keys at the same time
        // take the earlier one. For example, keys at 0 and 2 at time 0.5 give f = 0.25.
        var f = span > 0 ? Math.Clamp((time - times[i]) / span, 0f, 1f) : 0f;
        return Vector3.Lerp(values[i], values[i + 1], f);
    }

    static float SampleF(float[] times, float[] values, float time)
    {
        var i = Index(times, time);
        if (i + 1 >= values.Length || times.Length <= i + 1)
            return values[Math.Min(i, values.Length - 1)];
        var span = times[i + 1] - times[i];
        var f = span > 0 ? Math.Clamp((time - times[i]) / span, 0f, 1f) : 0f;
        return values[i] + (values[i + 1] - values[i]) * f;
    }
}
