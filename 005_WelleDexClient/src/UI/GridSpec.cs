using System.Text.Json;

namespace WelleDex.Client.UI;

// One pane's size, from a store row's V grid. Pages is 0 for an unlimited
// store: every cell is on page 0 and the paging rail stays shut.
public readonly record struct GridSpec(int Width, int PageHeight, int Pages = 1)
{
    /// <summary>
    /// Here y=5, h=2 spans pages 0 and 1 and is refused; only items taller than a page may cross
    /// pages.
    /// </summary>
    public static readonly GridSpec Backpack = new(10, 6, 6);

    /// <summary>
    /// A missing or non-object entry yields the fallback; an object missing a key throws.
    /// </summary>
    public static GridSpec From(JsonElement parent, string name, GridSpec fallback)
        => parent.TryGetProperty(name, out var g) && g.ValueKind == JsonValueKind.Object
            ? new GridSpec(g.GetProperty("width").GetInt32(),
                           g.GetProperty("pageHeight").GetInt32(),
                           g.GetProperty("pages").GetInt32())
            : fallback;

    /// <summary>x,y,w,h inside the pane and on one page: what is_space_free re-asks.</summary>
    public bool Contains(int x, int y, int w, int h)
        => x >= 0 && y >= 0 && x + w <= Width
           && (Pages <= 0 || y + h <= Pages * PageHeight)
           && (h > PageHeight || y / PageHeight == (y + h - 1) / PageHeight);
}
