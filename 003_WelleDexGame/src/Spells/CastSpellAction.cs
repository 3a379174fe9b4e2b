/*
 * Runs one spell cast for a creature or other object as a per-tick state machine. Step moves
 * through Start, Approach, Conjure, Cast and Recover. Begin checks the spell, target, item and
 * spell slot. Approach walks into range. StartConjure builds the SpellCastInfo, sets the phase
 * timings and starts the combat spell round. StartCast runs the failure checks and spends the
 * resource, and Release applies the impact once any projectile has landed. Lose, Refund and
 * Interrupt unwind failed casts, and End clears the ready notifications and the attempted-target
 * local on every exit. Extension events are raised at input, broadcast, decrement, cast,
 * interruption and failure, and their listeners can skip steps.
 */
using System.Numerics;
using WelleDex.Game.Combat;
using WelleDex.Game.Conversations;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Spells;

/// <summary>One spell-casting action, from approach through conjure, cast and recovery.</summary>
public sealed class CastSpellAction : GameAction
{
    /// <summary>Admin ActionCastSpell and test constructors spend an instance that is not in a spellbook.</summary>
    public bool Cheat, Instant, Fake, Spontaneous;
    /// <summary>Caster level substituted by cheat casting when no level was supplied.</summary>
    private const int CheatCasterLevel = 10;
    /// <summary>
    /// Used as the spell level when there is no slot and the cast is neither feat nor item. It is
    /// also forwarded to SpellSlots.Find and reported in the input and failure events.
    /// </summary>
    public int DomainLevel;
    /// <summary>
    /// Fallback projectile path when ObjectPlugin.ProjectilePathOverride returns a negative value.
    /// A nonzero value makes the safe-projectile event report type 7 instead of 6.
    /// </summary>
    public int ProjectilePathType;
    /// <summary>
    /// FormAbility skips the spellbook lookup, but Begin rejects it unless the spell is among the
    /// caster's current form abilities. FromPlayer is only forwarded to SpellSlots.Find.
    /// </summary>
    public bool FromPlayer, FormAbility;
    /// <summary>Optional concrete item property used by scrolls and other provider-backed casts.</summary>
    public ItemProperty ItemProperty;

    /// <summary>
    /// Only moves forward. Step relies on the enum order when it compares with `&gt;=
    /// Phase.Conjure`.
    /// </summary>
    private Phase _phase = Phase.Start;
    /// <summary>
    /// _timer counts down the current phase. _round is the whole conjure, cast and recovery span.
    /// _sinceConjure counts up from the start of the conjure. _flight is the projectile travel time
    /// that delays the impact.
    /// </summary>
    private float _timer, _round, _sinceConjure, _flight;
    /// <summary>
    /// Created lazily by Approach and dropped as soon as it stops reporting InProgress, so a later
    /// approach builds a fresh move.
    /// </summary>
    private MoveAction _move;
    /// <summary>
    /// Stays null for cheat, fake, feat, item and form-ability casts, because Begin only calls
    /// SpellSlots.Find for ordinary spellbook casts.
    /// </summary>
    private SpellSlot _slot;
    /// <summary>
    /// Set for a polymorphed non-player caster with a real slot. It makes Spend skip the slot
    /// decrement.
    /// </summary>
    private bool _polymorphFree;
    private SpellCastInfo _info;
    /// <summary>
    /// Positive damage amounts queued by TookDamage. Concentrating consumes them at the next
    /// Conjure or Cast step.
    /// </summary>
    private List<int> _hits;
    /// <summary>
    /// _startingConjure is true only while attacks of opportunity are provoked, so damage from
    /// those attacks is still queued. _spent and _released keep Spend and Release from running
    /// twice.
    /// </summary>
    private bool _startingConjure, _spent, _released;
    /// <summary>
    /// Makes sure Cancel schedules at most one deferred release for this action.
    /// </summary>
    private bool _cancelledReleasePending;
    private bool _potion, _timedSpell, _potionReady, _scroll, _itemCadence;
    /// <summary>
    /// For timed casts, _conjureSeconds is recomputed on every step so that haste gained or lost
    /// mid-cast changes the timing. _initialConjureLifetime keeps the round length as it was at
    /// conjure start.
    /// </summary>
    private float _conjureSeconds, _initialConjureLifetime;
    private bool _selfConjureLifetime;
    /// <summary>
    /// True while an active "spell-ready" notification is outstanding. End sends the matching
    /// inactive one.
    /// </summary>
    private bool _waitingReady;
    /// <summary>
    /// Stays zero unless the cast is timed. Release sends "spell-release" only when it is nonzero.
    /// </summary>
    private long _presentationId;

    /// <summary>Base concentration DC for defensive and entangled casting.</summary>
    private const int EntangledConcentrationDC = 15;
    /// <summary>NWScript SKILL_CONCENTRATION.</summary>
    private const int SkillConcentration = 1;
    /// <summary>NWScript ACTION_MODE_DEFENSIVE_CAST.</summary>
    private const int ActionModeDefensiveCast = 10;
    /// <summary>NWScript FEAT_COMBAT_CASTING.</summary>
    private const int FeatCombatCasting = 7;
    /// <summary>NWScript FEAT_EPIC_IMPROVED_COMBAT_CASTING.</summary>
    private const int FeatEpicImprovedCombatCasting = 696;
    /// <summary>Feat-backed cast that runs on the spell cadence and spends a feat use.</summary>
    private const int SpellFeat = 294;
    /// <summary>Effect type checked for entangled casting.</summary>
    private const int EffectTypeEntangle = 11;
    /// <summary>NWScript METAMAGIC_QUICKEN, METAMAGIC_SILENT and METAMAGIC_STILL.</summary>
    private const int MetaMagicQuicken = 8, MetaMagicSilent = 16, MetaMagicStill = 32;
    /// <summary>
    /// Reports the public Type field, which defaults to 4.
    /// </summary>
    public override int ActionType => Type;
    /// <summary>
    /// Begin stores the resolved Target under this key and End removes it, so it exists only while
    /// the action runs past Begin.
    /// </summary>
    public const string AttemptedTargetLocal = "__attempted_spell_target";
    /// <summary>
    /// Time of the first blocked move failure. It is never reset, so the 30 second retry window
    /// counts from that first block.
    /// </summary>
    private double? _blockedSince;

    // Casting animation runs on an independent clock from the creature's attack recovery time.
    private Dictionary<uint, bool> _castingLines;

    /// <summary>
    /// Copied from StartConjure so that StartCast, Step and the recovery timer use the same
    /// durations.
    /// </summary>
    private float _castSeconds, _recoverySeconds;

    /// <summary>Set when a concentration check failed during this action.</summary>
    private bool _failedCheck;

    /// <summary>NWScript GetLastSpellCastClass for a non-class spell source.</summary>
    private const int NoClass = 255;

    /// <summary>NWScript GetLastSpellCastClass for an ability-backed spell source.</summary>
    private const int AbilityClass = 254;

    /// <summary>
    /// Keeps the failure event to one raise per action.
    /// </summary>
    private bool _failedEvent;
    /// <summary>
    /// True only when DecrementEvent actually spent the slot. Refund restores the slot only in that
    /// case.
    /// </summary>
    private bool _slotSpent;

    /// <summary>
    /// The defaults below mark a value as not supplied: -1 for ids, levels and class, 255 for
    /// metamagic, and 0x7F000000 for object ids, which IsItem and the target checks treat as no
    /// object.
    /// </summary>
    public int Spell = -1;
    public uint Target = 0x7F000000;
    public Location TargetLocation = Location.Invalid;
    public int MetaMagic = 255;
    /// <summary>
    /// Any value other than -1 turns cheat casting off in Begin.
    /// </summary>
    public int Class = -1;
    public int FeatId = -1;
    /// <summary>
    /// A negative value means derive it from the slot, or from the cheat rules when there is no
    /// slot.
    /// </summary>
    public int CasterLevel = -1;
    public uint ItemId = 0x7F000000;
    /// <summary>
    /// Forwarded to UseItemProperty when an item cast lands.
    /// </summary>
    public bool DecrementCharges = true;
    public int Type = 4;

