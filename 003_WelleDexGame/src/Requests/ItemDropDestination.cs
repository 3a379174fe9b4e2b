using System;
using System.Numerics;
using System.Text.Json;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Requests;

/// <summary>Ground drop destination. The client omits position for the default floor drop;
/// an explicit point must lie in the player's own area and is snapped to the walkmesh,
/// discarding the client z. A point in another area or off the walkmesh fails closed.</summary>
static class ItemDropDestination
{
    public static bool Read(Request request, out WelleDex.Game.Objects.Location? destination)
    {
        destination = null;
        // A missing position is the default floor drop. It succeeds with a null destination.
        if (request.Element("position") is not { } position) return true;
        var area = request.Player.Area;
        // The request's area id must match the player's current area, and the position needs
        // exactly three elements.
        if (area == null || request.Id("area") != area.Id
            || position.ValueKind != JsonValueKind.Array || position.GetArrayLength() != 3) return false;
        var c = new float[3];
        for (int i = 0; i < 3; i++)
            if (position[i].ValueKind != JsonValueKind.Number
                || !position[i].TryGetSingle(out c[i]) || !float.IsFinite(c[i])) return false;
        var p = new Vector3(c[0], c[1], c[2]);
        if (area.Walkmesh.GroundHeight(p.X, p.Y, p.Z) is not { } z) return false;
        destination = new WelleDex.Game.Objects.Location(area.Id, p with { Z = z }, 0);
        return true;
    }
}
