using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Inventory;

/// <summary>
/// Picks the weapon a creature should hold: the carried melee or ranged weapon that scores best
/// against the target, with the ammunition a ranged weapon needs.
/// </summary>
public static class MostDamagingWeapon
{
    private const int RightHandSlot = 4;
    private const int LeftHandSlot = 5;
    private const int RightHandBit = 16;
    private const int FirstAmmoSlot = 11;
    private const int LastAmmoSlot = 13;
    private const int MonkClass = 5;
    /// <summary>
    /// PhysicalDamage is the union of the three physical bits 1, 2 and 4.
    /// </summary>
    private const int PhysicalDamage = 7;
    private const int Bludgeoning = 1;
    private const int Piercing = 2;
    private const int Slashing = 4;

    /// <summary>
    /// The carried melee weapon to equip and its slot, if one scores at least as well as what is
    /// in the right hand (strictly better for a monk). Empty when nothing is to change; with no
    /// usable melee weapon it falls back to the ranged choice unless the creature is a monk.
    /// </summary>
    public static List<(Item item, int slot)> Melee(World world, Creature c, GameObject? versus,
        bool offHand, bool fallback = true)
    {
        InventorySystem inventory = world.Inventory;
        ItemRules rules = inventory.Rules;
        // When the combat system holds another rules type, a fresh CreatureCombatRules supplies
        // the scoring methods.
        CreatureCombatRules combat = world.System<CombatSystem>().Rules as CreatureCombatRules ?? new CreatureCombatRules(world);
        // A monk prefers fighting unarmed.
        bool unarmed = Rules.CreatureRules.ClassLevel(c, MonkClass) > 0;

        Item? held = c.Equipment.GetValueOrDefault(RightHandBit);
        // A ranged weapon in hand counts as nothing held, so the baseline becomes the unarmed
        // score.
        if (held != null && rules.IsRangedWeapon(held.BaseItem)) held = null;
        // Off-hand candidates must be one-handed and no larger than the creature.
        List<Item> loose = [.. Loose(world, c).Where(i => rules.IsWeapon(i.BaseItem)
            && !rules.IsRangedWeapon(i.BaseItem)
            && inventory.CanWield(c, i)
            && (!offHand || (!rules.IsTwoHanded(i.BaseItem, c.Size)
                             && rules.WeaponSize(i.BaseItem) <= c.Size)))];
        // The ranged call gets fallback false, so the two methods cannot keep calling each other.
        if (loose.Count == 0)
            return !fallback || unarmed
                ? new() : Ranged(world, c, versus, fallback: false);

        Item? best = null;
        // The held weapon is the baseline and is scored as a main-hand attack.
        int bestDamage = MeleeScore(world, combat, c, held, versus, false);
        foreach (Item item in loose)
        {
            int damage = MeleeScore(world, combat, c, item, versus, offHand);
            // A non-monk takes an equal-scoring candidate, so the last of several equal ones wins;
            // a monk needs a strictly higher score.
            if (damage <= bestDamage && (damage != bestDamage || unarmed)) continue;
            best = item;
            bestDamage = damage;
        }
        if (best == null) return new();
        // An off-hand weapon goes to the left hand only when the right hand is occupied.
        int slot = offHand && c.Equipment.ContainsKey(RightHandBit)
            ? LeftHandSlot : RightHandSlot;
        // When the choice is already in that slot, there is nothing to change.
        return c.Equipment.GetValueOrDefault(EquipSlot.Bit(slot)) == best
            ? new() : [(best, slot)];
    }

