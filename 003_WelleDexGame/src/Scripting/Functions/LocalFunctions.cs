/*
 * Gives scripts access to per-object local variables, held in six typed maps on the object's
 * LocalVariables. Each Get and Set first tries the NWNX registry: when the first argument is the
 * uint InvalidObject and a key argument is present, a legacy pop or push is attempted. If the
 * registry handles the call, local storage is not touched. When the object has no locals, setters
 * do nothing and getters return their defaults. Every set and delete on local storage calls Touch
 * with the key, while deletes and the count never consult the registry.
 */
using System.Collections.Generic;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Scripting.Functions
{
    /// <summary>Object-local variables. Calls addressed to the invalid object
    /// with a legacy NWNX key are routed to the NWNX registry.</summary>
    static class LocalFunctions
    {
        /// <summary>
        /// The sentinel that routes calls to the NWNX registry, and also the value GetLocalObject
        /// returns for a missing key.
        /// </summary>
        const uint InvalidObject = 0x7F000000;

        /// <summary>
        /// Yields null when the argument does not resolve to an object with locals, which every
        /// function here treats as "nothing to read or write".
        /// </summary>
        static LocalVariables Vars(Call c, int i) => c.Obj(i)?.Locals;

        static bool NwnxPop(Call c, Nwnx.NwnxType type, out object value)
        {
            value = null;
            // All three conditions must hold before the registry is consulted. When the registry
            // declines, the call falls through to ordinary local storage.
            return c.Args.Length > 1 && c.Args[0] is uint id && id == InvalidObject
                && c.World.System<Nwnx.NwnxRegistry>().TryLegacyPop(id, c.S(1), type, out value);
        }

        static bool NwnxPush(Call c, Nwnx.NwnxValue value) =>
            c.Args.Length > 1 && c.Args[0] is uint id && id == InvalidObject &&
            c.World.System<Nwnx.NwnxRegistry>().TryLegacyPush(id, c.S(1), value);

        [NwFunc("GetLocalInt")]
        static object GetInt(Call c) => NwnxPop(c, Nwnx.NwnxType.Int, out var v) ? v : Vars(c, 0)?.Ints.GetValueOrDefault(c.S(1), 0) ?? 0;

        [NwFunc("GetLocalFloat")]
        static object GetFloat(Call c) => NwnxPop(c, Nwnx.NwnxType.Float, out var v) ? v : Vars(c, 0)?.Floats.GetValueOrDefault(c.S(1), 0f) ?? 0f;

        [NwFunc("GetLocalString")]
        static object GetString(Call c) => NwnxPop(c, Nwnx.NwnxType.String, out var v) ? v : Vars(c, 0)?.Strings.GetValueOrDefault(c.S(1)) ?? "";

        [NwFunc("GetLocalObject")]
        static object GetObject(Call c) => NwnxPop(c, Nwnx.NwnxType.Object, out var v) ? v : (uint)(Vars(c, 0)?.Objects.GetValueOrDefault(c.S(1), InvalidObject) ?? InvalidObject);

        [NwFunc("GetLocalLocation")]
        static object GetLocation(Call c) => NwnxPop(c, Nwnx.NwnxType.Location, out var v) ? v : Vars(c, 0)?.Locations.GetValueOrDefault(c.S(1), Location.Invalid) ?? Location.Invalid;

        [NwFunc("GetLocalJson")]
        static object GetJson(Call c) => NwnxPop(c, Nwnx.NwnxType.Json, out var v) ? v ?? JsonValue.Null : Vars(c, 0)?.Jsons.GetValue(c.S(1)) ?? JsonValue.Null;

        [NwFunc("SetLocalInt")]
        static object SetInt(Call c)
        {
            if (NwnxPush(c, Nwnx.NwnxValue.Int(c.I(2)))) return null;
            // Touch follows every write, even when the new value equals the old one.
            var v = Vars(c, 0); if (v != null) { v.Ints[c.S(1)] = c.I(2); v.Touch(c.S(1)); } return null;
        }

        [NwFunc("SetLocalFloat")]
        static object SetFloat(Call c)
        {
            if (NwnxPush(c, Nwnx.NwnxValue.Float(c.F(2)))) return null;
            var v = Vars(c, 0); // +0f normalises a stored -0.0
            if (v != null) { v.Floats[c.S(1)] = c.F(2) == 0f ? 0f : c.F(2); v.Touch(c.S(1)); }
            return null;
        }

        [NwFunc("SetLocalString")]
        static object SetString(Call c)
        {
            if (NwnxPush(c, Nwnx.NwnxValue.String(c.S(2)))) return null;
            var v = Vars(c, 0); if (v != null) { v.Strings[c.S(1)] = c.S(2); v.Touch(c.S(1)); } return null;
        }

        [NwFunc("SetLocalObject")]
        static object SetObject(Call c)
        {
            if (NwnxPush(c, Nwnx.NwnxValue.Object(c.O(2)))) return null;
            var v = Vars(c, 0); if (v != null) { v.Objects[c.S(1)] = c.O(2); v.Touch(c.S(1)); } return null;
        }

        [NwFunc("SetLocalLocation")]
        static object SetLocation(Call c)
        {
            if (NwnxPush(c, new Nwnx.NwnxValue(Nwnx.NwnxType.Location, c.L(2)))) return null;
            var v = Vars(c, 0); if (v != null) { v.Locations[c.S(1)] = c.L(2); v.Touch(c.S(1)); } return null;
        }

        [NwFunc("SetLocalJson")]
        static object SetJson(Call c)
        {
            if (NwnxPush(c, new Nwnx.NwnxValue(Nwnx.NwnxType.Json, c.J(2)))) return null;
            // The Json store is accessed through SetValue and GetValue rather than through an
            // indexer like the other stores.
            var v = Vars(c, 0); if (v != null) { v.Jsons.SetValue(c.S(1), c.J(2)); v.Touch(c.S(1)); } return null;
        }

        [NwFunc("DeleteLocalInt")]
        static object DelInt(Call c) { var v = Vars(c, 0); if (v != null) { v.Ints.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }
        [NwFunc("DeleteLocalFloat")]
        static object DelFloat(Call c) { var v = Vars(c, 0); if (v != null) { v.Floats.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }
        [NwFunc("DeleteLocalString")]
        static object DelString(Call c) { var v = Vars(c, 0); if (v != null) { v.Strings.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }
        [NwFunc("DeleteLocalObject")]
        static object DelObject(Call c) { var v = Vars(c, 0); if (v != null) { v.Objects.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }
        [NwFunc("DeleteLocalLocation")]
        static object DelLocation(Call c) { var v = Vars(c, 0); if (v != null) { v.Locations.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }
        [NwFunc("DeleteLocalJson")]
        static object DelJson(Call c) { var v = Vars(c, 0); if (v != null) { v.Jsons.Remove(c.S(1)); v.Touch(c.S(1)); } return null; }

        [NwFunc("GetLocalVariableCount")]
        static object Count(Call c)
        {
            var v = Vars(c, 0);
            // The six stores are counted separately, so a key that is set in two stores counts
            // twice.
            return v == null ? 0 : v.Ints.Count + v.Floats.Count + v.Strings.Count + v.Objects.Count + v.Locations.Count + v.Jsons.Count;
        }
    }
}
