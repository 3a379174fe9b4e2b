/*
 * Runs creature combat on the world clock: each Step walks every tracked CombatState, closes in on
 * the target, opens and closes timed attack rounds and fires each planned attack at a fixed offset
 * into the round. Every attack, planned or not (opportunities, ripostes, cleaves, whirlwinds),
 * goes through Resolve. Resolve rolls against Rules, applies Epic Dodge, concealment, deflection,
 * parry and critical confirmation, and lets the attack event rewrite the result. It then calls
 * Impact at once or after a flight delay. Impact deals damage and starts follow-up attacks, and
 * Report sends the outcome to clients and log lines to players. All per-creature state lives in
 * _states, keyed by object id and created on first use by State.
 */
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;
using WelleDex.Game.Society;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Combat;

/// <summary>
/// Resolves attacks: attack rounds, to hit rolls against armour class, critical confirmation,
/// special attacks and attacks of opportunity.
/// </summary>
public sealed class CombatSystem : IWorldSystem
{
    /// <summary>Per-creature combat state.</summary>
    public sealed class CombatState
    {
        /// <summary>
        /// The object being attacked, or InvalidId. Step clears it once the target is gone, dead or
        /// in another area, and TargetOf and IsInCombat treat an id that no longer resolves as no
        /// target.
        /// </summary>
        public uint Target = GameObject.InvalidId;
        /// <summary>The target the latest strike was swung at; the animation turns to face that.</summary>
        public uint SwingTarget = GameObject.InvalidId;
        /// <summary>The extra half second a player's melee round gets when no counter-attack can land.</summary>
        public float PlayerMeleeExtra;
        /// <summary>The clock an in-round spell cast holds the creature to.</summary>
        public double SpellRoundEnd;
        /// <summary>Set while Defensive Casting waits for the next round to start.</summary>
        public bool PendingDefensiveCast;
        /// <summary>
        /// World time the current attack round began; -1 means no round is running. Step,
        /// RoundRunning, NextCastTime and TryUseCombatFeat all test it against zero.
        /// </summary>
        public double RoundStart = -1;
        /// <summary>
        /// Replaced by MutualRoundLength each time a round starts; six seconds is only the value
        /// before the first round.
        /// </summary>
        public float RoundLength = 6;
        /// <summary>When a spell round's end event falls due; -1 when none.</summary>
        public double SpellEorDue = -1;
        /// <summary>When the current round without a target of its own began; -1 when none.</summary>
        public double DefenceStart = -1;
        /// <summary>
        /// Index into Plan of the next attack to swing. Setting it to Plan.Count, as OutOfAmmo and
        /// Whirlwind do, ends the round's swings without ending the round.
        /// </summary>
        public int NextAttack;
        /// <summary>
        /// Extra Opportunities swung this round. It is added to the planned attack numbers so the
        /// attack event numbers them after the main-hand attacks; StartRoundNow resets it.
        /// </summary>
        public int OpportunitySwings;
        /// <summary>
        /// Built by Rules.PlanRound in StartRoundNow; an Opportunity held over from
        /// OpportunityNextRound is inserted at index 0.
        /// </summary>
        public List<PlannedAttack> Plan = [];
        /// <summary>
        /// Written by Resolve and CoupDeGrace on every attack, hit or miss, together with the
        /// weapon, attack type and combat mode below.
        /// </summary>
        public AttackOutcome LastAttack;
        public uint LastAttacker = GameObject.InvalidId;
        public uint LastWeapon = GameObject.InvalidId;
        public int LastAttackType;
        public int LastAttackMode;
        /// <summary>
        /// Starts far in the past so that a fresh state already counts as outside the hostility
        /// window Step checks before leaving combat.
        /// </summary>
        public double LastHostile = -100;
        /// <summary>
        /// When set, a lost target clears the round outright instead of letting it run out and
        /// ticking defender rounds.
        /// </summary>
        public bool Pursuing;
        /// <summary>
        /// Combat stays on until this time even without a target; RecordScriptHostility only ever
        /// moves it later.
        /// </summary>
        public double ScriptHostilityUntil;
        /// <summary>
        /// A feat armed by TryUseCombatFeat, -1 when none. The next main-hand planned attack takes
        /// it and resets it; Stop also clears it.
        /// </summary>
        public int PendingFeat = -1;
        public int PendingSubFeat;
        /// <summary>
        /// The per-round counters from here to CircleKicks are zeroed together by Counters once six
        /// seconds have passed since CounterStart.
        /// </summary>
        public int AttacksOfOpportunity;
        public int Parries;
        public int Deflections;
        public int Cleaves;
        public int CircleKicks;
        /// <summary>
        /// Starts far in the past so the first Counters call always opens a fresh window.
        /// </summary>
        public double CounterStart = -100;
        /// <summary>
        /// Epic Dodge turns aside one hit per counter window; Counters clears it with the other
        /// counters.
        /// </summary>
        public bool EpicDodgeUsed;
        /// <summary>
        /// The creatures this one threatened at the previous StepThreats pass; one missing from the
        /// new pass may have walked away and provoked.
        /// </summary>
        public HashSet<uint> Threatened = [];
        /// <summary>The provoker an opportunity fell to while the creature had no target; the
        /// next round opens with an attack on it.</summary>
        public uint OpportunityNextRound = GameObject.InvalidId;
        /// <summary>Additional Opportunities provoked while the creature is fighting, with the
        /// time each may swing.</summary>
        public readonly List<(double At, uint Provoker)> ExtraOpportunities = [];
        /// <summary>When the latest strike this creature threw began.</summary>
        public double LastSwingAt = -100;
        /// <summary>Body-angle the creature fought from when it moved off its spot; the change
        /// only stands while it is away from that spot.</summary>
        public float? StandFacing;
        /// <summary>
        /// StandPos is where the creature last stood after its own step, and StandOrigin is where
        /// it stood when StandFacing was taken. OpportunityFaces measures facing from StandOrigin.
        /// </summary>
        public Vector3 StandPos;
        public Vector3 StandOrigin;
        /// <summary>
        /// The move that closes in on the target, created once and reused across ticks; null when
        /// not approaching. Step and Stop cancel it when the target is lost or reached.
        /// </summary>
        public MoveAction Approach;
        /// <summary>
        /// World times of the steps PlanSteps scheduled for this round; StepAround pops them from
        /// the front as they fall due.
        /// </summary>
        public readonly List<double> StepTimes = [];
        public int StepsTaken;
        /// <summary>
        /// True once PlanSteps has run for the current round, so steps are planned only once;
        /// StartRoundNow clears it.
        /// </summary>
        public bool StepsPlanned;
        /// <summary>
        /// Direction around the target for side steps, +1 or -1. SideStep flips it through a ref
        /// when a spot is blocked, so the reversal carries into later steps.
        /// </summary>
        public int StepSign = 1;
        /// <summary>
        /// Whether this round's steps back away from the target instead of circling it.
        /// </summary>
        public bool BackStep;
    }

    /// <summary>
    /// Seconds in the counter window, in a defender round and in one round of an on-hit effect
    /// duration.
    /// </summary>
    public const float RoundSeconds = 6;
    /// <summary>
    /// Default reach for ranged weapons, and the distance RangedImpactDelay stops growing at.
    /// </summary>
    private const float RangedReach = 40f;
    public const double HostilitySeconds = 8;
    private const int FeatImprovedInitiative = 377, FeatBlooded = 379, FeatThug = 402,
        FeatEpicSuperiorInitiative = 753;
    /// <summary>The seconds the attack animation leads the strike; a hasted creature swings
    /// that much sooner.</summary>
    public const float HasteSwingLead = 0.2f;
    /// <summary>
    /// How long after the last hostile act a creature without a target stays in combat, and the
    /// window RecordScriptHostility opens.
    /// </summary>
    private const double ScriptHostilitySeconds = 8;
    /// <summary>
    /// Only sent back out as the FEAT_ID of the disarm event.
    /// </summary>
    private const int FeatDisarm = 9, FeatImprovedDisarm = 16;
    /// <summary>The seconds after its last swing before a fighting creature takes an extra
    /// Attack of Opportunity.</summary>
    public const float OpportunitySwingWait = 1.25f;
    /// <summary>
    /// Extra distance past melee distance at which a creature still threatens a shooter;
    /// MaxAttackRange also adds it for melee.
    /// </summary>
    public const float ShotThreatReach = 1.5f;
    /// <summary>
    /// Seconds between a planned melee swing and its damage landing. Opportunities made at once
    /// pass zero instead.
    /// </summary>
    public const float ImpactDelay = 0.55f;
    private const string CoupDeGraceText = "Coup De Grace!";
    private const string CoupDeGraceLabel = "Coup De Grace";
    private const string AutomaticHit = "automatic hit";
    /// <summary>
    /// The associate command sent by TellAttacked to each associate of a creature that is attacked.
    /// </summary>
    private const int AssociateCommandMasterUnderAttack = -11;
    private const string CannotDamage = "You cannot damage your target with your currently equipped weapon!";
    private const string ImmuneCriticals = "Immune to Critical Hits.";
    private const string ImmuneSneak = "Immune to Sneak Attacks.";
    /// <summary>
    /// When set, Impact makes no automatic cleave after a kill; CleaveAttack and QueueCleave still
    /// work when called.
    /// </summary>
    public bool ScriptedCleave;
    /// <summary>
    /// Scales the preferred attack distance of creatures of size 2 or less, and caps the length of
    /// one back step.
    /// </summary>
    public const float CombatStep = 0.8f;
    /// <summary>
    /// The distance a shooter backs away to when its target is not itself holding a ranged weapon.
    /// </summary>
    public const float RangedBackStepRange = 3.8f;

    private const int FeatCalledShot = 5, FeatCleave = 6, FeatDeflectArrows = 8, FeatImprovedKnockdown = 17,
        FeatImprovedUnarmedStrike = 21, FeatKnockdown = 23, FeatSap = 31, FeatStunningFist = 39,
        FeatDefensiveRoll = 223, FeatQuiveringPalm = 296, FeatSmiteEvil = 301, FeatGreatCleave = 391,
        FeatNoMovementOpportunity = 392, FeatBlindFight = 408, FeatCircleKick = 409, FeatSmiteGood = 472,
        FeatEpicImprovedStunningFistFirst = 844, FeatEpicImprovedStunningFistLast = 853, FeatEpicDodge = 856;
    private const int ModeStealth = 1, ModeParry = 2, ModePowerAttack = 3, ModeImprovedPowerAttack = 4,
        ModeFlurry = 6, ModeRapidShot = 7, ModeExpertise = 8, ModeImprovedExpertise = 9,
        ModeDefensiveCast = 10, ModeDirtyFighting = 11;
    /// <summary>
    /// Equipment slots as bit values; EquipSlot.Index turns them into slot indices where an index
    /// is needed.
    /// </summary>
    private const int SlotChest = 2, SlotRightHand = 16, SlotLeftHand = 32;
    private const int AbilityStrength = 0, AbilityDexterity = 1, AbilityWisdom = 4;
    private const int SaveFortitude = 1, SaveReflex = 2;
    private const int SkillDiscipline = 3, SkillParry = 10;
    private const int ClassMonk = 5;
    /// <summary>
    /// The single bit under which the attack event reports all physical damage; any type with one
    /// of the low three bits set is folded into it.
    /// </summary>
    private const int DamageBaseWeapon = 4096;
    private const int PropertyOnHit = 48, PropertyOnHitCastSpell = 82;
    private const int OnHitSlayRace = 21, OnHitSlayAlignmentGroup = 22, OnHitSlayAlignment = 23;
    private const int SpecialCalledShotLeg = 1, SpecialCalledShotArm = 2, SpecialSap = 3, SpecialDisarm = 4,
        SpecialImprovedDisarm = 5, SpecialKnockdown = 6, SpecialImprovedKnockdown = 7, SpecialStunningFist = 8;

    /// <summary>Action modes dropped from a non-player creature when its attack round ends.</summary>
    private static readonly int[] AttackRoundModes = [3, 4, 8, 9, 2, 10];

    /// <summary>The attack's number in the round and whether it counts as an extra attack:
    /// main-hand attacks and Opportunities first, then extra attacks, then off-hand ones.</summary>
    private static (int Number, bool Extra) AttackNumber(List<PlannedAttack> plan, PlannedAttack planned, int opportunities)
    {
        // The 1-based position of the planned attack among the plan entries that pass the filter;
        // 0 when it is not among them.
        int number(Func<PlannedAttack, bool> group) => plan.Where(group).ToList().IndexOf(planned) + 1;
        // Counts ordinary main-hand attacks only, leaving out an Opportunity held over into the
        // plan. A melee number beyond this count is marked extra.
        int mainHands = plan.Count(p => !p.Extra && !p.OffHand && p.OpportunityTarget == GameObject.InvalidId);
        // With plan [main, main, extra, off] and no Opportunities: mainHands 2, melee 2, extra 1,
        // so the off-hand attack is 4 and not extra, the extra attack is 3 and extra, and the
        // second main-hand attack is 2.
        int melee = plan.Count(p => !p.Extra && !p.OffHand) + opportunities,
            extra = plan.Count(p => p.Extra && !p.OffHand);
        if (planned.OffHand) return (melee + extra + number(p => p.OffHand), false);
        if (planned.Extra) return (melee + number(p => p.Extra && !p.OffHand), true);
        int meleeNumber = number(p => !p.Extra && !p.OffHand) + opportunities;
        return (meleeNumber, meleeNumber > mainHands);
    }

    private static int WeaponAttackType(AttackContext a)
    {
        // With no weapon, a normal attack reports 7 and an extra attack 8.
        if (a.Weapon == null) return a.ExtraAttack ? 8 : 7;
        // A creature weapon reports by the equipment key it is held under; an unmatched key falls
        // back to 3.
        if (a.CreatureWeapon) return a.Attacker.Equipment.FirstOrDefault(kv => kv.Value == a.Weapon).Key switch
        {
            16384 => 3, 32768 => 4, 65536 => 5, _ => 3
        };
        if (a.OffHand) return 2;
        return a.ExtraAttack ? 6 : 1;
    }

    /// <summary>
    /// Follow-up kinds report fixed codes; a normal attack reports its special feat, or 0 when none
    /// is armed.
    /// </summary>
    private static int SpecialAttackType(AttackContext a) => a.Kind switch
    {
        AttackKind.Opportunity => 65002, AttackKind.Riposte => 65003, AttackKind.Cleave => 6,
        AttackKind.GreatCleave => 391, AttackKind.CircleKick => 409, AttackKind.Whirlwind => 867,
        _ => a.SpecialFeat >= 0 ? a.SpecialFeat : 0
    };

    /// <summary>
    /// Maps the outcome to the event's result codes: hit 1, critical 3, devastating critical 10,
    /// parried or deflected 2, concealed 8, any other miss 4. AttackEvent reads 3 and 10 back as
    /// criticals.
    /// </summary>
    private int AttackResult(AttackOutcome o, bool hit)
    {
        if (hit) return o.Critical ? o.Devastating ? 10 : 3 : 1;
        if (o.Parried || o.Deflected) return 2;
        if (o.Concealed) return 8;
        return 4;
    }

    /// <summary>The NWNX attack event, whose handlers may change the attack's result, damage
    /// and sneak attack.</summary>
    private void AttackEvent(AttackOutcome o, ref bool hit)
    {
        var a = o.Context;
        var attacker = a.Attacker;
        // With no handler for this attacker nothing is built, and the outcome stays as Resolve
        // left it.
        if (!DamagePlugin.HasAttackEvent(_world, attacker.Id)) return;
        var target = a.Target;
        var data = new NwnxAttackEventData
        {
            Target = target.Id, AttackNumber = a.AttackNumber, WeaponAttackType = WeaponAttackType(a),
            AttackType = SpecialAttackType(a), ToHitRoll = o.Roll, ToHitModifier = o.AttackBonus,
            Ranged = a.Ranged, AttackResult = AttackResult(o, hit),
        };
        // Bit 1 marks sneak attack dice and bit 2 death attack dice; both may be set.
        if (Creature is { } creature && creature.SneakAttackApplies(a, out int sa, out int da))
            data.SneakAttack = (sa > 0 ? 1 : 0) | (da > 0 ? 2 : 0);
        if (hit && o.Damage is { } d)
        {
            // The damage is run through the target's defences without applying it, so handlers see
            // what the target would take rather than the raw roll.
            var defended = HitPoints.Defend(_world, target, attacker.Id, d.ByType, d.Power, false, a.Ranged,
                d.Unresisted, null, false);
            var byBit = new Dictionary<int, int>();
            int dealt = 0;
            foreach (var (type, amount) in d.ByType)
            {
                if (amount <= 0) continue;
                // Slashing 5 and piercing 3 after defences both land on DamageBaseWeapon as 8;
                // fire keeps its own bit.
                int bit = (type & 7) != 0 ? DamageBaseWeapon : type;
                int n = defended.GetValueOrDefault(type);
                byBit[bit] = byBit.GetValueOrDefault(bit) + n;
                dealt += n;
            }
            data.Damage = NwnxDamageData.From(byBit);
            // A player falls at -10 and anything else at 0: a player on 4 hit points dealt 14 is a
            // killing blow, dealt 13 is not. Plot and immortal targets never are.
            data.KillingBlow = dealt > 0 && !target.Plot && target is not Creature { IsImmortal: true }
                && HitPoints.Current(target) - dealt <= (target is Creature { IsPC: true } ? -10 : 0);
        }
        // Snapshots the damage, result and sneak bits before the handlers run, so changes they
        // make can be detected afterwards.
        var dmg = data.Damage.Copy();
        int result = data.AttackResult, sneak = data.SneakAttack;
        DamagePlugin.RunAttackEvent(_world, attacker.Id, data);
        bool landed = NwnxAttackEventData.IsHit(data.AttackResult);
        // A handler turned a hit into a miss: the critical, its feedback and the damage all go.
        if (hit && !landed)
        {
            hit = o.Hit = false;
            o.Critical = o.Devastating = false;
            o.Damage = null;
            o.Feedback.Remove("Critical Hit");
        }
        else if (landed && (!(hit && data.Damage.SameAs(dmg)) || data.AttackResult != result))
        {
            hit = o.Hit = true;
            bool crit = data.AttackResult is 3 or 10;
            if (crit && !o.Critical) o.Feedback.Add("Critical Hit");
            else if (!crit && o.Critical) o.Feedback.Remove("Critical Hit");
            o.Critical = crit;
            o.Devastating = data.AttackResult == 10;
            // New damage is rebuilt from the handler's numbers, marked Defended because they were
            // reported after defences. Met keeps the undefended roll so Impact can still fill the
            // log breakdown from it.
            if (!data.Damage.SameAs(dmg) || o.Damage == null)
            {
                var damage = new DamageRoll { Defended = true, Power = o.Damage?.Power ?? 0,
                    Met = o.Damage is { Defended: false } undefended ? undefended : o.Damage?.Met };
                foreach (var (bit, amount) in data.Damage.ToDictionary()) damage.ByType[bit] = amount;
                o.Damage = damage;
            }
        }
        // A changed sneak result replaces the label at the front of the feedback: Death Attack
        // when bit 2 is set, otherwise Sneak Attack.
        if (data.SneakAttack != sneak)
        {
            o.Feedback.Remove("Sneak Attack");
            o.Feedback.Remove("Death Attack");
            if (data.SneakAttack != 0) o.Feedback.Insert(0, (data.SneakAttack & 2) != 0 ? "Death Attack" : "Sneak Attack");
            o.SneakSituation = data.SneakAttack != 0;
        }
    }

