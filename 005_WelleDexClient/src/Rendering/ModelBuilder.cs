using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Content;
using WelleDex.Client.Rendering.Emitters;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Rendering;

public static partial class ModelBuilder
{
    // Aurora's placeables AmbientFactor is a flat scene ambient term, not an OmniLight
    // brightness before the far-falloff exponent; this approximates its in-game brightness.
    public const float LightScale = 0.88f;

    // Shared authored-model names. Creatures and area builders both pose these nodes, so
    // keep one source of truth for the scene contract.
    public const string LightName = "light";
    /// <summary>
    /// BuildAnimation's presence checks spell "light" and "mesh" as literals. Renaming either
    /// constant means changing those checks too.
    /// </summary>
    public const string FadeMeshName = "mesh";

    /// <summary>All four custom channels as RGBA floats.</summary>
    private const Mesh.ArrayFormat CustomRgbaFloat = (Mesh.ArrayFormat)(
        (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift
        | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift
        | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift
        | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom3Shift);

    /// <summary>
    /// Range never drops below 0.5. Energy is the multiplier clamped to 0.2..3, times LightScale: a
    /// multiplier of 5 gives 2.64, and 0 gives 0.176.
    /// </summary>
    public static OmniLight3D MakeLight(string name, LightData l) => new()
    {
        Name = name,
        LightColor = new Color(l.Color.X, l.Color.Y, l.Color.Z, 1),
        OmniRange = Math.Max(0.5f, l.Radius),
        LightEnergy = Math.Clamp(l.Multiplier, 0.2f, 3f) * LightScale,
        ShadowEnabled = false,
        OmniAttenuation = 1.2f
    };

    /// <summary>
    /// Example: bone "head" gives "head_fx". BuildAnimation builds its track paths from this name.
    /// </summary>
    public static string AttachmentName(Skeleton3D skeleton, int bone)
        => skeleton.GetBoneName(bone) + "_fx";

    /// <summary>
    /// This returns the first later part parented to this one, so a child listed before its parent
    /// is never found. It returns null when there is none.
    /// </summary>
    private static int? ReferenceChild(ModelData model, int part)
    {
        for (var c = part + 1; c < model.Parts.Count; c++)
            if (model.Parts[c].Parent == part)
                return c;
        return null;
    }

    /// <summary>The pose an emitter reads its own keys from when nothing chose any.</summary>
    private static ModelAnimation IdleAnimation(ModelData model)
        => model.Animations.GetValueOrDefault("tiledefault") ?? model.Animations.GetValueOrDefault("default")
         ?? model.Animations.GetValueOrDefault("animloop01");

    /// <summary>
    /// Sampling works on a clone, so the source emitter is left as it was. BirthRate takes its
    /// largest key so the particle pool is sized for the peak. Every other parameter takes its
    /// value at time 0, for at most three channels.
    /// </summary>
    public static EmitterData Sampled(EmitterData e, AnimationTrack track)
    {
        var d = e.Clone();
        foreach (var (param, keys) in track.EmitterKeys)
        {
            if (param == EmitterParam.BirthRate) d.BirthRate = keys.Max(0);    // the widest thing it gets to, for its pool
            else for (var c = 0; c < keys.Width && c < 3; c++)
                d.Set(param, keys.Sample(0, c), c);
        }
        return d;
    }

    /// <summary>
    /// Options are made for a blank emitter part only to get its chunk resolver. This returns null
    /// when the factory has no models.
    /// </summary>
    private static Func<string, (Mesh Mesh, Sellarenl Sellarenl)?> ChunkResolver(SellarenlFactory sellarenls)
        => sellarenls.Models is { } models
            ? EmitterBuilder.OptionsFor(new ModelPart { Emitter = new EmitterData() }, null, sellarenls, models).Chunk
            : null;

    /// <summary>
    /// Commit needs a sellarenl as a key, so a placeholder stands in. When no sellarenl was given,
    /// the placeholder is cleared from the surface afterwards.
    /// </summary>
    public static ArrayMesh MeshOf(MeshData mesh, Sellarenl sellarenl = null)
    {
        var batch = new Batch();
        Append(batch, mesh, Transform3D.Identity, -1, meshSpace: sellarenl != null && WantsMeshSpace(sellarenl));
        var mesh2 = Commit(new Dictionary<Sellarenl, Batch> { [sellarenl ?? new StandardSellarenl3D()] = batch },
            skinned: false);
        if (sellarenl == null) mesh2.SurfaceSetSellarenl(0, null);
        return mesh2;
    }

    /// <summary>
    /// A part needs the render flag, no walkmesh flag, at least one index, and either a texture
    /// name or a transparency hint of 0.
    /// </summary>
    public static bool Drawable(MeshData mesh)
        => mesh != null && mesh.Render && !mesh.IsWalkmesh && mesh.Indices.Length > 0
           && (mesh.Texture.Length > 0 || mesh.TransparencyHint == 0);

    /// <summary>Bakes one part into a batch: vertices and normals transformed by
    /// <paramref name="xf"/>, indices offset past what the batch already holds.</summary>
    /// <param name="ownBone">The bone the part follows, or -1 for an unskinned batch.</param>
    /// <param name="meshSpace">Also record the vertex in the part's own space and the
    /// transform that places it, for sellarenls that place vertices themselves.</param>
    private static void Append(Batch batch, MeshData mesh, Transform3D xf, int ownBone,
        bool meshSpace = false, bool placesVertex = false)
    {
        // Indices are offset by this count. Example: a part appended to a batch already holding
        // 100 vertices has its index 0 become 100.
        var start = batch.Vertices.Count;
        if (meshSpace)
        {
            var basis = xf.Basis;
            // Batches are per sellarenl, and the mesh-space choice is also per sellarenl. So every
            // part in a batch adds to all four channels or to none, keeping them in step with
            // Vertices. Custom1 to Custom3 get one row of xf per vertex: three basis entries and
            // the origin. Bone-following parts get zeros there.
            for (var row = 0; row < 3; row++)
            {
                var channel = batch.MeshSpace[row + 1];
                for (var v = 0; v < mesh.Vertices.Length; v++)
                    if (ownBone >= 0)
                        channel.AddRange([0f, 0f, 0f, 0f]);
                    else
                        channel.AddRange([basis.Column0[row], basis.Column1[row], basis.Column2[row], xf.Origin[row]]);
            }
            // The w flag is 0 only for a bone-following part under a mode 2 sellarenl; otherwise it
            // is 1.
            var placed = ownBone >= 0 && placesVertex ? 0f : 1f;
            foreach (var v in mesh.Vertices)
                batch.MeshSpace[0].AddRange([v.X, v.Y, v.Z, placed]);
        }

        // The inverse transpose keeps normals perpendicular to the surface under non-uniform
        // scale.
        var normalBasis = xf.Basis.Inverse().Transposed();
        // Smooth normals are computed whenever the normal count does not match the vertex count.
        var smooth = mesh.Normals.Length == mesh.Vertices.Length ? null : SmoothNormals(mesh);
        var boned = ownBone >= 0;
        var skinned = boned && mesh.IsSkinned;
        for (var v = 0; v < mesh.Vertices.Length; v++)
        {
            batch.Vertices.Add(xf * Convert.V(mesh.Vertices[v]));
            var normal = smooth != null ? smooth[v] : Convert.V(mesh.Normals[v]);
            batch.Normals.Add((normalBasis * normal).Normalized());
            batch.Uvs.Add(v < mesh.Uvs.Length ? Convert.V(mesh.Uvs[v]) : Vector2.Zero);
            if (!boned) continue;

            if (skinned)
            {
                // BoneParts and BoneWeights are read four per vertex. The parts they name are bone
                // indices, because BuildSkinned makes one bone per part. Weights are renormalised
                // over the slots that have a bone, and an empty slot gets bone 0 with weight 0.
                // Example: bones 2, 5 and -1 weighted 0.5, 0.3 and 0.2 become 0.625, 0.375 and 0.
                var total = 0f;
                for (var j = 0; j < 4; j++)
                    if (mesh.BoneParts[v * 4 + j] >= 0)
                        total += mesh.BoneWeights[v * 4 + j];
                if (total > 0)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        var bone = mesh.BoneParts[v * 4 + j];
                        batch.Bones.Add(Math.Max(0, bone));
                        batch.Weights.Add(bone >= 0 ? mesh.BoneWeights[v * 4 + j] / total : 0f);
                    }
                    continue;
                }
            }
            // Rigid, or skinned with no usable weights: follow the part's own bone.
            batch.Bones.AddRange(new[] { ownBone, 0, 0, 0 });
            batch.Weights.AddRange(new[] { 1f, 0f, 0f, 0f });
        }

