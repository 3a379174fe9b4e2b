using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// A live 3D preview of the player's character — the controlled
/// creature cloned into its own little world and lit from a fixed
/// studio rig. It mirrors the controlled creature's Appearance, so
/// the preview follows appearance changes, and it rotates by dragging.
/// </summary>
public partial class PaperDollPreview : Control
{
    public ClientSession Session;

    float _yaw = 0.35f;
    SubViewportContainer _container;
    SubViewport _viewport;
    Node3D _pivot;
    CreatureView _view;
    Appearance _shown;
    bool _drag;

    public override void _Ready()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;   // drag-to-rotate over the viewport
        MouseDefaultCursorShape = CursorShape.Drag;

        // a warm radial vignette, behind it
        var frame = new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Colors = new[] { new Color(0.34f, 0.27f, 0.18f, 0.55f), new Color(0.12f, 0.12f, 0.15f, 0f) },
                Offsets = new float[] { 0f, 1f },
            },
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.42f),
            FillTo = new Vector2(0.5f, 1.05f),
            Width = 256,
            Height = 256,
        };
        var backing = new TextureRect
        {
            Texture = frame,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        backing.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backing);

        // a faint shadow pooling under where the paper doll stands
        AddChild(new FloorShadow
        {
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorLeft = 0.18f, AnchorRight = 0.82f, AnchorTop = 0.86f, AnchorBottom = 0.95f,
        });

        // The container ignores the mouse so drags reach this control's _GuiInput.
        _container = new SubViewportContainer
        {
            Stretch = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _container.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_container);

        // Its own world keeps the clone and the studio lights out of the game scene.
        _viewport = new SubViewport
        {
            OwnWorld3D = true,
            TransparentBg = true,
            Msaa3D = Viewport.Msaa.Msaa4X,
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenParentVisible,
        };
        _container.AddChild(_viewport);

        // soft studio lighting: a flat ambient base, one key, one cool fill
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.6f, 0.58f, 0.56f),
            AmbientLightEnergy = 0.8f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        _viewport.AddChild(new WorldEnvironment { Environment = env });
        _viewport.AddChild(new DirectionalLight3D
        {
            LightEnergy = 1.35f,
            LightColor = new Color(1.0f, 0.93f, 0.82f),
            RotationDegrees = new Vector3(-30, 35, 0),
        });
        _viewport.AddChild(new DirectionalLight3D
        {
            LightEnergy = 0.5f,
            LightColor = new Color(0.7f, 0.8f, 1.0f),
            RotationDegrees = new Vector3(-10, -140, 0),
        });
        _viewport.AddChild(new DirectionalLight3D
        {
            LightEnergy = 0.9f,
            LightColor = new Color(1.0f, 0.85f, 0.6f),   // warm fill from behind
            RotationDegrees = new Vector3(-20, 180, 0),
        });

        // the content's +Z-up turned to Godot's +Y-up
        var zup = new Node3D { RotationDegrees = new Vector3(-90, 0, 0) };
        _viewport.AddChild(zup);

        // The pivot sits under the Z-up node, so turning it about its Z axis spins the figure
        // about its own vertical.
        _pivot = new Node3D { Rotation = new Vector3(0, 0, _yaw) };
        zup.AddChild(_pivot);

        var camera = new Camera3D
        {
            Fov = 30f,   // gentle — a full-length figure, not a face close-up
            Current = true,
        };
        _viewport.AddChild(camera);
        // 0.93 lowers the framed point off the character's head so its
        // feet and crotch sit level-ish with the window's vertical
        // centre — the radial backing and the floor shadow then both
        // read as the doll's own footprint.
        camera.Position = new Vector3(0, 1.05f, 4.0f);
        camera.LookAt(new Vector3(0, 0.93f, 0), Vector3.Up);
    }

    public override void _Process(double delta)
    {
        // Session must be assigned before this control first processes. Hidden frames skip all
        // work.
        if (!IsVisibleInTree() || Session.Content is not { } content) return;
        if (Session.Controlled is not CreatureView cv || cv.CurrentAppearance is not { } app) return;

        // Compared with the last appearance built, so the figure is rebuilt only on a change.
        // _shown starts null, so the first frame with an appearance always builds.
        if (app != _shown)
        {
            _shown = app;
            // Once created, the clone is kept and rebuilt in place, so only one view ever hangs
            // off the pivot.
            if (_view != null)
                _view.Rebuild(app, content);
            else
            {
                // A local spawn message with a fixed id of 2147483633 (int.MaxValue - 14) and an
                // empty name. Only the appearance comes from the controlled creature.
                var s = new SpawnMessage
                {
                    ObjectId = (uint)int.MaxValue - 14,
                    Kind = ObjectKind.Creature,
                    Tag = "paperdoll",
                    Name = "",
                    Appearance = app,
                    Facing = -System.MathF.PI / 2f,
                };
                _view = CreatureView.Create(s, content);
                _pivot.AddChild(_view);
            }
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Dragging lasts only while the left button is held; any other button leaves it unchanged.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            _drag = mb.Pressed;
        else if (e is InputEventMouseMotion mm && _drag)
        {
            // At 0.012 rad per pixel, a 100-pixel drag turns the figure about 1.2 rad, near 69
            // degrees.
            _yaw += mm.Relative.X * 0.012f;
            _pivot.Rotation = new Vector3(0, 0, _yaw);
        }
    }

    /// <summary>
    /// A cheap soft shadow: concentric faded ellipses, no 3D shadow
    /// pass needed.
    /// </summary>
    partial class FloorShadow : Control
    {
        public override void _Draw()
        {
            var c = Size / 2;
            // concentric ellipses, faded outward — each ring squashed
            // flat vertically with a transform
            for (int i = 6; i >= 1; i--)
            {
                // The rings go from full radius (f = 1) down to a sixth, largest first. Where all
                // six overlap at alpha 0.07, the centre reaches about 0.35 opacity (1 - 0.93^6).
                float f = i / 6f;
                DrawSetTransform(c, 0, new Vector2(1f, 0.28f));
                DrawCircle(Vector2.Zero, Size.X / 2 * f, new Color(0, 0, 0, 0.07f));
            }
            DrawSetTransform(c, 0, new Vector2(1f, 0.28f));
            DrawArc(Vector2.Zero, Size.X / 2, 0, Mathf.Tau, 64,
                    Palette.AccentDim with { A = 0.35f }, 1.5f, true);
        }
    }
}
