/*
 * Gives scripts read and write access to an encounter's stored state through NwnxFunc handlers.
 * Each handler pops the encounter first, then its other arguments in a fixed order, and then
 * pushes its results. A missing encounter gives default results, and the setters then change
 * nothing. Script indexes into the creature list are reversed through Entry, while UsedUnique is
 * keyed on the stored position. Geometry goes out and comes back as "{x, y, z}" text in the
 * invariant culture.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// NWNX_Encounter - accessors over an encounter's engine storage (<see cref="EncounterState"/>).
/// </summary>
internal static class EncounterPlugin
{
    /// <summary>
    /// This is the plugin name used in every NwnxFunc attribute below.
    /// </summary>
    private const string P = "Encounter";

    private static Encounter? Pop(NwnxCall n) => n.PopObject<Encounter>();

    /// <summary>The creature list is stored newest-first - entry 0 is the one appended last.</summary>
    private static int Entry(EncounterState st, int i) => i < 0 || i >= st.Creatures.Count ? -1 : st.Creatures.Count - 1 - i;

    [NwnxFunc(P, "Destroy")]
    private static void Destroy(NwnxCall n) { var e = Pop(n); if (e != null) n.World.Destroy(e); }

    [NwnxFunc(P, "GetNumberOfCreaturesInEncounterList")]
    private static void Count(NwnxCall n) => n.Push(Pop(n)?.State.Creatures.Count ?? 0);

    [NwnxFunc(P, "GetEncounterCreatureByIndex")]
    private static void GetCreature(NwnxCall n)
    {
        var en = Pop(n);
        int index = n.PopInt();
        // A negative index returns before anything is pushed. A non-negative index past the end
        // instead pushes "", 0, false, false.
        if (index < 0) return;
        // Entry reverses the index: with 3 creatures, script index 0 reads stored entry 2, and
        // index 3 gives -1.
        int k = en == null ? -1 : Entry(en.State, index);
        var e = k < 0 ? null : en!.State.Creatures[k];
        n.Push(e?.ResRef ?? "");
        n.Push(e?.CR ?? 0);
        n.Push(e?.SingleSpawn ?? false);
        // The unique flag is whether the stored position k, not the script index, is in
        // UsedUnique.
        n.Push(e != null && en!.State.UsedUnique.Contains(k));
    }

    [NwnxFunc(P, "SetEncounterCreatureByIndex")]
    private static void SetCreature(NwnxCall n)
    {
        var en = Pop(n);
        int index = n.PopInt();
        string resRef = n.PopString();
        float cr = n.PopFloat();
        // Every argument is popped before any check, so the stack is fully consumed even when
        // nothing is changed.
        bool single = n.PopInt() != 0, unique = n.PopInt() != 0;
        int k;
        // k is only assigned and used once the encounter is known to be non-null.
        if (en == null || (k = Entry(en.State, index)) < 0) return;
        en.State.Creatures[k] = new EncounterState.Entry(resRef, cr, single);
        // The unique flag is keyed on the same stored position that was just replaced.
        if (unique) en.State.UsedUnique.Add(k); else en.State.UsedUnique.Remove(k);
    }

    [NwnxFunc(P, "GetFactionId")]
    private static void GetFaction(NwnxCall n) => n.Push(Pop(n)?.State.Faction ?? 0);

    [NwnxFunc(P, "SetFactionId")]
    private static void SetFaction(NwnxCall n) { var e = Pop(n); int v = n.PopInt(); if (e != null) e.State.Faction = v; }

    [NwnxFunc(P, "GetPlayerTriggeredOnly")]
    private static void GetPlayerOnly(NwnxCall n) => n.Push(Pop(n)?.State.PlayerOnly ?? false);

    [NwnxFunc(P, "SetPlayerTriggeredOnly")]
    private static void SetPlayerOnly(NwnxCall n) { var e = Pop(n); bool v = n.PopInt() != 0; if (e != null) e.State.PlayerOnly = v; }

    [NwnxFunc(P, "GetCanReset")]
    private static void GetReset(NwnxCall n) => n.Push(Pop(n)?.State.Reset ?? false);

    [NwnxFunc(P, "SetCanReset")]
    private static void SetReset(NwnxCall n) { var e = Pop(n); bool v = n.PopInt() != 0; if (e != null) e.State.Reset = v; }

    [NwnxFunc(P, "GetResetTime")]
    private static void GetResetTime(NwnxCall n) => n.Push((int?)Pop(n)?.State.ResetTime ?? 0);

    /// <summary>
    /// A negative reset time is ignored.
    /// </summary>
    [NwnxFunc(P, "SetResetTime")]
    private static void SetResetTime(NwnxCall n) { var e = Pop(n); int v = n.PopInt(); if (e != null && v >= 0) e.State.ResetTime = v; }

    [NwnxFunc(P, "GetNumberOfSpawnPoints")]
    private static void SpawnPoints(NwnxCall n) => n.Push(Pop(n)?.State.SpawnPoints.Count ?? 0);

    [NwnxFunc(P, "GetSpawnPointByIndex")]
    private static void SpawnPoint(NwnxCall n)
    {
        var en = Pop(n);
        int index = n.PopInt();
        // A negative index pushes nothing. An index past the end pushes a zero vector and 0.
        if (index < 0) return;
        var points = en?.State.SpawnPoints;
        bool has = points != null && index < points.Count;
        n.Push(new NwnxValue(NwnxType.Vector, has ? points![index].Item1 : Vector3.Zero));
        n.Push(has ? points![index].Item2 : 0f);
    }

    [NwnxFunc(P, "GetMinNumSpawned")]
    private static void Min(NwnxCall n) => n.Push(Pop(n)?.State.RecCreatures ?? 0);

    [NwnxFunc(P, "GetMaxNumSpawned")]
    private static void Max(NwnxCall n) => n.Push(Pop(n)?.State.MaxCreatures ?? 0);

    [NwnxFunc(P, "GetCurrentNumSpawned")]
    private static void Current(NwnxCall n)
    {
        var en = Pop(n);
        // Only the spawned creatures that still exist and are alive count.
        n.Push(en == null ? 0 : en.State.Spawned.Count(id => n.World.Get<Creature>(id) is { IsDead: false, IsDestroyed: false }));
    }

    [NwnxFunc(P, "GetGeometry")]
    private static void GetGeometry(NwnxCall n)
    {
        var en = Pop(n);
        // Each vertex is written as {x, y, z}.
        var sb = new StringBuilder();
        // Vertices are written with no separator between them. For example, (1, 2.5, 0) becomes
        // "{1.000000, 2.500000, 0.000000}".
        if (en != null) foreach (var p in en.Geometry) sb.Append('{').Append(F(p.X)).Append(", ").Append(F(p.Y)).Append(", ").Append(F(p.Z)).Append('}');
        n.Push(sb.ToString());
    }

    [NwnxFunc(P, "SetGeometry")]
    private static void SetGeometry(NwnxCall n)
    {
        var en = Pop(n);
        string geometry = n.PopString();
        if (en == null) return;
        var vertices = new List<Vector3>();
        // Each brace group is read as one vertex, and any text outside the braces is ignored.
        foreach (Match m in Regex.Matches(geometry, @"\{([^}]*)\}"))
        {
            var parts = m.Groups[1].Value.Split(',');
            // A group with fewer than two parts, or whose x or y does not parse, is dropped.
            if (parts.Length < 2 || !F(parts[0], out float x) || !F(parts[1], out float y)) continue;
            // A vertex given without a usable z stands on the area's highest ground at x, y.
            float z = parts.Length > 2 && F(parts[2], out float given) ? given : en.Area?.Walkmesh.HighestGround(x, y) ?? 0f;
            vertices.Add(new Vector3(x, y, z));
        }
        // With fewer than three usable vertices, the old geometry is kept.
        if (vertices.Count >= 3) en.Geometry = vertices;
    }

    /// <summary>
    /// The invariant culture and fixed six decimals keep "." as the separator in every locale, so
    /// the text GetGeometry writes can be parsed back by SetGeometry.
    /// </summary>
    internal static string F(float f) => f.ToString("F6", CultureInfo.InvariantCulture);
    internal static bool F(string s, out float v) => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
