using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Persistence
{
    /// <summary>
    /// The campaign store as module scripts see it: values read, written and deleted by campaign,
    /// variable name and player.
    /// </summary>
    public static class CampaignDatabase
    {

        /// <summary>The <c>vartype</c> codes stored with each value.</summary>
        public const int TypeInt = 'I', TypeFloat = 'F', TypeString = 'S', TypeVector = 'V',
            TypeLocation = 'L', TypeObject = 'O', TypeJson = 'J';

        private static PersistenceSystem Sys(World w) => w.System<PersistenceSystem>();

        /// <summary>
        /// The player's key: the account name followed by the player creature's name; empty for anything
        /// that is not a player's creature.
        /// </summary>
        public static string PlayerId(World world, GameObject player)
        {
            // Every object that is not a player's creature shares the empty key, so their values
            // share one slot per variable name.
            if (!(player is Creature c) || c.Player is not PlayerSession p) return "";
            // Keyed by the session's player creature when set, so another creature the same
            // session controls maps to the same key.
            var lifebound = p.PlayerCreature ?? c;
            return p.PlayerName + lifebound.Name.Resolve(world.Resources.Talk, 0);
        }

        /// <summary>Writes one variable, replacing any earlier value; a failed write is logged.</summary>
        public static void Set(World world, string campaign, string name, GameObject player,
            int type, Action<SqlStatement, int> bindValue, bool compressed = false)
        {
            var sys = Sys(world);
            // A write may create the campaign; when it cannot be opened the value is dropped
            // without a log.
            var db = sys.Campaign(campaign, create: true);
            if (db == null) return;
            using (var q = db.PrepareInternal(
                "INSERT OR REPLACE INTO db (varname, playerid, vartype, payload, compressed) VALUES (?1, ?2, ?3, ?4, ?5)"))
            {
                q.BindText(1, name);
                q.BindText(2, PlayerId(world, player));
                q.BindInt(3, type);
                // The callback must bind parameter 4, the payload, and nothing else.
                bindValue(q, 4);
                q.BindInt(5, compressed ? 1 : 0);
                if (q.Step() is not (100 or 101)) // anything but a row or done is an error: log it
                    sys.Log($"[campaign] {campaign}.{name}: {db.ErrorMessage}");
            }
        }

        public static T Get<T>(World world, string campaign, string name, GameObject player,
            int type, Func<CampaignValue, T> read, T fallback)
        {
            // Not created on read, so reading an unknown campaign returns fallback and leaves no
            // file behind.
            var db = Sys(world).Campaign(campaign, create: false);
            if (db == null) return fallback;
            using var q = db.PrepareInternal(
                "SELECT vartype, payload, compressed FROM db WHERE varname = ?1 AND playerid = ?2");
            q.BindText(1, name);
            q.BindText(2, PlayerId(world, player));
            // A stored type other than the requested one gives fallback, not a conversion: an Int
            // read as Float returns fallback.
            if (q.Step() != 100 || q.Int(0) != type) return fallback;
            // This value reads straight from the statement, so read must finish before q is
            // disposed when the method returns.
            if (q.Int(2) == 0) return read(new CampaignValue(q, 1, null));

            // compressed payloads are wrapped in a "CPDB" buffer
            byte[] data;
            // Only InvalidDataException is turned into fallback; anything else propagates.
            try { data = CompressedBuffer.Unwrap("CPDB", q.Blob(1)); }
            catch (InvalidDataException e)
            {
                Sys(world).Log($"[campaign] {campaign}.{name}: {e.Message}");
                return fallback;
            }
            return read(new CampaignValue(null, 0, data));
        }

        public static void Delete(World world, string campaign, string name, GameObject player)
        {
            var db = Sys(world).Campaign(campaign, create: false);
            if (db == null) return;
            using var q = db.PrepareInternal("DELETE FROM db WHERE varname = ?1 AND playerid = ?2");
            q.BindText(1, name);
            q.BindText(2, PlayerId(world, player));
            // The result is not checked: a missing row and a failed delete look the same to the
            // caller.
            q.Step();
        }

        /// <summary>
        /// A vector as a JSON array of three round-trip floats.
        /// </summary>
        private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Invariant culture keeps the separator a dot in any locale; (1.5, -2, 0.1) gives
        /// "[1.5,-2,0.1]".
        /// </summary>
        public static string VectorText(Vector3 v) => $"[{F(v.X)},{F(v.Y)},{F(v.Z)}]";

        /// <summary>Three floats, whatever the brackets and separators; zero when fewer than three.</summary>
        public static Vector3 ParseVector(string text)
        {
            // Only the outer brackets are stripped; "(1; 2 3)" gives (1, 2, 3). Parts past the
            // third are ignored and unparseable ones read 0.
            var p = text.Trim().Trim('[', ']', '(', ')', '{', '}')
                .Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 3) return Vector3.Zero;
            static float N(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
            return new Vector3(N(p[0]), N(p[1]), N(p[2]));
        }

        /// <summary>
        /// A location as a JSON object: <c>"area"</c> (resref), <c>"areatag"</c>,
        /// <c>"position"</c> = <c>[x, y, z]</c> and <c>"facing"</c>.
        /// </summary>
        public static string LocationText(World world, Location l)
        {
            // An unknown area writes empty resref and tag, which ParseLocation reads back as
            // Invalid.
            var area = world.Get(l.Area) as Area;
            var o = new JsonObject
            {
                ["area"] = area?.ResRef ?? "",
                ["areatag"] = area?.Tag ?? "",
                ["position"] = new JsonArray(l.Position.X, l.Position.Y, l.Position.Z),
                ["facing"] = l.FacingDegrees,
            };
            return o.ToJsonString();
        }

        /// <summary>Reads a location written by <see cref="LocationText"/>, finding the area by
        /// <c>ResRef</c>, then by <c>Tag</c>, rather than the live id — ids are not stable across a restart.</summary>
        public static Location ParseLocation(World world, string text)
        {
            try
            {
                // JSON that is valid but not an object, such as null or an array, gives Invalid.
                if (JsonNode.Parse(text) is not JsonObject root) return Location.Invalid;
                // A non-string value makes GetValue throw InvalidOperationException, which is
                // caught below.
                string resref = root["area"]?.GetValue<string>() ?? "";
                string tag = root["areatag"]?.GetValue<string>() ?? "";
                // Case-insensitive; ResRef wins over Tag, and among duplicate tags the first area
                // listed wins.
                var area = world.Areas.FirstOrDefault(a => resref.Length > 0 && a.ResRef.Equals(resref, StringComparison.OrdinalIgnoreCase))
                        ?? world.Areas.FirstOrDefault(a => tag.Length > 0 && a.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
                if (area == null) return Location.Invalid;
                var p = root["position"] as JsonArray;
                // Missing or non-numeric coordinates read 0 rather than failing.
                float F(int i) => p != null && i < p.Count && p[i] is JsonValue v && v.TryGetValue<double>(out var d) ? (float)d : 0;
                float facing = (root["facing"] as JsonValue) is { } fv && fv.TryGetValue<double>(out var df) ? (float)df : 0;
                return new Location(area.Id, new Vector3(F(0), F(1), F(2)), facing);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { return Location.Invalid; }
        }
    }

    /// <summary>One stored value, row or blob — the consumer never sees which.</summary>
    public sealed class CampaignValue
    {
        /// <summary>
        /// Borrowed statement, readable only while it is undisposed and on the current row.
        /// </summary>
        private readonly SqlStatement? _q;
        private readonly int _column;
        private readonly byte[]? _bytes;
        public CampaignValue(SqlStatement? q, int column, byte[]? bytes)
        { _q = q; _column = column; _bytes = bytes; }

        public string Text() => _bytes != null ? Encoding.UTF8.GetString(_bytes) : _q!.Text(_column);
        public byte[] Blob() => _bytes ?? _q!.Blob(_column);
        /// <summary>
        /// Decompressed payloads are parsed from their text; unparseable text reads 0.
        /// </summary>
        public long Int() => _bytes != null
            ? long.TryParse(Text(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0
            : _q!.Int(_column);
        /// <summary>A decompressed payload is parsed from its text; unparseable text reads 0.</summary>
        public double Double() => _bytes != null
            ? double.TryParse(Text(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0
            : _q!.Double(_column);
    }
}
