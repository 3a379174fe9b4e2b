/*
 * Checks whether two points are joined by walkable ground. Each tile of an area is cut into a grid
 * of cells, and the cells of one tile are flood-filled into numbered pieces of ground at matching
 * heights. Pieces are then linked across tile edges where their heights meet. The graph is built
 * once per area and geometry version and kept in a weak cache. Exists finds the pieces under both
 * points and runs a breadth-first search limited by depth, reusing the graph's Depth and Queue
 * arrays between calls.
 */
using WelleDex.Game.Areas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Areas;

/// <summary>Whether one spot can reach another over connected walkable ground, within a limited number of steps, before the expense of a full path is spent.</summary>
public static class TilePathCheck
{
	sealed class Graph
	{
		public int GeometryVersion;
		public int Width, Height;
		public int Cw, Ch;
		public int[] Piece = Array.Empty<int>();
		public int[][] Links = Array.Empty<int[]>();
		public int[] Depth = Array.Empty<int>();
		public int[] Queue = Array.Empty<int>();
	}

	static readonly ConditionalWeakTable<Area, Graph> Cache = new();
	// <summary>Cells per tile.</summary>
	const int PerTile = 10;
	const float Cell = 1f;
	static readonly (int, int)[] Neighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];
	const float Step = 1f;

	/// <param name="maxDepth">How many connected pieces of ground the search may cross.</param>
	public static bool Exists(Area area, Vector3 start, Vector3 end, int maxDepth)
	{
		if (maxDepth <= 0) return false;
		Graph g = GraphOf(area);
		int a = PieceAt(g, start);
		int b = PieceAt(g, end);
		if (a < 0 || b < 0) return false;
		Array.Fill(g.Depth, int.MaxValue);
		int head = 0, tail = 0;
		// The start piece counts as depth 1, so maxDepth 1 succeeds only when both points share a
		// piece, and maxDepth 2 also reaches its directly linked pieces.
		g.Depth[a] = 1;
		g.Queue[tail++] = a;
		while (head < tail)
		{
			int p = g.Queue[head++];
			if (p == b) return true;
			int d = g.Depth[p] + 1;
			if (d > maxDepth) continue;
			// Breadth-first order never lowers a depth once it is set, so each piece is queued at
			// most once and the Queue array, sized to the piece count, cannot overflow.
			foreach (int n in g.Links[p]) if (g.Depth[n] > d) { g.Depth[n] = d; g.Queue[tail++] = n; }
		}

		return false;
	}

	/// <summary>
	/// A point outside the cell grid, or over a cell with no ground, gives -1.
	/// </summary>
	private static int PieceAt(Graph g, Vector3 p) => p.X < 0 || p.Y < 0 || p.X >= g.Cw * Cell || p.Y >= g.Ch * Cell ? -1 : g.Piece[((int)(p.Y / Cell)) * g.Cw + (int)(p.X / Cell)];

	/// <summary>The graph of an area, built from the mesh (its <see cref="Walkmesh.GeometryVersion"/> is the cache key).</summary>
	private static Graph GraphOf(Area area)
	{
		Walkmesh mesh = area.Walkmesh;
		Graph g;
		// The graph is also rebuilt when the tile dimensions change, because cell indices depend
		// on Width and Height.
		if (Cache.TryGetValue(area, out g) && g.GeometryVersion == mesh.GeometryVersion && g.Width == area.Width && g.Height == area.Height)
			return g;

		g = Build(area);
		Cache.AddOrUpdate(area, g);
		return g;
	}

	private static Graph Build(Area area)
	{
		Walkmesh mesh = area.Walkmesh;
		int cw = area.Width * PerTile;
		int ch = area.Height * PerTile;
		int[] piece = new int[cw * ch];
		float[] height = new float[cw * ch];
		Array.Fill(piece, -1);
		Stack<int> work = new();
		int pieces = 0;
		for (int i = 0; i < piece.Length; i++)
		{
			if (piece[i] >= 0)
				continue;

			int cx = i % cw, cy = i / cw;
			// The seed looks for ground from high up over a wide range, while later cells only
			// accept ground within 1 of their neighbour's height.
			if (mesh.GroundHeight((cx + 0.5f) * Cell, (cy + 0.5f) * Cell, 1000, 2000, false, false, true) is not float seed)
				continue;

			int number = pieces++;
			piece[i] = number;
			height[i] = seed;
			work.Push(i);
			while (work.Count > 0)
			{
				int p = work.Pop();
				int px = p % cw, py = p / cw;
				foreach ((var dx, var dy) in Neighbours)
				{
					int nx = px + dx, ny = py + dy;
					// The fill never crosses a tile border, so a piece stays inside one tile and
					// only link can join tiles.
					if (nx < 0 || ny < 0 || nx >= cw || ny >= ch || nx / PerTile != px / PerTile || ny / PerTile != py / PerTile) continue;
					int n = ny * cw + nx;
					if (piece[n] >= 0) continue;
					if (mesh.GroundHeight((nx + 0.5f) * Cell, (ny + 0.5f) * Cell, height[p], 1, false, false, true) is not float h) continue;
					piece[n] = number;
					height[n] = h;
					work.Push(n);
				}
			}
		}

		HashSet<int>[] links = new HashSet<int>[pieces];
		for (int i = 0; i < pieces; i++) links[i] = new();
		void link(int a, int b) { if (piece[b] < 0 || MathF.Abs(height[b] - height[a]) > 1f) return; links[piece[a]].Add(piece[b]); links[piece[b]].Add(piece[a]); }
		for (int i = 0; i < piece.Length; i++)
		{
			if (piece[i] < 0) continue;
			int cx = i % cw, cy = i / cw;
			// Only a tile's last column or row links outward; for example, cell 9 joins cell 10
			// when their heights differ by at most 1.
			if ((cx + 1) % PerTile == 0 && cx + 1 < cw) link(i, i + 1);
			if ((cy + 1) % PerTile == 0 && cy + 1 < ch) link(i, i + cw);
		}

		return new Graph { GeometryVersion = mesh.GeometryVersion, Width = area.Width, Height = area.Height, Cw = cw, Ch = ch, Piece = piece, Links = links.Select(l => l.ToArray()).ToArray(), Depth = new int[pieces], Queue = new int[pieces] };
	}
}
