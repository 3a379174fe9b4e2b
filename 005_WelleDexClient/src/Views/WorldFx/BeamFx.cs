/*
 * Draws lightning-style beams between two session objects, each built from a visual-effect row
 * whose progfx entry has Type 7 and names a model in Param1. Add builds a Beam from ribbon bolts,
 * optional source and target decoration nodes and a sound. It registers the beam in _beams, and
 * also by effect id when one is given, or under an instant key when neither id nor duration is
 * given. _Process advances a local clock and ends beams that expired, lost their root or whose
 * target left Session.Objects; every other beam goes to Update, which re-anchors the endpoints and
 * reshapes or redraws each bolt. End is the one removal path that keeps all three collections in
 * step.
 */
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Rendering.Emitters;
using WelleDex.Client.Views.WorldFx.Logic;
using WelleDex.Content;

namespace WelleDex.Client.Views.WorldFx;

public partial class BeamFx : Node
{
  /// <summary>
  /// Must be set before Add or _Process run, since both dereference it with the null-forgiving
  /// operator.
  /// </summary>
  public ClientSession? Session;

  /// <summary>
  /// Holds every live beam; _byEffect and _instant index subsets of it, and End removes a beam from
  /// all three.
  /// </summary>
  private readonly List<Beam> _beams = [];
  private readonly Dictionary<long, Beam> _byEffect = [];
  /// <summary>
  /// Indexes beams added with zero effect id and zero duration, so an identical repeat finds the
  /// existing beam instead of building another.
  /// </summary>
  private readonly Dictionary<(uint From, uint To, int Vfx, int Part, bool Miss), Beam> _instant = [];
  private readonly Random _rng = new();

  private sealed class Beam
  {
    public required Node3D Root;
    public uint From, To;
    public int BodyPart;
    public bool Miss;
    public Vector3 MissOffset;
    public Node3D? SourceFx, TargetFx;
    public AudioStreamPlayer3D? Sound;
    public readonly List<Bolt> Bolts = [];
    public long EffectId;
    public (uint From, uint To, int Vfx, int Part, bool Miss)? InstantKey;
    /// <summary>
    /// MaxValue means no timed expiry; Add lowers it only when duration is positive.
    /// </summary>
    public double Expires = double.MaxValue;
  }

  private sealed class Bolt
  {
    public required MeshInstance3D Mesh;
    public required ImmediateMesh Geometry;
    /// <summary>
    /// Polyline of the bolt; it stays empty until the bolt is first shaped.
    /// </summary>
    public System.Numerics.Vector3[] Path = [];
    public float Width, Rate;
    public float LightningRadius;
    public bool LegacyFallback;
    /// <summary>
    /// Clock time after which a lightning or fallback bolt gets a new random path.
    /// </summary>
    public double NextShape;
  }

  /// <summary>
  /// Sum of _Process deltas in seconds, compared against Expires and NextShape.
  /// </summary>
  private double _now;

  public int Count => _beams.Count;

  /// <summary>
  /// Frees roots directly rather than calling End per beam, then empties all three collections at
  /// once.
  /// </summary>
  public void Clear()
  {
    foreach (Beam b in _beams)
      if (GodotObject.IsInstanceValid(b.Root)) b.Root.QueueFree();
    _beams.Clear(); _byEffect.Clear(); _instant.Clear();
  }

  public void Remove(long effectId)
  {
    // Zero means the beam was never indexed by id, so there is nothing to remove.
    if (effectId == 0 || !_byEffect.TryGetValue(effectId, out Beam? beam)) return;
    End(beam);
  }

  /// <summary>
  /// Freeing the root also takes the bolts, decorations and sound parented under it.
  /// </summary>
  private void End(Beam beam)
  {
    _beams.Remove(beam);
    if (beam.EffectId != 0) _byEffect.Remove(beam.EffectId);
    if (beam.InstantKey is { } key) _instant.Remove(key);
    if (GodotObject.IsInstanceValid(beam.Root)) beam.Root.QueueFree();
  }

