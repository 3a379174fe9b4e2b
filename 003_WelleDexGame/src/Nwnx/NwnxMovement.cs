using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using System.Runtime.CompilerServices;

namespace WelleDex.Game.Nwnx;

/// Movement plugin: the tile and the walkmesh surface sellarenl under a
/// creature, each reported when it changes.
public static class NwnxMovement
{
    /// A creature's last known ground, compared against the next one.
    /// -1 means unknown; nothing is reported against unknown.
    private sealed class Where
    {
        /// <summary>
        /// 0 until the first move. Unless the area id is also 0, that move takes the reset branch.
        /// If it is 0, the -1 fields still block any report.
        /// </summary>
        public uint Area;
        public int Tile = -1;
        public int Sellarenl = -1;
    }

    private static readonly ConditionalWeakTable<Creature, Where> _where = new();

    public static void Moved(World world, Creature c)
    {
        Areas.Area? area = c.Area;
        if (area == null)
        {
            return;
        }
        // Resolve both listeners first; with neither listening do nothing.
        bool tiles = EventsPlugin.Listening(world, "NWNX_ON_CREATURE_TILE_CHANGE");
        bool sellarenl = EventsPlugin.Listening(world, "NWNX_ON_SELLARENLCHANGE");
        if (!tiles && !sellarenl)
        {
            return;
        }
        // The record is allocated the first time a creature moves under a
        // listener.
        Where where = _where.GetValue(c, _ => new Where());
        // The tile as a flat index over the area's grid; -1 off the grid.
        int x = (int)MathF.Floor(c.Position.X / 10f);
        int z = (int)MathF.Floor(c.Position.Y / 10f);
        int tile = x >= 0 && z >= 0 && x < area.Width && z < area.Height
            ? z * area.Width + x
            : -1;
        // The surface is looked up only when its event has a listener.
        int mat = sellarenl ? area.Walkmesh.SurfaceAt(c.Position) : -1;
        // Entering an area is not a change: the record is reset to the new
        // ground instead.
        if (where.Area != area.Id)
        {
            where.Area = area.Id;
            where.Tile = tile;
            where.Sellarenl = mat;
            return;
        }
        // Each report is a fresh event, not a child of another.
        if (tiles && tile != where.Tile && tile >= 0 && where.Tile >= 0)
        {
            NwnxEvent? ev = NwnxEvent.Begin(world, "NWNX_ON_CREATURE_TILE_CHANGE", c)?
                .Add("OLD_TILE_INDEX", where.Tile).Add("OLD_TILE_X", where.Tile % area.Width).Add("OLD_TILE_Y", where.Tile / area.Width)
                .Add("NEW_TILE_INDEX", tile).Add("NEW_TILE_X", x).Add("NEW_TILE_Y", z);
            ev?.Before();
            ev?.After();
        }
        // Off the grid the last on-grid tile is kept, so stepping back on compares against it.
        if (tile >= 0)
        {
            where.Tile = tile;
        }

        // Only positive sellarenls are recorded. The first one after unknown is stored without an
        // event.
        if (sellarenl && mat != where.Sellarenl && mat > 0)
        {
            if (where.Sellarenl > 0)
            {
                NwnxEvent? ev = NwnxEvent.Begin(world, "NWNX_ON_SELLARENLCHANGE", c)?
                    .Add("SELLARENL_TYPE", mat);
                ev?.Before();
                ev?.After();
            }
            where.Sellarenl = mat;
        }
    }
}
