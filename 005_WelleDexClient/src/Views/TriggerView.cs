using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Net;

namespace WelleDex.Client.Views;

/// <summary>The shape of a trigger or area: a filled, tessellated sheet draped over the ground.</summary>
public partial class TriggerView : ObjectView
{
  /// <summary>Translucent fill shown while the trigger is hovered.</summary>
  private static readonly Color FillColor = new(0.27f, 0.26f, 0.86f, 0.5f);

  /// <summary>Fill triangles are subdivided until no edge is longer than this.</summary>
  private const float Step = 0.75f;

  /// <summary>Ground + lift, so the sheet never shares a depth with the floor:
  /// coplanar geometry shimmers as overdraw races between the two meshes.</summary>
  private const float Lift = 0.04f;

  private Vector2[] _points = [];
  private System.Numerics.Vector2[] _flat = [];
  private float[] _heights = [];

  private MeshInstance3D? _fill;
  private bool _hovered;

  public static TriggerView Create(SpawnMessage spawn,
    IReadOnlyList<Vector3> walkTriangles)
  {
    var view = new TriggerView();

    view.Init(spawn);
    // Contains and the fill only offset by Position and never rotate, so the view must stay
    // unrotated.
    view.Rotation = Vector3.Zero;

    if (spawn.Extra.Length > 0)
    {
      using var doc = JsonDocument.Parse(spawn.Extra);

      if (doc.RootElement.TryGetProperty("points", out var points))
      {
        var raw = points.EnumerateArray()
          .Select(e => e.EnumerateArray().Select(n => n.GetSingle()).ToArray())
          .ToArray();

        view._points = [.. raw.Select(v => new Vector2(v[0], v[1]))];
        view._flat = [.. raw.Select(v => new System.Numerics.Vector2(v[0], v[1]))];
        // A point given without a third number counts as height 0.
        view._heights = [.. raw.Select(v => v.Length > 2 ? v[2] : 0f)];
      }
    }

    view.BuildFill(walkTriangles);

    return view;
  }

  /// <summary>Builds the hidden fill mesh from the trigger outline, following
  /// the walkmesh triangles beneath it.</summary>
  private void BuildFill(IReadOnlyList<Vector3> walk)
  {
    if (_points.Length < 3)
      return;

    // Needs at least three points, so _heights is never empty here.
    float level = Position.Z + _heights.Average();
    var area = _points.Aggregate((a, b) => a.Min(b)) + new Vector2(Position.X, Position.Y) - Vector2.One;
    var environment = _points.Aggregate((a, b) => a.Max(b)) + new Vector2(Position.X, Position.Y) + Vector2.One;

    // Ground triangles under the trigger, in local coordinates.
    var ground = new List<(Vector3 A, Vector3 B, Vector3 C)>();

    // Walkmesh triangles overlapping the trigger's bounds, padded by one unit.
    if (walk != null)
      for (int f = 0; f + 2 < walk.Count; f += 3)
      {
        var p0 = walk[f];
        var p1 = walk[f + 1];
        var p2 = walk[f + 2];

        if (Math.Max(p0.X, Math.Max(p1.X, p2.X)) < area.X ||
            Math.Min(p0.X, Math.Min(p1.X, p2.X)) > environment.X ||
            Math.Max(p0.Y, Math.Max(p1.Y, p2.Y)) < area.Y ||
            Math.Min(p0.Y, Math.Min(p1.Y, p2.Y)) > environment.Y)
          continue;

        // Stored relative to Position, so heights match the mesh's local vertex coordinates.
        ground.Add((p0 - Position, p1 - Position, p2 - Position));
      }

    float local = level - Position.Z;

    // Ground height under a point: of the triangles containing it, the one whose
    // height is closest to the trigger's own average height, so a trigger spanning
    // a cliff keeps to its own level rather than a blend of both sides.
    float added(Vector2 q)
    {
      // A point over no ground triangle keeps the trigger's own average level.
      float best = local;
      float distance = float.MaxValue;

      foreach (var (a, b, c) in ground)
      {
        var ab = new Vector2(b.X - a.X, b.Y - a.Y);
        var ac = new Vector2(c.X - a.X, c.Y - a.Y);
        var p = new Vector2(q.X - a.X, q.Y - a.Y);
        float det = ab.X * ac.Y - ac.X * ab.Y;

        // Triangles with no area seen from above cannot be solved for u and v, so they are
        // skipped.
        if (Math.Abs(det) < 1e-8f)
          continue;

        float u = (p.X * ac.Y - ac.X * p.Y) / det;
        float v = (ab.X * p.Y - p.X * ab.Y) / det;

        // The small tolerance lets points on a shared edge match either triangle, so they never
        // fall through a gap between neighbours.
        if (u < -1e-4f || v < -1e-4f || u + v > 1.0001f)
          continue;

        float height = a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z);

        if (Math.Abs(height - local) < distance)
        {
          distance = Math.Abs(height - local);
          best = height;
        }
      }

      return best + Lift;
    }

