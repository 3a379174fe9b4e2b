using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using WelleDex.Content;
using WelleDex.Client.Rendering.Emitters;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Rendering;

public static partial class ModelBuilder
{
    /// <summary>Bumped on every area change.<br/>
    /// Shared meshes that have not been used for more than two areas are dropped, so
    /// going back and forth between areas does not keep growing GPU memory.</summary>
    public static int AreaGeneration { get; private set; }
    public static void NextArea()
    {
        // AreaGeneration only counts up, and BuildStatic stamps each cache entry with it. NextArea
        // compares those stamps against it to decide which entries to drop.
        AreaGeneration++;
        // Each per-model dictionary is locked, as BuildStatic locks it. The stale keys are copied
        // to a list first because removing from a dictionary while enumerating it throws. Example:
        // after the bump to 5, an entry last used at 2 is dropped and one used at 3 is kept.
        foreach (var (_, byKind) in Shared)
        lock (byKind)
            foreach (var key in byKind.Where(e => e.Value.Used < AreaGeneration - 2).Select(e => e.Key).ToList())
                byKind.Remove(key);
    }

    /// <summary>"ow_mesh_space": the sellarenl places the vertices itself from the
    /// per-vertex transform carried in the custom channels.</summary>
    private static bool WantsMeshSpace(Sellarenl sellarenl) => sellarenl.HasMeta("ow_mesh_space");
    /// <summary>"ow_mesh_space" set to 2: a part that follows its own bone still has its
    /// vertices placed by the sellarenl.</summary>
    private static bool PlacesVertex(Sellarenl sellarenl)
        => sellarenl.HasMeta("ow_mesh_space") && sellarenl.GetMeta("ow_mesh_space").AsInt32() == 2;