  public void Add(uint target, JsonElement d)
  {
    ClientContent? content = Session!.Content;
    if (content is null || !Session.Objects.ContainsKey(target)) return;
    int vfx = J.I(d, "vfx", -1);
    float duration = J.F(d, "duration");
    long effectId = J.L(d, "id");
    var instantKey = (J.U(d, "from"), target, vfx, J.I(d, "bodyPart"), J.B(d, "miss"));
    // Instant beams get no expiry time, so they last until _Process finds their root invalid or
    // their target gone.
    bool instant = effectId == 0 && duration == 0;

    TwoDA visualEffects = content.Resources.TwoDA("visualeffects");
    // A repeat builds nothing and replays the impact sound only when the row has no looping
    // SoundDuration.
    if (instant && _instant.TryGetValue(instantKey, out Beam? struck))
    {
      if (visualEffects.Get(vfx, "SoundDuration").Length == 0)
        PlaySound(struck.Root, content.Audio.Get(visualEffects.Get(vfx, "SoundImpact")), oneShot: true);
      return;
    }

    // The duration progfx is preferred, with the impact one as fallback; anything other than Type
    // 7 yields no beam.
    int progFx = visualEffects.GetInt(vfx, "ProgFX_Duration", -1);
    if (progFx < 0) progFx = visualEffects.GetInt(vfx, "ProgFX_Impact", -1);
    TwoDA progFxTable = content.Resources.TwoDA("progfx");
    if (progFx < 0 || progFxTable.GetInt(progFx, "Type", -1) != 7) return;
    string modelResref = progFxTable.Get(progFx, "Param1");
    ModelData? model = content.Models.Get(modelResref);
    if (model is null) return;

    var beam = new Beam
    {
      Root = new Node3D { Name = $"Beam_{vfx}_{target:X}" },
      From = J.U(d, "from"),
      To = target,
      BodyPart = J.I(d, "bodyPart"),
      Miss = J.B(d, "miss"),
    };
    // x and y fall in [-2, 2) and z in [0, 1.5); Update adds this to the target point so a miss
    // lands beside it.
    if (beam.Miss) beam.MissOffset = new Vector3(
      (float)_rng.NextDouble() * 4 - 2, (float)_rng.NextDouble() * 4 - 2, (float)_rng.NextDouble() * 1.5f);
    Session!.Space.AddChild(beam.Root);

    // Each model part whose emitter Update is "Lightning", compared case-insensitively, becomes
    // one ribbon bolt.
    foreach (ModelPart part in model.Parts)
    {
      EmitterData? e = part.Emitter;
      if (e is null || !e.Update.Equals("Lightning", StringComparison.OrdinalIgnoreCase)) continue;
      beam.Bolts.Add(MakeBolt(e, content));
    }
    bool targeted = false;
    foreach (BeamModelLayout.Decoration decoration in BeamModelLayout.Decorations(model))
    {
      AuroraEmitter? built = EmitterBuilder.Build(decoration.Data, content.Textures);
      if (built is null) continue;
      built.Transform = Rendering.Convert.T(decoration.Transform);
      // Targeted decorations stay under SourceFx but are bound to a lazily created TargetFx; the
      // flag feeds NeedsLegacyConnector.
      if (decoration.Targeted) { beam.TargetFx ??= new Node3D { Name = "Target" }; built.BindTarget(beam.TargetFx); targeted = true; }
      (beam.SourceFx ??= new Node3D { Name = "Source" }).AddChild(built);
    }
    foreach (ModelReference reference in BeamModelLayout.EndpointReferences(model))
    {
      ModelData? endpoint = content.Models.Get(reference.Model);
      if (endpoint is null) continue;
      var built = ModelBuilder.BuildStatic(endpoint, content.Sellarenls, SellarenlKind.World);
      (beam.TargetFx ??= new Node3D { Name = "Target" }).AddChild(built.Root);
    }
    // Endpoint nodes exist only if a decoration or reference created them.
    if (beam.TargetFx is not null) beam.Root.AddChild(beam.TargetFx);
    if (beam.SourceFx is not null) beam.Root.AddChild(beam.SourceFx);
    // The fallback bolt is a thin white ribbon (width from SizeStart 0.08) reshaped 10 times a
    // second.
    if (BeamModelLayout.NeedsLegacyConnector(model, targeted))
      beam.Bolts.Add(MakeBolt(new EmitterData
      {
        Texture = "fxpa_white", Blend = "Lighten", SizeStart = 0.08f,
        BirthRate = 10, ColorStart = System.Numerics.Vector3.One,
      }, content, legacyFallback: true));
    foreach (Bolt bolt in beam.Bolts) beam.Root.AddChild(bolt.Mesh);

    if (duration > 0) beam.Expires = _now + duration;
    // Ending any older beam with the same id first makes a re-sent effect replace it rather than
    // duplicate it.
    if (effectId != 0) { Remove(effectId); beam.EffectId = effectId; _byEffect[effectId] = beam; }
    if (instant) { beam.InstantKey = instantKey; _instant[instantKey] = beam; }
    _beams.Add(beam);
    string soundResref = visualEffects.Get(vfx, "SoundDuration");
    bool loop = soundResref.Length > 0;
    if (!loop) soundResref = visualEffects.Get(vfx, "SoundImpact");
    // Impact sounds use oneShot false here, so the player survives Finished and Update keeps
    // repositioning it until the root is freed.
    beam.Sound = PlaySound(beam.Root, loop ? content.Audio.GetLooping(soundResref) : content.Audio.Get(soundResref), oneShot: false);
    // force makes every bolt take a path now, so the first drawn frame is complete.
    Update(beam, force: true);
  }

