/*
 * Answers NWNX_Tileset calls by reading a tileset's .set INI data and by editing per-world tile
 * overrides. Each handler pops its arguments from the NwnxCall in a fixed order and pushes results
 * back. On a bad index, most handlers return before pushing anything. SetFile parses each
 * tileset's .set resource at most once per World and caches the result, including a missing one.
 * Override handlers pass their work to the world's TileOverrides system.
 */
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>Tileset (NWNX_Tileset): per-set .set data and tile overrides. The .set metadata is cached in a
/// per-world ConditionalWeakTable so switching tilesets doesn't re-read the RES chain every call.</summary>
internal static class TilesetPlugin
{
    private const string P = "Tileset";

    /// <summary>The .set INI for a tileset, parsed once per world and kept.</summary>
    public static Aurora.Formats.Ini? SetFile(World world, string tileset)
    {
        if (tileset.Length == 0)
        {
            return null;
        }
        // The per-world dictionary matches names without regard to case, so "TTR01" and "ttr01"
        // share one entry.
        var sets = _sets.GetValue(world, _ => new(StringComparer.OrdinalIgnoreCase));
        if (!sets.TryGetValue(tileset, out var ini))
        {
            // A missing resource is cached as null, so later calls for that name don't read it
            // again.
            sets[tileset] = ini = world.Resources.Read(tileset, 2013) is { } s ? Aurora.Formats.Ini.Parse(s) : null;
        }
        return ini;
    }

    [NwnxFunc(P, "GetTilesetData")]
    private static void Data(NwnxCall n)
    {
        // When the tileset can't be loaded, nothing is pushed, not even defaults.
        if (SetFile(n.World, n.PopString()) is not { } set)
        {
            return;
        }
        // The caller receives twelve values in this order; reordering these pushes changes what
        // each result means on the script side.
        n.Push(set.GetInt("TILES", "Count", 0));
        n.Push(set.GetFloat("GENERAL", "Transition", 0));
        n.Push(set.GetInt("TERRAIN TYPES", "Count", 0));
        n.Push(set.GetInt("CROSSER TYPES", "Count", 0));
        n.Push(set.GetInt("GROUPS", "Count", 0));
        n.Push(set.Get("GENERAL", "Border", ""));
        n.Push(set.Get("GENERAL", "Default", ""));
        n.Push(set.Get("GENERAL", "Floor", ""));
        n.Push(set.GetInt("GENERAL", "DisplayName", -1));
        n.Push(set.Get("GENERAL", "UnlocalizedName", ""));
        n.Push(set.GetInt("GENERAL", "Interior", 0) != 0);
        n.Push(set.GetInt("GENERAL", "HasHeightTransition", 0) != 0);
    }

    private static void Named(NwnxCall n, string section)
    {
        // The tileset name is popped before the index, matching the script argument order. A
        // missing set still pushes "", but a negative index pushes nothing.
        var set = SetFile(n.World, n.PopString());
        int i = n.PopInt();
        if (i < 0)
        {
            return;
        }
        // Sections are named by prefix plus index, for example "TERRAIN3" or "CROSSER0".
        n.Push(set?.Get(section + i, "Name", "") ?? "");
    }

    [NwnxFunc(P, "GetTilesetTerrain")]
    private static void Terrain(NwnxCall n) => Named(n, "TERRAIN");

    [NwnxFunc(P, "GetTilesetCrosser")]
    private static void Crosser(NwnxCall n) => Named(n, "CROSSER");

    [NwnxFunc(P, "GetTilesetGroupData")]
    private static void GroupData(NwnxCall n)
    {
        var set = SetFile(n.World, n.PopString());
        int i = n.PopInt();
        if (i < 0)
        {
            return;
        }
        string sec = "GROUP" + i;
        n.Push(set?.Get(sec, "Name", "") ?? "");
        n.Push(set?.GetInt(sec, "StrRef", 0) ?? 0);
        n.Push(set?.GetInt(sec, "Rows", 0) ?? 0);
        n.Push(set?.GetInt(sec, "Columns", 0) ?? 0);
    }

    [NwnxFunc(P, "GetTilesetGroupTile")]
    private static void GroupTile(NwnxCall n)
    {
        var set = SetFile(n.World, n.PopString());
        int group = n.PopInt();
        // The group index is popped before the tile index inside it; the value comes from key
        // "Tile<index>" in section "GROUP<group>".
        int index = n.PopInt();
        if (group < 0 || index < 0)
        {
            return;
        }
        n.Push(set?.GetInt("GROUP" + group, "Tile" + index, 0) ?? 0);
    }

    private static (Aurora.Formats.Ini set, string section)? Tile(NwnxCall n)
    {
        var set = SetFile(n.World, n.PopString());
        int i = n.PopInt();
        // The tileset and the tile index are popped together; a negative index yields null, and
        // each caller then returns without pushing.
        return i >= 0 ? (set!, "TILE" + i) : null;
    }

    [NwnxFunc(P, "GetTileModel")]
    private static void Model(NwnxCall n)
    { if (Tile(n) is { } t) n.Push(t.set?.Get(t.section, "Model", "") ?? ""); }

    [NwnxFunc(P, "GetTileMinimapTexture")]
    private static void Minimap(NwnxCall n)
    { if (Tile(n) is { } t) n.Push(t.set?.Get(t.section, "ImageMap2D", "") ?? ""); }

