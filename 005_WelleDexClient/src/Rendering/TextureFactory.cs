using System.Collections.Concurrent;
using Godot;
using WelleDex.Aurora.Textures;
using WelleDex.Content;

namespace WelleDex.Client.Rendering;

/// <summary>
/// <see cref="TextureData"/> decoded into <see cref="Texture2D"/>s, cached per resref.
/// </summary>
public sealed class TextureFactory
{
	readonly ConcurrentDictionary<string, Entry?> _cache = new(StringComparer.OrdinalIgnoreCase);
	PltTinter? _iconTinter;
	public readonly TextureCache Source;

	public TextureFactory(TextureCache source) => Source = source;

	public Entry? Get(string? resref)
	{
		if (string.IsNullOrEmpty(resref))
			return null;
		// iconplt:<mask>:<hex layer colors> names a tinted inventory icon
		if (resref.StartsWith("iconplt:", StringComparison.Ordinal))
		{
			// A stored null counts as found, so a failed icon comes back as null without being
			// rebuilt.
			if (_cache.TryGetValue(resref, out var built))
				return built;
			var parts = resref.Split(':');
			// Exactly three fields are required, so the mask cannot contain a colon. There must
			// also be 20 hex digits, two for each of the 10 layer colours.
			if (parts is not [_, var mask, var digits] || digits.Length != PltTinter.Layers * 2
				|| digits.Any(c => !Uri.IsHexDigit(c)))
				return null;
			// a failed entry sticks
			return (_iconTinter ??= new PltTinter(this)).Icon(resref, mask, System.Convert.FromHexString(digits))
				?? (_cache[resref] = null);
		}

		// Missing or undecodable resrefs are cached as null and never retried. Under contention
		// the factory may run more than once, but only one result is kept.
		return _cache.GetOrAdd(resref, r =>
		{
			if (Source.Get(r) is not TextureData data)
				return null;
			return ToImage(data) is { } image ? new Entry
			{
				// the texture is named after the resref it was decoded from
				Texture = Named(ImageTexture.CreateFromImage(image), r),
				Data = data,
			} : null;
		});
	}

	/// <summary>DXT bitmaps map onto Godot's compressed formats byte for byte.</summary>
	public static Image? ToImage(TextureData d)
	{
		// Any format not listed is treated as DXT5.
		var format = d.Format switch
		{
			TextureFormat.Rgba8 => Image.Format.Rgba8,
			TextureFormat.Rgb8 => Image.Format.Rgb8,
			TextureFormat.L8 => Image.Format.L8,
			TextureFormat.Dxt1 => Image.Format.Dxt1,
			TextureFormat.Dxt3 => Image.Format.Dxt3,
			_ => Image.Format.Dxt5,
		};
		try
		{
			var image = Image.CreateFromData(d.Width, d.Height, d.MipCount > 1, format, d.Data);
			// Compressed images without mipmaps are decompressed first, because Godot generates
			// mipmaps only for uncompressed data. Compressed images that already carry mipmaps are
			// kept as they are.
			if (image.IsCompressed() is false && image.HasMipmaps() is false)
				image.GenerateMipmaps();
			else if (image.IsCompressed() && image.HasMipmaps() is false)
			{
				image.Decompress();
				image.GenerateMipmaps();
			}

			return image;
		}
		catch (Exception)
		{
			// Any exception while building the image gives null, which Get then caches as a failed
			// decode.
			return null;
		}
	}

	/// <summary>A tinted variant cached under a key of your choosing.</summary>
	public Entry Put(string key, Image image, bool hasAlpha, Vector2? canvas = null)
	{
		var entry = new Entry
		{
			Texture = Named(ImageTexture.CreateFromImage(image), key),
			Data = new() { HasAlpha = hasAlpha },
			Canvas = canvas,
		};
		// This overwrites any earlier entry under the same key.
		_cache[key] = entry;
		return entry;
	}

	static Texture2D Named(Texture2D texture, string name)
	{
		texture.ResourceName = name;
		return texture;
	}

	/// <summary>The last decode under this key, or null.</summary>
	public Entry? Cached(string key) => _cache.TryGetValue(key, out var entry) ? entry : null;

	public sealed class Entry
	{
		public required Texture2D Texture;
		public required TextureData Data;
		/// <summary>Set only for tinted icons: the icon's canvas size in pixels.</summary>
		public Vector2? Canvas;
		public bool HasAlpha => Data?.HasAlpha ?? false;
		public bool FlipV => Data?.FlipV ?? false;
		public TextureInfo Info => Data?.Info ?? new();
	}
}