    /// <summary>Called once a strike's hit has landed on the clock — the target and this outcome.</summary>
    public event Action<AttackOutcome> AttackResolved;
    /// <summary>
    /// Per base item overrides; RangedDistance gives the reach in Item1 and the preferred distance
    /// in Item3.
    /// </summary>
    public readonly WeaponRuleOverrides WeaponOverrides = new();
    /// <summary>
    /// Filled by State as objects are touched and emptied by Step once an object is gone or
    /// destroyed.
    /// </summary>
    private readonly Dictionary<uint, CombatState> _states = [];
    private readonly World _world;
    /// <summary>
    /// -2 means the Combat Reflexes feat has not been looked up yet; -1 means the ruleset has no
    /// such feat.
    /// </summary>
    private int _combatReflexes = -2;
    private CreatureOverrideSystem _overrideSystem;
    /// <summary>
    /// All combat rolls go through Dice. Voice choices use VoiceDice, so they do not take numbers
    /// from the Dice sequence.
    /// </summary>
    public IDice Dice = new RandomDice();
    /// <summary>
    /// Replaceable; features that need CreatureCombatRules reach it through the Creature property
    /// and are skipped when Rules is some other implementation.
    /// </summary>
    public ICombatRules Rules;
    public IDice VoiceDice = new RandomDice(new Random());

    public CombatSystem(World world)
    {
        _world = world;
        Rules = new CreatureCombatRules(world);
    }

    public int Order => 10;

    /// <summary>
    /// Creates the state on first use, so even a read through State adds an entry; Step drops it
    /// once the object is gone.
    /// </summary>
    public CombatState State(GameObject o)
    {
        if (!_states.TryGetValue(o.Id, out var s)) _states[o.Id] = s = new CombatState();
        return s;
    }

    /// <summary>
    /// Unlike State, never creates an entry; returns null for an object that has not fought.
    /// </summary>
    public CombatState TryState(GameObject o) => _states.GetValueOrDefault(o.Id);

    /// <summary>
    /// Only a target that still resolves in the world counts; a stale id reads as InvalidId.
    /// </summary>
    public uint TargetOf(GameObject o)
        => _states.TryGetValue(o.Id, out var s) && _world.Get(s.Target) != null ? s.Target : GameObject.InvalidId;

    /// <summary>
    /// True when the creature has a live target; this is separate from the InCombat flag, which can
    /// stay on without a target.
    /// </summary>
    public bool IsInCombat(Creature c)
        => _states.TryGetValue(c.Id, out var s) && _world.Get(s.Target) != null;

    /// <summary>A strike spends an arrow or bolt; thrown weapons are their own ammunition.</summary>
    private bool ConsumeAmmo(AttackContext a)
    {
        // Without creature rules or a weapon nothing is spent and the shot goes ahead.
        var rules = Creature;
        if (rules == null || a.Weapon == null) return true;
        var attacker = a.Attacker;
        // A thrown weapon spends the right-hand item itself.
        if (a.Thrown)
        {
            UseOne(attacker, a.Weapon, EquipSlot.Index(SlotRightHand));
            return true;
        }
        if (rules.HasUnlimitedAmmo(a.Weapon)) return true;
        // The ammunition found for the first shot is kept on the context for later use.
        var ammo = a.Ammo ?? rules.AmmoFor(attacker, a.Weapon);
        if (ammo == null) return false;
        a.Ammo = ammo;
        // A slot of 0 means the ammunition has no equipment slot, so UseOne gets -1 and no reload
        // follows.
        int slot = CreatureCombatRules.AmmoSlot(rules.Stats(a.Weapon).AmmoType);
        UseOne(attacker, ammo, slot == 0 ? -1 : EquipSlot.Index(slot));
        return true;
    }

    /// <summary>
    /// Uses up one of a stack, behind the item decrement event, which can cancel it. When the last
    /// of the ammunition in a slot is used up, the reload event may name the item to equip next;
    /// otherwise the best match of the same base item in the inventory is equipped.
    /// </summary>
    private void UseOne(Creature c, Item item, int slotIndex)
    {
        // A handler that returns true from Before cancels the decrement; After still runs and the
        // stack is left as it was.
        var decrement = NwnxEvent.Begin(_world, "NWNX_ON_ITEM_DECREMENT_STACKSIZE", item);
        if (decrement?.Before() == true)
        {
            decrement.After();
            return;
        }
        // With more than one in the stack, one is taken off and the item stays where it is.
        if (item.StackSize > 1)
        {
            item.StackSize--;
            _world.MarkChanged(item);
            _world.Inventory.Changed(item);
            decrement?.After();
            return;
        }
        // The last one is detached and destroyed. A reload is only attempted when the item came
        // from an equipment slot.
        var inventory = _world.Inventory;
        inventory.Detach(item);
        _world.Destroy(item);
        decrement?.After();
        if (slotIndex < 0) return;
        // A handler's answer must still name an item the creature carries; otherwise one of the
        // same kind reloads, the same resref and tag first
        var reload = NwnxEvent.Begin(_world, "NWNX_ON_ITEM_AMMO_RELOAD", c)?
            .Add("BASE_ITEM_ID", item.BaseItem).Add("BASE_ITEM_NTH", 1);
        reload?.Before();
        Item next = null;
        // The handler's result is read as a hexadecimal object id and accepted only for an item
        // still in existence that this creature owns.
        if (reload != null && reload.HasResult
            && uint.TryParse(reload.Result, System.Globalization.NumberStyles.HexNumber, null, out uint answered))
        {
            var candidate = _world.Get<Item>(answered);
            if (candidate is { IsDestroyed: false } && inventory.Owner(candidate) == c) next = candidate;
        }
        // Otherwise the inventory is searched for the same base item; sorting on a bool puts items
        // matching both resref and tag first, ties keeping inventory order.
        next ??= c.Inventory
            .Where(i => !i.IsDestroyed && i.BaseItem == item.BaseItem)
            .OrderByDescending(i => i.ResRef.Equals(item.ResRef, StringComparison.OrdinalIgnoreCase)
                && i.Tag == item.Tag)
            .FirstOrDefault();
        // The chosen item, or null when none was found, is reported to the handlers before it is
        // equipped.
        reload?.Add("ACTION_RESULT", next).After();
        if (next != null) inventory.Equip(c, next, slotIndex);
    }

    /// <summary>An arrow or bolt ran out: the creature is told so and stops attacking for the
    /// rest of the round.</summary>
    private void OutOfAmmo(Creature c)
    {
        // Clearing the target ends the attack, and moving NextAttack to the end skips the rest of
        // the planned swings.
        if (c.IsPC) _world.Output?.SendMessage(c, "You have run out of ammunition.");
        _world.Output?.Notify("combat-feedback", c, new { Creature = c.Id, Kind = "out-of-ammo" });
        var s = State(c);
        s.Target = GameObject.InvalidId;
        s.NextAttack = s.Plan.Count;
    }

    /// <summary>The attack type a normal swing reports: flurry of blows, rapid shot or none.</summary>
    private int ModeAttackType(Creature c)
    {
        // Flurry is checked before Rapid Shot, so a creature with both reports 9.
        if (Creature is not { } creature) return 0;
        var weapon = creature.Weapons(c).Primary;
        if (creature.FlurryActive(c, weapon)) return 9;
        if (creature.RapidShotActive(c, weapon)) return 10;
        return 0;
    }

    /// <summary>The earliest time the creature can cast again: after its spell round and its
    /// attack round.</summary>
    public double NextCastTime(Creature c)
    {
        // With a spell round ending at 12 and an attack round from 8 lasting 5.5, the next cast
        // comes at max(12, 13.5) = 13.5.
        var s = TryState(c);
        return s == null ? 0
            : Math.Max(s.SpellRoundEnd, s.RoundStart < 0 ? 0 : s.RoundStart + s.RoundLength);
    }

    /// <summary>
    /// Holds the creature to a spell's round; unless told otherwise, the round's end event
    /// comes due when it ends.
    /// </summary>
    public void BeginSpellRound(Creature c, float seconds, bool endRoundEvent = true)
    {
        var s = State(c);
        // While the world clock is before this time, Step holds back the creature's attacks.
        s.SpellRoundEnd = _world.Time + seconds;
        // Without the end event, the spell round only holds the attacks back.
        if (endRoundEvent) s.SpellEorDue = s.SpellRoundEnd;
    }

    /// <summary>
    /// Turns Defensive Casting on or off. A non-player creature in a running round gets it when
    /// its next round starts, and false is returned.
    /// </summary>
    public bool SetDefensiveCasting(Creature c, bool on)
    {
        // Turning it off only clears the pending flag; true tells the caller to apply the change
        // at once.
        var s = State(c);
        if (!on)
        {
            s.PendingDefensiveCast = false;
            return true;
        }
        // Players, creatures already in the mode and creatures between rounds take it at once.
        // Otherwise StartRoundNow applies it when the next round opens.
        if (c.IsPC || c.ActionModes.Contains(ModeDefensiveCast) || !RoundRunning(c))
            return true;
        s.PendingDefensiveCast = true;
        return false;
    }

    /// <summary>Whether the creature's round is still counting, spell round included.</summary>
    public bool RoundRunning(Creature c)
    {
        // Either the spell round is still ahead of the clock, or a started round has not reached
        // its length.
        var s = TryState(c);
        return s is not null && (_world.Time < s.SpellRoundEnd
            || s.RoundStart >= 0 && _world.Time - s.RoundStart < s.RoundLength);
    }

    /// <summary>
    /// Null whenever Rules is not CreatureCombatRules; every use checks for that.
    /// </summary>
    private CreatureCombatRules Creature => Rules as CreatureCombatRules;

    /// <summary>
    /// Sets the creature's attack target, letting the target change event redirect it, and puts
    /// the creature into combat.
    /// </summary>
    public void Attack(Creature attacker, GameObject target)
    {
        // Self, dead, destroyed or out-of-area targets are ignored without any change of state.
        if (attacker == target || attacker.IsDead || target.IsDestroyed || HitPoints.IsDead(target)
            || target.Area != attacker.Area) return;
        if (!_world.PvpAllows(attacker, target)) return;
        var s = State(attacker);
        // The target change event only runs when the target actually changes, and a handler may
        // redirect the attack to a substitute.
        if (s.Target != target.Id && TargetChange(attacker, s.Target, target, false) is { } redirected)
            target = redirected;
        s.Target = target.Id;
        // Having a target again stops the defender round clock.
        s.DefenceStart = -1;
        EnterCombat(attacker);
    }

    public void EnterCombat(Creature attacker)
    {
        // Already in combat: nothing happens and LastHostile is not refreshed here.
        if (attacker.InCombat) return;
        State(attacker).LastHostile = _world.Time;
        // Only players fire the combat enter event; the scope is disposed as the block ends, after
        // the flag is set and initiative told.
        var enter = attacker.IsPC ? NwnxEvent.Begin(_world, "NWNX_ON_COMBAT_ENTER", attacker) : null;
        enter?.Before();
        using (new NwnxEvent.AfterScope(enter))
        {
            attacker.InCombat = true;
            _world.MarkChanged(attacker);
            if (attacker.IsPC) TellInitiative(attacker);
        }
    }

    private void TellInitiative(Creature c)
    {
        // The roll is only reported and never stored. With Dexterity +3 and Improved Initiative (4
        // by default), a roll of 12 shows as 19 : (12 + 7 = 19).
        int initiative = CreatureRules.AbilityModifier(_world, c, AbilityDexterity);
        if (HasFeat(c, FeatImprovedInitiative)) initiative += RI("IMPROVED_INITIATIVE_BONUS", 4);
        if (HasFeat(c, FeatEpicSuperiorInitiative)) initiative += RI("EPIC_SUPERIOR_INITIATIVE_BONUS", 8);
        if (HasFeat(c, FeatBlooded)) initiative += RI("BLOODED_INITIATIVE_BONUS", 2);
        if (HasFeat(c, FeatThug)) initiative += RI("THUG_INITIATIVE_BONUS", 2);
        initiative += c.Overrides?.InitiativeModifier ?? 0;
        int roll = Dice.Roll(20);
        _world.Output?.SendFeedback(c,
            $"{Name(c)} : Initiative Roll : {roll + initiative} : ({roll} + {initiative} = {roll + initiative})",
            14);
    }

    public void Stop(Creature attacker, bool leaveCombat = true)
    {
        // Clears the target, the swing target and any armed feat, and cancels the approach; the
        // round timers and counters are left alone.
        if (_states.TryGetValue(attacker.Id, out var s))
        {
            s.Target = GameObject.InvalidId;
            s.SwingTarget = GameObject.InvalidId;
            s.PendingFeat = -1;
            if (s.Approach != null)
            {
                s.Approach.Cancel(_world, attacker);
                s.Approach = null;
            }
        }
        if (leaveCombat && attacker.InCombat) LeaveCombat(attacker);
    }

    public uint AttemptedTarget(GameObject o)
    {
        // While approaching, no target is reported; otherwise a queued attack action at the head
        // of the queue wins over the stored target.
        var s = TryState(o);
        if (s?.Approach != null) return GameObject.InvalidId;
        if (o.Actions.Count > 0 && o.Actions[0] is AttackAction stored && _world.Get(stored.Target) != null)
            return stored.Target;
        return s != null && _world.Get(s.Target) != null ? s.Target : GameObject.InvalidId;
    }

    public uint SwingTargetOf(GameObject o)
    {
        // The swing target is hidden when it is the current target but ReportedTarget says none,
        // which happens to a creature that cannot move and is out of reach.
        return TryState(o) is { } s && _world.Get(s.SwingTarget) != null
            && !(o is Creature c && s.SwingTarget == s.Target && ReportedTarget(c) == GameObject.InvalidId)
                ? s.SwingTarget : GameObject.InvalidId;
    }

    private void StartRound(Creature c, CombatState s)
    {
        // The round start event wraps StartRoundNow, and the target is reported before the plan is
        // made.
        var begin = NwnxEvent.Begin(_world, "NWNX_ON_START_COMBAT_ROUND", c)
            ?.AddObject("TARGET_OBJECT_ID", s.Target);
        begin?.Before();
        StartRoundNow(c, s);
        begin?.After();
    }

    private void StartRoundNow(Creature c, CombatState s)
    {
        s.RoundStart = _world.Time;
        // PlanRound fixes how many attacks the round carries; every later step counts Plan.
        s.Plan = Rules.PlanRound(c).ToList();
        // An attack of opportunity provoked while the creature had no target opens the round.
        if (_world.Get(s.OpportunityNextRound) is Creature provoker && provoker.Area == c.Area && !provoker.IsDead)
            s.Plan.Insert(0, new PlannedAttack { Weapon = Creature?.Weapons(c).Primary, OpportunityTarget = provoker.Id });
        s.OpportunityNextRound = GameObject.InvalidId;
        s.NextAttack = 0;
        s.OpportunitySwings = 0;
        s.StepsPlanned = false;
        s.StepTimes.Clear();
        s.StepsTaken = 0;
        // Has to come after the plan is final, since MutualRoundLength counts the plan's attacks.
        s.RoundLength = MutualRoundLength(c, s);
        // A Defensive Casting request deferred by SetDefensiveCasting takes effect here.
        if (s.PendingDefensiveCast)
        {
            s.PendingDefensiveCast = false;
            AbilityRequests.ApplyCombatMode(_world, c, ModeDefensiveCast, true);
        }
    }

    /// <summary>
    /// The round's length. Two creatures fighting each other stretch their rounds to take the
    /// other's counter-attacks.
    /// </summary>
    private float MutualRoundLength(Creature c, CombatState s)
    {
        int blows = s.Plan.Count;
        s.PlayerMeleeExtra = 0;
        // Only a foe that is a creature, has a state and targets this creature back counts as a
        // counter-attacker.
        if (_world.Get(s.Target) is not Creature foe || !_states.TryGetValue(foe.Id, out var fs)
            || fs.Target != c.Id)
        {
            // No counter-attack can land: a player's melee round gets half a second more.
            bool melee = s.Plan.All(a => a.Weapon == null || !(Creature?.Stats(a.Weapon).Ranged ?? false));
            s.PlayerMeleeExtra = c.IsPC && blows > 0 && melee ? 0.5f : 0;
            return RoundLength(blows) + s.PlayerMeleeExtra;
        }
        // The foe's count comes from its running plan, or from a fresh plan when its round has not
        // started; that plan is only counted.
        int foes = fs.RoundStart >= 0 ? fs.Plan.Count : Rules.PlanRound(foe).Count;
        if (blows <= 0 || foes <= 0) return RoundLength(blows);

        // Two attacks against three: Extend(2,3) = 5.5 + 1 = 6.5 and Extend(3,2) = 6.5, so 6.5.
        // One against one gives 5.15. Three against one gives max(5.9, 6) = 6.
        static float Extend(int self, int foe) => RoundLength(self) + (foe >= 2 ? 1f : self <= 1 ? .15f : .4f);
        return Math.Max(Extend(blows, foes), Extend(foes, blows));
    }