    [NwnxFunc(P, "GetTileNumDoors")]
    private static void NumDoors(NwnxCall n)
    { if (Tile(n) is { } t) n.Push(t.set?.GetInt(t.section, "Doors", 0) ?? 0); }

    // corners get one '+' per step of their <corner>Height value (TopLeft + TopLeftHeight=2 -> "...++")
    [NwnxFunc(P, "GetTileEdgesAndCorners")]
    private static void Edges(NwnxCall n)
    {
        if (Tile(n) is not var (set, s))
        {
            return;
        }
        string dam(string key)
        {
            string edge = set?.Get(s, key, "") ?? "";
            // A corner with no value stays empty, even if it has a height. Heights below zero
            // count as zero, since new string throws on a negative count.
            return edge.Length == 0 ? "" : edge + new string('+', Math.Max(0, set!.GetInt(s, key + "Height", 0)));
        }
        n.Push(dam("TopLeft"));
        // Edges and corners are pushed alternately clockwise from the top-left corner, eight
        // strings in all.
        n.Push(set?.Get(s, "Top", "") ?? "");
        n.Push(dam("TopRight"));
        n.Push(set?.Get(s, "Right", "") ?? "");
        n.Push(dam("BottomRight"));
        n.Push(set?.Get(s, "Bottom", "") ?? "");
        n.Push(dam("BottomLeft"));
        n.Push(set?.Get(s, "Left", "") ?? "");
    }

    // doors of one tile - type -1 when the door doesn't exist
    [NwnxFunc(P, "GetTileDoorData")]
    private static void DoorData(NwnxCall n)
    {
        if (Tile(n) is not var (set, s))
        {
            return;
        }
        // The door index is popped after the tileset and tile index; its section name is the tile
        // section plus "DOOR<n>", for example "TILE5DOOR1".
        int door = n.PopInt();
        string key = s + "DOOR" + door;
        // When the door section is absent or the index is negative, the type is -1 and the
        // position and orientation are 0.
        bool ok = door >= 0 && set is not null && set.HasSection(key);
        n.Push(ok ? set!.GetInt(key, "Type", 0) : -1);
        n.Push(ok ? set!.GetFloat(key, "X", 0) : 0f);
        n.Push(ok ? set!.GetFloat(key, "Y", 0) : 0f);
        n.Push(ok ? set!.GetFloat(key, "Z", 0) : 0f);
        n.Push(ok ? set!.GetFloat(key, "Orientation", 0) : 0f);
    }

    private static TileOverrides Overrides(NwnxCall n) => n.World.System<TileOverrides>();

    [NwnxFunc(P, "SetAreaTileOverride")]
    private static void SetAreaOverride(NwnxCall n)
    {
        var key = n.PopString();
        var model = n.PopString();
        Overrides(n).SetAreaOverride(key, model);
    }

    [NwnxFunc(P, "CreateTileOverride")]
    private static void CreateOverride(NwnxCall n)
    {
        var key = n.PopString();
        var tileset = n.PopString();
        int width = n.PopInt();
        int height = n.PopInt();
        // Both dimensions must be 1..32 and the key must be non-empty; otherwise no override is
        // created.
        if (key.Length == 0 || width < 1 || width > 32 || height < 1 || height > 32)
        {
            return;
        }
        Overrides(n).Create(key, tileset, width, height);
    }

    [NwnxFunc(P, "DeleteTileOverride")]
    private static void DeleteOverride(NwnxCall n) => Overrides(n).Delete(n.PopString());

    [NwnxFunc(P, "SetOverrideTileData")]
    private static void SetTileData(NwnxCall n)
    {
        var key = n.PopString();
        int tile = n.PopInt();
        int group = n.PopInt();
        int graphic = n.PopInt();
        int orient = n.PopInt();
        int height = n.PopInt();
        int main = n.PopInt();
        int source = n.PopInt();
        int srcorient = n.PopInt();
        bool mirror = n.PopInt() != 0;
        bool flip = n.PopInt() != 0;
        bool rotate = n.PopInt() != 0;
        // All twelve arguments are popped before validation, so the call's stack is fully consumed
        // even when the override key is unknown or the tile index is negative.
        if (tile < 0 || Overrides(n).Get(key) is not { } o)
        {
            return;
        }
        // Writing to an existing tile index replaces its previous custom data.
        o.Tiles[tile] = new(group, graphic, orient, height, main, source, srcorient, mirror, flip, rotate);
    }

    [NwnxFunc(P, "DeleteOverrideTileData")]
    private static void DeleteTileData(NwnxCall n)
    {
        var key = n.PopString();
        int tile = n.PopInt(); // -1 clears all custom tiles
        if (Overrides(n).Get(key) is not { } o)
        {
            return;
        }
        if (tile == -1)
        {
            o.Tiles.Clear();
        }
        else
        {
            o.Tiles.Remove(tile);
        }
    }

    /// <summary>
    /// Because this is a ConditionalWeakTable, the parsed .set cache lives as long as its World and
    /// is not kept alive by the table.
    /// </summary>
    private static readonly ConditionalWeakTable<World, Dictionary<string, Aurora.Formats.Ini?>> _sets = new();
}
