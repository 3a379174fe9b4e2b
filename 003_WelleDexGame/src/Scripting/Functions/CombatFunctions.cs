using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// Combat NWScript surface: queuing attacks, attempt targets, whirlwind/surrender, touch attacks,
/// and the last-attacker/killer/weapon getters. Thin wrappers over the engine's
/// <see cref="CombatSystem"/>.
/// </summary>
internal static class CombatFunctions
{
    /// <summary>
    /// This is the object id returned wherever no valid object applies.
    /// </summary>
    private const uint ObjectInvalid = 0x7F000000;

    private static CombatSystem Combat(Call c) => c.World.System<CombatSystem>();

    // -------- ActionAttack -------------------------------------------------

    /// <summary>
    /// void ActionAttack(object oTarget, int bPassive = 0) — retarget the current attack or push an
    /// attack onto the creature's action queue, entering combat when the target is a valid opponent.
    /// </summary>
    [NwFunc("ActionAttack")]
    private static object? ActionAttack(Call c)
    {
        var self = c.Self;
        if (self is { Commandable: true } && c.Obj(0) is { } target)
        {
            var passive = c.I(1) != 0;
            // This overload appends — it must not displace whatever the creature is already doing.
            if (AttackAction.Retarget(c.World, self, target.Id, passive)) return null;
            self.Actions.Add(new AttackAction { Target = target.Id, Passive = passive });
            // Combat starts only when a living attacker aims at another, living object in the same
            // area, and only when this attack is the sole queued action or the target is an enemy.
            if (self is Creature cr && !cr.IsDead && target != self && target.Area == self.Area
                && !HitPoints.IsDead(target) && (self.Actions.Count == 1 || c.World.Factions.IsEnemyOf(cr, target)))
                Combat(c).EnterCombat(cr);
        }
        return null;
    }

    /// <summary>
    /// Ids that no longer resolve to an object come back as the invalid id, so scripts never get a
    /// stale object.
    /// </summary>
    private static uint Valid(Call c, uint id) => c.World.Get(id) != null ? id : ObjectInvalid;

    /// <summary>object GetAttackTarget(object oCreature = OBJECT_INVALID).</summary>
    [NwFunc("GetAttackTarget")]
    private static object AttackTarget(Call c)
        => c.ObjOrSelf(0) is { } o ? Combat(c).SwingTargetOf(o) : ObjectInvalid;

    /// <summary>object GetAttemptedAttackTarget() — target of the last attack the caller <i>queued</i>.</summary>
    [NwFunc("GetAttemptedAttackTarget")]
    private static object AttemptedAttack(Call c)
        => c.Self is { } o ? Combat(c).AttemptedTarget(o) : ObjectInvalid;

    /// <summary>object GetAttemptedSpellTarget() — target of the last spell the caller <i>queued</i>.</summary>
    [NwFunc("GetAttemptedSpellTarget")]
    private static object AttemptedSpell(Call c)
        => c.Self is { } o ? Valid(c, o.Locals.Objects.GetValueOrDefault("__attempted_spell_target", ObjectInvalid)) : ObjectInvalid;

    /// <summary>object GetLastAttacker(object oAttackee = OBJECT_INVALID).</summary>
    [NwFunc("GetLastAttacker")]
    private static object LastAttacker(Call c)
        => c.ObjOrSelf(0) is { } o ? Valid(c, Combat(c).State(o).LastAttacker) : ObjectInvalid;

    /// <summary>
    /// object GetGoingToBeAttackedBy(object oTarget) — the first creature in the target's area that
    /// is in combat and targeting it.
    /// </summary>
    [NwFunc("GetGoingToBeAttackedBy")]
    private static object GoingToBeAttackedBy(Call c)
    {
        var target = c.Obj(0);
        if (target == null) return ObjectInvalid;
        // When several creatures qualify, the one that comes first in AllObjects order wins.
        var creature = c.World.AllObjects.OfType<Creature>()
            .FirstOrDefault(cr => cr.Area == target.Area && Combat(c).IsInCombat(cr) && Combat(c).State(cr).Target == target.Id);
        return creature?.Id ?? ObjectInvalid;
    }