    /// <summary>A round's length for however many attacks it carries.</summary>
    public static float RoundLength(int attacks) => attacks <= 0 ? 6f : attacks == 1 ? 5f : 5.5f;

    /// <summary>The seconds into the round each planned attack swings.</summary>
    public static float[] AttackTimes(int count)
    {
        // Beyond six attacks the times are spread over three groups. For seven: 0.2, 0.55, 0.9,
        // 2.1, 2.45, 4.0, 4.35 after sorting.
        if (count <= 0) return [];
        return count switch
        {
            1 => [0.2f],
            2 => [0.3f, 2.55f],
            3 => [0.15f, 1.95f, 3.8f],
            4 => [0.25f, 0.6f, 2.4f, 4.15f],
            5 => [0.2f, 0.55f, 2.15f, 2.5f, 4.2f],
            6 => [0.2f, 0.5f, 2.05f, 2.4f, 3.9f, 4.25f],
            _ => [.. Enumerable.Range(0, count).Select(i => 0.2f + i % 3 * 1.9f + i / 3 * 0.35f).OrderBy(t => t)]
        };
    }

    /// <summary>The length of a round that stopped after <paramref name="made"/> of its
    /// planned attacks: it ends with the group of swings the last one belonged to.</summary>
    public static float CutShortRound(int planned, int made)
    {
        // Swings closer than half a second apart belong to the same group, and the round ends with
        // the group of the last swing made.
        var times = AttackTimes(planned);
        // No swing made, or more than planned, keeps the full length.
        if (made <= 0 || made > times.Length) return RoundLength(planned);
        int phases = 0, reached = 0;
        for (int i = 0; i < times.Length; i++)
        {
            // For four attacks at 0.25, 0.6, 2.4 and 4.15 there are three groups; stopping after
            // two attacks leaves the first group reached, so 3.65, and after three attacks 4.65.
            if (i == 0 || times[i] - times[i - 1] > 0.5f) phases++;
            if (i == made - 1) reached = phases;
        }
        if (reached >= phases) return RoundLength(planned);
        // With two groups, as for two attacks at 0.3 and 2.55, stopping after the first gives 4.5.
        if (phases == 2) return 4.5f;
        return reached == 1 ? 3.65f : 4.65f;
    }

    private void FinishRound(Creature c, CombatState s)
    {
        // The round is marked over before the modes drop and the end event runs.
        s.RoundStart = -1;
        DropScriptedModes(c);
        EndRound(c);
    }

    /// <summary>A creature in combat without a target of its own still ends a round every six
    /// seconds.</summary>
    private void DefenderRound(Creature c, CombatState s, double now)
    {
        // Out of combat or dead, the defender clock stops.
        if (!c.InCombat || c.IsDead)
        {
            s.DefenceStart = -1;
        }
        else if (s.DefenceStart < 0)
        {
            // The first call only arms the clock.
            s.DefenceStart = now;
        }
        else
        {
            // An end event is held back while a spell round runs; once six seconds have passed,
            // the start moves on by six so the events keep a fixed cadence instead of drifting.
            if (now < s.SpellRoundEnd) return;
            if (now - s.DefenceStart < RoundSeconds) return;
            s.DefenceStart += RoundSeconds;
            EndRound(c);
        }
    }

    /// <summary>Resets the per-round counters once a round has passed.</summary>
    private void Counters(CombatState s)
    {
        // The window runs on its own clock, not on the attack rounds; Step, Resolve and the
        // Opportunity paths each call this before reading the counters.
        if (_world.Time - s.CounterStart < RoundSeconds) return;
        s.CounterStart = _world.Time;
        s.AttacksOfOpportunity = s.Parries = s.Deflections = s.Cleaves = s.CircleKicks = 0;
        s.EpicDodgeUsed = false;
    }

    public void Step(float dt)
    {
        double now = _world.Time;
        // A snapshot, because States may be added to or removed from the dictionary during the
        // loop.
        foreach (var (id, s) in _states.ToList())
        {
            var obj = _world.Get(id);
            if (obj == null || obj.IsDestroyed) { _states.Remove(id); continue; }
            if (obj is not Creature c) continue;
            // Reset the per-round counters first, so every later check this tick sees the current
            // window.
            Counters(s);
            // A spell round's end event falls due on its own clock.
            if (s.SpellEorDue >= 0 && now >= s.SpellEorDue && !c.IsDead)
            {
                // The end event comes due once. A non-player drops Defensive Casting with it.
                s.SpellEorDue = -1;
                if (!c.IsPC && c.ActionModes.Contains(ModeDefensiveCast))
                    AbilityRequests.ApplyCombatMode(_world, c, ModeDefensiveCast, false);
                EndRound(c);
                // With no target, the defender clock is set half a round back, so the next
                // defender end event comes three seconds later.
                if (_world.Get(s.Target) == null && c.InCombat) s.DefenceStart = now - RoundSeconds / 2;
            }
            if (c.IsDead)
            {
                // A dead creature loses its target and leaves combat; nothing else is done for it
                // this tick.
                s.Target = GameObject.InvalidId;
                s.SwingTarget = GameObject.InvalidId;
                if (c.InCombat) LeaveCombat(c);
                continue;
            }
            var target = _world.Get(s.Target);
            // The target is lost: out of the world, destroyed, dead or in another area.
            if (target == null || target.Area != c.Area || target.IsDestroyed || HitPoints.IsDead(target))
            {
                if (s.Approach != null) { s.Approach.Cancel(_world, c); s.Approach = null; }
                s.Target = GameObject.InvalidId;
                // The swing target survives a target that only left the area.
                if (target == null || target.IsDestroyed || HitPoints.IsDead(target))
                    s.SwingTarget = GameObject.InvalidId;
                // Combat ends only after both the last hostile act and any scripted hostility are
                // eight seconds or more in the past.
                if (c.InCombat && now - s.LastHostile >= ScriptHostilitySeconds && now >= s.ScriptHostilityUntil)
                    LeaveCombat(c);
                if (s.Pursuing)
                {
                    s.RoundStart = -1;
                }
                else
                {
                    // A round that lost its target ends with the attacks it made.
                    if (s.RoundStart >= 0)
                    {
                        // A round with swings still to come shortens to the group of its last
                        // swing, plus a player's melee extra; it never lengthens.
                        if (s.NextAttack < s.Plan.Count)
                            s.RoundLength = Math.Min(s.RoundLength,
                                CutShortRound(s.Plan.Count, s.NextAttack) + s.PlayerMeleeExtra);
                        if (now - s.RoundStart >= s.RoundLength) FinishRound(c, s);
                    }
                    // Runs even while the round winds down, so the defender clock starts without
                    // waiting for the round to end.
                    DefenderRound(c, s, now);
                }
                continue;
            }
            // While there is a target the defender clock keeps moving, so once the target is lost
            // the first defender end event comes six seconds later.
            s.DefenceStart = now;

            // A cast still holding its round keeps the attacks back.
            if (now < s.SpellRoundEnd) continue;

            // The round has run its length: its modes drop and its end event runs. A new round
            // starts only if the target is still valid, since the event's script may have changed
            // it.
            if (s.RoundStart >= 0 && now - s.RoundStart >= s.RoundLength)
            {
                DropScriptedModes(c);
                EndRound(c);
                if (_world.Get(s.Target) is not { } still || still.Area != c.Area || HitPoints.IsDead(still))
                {
                    s.RoundStart = -1;
                    continue;
                }
                target = still;
                StartRound(c, s);
            }

            // A helpless creature neither moves nor swings, but its round clock keeps running.
            if (!CanAttack(c)) continue;

            var weapon = Creature?.Weapons(c).Primary;
            bool ranged = weapon != null && Creature?.Stats(weapon).Ranged == true;
            // The reach decides whether an attack can be made; the stop distance is where the
            // approach halts, half a metre inside the melee reach.
            float reach = ranged ? RangedReachOf(weapon) : MeleeReach(c, target);
            float stopDistance = ranged ? RangedDistance(c, target) : MeleeDistance(c, target);

            // The round starts once the target is in reach.
            float here = Distance2(c, target);
            // A creature already in reach starts its round here, before any move.
            if (s.RoundStart < 0 && here <= reach && s.Approach == null) StartRound(c, s);

            // Once an approach is under way it continues until the creature is within stop
            // distance plus 0.05, even if it is already in reach.
            if (here > reach || s.Approach != null && here > stopDistance + .05f)
            {
                // Close in while no other action is ahead of the attack.
                if (c.Actions.Count == 0 || c.Actions[0].ActionType == 3 /* attacking */)
                {
                    // Built once and kept on the state; ranged approaches get 30 seconds and melee
                    // ones 6. MinRange keeps the two creatures' personal spaces apart.
                    var hop = s.Approach ??= new MoveAction { TargetObject = target.Id,
                        TargetOrigin = target is Placeable or Door, Range = stopDistance,
                        Run = true, Timeout = ranged ? 30 : 6,
                        MinRange = target is Creature tc && !ranged
                            ? MoveAction.PersonalSpace(_world, c) + MoveAction.PersonalSpace(_world, tc) : null };
                    // A finished or failed move is dropped; the next tick builds a new one if the
                    // target is still out of reach.
                    if (hop.Step(_world, c, dt) != ActionStatus.InProgress) s.Approach = null;
                }
                continue;
            }

            if (s.Approach != null) { s.Approach.Cancel(_world, c); s.Approach = null; }
            // A round that was not started on the way in starts on arrival.
            if (s.RoundStart < 0) StartRound(c, s);

            var attackTimes = AttackTimes(s.Plan.Count);
            // Haste moves every swing 0.2 seconds earlier, never before 0.05: two attacks at 0.3
            // and 2.55 swing at 0.1 and 2.35.
            if (Rules is CreatureCombatRules && CreatureRules.IsHasted(c))
                attackTimes = [.. attackTimes.Select(t => Math.Max(.05f, t - HasteSwingLead))];
            bool due = s.NextAttack < s.Plan.Count && now >= s.RoundStart + attackTimes[s.NextAttack];
            // Steps are only taken between swings.
            if (!due) StepAround(c, s, target, now);
            var toward = new Vector2(target.Position.X - c.Position.X, target.Position.Y - c.Position.Y);
            // Keep the stand only while the creature has not moved off it.
            if (s.StandFacing != null && Vector3.DistanceSquared(c.Position, s.StandPos) > 1e-4f) s.StandFacing = null;
            if (toward.LengthSquared() > 1e-4f)
            {
                float facing = MathF.Atan2(toward.Y, toward.X);
                // The angle difference is wrapped into a half turn either way, and anything over
                // 0.01 radians counts as a turn.
                bool apart = MathF.Abs(MathF.IEEERemainder(facing - c.Facing, MathF.Tau)) > .01f;
                // The first turn away from the stand records the facing and position it had
                // before, for OpportunityFaces.
                if (apart && s.StandFacing == null) { s.StandFacing = c.Facing; s.StandPos = s.StandOrigin = c.Position; }
                c.Facing = facing;
                if (apart) _world.MarkChanged(c);
            }
            // The round's even stride; extra Opportunities swing on the same stride.
            float stride = s.RoundLength / Math.Max(1, s.Plan.Count);
            ExtraOpportunity(c, s, now, stride);
            // Several attacks can fall due in one long tick; the loop stops once the target is
            // dead, no longer the target, or the attacker is dead.
            while (s.NextAttack < s.Plan.Count && now >= s.RoundStart + attackTimes[s.NextAttack])
            {
                var planned = s.Plan[s.NextAttack++];
                PerformPlanned(c, target, planned, stride);
                if (!HitPoints.IsDead(target) && _world.Get(s.Target) == target && !c.IsDead) continue;
                break;
            }
            // Once the round's attacks are made, plan its steps.
            if (!s.StepsPlanned && s.NextAttack >= s.Plan.Count && s.Plan.Count > 0
                && !c.IsDead && _world.Get(s.Target) == target)
                PlanSteps(c, s, target, ranged);
        }
        // Movement threats are checked once per tick, after every creature has acted.
        StepThreats();
    }

    /// <summary>Whether a creature can act: alive, not loading an area, and not helpless.</summary>
    public static bool CanAttack(Creature c)
    {
        // Dead creatures, players loading an area and helpless creatures cannot attack, nor can
        // any creature carrying an effect of one of the listed types.
        if (c.IsDead || c.Player?.IsAreaLoading == true || CombatVision.Helpless(c)) return false;
        foreach (var e in c.Effects)
            if (e.Type is 25 or 28 or 35 or 98) return false;
        return true;
    }

    /// <summary>
    /// Distance on the ground plane only; height is ignored.
    /// </summary>
    private static float Distance2(GameObject a, GameObject b)
        => Vector2.Distance(new Vector2(a.Position.X, a.Position.Y), new Vector2(b.Position.X, b.Position.Y));

    /// <summary>
    /// A creature's radius grows 0.15 per size step with a floor of one step; any other object
    /// counts as 0.5. Whirlwind uses it.
    /// </summary>
    private static float Radius(GameObject o) => o is Creature c ? 0.15f * Math.Max(1, c.Size) : 0.5f;

    /// <summary>
    /// The distance at which a melee attack is made: the wielder's preferred attack distance (or
    /// the weapon's) plus the target's hit distance.
    /// </summary>
    public float MeleeDistance(Creature c, GameObject target)
    {
        // Size 2 with a weapon preferring 1.0 attacks from 0.8, plus a target hit distance of 0.3,
        // so 1.1. A placeable adds nothing and any other non-creature adds 0.5.
        float preferred = PreferredAttackDistance(c);
        if (Creature is { } rules && rules.Weapons(c).Primary is { } weapon && !rules.Stats(weapon).Ranged)
            preferred = rules.Stats(weapon).PreferredDistance * (c.Size <= 2 ? CombatStep : 1f);
        return preferred + (target is Creature tc ? HitDistance(tc) : target is Placeable ? 0f : 0.5f);
    }

    /// <summary>
    /// An override wins; otherwise the appearance table's HITDIST, or 0.3 when the row has none.
    /// </summary>
    public float HitDistance(Creature c) => c.Overrides?.HitDistance
        ?? _world.Resources.TwoDA("appearance").GetFloat(c.AppearanceType, "HITDIST", 0.3f);

    public float PreferredAttackDistance(Creature c) => c.Overrides?.PreferredAttackDistance
        ?? _world.Resources.TwoDA("appearance").GetFloat(c.AppearanceType, "PREFATCKDIST", 1f);

    /// <summary>
    /// The farthest a creature can attack its target from: the ranged reach with a ranged
    /// weapon, otherwise a little past the melee distance.
    /// </summary>
    public float MaxAttackRange(Creature c, GameObject target)
    {
        // A ranged wielder reaches the default ranged reach whatever its weapon's override.
        return Rules is CreatureCombatRules rules
            && rules.Weapons(c).Primary is { } wielded && rules.Stats(wielded).Ranged
            ? RangedReach : MeleeDistance(c, target) + ShotThreatReach;
    }

    /// <summary>
    /// The distance a ranged attack is made from: the weapon's preferred distance plus the
    /// target's hit distance, kept inside the weapon's reach.
    /// </summary>
    public float RangedDistance(Creature c, GameObject target)
    {
        // An override's preferred distance wins; with no creature rules the distance is 30.
        var weapon = Creature?.Weapons(c).Primary;
        float preferred = weapon != null && WeaponOverrides.RangedDistance.TryGetValue(weapon.BaseItem, out var d)
            ? d.Item3 : Creature?.Stats(weapon).PreferredDistance ?? 30f;
        // A NaN, infinite or negative distance falls back to 30.
        if (!float.IsFinite(preferred) || preferred < 0) preferred = 30;
        float hit = target is Creature tc ? HitDistance(tc) : 0f;
        // Kept half a metre inside the reach: preferred 30 plus hit distance 0.3 gives 30.3, under
        // 39.5, so 30.3.
        return Math.Min(preferred + hit, RangedReachOf(weapon) - 0.5f);
    }

    /// <summary>The weapon's overriding reach, falling back to the default ranged reach.</summary>
    private float RangedReachOf(Item weapon) =>
        weapon != null && WeaponOverrides.RangedDistance.TryGetValue(weapon.BaseItem, out var d) ? d.Item1 : RangedReach;

    /// <summary>The distance a melee attack reaches: the melee distance plus half a metre.</summary>
    public float MeleeReach(Creature c, GameObject target) => MeleeDistance(c, target) + .5f;

    /// <summary>The target the creature reports attacking.</summary>
    public uint ReportedTarget(Creature c)
    {
        // Calls State, so asking about a creature with no state gives it one.
        var s = State(c);
        var target = _world.Get(s.Target);
        if (target == null) return GameObject.InvalidId;
        // A creature that cannot move reports its target only while it is within reach.
        if (CreatureRules.MovementSpeedFactor(_world, c) > 0f)
            return s.Target;
        var weapon = Creature?.Weapons(c).Primary;
        bool ranged = weapon != null && Creature?.Stats(weapon).Ranged == true;
        // A creature that cannot move reports only a target inside its ranged or melee reach.
        return Distance2(c, target) <= (ranged ? RangedReachOf(weapon) : MeleeReach(c, target))
            ? s.Target : GameObject.InvalidId;
    }

    /// <summary>
    /// The creature's end-of-round script event, run by FinishRound, the spell-round end, the
    /// defender clock and Step's own round end.
    /// </summary>
    private void EndRound(Creature c) => _world.RunEvent(c, "ScriptEndRound", new EventContext());

    /// <summary>Drops the attack-round modes from a non-player creature when its round ends.</summary>
    private void DropScriptedModes(Creature c)
    {
        // Players keep their modes; the creature is marked changed only if a mode was actually
        // removed.
        if (c.IsPC || c.ActionModes.Count == 0) return;
        bool any = false;
        foreach (int mode in AttackRoundModes) any |= c.ActionModes.Remove(mode);
        if (any) _world.MarkChanged(c);
    }

