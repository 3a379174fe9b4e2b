/*
 * Holds the graphics menu values, with defaults set by the property initializers. ApplyPreset
 * rewrites the detail fields from a single level and leaves window, frame and colour settings
 * alone. Normalize repairs loaded values by clamping numbers into ranges and resetting undefined
 * enum values to the same defaults the initializers use.
 */
namespace WelleDex.Client.Preferences;

/// <summary>preferences backing the graphics menus (window mode/resolution, detail, effects)
/// zero is "use the display size" for Width/Height</summary>
public sealed class GraphicsSettings
{
    /// <summary>one-click detail preset (0 low, 1 medium, 2 high, anything else ultra)</summary>
    public void ApplyPreset(int level)
    {
        // A negative level takes the ultra branch in each switch, but Ssao and Glow stay off
        // because they use comparisons; for example, -1 gives Ultra shadows and X4 with no SSAO or
        // glow.
        Shadows = level switch { 0 => ShadowQuality.Low, 1 => ShadowQuality.Medium, 2 => ShadowQuality.High, _ => ShadowQuality.Ultra };
        Msaa = level switch { 0 => Msaa.Off, 1 => Msaa.X2, 2 => Msaa.X2, _ => Msaa.X4 };
        // Level 0 turns MSAA off and uses FXAA in its place.
        PostAntiAlias = level == 0 ? PostAntiAlias.Fxaa : PostAntiAlias.Off;
        Ssao = level >= 2;
        Glow = level >= 1;
        TextureFiltering = level switch { 0 => TextureFiltering.Aniso2, 1 => TextureFiltering.Aniso4, 2 => TextureFiltering.Aniso8, _ => TextureFiltering.Aniso16 };
        // 0.77 lies inside the 0.5..2 range that Normalize enforces, so a preset survives
        // normalizing.
        RenderScale = level == 0 ? 0.77f : 1f;
    }

    public WindowMode WindowMode { get; set; } = WindowMode.Windowed;
    /// <summary>window size; 0 = use the display size</summary>
    public int Width { get; set; } = 0;
    public int Height { get; set; } = 0;

    public bool VSync { get; set; } = true;
    public int FrameCap { get; set; } = 0;

    public float RenderScale { get; set; } = 1f;
    public Upscaler Upscaler { get; set; } = Upscaler.Fsr1;
    public float Sharpness { get; set; } = 0.2f;
    public Msaa Msaa { get; set; } = Msaa.X2;
    public PostAntiAlias PostAntiAlias { get; set; } = PostAntiAlias.Off;

    public ShadowQuality Shadows { get; set; } = ShadowQuality.High;
    public TextureFiltering TextureFiltering { get; set; } = TextureFiltering.Aniso8;
    public bool Ssao { get; set; } = true;
    public bool Glow { get; set; } = true;
    public bool Keyholing { get; set; } = true;

    public float Brightness { get; set; } = 1f;
    public float Gamma { get; set; } = 2.2f;

    /// <summary>frame caps offered: 0 = unlimited</summary>
    public static readonly int[] FrameCaps = [0, 30, 60, 75, 90, 120, 144, 165, 240];

    internal void Normalize()
    {
        // Both sizes reset together if either is invalid: 800x300 becomes 0x0 because the height
        // is under 360, while 0x1080 stays as it is.
        if (Width < 0 || Height < 0 || (Width > 0 && Width < 640) || (Height > 0 && Height < 360)) { Width = Height = 0; }
        // The upper cap applies to each side on its own, so 20000x1080 becomes 16384x1080.
        Width = Math.Min(Width, 16384);
        Height = Math.Min(Height, 16384);
        // Any cap from 0 to 1000 is kept, even one not listed in FrameCaps.
        FrameCap = Math.Clamp(FrameCap, 0, 1000);
        RenderScale = GameSettings.Clamp(RenderScale, 0.5f, 2f);
        Sharpness = GameSettings.Clamp(Sharpness, 0f, 2f);
        Brightness = GameSettings.Clamp(Brightness, 0.5f, 1.5f);
        Gamma = GameSettings.Clamp(Gamma, 1.6f, 2.8f);
        // unknown enum values (hand-edited/future file) fall back to the defaults above
        if (!Enum.IsDefined(WindowMode)) { WindowMode = WindowMode.Windowed; }
        if (!Enum.IsDefined(Upscaler)) { Upscaler = Upscaler.Fsr1; }
        if (!Enum.IsDefined(Msaa)) { Msaa = Msaa.X2; }
        if (!Enum.IsDefined(PostAntiAlias)) { PostAntiAlias = PostAntiAlias.Off; }
        if (!Enum.IsDefined(Shadows)) { Shadows = ShadowQuality.High; }
        if (!Enum.IsDefined(TextureFiltering)) { TextureFiltering = TextureFiltering.Aniso8; }
    }
}
