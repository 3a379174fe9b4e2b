/*
 * A store object with its template, item inventory, gold, and the prices and buying rules it
 * trades by; Gold and MaxBuyPrice start at -1, and MarkUp and MarkDown start at 100.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;

namespace WelleDex.Game.Objects;

public sealed class Store : GameObject {
    public override ObjectType Type => ObjectType.Store;
    public GffStruct Template = new(0);
    public bool InventoryLoaded;

    public readonly List<Item> Inventory = new();
    /// <summary>-1 while the store has no gold of its own.</summary>
    public int Gold = -1;
    public int MaxBuyPrice = -1; // -1: no limit is recorded
    public int IdentifyPrice = 100;
    public int MarkUp = 100, MarkDown = 100;
    /// <summary>
    /// Five category page numbers, each starting at 1.
    /// </summary>
    public readonly int[] CategoryPages = new int[] { 1, 1, 1, 1, 1 };
    public readonly HashSet<int> WillNotBuy = new();
    public readonly HashSet<int> WillOnlyBuy = new();
    public int BlackMarketMarkDown = 25;
    public bool BlackMarket;
}
