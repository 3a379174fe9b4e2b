using WelleDex.Game.Objects;
using WelleDex.Game.Society;
using WelleDex.Aurora.Formats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Areas;

/// <summary>Which tiles of an area can see into each other through the openings between them.</summary>
public sealed class RoomVisibility
{
	public const int PortalDepth = 8;

	/// <summary>
	/// Entries live only as long as their area, so each area keeps one instance and its caches.
	/// </summary>
	static readonly ConditionalWeakTable<Area, RoomVisibility> Cache = new();

	/// <summary>Null outside an interior.</summary>
	public static RoomVisibility For(World world, Area area) => area.IsInterior ? Rooms(world, area) : null;

	/// <summary>As <see cref="For"/>, but underground counts as well.</summary>
	public static RoomVisibility ForSound(World world, Area area) => area.IsInterior || area.IsUnderground ? Rooms(world, area) : null;

	private static RoomVisibility Rooms(World world, Area area)
	{
		if (area.Width <= 0 || area.Height <= 0 || area.Tiles.Length != area.Width * area.Height)
			return null;

		RoomVisibility rooms = Cache.GetValue(area, _ => new RoomVisibility());
		rooms.Update(world, area);
		return rooms;
	}

	/// <summary>Whether the tile at <paramref name="b"/> lies in the area and is visible from the tile at <paramref name="a"/>.</summary>
	public bool AllowsPerception(Area area, Vector3 a, Vector3 b)
	{
		int tile = (int)MathF.Floor(b.X / Area.TileSize);
		int tileY = (int)MathF.Floor(b.Y / Area.TileSize);
		return tile >= 0 && tileY >= 0 && tile < area.Width && tileY < area.Height && VisibleTiles(area, a)[tileY * area.Width + tile];
	}

	/// <summary>For each tile, whether it is visible from the tile at this point, through at most <see cref="PortalDepth"/> openings.</summary>
	public IReadOnlyList<bool> VisibleTiles(Area area, Vector3 point)
	{
		int x = (int)MathF.Floor(point.X / Area.TileSize);
		int y = (int)MathF.Floor(point.Y / Area.TileSize);
		// Any point outside the grid shares key -1, whose cached mask is all false.
		int key = x < 0 || y < 0 || x >= area.Width || y >= area.Height ? -1 : y * area.Width + x;
		if (!_visible.TryGetValue(key, out bool[] result))
		{
			result = new bool[_links.Length];
			if (key >= 0)
			{
				Queue<(int, int)> queue = new();
				queue.Enqueue((key, 0));
				result[key] = true;
				while (queue.TryDequeue(out (int Tile, int Depth) work))
				{
					// The start tile has depth 0. A tile reached at PortalDepth is marked visible
					// but not expanded, so at most PortalDepth openings are crossed.
					if (work.Depth == PortalDepth) continue;
					// The mask doubles as the visited set, so each tile is queued at most once.
					foreach (int next in _links[work.Tile]) if (!result[next]) { result[next] = true; queue.Enqueue((next, work.Depth + 1)); }
				}
			}

			// Every later caller for this tile gets this same array until Update clears the cache.
			_visible[key] = result;
		}

		return result;
	}

	/// <summary>The tiles of <see cref="VisibleTiles"/>, as tiles.</summary>
	public IEnumerable<int> TilesIn(Area area, Vector3 point)
	{
		IReadOnlyList<bool> mask = VisibleTiles(area, point);
		for (int i = 0; i < mask.Count; i++) if (mask[i]) yield return i;
	}

	#region Geometry

	readonly List<(int, int, Vector3, Vector3)> _openings = new();
	int _geometry = -1;
	int _version = -1;
	Door[] _doorList = Array.Empty<Door>();
	DoorState[] _doorStates = Array.Empty<DoorState>();
	List<int>[] _links = Array.Empty<List<int>>();
	readonly Dictionary<int, bool[]> _visible = new();

