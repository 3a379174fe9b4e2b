using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    /// <summary>The highest movement rate factor when nothing sets another (a hasted creature's).</summary>
    public const float DefaultMovementRateFactorCap = 1.5f;

    /// <summary>The speed change of a haste or slow effect, in percent.</summary>
    private const int HasteSpeedPercent = 50, SlowSpeedPercent = 50;

    /// <summary>
    /// The factor the creature's movement rate is multiplied by: 0 while it is held in place
    /// (helpless, entangled or immobilised), otherwise its movement rate factor.
    /// </summary>
    public static float MovementSpeedFactor(World w, Creature c)
    {
        if (IsHelpless(c) || c.Effects.Any(e => e.Type is NwRules.EffectEntangle or NwRules.EffectCutsceneImmobilize)) return 0f;
        return MovementRateFactor(w, c);
    }

    /// <summary>
    /// The movement rate factor: a factor set on the creature while its speed effects are still the
    /// ones it was set against; otherwise 1 raised by the best speed increase (haste counts as 50%)
    /// and lowered by the worst decrease (slow counts as 50%), kept between the ruleset's
    /// MOVEMENT_SPEED_PENALTY_CAP and <see cref="MovementRateFactorCap"/>.
    /// </summary>
    public static float MovementRateFactor(World w, Creature c)
    {
        var o = c.Overrides;
        if (o?.MovementFactor is { } set
            && o.MovementFactorEffects == CreatureOverrides.EffectStamp(c, CreatureOverrides.IsSpeedEffect)
            && o.MovementFactorEffectCount == c.Effects.Count(e => CreatureOverrides.IsSpeedEffect(e.Type)))
            return set;
        int increase = 0, decrease = 0;
        foreach (var e in c.Effects)
        {
            if (e.Type == NwRules.EffectMovementSpeedIncrease) increase = Math.Max(increase, MovementIncreasePercent(e.Ints[0]));
            else if (e.Type == NwRules.EffectMovementSpeedDecrease) decrease = Math.Max(decrease, Math.Clamp(e.Ints[0], 0, 100));
        }
        if (IsHasted(c)) increase = Math.Max(increase, HasteSpeedPercent);
        if (IsSlowed(c)) decrease = Math.Max(decrease, SlowSpeedPercent);
        float factor = (1f + increase / 100f) * (1f - decrease / 100f);
        float floor = Ruleset.Float(w, "MOVEMENT_SPEED_PENALTY_CAP", 0.125f);
        return Math.Clamp(factor, floor, Math.Max(floor, MovementRateFactorCap(w, c)));
    }

    /// <summary>The highest movement rate factor the creature may have: the cap set on it, or <see cref="DefaultMovementRateFactorCap"/>.</summary>
    public static float MovementRateFactorCap(World w, Creature c)
        => c.Overrides is { MovementFactorCap: > 0f } o ? o.MovementFactorCap : DefaultMovementRateFactorCap;

    /// <summary>The speed increase, in percent, a movement speed increase effect's value stands for: 0 to 99.</summary>
    public static int MovementIncreasePercent(int value) => Math.Clamp(value, 0, 99);

    /// <summary>An item's weight in tenths of a pound, its contents included.</summary>
    public static int ItemWeight(World w, Item item) => w.Inventory.Rules.WeightTenths(item);

    /// <summary>The weight a creature carries in tenths of a pound, what it wears included.</summary>
    public static int CarriedWeight(World w, Creature c) => w.Inventory.Rules.CarriedTenths(c);
}
