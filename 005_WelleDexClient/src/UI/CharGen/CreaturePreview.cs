using Godot;
using System;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Net;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// A little stage for the character being built: the game's own creature view, standing in a lit
/// viewport of its own, turning when dragged and zooming from the whole body to the head.
/// </summary>
public partial class CreaturePreview : SubViewportContainer
{
	public ClientContent? Content;

	SubViewport? _viewport;              //Own world, so the game renders nothing of its own into this.
	Node3D? _space;                      //Stands the content up: NWN is Z-up and Godot Y-up.
	Node3D? _pivot;                      //The yaw.
	MeshInstance3D? _shadow;
	CreatureView? _view;
	Camera3D? _camera;
	Appearance? _pending;                //Shown before the viewport; built once it exists.
	bool _drag;
	float _yaw, _yawShown;
	float _zoomShown;
	public float Zoom;                   //0 frames the whole body, 1 frames the head and shoulders.
	public bool Interactive = true;
	//World-space bounds of what this creature shows, seeded with a standing body until measured.
	Aabb _bounds = new(new Vector3(-0.4f, 0, -0.3f), new Vector3(0.8f, 1.8f, 0.6f));
	int _measureFrames;
	public Appearance? Shown { get; private set; }

	public override void _Ready()
	{
		Stretch = true;
		// Stop keeps drags and scrolls from passing through to controls behind.
		MouseFilter = MouseFilterEnum.Stop;

		_viewport = new SubViewport
		{
			OwnWorld3D = true, TransparentBg = true, Msaa3D = Viewport.Msaa.Msaa4X,
			RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible,
		};
		AddChild(_viewport);

		var Sky = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.ClearColor,
			AmbientLightSource = Godot.Environment.AmbientSource.Color,
			AmbientLightColor = new Color(0.58f, 0.58f, 0.62f), AmbientLightEnergy = 0.7f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
		};
		_viewport.AddChild(new WorldEnvironment { Environment = Sky });
		_viewport.AddChild(new DirectionalLight3D
		{
			LightEnergy = 1.05f, LightColor = new Color(1f, 0.96f, 0.9f),
			RotationDegrees = new Vector3(-32, 28, 0),
		});
		_viewport.AddChild(new DirectionalLight3D
		{
			LightEnergy = 0.4f, LightColor = new Color(0.75f, 0.82f, 1f),
			RotationDegrees = new Vector3(-12, -60, 0),
		});
		_viewport.AddChild(new DirectionalLight3D         //A rim from behind, so a back isn't a silhouette
		{
			LightEnergy = 0.6f, LightColor = new Color(1f, 0.88f, 0.7f),
			RotationDegrees = new Vector3(-20, 180, 0),
		});

		//NWN's models are Z-up and the client's world is Y-up, so the whole content node rides this
		//turn to stand up. The pivot inside it is the body's turn.
		_space = new Node3D { RotationDegrees = new Vector3(-90, 0, 0) };
		_viewport.AddChild(_space);
		_pivot = new Node3D();
		_space.AddChild(_pivot);
		_camera = new Camera3D { Fov = 30, Current = true, Near = 0.02f };
		_viewport.AddChild(_camera);

