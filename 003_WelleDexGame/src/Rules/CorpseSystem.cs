/*
 * Tracks dead non-player creatures and, after a delay, moves each one's droppable loot into a body
 * bag, then keeps a lootable corpse linked to that bag or destroys the corpse. Step polls the
 * world every half second, first scheduling new corpses and then decaying the ones that are due.
 * Three id-keyed collections hold the due times, the corpses already handled and kept, and the
 * lootable corpses with no loot that wait for a second pass. The corpse-bag link is stored in
 * object locals on both sides, and LootFor and Closed read it back.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Game.Inventory;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

/// <summary>
/// Lifecycle for killed NPC/monster corpses. When a corpse decays, its droppable
/// loot moves into a body bag placed where the corpse lay. A lootable corpse stays,
/// linked to its bag; any other corpse is destroyed. A bag that is closed empty
/// is destroyed.
/// </summary>
public sealed class CorpseSystem : IWorldSystem
{
    public const string BodyBagTag = "BodyBag";
    public const string CorpseLink = "ELY_CORPSE_BODY";
    public const string BagLink = "ELY_CORPSE_LOOT";
    public const double MinDecaySeconds = 5;
    private const float ScanInterval = 0.5f;

    private readonly World _world;
    private readonly Dictionary<uint, double> _decayAt = [];
    /// <summary>
    /// Corpses that were handled and kept; Step never reschedules them while they stay dead.
    /// </summary>
    private readonly HashSet<uint> _lootPrepared = [];
    /// <summary>
    /// Lootable, destroyable corpses that had no loot on the first pass; on the second pass they
    /// count as not lootable and are destroyed.
    /// </summary>
    private readonly HashSet<uint> _ordinary = [];

    private float _scan;
    public Placeable? LootFor(Creature corpse) => corpse.IsDead ? _world.Get<Placeable>(corpse.Locals.Objects.GetValueOrDefault(BagLink, 0x7F000000u)) : null;

    public CorpseSystem(World world)
    {
        _world = world;
        // Tracking is dropped only when an object is destroyed; Step also forgets creatures that
        // are found alive again.
        world.ObjectRemoved += o =>
        {
            if (o.IsDestroyed)
            {
                _decayAt.Remove(o.Id); _lootPrepared.Remove(o.Id); _ordinary.Remove(o.Id);
            }
        };
    }
    public void Step(float dt)
    {
        _scan -= dt;
        // Example: with dt 0.2 the countdown from 0.5 goes 0.3, 0.1, -0.1, so the scan runs on
        // every third frame.
        if (_scan > 0) { return; }
        _scan = ScanInterval;
        // schedule newly dead NPC corpses; forget creatures that are alive again
        foreach (var c in _world.AllObjects.OfType<Creature>())
        {
            if (!c.IsDead)
            {
                _decayAt.Remove(c.Id); _lootPrepared.Remove(c.Id); _ordinary.Remove(c.Id); continue;
            }
            // Player characters, familiars, destroyed creatures and corpses that are neither
            // destroyable nor lootable are skipped, as are corpses already scheduled or kept.
            if (c.IsPC || c.FamiliarController != null || c.IsDestroyed || (!c.IsDestroyable && !c.Lootable) ||
                _decayAt.ContainsKey(c.Id) || _lootPrepared.Contains(c.Id)) { continue; }
            _decayAt[c.Id] = _world.Time + (c.Lootable ? 1.5 : Lifetime(c));
        }
        // decay the due ones
        foreach (var (id, t) in _decayAt.ToList())
        {
            if (_world.Time < t) { continue; }
            _decayAt.Remove(id);
            var c = _world.Get<Creature>(id);
            // The conditions are checked again because the creature may have changed since it was
            // scheduled.
            if (c is { IsDead: true, IsDestroyed: false, FamiliarController: null, IsPC: false } &&
                (c.IsDestroyable || c.Lootable))
            {
                Decay(c);
            }
        }
    }
    /// <summary>
    /// Example: DecayTime 2000 gives 2 seconds, raised to the 5-second minimum; 8000 gives 8; a
    /// spectacular death gives 3.
    /// </summary>
    public static double Lifetime(Creature c) => c.SpectacularDeath ? 3 : Math.Max(MinDecaySeconds, c.DecayTime / 1000.0);

    private void Decay(Creature corpse)
    {
        var inv = _world.Inventory;
        // An item that is equipped in slot index 14 or above is left out even if it also appears
        // in a lower slot. Distinct keeps an item that is listed in both the inventory and the
        // equipment from being counted twice.
        var loot = inv.Items(corpse).Concat(corpse.Equipment.Where(kv => EquipSlot.Index(kv.Key) < 14).Select(kv => kv.Value)).Distinct().Where(i => i.Droppable && !i.Plot && !corpse.Equipment.Any(kv => ReferenceEquals(kv.Value, i) && EquipSlot.Index(kv.Key) >= 14)).ToList();
        if (corpse.Lootable && loot.Count == 0 && !_ordinary.Contains(corpse.Id))
        {
            // A destroyable corpse is rescheduled so that its total wait is about Lifetime, for
            // example 1.5 + 6.5 seconds for an 8-second lifetime.
            if (!corpse.IsDestroyable) { _lootPrepared.Add(corpse.Id); }
            else { _ordinary.Add(corpse.Id); _decayAt[corpse.Id] = _world.Time + Math.Max(0, Lifetime(corpse) - 1.5); }
            return;
        }
        // Read before _ordinary is cleared, so a corpse on its second pass counts as not lootable
        // and is destroyed below.
        bool lootable = corpse.Lootable && !_ordinary.Contains(corpse.Id);
        _ordinary.Remove(corpse.Id);
        if (loot.Count > 0 && corpse.Area != null)
        {
            Placeable bag = BodyBag(corpse);
            _world.Register(bag);
            _world.AddToArea(bag, corpse.Area, corpse.Position, corpse.Facing);
            foreach (var item in loot) inv.MoveTo(item, bag, corpse);
            if (lootable)
            {
                bag.Locals.Objects[CorpseLink] = corpse.Id;
                corpse.Locals.Objects[BagLink] = bag.Id;
                _world.MarkChanged(corpse);
            }
        }
        if (lootable) { _lootPrepared.Add(corpse.Id); } else { _world.Destroy(corpse); }
    }
    private Placeable BodyBag(Creature corpse)
    {
        var bags = _world.Resources.TwoDA("bodybag");
        int b = corpse.BodyBag;
        int requested = b;
        // Row 0, rows out of range and rows whose Appearance is negative or missing fall back to
        // the creature's BODY_BAG appearance entry.
        if (!(b > 0 && b < bags.RowCount) || bags.GetInt(b, "Appearance", -1) < 0)
        {
            b = _world.Resources.TwoDA("appearance").GetInt(corpse.AppearanceType, "BODY_BAG", 6);
        }

        // The name comes from the requested row even when the appearance came from another row.
        int name = requested <= 0 ? 40108 : bags.GetInt(requested, "Name", 40108);
        var pile = new Placeable
        {
            Tag = BodyBagTag,
            Name = new LocString { StrRef = name },
            Appearance = corpse.Lootable ? 157 : bags.GetInt(b, "Appearance", 0xC8),
            Useable = true,
            HasInventory = true,
        };
        pile.Template.SetInt("Appearance", pile.Appearance);
        return pile;
    }

    public void Closed(Placeable container)
    {
        // Any other container, or a bag that still holds items, is left untouched.
        if (container.Tag != BodyBagTag || _world.Inventory.Items(container).Count != 0) { return; }
        var c = _world.Get<Creature>(container.Locals.Objects.GetValueOrDefault(CorpseLink, 0x7F000000u));
        if (c != null) { c.Locals.Objects.Remove(BagLink); _world.MarkChanged(c); }
        _world.Destroy(container);
    }
}
