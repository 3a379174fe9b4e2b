using Godot;
using WelleDex.Aurora.Textures;
using WelleDex.Content;

namespace WelleDex.Client.Rendering;

/// <summary>
/// Palette texture tinting: mask resref in, <c>plt:&lt;resref&gt;:&lt;hex&gt;</c> texture key out,
/// cached. The palette bitmaps are decoded once per name. <c>Paint</c> is the shared kernel;
/// <c>WithAlpha</c> is the variant that keeps the palette's alpha.
/// </summary>
public sealed class PltTinter
{
	public const int Layers = 10;

	static readonly string[] Palettes =
	[
		"pal_skin01", "pal_hair01", "pal_armor01", "pal_armor02", "pal_cloth01",
		"pal_cloth01", "pal_leath01", "pal_leath01", "pal_tattoo01", "pal_tattoo01",
	];

	readonly TextureFactory _textures;
	readonly Dictionary<string, (byte[] Data, int W, int H)?> _palettes = new(StringComparer.OrdinalIgnoreCase);

	public PltTinter(TextureFactory textures) => _textures = textures;

	public bool IsPalette(string resref) => resref.Length > 0
		&& _textures.Source.KindOf(resref) == TextureCache.Kind.Palette;

	/// <summary>True when the resref is empty or names no known texture.</summary>
	public bool IsMissing(string resref) => resref.Length == 0
		|| _textures.Source.KindOf(resref) == TextureCache.Kind.Missing;

	public static string? Resref(string key) =>
		key.StartsWith("plt:", StringComparison.OrdinalIgnoreCase) is false ? null
		: key.IndexOf(':', 4) is int at and > 4 ? key[4..at] : null;

	/// <summary>An opaque tint; the key carries the resref and the layer colors.</summary>
	public string? Tint(string resref, byte[] layerColors)
	{
		var key = $"plt:{resref}:{System.Convert.ToHexString(layerColors)}";
		// A failed paint caches nothing, so the next call tries again.
		return _textures.Cached(key) is not null || Paint(resref, layerColors, key, alpha: false) ? key : null;
	}

	/// <summary>The <c>plta:</c> variant of a <c>plt:</c> key, keeping the palette's alpha.</summary>
	public string? WithAlpha(string key)
	{
		var resref = Resref(key);
		if (resref is null)
			return null;
		var to = "plta:" + key[4..];
		if (_textures.Cached(to) is not null)
			return to;
		try
		{
			// The hex digits start after "plt:", the resref and its colon, so for resref "abc"
			// they begin at index 8. Digits that are not valid hex give null rather than an
			// exception.
			return Paint(resref, System.Convert.FromHexString(key[(5 + resref.Length)..]), to, alpha: true) ? to : null;
		}
		catch (FormatException)
		{
			return null;
		}
	}

	/// <returns>False when the palette texture is missing or too few layer colors are given.</returns>
	bool Paint(string resref, byte[] layerColors, string key, bool alpha)
	{
		var plt = _textures.Source.GetPalette(resref);
		// Only the first Layers colours are read. Extra bytes are ignored but still become part of
		// the key.
		if (plt is null || layerColors.Length < Layers)
			return false;
		var rgba = new byte[plt.Width * plt.Height * 4];
		for (var i = 0; i < plt.Width * plt.Height; i++)
		{
			// Layer values above 9 all use the last palette. The table has one name per layer, and
			// some layers share a bitmap.
			var palette = Palettes[Math.Min(plt.Layers[i], (byte)9)];
			// Without the palette bitmap the pixel falls back to an opaque grey of its shade.
			if (Palette(palette) is not (var data, var cols, var rows))
			{
				rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = plt.Shades[i];
				rgba[i * 4 + 3] = 255;
				continue;
			}

			// Row is the layer's chosen colour, clamped to the bitmap's rows; column scales the
			// 0–255 shade onto its width. With 64 columns, shade 200 gives column 50, and colour 3
			// gives byte offset (3 * 64 + 50) * 4 = 968.
			Array.Copy(
				data,
				(Math.Clamp(layerColors[Math.Min(plt.Layers[i], (byte)9)], 0, rows - 1) * cols + plt.Shades[i] * cols / 256) * 4,
				rgba,
				i * 4,
				4);
			if (!alpha)
				rgba[i * 4 + 3] = 255;
		}

		var image = Image.CreateFromData(plt.Width, plt.Height, false, Image.Format.Rgba8, rgba);
		// Alpha was forced to 255 above, and the Rgb8 conversion then drops the channel.
		if (!alpha)
			image.Convert(Image.Format.Rgb8);
		image.GenerateMipmaps();
		_textures.Put(key, image, hasAlpha: alpha);
		return true;
	}