  /// <summary>
  /// A null stream yields no player; one-shot players free themselves when playback finishes.
  /// </summary>
  private static AudioStreamPlayer3D? PlaySound(Node3D parent, AudioStream? stream, bool oneShot)
  {
    if (stream is null) return null;
    var player = new AudioStreamPlayer3D
    {
      Stream = stream, UnitSize = 6, MaxDistance = 40,
      AttenuationFilterCutoffHz = 20500, Bus = "Effects3D",
    };
    if (oneShot) player.Finished += player.QueueFree;
    parent.AddChild(player);
    player.Play();
    return player;
  }

  /// <summary>
  /// Blend "Normal" maps to Mix and any other value to Add; alpha is clamped to [0.2, 1] so faint
  /// emitters stay visible.
  /// </summary>
  private static Bolt MakeBolt(EmitterData e, ClientContent content, bool legacyFallback = false)
  {
    TextureFactory.Entry? texture = content.Textures.Get(e.Texture);
    var sellarenl = new StandardSellarenl3D
    {
      ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
      Transparency = BaseSellarenl3D.TransparencyEnum.Alpha,
      BlendMode = e.Blend.Equals("Normal", StringComparison.OrdinalIgnoreCase)
        ? BaseSellarenl3D.BlendModeEnum.Mix : BaseSellarenl3D.BlendModeEnum.Add,
      CullMode = BaseSellarenl3D.CullModeEnum.Disabled,
      AlbedoTexture = texture?.Texture,
      AlbedoColor = new Color(e.ColorStart.X, e.ColorStart.Y, e.ColorStart.Z,
        Math.Clamp(e.AlphaStart, 0.2f, 1)),
      VertexColorUseAsAlbedo = true,
      DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Disabled,
      DisableFog = true,
    };
    var mesh = new ImmediateMesh();
    var bolt = new Bolt
    {
      Geometry = mesh,
      Mesh = new MeshInstance3D
      {
        Name = "Bolt", Mesh = mesh, SellarenlOverride = sellarenl,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
      },
    };
    bolt.Width = FxMath.BeamWidth(e.SizeStart, e.SizeEnd);
    // Clamping to 4..30 keeps the reshape interval between about 0.033 s and 0.25 s.
    bolt.Rate = Math.Clamp(e.BirthRate, 4, 30);
    bolt.LightningRadius = e.LightningRadius;
    bolt.LegacyFallback = legacyFallback;
    return bolt;
  }

  public override void _Process(double delta)
  {
    _now += delta;
    // Iterates backwards because End removes from _beams inside the loop.
    for (int i = _beams.Count - 1; i >= 0; i--)
    {
      Beam b = _beams[i];
      if (_now >= b.Expires || !GodotObject.IsInstanceValid(b.Root) || !Session!.Objects.ContainsKey(b.To))
      { End(b); continue; }
      Update(b);
    }
  }

