/*
 * Tracks and changes hit points for creatures, placeables and doors: reading and writing them,
 * healing, applying typed damage, and handling dying, death and resurrection. Damage runs through
 * an optional damage plugin, then Defend (immunity, resistance, reduction), then temporary hit
 * point effects, then current hit points, and ends in CheckDeath, which may call Die. A PC whose
 * hit points fall to zero or below but stay above its death threshold is put in a dying state by
 * StartDying, and Heal brings it out again through StopDying. Script events are queued with
 * world.After(0, ...) so they run after the current change has been applied, while the Damaged and
 * Died events fire at once.
 */
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Players;
using WelleDex.Game.Requests;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;
using WelleDex.Game.Spells;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Rules;

public static class HitPoints
{
  /// <summary>
  /// Death threshold for every non-PC creature; Kill also uses it to set the floor for placeables.
  /// </summary>
  public const int PlayerDeathThreshold = -10;
  /// <summary>
  /// Bit mask for physical damage types: any damage type key that shares a bit with it counts as
  /// physical, both for damage reduction and for grouping under baseWeapon.
  /// </summary>
  const int physicalTypes = 7;
  /// <summary>
  /// Key that groups all physical damage in weapon-style damage reports and script contexts.
  /// </summary>
  const int baseWeapon = 4096;