    /// <summary>object GetLastKiller().</summary>
    [NwFunc("GetLastKiller")]
    private static object LastKiller(Call c)
    {
        var ev = c.Event.Obj("Killer");
        // The event's Killer wins when it still resolves. Otherwise the caller's stored LastKiller
        // is used.
        return c.World.Get(ev) != null ? ev
            : Valid(c, (c.Self as Creature)?.LastKiller ?? ObjectInvalid);
    }

    /// <summary>
    /// object GetLastWeaponUsed(object oCreature = OBJECT_INVALID) — the weapon (or natural
    /// weapon) used for the creature's last attack; falls back to the equipped weapon if no
    /// last-attack state (dead/never attacked).
    /// </summary>
    [NwFunc("GetLastWeaponUsed")]
    private static object LastWeapon(Call c)
    {
        if (c.ObjOrSelf(0) is not Creature creature) return ObjectInvalid;
        var state = Combat(c).TryState(creature);
        // Without last-attack state, the right-hand item is returned, or the invalid id if that
        // slot is empty.
        if (state?.LastAttack == null)
            return creature.Equipment.GetValueOrDefault(EquipSlot.RightHand)?.Id ?? ObjectInvalid;
        return Valid(c, state.LastWeapon);
    }

    /// <summary>int GetLastAttackType(object oCreature = OBJECT_INVALID) — 0 if never set.</summary>
    [NwFunc("GetLastAttackType")]
    private static object LastAttackType(Call c)
        => c.ObjOrSelf(0) is { } o ? Combat(c).TryState(o)?.LastAttackType ?? 0 : 0;

    /// <summary>int GetLastAttackMode(object oCreature = OBJECT_INVALID) — 0 if never set.</summary>
    [NwFunc("GetLastAttackMode")]
    private static object LastAttackMode(Call c)
        => c.ObjOrSelf(0) is { } o ? Combat(c).TryState(o)?.LastAttackMode ?? 0 : 0;

    /// <summary>
    /// void DoWhirlwindAttack(int iNumAttacks = 0, int bImproved = false) — perform a
    /// whirlwind attack with the calling creature.
    /// </summary>
    [NwFunc("DoWhirlwindAttack")]
    private static object? Whirlwind(Call c)
    {
        if (c.Self is Creature cr) Combat(c).Whirlwind(cr, c.I(1) != 0, c.I(0) != 0);
        return null;
    }

    /// <summary>
    /// void SurrenderToEnemies() — stop combat for every creature in the area that targets a member
    /// of the Self's faction or belongs to that faction.
    /// </summary>
    [NwFunc("SurrenderToEnemies")]
    private static object? Surrender(Call c)
    {
        // With no area, there is nothing to scan and nobody is stopped.
        if (c.Self is not Creature self || self.Area == null) return null;
        foreach (var o in self.Area.Objects.OfType<Creature>())
        {
            // stop anyone who targets a member of my faction
            var state = Combat(c).State(o);
            // A faction member who targets another member passes both tests, so Stop is called
            // twice for it.
            if (c.World.Get(state.Target) is Creature cr && cr.Faction == self.Faction)
                Combat(c).Stop(o, leaveCombat: true);
            // stop everyone in my faction
            if (o.Faction == self.Faction)
                Combat(c).Stop(o, leaveCombat: true);
        }
        return null;
    }

    /// <summary>
    /// int TouchAttackMelee(object oTarget, int bDisplayFeedback = TRUE) — melee touch attack by
    /// the caller; returns 0 on a miss.
    /// </summary>
    [NwFunc("TouchAttackMelee")]
    private static object TouchMelee(Call c) => Touch(c, false);

    /// <summary>
    /// int TouchAttackRanged(object oTarget, int bDisplayFeedback = TRUE) — ranged touch attack by
    /// the caller; returns 0 on a miss.
    /// </summary>
    [NwFunc("TouchAttackRanged")]
    private static object TouchRanged(Call c) => Touch(c, true);

    /// <summary>
    /// The attacker is argument 2, or the caller if it is absent. A non-creature attacker or
    /// missing target returns 0, the same as a miss. Feedback defaults to on.
    /// </summary>
    private static int Touch(Call c, bool ranged)
        => c.ObjOrSelf(2) is not Creature from || c.Obj(0) is not { } target
            ? 0
            : Combat(c).TouchAttack(from, target, ranged, c.I(1, 1) != 0);
}
