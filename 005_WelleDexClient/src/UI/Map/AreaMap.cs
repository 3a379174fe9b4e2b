using Godot;
using System.Collections.Generic;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.UI.Map;

/// <summary>
/// The client's knowledge of the current area: its extent, its tile art, what the player has
/// explored, and the pins they've placed.
/// </summary>
public sealed class AreaMap
{
	/// <summary>World units per tile; <see cref="Extent"/> is this per tile.</summary>
	public const float TileSize = 10f;

	/// <summary>Fog pixels per tile along each axis.</summary>
	private const int FogPerTile = 8;

	private static readonly Dictionary<ClientSession, AreaMap> BySession = new();

	private readonly ClientSession _session;
	private bool _fogDirty;
	private bool _pinRefreshQueued;

	public static AreaMap Of(ClientSession session)
	{
		// One map per session. The entry is dropped when the session leaves the tree.
		if (!BySession.TryGetValue(session, out AreaMap? map)) BySession[session] = map = new AreaMap(session);
		return map;
	}

	public uint AreaId { get; private set; }

	/// <summary>The area's display name, with markup stripped.</summary>
	public string Name { get; private set; } = "";

	public int Width { get; private set; }

	public int Height { get; private set; }

	/// <summary>The area's tile art stitched into one texture, each tile already rotated by its orientation.</summary>
	public ImageTexture? Tiles { get; private set; }

	private bool[] _explored = [];

	/// <summary>One pixel per eighth of a tile whose value is how much of it is explored, already blurred so the edge of a reveal is soft.</summary>
	public ImageTexture? Fog { get; private set; }

	private readonly List<MapPin> _pins = [];
	public IReadOnlyList<MapPin> Pins => _pins;

	/// <summary>The map's extent in world units.</summary>
	public Vector2 Extent => new(Width * TileSize, Height * TileSize);

	private readonly HashSet<uint> _party = [];
	public IReadOnlyCollection<uint> Party => _party;

	/// <summary>Pixels per tile in <see cref="Tiles"/>, chosen from the detail of the tile art.</summary>
	public int PixelsPerTile { get; private set; } = 32;

	/// <summary>How many tiles have been explored.</summary>
	public int ExploredCount { get; private set; }

	public event System.Action? Changed;

	private AreaMap(ClientSession session)
	{
		_session = session;
		session.NotifyReceived += OnNotify;
		session.AreaLoaded += OnAreaLoaded;
		session.TreeExiting += () => BySession.Remove(session);
		// Catches up when the map is created after the session has already loaded an area.
		if (session.Area is not null) OnAreaLoaded();
	}

	public void Refresh() => _session.Request("area-map", null);

	public void AddPin(uint area, Vector2 at, string note) => _session.Request("map-pin-add", new { area, x = at.X, y = at.Y, note });

	public void EditPin(uint area, string id, string note) => _session.Request("map-pin-edit", new { area, id, note });

	public void RemovePin(uint area, string id) => _session.Request("map-pin-remove", new { area, id });