	private void Update(World world, Area area)
	{
		Door[] doors = area.Doors;
		bool changed = false;
		if (doors != _doorList)
		{
			// A different array holding the same doors in the same order is not a change. The
			// snapshots stay, and the loop below compares them.
			changed = doors.Length != _doorList.Length || !doors.SequenceEqual(_doorList);
			if (changed)
			{
				_doorStates = new DoorState[doors.Length];
				for (int i = 0; i < doors.Length; i++) _doorStates[i] = DoorState.Of(doors[i]);
			}

			_doorList = doors;
		}

		// Every call reads each door again. Any difference in open, position, facing, appearance
		// or type forces a relink.
		for (int i = 0; i < _doorList.Length; i++)
		{
			DoorState state = DoorState.Of(_doorList[i]);
			if (_doorStates[i] == state) continue;
			_doorStates[i] = state;
			changed = true;
		}

		if (_geometry != area.Walkmesh.GeometryVersion || _links.Length != area.Tiles.Length)
		{
			Build(world, area);
			_geometry = area.Walkmesh.GeometryVersion;
			// Resetting to -1 forces the relink below whenever the openings were rebuilt.
			_version = -1;
		}

		if (_version == area.Walkmesh.Version && !changed)
			return;

		_version = area.Walkmesh.Version;
		// This also makes _links.Length match the tile count checked above.
		_links = Enumerable.Range(0, area.Tiles.Length).Select(_ => new List<int>()).ToArray();
		_visible.Clear();
		HashSet<(int, int)> done = new();
		foreach ((int a, int b, Vector3 frontA, Vector3 frontB) in _openings)
		{
			// One clear sample is enough to join a pair. Later samples for a pair already joined
			// skip the line-of-sight test.
			if (done.Contains((a, b)) || !LineOfSight.Clear(world, area, frontA, frontB, 0, 0)) continue;
			done.Add((a, b));
			_links[a].Add(b);
			_links[b].Add(a);
		}
	}

	/// <summary>Which <i>surfacemats</i> a creature can walk on (2DA <c>WalkCheck</c>); an edge between two squares is an opening only if it walks, from both.</summary>
	private static bool[] FloorSurfaces(World world)
	{
		TwoDA surfaces = world.Resources.TwoDA("surfacemat");
		// The array never has length zero. Out-of-range surfaces are rejected by the callers'
		// predicates.
		bool[] result = new bool[Math.Max(surfaces.RowCount, 1)];
		for (int i = 0; i < surfaces.RowCount; i++) result[i] = surfaces.GetInt(i, "WalkCheck", 0) != 0;
		return result;
	}

	/// <summary>The candidate openings between adjacent tiles: points along each shared edge where both sides have walkable floor at nearly the same height. Whether the way between them is clear is checked in <see cref="Update"/>.</summary>
	private void Build(World world, Area area)
	{
		_openings.Clear();
		bool[] floorSurfaces = FloorSurfaces(world);
		for (int y = 0; y < area.Height; y++)
		for (int x = 0; x < area.Width; x++)
		{
			// Only the next tile in x and in y is checked, so each shared edge is visited once.
			for (int side = 0; side < 2; side++)
			{
				int nx = x + (side == 0 ? 1 : 0);
				int ny = y + (side == 1 ? 1 : 0);
				if (nx >= area.Width || ny >= area.Height) continue;
				int a = y * area.Width + x;
				int b = ny * area.Width + nx;
				for (float at = 0.125f; at < Area.TileSize; at += 0.25f)
				{
					Vector3 midpoint = side == 0 ? new Vector3((x + 1) * Area.TileSize, y * Area.TileSize + at, 0) : new Vector3(x * Area.TileSize + at, (y + 1) * Area.TileSize, 0);
					Vector3 offset = side == 0 ? new Vector3(0.4f, 0, 0) : new Vector3(0, 0.4f, 0);
					Vector3 frontA = midpoint - offset;
					Vector3 frontB = midpoint + offset;
					float? standA = area.Walkmesh.TileFloorHeight(frontA.X, frontA.Y, area.Tiles[a].Height * area.TileHeightStep, 1, surface => surface >= 0 && surface < floorSurfaces.Length && floorSurfaces[surface]);
					float? standB = area.Walkmesh.TileFloorHeight(frontB.X, frontB.Y, area.Tiles[b].Height * area.TileHeightStep, 1, surface => surface >= 0 && surface < floorSurfaces.Length && floorSurfaces[surface]);
					// A floor step over 0.5 between the two sides is not an opening.
					if (standA is null || standB is null || MathF.Abs(standA.Value - standB.Value) > 0.5f) continue;
					frontA.Z = standA.Value;
					frontB.Z = standB.Value;
					_openings.Add((a, b, frontA, frontB));
				}
			}
		}
	}

	/// <summary>
	/// Value equality makes the comparison in Update cover all five fields.
	/// </summary>
	readonly record struct DoorState(bool Open, Vector3 Position, float Facing, int Appearance, int GenericType)
	{
		public static DoorState Of(Door d) => new(d.IsOpen, d.Position, d.Facing, d.Appearance, d.GenericType);
	}

	#endregion
}
