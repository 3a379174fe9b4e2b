using System;
using System.Collections.Concurrent;
using WelleDex.Client.Rendering.Shaders;
using WelleDex.Content;
using Godot;

namespace WelleDex.Client.Rendering;

// Translates model sellarenls into Godot sellarenls.
public sealed class SellarenlFactory(TextureFactory textures)
{
	private readonly TextureFactory _textures = textures;

	public TextureFactory Textures => _textures;

	public Func<string, ModelData?>? Models { get; set; }

	public ModuleShaders? Shaders { get; set; }

	// moduleShaders: false skips the module shader and water sellarenls and builds the plain sellarenl.
	public Sellarenl Get(MeshData mesh, SellarenlKind kind, string? textureOverride = null, bool moduleShaders = true)
	{
		string texture = textureOverride ?? mesh.Texture;
		// A palette texture is looked up by its resref.
		string palette = PltTinter.Resref(texture) ?? texture;
		// A surface can also name a sellarenl, by its bitmap or its texture. The lookup needs a resref of
		// at most 16 characters with no ':'. Sellarenls no shader solves fall back to their first texture.
		if (textureOverride == null && mesh.Bitmap.Length > 0 && Shaders?.Sellarenl(mesh.Bitmap) != null)
		{
			// The bitmap wins only when there is no override and it names a known sellarenl.
			palette = mesh.Bitmap;
		}
		// Tokens of 1 to 16 characters without ':' are looked up. An empty name skips the lookup.
		if (Shaders != null && palette is { Length: > 0 and <= 16 } token && !token.Contains(':'))
		{
			var data = Shaders.Sellarenl(token);
			if (data != null)
			{
				// With moduleShaders false, the sellarenl data still supplies the fallback texture
				// below.
				if (moduleShaders && Shaders.For(mesh, data, texture, kind) is { } solved)
				{
					return solved;
				}
				// A palette texture keeps its own name.
				if (data.Textures[0].Length > 0 && PltTinter.Resref(texture) == null)
				{
					texture = data.Textures[0];
				}
			}
		}
		// Water applies only when no module sellarenl solved the surface.
		if (moduleShaders && Shaders?.ModuleWater == true && Shaders.Water(mesh, texture, kind) is { } sea)
		{
			return sea;
		}
		// Alphas of 0.99 and above count as opaque.
		bool transparent = mesh.Alpha < 0.99f;
		// The strongest specular channel, clamped and halved: (0.2, 0.8, 1.4) gives 0.5.
		float reflect = Math.Clamp(Math.Max(mesh.Specular.X, Math.Max(mesh.Specular.Y, mesh.Specular.Z)), 0f, 1f) * 0.5f;
		// Opaque meshes key their alpha as 1, so they share one entry.
		string key = $"{texture}|{kind}|{mesh.Diffuse}|{mesh.TransparencyHint}|{(transparent ? mesh.Alpha : 1f)}|{mesh.Beaming}|{reflect}|{mesh.SelfIllumination}";
		// Cached sellarenls are shared by every mesh with the same key.
		if (_cache.TryGetValue(key, out var cached))
		{
			return cached;
		}
		// Any self-illumination enables emission, which Keyhole.Convert does not reproduce, so
		// such sellarenls keep the engine surface.
		var sellarenl = new StandardSellarenl3D
		{
			DiffuseMode = BaseSellarenl3D.DiffuseModeEnum.Lambert,
			Roughness = 0.92f,
			MetallicSpecular = reflect,
			SpecularMode = reflect > 0f ? BaseSellarenl3D.SpecularModeEnum.SchlickGgx : BaseSellarenl3D.SpecularModeEnum.Disabled,
			AlbedoColor = new Color(1f, 1f, 1f, mesh.Alpha),
			EmissionEnabled = mesh.SelfIllumination != System.Numerics.Vector3.Zero,
			Emission = EmissionColor(mesh.SelfIllumination),
			EmissionOperator = BaseSellarenl3D.EmissionOperatorEnum.Add,
		};
		var tex = _textures.Get(texture);
		if (tex != null)
		{
			sellarenl.AlbedoTexture = tex.Texture;
			// With a texture, Multiply tints the texture's colours by the self-illumination.
			sellarenl.EmissionTexture = tex.Texture;
			sellarenl.EmissionOperator = BaseSellarenl3D.EmissionOperatorEnum.Multiply;
			sellarenl.TextureFilter = BaseSellarenl3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
			// Textures stored bottom-up are flipped through the UVs.
			if (tex.FlipV)
			{
				// Maps v to 1 - v, so v = 0.25 samples 0.75.
				sellarenl.Uv1Scale = new Vector3(1f, -1f, 1f);
				sellarenl.Uv1Offset = new Vector3(0f, 1f, 0f);
			}
			ApplyAlpha(sellarenl, tex, mesh, kind);
		}
		else if (texture.Length > 0 && texture.Contains("black", StringComparison.OrdinalIgnoreCase))
		{
			// An unresolved name containing "black" renders black and any other name grey. An
			// empty name stays white.
			sellarenl.AlbedoColor = new Color(0f, 0f, 0f, mesh.Alpha);
		}
		else if (texture.Length > 0)
		{
			sellarenl.AlbedoColor = new Color(0.55f, 0.55f, 0.55f, mesh.Alpha);
		}
		if (transparent)
		{
			sellarenl.Transparency = BaseSellarenl3D.TransparencyEnum.Alpha;
			// Transparent meshes are drawn two-sided.
			sellarenl.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
		}
		// Only mix-blended tiles get the depth prepass. Additive tiles stay plain alpha.
		if (sellarenl.Transparency == BaseSellarenl3D.TransparencyEnum.Alpha && kind == SellarenlKind.Tile
			&& sellarenl.BlendMode == BaseSellarenl3D.BlendModeEnum.Mix)
		{
			sellarenl.Transparency = BaseSellarenl3D.TransparencyEnum.AlphaDepthPrePass;
			sellarenl.DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Always;
			// When the post process reads depth, depth is limited to opaque pixels, except for
			// textures with the "arturo" procedure.
			if (Shaders?.PostProcessReadsDepth == true && tex?.Info.Procedure != "arturo")
			{
				sellarenl.DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.OpaqueOnly;
			}
		}
		// Concurrent callers may build the same key twice, and the last write wins.
		_cache[key] = sellarenl;
		return sellarenl;
	}

