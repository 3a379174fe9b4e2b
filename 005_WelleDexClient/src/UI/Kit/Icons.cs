using Godot;
using FileAccess = Godot.FileAccess;

namespace WelleDex.Client.UI.Kit;

/// SVG icon assets, rasterized at use size and cached.
public static class Icons
{
    static readonly Dictionary<(string, int), Texture2D> Cache = new();

    public static Texture2D Get(string name, int size = 64)
    {
        // A missing icon is cached too, so its error prints only once per name and size.
        if (Cache.TryGetValue((name, size), out var cached))
            return cached;
        Texture2D? tex = null;
        var path = "res://Assets/Icons/" + name + ".svg";
        if (FileAccess.FileExists(path))
        {
            var image = new Image();
            // The scale is size/512, so a size of 64 gives 0.125.
            if (image.LoadSvgFromString(FileAccess.GetFileAsString(path), size / 512f) == Error.Ok)
            {
                image.GenerateMipmaps(false);
                tex = ImageTexture.CreateFromImage(image);
            }
        }
        else
            GD.PrintErr($"[ui] icon {name} not found");
        Cache[(name, size)] = tex;
        return tex;
    }

    /// A tintable icon control.
    public static TextureRect Rect(string name, int size, Color? tint = null) => new()
    {
        Texture = Get(name, Math.Max(32, size * 2)),
        CustomMinimumSize = new Vector2(size, size),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        SelfModulate = tint ?? Palette.TextSecondary,
        MouseFilter = Control.MouseFilterEnum.Ignore
    };
}
