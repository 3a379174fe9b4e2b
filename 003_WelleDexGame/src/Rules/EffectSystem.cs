using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Combat;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;
using WelleDex.Game.Society;

namespace WelleDex.Game.Rules;

/// <summary>
/// Applies gameplay effect lists to objects.
/// Linked effects land and expire together (UniqueId/LinkId); ScriptId survives every copy;
/// hidden effects are not reported; instant effects run once, temporary and permanent ones ride
/// the clock. Poisons, diseases, dying, control conditions, polymorph forms, summons, swarms,
/// areas of effect and temporary item properties are stepped here.
/// </summary>
public sealed class EffectSystem : IWorldSystem
{
    /// <summary>
    /// The conditions that clear the action queue of a creature they land on.
    /// </summary>
    private static readonly string[] ClearOnLand =
    [
        "PARALYZE", "STUNNED", "SLEEP", "PETRIFY", "KNOCKDOWN", "CONFUSED", "DOMINATED",
        "CUTSCENE_PARALYZE", "FRIGHTENED", "CHARMED", "TURNED", "DAZED"
    ];

    /// <summary>
    /// The conditions that take command of the creature: it stops being commandable while one holds.
    /// </summary>
    private static readonly string[] LockNow =
    [
        "PARALYZE", "STUNNED", "SLEEP", "PETRIFY", "KNOCKDOWN", "CONFUSED", "DOMINATED",
        "CUTSCENE_PARALYZE", "CUTSCENE_DOMINATED", "FRIGHTENED", "CHARMED", "TURNED"
    ];

    /// <summary>Those conditions lock the creature only once the current step is over.</summary>
    private static readonly string[] LockLater = ["FRIGHTENED", "CHARMED", "TURNED"];

    private sealed class DyingDrain
    {
        public float Change;
    }

    private readonly World _world;
    /// <summary>
    /// Objects that may hold effects; Step drops them once they are destroyed or empty.
    /// </summary>
    private readonly HashSet<GameObject> _tracked = new();
    private readonly HashSet<Item> _tempProperties = new();
    private readonly List<AreaOfEffect> _aoes = new();
    /// <summary>
    /// One counter serves unique ids, script ids and link ids. It starts from 1, so 0 always means
    /// none.
    /// </summary>
    private long _nextId;

    /// <summary>Dying-change steps taken per second once a bracket's own clock has run out.</summary>
    private const float DyingDrainRate = 125f;
    /// <summary>
    /// Effects whose OnApplied is running; removal on death passes over them.
    /// </summary>
    private readonly HashSet<Effect> _applying = new();
    private readonly HashSet<uint> _hpPending = new();
    /// <summary>
    /// Per creature, the change a removed permanent bracket still drains while the creature is
    /// dying.
    /// </summary>
    private readonly Dictionary<uint, DyingDrain> _dyingDrain = new();
    /// <summary>Objects this system has made uncommandable.</summary>
    private readonly HashSet<uint> _locked = new();
    /// <summary>Running swarms by effect id: their owner, the effect and the role last tried.</summary>
    private readonly Dictionary<long, (GameObject Owner, Effect Effect, int Role)> _swarms = new();
    /// <summary>An expiring dying-bracket effect that ends without changing hit points again.</summary>
    private Effect? _silentEnd;

    /// <summary>
    /// The first of four consecutive strrefs sent to a player when an ability bonus doesn't stack.
    /// </summary>
    public const int NotStackingStrref = 66247;

    /// <summary>Delay before a deferred lock takes hold.</summary>
    private const double LockDelay = 0d;

    /// <summary>
    /// Whether an affliction just taken holds: the target must be alive, not already carry an
    /// affliction of the same type, and fail its first save.
    /// </summary>
    private bool Afflict(EffectConstants k, Effect e, GameObject target, List<Effect> extra,
        List<(string, Effect)> scripts)
    {
        if (target is not Creature body || body.IsDead)
        {
            return false;
        }

        bool poison = e.Type == k["EFFECT_TYPE_POISON"];
        var table = _world.Resources.TwoDA(poison ? "poison" : "disease");
        int row = e.Ints[0];
        if (row < 0 || row >= table.RowCount)
        {
            return false;
        }

        // Only a visible affliction of the type counts, so a hidden one doesn't stop another.
        if (body.Effects.Any(x => x.Type == e.Type && !x.Hidden))
        {
            return false;
        }

        // A disease uses First_Save here; its later checks use Subs_Save.
        int dc = table.GetInt(row, poison ? "Save_DC" : "First_Save", 10);
        int type = poison ? 2 : 3; //  the poison and disease save kinds
        var by = _world.Get(e.Creator);
        // A non-zero result is a successful save, and the affliction does not land.
        if (CreatureRules.RollSave(_world, body, 1, dc, type, by, Dice) != 0)
        {
            return false;
        }

        if (!poison)
        {
            e.Ints[1] = 0; //  successful saves so far
            e.Ints[2] = 0; //  still incubating
            // The first check falls due Incu_Hours game hours from now; 2 makes it due two HourMs
            // past the current total.
            ScheduleDisease(e, _world.Clock.TotalMs + table.GetInt(row, "Incu_Hours", 1) * _world.Clock.HourMs);
            return true;
        }

        int first = NwRules.AbilityFromLabel(table.Get(row, "Default_1"));
        if (first >= 0)
        {
            extra.Add(PoisonDamage(k, e, first, Roll(table, row, 1)));
        }

        int second = NwRules.AbilityFromLabel(table.Get(row, "Default_2"));
        // Holds the secondary ability when Default_2 names one; otherwise a non-zero value only
        // when Script_2 is set.
        e.Ints[1] = second >= 0 ? second : table.Get(row, "Script_2").Length > 0 ? 2 : 0;
        // The secondary damage is rolled now, at landing, though it is dealt a minute later.
        e.Ints[2] = second >= 0 ? Roll(table, row, 2) : 0;
        e.Ints[3] = dc; //  the secondary save is made against the poison, not the damage
        e.NextTick = _world.Time + PoisonSecondaryDelay;
        string again = table.Get(row, "Script_1");
        if (again.Length > 0)
        {
            // Lower-cased and queued; Land runs it once every leaf is on.
            scripts.Add((again.ToLowerInvariant(), e));
        }

        return true;
    }

    /// <summary>A dice roll of a poison or disease damage table row.</summary>
    private int Roll(TwoDA table, int row, int n)
    {
        int die = table.GetInt(row, "Dice_" + n);
        int rolls = table.GetInt(row, "Dam_" + n);
        int total = 0;
        for (int i = 0; i < rolls && die > 0; i++)
        {
            // Dice returns 0 to n-1, so each die adds 1 to n: Dam 2 with Dice 6 gives 2 to 12. A
            // die of 0 or less gives 0.
            total += Dice(die) + 1;
        }

        return total;
    }

    /// <summary>
    /// The ability decrease a poison or disease deals, carrying the affliction's creator and spell.
    /// </summary>
    private Effect PoisonDamage(EffectConstants k, Effect poison, int ability, int amount, bool disease = false)
    {
        // The residue gets a script id of its own, separate from the affliction's.
        var residue = new Effect
        {
            Type = k["EFFECT_TYPE_ABILITY_DECREASE"],
            SubType = disease ? k.Supernatural : k.Magical,
            Creator = poison.Creator,
            SpellId = poison.SpellId,
            CasterLevel = poison.CasterLevel,
            ScriptId = NextId(),
        };
        residue.Ints[0] = ability;
        residue.Ints[1] = amount;
        // Tells the two sources apart: 2 for a disease, 1 for a poison.
        residue.Ints[2] = disease ? 2 : 1;
        return residue;
    }

    /// <summary>Records the day and the time of day the disease is next due, day first.</summary>
    private void ScheduleDisease(Effect e, long totalMs)
    {
        long dayMs = 24L * _world.Clock.HourMs;
        // Stored as day and millisecond within the day. With an HourMs of 120000 a day is 2880000
        // ms, so a total of 7000000 is day 2 at 1240000.
        e.Ints[3] = (int)(totalMs / dayMs);
        e.Ints[4] = (int)(totalMs % dayMs);
        // The due moment lives in Ints[3] and Ints[4]; NextTick only sets how often DiseaseTick
        // looks.
        e.NextTick = _world.Time + DiseasePoll;
    }

    /// <summary>
    /// Checks a disease against the game clock, so its progress follows game days rather than
    /// elapsed seconds.
    /// </summary>
    private void DiseaseTick(EffectConstants k, Effect e, GameObject target)
    {
        e.NextTick = _world.Time + DiseasePoll;
        var clock = _world.Clock;
        // Still before the due moment: only the poll is rescheduled.
        if (clock.TotalMs < e.Ints[3] * 24 * clock.HourMs + e.Ints[4])
        {
            return;
        }

        if (target is not Creature body || body.IsDead)
        {
            return;
        }

        var table = _world.Resources.TwoDA("disease");
        int row = e.Ints[0];
        if (row < 0 || row >= table.RowCount)
        {
            RemoveLinks(target, [e]); //  the row is gone: nothing to tick
            return;
        }

        // Incubation ends at the first due check whether or not its save succeeds. A successful
        // first check therefore never runs End_Incu_Script.
        bool incubation = e.Ints[2] == 0;
        e.Ints[2] = 1;
        // Each following check falls one game day after this one.
        ScheduleDisease(e, clock.TotalMs + 24L * clock.HourMs);

        // Subs_Save falls back to First_Save, and that to 10.
        int save = table.GetInt(row, "Subs_Save", table.GetInt(row, "First_Save", 10));
        var by = _world.Get(e.Creator);
        if (CreatureRules.RollSave(_world, body, 1, save, 3, by, Dice) != 0)
        {
            // Successes add up across days; a failure does not reset them.
            if (++e.Ints[1] >= 2)
            {
                RemoveLinks(target, [e]);
            }

            return; //  two successful saves cure the disease
        }

        string script = table.Get(row, incubation ? "End_Incu_Script" : "24_Hour_Script");
        if (script.Length > 0)
        {
            _world.Scripts?.Run(script.ToLowerInvariant(), body.Id);
        }

        if (body.IsDestroyed)
        {
            return;
        }

        for (int i = 1; i <= 3; i++)
        {
            // An empty cell is skipped rather than read as 0. Only 0 to 5 are taken as abilities.
            int type = table.IsEmpty(row, "Type_" + i) ? -1 : table.GetInt(row, "Type_" + i, -1);
            if (type is < 0 or > 5)
            {
                continue;
            }

            int amount = Roll(table, row, i);
            if (amount > 0)
            {
                // Each damage lands permanent, in a link apart from the disease.
                Land([PoisonDamage(k, e, type, amount, disease: true)], target,
                    k.Permanent, 0f, hidden: false);
            }
        }
    }

    /// <summary>
    /// The poison's secondary damage. The link is over either way, so the poison leaves
    /// with nothing but its secondary damage, when any.
    /// </summary>
    private void PoisonSecondary(EffectConstants k, Effect e, GameObject target)
    {
        // The poison's own link goes first, so it is never on the creature when the secondary
        // damage and Script_2 land.
        RemoveLinks(target, [e]);
        if (target is not Creature body || body.IsDead)
        {
            return;
        }

        var table = _world.Resources.TwoDA("poison");
        string again =
            e.Ints[0] >= 0 && e.Ints[0] < table.RowCount ? table.Get(e.Ints[0], "Script_2") : "";
        // Damage needs Default_2 to still name an ability and a positive amount rolled at landing.
        bool damage =
            NwRules.AbilityFromLabel(e.Ints[0] >= 0 && e.Ints[0] < table.RowCount
                ? table.Get(e.Ints[0], "Default_2")
                : "") >= 0 && e.Ints[2] > 0;
        if (!damage && again.Length == 0)
        {
            return;
        }

        //  a separate save of its own against the secondary effect
        if (CreatureRules.RollSave(_world, body, 1, e.Ints[3], 2, _world.Get(e.Creator), Dice) != 0)
        {
            return;
        }

        if (damage)
        {
            Land([PoisonDamage(k, e, e.Ints[1], e.Ints[2])], target, k.Permanent, 0f, hidden: false);
        }

        PoisonScript(again, body);
    }

    /// <summary>Seconds after landing before the secondary save is judged.</summary>
    private const float PoisonSecondaryDelay = 60f;

    /// <summary>Seconds between checks of whether a disease is due.</summary>
    private const float DiseasePoll = 0.1f;

    private void PoisonScript(string script, Creature c)
    {
        if (script.Length == 0)
        {
            return;
        }

        string name = script.ToLowerInvariant();
        // Runs after the current step rather than inside the tick that removed the poison.
        _world.After(0, () =>
        {
            //  the creature may have died or left in the meantime
            if (!c.IsDestroyed && !c.IsDead)
            {
                _world.Scripts?.Run(name, c.Id);
            }
        });
    }

    public EffectSystem(World world) => _world = world;

    public int Order => 10;

    /// <summary>Source of dice rolls: tests replace this to make saving throws deterministic.</summary>
    public Func<int, int> Dice = n => Random.Shared.Next(n);

    private EffectConstants K => EffectConstants.Of(_world);

    public long NextId() => ++_nextId;

    /// <summary>
    /// Link ids are the counter's value as invariant text, so a landed effect's link id is never
    /// empty.
    /// </summary>
    public string NewLinkId() => NextId().ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The live area-of-effect objects.</summary>
    public IReadOnlyList<AreaOfEffect> AreasOfEffect => _aoes;

    internal IEnumerable<GameObject> TrackedObjects => _tracked;

    private static bool IsCosmetic(EffectConstants k, Effect e) =>
        e.Type == k.VisualEffect || e.Type == k.Beam || e.Type == k.Icon;

    private static bool IsInstantKind(EffectConstants k, int type) =>
        type == k.Heal || type == k.Damage || type == k.Death || type == k.Resurrection ||
        type == k.DispelAll || type == k.DispelBest || type == k.SummonCreature;