    /// <summary>
    /// Makes a planned attack: with the weapon still held, at the provoker for a held
    /// Opportunity, carrying a pending feat, and announced before it is resolved.
    /// </summary>
    private void PerformPlanned(Creature c, GameObject target, PlannedAttack planned, float swing)
    {
        var s = State(c);
        // The planned weapon is gone or no longer equipped: swing with what is held now.
        var weapon = planned.Weapon;
        // A planned weapon that is destroyed or unequipped is replaced by what is held now:
        // primary or the first extra for a main-hand swing. An off-hand swing with nothing left is
        // skipped.
        if (weapon != null && (weapon.IsDestroyed || !c.Equipment.Values.Contains(weapon)) && Creature is { } rules)
        {
            var (primary, off, extras) = rules.Weapons(c);
            weapon = !planned.OffHand ? primary ?? extras.FirstOrDefault() : off;
            if (planned.OffHand && weapon == null) return;
        }
        // A held Opportunity strikes its provoker only while it is still within reach.
        if (planned.OpportunityTarget != GameObject.InvalidId)
        {
            // A held Opportunity whose provoker is dead, gone or out of reach is dropped without a
            // swing.
            if (_world.Get(planned.OpportunityTarget) is not Creature provoker
                || provoker.IsDead || provoker.Area != c.Area || Distance2(c, provoker) > MeleeReach(c, provoker))
                return;
            target = provoker;
        }
        var attack = Rules.Context(c, target, weapon, planned.OffHand, Dice);
        attack.Penalty = planned.Penalty;
        // Attack numbers are only needed by the attack event, so they are worked out only when a
        // handler exists.
        if (DamagePlugin.HasAttackEvent(_world, c.Id))
            (attack.AttackNumber, attack.ExtraAttack) = AttackNumber(s.Plan, planned, s.OpportunitySwings);
        if (planned.OpportunityTarget != GameObject.InvalidId) attack.Kind = AttackKind.Opportunity;
        // An armed feat goes with the next main-hand attack only, and is used up even if
        // ApplyPendingFeat cancels it.
        if (s.PendingFeat >= 0 && !planned.OffHand)
        {
            ApplyPendingFeat(attack, s.PendingFeat, s.PendingSubFeat);
            s.PendingFeat = -1;
        }
        ProvokeUnarmed(attack);
        // A normal ranged attack provokes unless the broadcast event is cancelled.
        var announce = NwnxEvent.Begin(_world, "NWNX_ON_BROADCAST_ATTACK_OF_OPPORTUNITY", c)?
            .Add("TARGET_OBJECT_ID", target).Add("MOVEMENT", false);
        // True from Before cancels the provocation, but the shot itself still goes ahead; After
        // runs either way.
        bool announced = announce?.Before() != true;
        if (announced && attack.Ranged && attack.Kind == AttackKind.Normal) ProvokeShot(c);
        announce?.After();
        // The Opportunities just provoked may have killed the attacker.
        if (c.IsDead) return;
        s.SwingTarget = target.Id;
        s.LastSwingAt = _world.Time;
        // Melee damage lands after ImpactDelay; a ranged hit lands after a flight time that grows
        // with distance.
        Resolve(attack, swing, attack.Ranged ? RangedImpactDelay(attack.Distance) : ImpactDelay);
    }

    /// <summary>
    /// Puts both creatures into combat for a while after a scripted hostile act between them.
    /// </summary>
    public void RecordScriptHostility(GameObject source, GameObject target, double requestedAt, bool damage = false)
    {
        // Plot creatures take part only when the act did damage; both must be alive, in the world
        // and in the same area.
        if (source is not Creature attacker || target is not Creature defender || attacker == defender
            || !damage && (attacker.Plot || defender.Plot) || attacker.IsDead || defender.IsDead
            || attacker.CurrentHitPoints <= 0 || defender.CurrentHitPoints <= 0 || attacker.IsDestroyed
            || defender.IsDestroyed || _world.Get(attacker.Id) != attacker || _world.Get(defender.Id) != defender
            || attacker.Area == null || attacker.Area != defender.Area) return;
        // The window counts from when the act was requested: one requested at 10 and handled at 19
        // ends at 18 and is ignored.
        double until = requestedAt + ScriptHostilitySeconds;
        if (until <= _world.Time) return;
        Enter(attacker, until); Enter(defender, until);
    }

    private void Enter(Creature c, double until)
    {
        var s = State(c);
        // Only ever extends the window; combat is switched on without running the combat enter
        // event.
        s.ScriptHostilityUntil = Math.Max(s.ScriptHostilityUntil, until);
        if (c.InCombat) return;
        c.InCombat = true;
        _world.MarkChanged(c);
    }

    /// <summary>
    /// Runs the attack target change event; returns the target a handler redirected the attack
    /// to, if it is a valid one.
    /// </summary>
    private GameObject TargetChange(Creature attacker, uint old, GameObject next, bool automatic)
    {
        var change = NwnxEvent.Begin(_world, "NWNX_ON_ATTACK_TARGET_CHANGE", attacker);
        // Without a handler, the target is never redirected.
        if (change == null) return null;
        change.AddObject("OLD_TARGET_OBJECT_ID", old).Add("NEW_TARGET_OBJECT_ID", next)
            .Add("AUTOMATIC_CHANGE", automatic).Add("RETARGETABLE", true);
        change.Before();
        GameObject redirected = null;
        // A handler's result is read as a hexadecimal id, and only a substitute that could be
        // attacked directly is accepted.
        if (change.HasResult && uint.TryParse(change.Result, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out uint id)
            && _world.Get(id) is { } substitute && substitute != attacker && !substitute.IsDestroyed
            && !HitPoints.IsDead(substitute) && substitute.Area == attacker.Area && _world.PvpAllows(attacker, substitute))
            redirected = substitute;
        // Before After runs, the final target is reported and retargeting is marked closed.
        change.Add("NEW_TARGET_OBJECT_ID", redirected ?? next)
            .Add("RETARGETABLE", false).After();
        return redirected;
    }

    private void LeaveCombat(Creature c)
    {
        // Only players fire the combat exit event.
        var leave = c.IsPC ? NwnxEvent.Begin(_world, "NWNX_ON_COMBAT_EXIT", c) : null;
        leave?.Before();
        c.InCombat = false;
        _world.MarkChanged(c);
        leave?.After();
    }

    /// <summary>
    /// The on-hit properties of the damage source, then the cast-spell-on-hit properties of the
    /// target's armour or shield, cast back at a melee attacker.
    /// </summary>
    private void OnHitProperties(AttackOutcome o)
    {
        var a = o.Context;
        if (Creature is not { } rules) return;
        // Properties are copied before the loop because a property's effect can change the item;
        // the loop stops once the target is dead.
        var item = rules.DamageSource(a);
        if (item != null)
            foreach (var p in item.Properties.ToList())
            {
                if (HitPoints.IsDead(a.Target)) break;
                if (p.Type == PropertyOnHit) OnHitEffect(a, p);
                else if (p.Type == PropertyOnHitCastSpell) CastOnHit(a.Attacker, a.Target, item, p);
            }
        // The target's chest armour, and a left-hand item that is not a weapon, cast their on-hit
        // spells back at a melee attacker, with the caster roles swapped.
        if (a.Ranged || a.Target is not Creature target || target.IsDead) return;
        foreach (int slot in new[] { SlotChest, SlotLeftHand })
            if (target.Equipment.TryGetValue(slot, out var worn) && (slot == SlotChest || !rules.IsWeapon(worn)))
                foreach (var p in worn.Properties.ToList())
                    if (p.Type == PropertyOnHitCastSpell) CastOnHit(target, a.Attacker, worn, p);
    }

    private void CastOnHit(Creature caster, GameObject target, Item item, ItemProperty p)
    {
        // A row without a spell index is skipped; the caster level is the property's value, at
        // least 1.
        int spell = _world.Resources.TwoDA("iprp_onhitspell").GetInt(p.SubType, "SpellIndex", -1);
        if (spell < 0) return;
        int level = Math.Max(1, CreatureRules.PropertyValue(_world, p));

        CombatHooks.CastOnHitSpell.Invoke(_world, caster, target, item, spell, level);
    }

    /// <summary>
    /// An on-hit status property: rolls its chance, checks the slaying conditions and the saving
    /// throw, then applies the effect to the target.
    /// </summary>
    private void OnHitEffect(AttackContext a, ItemProperty p)
    {
        // Subtypes missing from OnHitTable are ignored.
        if (a.Target is not Creature c || !OnHitTable.TryGetValue(p.SubType, out var h)) return;
        var onHit = _world.Resources.TwoDA("iprp_onhit");
        // When the subtype's Param1ResRef is 1, the property's first parameter picks a row of the
        // duration table, giving both the chance and the duration in rounds.
        bool chanceParam = onHit.GetInt(p.SubType, "Param1ResRef", -1) == 1;
        int chance = 100, duration = 1;
        if (chanceParam)
        {
            var durations = _world.Resources.TwoDA("iprp_onhitdur");
            chance = durations.GetInt(p.Param1Value, "EffectChance", 100);
            duration = Math.Max(1, durations.GetInt(p.Param1Value, "DurationRounds", 1));
        }
        // A percentage roll above the chance skips the effect.
        if (chance < 100 && Dice.Roll(100) > chance) return;
        switch (p.SubType)
        {
            // The slaying subtypes only work against the race, alignment group or alignment the
            // property names.
            case OnHitSlayRace: if (c.Race != p.Param1Value) return; break;
            case OnHitSlayAlignmentGroup: if (!ItemPropertyVersus.AlignGroup(p.Param1Value, c)) return; break;
            case OnHitSlayAlignment: if (!ItemPropertyVersus.SpecificAlignment(p.Param1Value, c)) return; break;
        }
        // The save DC comes from the cost table, 14 when the row has none.
        int cost = _world.Resources.TwoDA("iprp_onhitcost").GetInt(p.CostTableValue, "Value", 14);
        // A table save of -1 or 0 means no save, as for poison and disease; a save that succeeds
        // or meets immunity stops the effect.
        if (h.Save > 0 && SavingThrow(c, h.Save, cost, h.SaveType, a.Attacker) != 0) return;
        var from = a.Attacker;
        // Durations are in rounds: two rounds last 12 seconds.
        float seconds = duration * RoundSeconds;
        switch (h.Effect)
        {
            case "DOOM":
                // Doom is three penalties of 2, to attack, saving throws and skills, all for the
                // rolled duration.
                ApplyEffect(MakeEffect("ATTACK_DECREASE", from, 2, 0), c, seconds);
                ApplyEffect(MakeEffect("SAVING_THROW_DECREASE", from, 0, 2, 0), c, seconds);
                ApplyEffect(MakeEffect("SKILL_DECREASE", from, 255, 2), c, seconds);
                break;
            case "NEGATIVELEVEL":
                // Negative levels, ability loss, poison and disease are permanent; death is
                // instant.
                ApplyEffect(MakeEffect("NEGATIVELEVEL", from, 1), c, -1);
                break;
            case "ABILITY_DECREASE":
                ApplyEffect(MakeEffect("ABILITY_DECREASE", from, p.Param1Value, 1), c, -1);
                break;
            case "POISON":
                ApplyEffect(MakeEffect("POISON", from, p.Param1Value), c, -1);
                break;
            case "DISEASE":
                ApplyEffect(MakeEffect("DISEASE", from, p.Param1Value), c, -1);
                break;
            case "DEATH":
                ApplyEffect(MakeEffect("DEATH", from, 1, 1), c, 0); break;
            default:
                ApplyEffect(MakeEffect(h.Effect, from), c, seconds); break;
        }
    }

    /// <summary>
    /// How many attacks of opportunity the creature may make in a round: the ruleset's base
    /// number, plus its Dexterity modifier (never negative) with the Combat Reflexes feat.
    /// </summary>
    public int MaxAttacksOfOpportunity(Creature c)
    {
        // The ruleset's base never goes below zero. With a base of 1 and Dexterity +3 and Combat
        // Reflexes, 4; a negative modifier adds nothing.
        int attacks = Math.Max(0, RI("NUM_ATTACKS_OF_OPPORTUNITY", 1));
        // The feat is looked up by label once and cached in the field.
        if (_combatReflexes == -2) _combatReflexes = Creature?.FeatByLabel("CombatReflexes") ?? -1;
        if (_combatReflexes >= 0 && HasFeat(c, _combatReflexes))
            attacks += Math.Max(0, CreatureRules.AbilityModifier(_world, c, AbilityDexterity));
        return attacks;
    }

    /// <summary>Whether <c>c</c> can make an attack of opportunity on <c>other</c>.</summary>
    public bool Threatens(Creature c, Creature other)
    {
        // Cheap checks come first: self, death, plot, area, combat, ability to attack.
        if (c == other || c.IsDead || other.IsDead || c.Plot || c.Area == null || c.Area != other.Area)
            return false;
        if (!c.InCombat || !CanAttack(c)) return false;
        // A creature holding a ranged weapon never threatens.
        if (Creature is { } rules && rules.Weapons(c).Primary is { } wielded && rules.Stats(wielded).Ranged)
            return false;
        if (!_world.Factions.IsEnemyOf(c, other)) return false;
        if (!CombatHooks.CanSee.Invoke(_world, c, other)) return false;
        return Distance2(c, other) <= MeleeReach(c, other);
    }

    /// <summary>
    /// Gives every threatening creature that faces the provoker an attack of opportunity, up to
    /// their maximum number: one not fighting opens its next round with it, one fighting swings
    /// it shortly after its last swing.
    /// </summary>
    public List<Creature> ProvokeAttacksOfOpportunity(Creature provoker, string reason)
    {
        var attacked = new List<Creature>();
        if (provoker.Area == null) return attacked;
        foreach (var other in provoker.Area.Objects.ToList())
        {
            // A creature in stealth or parry mode takes no Opportunity, nor one facing away from
            // the provoker.
            if (other is not Creature c || !Threatens(c, provoker) || !OpportunityFaces(c, provoker)
                || c.ActionModes.Contains(ModeStealth)
                || c.ActionModes.Contains(ModeParry) || Creature == null)
                continue;
            // The state here is that of the threatening creature c, not the provoker's.
            var provokerState = State(c);
            Counters(provokerState);
            // Each Opportunity counts against c's limit for the current counter window.
            if (provokerState.AttacksOfOpportunity >= MaxAttacksOfOpportunity(c)) continue;
            provokerState.AttacksOfOpportunity++;
            // With no target, c opens its next round on the provoker, and an attack action is
            // pushed to the head of its queue unless one is already there.
            if (TargetOf(c) == GameObject.InvalidId)
            {
                provokerState.OpportunityNextRound = provoker.Id;
                if (c.Actions.Count == 0 || c.Actions[0] is not AttackAction)
                    c.Actions.Insert(0, new AttackAction { Target = provoker.Id });
            }
            else provokerState.ExtraOpportunities.Add((Math.Max(_world.Time, provokerState.LastSwingAt + OpportunitySwingWait), provoker.Id));
            attacked.Add(c);
        }
        return attacked;
    }

    /// <summary>Swings the extra Opportunities that have come due, at provokers still in reach.</summary>
    private void ExtraOpportunity(Creature c, CombatState s, double now, float swing)
    {
        // An entry is removed as soon as it is due, before the checks, so a provoker out of reach
        // by then simply loses the swing.
        for (int i = 0; i < s.ExtraOpportunities.Count; i++)
        {
            var (at, provokerId) = s.ExtraOpportunities[i];
            if (now < at) continue;
            // Stepping the index back keeps the loop on the entry that slid into the removed
            // place.
            s.ExtraOpportunities.RemoveAt(i--);
            if (_world.Get(provokerId) is not Creature provoker || provoker.IsDead || provoker.Area != c.Area
                || Distance2(c, provoker) > MeleeReach(c, provoker) || Creature is not { } rules || !CanAttack(c)) continue;
            var attack = Rules.Context(c, provoker, rules.Weapons(c).Primary, false, Dice);
            attack.Kind = AttackKind.Opportunity;
            // Numbered after the attacks already made this round.
            attack.AttackNumber = s.NextAttack + ++s.OpportunitySwings;
            s.LastSwingAt = now;
            Resolve(attack, swing, ImpactDelay);
        }
    }

    /// <summary>
    /// A ranged attack provokes an attack of opportunity from each enemy in reach that sees and
    /// faces the shooter and is neither shooting, in stealth nor parrying. A non-player shooter
    /// provokes only creatures without a target of their own.
    /// </summary>
    public List<AttackOutcome> ProvokeShot(Creature shooter)
    {
        var swings = new List<AttackOutcome>();
        // Players do not provoke with ranged attacks when the difficulty setting NoAoOWithRanged
        // is set.
        if (shooter.Area == null || shooter.IsPC && Difficulty.Setting(_world, "NoAoOWithRanged") != 0) return swings;
        foreach (var other in shooter.Area.Objects.ToList())
        {
            if (other is not Creature c || c == shooter || c.IsDead || c.Plot || !c.InCombat
                || !CanAttack(c)) continue;
            // A non-player shooter only provokes creatures without a target of their own.
            if (!shooter.IsPC && TargetOf(c) != GameObject.InvalidId) continue;
            if (Creature is { } rules && rules.Weapons(c).Primary is { } wielded && rules.Stats(wielded).Ranged)
                continue;
            // The creature must have seen the shooter before and see it now.
            if (!_world.Factions.IsEnemyOf(c, shooter) || !c.Society.Seen.Contains(shooter.Id)
                || !CombatHooks.CanSee.Invoke(_world, c, shooter)) continue;
            // The threat reaches 1.5 past melee distance, within 135 degrees of the creature's
            // facing.
            if (Distance2(c, shooter) > MeleeDistance(c, shooter) + ShotThreatReach
                || !FacesTowards(c, shooter)) continue;
            if (c.ActionModes.Contains(ModeStealth)
                || c.ActionModes.Contains(ModeParry)) continue;
            // The event or the Opportunity limit can leave no outcome.
            if (AttackOfOpportunity(c, shooter) is { } a) swings.Add(a);
        }
        return swings;
    }