	/// <summary>
	/// An inventory icon tinted with the given layer colors, cached under <paramref name="key"/>
	/// together with its canvas size.
	/// </summary>
	public TextureFactory.Entry? Icon(string key, string resref, byte[] colors)
	{
		var plt = _textures.Source.GetPalette(resref);
		// Icons need exactly Layers colours, while Tint accepts more.
		if (plt is null || colors.Length != Layers)
			return null;
		var rgba = PltIcon.Paint(plt, colors, IconPalette);
		var (cw, ch) = PltIcon.Canvas(plt.Width, plt.Height);
		return _textures.Put(key, Image.CreateFromData(plt.Width, plt.Height, false, Image.Format.Rgba8, rgba), true,
			new Vector2(cw, ch));
	}

	readonly Dictionary<string, PltIcon.Palette?> _iconPalettes = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>The palette bitmaps for icon painting, decoded once per name.</summary>
	PltIcon.Palette? IconPalette(string name)
	{
		if (_iconPalettes.TryGetValue(name, out var known))
			return known;
		PltIcon.Palette? bitmap = null;
		if (_textures.Source.Get(name) is TextureData data && TextureFactory.ToImage(data) is Image image)
		{
			if (image.IsCompressed())
				image.Decompress();
			image.ClearMipmaps();
			if (data.FlipV)
				image.FlipY();
			image.Convert(Image.Format.Rgba8);
			bitmap = new PltIcon.Palette(image.GetData(), image.GetWidth(), image.GetHeight());
		}

		return _iconPalettes[name] = bitmap;
	}

	(byte[] Data, int Width, int Height)? Palette(string name)
	{
		if (_palettes.TryGetValue(name, out var known))
			return known;
		(byte[] Data, int Width, int Height)? result = null;
		if (_textures.Source.Get(name) is TextureData data && TextureFactory.ToImage(data) is Image image)
		{
			if (image.IsCompressed())
				image.Decompress();
			image.ClearMipmaps();
			if (data.FlipV)
				image.FlipY();
			image.Convert(Image.Format.Rgba8);
			result = (image.GetData(), image.GetWidth(), image.GetHeight());
		}

		// Failures are cached too, so a missing palette is looked up only once.
		_palettes[name] = result;
		return result;
	}

	/// <summary>A copy of the model whose palette-backed parts carry the tinted texture; the model
	/// itself when it has no such parts.</summary>
	public ModelData TintModel(ModelData model, byte[] layerColors)
	{
		// With no palette-backed parts the model itself is returned and no copy is made.
		if (model.Parts.All(p => p.Mesh is null || IsPalette(p.Mesh.Texture) is false))
			return model;
		var copy = ShallowCopy(model);
		foreach (var part in copy.Parts)
			if (part.Mesh is { Texture.Length: > 0 } mesh && IsPalette(mesh.Texture) is true
				&& Tint(mesh.Texture, layerColors) is string texture)
			{
				// ShallowCopy leaves the mesh shared with the source model, so it is cloned before
				// its texture is changed.
				part.Mesh = mesh.Clone();
				part.Mesh.Texture = texture;
			}

		return copy;
	}

	/// <summary>
	/// A copy with fresh part records whose meshes, lights and emitters are shared with the
	/// original, so parts can be replaced without touching it.
	/// </summary>
	public static ModelData ShallowCopy(ModelData model)
	{
		var copy = new ModelData
		{
			Name = model.Name,
			Supermodel = model.Supermodel,
			AnimationScale = model.AnimationScale,
			Classification = model.Classification,
		};
		foreach (var part in model.Parts)
			copy.Parts.Add(new ModelPart
			{
				Name = part.Name,
				Parent = part.Parent,
				Position = part.Position,
				Rotation = part.Rotation,
				Mesh = part.Mesh,
				Light = part.Light,
				Emitter = part.Emitter,
				TileFadeMode = part.TileFadeMode,
			});
		// The animation objects are shared, and only the dictionary is new.
		foreach (var (name, animation) in model.Animations)
			copy.Animations[name] = animation;
		return copy;
	}
}