		_shadow = new MeshInstance3D
		{
			Mesh = new PlaneMesh { Size = new Vector2(1.6f, 1.6f) },
			SellarenlOverride = new StandardSellarenl3D
			{
				AlbedoTexture = ShadowTexture(), Transparency = BaseSellarenl3D.TransparencyEnum.Alpha,
				ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0, 0, 0, 0.75f),
			},
			Position = new Vector3(0, 0.002f, 0),
		};
		_viewport.AddChild(_shadow);

		if (_pending is { } P) { _pending = null; Show(P); }
		PlaceCamera(snap: true);
	}

	//A soft falloff rather than a hard blob, so it reads as contact and not as a projection.
	static Texture2D ShadowTexture()
	{
		var Gradient = new Gradient();
		Gradient.SetColor(0, new Color(1, 1, 1, 1));
		Gradient.SetColor(1, new Color(1, 1, 1, 0));
		Gradient.AddPoint(0.55f, new Color(1, 1, 1, 0.35f));
		return new GradientTexture2D
		{
			Gradient = Gradient, Fill = GradientTexture2D.FillEnum.Radial,
			FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f), Width = 64, Height = 64,
		};
	}

	//Shows an appearance; before the viewport exists it is kept for _Ready.
	public void Show(Appearance appearance)
	{
		Shown = appearance;
		// Without Content nothing is parked, so Show must be called again once Content is set.
		if (Content is null) return;

		if (_viewport is null || !IsInsideTree()) { _pending = appearance; return; }
		// The same Type rebuilds in place and keeps the turn. Another Type replaces the view and
		// resets the yaw.
		if (_view is not null && _view.CurrentAppearance?.Type == appearance.Type)
		{
			//The same appearance row only needs its parts rebuilt
			_view.Rebuild(appearance, Content);
		}
		else
		{
			// The view is removed before QueueFree so the old model leaves the scene at once, not
			// at the end of the frame.
			if (_view is not null) { _pivot!.RemoveChild(_view); _view.QueueFree(); }
			var Spawn = new SpawnMessage
			{
				ObjectId = 0x7FFFFFF0u, Kind = ObjectKind.Creature, Tag = "preview", Name = "",
				Appearance = appearance, Facing = -MathF.PI / 2,
			};
			_view = CreatureView.Create(Spawn, Content);
			_pivot!.AddChild(_view);

			//A part-based model (MODELTYPE P) starts square on; any other starts a little turned
			var Prefix = Content.Resources.TwoDA("appearance").Get(appearance.Type, "MODELTYPE");
			bool IsNpc = Prefix.StartsWith("P", StringComparison.OrdinalIgnoreCase);
			_yaw = _yawShown = IsNpc ? 0 : 0.6f;
			// The pivot sits inside the Z-up space, so the turn is about Z. 0.6 rad is about 34°.
			_pivot.Rotation = new Vector3(0, 0, _yaw);
		}

		Measure();
		PlaceCamera(snap: true);
		//The first measure is on a viewport that hasn't drawn; later frames see the skinned mesh
		_measureFrames = 3;
	}

	//The aim and distance that fit the body at zoom 0 and the head at zoom 1, in the viewport's aspect.
	(Vector3 Aim, float Distance) Framing(float zoom)
	{
		var Box = _bounds;
		float Bottom = Box.End.Y, Top = Box.Position.Y;
		// The 0.2 floor keeps a flat box from framing at almost zero distance.
		float Height = Math.Max(0.2f, Bottom - Top);
		float Width = Math.Max(Box.Size.X, Box.Size.Z * 0.6f);

		var Tan = MathF.Tan(Mathf.DegToRad(_camera!.Fov * 0.5f));
		//Until the viewport has its width, portrait is right for a creature anyway.
		float Aspect = Size is { Y: > 1 } ? Math.Max(0.3f, Size.X / Size.Y) : 0.6f;

		var Body = new Vector3(Box.GetCenter().X, Top + Height * 0.5f, Box.GetCenter().Z);
		// The distance fits the height with a 10% margin or the width with 15%, whichever is
		// farther, then backs off by 35% of the depth. With the seed box, a 30° FOV and aspect
		// 0.6: max(3.69, 2.86) + 0.21 ≈ 3.9.
		float BodyFit = Math.Max(Height * 1.1f * 0.5f / Tan, Width * 1.15f * 0.5f / (Tan * Aspect))
			+ Box.Size.Z * 0.35f;

		Vector3 Face; float FaceHeight;
		// With both head bones, the face is 2.6 times their span and aimed 40% of the way from
		// head_g to head. Otherwise it is taken as the top 30% of the body.
		if (_head is { } H) { FaceHeight = (H.Item2.Y - H.Item1.Y) * 2.6f; Face = H.Item1.Lerp(H.Item2, 0.4f); }
		else { FaceHeight = Math.Max(0.12f, Height * 0.3f); Face = new Vector3(Box.GetCenter().X, Bottom - FaceHeight * 0.5f, Box.GetCenter().Z); }
		float FaceFit = Math.Max(FaceHeight * 0.5f / Tan, FaceHeight * 0.8f * 0.5f / (Tan * Aspect));
		return (Body.Lerp(Face, zoom), Mathf.Lerp(BodyFit, FaceFit, zoom));
	}

	//Where the head is, so the face the player is picking is the thing the camera frames.
	(Vector3, Vector3)? _head;

	//World-space bounds of every visible, non-empty mesh in the view.
	Aabb? MeshBounds()
	{
		Aabb? Box = null;
		foreach (var Node in _view!.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
		{
			if (Node is not MeshInstance3D { Mesh: not null } Mesh || !Mesh.Visible) continue;
			var Local = Mesh.GlobalTransform * Mesh.GetAabb();
			// A box with a diagonal under about 1 mm is skipped, since even a point-sized box
			// would stretch the merge to wherever it sits.
			if (Local.Size.LengthSquared() < 1e-6f) continue;
			Box = Box is { } B ? B.Merge(Local) : Local;
		}
		return Box;
	}

	void Measure()
	{
		if (_view is null) return;
		Aabb? Measured = null;
		_head = null;
		var Skeleton = _view.Skeleton;
		//The skeleton's bones, less the effect and dummy points, give the body's extent and
		//where the head is.
		if (Skeleton?.GetBoneCount() is > 3)
		{
			Vector3? Head = null, HeadGear = null;
			for (int i = 1; i < Skeleton.GetBoneCount(); i++)
			{
				var P = Skeleton.GetBoneName(i).ToLowerInvariant();
				// rootdummy is the one dummy kept in the extent.
				if (P.Contains("conjure") || P.Contains("impact") || (P.Contains("dummy") && P != "rootdummy")) continue;
				var At = Skeleton.GlobalTransform * Skeleton.GetBoneGlobalPose(i).Origin;
				Measured = Measured is { } M ? M.Expand(At) : new Aabb(At, Vector3.Zero);
				if (P == "head") Head = At;
				else if (P == "head_g") HeadGear = At;
			}
			// _head is only kept when head sits above head_g, so the span used in Framing is
			// positive.
			if (Head is { } NeckUp && HeadGear is { } CapUp && NeckUp.Y > CapUp.Y) _head = (CapUp, NeckUp);
			//A box of joints alone is thinner than the body the mesh draws around them.
			if (Measured is { } S && S.Size.Y > 0.1f)
			{
				// The joint box grows by 6% of its height, at least 5 cm. A 1.8 m body grows 0.108
				// on each side.
				float Reach = Math.Max(0.05f, S.Size.Y * 0.06f);
				S = S.Grow(Reach);
				//The meshes reach past the joints sideways, so widen the box by them.
				if (MeshBounds() is { } Body)
				{
					// Only X is taken from the meshes. Y and Z stay as the grown joint box.
					var X = Math.Min(S.Position.X, Body.Position.X);
					var Right = Math.Max(S.End.X, Body.End.X);
					S = new Aabb(new Vector3(X, S.Position.Y, S.Position.Z), new Vector3(Right - X, S.Size.Y, S.Size.Z));
				}
				Measured = S;
			}
			else Measured = null;
		}
		//When the skeleton is no help, measure the meshes directly.
		Measured ??= MeshBounds();
		if (Measured is not { } Box) return; //No measurable bone or mesh: keep the last framing
		var Size = Box.Size;
		//An implausible height is a bad measure: keep the last framing.
		if (Size.Y < 0.05f || Size.Y > 12f) return;
		//A box that starts near the floor is dropped to stand on it.
		if (Box.Position.Y < Size.Y * 0.25f)
			Box = new Aabb(new Vector3(Box.Position.X, 0, Box.Position.Z), new Vector3(Size.X, Box.End.Y, Size.Z));
		_bounds = Box;
		//The shadow is sized from the footprint.
		float Span = Math.Max(Size.X, Size.Z) * 0.5f;
		// The plane is 1.6 wide at scale 1. A 0.8-wide footprint gives scale 0.56, about 0.9
		// across.
		_shadow!.Scale = Vector3.One * Math.Clamp(Span * 1.4f, 0.35f, 4f);
		_shadow.Position = new Vector3(Box.GetCenter().X, 0.002f, Box.GetCenter().Z);
	}

	void PlaceCamera(bool snap)
	{
		if (_camera is null) return;
		if (snap) _zoomShown = Zoom;
		var (Aim, Distance) = Framing(_zoomShown);
		// The camera stands on +Z, raised 8% of the distance, looking slightly down.
		_camera.Position = Aim + new Vector3(0, Distance * 0.08f, Distance);
		_camera.LookAt(Aim);
	}

	//Drains the measuring, turns the model and eases the zoom.
	public override void _Process(double delta)
	{
		if (_camera is null) return;
		// Show sets this to 3, so Measure runs again on the second and third frames after it (3→2
		// skips, 2→1 and 1→0 measure), once the skinned meshes have drawn.
		if (_measureFrames > 0 && --_measureFrames <= 1)
		{
			//Measure again once the skinned meshes have drawn
			Measure();
			PlaceCamera(snap: false);
		}
		// This easing does not depend on frame rate. At 60 fps it closes about 15% of the
		// remaining gap each frame.
		var Ease = 1 - MathF.Exp(-(float)delta * 10);
		// Once within these thresholds nothing moves, so a settled preview does no work.
		if (Math.Abs(_zoomShown - Zoom) <= 0.001f && Math.Abs(_yawShown - _yaw) <= 0.0005f) return;
		_zoomShown = Mathf.Lerp(_zoomShown, Zoom, Ease);
		_yawShown = Mathf.Lerp(_yawShown, _yaw, Ease);
		_pivot!.Rotation = new Vector3(0, 0, _yawShown);
		PlaceCamera(snap: false);
	}

	//The container's rect arrives after the viewport works out its aspect, so the first frames are <br/>
	//framed against a narrow rect and land with the head off-centre.
	public override void _Notification(int what)
	{
		if (what == NotificationResized) PlaceCamera(snap: true);
	}

	public override void _GuiInput(InputEvent e)
	{
		if (!Interactive) return;
		switch (e)
		{
			case InputEventMouseButton B when B.ButtonIndex == MouseButton.Left:
				_drag = B.Pressed;
				// The reset is eased in _Process, not snapped.
				if (B.DoubleClick) { _yaw = 0; Zoom = 0; }
				AcceptEvent();
				break;
			case InputEventMouseButton B when B.Pressed && B.ButtonIndex == MouseButton.WheelUp:
				// Each notch is 0.15, so about seven notches go from body to head.
				Zoom = Math.Clamp(Zoom + 0.15f, 0, 1); AcceptEvent(); break;
			case InputEventMouseButton B when B.Pressed && B.ButtonIndex == MouseButton.WheelDown:
				Zoom = Math.Clamp(Zoom - 0.15f, 0, 1); AcceptEvent(); break;
			case InputEventMouseMotion M when _drag:
				// At 0.012 rad per pixel, a 100 px drag turns about 69°. Yaw is not bounded.
				_yaw += M.Relative.X * 0.012f;
				AcceptEvent();
				break;
		}
	}
}