    /// <summary>Whether the other object lies within 135 degrees of the creature's facing.</summary>
    private static bool FacesTowards(Creature c, GameObject other, float? facing = null, Vector3? from = null)
    {
        var origin = from ?? c.Position;
        float dx = other.Position.X - origin.X, dy = other.Position.Y - origin.Y;
        // An object on the creature's own spot always counts as faced.
        if (dx * dx + dy * dy < 1e-6f) return true;
        // Wraps the angle difference into [-π, π]; under three quarters of a half turn either side
        // counts, 270 degrees in all.
        float off = MathF.Abs(MathF.IEEERemainder(MathF.Atan2(dy, dx) - (facing ?? c.Facing), MathF.Tau));
        return off < 3 * MathF.PI / 4;
    }

    /// <summary>Facing as the creature stood before it stepped off its spot, if it did.</summary>
    private bool OpportunityFaces(Creature c, GameObject other)
    {
        // A creature that stepped off its stand is judged by the facing and position it had there.
        if (TryState(c) is { StandFacing: { } stand } s) return FacesTowards(c, other, stand, s.StandOrigin);
        return FacesTowards(c, other);
    }

    /// <summary>Runs the attack of opportunity event, which can cancel the attack.</summary>
    public AttackOutcome AttackOfOpportunity(Creature c, Creature target)
    {
        var aoo = NwnxEvent.Begin(_world, "NWNX_ON_COMBAT_ATTACK_OF_OPPORTUNITY", c)?
            .Add("TARGET_OBJECT_ID", target);
        // True from Before cancels the Opportunity; After still runs and null is returned.
        if (aoo?.Before() == true) { aoo.After(); return null; }
        var outcome = AttackOfOpportunityNow(c, target);
        aoo?.After();
        return outcome;
    }

    private AttackOutcome AttackOfOpportunityNow(Creature c, Creature target)
    {
        var s = State(c);
        Counters(s);
        // Beyond the limit for this window, or without creature rules, no attack is made.
        if (s.AttacksOfOpportunity >= MaxAttacksOfOpportunity(c) || Rules is not CreatureCombatRules rules)
            return null;
        s.AttacksOfOpportunity++;
        var attack = Rules.Context(c, target, rules.Weapons(c).Primary, false, Dice);
        attack.Kind = AttackKind.Opportunity;
        // Whether the creature is idle is read before the attack, since the attack itself can
        // change its state.
        bool direct = TargetOf(c) == GameObject.InvalidId && (c.Actions.Count == 0 || c.Actions[0] is not AttackAction);
        // Resolved on the spot, with damage landing at once.
        var outcome = Resolve(attack, impactDelay: 0);
        // An idle creature that struck a provoker still standing turns to fight it by queueing an
        // attack action.
        if (direct && !c.IsDead && !target.IsDead && !HitPoints.IsDead(target))
            c.Actions.Insert(0, new AttackAction { Target = target.Id });
        return outcome;
    }

    /// <summary>An unarmed attack without Improved Unarmed Strike provokes the target; a player
    /// target answers only an attacker it is fighting, and only while armed.</summary>
    private void ProvokeUnarmed(AttackContext a)
    {
        // Only a normal unarmed melee attack on a creature provokes, and never from an attacker
        // with Improved Unarmed Strike.
        if (!a.Unarmed || a.Ranged || a.Kind != AttackKind.Normal || a.Target is not Creature c
            || HasFeat(a.Attacker, FeatImprovedUnarmedStrike)) return;
        // A player target answers only the creature it is targeting, and only while holding a
        // weapon.
        if (c.IsPC && (TargetOf(c) != a.Attacker.Id || Creature?.Weapons(c).Primary == null)) return;
        if (Threatens(c, a.Attacker)) AttackOfOpportunity(c, a.Attacker);
    }

    /// <summary>
    /// A creature fighting an enemy that moves away, out of the reach the enemy threatened,
    /// provokes an attack of opportunity from that enemy.
    /// </summary>
    private void StepThreats()
    {
        foreach (var (id, s) in _states.ToList())
        {
            // Creatures out of combat or dead forget whom they threatened.
            if (_world.Get(id) is not Creature c || c.Area == null || !c.InCombat || c.IsDead)
            {
                if (s.Threatened.Count > 0) s.Threatened.Clear();
                continue;
            }
            var now = new HashSet<uint>();
            // The creatures threatened right now, using the same test as Opportunities.
            foreach (var o in c.Area.Objects)
                if (o is Creature other && Threatens(c, other)) now.Add(other.Id);
            foreach (uint otherId in s.Threatened)
            {
                // Only creatures threatened last pass but not now can have walked out of reach.
                if (now.Contains(otherId) || _world.Get(otherId) is not Creature other) continue;
                if (other.Area != c.Area || other.IsDead || other.MoveDirection == Vector3.Zero) continue;
                // The move direction must point away from c: for c at the origin and the mover at
                // (1, 0) moving (1, 0), the dot product is 1, so it provokes.
                if (other.MoveDirection.X * (other.Position.X - c.Position.X)
                    + other.MoveDirection.Y * (other.Position.Y - c.Position.Y) <= 0) continue;
                // Only a creature fighting c provokes by moving away from it, and not one with the
                // feat that spares movement from Opportunities.
                if (TargetOf(other) != c.Id) continue;
                if (HasFeat(other, FeatNoMovementOpportunity)) continue;
                if (!CanAttack(c) || !_world.Factions.IsEnemyOf(c, other)) continue;
                AttackOfOpportunity(c, other);
            }
            // The new set replaces the old one for the next pass.
            s.Threatened = now;
        }
    }

    /// <summary>
    /// Ruleset values by label, with the fallback used when the ruleset has none.
    /// </summary>
    private int RI(string label, int fallback) => Ruleset.Int(_world, label, fallback);

    private float RF(string label, float fallback) => Ruleset.Float(_world, label, fallback);

    /// <summary>
    /// Feat ids below zero are never held; _combatReflexes relies on that when the feat is unknown.
    /// </summary>
    private bool HasFeat(Creature c, int feat) => feat >= 0 && CreatureRules.HasFeat(_world, c, feat, true);

    /// <summary>
    /// Resolves one attack: ammunition, the attack roll, Epic Dodge, concealment, deflection,
    /// parry and critical confirmation, then damage on impact, at once or after
    /// <paramref name="impactDelay"/> seconds.
    /// </summary>
    public AttackOutcome Resolve(AttackContext a, float swing = 1, float impactDelay = 0)
    {
        a.Dice = Dice;
        var o = new AttackOutcome { Context = a, Swing = swing };
        var attacker = a.Attacker;
        var target = a.Target;
        var defender = target as Creature;
        var attackerState = State(attacker);
        // Targets that are not creatures get a state too, since the counters and the last attacker
        // are kept for them.
        var targetState = State(target);
        Counters(attackerState);
        Counters(targetState);
        // Running out of ammunition ends the attack before the roll; the outcome is returned
        // marked OutOfAmmo and not reported.
        if (a.Ranged && !ConsumeAmmo(a))
        {
            o.OutOfAmmo = true;
            OutOfAmmo(attacker);
            return o;
        }
        o.Animation = a.Animation ?? Animation(a);
        if (!attacker.IsDead)
        {
            // A ranged attacker speaks on 1 to 6 of 15 and a melee one on 1 to 3 of 6; the sound
            // is 11 plus (voice - 1) mod 3, so a 5 plays 12.
            int voice = VoiceDice.Roll(a.Ranged ? 15 : 6);
            if (voice <= (a.Ranged ? 6 : 3)) VoiceService.Play(_world, attacker, 11 + (voice - 1) % 3, false);
        }
        o.AttackBonus = Rules.AttackBonus(a);
        o.ArmorClass = Rules.ArmorClass(a);
        // A coup de grace skips every roll below.
        if (IsCoupDeGraceTarget(target)) return CoupDeGrace(o, attackerState, targetState);

        o.Roll = Dice.Roll(20);
        // A natural 20 always hits and a natural 1 always misses: with attack bonus 8 against AC
        // 18, a 10 hits and a 9 misses.
        bool hit = o.Roll == 20 || o.Roll != 1 && o.Roll + o.AttackBonus >= o.ArmorClass;
        // An override for this natural roll replaces the whole test, including the natural 1 and
        // 20 rules.
        if (AttackRollOverride(attacker, o.Roll) is { } adjustment)
            hit = o.Roll + o.AttackBonus + adjustment >= o.ArmorClass;
        // Epic Dodge turns aside the first hit in a counter window, only while the defender keeps
        // its Dexterity bonus.
        if (hit && defender != null && !a.TargetDeniedDex && !targetState.EpicDodgeUsed && HasFeat(defender, FeatEpicDodge))
        {
            targetState.EpicDodgeUsed = true;
            o.EpicDodged = true;
            o.Feedback.Add("Epic Dodge");
            hit = false;
        }
        if (hit)
        {
            int concealment = Rules.Concealment(a);
            if (concealment > 0)
            {
                o.Concealment = concealment;
                int roll = Dice.Roll(100);
                // Blind Fight rerolls a concealed miss once, and the second roll stands.
                if (roll <= concealment && HasFeat(attacker, FeatBlindFight)) roll = Dice.Roll(100);
                if (roll <= concealment)
                {
                    o.Concealed = true;
                    hit = false;
                    o.Feedback.Add($"Target Concealed: {concealment}%");
                }
            }
        }
        // Deflect Arrows applies only to ranged hits and parry only to melee hits; a hit deflected
        // never reaches the parry.
        if (hit && a.Ranged && defender != null && TryDeflect(a, targetState))
        {
            o.Deflected = true;
            hit = false;
            o.Feedback.Add("Deflect Arrows");
        }
        bool riposte = false;
        if (hit && !a.Ranged && defender != null && TryParry(o, targetState, out riposte))
        {
            o.Parried = true;
            hit = false;
            o.Feedback.Add("Parried");
        }
        if (hit)
        {
            // The threat range's low end: a roll at or above it threatens. The confirm roll has no
            // natural-1 miss.
            int threat = Rules.Critical(a).Item1;
            if (o.Roll >= threat)
            {
                o.Threat = true;
                o.ConfirmRoll = Dice.Roll(20);
                bool confirmed = o.ConfirmRoll == 20 || o.ConfirmRoll + o.AttackBonus >= o.ArmorClass;
                // A critical-immune creature takes a normal hit; a confirmed threat against it is
                // only noted for the log.
                if (Rules.IsCriticalImmune(a)) o.CriticalImmune = confirmed && target is Creature;
                else o.Critical = confirmed && !Difficulty.SparesCritical(_world, attacker, target);
            }
        }
        o.Hit = hit;
        // The attack's kind label goes to the front of the feedback. A normal attack instead shows
        // sneak or death attack whenever the situation applies, hit or miss.
        switch (a.Kind)
        {
            case AttackKind.Opportunity: o.Feedback.Insert(0, "Attack Of Opportunity"); break;
            case AttackKind.Cleave: o.Feedback.Insert(0, "Cleave"); break;
            case AttackKind.GreatCleave: o.Feedback.Insert(0, "Great Cleave"); break;
            case AttackKind.CircleKick: o.Feedback.Insert(0, "Circle Kick"); break;
            case AttackKind.Riposte: o.Feedback.Insert(0, "Riposte"); break;
            case AttackKind.Whirlwind: o.Feedback.Insert(0, "Whirlwind Attack"); break;
            default:
                if (Creature is { } sneakRules && sneakRules.SneakAttackApplies(a, out _, out int death))
                {
                    o.Feedback.Insert(0, death > 0 ? "Death Attack" : "Sneak Attack");
                    o.SneakSituation = true;
                }
                break;
        }
        // On a hit against a target that blocks sneak attacks, the log notes the immunity.
        if (hit && Creature is { } rules && rules.SneakAttackBlocked(a)) o.SneakImmune = true;
        // The special attack's name is inserted last, so it sits ahead of the kind label in the
        // feedback.
        if (SpecialName(a) is { } special) o.Feedback.Insert(0, special);

        double now = _world.Time;
        // The bookkeeping below runs for hits and misses alike.
        attackerState.LastAttack = o;
        attackerState.LastWeapon = a.Weapon?.Id ?? GameObject.InvalidId;
        attackerState.LastAttackType = a.SpecialAttack != 0 ? a.SpecialAttack : ModeAttackType(attacker);
        attackerState.LastAttackMode = CombatMode(attacker);
        attackerState.LastHostile = now;
        targetState.LastAttacker = attacker.Id;
        targetState.LastHostile = now;
        SocietyService.SetLastHostileActor(_world, target, attacker);
        if (!attacker.InCombat)
        {
            attacker.InCombat = true;
            _world.MarkChanged(attacker);
        }
        if (defender != null && !defender.InCombat)
        {
            defender.InCombat = true;
            _world.MarkChanged(defender);
        }
        BreakConcealingEffects(attacker);
        TellAttacked(attacker, target);
        if (hit)
        {
            if (o.Critical) o.Feedback.Add("Critical Hit");
            // Disarms deal no damage even when they hit.
            if (!DealsNoDamage(a))
            {
                o.Damage = Rules.Damage(a, o.Critical);
                // Sneak damage rolled without the sneak situation being flagged still gets its
                // label, at the end of the feedback.
                if (o.Damage.Sneak > 0 && !o.SneakSituation)
                    o.Feedback.Add(o.Damage.DeathAttack ? "Death Attack" : "Sneak Attack");
            }
        }
        // Decided before the attack event, so handlers see a devastating critical as result 10.
        if (o.Critical) o.Devastating = DevastatingCriticalApplies(o);
        AttackEvent(o, ref hit);
        // A delayed attack is reported at once as pending, with no log lines, and Impact runs on
        // the clock later. Callers get the outcome before its damage is known.
        if (impactDelay > 0)
        {
            o.Pending = true;
            Report(o);
            _world.After(impactDelay, () => Impact(o, hit, riposte), true);
            return o;
        }
        Impact(o, hit, riposte);
        return o;
    }

    /// <summary>The flight time of a ranged attack over the distance.</summary>
    public static float RangedImpactDelay(float distance) => 0.6f + 0.015f * Math.Clamp(distance, 0f, RangedReach);

    /// <summary>The attack lands: damage, special attack effects, on-hit properties, the
    /// report, and the follow-up riposte, cleave or circle kick.</summary>
    private void Impact(AttackOutcome o, bool hit, bool riposte)
    {
        var a = o.Context;
        var attacker = a.Attacker;
        var target = a.Target;
        var defender = target as Creature;
        if (hit)
        {
            if (o.Damage != null)
            {
                // Defensive Roll is checked on the full damage, before hardness takes its share.
                if (defender != null) DefensiveRoll(o, defender);
                ApplyHardness(target, o.Damage);
                o.Breakdown = new DamageBreakdown();
                // When the attack event replaced the damage, the original roll kept in Met is run
                // through Defend with the breakdown, so the log still shows reductions and
                // immunities.
                if (o.Damage.Defended && o.Damage.Met is { } met)
                    HitPoints.Defend(_world, target, attacker.Id, met.ByType, met.Power, false, a.Ranged,
                        met.Unresisted, o.Breakdown, true);
                o.Dealt = HitPoints.Damage(_world, target, attacker.Id, o.Damage.ByType, o.Damage.Power, false,
                    a.Ranged, true, o.Damage.Unresisted, o.Breakdown, -1, false, o.Damage.Defended);
                o.Killed = HitPoints.IsDead(target);
                // Damage actually dealt renews the attacker's hostility and puts it back into
                // combat.
                if (o.Dealt > 0 && !attacker.IsDead)
                {
                    State(attacker).LastHostile = _world.Time;
                    if (!attacker.InCombat)
                    {
                        attacker.InCombat = true;
                        _world.MarkChanged(attacker);
                    }
                }
            }
            // Special attack effects and devastating criticals only apply to a creature that
            // survived the damage.
            if (!o.Killed && defender != null)
            {
                SpecialAttackHit(o);
                if (o.Critical && o.Devastating) DevastatingCritical(o);
            }
            // On-hit properties need the target still alive.
            if (!HitPoints.IsDead(target)) OnHitProperties(o);
        }
        else if (a.SpecialAttack != 0 || a.SpecialFeat >= 0) SpecialAttackMissed(o);
        // A melee blow that did damage draws a pained sound from the defender 65 times in 100.
        if (!a.Ranged && defender != null && !defender.IsDead && !defender.IsDestroyed && o.Dealt > 0
            && VoiceDice.Roll(100) <= 65)
            VoiceService.Play(_world, defender, 13 + VoiceDice.Roll(3), false);
        // Marked landed before Report, so a delayed attack is sent as an impact with its log
        // lines.
        o.Landed = true;
        Report(o);
        AttackResolved?.Invoke(o);
        // The riposte comes after this attack is reported, so its own report follows.
        if (riposte && defender != null && !defender.IsDead && !attacker.IsDead) Riposte(defender, attacker);
        if (o.Killed)
        {
            // A kill may earn a cleave unless cleaves are scripted; a normal unarmed hit that did
            // not kill may earn a circle kick.
            if (!ScriptedCleave) Cleave(o);
        }
        else if (hit && a.Unarmed && a.Kind == AttackKind.Normal) CircleKick(o);
    }

    /// <summary>
    /// A living creature carrying an effect of either listed type can be struck down outright.
    /// </summary>
    public static bool IsCoupDeGraceTarget(GameObject t)
        => t is Creature c && !c.IsDead && t.Effects.Any(e => e.Type is 27 or 30);

