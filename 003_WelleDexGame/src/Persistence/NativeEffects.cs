/*
 * Converts script effects to and from the savegame's native effect structs and back again. Write
 * looks up the native type by name in the row tables, packs the ints, turns expiry and next-tick
 * times into day and millisecond-of-day pairs on the server clock, and fills lists of fixed
 * length. It also attaches the serialized script object. Read skips entries flagged SkipOnLoad and
 * prefers that attached object when present. Otherwise it maps the native type back through
 * ScriptType, copies the lists, remaps object ids, reorders the ints with Unreport and works out
 * the remaining duration. The unpacked flag decides whether the Unpacked rows take part, so both
 * directions need the same value for those types to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.SaveGames;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;

namespace WelleDex.Game.Persistence;

/// <summary>An effect's struct in the savegame's effect list: Id (DWORD64), Type and SubType (WORDs), Duration
/// (FLOAT in seconds), ExpireDay/ExpireTime (DWORDs — days of twenty-four hours and ms of the day), CreatorId,
/// SpellId, IsExposed, IsIconShown, SkipOnLoad, CasterLevel, CustomTag, IgnoreImmunity, NumIntegers, and the
/// IntList, FloatList, StringList, ObjectList and VectorList entries, each a sub-struct.</summary>
public static class NativeEffects
{
    /// <summary>Where the script effect object rides in the entry: a field of our own beside the native ones.</summary>
    public const string WelleDexField = "OWEffect";

    /// <summary>
    /// Each row pairs an EFFECT_TYPE_ name suffix with its native type number and a creature
    /// subtype, which is -1 when there is none. All native-8 rows are told apart by Sub, which
    /// travels in Int0. Native 63 appears twice, so ScriptType separates SANCTUARY from ETHEREAL by
    /// Int5.
    /// </summary>
    private static readonly (string Name, int Native, int Sub)[] Table =
    {
        ("HASTE", 1, -1), ("DAMAGE_RESISTANCE", 2, -1), ("SLOW", 3, -1), ("DISEASE", 5, -1), ("REGENERATE", 7, -1),
        ("CHARMED", 8, 1), ("CONFUSED", 8, 2), ("FRIGHTENED", 8, 3), ("TURNED", 8, 4), ("DAZED", 8, 5), ("STUNNED", 8, 6),
        ("DOMINATED", 8, 7), ("PARALYZE", 8, 8), ("SLEEP", 8, 9), ("PETRIFY", 8, 15), ("CUTSCENE_PARALYZE", 8, 20),
        ("ATTACK_INCREASE", 10, -1), ("ATTACK_DECREASE", 11, -1), ("DAMAGE_REDUCTION", 12, -1),
        ("DAMAGE_INCREASE", 13, -1), ("DAMAGE_DECREASE", 14, -1), ("TEMPORARY_HITPOINTS", 15, -1),
        ("DAMAGE_IMMUNITY_INCREASE", 16, -1), ("DAMAGE_IMMUNITY_DECREASE", 17, -1), ("ENTANGLE", 18, -1),
        ("DEAF", 21, -1), ("IMMUNITY", 22, -1), ("ENEMY_ATTACK_BONUS", 24, -1),
        ("SAVING_THROW_INCREASE", 26, -1), ("SAVING_THROW_DECREASE", 27, -1), ("MOVEMENT_SPEED_INCREASE", 28, -1),
        ("MOVEMENT_SPEED_DECREASE", 29, -1), ("VISUALEFFECT", 30, -1), ("BEAM", 32, -1),
        ("SPELL_RESISTANCE_INCREASE", 33, -1), ("SPELL_RESISTANCE_DECREASE", 34, -1),
        ("ABILITY_INCREASE", 36, -1), ("ABILITY_DECREASE", 37, -1),
        ("MODIFY_ATTACKS", 44, -1), ("CURSE", 45, -1), ("SILENCE", 46, -1), ("INVISIBILITY", 47, -1),
        ("AC_INCREASE", 48, -1), ("AC_DECREASE", 49, -1), ("SPELL_IMMUNITY", 50, -1),
        ("SKILL_INCREASE", 55, -1), ("SKILL_DECREASE", 56, -1), ("FORCE_WALK", 59, -1),
        ("ELEMENTALSHIELD", 61, -1), ("SANCTUARY", 63, -1), ("ETHEREAL", 63, -1),
        ("SPELLLEVELABSORPTION", 65, -1), ("ICON", 67, -1), ("SEEINVISIBLE", 70, -1), ("ULTRAVISION", 71, -1),
        ("TRUESEEING", 72, -1), ("BLINDNESS", 73, -1), ("DARKNESS", 74, -1), ("MISS_CHANCE", 75, -1),
        ("CONCEALMENT", 76, -1), ("TURN_RESISTANCE_INCREASE", 77, -1), ("POISON", 35, -1),
        ("NEGATIVELEVEL", 82, -1), ("BONUS_FEAT", 83, -1), ("TURN_RESISTANCE_DECREASE", 88, -1),
        ("SPELL_FAILURE", 92, -1), ("CUTSCENEGHOST", 93, -1), ("CUTSCENEIMMOBILIZE", 94, -1), ("RUNSCRIPT", 96, -1),
        ("PACIFY", 97, -1), ("TIMESTOP_IMMUNITY", 98, -1),
    };

    /// <summary>The rows used only when the unpacked set is asked for.</summary>
    private static readonly (string Name, int Native, int Sub)[] Unpacked =
    {
        ("RESURRECTION", 4, -1), ("SUMMON_CREATURE", 6, -1), ("DEATH", 19, -1), ("KNOCKDOWN", 20, -1),
        ("AREA_OF_EFFECT", 31, -1), ("DAMAGE", 38, -1), ("HEAL", 39, -1), ("DISPELMAGICALL", 51, -1),
        ("DISPELMAGICBEST", 52, -1), ("HITPOINTCHANGEWHENDYING", 57, -1), ("POLYMORPH", 62, -1), ("TIMESTOP", 64, -1),
        ("DISAPPEARAPPEAR", 79, -1), ("DISAPPEAR", 80, -1), ("APPEAR", 81, -1), ("SWARM", 85, -1),
        ("ARCANE_SPELL_FAILURE", 25, -1),
    };

    /// <summary>
    /// Table comes before Unpacked, so a lookup by native number finds Table rows first.
    /// </summary>
    private static IEnumerable<(string Name, int Native, int Sub)> Rows(bool unpacked)
        => unpacked ? Table.Concat(Unpacked) : Table;

    /// <summary>The native type number and SubType of a script effect, matched by its EFFECT_TYPE_* name;
    /// an effect without a row gives type 0.</summary>
    public static (int Type, int Sub) NativeType(EffectConstants k, Effect e, bool unpacked = false)
    {
        // Linear scan in which the first row whose constant equals the effect's type wins.
        foreach (var (name, type, sub) in Rows(unpacked))
        {
            if (k["EFFECT_TYPE_" + name] == e.Type)
                return (type, sub);
        }
        // Write still stores type 0 here, and Sub -1 makes it take the reported ints.
        return (0, -1);
    }

    /// <summary>
    /// Builds one effect-list struct in a fixed order: native type first, then ints, floats,
    /// expiry, scalar fields, the five lists and finally the attached script object.
    /// </summary>
    public static GffStruct Write(World world, Effect e, bool unpacked = false)
    {
        var k = EffectConstants.Of(world);
        var (nativeType, nativeSub) = NativeType(k, e, unpacked);
        // Creature rows carry only their subtype, in Int0. STUNNED, for example, gives
        // {6,0,0,0,0,0,0,0}, which ScriptType reads back from ints[0].
        var ints = nativeSub >= 0 ? new[] { nativeSub, 0, 0, 0, 0, 0, 0, 0 } : EffectFunctions.ReportedInts(k, e);
        // A copy, so zeroing floats[0] below leaves the effect's own floats untouched.
        var floats = (float[])e.Floats.Clone();
        // the expiry in the engine's own terms — ordinals of twenty-four-hourly days and milliseconds of the day:
        var clock = world.Clock;
        // If HourMs were 120,000, a day would be 2,880,000 ms.
        long dayMs = 24L * clock.HourMs;
        (uint Day, uint Time) ToServerClock(double worldTime)
        {
            // The seconds still to go, floored at zero, are added as ms to the clock's total. With
            // TotalMs 5,000,000, dayMs 2,880,000 and 30 s to go, the sum is 5,030,000, giving day
            // 1 and time 2,150,000.
            long msLeft = clock.TotalMs + (long)Math.Round(Math.Max(0, worldTime - world.Time) * 1000);
            return ((uint)(msLeft / dayMs), (uint)(msLeft % dayMs));
        }
        uint expireDay = 0, expireTime = 0;
        // Only temporary effects with a positive ExpiresAt get an expiry; otherwise both fields
        // stay 0, which Read takes to mean no expiry was stored.
        if (e.DurationType == k.Temporary && e.ExpiresAt > 0)
            (expireDay, expireTime) = ToServerClock(e.ExpiresAt);
        // the scheduler-driven effects carry their next tick in Ints[2..3], converted to the server clock:
        if (e.Type == k.Regenerate || e.Type == k.RunScript)
        {
            // Floats[0] holds the interval in seconds; without a NextTick the first tick is one
            // interval after AppliedAt.
            float seconds = e.Floats[0];
            var (d, t) = ToServerClock(e.NextTick > 0 ? e.NextTick : e.AppliedAt + seconds);
            // For RunScript, Int0 becomes the interval in ms (6 s gives 6000) and Int1 becomes 0;
            // Regenerate keeps its reported Int0 and Int1.
            if (e.Type == k.RunScript) { ints[0] = (int)MathF.Round(seconds * 1000f); ints[1] = 0; }
            ints[2] = (int)d; ints[3] = (int)t;
            // With the interval now held in the ints, the stored float is zeroed.
            floats[0] = 0f;
        }
        // The low three bits of SubType carry DurationType: SubType 8 with DurationType 1 stores
        // 9, and Read splits it the same way. A non-positive caster level becomes -1 cast to uint.
        // Read turns that, or any value outside 1..65534, back to 0. A negative UniqueId is stored
        // as 0.
        var gs = new GffStruct(2)
            .Set("Id", GffType.DWord64, (ulong)Math.Max(0, e.UniqueId))
            .SetWord("Type", nativeType)
            .SetWord("SubType", (e.SubType & ~7) | (e.DurationType & 0x7))
            .SetFloat("Duration", e.DurationType == k.Temporary ? e.Duration : 0)
            .SetDWord("ExpireDay", expireDay).SetDWord("ExpireTime", expireTime)
            .SetDWord("CreatorId", e.Creator)
            .SetDWord("SpellId", (uint)e.SpellId)
            .SetInt("IsExposed", e.Hidden ? 0 : 1)
            .SetInt("IsIconShown", e.Hidden ? 0 : 1)
            .SetByte("SkipOnLoad", 0)
            .SetDWord("CasterLevel", (uint)(e.CasterLevel > 0 ? e.CasterLevel : -1))
            .SetString("CustomTag", e.Tag)
            .SetInt("IgnoreImmunity", e.IgnoreImmunity ? 1 : 0)
            .SetInt("NumIntegers", 8);
        // Always eight ints, matching NumIntegers.
        gs.SetList("IntList", ints.Select(v => new GffStruct(3).SetInt("Value", v)).ToList());
        // Four floats, padded with 0.
        gs.SetList("FloatList", Enumerable.Range(0, 4).Select(i =>
            new GffStruct(4).SetFloat("Value", i < floats.Length ? floats[i] : 0)).ToList());
        // Six strings, with null and missing slots written as empty.
        gs.SetList("StringList", Enumerable.Range(0, 6).Select(i =>
            new GffStruct(5).SetString("Value", i < e.Strings.Length ? (e.Strings[i] ?? "") : "")).ToList());
        // Four object slots, padded with 0x7F000000, which is also Read's default for missing
        // objects.
        gs.SetList("ObjectList", Enumerable.Range(0, 4).Select(i =>
            new GffStruct(6).SetDWord("Value", (uint)(i < e.Objects.Length ? (int)e.Objects[i] : 0x7F000000))).ToList());
        // Two vectors, padded with Vector3.Zero.
        gs.SetList("VectorList", Enumerable.Range(0, 2).Select(i => {
            var v = i < e.Vectors.Length ? e.Vectors[i] : Vector3.Zero;
            return new GffStruct(7).SetFloat("ValueX", v.X).SetFloat("ValueY", v.Y).SetFloat("ValueZ", v.Z);
        }).ToList());
        // the script effect object alongside:
        string blob = DetachedState.Write(world, e, typeof(Effect));
        // Stored only when serialization gave a string; Read uses it in place of the native
        // fields.
        if (blob != null) gs.SetString(WelleDexField, blob);
        return gs;
    }

    /// <summary>The script effect of an entry and its remaining duration: our own state when the entry carries
    /// it, otherwise the native fields mapped back to the script's type and ints; unmapped types are skipped
    /// with a warning.</summary>
    public static Effect Read(World world, GffStruct s, out float remaining,
                              ICollection<string> warnings = null, Func<uint, uint> map = null, bool unpacked = false)
    {
        // Stays 0 for skipped, non-temporary and unmapped entries.
        remaining = 0;
        if (s.GetInt("SkipOnLoad", 0) != 0) return null;
        var k = EffectConstants.Of(world);
        var clock = world.Clock;
        // Using the figures from Write, day 1 and time 2,150,000 with dayMs 2,880,000 give back
        // 5,030,000.
        long dayMs = 24L * clock.HourMs;
        // The inverse of ToServerClock in Write: day times dayMs plus the time of day, giving absolute
        // server-clock milliseconds. Zero means no expiry was stored.
        long expiresAt = s.GetInt("ExpireDay", 0) * dayMs + s.GetInt("ExpireTime", 0);
        // an effect of our own:
        string state = s.GetString(WelleDexField, "");
        // A missing or undeserializable blob falls through to the native fields.
        if (state != null && state.Length > 0 && DetachedState.Read<Effect>(world, state, warnings) is Effect own)
        {
            own.Target = 0x7F000000u;
            if (own.DurationType == k.Temporary)
                remaining = expiresAt > 0 ? Math.Max(0, (expiresAt - clock.TotalMs) / 1000f) : own.Duration;
            return own;
        }
        int type = (int)s.GetInt("Type", 0);
        var ints = new int[8];
        var il = s.GetList("IntList");
        // At most eight ints are read; missing ones stay 0.
        for (int i = 0; i < 8 && i < il.Count; i++) ints[i] = (int)il[i].GetInt("Value", 0);
        int scriptType = ScriptType(k, type, ints, unpacked);
        if (scriptType == 0)
        {
            // Unmapped native types return null rather than an effect of type 0.
            warnings?.Add($"effect type {type} of the original is not mapped yet; skipped");
            return null;
        }
        int sub = (int)s.GetInt("SubType", 0);
        // A missing SpellId defaults to uint.MaxValue, which becomes -1 as int. Ids above
        // long.MaxValue are clamped to it.
        var e = new Effect
        {
            Type = scriptType, SubType = sub & ~0x7, DurationType = sub & 0x7,
            Duration = s.GetFloat("Duration", 0),
            Creator = (uint)s.GetInt("CreatorId", 0x7F000000L),
            SpellId = (int)(uint)s.GetInt("SpellId", uint.MaxValue),
            Tag = s.GetString("CustomTag", ""),
            IgnoreImmunity = s.GetInt("IgnoreImmunity", 0) != 0,
            UniqueId = (long)Math.Min((ulong)long.MaxValue, (ulong)s.GetInt("Id", 0)),
        };
        long casterLevel = s.GetInt("CasterLevel", 0);
        e.CasterLevel = casterLevel > 0 && casterLevel < ushort.MaxValue ? (int)casterLevel : 0;
        var fl = s.GetList("FloatList");
        // Each list fills at most the effect's array length; extra entries are ignored and missing
        // ones keep the effect's defaults.
        for (int i = 0; i < e.Floats.Length && i < fl.Count; i++) e.Floats[i] = fl[i].GetFloat("Value", 0);
        var sl = s.GetList("StringList");
        for (int i = 0; i < e.Strings.Length && i < sl.Count; i++) e.Strings[i] = sl[i].GetString("Value", "");
        var ol = s.GetList("ObjectList");
        for (int i = 0; i < e.Objects.Length && i < ol.Count; i++) e.Objects[i] = (uint)ol[i].GetInt("Value", 0x7F000000);
        var vl = s.GetList("VectorList");
        for (int i = 0; i < e.Vectors.Length && i < vl.Count; i++)
            e.Vectors[i] = new Vector3(vl[i].GetFloat("ValueX", 0), vl[i].GetFloat("ValueY", 0), vl[i].GetFloat("ValueZ", 0));
        // The remap covers the creator and every object slot, padding values included.
        if (map != null)
        {
            e.Creator = map(e.Creator);
            for (int i = 0; i < e.Objects.Length; i++) e.Objects[i] = map(e.Objects[i]);
        }
        // Runs after the float list is loaded, because some cases overwrite Floats[0] from an int
        // given in milliseconds.
        Unreport(k, e, ints);
        if (e.DurationType == k.Temporary)
            remaining = expiresAt > 0 ? Math.Max(0, (expiresAt - clock.TotalMs) / 1000f) : e.Duration;
        return e;
    }

    /// <summary>Writes an effect's ints from the int list the engine reported, with the versus-race,
    /// law/chaos and good/evil fields decoded where the type carries them.</summary>
    private static void Unreport(EffectConstants k, Effect e, int[] n)
    {
        // Cases use script type numbers and reorder the engine's ints into the effect's own slots.
        var o = e.Ints;
        switch (e.Type)
        {
            // With n = {a,b,c,d,e,f,...}, the result is o = {b,a,f}, and the versus fields come
            // from c, d and e.
            case 46 or 47: o[0] = n[1]; o[1] = n[0]; o[2] = n[5]; VersusFields(2); break;
            case 50 or 51: o[0] = n[1]; o[1] = n[0]; o[2] = n[2]; VersusFields(3); break;
            case 40 or 41 or 42 or 43 or 54 or 55: o[0] = n[0]; o[1] = n[1]; VersusFields(2); break;
            case 15 or 56 or 57: o[0] = n[0]; VersusFields(1); break;
            case 72: o[0] = n[0]; o[1] = MissType(n[4]); VersusFields(1); break;
            case 71: o[0] = n[0]; o[1] = MissType(n[1]); break;
            case 63: o[0] = n[4]; VersusFields(1); break;
            case 81: VersusFields(1); break;
            case 44 or 45: o[0] = n[0]; o[1] = n[1]; break;
            // Values from 100 to 199 lose 100, so 105 becomes 5; other values pass through
            // unchanged.
            case 48: o[0] = n[0] is >= 100 and < 200 ? n[0] - 100 : n[0]; break;
            case 3: o[0] = n[0]; e.Floats[0] = n[1] / 1000f; break;
            case 62: o[0] = n[0]; o[5] = n[1]; o[1] = n[2]; o[2] = n[4]; o[3] = n[6]; o[4] = n[7]; break;
            case 100: o[0] = n[0]; o[1] = n[1]; o[2] = n[3]; break;
            // Records which slots hold something other than -1, and the last such value. For n =
            // {-1,4,-1,7,-1,-1,-1,-1}, mask is 10 and o[0] is 7.
            case 93: { int mask = 0, last = 0;
                for (int i = 0; i < 8; i++)
                    if (n[i] != -1)
                        { mask |= 1 << i; last = n[i]; }
                o[0] = last; o[1] = mask; } break;
            case 85: e.Floats[0] = n[0] / 1000f; break;
            case 61: o[0] = n[0]; break;
            case 74: o[0] = n[0]; o[1] = n[2]; break;
            case 68: o[0] = n[0]; o[1] = n[1]; o[2] = n[2]; break;
            // These types leave Ints untouched.
            case 23 or 24 or 25 or 26 or 27 or 28 or 29 or 30 or 35 or 79 or 80: break;
            // Any other type copies all eight ints straight across.
            default: Array.Copy(n, o, Math.Min(n.Length, o.Length)); break;
        }
        void VersusFields(int at)
        {
            // Reads race, law/chaos and good/evil from three slots in a row starting at index at.
            // The racial-invalid constant becomes -1.
            e.VersusRace = n[at] == k.RacialInvalid ? -1 : n[at];
            e.VersusLawChaos = n[at + 1];
            int ge = n[at + 2];
            // Neutral, good and evil map to 1, 2 and 3; zero or any other value maps to 0.
            e.VersusGoodEvil = ge == 0 ? 0 : ge == k["ALIGNMENT_NEUTRAL"] ? 1 : ge == k["ALIGNMENT_GOOD"] ? 2 :
                ge == k["ALIGNMENT_EVIL"] ? 3 : 0;
        }
        // 0 maps to the normal miss-chance constant; any other value drops by one, so 3 gives 2.
        int MissType(int t) => t == 0 ? k["MISS_CHANCE_TYPE_NORMAL"] : t - 1;
    }

    /// <summary>Script type for a native type and its ints: the creature rows by Int0, the shared type 63 by
    /// Int5, the rest by the table; 0 when there is no row.</summary>
    private static int ScriptType(EffectConstants k, int native, int[] ints, bool unpacked)
    {
        // Creature subtypes are matched in Table only, whatever unpacked says.
        if (native == 8) // creature
        {
            // With no match the default tuple's Name is null, so the result is 0.
            var name = Table.FirstOrDefault(t => t.Native == 8 && t.Sub == ints[0]).Name;
            return name != null ? k["EFFECT_TYPE_" + name] : 0;
        }
        // Any Int5 other than 1 reads as ETHEREAL.
        if (native == 63) return k[ints[5] == 1 ? "EFFECT_TYPE_SANCTUARY" : "EFFECT_TYPE_ETHEREAL"];
        // Takes the first row in Rows order; native 4, for example, yields 0 unless unpacked is
        // set.
        var row = Rows(unpacked).FirstOrDefault(t => t.Native == native).Name;
        return row != null ? k["EFFECT_TYPE_" + row] : 0;
    }
}
