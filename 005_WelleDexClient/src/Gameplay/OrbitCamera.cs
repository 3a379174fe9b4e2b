using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.Rendering;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Camera orbiting the focus target. Middle-drag turns and tilts the view, and the wheel and
/// camera keys zoom and tilt it. Outside the top-down mode the view follows the target's
/// heading while it moves.
///
/// <para>The scene may lock the view through <see cref="Flags"/>: 0x10 no turning, 0x20 no
/// tilting, 0x40 no zoom. 0x01 forces the obstruction check and 0x02 skips it.</para>
/// </summary>
public partial class OrbitCamera : Camera3D
{
    /// <summary>Straight overhead, the highest the orbit goes.</summary>
    public static readonly float HighestPitch = -Mathf.Pi / 2f;

    /// <summary>Just above the horizon, the lowest the default view goes.</summary>
    public static readonly float LowestPitch = Mathf.DegToRad(-5f);

    /// <summary>Driving mode always looks down at least this steeply.</summary>
    private static readonly float DrivingLowestPitch = Mathf.DegToRad(-28f);

    public const float DefaultFov = 45f;

    public const float DefaultHeight = 1f;

    /// <summary>
    /// Yaw is in radians and is not wrapped here. Differences go through CameraModes.Wrap.
    /// </summary>
    public float Yaw;

    public float Distance = 9f;
    public float MinDistance = 2.5f;
    public float MaxDistance = 30f;
    /// <summary>
    /// Pitch is in radians and negative looks down. The tilt limits keep it between TopPitch and
    /// BottomPitch.
    /// </summary>
    public float Pitch = Mathf.DegToRad(-50f);

    public float HeightOffset = DefaultHeight;
    public Node3D Target;

    /// <summary>The highest pitch the player can tilt to.</summary>
    public float TopPitch = HighestPitch;

    /// <summary>The lowest pitch the player can tilt to.</summary>
    public float BottomPitch = LowestPitch;

    /// <summary>Explicit locks, held alongside the scene's <see cref="Flags"/>.</summary>
    public bool LockPitch;

    public bool LockDistance;
    public bool LockYaw;

    /// <summary>Lock and obstruction-check flags set by the scene.</summary>
    public int Flags;

    /// <summary>The view mode, taken from the gameplay settings.</summary>
    public CameraMode Mode = CameraMode.TopDown;

    private bool NoTurn => LockYaw || (Flags & 0x10) != 0;
    private bool NoTilt => LockPitch || (Flags & 0x20) != 0;
    private bool NoZoom => LockDistance || (Flags & 0x40) != 0;

    private bool _dragging;

    /// <summary>
    /// Seconds since the mouse or keys last turned the view. A manual turn holds off the
    /// follow behind it for a moment.
    /// </summary>
    private double _sinceManualTurn = 10;

    private Vector3 _lastTargetPos;

    /// <summary>
    /// How far out the arm actually is: it snaps in at once and eases back out.
    /// </summary>
    private float _armDistance;

    public OrbitCamera() => Fov = DefaultFov;

    public override void _Ready()
    {
        Mode = CameraModes.FromInt(Settings.Current.Gameplay.CameraMode);
        Settings.Changed += OnSettings;
    }

    public override void _ExitTree()
    {
        // Removing the handler stops the settings event from calling into a node that has left the
        // tree.
        Settings.Changed -= OnSettings;
    }

