/*
 * Shows a looping 3D marker where the object this client controls was ordered to move or attack,
 * driven by "command-reticle" notify messages from the session. OnNotify parses the JSON payload
 * and picks a model by order kind and target size. Model builds that model on first use and caches
 * it. OnNotify then places the marker and restarts its "default" animation. Each frame, _Process
 * hides the marker when it goes stale and otherwise keeps an attack marker on its target. Session
 * must be set before the node enters the tree, because _Ready subscribes and _ExitTree
 * unsubscribes through it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.Gameplay;
public partial class CommandReticle : Node3D
{
    /// <summary>
    /// Built markers keyed by model name, each built once and reused. Clear hides the current one
    /// before another is shown, so only _shown is visible.
    /// </summary>
    private readonly Dictionary<string, (Node3D Node, AnimationPlayer Player)> _models = new();
    public ClientSession? Session;
    private Node3D? _shown;
    private uint _target;
    private uint _owner;
    /// <summary>
    /// Stands for "no target". A move marker keeps this value, so _Process leaves its position
    /// fixed.
    /// </summary>
    private const uint GameObjectInvalid = 0x7f000000;
    public bool IsShowing => _shown?.Visible ?? false;
    public override void _Ready()
    {
        Session!.NotifyReceived += OnNotify;
        Session.AreaLoading += OnAreaLoading;
        Session.AreaLoaded += Clear;
    }
    public override void _ExitTree()
    {
        Session!.NotifyReceived -= OnNotify;
        Session.AreaLoading -= OnAreaLoading;
        Session.AreaLoaded -= Clear;
    }
    private void OnAreaLoading(LoadAreaMessage a) => Clear();
    private void Clear()
    {
        if (_shown is not null) _shown.Visible = false;
        _shown = null;
        _target = GameObjectInvalid;
    }
    private void OnNotify(NotifyMessage message)
    {
        // Clear runs before the payload is read, so an earlier marker is hidden even when the new
        // kind is neither move nor attack.
        if (message.Kind != "command-reticle" || message.Subject != Session!.ControlledId) return;
        Clear();
        using var document = JsonDocument.Parse(message.Json);
        var payload = document.RootElement;
        var kind = payload.GetProperty("kind").GetString();
        if (kind is not ("move" or "attack")) return;
        _owner = message.Subject;
        _target = kind == "attack" ? payload.GetProperty("target").GetUInt32() : GameObjectInvalid;
        var attackTarget = Session.Objects.GetValueOrDefault(_target) as CreatureView;
        // Falls back to "m" when the target is unknown or is not a CreatureView. For example, size
        // letter "L" selects "gui_hostilel".
        var size = attackTarget?.SizeLetter.ToLowerInvariant() ?? "m";
        var model = Model(kind == "attack" ? $"gui_hostile{size}" : "gui_walkto");
        if (model is null) return;
        Position = new Vector3(payload.GetProperty("x").GetSingle(), payload.GetProperty("y").GetSingle(), payload.GetProperty("z").GetSingle());
        _shown = model.Value.Node;
        _shown.Visible = true;
        // Stop, Play and Advance(0) restart a reused marker from its first frame and apply that
        // pose at once.
        model.Value.Player.Stop();
        model.Value.Player.Play("default");
        model.Value.Player.Advance(0);
    }
    private (Node3D Node, AnimationPlayer Player)? Model(string name)
    {
        if (_models.TryGetValue(name, out var cached)) return cached;
        var content = Session!.Content;
        var data = content?.Models.Get(name);
        // A null result is not cached, so a later notice retries the lookup after content becomes
        // available.
        if (content is null || data is null || !data.Animations.TryGetValue("default", out var animation)) return null;
        var root = new Node3D { Name = name, Visible = false };
        // Duplicate the shared sellarenl before making it unshaded, so other users of it keep their
        // shading.
        var skeleton = ModelBuilder.BuildSkinned(data, content.Sellarenls, part => { var sellarenl = (StandardSellarenl3D)content.Sellarenls.Get(part.Mesh, SellarenlKind.World, null, false).Duplicate(false); sellarenl.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded; sellarenl.DisableReceiveShadows = true; return sellarenl; });
        root.AddChild(skeleton);
        // Marker meshes also cast no shadows.
        foreach (var mesh in skeleton.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>()) mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        var skeletonAnimation = ModelBuilder.BuildAnimation(animation, skeleton);
        skeletonAnimation.LoopMode = Animation.LoopModeEnum.Linear;
        var library = new AnimationLibrary(); library.AddAnimation("default", skeletonAnimation);
        var player = new AnimationPlayer(); root.AddChild(player); player.AddAnimationLibrary("", library);
        AddChild(root);
        _models[name] = (root, player);
        return (root, player);
    }
    public override void _Process(double delta)
    {
        if (_shown is null) return;
        // Hides the marker once control moves to another object, when nothing is controlled, or
        // when the controlled object has bit 0x20 set.
        if (Session!.ControlledId != _owner || Session.Controlled is null || ((uint)Session.Controlled.Flags & 0x20U) != 0) { Clear(); return; }
        if (_target == GameObjectInvalid) return;
        // For an attack marker, the target must still exist, be visible and lack bit 0x20.
        // Otherwise the marker is cleared.
        if (!Session.Objects.TryGetValue(_target, out var target) || !target.Visible || ((uint)target.Flags & 0x20U) != 0) { Clear(); return; }
        Position = target.Position;
    }
}