    /// <summary>
    /// The carried ranged weapon that scores better than the one in hand, and the ammunition it
    /// needs unless it is thrown. Without a usable ranged weapon or ammunition it falls back to
    /// the melee choice.
    /// </summary>
    public static List<(Item item, int slot)> Ranged(World world, Creature c, GameObject? versus,
        bool fallback = true)
    {
        InventorySystem inventory = world.Inventory;
        ItemRules rules = inventory.Rules;
        CreatureCombatRules combat = world.System<CombatSystem>().Rules as CreatureCombatRules ?? new CreatureCombatRules(world);

        Item? held = c.Equipment.GetValueOrDefault(RightHandBit);
        Item? best = held != null && rules.IsRangedWeapon(held.BaseItem) ? held : null;
        // int.MinValue lets any usable ranged weapon beat an empty hand; the strict comparison
        // below keeps the held one on ties.
        int bestDamage = best != null ? RangedScore(world, combat, c, best, versus) : int.MinValue;
        foreach (Item item in Loose(world, c))
        {
            if (!rules.IsRangedWeapon(item.BaseItem) || !inventory.CanWield(c, item)) continue;
            int damage = RangedScore(world, combat, c, item, versus);
            if (damage <= bestDamage) continue;
            best = item;
            bestDamage = damage;
        }
        // Melee is asked for the main hand with fallback off, which ends the mutual fallback.
        if (best == null) return fallback ? Melee(world, c, versus, false, fallback: false)
            : new List<(Item, int)>();

        List<(Item item, int slot)> changes = [];
        WeaponStats weapon = combat.Stats(best);
        // Thrown weapons need no separate ammunition.
        if (!weapon.Thrown)
        {
            int slot = AmmoSlot(rules, weapon.AmmoBaseItem);
            Item? ready = slot >= 0 ? c.Equipment.GetValueOrDefault(EquipSlot.Bit(slot)) : null;
            // Matching ammunition already in its slot is kept; otherwise the first carried item of
            // the right base item is taken.
            Item? ammo = ready != null && ready.BaseItem == weapon.AmmoBaseItem
                ? ready : Loose(world, c).FirstOrDefault(i => i.BaseItem == weapon.AmmoBaseItem);
            // Without ammunition the chosen ranged weapon is not used, and the melee choice is
            // returned instead.
            if (ammo == null) return fallback ? Melee(world, c, versus, false, fallback: false)
                : new List<(Item, int)>();
            if (ammo != ready) changes.Add((ammo, slot));
        }
        // The weapon goes first, so it is equipped before its ammunition.
        if (best != held) changes.Insert(0, (best, RightHandSlot));
        return changes;
    }

    /// <summary>Items the creature actually carries in its inventory and that still exist.</summary>
    private static IEnumerable<Item> Loose(World world, Creature c)
        => world.Inventory.Items(c).Where(i => !i.IsDestroyed && c.Inventory.Contains(i));

    /// <summary>The first ammunition slot the ammunition's base item may go in, or -1.</summary>
    private static int AmmoSlot(ItemRules rules, int ammoBaseItem)
    {
        // A negative ammunition base item gives an empty mask and so -1; slots are tried lowest
        // first.
        int slots = ammoBaseItem >= 0 ? rules.EquipableSlots(ammoBaseItem) : 0;
        for (int s = FirstAmmoSlot; s <= LastAmmoSlot; s++)
            if ((slots & EquipSlot.Bit(s)) != 0) return s;
        return -1;
    }

    /// <summary>
    /// A null target is replaced by a new Waypoint so the context always has one, and MaxDice makes
    /// every roll its maximum.
    /// </summary>
    private static AttackContext Context(World world, Creature c, Item? weapon,
        GameObject? versus, bool offHand, bool ranged)
        => new AttackContext
        {
            World = world, Attacker = c, Target = versus ?? new Waypoint(), Dice = MaxDice.Instance,
            Weapon = weapon, OffHand = offHand, Ranged = ranged
        };

    /// <summary>
    /// The damage one hit with the weapon would deal at maximum dice: weapon dice, strength
    /// damage, enhancement and physical damage bonuses, reduced by the target's immunity,
    /// resistance and damage reduction. Against a non-plot creature, other damage bonuses are
    /// added after their own mitigation.
    /// </summary>
    public static int MeleeScore(World world, CreatureCombatRules combat, Creature c, Item? weapon,
        GameObject? versus, bool offHand)
    {
        AttackContext context = Context(world, c, weapon, versus, offHand, false);
        WeaponStats stats = combat.Stats(weapon);
        // With a target the combat rules pick the damage type; without one it comes from the
        // weapon type alone.
        int type = versus != null ? combat.PhysicalType(context, stats) : PhysicalBits(stats.Type);
        int damage = combat.WeaponDice(context, stats)
                   + combat.StrengthDamage(context, stats)
                   + Math.Max(0, combat.Enhancement(context));
        // Physical damage bonuses join the weapon damage before mitigation, so damage reduction
        // applies to the total.
        foreach (var (typeBit, amount) in combat.ItemDamageBonuses(combat.WeaponItem(context), context, type))
            if ((typeBit & PhysicalDamage) != 0) damage += amount;
        damage = Math.Max(0, damage);
        // Without a target the score is unmitigated.
        if (versus == null) return damage;
        damage = Mitigated(world, versus, c, type, damage, combat.DamagePower(context, stats));
        // Non-physical bonuses count only against non-plot creatures. Each is mitigated for its
        // own type, with damage reduction skipped.
        if (versus is Creature && !versus.Plot)
        {
            foreach (var (typeBit, amount) in combat.ItemDamageBonuses(combat.WeaponItem(context), context, type))
                if ((typeBit & PhysicalDamage) == 0 && amount > 0)
                    damage += Mitigated(world, versus, c, typeBit, amount, power: -1);
        }

        return damage;
    }

