using System;
using WelleDex.Game.Areas;
using WelleDex.Net;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// The minimap's per-creature fog of war. A bitmap over the area's tiles that remembers, per player,
/// the tiles that player's character has passed through. One client cell is one tile.
/// </summary>
public sealed class MapExploration : IWorldSystem
{
    /// <summary>
    /// Only bounds the scan box; the distance cut below is wider. At X = 55 the box spans tiles
    /// floor(40/10) = 4 to floor(70/10) = 7.
    /// </summary>
    public const float RevealRadius = 15f;

    private const float Interval = 0.5f;
    private readonly World _world;
    private float _timer;

    public MapExploration(World world) => _world = world;

    /// <summary>Reveals around every connected player character that explores the minimap, twice a second.</summary>
    public void Step(float dt)
    {
        // _timer starts at 0, so the first Step reveals at once. It resets to Interval rather than
        // accumulating, so a long dt never triggers catch-up reveals.
        _timer -= dt;
        if (_timer > 0f) return;
        _timer = Interval;
        foreach (Creature pc in _world.ConnectedPCs)
            if (pc.ExploresMinimap && pc.Area is { } area) Reveal(area, pc);
    }

    /// <summary>Exploration reveal, then send the grid. The state command (game-start, area transition)
    /// so the client's map never shows another area's grid or someone's previous position.</summary>
    public void Sync(Creature pc)
    {
        if (pc.Area is not { } area) return;
        if (pc.ExploresMinimap) Reveal(area, pc);
        Send(_world, pc);
    }

    /// <summary>Reveal without sending the grid.</summary>
    public void RevealNow(Creature pc)
    {
        if (pc.ExploresMinimap && pc.Area is { } area) Reveal(area, pc);
    }

    private void Reveal(Area area, Creature pc)
    {
        // A zero-sized area would give an empty bitmap and empty loops, so it is skipped outright.
        if (area.Width <= 0 || area.Height <= 0) return;
        AreaEnvironment env = AreaSettings.Of(_world, area);
        // Created on first reveal, one cell per tile, row-major (index = y * Width + x), keyed by
        // creature id.
        if (!env.Explored.TryGetValue(pc.Id, out var explored)) env.Explored[pc.Id] = explored = new bool[area.Width * area.Height];

        // Two fog models. Where the area has room visibility, the rooms around the creature are revealed
        // whole; otherwise a radius around its position.
        RoomVisibility rooms = RoomVisibility.For(_world, area);
        if (rooms != null)
        {
            foreach (int tile in rooms.TilesIn(area, pc.Position))
            {
                // Only newly explored tiles send a notice, so standing still sends nothing.
                if (explored[tile]) continue;
                explored[tile] = true;
                // Per-PC, not broadcast: the message only matters to the one client whose fog it colours.
                _world.Output?.Notify("tile-explored", area, new TileExploredNotice(area.Id, tile % area.Width, tile / area.Width, true), pc);
            }
        }
        else
        {
        // Outdoor: the tiles whose centres lie near the creature's world position.
        int minX = (int)MathF.Floor((pc.Position.X - RevealRadius) / 10f);
        int maxX = (int)MathF.Floor((pc.Position.X + RevealRadius) / 10f);
        int minY = (int)MathF.Floor((pc.Position.Y - RevealRadius) / 10f);
        int maxY = (int)MathF.Floor((pc.Position.Y + RevealRadius) / 10f);
        // Clamped to the grid so a position near or past an edge never indexes outside the bitmap.
        for (int y = Math.Max(0, minY); y <= Math.Min(area.Height - 1, maxY); y++)
        for (int x = Math.Max(0, minX); x <= Math.Min(area.Width - 1, maxX); x++)
        {
            int idx = y * area.Width + x;
            if (explored[idx]) continue;
            // Tiles are 10 world units, so a tile's centre sits at (x + 0.5) * 10.
            float dx = (x + 0.5f) * 10f - pc.Position.X, dy = (y + 0.5f) * 10f - pc.Position.Y;
            // The distance is squared; compared against 22.1².
            if (dx * dx + dy * dy > 488.41f) continue;
            explored[idx] = true;
            _world.Output?.Notify("tile-explored", area, new TileExploredNotice(area.Id, x, y, true), pc);
        }
        }
    }

    /// <summary>Request: fresh area-map for the player's current area.</summary>
    [ClientRequest("area-map")]
    private static void AreaMap(Request r) => Send(r.World, r.Player);

    /// <summary>Send the player's explored grid plus the area's own map notes and their personal pins.</summary>
    public static void Send(World world, Creature player)
    {
        if (player.Area is not Area area) return;
        AreaEnvironment env = AreaSettings.Of(world, area);
        // No bitmap yet means an empty grid string, not an all-zero one.
        env.Explored.TryGetValue(player.Id, out bool[]? explored);
        var talk = world.Resources.Talk;
        world.Output?.Notify("area-map", area, new AreaMapNotice(area.Id,
            explored == null ? "" : new string([.. System.Linq.Enumerable.Select(explored, t => t ? '1' : '0')]),
            [
                .. System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Waypoint>(area.Objects), w => w.HasMapNote && w.MapNoteEnabled),
                    w => new AreaMapPin(w.Id.ToString(), w.MapNote.Resolve(talk, 0), w.Position.X, w.Position.Y, false)),
                .. System.Linq.Enumerable.Select(PersonalMapPins.Read(world, area, player), p => new AreaMapPin(p.Id, p.Note, p.X, p.Y, true))
            ]), player);
    }
}
