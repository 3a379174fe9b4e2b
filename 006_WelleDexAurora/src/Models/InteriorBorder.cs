using WelleDex.Aurora.Formats;

namespace WelleDex.Aurora.Models;

// Rings an interior area's map with border models: each cell beyond the map edge whose
// facing tile corners carry the set's border terrain gets the model of the first edge row
// that joins that terrain to itself.
public static class InteriorBorder
{
    private static readonly string[] Corners = { "BottomRight", "TopRight", "TopLeft", "BottomLeft" };
    private static readonly string[] Sides = { "Right", "Top", "Left", "Bottom" };

    public readonly record struct Tile(int Id, int Orientation, int Height);
    public readonly record struct Placement(int X, int Y, float Height, string Model);

    // A map corner or side index turned into the tile's own, by the tile's orientation.
    private static int Corner(int c, Tile tile) => ((c - tile.Orientation) % 4 + 4) % 4;
    private static bool CornerIs(int c, Tile tile, Ini set, string section, string border)
        => set.Get(section, Corners[Corner(c, tile)], "").Equals(border, StringComparison.OrdinalIgnoreCase);
    private static int CornerHeight(int c, Tile tile, Ini set, string section)
        => set.GetInt(section, Corners[Corner(c, tile)] + "Height", 0);

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<Placement> Build(Ini set, TwoDA edges, int width, int height,
        IReadOnlyList<Tile> tiles)
    {
        var result = new List<Placement>();
        // Tiles are row-major at index y * width + x, and a short list or an empty map yields no
        // placements.
        if (width <= 0 || height <= 0 || tiles.Count < width * height) return result;
        if (set.GetInt("GENERAL", "Interior", 0) != 1) return result;

        string border = set.Get("GENERAL", "Border", "");
        if (border.Length == 0) return result;

        // First row whose two corners are the border terrain, with no edge and with a model.
        int row = -1;
        for (int i = 0; i < edges.RowCount; i++)
            if (Same(edges.Get(i, "Corner1"), border) && Same(edges.Get(i, "Corner2"), border)
                && edges.Get(i, "Edge").Length == 0 && edges.Get(i, "Model").Length > 0)
            {
                row = i;
                break;
            }
        if (row < 0) return result;

        string model = edges.Get(row, "Model");
        float transition = set.GetFloat("GENERAL", "Transition", 5f);
        float baseHeight = edges.GetFloat(row, "Height", 0f);

        // The ring reaches five cells past every edge of the map.
        for (int y = -5; y < height + 5; y++)
        for (int x = -5; x < width + 5; x++)
        {
            // Cells inside the map are never borders.
            if (x >= 0 && x < width && y >= 0 && y < height) continue;

            // A cell beyond the map reads the nearest edge tile.
            var tile = tiles[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
            string section = "TILE" + tile.Id;

            int c;
            if ((x < 0 || x >= width) && (y < 0 || y >= height))
            {
                // Diagonal cell: the one corner facing it must be the border terrain.
                c = x < 0 ? (y < 0 ? 3 : 2) : (y < 0 ? 0 : 1);
                if (!CornerIs(c, tile, set, section, border)) continue;
            }
            else
            {
                // Cell beside one side: both corners of that side must be the border terrain
                // at one height, and the side must carry nothing of its own.
                int side = x < 0 ? 2 : x >= width ? 0 : y < 0 ? 3 : 1;
                // The placement height then comes from the side's first corner.
                c = side;
                // Side s spans corners s and s + 1, and the & 3 wraps Bottom (3) onto BottomRight
                // (0).
                int next = (side + 1) & 3;
                if (!(CornerIs(c, tile, set, section, border) && CornerIs(next, tile, set, section, border)
                        && CornerHeight(c, tile, set, section) == CornerHeight(next, tile, set, section))
                    || set.Get(section, Sides[Corner(side, tile)], "").Length > 0)
                    continue;
            }

            // Example: tile height 1, corner height 2, row height 1 and transition 5 give (1 + 2 -
            // 1) * 5 = 10.
            result.Add(new Placement(x, y,
                (tile.Height + CornerHeight(c, tile, set, section) - baseHeight) * transition, model));
        }
        return result;
    }
}
