/*
 * Gives scripts a store's gold, maximum buy price and identify cost, and lets them open a store
 * for a creature. StoreArg is the shared entry: it loads the inventory data and then the store's
 * own inventory before any accessor reads or writes. Getters return -2 when argument 0 is not a
 * store. Setters clamp to -1 or above and skip non-stores silently.
 */
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Store access. Every accessor first makes sure the store's inventory is loaded.
/// </summary>
static class StoreFunctions
{
    const int NotAStore = -2;   // what nw returns for a non-store

    static Store StoreArg(Call c, int i)
    {
        var s = c.Obj<Store>(i);
        if (s != null) { c.World.Inventory.EnsureLoaded(); c.World.Inventory.Load(s); }
        return s;
    }

    [NwFunc("OpenStore")]
    static object Open(Call c)
    {
        var store = StoreArg(c, 0);
        // Nothing opens unless argument 1 is a creature. Arguments 2 and 3 are passed to OpenStore
        // unchanged.
        if (store != null && c.Obj<WelleDex.Game.Objects.Creature>(1) is { } who)
            c.World.Inventory.OpenStore(store, who, c.I(2), c.I(3));
        return null;
    }

    // ---- prices ----

    [NwFunc("GetStoreGold")]           static object Gold(Call c)         { return StoreArg(c, 0)?.Gold ?? NotAStore; }
    /// <summary>
    /// -1 is the lowest stored value, e.g. passing -5 stores -1.
    /// </summary>
    [NwFunc("SetStoreGold")]           static object SetGold(Call c)      { var s = StoreArg(c, 0); if (s != null) s.Gold = System.Math.Max(-1, c.I(1)); return null; }
    [NwFunc("GetStoreMaxBuyPrice")]    static object MaxBuy(Call c)       { return StoreArg(c, 0)?.MaxBuyPrice ?? NotAStore; }
    [NwFunc("SetStoreMaxBuyPrice")]    static object SetMaxBuy(Call c)    { var s = StoreArg(c, 0); if (s != null) s.MaxBuyPrice = System.Math.Max(-1, c.I(1)); return null; }
    [NwFunc("GetStoreIdentifyCost")]   static object IdentifyCost(Call c) { return StoreArg(c, 0)?.IdentifyPrice ?? NotAStore; }
    [NwFunc("SetStoreIdentifyCost")]   static object SetIdentifyCost(Call c) { var s = StoreArg(c, 0); if (s != null) s.IdentifyPrice = System.Math.Max(-1, c.I(1)); return null; }
}