  /// <summary>
  /// Returns a point in Session.Space coordinates, or null if the object is unknown or freed. A
  /// creature uses the first listed bone found; otherwise the object's position is raised on z by
  /// 1.2 for creatures, 0.8 for others.
  /// </summary>
  private Vector3? NodePoint(uint id, params string[] nodes)
  {
    if (Session!.Objects.GetValueOrDefault(id) is not { } view || !GodotObject.IsInstanceValid(view)) return null;
    if (view is CreatureView creature && creature.Skeleton is { } skeleton)
      foreach (string node in nodes)
      {
        int bone = ModelBuilder.FindBone(skeleton, node);
        if (bone >= 0) return Session.Space.ToLocal(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone).Origin);
      }
    return Session.Space.ToLocal(view.GlobalPosition) + new Vector3(0, 0, view is CreatureView ? 1.2f : 0.8f);
  }

  /// <summary>
  /// Body parts 2..11 map to monster0..monster9 in both spellings; for example 5 tries monster3,
  /// monster_3, rhand, impact.
  /// </summary>
  private static string[] SourceNodes(int bodyPart) => bodyPart switch
  {
    0 => ["rhand", "handconjure", "lhand", "impact"],
    1 => ["impact", "torso_g", "chest"],
    >= 2 and <= 11 => [$"monster{bodyPart - 2}", $"monster_{bodyPart - 2}", "rhand", "impact"],
    _ => ["impact"],
  };

  private void Update(Beam beam, bool force = false)
  {
    Vector3? source = NodePoint(beam.From, SourceNodes(beam.BodyPart));
    Vector3? target = NodePoint(beam.To, "impact", "torso_g", "chest");
    // With one endpoint missing, a missing source sits 2 units above the target on z and a missing
    // target collapses onto the source.
    if (source is null && target is null) return;
    source ??= target!.Value + new Vector3(0, 0, 2);
    target ??= source.Value;
    Vector3 end = target.Value + beam.MissOffset;
    if (beam.SourceFx is not null) beam.SourceFx.Position = source.Value;
    if (beam.TargetFx is not null) beam.TargetFx.Position = end;
    // The sound follows the true target, ignoring the miss offset.
    if (beam.Sound is not null) beam.Sound.Position = target.Value;

    Camera3D? camera = GetViewport().GetCamera3D();
    // Without a camera an assumed eye offset from the source keeps the ribbons oriented.
    var eye = camera is not null ? Session!.Space.ToLocal(camera.GlobalPosition) : source.Value + new Vector3(0, -10, 5);
    foreach (Bolt bolt in beam.Bolts)
    {
      // Bolts with neither fallback nor lightning radius reshape on every Update; the others only
      // when forced, due, or still empty.
      if ((bolt.LegacyFallback || bolt.LightningRadius != 0) && !force && _now < bolt.NextShape && bolt.Path.Length != 0)
      {
        // Only the endpoints, which may track moving creatures, are refreshed.
        if (bolt.Path.Length > 1)
        {
          bolt.Path[0] = Rendering.Convert.N(source.Value);
          var p = bolt.Path; p[^1] = Rendering.Convert.N(end);
        }
      }
      else
      {
        bolt.NextShape = _now + 1.0 / bolt.Rate;
        // One segment per 0.45 units, clamped to 4..40: a distance of 9 gives 20 segments, a
        // distance of 1 gives 4.
        var a = source.Value; int segments = Math.Clamp((int)(a.DistanceTo(end) / 0.45f), 4, 40);
        bolt.Path = FxMath.BeamPath(Rendering.Convert.N(source.Value), Rendering.Convert.N(end), segments, bolt.LightningRadius, _rng, bolt.LegacyFallback);
      }
      Draw(bolt, eye);
    }
  }

  /// <summary>
  /// Emits two vertices per path point, offset along the cross of the local tangent and the
  /// direction to the eye, so the ribbon faces the camera; V runs 0 to 1 along the path and U is 0
  /// or 1 across it.
  /// </summary>
  private static void Draw(Bolt bolt, Vector3 eye)
  {
    ImmediateMesh geometry = bolt.Geometry; geometry.ClearSurfaces();
    // With fewer than two points the cleared mesh leaves the bolt invisible.
    if (bolt.Path.Length < 2) return;
    geometry.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
    for (int i = 0; i < bolt.Path.Length; i++)
    {
      var center = Rendering.Convert.V(bolt.Path[i]);
      // The tangent uses both neighbours, falling back to one side at either end.
      var tangent = Rendering.Convert.V(bolt.Path[Math.Min(i + 1, bolt.Path.Length - 1)] - bolt.Path[Math.Max(i - 1, 0)]).Normalized();
      Vector3 side = tangent.Cross(eye - center).Normalized() * bolt.Width / 2;
      float u = (float)i / (bolt.Path.Length - 1);
      geometry.SurfaceSetColor(Colors.White); geometry.SurfaceSetUV(new Vector2(0, u)); geometry.SurfaceAddVertex(center - side);
      geometry.SurfaceSetColor(Colors.White); geometry.SurfaceSetUV(new Vector2(1, u)); geometry.SurfaceAddVertex(center + side);
    }
    geometry.SurfaceEnd();
  }
}