    private bool IsItem => ItemId != 0x7F000000;
    /// <summary>
    /// Ability slots are excluded, so silence, defensive casting and arcane failure apply only to
    /// class spell slots.
    /// </summary>
    private bool UsesSlot => _slot != null && _slot.Kind != SlotKind.Ability;
    public SpellCastInfo Info => _info;

    /// <summary>
    /// Returns InProgress while the cast is running and Done or Failed when it ends. Every terminal
    /// path goes through End.
    /// </summary>
    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        // Conjure, cast, and recovery share one round. A live concentration roll changes the current duration in place.
        if (_phase >= Phase.Conjure)
        {
            // _sinceConjure keeps counting in every later phase because all deadlines are measured
            // from the start of the conjure.
            _timer -= dt;
            _sinceConjure += dt;
            if (_timedSpell)
            {
                // Example with no haste: conjure 1.0, cast 1.0, recovery 0.5, and 0.3 s elapsed in
                // Conjure gives _timer 0.7. If haste (default modifier 0.5) arrives now, conjure
                // becomes 0.5 and _timer becomes 0.2, and the timing notification below reports
                // that new remainder.
                float oldConjure = _conjureSeconds;
                _conjureSeconds = ConjureSeconds(world, owner, _info.MetaMagic);
                _round = _conjureSeconds + _castSeconds + _recoverySeconds;
                _timer = (_phase == Phase.Conjure ? _conjureSeconds
                    : _phase == Phase.Cast ? _conjureSeconds + _castSeconds : _round) - _sinceConjure;
                if (_phase == Phase.Conjure && _timer > 0 && oldConjure != _conjureSeconds)
                    world.System<SpellSystem>().Notify("spell-conjure-timing", owner, new { spell = Spell, presentation = _presentationId, remaining = _timer });
                // The remaining lifetime is max(0, min(initial round, current round) − elapsed).
                // Haste can shorten the lifetime but never extend it past its starting value.
                if (_selfConjureLifetime && oldConjure != _conjureSeconds)
                    world.System<SpellSystem>().Notify("spell-conjure-lifetime", owner, new { spell = Spell, presentation = _presentationId,
                        remaining = Math.Max(0f, Math.Min(_initialConjureLifetime, _round) - _sinceConjure) });
                if (_selfConjureLifetime && oldConjure != _conjureSeconds && _phase is Phase.Cast or Phase.Recover)
                    world.System<SpellSystem>().Notify("spell-cast-timing", owner, new { spell = Spell, presentation = _presentationId, remaining = Math.Max(0f, _round - _sinceConjure) });
            }
        }

