using Godot;
using WelleDex.Client.UI.Classic;
using WelleDex.Content;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace WelleDex.Client.UI.Classic;

/// <summary>The compass (pnl_compass) with its rotating dial drawn on top.</summary>
public partial class ClassicCompass : Control
{
    /// <summary>Set by the HUD, which owns the context.</summary>
    public ClassicContext Ctx = null!;

    /// <summary>Fires when the compass is clicked.</summary>
    public static Action? Clicked;
    GuiModelView _frame = null!;
    GuiModel? _compass;
    Control _dial = null!;
    float _angle; // dial rotation, radians
    float _tilt;  // downward tilt of the viewing angle, radians
    float _time;  // seconds, for the dial's own animation
    /// <summary>
    /// Scales the camera's angle from straight down: looking level, acos(0) is about 1.571 rad,
    /// times 0.78 is about 1.225 rad; looking straight down gives 0.
    /// </summary>
    const float TiltScale = 0.78f;

    public override void _Ready()
    {
        // Stop keeps clicks on the compass so _GuiInput sees them.
        MouseFilter = MouseFilterEnum.Stop;
        _frame = GuiModelView.Create(Ctx.Assets, "pnl_compass");
        AddChild(_frame);
        Size = _frame.Size;
        _compass = Ctx.Assets.Model("ctl_compass");
        // Clipped so the dial cannot spill onto the panel border.
        _dial = new() { MouseFilter = MouseFilterEnum.Ignore, Size = Size, ClipContents = true };
        _dial.Draw += DrawDial;
        AddChild(_dial);
    }

    /// <summary>Places the compass against the view's right edge, its origin at the given bottom.</summary>
    public void Place(Vector2 view, float bottom) =>
        Position = new Vector2(view.X - Size.X, bottom - _frame.Origin.Y);

    public override void _Process(double delta)
    {
        _time += (float)delta;
        // The dial points where the camera looks.
        Vector3? forward = CameraForward();
        // With no camera, the dial keeps its last angle and tilt.
        if (forward is { } direction)
        {
            Vector2 flat = new(direction.X, direction.Y);
            // Looking nearly straight up or down has no usable bearing, so the angle keeps its
            // last value.
            if (flat.LengthSquared() > 1e-6f)
                _angle = -Mathf.Pi/2 - Mathf.Atan2(-flat.Y, flat.X);
            // The clamp keeps rounding just past ±1 from making acos return NaN.
            _tilt = Mathf.Acos(Math.Clamp(-direction.Z, -1, 1)) * TiltScale;
        }
        _dial.QueueRedraw();
    }

    /// <summary>The camera's viewing direction in the space's own frame,
    /// normalised; null if there is no camera right now.</summary>
    Vector3? CameraForward()
    {
        Camera3D? camera = GetViewport()?.GetCamera3D();
        Node3D space = Ctx.Session.Space;
        if (camera == null || space == null || !GodotObject.IsInstanceValid(space))
            return null;
        // Godot cameras look along their basis's -Z; the result is in the space's frame, where Z
        // is treated as vertical.
        return (space.GlobalTransform.Basis.Inverse() * -camera.GlobalTransform.Basis.Z).Normalized();
    }
    void DrawDial()
    {
        if (_compass == null)
            return;
        // Falls back to the centre when the frame has no "compass" node.
        Vector2 pivot = _frame.Node("compass") ?? Size / 2;
        Color tint = GetGlobalRect().HasPoint(GetGlobalMousePosition()) ? GuiDraw.Hilite : Colors.White;
        GuiDraw.Model(_dial, Ctx.Assets, Pose(), pivot, tint);
    }

    /// <summary>The dial posed by the frame's animation and tilted by the camera; the pointer
    /// (cmp_pointer) is turned by the camera's bearing.</summary>
    GuiModel.Pose Pose()
    {
        var nodes = _compass!.Data.Parts;
        Matrix4x4 tilt = Matrix4x4.CreateRotationX(-Math.Clamp(_tilt, 0, 1.45f));
        // The frame's "default" animation sways the compass node, polled on a clock that loops at its length.
        ModelAnimation? clip = _frame.Model?.Data.Animations.GetValueOrDefault("default");
        if (clip is not null && clip.Tracks.TryGetValue("compass", out AnimationTrack? needle) && needle.Rotations.Length > 1)
        {
            // A zero-length clip holds at time 0 instead of taking a modulo by zero.
            float clock = clip.Length > 0 ? _time % clip.Length : 0;
            // System.Numerics multiplies row vectors, so the sway applies before the tilt.
            tilt = Matrix4x4.CreateFromQuaternion(Sample(needle.RotationTimes, needle.Rotations, clock)) * tilt;
        }
        Matrix4x4[] posed = new Matrix4x4[nodes.Count];
        List<GuiModel.PosedMesh> parts = [];
        for (int i = 0; i < nodes.Count; i++)
        {
            ModelPart node = nodes[i];
            Matrix4x4 local = Matrix4x4.CreateFromQuaternion(node.Rotation)
                * Matrix4x4.CreateTranslation(node.Position);
            if (node.Name.Equals("cmp_pointer", StringComparison.OrdinalIgnoreCase))
                local = Matrix4x4.CreateRotationZ(-_angle) * local;
            // Parents must come before their children in Parts, since the parent's pose is read
            // here.
            posed[i] = node.Parent < 0 ? local : local * posed[node.Parent];
            MeshData? mesh = node.Mesh;
            // Skipped parts still have their pose stored, so their children can use it.
            if (mesh == null || mesh.Vertices is not { Length: > 0 } || mesh.Indices is not { Length: > 0 } ||
                !mesh.Render || mesh.IsWalkmesh)
                continue;
            Matrix4x4 pose = posed[i] * tilt;
            Vector2[] points = new Vector2[mesh.Vertices.Length];
            float depth = 0;
            for (int v = 0; v < points.Length; v++)
            {
                System.Numerics.Vector3 p = System.Numerics.Vector3.Transform(mesh.Vertices[v], pose);
                // Y is flipped for screen space, at 100 px per model unit.
                points[v] = new Vector2(p.X, -p.Y) * 100;
                // The mean Z orders the parts for drawing.
                depth += p.Z;
            }
            Vector2[] uvs = new Vector2[points.Length];
            // UVs past the mesh's own count stay zero.
            for (int v = 0; v < uvs.Length && v < mesh.Uvs.Length; v++)
                uvs[v] = new Vector2(mesh.Uvs[v].X, mesh.Uvs[v].Y);
            parts.Add(new(i, node.Name, mesh.Texture, points, uvs, mesh.Indices, depth / points.Length, Math.Clamp(mesh.Alpha, 0, 1)));
        }
        GuiModel.PosedMesh[] ordered = [.. parts.OrderBy(m => m.Z)];
        return new(ordered, [], new Rect2());
    }
    /// <summary>A unit quaternion interpolated between the keyed rotations around the given time;
    /// past the last key, the last rotation.</summary>
    static System.Numerics.Quaternion Sample(float[] times, System.Numerics.Quaternion[] values, float t)
    {
        int k = 0;
        // Finds the last key at or before t.
        while (k + 1 < times.Length && times[k + 1] <= t)
            k++;
        // Also covers a single key.
        if (k + 1 >= values.Length)
            return values[^1];
        float span = times[k + 1] - times[k];
        return System.Numerics.Quaternion.Slerp(values[k], values[k + 1], span > 0 ? Math.Clamp((t - times[k]) / span, 0, 1) : 0);
    }
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
        {
            AcceptEvent();
            Clicked?.Invoke();
        }
    }
}
