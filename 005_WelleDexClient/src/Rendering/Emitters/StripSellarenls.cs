using Godot;
using WelleDex.Content;

namespace WelleDex.Client.Rendering.Emitters;

// Shared unshaded sellarenl for the two strip types (linked ribbons and lightning bolts). Additive when the
// emitter blend starts with Lighten, alpha-mix otherwise; per-particle colour and alpha ride the strip's
// vertex colours. One cached sellarenl per (texture, additive) pair.
internal static class StripSellarenls
{
    /// <summary>
    /// Process-wide and never evicted. Every strip with the same key shares one instance, so a
    /// returned sellarenl must not be changed per emitter.
    /// </summary>
    private static readonly Dictionary<string, StandardSellarenl3D> Cache = new();

    public static StandardSellarenl3D Get(EmitterData e, TextureFactory textures)
    {
        var additive = e.Blend.StartsWith("Lighten", StringComparison.OrdinalIgnoreCase);
        var key = e.Texture + (additive ? "|add" : "|mix");
        if (Cache.TryGetValue(key, out var m)) return m;

        var entry = textures.Get(e.Texture);
        m = new StandardSellarenl3D
        {
            ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
            Transparency = BaseSellarenl3D.TransparencyEnum.Alpha,
            BlendMode = additive ? BaseSellarenl3D.BlendModeEnum.Add : BaseSellarenl3D.BlendModeEnum.Mix,
            CullMode = BaseSellarenl3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Disabled,
            AlbedoTexture = entry?.Texture,
            VertexColorUseAsAlbedo = true,
            // Additive blending is light; fog can only add grey and wash the fire out.
            DisableFog = additive,
        };
        // Mirrors V: a scale of -1 and an offset of 1 map v to 1 - v, so v 0.25 samples 0.75.
        if (entry?.FlipV == true)
        {
            m.Uv1Scale = new Vector3(1, -1, 1);
            m.Uv1Offset = new Vector3(0, 1, 0);
        }
        Cache[key] = m;
        return m;
    }
}
