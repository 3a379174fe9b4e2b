/*
 * A queued action that uses a feat and turns into an attack or a spell cast. Order handles melee
 * feats that have a valid target at once by retargeting the creature's attack, and queues a
 * UseFeatAction for everything else. The first Step checks the creature, raises the
 * NWNX_ON_USE_FEAT event, spends a feat use and creates a child AttackAction or CastSpellAction in
 * _attack or _cast. Later Steps and Cancel are forwarded to that child, and ActionType reports 3
 * while the child is an attack.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Spells;
namespace WelleDex.Game.Scripting.Functions;
public sealed class UseFeatAction : GameAction
{
    private const uint InvalidObject = 0x7F000000u;
    public int Feat;
    public int SubFeat;
    public uint Target = InvalidObject;
    public Location TargetLocation = Location.Invalid;
    private CastSpellAction? _cast;
    private AttackAction? _attack;
    public override int ActionType => _attack != null ? 3 : 4;
    public AttackAction? Attack => _attack;
    /// <summary>
    /// A feat counts as melee if the combat system treats it as an attack feat or its feat 2DA
    /// CATEGORY is 22.
    /// </summary>
    public static bool IsMeleeFeat(World world, int feat)
        => CombatSystem.IsAttackFeat(feat) || world.Resources.TwoDA("feat").GetInt(feat, "CATEGORY", -1) == 22;
    public static void Order(World world, Creature self, int feat, int subFeat, uint target, Location location)
    {
        // The immediate path needs an existing target, a melee feat the creature has, and a
        // successful attack retarget; if any of these fails, a queued action is used instead.
        if (world.Get(target) is { } o && IsMeleeFeat(world, feat)
            && CreatureRules.HasFeat(world, self, feat, false)
            && AttackAction.Retarget(world, self, target, false))
        {
            // Category-22 feats that are not attack feats only retarget the attack here, spending
            // no use.
            if (CombatSystem.IsAttackFeat(feat) && UseFeatEvent(world, self, feat, subFeat, target, location))
            {
                CreatureRules.AdjustFeatUses(world, self, feat, -1);
                CombatSystem.TryUseCombatFeat(world, self, feat, subFeat, target);
            }
        }
        else self.Actions.Add(new UseFeatAction { Feat = feat, Target = target, SubFeat = subFeat,
            TargetLocation = location });
    }
    private static bool UseFeatEvent(World world, Creature c, int feat, int subFeat, uint target, Location location)
    {
        var ev = Nwnx.NwnxEvent.Begin(world, "NWNX_ON_USE_FEAT", c);
        // With no event handler the feat goes ahead.
        if (ev == null) return true;
        // The reported position is the target object's, else the location's position when its area
        // differs from the invalid location's area, else the zero vector.
        var p = world.Get(target)?.Position ?? (location.Area != Location.Invalid.Area ? location.Position : Vector3.Zero);
        ev.Add("FEAT_ID", feat).Add("SUBFEAT_ID", subFeat).AddObject("TARGET_OBJECT_ID", target)
            .AddObject("AREA_OBJECT_ID", c.Area?.Id ?? InvalidObject).Position("TARGET_POSITION_", p);
        // Before returns true when a handler skips the feat, and ACTION_RESULT tells the
        // after-handlers whether it went ahead.
        bool skip = ev.Before();
        ev.Add("ACTION_RESULT", !skip).After();
        return !skip;
    }
    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        if (_cast != null) return _cast.Step(world, owner, dt);
        if (_attack != null) return _attack.Step(world, owner, dt);
        if (owner is not Creature c || !CastSpellAction.CanAct(world, c)
            || !CreatureRules.HasFeat(world, c, Feat, false))
            return ActionStatus.Failed;
        if (!UseFeatEvent(world, c, Feat, SubFeat, Target, TargetLocation)) return ActionStatus.Failed;
        var tda = world.Resources.TwoDA("feat");
        // A positive subfeat is used as the spell id in place of the feat's SPELLID.
        int spell = SubFeat > 0 ? SubFeat : tda.GetInt(Feat, "SPELLID", -1);
        // Feat 294 spends no use here when it maps to a spell.
        if (Feat != 294 || spell < 0) CreatureRules.AdjustFeatUses(world, c, Feat, -1);
        if (CombatSystem.TryUseCombatFeat(world, c, Feat, SubFeat, Target)
            || (spell < 0 && tda.GetInt(Feat, "CATEGORY", -1) == 22))
        {
            // With no target object the creature's current combat target is used.
            var t = world.Get(Target)
                ?? world.Get(world.System<CombatSystem>().TargetOf(c));
            // Without a target, or when the target is the creature itself or in another area, the
            // action ends without an attack.
            if (t == null || t == c || t.Area != c.Area) return ActionStatus.Done;
            _attack = new AttackAction { Target = t.Id };
            return _attack.Step(world, owner, dt);
        }
        if (spell < 0) return ActionStatus.Done;
        _cast = new CastSpellAction { Spell = spell, Target = Target, TargetLocation = TargetLocation,
            FeatId = Feat, CasterLevel = c.TotalLevel, Class = -1, Cheat = true };
        return _cast.Step(world, owner, dt);
    }
    public override void Cancel(World world, GameObject owner)
    {
        _cast?.Cancel(world, owner);
        _attack?.Cancel(world, owner);
    }
    public override bool RetainsAfterQueueClear(World world, GameObject owner)
        => Feat == 294 && _cast?.RetainsAfterQueueClear(world, owner) == true;
}
