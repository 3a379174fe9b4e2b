using WelleDex.Aurora.Formats;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Builds areas whose tile grid comes not from the static `.are`'s `Tileset` and `Tile_*` but from a
/// designer-authored definition - a name, a base tileset and a width and height of tile slots - plus a set
/// of per-slot overrides naming a different tile to place at particular grid positions.
/// </summary>
/// <remarks>
/// Overrides are keyed by name, and areas point at them by that name. Slots are numbered from zero up to
/// width times height. A slot with no override keeps the null tile, and an override at a slot beyond the
/// definition is ignored.
/// </remarks>
public sealed class TileOverrides : IWorldSystem
{
    /// <summary>
    /// Set names are matched case-sensitively, but area resrefs below ignore case, so "Cave" and
    /// "cave" are two different sets but the same area.
    /// </summary>
    readonly Dictionary<string, Override> _overrides = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _areas = new(StringComparer.OrdinalIgnoreCase);

    public TileOverrides(World world)
    {
    }

    public void Step(float dt)
    {
    }

    /// <summary>Define (or redefine) the override set `name`, casting the grid with `tileset`.</summary>
    public void Create(string name, string tileset, int width, int height) =>
        _overrides[name] = new Override { Tileset = tileset, Width = width, Height = height };

    /// <summary>Forget override set `name` entirely - tile placements included.</summary>
    public void Delete(string name) => _overrides.Remove(name);

    /// <summary>The current definition of `name`, or null.</summary>
    public Override? Get(string name) => _overrides.GetValueOrDefault(name);

    /// <summary>Point area `areaResRef` at override set `name`, or back at its own static tile data for "".</summary>
    public void SetAreaOverride(string areaResRef, string name)
    {
        if (name.Length == 0) _areas.Remove(areaResRef);
        else _areas[areaResRef] = name;
    }

    /// <summary>Apply any override for the area being loaded, shaping `Tileset` and the whole `Tile_List`.</summary>
    public void Apply(string areaResRef, GffStruct are)
    {
        // An area pointed at a name that was never created, or has since been deleted, is left
        // untouched and keeps its static tiles.
        if (!_areas.TryGetValue(areaResRef, out var name) || !_overrides.TryGetValue(name, out var spec)) return;
        are.SetResRef("Tileset", spec.Tileset);
        are.SetInt("Width", spec.Width);
        are.SetInt("Height", spec.Height);
        // The list always holds exactly Width times Height entries; a 4 by 3 set gives slots 0 to
        // 11, in slot order.
        var list = new List<GffStruct>(spec.Width * spec.Height);
        for (int slot = 0; slot < spec.Width * spec.Height; slot++)
        {
            // An empty slot gets tile 0, orientation 0, height 0, no lights and no animation
            // loops.
            var t = spec.Tiles.GetValueOrDefault(slot) ?? new CustomTile(0, 0, 0, 0, 0, 0, 0, false, false, false);
            list.Add(new GffStruct(1).SetInt("Tile_ID", t.TileId).SetInt("Tile_Orientation", t.Orientation)
                .SetInt("Tile_Height", t.Height).SetByte("Tile_MainLight1", t.MainLight1).SetByte("Tile_MainLight2", t.MainLight2)
                .SetByte("Tile_SrcLight1", t.SourceLight1).SetByte("Tile_SrcLight2", t.SourceLight2)
                .SetByte("Tile_AnimLoop1", t.AnimLoop1 ? 1 : 0).SetByte("Tile_AnimLoop2", t.AnimLoop2 ? 1 : 0)
                .SetByte("Tile_AnimLoop3", t.AnimLoop3 ? 1 : 0));
        }
        // This replaces the whole static list, so no tile from the `.are` survives.
        are.SetList("Tile_List", list);
    }

    public sealed record CustomTile(int TileId, int Orientation, int Height, int MainLight1, int MainLight2,
        int SourceLight1, int SourceLight2, bool AnimLoop1, bool AnimLoop2, bool AnimLoop3);

    public sealed class Override
    {
        public required string Tileset;
        public required int Width;
        public required int Height;
        /// <summary>
        /// Placements belong to this instance, so calling Create again on the same name starts with
        /// none.
        /// </summary>
        public readonly Dictionary<int, CustomTile> Tiles = new();
    }
}
