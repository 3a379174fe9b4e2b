/*
 * Combat rules: PlanRound lists a creature's planned attacks; the other members take or build an
 * AttackContext and return bonus, armor class, concealment, critical range and multiplier,
 * immunity and damage.
 */
using WelleDex.Game.Objects;

namespace WelleDex.Game.Combat;

public interface ICombatRules
{
    IReadOnlyList<PlannedAttack> PlanRound(Creature c);
    AttackContext Context(Creature attacker, GameObject target, Item weapon, bool offHand, IDice dice);
    void Prepare(AttackContext a);
    int AttackBonus(AttackContext a);
    int ArmorClass(AttackContext a);
    int Concealment(AttackContext a);
    (int Threat, int Multiplier) Critical(AttackContext a);
    bool IsCriticalImmune(AttackContext a);
    DamageRoll Damage(AttackContext a, bool critical);
}
