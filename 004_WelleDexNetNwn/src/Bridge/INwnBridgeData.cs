using WelleDex.Aurora.Resources;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// The game content the bridge reads: 2da cells, talk-table text and resources.
/// </summary>
public interface INwnBridgeData
{
    int TwoDARowCount(string table);
    string TwoDA(string table, int row, string column);
    string Text(uint strRef, byte gender = 0);
    void UseContent(IReadOnlyList<string> haks, string customTlk);

    /// <summary>
    /// The default members let a data source without runtime text or raw resources still serve:
    /// text overrides are dropped and every resource lookup misses.
    /// </summary>
    void SetText(uint strRef, string text) { }

    byte[]? Resource(string resref, string extension) => null;

    bool HasResource(string resref, ushort type) => false;

    /// <summary>The resource manager behind this data, or <c>null</c> when there is none.</summary>
    ResMan? Resources => null;
}