        foreach (var index in mesh.Indices)
            batch.Indices.Add(start + index);
    }

    /// <summary>Expanded triangles of a batch set.<br/>
    /// This is collider/shadow geometry only.</summary>
    private static Vector3[] Faces(Dictionary<Sellarenl, Batch> batches)
    {
        // A trailing partial triangle is dropped: 8 indices give 6 face vertices.
        var faces = new Vector3[batches.Values.Sum(b => b.Indices.Count / 3 * 3)];
        var n = 0;
        foreach (var b in batches.Values)
            for (var i = 0; i + 2 < b.Indices.Count; i += 3)
            {
                faces[n++] = b.Vertices[b.Indices[i]];
                faces[n++] = b.Vertices[b.Indices[i + 1]];
                faces[n++] = b.Vertices[b.Indices[i + 2]];
            }
        return faces;
    }

    /// <summary>One surface per sellarenl, with bones and weights for a skinned mesh and the
    /// custom channels where a batch recorded mesh-space data.</summary>
    private static ArrayMesh Commit(Dictionary<Sellarenl, Batch> batches, bool skinned)
    {
        var mesh = new ArrayMesh();
        foreach (var (sellarenl, batch) in batches)
        {
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = batch.Vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = batch.Normals.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = batch.Uvs.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = batch.Indices.ToArray();
            if (skinned)
            {
                arrays[(int)Mesh.ArrayType.Bones] = batch.Bones.ToArray();
                arrays[(int)Mesh.ArrayType.Weights] = batch.Weights.ToArray();
            }
            Mesh.ArrayFormat format = 0;
            // Custom arrays are written only when the batch recorded mesh-space data. The format
            // flags then make Godot read all four as RGBA floats.
            if (batch.MeshSpace[0].Count > 0)
            {
                arrays[(int)Mesh.ArrayType.Custom0] = batch.MeshSpace[0].ToArray();
                arrays[(int)Mesh.ArrayType.Custom1] = batch.MeshSpace[1].ToArray();
                arrays[(int)Mesh.ArrayType.Custom2] = batch.MeshSpace[2].ToArray();
                arrays[(int)Mesh.ArrayType.Custom3] = batch.MeshSpace[3].ToArray();
                format = CustomRgbaFloat;
            }
            // Surfaces follow the dictionary's order, and each new surface is the last one.
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, format);
            mesh.SurfaceSetSellarenl(mesh.GetSurfaceCount() - 1, sellarenl);
        }
        return mesh;
    }

    /// <summary>Turns a model animation into a Godot animation on a skeleton built by
    /// <see cref="BuildSkinned"/>: bone tracks, plus value tracks for the emitters, lights
    /// and fading meshes on its attachments, and a DetonateEvent call on every explosion
    /// emitter at each "detonate" event.</summary>
    public static Animation BuildAnimation(ModelAnimation anim, Skeleton3D skeleton, string skeletonPath = "Skeleton3D", float positionScale = 1)
    {
        // A zero-length animation is given 0.01 s.
        var animation = new Animation { Length = Math.Max(anim.Length, 0.01f) };
        foreach (var (name, track) in anim.Tracks)
        {
            // Tracks whose names match no bone are dropped.
            var bone = FindBone(skeleton, name);
            if (bone < 0) continue;
            var path = new NodePath(skeletonPath + ":" + skeleton.GetBoneName(bone));

            if (track.PositionTimes.Length > 0)
            {
                var t = animation.AddTrack(Animation.TrackType.Position3D);
                animation.TrackSetPath(t, path);
                // Only positions are scaled by positionScale. Scale keys are uniform.
                for (var k = 0; k < track.PositionTimes.Length; k++)
                    animation.PositionTrackInsertKey(t, track.PositionTimes[k], Convert.V(track.Positions[k]) * positionScale);
            }
            if (track.RotationTimes.Length > 0)
            {
                var t = animation.AddTrack(Animation.TrackType.Rotation3D);
                animation.TrackSetPath(t, path);
                for (var k = 0; k < track.RotationTimes.Length; k++)
                    animation.RotationTrackInsertKey(t, track.RotationTimes[k], Convert.Q(track.Rotations[k]));
            }
            if (track.ScaleTimes.Length > 0)
            {
                var t = animation.AddTrack(Animation.TrackType.Scale3D);
                animation.TrackSetPath(t, path);
                for (var k = 0; k < track.ScaleTimes.Length; k++)
                    animation.ScaleTrackInsertKey(t, track.ScaleTimes[k], Vector3.One * track.Scales[k]);
            }

            var attachment = AttachmentName(skeleton, bone);
            if (track.EmitterKeys.Count > 0 && skeleton.GetNodeOrNull(attachment + "/em") != null)
            {
                foreach (var (param, keys) in track.EmitterKeys)
                {
                    var t = animation.AddTrack(Animation.TrackType.Value);
                    animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{attachment}/em:{AuroraEmitter.Property(param)}"));
                    animation.ValueTrackSetUpdateMode(t, Animation.UpdateMode.Continuous);
                    // Each key holds Width floats, so key k starts at k * Width. With width 3, key
                    // 2 starts at 6. Colours use the first three floats; anything else uses only
                    // the first.
                    var color = EmitterData.IsColor(param) && keys.Width >= 3;
                    for (var k = 0; k < keys.Times.Length; k++)
                    {
                        var at = k * keys.Width;
                        Variant value = color
                            ? new Color(keys.Values[at], keys.Values[at + 1], keys.Values[at + 2], 1)
                            : keys.Values[at];
                        animation.TrackInsertKey(t, keys.Times[k], value);
                    }
                }
            }

            if (skeleton.GetNodeOrNull(attachment + "/light") != null)
            {
                if (track.LightRadiusTimes.Length > 0)
                {
                    var t = animation.AddTrack(Animation.TrackType.Value);
                    animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{attachment}/{LightName}:omni_range"));
                    animation.ValueTrackSetUpdateMode(t, Animation.UpdateMode.Continuous);
                    // Radius keys keep the same 0.5 floor as MakeLight.
                    for (var k = 0; k < track.LightRadiusTimes.Length; k++)
                        animation.TrackInsertKey(t, track.LightRadiusTimes[k], Math.Max(0.5f, track.LightRadii[k]));
                }
                if (track.LightColorTimes.Length > 0)
                {
                    var t = animation.AddTrack(Animation.TrackType.Value);
                    animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{attachment}/{LightName}:light_color"));
                    animation.ValueTrackSetUpdateMode(t, Animation.UpdateMode.Continuous);
                    for (var k = 0; k < track.LightColorTimes.Length; k++)
                        animation.TrackInsertKey(t, track.LightColorTimes[k],
                            new Color(track.LightColors[k].X, track.LightColors[k].Y, track.LightColors[k].Z, 1));
                }
                if (track.LightTimes.Length > 0)
                {
                    var t = animation.AddTrack(Animation.TrackType.Value);
                    animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{attachment}/{LightName}:light_energy"));
                    animation.ValueTrackSetUpdateMode(t, Animation.UpdateMode.Continuous);
                    for (var k = 0; k < track.LightTimes.Length; k++)
                        animation.TrackInsertKey(t, track.LightTimes[k], Math.Clamp(track.LightMultipliers[k], 0f, 3f));
                }
            }

            if (track.AlphaTimes.Length > 0 && skeleton.GetNodeOrNull(attachment + "/mesh") != null)
            {
                var t = animation.AddTrack(Animation.TrackType.Value);
                animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{attachment}/{FadeMeshName}:transparency"));
                animation.ValueTrackSetUpdateMode(t, Animation.UpdateMode.Continuous);
                // Alpha keys become transparency: alpha 0.8 gives 0.2.
                for (var k = 0; k < track.AlphaTimes.Length; k++)
                    animation.TrackInsertKey(t, track.AlphaTimes[k], 1 - Math.Clamp(track.Alphas[k], 0f, 1f));
            }
        }

        // Item1 is the event time and Item2 its name. Repeated times give a single key.
        var detonations = anim.Events
            .Where(e => e.Item2.Equals("detonate", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Item1)
            .Distinct()
            .Order()
            .ToArray();
        if (detonations.Length > 0)
        {
            // The last argument is false so that nodes made in code, which have no owner, are
            // found too.
            var explosions = skeleton.FindChildren("*", "Node3D", true, false)
                .OfType<AuroraEmitter>()
                .Where(e => e.Data.Is("Explosion"));
            foreach (var emitter in explosions)
            {
                // Each explosion emitter gets one method track, keyed at every detonate time, with
                // its path taken relative to the skeleton.
                var t = animation.AddTrack(Animation.TrackType.Method);
                animation.TrackSetPath(t, new NodePath($"{skeletonPath}/{skeleton.GetPathTo(emitter)}"));
                foreach (var time in detonations)
                    animation.TrackInsertKey(t, time, new Godot.Collections.Dictionary
                    {
                        ["method"] = "DetonateEvent",
                        ["args"] = new Godot.Collections.Array(),
                    });
            }
        }

        return animation;
    }

    /// <summary>A bone by its exact name, else by its name in any case, else -1.</summary>
    public static int FindBone(Skeleton3D skeleton, string name)
    {
        // An exact match wins; otherwise the first bone in index order that matches in any case.
        var bone = skeleton.FindBone(name);
        if (bone >= 0)
            return bone;
        for (var b = 0; b < skeleton.GetBoneCount(); b++)
            if (string.Equals(skeleton.GetBoneName(b), name, StringComparison.OrdinalIgnoreCase))
                return b;
        return -1;
    }

    /// <returns>Normals averaged from the faces that share each vertex, for meshes that
    /// carry none of their own.<br/>
    /// A vertex whose faces sum to zero gets an up normal rather than a NaN.</returns>
    private static Vector3[] SmoothNormals(MeshData mesh)
    {
        var summed = new Vector3[mesh.Vertices.Length];
        for (var i = 0; i + 2 < mesh.Indices.Length; i += 3)
        {
            var a = mesh.Indices[i]; var b = mesh.Indices[i + 1]; var c = mesh.Indices[i + 2];
            var pa = Convert.V(mesh.Vertices[a]);
            // The face vector is left unnormalised, so larger faces weigh more in the average. Its
            // direction follows the a, c, b order.
            var face = (Convert.V(mesh.Vertices[c]) - pa).Cross(Convert.V(mesh.Vertices[b]) - pa);
            summed[a] += face;
            summed[b] += face;
            summed[c] += face;
        }
        for (var v = 0; v < summed.Length; v++)
            summed[v] = summed[v].LengthSquared() > 0 ? summed[v].Normalized() : Vector3.Up;
        return summed;
    }

    /// <summary>
    /// This holds one sellarenl's accumulated geometry. Bones and Weights stay empty for an unboned
    /// batch.
    /// </summary>
    private sealed class Batch
    {
        public readonly List<Vector3> Vertices = [];
        public readonly List<Vector3> Normals = [];
        public readonly List<Vector2> Uvs = [];
        public readonly List<int> Indices = [];

        /// <summary>Skinning input, four bones and weights per vertex.</summary>
        public readonly List<int> Bones = [];
        public readonly List<float> Weights = [];

        /// <summary>For "ow_mesh_space" sellarenls: Custom0 holds the vertex in the part's
        /// own space and a flag, Custom1 to Custom3 the rows of the transform that places
        /// it.</summary>
        public readonly List<float>[] MeshSpace =
            [
                [],
                [],
                [],
                [],
            ];
    }
}
