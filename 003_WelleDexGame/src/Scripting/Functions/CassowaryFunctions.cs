using System.Runtime.CompilerServices;
using WelleDex.Game;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// The Cassowary constraint helpers (GetLocalCassowary, CassowaryConstrain, …).
/// <para>
/// The solvers themselves are server-side. Scripts only see the <see cref="Cassowary"/> that comes
/// back: its <c>Values</c> are the solved snapshot. Each object's constraint stores live as
/// <c>LocalCassowaries</c> on that object; the working solver of a store lives in a weak table here
/// and is created on first use.
/// </para>
/// </summary>
public static class CassowaryFunctions
{
    /// <summary>
    /// The table holds each solver by store instance, not by name, so a solver lives only as long
    /// as its store and nothing has to remove it when an object drops the store.
    /// </summary>
    private static readonly ConditionalWeakTable<Cassowary, CassowarySolver> _solvers = [];

    /// <summary>
    /// The working solver for a constraint store, created empty on first touch. A fresh
    /// <c>new Cassowary()</c> built inside a script hasn't been here before, so it comes back empty.
    /// </summary>
    public static CassowarySolver Solver(Cassowary c) =>
        _solvers.GetValue(c, _ => new CassowarySolver());

    /// <summary>Re-publishes the solver's variables into the constraint store's observable values.</summary>
    private static void Sync(Cassowary c, CassowarySolver s)
    {
        // Values is emptied first so that it ends up holding exactly the solver's current
        // variables, with none left over from before.
        c.Values.Clear();
        foreach (var name in s.Variables)
            c.Values[name] = (float)s.Value(name);
    }

    /// <summary>
    /// Snaps a declared strength that lies within 1000 of the maximum strength onto that maximum, so
    /// the float rounding of a script-supplied value doesn't leave it just beside the required level.
    /// </summary>
    private static double Strength(float f) =>
        Math.Abs(f - 1.001001e+09) < 1000 ? 1.001001e+09 : f;

    // === GetLocalCassowary(target, name) ===================================
    //
    // Look up another object's LOCAL cassowary by name, so this object's constraints can reference
    // that object's variables. "Local" = per-instance, living in each object's own LocalCassowaries.
    // NULL target (or no constraint named that) -> a fresh empty constraint store. The result's a
    // reference: constraining it constrains the target.

    [NwFunc("GetLocalCassowary")]
    private static object? GetLocal(Call c)
    {
        var target = c.Obj(0);
        // A missing name or NULL target gives a new store that is saved nowhere, so constraints on
        // it reach no object until SetLocalCassowary stores it.
        return target?.LocalCassowaries.GetValueOrDefault(c.S(1)) ?? new Cassowary();
    }

    // Store `value` as `name` in the object's LOCAL cassowaries.
    [NwFunc("SetLocalCassowary")]
    private static object? SetLocal(Call c)
    {
        var o = c.Obj(0);
        // The store instance itself is kept here. Its solver is keyed by that instance, so it
        // stays shared with the script's handle.
        if (o != null) o.LocalCassowaries[c.S(1)] = c.C(2);
        return null;
    }

    // Remove `name` from the object's LOCAL cassowaries (a no-op if absent).
    [NwFunc("DeleteLocalCassowary")]
    private static object? DeleteLocal(Call c)
    {
        c.Obj(0)?.LocalCassowaries.Remove(c.S(1));
        return null;
    }

    // === CassowaryReset(cassowary) ==========================================
    //
    // Clear out the constraints so you can reapply new ones.

    [NwFunc("CassowaryReset")]
    private static object? Reset(Call c)
    {
        var cassowary = c.C(0);
        // Values is cleared directly because the reset solver has no variables left to sync.
        Solver(cassowary).Reset();
        cassowary.Values.Clear();
        return null;
    }

    // === CassowaryConstrain(cassowary, constraint, priority = REQUIRED) =====
    //
    // Add `constraint` (an NWScript string like "x - y = w / 2") with `priority`. Returns "" on
    // success, or an error message from the solver.

    [NwFunc("CassowaryConstrain")]
    private static object? Constrain(Call c)
    {
        var cassowary = c.C(0);
        var solver = Solver(cassowary);
        // The default is the maximum strength, which a float can't hold exactly. Near 1e9, floats
        // are 64 apart, so the value read back can be off by up to 32, and Strength snaps it back.
        var err = solver.Constrain(c.S(1), Strength(c.F(2, 1.001001e+09f)));
        // Values is synced even when err is non-empty, so it always mirrors the solver.
        Sync(cassowary, solver);
        return err;
    }

    // === CassowarySuggestValue(cassowary, name, value, strength = WEAKEST) ==
    //
    // Suggest that variable `name` take `value` with `strength`. Errors go to the log.

    [NwFunc("CassowarySuggestValue")]
    private static object? Suggest(Call c)
    {
        var cassowary = c.C(0);
        var solver = Solver(cassowary);
        // Missing arguments give a suggested value of 0 and a strength of 1e+06.
        var err = solver.Suggest(c.S(1), c.F(2, 0f), Strength(c.F(3, 1e+06f)));
        if (err.Length > 0) c.Host.Log($"[script] CassowarySuggestValue: {err}");
        Sync(cassowary, solver);
        return null;
    }

    [NwFunc("CassowaryGetValue")]
    // === CassowaryGetValue(cassowary, name) =================================
    //
    // The current value of variable `name` in this cassowary.

    private static object? GetValue(Call c) => (float)Solver(c.C(0)).Value(c.S(1));

    [NwFunc("CassowaryDebug")]
    // === CassowaryDebug(cassowary) ==========================================
    //
    // The solver's debug description of this cassowary.

    private static object? Debug(Call c) => Solver(c.C(0)).Debug();
}