    /// <summary>An attack on a helpless creature hits automatically and kills it.</summary>
    private AttackOutcome CoupDeGrace(AttackOutcome o, CombatState attackerState, CombatState targetState)
    {
        var a = o.Context;
        var attacker = a.Attacker;
        var target = a.Target;
        o.Hit = true;
        o.CoupDeGrace = true;
        // The roll is shown as 20, and the kill bypasses damage entirely.
        o.Roll = 20;
        o.Feedback.Add(CoupDeGraceText);
        double now = _world.Time;
        attackerState.LastAttack = o;
        attackerState.LastWeapon = a.Weapon?.Id ?? GameObject.InvalidId;
        attackerState.LastAttackType = a.SpecialAttack != 0 ? a.SpecialAttack : ModeAttackType(attacker);
        attackerState.LastAttackMode = CombatMode(attacker);
        attackerState.LastHostile = now;
        targetState.LastAttacker = attacker.Id;
        targetState.LastHostile = now;
        SocietyService.SetLastHostileActor(_world, target, attacker);
        if (!attacker.InCombat)
        {
            attacker.InCombat = true;
            _world.MarkChanged(attacker);
        }
        if (target is Creature defender && !defender.InCombat)
        {
            defender.InCombat = true;
            _world.MarkChanged(defender);
        }
        BreakConcealingEffects(attacker);
        TellAttacked(attacker, target);
        HitPoints.Kill(_world, target, attacker.Id, false);
        // Kill rewards are flushed right after the kill.
        _world.System<KillRewards>().Flush(target);
        o.Killed = HitPoints.IsDead(target);
        if (attacker.IsPC && a.ShowFeedback)
            _world.Output?.Notify("float-text", attacker, new { Text = $"*{CoupDeGraceText}*" }, attacker);
        Report(o);
        AttackResolved?.Invoke(o);
        return o;
    }

    /// <summary>Runs the target's attacked event and tells its associates their master is
    /// under attack.</summary>
    private void TellAttacked(Creature att, GameObject t)
    {
        // A target already dead or destroyed gets no event; a creature runs ScriptAttacked,
        // anything else OnMeleeAttacked.
        if (t.IsDestroyed || HitPoints.IsDead(t)) return;
        _world.RunEvent(t, (t is Creature) ? "ScriptAttacked" : "OnMeleeAttacked",
            new EventContext().Set("Attacker", att.Id));
        // Every living associate of the target except the attacker is told its master is under
        // attack.
        if (t is Creature c && !c.IsDead)
            foreach (var associate in AssociateService.AllAssociates(_world, c).ToList())
                if (associate != att && !associate.IsDead)
                    AssociateService.IssueCommand(_world, c, associate, AssociateCommandMasterUnderAttack);
    }

    /// <summary>Defensive Roll: a blow that would take the target to zero hit points is halved
    /// on a successful Reflex save, once per use of the feat.</summary>
    private void DefensiveRoll(AttackOutcome o, Creature t)
    {
        var d = o.Damage;
        // Triggers only when the blow would take the target through its hit points and temporary
        // hit points: with 10 and 2, a 12-point blow triggers and an 11-point one does not.
        if (o.Context.TargetDeniedDex || d.Total < HitPoints.Current(t) + CreatureRules.TemporaryHitPoints(t)) return;
        if (!CreatureRules.HasFeat(_world, t, FeatDefensiveRoll, false)) return;
        // A use of the feat is spent even when the save then fails; the save's DC is the damage
        // total.
        CreatureRules.AdjustFeatUses(_world, t, FeatDefensiveRoll, -1);
        if (SavingThrow(t, SaveReflex, d.Total, 0, o.Context.Attacker) == 0) return;
        // Integer halving: 13 becomes 6.
        foreach (int type in d.ByType.Keys.ToList()) d.ByType[type] /= 2;
        foreach (int type in d.Unresisted.Keys.ToList()) d.Unresisted[type] /= 2;
        o.Feedback.Add("Defensive Roll");
    }

    private static bool DealsNoDamage(AttackContext a) => a.SpecialAttack is SpecialDisarm or SpecialImprovedDisarm;

    /// <summary>Attacking breaks stealth and the effects that end when their bearer attacks.</summary>
    private void BreakConcealingEffects(Creature att)
    {
        _world.System<SkillSystem>().BreakStealth(att);
        // The effect system is only called when there is an effect to remove.
        if (!att.Effects.Any(BreaksOnAttack)) return;
        _world.System<EffectSystem>().RemoveWhere(att, BreaksOnAttack, false);
    }

    /// <summary>
    /// Effects of type 56 with a first value of 0 or 1, and effects of types 63 and 81, end when
    /// their bearer attacks.
    /// </summary>
    private static bool BreaksOnAttack(Effect e)
        => e.Type == 56 && (e.Ints[0] == 1 || e.Ints[0] == 0) || e.Type == 63 || e.Type == 81;

    /// <summary>A placeable's or door's hardness absorbs damage, physical damage first.</summary>
    private static void ApplyHardness(GameObject t, DamageRoll d)
    {
        // Hardness comes from the placeable's or door's template; other objects have none.
        int hardness = t switch
        {
            Placeable p => (int)p.Template.GetInt("Hardness", 0L),
            Door door => (int)door.Template.GetInt("Hardness", 0L),
            _ => 0
        };
        if (hardness <= 0) return;
        // Physical types are taken first: hardness 5 against slashing 3 and fire 4 leaves slashing
        // 0 and fire 2.
        foreach (int type in d.ByType.Keys.OrderBy(k => (k & 7) != 0 ? 0 : 1).ToList())
        {
            if (hardness <= 0) break;
            int absorbed = Math.Min(hardness, d.ByType[type]);
            d.ByType[type] -= absorbed;
            hardness -= absorbed;
        }
    }

    /// <summary>Deflect Arrows: once a round, a Reflex save turns a ranged hit aside.</summary>
    private bool TryDeflect(AttackContext a, CombatState tState)
    {
        // The defender must keep its Dexterity bonus, have the feat and be able to act.
        if (a.Target is not Creature t || a.TargetDeniedDex || !HasFeat(t, FeatDeflectArrows) || !CanAttack(t))
            return false;
        // One deflection attempt per counter window, used up even when the save fails.
        if (tState.Deflections > 0) return false;
        tState.Deflections++;
        return SavingThrow(t, SaveReflex, RI("DEFLECT_ARROWS_DC", 20), 0, a.Attacker) != 0;
    }

    /// <summary>Parry: a Parry check against the attack roll, once per attack the defender has
    /// in a round unless every attack may be parried; a wide margin earns a riposte.</summary>
    private bool TryParry(AttackOutcome o, CombatState tState, out bool riposte)
    {
        riposte = false;
        var a = o.Context;
        if (a.Target is not Creature t || !t.ActionModes.Contains(ModeParry) || a.TargetDeniedDex || !CanAttack(t))
            return false;
        bool parryAll = t.Overrides?.ParryAllAttacks == true || OverrideSystem.ParryAllAttacks
            || NwnxTweaks.Of(_world).ParryAllAttacks;
        // Without parry-all, the number of parries in a window is capped at the defender's attacks
        // per round, at least one.
        if (!parryAll && tState.Parries >= Math.Max(1, CreatureRules.AttacksPerRound(_world, t, true))) return false;
        tState.Parries++;
        // A parry roll of 15 plus rank 8 is 23 against an attack of 12, so parried; the margin 11
        // reaches the default 10 and earns a riposte.
        int parry = Dice.Roll(20) + CreatureRules.SkillRank(_world, t, SkillParry, false);
        int attack = o.Roll + o.AttackBonus;
        if (parry < attack) return false;
        riposte = parry - attack >= RI("PARRY_RIPOSTE_DIFFERENCE", 10);
        return true;
    }

    /// <summary>
    /// Fetched from the world on first use and kept.
    /// </summary>
    private CreatureOverrideSystem OverrideSystem => _overrideSystem ??= _world.System<CreatureOverrideSystem>();

    /// <summary>An adjustment to the attack roll for the natural roll, the creature's own
    /// override first.</summary>
    private int? AttackRollOverride(Creature attacker, int roll)
    {
        // The creature's own override wins; the shared table is only searched when it has entries.
        if (attacker.Overrides is { } own && own.AttackRollOverride.TryGetValue(roll, out int adjustment))
            return adjustment;
        var shared = OverrideSystem.AttackRollOverride;
        return shared.Count > 0 && shared.TryGetValue(roll, out adjustment) ? adjustment : null;
    }

    private void Riposte(Creature defender, Creature attacker)
    {
        // The defender must still be in melee reach and not holding a ranged weapon.
        if (Distance2(defender, attacker) > MeleeReach(defender, attacker) || Creature is not { } rules) return;
        var weapon = rules.Weapons(defender).Primary;
        if (weapon != null && rules.Stats(weapon).Ranged) return;
        var attack = Rules.Context(defender, attacker, weapon, false, Dice);
        attack.Kind = AttackKind.Riposte;
        Resolve(attack);
    }

    /// <summary>A kill earns a cleave at the nearest enemy in reach: Cleave a limited number of
    /// times a round, Great Cleave without limit.</summary>
    private void Cleave(AttackOutcome o)
    {
        var a = o.Context;
        if (a.Ranged) return;
        var attacker = a.Attacker;
        // Great Cleave has no limit; Cleave is capped by NUM_CLEAVE_ATTACKS per counter window.
        bool great = HasFeat(attacker, FeatGreatCleave);
        if (!great && !HasFeat(attacker, FeatCleave)) return;
        var s = State(attacker);
        if (!great && s.Cleaves >= RI("NUM_CLEAVE_ATTACKS", 1)) return;
        // Cleaves at the nearest other enemy in melee reach, with the same weapon, hand and
        // penalty as the killing blow.
        var next = NearestEnemy(attacker, a.Target, MeleeReach);
        if (next == null) return;
        s.Cleaves++;
        var attack = Rules.Context(attacker, next, a.Weapon, a.OffHand, Dice);
        attack.Penalty = a.Penalty;
        attack.Kind = great ? AttackKind.GreatCleave : AttackKind.Cleave;
        Resolve(attack, o.Swing);
    }

    /// <summary>An unarmed hit earns a circle kick at another enemy in reach.</summary>
    private void CircleKick(AttackOutcome o)
    {
        var a = o.Context;
        var attacker = a.Attacker;
        // Limited by NUM_CLEAVE_ATTACKS' counterpart NUM_CIRCLE_KICK_ATTACKS per counter window;
        // the kick is made unarmed.
        if (!HasFeat(attacker, FeatCircleKick)) return;
        var s = State(attacker);
        if (s.CircleKicks >= RI("NUM_CIRCLE_KICK_ATTACKS", 1)) return;
        var next = NearestEnemy(attacker, a.Target, MeleeReach);
        if (next == null) return;
        s.CircleKicks++;
        var attack = Rules.Context(attacker, next, null, false, Dice);
        attack.Kind = AttackKind.CircleKick;
        Resolve(attack, o.Swing);
    }