    /// <summary>The tile corner a part's bounds lie over, or -1 for an empty mesh.</summary>
    private static int FadeEdge(MeshData mesh, System.Numerics.Matrix4x4 global)
    {
        // Without this early return, the bounds would stay at the float extremes.
        if (mesh.Vertices.Length == 0)
            return -1;
        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);
        foreach (var v in mesh.Vertices)
        {
            var p = System.Numerics.Vector3.Transform(v, global);
            min = System.Numerics.Vector3.Min(min, p);
            max = System.Numerics.Vector3.Max(max, p);
        }
        const float margin = 0.35f;
        return TileFade.EdgeOf(min, max, margin);
    }

    /// <summary>A built static model: the root to put in the tree, its lights, its fading
    /// meshes and their triangles.</summary>
    public sealed class StaticModel
    {
        public required Node3D Root;
        public readonly List<(string Name, OmniLight3D Light)> Lights = [];
        /// <summary>Meshes that fade with the camera: their role, corner and instance.</summary>
        public readonly List<(int Role, int Edge, MeshInstance3D Mesh)> Fades = [];
        /// <summary>Triangles of each placed mesh in model space, for collision and shadows.</summary>
        public readonly Dictionary<string, Vector3[]> Faces = [];
    };

    /// <summary>
    /// The outer table holds the model weakly, so its entry goes once nothing else holds the model.
    /// Inside, entries are keyed by factory and kind, since either changes the sellarenls the meshes
    /// carry. Every access to an inner dictionary takes its lock.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelData, Dictionary<(SellarenlFactory, SellarenlKind), SharedMeshes>> Shared = new();

    private sealed class SharedMeshes
    {
        public int Used;
        public readonly List<(string Name, ArrayMesh Mesh, int Role, int Edge)> Meshes = [];
        /// <summary>Triangles, cached alongside the meshes because a room model is
        /// shared by every instance of it.</summary>
        public readonly Dictionary<string, Vector3[]> Faces = [];
    }

    public static StaticModel BuildStatic(ModelData model, SellarenlFactory sellarenls,
        SellarenlKind kind = SellarenlKind.World, bool lights = true, bool emitters = true,
        bool meshes = true, bool effect = false, bool shareMeshes = false)
    {
        var root = new Node3D { Name = string.IsNullOrEmpty(model.Name) ? "Model" : model.Name };
        var result = new StaticModel { Root = root };
        var globals = model.RestGlobals();

        // A room model is built for every room in the area, so when sharing is asked for,
        // the meshes built for its first instance are reused by the others.
        var cache = shareMeshes && meshes ? Shared.GetOrCreateValue(model) : null;
        SharedMeshes shared = null;
        if (cache != null)
            lock (cache)
                cache.TryGetValue((sellarenls, kind), out shared);
        // On a hit only the meshes come from the cache. Lights and emitters below are still built
        // for this instance.
        if (shared != null)
        {
            meshes = false;   // building one would make the cache a second copy
            // Refreshing the stamp keeps the entry through the next NextArea sweeps.
            shared.Used = AreaGeneration;
        }

        var batches = new Dictionary<Sellarenl, Batch>();
        // Fading parts, keyed by their role, the corner they lie over and, for a pivoting
        // part, the part itself.
        var byCorner = new Dictionary<(int, int, int), Dictionary<Sellarenl, Batch>>();
        for (var p = 0; p < model.Parts.Count; p++)
        {
            var part = model.Parts[p];
            var xf = Convert.T(globals[p]);

            if (meshes && Drawable(part.Mesh))
            {
                var sellarenl = sellarenls.Get(part.Mesh, kind);
                if (sellarenl != null)
                {
                    var batchesForPart = batches;
                    if (part.TileFade)
                    {
                        var role = TileFade.Role(part.TileFadeMode);
                        // Role 4 parts are split by the corner their bounds lie over, and each
                        // role 1 part gets its own group by part index. Other roles share one
                        // group per role. Example: a role 4 part over corner 2 gives (4, 2, -1),
                        // and role 1 part 7 gives (1, -1, 7).
                        var key = (role, role == 4 ? FadeEdge(part.Mesh, globals[p]) : -1, role == 1 ? p : -1);
                        if (!byCorner.TryGetValue(key, out batchesForPart))
                            byCorner[key] = batchesForPart = [];
                    }
                    if (!batchesForPart.TryGetValue(sellarenl, out var batch))
                        batchesForPart[sellarenl] = batch = new Batch();
                    // Bone -1 bakes the vertices into model space, and the batch carries no
                    // skinning data.
                    Append(batch, part.Mesh, xf, -1, WantsMeshSpace(sellarenl));
                }
            }

            // One OmniLight3D per MDL light node.
            if (lights && part.Light is { } l)
            {
                var light = MakeLight(part.Name, l);
                light.Transform = xf;
                root.AddChild(light);
                result.Lights.Add((part.Name, light));
            }

            if (emitters && part.Emitter is { } e)
            {
                // Nothing poses a static model, so an emitter keyed in the idle animation
                // starts from its keys there.
                var key = IdleAnimation(model)?.Tracks.GetValueOrDefault(part.Name);
                var data = key is { EmitterKeys.Count: > 0 } ? Sampled(e, key) : e;
                var em = EmitterBuilder.Build(data, sellarenls.Textures,
                    new EmitterOptions { Warm = !effect, BurstUnkeyed = effect, Chunk = ChunkResolver(sellarenls) });
                if (em != null)
                {
                    em.Name = part.Name;
                    em.Transform = xf;
                    root.AddChild(em);
                    // A static model is never posed, so the emitter's target is a fixed node at
                    // the child's rest transform.
                    if (ReferenceChild(model, p) is { } child)
                    {
                        var feeder = new Node3D { Name = part.Name + "_ref", Transform = Convert.T(globals[child]) };
                        root.AddChild(feeder);
                        em.Target = feeder;
                    }
                }
            }
        }

        // This is null while the cached meshes are placed, so they are never recorded into a new
        // entry. It is set only on the path that builds.
        SharedMeshes made = null;
        void Place(string name, ArrayMesh mesh, int role, int edge)
        {
            var mi = new MeshInstance3D { Name = name, Mesh = mesh };
            // The merged "Mesh" passes role -1, so it stays visible and out of Fades.
            if (role >= 0)
            {
                // Only role 1 parts start shown.
                mi.Visible = role == 1;
                result.Fades.Add((role, edge, mi));
            }
            root.AddChild(mi);
            made?.Meshes.Add((name, mesh, role, edge));
        }

        if (shared != null)
        {
            // The first copy built them, attached to its own nodes, and Godot lets a node have
            // exactly one parent.
            foreach (var (name, mesh, role, edge) in shared.Meshes)
                Place(name, mesh, role, edge);
            // These are the cached arrays themselves, shared by every instance of the model.
            foreach (var (name, faces) in shared.Faces)
                result.Faces[name] = faces;
            return result;
        }

        // Faces are collider/shadow geometry only.
        made = cache != null ? new SharedMeshes { Used = AreaGeneration } : null;
        if (batches.Count > 0)
        {
            Place("Mesh", Commit(batches, false), -1, -1);
            result.Faces["Mesh"] = Faces(batches);
        }
        foreach (var ((role, edge, index), group) in byCorner)
        {
            // Example: role 4 over corner 2 with no part index gives "Fade4_2_-1".
            var name = $"Fade{role}_{edge}_{index}";
            Place(name, Commit(group, false), role, edge);
            result.Faces[name] = Faces(group);
        }

        if (made != null && cache != null)
        {
            foreach (var (name, faces) in result.Faces)
                made.Faces[name] = faces;
            // If two builds both missed the cache, they store in turn, and the later one replaces
            // the earlier.
            lock (cache)
                cache[(sellarenls, kind)] = made;
        }

        return result;
    }

    /// <summary>Attenuation of the lights an effect on a body carries.</summary>
    public static float EffectLightAttenuation = 0.5f;

    /// <summary>Builds a skeleton with one bone per model part, the drawable parts skinned
    /// into one body mesh, and lights, emitters and fading parts on bone attachments.</summary>
    /// <param name="sellarenlFor">Overrides the per-texture sellarenl, for a Godot sellarenl
    /// that carries its own.</param>
    public static Skeleton3D BuildSkinned(ModelData model, SellarenlFactory sellarenls,
        System.Func<ModelPart, Sellarenl> sellarenlFor = null,
        IReadOnlyCollection<ModelAnimation> animations = null, bool burstUnkeyed = false,
        bool warm = false, bool lights = false,
        System.Func<ModelPart, bool> includeMesh = null)
    {
        animations ??= model.Animations.Values;

        // Rigid parts with alpha keys get their own mesh on a bone attachment, so an
        // animation can fade them.
        var detached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only rigid meshes are detached. A skinned part with alpha keys stays in the body.
        foreach (var anim in animations)
        foreach (var (name, track) in anim.Tracks)
            if (track.AlphaTimes.Length > 0)
                if (model.FindPart(name) is var i && i >= 0 && model.Parts[i].Mesh is { IsSkinned: false })
                    detached.Add(name);

        var skeleton = new Skeleton3D { Name = "Skeleton3D" };

        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One bone is added per part in part order, so bone index equals part index. The parent
        // links, skin binds, Append and Attachment all rely on that. A repeated name gets
        // underscores: a second "arm" becomes "arm_".
        foreach (var part in model.Parts)
        {
            var name = string.IsNullOrEmpty(part.Name) ? "node" : part.Name;
            while (!taken.Add(name)) name += "_";
            var bone = skeleton.AddBone(name);
            if (part.Parent >= 0) skeleton.SetBoneParent(bone, part.Parent);
            skeleton.SetBoneRest(bone, Convert.Local(part.Position, part.Rotation));
        }
        skeleton.ResetBonePoses();

        var globals = model.RestGlobals();
        // Each bind is the inverse of the part's rest global, matching the model-space vertices
        // Append bakes. At rest pose the body therefore draws exactly where it was baked.
        var skin = new Skin();
        for (var i = 0; i < model.Parts.Count; i++)
            skin.AddBind(i, Convert.T(globals[i]).AffineInverse());

        var batches = new Dictionary<Sellarenl, Batch>();
        for (var p = 0; p < model.Parts.Count; p++)
        {
            var part = model.Parts[p];
            // Detached parts are drawn only by their own fade mesh, so they are left out of the
            // body.
            if (!Drawable(part.Mesh) || detached.Contains(part.Name)) continue;
            if (includeMesh != null && !includeMesh(part)) continue;

            var sellarenl = sellarenlFor?.Invoke(part) ?? sellarenls.Get(part.Mesh, SellarenlKind.Creature);
            if (sellarenl == null) continue;
            if (!batches.TryGetValue(sellarenl, out var batch))
                batches[sellarenl] = batch = new Batch();
            Append(batch, part.Mesh, Convert.T(globals[p]), p, WantsMeshSpace(sellarenl), PlacesVertex(sellarenl));
        }

        if (batches.Count > 0)
        {
            var mi = new MeshInstance3D { Name = "Body", Mesh = Commit(batches, skinned: true), Skin = skin };
            skeleton.AddChild(mi);
            // The mesh is a direct child of the skeleton.
            mi.Skeleton = new NodePath("..");
        }

        var attachments = new Dictionary<int, BoneAttachment3D>();
        // There is one attachment per bone, made on first need. BuildAnimation finds lights,
        // emitters and fade meshes through this node's name.
        BoneAttachment3D Attachment(int bone)
        {
            if (attachments.TryGetValue(bone, out var a)) return a;
            a = new BoneAttachment3D { Name = AttachmentName(skeleton, bone), BoneIdx = bone };
            skeleton.AddChild(a);
            return attachments[bone] = a;
        }

        for (var p = 0; p < model.Parts.Count; p++)
        {
            var part = model.Parts[p];
            if (!Drawable(part.Mesh) || !detached.Contains(part.Name)) continue;
            if (includeMesh != null && !includeMesh(part)) continue;
            // The sellarenl is chosen at full alpha; the fade is carried by the instance's
            // transparency.
            var mesh = new ModelPart { Name = part.Name, Mesh = part.Mesh.Clone() };
            // The clone takes the alpha, so the part's own mesh keeps its value. That original
            // alpha sets the starting transparency below. Example: alpha 0.25 gives transparency
            // 0.75.
            mesh.Mesh.Alpha = 1;
            var sellarenl = sellarenlFor?.Invoke(mesh) ?? sellarenls.Get(mesh.Mesh, SellarenlKind.Creature);
            if (sellarenl == null) continue;

            // The name is FadeMeshName so BuildAnimation's alpha track reaches this node.
            var fade = new MeshInstance3D
            {
                Name = FadeMeshName,
                Mesh = MeshOf(part.Mesh, sellarenl),
                Transparency = 1 - Math.Clamp(part.Mesh.Alpha, 0, 1),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            // MeshOf bakes with the identity transform, so the vertices stay in the part's own
            // space and follow the bone.
            Attachment(p).AddChild(fade);
        }

        if (lights)
        {
            for (var p = 0; p < model.Parts.Count; p++)
                if (model.Parts[p].Light is { } l)
                {
                    var light = MakeLight(LightName, l);
                    // An effect on a body lights what is around it, so its light falls off
                    // more gently than an area lamp.
                    light.OmniAttenuation = EffectLightAttenuation;
                    Attachment(p).AddChild(light);
                }
        }

        // Emitters are built whatever the flags say.
        for (var p = 0; p < model.Parts.Count; p++)
        {
            var part = model.Parts[p];
            if (part.Emitter is not { } e) continue;
            var options = EmitterBuilder.OptionsFor(part, animations, sellarenls, sellarenls.Models, warm, burstUnkeyed);
            var em = EmitterBuilder.Build(e, sellarenls.Textures, options);
            if (em == null) continue;
            Attachment(p).AddChild(em);
            // The target follows the child's bone.
            if (ReferenceChild(model, p) is { } child)
                em.Target = Attachment(child);
        }

        return skeleton;
    }

}
