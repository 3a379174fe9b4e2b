/*
 * Builds a Godot control that stacks a radial-gradient backdrop, a CreaturePreview, a darkening
 * band with a two-line caption along the bottom, and a top-right bar of zoom buttons. Create makes
 * and builds the stage in one step. Afterwards SetCaption shows or hides the caption and its band
 * together, and ZoomButtons toggles the zoom bar.
 */
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
///     A framed creature preview: a themed stage behind a drag/zoom
///     <see cref="CreaturePreview"/>, with an overlaid caption and optional
///     body/face zoom buttons.
/// </summary>
public partial class PreviewStage : Control
{
    /// <summary>
    /// Public so callers can drive the preview directly; Build assigns it, so it is non-null only
    /// once Create has run.
    /// </summary>
    public CreaturePreview Preview = null!;

    /// <summary>
    /// Assigned once in Build and read by SetCaption and the ZoomButtons setter.
    /// </summary>
    VBoxContainer _caption = null!;
    HBoxContainer _zoomBar = null!;
    Label _title = null!;
    Label _subtitle = null!;
    Control _captionBand = null!;

    /// <summary>A stage around a freshly built preview: the name/class caption
    ///     laid across its bottom edge, with body/face zoom buttons in the
    ///     top-right corner when <paramref name="zoomButtons"/> is set.</summary>
    public static PreviewStage Create(ClientContent? content, bool zoomButtons = false)
    {
        PreviewStage stage = new();
        stage.Build(content, zoomButtons);
        return stage;
    }

    /// <summary>
    /// Children draw in the order they are added: backdrop, then preview, then band and caption
    /// over the preview, with the zoom bar on top.
    /// </summary>
    void Build(ClientContent? content, bool zoomButtons)
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // Keeps a zoomed-in preview from drawing outside the stage's rectangle.
        ClipContents = true;

        // A warm glow grounding the figure on the stone flags: lit, like a
        // torch-lit floor, rather than a dead dark box behind it.
        Gradient g = new();
        // A new Gradient starts with two end points, so indices 0 and 1 here set the centre and
        // edge colours; this has to happen before AddPoint inserts the 0.45 stop between them.
        g.SetColor(0, new Color(0.2f, 0.17f, 0.13f, 1f));
        g.SetColor(1, new Color(0.035f, 0.04f, 0.055f, 1f));
        g.AddPoint(0.45f, new Color(0.09f, 0.085f, 0.085f, 1f));
        // The radial fill centres slightly above the middle at (0.5, 0.42) with a radius of about
        // 0.87, so the bottom corners at about 0.77 away never quite reach the darkest colour. The
        // 128-pixel texture is scaled to fill the stage.
        AddChild(new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = g, Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.42f), FillTo = new Vector2(1.15f, 1.0f),
                Width = 128, Height = 128
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            AnchorRight = 1, AnchorBottom = 1,
            MouseFilter = MouseFilterEnum.Ignore
        });

        Preview = new CreaturePreview
        {
            Content = content, AnchorRight = 1, AnchorBottom = 1,
            TooltipText = "Drag to turn · wheel to zoom · double-click to reset"
        };
        AddChild(Preview);

        // Readability band behind the name/class text overlaid on the bottom
        // edge of the stage.
        Gradient band = new();
        band.SetColor(0, new Color(0f, 0f, 0f, 0f));
        band.SetColor(1, new Color(0f, 0f, 0f, 0.78f));
        // The band is 74 px tall at the bottom edge and fades from clear to 0.78 alpha. Ignoring
        // the mouse lets drags and wheel input pass through it to the preview beneath.
        _captionBand = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = band, Fill = GradientTexture2D.FillEnum.Linear,
                FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1),
                Width = 4, Height = 64
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            AnchorTop = 1, AnchorRight = 1, AnchorBottom = 1,
            OffsetTop = -74,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        AddChild(_captionBand);

        // The caption sits from 58 px to 10 px above the bottom, inset 14 px each side and inside
        // the band. End alignment keeps the text pinned to the bottom.
        _caption = new VBoxContainer
        {
            AnchorTop = 1, AnchorRight = 1, AnchorBottom = 1,
            OffsetTop = -58, OffsetLeft = 14, OffsetRight = -14, OffsetBottom = -10,
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End
        };
        _caption.AddThemeConstantOverride("separation", 0);
        _title = Ui.Text("", Ui.TextStyle.Title);
        _title.ClipText = true;
        _title.MouseFilter = MouseFilterEnum.Ignore;
        _subtitle = Ui.Text("", Ui.TextStyle.Small, Palette.TextSecondary);
        _subtitle.ClipText = true;
        _subtitle.MouseFilter = MouseFilterEnum.Ignore;
        _caption.AddChild(_title);
        _caption.AddChild(_subtitle);
        _caption.Visible = false;
        AddChild(_caption);

        // A 118-by-28 px strip anchored to the right edge; End alignment packs the two buttons
        // against its right side.
        _zoomBar = new HBoxContainer
        {
            AnchorLeft = 1, AnchorRight = 1,
            OffsetLeft = -128, OffsetRight = -10, OffsetTop = 10, OffsetBottom = 38,
            Visible = zoomButtons,
            Alignment = BoxContainer.AlignmentMode.End
        };
        _zoomBar.AddThemeConstantOverride("separation", 4);
        AddChild(_zoomBar);
        _zoomBar.AddChild(ZoomButton("Body", 0f, "Show the whole body"));
        _zoomBar.AddChild(ZoomButton("Face", 1f, "Close-up of the head"));
    }

    Button ZoomButton(string text, float zoom, string tip)
    {
        // With no focus mode, a click leaves keyboard focus where it was.
        Button button = new()
        {
            Text = text, FocusMode = FocusModeEnum.None, TooltipText = tip,
            CustomMinimumSize = new Vector2(54, 26),
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        button.AddThemeStyleboxOverride("normal",
            Styles.Box(new Color(0, 0, 0, 0.45f), 13, Palette.LineStrong, 1, 8, 2, 0, 0.45f));
        button.AddThemeStyleboxOverride("hover",
            Styles.Box(new Color(0, 0, 0, 0.6f), 13, Palette.Accent, 1, 8, 2, 0, 0.45f));
        button.AddThemeStyleboxOverride("pressed",
            Styles.Box(Palette.AccentDim, 13, Palette.Accent, 1, 8, 2, 0, 0.45f));
        button.AddThemeFontSizeOverride("font_size", 12);
        // Each lambda captures its own zoom value (0 for Body, 1 for Face) and reads Preview only
        // when pressed.
        button.Pressed += () => Preview.Zoom = zoom;
        return button;
    }

    /// <summary>Shows or hides the body/face zoom buttons.</summary>
    public bool ZoomButtons
    {
        // Set-only; Create's zoomButtons argument supplies the starting state.
        set => _zoomBar.Visible = value;
    }

    /// <summary>The name/class caption badge; hidden while both are empty.</summary>
    public void SetCaption(string title, string subtitle)
    {
        _title.Text = title;
        _subtitle.Text = subtitle;
        // Both strings are read with Length, so null is not accepted. Hiding an empty subtitle
        // lets the bottom-aligned title drop to the lower edge.
        _subtitle.Visible = subtitle.Length > 0;
        // ("", "") hides the caption and band; ("Ash", "") shows both with only the title.
        _caption.Visible = _captionBand.Visible = title.Length > 0 || subtitle.Length > 0;
    }
}