  /// <summary>
  /// Raised after damage lands, with the target, the damager id, the per-type damage after
  /// defences, and the total amount.
  /// </summary>
  public static event Action<GameObject, uint, IReadOnlyDictionary<int, int>, int>? Damaged;
  public static event Action<GameObject, uint>? Died;
  public static int DeathThreshold(World world, Creature c) =>
    c.IsPC ? NwnxTweaks.Of(world).PlayerDyingHpLimit : PlayerDeathThreshold;
  /// <summary>
  /// Any other object type reports 0, so it reads as having no hit points.
  /// </summary>
  public static int Current(GameObject o) => o switch
  {
    Creature c => c.CurrentHitPoints,
    Placeable p => p.CurrentHitPoints,
    Door d => d.CurrentHitPoints,
    _ => 0
  };
  public static int Maximum(GameObject o) => o switch
  {
    Creature c => c.MaxHitPoints,
    Placeable p => p.HitPoints,
    Door d => d.HitPoints,
    _ => 0
  };
  /// <summary>
  /// Any other object type is ignored without error.
  /// </summary>
  static void Set(GameObject o, int hp)
  {
    switch (o)
    {
      case Creature c: c.CurrentHitPoints = hp; break;
      case Placeable p: p.CurrentHitPoints = hp; break;
      case Door d: d.CurrentHitPoints = hp; break;
    }
  }
  /// <summary>
  /// A destroyed object of any type counts as dead; a placeable counts as dead only when destroyed.
  /// </summary>
  public static bool IsDead(GameObject o) =>
    o is Creature { IsDead: true } or Door { Broken: true }
    || o.IsDestroyed;
  /// <summary>
  /// Returns the hit points actually restored. Example: before 5, maximum 12, amount 10 gives after
  /// 12 and returns 7. Returns 0 for a non-positive amount, a dead target, or a target already at
  /// or above maximum.
  /// </summary>
  public static int Heal(World world, GameObject target, int amount)
  {
    if (target is Creature hc)
      CreatureRules.EnsureInit(world,hc);
    if (amount <= 0 || IsDead(target))
      return 0;
    var before = Current(target);
    var maximum = Maximum(target);
    if (before >= maximum)
      return 0;
    var after = Math.Min(maximum, before + amount);
    Set(target, after);
    world.MarkChanged(target);
    world.Output?.Notify("hp-change", target,
      new { target = target.Id, amount = after - before, type = 0, combat = false });
    // A PC that rises from zero or below to a positive value leaves the dying state.
    if (before <= 0 && after > 0 && target is Creature { IsPC: true } c)
      StopDying(world, c);
    return after - before;
  }
  /// <summary>
  /// Undoes StartDying by making the PC commandable again and removing its dying hit-point-change
  /// effects.
  /// </summary>
  static void StopDying(World world, Creature c)
  {
    c.Commandable = true;
    var constants = EffectConstants.Of(world);
    world.System<EffectSystem>().RemoveWhere(c,
      e => e.Type == constants.HitPointChangeWhenDying, false);
  }
  /// <summary>
  /// Clears queued actions and movement, then locks out commands while the PC is dying.
  /// </summary>
  static void StartDying(World world, Creature pc)
  {
    ActionQueues.Clear(world,pc);
    Movement.Stop(pc);
    pc.Commandable = false;
    world.MarkChanged(pc);
  }
  public static int Damage(World world, GameObject target, uint damager,
    int amount, int damageType, int power = 0) =>
    Damage(world, target, damager, new Dictionary<int, int> { [damageType] = amount }, power);
  /// <summary>
  /// Returns the loss in current hit points (before minus after), not the total damage. Example: 10
  /// damage against 4 temporary hit points returns 6, because the temporary pool absorbs 4.
  /// </summary>
  public static int Damage(World world, GameObject target, uint damager,
    IReadOnlyDictionary<int, int> byType, int power = 0, bool ignoreReductions = false,
    bool ranged = false, bool combat = false, IReadOnlyDictionary<int, int>? unresisted = null,
    DamageBreakdown? breakdown = null, int spellId = -1, bool weaponStyle = false,
    bool defended = false)
  {
    // Dead targets, PCs whose area is still loading, and unsupported object types take no damage.
    if (IsDead(target) || target is Creature { Player.IsAreaLoading: true }
      || target is not Creature and not Placeable and not Door)
      return 0;
    if (target is Creature dc)
      CreatureRules.EnsureInit(world,dc);
    var constants = EffectConstants.Of(world);
    var effects = world.System<EffectSystem>();
    // Combat damage is always handled weapon-style.
    weaponStyle |= combat;
    // A plot target hit in combat keeps its hit points, but the hit is still recorded at zero and
    // its damaged script still runs with zero totals.
    if (combat && target.Plot)
    {
      breakdown?.Plot = true;
      var dealt = new Dictionary<int, int> { [baseWeapon] = 0 };
      CreatureRules.RecordDamage(target, world.Get(damager), dealt);
      var plotCtx = new EventContext()
        .Set("Damager", damager).Set("TotalDamage", 0).Set("DamagePower", power)
        .Set("Damage:" + baseWeapon, 0);
      world.After(0, () => world.RunEvent(target,
        target is Creature ? "ScriptDamaged" : "OnDamaged", plotCtx));
      return 0;
    }
    // A plugin may replace the per-type amounts for undefended, non-weapon damage; in that case
    // unresisted is dropped so the new amounts go through full defence.
    var middleware = !weaponStyle && !defended ? DamagePlugin.RunDamageEvent(world, target, damager, byType, spellId) : null;
    if (middleware != null) { byType = middleware; unresisted = null; }
    // Damage that is already defended skips Defend; only its negative entries are dropped.
    var resisted = defended
      ? byType.Where(kv => kv.Value >= 0).ToDictionary(kv => kv.Key, kv => kv.Value)
      : Defend(world, target, damager, byType, power, ignoreReductions, ranged, unresisted,
        breakdown, consume: true);
    Dictionary<int, int>? weapon = null;
    if (weaponStyle)
    {
      weapon = new Dictionary<int, int>();
      if (defended)
      {
        foreach ((var t, var v) in resisted) // defended is already NWN-typed
          weapon[t] = v;
      }
      else
      {
      // Physical types are merged under baseWeapon using amounts after defence. Example: two
      // physical types resisted down to 3 and 2 give weapon[baseWeapon] = 5. Inputs of zero or
      // less are skipped.
      foreach (var (t, v) in byType)
      {
        if (v <= 0)
          continue;
        var key = (t & physicalTypes) != 0 ? baseWeapon : t;
        weapon[key] = weapon.GetValueOrDefault(key) + resisted.GetValueOrDefault(t);
      }
      }
      // If the plugin replaces the weapon amounts, resisted becomes that same dictionary, and the
      // ReferenceEquals check below detects this.
      if (DamagePlugin.RunDamageEvent(world, target, damager, weapon, spellId) is { } ev)
        weapon = resisted = ev;
    }
    // Dealt is rewritten from resisted only when resisted holds exactly what will be applied.
    if (breakdown != null && (defended || ReferenceEquals(weapon, resisted)))
    {
      breakdown.Dealt.Clear();
      foreach ((var t, var v) in resisted)
        breakdown.Dealt[t] = v;
    }
    var amount = resisted.Values.Where(v => v > 0).Sum();
    if (amount <= 0)
      return 0;
    if (target is Creature pc && pc.IsPC)
      world.System<BarterService>().Interrupt(pc);
    if (target is Creature { FamiliarController: not null } f)
      world.System<FamiliarPossession>().ReleaseControl(f);
    var remaining = amount;
    // Temporary hit point effects absorb damage first. The list is copied because effects can be
    // removed inside the loop, and Ints[0] holds each effect's remaining pool.
    foreach (var effect in EffectQueries.Active(target,
      constants.TemporaryHitpoints, null, true).ToList())
    {
      if (remaining <= 0)
        break;
      var hp = Math.Min(remaining, effect.Ints[0]);
      effect.Ints[0] -= hp;
      remaining -= hp;
      if (effect.Ints[0] <= 0)
      {
        if (effect.Hidden
          && target.Effects.Any(x => x.LinkId == effect.LinkId
            && x.Type == constants["EFFECT_TYPE_POLYMORPH"]))
          effects.RemoveOnly(target, effect);
        else
          effects.Remove(target, effect);
      }
    }
    var before = Current(target);
    // A plot target loses temporary hit points but keeps its current hit points. Immortal example:
    // before 3, remaining 8 gives set -5, raised to 1.
    if (!target.Plot && remaining > 0)
    {
      var set = before - remaining;
      if (target is Creature wc && wc.IsImmortal && set < 1)
        set = Math.Min(before, 1);
      Set(target, set);
    }
    // A spell being cast is told the full amount, including the part absorbed by temporary hit
    // points.
    if (target is Creature { Actions: { Count: > 0 } actions } a && actions[0] is CastSpellAction cast)
      cast.TookDamage(amount);
    world.MarkChanged(target);
    if (amount > 0 && target is Creature && target.Effects
        .Any(e => e.Type == 30))
      effects.RemoveWhere(target,
        e => e.Type == 30, false);
    weapon ??= resisted;
    CreatureRules.RecordDamage(target, world.Get(damager), weapon);
    // Non-combat damage that lowered hit points, or positive damage aimed at a plot object, is
    // recorded as hostility from the damager.
    if (!combat && (Current(target) < before
      || (target.Plot && byType.Values.Any(v => v > 0))))
      world.System<WelleDex.Game.Combat.CombatSystem>()
        .RecordScriptHostility(world.Get(damager), target, world.Time, damage: true);
    // The reported type is the damage type with the largest amount.
    world.Output?.Notify("hp-change", target,
      new { target = target.Id, source = damager, amount = -amount, type = resisted.MaxBy(kv => kv.Value).Key,
        combat });
    var ctx = new EventContext()
      .Set("Damager", damager)
      .Set("TotalDamage", amount)
      .Set("DamagePower", power);
    foreach (var (t, v) in weapon)
      ctx.Set("Damage:" + t, v);
    // The damaged script runs later and is skipped if the creature has died by then.
    world.After(0, () =>
    {
      if (target is not Creature { IsDead: true })
        world.RunEvent(target, target is Creature ? "ScriptDamaged" : "OnDamaged", ctx);
    });
    Damaged?.Invoke(target, damager, resisted, amount);
    // before lets CheckDeath tell whether a PC has only just dropped to zero or below.
    CheckDeath(world,target,damager, before);
    return before - Current(target);
  }
  /// <summary>
  /// Returns damage per type after protections. With consume false it only previews: no breakdown
  /// is filled and no limited resistance or reduction pools are used up. For each type, the
  /// unresisted share passes straight through, the rest gets the immunity percentage and then the
  /// single strongest resistance; afterwards damage reduction applies once to the physical total.
  /// </summary>
  public static Dictionary<int, int> Defend(World world, GameObject target, uint damager,
    IReadOnlyDictionary<int, int> byType, int power, bool ignoreReductions, bool ranged,
    IReadOnlyDictionary<int, int>? unresisted,
    DamageBreakdown? breakdown, bool consume)
  {
    var constants = EffectConstants.Of(world);
    var effects = world.System<EffectSystem>();
    var source = world.Get(damager);
    if (!consume)
      breakdown = null;
    var resisted = new Dictionary<int, int>();
    foreach (var (t, value) in byType)
    {
      var mapped = unresisted == null ? 0 : unresisted.GetValueOrDefault(t);
      // Example: value 10 with unresisted 4 gives passed 4, and the remaining 6 goes through
      // defences.
      var passed = Math.Clamp(mapped, 0, Math.Max(0, value));
      var amount = value - passed;
      if (passed > 0)
        resisted[t] = passed;
      if (amount <= 0)
        continue;
      if (!ignoreReductions)
      {
        var immunity = 0;
        foreach (var x in EffectQueries.Active(target,
          constants.DamageImmunityIncrease, source))
          if ((x.Ints[0] & t) != 0)
            immunity += x.Ints[1];
        foreach (var x in EffectQueries.Active(target,
          constants.DamageImmunityDecrease, source))
          if ((x.Ints[0] & t) != 0)
            immunity -= x.Ints[1];
        immunity += ItemPropertyRules.ItemDamageImmunity(world,target,t);
        immunity = Math.Clamp(immunity, -100, 100);
        // Positive immunity always blocks at least 1 point; negative immunity adds damage.
        // Examples: amount 7 at 10% blocks 1, leaving 6; amount 7 at -50% gives immune -3, making
        // 10.
        var immune = immunity > 0
          ? Math.Min(amount, Math.Max(1, amount * immunity / 100))
          : amount * immunity / 100;
        amount -= immune;
        if (immune > 0 && breakdown != null)
          breakdown.Immunity[t] = breakdown.Immunity.GetValueOrDefault(t) + immune;
        // Only the strongest resistance applies, starting from the item value. An effect with
        // nonzero Ints[3] counts only against ranged damage, and a positive Ints[2] is a limited
        // pool that gets used up.
        Effect? best = null;
        var bestReduction = ItemPropertyRules.ItemDamageResistance(world,target,t);
        foreach (var resistance in EffectQueries.Active(target,
          constants.DamageResistance, source))
          if ((resistance.Ints[0] & t) != 0
            && resistance.Ints[1] > bestReduction
            && (ranged || resistance.Ints[3] == 0))
          {
            bestReduction = resistance.Ints[1];
            best = resistance;
          }
        var reduced = Math.Min(amount, bestReduction);
        if (best != null && best.Ints[2] > 0)
        {
          reduced = Math.Min(reduced, best.Ints[2]);
          if (consume)
          {
            best.Ints[2] -= reduced;
            if (best.Ints[2] <= 0)
              effects.Remove(target,best);
          }
        }
        amount -= reduced;
        if (breakdown != null)
          breakdown.Resistance += reduced;
      }
      if (amount > 0)
        resisted[t] = resisted.GetValueOrDefault(t) + amount;
    }
    if (!ignoreReductions)
    {
      // Reduction is checked against the summed physical damage and stops it only when power is
      // below the effect's Ints[1].
      var physical = resisted.Where(kv => (kv.Key & physicalTypes) != 0).Sum(kv => kv.Value);
      if (physical > 0)
      {
        Effect? best = null;
        var bestReduction = ItemPropertyRules.ItemDamageReduction(world,target,power);
        foreach (var reduction in EffectQueries.Active(target,
          constants.DamageReduction, source))
          if (power < reduction.Ints[1]
            && reduction.Ints[0] > bestReduction
            && (ranged || reduction.Ints[3] == 0))
          {
            bestReduction = reduction.Ints[0];
            best = reduction;
          }
        var reduced = Math.Min(physical, bestReduction);
        if (best != null && best.Ints[2] > 0)
        {
          reduced = Math.Min(reduced, best.Ints[2]);
          if (consume)
          {
            best.Ints[2] -= reduced;
            if (best.Ints[2] <= 0)
              effects.Remove(target,best);
          }
        }
        if (breakdown != null)
          breakdown.Reduction += reduced;
        // The reduction is taken from each physical type in dictionary order until it runs out.
        foreach (var type in resisted.Keys.Where(t =>
          (t & physicalTypes) != 0).ToList())
        {
          if (reduced <= 0)
            break;
          var amount = Math.Min(reduced, resisted[type]);
          resisted[type] -= amount;
          reduced -= amount;
        }
      }
    }
    if (breakdown != null)
      foreach ((var type, var value) in byType)
        if (value > 0)
          breakdown.Dealt[type] = breakdown.Dealt.GetValueOrDefault(type)
            + resisted.GetValueOrDefault(type);
    return resisted;
  }
  /// <summary>
  /// Does nothing while hit points are above zero or the target is already dead. Example with
  /// threshold -10: a PC at -4 is dying, while a PC at -10 dies. The dying event fires only when
  /// the PC drops from a positive value.
  /// </summary>
  public static void CheckDeath(World world, GameObject target, uint killer, int before)
  {
    var current = Current(target);
    if (current > 0 || IsDead(target))
      return;
    if (target is Creature possessed)
      world.System<FamiliarPossession>().ReleaseControl(possessed);
    if (target is Creature { IsPC: true } pc && current > DeathThreshold(world, pc))
    {
      if (before > 0)
      {
        StartDying(world,pc);
        world.After(0, () => world.RunEvent(world.Module, "Mod_OnPlrDying",
          new EventContext().Set("PlayerDying", pc.Id).Set("Killer", killer)));
      }
      return;
    }
    // A creature at or below one under its threshold is marked for a spectacular death before
    // dying.
    if (target is Creature { IsDead: false } spectacular
      && current <= DeathThreshold(world, spectacular) - 1)
      spectacular.SpectacularDeath = true;
    Die(world,target,killer);
  }
  /// <summary>
  /// Forces death unless the target is plot, immortal, loading, of an unsupported type, or kept
  /// alive by an effect. Hit points are pushed below the threshold for every type except doors.
  /// </summary>
  public static void Kill(World world, GameObject target, uint killer, bool spectacular = false)
  {
    if (IsDead(target) || target.Plot)
      return;
    if (target is Creature { IsImmortal: true } or Creature { Player.IsAreaLoading: true })
      return;
    if (target is not Creature and not Placeable and not Door)
      return;
    if (target is Creature visual)
    {
      CreatureRules.EnsureInit(world,visual);
      world.System<FamiliarPossession>().ReleaseControl(visual);
    }
    if (target is Creature fatal && world.System<EffectSystem>()
      .SurvivesDeath(fatal, DeathThreshold(world, fatal) - 1))
      return;
    if (target is Creature defeated)
      defeated.SpectacularDeath = spectacular;
    if (target is not Door)
      Set(target,Math.Min(Current(target), target is Creature kind
        ? DeathThreshold(world, kind) - 1 : PlayerDeathThreshold - 1));
    Die(world,target,killer);
  }
  /// <summary>
  /// A creature is marked dead, its hit points are clamped and its actions and most effects are
  /// cleared; its death script and any module events run later. A door is broken, and any other
  /// object runs OnDeath and is then destroyed.
  /// </summary>
  public static void Die(World world, GameObject target, uint killer)
  {
    if (IsDead(target))
      return;
    if (target is Creature c)
    {
      c.IsDead = true;
      c.LastKiller = killer;
      world.System<FamiliarPossession>().ReleaseControl(c);
      c.CurrentHitPoints = Math.Min(c.CurrentHitPoints,
        DeathThreshold(world, c) - 1);
      c.Actions.Clear();
      var constants = EffectConstants.Of(world);
      world.System<EffectSystem>().RemoveOnDeath(c, e => e.Type != constants.Beam
        && (e.SubType != constants.Unyielding || EffectSystem.IsStateEffect(constants, e)));
      world.System<EffectSystem>().EndPolymorphNow(c);
      world.MarkChanged(c);
      VoiceService.Play(world, c, 18);
      var ctx = new EventContext().Set("Killer", killer);
      world.After(0, () =>
      {
        world.RunEvent(c, "ScriptDeath", ctx);
        // Associate types 2 to 4 are removed from their master after the death script, but only if
        // they are still dead.
        if (c.IsDead && c.AssociateType is >= 2 and <= 4
          && world.Get<Creature>(c.Master) is { } corpseMaster)
          AssociateService.Remove(world, corpseMaster, c);
        if (c.IsPC)
          world.RunEvent(world.Module, "Mod_OnPlrDeath",
            new EventContext().Set("PlayerDied", c.Id).Set("Killer", killer));
      });
      world.System<KillRewards>().Died(c, killer);
      Died?.Invoke(c, killer);
      return;
    }
    if (target is Door door)
    {
      DoorService.Break(world,door,killer);
      Died?.Invoke(target,killer);
      return;
    }
    Died?.Invoke(target,killer);
    world.After(0, () =>
    {
      world.RunEvent(target, "OnDeath", new EventContext().Set("Killer", killer));
      world.Destroy(target);
    });
  }
  /// <summary>
  /// Brings back only dead creatures, always at exactly 1 hit point, and runs no events.
  /// </summary>
  public static void Resurrect(World world, GameObject target)
  {
    if (target is not Creature { IsDead: true } c)
      return;
    c.IsDead = false;
    c.SpectacularDeath = false;
    c.CurrentHitPoints = Math.Max(1, Math.Min(c.CurrentHitPoints, 1));
    if (c.IsPC) c.Commandable = true;
    if (c.Player is { } player) player.DeathPanelRespawn = false;
    world.MarkChanged(c);
  }
}
