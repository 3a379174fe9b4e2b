namespace WelleDex.Game.Inventory;

/// <summary>
/// Free placement onto a paged inventory grid: an explicit cell clamped inside the page
/// it was aimed at, the first cell where a footprint fits, and the cells a page's
/// occupants take.
/// </summary>
public static class InventoryGridPlacement
{
    /// <summary>The drop cell inside the aimed page, the footprint clamped against every
    /// edge of the page. Null when the footprint cannot fit a page or the page does not
    /// exist.</summary>
    public static (int X, int Y)? ClampToPage(GridShape shape, int w, int h, int x, int y, int page)
    {
        // An unlimited shape accepts any non-negative page.
        if (w <= 0 || h <= 0 || w > shape.Width || h > shape.PageHeight || page < 0 ||
            shape.Limited && page >= shape.Pages)
        {
            return null;
        }

        // For example, with PageHeight 5, page 2 and h 2, y is clamped to 10..13. With Width 10
        // and w 3, x is clamped to 0..7.
        var top = page * shape.PageHeight;
        return (Math.Clamp(x, 0, shape.Width - w), Math.Clamp(y, top, top + shape.PageHeight - h));
    }

    /// <summary>The cells a set of (cell x, cell y, w, h) occupants leave taken.</summary>
    public static HashSet<(int X, int Y)> Occupied(
        IEnumerable<(int X, int Y, int W, int H)> items)
    {
        var set = new HashSet<(int X, int Y)>();
        foreach (var (x, y, w, h) in items)
        {
            // An occupant at a negative coordinate takes no cells.
            if (x < 0 || y < 0) { continue; }
            for (var dx = 0; dx < w; dx++)
            {
                for (var dy = 0; dy < h; dy++) { set.Add((x + dx, y + dy)); }
            }
        }

        return set;
    }

    /// <summary>
    /// The first cell, row by row, where a footprint fits the shape and no occupant. A
    /// limited shape is scanned over its rows, an unlimited one to a page past the lowest
    /// occupied row. Null when nothing fits.
    /// </summary>
    public static (int X, int Y)? FirstFit(GridShape shape, int w, int h,
        IReadOnlySet<(int X, int Y)> occupied)
    {
        if (w <= 0 || h <= 0 || w > shape.Width) { return null; }

        // One past the lowest occupied row, or 0 for an empty grid.
        var rows = occupied.Count == 0 ? 0 : occupied.Max(c => c.Y) + 1;
        // An unlimited grid scans its occupied rows plus the footprint height plus a page, so a
        // fit below everything is always reached. Occupied rows up to 7, h 2 and PageHeight 6 give
        // 16 rows, with y tried up to 14.
        var ychecknum = shape.Limited ? shape.Rows : rows + h + shape.PageHeight;

        for (var y = 0; y + h <= ychecknum; y++)
        {
            for (var x = 0; x + w <= shape.Width; x++)
            {
                // Positions the shape rejects are skipped, even when every cell is free.
                if (!shape.Contains(x, y, w, h)) { continue; }

                var free = true;
                // The check stops at the first taken cell.
                for (var dx = 0; dx < w && free; dx++)
                {
                    for (var dy = 0; dy < h; dy++)
                    {
                        if (!occupied.Contains((x + dx, y + dy))) { continue; }
                        free = false;
                        break;
                    }
                }

                if (free) { return (x, y); }
            }
        }

        return null;
    }
}
