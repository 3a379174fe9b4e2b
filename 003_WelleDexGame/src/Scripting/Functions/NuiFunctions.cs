/*
 * Connects script-callable NUI functions to the world's NuiService. Most of them first check that
 * argument 0 is a player creature, then pass window tokens, bind names and JSON nodes on to that
 * service. When the check or the lookup fails they return a neutral value: token 0, an empty
 * string, JSON null or nothing. The event getters read named fields from the event that ran the
 * script. User data and payload JSON are deep-cloned when they come in and go out, so script
 * values and stored window data never share nodes.
 */
using WelleDex.Game.Objects;
using WelleDex.Game.Players;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>Player NUI functions: windows belong to player creatures and are handled by the world's
/// <see cref="NuiService"/>.</summary>
internal static class NuiFunctions
{
    static NuiService Nui(Call c) => c.World.System<NuiService>();
    /// <summary>
    /// Yields the creature only when IsPC is true, so NPCs and missing objects become null, which
    /// callers turn into their failure value.
    /// </summary>
    static Creature? Pc(Call c, int i) { var o = c.Obj<Creature>(i); return o is { IsPC: true } ? o : null; }

    [NwFunc("NuiCreate")]
    static object Create(Call c) =>
        Pc(c, 0) is { } p ? Nui(c).Create(p, c.J(1).Node, "", c.S(2), c.S(3)) : 0;
    /// <summary>
    /// An empty resref returns 0 without calling Create, and the window comes from the named
    /// resource, so no inline JSON node is passed.
    /// </summary>
    [NwFunc("NuiCreateFromResRef")]
    static object CreateFromResRef(Call c) =>
        Pc(c, 0) is { } p && c.S(1).Length > 0 ? Nui(c).Create(p, null, c.S(1), c.S(2), c.S(3)) : 0;
    [NwFunc("NuiDestroy")]
    static object Destroy(Call c) { if (Pc(c, 0) is { } p) Nui(c).Destroy(p, c.I(1)); return null; }
    [NwFunc("NuiFindWindow")]
    static object FindWindow(Call c) => Pc(c, 0) is { } p && Nui(c).Find(p, c.S(1)) is { } w ? w.Token : 0;
    [NwFunc("NuiGetWindowId")]
    static object WindowId(Call c) => Nui(c).Get(Pc(c, 0)!, c.I(1))?.Id ?? "";
    [NwFunc("NuiGetNthWindow")]
    static object NthWindow(Call c)
    {
        if (Pc(c, 0) is not { } p) return 0;
        var ws = Nui(c).Windows(p);
        // n counts from 0 into the player's window list, and a negative or out-of-range n gives
        // token 0.
        return c.I(1) is var n && n >= 0 && n < ws.Count ? ws[n].Token : 0;
    }
    [NwFunc("NuiGetBind")]
    static object GetBind(Call c) => Pc(c, 0) is { } p ? new JsonValue(Nui(c).GetBind(p, c.I(1), c.S(2))) : JsonValue.Null;
    [NwFunc("NuiSetBind")]
    static object SetBind(Call c) { if (Pc(c, 0) is { } p) Nui(c).SetBind(p, c.I(1), c.S(2), c.J(3).Node); return null; }
    /// <summary>
    /// Returns 1 only when the service reports that the watch was set.
    /// </summary>
    [NwFunc("NuiSetBindWatch")]
    static object SetBindWatch(Call c) => Pc(c, 0) is { } p && Nui(c).SetWatch(p, c.I(1), c.S(2), c.I(3) != 0) ? 1 : 0;
    [NwFunc("NuiGetNthBind")]
    static object NthBind(Call c) => Pc(c, 0) is { } p ? Nui(c).NthBind(p, c.I(1), c.I(2) != 0, c.I(3)) : "";
    [NwFunc("NuiSetGroupLayout")]
    static object SetGroupLayout(Call c) { if (Pc(c, 0) is { } p) Nui(c).SetGroupLayout(p, c.I(1), c.S(2), c.J(3).Node); return null; }
    [NwFunc("NuiGetUserData")]
    static object GetUserData(Call c) =>
        Nui(c).Get(Pc(c, 0)!, c.I(1)) is { } w ? new JsonValue(w.UserData?.DeepClone()) : JsonValue.Null;
    [NwFunc("NuiSetUserData")]
    static object SetUserData(Call c)
    {
        // A null node clears the user data.
        if (Nui(c).Get(Pc(c, 0)!, c.I(1)) is { } w) w.UserData = c.J(2).Node?.DeepClone();
        return null;
    }

    // Event context — the fields of the NUI event that ran the script.
    [NwFunc("NuiGetEventPlayer")] static object EventPlayer(Call c) => c.Event.Obj("NuiPlayer");
    [NwFunc("NuiGetEventWindow")] static object EventWindow(Call c) => c.Event.Int("NuiToken");
    [NwFunc("NuiGetEventType")] static object EventType(Call c) => c.Event.Str("NuiType");
    [NwFunc("NuiGetEventElement")] static object EventElement(Call c) => c.Event.Str("NuiElement");
    /// <summary>
    /// A missing or non-int index gives -1.
    /// </summary>
    [NwFunc("NuiGetEventArrayIndex")] static object EventArrayIndex(Call c) => c.Event.Values.TryGetValue("NuiArrayIndex", out var a) && a is int i ? i : -1;
    [NwFunc("NuiGetEventPayload")] static object EventPayload(Call c) => c.Event.Values.TryGetValue("NuiPayload", out var p) && p is JsonValue jv
        ? new JsonValue(jv.Node?.DeepClone()) : JsonValue.Null;
}