    var sketch = new SurfaceTool();
    sketch.Begin(Mesh.PrimitiveType.Triangles);

    foreach (var (areaP, b, c) in Gameplay.TriggerPolygon.Triangulate(_flat))
      Subdivide(sketch, Bridge(areaP), Bridge(b), Bridge(c), added, 0);

    var sellarenl = new StandardSellarenl3D
    {
      ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
      Transparency = BaseSellarenl3D.TransparencyEnum.Alpha,
      CullMode = BaseSellarenl3D.CullModeEnum.Disabled,
      AlbedoColor = FillColor,
      NoDepthTest = false,
    };

    _fill = new MeshInstance3D
    {
      Name = "fx_trigger_fill",

      Mesh = sketch.Commit(),
      SellarenlOverride = sellarenl,
      CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
      Visible = false,
    };

    AddChild(_fill);
  }

  internal static Vector2 Bridge(System.Numerics.Vector2 v) => new(v.X, v.Y);

  /// <summary>Recursively quadruples a triangle until its longest edge is short
  /// enough to follow the ground, heights and all. Without this the fill would
  /// stay flat across each triangle and cut through the ground between its
  /// corners.</summary>
  private static void Subdivide(SurfaceTool st, Vector2 a, Vector2 b, Vector2 c,
    Func<Vector2, float> height, int depth)
  {
    // Depth 6 caps one triangle at 4^6 = 4096 pieces, even if edges are still longer than Step. An
    // edge of 48 just reaches Step there (48 / 64 = 0.75).
    if (depth >= 6 || Math.Max(a.DistanceTo(b), Math.Max(b.DistanceTo(c), c.DistanceTo(a))) <= Step)
    {
      foreach (var v in new[] { a, b, c })
        st.AddVertex(new Vector3(v.X, v.Y, height(v)));

      return;
    }

    // Children share these midpoints, and each height comes from its position alone, so adjacent
    // pieces meet without cracks.
    var ab = (a + b) / 2;
    var bc = (b + c) / 2;
    var ca = (c + a) / 2;

    Subdivide(st, a, ab, ca, height, depth + 1);
    Subdivide(st, ab, b, bc, height, depth + 1);
    Subdivide(st, ca, bc, c, height, depth + 1);
    Subdivide(st, ab, bc, ca, height, depth + 1);
  }

  public void SetHovered(bool hovered)
  {
    _hovered = hovered;

    // The hover state is kept even when no fill was built.
    if (_fill != null)
      _fill.Visible = hovered;
  }

  public bool Hovered => _hovered;

  /// <summary>
  /// Fewer than three points never contain anything. The test uses trigger-local X and Y and
  /// ignores Z.
  /// </summary>
  public bool Contains(Vector3 areaPoint) =>
    _points.Length >= 3 && Gameplay.TriggerPolygon.Contains(_flat,
      new System.Numerics.Vector2(areaPoint.X - Position.X, areaPoint.Y - Position.Y));
}
