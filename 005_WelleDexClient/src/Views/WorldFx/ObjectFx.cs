/*
 * Keeps per-object visual overrides that arrive as server events (transform offsets, texture and
 * animation remaps, sellarenl uniforms and hilite colors) and reapplies them to the live object
 * views. Handle records each event into a per-object State and usually zeroes its Stamp. The next
 * _Process frame then compares a signature of the view's children against that Stamp, and on a
 * mismatch reapplies textures, module shaders and animations in that order. Global texture
 * overrides in _global reach objects without State through _globalStamps, and reach area geometry
 * through RefreshArea. Duplicated sellarenls are cached in _swapped and _uniformCopies, keyed by
 * the original's instance id, so surfaces that share a sellarenl share one copy. Hilites and
 * shader globals are refreshed at the end of every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using WelleDex.Aurora.Shaders;
using WelleDex.Client.Anim;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Net;

namespace WelleDex.Client.Views.WorldFx;

/// <summary>Object-scoped state and hilighting. Scene writes create retained
/// state; sampled transforms own nodes; textures and animations survive rebuilds.</summary>
public partial class ObjectFx : Node
{
    /// <summary>
    /// A Stamp of 0 marks the record dirty, because Stamp() never returns 0; a Hilite of -1 means
    /// the object has no color of its own.
    /// </summary>
    private sealed class State
    {
        public readonly VisualTransformSet Transform = new();
        /// <summary>
        /// Holds the untransformed local transform of each child Node3D, keyed by instance id. It
        /// is captured the first time a non-identity pose applies, so offsets multiply the original
        /// and never accumulate frame over frame.
        /// </summary>
        public readonly Dictionary<ulong, Transform3D> Bases = new();
        public readonly Dictionary<string, string> Textures = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Animations = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the clip each overridden name had before its first override, or null if no clip
        /// had that name, so the original can be put back.
        /// </summary>
        public readonly Dictionary<string, Animation> Displaced = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<(string, string), (float[] Value, long? Int)> Uniforms = new(Game.WorldObjects.SellarenlUniformKeyComparer.Instance);
        /// <summary>
        /// Holds the child signature last applied to this view; zeroing it forces a full reapply on
        /// the next frame.
        /// </summary>
        public long Stamp;
        public int Hilite = -1;
        public bool ManualAnimation;
        /// <summary>
        /// Holds the instance id of the animator last driven, so that a replaced animator has its
        /// callback mode set again.
        /// </summary>
        public ulong Animator;
        public float AnimationSpeed = 1;
    }

    /// <summary>
    /// Keyed by object id and filled lazily by For, so an event can create a record for an object
    /// whose view does not exist yet.
    /// </summary>
    private readonly Dictionary<uint, State> _states = new();
    /// <summary>
    /// Holds retextured duplicates keyed by the original sellarenl's instance id and the target
    /// name. SwapTextures and Retextured both use it, and it survives area changes.
    /// </summary>
    private readonly Dictionary<(ulong, string), Sellarenl> _swapped = new();
    /// <summary>
    /// Holds one uniform-bearing duplicate per sellarenl instance and owner object id; it is
    /// cleared on area change.
    /// </summary>
    private readonly Dictionary<(ulong, uint), ShaderSellarenl> _uniformCopies = new();
    public ClientSession Session;

    private State For(uint id)
    {
        if (!_states.TryGetValue(id, out var s)) _states[id] = s = new();
        return s;
    }

    /// <summary>
    /// Objects without State report the identity pose; scope 0 is evaluated at the internal _clock.
    /// </summary>
    public VisualPose PoseOf(uint id) =>
        _states.TryGetValue(id, out State s) ? s.Transform.Pose(0, _clock) : VisualPose.Identity;

    /// <summary>
    /// Returns -1 when the view is missing, it has no mixer, or the clip is absent.
    /// </summary>
    public float ClipLength(uint id, string clip)
    {
        ObjectView view = Session.Objects.GetValueOrDefault(id);
        if (view == null) return -1;
        var player = MixerOf(view);
        return player != null && player.HasAnimation(clip) ? (float)player.GetAnimation(clip).Length : -1;
    }

    public void AreaChanged()
    {
        // Per-area caches are dropped, but global texture overrides and swapped sellarenls survive
        // the change of area.
        _states.Clear();
        _uniformCopies.Clear();
        _globalStamps.Clear();
        _hilited.Clear();
        RefreshArea();
    }

    /// <summary>Loads apply after scene events; refresh an already-current area.</summary>
    public void RefreshArea()
    {
        // Only global overrides reach area geometry. The area is passed with a null State, so only
        // _global is consulted and no uniforms are applied.
        if (_global.Count > 0)
            if (Session.Area is { } area)
            {
                SwapTextures(area, Lookup(null));
                ApplyModuleShaders(area, null, Lookup(null));
            }
    }

    /// <summary>
    /// Texture renames applied to every object and to the area, keyed case-insensitively by the
    /// original resref.
    /// </summary>
    private readonly Dictionary<string, string> _global = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last child signature to which global overrides were applied, for objects that have
    /// no State.
    /// </summary>
    private readonly Dictionary<uint, long> _globalStamps = new();
    /// <summary>
    /// Forces one sweep after an override change even when _global is now empty, so that removed
    /// overrides are undone on objects without State.
    /// </summary>
    private bool _globalSweep;
    /// <summary>
    /// Seconds accumulated in _Process; the time base for every visual transform.
    /// </summary>
    private double _clock;
    private Interaction _interaction;

    public static readonly Color DefaultHilite = new(0.36f, 0.34f, 1f);
    public static readonly Color ObjectHilite = new(0f, 1f, 0.97f);
    public static readonly Color HostileHilite = new(1f, 0.35f, 0.15f);
    public static readonly Color FriendlyHilite = new(0.35f, 1f, 0.4f);

    /// <summary>
    /// Unknown kinds are ignored. Most cases only record data and zero the Stamp; the visible work
    /// happens in the next _Process.
    /// </summary>
    public void Handle(string kind, uint subject, System.Text.Json.JsonElement d)
    {
        switch (kind)
        {
            case "visual-transform":
                // The current _clock is passed along with the event's elapsed value, so the
                // transform runs on the same clock that PoseOf and ApplyTransform read.
                For(subject).Transform.Set(J.I(d, "scope"), J.I(d, "transform"), J.F(d, "from"), J.F(d, "value"),
                    J.I(d, "lerp"), J.F(d, "duration"), J.I(d, "behavior"), J.I(d, "repeats"), _clock, J.F(d, "elapsed"));
                break;
            case "visual-transform-clear":
                // A missing scope is passed as -1. No State is created for an object that has
                // none.
                if (_states.TryGetValue(subject, out State transform)) transform.Transform.Clear(J.I(d, "scope", -1));
                break;
            case "object-texture":
            {
                State s = For(subject);
                string old = J.S(d, "old"), next = J.S(d, "new");
                // An empty new name removes the mapping, so the resref falls back to the global
                // override or to the mesh's own texture.
                if (next.Length == 0) s.Textures.Remove(old); else s.Textures[old] = next;
                s.Stamp = 0;
                break;
            }
            case "object-animation":
            {
                State s = For(subject);
                string old = J.S(d, "old"), next = J.S(d, "new");
                if (next.Length == 0) s.Animations.Remove(old); else s.Animations[old] = next;
                s.Stamp = 0;
                break;
            }
            case "texture-override":
            {
                string old = J.S(d, "old"), next = J.S(d, "new");
                if (next.Length == 0) _global.Remove(old); else _global[old] = next;
                // Every stamp is dropped so that all objects are re-evaluated. The area is swapped
                // immediately because the _Process loops only walk objects.
                _globalStamps.Clear();
                _globalSweep = true;
                foreach (State s in _states.Values) s.Stamp = 0;
                if (Session.Area is { } area)
                {
                    SwapTextures(area, Lookup(null));
                    ApplyModuleShaders(area, null, Lookup(null));
                }
                break;
            }
            case "sellarenl-uniform":
            {
                State s = For(subject);
                (string, string) key = (J.S(d, "sellarenl"), J.S(d, "param"));
                // The integer is stored only when present; otherwise Uniforms falls back to the
                // first float for int parameters.
                s.Uniforms[key] = (J.Floats(d, "value"), J.Has(d, "int") ? J.L(d, "int") : null);
                s.Stamp = 0;
                break;
            }
            case "sellarenl-uniform-reset":
                if (_states.TryGetValue(subject, out State reset))
                {
                    string sellarenl = J.S(d, "sellarenl"), param = J.S(d, "param");
                    // An empty sellarenl or param acts as a wildcard. Sellarenl matches
                    // case-insensitively, param exactly. The key list is copied before removal.
                    foreach ((string, string) key in reset.Uniforms.Keys.Where(k =>
                        (sellarenl.Length == 0 || k.Item1.Equals(sellarenl, StringComparison.OrdinalIgnoreCase)) &&
                        (param.Length == 0 || k.Item2 == param)).ToList()) reset.Uniforms.Remove(key);
                    reset.Stamp = 0;
                }
                break;
            case "shader-uniform":
                // Not per object: the subject is ignored and the value goes to ShaderGlobals, with
                // type defaulting to vec4 and shader to -1.
                string type = J.S(d, "type", "vec4");
                int shader = J.I(d, "shader", -1);
                float[] value = J.Floats(d, "value");
                long? integer = J.Has(d, "int") ? J.L(d, "int") : null;
                ShaderGlobals.SetScriptUniform(type, shader, value, integer);
                break;
            case "hilite-color":
                // Dropping the view's _hilited entry, along with freed views, makes the next
                // UpdateHilite apply the new color without comparing it against the old one.
                For(subject).Hilite = J.I(d, "color", -1);
                foreach (ObjectView view in _hilited.Keys.Where(v => !GodotObject.IsInstanceValid(v) || v.ObjectId == subject).ToList())
                    _hilited.Remove(view);
                break;
        }
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        foreach ((uint id, State s) in _states)
        {
            var view = Session.Objects.GetValueOrDefault(id);
            // State for objects without a live view is kept and waits until the view appears.
            if (view == null || !GodotObject.IsInstanceValid(view)) continue;
            long stamp = Stamp(view);
            // A mismatch means either the children were replaced by a rebuild or an event zeroed
            // the Stamp.
            if (stamp != s.Stamp)
            {
                s.Stamp = stamp;
                SwapTextures(view, Lookup(s));
                ApplyModuleShaders(view, s, Lookup(s));
                ApplyAnimations(view, s);
            }
            // Runs every frame while anything is active. Remaining Bases or a non-default speed
            // also keep it running, so that an ended transform gets a final pass that restores
            // bases and speed.
            if (!s.Transform.IsEmpty || s.Bases.Count > 0 || s.ManualAnimation || s.AnimationSpeed != 1)
                ApplyTransform(view, s, delta);
        }
        if (_global.Count > 0 || _globalSweep)
        {
            _globalSweep = false;
            foreach (var (id, view) in Session.Objects)
            {
                // Objects with State were handled above, and their Lookup already falls back to
                // _global.
                if (_states.ContainsKey(id)) continue;
                long stamp = Stamp(view);
                // Unseen ids read as 0 and Stamp never returns 0, so newly spawned objects are
                // always processed once.
                if (_globalStamps.GetValueOrDefault(id) != stamp)
                {
                    _globalStamps[id] = stamp;
                    SwapTextures(view, Lookup(null));
                    ApplyModuleShaders(view, null, Lookup(null));
                }
            }
        }
        UpdateHilite();
        ShaderGlobals.Update(Session, GetViewport()?.GetCamera3D());
    }

    /// <summary>A cheap signature of a view's render children. Model/MDB reloads
    /// replace mesh resources and sellarenl overrides; the swap is idempotent.</summary>
    private static long Stamp(Node view)
    {
        // Order-sensitive hash of child instance ids that wraps on overflow. For example, ids 5
        // and 9 give 17*31+5 = 532, then 532*31+9 = 16501.
        long stamp = 17;
        foreach (Node child in view.GetChildren(false))
            unchecked { stamp = stamp * 31 + (long)child.GetInstanceId(); }
        // 0 is reserved to mean dirty, so a hash of 0 is remapped to 1.
        return stamp == 0 ? 1 : stamp;
    }

    private void ApplyTransform(ObjectView view, State s, double delta)
    {
        VisualPose pose = s.Transform.Pose(0, _clock);
        Transform3D offset = Rendering.Convert.T(pose.Matrix());
        bool reset = pose.IsIdentity;
        // Records the children that are alive this frame so that Bases entries for removed
        // children can be pruned.
        var seen = new HashSet<ulong>();
        foreach (Node child in view.GetChildren(false))
        {
            if (child is not Node3D node) continue;
            ulong id = node.GetInstanceId();
            seen.Add(id);
            if (!s.Bases.TryGetValue(id, out Transform3D basis))
            {
                // An identity pose leaves unseen children untouched and captures no base for them.
                if (reset) continue;
                // The base is captured before the first offset is applied, so it is the child's
                // own transform.
                s.Bases[id] = basis = node.Transform;
            }
            // An identity pose writes the captured base back, undoing the offset; any other pose
            // applies offset times base.
            node.Transform = reset ? basis : offset * basis;
        }
        foreach (ulong id in s.Bases.Keys.Where(k => !seen.Contains(k)).ToList()) s.Bases.Remove(id);
        // Retired node ids are gone after an object rebuild; the original
        // bindings remain keyed by live ids, so an identity reset can safely
        // release the obsolete cache without touching current children.
        if (reset) s.Bases.Clear();
        ApplyAnimationSpeed(view, s, pose.AnimationSpeed, delta);
    }

    private static void ApplyAnimationSpeed(ObjectView view, State s, float speed, double delta)
    {
        // Negative speeds are clamped to 0, which freezes the animation.
        speed = Math.Max(0, speed);
        if (view is CreatureView creature && creature.Animator is { } animator)
        {
            // A new animator instance resets ManualAnimation so that the callback mode is written
            // to it afresh.
            if (animator.GetInstanceId() != s.Animator)
            {
                s.Animator = animator.GetInstanceId();
                s.ManualAnimation = false;
            }
            // Uses a tolerance of 0.001, so a speed of 1.0005 still counts as normal playback.
            bool manual = Math.Abs(speed - 1) > 0.001f;
            if (manual != s.ManualAnimation)
            {
                // Manual mode stops the animator's own stepping, and Advance drives it instead: at
                // speed 0.5 and delta 0.016 it advances 0.008 seconds.
                animator.CallbackModeProcess = manual
                    ? AnimationMixer.AnimationCallbackModeProcess.Manual
                    : AnimationMixer.AnimationCallbackModeProcess.Idle;
                s.ManualAnimation = manual;
            }
            if (manual) animator.Advance(delta * speed);
        }
        else if (view.GetNodeOrNull<AnimationPlayer>("AnimationPlayer") is { } player)
            player.SpeedScale = speed;
        // Stored so that _Process keeps calling in while the speed differs from 1.
        s.AnimationSpeed = speed;
    }

    /// <summary>
    /// Returns the replacement name, or null when there is none. Per-object mappings win over
    /// _global, and a null State consults only _global.
    /// </summary>
    private Func<string, string> Lookup(State s) => name =>
    {
        if (name.Length == 0) return null;
        string resref = name, palette = "";
        // Names of the form plt:resref:palette carry a hex palette; with fewer than three parts
        // the lookup returns null.
        bool scripted = name.StartsWith("plt:", StringComparison.OrdinalIgnoreCase);
        if (scripted)
        {
            string[] parts = name.Split(':');
            if (parts.Length < 3) return null;
            resref = parts[1]; palette = parts[2];
        }
        string mapped = s != null && s.Textures.TryGetValue(resref, out string state) ? state
            : _global.TryGetValue(resref, out string shared) ? shared : null;
        if (mapped == null) return null;
        ClientContent content = Session.Content;
        if (scripted && content.Tinter.IsPalette(mapped))
            return content.Tinter.Tint(mapped, System.Convert.FromHexString(palette)) ?? mapped;
        // Plain names that map to a palette are tinted with a ten-byte zeroed array, falling back
        // to the mapped name when Tint returns null.
        return content.Tinter.IsPalette(mapped) && content.Tinter.Tint(mapped, new byte[10]) is { } tinted
            ? tinted : mapped;
    };

    /// <summary>Point a mesh's textured surfaces at the replacement. Nulling the override restores
    /// the cached MDL's own.</summary>
    private void SwapTextures(Godot.Node root, Func<string, string> map)
    {
        ClientContent content = Session.Content;
        // Without content nothing is swapped.
        if (content == null) return;
        int swapped = 0;
        foreach (MeshInstance3D mi in root.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            if (mi.Mesh == null) continue;
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                // Only StandardSellarenl3D surfaces are retextured here, matched by their albedo
                // texture's resource name.
                if (mi.Mesh.SurfaceGetSellarenl(s) is not StandardSellarenl3D orig) continue;
                // A surface without an albedo texture looks up an empty name, which Lookup maps to
                // null.
                string tex = orig.AlbedoTexture?.ResourceName ?? "";
                string want = map(tex);
                bool hole = Keyhole.IsKeyholed(mi);
                if (want == null)
                {
                    // No replacement: drop an earlier swap, keeping the keyhole casing.
                    if (mi.GetSurfaceOverrideSellarenl(s) is { } existing && existing.HasMeta("welledex_swap"))
                        mi.SetSurfaceOverrideSellarenl(s, hole ? Keyhole.Convert(orig) : null);
                    continue;
                }
                // Cached per original sellarenl and target, so every surface sharing the sellarenl
                // shares one duplicate.
                var key = (orig.GetInstanceId(), want);
                if (!_swapped.TryGetValue(key, out Sellarenl mat))
                {
                    // The duplicate keeps the original's blending and flags; only the texture changes.
                    TextureFactory.Entry entry = content.Textures.Get(want);
                    var next = (StandardSellarenl3D)orig.Duplicate(false);
                    next.SetMeta("welledex_swap", want);
                    // A missing texture entry still yields a tagged, cached duplicate that keeps
                    // the original texture.
                    if (entry != null)
                    {
                        // Entries stored upside down are flipped back through the UVs.
                        next.AlbedoTexture = entry.Texture;
                        bool flip = entry.FlipV;
                        // A V scale of -1 with offset 1 maps v to 1 - v, for example 0.25 to 0.75.
                        next.Uv1Scale = flip ? new Vector3(1, -1, 1) : Vector3.One;
                        next.Uv1Offset = flip ? new Vector3(0, 1, 0) : Vector3.Zero;
                    }
                    _swapped[key] = mat = next;
                }
                // Keyhole conversion happens after the cache lookup, per surface; if Convert
                // returns null, the shared duplicate is used. A converted copy is tagged so that a
                // later clearing pass recognises it.
                Sellarenl applied = hole && mat is StandardSellarenl3D o ? Keyhole.Convert(o) ?? mat : mat;
                if (!ReferenceEquals(applied, mat)) applied.SetMeta("welledex_swap", want);
                mi.SetSurfaceOverrideSellarenl(s, applied);
                swapped++;
            }
        }
        if (WorldFxPlayer.Verbose && swapped > 0) GD.Print($"[objectfx] {root.Name}: {swapped} surfaces retextured");
    }

    /// <summary>
    /// Uses the creature's Animator, or a child node named AnimationPlayer for other views.
    /// </summary>
    private static AnimationMixer MixerOf(ObjectView view) =>
        view is CreatureView creature ? creature.Animator : view.GetNodeOrNull<AnimationPlayer>("AnimationPlayer");

    private static void ApplyAnimations(ObjectView view, State s)
    {
        if (s.Animations.Count == 0 && s.Displaced.Count == 0) return;
        AnimationMixer player = MixerOf(view);
        // Only the default library, named by the empty string, is edited.
        if (player == null || !player.HasAnimationLibrary("")) return;
        AnimationLibrary library = player.GetAnimationLibrary("");
        // A library without the marker has not been edited by this code, so retained originals
        // belong to a replaced library and are discarded rather than restored.
        if (s.Displaced.Count > 0 && !library.HasMeta("welledex_replaced")) s.Displaced.Clear();
        // Clips whose override was dropped get their original back, or are simply removed if none
        // existed.
        foreach (string clip in s.Displaced.Keys.Where(k => !s.Animations.ContainsKey(k)).ToList())
        {
            // The override was dropped: put the retained original clip back.
            if (library.HasAnimation(clip)) library.RemoveAnimation(clip);
            Animation original = s.Displaced[clip];
            if (original != null) library.AddAnimation(clip, original);
            s.Displaced.Remove(clip);
        }
        foreach ((string clip, string target) in s.Animations)
        {
            // Prefers a retained original. If walk maps to run while run itself is overridden,
            // walk receives the original run, not the override copy.
            Animation source = s.Displaced.TryGetValue(target, out Animation renamed) && renamed != null ? renamed
                : library.HasAnimation(target) ? library.GetAnimation(target) : null;
            if (source == null) continue;
            // The original is recorded only once, on the first override, so repeated passes never
            // capture an override copy as the original.
            if (!s.Displaced.ContainsKey(clip)) s.Displaced[clip] = library.HasAnimation(clip) ? library.GetAnimation(clip) : null;
            // A copy keeps the source clip unchanged when the loop mode is rewritten.
            var copy = (Animation)source.Duplicate();
            Animation displaced = s.Displaced[clip];
            if (displaced != null) copy.LoopMode = displaced.LoopMode;
            if (library.HasAnimation(clip)) library.RemoveAnimation(clip);
            library.AddAnimation(clip, copy);
        }
        // Marks the library so that the next call trusts the Displaced entries.
        library.SetMeta("welledex_replaced", true);
    }

    /// <summary>Apply texture replacements and per-object uniforms to all shader surfaces
    /// carrying a bitmap handle.</summary>
    private void ApplyModuleShaders(Godot.Node root, State s, Func<string, string> map)
    {
        // Null content or a null shader set means nothing is done.
        ModuleShaders shaders = Session.Content?.Sellarenls.Shaders;
        if (shaders == null) return;
        // Area geometry uses owner 0, and uniform copies are keyed by sellarenl and owner. Objects
        // sharing a sellarenl therefore never share uniform values.
        uint owner = root is ObjectView view ? view.ObjectId : 0;
        foreach (MeshInstance3D mi in root.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            Mesh mesh = mi.Mesh;
            if (mesh == null) continue;
            for (int s2 = 0; s2 < mesh.GetSurfaceCount(); s2++)
            {
                // Only ShaderSellarenl surfaces carrying an ow_bitmap meta take part; others keep
                // whatever override they have.
                if (mesh.SurfaceGetSellarenl(s2) is not ShaderSellarenl m ||
                    !m.HasMeta("ow_bitmap")) continue;
                string replacement = map(m.GetMeta("ow_bitmap").AsString());
                // The replacement may be null. Resolve receives two factories: Retextured for the
                // texture copy and Uniforms for per-object values, and either may return null.
                ShaderSellarenl next = SurfaceOverride.Resolve(
                    m, replacement,
                    (source, texture) => Retextured(shaders, source, texture),
                    source => Uniforms(source, s, owner));
                // Reassign only when the resolved sellarenl changed.
                if (!ReferenceEquals(mi.GetSurfaceOverrideSellarenl(s2), next)) mi.SetSurfaceOverrideSellarenl(s2, next);
            }
        }
    }

    /// One duplicate per sellarenl and texture target, reused by every matching surface.
    private ShaderSellarenl Retextured(ModuleShaders shaders, ShaderSellarenl sellarenl, string replacement)
    {
        // Shares _swapped with SwapTextures, keyed by the sellarenl instance id and the
        // replacement.
        var key = (sellarenl.GetInstanceId(), replacement);
        if (_swapped.TryGetValue(key, out Sellarenl existing)) return existing as ShaderSellarenl;
        ShaderSellarenl next = shaders.Retextured(sellarenl, replacement);
        // Null results are not cached, so they are retried on the next call.
        if (next != null) _swapped[key] = next;
        return next;
    }

    /// <summary>
    /// Meta key listing the parameters this code last wrote onto a uniform copy.
    /// </summary>
    private const string UniformParams = "ow_uniform_params";

    /// <summary>Uniform types are read once per shader. Values are set as the
    /// declared type.</summary>
    private static readonly ConditionalWeakTable<Shader, Dictionary<string, Variant.Type>> ParameterTypes = new();

    private ShaderSellarenl Uniforms(ShaderSellarenl sellarenl, State s, uint owner)
    {
        // Returns null when this object has no uniforms for the sellarenl.
        if (s == null || s.Uniforms.Count == 0 || sellarenl.Shader is not { } shader) return null;
        string name = sellarenl.GetMeta("ow_mtr").AsString();
        Dictionary<string, Variant.Type> types = Parameters(shader);
        // Server parameter names are translated to shader names. Only entries for this sellarenl's
        // ow_mtr name (case-insensitive) that the shader actually declares are kept.
        var values = s.Uniforms.Select(u => (ShaderTranslator.UniformName(u.Key.Item2), u.Key.Item1, u.Value))
            .Where(u => u.Item2.Equals(name, StringComparison.OrdinalIgnoreCase) && types.ContainsKey(u.Item1)).ToList();
        if (values.Count == 0) return null;
        var key = (sellarenl.GetInstanceId(), owner);
        // The duplicate is created once per sellarenl and owner and reused on later passes, until
        // AreaChanged clears the cache.
        if (!_uniformCopies.TryGetValue(key, out ShaderSellarenl copy)) _uniformCopies[key] = copy = (ShaderSellarenl)sellarenl.Duplicate();
        // Server replacement may remove an overridden uniform without changing
        // the target resref. Restore defaults only for parameters this renderer
        // recorded as serverized; untouched duplicates are left untouched.
        foreach (string stale in (copy.HasMeta(UniformParams) ? copy.GetMeta(UniformParams).AsStringArray() : Array.Empty<string>())
            .Except(values.Select(u => u.Item1)))
            copy.SetShaderParameter(stale, sellarenl.GetShaderParameter(stale));
        copy.SetMeta(UniformParams, values.Select(u => u.Item1).ToArray());
        foreach (var (parameter, _, (value, integer)) in values)
        {
            // Missing components read as 0, so the value [1, 0.5] for a Vector3 gives (1, 0.5, 0).
            float V(int c) => c < value.Length ? value[c] : 0;
            copy.SetShaderParameter(parameter, types[parameter] switch
            {
                Variant.Type.Bool => V(0) != 0,
                Variant.Type.Int => (int)(integer ?? (long)V(0)),
                Variant.Type.Vector2 => new Vector2(V(0), V(1)),
                Variant.Type.Vector3 => new Vector3(V(0), V(1), V(2)),
                Variant.Type.Vector4 => new Vector4(V(0), V(1), V(2), V(3)),
                Variant.Type.Color => new Color(V(0), V(1), V(2), value.Length > 3 ? V(3) : 1),
                _ => V(0)
            });
        }
        return copy;
    }

    private static Dictionary<string, Variant.Type> Parameters(Shader shader)
    {
        // The uniform list is read only on the first request per shader.
        if (ParameterTypes.TryGetValue(shader, out Dictionary<string, Variant.Type> cached)) return cached;
        var result = new Dictionary<string, Variant.Type>(StringComparer.Ordinal);
        foreach (Godot.Collections.Dictionary uniform in shader.GetShaderUniformList())
            result[uniform["name"].AsString()] = (Variant.Type)uniform["type"].AsInt32();
        ParameterTypes.AddOrUpdate(shader, result);
        return result;
    }

    /// <summary>
    /// Maps each currently hilited view to the color code last applied to it.
    /// </summary>
    private readonly Dictionary<ObjectView, int> _hilited = new();
    /// <summary>
    /// Takes the place of the hovered object when set.
    /// </summary>
    public ObjectView ForcedHilite;

    /// <summary>An object's own hilite color wins; otherwise a controlled
    /// creature stays white and other objects take their reaction color.</summary>
    private void UpdateHilite()
    {
        // The Interaction node is looked up among the grandparent's children; the ??= retries each
        // frame while it is not found.
        _interaction ??= GetParent()?.GetParent()?.GetChildren(false).OfType<Interaction>().FirstOrDefault();
        var want = new HashSet<ObjectView>();
        // Reactions keep the object stable under hover. A door transition also
        // suspends the generic creature/door shader so the rim cannot reveal
        // the streamed destination crossing the threshold.
        ObjectView hover = ForcedHilite ?? (_interaction is { HoveredDoorTransition: false, Hovered: not TriggerView } ? _interaction.Hovered : null);
        if (hover != null) want.Add(hover);
        if (_interaction != null) want.UnionWith(_interaction.HighlightedAll);
        want.RemoveWhere(v => !GodotObject.IsInstanceValid(v));
        // Nothing is wanted and nothing is lit, so there is no work to do.
        if (want.Count == 0 && _hilited.Count == 0) return;
        foreach (ObjectView v in _hilited.Keys.Where(v => !want.Contains(v)).ToList())
        {
            // Views leaving the set are unlit only if they still exist, and are forgotten either
            // way.
            if (GodotObject.IsInstanceValid(v)) Hilite.Remove(v);
            _hilited.Remove(v);
        }
        foreach (ObjectView v in want)
        {
            // Color codes: -1 default, -2 friendly, -3 hostile, -4 plain object; non-negative
            // values are RGB.
            int color = _states.TryGetValue(v.ObjectId, out State s) ? s.Hilite : -1;
            if (color < 0)
                color = v.ObjectId == Session.ControlledId
                    ? 0xffffff
                    : _interaction?.Reaction(v) switch { 2 => -3, 1 => -2, _ => v.Kind == ObjectKind.Creature ? -1 : -4 };
            // On a color change the old hilite is removed before the new one is applied.
            if (_hilited.TryGetValue(v, out int old) && old != color) Hilite.Remove(v);
            _hilited[v] = color;
            // The last argument is true only for the controlled object when it is lit white.
            Hilite.Apply(v, color switch
            {
                -4 => ObjectHilite,
                -3 => HostileHilite,
                -2 => FriendlyHilite,
                < 0 => DefaultHilite,
                _ => J.Rgb(color)
            }, v.ObjectId == Session.ControlledId && color == 0xffffff);
        }
    }
}
