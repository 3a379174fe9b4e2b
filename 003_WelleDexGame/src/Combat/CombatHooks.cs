using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Combat;

/// <summary>
/// Replaceable combat services, defaulting to the engine's own.
/// </summary>
public static class CombatHooks
{
    /// <summary>Whether the creature can see the target.</summary>
    public static Func<World, Creature, GameObject, bool> CanSee = (w, o, t) => CombatVision.CanSee(w, o, t, true);

    /// <summary>
    /// An on-hit spell's impact script, with the caster and the spell on the event.
    /// The default runs the impact script through the same machine spell scripts go.
    /// </summary>
    public static Action<World, Creature, GameObject, Item, int, int> CastOnHitSpell = DefaultOnHitSpell;

    static void DefaultOnHitSpell(World world, Creature caster, GameObject target, Item item, int spell, int casterLevel)
    {
        string script = world.Resources.TwoDA("spells").Get(spell, "ImpactScript");
        // With no impact script or no script machine, nothing runs and LastSpell keeps its old
        // value.
        if (script.Length == 0 || world.Scripts == null)
            return;
        // recorded so the impact script can read back the spell being cast
        caster.LastSpell = new SpellCastInfo { SpellId = spell, CasterLevel = casterLevel, CastItem = item.Id };
        // The script runs on the caster. The target goes under both SpellTargetObject and
        // SpellTarget, and the target's location under SpellTargetLocation.
        world.Scripts.Run(script, caster.Id, new EventContext()
            .Set("SpellCastItem", item.Id).Set("SpellId", spell).Set("SpellCaster", caster.Id)
            .Set("SpellTargetObject", target.Id).Set("SpellTarget", target.Id)
            .Set("SpellTargetLocation", target.Location).Set("CasterLevel", casterLevel));
    }
}

/// <summary>
/// Weapon rules a module changes through its own tables.
/// </summary>
public sealed class WeaponRuleOverrides
{
    /// <summary>
    /// Keyed by base item and feat kind. Each list holds a feat once, in the order it was first
    /// added.
    /// </summary>
    readonly Dictionary<(int Weapon, WeaponFeat Kind), List<int>> _feats = new();
    public bool Any { get; private set; }

    /// <summary>
    /// Registers an extra feat of the given kind for a base item.
    /// </summary>
    public void AddFeat(int baseItem, WeaponFeat kind, int feat)
    {
        if (!_feats.TryGetValue((baseItem, kind), out List<int>? list))
            _feats[(baseItem, kind)] = list = [];
        if (!list.Contains(feat))
            list.Add(feat);
        // Only AddFeat sets Any, and nothing clears it. While it is false, Feats skips the lookup
        // even if the other tables hold entries.
        Any = true;
    }

    /// <summary>
    /// An unregistered pair gives an empty list. A registered pair gives the stored list itself, so
    /// later AddFeat calls show through it.
    /// </summary>
    public IReadOnlyList<int> Feats(int baseItem, WeaponFeat kind)
        => Any && _feats.TryGetValue((baseItem, kind), out List<int>? list) ? list : [];

    /// <summary>Finesse size overrides by base item.</summary>
    public readonly Dictionary<int, int> FinesseSize = new();

    /// <summary>Base items that finesse like unarmed strikes.</summary>
    public readonly HashSet<int> FinesseAsUnarmed = new();

    /// <summary>Base items counted as monk weapons.</summary>
    public readonly HashSet<int> MonkWeapons = new();

    public int GreaterFocusAttackBonus = 1;
    public int GreaterSpecializationDamageBonus = 2;

    /// <summary>Ranged distance overrides by base item.</summary>
    public readonly Dictionary<int, (float Objects, float Preferred, float Nearest)> RangedDistance = new();

    public readonly HashSet<uint> OneHalfStrength = new();
}
