namespace WelleDex.Game.Inventory;

/// <summary>A grid's dimensions, and how far down it runs.</summary>
/// <param name="Width">Cells across.</param>
/// <param name="PageHeight">Rows in each page.</param>
/// <param name="Pages">Depth in pages: zero means a grid that runs as deep as it needs.</param>
public readonly record struct GridShape(int Width, int PageHeight, int Pages)
{
    /// <summary>True for a grid with a fixed depth in pages.</summary>
    public bool Limited => Pages > 0;

    /// <summary>Total rows: effectively unlimited for a grid with no depth.</summary>
    public int Rows => Pages > 0 ? Pages * PageHeight : int.MaxValue;

    /// <summary>
    /// Whether a w x h rectangle fits wholly inside this grid without crossing a page edge,
    /// unless it is taller than a page.
    /// </summary>
    public bool Contains(int x, int y, int w, int h)
        => x >= 0 && y >= 0 && x + w <= Width && (long)y + h <= Rows
            && (h > PageHeight || y / PageHeight == (y + h - 1) / PageHeight);
}