        // Each case either returns or advances the phase, so one call can run an instant cast
        // through all five phases with zero timers. The cap of eight passes bounds the loop.
        for (int i = 0; i < 8; i++)
        {
            switch (_phase)
            {
            case Phase.Start:
                // Begin has already sent any player feedback, so failure here just ends the
                // action.
                if (!Begin(world, owner)) return End(world, owner, ActionStatus.Failed);
                // Non-item casts by creatures notify conversations before any movement.
                if (!IsItem && owner is Creature self) world.System<ConversationService>().Fights(self);
                _phase = Phase.Approach;
                break;

            case Phase.Approach:
                // InProgress is passed back to the caller unchanged, so walking continues on the
                // next tick.
                ActionStatus move = Approach(world, owner, dt);
                if (move == ActionStatus.Failed) return End(world, owner, ActionStatus.Failed);
                if (move == ActionStatus.InProgress) return move;
                // Waits for the effective spell-round cadence before starting the conjure.
                if ((UsesCadence(owner) || (_itemCadence && owner is Creature castItemUser))
                    && world.Time < world.System<CombatSystem>().NextCastTime((Creature)owner))
                {
                    if (!_waitingReady)
                    {
                        _waitingReady = true;
                        world.System<SpellSystem>().Notify("spell-ready", owner, new { active = true });
                    }
                    return ActionStatus.InProgress;
                }
                if (!StartConjure(world, owner)) return End(world, owner, ActionStatus.Failed);
                _phase = Phase.Conjure;
                break;

            case Phase.Conjure:
                // Concentrating returns false when the caster cannot act or fails a roll. If an
                // event listener skips the interruption, the cast carries on, and the queued hits
                // have already been consumed, so they do not roll again.
                if (!Concentrating(world, owner) && InterruptedEvent(world, owner)) return Interrupt(world, owner, "concentration");
                if (_timer > 0) return ActionStatus.InProgress;
                // A false result without a call to Lose, such as a vanished target or a lost feat,
                // ends the action without spending anything.
                if (!StartCast(world, owner)) return End(world, owner, ActionStatus.Failed);
                _phase = Phase.Cast;
                break;

            case Phase.Cast:
                if (!Concentrating(world, owner) && InterruptedEvent(world, owner)) return Interrupt(world, owner, "concentration");
                if (_timer > 0) return ActionStatus.InProgress;
                // Recovery lasts until the full round has elapsed from the start of the conjure.
                // An untimed cast in combat whose round was raised to 6 s therefore gets a longer
                // recovery than its table value.
                Release(world, owner);
                _phase = Phase.Recover;
                _timer = _round - _sinceConjure;
                break;

            case Phase.Recover:
                // The item spell round is restarted only after recovery, so the next item cast
                // waits for the rest of the round.
                if (_timer > 0) return ActionStatus.InProgress;
                RestartItemRound(world, owner);
                return End(world, owner, ActionStatus.Done);
            }
        }
        // Reached only when the eight-pass cap is used up. The remaining work continues on the
        // next call.
        return ActionStatus.InProgress;
    }

    /// <summary>A cast already committed to its conjure/cast round completes after the old action queue is cleared.</summary>
    public override bool RetainsAfterQueueClear(World world, GameObject owner) =>
        (_phase is Phase.Cast or Phase.Recover || (_scroll && _phase == Phase.Conjure)) && CanAct(world, owner);

    /// <summary>
    /// Cancelling in the Cast phase does not lose the spell. The release is deferred to the end of
    /// the cast timer, while the action itself reports Failed at once.
    /// </summary>
    public override void Cancel(World world, GameObject owner)
    {
        _move?.Cancel(world, owner);
        if (_phase == Phase.Cast && !_released)
        {
            // A cast already in its cast phase is still released from the surviving creature when its timer runs out.
            if (!_cancelledReleasePending)
            {
                _cancelledReleasePending = true;
                // The deferred callback checks that the same object still exists in the world and
                // can act. It then releases if concentration holds, and otherwise loses the spell
                // with the resource spent.
                world.After(Math.Max(0f, _timer), () =>
                {
                    if (_released || world.Get(owner.Id) != owner || !CanAct(world, owner)) return;
                    if (Concentrating(world, owner)) Release(world, owner);
                    else Lose(world, owner, "concentration", spend: true);
                }, true);
            }
        }
        else if (_phase == Phase.Conjure && !_released)
            world.System<SpellSystem>().Notify("spell-interrupted", owner, new { spell = Spell, reason = "cancelled" });
        // The Cast phase is excluded because its deferred release or loss decides the outcome.
        // FailedEvent does nothing if it already fired or the spell was released.
        if (_phase != Phase.Cast) FailedEvent(world, owner, 0);
        End(world, owner, ActionStatus.Failed);
    }

    /// <summary>Restarts the item-cast spell round once the previous round has ended.</summary>
    private void RestartItemRound(World world, GameObject owner)
    {
        // Applies only to non-potion item casts by a living creature, and only once CombatSystem
        // says the current spell round has ended.
        if (!_itemCadence || owner is not Creature c || c.IsDead) return;
        CombatSystem combat = world.System<CombatSystem>();
        CombatSystem.CombatState state = combat.TryState(c);
        if (state == null || state.SpellRoundEnd > world.Time) return;
        const float normalConjure = 6f;
        // Example: a round of 6.75 leaves 0.75, so the window is 1, and the round is restarted
        // only when lateness × 1000/30 is at least 2, that is lateness ≥ about 0.06. A round of
        // exactly 6 gives window 0 (lateness ≥ 0.03). A round under 6 always restarts, with 6
        // seconds.
        float remaining = _round - normalConjure;
        // A round that overran by up to one second is only restarted when the update lateness exceeds that window.
        if (remaining >= 0f)
        {
            int finishWindow = remaining > 0.0005f && remaining <= 1.0005f ? 1 : 0;
            if ((int)(UpdateLateness() * 1000f / 30f) <= finishWindow) return;
        }
        combat.BeginSpellRound(c, Math.Max(normalConjure, _round), true);
    }

    /// <summary>
    /// Safe to call on every exit path: both notifications are cleared only if they are active, and
    /// removing a missing local has no effect.
    /// </summary>
    private ActionStatus End(World world, GameObject owner, ActionStatus status)
    {
        if (_waitingReady)
        {
            _waitingReady = false;
            world.System<SpellSystem>().Notify("spell-ready", owner, new { active = false });
        }
        if (_potionReady)
        {
            _potionReady = false;
            world.System<SpellSystem>().Notify("potion-ready", owner, new { active = false });
        }
        owner.Locals.Objects.Remove(AttemptedTargetLocal);
        return status;
    }

    /// <summary>Checks target legality and exits early for an invalid spell.</summary>
    private bool Begin(World world, GameObject owner)
    {
        // A missing spell row or a caster that is not in an area fails silently, without feedback.
        if (!SpellTable.Exists(world, Spell) || owner.Area is null) return false;
        if (owner is Creature actingCreature)
        {
            if (actingCreature.IsDead) return false;
        }
        // An explicit class turns cheat casting off; non-creature casters always cast as cheats.
        if (Class != -1) Cheat = false;
        if (owner is not Creature) Cheat = true;
        if (IsItem)
        {
            Item castItem = world.Get<Item>(ItemId);
            // The item must still be carried by the caster, and the chosen property must be marked
            // useable.
            if (castItem is null || world.Inventory.Owner(castItem) != owner || ItemProperty?.Useable != true) return false;
            ItemRules.SpellItemStyle style = ItemRules.SpellStyle(castItem.BaseItem);
            _potion = style == ItemRules.SpellItemStyle.Potion;
            _scroll = style == ItemRules.SpellItemStyle.Scroll;
            // Every non-potion item, scrolls included, runs on the spell-round cadence.
            _itemCadence = !_potion;
            // Feedback sends the message to players only and always returns false, so the cast is
            // rejected.
            if (!world.Inventory.CanUseItemProperty(castItem, ItemProperty)) return Feedback(world, owner, "That item has no uses left.");
        }
        GameObject target = world.Get(Target);
        // An explicit target that no longer exists fails, rather than falling back to the caster.
        if (Target != 0x7F000000 && target is null) return false;
        // Personal and self-targeted spells use the caster when the action did not provide a target or location.
        if ((target is null && TargetLocation.Area == 0x7F000000) || SpellTable.IsPersonal(world, Spell))
        {
            target = owner;
            Target = owner.Id;
        }
        if (target is not null)
        {
            // An item lying in no area is resolved to the creature that holds it, and that
            // creature must share the caster's area.
            GameObject effectiveTarget = target is Item carriedTarget && target.Area is null
                ? world.Inventory.Owner(carriedTarget) : target;
            if (effectiveTarget is null || effectiveTarget.Area != owner.Area) return false;
            // Scripted NPCs cannot aim at a real creature outside their society's current sight set.
            if (owner is Creature casting && !casting.IsPC && target is Creature seen &&
                seen != casting && !casting.Society.Seen.Contains(seen.Id)) return false;
        }
        else if (TargetLocation.Area != owner.Area.Id) return false;
        // Form abilities must belong to the caster's current form.
        if (FormAbility && (owner is not Creature formValidationCreature
            || !EffectSystem.FormAbilities(world, formValidationCreature).Contains(Spell)))
            return false;
        // The spellbook lookup is skipped for fake, cheat, feat, item and form-ability casts. In
        // all those cases _slot stays null.
        if (!Fake && !Cheat && FeatId < 0 && !IsItem && !FormAbility)
        {
            if (owner is not Creature c) return false;
            // Polymorph suppresses the player's normal spellbook entirely.
            if (c.IsPC && c.PolymorphForm is not null) return false;
            // Example of the rule above: with Class set to -1 and Cheat set, this branch is
            // skipped entirely and the cast proceeds slotless.
            _slot = SpellSlots.Find(world, c, Spell, MetaMagic, Class, DomainLevel, Spontaneous, FromPlayer);
            if (_slot == null) return Feedback(world, owner, "You cannot cast that spell now.");
        }
        if (!Fake && owner is Creature s && UsesSlot)
        {
            EffectConstants effects = EffectConstants.Of(world);
            if (SpellTable.Verbal(world, Spell) && _slot.Meta != MetaMagicSilent
                && EffectQueries.Has(s, effects["EFFECT_TYPE_SILENCE"]))
                return Feedback(world, owner, "You cannot cast spells while silenced.");
            // Polymorph blocks slotted casting for players. A polymorphed non-player may still
            // cast, without spending the slot.
            if (EffectQueries.Has(s, effects["EFFECT_TYPE_POLYMORPH"]))
            {
                if (s.IsPC) return false;
                _polymorphFree = true;
            }
        }
        if (!CanAct(world, owner)) return false;
        // Recorded only after every check has passed.
        owner.Locals.Objects[AttemptedTargetLocal] = Target;
        return true;
    }

    private GameObject TargetObject(World world) => world.Get(Target);

    /// <summary>The resolved spell target or explicit target point toward which a caster turns.</summary>
    private Vector3 AimPoint(World world)
    {
        // The position of a carried item is replaced by its holder's position.
        GameObject target = TargetObject(world);
        if (target is Item carried && target.Area == null && world.Inventory.Owner(carried) is { } holder) return holder.Position;
        return target?.Position ?? TargetLocation.Position;
    }

    private ActionStatus Approach(World world, GameObject owner, float dt)
    {
        // Instant casts, self-targeted casts and non-creature casters never move.
        if (owner is not Creature || Instant || Target == owner.Id) return ActionStatus.Done;
        Vector3 point = AimPoint(world);
        float range = SpellTable.Range(world, Spell);
        Vector2 origin = new(owner.Position.X, owner.Position.Y);
        Vector2 destination = new(point.X, point.Y);
        // Distance is measured in the horizontal plane only, so a difference in height does not
        // block casting.
        float centerDistance = Vector2.Distance(origin, destination);
        GameObject target = TargetObject(world);
        // Creatures add both personal spaces; other objects and bare locations use flat allowances.
        float space = target is Creature targetCreature
            ? MoveAction.PersonalSpace(world, (Creature)owner) + MoveAction.PersonalSpace(world, targetCreature) - 0.2f
            : target is not null ? 0.25f : 0.3f;
        // Example: range 8 and two creatures with personal space 0.5 each give space 0.8, so any
        // centre distance up to 8.801 stops movement and lets the conjure begin.
        if (centerDistance <= range + space + 0.001f)
        {
            Movement.Stop((Creature)owner);
            _move = null;
            return ActionStatus.Done;
        }

        if (_move == null)
        {
            // A carried item target is tracked through its holder. When there is no target object,
            // the move targets only the point.
            _move = new MoveAction { TargetObject = target is Item equipped && target.Area is null
                    ? world.Inventory.Owner(equipped)?.Id ?? 0x7F000000 : target?.Id ?? 0x7F000000,
                Target = point,
                // Creature targets are approached to full range; other targets stop at most at 90% of it.
                Range = target is Creature ? range + space : Math.Max(0.5f, range * 0.9f), Timeout = 30f, Run = true, RetryWait = false };
        }
        ActionStatus status = _move.Step(world, owner, dt);
        if (status != ActionStatus.InProgress) _move = null;
        // A blocked approach keeps retrying for up to 30 seconds while the target still exists.
        if (status == ActionStatus.Failed && owner is Creature c && c.LastBlockedAt == world.GameTime && target is not null &&
            !target.IsDestroyed &&
            (_blockedSince ??= world.Time) > world.Time - 30)
            return ActionStatus.InProgress;
        return status;
    }

    /// <summary>
    /// Spellbook and cadence-feat casts by creatures use the round cadence. Instant, fake, item and
    /// other feat casts do not.
    /// </summary>
    private bool UsesCadence(GameObject owner) => owner is Creature && !Instant && !Fake && !IsItem &&
        (FeatId < 0 || FeatId == SpellFeat);

    /// <summary>
    /// Quicken takes precedence over haste. Example: a 1.0 s conjure becomes min(1.0, 0.5) when
    /// quickened, and 1.0 × 0.5 = 0.5 when hasted, using the default rule values.
    /// </summary>
    private float ConjureSeconds(World world, GameObject owner, int meta)
    {
        float seconds = SpellTable.ConjureSeconds(world, Spell);
        if (meta == MetaMagicQuicken) return Math.Min(seconds,
            Ruleset.Float(world, "QUICKENED_SPELL_MINIMUM_CONJURE_TIME", 500f) / 1000f);
        return owner is Creature c && CreatureRules.IsHasted(c)
            ? seconds * Ruleset.Float(world, "HASTED_SPELL_CONJURE_TIME_MODIFIER", 0.5f) : seconds;
    }

    private bool StartConjure(World world, GameObject owner)
    {
        if (!CanAct(world, owner)) return false;
        // A feat-backed cast requires the caster to actually have the feat.
        if (FeatId == SpellFeat && owner is Creature combatBroker && !CreatureRules.HasFeat(world, combatBroker, FeatId, false)) return false;
        // Listeners receive the broadcast before the caster's stealth is broken.
        BroadcastEvent(world, owner);
        if (!IsItem && owner is Creature c)
        {
            c.DetectAlert = true;
            world.System<SkillSystem>().BreakStealth(c);
        }
        GameObject target = TargetObject(world);
        Face(world, owner, AimPoint(world));
        // The spell level falls back in order: the slot level, then DomainLevel for non-feat
        // non-item casts, then the class spell level, then the innate level.
        int meta = _slot?.Meta ?? 0;
        int classType = _slot?.Class ?? (Class >= 0 && !Cheat ? Class : NoClass);
        int level = _slot?.SpellLevel ?? -1;
        if (level < 0 && DomainLevel > 0 && FeatId < 0 && !IsItem) level = DomainLevel;
        if (level < 0 && classType != NoClass) level = CreatureRules.SpellLevelForClass(world, classType, Spell);
        if (level < 0) level = SpellTable.Innate(world, Spell);
        // A slotless cheat cast by a creature, with no feat and no item. It uses caster level 10
        // unless one was supplied, and a save DC of 13 + innate level. Example: innate 3 gives DC
        // 16. Every other cast stores -1.
        bool easyCast = _slot == null && Cheat && FeatId < 0 && !IsItem && owner is Creature;
        // A supplied CasterLevel wins over the slot's level, and the slot's level wins over the
        // cheat defaults. The result is raised to at least 1 below.
        int casterLevel = CasterLevel >= 0 ? CasterLevel : _slot?.CasterLevel ?? (easyCast ? CheatCasterLevel
            : SpellSlots.CheatCasterLevel(world, owner, Spell));
        SpellCastInfo info = _info = new SpellCastInfo
        {
            SpellId = Spell,
            CasterLevel = Math.Max(1, casterLevel),
            MetaMagic = meta,
            SaveDC = easyCast ? 13 + SpellTable.Innate(world, Spell) : -1,
            FeatId = FeatId,
            ClassType = classType,
            SpellLevel = level,
            Spontaneous = _slot?.Spontaneous ?? false,
            DomainLevel = _slot?.Domain == true ? _slot.SpellLevel : 0,
            Instant = Instant,
            CastItem = IsItem ? ItemId : 0x7F000000,
            Target = target?.Id ?? 0x7F000000,
            TargetLocation = target != null ? world.System<SpellSystem>().TargetLocationOf(target)
                : TargetLocation,
        };
        _timedSpell = UsesCadence(owner);
        // The presentation id links the conjure, cast, projectile and release notifications of one
        // timed cast.
        if (_timedSpell) _presentationId = world.NextEventSequence(0);

        // Instant casts and untimed quickened casts have zero timings.
        bool instant = Instant || (!_timedSpell && meta == MetaMagicQuicken);
        // Potions conjure for 1 s and scrolls for 2 s. Other items conjure for 0 s. Non-timed
        // spell casts use the table value.
        float conjure = _timedSpell ? ConjureSeconds(world, owner, meta)
            : _potion ? 1f : _scroll ? 2f : (instant || IsItem ? 0f : SpellTable.ConjureSeconds(world, Spell));
        _conjureSeconds = conjure;
        float cast = _potion ? 0.75f : instant ? 0f : SpellTable.CastSeconds(world, Spell);
        bool inCombat = owner is Creature all && world.System<CombatSystem>().IsInCombat(all);
        float recovery = _potion ? 0.75f : instant ? 0f : 0.5f;
        // Example: conjure 1.0 + cast 1.0 + recovery 0.5 gives a round of 2.5. An untimed cast in
        // combat is then raised to 6 by the rule below.
        _round = instant ? 0f : conjure + recovery + cast;
        // Untimed, non-instant, non-potion casts in combat take at least a full 6 second round.
        if (inCombat && !_timedSpell && !instant && !Fake && !_potion)
            _round = Math.Max(_round, 6f);
        // Timed casts reserve at least the normal round: the fast round (3 s by default) when
        // quickened or hasted, and 6 s otherwise.
        if (_timedSpell)
        {
            Creature actor = (Creature)owner;
            float normal = meta == MetaMagicQuicken || CreatureRules.IsHasted(actor)
                ? Ruleset.Float(world, "FAST_SPELLCAST_ROUND", 3000f) / 1000f : 6f;
            world.System<CombatSystem>().BeginSpellRound(actor, Math.Max(normal, _round), true);
        }
        else if (_itemCadence && owner is Creature itemUser)
        {
            // Regular item casts take at least a 6 second round.
            world.System<CombatSystem>().BeginSpellRound(itemUser, Math.Max(6f, _round), true);
        }
        // Clears damage left over from before the conjure. Hits taken while attacks of opportunity
        // are provoked below are still recorded.
        _sinceConjure = 0;
        _hits = null;
        if (!Fake && !IsItem)
        {
            Creature counter = world.System<SpellSystem>().TryCounter(owner, _info);
            // Lose returns false, so a countered spell makes StartConjure fail and Step ends the
            // action.
            if (counter != null) return Lose(world, owner, "countered");
            // Casting provokes attacks of opportunity unless cast defensively, with the epic feat, or quickened without haste.
            if (owner is Creature actor && (UsesSlot || (_slot == null && Cheat)) && FeatId < 0 && !FormAbility &&
                SpellTable.Table(world).GetInt(Spell, "UserType", 1) == 1 &&
                !actor.ActionModes.Contains(ActionModeDefensiveCast) && !CreatureRules.HasFeat(world, actor, FeatEpicImprovedCombatCasting, true) &&
                (meta != MetaMagicQuicken || CreatureRules.IsHasted(actor)))
            {
                // The flag brackets the provoke call so that TookDamage accepts the hits it
                // causes. `finally` clears the flag even if the call throws.
                _startingConjure = true;
                try { world.System<CombatSystem>().ProvokeAttacksOfOpportunity(actor, "spell"); } finally { _startingConjure = false; }
            }
        }


        WelleDex.Aurora.Formats.TwoDA spells = SpellTable.Table(world);
        // Only an explicit "self" CastAnim keeps the conjure lifetime tied to the round.
        _selfConjureLifetime = _timedSpell && Target == owner.Id && conjure > 0 &&
            spells.Get(Spell, "CastAnim").Equals("self", StringComparison.OrdinalIgnoreCase);
        _initialConjureLifetime = _round;
        // Silent metamagic sends an empty conjure sound. Otherwise the female or male column is
        // chosen by the caster's gender value.
        string conjSound = meta == MetaMagicSilent ? ""
            : spells.Get(Spell, owner is Creature { Gender: 1 } ? "ConjSoundFemale" : "ConjSoundMale");
        int conjureAnim = SpellTable.ConjureAnimation(spells.Get(Spell, "ConjAnim"));
        if (_scroll) world.Output?.PlayAnimation(owner, 112, 1f, conjure);
        // Item casts show no conjure visuals.
        if (conjure > 0 && !IsItem)
        {
            if (conjureAnim >= 0) world.Output?.PlayAnimation(owner, conjureAnim, 1f, conjure);
            world.System<SpellSystem>().Notify("spell-conjure", owner, new { spell = Spell, presentation = _presentationId, target = Target,
                point = SpellSystem.Vec(AimPoint(world)), duration = conjure,
                conjureLifetime = _selfConjureLifetime ? (float?)_initialConjureLifetime : null,
                animation = spells.Get(Spell, "ConjAnim"), headVfx = spells.Get(Spell, "ConjHeadVisual"), handVfx = spells.Get(Spell, "ConjHandVisual"),
                groundVfx = spells.Get(Spell, "ConjGrndVisual"), voice = spells.Get(Spell, "ConjSoundVFX"), sound = conjSound,
                metaMagic = meta, fake = Fake });
        }
        // Potion casts send the ready notification, which End clears.
        if (_potion)
        {
            _potionReady = true;
            world.System<SpellSystem>().Notify("potion-ready", owner, new { active = true });
        }
        // The Conjure phase counts down from the conjure length. StartCast later replaces _timer
        // with the cast deadline.
        _timer = conjure;
        _castSeconds = cast;
        _recoverySeconds = recovery;
        // CastingLines is started only for creature spellbook-style casts whose spell has UserType
        // 1. Release ends it after a successful cast event.
        if (owner is Creature && !Fake && !IsItem && !Instant && !_potion && !_scroll && FeatId < 0 && SpellTable.UserType(world, Spell) == 1)
            _castingLines = CastingLines.Start(world, owner, Spell);
        return true;
    }

    private bool StartCast(World world, GameObject owner)
    {
        if (!CanAct(world, owner)) return Lose(world, owner, "interrupted"); // A stun/sleep/etc. before casting interrupts the spell.
        // A target destroyed during the conjure ends the action without Lose, so no resource is
        // spent and no failure event is raised.
        if (Target != 0x7F000000 && world.Get(Target) is null) return false;
        if (IsItem && owner is Creature carrier) world.System<SkillSystem>().BreakStealth(carrier);
        if (FeatId == SpellFeat && owner is Creature featBroker && !CreatureRules.HasFeat(world, featBroker, FeatId, false)) return false;
        // Defensive casting of a slotted spell requires a concentration check.
        if (!Fake && !IsItem && UsesSlot && owner is Creature defensiveCreature && defensiveCreature.ActionModes.Contains(ActionModeDefensiveCast))
        {
            // Example: base 15 + spell level 3 = DC 18, or 22 when an enemy is within range and
            // the caster lacks Combat Casting.
            int dc = Ruleset.Int(world, "DEFENSIVE_CASTING_BASE_DC", EntangledConcentrationDC) + _info.SpellLevel;
            // Without Combat Casting, a nearby enemy raises the DC.
            if (!CreatureRules.HasFeat(world, defensiveCreature, FeatCombatCasting, true) && EnemyNear(world, defensiveCreature))
                dc += Ruleset.Int(world, "CONCENTRATION_CHECK_MELEE_PENALTY", 4);
            if (!CreatureRules.SkillCheck(world, defensiveCreature, SkillConcentration, dc))
                return Lose(world, owner, "defensive-casting");
            if (defensiveCreature.IsPC) world.Output?.SendMessage(defensiveCreature, world.Resources.TlkString(12332u));
        }
        // Entangled casters must pass a concentration check for spells that use concentration.
        if (!Fake && !IsItem && owner is Creature entangled && SpellTable.UsesConcentration(world, Spell) &&
            EffectQueries.Has(entangled, EffectTypeEntangle) &&
            !CreatureRules.SkillCheck(world, entangled, SkillConcentration, EntangledConcentrationDC))
            return Lose(world, owner, "entangled");
        // Arcane and effect failure apply only to class spell slots. The deafness check below
        // applies to any non-fake creature cast.
        if (!Fake && owner is Creature failureRoller && UsesSlot && FailureRoll(world, failureRoller)) return Lose(world, owner, "failure");
        if (!Fake && owner is Creature deafCaster && DeafFailure(world, deafCaster)) return Lose(world, owner, "deaf");
        // From this point the resource is committed. Later losses keep it spent, except a
        // concentration interrupt, which refunds the slot and then charges ConcentrationCost.
        Spend(world, owner);
        WelleDex.Aurora.Formats.TwoDA spells = SpellTable.Table(world);
        int castAnim = SpellTable.CastAnimation(spells.Get(Spell, "CastAnim"));
        // Item casts choose their animation by the kind of base item.
        if (IsItem && world.Get<Item>(ItemId) is { } castItem) castAnim = ItemRules.IsPotion(castItem.BaseItem) ? 113
            : _scroll ? SpellTable.CastAnimation("out")
            : ItemRules.SpellStyle(castItem.BaseItem) == ItemRules.SpellItemStyle.CraftedScroll ? 112 : castAnim;
        float cast = _castSeconds;
        // The cast animation spans both cast and recovery.
        if (castAnim >= 0) world.Output?.PlayAnimation(owner, castAnim, 1f, cast + _recoverySeconds);

        string cast7Sound = "";
        // An "attack" cast animation with a bow equipped plays a bow shot.
        if (cast > 0 && !IsItem && spells.Get(Spell, "CastAnim").Equals("attack", StringComparison.OrdinalIgnoreCase) &&
            owner is Creature castSideTypeCreature &&
            world.System<CombatSystem>().Rules is CreatureCombatRules castSideTypeRules &&
            castSideTypeRules.Stats(castSideTypeRules.Weapons(castSideTypeCreature).Item1).IsBow)
            cast7Sound = "bowshot";
        Vector3 point = AimPoint(world);
        world.System<SpellSystem>().Notify("spell-cast", owner, new { spell = Spell, presentation = _presentationId, target = Target,
            point = SpellSystem.Vec(point), duration = cast, recovery = _recoverySeconds, animation = spells.Get(Spell, "CastAnim"),
            weaponSound = cast7Sound, headVfx = spells.Get(Spell, "CastHeadVisual"), handVfx = spells.Get(Spell, "CastHandVisual"),
            groundVfx = spells.Get(Spell, "CastGrndVisual"), sound = spells.Get(Spell, "CastSound"), item = ItemId, fake = Fake });
        _flight = 0;
        // A non-negative override from the object plugin replaces the action's own
        // ProjectilePathType.
        int projectilePath = ObjectPlugin.ProjectilePathOverride(world, owner, Spell);
        string projectileType = SpellTable.ProjectilePath(spells.Get(Spell, "ProjType"), projectilePath >= 0 ? projectilePath : ProjectilePathType);
        // A self-targeted spell shows a projectile only on the "highballistic" path.
        if (SpellTable.HasProjectile(world, Spell) && (Target != owner.Id || projectileType == "highballistic"))
        {
            float distance = Vector3.Distance(owner.Position, point);
            _flight = SpellTable.ProjectileFlightTime(distance, projectileType);
            world.System<SpellSystem>().Notify("spell-projectile", owner, new { spell = Spell, presentation = _presentationId, target = Target,
                from = SpellSystem.Vec(owner.Position), to = SpellSystem.Vec(point), model = spells.Get(Spell, "ProjModel"), path = projectileType,
                showModel = spells.GetInt(Spell, "HasProjectile", 0) != 0, spawnPoint = spells.Get(Spell, "ProjSpwnPoint"),
                sound = spells.Get(Spell, "ProjSound"), orientation = spells.Get(Spell, "ProjOrientation"), castSeconds = cast, travel = _flight });
        }
        // Timed casts measure the deadline from the conjure start. Example: conjure 1.0, cast 1.0
        // and 1.02 s elapsed give 0.98 s. Untimed casts simply count down the cast length.
        _timer = _timedSpell ? _conjureSeconds + cast - _sinceConjure : cast;
        return true;
    }

    private void Release(World world, GameObject owner)
    {
        // _released is set before any other work, so a later Cancel or FailedEvent treats the
        // spell as done even when the cast event skips the impact.
        if (_released) return;
        _released = true;
        if (_presentationId != 0) world.System<SpellSystem>().Notify("spell-release", owner, new { spell = Spell, presentation = _presentationId });
        // Fake casts, casts without cast info, and casts whose NWNX_ON_CAST_SPELL listener skipped
        // them stop here, with no impact.
        if (Fake || _info is null || !CastEvent(world, owner)) return;
        if (_castingLines is not null) CastingLines.Release(world, owner, Spell, _castingLines);
        // Non-item spells print their alternate message on a successful cast.
        if (!IsItem && (FormAbility || SpellTable.UserType(world, Spell) != 1)) CastingLines.AltMessage(world, owner, Spell);
        SpellCastInfo info = _info;
        uint casterId = owner.Id;
        SafeProjectile(world, owner);
        // The impact runs after the projectile's flight, or at once when there is none.
        Action impact = () =>
        {
            if (world.Get(casterId) is not { } caster) return;
            if (IsItem)
            {
                if (world.Get<Item>(ItemId) is { } item && world.Inventory.Owner(item) == caster && ItemProperty != null)
                {
                    // Matches the exact property instance first, and falls back to the first
                    // property with the same type, subtype and cost value.
                    ItemProperty concreteProperty = item.Properties.FirstOrDefault(p => ReferenceEquals(p, ItemProperty)) ??
                        item.Properties.FirstOrDefault(p => p.Type == ItemProperty.Type && p.SubType == ItemProperty.SubType &&
                            p.CostTableValue == ItemProperty.CostTableValue);
                    if (concreteProperty is not null) world.Inventory.UseItemProperty(caster, item, concreteProperty,
                        Target, info.TargetLocation, DecrementCharges);
                }
                return;
            }
            world.System<SpellSystem>().RunImpact(caster, info);
        };
        // Flights of 1 ms or less are applied at once.
        if (_flight > 0.001f) world.After(_flight, impact, true);
        else impact();
    }

    private void Spend(World world, GameObject owner)
    {
        if (_spent) return;
        _spent = true;
        if (!Fake && !IsItem && owner is Creature cast)
            cast.LastCommittedCastClass = _slot?.Kind == SlotKind.Ability ? NoClass : _slot?.Class ?? -1;
        // Extension hooks can refuse the slot decrement.
        _slotSpent = owner is Creature c && _slot is not null && !_polymorphFree && DecrementEvent(world, c);
        // Feat-backed cadence casts spend one feat use, independently of any slot.
        if (!Fake && FeatId == SpellFeat && owner is Creature featCast) CreatureRules.AdjustFeatUses(world, featCast, FeatId, -1);
    }

    /// <summary>
    /// Always returns false, so callers can write `return Lose(...)` to fail their step.
    /// </summary>
    private bool Lose(World world, GameObject owner, string reason, bool spend = true)
    {
        // Passing spend false undoes an earlier Spend. If nothing was spent yet, Refund does
        // nothing.
        if (spend) Spend(world, owner); else Refund(world, owner);
        // Concentration losses do not raise the failure event.
        if (reason != "concentration") FailedEvent(world, owner, FailReason(reason));
        world.System<SpellSystem>().Notify("spell-interrupted", owner, new { spell = Spell, reason = reason });
        // Only player casters get a message. Failure and deafness share one text, and defensive
        // casting uses a talk-table string.
        if (owner is Creature { IsPC: true } c)
            world.Output?.SendMessage(c, reason is "failure" or "deaf" ? "Spell failed!" : reason == "countered" ? "Your spell was countered." : reason == "defensive-casting" ? world.Resources.TlkString(1768u) : "Spell interrupted.");
        return false;
    }

    /// <summary>
    /// Restores the slot only when DecrementEvent really spent it. Feat uses spent in Spend are not
    /// returned.
    /// </summary>
    private void Refund(World world, GameObject owner)
    {
        if (!_spent) return;
        _spent = false;
        if (_slotSpent && owner is Creature c && _slot != null) SpellSlots.Restore(world, c, _slot);
        _slotSpent = false;
    }

    private ActionStatus Interrupt(World world, GameObject owner, string reason)
    {
        // Only concentration interrupts refund. Any other interrupt reason keeps the resource
        // spent.
        Lose(world, owner, reason, spend: reason != "concentration");
        // Charged only after an actual failed concentration roll. An interruption that a listener
        // skipped has already cleared _failedCheck.
        if (_failedCheck && owner is Creature c) ConcentrationCost(world, c);
        return End(world, owner, ActionStatus.Failed);
    }

    /// <summary>
    /// Consumes the ordinary creature resource committed for the same spell after a failed concentration check:
    /// a ready spell ability, a memorized slot, or a spontaneous slot of the last committed cast class.
    /// </summary>
    private void ConcentrationCost(World world, Creature c)
    {
        // Reads the class stored by the most recent Spend on this creature. A value of -1 charges
        // nothing.
        int cls = c.LastCommittedCastClass;
        if (cls < 0) return;
        if (cls == NoClass)
        {
            SpellAbility ability = c.SpellAbilities.FirstOrDefault(a => a.Spell == Spell && a.Ready);
            if (ability != null) ability.Ready = false;
            return;
        }
        int idx = c.Classes.FindIndex(x => x.Class == cls);
        int level = CreatureRules.SpellLevelForClass(world, cls, Spell);
        // Class spell levels outside 0–9, or a class the creature does not have, charge nothing.
        if (idx < 0 || level < 0 || level > 9) return;
        if (CreatureRules.MemorizesSpells(world, cls))
        {
            List<(int Spell, int Meta, bool Used)> slots = c.Classes[idx].Memorized[level];
            // Only the first memorized entry for this spell with metamagic 0 and the third flag
            // true is changed. Its third flag becomes false.
            for (int i = 0; i < slots.Count; i++) if (slots[i] == (Spell, 0, true)) { slots[i] = (Spell, 0, false); return; }
        }
        else if (c.Classes[idx].KnownSpells[level].Contains(Spell))
        {
            // Spontaneous casters lose one slot at that level, floored at zero, and only when the
            // spell is among their known spells.
            int left = CreatureRules.SlotsLeft(world, c, idx, level);
            if (left > 0) c.SpellSlotsLeft[(idx, level)] = left - 1;
        }
    }

    private int ConcentrationLevel(World world, Creature c)
    {
        int cls = c.LastCommittedCastClass;
        // The abilities marker (255) and the unset value (-1) fall back to the innate spell level.
        int derived = cls >= 0 && cls != NoClass ? CreatureRules.SpellLevelForClass(world, cls, Spell) : -1;
        return derived >= 0 ? derived : SpellTable.Innate(world, Spell);
    }

    public void TookDamage(int damage)
    {
        // Damage counts only during Conjure or while attacks of opportunity are being provoked.
        // Zero and negative amounts are ignored.
        if (damage > 0 && (_phase == Phase.Conjure || _startingConjure)) (_hits ??= new()).Add(damage);
    }

    /// <summary>Rolls a concentration check for each hit taken while conjuring.</summary>
    private bool Concentrating(World world, GameObject owner)
    {
        if (!CanAct(world, owner)) return false;
        if (_hits == null) return true;
        List<int> hits = _hits;
        // The queue is cleared before rolling, so each hit is checked only once.
        _hits = null;
        // Potions, fake casts, non-creatures and spells without concentration pass automatically.
        // They still need to be able to act, as checked above.
        if (_potion || owner is not Creature c || Fake || !SpellTable.UsesConcentration(world, Spell)) return true;
        int concentration = Math.Max(0, ConcentrationLevel(world, c));
        foreach (int damage in hits)
        {
            // One roll per hit. Example: base 10 + 7 damage + spell level 3 = DC 20, and the first
            // failed roll ends the checks.
            int dc = Math.Max(1, Ruleset.Int(world, "CONCENTRATION_BASE_DC", 10) + damage + concentration);
            if (!CreatureRules.SkillCheck(world, c, SkillConcentration, dc)) { _failedCheck = true; return false; }
        }
        return true;
    }

    /// <summary>Generic item casts cannot deafen.</summary>
    private bool DeafFailure(World world, Creature c)
    {
        // Item, feat, non-verbal and silent-metamagic casts cannot fail from deafness.
        if (IsItem || FeatId >= 0 || !SpellTable.Verbal(world, Spell) || _slot?.Meta == MetaMagicSilent) return false;
        if (!EffectQueries.Has(c, EffectConstants.Of(world)["EFFECT_TYPE_DEAF"])) return false;
        // Dice(100) yields 0–99, so values 0–19 give a 20% failure chance.
        return Dice(100) < 20;
    }

    /// <summary>Arcane spell failure for somatic spells plus active spell-failure effects.</summary>
    private bool FailureRoll(World world, Creature c)
    {
        int chance = 0;
        WelleDex.Aurora.Formats.TwoDA classes = world.Resources.TwoDA("classes");
        // A slotless cast, or a slot with the abilities marker, is never arcane.
        bool arcane = _slot is { Class: not NoClass } && classes.GetInt(_slot.Class, "Arcane", 0) != 0;
        if (arcane && classes.GetInt(_slot.Class, "ASF", 1) != 0 &&
            SpellTable.Somatic(world, Spell) && _slot.Meta != MetaMagicStill)
            chance += CreatureRules.ArcaneSpellFailure(world, c);
        EffectConstants effects = EffectConstants.Of(world);
        int school = SpellTable.School(world, Spell);
        // Arcane-type failure applies to arcane casts; otherwise school 0 applies to all spells, others to their school.
        foreach (Effect failure in EffectQueries.Active(c, effects["EFFECT_TYPE_SPELL_FAILURE"]))
        {
            // An effect whose Ints[2] marks arcane failure applies only to arcane casts. Otherwise
            // Ints[1] is the school, with 0 meaning every school, and Ints[0] is the percentage
            // added.
            bool applies = failure.Ints[2] == effects["SPELL_FAILURE_TYPE_ARCANE"] ? arcane
                : failure.Ints[1] == 0 || failure.Ints[1] == school;
            if (applies) chance += failure.Ints[0];
        }
        // Example: armour failure 15 + a 20% effect gives a 35% chance. The total is clamped to
        // 0–100 before Random.Shared.Next(100) is compared with it.
        chance = Math.Clamp(chance, 0, 100);
        return chance > 0 && Random.Shared.Next(100) < chance;
    }

    /// <summary>Whether a living hostile creature stands within concentration-check range.</summary>
    private static bool EnemyNear(World world, Creature c)
    {
        if (c.Area is null) return false;
        float range = Ruleset.Float(world, "CONCENTRATION_CHECK_RANGE", 4f);
        // Hostility in either direction counts, and the caster itself and dead creatures are
        // ignored.
        return c.Area.Objects.OfType<Creature>().Any(o => o != c && !o.IsDead && Vector3.Distance(o.Position, c.Position) <= range &&
            (world.Factions.IsEnemyOf(o, c) || world.Factions.IsEnemyOf(c, o)));
    }

    public static bool CanAct(World world, GameObject o)
    {
        // Destroyed objects, dead creatures and players whose area is still loading cannot act.
        // Objects that are not creatures skip the effect checks.
        if (o.IsDestroyed || (o is Creature creature && (creature.IsDead ||
            creature.Player is { IsAreaLoading: true }))) return false;
        if (o is not Creature) return true;
        EffectConstants e = EffectConstants.Of(world);
        foreach (Effect ef in o.Effects)
        {
            int t = ef.Type;
            // Stun, paralyze, sleep, petrify, daze, cutscene paralysis and knockdown prevent casting.
            if (t == e["EFFECT_TYPE_STUNNED"] || t == e["EFFECT_TYPE_PARALYZE"] || t == e["EFFECT_TYPE_SLEEP"] ||
                t == e["EFFECT_TYPE_PETRIFY"] || t == e["EFFECT_TYPE_DAZED"] || t == e["EFFECT_TYPE_CUTSCENE_PARALYZE"] || t == e.Knockdown) return false;
        }
        return true;
    }

    private static void Face(World world, GameObject o, Vector3 point)
    {
        // Zero-length direction vectors are skipped, which avoids an undefined facing when the
        // caster turns toward its own position.
        Vector2 v = new(point.X - o.Position.X, point.Y - o.Position.Y);
        if (v.LengthSquared() < 0.0001f) return;
        // Facing is in radians, measured from the +X axis in the horizontal plane.
        o.Facing = MathF.Atan2(v.Y, v.X);
        world.MarkChanged(o);
    }

    private static bool Feedback(World world, GameObject owner, string text)
    {
        if (owner is Creature { IsPC: true } c) world.Output?.SendMessage(c, text);
        return false;
    }

    private static int ClassIndex(Creature c, int classType)
    {
        // Returns the index in the creature's class list, or 255 when the class is unset, is 255,
        // or is missing.
        if (c == null || classType < 0 || classType == NoClass) return NoClass;
        int idx = c.Classes.FindIndex(x => x.Class == classType);
        return idx < 0 ? NoClass : idx;
    }

    /// <summary>
    /// Ability slots report 254. Class slots report their stored index, or look it up from the
    /// class.
    /// </summary>
    private int SlotClass(GameObject owner) => _slot is null ? NoClass
        : _slot.Kind == SlotKind.Ability ? AbilityClass
        : _slot.ClassIndex >= 0 ? _slot.ClassIndex : ClassIndex(owner as Creature, _slot.Class);
    /// <summary>
    /// Unlike AimPoint, a carried item gives its own position here, not its holder's.
    /// </summary>
    private Vector3 TargetPoint(World world) => world.Get(Target)?.Position ?? TargetLocation.Position;

    /// <summary>Raises the input cast event; returns false when a listener skips the cast.</summary>
    public bool Queued(World world, GameObject owner)
    {
        // Returns true when there is no event or listener.
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_INPUT_CAST_SPELL", owner);
        if (ev == null) return true;
        int multi = NoClass;
        if (!Cheat && !Fake && !IsItem && owner is Creature c)
        {
            SpellSlot running = SpellSlots.Find(world, c, Spell, MetaMagic, Class, DomainLevel, Spontaneous, FromPlayer);
            // A spellbook cast with no matching slot returns true without firing the begun event.
            if (running is null && FeatId < 0 && !FormAbility) return true;
            multi = running is null ? ClassIndex(c, Class)
                : running.Kind == SlotKind.Ability ? AbilityClass : running.ClassIndex >= 0 ? running.ClassIndex : ClassIndex(c, running.Class);
        }
        bool missingTarget = world.Get(Target) is null;
        // When the target is missing, the event reports no object and sends the location's
        // position as POS_.
        ev.AddObject("TARGET", missingTarget ? 0x7F000000u : Target)
          .Add("SPELL_ID", Spell).Add("MULTICLASS", multi)
          .Add("DOMAIN_LEVEL", DomainLevel).Add("META_TYPE", MetaMagic == NoClass ? 0 : MetaMagic)
          .Add("INSTANT", Instant).Add("PROJECTILE_PATH", ProjectilePathType).Add("SPONTANEOUS", Spontaneous)
          .Add("FAKE", Fake).Add("FEAT", FeatId)
          .Add("CASTER_LEVEL", CasterLevel >= 0 ? CasterLevel : NoClass)
          .Add("IS_AREA_TARGET", missingTarget)
          .Position("POS_", missingTarget ? TargetLocation.Position : world.Get(Target)!.Position);
        // After runs even when a listener skipped the input.
        bool skipped = ev.Before();
        ev.After();
        return !skipped;
    }

    /// <summary>Broadcasts the cast to listeners, except for instant and item casts.</summary>
    private void BroadcastEvent(World world, GameObject owner)
    {
        if (Instant || IsItem) return;
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_BROADCAST_CAST_SPELL", owner);
        if (ev == null) return;
        bool areaTarget = world.Get(Target) == null;
        // No feat is reported as 0xffff. An area-target cast reports the caster's area as its
        // target object.
        ev.Add("SPELL_ID", Spell).Add("MULTI_CLASS", SlotClass(owner)).Add("FEAT", FeatId >= 0 ? FeatId : 0xffff)
            .AddObject("TARGET_OBJECT_ID", areaTarget ? owner.Area?.Id ?? 0x7F000000u : Target)
            .Position("TARGET_POSITION_", TargetPoint(world)).Add("SPELL_DOMAIN", _slot?.Domain == true ? _slot.SlotLevel : 0)
            .Add("SPELL_SPONTANEOUS", _slot?.Spontaneous == true).Add("SPELL_METAMAGIC", _slot?.Meta ?? 0)
            .Add("PROJECTILE_PATH_TYPE", ProjectilePathType);
        ev.Before(); ev.After();
    }

    /// <summary>
    /// With no event system the slot is spent directly and counted as spent.
    /// </summary>
    private bool DecrementEvent(World world, Creature c)
    {
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_DECREMENT_SPELL_COUNT", c);
        if (ev == null) { SpellSlots.Spend(world, c, _slot); return true; }
        bool skipped = ev.Add("SPELL_ID", Spell).Add("CLASS", SlotClass(c))
            .Add("DOMAIN", _slot.Domain ? _slot.SlotLevel : 0).Add("METAMAGIC", _slot.Meta)
            .Add("CASTERLEVEL", _slot.Kind == SlotKind.Ability ? _slot.Ability?.CasterLevel ?? NoClass : NoClass).Before();
        if (!skipped) SpellSlots.Spend(world, c, _slot);
        ev.After();
        return !skipped;
    }

    private bool CastEvent(World world, GameObject owner)
    {
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_CAST_SPELL", owner, "NWNX_ON_CAST_SPELL", Spell);
        if (ev == null) return true;
        // SPELL_COUNTERED and COUNTERING_SPELL are always false here, because countered casts end
        // in StartConjure and never reach the release.
        bool skipped = ev.Add("SPELL_ID", Spell).Position("TARGET_POSITION_", TargetPoint(world))
            // A removed target is reported as an invalid object.
            .AddObject("TARGET_OBJECT_ID", world.Get(Target) == null ? 0x7F000000u : Target).AddObject("ITEM_OBJECT_ID", ItemId)
            .Add("MULTI_CLASS", SlotClass(owner))
            .Add("SPELL_COUNTERED", false).Add("COUNTERING_SPELL", false).Add("PROJECTILE_PATH_TYPE", ProjectilePathType).Add("IS_INSTANT_SPELL", Instant).Before();
        ev.After();
        return !skipped;
    }

    private bool InterruptedEvent(World world, GameObject owner)
    {
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_SPELL_INTERRUPTED", owner);
        if (ev == null) return true;
        bool skipped = ev.Add("SPELL_ID", Spell).Add("SPELL_CLASS", SlotClass(owner))
            .Add("SPELL_DOMAIN", _slot?.Domain == true ? _slot.SlotLevel : 0).Add("SPELL_METAMAGIC", _slot?.Meta ?? 0)
            .Add("SPELL_FEAT", FeatId).Add("SPELL_SPONTANEOUS", _slot?.Spontaneous == true).Before();
        ev.After();
        // A skipped interruption also clears the failed-check flag, so Interrupt charges no
        // concentration cost for this step.
        if (skipped) _failedCheck = false;
        return !skipped;
    }

    private void SafeProjectile(World world, GameObject owner)
    {
        // Applies only to casts with a real flight, and only when something listens for the
        // safe-projectile event.
        if (_flight <= 0.001f || !Plugins_Listening(world)) return;
        // Non-default projectile paths report type 7, the default path type 6; both event filters must allow it.
        int type = ProjectilePathType != 0 ? 7 : 6;
        if (!EventsPlugin.Allows(world, "NWNX_ON_BROADCAST_SAFE_PROJECTILE_TYPE", type) ||
            !EventsPlugin.Allows(world, "NWNX_ON_BROADCAST_SAFE_PROJECTILE_SPELL", Spell)) return;
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_BROADCAST_SAFE_PROJECTILE", owner);
        if (ev == null) return;
        ev.AddObject("TARGET_OBJECT_ID", world.Get(Target) == null ? 0x7F000000u : Target).Position("TARGET_POSITION_", TargetPoint(world))
            .Add("DELTA", (int)MathF.Round(_flight * 1000f)).Add("PROJECTILE_TYPE", type).Add("SPELL_ID", Spell)
            .Add("ATTACK_RESULT", 0).Add("PROJECTILE_PATH_TYPE", ProjectilePathType);
        ev.Before(); ev.After();
    }

    private static bool Plugins_Listening(World world) => EventsPlugin.Listening(world, "NWNX_ON_BROADCAST_SAFE_PROJECTILE");
    /// <summary>
    /// Concentration and any unlisted reason map to 0.
    /// </summary>
    private static int FailReason(string reason) => reason switch { "countered" => 1, "failure" or "deaf" => 3,
        "lost-target" => 4, "silenced" => 5, "defensive-casting" => 6, "entangled" => 7, "polymorphed" => 8, "interrupted" => 9, _ => 0 };

    private void FailedEvent(World world, GameObject owner, int reason)
    {
        // Nothing is sent after a release, or after a previous failure event.
        if (_failedEvent || _released) return;
        _failedEvent = true;
        NwnxEvent ev = NwnxEvent.Begin(world, "NWNX_ON_SPELL_FAILED", owner, "NWNX_ON_SPELL_FAILED", Spell);
        if (ev == null) return;
        bool missingTarget = world.Get(Target) == null;
        // A slotless cast reports the class it would have used if queued, found through
        // QueuedClass.
        ev.Add("SPELL_ID", Spell).Add("MULTI_CLASS", SlotClass(owner) != NoClass || _slot != null ? SlotClass(owner)
            : QueuedClass(world, owner)).Add("DOMAIN", _slot?.Domain == true ? _slot.SlotLevel : DomainLevel)
            .Add("METAMAGIC", _slot?.Meta ?? 0).Add("FEAT", FeatId).Add("SPELL_SPONTANEOUS", Spontaneous)
            .Add("DEFENSIVELY_CAST", owner is Creature c && c.ActionModes.Contains(ActionModeDefensiveCast))
            .AddObject("TARGET_OBJECT_ID", missingTarget ? 0x7F000000u : Target)
            .Position("TARGET_POSITION_", TargetPoint(world)).Add("IS_INSTANT_SPELL", Instant)
            .Add("PROJECTILE_PATH_TYPE", ProjectilePathType).Add("CASTERLEVEL", CasterLevel >= 0 ? CasterLevel : NoClass)
            .Add("IS_FAKE", Fake).Add("REASON", reason);
        ev.Before();
        ev.After();
    }

    private int QueuedClass(World world, GameObject owner)
    {
        // Cheat, fake, item and non-creature casts report 255.
        if (Cheat || Fake || IsItem || owner is not Creature c) return NoClass;
        SpellSlot candidate = SpellSlots.Find(world, c, Spell, MetaMagic, Class, DomainLevel, Spontaneous, FromPlayer);
        return candidate is null ? NoClass
            : candidate.Kind == SlotKind.Ability ? AbilityClass
            : candidate.ClassIndex >= 0 ? candidate.ClassIndex : ClassIndex(c, candidate.Class);
    }

    /// <summary>
    /// Replaceable hook used by RestartItemRound. The default returns a value in [0, 1).
    /// </summary>
    public static Func<float> UpdateLateness = () => Random.Shared.NextSingle();
    /// <summary>
    /// Replaceable die used by DeafFailure. The default returns 0 to n−1.
    /// </summary>
    public static Func<int, int> Dice = n => Random.Shared.Next(n);

    /// <summary>
    /// Declaration order matters: Step checks `_phase &gt;= Phase.Conjure` to decide when the round
    /// timers run.
    /// </summary>
    private enum Phase
    {
        Start,
        Approach,
        Conjure,
        Cast,
        Recover,
    }
}
