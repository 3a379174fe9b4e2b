using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

/// <summary>Per-module outlined-objects draw mask, per
/// docs/object-model.md#outlined-objects-hilite-mask: 0 = off, 1 = usable/attackable creatures,
/// 2 = items, 1|2 = creatures + items, 7 = and containers/doors, 15 = all hilitable types,
/// -1 = track the client's UIOptions hilite default, which is what the shipped areas carry.</summary>
public sealed class UiDiscoveryDefaults : IWorldSystem
{
    readonly World _world;
    /// <summary>
    /// An entry whose area is NoObject is the default for every area.
    /// </summary>
    readonly Dictionary<(uint Area, int Type), int> _masks = [];

    public UiDiscoveryDefaults(World world)
    {
        _world = world;
        world.ObjectAdded += o =>
        {
            // The lookup is skipped while no mask has been set.
            if (_masks.Count > 0 && o.Area is { } a && Mask(a, o) is { } m) Apply(o, m);
        };
        world.ObjectRemoved += o =>
        {
            // Only a destroyed area drops its masks; an area that is only removed keeps them.
            if (o is Area a && o.IsDestroyed)
                foreach (var key in _masks.Keys.Where(k => k.Area == a.Id).ToList()) _masks.Remove(key);
        };
    }

    const int TypeCreature = 1, TypeItem = 2, TypeDoor = 8, TypePlaceable = 64;
    /// <summary>
    /// The creature and item bits, the only ones a door keeps.
    /// </summary>
    const int HiliteBits = 3;
    const uint NoObject = 0x7F000000;

    public void Step(float dt) { }

    // Only a usable placeable takes a mask; anything outside the four types takes none.
    static int TypeOf(GameObject o) => o is Creature ? TypeCreature
        : o is Item ? TypeItem
        : o is Door ? TypeDoor
        : o is Placeable { Useable: true } ? TypePlaceable
        : 0;

    public int? Mask(Area area, GameObject o)
    {
        int type = TypeOf(o);
        if (type == 0) return null;
        // The area's own mask wins over the all-areas default.
        return _masks.TryGetValue((area.Id, type), out int m) ? m
            : _masks.TryGetValue((NoObject, type), out m) ? m : null;
    }

    public void Set(uint area, int types, int mask, bool forceUpdate)
    {
        foreach (int t in (int[])[TypeCreature, TypeItem, TypeDoor, TypePlaceable])
        {
            if ((types & t) == 0) continue;
            // -1 drops the entry so the default, or no mask, applies. Objects already given a mask
            // keep it.
            if (mask == -1) _masks.Remove((area, t)); else _masks[(area, t)] = mask;
        }
        if (!forceUpdate) return;
        // An unknown area id updates nothing.
        List<Area> areas = area != NoObject
            ? (_world.Get(area) is Area one ? [one] : [])
            : _world.Areas.ToList();
        foreach (var a in areas)
            foreach (var o in a.Objects.ToList())
                if ((types & TypeOf(o)) != 0 && Mask(a, o) is { } m) Apply(o, m);
    }

    void Apply(GameObject o, int mask)
    {
        // A door keeps only the hilite bits.
        o.UiDiscoveryMask = o is Door ? mask & HiliteBits : mask;
        _world.Output?.Notify("ui-discovery", o, new { Mask = o.UiDiscoveryMask });
    }
}
