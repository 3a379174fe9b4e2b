namespace WelleDex.Content;

public enum TextureFormat
{
    /// <summary>4 bytes per pixel; byte 2 is blue.</summary>
    Rgba8,
    Rgb8,
    /// <summary>Single channel luminance.</summary>
    L8,
    Dxt1,
    Dxt3,
    Dxt5
}

/// <summary>
/// Everything a TXI file can carry.
/// </summary>
public sealed class TextureInfo
{
    public float Fps;
    /// <summary>
    /// Both default to 1, not 0.
    /// </summary>
    public int NumX = 1, NumY = 1;
    public string Blending = "default";
    public string EnvironmentMap = "";
    public string BumpMap = "";
    public string Procedure = "";
    public string BumpyShiny = "";
    public bool Decal;
    public int ProcedureType;
    public bool HasInfo;
    // TTF rendering traits.
    public float TtfContrast = 1f;
    public float TtfOutlineBrightness;
    public float TtfOutlineOpacity = 0.35f;
    public float FontSpacingR;
}

public sealed class TextureData
{
    public int Width, Height;
    public TextureFormat Format;
    /// <summary>Pixel bytes; see <see cref="Format"/> for the layout.</summary>
    public byte[] Data = [];
    public int MipCount = 1;
    public bool HasAlpha;
    public bool FlipV;
    /// <summary>
    /// Starts as a fresh instance, so readers need no null check unless null is assigned.
    /// </summary>
    public TextureInfo Info = new();
}

public sealed class PaletteTextureData
{
    public int Width, Height;
    /// <summary>
    /// Both start empty, and nothing here ties their lengths to Width and Height.
    /// </summary>
    public byte[] Shades = [];
    public byte[] Layers = [];
}
