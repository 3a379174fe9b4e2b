/*
 * Binds script functions, named by their NwFunc attributes, to the campaign database, the object
 * serializer, the persistence system and the server vault, reading each argument by position from
 * the Call. Typed campaign values go through the shared Set and Get helpers: each passes a
 * one-character type code plus a delegate that binds or reads the value. I/O and invalid-operation
 * exceptions are logged under a prefix and turned into a null result, a fallback value or
 * ObjectInvalid, while other exceptions propagate. The JSON functions report failure through a
 * JsonValue carrying Error rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Players;
using WelleDex.Game.SaveGames;

namespace WelleDex.Game.Scripting.Functions
{
    /// <summary>
    /// Campaign database, object serialisation, UUID and character export
    /// script functions.
    /// </summary>
    internal static class PersistenceFunctions
    {
        /// <summary>
        /// Object id returned by every object-returning function here when no object results.
        /// </summary>
        private const uint ObjectInvalid = 0x7F000000;

        /// <summary>
        /// Looks up the world's PersistenceSystem on each call; nothing is cached in this class.
        /// </summary>
        private static PersistenceSystem Sys(Call c) => c.World.System<PersistenceSystem>();

        /// <summary>
        /// Shared by the SetCampaign functions: argument 0 and 1 are passed as the first two keys,
        /// 3 as the object, and 2 holds the value the bind delegate reads. On a caught exception
        /// the write is only logged; the script still gets null.
        /// </summary>
        private static object? Set(Call c, int type, Action<SqlStatement, int> bind)
        {
            try { CampaignDatabase.Set(c.World, c.S(0), c.S(1), c.Obj(3), type, bind, false); }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
            { c.Host.Log($"[campaign] {e.Message}"); }
            return null;
        }

        /// <summary>
        /// Unlike Set, the object comes from argument 2 because the getters take no value argument.
        /// On a caught exception the caller's fallback is returned, so a failed read looks the same
        /// as a missing one.
        /// </summary>
        private static T Get<T>(Call c, int type, Func<CampaignValue, T> read, T fallback)
        {
            try { return CampaignDatabase.Get(c.World, c.S(0), c.S(1), c.Obj(2), type, read, fallback); }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
            { c.Host.Log($"[campaign] {e.Message}"); return fallback; }
        }

        // --- storing ---

        [NwFunc("SetCampaignInt")]
        private static object? SetInt(Call c) => Set(c, 'I',
            (q, i) => q.BindInt(i, c.I(2)));

        /// <summary>
        /// Each setter differs only in its type code and how argument 2 is bound; the code is
        /// presumably checked by the getter with the same letter.
        /// </summary>
        [NwFunc("SetCampaignFloat")]
        private static object? SetFloat(Call c) => Set(c, 'F',
            (q, i) => q.BindDouble(i, c.F(2)));

        [NwFunc("SetCampaignString")]
        private static object? SetString(Call c) => Set(c, 'S',
            (q, i) => q.BindText(i, c.S(2)));

        /// <summary>
        /// Vectors and locations are bound as text through CampaignDatabase helpers, and the
        /// matching getters parse that text back.
        /// </summary>
        [NwFunc("SetCampaignVector")]
        private static object? SetVector(Call c) => Set(c, 'V',
            (q, i) => q.BindText(i, CampaignDatabase.VectorText(c.V(2))));

        [NwFunc("SetCampaignLocation")]
        private static object? SetLocation(Call c) => Set(c, 'L',
            (q, i) => q.BindText(i, CampaignDatabase.LocationText(c.World, c.L(2))));

        /// <summary>
        /// JSON is stored as the text from JsonFunctions.Dump and read back with
        /// JsonFunctions.Parse.
        /// </summary>
        [NwFunc("SetCampaignJson")]
        private static object? SetJson(Call c) => Set(c, 'J',
            (q, i) => q.BindText(i, JsonFunctions.Dump(c.J(2))));

        // --- retrieving ---

        [NwFunc("GetCampaignInt")]
        private static object GetInt(Call c) => Get(c, 'I', v => (int)v.Int(), 0);

        /// <summary>
        /// The stored double is narrowed to float; a missing value or error yields 0f.
        /// </summary>
        [NwFunc("GetCampaignFloat")]
        private static object GetFloat(Call c) => Get(c, 'F', v => (float)v.Double(), 0f);

        [NwFunc("GetCampaignString")]
        private static object GetString(Call c) => Get(c, 'S', v => v.Text(), "");

        /// <summary>
        /// Falls back to Vector3.Zero, so a stored zero vector and a missing one cannot be told
        /// apart.
        /// </summary>
        [NwFunc("GetCampaignVector")]
        private static object GetVector(Call c) => Get(c, 'V',
            v => CampaignDatabase.ParseVector(v.Text()), Vector3.Zero);

        /// <summary>
        /// Parsing needs the world as well as the text; the fallback is Location.Invalid.
        /// </summary>
        [NwFunc("GetCampaignLocation")]
        private static object GetLocation(Call c) => Get(c, 'L',
            v => CampaignDatabase.ParseLocation(c.World, v.Text()), Location.Invalid);

        [NwFunc("GetCampaignJson")]
        private static object GetJson(Call c) => Get(c, 'J',
            v => JsonFunctions.Parse(v.Text()), JsonValue.Null);

        /// <summary>
        /// Uses the same key arguments as the getters, with the object at index 2.
        /// </summary>
        [NwFunc("DeleteCampaignVariable")]
        private static object? Delete(Call c)
        {
            try { CampaignDatabase.Delete(c.World, c.S(0), c.S(1), c.Obj(2)); }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
            { c.Host.Log($"[campaign] {e.Message}"); }
            return null;
        }

        [NwFunc("DestroyCampaignDatabase")]
        private static object? DestroyDatabase(Call c)
        {
            // No try/catch here, so any exception from DestroyCampaign reaches the script engine.
            Sys(c).DestroyCampaign(c.S(0));
            return null;
        }

        // --- whole objects ------------------------------------------------

        [NwFunc("StoreCampaignObject")]
        private static object? StoreObject(Call c)
        {
            // Arguments: 0 and 1 are the keys, 2 the object to store, 3 the object key, 4 a flag
            // passed to ToBytes.
            GameObject? obj = c.Obj(2);
            // Returns 0 without writing when the object is missing or ObjectSerializer.CanStore
            // rejects it.
            if (obj == null || !ObjectSerializer.CanStore(obj)) return 0;

            byte[]? data = ObjectSerializer.ToBytes(c.World, obj, c.I(4) != 0);
            if (data == null) return 0;

            try
            {
                // The serialized bytes are wrapped with the "CPDB" tag before being bound as a
                // blob under type code 'O'.
                var packed = WelleDex.Aurora.Formats.CompressedBuffer.Wrap("CPDB", data, 2);
                CampaignDatabase.Set(c.World, c.S(0), c.S(1), c.Obj(3), 'O',
                    (q, i) => q.BindBlob(i, packed), true);

                // Success is reported as 1 only if PersistenceSystem.CampaignKey resolves the
                // campaign name after the write; otherwise 0.
                return PersistenceSystem.CampaignKey(c.S(0)) != null ? 1 : 0;
            }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
            { c.Host.Log($"[campaign] {e.Message}"); return 0; }
        }

        /// <summary>
        /// Arguments: 0 and 1 are the keys, 2 the location and 3 the owner for the new object, 4
        /// the object key, 5 a flag passed to FromBytes.
        /// </summary>
        [NwFunc("RetrieveCampaignObject")]
        private static object? RetrieveObject(Call c)
        {
            byte[]? data;
            try
            {
                data = CampaignDatabase.Get(c.World, c.S(0), c.S(1), c.Obj(4), 'O',
                    v => v.Blob(), (byte[]?)null);
            }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
            { c.Host.Log($"[campaign] {e.Message}"); return ObjectInvalid; }

            // A missing row gives the null fallback, which maps to ObjectInvalid.
            if (data == null) return ObjectInvalid;

            GameObject? obj = ObjectSerializer.FromBytes(
                c.World, data, c.L(2), c.Obj(3), c.I(5) != 0);
            return obj?.Id ?? ObjectInvalid;
        }

        // --- JSON ----------------------------------------------------------

        [NwFunc("ObjectToJson")]
        private static object? ObjectToJson(Call c)
        {
            GameObject? obj = c.Obj(0);
            if (obj == null) return new JsonValue(null) { Error = "invalid object" };

            // Argument 1 non-zero sets the flag passed to Serialize; a null root means the
            // object's type cannot be serialized.
            GffStruct? root = ObjectSerializer.Serialize(c.World, obj, c.I(1) != 0);
            if (root == null) return new JsonValue(null) { Error = $"object type {obj.Type} cannot be serialized" };

            // The file type from ObjectSerializer.FileType is embedded so JsonToObject can recover
            // it.
            return new JsonValue(GffJson.ToJson(root, ObjectSerializer.FileType(obj)));
        }

        [NwFunc("JsonToObject")]
        private static object? JsonToObject(Call c)
        {
            try
            {
                // FromJson also yields the resource type string, which selects how Deserialize
                // builds the object.
                GffStruct root = GffJson.FromJson(c.J(0).Node, out string type);
                GameObject? obj = ObjectSerializer.Deserialize(
                    c.World, root, type, c.L(1), c.Obj(2), c.I(3) != 0, false);
                return obj?.Id ?? ObjectInvalid;
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException)
            { c.Host.Log($"[json] JsonToObject: {e.Message}"); return ObjectInvalid; }
        }

        /// <summary>
        /// Argument 0 is the resource name, argument 1 its numeric type, checked against
        /// TemplateTypes before any read.
        /// </summary>
        [NwFunc("TemplateToJson")]
        private static object? TemplateToJson(Call c)
        {
            var type = (ushort)c.I(1);
            if (!TemplateTypes.Contains(type))
                return new JsonValue(null) { Error = "unsupported resource type" };

            byte[]? bytes = c.World.Resources.Read(c.S(0), type);
            if (bytes == null)
                return new JsonValue(null) { Error = $"template not found: {c.S(0)}.{ResType.Extension(type)}" };

            try
            {
                // The type in the JSON comes from Gff.Read's output, not from the requested type
                // number.
                GffStruct root = Gff.Read(bytes, out string resType);
                return new JsonValue(GffJson.ToJson(root, resType));
            }
            catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
            { return new JsonValue(null) { Error = $"not a valid GFF resource: {e.Message}" }; }
        }

        // --- UUIDs ---------------------------------------------------------

        [NwFunc("GetObjectUUID")]
        private static object? GetUuid(Call c)
        {
            GameObject? obj = c.Obj(0);
            // A missing object yields an empty string rather than an error.
            return obj == null ? "" : Sys(c).GetUuid(obj);
        }

        [NwFunc("ForceRefreshObjectUUID")]
        private static object? RefreshUuid(Call c)
        {
            GameObject? obj = c.Obj(0);
            if (obj != null) Sys(c).RefreshUuid(obj);
            return null;
        }

        /// <summary>
        /// An unknown UUID returns ObjectInvalid.
        /// </summary>
        [NwFunc("GetObjectByUUID")]
        private static object? ByUuid(Call c) =>
            Sys(c).ByUuid(c.S(0))?.Id ?? ObjectInvalid;

        // --- exports and saves ---------------------------------------------

        private static bool Export(Call c, Creature pc)
        {
            // Only I/O and access errors are caught and logged, returning false; any other
            // exception propagates.
            try { ServerVault.Export(c.World, pc); return true; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            { c.Host.Log($"[vault] export of {pc} failed: {e.Message}"); return false; }
        }

        /// <summary>
        /// Exports a PC and, on success, sends them TLK string 10393.
        /// </summary>
        [NwFunc("ExportSingleCharacter")]
        private static object? ExportSingle(Call c)
        {
            // Non-PC creatures are skipped silently; the message is sent only when export succeeds
            // and World.Output is not null.
            if (c.Obj<Creature>(0) is { IsPC: true } pc && Export(c, pc))
                c.World.Output?.SendMessage(pc, c.World.Resources.TlkString(10393u));
            return null;
        }

        [NwFunc("ExportAllCharacters")]
        private static object? ExportAll(Call c)
        {
            // The player list is copied with ToList before exporting, and since Export catches its
            // own errors, one failed export does not stop the rest.
            foreach (Creature pc in FamiliarPossession.Players(c.World).ToList())
                Export(c, pc);
            return null;
        }

        [NwFunc("DoSinglePlayerAutoSave")]
        private static object? AutoSave(Call c)
        {
            // Only files a request with SaveGameRequests; no save happens inside this call.
            SaveGameRequests.RequestAutoSave(c.World);
            return null;
        }

        /// <summary>
        /// Resource type numbers TemplateToJson accepts; any other type returns an error JsonValue.
        /// </summary>
        private static readonly HashSet<ushort> TemplateTypes =
        [
            2012, 2023, 2046, 2027, 2025, 2032, 2044, 2042, 2058, 2040,
            2051, 2029, 2035, 2014, 2038, 2030, 2047, 2037, 2015,
        ];
    }
}