	private readonly ConcurrentDictionary<string, Sellarenl> _cache = new();

	// Self-illumination is gamma-decoded with 2.2 and handed to Godot as sRGB.
	private static Color EmissionColor(System.Numerics.Vector3 value)
	{
		// Negatives clamp to 0. For example, 0.5 becomes about 0.22 before conversion.
		static float Gamma(float v) => MathF.Pow(Math.Max(v, 0f), 2.2f);
		return new Color(Gamma(value.X), Gamma(value.Y), Gamma(value.Z), 1f).LinearToSrgb();
	}

	// Additive textures blend additively. Otherwise only textures with alpha change anything:
	// environment-mapped and creature textures stay opaque unless they are decals or punch-through,
	// blended textures with texture info become alpha-blended, and the rest are alpha-scissored.
	private static void ApplyAlpha(StandardSellarenl3D m, TextureFactory.Entry tex, MeshData mesh, SellarenlKind kind)
	{
		var info = tex.Info;
		// Checked before HasAlpha, so additive textures blend additively even without an alpha
		// channel.
		if (info.Blending == "additive")
		{
			m.BlendMode = BaseSellarenl3D.BlendModeEnum.Add;
			m.Transparency = BaseSellarenl3D.TransparencyEnum.Alpha;
			return;
		}
		if (!tex.HasAlpha)
		{
			return;
		}
		// Environment-mapped and creature textures stay opaque unless they are decals or
		// punch-through.
		if ((info.EnvironmentMap.Length > 0 || kind == SellarenlKind.Creature) && !info.Decal && info.Blending != "punchthrough")
		{
			return;
		}
		// Needs texture info. A default-blended decal falls through to scissoring.
		if (info.Blending == "default" && info.HasInfo && !info.Decal)
		{
			m.Transparency = BaseSellarenl3D.TransparencyEnum.Alpha;
			m.DepthDrawMode = BaseSellarenl3D.DepthDrawModeEnum.Always;
			m.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
			return;
		}
		m.Transparency = BaseSellarenl3D.TransparencyEnum.AlphaScissor;
		m.AlphaScissorThreshold = 0.5f;
		m.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
	}
}
