/*
 * Stores feat and race modifiers that scripts set, per registry, and turns them into tagged innate
 * effects on creatures. Attach hooks world events and registry calls so that Changed runs when a
 * creature appears, when its level or feat count changes, or when a feat, race or creature call
 * targets it. Changed compares the tracked feat set with the current one, swaps per-feat effects,
 * grants race feats on level-up and applies race effects. Per-registry data is created only by the
 * first script call, so until then the hooks find nothing and do nothing. FeatEffects and
 * RaceEffects map modifier types to native effect types and int lists, and Make builds each effect
 * through a GFF struct.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Spells;

namespace WelleDex.Game.Nwnx.Plugins;

// NWNX_Feat and NWNX_Race modify creature rules from script. The modifiers are kept per registry and
// turned into innate effects whenever a creature's feats or level change.
public static class RulesModifiers
{
    // Marks a modifier parameter that was not supplied.
    public const int Unset = unchecked((int)0xdeadbeef);

    // All racial types, and all physical damage types.
    private const int NoRace       = 28;
    private const int AllPhysical  = 4103;
    /// <summary>
    /// One tag is shared by every racial effect, so all of them are removed together whenever race
    /// effects are suppressed or reapplied.
    /// </summary>
    private const string RaceTag   = "NWNX_Race_RacialMod";

    // One modifier set for a feat or race. Get falls back for unset parameters.
    public sealed record Modifier(int Type, int P1, int P2, int P3, int P4)
    {
        /// <summary>
        /// Index 1 to 3 selects P1 to P3, and any other index reads P4. For example, Modifier(2, 5,
        /// Unset, 0, 0).Get(2, 7) returns 7.
        /// </summary>
        public int Get(int i, int fallback = 0)
        {
            var v = i switch { 1 => P1, 2 => P2, 3 => P3, _ => P4 };
            return v != Unset ? v : fallback;
        }
    }

    /// <summary>
    /// Feats keeps every modifier that is added, duplicates included. Races is keyed by RaceKey, so
    /// a repeated setting replaces the earlier one. Creatures is keyed by object id.
    /// </summary>
    private sealed class Data
    {
        public readonly Dictionary<int, List<Modifier>> Feats = new();
        public readonly Dictionary<int, Dictionary<string, Modifier>> Races = new();
        public readonly Dictionary<int, int> FavoredEnemyFeats = new();
        public readonly Dictionary<uint, Tracked> Creatures = new();
    }

    /// <summary>
    /// A Tracked made in Changed starts with Feats null and Level -1. Level -1 means no earlier
    /// level is known, so the level-up branch is skipped.
    /// </summary>
    private sealed class Tracked
    {
        public HashSet<int> Feats;
        public int Level = -1;
        public bool RaceApplied, RaceSuppressed, PlayerSeen;
    }

    /// <summary>
    /// Attaching data to the registry ties its lifetime to that registry without holding it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, Data> _data = new();
    /// <summary>
    /// On first access, every live creature is snapshotted with its feats, level and PC state.
    /// Later Changed calls then compare against real values instead of treating these creatures as
    /// fresh.
    /// </summary>
    private static Data Of(NwnxCall n) => _data.GetValue(n.Registry, _ =>
    {
        var d = new Data();
        foreach (var c in n.World.AllObjects.OfType<Creature>().Where(c => !c.IsDestroyed))
            d.Creatures[c.Id] = new() { Feats = [.. c.Feats], Level = c.TotalLevel, PlayerSeen = c.IsPC };
        return d;
    });
    /// <summary>
    /// This lookup never creates data, so it returns null before any script call has stored a
    /// modifier.
    /// </summary>
    private static Data? Of(World w)
        => NwnxRegistry.Of(w) is { } r && _data.TryGetValue(r, out var d) ? d : null;

    public static void Attach(World world, NwnxRegistry registry)
    {
        world.ObjectAdded += o => { if (o is Creature c) Changed(world, registry, c); };
        world.ObjectChanged += o =>
        {
            // Only creatures that are already tracked are checked here, and only by level and feat
            // count. Changed then compares the feat sets in full.
            if (o is Creature c && _data.TryGetValue(registry, out var d) && d.Creatures.TryGetValue(c.Id, out var t) &&
                (t.Level != c.TotalLevel || t.Feats?.Count != c.Feats.Count)) Changed(world, registry, c);
        };
        world.ObjectRemoved += o =>
        {
            // Only destroyed objects lose their tracking; an object removed without being
            // destroyed keeps it.
            if (o.IsDestroyed && _data.TryGetValue(registry, out var d)) d.Creatures.Remove(o.Id);
        };
        registry.Called += (call, subject) =>
        {
            if (subject is Creature c && call.Plugin is "feat" or "race" or "creature") Changed(world, registry, c);
        };
    }

    private static void Changed(World w, NwnxRegistry r, Creature c)
    {
        // Without data no modifiers exist yet, so there is nothing to apply.
        if (!_data.TryGetValue(r, out var d) || c.IsDestroyed) return;
        var fresh = !d.Creatures.TryGetValue(c.Id, out var t);
        t ??= d.Creatures[c.Id] = new();
        var level = c.TotalLevel;
        // Nothing changed when the level is the same, the feat sets are equal and PC status is
        // already recorded.
        if (!fresh && t.Level == level && (t.PlayerSeen || !c.IsPC) && t.Feats?.Count == c.Feats.Count && c.Feats.All(t.Feats.Contains)) return;
        // A creature seen for the first time loses any feat or race tagged innate effects it
        // already carries, so that reapplying them does not double them.
        if (fresh) RemoveTagged(w, c, e => e.Tag.StartsWith("NWNX_Feat_FeatMod_", StringComparison.Ordinal) || e.Tag == RaceTag);
        var feats = c.Feats.ToHashSet();
        // On a first visit before is empty, so every current feat counts as gained.
        var before = t.Feats ?? [];
        t.Feats = feats;
        var old = t.Level;
        t.Level = level;
        var firstPlayer = c.IsPC && !t.PlayerSeen;
        if (c.IsPC) t.PlayerSeen = true;
        // For example, before {1,2} and now {2,3}: feat 1's effects are removed, feat 3's are
        // applied if it has modifiers, and feat 2 is left alone.
        foreach (var f in before.Where(f => !feats.Contains(f))) RemoveTagged(w, c, FeatTag(f));
        foreach (var f in feats.Where(f => !before.Contains(f)))
            if (d.Feats.TryGetValue(f, out var mods)) ApplyAll(w, c, FeatEffects(mods), FeatTag(f));
        // A level going from 3 to 5 grants race feats for levels 4 and 5. For player characters
        // this also clears suppression, reapplies race effects and returns early.
        if (old >= 0 && level > old)
        {
            GrantRaceFeats(w, d, c, old + 1, level);
            if (c.IsPC) { t.RaceSuppressed = false; ApplyRace(w, d, c, t); return; }
        }
        // Within Changed, race effects reach only player characters, and only on the first
        // sighting as a PC. Other creatures get them only through ReactivateCreatureRaceEffects.
        if (firstPlayer && !t.RaceSuppressed) ApplyRace(w, d, c, t);
    }

    /// <summary>
    /// Each feat gets its own tag, so its effects can be removed without touching other feats.
    /// </summary>
    private static string FeatTag(int feat) => "NWNX_Feat_FeatMod_" + feat.ToString(CultureInfo.InvariantCulture);

    private static void RemoveTagged(World w, Creature c, string tag) => RemoveTagged(w, c, e => e.Tag == tag);

    private static void RemoveTagged(World w, Creature c, Func<Effect, bool> match)
    {
        var effects = w.System<Rules.EffectSystem>();
        // The matches are copied to a list before removal because RemoveOnly changes the effect
        // collection. Non-innate effects are never matched.
        foreach (var e in c.Effects.Where(e => e.Innate && match(e)).ToList()) effects.RemoveOnly(c, e);
    }

    private static void ApplyAll(World w, Creature c, IEnumerable<(int, int[])> effects, string tag)
    {
        var effectSystem = w.System<Rules.EffectSystem>();
        foreach (var (native, ints) in effects)
            if (Make(w, native, ints, tag) is { } q) effectSystem.ApplyInnate(q, c);
    }

    // Builds a native effect struct and reads it back as an innate effect carrying the given tag.
    private static Effect? Make(World w, int native, int[] ints, string tag)
    {
        // The int list always has eight entries: extra ints are cut off and missing ones stay 0.
        var i = new int[8];
        Array.Copy(ints, i, Math.Min(8, ints.Length));
        var g = new GffStruct(2).SetWord("Type", native).SetWord("SubType", 18).SetDWord("CreatorId", w.Module.Id).SetDWord("SpellId", uint.MaxValue).SetDWord("CasterLevel", uint.MaxValue).SetString("CustomTag", tag);
        g.SetList("IntList", i.Select(v => new GffStruct(3).SetInt("Value", v)).ToList());
        // If the native reader yields no effect, nothing is applied.
        if (Persistence.NativeEffects.Read(w, g, out _, null, null, true) is not { } e) return null;
        // Modifier type 12 passes 100 + p1, so this turns it back into p1. For example, p1 = -3
        // gives 97, which becomes -3.
        if (native == NoRace) e.Ints[0] = ints[0] - 100;
        if (native == 30) e.Floats[0] = 1f;
        e.Innate = true;
        return e;
    }

    // NWNX_Feat modifier types mapped to native effect types.
    private static IEnumerable<(int Native, int[] Ints)> FeatEffects(IEnumerable<Modifier> mods)
    {
        // Distinct uses record value equality, so identical modifiers added twice apply once.
        // Types missing from the switch yield nothing.
        foreach (var m in mods.Distinct().OrderBy(m => m.Type))
        {
            int p1 = m.Get(1), p2 = m.Get(2), p3 = m.Get(3), p4 = m.Get(4);
            switch (m.Type)
            {
                // For example, p1 = -2 goes through Signed(10, 11, -2) and yields (11, [2, 0,
                // NoRace]).
                case 1: yield return Signed(10, 11, p1, v => [v, 0, NoRace]); break;
                case 2: yield return Signed(36, 37, p2, v => [p1, v]); break;
                case 3: yield return Signed(10, 11, p2, v => [v, 0, p1]); break;
                case 4: yield return Signed(48, 49, p1, v => [0, v, NoRace, 0, 0, AllPhysical]); break;
                case 5: yield return Signed(48, 49, p2, v => [0, v, p1, 0, 0, AllPhysical]); break;
                case 6: yield return (25, [p1]); break;
                case 7: yield return (76, [p1, NoRace]); break;
                case 8: yield return Signed(16, 17, p2, v => [p1, v]); break;
                case 9: yield return (12, [p1, p2]); break;
                case 10: yield return (2, [p1, p2]); break;
                case 11: yield return (22, [p1, NoRace]); break;
                case 12: yield return (NoRace, [100 + p1]); break;
                case 13: yield return (7, [p1, p2 * 1000]); break;
                case 14: yield return Signed(26, 27, p2, v => [v, p1, 0, NoRace]); break;
                case 15: yield return Signed(26, 27, p3, v => [v, p1, 0, p2]); break;
                case 16: yield return Signed(26, 27, p3, v => [v, p1, p2, NoRace]); break;
                case 17: yield return Signed(26, 27, p4, v => [v, p1, p2, p3]); break;
                case 18: yield return (50, [p1]); break;
                case 19: yield return (33, [p1]); break;
                case 23: yield return (72, Array.Empty<int>()); break;
                case 24: yield return (70, Array.Empty<int>()); break;
                case 25: yield return (71, Array.Empty<int>()); break;
                case 26: yield return (1, Array.Empty<int>()); break;
                case 27: yield return (30, [p1]); break;
                case 30: yield return Signed(13, 14, p2, v => [v, p1, NoRace]); break;
            }
        }
    }

    /// <summary>
    /// A negative amount picks the down type and passes its magnitude. Zero or a positive amount
    /// picks the up type.
    /// </summary>
    private static (int, int[]) Signed(int up, int down, int amount, Func<int, int[]> ints) => amount < 0 ? (down, ints(-amount)) : (up, ints(amount));

    // ---------------------------------------------------------------- NWNX_Feat

    [NwnxFunc("Feat", "SetFeatModifier")]
    private static void SetFeatModifier(NwnxCall n)
    {
        // Pops the feat, the type, then four parameters. All are popped before the type check, so
        // the call's arguments are consumed even when the modifier is dropped.
        var feat = n.PopInt(); var type = n.PopInt();
        var m = new Modifier(type, n.PopInt(), n.PopInt(), n.PopInt(), n.PopInt());
        if (type <= 0) return;
        var d = Of(n);
        if (!d.Feats.TryGetValue(feat, out var mods)) d.Feats[feat] = mods = [];
        mods.Add(m);
    }

    // Sum of the spell save DC bonuses that the creature's feats grant for this spell.
    public static int SpellSaveDCBonus(World w, Creature c, int spell)
    {
        // Returns 0 when no data exists or when no feat modifiers are stored.
        if (Of(w) is not { Feats.Count: > 0 } d) return 0;
        // The spell's school is looked up at most once, and only when a type 28 modifier is
        // reached; int.MinValue means it has not been looked up yet. Example: type 21 with P1 2,
        // plus type 29 matching the spell with P2 1, gives 3.
        var bonus = 0; var school = int.MinValue;
        foreach (var f in c.Feats)
            if (d.Feats.TryGetValue(f, out var mods))
                foreach (var m in mods)
                    bonus += m.Type switch
                    {
                        21 => m.Get(1),
                        28 when m.Get(1) == (school == int.MinValue ? school = SpellTable.School(w, spell) : school) => m.Get(2),
                        29 when m.Get(1) == spell => m.Get(2),
                        _ => 0,
                    };
        return bonus;
    }

    // ---------------------------------------------------------------- NWNX_Race

    private static string RaceKey(Modifier m) => m.Type switch
    {
        1 or 3 or 5 or 7 or 12 or 13 or 14 or 15 or 21 or 22 => m.Type.ToString(CultureInfo.InvariantCulture),
        2 or 4 or 6 or 8 or 16 or 19 => $"{m.Type}:{m.Get(1)}",
        10 => $"{m.Type}:{m.Get(1)}",
        17 or 18 => $"{m.Type}:{m.Get(1)}:{m.Get(2)}",
        _ => $"{m.Type}:{m.P1}:{m.P2}:{m.P3}",
    };

    [NwnxFunc("Race", "SetRacialModifier")]
    private static void SetRacialModifier(NwnxCall n)
    {
        var race = n.PopInt(); var type = n.PopInt();
        // Pops race, type and three parameters; P4 is always Unset.
        var m = new Modifier(type, n.PopInt(), n.PopInt(), n.PopInt(), Unset);
        if (type <= 0) return;
        var d = Of(n);
        if (!d.Races.TryGetValue(race, out var mods)) d.Races[race] = mods = [];
        // RaceKey decides which modifiers replace each other. Type 1 keys as "1", one per race.
        // Type 2 with P1 4 keys as "2:4", so only a later type 2 with the same P1 replaces it.
        mods[RaceKey(m)] = m;
    }

    /// <summary>
    /// Type 14 is stored under key "14". An unset P1 falls back to the race itself.
    /// </summary>
    public static int ParentRace(World w, int race)
        => Of(w) is { } d && d.Races.TryGetValue(race, out var mods) && mods.TryGetValue("14", out var m) ? m.Get(1, race) : race;

    [NwnxFunc("Race", "GetParentRace")]
    private static void GetParentRace(NwnxCall n) => n.Push(ParentRace(n.World, n.PopInt()));

    [NwnxFunc("Race", "SetFavoredEnemyFeat")]
    private static void SetFavoredEnemyFeat(NwnxCall n)
    {
        // Pops race then feat, and a later call for the same race overwrites the earlier one.
        var race = n.PopInt(); var feat = n.PopInt();
        Of(n).FavoredEnemyFeats[race] = feat;
    }

    /// <summary>
    /// Returns -1 when no feat is set for the race.
    /// </summary>
    public static int FavoredEnemyFeat(World w, int race)
        => Of(w) is { } d && d.FavoredEnemyFeats.TryGetValue(race, out var f) ? f : -1;

    // Removes the creature's racial effects and keeps them off until they are reactivated.
    [NwnxFunc("Race", "SuppressCreatureRaceEffects")]
    private static void Suppress(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        if (c is null) return;
        var d = Of(n);
        var t = Track(d, c);
        RemoveTagged(n.World, c, RaceTag);
        t.RaceApplied = false;
        // This keeps Changed from applying race effects on a first PC sighting. A PC level-up
        // clears it again.
        t.RaceSuppressed = true;
    }

    [NwnxFunc("Race", "ReactivateCreatureRaceEffects")]
    private static void Reactivate(NwnxCall n)
    {
        var c = n.PopObject<Creature>();
        if (c is null) return;
        var d = Of(n);
        var t = Track(d, c);
        t.RaceSuppressed = false;
        // Grants race feats for every level from 1 up to the current one before reapplying the
        // effects.
        GrantRaceFeats(n.World, d, c, 1, c.TotalLevel);
        ApplyRace(n.World, d, c, t);
    }

    private static Tracked Track(Data d, Creature c) => d.Creatures.TryGetValue(c.Id, out var t)
        ? t : d.Creatures[c.Id] = new() { Feats = [.. c.Feats], Level = c.TotalLevel, PlayerSeen = c.IsPC };

    /// <summary>
    /// Existing racial effects are removed first, so reapplying never stacks them. A race with no
    /// modifiers ends with no racial effects.
    /// </summary>
    private static void ApplyRace(World w, Data d, Creature c, Tracked t)
    {
        RemoveTagged(w, c, RaceTag);
        t.RaceApplied = true;
        if (!d.Races.TryGetValue((int)c.Race, out var mods)) return;
        // Types 6 and 8 are ordered further by P1, so the effects are applied in a fixed order.
        var ordered = mods.Values.OrderBy(m => m.Type).ThenBy(m => m.Type is 6 or 8 ? m.Get(1) : 0);
        ApplyAll(w, c, RaceEffects(ordered, c.TotalLevel), RaceTag);
    }

    /// <summary>
    /// Type 9 modifiers grant feat P1 at level P2, within an inclusive level range. MarkChanged is
    /// called only when a feat is actually added.
    /// </summary>
    private static void GrantRaceFeats(World w, Data d, Creature c, int fromLevel, int toLevel)
    {
        if (!d.Races.TryGetValue((int)c.Race, out var mods)) return;
        var changed = false;
        foreach (var m in mods.Values.Where(m => m.Type == 9 && m.Get(2) is var l && l >= fromLevel && l <= toLevel))
            if (!c.Feats.Contains(m.Get(1))) { c.Feats.Add(m.Get(1)); changed = true; }
        if (changed) w.MarkChanged(c);
    }

    // NWNX_Race modifier types mapped to native effect types; spell resistance modifiers add up into one effect.
    private static IEnumerable<(int, int[])> RaceEffects(IEnumerable<Modifier> mods, int level)
    {
        var sr = 0; var srMax = int.MaxValue; var hasSR = false;
        foreach (var m in mods)
        {
            int p1 = m.Get(1), p2 = m.Get(2), p3 = m.Get(3);
            switch (m.Type)
            {
                case 1: yield return Signed(10, 11, p1, v => [v, 0, NoRace]); break;
                case 2: yield return Signed(10, 11, p2, v => [v, 0, p1]); break;
                // Unlike feat type 4, this puts P2 in the first int.
                case 3: yield return Signed(48, 49, p1, v => [p2, v, NoRace, 0, 0, AllPhysical]); break;
                case 4: yield return Signed(48, 49, p2, v => [0, v, p1, 0, 0, AllPhysical]); break;
                case 5: yield return (76, [p1, NoRace]); break;
                case 6: yield return Signed(16, 17, p2, v => [p1, v]); break;
                case 7: yield return (12, [p1, p2]); break;
                case 8: yield return (2, [p1, p2]); break;
                case 11: yield return (22, [p1, NoRace]); break;
                case 13: yield return (NoRace, [100 + p1]); break;
                case 15: yield return (7, [p1, p2 * 1000]); break;
                case 16: yield return Signed(26, 27, p2, v => [v, p1, 0, NoRace]); break;
                case 17: yield return Signed(26, 27, p3, v => [v, p1, 0, p2]); break;
                case 18: yield return Signed(26, 27, p3, v => [v, p1, p2, NoRace]); break;
                case 20: yield return (50, [p1]); break;
                // Type 21 adds P1 to the total, and a positive P2 sets the cap; a later cap
                // overrides an earlier one.
                case 21: hasSR = true; sr += p1; if (m.Get(2) is var cap and > 0) srMax = cap; break;
                case 22:
                    hasSR = true;
                    // With P1 2, P2 3, P3 unset (start 1) and level 7, the bonus is 2 * ((7 - 1) /
                    // 3 + 1) = 6. Below the start level it adds nothing.
                    var per = Math.Max(1, p2);
                    var start = Math.Max(1, m.Get(3, 1));
                    if (level >= start) sr += p1 * ((level - start) / per + 1);
                    break;
            }
        }
        // All spell resistance becomes one effect. For example, a total of 16 with a cap of 15
        // gives 15. An effect is still produced when the total is 0.
        if (hasSR) yield return (33, [Math.Min(sr, srMax)]);
    }
}
