/*
 * Tests ClassicItemArt.Silhouette, where slot 14 has no art and gives "", and the default grid
 * GridSpec.From uses when the JSON has no "grid" entry.
 */
using System.Text.Json;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;

namespace WelleDex.Tests.Client;

public class InventoryLayoutTests
{
    [Theory]
    [InlineData(0, "inv_slot_helm")]
    [InlineData(7, "inv_slot_ring")]
    [InlineData(14, "")]
    public void AnEmptyEquipSlotShowsItsOwnSilhouette(int slot, string art) =>
        Assert.Equal(art, ClassicItemArt.Silhouette(slot));

    [Theory]
    [InlineData(0, 3, 1, 2, true)]
    [InlineData(0, 4, 1, 2, false)]
    [InlineData(6, 0, 2, 1, false)]
    public void AContainerWithoutAGridKeepsItsItemsOnOnePage(int x, int y, int w, int h, bool fits)
    {
        // An empty object falls back to the 7 by 5 grid. A 1 by 2 item at row 3 covers rows 3 and
        // 4 and fits. At row 4 it reaches row 5, past the last row. A 2-wide item at column 6
        // reaches column 7, past the last column.
        var spec = GridSpec.From(JsonDocument.Parse("{}").RootElement, "grid", new GridSpec(7, 5));
        Assert.Equal(fits, spec.Contains(x, y, w, h));
    }
}