    private void OnSettings(GameSettings s) => Mode = CameraModes.FromInt(s.Gameplay.CameraMode);

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Middle)
                _dragging = mb.Pressed;
            else if (!NoZoom && Mode != CameraMode.Driving)
            {
                // The wheel zooms in notches of a tenth, within the distance range.
                if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed)
                    Distance = Mathf.Max(MinDistance, Distance * 0.9f);
                else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed)
                    Distance = Mathf.Min(MaxDistance, Distance * 1.1f);
            }
        }
        else if (e is InputEventMouseMotion mm && _dragging)
        {
            // The release can happen over another window, so don't trust it blindly.
            if (!Input.IsMouseButtonPressed(MouseButton.Middle))
            {
                // Returning here keeps this motion from turning the view after a release that was
                // missed.
                _dragging = false;
                return;
            }

            var s = Settings.Current.Gameplay;
            // Dragging maps one pixel to a fixed arc.
            if (!NoTurn && mm.Relative.X != 0)
            {
                // This turns 0.006 rad per pixel at sensitivity 1, so a 100 pixel drag is about
                // 0.6 rad. Dragging right lowers the yaw.
                Yaw -= mm.Relative.X * 0.006f * s.CameraSensitivity;
                _sinceManualTurn = 0;
            }

            if (!NoTilt)
                Pitch = Mathf.Clamp(
                    Pitch - mm.Relative.Y * 0.004f * s.CameraSensitivity * (s.InvertY ? -1 : 1),
                    TopPitch, BottomPitch);
        }
        else if (e is InputEventKey k && k.Pressed && !k.Echo
                 && !UI.DM.ChatInput.Typing && !PlayerInput.Blocked)
        {
            // The full-zoom and full-tilt keys jump straight to the limits.
            if (Pressed("camera_zoom_in_full"))
            {
                if (!NoZoom) Distance = MinDistance;
            }
            else if (Pressed("camera_zoom_out_full"))
            {
                if (!NoZoom) Distance = MaxDistance;
            }
            else if (Pressed("camera_up_full"))
            {
                if (!NoTilt) Pitch = TopPitch;
            }
            else if (Pressed("camera_down_full"))
            {
                if (!NoTilt) Pitch = BottomPitch;
            }
            else
                return;

            // Only the four full-jump actions consume the key. Other keys return above and stay
            // unhandled.
            GetViewport().SetInputAsHandled();
        }


        return;


        bool Pressed(string action) => InputBindings.Pressed(e, action);
    }

    public override void _Process(double delta)
    {
        _sinceManualTurn += delta;

        // Camera keys: left and right turn the view, up and down tilt it, and the zoom keys
        // move the arm in and out.
        var gs = Settings.Current.Gameplay;
        if (!UI.DM.ChatInput.Typing && !PlayerInput.Blocked)
        {
            // These are per-second rates at key speed 1: turning 1.8 rad/s, tilting 1 rad/s,
            // zooming 150% of the distance per second.
            float speedScale = gs.CameraKeySpeed * (float)delta;
            float roll = (Input.IsActionPressed("camera_left") ? 1f : 0f)
                         - (Input.IsActionPressed("camera_right") ? 1f : 0f);
            if (!NoTurn && roll != 0)
            {
                Yaw += 1.8f * speedScale * roll;
                _sinceManualTurn = 0;
            }

            if (!NoTilt && Input.IsActionPressed("camera_up"))
                Pitch = Mathf.Max(TopPitch, Pitch - 1.0f * speedScale);

            if (!NoTilt && Input.IsActionPressed("camera_down"))
                Pitch = Mathf.Min(BottomPitch, Pitch + 1.0f * speedScale);

            if (!NoZoom && Input.IsActionPressed("camera_zoom_in"))
                Distance = Mathf.Max(MinDistance, Distance * (1f - 1.5f * speedScale));

            if (!NoZoom && Input.IsActionPressed("camera_zoom_out"))
                Distance = Mathf.Min(MaxDistance, Distance * (1f + 1.5f * speedScale));
        }

        // The glide runs before the target check, so it still settles while there is no target.
        Glide((float)delta);

        // Without a live target the camera keeps its last pose, and keyholing is updated with
        // default positions and turned off.
        if (Target == null || !GodotObject.IsInstanceValid(Target))
        {
            Keyhole.Update(this, default, default, false);
            return;
        }

        Follow((float)delta);

        var focus = Target.GlobalPosition + Vector3.Up * HeightOffset;
        var wanted = focus + Offset();

        // The obstruction check runs when a flag asks for it, or when camera collision is on
        // and keyholing is off; another flag turns it off altogether.
        var clipped = (Flags & 0x02) == 0
                      && ((Flags & 0x01) != 0
                          || (Settings.Current.Gameplay.CameraCollision
                              && !Settings.Current.Graphics.Keyholing))
            ? Unblocked(focus, wanted)
            : wanted;
        // A shorter arm takes effect at once, so the camera never sits behind geometry;
        // a longer one eases back out.
        var topped = clipped.DistanceTo(focus);
        // _armDistance starts at 0, so without Snap the first frames ease the camera out from the
        // focus point.
        _armDistance = topped < _armDistance
            ? topped
            : Mathf.Lerp(_armDistance, topped, Mathf.Clamp(8f * (float)delta, 0f, 1f));
        // The direction comes from the wanted point, and only the length from the clipped one.
        GlobalPosition = focus + (wanted - focus).Normalized() * _armDistance;
        GlobalBasis = OrbitBasis();

        Keyhole.Update(this, Target.GlobalPosition, focus, Settings.Current.Graphics.Keyholing);
    }

    /// <summary>
    /// The arm from the focus point to the camera. Driving mode keeps a fixed reach unless
    /// the distance is locked.
    /// </summary>
    private Vector3 Offset()
    {
        // The wheel is ignored in driving mode because the reach there is fixed at 6 unless
        // LockDistance is set.
        float reach = Mode == CameraMode.Driving && !LockDistance ? 6f : Distance;
        return OrbitBasis() * new Vector3(0f, 0f, reach);
    }

    /// <summary>The camera's orientation; driving mode never looks flatter than <see cref="DrivingLowestPitch"/>.</summary>
    private Basis OrbitBasis()
    {
        // Pitch is negative looking down, so Min keeps the steeper angle. A pitch of -10° becomes
        // -28°, while -50° stays.
        var pitch = Mode == CameraMode.Driving
            ? Mathf.Min(Pitch, DrivingLowestPitch)
            : Pitch;
        return Basis.FromEuler(new Vector3(pitch, Yaw, 0f), EulerOrder.Yxz);
    }

    /// <summary>
    /// Turns the view after a moving target's heading. The top-down mode, a locked yaw, a
    /// recent manual turn or a running glide hold it off. The turn eases faster the farther
    /// it has to go.
    /// </summary>
    private void Follow(float delta)
    {
        var pos = Target.GlobalPosition;
        // Moving means over 0.5 units a second. The delta check avoids dividing by zero on a
        // paused frame.
        bool moving = delta > 0f && pos.DistanceTo(_lastTargetPos) / delta > 0.5f;
        // This is stored before any early return, so the next speed check always compares against
        // the previous frame.
        _lastTargetPos = pos;
        // An eased camera owns the roll until the glide lands.
        if (Mode == CameraMode.TopDown || NoTurn
            || !moving || _sinceManualTurn < 0.35 || _glide.HasValue)
            return;

        // Steering input would feed straight back into the follow, so it holds off while the
        // player steers sideways or with a negative Y.
        var key = PlayerInput.KeyInput;
        if (key.X != 0f || key.Y < 0f)
            return;

        // The target's up axis, flattened onto the ground plane, serves as its heading. If it is
        // nearly vertical, the length test skips it.
        var heading = Target.GlobalBasis * Vector3.Up;
        heading.Y = 0;
        if (heading.LengthSquared() < 0.0001f)
            return;

        heading = heading.Normalized();
        // At this yaw the camera's forward axis (-Z) lines up with the heading, so the camera sits
        // behind the target.
        float want = Mathf.Atan2(-heading.X, -heading.Z);
        float diff = Mathf.Abs(CameraModes.Wrap(want - Yaw));

        float rate = Mode == CameraMode.Driving ? 10f : 2.5f;
        float factor = Mathf.Min(1f, rate * delta);
        // The step is at least 0.4 rad/s. For example, a 1 rad gap at 60 fps outside driving gives
        // 1 × (2.5 × 0.0167) ≈ 0.042 rad this frame.
        Yaw = CameraModes.TurnToward(Yaw, want, Mathf.Max(0.4f * delta, diff * factor));
    }

    /// <summary>
    /// Where the camera may sit so that nothing on the camera collision layer stands between
    /// it and the focus point: a little short of the hit, but never closer than 0.6.
    /// </summary>
    private Vector3 Unblocked(Vector3 focus, Vector3 wanted)
    {
        // A camera outside a world has nothing to test against and keeps the full arm.
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
            return wanted;

        // Collision layer 20.
        var query = PhysicsRayQueryParameters3D.Create(focus, wanted, 1u << 19);
        query.HitBackFaces = false;
        var hit = space.IntersectRay(query);
        if (hit.Count == 0)
            return wanted;

        var at = hit["position"].AsVector3();
        var dir = (wanted - focus).Normalized();
        // The camera stops 0.35 short of the hit. A hit at 3 gives 2.65, and a hit at 0.5 still
        // gives 0.6.
        return focus + dir * Mathf.Max(0.6f, focus.DistanceTo(at) - 0.35f);
    }

    /// <summary>
    /// Eases yaw, pitch and reach toward new values. A null component keeps its current value;
    /// a speed of zero or less cancels the glide.
    /// </summary>
    public void GlideTo(float? yaw, float? pitch, float? distance, int speed)
    {
        if (speed <= 0)
        {
            _glide = null;
            return;
        }

        float y = yaw ?? Yaw, p = pitch ?? Pitch, d = distance ?? Distance;
        // The roll turns at speed degrees a second; pitch and reach land together after
        // 110 / speed seconds.
        float rate = Mathf.DegToRad(speed);
        // dp and dd are units per second, set once here. At speed 55, pitch and reach both land
        // after 2 seconds, and yaw turns at 55°/s.
        _glide = (y, p, d, rate, Mathf.Abs(p - Pitch) / (110f / speed), Mathf.Abs(d - Distance) / (110f / speed));
    }

    /// <summary>Turns the view to look along the target's heading.</summary>
    public void LookAlong(Node3D target)
    {
        var heading = target.GlobalBasis * Vector3.Up;
        heading.Y = 0;
        if (heading.LengthSquared() < 0.0001f)
            return;

        heading = heading.Normalized();
        Yaw = Mathf.Atan2(-heading.X, -heading.Z);
    }

    private (float yaw, float pitch, float distance, float rate, float dp, float dd)? _glide;

    /// <summary>True while a glide is still settling.</summary>
    public bool Gliding => _glide != null;

    private void Glide(float delta)
    {
        if (_glide is not var (y, p, d, rate, dp, dd))
            return;

        // The roll turns at a constant rate rather than lerping toward the target.
        float dy = CameraModes.Wrap(y - Yaw);
        // When the remaining gap fits in one frame's step, it lands exactly on the target instead
        // of overshooting.
        Yaw = Mathf.Abs(dy) <= rate * delta ? y : Yaw + Mathf.Sign(dy) * rate * delta;
        Pitch = Step(Pitch, p, dp * delta);
        Distance = Step(Distance, d, dd * delta);
        // Exact equality holds because Step assigns the target value itself once it is within
        // reach.
        if (Mathf.Abs(CameraModes.Wrap(y - Yaw)) < 0.0001f && Pitch == p && Distance == d)
            _glide = null;
        return;


        static float Step(float from, float to, float by) =>
            Mathf.Abs(to - from) <= by ? to : from + Mathf.Sign(to - from) * by;
    }

    /// <summary>
    /// Sets the tilt range from limits in degrees away from looking straight down, where 90
    /// is level. A negative value keeps the default. The limits are put in order and the
    /// current pitch is clamped into them.
    /// </summary>
    public void SetPitchLimits(float minDegrees, float maxDegrees)
    {
        // Limits count down from straight overhead: 0 gives -90° (overhead), 90 gives level, and
        // anything past 90 clamps to level. For example, minDegrees 30 gives TopPitch -60°.
        TopPitch = minDegrees >= 0
            ? -Mathf.DegToRad(Mathf.Clamp(90f - minDegrees, 0f, 90f))
            : HighestPitch;
        BottomPitch = maxDegrees >= 0
            ? -Mathf.DegToRad(Mathf.Clamp(90f - maxDegrees, 0f, 90f))
            : LowestPitch;

        // Clamp needs TopPitch at or below BottomPitch, and either limit can come out on either
        // side.
        if (TopPitch > BottomPitch)
            (TopPitch, BottomPitch) = (BottomPitch, TopPitch);

        Pitch = Mathf.Clamp(Pitch, TopPitch, BottomPitch);
    }

    /// <summary>Cuts straight to the target, so a scene change doesn't sweep the view across the level.</summary>
    public void Snap()
    {
        _glide = null;
        if (Target == null)
            return;

        var focus = Target.GlobalPosition + Vector3.Up * HeightOffset;
        // The arm starts at full length; the next frame pulls it in if something is in the way.
        var offset = Offset();
        // Starting the eased arm at full length means it doesn't grow out from zero after the cut.
        _armDistance = offset.Length();
        GlobalPosition = focus + offset;
        // This keeps the cut itself from reading as target movement in the next follow check.
        _lastTargetPos = Target.GlobalPosition;
        GlobalBasis = OrbitBasis();
        Keyhole.Update(this, Target.GlobalPosition, focus, Settings.Current.Graphics.Keyholing);
    }
}