	/// <summary>
	/// The length check guards the window after a size change and before a new array is sized.
	/// </summary>
	public bool IsExplored(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && _explored.Length == Width * Height && _explored[(y * Width) + x];

	/// <summary>Whether the tile under the point <paramref name="world"/> has been explored.</summary>
	public bool IsExplored(Vector2 world) => IsExplored((int)System.MathF.Floor(world.X / TileSize), (int)System.MathF.Floor(world.Y / TileSize));

	private void OnAreaLoaded()
	{
		if (_session.Area?.Info is not LoadAreaMessage info) return;
		AreaId = info.AreaId;
		Name = Kit.NwnText.Strip(info.Name);
		Width = info.Width;
		Height = info.Height;
		// A fresh array sized to the new area. Pins and exploration stay empty until the requested
		// area map arrives.
		_explored = new bool[Width * Height];
		ExploredCount = 0;
		_pins.Clear();
		Compose(info);
		RebuildFog();
		Changed?.Invoke();
		Refresh();
	}

	private void OnNotify(NotifyMessage m)
	{
		switch (m.Kind)
		{
			case "tile-explored":
				using (JsonDocument doc = JsonDocument.Parse(m.Json))
				{
					JsonElement d = doc.RootElement;
					// Notifications for another area, such as ones arriving after a change of
					// area, are ignored.
					if (d.GetProperty("area").GetUInt32() != AreaId) break;
					int x = d.GetProperty("x").GetInt32(), y = d.GetProperty("y").GetInt32(), i = (y * Width) + x;
					// The length check also catches a product that overflows or an array not yet
					// sized.
					if (x < 0 || y < 0 || x >= Width || y >= Height || i >= _explored.Length) break;
					bool now = d.GetProperty("explored").GetBoolean();
					// Repeats are dropped so ExploredCount changes only on a real flip.
					if (_explored[i] == now) break;
					_explored[i] = now;
					ExploredCount += now ? 1 : -1;
					if (!_fogDirty)
					{
						_fogDirty = true;
						// Several tiles in one frame share a single fog rebuild.
						Callable.From(() =>
						{
							_fogDirty = false;
							RebuildFog();
							Changed?.Invoke();
						}).CallDeferred();
					}
				}
				break;
			case "map-explored":
				using (JsonDocument doc = JsonDocument.Parse(m.Json))
				{
					JsonElement d = doc.RootElement;
					if (d.GetProperty("area").GetUInt32() != AreaId) break;
					bool all = d.GetProperty("explored").GetBoolean();
					System.Array.Fill(_explored, all);
					ExploredCount = all ? _explored.Length : 0;
					RebuildFog();
					Changed?.Invoke();
				}
				break;
			case "map-pin":
				// Coalesced: one fresh area map replaces all pins, so a refresh already queued covers this one.
				if (_pinRefreshQueued) break;
				_pinRefreshQueued = true;
				Callable.From(() =>
				{
					_pinRefreshQueued = false;
					Refresh();
				}).CallDeferred();
				break;
			case "area-map":
				using (JsonDocument doc = JsonDocument.Parse(m.Json))
				{
					JsonElement d = doc.RootElement;
					if (d.GetProperty("area").GetUInt32() != AreaId) break;
					string explored = d.GetProperty("explored").GetString() ?? "";
					ExploredCount = 0;
					// One character per tile, in the same y * Width + x order. A short string
					// leaves the remaining tiles unexplored and extra characters are ignored.
					for (int i = 0; i < _explored.Length; i++) { _explored[i] = i < explored.Length && explored[i] == '1'; if (_explored[i]) ExploredCount++; }
					_pins.Clear();
					foreach (JsonElement p in d.GetProperty("pins").EnumerateArray())
						_pins.Add(new MapPin(Kit.NwnText.Strip(p.GetProperty("note").GetString() ?? "").Trim(), new Vector2(p.GetProperty("x").GetSingle(), p.GetProperty("y").GetSingle()), p.TryGetProperty("id", out JsonElement id) ? id.GetString() ?? "" : "", p.TryGetProperty("personal", out JsonElement personal) && personal.GetBoolean()));
					RebuildFog();
					Changed?.Invoke();
				}
				break;
			case "hud": // the party list, when present, is re-sent whole
				using (JsonDocument doc = JsonDocument.Parse(m.Json))
				{
					if (!doc.RootElement.TryGetProperty("party", out JsonElement party)) break;
					_party.Clear();
					foreach (JsonElement member in party.EnumerateArray()) if (member.TryGetProperty("id", out JsonElement id)) _party.Add(id.GetUInt32());
				}
				break;
		}
	}

	/// <summary>Stitches the area's tiles into one <see cref="Godot.Image"/>, each already rotated by its own orientation bits, so the map draws a single <see cref="ImageTexture"/>.</summary>
	private void Compose(LoadAreaMessage info)
	{
		Tiles = null;
		if (_session.Content is not ClientContent content || Width <= 0 || Height <= 0) return;
		var set = Ini.Parse(content.Resources.Read(info.Tileset, (ushort)2013) ?? []);
		var sources = new Dictionary<string, Image>(System.StringComparer.OrdinalIgnoreCase);
		Image? Source(string name)
		{
			if (sources.TryGetValue(name, out Image? image)) return image;
			image = null;
			if (content.Textures.Get(name) is { Data: { } data } entry && TextureFactory.ToImage(data) is { } decoded)
			{
				if (decoded.IsCompressed()) decoded.Decompress();
				decoded.ClearMipmaps();
				// BlitRect needs the source in the canvas's format, and Convert needs uncompressed
				// data, hence decompress first.
				decoded.Convert(Image.Format.Rgba8);
				if (entry.FlipV) decoded.FlipY();
				image = decoded;
			}
			// Misses are cached as null too, so a missing texture is looked up only once.
			sources[name] = image!;
			return image;
		}
		var rendered = new string[info.Tiles.Length];
		// Starting at 16 means the scale before the cap is never below 64 pixels per tile.
		int detail = 16;
		for (int i = 0; i < info.Tiles.Length; i++)
		{
			rendered[i] = set.Get($"TILE{info.Tiles[i].Id}", "ImageMap2D", "").ToLowerInvariant();
			if (rendered[i].Length > 0 && Source(rendered[i]) is { } picture)
				detail = System.Math.Max(detail, picture.GetWidth());
		}
		// Texture width times 4, held between 16 and 2048 / the larger side, so the canvas never
		// passes 2048 pixels a side while that cap stays at least 16. For example, 32-pixel art on
		// a 24 by 16 area gives 128, capped to 2048 / 24 = 85.
		PixelsPerTile = System.Math.Clamp(detail * 4, 16, System.Math.Max(16, 2048 / System.Math.Max(Width, Height)));
		int size = PixelsPerTile;
		var canvas = Image.CreateEmpty(Width * size, Height * size, false, Image.Format.Rgba8);
		canvas.Fill(new Color(0.16f, 0.14f, 0.11f, 1));
		// Each tile and orientation is scaled and rotated once, however many squares it fills.
		var rotated = new Dictionary<(string, int), Image>();
		// Tiles beyond Width * Height are ignored so a long list cannot write past the canvas.
		for (int i = 0; i < info.Tiles.Length && i < Width * Height; i++)
		{
			if (rendered[i].Length == 0 || Source(rendered[i]) is not { } source) continue;
			// Only the low two bits count, as 0 to 3 clockwise quarter turns.
			int quarters = info.Tiles[i].Orientation & 3;
			if (!rotated.TryGetValue((rendered[i], quarters), out Image? tile))
			{
				tile = (Image)source.Duplicate();
				if (tile.GetWidth() != size || tile.GetHeight() != size) tile.Resize(size, size, Image.Interpolation.Cubic);
				for (int r = 0; r < quarters; r++) tile.Rotate90(ClockDirection.Clockwise);
				rotated[(rendered[i], quarters)] = tile;
			}
			int column = i % Width, row = i / Width;
			// Tile rows count up from the bottom of the map while image rows count down, so the rows are flipped while stitching.
			canvas.BlitRect(tile, new Rect2I(0, 0, size, size), new Vector2I(column * size, (Height - 1 - row) * size));
		}
		// Mipmaps let the whole map draw cleanly when shrunk.
		canvas.GenerateMipmaps();
		Tiles = ImageTexture.CreateFromImage(canvas);
	}

	/// <summary>Rebuilds <see cref="Fog"/> from what has been explored: each explored tile fills its block of fog pixels, then a box blur across and a box blur down soften the edges.</summary>
	private void RebuildFog()
	{
		if (Width <= 0 || Height <= 0)
		{
			Fog = null;
			return;
		}
		int width = Width * FogPerTile, height = Height * FogPerTile;
		var coverage = new float[width * height];
		for (int row = 0; row < Height; row++)
		{
			for (int column = 0; column < Width; column++)
			{
				if (!_explored[(row * Width) + column]) continue;
				// Flipped the same way as the tile rows in Compose, so fog lines up with the art.
				int top = (Height - 1 - row) * FogPerTile;
				for (int dy = 0; dy < FogPerTile; dy++)
					for (int dx = 0; dx < FogPerTile; dx++)
						coverage[((top + dy) * width) + (column * FogPerTile) + dx] = 1f;
			}
		}
		const int radius = 3;
		var across = new float[width * height];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				float sum = 0f;
				int count = 0;
				for (int k = -radius; k <= radius; k++)
				{
					int sx = x + k;
					if (sx < 0 || sx >= width) continue;
					sum += coverage[(y * width) + sx];
					count++;
				}
				// Dividing by the taps actually used means the map border is not darkened. Count
				// is at least 1 because k = 0 is always in range.
				across[(y * width) + x] = sum / count;
			}
		}
		var alpha = new byte[width * height];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				float sum = 0f;
				int count = 0;
				for (int k = -radius; k <= radius; k++)
				{
					int sy = y + k;
					if (sy < 0 || sy >= height) continue;
					sum += across[(sy * width) + x];
					count++;
				}
				// Two 7-tap passes make a soft edge about 3 pixels deep on each side. A pixel just
				// outside an explored block, deep in a straight edge, gets 3/7 of full, about 109.
				alpha[(y * width) + x] = (byte)System.Math.Round(sum / count * 255f);
			}
		}
		var image = Image.CreateFromData(width, height, false, Image.Format.L8, alpha);
		// The texture is updated in place only when the size is unchanged.
		if (Fog is not null && Fog.GetWidth() == width && Fog.GetHeight() == height)
		{
			Fog.Update(image);
			return;
		}
		Fog = ImageTexture.CreateFromImage(image);
	}
}