    private Creature NearestEnemy(Creature c, GameObject except, Func<Creature, GameObject, float> reach)
    {
        if (c.Area == null) return null;
        Creature nearest = null;
        float nearestDistance = float.MaxValue;
        foreach (var o in c.Area.Objects)
        {
            // The object to skip is passed in, usually the target just killed or hit.
            if (o is not Creature other || other == c || other == except || other.IsDead || other.IsDestroyed) continue;
            if (!_world.Factions.IsEnemyOf(c, other)) continue;
            float distance = Distance2(c, other);
            // Reach is worked out per pair; on equal distances the first creature found stays.
            if (distance <= reach(c, other) && distance < nearestDistance)
            {
                nearest = other;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    private bool DevastatingCriticalApplies(AttackOutcome o)
    {
        var a = o.Context;
        // Needs creature rules, a creature target and the Devastating Critical feat for the
        // weapon.
        if (Creature is not { } rules || !(a.Target is Creature)) return false;
        if (!rules.HasWeaponFeat(a.Attacker, rules.Stats(a.Weapon), WeaponFeat.DevastatingCritical)) return false;
        // True from the devastating critical event cancels it.
        return !WeaponPlugin.RunDevastatingCriticalEvent(_world, a.Attacker, a.Weapon, a.Target, o.Damage?.Total ?? 0);
    }

    /// <summary>A devastating critical kills a target that fails its Fortitude save.</summary>
    private void DevastatingCritical(AttackOutcome o)
    {
        var a = o.Context;
        if (a.Target is not Creature t) return;
        // Base 10, level 20 and Strength +5 give 10 + 10 + 5 = 25.
        int dc = RI("DEVASTATING_CRITICAL_BASE_DC", 10) + a.Attacker.TotalLevel / 2
            + CreatureRules.AbilityModifier(_world, a.Attacker, AbilityStrength);
        if (SavingThrow(t, SaveFortitude, dc, 0, a.Attacker) == 0)
        {
            o.Feedback.Add("Devastating Critical");
            ApplyEffect(MakeEffect("DEATH", a.Attacker, 1, 1), t, 0);
            o.Killed = HitPoints.IsDead(t);
        }
    }

    /// <summary>A saving throw: 0 failed, 1 succeeded, 2 immune.</summary>
    public int SavingThrow(GameObject target, int save, int dc, int saveType, GameObject versus)
    {
        if (target is Creature c)
        {
            int immunity = CreatureRules.ImmunityForSaveType(saveType);
            // A save type with an immunity lets an immune creature skip the roll with result 2.
            if (immunity > 0 && CreatureRules.IsImmune(_world, c, immunity, versus)) return 2;
        }
        int bonus = CreatureRules.SavingThrow(_world, target, save, saveType, null);
        int roll = Dice.Roll(20);
        // A natural 20 always saves and a natural 1 always fails: bonus 5 against DC 15 saves on
        // 10 and fails on 9.
        return roll == 20 || roll != 1 && roll + bonus >= dc ? 1 : 0;
    }

    public bool SkillCheck(Creature c, int skill, int dc)
        => Dice.Roll(20) + Math.Max(0, CreatureRules.SkillRank(_world, c, skill, false)) >= dc;

    private Effect MakeEffect(string type, GameObject creator, params int[] ints)
    {
        var constants = EffectConstants.Of(_world);
        // Every effect made here is Extraordinary and carries the creator's id.
        var effect = new Effect { Type = constants["EFFECT_TYPE_" + type], SubType = constants.Extraordinary, Creator = creator.Id };
        // Values beyond the effect's integer slots are dropped.
        for (int i = 0; i < ints.Length && i < effect.Ints.Length; i++) effect.Ints[i] = ints[i];
        return effect;
    }

    /// <summary>Applies an effect: instant for zero seconds, permanent for negative ones.</summary>
    private void ApplyEffect(Effect e, GameObject target, float seconds)
    {
        var constants = EffectConstants.Of(_world);
        // Zero seconds is instant, a negative value permanent, anything else temporary; the
        // duration passed on is never negative.
        int duration = seconds == 0 ? constants.Instant : seconds < 0 ? constants.Permanent : constants.Temporary;
        _world.System<EffectSystem>().Apply(e, duration, target, Math.Max(0f, seconds));
    }

    /// <summary>The combat mode the creature's action modes stand for.</summary>
    public static int CombatMode(Creature c)
    {
        var modes = c.ActionModes;
        // Parry outranks every other mode, and the improved form of a mode outranks the plain one.
        if (modes.Contains(ModeParry)) return 1;
        if (modes.Contains(ModeImprovedPowerAttack)) return 3;
        if (modes.Contains(ModePowerAttack)) return 2;
        if (modes.Contains(ModeFlurry)) return 4;
        if (modes.Contains(ModeRapidShot)) return 5;
        if (modes.Contains(ModeImprovedExpertise)) return 7;
        if (modes.Contains(ModeExpertise)) return 6;
        if (modes.Contains(ModeDefensiveCast)) return 8;
        if (modes.Contains(ModeDirtyFighting)) return 9;
        return 0;
    }

    private string Name(GameObject o)
    {
        string name = o.DisplayName(_world.Resources.Talk);
        // An object without a display name is shown by its tag.
        return name.Length > 0 ? name : o.Tag;
    }

    internal static string DamageTypeName(int bit) => bit switch
    {
        1 or 2 or 4 => "Physical",
        8 => "Magical",
        16 => "Acid",
        32 => "Cold",
        64 => "Divine",
        128 => "Electrical",
        256 => "Fire",
        512 => "Negative",
        1024 => "Positive",
        2048 => "Sonic",
        _ => "Physical"
    };

    public List<string> LogLines(AttackOutcome o) => TaggedLogLines(o).Select(l => l.Text).ToList();

    /// <summary>The combat log lines for an attack, each with its feedback kind.</summary>
    public List<(string Text, int Kind)> TaggedLogLines(AttackOutcome o)
    {
        var a = o.Context;
        var lines = new List<(string Text, int Kind)>();
        // An attack that ran out of ammunition logs nothing.
        if (o.OutOfAmmo) return lines;
        if (o.EpicDodged)
        {
            lines.Add((Name(a.Target) + " : Epic Dodge : Attack evaded", 1));
            return lines;
        }
        if (o.CoupDeGrace)
        {
            lines.Add(($"{CoupDeGraceLabel} : {Name(a.Attacker)} attacks {Name(a.Target)} : *{AutomaticHit}* : ({o.Roll} + {o.AttackBonus} = {o.Roll + o.AttackBonus})", 5));
            return lines;
        }
        // The first feedback entry becomes a prefix only for follow-up attacks, special attacks
        // and sneak situations.
        string prefix = o.Feedback.Count > 0
            && (a.Kind != AttackKind.Normal || a.SpecialAttack != 0 || a.SpecialFeat >= 0 || o.SneakSituation)
            ? o.Feedback[0] + " : " : "";
        // Concealment is named first, then parry, deflection, Epic Dodge and criticals, before a
        // plain hit or miss.
        string result = o.Concealed ? $"*target concealed: {o.Concealment}%*" : o.Parried ? "*parried*"
            : o.Deflected ? "*deflected*" : o.EpicDodged ? "*epic dodge*" : o.Critical ? "*critical hit*"
            : o.Hit ? "*hit*" : "*miss*";
        // A bonus of -3 is written as (12 - 3 = 9.
        string bonus = o.AttackBonus < 0 ? $"- {-o.AttackBonus}" : $"+ {o.AttackBonus}";
        string rolls = $"({o.Roll} {bonus} = {o.Roll + o.AttackBonus}";
        if (o.Threat) rolls += $" : Threat Roll: {o.ConfirmRoll} {bonus} = {o.ConfirmRoll + o.AttackBonus}";
        rolls += ")";
        lines.Add(($"{prefix}{Name(a.Attacker)} attacks {Name(a.Target)} : {result} : {rolls}", 5));
        // Damage lines wait for a breakdown, which only exists once Impact has run.
        if (o.Damage == null || o.Breakdown is not { } breakdown) return lines;
        string attacker = Name(a.Attacker), target = Name(a.Target);
        // A plot target logs zero physical damage and the cannot-damage line.
        if (breakdown.Plot)
        {
            lines.Add((attacker + " damages " + target + ": 0 (0 Physical)", 3));
            if (o.CriticalImmune) lines.Add((target + " : " + ImmuneCriticals, 1));
            if (o.SneakImmune) lines.Add((target + " : " + ImmuneSneak, 1));
            lines.Add((CannotDamage, 11));
            return lines;
        }
        int total = breakdown.Dealt.Values.Sum();
        if (total > 0)
        {
            // Physical types sort first and the rest by bit, and each group merges under its name,
            // so slashing and piercing add up as Physical.
            var parts = breakdown.Dealt
                .OrderBy(kv => (kv.Key & 7) != 0 ? 0 : kv.Key)
                .GroupBy(kv => DamageTypeName(kv.Key))
                .Select(g => $"{g.Sum(kv => kv.Value)} {g.Key}");
            lines.Add(($"{attacker} damages {target}: {total} ({string.Join(" ", parts)})", 3));
        }
        if (o.CriticalImmune) lines.Add((target + " : " + ImmuneCriticals, 1));
        if (o.SneakImmune) lines.Add((target + " : " + ImmuneSneak, 1));
        if (breakdown.Reduction > 0) lines.Add(($"{target} : Damage Reduction absorbs {breakdown.Reduction} damage", 1));
        if (breakdown.Resistance > 0) lines.Add(($"{target} : Damage Resistance absorbs {breakdown.Resistance} damage", 1));
        foreach (var group in breakdown.Immunity.GroupBy(kv => DamageTypeName(kv.Key)))
            lines.Add(($"{target} : Damage Immunity absorbs {group.Sum(kv => kv.Value)} point(s) of {group.Key}", 1));
        // A hit that dealt nothing also gets the cannot-damage line.
        if (total <= 0) lines.Add((CannotDamage, 11));
        return lines;
    }

    /// <summary>Sends the attack to the clients and its log lines to the players who see it;
    /// a pending attack is sent without lines until it lands.</summary>
    private void Report(AttackOutcome o)
    {
        var a = o.Context;
        // A pending attack that has not landed is sent without log lines.
        bool pending = o.Pending && !o.Landed;
        var lines = pending ? new List<(string Text, int Kind)>() : TaggedLogLines(o);
        var texts = lines.Select(l => l.Text).ToList();
        if (_world.Output is { } output)
        {
            // The first report of a delayed attack goes out as attack and its landing as
            // attack-impact; an immediate attack is sent once as attack.
            output.Notify(o.Pending && o.Landed ? "attack-impact" : "attack", a.Attacker, new
            {
                Pending = pending,
                Attacker = a.Attacker.Id,
                Target = a.Target.Id,
                Hit = o.Hit,
                Critical = o.Critical,
                Roll = o.Roll,
                AttackBonus = o.AttackBonus,
                ArmorClass = o.ArmorClass,
                Damage = o.Damage?.Total ?? 0,
                Ranged = a.Ranged,
                Animation = o.Animation,
                Dealt = o.Dealt,
                DamageTypes = o.Damage?.ByType.Where(kv => kv.Value > 0)
                    .ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) ?? new Dictionary<string, int>(),
                Power = o.Damage?.Power ?? 0,
                Threat = o.Threat,
                ConfirmRoll = o.ConfirmRoll,
                Concealment = o.Concealment,
                Concealed = o.Concealed,
                Parried = o.Parried,
                Deflected = o.Deflected,
                EpicDodge = o.EpicDodged,
                Sneak = o.Damage?.Sneak ?? 0,
                DeathAttack = o.Damage?.DeathAttack ?? false,
                Killed = o.Killed,
                CoupDeGrace = o.CoupDeGrace,
                OffHand = a.OffHand,
                Weapon = a.Weapon?.Id ?? GameObject.InvalidId,
                Kind = a.Kind.ToString().ToLowerInvariant(),
                SpecialAttack = a.SpecialAttack,
                Swing = o.Swing,
                Feedback = o.Feedback,
                Lines = texts,
                Sounds = AttackSounds(o),
            });
        }
        // Log lines go to each player who should see the attack; the cannot-damage line only to
        // the attacker's player master.
        if (!a.ShowFeedback || pending) return;
        var master = AssociateService.PlayerMaster(_world, a.Attacker);
        foreach (var player in AssociateService.AttackFeedbackPlayers(_world, a.Attacker, a.Target))
            foreach (var (text, kind) in lines)
                if (text != CannotDamage || player == master) _world.Output?.SendFeedback(player, text, kind);
    }

    private string Animation(AttackContext a)
    {
        // Ranged attacks use the stance's shot animation, or a thrown or bow shot by default.
        if (a.Kind == AttackKind.Whirlwind) return "whirlwind";
        var stance = StanceOf(a.Attacker);
        if (a.Ranged) return stance.Shot.Length > 0 ? stance.Shot : a.Thrown ? "throwr" : "bowshot";
        var baseItems = _world.Resources.TwoDA("baseitems");
        // The variant is drawn from the shared random generator, not Dice, so animation choice
        // takes no combat rolls.
        int variant = Random.Shared.Next(1 << 20);
        var appearance = _world.Resources.TwoDA("appearance");
        int row = a.Attacker.AppearanceType;
        // Creatures whose model type uses the creature set pick a swing from weapon, distance and
        // preferred attack distance.
        if (WeaponStances.CreatureSet(appearance.Get(row, "MODELTYPE")))
            return WeaponStances.CreatureSwing(baseItems, a.Weapon?.BaseItem ?? -1, variant,
                Distance2(a.Attacker, a.Target), appearance.GetFloat(row, "PREFATCKDIST", 1f));
        if (a.OffHand) return stance.Prefix + "slasho";
        return WeaponStances.Swing(stance, baseItems, a.Weapon?.BaseItem ?? -1, variant);
    }

    public WeaponStances.Stance StanceOf(Creature c)
    {
        // The stance depends on size and the base items in both hands, -1 for an empty hand.
        int baseItem(int slot) => c.Equipment.GetValueOrDefault(slot) is { } item ? item.BaseItem : -1;
        return WeaponStances.For(_world.Resources.TwoDA("baseitems"), c.Size, baseItem(SlotRightHand),
            baseItem(SlotLeftHand), null);
    }

    /// <summary>A scripted cleave at the nearest enemy in reach.</summary>
    public bool CleaveAttack(Creature c)
    {
        // A scripted cleave needs a live target of its own; it neither checks nor counts the
        // Cleave limit.
        if (Creature is not { } rules || c.IsDead || !IsInCombat(c) || !CanAttack(c)) return false;
        bool great = HasFeat(c, FeatGreatCleave);
        if (!great && !HasFeat(c, FeatCleave)) return false;
        var weapon = rules.Weapons(c).Primary;
        if (weapon != null && rules.Stats(weapon).Ranged) return false;
        var target = NearestEnemy(c, null, MeleeReach);
        if (target == null) return false;
        var attack = Rules.Context(c, target, weapon, false, Dice);
        attack.Kind = great ? AttackKind.GreatCleave : AttackKind.Cleave;
        Resolve(attack);
        return true;
    }

    /// <summary>Gives every creature that threatens the provoker (or only the one given) an
    /// attack of opportunity.</summary>
    public void BroadcastAttackOfOpportunity(Creature provoker, Creature single)
    {
        if (provoker.Area == null) return;
        // With a single creature given, only that one is tried, and it still has to threaten the
        // provoker.
        var candidates = single == null ? provoker.Area.Objects.ToList() : new List<GameObject> { single };
        foreach (var o in candidates)
            if (o is Creature c && c != provoker && Threatens(c, provoker)) AttackOfOpportunity(c, provoker);
    }

    public bool IsFlanking(Creature c, Creature target)
    {
        if (Creature is not { } rules) return false;
        // A context is built only to read whether the target is flanked; no attack is made.
        var attack = Rules.Context(c, target, rules.Weapons(c).Primary, false, Dice);
        return attack.Flanked;
    }

    /// <summary>
    /// A creature without a live target counts as flat-footed.
    /// </summary>
    public bool IsFlatFooted(Creature c) => TargetOf(c) == GameObject.InvalidId;

    /// <summary>A cleave after a kill made outside an attack.</summary>
    public bool QueueCleave(Creature attacker, GameObject killed)
    {
        if (attacker.IsDead || Creature is not { } rules) return false;
        bool great = HasFeat(attacker, FeatGreatCleave);
        if (!great && !HasFeat(attacker, FeatCleave)) return false;
        var s = State(attacker);
        // Counts against the Cleave limit like a cleave from an attack; the ranged check here uses
        // the inventory's weapon rules.
        if (!great && s.Cleaves >= RI("NUM_CLEAVE_ATTACKS", 1)) return false;
        var weapon = rules.Weapons(attacker).Primary;
        if (weapon != null && _world.Inventory.Rules.IsRangedWeapon(weapon.BaseItem)) return false;
        var next = NearestEnemy(attacker, killed, MeleeReach);
        if (next == null || next == killed) return false;
        s.Cleaves++;
        var attack = Rules.Context(attacker, next, weapon, false, Dice);
        attack.Kind = great ? AttackKind.GreatCleave : AttackKind.Cleave;
        Resolve(attack);
        return true;
    }

    /// <summary>The sounds the attack makes: the swing or shot, then the hit on the target's
    /// armour, a critical, a parry or a miss.</summary>
    public string[] AttackSounds(AttackOutcome o)
    {
        var a = o.Context;
        var sounds = _world.Resources.TwoDA("weaponsounds");
        int row = WeaponSoundRow(a, o.Animation);
        string sound(string column)
        {
            string value = sounds.Get(row, column);
            // An empty cell or **** counts as no sound.
            return value is { Length: > 0 } && value != "****" ? value : "";
        }
        string either(string first, string second) => Random.Shared.Next(2) == 0 ? sound(first) : sound(second);
        var list = new List<string>();
        // A ranged attack always starts with a whoosh from one of the two miss columns.
        if (a.Ranged) list.Add(either("Miss0", "Miss1"));
        if (o.Hit)
        {
            string armour = ArmourSoundColumn(a.Target);
            list.Add(sound(armour + "0"));
            list.Add(sound(armour + "1"));
            if (o.Critical) list.Add(sound("Critical0"));
        }
        else if (o.Parried) list.Add(sound("Parry0"));
        else if (!a.Ranged) list.Add(either("Miss0", "Miss1"));
        // Empty sounds are dropped, and a sound listed twice is kept once.
        return list.Where(s => s.Length > 0).Distinct().ToArray();
    }

    private int WeaponSoundRow(AttackContext a, string animation)
    {
        // A weapon's material type picks the row; without one, the creature's sound set and the
        // animation's ending choose the column.
        if (a.Weapon != null) return _world.Resources.TwoDA("baseitems").GetInt(a.Weapon.BaseItem, "WeaponMatType", 0);
        int soundSet = _world.Resources.TwoDA("appearance").GetInt(a.Attacker.AppearanceType, "SOUNDAPPTYPE", 0);
        string column = animation.EndsWith("slashl") ? "WeapTypeL"
            : animation.EndsWith("slashr") ? "WeapTypeR"
            : animation.EndsWith("closel") ? "WeapTypeClsLw"
            : animation.EndsWith("closeh") ? "WeapTypeClsH"
            : animation.EndsWith("reach") ? "WeapTypeRch"
            : "WeapTypeS";
        return _world.Resources.TwoDA("appearancesndset").GetInt(soundSet, column, 0);
    }

    private string ArmourSoundColumn(GameObject target)
    {
        // Placeables and doors sound like wood.
        if (target is not Creature c) return "Wood";
        int soundSet = _world.Resources.TwoDA("appearance").GetInt(c.AppearanceType, "SOUNDAPPTYPE", 0);
        string armour = _world.Resources.TwoDA("appearancesndset").Get(soundSet, "ArmorType").ToLowerInvariant();
        // A sound set without an armour type falls back on base armour AC: 6 and up is plate, 4
        // and up chain, below that leather.
        if (armour is "" or "****")
        {
            int ac = CreatureRules.ArmourBaseAC(_world, c);
            return ac >= 6 ? "Plate" : ac >= 4 ? "Chain" : "Leather";
        }
        return armour switch
        {
            "chain" => "Chain",
            "plate" => "Plate",
            "stone" or "crystal" => "Stone",
            "wood" => "Wood",
            "chitin" => "Chitin",
            "scale" => "Scale",
            "ethereal" => "Ethereal",
            _ => "Leather"
        };
    }

    /// <summary>
    /// Only the feats listed in AttackFeats count.
    /// </summary>
    public static bool IsAttackFeat(int feat) => AttackFeats.Contains(feat);

    /// <summary>
    /// Uses an attack feat: attacks the target and arms the feat for the next round's first
    /// attack, unless a round is already under way.
    /// </summary>
    public static bool TryUseCombatFeat(World world, Creature c, int feat, int subFeat, uint target)
    {
        // Anything outside AttackFeats is left for other code; true means the feat was taken here,
        // even with no valid victim.
        if (!IsAttackFeat(feat)) return false;
        var combat = world.System<CombatSystem>();
        var victim = world.Get(target) ?? world.Get(combat.TargetOf(c));
        if (victim == null || victim == c || victim.Area != c.Area) return true;
        combat.Attack(c, victim);
        var s = combat.State(c);
        // A round past its first attack but not over only gets the attack; the feat is not armed.
        if (s.RoundStart >= 0 && s.NextAttack > 0 && s.NextAttack < s.Plan.Count) return true;
        s.PendingFeat = feat;
        s.PendingSubFeat = subFeat;
        return true;
    }

    private void ApplyPendingFeat(AttackContext a, int feat, int subFeat)
    {
        a.SpecialFeat = feat;
        // Called Shot aims at the arm for subfeat 2 and at the leg otherwise.
        int special = feat switch
        {
            FeatKnockdown => SpecialKnockdown,
            FeatImprovedKnockdown => SpecialImprovedKnockdown,
            FeatDisarm => SpecialDisarm,
            FeatImprovedDisarm => SpecialImprovedDisarm,
            FeatCalledShot => subFeat == 2 ? SpecialCalledShotArm : SpecialCalledShotLeg,
            FeatSap => SpecialSap,
            FeatStunningFist => SpecialStunningFist,
            _ => 0
        };
        // A ranged attack drops any special attack; Quivering Palm needs an unarmed attack. Smite
        // feats keep the feat with no special attack.
        if (a.Ranged && special != 0) a.SpecialFeat = -1;
        else if (feat == FeatQuiveringPalm && !a.Unarmed) a.SpecialFeat = -1;
        else a.SpecialAttack = special;
    }

    private static string SpecialName(AttackContext a) => a.SpecialAttack switch
    {
        SpecialKnockdown => "Knockdown",
        SpecialImprovedKnockdown => "Improved Knockdown",
        SpecialDisarm => "Disarm",
        SpecialImprovedDisarm => "Improved Disarm",
        SpecialCalledShotLeg => "Called Shot: Leg",
        SpecialCalledShotArm => "Called Shot: Arm",
        SpecialSap => "Sap",
        SpecialStunningFist => "Stunning Fist",
        _ => a.SpecialFeat switch
        {
            FeatSmiteEvil => "Smite Evil",
            FeatSmiteGood => "Smite Good",
            FeatQuiveringPalm => "Quivering Palm",
            _ => null
        }
    };

    private void SpecialAttackMissed(AttackOutcome o)
    {
    }

    /// <summary>The effect of a special attack that hit.</summary>
    private void SpecialAttackHit(AttackOutcome o)
    {
        // The attack roll plus attack bonus is the check that Discipline must meet to resist.
        var a = o.Context;
        if (a.Target is not Creature t) return;
        var attacker = a.Attacker;
        int check = o.Roll + o.AttackBonus;
        switch (a.SpecialAttack)
        {
            case SpecialKnockdown:
            case SpecialImprovedKnockdown:
            {
                if (CreatureRules.IsImmune(_world, t, 28, attacker))
                {
                    o.Feedback.Add("Immune to Knockdown");
                    break;
                }
                // Knockdown reaches targets one size larger and Improved Knockdown two: a size 3
                // attacker knocks down up to size 4, or 5 with the improved feat.
                int largest = attacker.Size + (a.SpecialAttack == SpecialImprovedKnockdown ? 2 : 1);
                if (t.Size > largest)
                {
                    o.Feedback.Add("Target too large");
                    break;
                }
                // Each size step the target is larger makes resisting easier: one step, with the
                // default modifier 4, lowers a check of 20 to 16.
                int sizeModifier = (t.Size - attacker.Size) * RI("KNOCKDOWN_CREATURE_SIZE_MODIFIER", 4);
                if (SkillCheck(t, SkillDiscipline, check - sizeModifier))
                {
                    o.Feedback.Add("Discipline: resisted");
                }
                else
                {
                    ApplyEffect(MakeEffect("KNOCKDOWN", attacker), t, RF("KNOCKDOWN_EFFECT_DURATION", 6f));
                    o.Feedback.Add("Knocked Down");
                }
                break;
            }
            case SpecialDisarm:
            case SpecialImprovedDisarm:
            {
                var weapon = t.Equipment.GetValueOrDefault(SlotRightHand);
                // A target with nothing in the right hand, marked not disarmable, or holding a
                // plot weapon cannot be disarmed.
                if (weapon == null || !t.Disarmable || weapon.Plot)
                {
                    o.Feedback.Add("Cannot be disarmed");
                    break;
                }
                var disarm = NwnxEvent.Begin(_world, "NWNX_ON_DISARM", t)?
                    .Add("DISARMER_OBJECT_ID", attacker)
                    .Add("FEAT_ID", a.SpecialAttack == SpecialImprovedDisarm ? FeatImprovedDisarm : FeatDisarm);
                // True from the disarm event cancels it and reports a false result.
                if (disarm?.Before() == true)
                {
                    disarm.Add("ACTION_RESULT", false).After();
                }
                else if (SkillCheck(t, SkillDiscipline, check))
                {
                    o.Feedback.Add("Discipline: resisted");
                    disarm?.Add("ACTION_RESULT", false).After();
                }
                else
                {
                    Disarm(t, weapon);
                    o.Feedback.Add("Disarmed");
                    disarm?.Add("ACTION_RESULT", true).After();
                }
                break;
            }
            case SpecialCalledShotLeg:
                if (SkillCheck(t, SkillDiscipline, check))
                {
                    o.Feedback.Add("Discipline: resisted");
                }
                else
                {
                    ApplyEffect(MakeEffect("ABILITY_DECREASE", attacker, AbilityDexterity,
                        RI("CALLED_SHOT_LEG_ABILITY_PENALTY", 2)), t, RF("CALLED_SHOT_EFFECT_DURATION", 24f));
                    ApplyEffect(MakeEffect("MOVEMENT_SPEED_DECREASE", attacker,
                        RI("CALLED_SHOT_LEG_MOVEMENT_PENALTY", 20)), t, RF("CALLED_SHOT_EFFECT_DURATION", 24f));
                    o.Feedback.Add("Leg Wounded");
                }
                break;
            case SpecialCalledShotArm:
                if (SkillCheck(t, SkillDiscipline, check))
                {
                    o.Feedback.Add("Discipline: resisted");
                }
                else
                {
                    ApplyEffect(MakeEffect("ATTACK_DECREASE", attacker, RI("CALLED_SHOT_ARM_ATTACK_PENALTY", 2), 0),
                        t, RF("CALLED_SHOT_EFFECT_DURATION", 24f));
                    o.Feedback.Add("Arm Wounded");
                }
                break;
            case SpecialSap:
                if (SkillCheck(t, SkillDiscipline, check))
                {
                    o.Feedback.Add("Discipline: resisted");
                }
                else
                {
                    ApplyEffect(MakeEffect("DAZED", attacker), t, RF("SAP_EFFECT_DURATION", 12f));
                    o.Feedback.Add("Dazed");
                }
                break;
            case SpecialStunningFist:
            {
                if (Rules.IsCriticalImmune(a))
                {
                    o.Feedback.Add("Immune to Stunning Fist");
                    break;
                }
                // The DC starts from MonkDC, and only the highest Epic Improved Stunning Fist feat
                // held adds to it.
                int dc = MonkDC(attacker, RI("STUNNING_FIST_BASE_SAVE_DC", 10));
                for (int feat = FeatEpicImprovedStunningFistLast; feat >= FeatEpicImprovedStunningFistFirst; feat--)
                    if (HasFeat(attacker, feat))
                    {
                        // The third feat in the range gives rank 3 and a fallback bonus of 6.
                        int rank = feat - FeatEpicImprovedStunningFistFirst + 1;
                        dc += RI($"EPIC_IMPROVED_STUNNING_FIST_DC_BONUS_{rank}", 2 * rank);
                        break;
                    }
                if (SavingThrow(t, SaveFortitude, dc, 0, attacker) != 0)
                {
                    o.Feedback.Add("Fortitude: resisted");
                }
                else
                {
                    ApplyEffect(MakeEffect("STUNNED", attacker), t, RF("STUNNING_FIST_EFFECT_DURATION", 6f));
                    o.Feedback.Add("Stunned");
                }
                break;
            }
        }
        if (a.SpecialFeat == FeatQuiveringPalm)
        {
            // The target's total level must stay below the monk level, taken as at least 1.
            int monk = CreatureRules.ClassLevel(attacker, ClassMonk);
            if (Rules.IsCriticalImmune(a) || t.TotalLevel >= Math.Max(1, monk))
                o.Feedback.Add("Quivering Palm: no effect");
            else if (SavingThrow(t, SaveFortitude, MonkDC(attacker, RI("QUIVERING_PALM_BASE_DC", 10)), 0, attacker) != 0)
                o.Feedback.Add("Fortitude: resisted");
            else
            {
                ApplyEffect(MakeEffect("DEATH", attacker, 1, 1), t, 0);
                o.Killed = HitPoints.IsDead(t);
            }
        }
    }

    /// <summary>A monk ability's DC: the base plus half the monk level (or total level) and the
    /// Wisdom modifier.</summary>
    private int MonkDC(Creature c, int baseDc)
    {
        int monk = CreatureRules.ClassLevel(c, ClassMonk);
        // Monk level 10, Wisdom +4 and base 10 give 10 + 5 + 4 = 19; a creature with no monk
        // levels uses its total level.
        return baseDc + (monk > 0 ? monk : c.TotalLevel) / 2 + CreatureRules.AbilityModifier(_world, c, AbilityWisdom);
    }

    /// <summary>The weapon drops to the ground if it can, otherwise it is unequipped.</summary>
    private void Disarm(Creature t, Item weapon)
    {
        var inventory = _world.Inventory;
        // A droppable, uncursed weapon falls at the target's feet in its area; anything else is
        // only unequipped.
        if (weapon.Droppable && !weapon.Cursed && t.Area != null) inventory.Drop(weapon, t.Location, t);
        else inventory.Unequip(t, weapon, null, false);
        _world.MarkChanged(t);
    }

    /// <summary>A whirlwind attack on every enemy in range, nearest first, using up the
    /// rest of the round.</summary>
    public List<AttackOutcome> Whirlwind(Creature c, bool improved, bool feedback)
    {
        var outcomes = new List<AttackOutcome>();
        if (c.Area == null || !CanAttack(c) || Creature is not { } rules) return outcomes;
        var weapon = rules.Weapons(c).Primary;
        if (weapon != null && rules.Stats(weapon).Ranged) return outcomes;
        // The default range is 2, or 4 for Improved Whirlwind Attack.
        float range = RF(improved ? "IMPROVED_WHIRLWIND_ATTACK_RANGE" : "WHIRLWIND_ATTACK_RANGE", improved ? 4f : 2f);
        // The current target counts even if not an enemy, and the range is measured to the edges:
        // two size 3 creatures add 0.45 each, so 2 + 0.9 = 2.9.
        var targets = c.Area.Objects.OfType<Creature>()
            .Where(o => o != c && !o.IsDead && !o.IsDestroyed
                && (_world.Factions.IsEnemyOf(c, o) || TargetOf(c) == o.Id)
                && Distance2(c, o) <= range + Radius(c) + Radius(o))
            .OrderBy(o => Distance2(c, o))
            .ToList();
        // The round's six seconds are shared among the targets: three targets get 2 seconds each.
        float swing = RoundSeconds / Math.Max(1, targets.Count);
        bool first = true;
        foreach (var target in targets)
        {
            var attack = Rules.Context(c, target, weapon, false, Dice);
            attack.Kind = AttackKind.Whirlwind;
            // Only the first strike gets the whirlwind animation; later ones carry an empty one,
            // which Resolve keeps instead of choosing a swing.
            attack.Animation = first ? "whirlwind" : "";
            attack.ShowFeedback = feedback;
            first = false;
            outcomes.Add(Resolve(attack, swing));
        }
        var s = State(c);
        // Uses up the rest of the planned attacks this round.
        s.NextAttack = s.Plan.Count;
        return outcomes;
    }

    /// <summary>How far a shooter backs away from its target.</summary>
    private float BackStepRange(Creature c, GameObject target)
    {
        // Only against a target holding a ranged weapon do the appearance distances apply: 1.5
        // plus 0.3 is 1.8. Otherwise the fixed range is used.
        if (target is not Creature t || Creature is not { } rules || rules.Weapons(t).Primary is not { } weapon
            || !rules.Stats(weapon).Ranged)
            return RangedBackStepRange;
        var appearance = _world.Resources.TwoDA("appearance");
        return appearance.GetFloat(c.AppearanceType, "PREFATCKDIST", 1.5f)
            + appearance.GetFloat(t.AppearanceType, "HITDIST", 0.3f);
    }

    /// <summary>
    /// Plans the steps a creature takes between its rounds' attacks: a non-player shooter too
    /// close to a creature backs away, a melee fighter steps around its target.
    /// </summary>
    private void PlanSteps(Creature c, CombatState s, GameObject target, bool ranged)
    {
        s.StepsPlanned = true;
        s.StepTimes.Clear();
        // Only non-player shooters back away, and only when closer than the back-step range less
        // 0.05.
        s.BackStep = ranged && !c.IsPC && target is Creature && Distance2(c, target) < BackStepRange(c, target) - 0.05f;
        // A round of one attack gets two steps, of two attacks one, and of more none.
        int steps = (s.BackStep || !ranged && target is Creature)
            ? (s.Plan.Count <= 1 ? 2 : s.Plan.Count == 2 ? 1 : 0) : 0;
        // A shooter whose target fights back is cut to one step once in four rounds.
        if (s.BackStep && TargetOf(target) == c.Id && Random.Shared.Next(4) == 0) steps = Math.Min(steps, 1);
        // Back steps start 2.2 to 3.4 seconds from now, side steps 0.4 to 2.6, then follow 0.6 to
        // 1.5 apart; none come later than 0.3 seconds before the round ends.
        double at = _world.Time + (s.BackStep
            ? 2.2 + Random.Shared.NextDouble() * 1.2
            : 0.4 + Random.Shared.NextDouble() * 2.2);
        double latest = s.RoundStart + s.RoundLength - 0.3;
        for (int i = 0; i < steps && at <= latest; i++)
        {
            s.StepTimes.Add(at);
            at += 0.6 + Random.Shared.NextDouble() * 0.9;
        }
        s.StepSign = Random.Shared.Next(2) == 0 ? 1 : -1;
    }

    private void StepAround(Creature c, CombatState s, GameObject target, double now)
    {
        // A creature that cannot move takes no steps.
        if (CreatureRules.MovementSpeedFactor(_world, c) <= 0f) return;
        if (s.StepTimes.Count == 0 || now < s.StepTimes[0]) return;
        s.StepTimes.RemoveAt(0);
        // After the first step, one step in four flips the direction.
        if (s.StepsTaken++ > 0 && Random.Shared.Next(4) == 0) s.StepSign = -s.StepSign;
        // Steps only while nothing but an attack is at the head of the queue; a due step is used
        // up either way.
        if (c.Actions.Count == 0 || c.Actions[0].ActionType == 3 /* attacking */)
        {
            if (s.BackStep) BackStep(c, target);
            else SideStep(c, target, ref s.StepSign);
        }
    }

    private void BackStep(Creature c, GameObject target)
    {
        var area = c.Area;
        if (area == null) return;
        var away = new Vector2(c.Position.X - target.Position.X, c.Position.Y - target.Position.Y);
        float distance = away.Length();
        // Steps back as far as the back-step range allows, at most 0.8: range 1.8 and distance 1.2
        // give 0.6. Under 0.05 there is no step.
        float step = Math.Min(CombatStep, BackStepRange(c, target) - distance);
        if (step < 0.05f) return;
        // A creature standing on its target backs away opposite its facing.
        away = distance < 0.05f ? new Vector2(-MathF.Cos(c.Facing), -MathF.Sin(c.Facing)) : away / distance;
        float x = c.Position.X + away.X * step;
        float y = c.Position.Y + away.Y * step;
        // The spot must have ground within 2 of the current height and free personal space;
        // otherwise the creature stays put.
        if (area.Walkmesh.GroundHeight(x, y, c.Position.Z, 2f, false, false, false) is not { } z
            || !PersonalSpace.Free(_world, area, c, x, y, z, target as Creature, false)) return;
        var from = c.Position;
        float before = c.Facing;
        c.Position = new Vector3(x, y, z);
        c.Facing = MathF.Atan2(target.Position.Y - y, target.Position.X - x);
        KeepStandFacing(c, before, from);
        area.CreatureGrid.Update(c);
        _world.Output?.Notify("creature-bump", c, new
        {
            From = new[] { from.X, from.Y, from.Z }, To = new[] { x, y, z },
            Facing = c.Facing, ClipFacing = c.Facing, Face = target.Id
        });
        _world.MarkChanged(c);
    }

    private void KeepStandFacing(Creature c, float before, Vector3 from)
    {
        var s = State(c);
        // Only the first step off the stand records it; later steps just move StandPos.
        if (s.StandFacing == null)
        {
            s.StandFacing = before;
            s.StandOrigin = from;
        }
        s.StandPos = c.Position;
    }

    /// <summary>A step around the target at the same distance, the other way if the first
    /// spot is blocked.</summary>
    private void SideStep(Creature c, GameObject target, ref int sign)
    {
        var area = c.Area;
        if (area == null) return;
        var offset = new Vector2(c.Position.X - target.Position.X, c.Position.Y - target.Position.Y);
        float distance = offset.Length();
        // Closer than 0.3 to the target there is no step.
        if (distance < 0.3f) return;
        float angle = MathF.Atan2(offset.Y, offset.X);
        // The arc makes each step a chord of 0.8: at distance 1 the arc is 2·asin(0.4), about 0.82
        // radians.
        float arc = 2f * MathF.Asin(Math.Min(1f, 0.4f / distance));
        for (int attempt = 0; attempt < 2; attempt++)
        {
            float around = angle + sign * arc;
            float x = target.Position.X + distance * MathF.Cos(around);
            float y = target.Position.Y + distance * MathF.Sin(around);
            if (area.Walkmesh.GroundHeight(x, y, c.Position.Z, 2f, false, false, false) is { } z
                && PersonalSpace.Free(_world, area, c, x, y, z, target as Creature, false))
            {
                var from = c.Position;
                float before = c.Facing;
                c.Position = new Vector3(x, y, z);
                c.Facing = MathF.Atan2(target.Position.Y - y, target.Position.X - x);
                KeepStandFacing(c, before, from);
                area.CreatureGrid.Update(c);
                // The client is given the facing from the middle of the path towards the target.
                float pathFacing = MathF.Atan2(target.Position.Y - (from.Y + y) / 2f, target.Position.X - (from.X + x) / 2f);
                _world.Output?.Notify("creature-bump", c, new
                {
                    From = new[] { from.X, from.Y, from.Z }, To = new[] { x, y, z },
                    Facing = c.Facing, ClipFacing = pathFacing, Face = target.Id
                });
                _world.MarkChanged(c);
                return;
            }
            // The first spot is blocked, so the other way is tried; the flipped sign stays for
            // later steps.
            sign = -sign;
        }
    }

    /// <summary>A touch attack: 0 miss, 1 hit, 2 critical hit.</summary>
    public int TouchAttack(Creature attacker, GameObject target, bool ranged, bool feedback)
    {
        var a = Rules.Context(attacker, target, null, false, Dice);
        a.Touch = true;
        a.Ranged = ranged;
        // Touch attacks are prepared by the rules before the bonus and AC are read.
        Rules.Prepare(a);
        int bonus = Rules.AttackBonus(a);
        int ac = Rules.ArmorClass(a);
        int roll = Dice.Roll(20);
        bool hit = roll == 20 || roll != 1 && roll + bonus >= ac;
        string result = hit ? "*hit*" : "*miss*";
        if (hit)
        {
            int concealment = Rules.Concealment(a);
            if (concealment > 0)
            {
                int miss = Dice.Roll(100);
                if (miss <= concealment && HasFeat(attacker, FeatBlindFight)) miss = Dice.Roll(100);
                if (miss <= concealment)
                {
                    hit = false;
                    result = $"*target concealed: {concealment}%*";
                }
            }
        }
        int outcome = hit ? 1 : 0;
        // Only a natural 20 can threaten a critical, and a critical-immune target cannot take one.
        if (hit && roll == 20 && !Rules.IsCriticalImmune(a))
        {
            int confirm = Dice.Roll(20);
            if (confirm == 20 || confirm + bonus >= ac)
            {
                outcome = 2;
                result = "*critical hit*";
            }
        }
        if (feedback)
        {
            string line = $"{Name(attacker)} attempts {(ranged ? "Touch Attack (Ranged)" : "Touch Attack (Melee)")} on {Name(target)} : {result} : ({roll} + {bonus} = {roll + bonus})";
            // An attacker touching itself gets the line once.
            foreach (var c in new[] { attacker, target as Creature }.Distinct())
                if (c != null && c.IsPC) _world.Output?.SendFeedback(c, line, 13);
        }
        return outcome;
    }

    /// <summary>The on-hit status properties by subtype: the effect, the saving throw and the
    /// save type.</summary>
    private static readonly Dictionary<int, (string Effect, int Save, int SaveType)> OnHitTable = new()
    {
        [0] = ("SLEEP", 3, 1),
        [1] = ("STUNNED", 3, 1),
        [2] = ("PARALYZE", 3, 1),
        [3] = ("CONFUSED", 3, 1),
        [5] = ("DAZED", 3, 1),
        [6] = ("DOOM", 3, 1),
        [7] = ("FRIGHTENED", 3, 4),
        [9] = ("SLOW", 3, 0),
        [14] = ("SILENCE", 3, 0),
        [15] = ("DEAF", 1, 0),
        [16] = ("BLINDNESS", 1, 0),
        [17] = ("NEGATIVELEVEL", 1, 10),
        [18] = ("ABILITY_DECREASE", 1, 0),
        [19] = ("POISON", -1, 0),
        [20] = ("DISEASE", -1, 0),
        [21] = ("DEATH", 1, 11),
        [22] = ("DEATH", 1, 11),
        [23] = ("DEATH", 1, 11),
        [24] = ("DEATH", 1, 11),
    };

    /// <summary>
    /// The feats TryUseCombatFeat accepts; smite feats and Quivering Palm are among them without a
    /// special attack code.
    /// </summary>
    private static readonly HashSet<int> AttackFeats =
    [
        FeatKnockdown, FeatImprovedKnockdown, FeatDisarm, FeatImprovedDisarm, FeatCalledShot, FeatSap,
        FeatStunningFist, FeatSmiteEvil, FeatSmiteGood, FeatQuiveringPalm
    ];
}
