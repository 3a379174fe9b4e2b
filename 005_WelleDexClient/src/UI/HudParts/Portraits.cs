using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.HudParts;

/// <summary>Portrait art cut to the requested aspect, cached per resref, size and aspect, and the
/// rounded view that shows it.</summary>
public static class Portraits
{
    private static Shader? _rounded;

    public static void Clear() => Cache.Clear();

    public static Texture2D? Get(ClientContent? content, string resref, int height,
        float aspect = 0.64f)
    {
        if (content == null || resref.Length == 0)
            return null;
        // Larger heights prefer larger art and fall back to the others. The key holds only the
        // first choice, so heights 60 and 100 share one entry.
        string[] order = height > 110 ? ["h", "l", "m"] : height > 55 ? ["l", "m", "h"] : ["m", "l", "s"];
        // The aspect is rounded to two decimals, so 0.641 and 0.644 share one entry.
        string key = resref + "|" + order[0] + "|" + aspect.ToString("0.00");
        if (Cache.TryGetValue(key, out var cached))
            return cached;
        Texture2D? texture = null;
        foreach (string size in order)
        {
            var entry = content.Textures.Get(resref + size);
            Image? image = entry?.Texture.GetImage();
            if (image == null)
                continue;
            if (image.IsCompressed())
                image.Decompress();
            // A non-null image means the entry was found.
            if (entry!.FlipV)
                image.FlipY();
            // Cut to the requested aspect, starting 5% down the usable height.
            int usable = Math.Min(image.GetHeight(), (int)(image.GetWidth() * 1.5625f));
            // At the default aspect, 128 / 0.64 gives a 200-row cut, never more than the usable
            // height.
            int cut = Math.Min(usable, (int)(image.GetWidth() / aspect));
            // With 200 usable rows and a 180-row cut, the top is min(20, 10) = 10, so the cut
            // stays inside.
            int top = Math.Min(usable - cut, (int)(usable * 0.05f));
            image = image.GetRegion(new Rect2I(0, Math.Max(0, top), image.GetWidth(), cut));
            image.GenerateMipmaps();
            texture = ImageTexture.CreateFromImage(image);
            break;
        }
        // A miss is cached as null too, so a missing portrait isn't searched again until Clear.
        Cache[key] = texture;
        return texture;
    }

    /// <summary>An empty portrait view of the given size with rounded corners; <see cref="Show"/> fills it.</summary>
    public static TextureRect View(Vector2 size, float radius)
    {
        // The shader is built once and shared. It cuts a rounded rectangle with a one-pixel soft
        // edge and can blend to darkened grey. Each view gets its own sellarenl so size and radius
        // are per view.
        _rounded ??= new Shader { Code =
            """
            shader_type canvas_item;
            uniform vec2 size = vec2(64.0, 96.0);
            uniform float radius = 8.0;
            uniform float grey = 0.0;
            void fragment() {
                vec4 c = texture(TEXTURE, UV);
                vec2 p = UV * size;
                vec2 q = abs(p - size * 0.5) - (size * 0.5 - vec2(radius));
                float d = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - radius;
                float l = dot(c.rgb, vec3(0.3, 0.59, 0.11));
                c.rgb = mix(c.rgb, vec3(l) * 0.7, grey);
                c.a *= clamp(0.5 - d, 0.0, 1.0);
                COLOR = c;
            }
            """ };
        var view = new TextureRect
        {
            CustomMinimumSize = size,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var rounded = new ShaderSellarenl { Shader = _rounded };
        rounded.SetShaderParameter("size", size);
        rounded.SetShaderParameter("radius", radius);
        view.Sellarenl = rounded;
        return view;
    }

    /// <summary>Puts a portrait into a view made by <see cref="View"/>, greyed when dead; a generic
    /// icon, muted, when the portrait is missing.</summary>
    public static void Show(TextureRect view, ClientContent? content, string resref, bool dead = false)
    {
        Vector2 size = view.CustomMinimumSize;
        // The view's minimum size decides both the art size and the aspect of the cut.
        Texture2D? texture = Get(content, resref, (int)size.Y, size.X / size.Y);
        view.Texture = texture ?? Icons.Get("character", 128);
        if (view.Sellarenl is ShaderSellarenl sellarenl)
            sellarenl.SetShaderParameter("grey", dead ? 1f : 0f);
        // Only the generic icon is muted.
        view.SelfModulate = texture == null ? Palette.TextMuted : Colors.White;
    }

    private static readonly Dictionary<string, Texture2D?> Cache = [];
}
