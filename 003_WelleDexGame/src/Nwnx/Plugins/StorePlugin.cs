/*
 * Handles NWNX_Store calls, registered through NwnxFunc, by popping arguments from the call in
 * order and pushing one result. Get pushes -1 when the object is not a store. Set pops both
 * arguments even then, so the call is fully consumed, and marks a changed store in the world. The
 * black market flag is kept both on the store and as an int in NWNX object state, so
 * GetBlackMarket can return the exact nonzero value passed to SetBlackMarket.
 */
using WelleDex.Game.Objects;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>NWNX_Store: a store's mark-ups and mark-downs, its black market flag, its restricted items and its
/// current customer count.</summary>
internal static class StorePlugin
{
    private const string P = "Store";

    // The black market flag as set through NWNX, kept in the store's NWNX object state.
    private const string BlackMarketKey = "store:blackMarket";

    private static void Get(NwnxCall n, Func<Store, int> value)
    {
        n.Push(n.PopObject() is Store s ? value(s) : -1);
    }

    private static void Set(NwnxCall n, Action<Store, int> change)
    {
        // The value is popped before the null check so both arguments are consumed either way.
        Store? s = n.PopObject<Store>();
        int v = n.PopInt();
        if (s == null) return;
        change(s, v);
        n.World.MarkChanged(s);
    }

    [NwnxFunc(P, "GetIsRestrictedBuyItem")]   // .sq NWNX_Store_GetIsRestrictedBuyItem
    private static void IsRestricted(NwnxCall n)
    {
        var s = n.PopObject<Store>();
        int item = n.PopInt();
        if (s == null) { n.Push(-1); return; }
        // With WillOnlyBuy = {5}, item 7 is restricted; an empty WillOnlyBuy allows anything not
        // in WillNotBuy.
        n.Push(s.WillNotBuy.Contains(item) || (s.WillOnlyBuy.Count > 0 && !s.WillOnlyBuy.Contains(item)));
    }

    [NwnxFunc(P, "GetBlackMarketMarkDown")]   // .sq NWNX_Store_GetBlackMarketMarkDown
    private static void GetBlackMarketMarkDown(NwnxCall n) =>
        Get(n, s => s.BlackMarketMarkDown);

    [NwnxFunc(P, "SetBlackMarketMarkDown")]   // .sq NWNX_Store_SetBlackMarketMarkDown
    private static void SetBlackMarketMarkDown(NwnxCall n) =>
        Set(n, (s, v) => s.BlackMarketMarkDown = v);

    [NwnxFunc(P, "GetMarkDown")]   // .sq NWNX_Store_GetMarkDown
    private static void GetMarkDown(NwnxCall n) => Get(n, s => s.MarkDown);

    [NwnxFunc(P, "SetMarkDown")]   // .sq NWNX_Store_SetMarkDown
    private static void SetMarkDown(NwnxCall n) => Set(n, (s, v) => s.MarkDown = v);

    [NwnxFunc(P, "GetMarkUp")]   // .sq NWNX_Store_GetMarkUp
    private static void GetMarkUp(NwnxCall n) => Get(n, s => s.MarkUp);

    [NwnxFunc(P, "SetMarkUp")]   // .sq NWNX_Store_SetMarkUp
    private static void SetMarkUp(NwnxCall n) => Set(n, (s, v) => s.MarkUp = v);

    [NwnxFunc(P, "GetBlackMarket")]   // .sq NWNX_Store_GetBlackMarket
    private static void GetBlackMarket(NwnxCall n) =>
        Get(n, s => s.BlackMarket && n.Registry.TryGetObjectState(s.Id, out Dictionary<string, NwnxValue>? st)
                    && st.TryGetValue(BlackMarketKey, out NwnxValue v) && v.Value is int i && i != 0
            ? i : s.BlackMarket ? 1 : 0);

    [NwnxFunc(P, "SetBlackMarket")]   // .sq NWNX_Store_SetBlackMarket
    private static void SetBlackMarket(NwnxCall n) =>
        Set(n, (s, v) => { s.BlackMarket = v != 0; n.State(s)[BlackMarketKey] = NwnxValue.Int(v); });

    [NwnxFunc(P, "GetCurrentCustomersCount")]   // .sq NWNX_Store_GetCurrentCustomersCount
    private static void Customers(NwnxCall n) =>
        Get(n, s => n.World.Inventory.CustomerCount(s));
}