    /// <summary>
    /// Whether an effect is a state a creature can be in. Improved invisibility is not treated as
    /// a state effect, so other invisibility effects can still take place beside it.
    /// </summary>
    public static bool IsStateEffect(EffectConstants k, Effect e)
    {
        if (e.Type == k["EFFECT_TYPE_INVISIBILITY"] &&
            e.Ints[0] == k["INVISIBILITY_TYPE_IMPROVED"])
        {
            return false;
        }
        
        foreach (string name in StateEffects)
        {
            if (e.Type == k["EFFECT_TYPE_" + name])
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string[] StateEffects =
    [
        "STUNNED", "KNOCKDOWN", "DEAF", "PARALYZE", "SLEEP", "DAZED", "CONFUSED", "FRIGHTENED",
        "CHARMED", "DOMINATED", "ENTANGLE", "PETRIFY", "SILENCE", "TURNED", "CUTSCENE_PARALYZE",
        "POLYMORPH", "INVISIBILITY", "SANCTUARY", "ETHEREAL", "CUTSCENEIMMOBILIZE", "CUTSCENE_DOMINATED"
    ];

    /// <summary>
    /// Applies an effect list. Instant leaves run immediately; temporary and permanent
    /// leaves land on the target (a unique id each) and ride the clock. Durations are absolute
    /// seconds from now.
    /// </summary>
    public void Apply(Effect effect, int durationType, GameObject target, float duration)
    {
        if (!effect.IsValid || target.IsDestroyed)
        {
            return;
        }

        var k = K;

        //  the linked effect's script id travels down to every leaf
        var leaves = effect.Leaves.Select(l => l.Copy()).ToList();
        // Leaves are copies, so ids, link and target stamped on them never reach the caller's
        // effect. A linked effect's script id is what ties them back to the caller's handle.
        if (effect.IsLinked)
        {
            foreach (var l in leaves)
                l.ScriptId = effect.ScriptId;
        }

        if (durationType == k.Instant) //  this is an instant effect: applied once
        {
            var residue = new List<Effect>(); //  what stays behind hidden, so removal can still find it
            var condition = new List<Effect>(); //  afflictions taken in one go
            foreach (var leaf in leaves)
            {
                if (Refused(target, leaf))
                {
                    continue;
                }

                if (leaf.Type == k.HitPointChangeWhenDying)
                {
                    if (leaf.Floats[0] == 0)
                    {
                        continue; //  a change of nothing changes nothing
                    }

                    leaf.FromInstant = true;
                    // Each step lasts 6 divided by the change, with the sign dropped: 2 gives 3
                    // seconds, -0.5 gives 12.
                    Land([leaf], target, k.Temporary,
                        Math.Abs(6f / leaf.Floats[0]), hidden: false);
                }
                else if (IsInstantAction(k, leaf.Type))
                {
                    ApplyInstant(leaf, target, durationType, 0f);
                }
                else if (IsAffliction(k, leaf.Type))
                {
                    condition.Add(leaf);
                }
                else if (LeavesResidue(k, leaf.Type))
                {
                    residue.Add(leaf);
                }
            }

            // Afflictions land as one permanent link, and the residue as a separate hidden
            // permanent link.
            if (condition.Count > 0)
            {
                Land(condition, target, k.Permanent, 0f, hidden: false);
            }

            if (residue.Count > 0)
            {
                Land(residue, target, k.Permanent, 0f, hidden: true);
            }
        }
        else if (durationType == k.Temporary || durationType == k.Permanent)
        {
            // Instant kinds in a lasting list are carried out once and never placed on the target.
            var instant = leaves.Where(l => IsInstantKind(k, l.Type)).ToList();
            var durational = leaves.Where(l => !IsInstantKind(k, l.Type)).ToList();
            // Refused tells a player character about each resisted leaf as it filters.
            var visible = durational.Where(l => !Refused(target, l)).ToList();
            // A list made only of visuals keeps them; with other leaves, visuals survive only
            // beside something that mattered.
            if (durational.Any(l => !IsCosmetic(k, l)) && visible.All(l => IsCosmetic(k, l)))
            {
                //  everything that mattered was resisted: the visuals go with it
                visible.Clear();
            }

            // Fire-and-forget and projectile visuals play once rather than riding the link.
            instant.AddRange(visible.Where(IsTransientVisual));
            visible.RemoveAll(IsTransientVisual);
            Land(visible, target, durationType, duration, hidden: false);
            // Instant leaves run after the lasting ones have landed. Their immunity is checked
            // here without a message.
            foreach (var e in instant)
            {
                if (!EffectImmunity.Blocks(_world, target, e))
                {
                    ApplyInstant(e, target, durationType, duration);
                }
            }
        }
    }

    /// <summary>
    /// Applies an effect the object has as part of itself (a creature's natural weapon): present
    /// from the moment it exists and unaffected by anything short of removing the effect again.
    /// </summary>
    public void ApplyInnate(Effect effect, GameObject target)
    {
        if (!effect.IsValid || target.IsDestroyed)
        {
            return;
        }

        var leaf = effect.Copy();
        // Landed hidden, so death, scripted and default RemoveWhere removal all pass it by.
        leaf.Innate = true;
        Land([leaf], target, K.Permanent, 0f, hidden: true);
    }

    /// <summary>
    /// Whether the target resists this leaf, telling a player character which immunity did it.
    /// A result of -1 means nothing resists it.
    /// </summary>
    private bool Refused(GameObject target, Effect e)
    {
        int by = EffectImmunity.BlockedBy(_world, target, e);
        if (by == -1)
        {
            return false;
        }

        // Other negative results refuse without a message, and only player characters are told.
        if (by >= 0 && target is Creature c && c.IsPC &&
            EffectImmunity.ImmuneMessage(_world, K, by,
                c.DisplayName(_world.Resources.Talk) is { Length: > 0 } n ? n : c.Tag) is { } message)
        {
            _world.Output?.SendMessage(c, message);
        }

        return true;
    }

    /// <summary>A fire-and-forget or projectile visual, which plays once rather than lasting.</summary>
    private bool IsTransientVisual(Effect effect)
    {
        return effect.Type == K.VisualEffect &&
               _world.Resources.TwoDA("visualeffects").Get(effect.Ints[0], "Type_FD") is "F" or "P";
    }

    /// <summary>
    /// Removes the visible effects matching the predicate together with their links, leaving alone
    /// any effect that is still being applied.
    /// </summary>
    public void RemoveOnDeath(GameObject target, Func<Effect, bool> match)
    {
        // Effects still inside their OnApplied are neither seeds nor taken with a link, so a death
        // during application can't pull them out from under it.
        var seeds = target.Effects.Where(e => !e.Hidden && !_applying.Contains(e) && match(e)).ToList();
        if (seeds.Count == 0)
        {
            return;
        }

        var links = seeds.Select(s => s.LinkId).Where(l => l.Length > 0).ToHashSet();
        var removed = target.Effects.Where(x => !_applying.Contains(x) &&
                                                (seeds.Contains(x) ||
                                                 (x.LinkId.Length > 0 && links.Contains(x.LinkId))))
            .ToList();
        // All are taken off before any OnRemoved runs, so each handler sees the target without the
        // whole set.
        foreach (var e in removed)
        {
            target.Effects.Remove(e);
        }

        foreach (var e in removed)
        {
            e.Target = GameObject.InvalidId;
            OnRemoved(e, target);
        }

        _world.MarkChanged(target);
    }

    /// <summary>
    /// Runs work while an effect is marked as being applied. Re-entering for an effect already
    /// marked leaves the mark to the outermost call.
    /// </summary>
    private void WhileApplying(Effect e, Action run)
    {
        var fresh = _applying.Add(e);
        try
        {
            run();
        }
        finally
        {
            if (fresh)
            {
                _applying.Remove(e);
            }
        }
    }

    /// <summary>
    /// Lands effects on a target as a set sharing one link, so one removal takes them all.
    /// </summary>
    private void Land(List<Effect> leaves, GameObject target, int durationType,
        float duration, bool hidden)
    {
        var k = K;
        // One fresh link id per call, so every leaf landed together is removed together.
        // Afflictions' follow-ups, landed by the recursive call below, form a link of their own.
        string linkId = NewLinkId();
        double now = _world.Time;
        var applied = new List<Effect>();
        var conditions = new List<Effect>(); //  what afflictions add on landing
        var scripts = new List<(string, Effect)>();
        foreach (var e in leaves)
        {
            e.DurationType = durationType;
            // Negative durations clamp to zero. ExpiresAt stays zero for anything not temporary,
            // and Step's expiry never reads it there.
            e.Duration = durationType == k.Temporary ? Math.Max(0, duration) : 0;
            e.UniqueId = NextId();
            e.LinkId = linkId;
            e.Target = target.Id;
            e.AppliedAt = now;
            e.ExpiresAt = durationType == k.Temporary ? now + e.Duration : 0;
            e.Hidden = hidden;

            // Admit can also lower an ability decrease's amount before it lands.
            if (!Admit(k, e, target))
            {
                continue;
            }

            if (e.Type == 33) //  curse
            {
                e.CurseBlockedAbilities = CurseAbilityImmune(e, target) ? 0x3F : 0;
            }

            // A failed affliction is not inserted; the rest of the list still lands.
            if (IsAffliction(k, e.Type) && !Afflict(k, e, target, conditions, scripts))
            {
                continue;
            }

            // The insert position depends on the type, so list order is not landing order;
            // PortraitIcons sorts by UniqueId for that.
            target.Effects.Insert(EffectOrder.InsertAt(target.Effects, e.Type), e);
            _tracked.Add(target);
            applied.Add(e);
        }

        if (applied.Count > 0)
        {
            _world.MarkChanged(target);
        }

        // run onApplied for each
        foreach (var leaf in applied)
        {
            if (!target.Effects.Contains(leaf))
            {
                continue; //  removed during its own apply script
            }

            // Every leaf is inserted before any OnApplied runs, so each handler sees the whole
            // link on the target. The NWNX applied event wraps the per-type work.
            Applying(leaf, target, () => WhileApplying(leaf, () => OnApplied(leaf, target)));
            if (!hidden)
            {
                // Hidden leaves send neither the client notice nor the stacking message.
                Notify("effect-applied", target, Describe(k, leaf));
            }

            if (!hidden)
            {
                NotStacking(leaf, target);
            }
        }

        //  scripts of the afflictions, once everything is in its place
        foreach (var (script, e) in scripts)
        {
            // An affliction's script runs only after every leaf is on, and only while the creature
            // lives. The affliction counts as being applied meanwhile.
            if (target is Creature c && !target.IsDestroyed && !c.IsDead)
            {
                WhileApplying(e, () => _world.Scripts?.Run(script, target.Id));
            }
        }

        if (conditions.Count > 0)
        {
            // Follow-ups such as a poison's first damage use this call's duration settings, but
            // under a new link.
            Land(conditions, target, durationType, duration, hidden);
        }
    }

    /// <summary>
    /// Whether an effect type is a poison or a disease.
    /// </summary>
    private static bool IsAffliction(EffectConstants k, int type) =>
        type == k["EFFECT_TYPE_POISON"] || type == k["EFFECT_TYPE_DISEASE"];

    /// <summary>
    /// Whether a leaf may land: time stop never lands, a dying bracket lands only on a player
    /// character, and an ability decrease is refused when negative and never takes the
    /// ability below 3.
    /// </summary>
    private bool Admit(EffectConstants k, Effect e, GameObject target)
    {
        if (e.Type == k["EFFECT_TYPE_TIMESTOP"])
        {
            return false;
        }

        if (e.Type == k.HitPointChangeWhenDying) //  a dying bracket: only a player character holds one
        {
            return target is Creature c && c.IsPC;
        }

        if (e.Type == k["EFFECT_TYPE_ABILITY_DECREASE"])
        {
            if (e.Ints[1] < 0)
            {
                return false; //  a decrease of a negative amount is refused
            }

            // A decrease of zero lands unchanged.
            if (target is Creature c && e.Ints[1] > 0)
            {
                //  an ability already at 3 is no more affected by a decrease to it
                int range = CreatureRules.AbilityScore(_world, c, e.Ints[0], false) - 3;
                if (range <= 0)
                {
                    return false;
                }

                // The decrease is cut to what the score can lose: a score of 12 with a decrease of
                // 15 lands as 9.
                e.Ints[1] = Math.Min(e.Ints[1], range);
            }
        }

        return true;
    }

    private bool CurseAbilityImmune(Effect e, GameObject target) =>
        !e.IgnoreImmunity &&
        EffectImmunity.IsImmune(_world, target, 19, //  ability decrease immunity
            _world.Get(e.Creator));

    /// <summary>
    /// Recomputes which abilities the curses already on the character may lower, and the hit
    /// points when that changed.
    /// </summary>
    public void RestoreCursePenalties(Creature target)
    {
        bool changed = false;
        foreach (var e in target.Effects)
        {
            if (e.Type != 33) //  curse
            {
                continue;
            }

            int mask = CurseAbilityImmune(e, target) ? 0x3F : 0;
            changed |= e.CurseBlockedAbilities != mask;
            e.CurseBlockedAbilities = mask;
        }

        // Hit points sync only when some mask changed.
        if (changed)
        {
            CreatureRules.SyncHitPoints(_world, target);
        }
    }

    /// <summary>
    /// Whether an instant effect is carried out once rather than left on the target.
    /// </summary>
    private static bool IsInstantAction(EffectConstants k, int type) => IsInstantKind(k, type) ||
                                                                        type == k.VisualEffect ||
                                                                        type == k.Beam ||
                                                                        type == k.RunScript ||
                                                                        type == k.Disappear ||
                                                                        type == k.DisappearAppear ||
                                                                        type == k.Appear;

    /// <summary>
    /// Whether an instant leaf of this type stays behind on the target, hidden.
    /// </summary>
    private static bool LeavesResidue(EffectConstants k, int type) =>
        type != k.AreaOfEffect && type != k.Regenerate && type != k.HitPointChangeWhenDying && type != k.Icon &&
        type != k["EFFECT_TYPE_POLYMORPH"] &&
        type != k["EFFECT_TYPE_SWARM"] && type != k["EFFECT_TYPE_TIMESTOP"];

    /// <summary>Applies an effect list at a location: visuals, areas of effect for lasting
    /// durations, and summons.</summary>
    public void ApplyAtLocation(Effect effect, int durationType, Location location, float duration)
    {
        if (!effect.IsValid || _world.Get(location.Area) is not Areas.Area area)
        {
            return;
        }

        var k = K;
        foreach (var leaf in effect.Leaves.Select(l => l.Copy()))
        {
            if (leaf.Type == k.VisualEffect)
            {
                Notify("vfx", area, new
                {
                    Vfx = leaf.Ints[0],
                    Creator = leaf.Creator,
                    Miss = leaf.Ints[1] != 0,
                    Scale = leaf.Floats[0],
                    Pos = Vec(location.Position),
                    Facing = location.FacingDegrees,
                    Translate = Vec(leaf.Vectors[0]),
                    Rotate = Vec(leaf.Vectors[1]),
                    Duration = durationType == k.Temporary
                        ? duration
                        : durationType == k.Permanent
                            ? -1f
                            : 0f,
                    Id = 0L,
                });
            }
            else if (leaf.Type == k.AreaOfEffect && durationType != k.Instant)
            {
                // Facing comes in degrees and goes out in radians: 90 becomes about 1.571. Only
                // lasting durations spawn the object.
                CreateAreaOfEffect(leaf, area, location.Position, location.FacingDegrees * MathF.PI / 180f,
                    null, durationType == k.Temporary ? _world.Time + Math.Max(0, duration) : 0);
            }
            else if (leaf.Type == k.SummonCreature)
            {
                // The creator is the owner; without a creature creator Summon does nothing.
                Summon(leaf, location, _world.Get<Creature>(leaf.Creator), durationType, duration);
            }
            else if (leaf.Type == k.DispelAll || leaf.Type == k.DispelBest)
            {
                //  area effects don't dispel anything yet
            }
        }
    }

    private void ApplyDamage(Effect e, GameObject target)
    {
        // A negative amount deals 1.
        int amount = e.Ints[0] < 0 ? 1 : e.Ints[0];
        int type = e.Ints[1];
        if (HitPoints.IsDead(target) ||
            (target is not Creature && target is not Placeable && target is not Door))
        {
            return;
        }

        var breakdown = new DamageBreakdown();
        HitPoints.Damage(_world, target, e.Creator, new Dictionary<int, int> { [type] = amount }, e.Ints[2],
            false, false, false, null, breakdown, e.SpellId);
        var the = _world.Get(e.Creator) as Creature;

        //  the damage is told to the players concerned with either the target or the dealer
        var told = AssociateService.FeedbackPlayers(_world, target, target as Creature, the);
        if (told.Count == 0)
        {
            return;
        }

        //  from the breakdown rather than the requested amount, which resistance
        //  has already come out of
        var per = target.Plot ? new Dictionary<int, int> { [type] = 0 } : breakdown.Dealt;
        // Damage types sharing a display name are summed into one entry.
        var by = per
            .OrderBy(kv => (kv.Key & 7) != 0 ? 0 : kv.Key)
            .GroupBy(kv => CombatSystem.DamageTypeName(kv.Key))
            .Select(g => $"{g.Sum(kv => kv.Value)} {g.Key}");
        // A plot target is reported as taking 0.
        string message =
            $"{(the != null ? Name(the) : "Someone")} damages {Name(target)}: {(target.Plot ? 0 : per.Values.Sum())} ({string.Join(" ", by)})";
        foreach (var c in told)
        {
            _world.Output?.SendMessage(c, message);
        }
    }
    //  the NWNX veto is honoured here, where the effect actually acts

    private void ApplyHeal(Effect e, GameObject target)
    {
        var nwnx = NwnxHeal(e, target);
        // A plugin that skips the event cancels the heal; After still runs to close the event.
        if (nwnx?.Before() == true)
        {
            nwnx.After();
            return;
        }

        //  a plugin's result replaces the amount the spell asked for
        int amount = nwnx is { HasResult: true } && int.TryParse(nwnx.Result, out int n) ? n : e.Ints[0];
        // Dead targets and non-creatures are healed without a message.
        if (HitPoints.IsDead(target) || target is not Creature c)
        {
            HitPoints.Heal(_world, target, amount);
            nwnx?.After();
            return;
        }

        int healed = HitPoints.Heal(_world, target, amount);
        nwnx?.After();

        //  told to the players concerned with either the target or the healer
        var the = _world.Get(e.Creator) as Creature;
        var told = AssociateService.FeedbackPlayers(_world, target, c, the);
        if (told.Count == 0)
        {
            return;
        }

        string name = target.DisplayName(_world.Resources.Talk) is { Length: > 0 } n2
            ? n2
            : target.Tag;
        string message = _world.TlkStringOverridden(62504)
            .Replace("<CUSTOM0>", name)
            .Replace("<CUSTOM1>", healed.ToString());
        foreach (var viewer in told)
        {
            _world.Output?.SendMessage(viewer, message);
        }
    }

    private void ApplyInstant(Effect e, GameObject target, int durationType, float duration)
    {
        var k = K;
        if (e.Type == k.Heal)
        {
            ApplyHeal(e, target);
        }
        else if (e.Type == k.Damage)
        {
            ApplyDamage(e, target);
        }
        else if (e.Type == k.Death)
        {
            HitPoints.Kill(_world, target, e.Creator, e.Ints[0] != 0);
        }
        else if (e.Type == k.Resurrection)
        {
            // A non-creature is always resurrected; a creature only when raiseable.
            if (target is not Creature c || c.IsRaiseable)
            {
                HitPoints.Resurrect(_world, target);
            }
        }
        else if (e.Type == k.VisualEffect)
        {
            Notify("vfx", target, VfxData(e, 0, 0));
        }
        else if (e.Type == k.Beam)
        {
            Notify("beam", target, BeamData(e, 0, 0));
        }
        else if (e.Type == k.RunScript)
        {
            RunScriptEvent(e, target, e.Strings[1], "ON_APPLIED");
        }
        else if (e.Type == k.DispelAll || e.Type == k.DispelBest)
        {
            Dispel(e, target, best: e.Type == k.DispelBest);
        }
        else if (e.Type == k.SummonCreature)
        {
            // Summons at the target's location, with the target as owner.
            Summon(e, target.Location, target, durationType, duration);
        }
        else if (e.Type == k.Disappear)
        {
            Disappear(target, e, permanent: true);
        }
        else if (e.Type == k.DisappearAppear)
        {
            DisappearAppear(target, e);
        }
        else if (e.Type == k.Appear)
        {
            Notify("appear", target, new { Animation = e.Ints[0] });
        }
    }

    /// <summary>
    /// Per-type applied work that needs the target: scripts, areas of effect, first ticks, locks,
    /// polymorph, domination and swarms.
    /// </summary>
    private void OnApplied(Effect e, GameObject target)
    {
        var k = K;
        double now = _world.Time;
        if (e.Type == k.VisualEffect)
        {
            Notify("vfx", target,
                VfxData(e, e.DurationType == k.Temporary ? e.Duration : -1, e.UniqueId));
        }
        else if (e.Type == k.Beam)
        {
            Notify("beam", target,
                BeamData(e, e.DurationType == k.Temporary ? e.Duration : -1, e.UniqueId));
        }
        else if (e.Type == k.AreaOfEffect && target.Area != null)
        {
            var aoe = CreateAreaOfEffect(e, target.Area, target.Position, target.Facing, target, e.ExpiresAt);
            e.AreaObject = aoe?.Id ?? GameObject.InvalidId;
        }
        else if (e.Type == k.RunScript)
        {
            // Interval ticks start only with an interval script and a positive interval; otherwise
            // only ON_APPLIED runs.
            if (e.Strings[3].Length > 0 && e.Floats[0] > 0)
            {
                e.NextTick = now + e.Floats[0];
            }

            RunScriptEvent(e, target, e.Strings[1], "ON_APPLIED");
        }
        else if (e.Type == k.Regenerate)
        {
            // A zero or negative interval falls back to six seconds.
            e.NextTick = now + Interval(e.Floats[0]);
        }
        else if (e.Type == k.HitPointChangeWhenDying)
        {
            // A permanent or zero-length bracket gets no ticks; it acts only when removed.
            e.NextTick = e.DurationType == k.Temporary && e.Duration > 0 ? now + e.Duration : 0;
        }
        else if (e.Type == k.Disappear)
        {
            // A permanent disappear destroys the target; a temporary one reappears on removal.
            Disappear(target, e, permanent: e.DurationType == k.Permanent);
        }
        else if (e.Type == k.DisappearAppear)
        {
            if (e.DurationType != k.Permanent)
            {
                Disappear(target, e, permanent: false); //  fading from view first
            }
            else
            {
                DisappearAppear(target, e);
            }
        }
        else if (e.Type == k.Appear)
        {
            Notify("appear", target, new { Animation = e.Ints[0] });
        }

        //  a state outranked by one already on the creature neither locks it nor restarts its heartbeat
        bool outranked = false;
        if (target is Creature held)
        {
            int row = StateScripts.RowOf(e.Type);
            // Only effects with a state row above zero take part; another one of the same or a
            // higher row outranks this one.
            outranked = row > 0 &&
                        held.Effects.Any(o => !ReferenceEquals(o, e) && StateScripts.RowOf(o.Type) >= row);
        }

        if (!outranked)
        {
            Lock(k, e, target);
        }

        if (e.Type == k["EFFECT_TYPE_POLYMORPH"] && target is Creature cr && !e.Hidden)
        {
            StartPolymorph(k, e, cr);
        }

        if (target is Creature cAfterValue && AffectsHitPoints(k, e))
        {
            CreatureRules.SyncHitPoints(_world, cAfterValue);
            if (e.Type == 33) //  curse
            {
                //  the immunity block is settled again once the effect has fully landed
                _world.After(0, () =>
                {
                    if (cAfterValue.IsDestroyed || !cAfterValue.Effects.Contains(e))
                    {
                        return;
                    }
                    int bit = 4;
                    e.CurseBlockedAbilities = e.CurseBlockedAbilities & ~bit |
                                              (CurseAbilityImmune(e, cAfterValue) ? bit : 0);
                    CreatureRules.SyncHitPoints(_world, cAfterValue);
                });
            }
        }

        // Only a player character takes a dominated creature as associate, and never itself.
        if (e.Type == k["EFFECT_TYPE_DOMINATED"] && target is Creature cd && !cd.IsDead &&
            _world.Get<Creature>(e.Creator) is { IsPC: true } master && !ReferenceEquals(master, cd))
        {
            AssociateService.Add(_world, master, cd, 5); //  dominated
        }

        if (target is Creature ch && StateScripts.ResetsHeartbeat(e.Type) && !outranked)
        {
            ch.HeartbeatNow = true;
        }

        if (e.Type == k["EFFECT_TYPE_SWARM"] && target is Creature cst)
        {
            StartSwarm(e, cst);
        }
    }

    /// <summary>
    /// Per-type work when an effect already applied leaves the target.
    /// </summary>
    private void OnRemoved(Effect e, GameObject target)
    {
        var k = K;
        // Queued first, but the NWNX removal event fires after the current step.
        Removed(e, target); //  NWNX event
        if (e.Type == k.HitPointChangeWhenDying && target is Creature d && !target.IsDestroyed)
        {
            DyingChangeRemoved(d, e);
        }

        if (e.Type == k.SummonCreature && _world.Get<Creature>(e.SummonedObject) is { } companion)
        {
            // Ints[2] is the visual played as the creature leaves.
            Unsummon(companion, e.Ints[2]);
        }
        else if (e.Type == k["EFFECT_TYPE_SWARM"])
        {
            EndSwarm(e);
        }
        else if (e.Type == k.AreaOfEffect && _world.Get(e.AreaObject) is AreaOfEffect aoe)
        {
            DestroyAreaOfEffect(aoe);
        }
        else if (e.Type == k.RunScript)
        {
            RunScriptEvent(e, target, e.Strings[2], "ON_REMOVED");
        }
        else if (e.Type == k.DisappearAppear && e.DurationType == k.Temporary &&
                 !target.IsDestroyed)
        {
            DisappearAppear(target, e); //  a temporary one reverses when it ends
        }
        else if (e.Type == k.Disappear && e.DurationType == k.Temporary && !target.IsDestroyed)
        {
            Notify("appear", target, new { Animation = e.Ints[0] });
        }

        // Runs after the per-type work and with the effect already off the list, so it sees only
        // what remains.
        Unlock(k, e, target);
        // Domination ends only while this creator still dominates the creature and no other
        // domination by that creator remains.
        if (e.Type == k["EFFECT_TYPE_DOMINATED"] && target is Creature cd &&
            cd.AssociateType == 5 && //  dominated
            cd.Master == e.Creator &&
            _world.Get<Creature>(e.Creator) is { } master &&
            !cd.Effects.Any(o => !ReferenceEquals(o, e) && o.Type == e.Type &&
                                 o.Creator == master.Id))
        {
            AssociateService.EndDomination(_world, master, cd);
        }

        if (e.Type == k["EFFECT_TYPE_POLYMORPH"] && target is Creature c2)
        {
            EndPolymorph(c2, e);
        }

        // _hpPending collapses several removals in one step into one deferred sync;
        // HitPointsPending reports it meanwhile.
        if (target is Creature c && AffectsHitPoints(k, e) &&
            _hpPending.Add(c.Id))
        {
            //  synced once the removal is complete
            _world.After(0, () =>
            {
                _hpPending.Remove(c.Id);
                if (!c.IsDestroyed)
                {
                    CreatureRules.SyncHitPoints(_world, c);
                }
            });
        }
        if (!e.Hidden)
        {
            Notify("effect-removed", target, new { Id = e.UniqueId, Type = e.Type, Link = e.LinkId, Icon = IconOf(k, e) });
        }
    }

    /// <summary>
    /// Removes a dying bracket without its removal changing hit points.
    /// </summary>
    private void EndSilently(Creature c, Effect e)
    {
        // RemoveOnly reaches DyingChangeRemoved through OnRemoved, which returns early for this
        // effect.
        _silentEnd = e;
        RemoveOnly(c, e);
        _silentEnd = null;
    }

    /// <summary>
    /// Settles a dying bracket that left the creature. A temporary one that ran out while the
    /// creature is still dying takes one more step and lands again; otherwise the remaining
    /// change drains while the creature is dying, or is taken at once.
    /// </summary>
    private void DyingChangeRemoved(Creature c, Effect e)
    {
        // EndSilently and the Step tick set _silentEnd around the removal. This bracket's change
        // has then already been taken.
        if (ReferenceEquals(e, _silentEnd))
        {
            return;
        }

        var k = K;
        if (c.IsDying && e.DurationType == k.Temporary)
        {
            // Deferred past the current removal; the state is checked again because the creature
            // may have recovered or died in between.
            _world.After(0, () =>
            {
                if (c.IsDestroyed || !c.IsDying)
                {
                    return;
                }

                ChangeDying(c, e.Floats[0]);
                if (c.IsDying)
                {
                    // Lands a copy as a new link with the same duration, so a temporary bracket
                    // keeps stepping for as long as the creature stays dying.
                    Land([e.Copy()], c, k.Temporary, e.Duration, hidden: false);
                }
                //  died of this step: a change that came from an instant effect is taken once more
                else if (c.IsDead && e.FromInstant)
                    ChangeDying(c, e.Floats[0], anyState: true);
            });
        }
        else if (c.IsDying)
        {
            // A permanent bracket removed while dying hands its change to the per-frame drain in
            // Step. A later removal for the same creature replaces this drain rather than adding
            // to it.
            _dyingDrain[c.Id] = new DyingDrain { Change = e.Floats[0] };
        }
        else
        {
            // Not dying any more, so the one step is taken whatever the state, dead included.
            ChangeDying(c, e.Floats[0], anyState: true);
        }
    }

    /// <summary>
    /// One step of a dying-hit-points change: a single hit point up or down. Nothing happens on a
    /// creature that isn't dying unless asked for.
    /// </summary>
    private void ChangeDying(Creature c, float change, bool anyState = false)
    {
        if (!anyState && !c.IsDying)
        {
            return;
        }

        // Only the sign counts: a change of 0.2 and a change of 5 both move one hit point.
        int amount = Math.Sign(change);
        if (amount == 0)
        {
            return;
        }

        int owed = c.CurrentHitPoints;
        //  recovering from zero or below goes no further than one hit point
        c.CurrentHitPoints = !c.IsDead && owed <= 0 && amount > 0
            ? Math.Min(1, owed + amount)
            : owed + amount;
        _world.MarkChanged(c);
        if (amount < 0 && !c.IsDead)
        {
            // The hit points from before the step go to the death check.
            HitPoints.CheckDeath(_world, c, GameObject.InvalidId, owed);
        }
    }

    /// <summary>True while a hit point sync for this creature is still scheduled.</summary>
    public bool HitPointsPending(Creature c) => _hpPending.Contains(c.Id);

    /// <summary>Effects that change a creature's hit point total.</summary>
    private static bool AffectsHitPoints(EffectConstants k, Effect e) =>
        e.Type == k["EFFECT_TYPE_ABILITY_INCREASE"] || e.Type == k["EFFECT_TYPE_ABILITY_DECREASE"] ||
        e.Type == k["EFFECT_TYPE_CURSE"] || e.Type == k["EFFECT_TYPE_POLYMORPH"];

    private static bool Is(EffectConstants k, int type, string[] names)
    {
        foreach (string name in names)
        {
            if (type == k["EFFECT_TYPE_" + name])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tells a player character that an ability bonus does not stack with a visible one of the
    /// same kind already on them.
    /// </summary>
    private void NotStacking(Effect e, GameObject target)
    {
        if (e.Type != 46 || target is not Creature c || !c.IsPC || //  ability increase
            e.Ints[1] is < 1 or > 4)
        {
            return;
        }

        // Matches any visible ability increase with the same Ints[1], whatever its amount.
        if (target.Effects.Any(o =>
                !ReferenceEquals(o, e) && !o.Hidden && o.Type == 46 &&
                o.Ints[1] ==
                e.Ints[1]))
        {
            // Ints[1] of 1 to 4 picks one of the four consecutive strrefs: 3 sends 66249.
            _world.Output?.SendMessage(c,
                _world.TlkStringOverridden(NotStackingStrref + (e.Ints[1] switch
                {
                    1 => 0,
                    2 => 1,
                    3 => 2,
                    _ => 3,
                })));
        }
    }

    /// <summary>
    /// Clears the target's actions when a disabling condition lands and takes command of it.
    /// Dazed releases the creature unless a lock with no state row holds it.
    /// </summary>
    private void Lock(EffectConstants k, Effect e, GameObject target)
    {
        if (target is not Creature)
        {
            return;
        }

        // Clearing happens only when the queue is not empty.
        if (Is(k, e.Type, ClearOnLand))
        {
            if (target.Actions.Count > 0)
            {
                ActionQueues.Clear(_world, target);
                if (target is Creature c)
                {
                    Movement.Stop(c);
                }
            }
        }

        // Dazed frees the creature unless another lock-now condition without a state row holds it.
        // A dying creature stays uncommandable either way.
        if (e.Type == k["EFFECT_TYPE_DAZED"] && !target.Effects.Any(o =>
                !ReferenceEquals(o, e) && Is(k, o.Type, LockNow) && StateScripts.RowOf(o.Type) < 0))
        {
            _locked.Remove(target.Id);
            if (target is not Creature cd || !cd.IsDying)
            {
                target.Commandable = true;
            }

            return;
        }

        if (!Is(k, e.Type, LockNow))
        {
            return;
        }

        if (Is(k, e.Type, LockLater))
        {
            // Deferred even with a zero delay. The lock is skipped if the effect is gone by then.
            _world.After(LockDelay,
                () =>
                {
                    if (!target.IsDestroyed && target.Effects.Contains(e))
                    {
                        LockNowOn(target);
                    }
                }
            );
        }
        else
        {
            LockNowOn(target);
        }
    }

    private void LockNowOn(GameObject target)
    {
        // An object that is already uncommandable is not recorded. _locked holds only what this
        // system locked, so Unlock never releases a lock set elsewhere.
        if (!target.Commandable)
        {
            return; //  already locked: nothing changes
        }

        target.Commandable = false;
        _locked.Add(target.Id);
    }

    /// <summary>
    /// Gives command back, or hands it to the highest-ranking state still on the creature,
    /// when an effect leaves.
    /// </summary>
    private void Unlock(EffectConstants k, Effect e, GameObject target)
    {
        int row = StateScripts.RowOf(e.Type);
        // The leaving effect is already off the list. The state path runs only when nothing of its
        // rank or higher remains.
        if (row > 0 && target is Creature c && !c.IsDestroyed &&
            !c.Effects.Any(o => StateScripts.RowOf(o.Type) >= row))
        {
            // The highest remaining state takes over and is treated as if it had just landed.
            var top = c.Effects.Where(o => StateScripts.RowOf(o.Type) > 0)
                .OrderByDescending(o => StateScripts.RowOf(o.Type))
                .FirstOrDefault();
            if (top == null)
            {
                //  no state left: release once the current step is over, if nothing locks it again
                if (!c.Effects.Any(x => Is(k, x.Type, LockNow)))
                {
                    // Released after the current step, and only if no lock or state has come back
                    // by then.
                    _world.After(0, () =>
                    {
                        if (c.IsDestroyed || c.Effects.Any(x => Is(k, x.Type, LockNow) || StateScripts.RowOf(x.Type) > 0))
                        {
                            return;
                        }

                        _locked.Remove(c.Id);
                        if (!c.IsDying)
                        {
                            c.Commandable = true;
                        }
                    });
                }

                return;
            }

            if (Is(k, top.Type, ClearOnLand) && c.Actions.Count > 0)
            {
                ActionQueues.Clear(_world, c);
                Movement.Stop(c);
            }

            if (top.Type == k["EFFECT_TYPE_DAZED"])
            {
                _locked.Remove(c.Id);
                if (!c.IsDying)
                {
                    c.Commandable = true;
                }
            }
            else if (Is(k, top.Type, LockNow))
            {
                LockNowOn(c);
            }

            if (StateScripts.ResetsHeartbeat(top.Type))
            {
                c.HeartbeatNow = true;
            }
            return;
        }

        // Outside the state ranking, only locks this system set are released.
        if (!_locked.Contains(target.Id))
        {
            return;
        }

        //  another locking condition still holds it
        if (target.Effects.Any(x => Is(k, x.Type, LockNow)))
        {
            return;
        }

        _locked.Remove(target.Id);
        // A dying creature stays uncommandable after the lock goes.
        if (!(target is Creature cd && cd.IsDying))
        {
            target.Commandable = true;
        }
    }

    private static float Interval(float f) => f > 0 ? f : 6f;

    /// <summary>Runs a RunScript effect's script with the event constant the caller expects.</summary>
    private void RunScriptEvent(Effect e, GameObject target, string script, string kind)
    {
        if (script.Length == 0 || _world.Scripts == null || target.IsDestroyed)
        {
            return;
        }

        var context = new EventContext()
            .Set("RunScriptEffect", e)
            .Set("RunScriptEffectScriptType", K["RUNSCRIPT_EFFECT_SCRIPT_TYPE_" + kind]);
        _world.Scripts.Run(script, target.Id, context);
    }

    /// <summary>
    /// Removes an effect as a script holds it: by its script id when it has one, taking every
    /// visible effect landed from it with their links.
    /// </summary>
    public bool RemoveScripted(GameObject target, Effect e)
    {
        // Without a script id, removal falls back to the unique id.
        if (e.ScriptId == 0)
        {
            return Remove(target, e);
        }

        // Apply gives every leaf of a linked effect the same script id. One handle therefore
        // removes every visible leaf and their links, across every application.
        var matches = target.Effects.Where(x =>
            !x.Hidden && (ReferenceEquals(x, e) || x.ScriptId == e.ScriptId)).ToList();
        return RemoveLinks(target, matches) > 0;
    }

    /// <summary>
    /// Removes an applied effect by its unique id, together with its link.
    /// </summary>
    public bool Remove(GameObject target, Effect e)
    {
        if (e.UniqueId == 0)
        {
            return false;
        }

        // Looked up by UniqueId because the caller's effect may be a copy, not the instance on the
        // list.
        var found = target.Effects.FirstOrDefault(x => x.UniqueId == e.UniqueId);
        if (found == null)
        {
            return false;
        }

        //  the whole link, the same as everything else landing as a set
        _ = RemoveLinks(target, [found]);
        return true;
    }

    /// <summary>
    /// Removes exactly one applied effect, without the rest of its link.
    /// </summary>
    public void RemoveOnly(GameObject target, Effect e)
    {
        // Only the exact instance is removed; a copy matches nothing.
        if (!target.Effects.Remove(e))
        {
            return;
        }

        e.Target = GameObject.InvalidId;
        OnRemoved(e, target);
        _world.MarkChanged(target);
    }

    /// <summary>Removes the target's applied effects matching the predicate, links and all.</summary>
    public int RemoveWhere(GameObject target, Func<Effect, bool> match, bool includeHidden = false) =>
        RemoveLinks(target,
            target.Effects.Where(e => (includeHidden || !e.Hidden) && match(e)).ToList());

    /// <summary>
    /// Removes effects together with the leaves they landed with, so no effect is left pointing
    /// at a link that has gone.
    /// </summary>
    private int RemoveLinks(GameObject target, IReadOnlyCollection<Effect> seeds)
    {
        if (seeds.Count == 0)
        {
            return 0;
        }

        // Seeds without a link id are removed alone.
        var links = seeds.Select(s => s.LinkId).Where(l => l.Length > 0).ToHashSet();
        var removed = target.Effects.Where(x =>
            seeds.Contains(x) || (x.LinkId.Length > 0 && links.Contains(x.LinkId))).ToList();
        // Same order as RemoveOnDeath: everything off the list first, then OnRemoved for each.
        foreach (var e in removed)
        {
            target.Effects.Remove(e);
        }

        foreach (var e in removed)
        {
            // OnRemoved expects Effect.Target field set to invalid object.
            e.Target = GameObject.InvalidId;
            OnRemoved(e, target);
        }

        _world.MarkChanged(target);
        return removed.Count;
    }

    /// <summary>
    /// Applies an item property to an item: the temporary ones are also recorded for expiry.
    /// </summary>
    public void AddItemProperty(Item item, ItemProperty ip, int durationType, float duration)
    {
        var k = K;
        // Only temporary and permanent are accepted; an instant property is dropped.
        if (!ip.Valid || item.IsDestroyed ||
            (durationType != k.Temporary && durationType != k.Permanent))
        {
            return;
        }

        // The item keeps a clone, and the caller's property is left unstamped.
        var applied = ip.Clone();
        applied.OnItem = true;
        applied.DurationType = durationType;
        applied.Duration = durationType == k.Temporary ? Math.Max(0, duration) : 0;
        applied.ExpiresAt = durationType == k.Temporary ? _world.Time + applied.Duration : 0;
        item.Properties.Add(applied);
        if (durationType == k.Temporary)
        {
            _tempProperties.Add(item);
        }

        _world.MarkChanged(item);
    }

    /// <summary>
    /// Removes an instance of an item property from an item, if present: by identity first, then
    /// by matching content.
    /// </summary>
    public bool RemoveItemProperty(Item item, ItemProperty ip)
    {
        // Only the first match is removed, even when several properties are identical.
        int at = item.Properties.IndexOf(ip);
        if (at < 0)
        {
            at = item.Properties.FindIndex(p => SameProperty(p, ip));
        }

        //  a property without duration information matches whatever duration is on the item
        if (at < 0 && ip.DurationType == 0 && ip.ExpiresAt == 0)
        {
            at = item.Properties.FindIndex(p => SameProperty(p, ip, ignoreDuration: true));
        }

        if (at < 0)
        {
            return false;
        }

        item.Properties.RemoveAt(at);
        _world.MarkChanged(item);
        return true;
    }

    /// <summary>Whether two item properties describe the same thing, by content and whether they last together.</summary>
    public static bool SameProperty(ItemProperty a, ItemProperty b, bool ignoreDuration = false) =>
        a.Type == b.Type && a.SubType == b.SubType && a.CostTable == b.CostTable &&
        a.CostTableValue == b.CostTableValue && a.Param1 == b.Param1 &&
        a.Param1Value == b.Param1Value && a.Tag == b.Tag &&
        (ignoreDuration || (a.DurationType == b.DurationType &&
                            Math.Abs(a.ExpiresAt - b.ExpiresAt) < 1e-6));

    /// <summary>Expires temporary effects and runs elapsed periodic ticks with their original cadence.</summary>
    public void Step(float dt)
    {
        double now = _world.Time;
        var k = K;
        foreach (var o in _tracked.ToList())
        {
            if (o.IsDestroyed || o.Effects.Count == 0)
            {
                _tracked.Remove(o);
                continue;
            }

            // Dying brackets are left out: they end through their own tick below, never through
            // ExpiresAt.
            var expired = o.Effects.Where(e => e.DurationType == k.Temporary && now >= e.ExpiresAt &&
                                               e.Type != k.HitPointChangeWhenDying)
                .ToList();
            // Ints[5] is zero only for a polymorph whose end hasn't been deferred yet.
            // DeferPolymorphEnd sets it to 1, so each polymorph is deferred once.
            foreach (var poly in expired
                         .Where(e => e.Type == k["EFFECT_TYPE_POLYMORPH"] && e.Ints[5] == 0 && !e.Hidden)
                         .ToList())
            {
                //  a polymorph that ran out ends after the change-back delay
                DeferPolymorphEnd(o, o.Effects.Where(x => x.LinkId == poly.LinkId).ToList(),
                    now + UnpolymorphDelay);
            }

            //  links of polymorphs waiting to end are left for the deferred removal
            if (expired.Count > 0)
            {
                // This runs after the deferral above, so the links just deferred also drop out of
                // this step's removal. The deferred call removes them when due.
                var waiting = o.Effects
                    .Where(x => x.Type == k["EFFECT_TYPE_POLYMORPH"] && x.Ints[5] != 0)
                    .Select(x => x.LinkId).ToHashSet();
                if (waiting.Count > 0)
                {
                    expired.RemoveAll(e => waiting.Contains(e.LinkId));
                }
            }

            if (expired.Count > 0)
            {
                RemoveLinks(o, expired);
            }

            // The sum counts every negative-level effect, hidden ones included; two of 3 and 2 on
            // a level-5 creature kill it.
            if (o is Creature { IsDead: false, TotalLevel: > 0 } lvl &&
                o.Effects.Where(e => e.Type == k["EFFECT_TYPE_NEGATIVELEVEL"]).Sum(e => e.Ints[0]) >=
                lvl.TotalLevel) //  drained of all its levels
            {
                HitPoints.Kill(_world, lvl, GameObject.InvalidId, false);
            }

            // The due list is a snapshot; a tick's script can remove later entries, which the
            // check below skips.
            foreach (var e in o.Effects.Where(e => e.NextTick > 0 && now >= e.NextTick).ToList())
            {
                if (!o.Effects.Contains(e) ||
                    o.IsDestroyed) //  removed when a previous tick ran its scripts
                {
                    continue;
                }

                if (e.Type == k.Regenerate)
                {
                    // Advanced before healing and by one interval per step, so after a stall the
                    // creature heals once per step until the schedule catches up, not all at once.
                    e.NextTick += Interval(e.Floats[0]);
                    HitPoints.Heal(_world, o, e.Ints[0]);
                }
                else if (e.Type == k.RunScript)
                {
                    e.NextTick += Interval(e.Floats[0]);
                    RunScriptEvent(e, o, e.Strings[3],
                        "ON_INTERVAL");
                }
                else if (e.Type == k["EFFECT_TYPE_DISEASE"])
                {
                    DiseaseTick(k, e, o);
                }
                else if (e.Type == k["EFFECT_TYPE_POISON"])
                {
                    e.NextTick = 0; //  after its save, which may remove it
                    PoisonSecondary(k, e, o);
                }
                else if (e.Type == k.HitPointChangeWhenDying)
                {
                    // Ticks at the bracket's own duration, floored at 0.05 seconds. The due time
                    // is advanced rather than reset from now, so a late step keeps the cadence.
                    e.NextTick += Math.Max(0.05, e.Duration);
                    if (o is Creature dying && dying.IsDying)
                    {
                        // A bracket not made by an instant effect is marked as the silent one. If
                        // this step's death check removes it, DyingChangeRemoved takes no second
                        // step for it.
                        if (!e.FromInstant)
                        {
                            _silentEnd = e;
                        }

                        ChangeDying(dying, e.Floats[0]);
                        // Cleared straight after the step, so only removals caused by this one
                        // ChangeDying call are silenced.
                        _silentEnd = null;
                        // The creature is back above zero and still holds the bracket, so the
                        // bracket ends here, silently, because the recovery has already counted.
                        if (!dying.IsDead && dying.CurrentHitPoints > 0 && o.Effects.Contains(e))
                        {
                            EndSilently(dying, e);
                        }
                    }
                    else if (o is Creature alive && !alive.IsDead && alive.CurrentHitPoints > 0)
                    {
                        //  no longer dying: the bracket steps aside without changing hit points
                        EndSilently(alive, e);
                    }
                }
                else
                {
                    // Any other type with a due tick gets no work and stops ticking.
                    e.NextTick = 0;
                }
            }
        }

        //  the dying take their remaining change of hit points step by step
        int drain = Math.Max(1, (int)MathF.Round(dt * DyingDrainRate));
        foreach (var (id, d) in _dyingDrain.ToList())
        {
            for (int i = 0; i < drain; i++)
            {
                // The drain ends once the creature is gone or stops dying, whether it recovered or
                // died.
                if (_world.Get<Creature>(id) is not { IsDying: true } c)
                {
                    _dyingDrain.Remove(id);
                    break;
                }

                ChangeDying(c, d.Change);
            }
        }


        // temporary item properties
        foreach (var item in _tempProperties.ToList())
        {
            if (item.IsDestroyed)
            {
                _tempProperties.Remove(item);
                continue;
            }

            int removed =
                item.Properties.RemoveAll(p => p.DurationType == k.Temporary && now >= p.ExpiresAt);
            if (removed > 0)
            {
                _world.MarkChanged(item);
            }

            // The item stays tracked until it holds no temporary property at all.
            if (!item.Properties.Any(p => p.DurationType == k.Temporary))
            {
                _tempProperties.Remove(item);
            }
        }

        // area-of-effect
        foreach (var aoe in _aoes.ToList())
        {
            StepAreaOfEffect(aoe, now);
        }

        StepSwarms();
    }

    /// <summary>
    /// Spawns an area-of-effect object from its vfx_persistent row, with the effect's scripts
    /// overriding the row's, and runs its enter check once right away.
    /// </summary>
    public AreaOfEffect? CreateAreaOfEffect(Effect e, Areas.Area area, Vector3 position, float facing,
        GameObject? attachedTo, double expiresAt)
    {
        var table = _world.Resources.TwoDA("vfx_persistent");
        int row = e.Ints[0];
        // A row outside the table spawns nothing, and the caller records no area object.
        if (row < 0 || row >= table.RowCount)
        {
            return null;
        }

        string shape = table.Get(row, "SHAPE");

        var aoe = new AreaOfEffect();
        aoe.AoeId = row;
        aoe.Tag = table.Get(row, "LABEL");
        // Only the first letter of SHAPE counts, upper-cased; an empty cell gives 'C'.
        aoe.Shape = shape.Length > 0 ? char.ToUpperInvariant(shape[0]) : 'C';
        aoe.Radius = table.GetFloat(row, "RADIUS");
        aoe.Width = table.GetFloat(row, "WIDTH");
        aoe.Length = table.GetFloat(row, "LENGTH");
        // An area of effect created by the module has no creator.
        aoe.Creator = _world.Get(e.Creator) is Module ? GameObject.InvalidId : e.Creator;
        aoe.AttachedTo = attachedTo?.Id ?? GameObject.InvalidId;
        aoe.EffectId = e.UniqueId;
        aoe.SpellId = e.SpellId;
        aoe.CasterLevel = e.CasterLevel;
        aoe.ExpiresAt = expiresAt;

        // An effect's own script replaces the row's; an empty one keeps the row's.
        aoe.Scripts["OnObjEnter"] =
            e.Strings[0].Length > 0 ? e.Strings[0] : table.Get(row, "ONENTER");
        aoe.Scripts["OnHeartbeat"] =
            e.Strings[1].Length > 0 ? e.Strings[1] : table.Get(row, "HEARTBEAT");
        aoe.Scripts["OnObjExit"] =
            e.Strings[2].Length > 0 ? e.Strings[2] : table.Get(row, "ONEXIT");
        aoe.Scripts["OnUserDefined"] = "";

        _world.AddToArea(aoe, area, position, facing, false, true);
        // When the new object carries a last spell, its metamagic and save DC are written back
        // into the effect.
        if (aoe.LastSpell is { } last)
        {
            e.Ints[1] = 1;
            e.Ints[3] = last.MetaMagic;
            e.Ints[4] = last.SaveDC;
            e.Ints[5] = 0xFFFF;
        }

        // heartbeat timer
        aoe.NextHeartbeat = _world.Time + 6d;
        _aoes.Add(aoe);
        Notify("aoe-created", area, new
        {
            Id = aoe.Id,
            Aoe = row,
            Shape = aoe.Shape.ToString(),
            Radius = aoe.Radius,
            Width = aoe.Width,
            Length = aoe.Length,
            Pos = Vec(position),
            Facing = aoe.FacingDegrees,
            AttachedTo = aoe.AttachedTo,
        });

        //  already within the area at the moment of its creation
        StepAreaOfEffect(aoe, _world.Time, heartbeat: false);
        return aoe;
    }

    /// <summary>
    /// Steps an area of effect: follows its object, fires OnObjEnter/OnObjExit as objects move in
    /// and out of the shape, and OnHeartbeat every six seconds.
    /// </summary>
    private void StepAreaOfEffect(AreaOfEffect aoe, double now, bool heartbeat = true)
    {
        if (aoe.IsDestroyed || aoe.Area == null)
        {
            Forget(aoe);
            return;
        }

        //  attached to an object, the area object follows it between areas
        if (aoe.AttachedTo != GameObject.InvalidId)
        {
            // An attached area of effect goes when its object is gone or in no area.
            var on = _world.Get(aoe.AttachedTo);
            if (on == null || on.Area == null)
            {
                DestroyAreaOfEffect(aoe);
                return;
            }

            // Crossing to another area re-adds the object there; within one area only the position
            // follows.
            if (!ReferenceEquals(on.Area, aoe.Area))
            {
                _world.AddToArea(aoe, on.Area, on.Position, on.Facing, false, true);
            }
            else
            {
                aoe.Position = on.Position;
            }
        }

        // Expiry is checked after following, so an expiring object runs no events.
        if (aoe.ExpiresAt > 0 && now >= aoe.ExpiresAt)
        {
            DestroyAreaOfEffect(aoe);
            return;
        }

        // evaluate the object's movement and entering
        bool evaluate =
            aoe.LastPosition != aoe.Position;

        //  this step's occupants, gathered before any event runs
        aoe.LastPosition = aoe.Position;
        var present = new HashSet<uint>();
        var inside = new List<uint>();
        foreach (var o in aoe.Area.Objects)
        {
            // Only object types in the Tracks mask are considered.
            if (o.IsDestroyed || ReferenceEquals(o, aoe) || (o.Type & aoe.Tracks) == 0)
            {
                continue;
            }

            present.Add(o.Id);
            // An object with no recorded position counts as not moved. It keeps its last
            // membership until it or the area moves.
            bool moved = aoe.LastSeen.TryGetValue(o.Id, out var at) && at != o.Position;
            aoe.LastSeen[o.Id] = o.Position;
            //  only what moved (or an area that moved) is tested against the shape again
            if (evaluate || moved ? aoe.Contains(o.Position) : aoe.Inside.Contains(o.Id))
            {
                inside.Add(o.Id);
            }
        }

        // Positions of objects no longer in the area are dropped.
        foreach (var id in aoe.LastSeen.Keys.Where(id => !present.Contains(id)).ToList())
        {
            aoe.LastSeen.Remove(id);
        }

        //  OnObjExit: inside last step but not this one
        foreach (var id in aoe.Inside.Where(id => !inside.Contains(id)).ToList())
        {
            aoe.Inside.Remove(id);
            _world.RunEvent(aoe, "OnObjExit", new EventContext().Set("Exiting", id));
            // A script may destroy the area of effect, and then the rest of the step is abandoned.
            if (aoe.IsDestroyed)
            {
                return;
            }
        }

        //  OnObjEnter: this step but not last; Inside is set before the event runs
        foreach (uint id in inside.Where(id => !aoe.Inside.Contains(id)))
        {
            aoe.Inside.Add(id);
            _world.RunEvent(aoe, "OnObjEnter", new EventContext().Set("Entering", id));
            if (aoe.IsDestroyed)
            {
                return;
            }
        }

        //  the heartbeat fires whether or not anyone is inside
        if (heartbeat && now >= aoe.NextHeartbeat)
        {
            // At most one heartbeat per step, and after a stall the schedule restarts from now.
            // Due at 12 and stepped at 25, it fires and falls due next at 25.
            aoe.NextHeartbeat = Math.Max(aoe.NextHeartbeat + 6d, now);
            _world.RunEvent(aoe, "OnHeartbeat", new EventContext());
        }
    }

    /// <summary>
    /// Destroys an area of effect object, or only drops its registration when it is already gone.
    /// </summary>
    public void DestroyAreaOfEffect(AreaOfEffect aoe)
    {
        if (aoe.IsDestroyed) //  already gone: just drop the registration
        {
            Forget(aoe);
        }
        else _world.Destroy(aoe);
    }

    /// <summary>
    /// Destruction hook: runs the OnObjExit of everything still inside an area of effect.
    /// </summary>
    internal void BeforeAreaObjectDestroyed(AreaOfEffect aoe)
    {
        foreach (var id in aoe.Inside.ToList())
        {
            // Each id leaves Inside before its exit event, so the script no longer finds it there.
            aoe.Inside.Remove(id);
            _world.RunEvent(aoe, "OnObjExit", new EventContext().Set("Exiting", id));
        }
    }

    internal void AreaObjectDestroyed(AreaOfEffect aoe, Areas.Area? previousArea)
    {
        if (previousArea != null)
        {
            // tell players to remove aoe object
            Notify("aoe-removed", previousArea, new { Id = aoe.Id });
        }

        Forget(aoe);
    }

    private void Forget(AreaOfEffect aoe)
    {
        // Returns when already unregistered, which ends the loop back through RemoveWhere,
        // OnRemoved and DestroyAreaOfEffect.
        if (!_aoes.Remove(aoe))
        {
            return;
        }

        var on = _world.Get(aoe.AttachedTo);
        if (on != null)
        {
            // Only visible carriers are removed, with their links.
            RemoveWhere(on,
                e => e.AreaObject == aoe.Id ||
                     (aoe.EffectId != 0 && e.UniqueId == aoe.EffectId),
                includeHidden: false); //  the effects that carried it
        }
    }

    /// <summary>
    /// Dispels magical effects on a target: each link must lose d20 + the dispeller's caster level
    /// against 11 plus its own caster level; the best dispel stops after the first success.
    /// </summary>
    private void Dispel(Effect e, GameObject target, bool best)
    {
        var k = K;
        //  0 means the dispeller's own level
        int level = e.Ints[0] > 0 ? e.Ints[0] : e.CasterLevel;
        if (level <= 0)
        {
            return;
        }

        // The change-back deadline is taken now, before the deferral.
        double due = _world.Time + UnpolymorphDelay;
        _world.After(0, () =>
        {
            if (target.IsDestroyed)
            {
                return;
            }

            // Only visible magical effects count, grouped by link; a group resists at the highest
            // caster level among its leaves.
            var groups = target.Effects.Where(x => !x.Hidden && x.SubType == k.Magical)
                .GroupBy(x => x.LinkId)
                .Select(b => (level: b.Max(x => x.CasterLevel), leaves: b.ToList())).ToList();
            foreach (var g in groups)
            {
                // Needs d20 plus level to reach 11 plus the group's level: level 10 against 8
                // succeeds on 9 or more.
                if (Random.Shared.Next(1, 21) + level < 11 + g.level)
                {
                    continue;
                }

                //  a dispelled polymorph ends after the change-back delay
                if (IsPolymorphLink(k, g.leaves))
                {
                    DeferPolymorphEnd(target, target.Effects.Where(x => x.LinkId == g.leaves[0].LinkId).ToList(), due);
                }
                else
                {
                    RemoveLinks(target, g.leaves);
                }

                if (best)
                {
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Summons the effect's creature at the location, or adopts the creature it names when it
    /// has no resref, as the owner's summoned associate.
    /// </summary>
    private void Summon(Effect e, Location location, GameObject? owner, int durationType, float duration)
    {
        var area = _world.Get(location.Area) as Areas.Area;
        if (area == null || owner == null)
        {
            return;
        }

        string resref = e.Strings[0];
        bool adoption = resref.Length == 0;
        var adopted = adoption ? _world.Get<Creature>(e.Objects[0]) : null;
        // An adopted creature must exist and have no master that still exists.
        if (adoption && (adopted == null || _world.Get<Creature>(adopted.Master) != null))
        {
            return; //  already someone's, or not there at all
        }

        e.SummonedObject = GameObject.InvalidId;

        // A lasting summon lands on the owner, so removing that effect dismisses the creature
        // through OnRemoved.
        bool stored = durationType != K.Instant;
        if (stored)
        {
            Land([e], owner, durationType, duration, hidden: false);
            // Refused by the owner, so nothing is summoned.
            if (!owner.Effects.Contains(e))
            {
                return;
            }

            if (durationType == K.Temporary)
            {
                // Step stops tracking destroyed objects, so this timer removes the effect when the
                // owner itself is gone.
                _world.After(Math.Max(0, duration), () =>
                {
                    if (owner.IsDestroyed)
                    {
                        RemoveOnly(owner, e);
                    }
                });
            }
        }

        if (owner is not Creature master)
        {
            return; //  only a creature can own one
        }

        //  an adopted creature is taken where it stands
        if (adopted?.Area is { } roster)
        {
            area = roster;
            location = adopted.Location;
        }

        // A negative delay counts as none.
        double delay = Math.Max(0, e.Floats[0]);
        if (e.Ints[0] >= 0)
        {
            Notify("vfx", area, new
            {
                Vfx = e.Ints[0],
                Miss = false,
                Scale = 1f,
                Pos = Vec(location.Position),
                Facing = location.FacingDegrees,
                Translate = Vec(default),
                Rotate = Vec(default),
                Duration = 0f,
                Id = 0L,
            });
        }

        if (adoption)
        {
            WithSummoned(); //  nothing is being brought in, so there is nothing to wait out
        }
        else
        {
            _world.After(delay, WithSummoned, false);
        }

        void WithSummoned()
        {
            //  the caster may be gone, or the effect over, by the time the delay ends
            if (master.IsDestroyed ||
                (stored && (!master.Effects.Contains(e) ||
                            (e.DurationType == K.Temporary && _world.Time >= e.ExpiresAt))))
            {
                return;
            }

            int summoned = K["ASSOCIATE_TYPE_SUMMONED"];
            // Each current summoned associate leaves with this effect's Ints[2] visual.
            foreach (var c in _world.AllObjects.OfType<Creature>().Where(x =>
                         x.Master == master.Id && x.AssociateType == summoned && !x.IsDestroyed)
                         .ToList())
            {
                //  one summoning at a time: the new one replaces the old
                Unsummon(c, e.Ints[2]);
            }

            var companion = adopted ?? ObjectFunctions.Spawn(_world, 1, resref, area,
                location.Position, location.FacingDegrees * MathF.PI / 180f) as Creature;
            if (companion == null)
            {
                return;
            }

            // A creature adopting itself is not made its own associate.
            if (!ReferenceEquals(companion, master))
            {
                companion.Master = master.Id;
                companion.AssociateType = summoned;
                companion.Faction = master.Faction;
            }
            if (!adoption && e.Ints[1] != 0)
            {
                Notify("appear", companion, new { Animation = 1 });
            }

            if (!adoption && !ReferenceEquals(companion, master))
            {
                CreatureRules.SummonedLine(_world, master);
            }

            // Recorded last; OnRemoved finds the creature through this id.
            e.SummonedObject = companion.Id;
        }
    }

    /// <summary>Plays the disappear animation, destroying the object afterwards when permanent.</summary>
    private void Disappear(GameObject target, Effect e, bool permanent)
    {
        Notify("disappear", target, new { Animation = e.Ints[0] });
        if (permanent)
        {
            uint id = target.Id;
            // Looked up by id after 2.5 seconds, since the object may already be gone.
            _world.After(2.5, () =>
            {
                if (_world.Get(id) is { } o)
                {
                    _world.Destroy(o);
                }
            });
        }
    }

    /// <summary>Vanishes now and reappears at the effect's destination a moment later.</summary>
    private void DisappearAppear(GameObject target, Effect e)
    {
        Notify("disappear", target, new { Animation = e.Ints[0] });
        // The destination is built now; the object reappears there 2.5 seconds later.
        var dest = new Location(e.Objects[0], e.Vectors[0], e.Floats[0]);
        uint id = target.Id;
        _world.After(2.5, () =>
        {
            if (_world.Get(id) is not { } o)
            {
                return;
            }

            _world.Jump(o, dest);
            Notify("appear", o, new { Animation = e.Ints[0] });
        });
    }

    private void Notify(string kind, GameObject subject, object data)
    {
        // Objects outside any area broadcast nothing.
        if (subject is Areas.Area || subject.Area != null)
        {
            _world.Output?.Notify(kind, subject, data);
        }
    }

    private static float[] Vec(Vector3 v) => [v.X, v.Y, v.Z];

    /// <summary>Visual and beam broadcasts for every still-running visual effect on an object.</summary>
    public IEnumerable<(string Kind, object Data)> LastingVisuals(GameObject o)
    {
        var k = K;
        double now = _world.Time;
        foreach (var e in o.Effects)
        {
            if (e.DurationType == k.Instant)
            {
                continue;
            }

            // Permanent ones report -1, temporary ones their seconds left; those with none left
            // are skipped.
            float left = e.DurationType == k.Temporary ? (float)Math.Max(0, e.ExpiresAt - now) : -1;
            if (e.DurationType == k.Temporary && left <= 0)
            {
                continue;
            }

            if (e.Type == k.VisualEffect)
            {
                yield return ("vfx", VfxData(e, left, e.UniqueId));
            }
            else if (e.Type == k.Beam)
            {
                yield return ("beam", BeamData(e, left, e.UniqueId));
            }
        }
    }

    private static object VfxData(Effect e, float duration, long id) => new
    {
        Vfx = e.Ints[0],
        Creator = e.Creator,
        Miss = e.Ints[1] != 0,
        Scale = e.Floats[0],
        Translate = Vec(e.Vectors[0]),
        Rotate = Vec(e.Vectors[1]),
        Duration = duration,
        Id = id,
    };

    private static object BeamData(Effect e, float duration, long id) => new
    {
        Vfx = e.Ints[0],
        From = e.Objects[0],
        BodyPart = e.Ints[1],
        Miss = e.Ints[2] != 0,
        Scale = e.Floats[0],
        Translate = Vec(e.Vectors[0]),
        Rotate = Vec(e.Vectors[1]),
        Duration = duration,
        Id = id,
    };

    /// <summary>
    /// The icon row of an effect: the explicit icon on an icon effect, or the row whose label matches
    /// its type (with the ability for ability changes).
    /// </summary>
    public int IconFor(Effect e) => IconOf(K, e);

    private Dictionary<string, int>? _iconRows;
    private IEnumerable<int> IconsOf(EffectConstants k, Effect e)
    {
        // IconOf runs first and builds _iconRows, which the dazed lookup below relies on.
        int icon = IconOf(k, e);
        //  a dazed condition also shows as a decreased movement speed
        if (e.Type == k["EFFECT_TYPE_DAZED"] && _iconRows!.TryGetValue("MOVEMENT_SPEED_DECREASE",
                out int slowed))
        {
            yield return slowed;
        }

        yield return icon;
    }

    private Dictionary<int, string>? _typeNames;

    private int IconOf(EffectConstants k, Effect e)
    {
        if (e.Type == k.Icon)
        {
            return e.Ints.Length > 0 ? e.Ints[0] : 0;
        }

        // Both lookups are built once, on first use, and never refreshed.
        if (_iconRows == null)
        {
            var table = _world.Resources.TwoDA("effecticons");
            _iconRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Row 0 is skipped, and for a repeated label the first row wins.
            for (int i = 1; i < table.RowCount; i++)
            {
                string label = table.Get(i, "Label");
                if (label is { Length: > 0 })
                {
                    _iconRows.TryAdd(label, i);
                }
            }

            _typeNames = new Dictionary<int, string>();
            // Without scripts no type names are known, and every non-icon effect maps to 0.
            var definitions = _world.Scripts?.Definitions;
            if (definitions != null)
            {
                foreach (var c in definitions.Constants)
                {
                    var (name, (_, value)) = c;
                    if (name.StartsWith("EFFECT_TYPE_", StringComparison.Ordinal) && int.TryParse(value, out int number))
                    {
                        _typeNames.TryAdd(number, name["EFFECT_TYPE_".Length..]);
                    }
                }
            }
        }

        // 0 means no icon; PortraitIcons drops it.
        if (!_typeNames!.TryGetValue(e.Type, out string? label2))
        {
            return 0;
        }

        // Some effect type names differ from their icon labels.
        label2 = label2 switch
        {
            "BLINDNESS" => "BLIND",
            "ETHEREAL" => "ETHEREALNESS",
            "PETRIFY" => "PETRIFIED",
            "NEGATIVELEVEL" => "LEVELDRAIN",
            "SEEINVISIBLE" => "SEEINVISIBILITY",
            _ => label2,
        };

        if (label2 is "ABILITY_INCREASE" or "ABILITY_DECREASE" && e.Ints.Length > 0)
        {
            // Ints[0] picks the ability: 2 gives ABILITY_DECREASE_CON, and anything above 4 counts
            // as charisma.
            label2 += e.Ints[0] switch
            {
                0 => "_STR",
                1 => "_DEX",
                2 => "_CON",
                3 => "_INT",
                4 => "_WIS",
                _ => "_CHA",
            };
        }

        return _iconRows.TryGetValue(label2, out int row) ? row : 0;
    }

    /// <summary>
    /// The effect icons shown on a target's portrait, in applying order; a polymorph's hit point
    /// bonus shows although it is hidden.
    /// </summary>
    public int[] PortraitIcons(GameObject target) =>
        target.Effects.Where(e => (!e.Hidden || IsPolymorphBonus(e, target)) &&
                                  (e.DurationType != K.Temporary || e.ExpiresAt > _world.Time))
            .OrderBy(e => e.UniqueId) //  applying order, so a late addition shows last
            .SelectMany(e => IconsOf(K, e))
            .Where(icon => icon > 0)
            .Distinct().ToArray();

    private object Describe(EffectConstants k, Effect e)
        => new
        {
            Id = e.UniqueId,
            Type = e.Type,
            DurationType = e.DurationType,
            Duration = e.Duration,
            SpellId = e.SpellId,
            Creator = e.Creator,
            Link = e.LinkId,
            Icon = IconOf(k, e),
            SubType = e.SubType,
        };

    /// <summary>The NWNX event of an effect being applied or removed, with what it says about the effect.</summary>
    private NwnxEvent? EffectEvent(string name, Effect e, GameObject target)
    {
        // Hidden effects and visual effects raise no NWNX event.
        if (e.Hidden || e.Type == K.VisualEffect)
        {
            return null;
        }

        var nwnx = NwnxEvent.Begin(_world, name, target);
        if (nwnx == null)
        {
            return null;
        }

        var k = K;
        var (type, param) = NativeEffects.NativeType(k, e, false);
        // A native type with a parameter reports only that parameter, in the first int.
        int[] ints = param >= 0 ? new[] { param, 0, 0, 0, 0, 0, 0, 0 } : EffectFunctions.ReportedInts(k, e);
        if (e.Type == k.RunScript || e.Type == k.Regenerate)
        {
            if (e.Type == k.RunScript)
            {
                // The interval goes out in milliseconds: 6 seconds is 6000.
                ints[0] = (int)MathF.Round(e.Floats[0] * 1000f);
                ints[1] = 0;
            }

            //  the next tick as a day and time of day
            (ints[2], ints[3]) = e.NextTick > 0 ? Calendar(e.NextTick) : (0, 0);
        }

        // The unique id is narrowed to int, and the spell id goes out as its unsigned value, so -1
        // reads 4294967295. A caster level of 0 or less reads -1.
        nwnx.Add("UNIQUE_ID", (int)e.UniqueId).AddObject("CREATOR", e.Creator)
            .Add("TYPE", type).Add("SUB_TYPE", e.SubType & ~7)
            .Add("DURATION_TYPE", e.DurationType)
            .Add("DURATION", e.DurationType == k.Temporary ? e.Duration : 0f)
            .Add("SPELL_ID", ((uint)e.SpellId).ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Add("CASTER_LEVEL", e.CasterLevel > 0 ? e.CasterLevel : -1).Add("CUSTOM_TAG", e.Tag);
        for (int i = 0; i < 8; i++)
        {
            nwnx.Add("INT_PARAM_" + (i + 1), ints[i]);
        }

        // RunScript floats report as zero, since the interval has already gone out as an int.
        for (int i = 0; i < 4; i++)
        {
            nwnx.Add("FLOAT_PARAM_" + (i + 1),
                i < e.Floats.Length && e.Type != k.RunScript ? e.Floats[i] : 0f);
        }

        for (int i = 0; i < 6; i++)
        {
            nwnx.Add("STRING_PARAM_" + (i + 1), i < e.Strings.Length ? e.Strings[i] ?? "" : "");
        }

        for (int i = 0; i < 4; i++)
        {
            nwnx.AddObject("OBJECT_PARAM_" + (i + 1),
                i < e.Objects.Length ? e.Objects[i] : GameObject.InvalidId);
        }

        return nwnx;
    }

    /// <summary>
    /// The (day, millisecond of the day) pair of a moment of world time, days first.
    /// </summary>
    private (int Day, int Time) Calendar(double worldTime)
    {
        var clock = _world.Clock;
        long dayMs = 24L * clock.HourMs;
        // Moments in the past clamp to now. A second of world time counts as 1000 clock
        // milliseconds, so 2.5 seconds ahead adds 2500.
        long totalMs = clock.TotalMs + (long)Math.Round(Math.Max(0, worldTime - _world.Time) * 1000);
        return ((int)(totalMs / dayMs), (int)(totalMs % dayMs));
    }

    /// <summary>Applies an effect inside NWNX_ON_EFFECT_APPLIED.</summary>
    private void Applying(Effect e, GameObject target, Action apply)
    {
        var nwnx = EffectEvent("NWNX_ON_EFFECT_APPLIED", e, target);
        // The effect is applied whatever Before returns; the event only surrounds it.
        nwnx?.Before();
        apply();
        nwnx?.After();
    }

    /// <summary>
    /// NWNX_ON_EFFECT_REMOVED, signalled once the removal has finished.
    /// </summary>
    private void Removed(Effect e, GameObject target)
    {
        var nwnx = EffectEvent("NWNX_ON_EFFECT_REMOVED", e, target);
        if (nwnx == null)
        {
            return;
        }

        // Fired after the current step, once the whole removal has finished.
        _world.After(0, () =>
        {
            nwnx.Before();
            nwnx.After();
        }, false);
    }

    /// <summary>
    /// The NWNX heal event of a heal effect, or null when no plugin is listening.
    /// </summary>
    private NwnxEvent? NwnxHeal(Effect e, GameObject target) =>
        NwnxEvent.Begin(_world, "NWNX_ON_HEAL", e.Creator)?
            .Add("TARGET_OBJECT_ID", target)
            .Add("HEAL_AMOUNT", e.Ints[0]);

    /// <summary>The form a creature is in, if any.</summary>
    public static PolymorphState? Polymorph(Creature c) => c.PolymorphForm;

    /// <summary>The creature's own equipment: what a form stored away and it still holds, or what it wears.</summary>
    public static List<KeyValuePair<int, Item>> OwnEquipment(Creature c) =>
        c.PolymorphForm is { } p
            ? p.Stored.Where(kv => p.StillHeld(c, kv.Value)).ToList()
            : c.Equipment.Where(kv => !kv.Value.IsDestroyed).ToList();

    /// <summary>Whether an item belongs to the form its possessor is wearing.</summary>
    public static bool IsFormItem(World world, Item item) =>
        world.Get(item.Possessor) is Creature c && c.PolymorphForm is { } p && p.Form.Contains(item);

    /// <summary>Puts a creature into the form its polymorph table row names.</summary>
    private void StartPolymorph(EffectConstants k, Effect e, Creature c)
    {
        var table = _world.Resources.TwoDA("polymorph");
        int row = e.Ints[0];
        if (row < 0 || row >= table.RowCount)
        {
            return;
        }

        var nwnx = NwnxEvent.Begin(_world, "NWNX_ON_POLYMORPH", c)?.Add("POLYMORPH_TYPE", row);
        if (nwnx?.Before() == true)
        {
            nwnx.After();
            return; //  skipped by a plugin
        }

        StartPolymorphNow(k, e, c, table, row);
        nwnx?.After();
    }

    private void StartPolymorphNow(EffectConstants k, Effect e, Creature c, TwoDA table, int row)
    {
        CreatureRules.EnsureInit(_world, c); //  ability points in the sheet before anything moves them

        var old = c.PolymorphForm;
        var p = new PolymorphState
        {
            Row = row,
            EffectId = e.UniqueId,
            Str = table.GetInt(row, "STR"),
            Con = table.GetInt(row, "CON"),
            Dex = table.GetInt(row, "DEX"),
            NaturalAC = table.GetInt(row, "NATURALACBONUS"),
            //  a second polymorph replaces the first while keeping the original look
            OldAppearance = old?.OldAppearance ?? c.AppearanceType,
            OldRace = old?.OldRace ?? c.Race,
            OldSize = old?.OldSize ?? c.Size,
            OldPortraitId = old?.OldPortraitId ?? c.PortraitId,
            OldPortrait = old?.OldPortrait ?? c.Portrait,
            OldSoundSet = old?.OldSoundSet ?? c.SoundSet,
        };
        if (old != null)
        {
            //  the old form's items go; what it stored away is carried over
            DestroyForm(c, old);
            foreach (var kv in old.Stored)
            {
                p.Stored[kv.Key] = kv.Value;
            }
        }

        c.PolymorphForm = p; //  set before dressing, so armour's bonuses apply as they land
        // The new form is already in place when the old links go. EndPolymorph for them finds a
        // different EffectId and leaves the new form alone.
        if (old != null)
        {
            //  one form at a time: the other polymorph links end
            RemoveLinks(c, c.Effects.Where(x =>
                !ReferenceEquals(x, e) && x.Type == e.Type && x.LinkId != e.LinkId).ToList());
        }

        // Every slot is emptied. Its item is stored for the way back, unless that slot's item
        // stored by the earlier form is still held; then this one moves to the inventory.
        foreach (var (slot, item) in c.Equipment.ToList())
        {
            c.Equipment.Remove(slot);
            if (item.IsDestroyed)
            {
                continue;
            }
            if (p.Stored.TryGetValue(slot, out var back) && p.StillHeld(c, back))
            {
                //  the slot's own item is already stored: this one goes into the inventory
                _world.Inventory.MoveTo(item, c, null, true, null, null, true);
            }
            else
            {
                p.Stored[slot] = item;
                item.Possessor = c.Id;
                item.InvX = item.InvY = -1; //  doesn't sit in any inventory grid while in a form
                _world.Inventory.EquipmentChanged(c, item, -1);
            }
        }

        string weapon = table.Get(row, "EQUIPPED");
        // Creature weapons are given only when the row names no equipped weapon.
        if (weapon.Length == 0)
        {
            EquipForm(c, p, 16384, table.Get(row, "CreatureWeapon1"));
            EquipForm(c, p, 32768, table.Get(row, "CreatureWeapon2"));
            EquipForm(c, p, 65536, table.Get(row, "CreatureWeapon3"));
        }

        EquipForm(c, p, 131072, table.Get(row, "HideItem"));
        EquipForm(c, p, 16, weapon);

        int appearance = table.GetInt(row, "AppearanceType", -1);
        if (appearance >= 0)
        {
            c.AppearanceType = appearance;
            c.Size = CreatureRules.AppearanceSize(_world, appearance);
        }

        int soundSet = table.GetInt(row, "SoundSet", -1);
        // A row without a sound set restores the creature's own.
        c.SoundSet = soundSet >= 0 ? soundSet : p.OldSoundSet;

        int race = table.GetInt(row, "RacialType", -1);
        if (race >= 0)
        {
            c.Race = (byte)race;
        }

        int portrait = table.GetInt(row, "PortraitId", -1);
        if (portrait >= 0)
        {
            c.PortraitId = portrait;
            string resref = _world.Resources.TwoDA("portraits").Get(portrait, "BaseResRef");
            // The portrait is "po_" plus the portraits row's BaseResRef, or the polymorph row's
            // own Portrait when that is empty.
            c.Portrait = resref.Length > 0 ? "po_" + resref : table.Get(row, "Portrait");
        }

        //  a constitution change moves the current hit points with the maximum
        if (p.Con > 0)
        {
            MoveHitPoints(c);
        }
        else if (!c.IsDead)
        {
            // Without a constitution change only the maximum is recomputed; current hit points
            // stay.
            c.MaxHitPoints = CreatureRules.MaxHitPoints(_world, c);
        }

        int bonus = table.GetInt(row, "HPBONUS");
        if (bonus > 0)
        {
            //  the form's hit point bonus as hidden temporary hit points in the same link
            var extra = new Effect
            {
                Type = k.TemporaryHitpoints,
                SubType = e.SubType,
                DurationType = e.DurationType,
                Duration = e.Duration,
                ExpiresAt = e.ExpiresAt,
                Creator = e.Creator,
                SpellId = e.SpellId,
                UniqueId = NextId(),
                ScriptId = e.ScriptId,
                LinkId = e.LinkId,
                Target = c.Id,
                AppliedAt = e.AppliedAt,
                Hidden = true,
            };
            extra.Ints[0] = bonus;
            // Inserted directly, not through Land, so it gets no OnApplied, no NWNX event and no
            // notice. It leaves with the form's link.
            c.Effects.Insert(EffectOrder.InsertAt(c.Effects, extra.Type), extra);
            // Kept on the form so EndPolymorph can restore it and PortraitIcons can show it.
            p.Bonus = extra;
        }

        TellArmour(c);
        _world.MarkChanged(c);
    }

    /// <summary>Tells a player character the armour check penalty and arcane spell failure of what is worn.</summary>
    private void TellArmour(Creature c)
    {
        if (!c.IsPC)
        {
            return;
        }

        int penalty = CreatureRules.ArmourCheckPenalty(_world, c);
        int failure = CreatureRules.ArcaneSpellFailure(_world, c);
        _world.Output?.SendMessage(c,
            $"<cÿÿ\u0001>Armor/Shield Applies: Skill Armor Check Penalty: {(penalty == 0 ? "0" : "-" + penalty)} Arcane Spell Failure: {failure}%</c>");
    }

    private void EquipForm(Creature c, PolymorphState p, int slot, string resref)
    {
        if (resref.Length == 0)
        {
            return;
        }

        var item = _world.Items.FromBlueprint(resref.ToLowerInvariant());
        if (item == null)
        {
            return;
        }
        // Registered before it goes into a slot.
        _world.Register(item);
        item.Possessor = c.Id;
        c.Equipment[slot] = item;
        p.Form.Add(item);
        _world.Inventory.EquipmentChanged(c, item, EquipSlot.Index(slot));
    }

    /// <summary>Takes a form's weapons and armour off a creature, for good.</summary>
    private void DestroyForm(Creature c, PolymorphState p)
    {
        foreach (var item in p.Form)
        {
            if (item.IsDestroyed)
            {
                continue;
            }

            // Taken out of every slot holding it before it is destroyed.
            foreach (var kv in c.Equipment.Where(kv => ReferenceEquals(kv.Value, item)).ToList())
            {
                c.Equipment.Remove(kv.Key);
                _world.Inventory.EquipmentChanged(c, item, -1);
            }

            _world.Destroy(item);
        }

        p.Form.Clear();
    }

    private void EndPolymorph(Creature c, Effect e)
    {
        var p = c.PolymorphForm;
        // Only the effect that made the current form can end it. A link removed after a newer
        // polymorph took over does nothing here.
        if (p == null || p.EffectId != e.UniqueId)
        {
            return;
        }

        // The NWNX event is raised after the current step, and only when a plugin is listening.
        if (EventsPlugin.Listening(_world, "NWNX_ON_UNPOLYMORPH"))
        {
            _world.After(0, () =>
            {
                if (!c.IsDestroyed)
                {
                    UnpolymorphEvent(c);
                }
            }, false);
        }

        //  an end already deferred, a dead creature or a destroyed one ends the form at once
        if (!(e.Ints[5] == 0 && !c.IsDead) || c.IsDestroyed)
        {
            ShowChangeBack(c, p);
            Unpolymorph(c);
            return;
        }

        if (p.Ending)
        {
            return; //  already waiting to end
        }

        p.Ending = true;
        ShowChangeBack(c, p);
        var bonus = p.Bonus;
        // The bonus left with the link. It is put back unlinked so its hit points last through the
        // change-back delay.
        if (bonus != null && !c.Effects.Contains(bonus) && bonus.Ints[0] > 0)
        {
            //  the bonus hit points stay, unlinked, until the form is taken off
            bonus.LinkId = "";
            bonus.Target = c.Id;
            c.Effects.Insert(EffectOrder.InsertAt(c.Effects, bonus.Type), bonus);
        }

        // After the delay the form comes off only if no other form has replaced it.
        _world.After(UnpolymorphDelay, () =>
        {
            if (ReferenceEquals(c.PolymorphForm, p) && !c.IsDestroyed)
            {
                Unpolymorph(c);
            }
        });
    }

    /// <summary>Marks a polymorph link as ending, shows the change back, and removes the link when due.</summary>
    private void DeferPolymorphEnd(GameObject target, List<Effect> link, double due)
    {
        var k = K;
        foreach (var x in link)
        {
            if (x.Type == k["EFFECT_TYPE_POLYMORPH"])
            {
                // The mark keeps Step from expiring the link, and it makes EndPolymorph end the
                // form at once when the link is removed.
                x.Ints[5] = 1;
            }
        }

        if (target is Creature c && c.PolymorphForm is { } form &&
            link.Any(x => x.UniqueId == form.EffectId))
        {
            form.Ending = true;
            ShowChangeBack(c, form);
        }

        _world.After(Math.Max(0, due - _world.Time), () =>
        {
            // Only the members still on the target are removed.
            var cut = link.Where(target.Effects.Contains).ToList();
            if (cut.Count > 0)
            {
                RemoveLinks(target, cut);
            }
        });
    }

    /// <summary>Shows the change back once per removal, wherever it came from.</summary>
    private void ShowChangeBack(Creature c, PolymorphState p)
    {
        if (p.ChangeBackShown || c.IsDestroyed)
        {
            return;
        }

        p.ChangeBackShown = true;
        Notify("vfx", c, new
        {
            Vfx = ChangeBackVfx,
            Creator = c.Id,
            Miss = false,
            Scale = 1f,
            Translate = Vec(default),
            Rotate = Vec(default),
            Duration = 0f,
            Id = 0L,
        });
    }

    /// <summary>True when the effect is the bonus bracket the polymorph opened itself.</summary>
    private bool IsPolymorphBonus(Effect e, GameObject target) =>
        target is Creature c && c.PolymorphForm is { } p && ReferenceEquals(p.Bonus, e);

    /// <summary>Ends a polymorph effect on a creature after the change-back delay.</summary>
    public void CancelPolymorph(Creature c, Effect polymorph)
    {
        if (!c.Effects.Contains(polymorph))
        {
            return;
        }

        DeferPolymorphEnd(c, c.Effects.Where(x => x.LinkId == polymorph.LinkId).ToList(),
            _world.Time + UnpolymorphDelay);
    }

    /// <summary>
    /// The three spells of the creature's current form, -1 for each when it has none.
    /// </summary>
    public static int[] FormAbilities(World world, Creature c)
    {
        int[] spells = [-1, -1, -1];
        var p = c.PolymorphForm;
        if (p == null)
        {
            return spells;
        }

        var table = world.Resources.TwoDA("polymorph");
        for (int i = 0; i < 3; i++)
        {
            spells[i] = table.GetInt(p.Row, "SPELL" + (i + 1), -1);
        }

        return spells;
    }

    /// <summary>Whether a set of effects holds a visible polymorph.</summary>
    private static bool IsPolymorphLink(EffectConstants k, IEnumerable<Effect> effects) =>
        effects.Any(x => x.Type == k["EFFECT_TYPE_POLYMORPH"] && !x.Hidden);

    /// <summary>
    /// Ends the creature's form now, removing its polymorph links and taking the form off.
    /// </summary>
    public void EndPolymorphNow(Creature c)
    {
        var p = c.PolymorphForm;
        if (p == null)
        {
            return;
        }

        ShowChangeBack(c, p);
        var k = K;
        var form = c.Effects.Where(x => x.Type == k["EFFECT_TYPE_POLYMORPH"]).ToList();
        foreach (var x in form)
        {
            // Marked first so that EndPolymorph, reached through RemoveLinks, ends the form at
            // once.
            x.Ints[5] = 1;
        }

        if (form.Count > 0)
        {
            RemoveLinks(c, form);
        }

        // The form is still on when no polymorph effect was found, or when none of them made this
        // form.
        if (c.PolymorphForm != null)
        {
            Unpolymorph(c);
        }
    }

    /// <summary>Takes the form off once its polymorph effect is gone.</summary>
    public void FinishPolymorphEnd(Creature c)
    {
        var p = c.PolymorphForm;
        if (p != null && !c.Effects.Any(x => x.UniqueId == p.EffectId))
        {
            Unpolymorph(c);
        }
    }

    /// <summary>Signals NWNX_ON_UNPOLYMORPH.</summary>
    private void UnpolymorphEvent(Creature c)
    {
        var handler = NwnxEvent.Begin(_world, "NWNX_ON_UNPOLYMORPH", c);
        handler?.Before();
        handler?.After();
    }

    /// <summary>
    /// Takes a form off: its hit point bonus first, then the form's items, the stored equipment
    /// back on, then the look.
    /// </summary>
    private void Unpolymorph(Creature c)
    {
        var p = c.PolymorphForm;
        if (p == null)
        {
            return;
        }

        UnpolymorphEvent(c);
        // Cleared before anything is removed, so a re-entering call finds no form and returns.
        c.PolymorphForm = null;
        if (p.Bonus is { } bonus && c.Effects.Contains(bonus))
        {
            RemoveOnly(c, bonus);
        }

        DestroyForm(c, p);
        foreach (var (slot, item) in p.Stored)
        {
            if (!p.StillHeld(c, item))
            {
                continue; //  no longer held: left where it is
            }

            if (c.Equipment.TryGetValue(slot, out var worn) && !ReferenceEquals(worn, item))
            {
                c.Equipment.Remove(slot);
                _world.Inventory.MoveTo(worn, c, null, true, null, null, true); //  whatever took the slot goes to the inventory
            }

            c.Equipment[slot] = item;
            item.InvX = item.InvY = -1;
            _world.Inventory.EquipmentChanged(c, item, EquipSlot.Index(slot));
        }

        p.Stored.Clear();
        c.AppearanceType = p.OldAppearance;
        c.Race = (byte)p.OldRace;
        c.Size = p.OldSize;
        c.PortraitId = p.OldPortraitId;
        c.Portrait = p.OldPortrait;
        c.SoundSet = p.OldSoundSet;
        // Current hit points follow the restored maximum.
        MoveHitPoints(c);
        TellArmour(c);
        _world.MarkChanged(c);
    }

    /// <summary>Moves a creature's maximum hit points, and with them the current ones, to the form's new base.</summary>
    private void MoveHitPoints(Creature c)
    {
        int max = CreatureRules.MaxHitPoints(_world, c);
        int shift = max - c.MaxHitPoints;
        int was = c.CurrentHitPoints;
        if (shift == 0)
        {
            return;
        }

        c.MaxHitPoints = max;
        // A creature at zero or below that isn't dead keeps its current hit points. Otherwise they
        // move by the shift: 10 of 40 with a new maximum of 28 becomes -2.
        if (c.IsDead || was > 0)
        {
            c.CurrentHitPoints = was + shift;
        }

        //  a total crossing zero is checked now
        if (!c.IsDead && was > 0 && was + shift <= 0)
        {
            // The total from before the move goes to the check.
            HitPoints.CheckDeath(_world, c, GameObject.InvalidId, was);
        }
    }

    /// <summary>The bonus hit points the form's bonus effect still holds.</summary>
    public int PolymorphBonusLeft(Creature c) =>
        c.PolymorphForm?.Bonus is { } bonus && c.Effects.Contains(bonus) ? Math.Max(0, bonus.Ints[0]) : 0;

    /// <summary>
    /// Whether a polymorphed creature survives a blow by losing its form: when the bonus hit points
    /// would keep it above zero, the form ends and the creature is left with one hit point.
    /// </summary>
    public bool SurvivesDeath(Creature c, int deathHitPoints)
    {
        // A blow leaving -5 with 8 bonus left is survived at 1 hit point; -10 with 8 left is not.
        if (c.PolymorphForm == null || deathHitPoints + PolymorphBonusLeft(c) <= 0)
        {
            return false;
        }

        EndPolymorphNow(c);
        // Ending the form can itself kill, through the hit point move.
        if (c.IsDead)
        {
            return false;
        }

        c.CurrentHitPoints = 1;
        _world.MarkChanged(c);
        return true;
    }

    /// <summary>
    /// The creature's own current and stored maximum hit points and hit point bonus, as they are
    /// without its form.
    /// </summary>
    public static (int Current, int Max, int Bonus) OwnHitPoints(World world, Creature c, bool bonus = false)
    {
        var p = c.PolymorphForm;
        if (p == null)
        {
            int extra = bonus ? CreatureRules.HitPointBonus(world, c, false, false) : 0;
            return (c.CurrentHitPoints,
                c.RulesInitialised ? CreatureRules.StoredMaxHitPoints(world, c, c.MaxHitPoints) : c.MaxHitPoints,
                extra);
        }

        byte race = c.Race;
        int size = c.Size;
        try
        {
            // The form, race and size are stripped only for the calculation; finally puts them
            // back even if it throws.
            c.PolymorphForm = null;
            c.Race = (byte)p.OldRace;
            c.Size = p.OldSize;
            int max = CreatureRules.MaxHitPoints(world, c);
            // Current hit points move by the difference of the maxima: 30 under a form maximum of
            // 50 with an own maximum of 35 gives 15.
            return (c.CurrentHitPoints + max - c.MaxHitPoints, CreatureRules.StoredMaxHitPoints(world, c, max),
                CreatureRules.HitPointBonus(world, c, false, false));
        }
        finally
        {
            c.PolymorphForm = p;
            c.Race = race;
            c.Size = size;
        }
    }

    /// <summary>Summoned-creature removal: plays its vanishing visual when it has one, and destroys it.</summary>
    private void Unsummon(Creature c, int vfx)
    {
        // A negative visual plays nothing.
        if (vfx >= 0)
        {
            Notify("vfx", c, new
            {
                Vfx = vfx,
                Miss = false,
                Scale = 1f,
                Translate = Vec(default),
                Rotate = Vec(default),
                Duration = 0f,
                Id = 0L,
            });
        }

        _world.Destroy(c);
    }

    /// <summary>
    /// Takes a form off a creature without any show or aftermath, destroying the form's items and
    /// the stored equipment it still holds.
    /// </summary>
    public void ForgetPolymorph(Creature c)
    {
        var p = c.PolymorphForm;
        if (p == null)
        {
            return;
        }

        c.PolymorphForm = null;
        DestroyForm(c, p);
        // Unlike Unpolymorph, stored equipment still held is destroyed rather than put back, and
        // the look is not restored.
        foreach (var item in p.Stored.Values.ToList())
        {
            if (p.StillHeld(c, item))
            {
                _world.Destroy(item);
            }
        }

        p.Stored.Clear();
    }

    /// <summary>
    /// Starts a swarm on its owner with the first creature of its list.
    /// </summary>
    private void StartSwarm(Effect e, Creature owner)
    {
        if (e.Hidden || owner.IsDead)
        {
            return;
        }

        // Role -1, so the first call starts at Strings[0].
        _swarms[e.UniqueId] = (owner, e, -1);
        NextSwarmer(e.UniqueId);
    }

    /// <summary>
    /// Summons the swarm's next creature, looping back to the first when the effect asks for it,
    /// and ends the swarm when the list runs out.
    /// </summary>
    private void NextSwarmer(long id)
    {
        if (!_swarms.TryGetValue(id, out var handle))
        {
            return;
        }

        var (owner, e, role) = handle;
        int previous = role + 1;
        // Past the fourth name, or at an empty one, the list has run out.
        if (previous >= 4 || e.Strings[previous].Length == 0)
        {
            // The swarm ends when Ints[0] is 0 (no looping) or when even the first name is empty,
            // and its effect link is then removed.
            if (e.Ints[0] == 0 || role < 0)
            {
                //  the list is done: the swarm ends
                _swarms.Remove(id);
                RemoveLinks(owner, [e]);
                return;
            }

            previous = 0;
        }

        _swarms[id] = (owner, e, previous);

        if (owner is not Creature master || master.Area == null)
        {
            return;
        }

        //  only one summoning at a time
        int summoned = K["ASSOCIATE_TYPE_SUMMONED"];
        foreach (var c in _world.AllObjects.OfType<Creature>()
                     .Where(x => x.Master == master.Id && x.AssociateType == summoned &&
                                 !x.IsDestroyed && !x.IsDead)
                     .ToList())
        {
            // Earlier summons are dismissed without a visual.
            Unsummon(c, -1);
        }

        var made =
            ObjectFunctions.Spawn(_world, 1, e.Strings[previous], master.Area,
                master.Position, master.Facing) as
                Creature;
        // A creature that fails to spawn stops the swarm's tracking; the effect itself stays.
        if (made == null)
        {
            e.SummonedObject = GameObject.InvalidId;
            _swarms.Remove(id);
            return;
        }

        made.Master = master.Id;
        made.AssociateType = summoned;
        made.Faction = master.Faction;
        e.SummonedObject = made.Id;
    }

    /// <summary>
    /// Moves every swarm whose current creature is gone or dead on to its next one.
    /// </summary>
    private void StepSwarms()
    {
        if (_swarms.Count == 0)
        {
            return;
        }

        foreach (var (id, (owner, e, _)) in _swarms.ToList())
        {
            // Owner gone or effect removed: tracking stops without touching the effect.
            if (owner.IsDestroyed || !owner.Effects.Contains(e))
            {
                _swarms.Remove(id);
                continue;
            }

            var current = _world.Get<Creature>(e.SummonedObject);
            // A dead creature, or one no longer found, passes the turn to the next name.
            if (current == null || current.IsDead)
            {
                NextSwarmer(id);
            }
        }
    }

    /// <summary>Ends a swarm, unsummoning its living creature.</summary>
    private void EndSwarm(Effect e)
    {
        _swarms.Remove(e.UniqueId);
        // A dead swarm creature is left where it is.
        if (_world.Get<Creature>(e.SummonedObject) is { IsDead: false } c)
        {
            Unsummon(c, -1);
        }

        e.SummonedObject = GameObject.InvalidId;
    }

    /// <summary>Seconds between a polymorph's end being shown and the form coming off.</summary>
    public const double UnpolymorphDelay = 0.5;

    /// <summary>The visual effect shown when a creature changes back from a form.</summary>
    public const int ChangeBackVfx = 85;

    /// <summary>
    /// An object's display name, or its tag when it has none.
    /// </summary>
    private string Name(GameObject o)
    {
        string n = o.DisplayName(_world.Resources.Talk);
        return n is { Length: > 0 } ? n : o.Tag;
    }
}
