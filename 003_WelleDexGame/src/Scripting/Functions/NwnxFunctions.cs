/*
 * Maps the NWNX script functions onto the world's NwnxRegistry system. Each push wraps a script
 * argument in an NwnxValue tagged with its NwnxType and puts it on the registry's stack. Each pop
 * asks the registry for a value of the requested type. NWNXCall hands two string arguments, the
 * host and the running thread to the registry. All of these share one registry per world, so the
 * order in which a script pushes, calls and pops decides what each pop receives.
 */
using NwnxType = WelleDex.Game.Nwnx.NwnxType;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// The engine's NWNX piece: the NWNXPush/Pop/Call script surface. Those calls go to
/// <see cref="Nwnx.NwnxRegistry"/>, which holds the value stack and runs the calls. Popping an
/// engine-structure type from an empty stack gives that type's default engine value.
/// </summary>
static class NwnxFunctions
{
    /// <summary>
    /// Looks the registry up on every call instead of caching it, so each function acts on the
    /// system of the world its call runs in.
    /// </summary>
    private static Nwnx.NwnxRegistry Nwnx(Call c) => c.World.System<Nwnx.NwnxRegistry>();
    /// <summary>
    /// Returns null because the push functions give the script no result; the value lives only on
    /// the stack.
    /// </summary>
    private static object? Push(Call c, Nwnx.NwnxType type, object value)
    {
        Nwnx(c).Stack.Push(new Nwnx.NwnxValue(type, value));
        return null;
    }
    /// <summary>
    /// When PopAs yields null, this falls back to the host's default for the given script type, so
    /// these pops return an engine value instead of null.
    /// </summary>
    private static object? Pop(Call c, Nwnx.NwnxType type, NssType nss) => Nwnx(c).PopAs(type) ?? c.Host.DefaultEngineValue(nss);

    /// <summary>NWNX:Core is "Available" when a provider is connected.</summary>
    [NwFunc("NWNXGetIsAvailable")] static object Available(Call c) => Nwnx(c).Available ? 1 : 0;

    /// <summary>
    /// Passes the first and second string arguments through unchanged; the registry decides what
    /// they name.
    /// </summary>
    [NwFunc("NWNXCall")] static object? NwnxCall(Call c) { Nwnx(c).Call(c.S(0), c.S(1), c.Host, c.Thread); return null; }
    /// <summary>
    /// Each push reads argument 0 with the accessor for its type, for example c.I for Int and c.IP
    /// for ItemProperty.
    /// </summary>
    [NwFunc("NWNXPushInt")] static object? PushInt(Call c) => Push(c, NwnxType.Int, c.I(0));
    [NwFunc("NWNXPushFloat")] static object? PushFloat(Call c) => Push(c, NwnxType.Float, c.F(0));
    [NwFunc("NWNXPushObject")] static object? PushObject(Call c) => Push(c, NwnxType.Object, c.O(0));
    [NwFunc("NWNXPushString")] static object? PushString(Call c) => Push(c, NwnxType.String, c.S(0));
    [NwFunc("NWNXPushVector")] static object? PushVector(Call c) => Push(c, NwnxType.Vector, c.V(0));
    [NwFunc("NWNXPushLocation")] static object? PushLocation(Call c) => Push(c, NwnxType.Location, c.L(0));
    [NwFunc("NWNXPushEffect")] static object? PushEffect(Call c) => Push(c, NwnxType.Effect, c.E(0));
    [NwFunc("NWNXPushItemProperty")] static object? PushItemProperty(Call c) => Push(c, NwnxType.ItemProperty, c.IP(0));
    [NwFunc("NWNXPushJson")] static object? PushJson(Call c) => Push(c, NwnxType.Json, c.J(0));
    [NwFunc("NWNXPushAction")] static object? PushAction(Call c) => Push(c, NwnxType.Action, c.A(0));
    [NwFunc("NWNXPushEvent")] static object? PushEvent(Call c) => Push(c, NwnxType.Event, c.Ev(0));
    [NwFunc("NWNXPushTalent")] static object? PushTalent(Call c) => Push(c, NwnxType.Talent, c.T(0));
    [NwFunc("NWNXPushSqlquery")] static object? PushSql(Call c) => Push(c, NwnxType.SqlQuery, c.Q(0));
    [NwFunc("NWNXPushCassowary")] static object? PushCassowary(Call c) => Push(c, NwnxType.Cassowary, c.C(0));

    /// <summary>
    /// These simple-type pops return PopAs's result as is, with no default fallback.
    /// </summary>
    [NwFunc("NWNXPopInt")] static object? PopInt(Call c) => Nwnx(c).PopAs(NwnxType.Int);
    [NwFunc("NWNXPopFloat")] static object? PopFloat(Call c) => Nwnx(c).PopAs(NwnxType.Float);
    [NwFunc("NWNXPopObject")] static object? PopObject(Call c) => Nwnx(c).PopAs(NwnxType.Object);
    [NwFunc("NWNXPopString")] static object? PopString(Call c) => Nwnx(c).PopAs(NwnxType.String);
    [NwFunc("NWNXPopVector")] static object? PopVector(Call c) => Nwnx(c).PopAs(NwnxType.Vector);
    [NwFunc("NWNXPopLocation")] static object? PopLocation(Call c) => Nwnx(c).PopAs(NwnxType.Location);
    [NwFunc("NWNXPopEffect")] static object? PopEffect(Call c) => Pop(c, NwnxType.Effect, NssType.Effect);
    [NwFunc("NWNXPopItemProperty")] static object? PopItemProperty(Call c) => Pop(c, NwnxType.ItemProperty, NssType.ItemProperty);
    [NwFunc("NWNXPopJson")] static object? PopJson(Call c) => Pop(c, NwnxType.Json, NssType.Json);
    [NwFunc("NWNXPopEvent")] static object? PopEvent(Call c) => Pop(c, NwnxType.Event, NssType.Event);
    [NwFunc("NWNXPopTalent")] static object? PopTalent(Call c) => Pop(c, NwnxType.Talent, NssType.Talent);
    [NwFunc("NWNXPopSqlquery")] static object? PopSql(Call c) => Pop(c, NwnxType.SqlQuery, NssType.SqlQuery);
    [NwFunc("NWNXPopCassowary")] static object? PopCassowary(Call c) => Pop(c, NwnxType.Cassowary, NssType.Cassowary);
}