    /// <summary>A ranged weapon's score: the attack bonus it gives.</summary>
    private static int RangedScore(World world, CreatureCombatRules combat, Creature c,
        Item weapon, GameObject? versus)
    {
        WeaponStats stats = combat.Stats(weapon);
        AttackContext context = Context(world, c, weapon, versus, false, true);
        context.Thrown = stats.Thrown;
        return combat.AttackBonus(context);
    }

    /// <summary>
    /// Weapon type 1 is piercing, 3 and 4 are slashing, and all others are bludgeoning.
    /// </summary>
    private static int PhysicalBits(int weaponType) => weaponType switch
    {
        1 => Piercing,
        3 or 4 => Slashing,
        5 => Bludgeoning,
        _ => Bludgeoning
    };

    /// <summary>
    /// How much of `amount` of a damage type and power gets through the target's damage
    /// immunity, resistance and damage reduction, from items and effects alike. A negative power
    /// skips damage reduction.
    /// </summary>
    private static int Mitigated(World world, GameObject target, Creature attacker,
        int type, int amount, int power)
    {
        EffectConstants e = EffectConstants.Of(world);
        int immunity = ItemPropertyRules.ItemDamageImmunity(world, target, type);
        foreach (Effect f in EffectQueries.Active(target, e.DamageImmunityIncrease, attacker, false))
            if ((f.Ints[0] & type) != 0) immunity += f.Ints[1];
        foreach (Effect f in EffectQueries.Active(target, e.DamageImmunityDecrease, attacker, false))
            if ((f.Ints[0] & type) != 0) immunity -= f.Ints[1];
        // Immunity from items and effects is summed, then clamped to ±100 percent.
        immunity = Math.Clamp(immunity, -100, 100);
        // Positive immunity removes at least 1 point but never more than the amount, so 10 at 5%
        // loses max(1, 0) = 1 and leaves 9. Negative immunity adds, so 10 at −50% becomes 15.
        amount -= immunity > 0 ? Math.Min(amount, Math.Max(1, amount * immunity / 100))
            : amount * immunity / 100;

        int resistance = ItemPropertyRules.ItemDamageResistance(world, target, type);
        // Resistance effects with a non-zero Ints[3] are skipped, and the strongest single source
        // counts, not a sum.
        foreach (Effect f in EffectQueries.Active(target, e.DamageResistance, attacker, false))
            if ((f.Ints[0] & type) != 0 && f.Ints[3] == 0)
                resistance = Math.Max(resistance, f.Ints[1]);
        // Resistance cannot take the amount below zero.
        amount -= Math.Min(amount, resistance);

        if (power < 0) return Math.Max(0, amount);
        int reduction = ItemPropertyRules.ItemDamageReduction(world, target, power);
        // An effect reduces damage only when the power is below its Ints[1]; the strongest
        // reduction applies.
        foreach (Effect f in EffectQueries.Active(target, e.DamageReduction, attacker, false))
            if (power < f.Ints[1] && f.Ints[3] == 0) reduction = Math.Max(reduction, f.Ints[0]);
        return Math.Max(0, amount - reduction);
    }

    /// <summary>Dice that always roll their maximum, so weapons are compared by their full dice.</summary>
    private sealed class MaxDice : IDice
    {
        public static readonly MaxDice Instance = new();
        /// <summary>
        /// A die with zero sides still yields 1.
        /// </summary>
        public int Roll(int sides) => Math.Max(1, sides);
    }
}
