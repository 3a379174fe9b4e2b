/*
 * Serves the actions that a walkable surface offers at a point. Entries checks the request and
 * reads up to eight actions from the surface's surfacemat row. Describe sends those entries back
 * to the player along with the query number. Use accepts an id only if it is among the same
 * entries, then runs the module's tile-action event.
 */
using System.Numerics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

internal static class TileActionRequests
{
    private static List<Entry> Entries(Request r, Vector3 point)
    {
        // A missing or wrongly sized position array yields no entries, even though a point was
        // already parsed.
        if (r.Element("position") is not { ValueKind: JsonValueKind.Array } p || p.GetArrayLength() != 3)
            return [];
        var area = r.Player.Area;
        if (area == null || r.Id("area") != area.Id || !float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z))
            return [];
        // Some walkable triangle's height must be within 0.5 of z; a height of 2.0 accepts z
        // strictly between 1.5 and 2.5.
        if (!area.Walkmesh.Triangles.Any(t => t.Walkable && t.TryHeightAt(point.X, point.Y, out var h) && MathF.Abs(h - point.Z) < 0.5f))
            return [];
        var id = area.Walkmesh.SurfaceAt(point);
        var twoda = r.World.Resources.TwoDA("surfacemat");
        var entries = new List<Entry>();
        // A negative Strref skips a slot, so ids can have gaps such as 1, 3, 4.
        for (var i = 1; i <= 8; i++)
        {
            var text = twoda.GetInt(id, $"Act{i}_Strref", -1);
            var icon = twoda.Get(id, $"Act{i}_Icon");
            if (text < 0) continue;
            entries.Add(new Entry(i, r.World.Resources.TlkString((uint)text), icon.ToLowerInvariant()));
        }
        return entries;
    }

    [ClientRequest("tile-actions")]
    private static void Describe(Request r)
    {
        var allowed = Entries(r, r.Vec("position"));
        var entries = allowed.Select(e => new { id = e.Id, name = e.Name, icon = e.Icon }).ToArray();
        r.World.Output?.Notify("tile-actions", r.Player,
                               new { query = r.Int("query", 0), entries },
                               r.Player);
    }

    [ClientRequest("tile-action")]
    private static void Use(Request r)
    {
        var position = r.Vec("position");
        // The default of 0 matches no entry, since ids start at 1.
        var id = r.Int("id", 0);

        // Choose among the surface's own choices.
        if (!Entries(r, position).Any(e => e.Id == id)) return;

        r.World.RunEvent(r.World.Module, "Mod_OnPlrTileAct",
                         new EventContext()
                             .Set("EventScriptType", 3020)
                             .Set("TileActionId", id)
                             .Set("TileActionPosition", position)
                             .Set("TileActionPlayer", r.Player.Id));
    }

    private sealed record Entry(int Id, string Name, string Icon);
}
