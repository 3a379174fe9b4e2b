/*
 * Builds and drives the visual for a placeable, door or ground item from its spawn message. Create
 * resolves a model through the 2DA tables for the object's kind. It then builds either a skinned
 * rig with an AnimationPlayer, for anything with clips, or a plain static mesh, and adds a light
 * for placeables. Network updates go through ApplyUpdate: when the open, dead or activated bits
 * change, SetState turns the flags into a state clip and a transition clip, and PlayState plays
 * the transition with the state queued after it. Doors also keep per-part rest poses and
 * transparent overlay meshes, which UpdateDoorCamera fades and PickDoor ray-tests in local space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Content;
using WelleDex.Net;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Views;

/// A placeable, door or ground item: the model's rest pose plus any of its animations,
/// switched by the object's network flags (open, dead, on).
public partial class StaticObjectView : ObjectView
{
    /// <summary>
    /// Light tuning read only inside AddLight, so a change affects lights made afterwards. The
    /// Static set is used when bit 0 of the spawn flags is set.
    /// </summary>
    public static float PlaceableLightRange = 24f;
    public static float PlaceableLightAttenuation = 2f;
    public static float PlaceableLightEnergy = 2.8f;
    public static float StaticLightRange = 24f;
    public static float StaticLightAttenuation = 1.5f;
    public static float StaticLightEnergy = 0.44f;
    private AnimationPlayer _player;
    /// <summary>
    /// Clip that currently ends playback. It is empty until the first state is set. PlayState
    /// compares against it to skip replays, and SetState reads it to choose closing and off
    /// transitions.
    /// </summary>
    private string _state = "";

    // Door picking: the door model, its transition overlays by part index, and each part's rest pose.
    private ModelData _doorModel;
    private readonly Dictionary<int, MeshInstance3D> _doorTransitions = new();
    private Transform3D[] _doorRest = [];
    private Skeleton3D _doorSkeleton;
    private bool _doorHovered;
    /// <summary>
    /// Half-width, in door-local Y units, of the band around the door plane in which the actor
    /// counts as standing in the doorway.
    /// </summary>
    const float DoorPlaneBand = 0.15f;
    /// <summary>
    /// Only a change in one of these bits restarts animation in ApplyUpdate.
    /// </summary>
    private const uint SwitchMask = (uint)(ObjectFlags.Open | ObjectFlags.Dead | ObjectFlags.Activated);
    /// <summary>
    /// Overlays need Open and the 1024 bit both set; either one alone does not count.
    /// </summary>
    private const uint DoorTransitionFlags = (uint)ObjectFlags.Open | 1024;
    public bool CameraFaded { get; private set; }

    public static StaticObjectView Create(SpawnMessage spawn, ClientContent content)
    {
        // A door with Type 0 falls back to the genericdoors table. Items get an empty name because
        // they are built from parts instead.
        var modelName = spawn.Kind switch
        {
            ObjectKind.Placeable => content.Resources.TwoDA("placeables").Get(spawn.Appearance.Type, "ModelName"),
            ObjectKind.Door => spawn.Appearance.Type > 0
                ? content.Resources.TwoDA("doortypes").Get(spawn.Appearance.Type, "Model")
                : content.Resources.TwoDA("genericdoors").Get(spawn.Appearance.GenericDoorType, "ModelName"),
            _ => "",
        };
        var model = spawn.Kind == ObjectKind.Item
            ? PartBasedBuilder.GroundItem(GroundVisual(spawn), content) : content.Models.Get(modelName);
        // No warning is given for an empty name, so an unresolved item or unknown kind is dropped
        // without a message.
        if (model == null)
        {
            if (!string.IsNullOrEmpty(modelName))
                content.WarnOnce($"{spawn.Kind} model {modelName} not found; object not drawn");
            return null;
        }
        var view = new StaticObjectView();
        view.Init(spawn);
        // Runs before BuildSkinned because the part filter below calls IsTransitionPart, which
        // reads _doorModel. Without it, no part would be excluded from the skeleton.
        if (spawn.Kind == ObjectKind.Door) view.InitDoor(model, content);
        var animations = spawn.Kind == ObjectKind.Item ? [] : content.Models.AllAnimations(model).ToList();
        // A model is animated if any clip is longer than 0.05 s or is named opened1, open or on.
        // For example, a chest whose only clip is a zero-length "open" still gets a skeleton.
        if (animations.Any(a => a.Item2.Length > 0.05f
            || a.Item1 is "opened1" or "open" or "on"))
        {
            // Anything openable or switchable becomes an animated skeleton; door transition
            // parts stay out of it and are drawn as overlays instead.
            var root = ModelBuilder.BuildSkinned(model, content.Sellarenls,
                p => content.Sellarenls.Get(p.Mesh, SellarenlKind.World),
                animations.Select(a => a.Item2).ToList(), false, true, false,
                part => !view.IsTransitionPart(part));
            view.AddChild(root);
            // Only doors keep the skeleton, which PickDoor uses for bone poses.
            view._doorSkeleton = spawn.Kind == ObjectKind.Door ? root : null;
            // This second, static build is kept only when it carries lights.
            var built = ModelBuilder.BuildStatic(model, content.Sellarenls, SellarenlKind.World, true, false, false, false, false);
            if (built.Lights.Count > 0)
                view.AddChild(built.Root);
            var library = new AnimationLibrary();
            foreach (var (name, animation, _) in animations)
                library.AddAnimation(name, ModelBuilder.BuildAnimation(animation, root, "Skeleton3D"));
            view.AddChild(view._player = new AnimationPlayer { Name = "AnimationPlayer" });
            view._player.AddAnimationLibrary("", library);
            // No transition here, so a freshly spawned object appears already in its state.
            view.SetState(spawn.Flags, false);
        }
        else
        {
            var built = ModelBuilder.BuildStatic(model, content.Sellarenls, SellarenlKind.World, true, true, true, false, true);
            view.AddChild(built.Root);
            if (spawn.Kind == ObjectKind.Placeable)
                AreaView.AddCameraCollision(built.Root, model, built.Faces);
        }
        if (spawn.Kind == ObjectKind.Placeable) AddLight(view, spawn.Appearance.Type, ((int)spawn.Flags & 1) != 0, content);
        if (spawn.Kind == ObjectKind.Placeable) Keyhole.Apply(view);
        return view;
    }

    static void AddLight(StaticObjectView view, int appearance, bool isStatic, ClientContent content)
    {
        var placeables = content.Resources.TwoDA("placeables");
        // A blank LightColor cell means the placeable has no light.
        if (placeables.IsEmpty(appearance, "LightColor")) return;
        var colorByte = placeables.GetInt(appearance, "LightColor");
        var lightColor = content.Resources.TwoDA("lightcolor");
        var color = new Color(
            lightColor.GetFloat(colorByte, "RED"), lightColor.GetFloat(colorByte, "GREEN"),
            lightColor.GetFloat(colorByte, "BLUE"));
        // Near-black colors, with channels summing below 0.01, also get no light.
        if (color.R + color.G + color.B < 0.01f) return;
        view.AddChild(new OmniLight3D
        {
            Name = "PlaceableLight",
            LightColor = color,
            LightEnergy = isStatic ? StaticLightEnergy : PlaceableLightEnergy,
            OmniRange = isStatic ? StaticLightRange : PlaceableLightRange,
            OmniAttenuation = isStatic ? StaticLightAttenuation : PlaceableLightAttenuation,
            ShadowEnabled = false,
            Position = new Vector3(placeables.GetFloat(appearance, "LightOffsetX"),
                placeables.GetFloat(appearance, "LightOffsetY"), placeables.GetFloat(appearance, "LightOffsetZ")),
        });
    }

    // A ground item's mesh is authored a quarter turn off its facing.
    protected override float FacingToModel(float facing)
        => Kind == ObjectKind.Item ? facing - MathF.PI / 2 : facing;

    public override void ApplyUpdate(UpdateMessage u)
    {
        // Captured before the base update overwrites Flags, so the change in switch bits can be
        // detected.
        var previous = Flags;
        base.ApplyUpdate(u);
        // Runs on every update because overlay visibility depends on the current Flags.
        UpdateDoorTransition();
        if (_player != null && ((uint)previous & SwitchMask) != ((uint)Flags & SwitchMask))
            SetState(Flags, true);
    }

    // A played animation names the state to end in; its transition clip leads into it.
    public override void PlayAnimation(PlayAnimationMessage m)
    {
        if (_player == null) return;
        var isDoor = Kind == ObjectKind.Door;
        var a = m.Animation;
        var transition = "";
        if (a == "open")
        {
            // The message's "open" is mapped to whichever of the clip names this model actually
            // has.
            a = Has("open") ? "open" : "opened1";
            transition = Has("close2open") ? "close2open" : "opening1";
        }
        else if (a == "opened1") transition = "opening1";
        else if (a == "opened2") transition = "opening2";
        else if (a == "close")
        {
            // Doors always end in "closed". They play closing2 only when the current state is
            // opened2.
            a = isDoor ? "closed" : Has("close") ? "close" : "closed";
            transition = isDoor ? _state == "opened2" ? "closing2" : "closing1"
                : Has("open2close") ? "open2close" : "closing1";
        }
        else if (a == "on") transition = "off2on";
        else if (a == "off") transition = "on2off";
        else if (a == "die") { a = "dead"; transition = "die"; }
        // Gives up when neither clip exists. A missing state alone is resolved by PlayState's
        // fallback.
        if (!Has(a) && !Has(transition)) return;
        PlayState(a, transition, true, m.Speed);
    }

    private bool Has(string clip) => _player.HasAnimation(clip);

    private void SetState(ObjectFlags flags, bool animate)
    {
        var isDoor = Kind == ObjectKind.Door;
        string state;
        var transition = "";
        // Priority runs Dead, then Open, then Activated.
        if ((flags & ObjectFlags.Dead) != 0) { state = "dead"; transition = "die"; }
        else if ((flags & ObjectFlags.Open) != 0)
        {
            state = isDoor ? (flags & ObjectFlags.OpenSide2) != 0 ? "opened2" : "opened1"
                : Has("open") ? "open" : "opened1";
            transition = isDoor ? state == "opened2" ? "opening2" : "opening1"
                : Has("close2open") ? "close2open" : "opening1";
        }
        else if ((flags & ObjectFlags.Activated) != 0) { state = "on"; transition = "off2on"; }
        else if (_state is "on" or "off") { state = "off"; transition = "on2off"; }
        else
        {
            // A non-door already resting in "close" stays there. Otherwise the order of preference
            // is default, then close, then closed.
            state = isDoor ? "closed"
                : _state == "close" ? "close"
                : Has("default") ? "default" : Has("close") ? "close" : "closed";
            // A closing transition plays only when leaving an open state; any other change goes
            // straight to the state.
            transition = _state is "open" or "opened1" or "opened2"
                ? isDoor ? _state == "opened2" ? "closing2" : "closing1"
                    : Has("open2close") ? "open2close" : "closing1" : "";
        }
        PlayState(state, transition, animate);
    }

    private void PlayState(string state, string transition, bool animate, float speed = 1)
    {
        // A missing state falls back to default, or else to empty. Empty records no state and
        // leaves the player running whatever it had.
        if (!Has(state)) state = Has("default") ? "default" : "";
        // Skipping a repeat keeps repeated updates from restarting a looping clip.
        if (state == _state) return;
        _state = state;
        if (state.Length == 0) return;
        _player.ClearQueue();
        // A zero or negative speed becomes 1.
        _player.SpeedScale = speed > 0 ? speed : 1;
        var clip = _player.GetAnimation(state);
        // Clips longer than 0.1 s loop; shorter ones play once.
        clip.LoopMode = clip.Length > 0.1f ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
        // The transition plays first and the state is queued behind it. Without animate, or
        // without that transition clip, the state plays at once.
        if (animate && transition.Length > 0 && Has(transition))
        {
            _player.Play(transition);
            _player.Queue(state);
        }
        else _player.Play(state);
    }

    /// <summary>
    /// Uses the first equipment visual, otherwise a new visual built from the appearance type.
    /// </summary>
    static ItemVisual GroundVisual(SpawnMessage spawn)
        => spawn.Appearance.Equipment.FirstOrDefault() ?? new ItemVisual { BaseItem = spawn.Appearance.Type };

    public void UpdateDoorCamera(Vector3 eye, Vector3 actor)
    {
        // In door-local space the sign of Y tells which side of the door plane a point lies on.
        var probe = GlobalTransform.AffineInverse();
        var eyeY = (probe * eye).Y;
        var actorY = (probe * actor).Y;
        // For example, eyeY 2 and actorY -1 multiply to -2, so the door fades; actorY 0.1 is
        // inside the 0.15 band, so it fades even when on the same side.
        var faded = eyeY * actorY < 0 || MathF.Abs(actorY) < DoorPlaneBand;
        // Acts only on a change, so calling it every frame is cheap.
        if (faded == CameraFaded) return;
        CameraFaded = faded;
        SetCameraAlpha(faded ? 0.25f : 1);
        // Fading also clears hover, which hides the overlays.
        if (faded)
            SetDoorHovered(false);
    }

    public void SetDoorHovered(bool hovered)
    {
        _doorHovered = hovered;
        UpdateDoorTransition();
    }

    private bool DoorTransitionActive
        => ((uint)Flags & DoorTransitionFlags) == DoorTransitionFlags;

    /// <summary>
    /// A transition part has a "trans" track for its name with some alpha above 0, and a mesh alpha
    /// of at most 0.01: hidden at rest, shown by that clip. This is false when there is no door
    /// model.
    /// </summary>
    private bool IsTransitionPart(ModelPart part)
        => _doorModel?.Animations.GetValueOrDefault("trans")?.Tracks
            .GetValueOrDefault(part.Name) is { Alphas.Length: > 0 } track
        && track.Alphas.Any(a => a > 0)
        && part.Mesh is { Alpha: <= 0.01f };

    private void InitDoor(ModelData model, ClientContent content)
    {
        _doorModel = model;
        // Indexed like model.Parts, which matches the overlay keys and the bone indices used in
        // PickDoor.
        _doorRest = model.RestGlobals().Select(Convert.T).ToArray();
        for (var i = 0; i < model.Parts.Count; i++)
        {
            var part = model.Parts[i];
            if (!IsTransitionPart(part)) continue;
            var mesh = part.Mesh;
            if (mesh == null) continue;
            var state = mesh.Clone();
            // The overlay takes the first alpha key of the part's trans track.
            state.Alpha = model.Animations["trans"].Tracks[part.Name].Alphas[0];
            var sellarenl = (StandardSellarenl3D)content.Sellarenls.Get(
                state, SellarenlKind.World).Duplicate();
            // Uses self-illumination as the color unless it is zero, then diffuse.
            var color = state.SelfIllumination == System.Numerics.Vector3.Zero ? state.Diffuse : state.SelfIllumination;
            sellarenl.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded;
            sellarenl.EmissionEnabled = false;
            sellarenl.AlbedoColor = new Color(color.X, color.Y, color.Z, state.Alpha);
            sellarenl.Transparency = BaseSellarenl3D.TransparencyEnum.Alpha;
            sellarenl.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
            var overlay = new MeshInstance3D
            {
                Name = "fx_door_transition_" + i,
                Mesh = ModelBuilder.MeshOf(state, sellarenl),
                Transform = _doorRest[i],
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(overlay);
            _doorTransitions.Add(i, overlay);
        }
        // Overlays start hidden because _doorHovered is false.
        UpdateDoorTransition();
    }

    private void UpdateDoorTransition()
    {
        foreach (var overlay in _doorTransitions.Values)
            overlay.Visible = DoorTransitionActive && _doorHovered && !CameraFaded;
    }

    /// Nearest door mesh hit by a ray in world space, as the distance along it, or null.
    public float? PickDoor(Vector3 from, Vector3 direction, bool includeTransition = true)
        => PickDoor(from, direction, out _, includeTransition);

    /// <paramref name="transition"/> reports whether the nearest hit was a door transition overlay.
    public float? PickDoor(Vector3 from, Vector3 direction, out bool transition, bool includeTransition = true)
    {
        transition = false;
        // Non-doors, and doors while faded, never report a hit.
        if (_doorModel == null || CameraFaded) return null;
        var nearest = float.PositiveInfinity;
        // The ray goes into object space once and then into each part's space. Affine maps keep
        // the ray parameter, so the result is in multiples of direction's length in world space.
        var inverse = GlobalTransform.AffineInverse();
        var origin = inverse * from;
        var dir = inverse.Basis * direction;
        // A door that is neither open nor dead tests its invisible parts at their rest pose.
        var useRest = ((uint)Flags & ((uint)ObjectFlags.Open
            | (uint)ObjectFlags.Dead)) == 0;
        for (var partIndex = 0; partIndex < _doorModel.Parts.Count; partIndex++)
        {
            var mesh = _doorModel.Parts[partIndex].Mesh;
            if (mesh == null || !mesh.Render || mesh.IsWalkmesh) continue;
            Transform3D global;
            MeshInstance3D overlay = _doorTransitions.GetValueOrDefault(partIndex);
            // At rest, an invisible part, even a transition part, is hit at its rest pose and
            // counts as a non-transition hit.
            if (useRest && mesh.Alpha <= 0.01f)
            {
                global = _doorRest[partIndex];
                overlay = null;
            }
            else if (overlay != null)
            {
                // Overlays are hit only when the caller allows them and the transition flags are
                // active.
                if (!includeTransition || !DoorTransitionActive) continue;
                global = overlay.Transform;
            }
            else
            {
                if (mesh.Alpha <= 0.01f || !ModelBuilder.Drawable(mesh)) continue;
                // Uses the part index as the bone index, with the rest pose when there is no
                // skeleton.
                global = _doorSkeleton?.GetBoneGlobalPose(partIndex)
                    ?? _doorRest[partIndex];
            }
            var local = global.AffineInverse();
            var o = local * origin;
            var d = local.Basis * dir;
            // Möller–Trumbore test: a and b are barycentric coordinates and t is the ray
            // parameter. Leftover indices that do not make a full triangle are skipped.
            for (var i = 0; i + 2 < mesh.Indices.Length; i += 3)
            {
                var p0 = Convert.V(mesh.Vertices[mesh.Indices[i]]);
                var e1 = Convert.V(mesh.Vertices[mesh.Indices[i + 1]]) - p0;
                var e2 = Convert.V(mesh.Vertices[mesh.Indices[i + 2]]) - p0;
                var p = d.Cross(e2);
                var det = e1.Dot(p);
                // A near-zero determinant means the ray is parallel to the triangle's plane.
                if (Math.Abs(det) < 1e-7f) continue;
                var u = o - p0;
                var a = u.Dot(p) / det;
                if (a < 0 || a > 1) continue;
                var q = u.Cross(e1);
                var b = d.Dot(q) / det;
                if (b < 0 || a + b > 1) continue;
                var t = e2.Dot(q) / det;
                // Hits behind the origin are rejected, and transition records whether the nearest
                // hit came from an overlay.
                if (t >= 0 && t < nearest)
                {
                    nearest = t;
                    transition = overlay != null;
                }
            }
        }
        // With no hit, nearest stays infinite and the result is null.
        return float.IsFinite(nearest) ? nearest : null;
    }
}
