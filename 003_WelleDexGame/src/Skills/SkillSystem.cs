using System.Numerics;
using WelleDex.Game.Combat;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Inventory;
using WelleDex.Game.Areas;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Skills;

/// <summary>The skill engine: ranks, the check (<c>1d20 + ranks + modifiers ≥ DC</c>), take 20, and the
/// outcome records that the script and journal layer reads.</summary>
public sealed class SkillSystem : IWorldSystem
{
    readonly World _world;

    /// <summary>The length of a combat round in seconds.</summary>
    public const float RoundSeconds = 6f;

    /// <summary>
    /// Appraise: given the appraiser and the shop, what speed modifier and what price modifier a success earns.
    /// Registered by the store code; without it appraising changes nothing.
    /// </summary>
    public Func<Creature, Store, (int speedModifier, int priceModifier)>? AppraiseModifier;

    /// <summary>
    /// These are the method values stored by the reveal maps and tested by RevealedHeard and
    /// RevealedSeen.
    /// </summary>
    public const int RevealHeard = 0, RevealSeen = 1;

    /// <summary>How long a creature's stealth dice and search schedule last before they are redrawn.</summary>
    public const double DiceRefreshSeconds = 6;

    public const int StillHiderPenalty = 5;
    public const int StillObserverBonus = 5;
    public const int InCombatPenalty = 10;

    /// <summary>The range of light visual effects.</summary>
    public const int FirstLightVfx = 153, LastLightVfx = 180;
    /// <summary>The darkvision visual effect.</summary>
    public const int DarkvisionVfx = 182;

    /// <summary>
    /// These offsets are added to the Disarm DC for examine, flag and recover.
    /// </summary>
    public const int ExamineDcModifier = -7;
    public const int FlagDcModifier = -5;
    public const int RecoverDcModifier = 10;

    public const string TrapExamineText = "This trap is a complicated mass of cogs and gears.";

    /// <summary>
    /// NPC search intervals are in seconds; active and passive searches also differ in range.
    /// </summary>
    public const float NpcActiveSearchInterval = 3f;
    public const float NpcPassiveSearchInterval = 6f;
    public const float NpcActiveSearchRange = 6.66f;
    public const float NpcPassiveSearchRange = 3.33f;

    /// <summary>The die of a skill check, given its number of sides. Swapping it is how the unit tests control randomness.</summary>
    public Func<int, int> Dice = sides => System.Random.Shared.Next(1, Math.Max(1, sides) + 1);

    /// <summary>"Take 20" is allowed out of combat by default.</summary>
    public bool TakeTwentyOutOfCombat = true;

    /// <summary>The lockpick bonus of the lock attempt in progress, for which creature, and whether a check used it.</summary>
    (uint user, int bonus, bool used) _tools = (0x7F000000u, 0, false);

    // ----- parry -----

    /// <summary>Per defender, the round the parry was made in and how many times within it.</summary>
    readonly Dictionary<uint, (double time, int used)> _parries = new();

    // ----- reveal -----

    /// <summary>(hider, observer) ⇒ method of the reveal.</summary>
    readonly Dictionary<(uint hider, uint observer), int> _revealedTo = new();
    readonly Dictionary<uint, int> _revealedToParty = new();

    // ----- domination -----

    /// <summary>target ⇒ (master, the effect that made the association).</summary>
    readonly Dictionary<uint, (uint master, long effect)> _dominated = new();

    // ----- taunt: the link id of each target's applied taunt, so the next one replaces it -----
    readonly Dictionary<uint, string> _tauntLinks = new();

    // ----- stealth: the persistent random numbers and the latched visibility -----

    /// <summary>Per creature: the four stealth dice and the clock they were last redrawn at.</summary>
    readonly Dictionary<uint, StealthDice> _dice = new();

    /// <summary>The die of a stealth skill. Swapping it is how the unit tests control the dice.</summary>
    public Func<int, int> StealthDie = sides => System.Random.Shared.Next(1, Math.Max(1, sides) + 1);

    /// <summary>Latched per (observer, hidden target): whether it was seen and heard on the last step; a change is reported.</summary>
    readonly Dictionary<(uint observer, uint target), (bool seen, bool heard)> _shown = new();

    /// <summary>Passive Search: the trap range.</summary>
    public float PassiveSearchRange = 5f;

    /// <summary>Active Search: the trap range.</summary>
    public float ActiveSearchRange = 6f;

    /// <summary>The time of each creature's next trap search. A missing id searches at once.</summary>
    readonly Dictionary<uint, double> _nextSearch = new();

    public SkillSystem(World world)
    {
        _world = world;
        // Forget drops the object's stealth, reveal, search and domination state when the object
        // is removed.
        world.ObjectRemoved += Forget;
    }

    public int Order => 20;

    /// <summary>The World clock drives search, stealth visibility, and domination expiry.</summary>
    public void Step(float dt)
    {
        StepSearch();
        StepStealthVisibility();
        StepDomination();
    }

    void Forget(GameObject o)
    {
        ForgetStealth(o.Id);
        _nextSearch.Remove(o.Id);
        _dominated.Remove(o.Id);
    }

    public int Rank(Creature c, int skill) => CreatureRules.SkillRank(_world, c, skill, false);
    public int Bonus(Creature c, int skill)
    {
        var ranks = Rank(c, skill);
        // A rank of -1 is kept when the creature can use the skill and becomes 0 only when it
        // cannot.
        return ranks != -1 || CanUse(c, skill) ? ranks : 0;
    }

    /// <summary>Spent ranks only.</summary>
    public static int Ranks(Creature c, int skill) => CreatureRules.SkillRankBase(c, skill);

    /// <summary>Whether the creature may use the skill at all.</summary>
    public bool CanUse(Creature c, int skill) => CreatureRules.HasSkill(_world, c, skill);
    /// <summary>
    /// Either the creature's own flag or the combat system counts as combat.
    /// </summary>
    public bool InCombat(Creature c) => c.InCombat || _world.System<CombatSystem>().IsInCombat(c);

    /// <summary>Take 20: with the feat, or out of combat when that is allowed.</summary>
    public bool TakesTwenty(Creature c) =>
        CreatureRules.HasFeat(_world, c, SkillIds.FeatSkillMastery, true) || (TakeTwentyOutOfCombat && !InCombat(c));

    /// <summary>The check: <c>1d20 + ranks + modifier</c> against a DC, optionally opposed.</summary>
    public SkillRoll Check(Creature c, int skill, int dc, int bonus = 0, bool take20 = false,
        GameObject? versus = null, bool feedback = true)
    {
        var ranks = Bonus(c, skill);
        var die = take20 ? 20 : Dice(20);
        // Under take 20 the die is already 20, so the total is die + ranks + bonus. A 12 with 5
        // ranks and +2 makes 19, which passes DC 18, and a tie also passes.
        var roll = new SkillRoll(skill, die, take20, ranks + bonus, dc, (take20 ? 20 : die) + ranks + bonus >= dc);
        if (feedback) Report(c, roll, versus);
        return roll;
    }

    /// <summary>A roll against DC 0, without feedback.</summary>
    public SkillRoll Roll(Creature c, int skill, int bonus = 0) => Check(c, skill, 0, bonus, feedback: false);

    /// <summary>Skill check feedback: the roller, if a PC, and an opposing PC get the roll.</summary>
    public void Report(Creature c, SkillRoll r, GameObject? versus = null, string? label = null, bool critical = false)
    {
        var output = _world.Output;
        // With no output the feedback is skipped, but the roll is still returned.
        if (output is null) return;
        // A failed take 20 reads "success not possible". The critical text shows only when it is
        // passed and the roll is not a take 20.
        var result = r.Success ? "success" : r.Take20 ? "success not possible" : critical ? "critical failure" : "failure";
        var subject = r.Take20 ? $"{Tlk(10485, "Take 20")} : {Name(c)}" : Name(c);
        var text = Format(10484, "<CUSTOM0> : <CUSTOM1> : *<CUSTOM2>* : (<CUSTOM3> <CUSTOM4> <CUSTOM5> = <CUSTOM6> vs. DC: <CUSTOM7>)", subject, label ?? SkillName(r.Skill), result,
            (r.Take20 ? 20 : r.Roll).ToString(), r.Bonus < 0 ? "-" : "+", Math.Abs(r.Bonus).ToString(),
            r.Total.ToString(), r.Dc.ToString());
        // The versus id falls back to 0x7F000000u when there is no opponent.
        var report = (c.Id, r.Skill, r.Take20 ? 20 : r.Roll, r.Take20, r.Bonus, r.Total, r.Dc, r.Success, versus?.Id ?? 0x7F000000u, text);
        if (c.IsPC)
        {
            output.SendFeedback(c, text, FeedbackKind.UseSkill);
            output.Notify("skill-check", c, report, c);
        }
        // An opposing PC gets the report too, but not a second time when it is the roller.
        if (versus is Creature vs && vs.IsPC && vs != c)
        {
            output.SendFeedback(vs, text, FeedbackKind.UseSkill);
            output.Notify("skill-check", c, report, vs);
        }
    }

    void Tell(Creature? pc, string text)
    {
        // Messages to null or non-PC creatures are dropped.
        if (pc is not null && pc.IsPC) _world.Output?.SendMessage(pc, text);
    }
    string Name(GameObject o) => o.Name.Resolve(_world.Resources.Talk);

    /// <summary>Skill names are <c>Name</c> strrefs in <c>skills.2da</c>, falling back to <c>Label</c>.</summary>
    public string SkillName(int skill)
    {
        var skills = _world.Resources.TwoDA("skills");
        var label = skills.Get(skill, "Label");
        // The Name strref wins when it parses and gives non-empty text; otherwise the Label is
        // used.
        return uint.TryParse(skills.Get(skill, "Name"), out var strref) && Tlk(strref, "") is { Length: > 0 } text
            ? text
            : label;
    }

    string Tlk(uint strref, string fallback)
    {
        var text = _world.Resources.TlkString(strref);
        // Null or empty TLK text falls back.
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    /// <summary>A strref string with its <c>&lt;CUSTOMn&gt;</c> tokens substituted.</summary>
    string Format(uint strref, string fallback, params string[] custom)
    {
        var text = Tlk(strref, fallback);
        // Each <CUSTOMn> is replaced wherever it appears, so the loaded strref text may order the
        // values differently from the fallback.
        for (var i = custom.Length - 1; i >= 0; i--) text = text.Replace($"<CUSTOM{i}>", custom[i]);
        return text;
    }

    /// <summary>A ruleset value (<see cref="WelleDex.Game.Rules.Ruleset"/>).</summary>
    int Rule(string label, int fallback) => Ruleset.Int(_world, label, fallback);
    float RuleF(string label, float fallback) => Ruleset.Float(_world, label, fallback);
    bool HasFeat(Creature c, int feat) => CreatureRules.HasFeat(_world, c, feat, true);

    /// <summary>The plain 2D distance between two objects.</summary>
    static float Distance2D(GameObject a, GameObject b) => Vector2.Distance(
        new Vector2(a.Position.X, a.Position.Y), new Vector2(b.Position.X, b.Position.Y));

    /// <summary>A creature's player character: its master while it is an associate of a PC, itself for a PC.</summary>
    Creature? PlayerOf(Creature c) => !c.IsPC
        ? _world.Get<Creature>(c.Master) is { IsPC: true } m ? m : null
        : c;

    // ---------------------------------------------------------------- skill use

    /// <summary>Open Lock against the DC the lock carries, with the bonus of the lockpick in use.</summary>
    public bool OpenLockCheck(Creature c, GameObject target, int dc)
    {
        if (!CanUse(c, SkillIds.OpenLock)) return false;
        var tool = 0;
        if (_tools.user == c.Id)
        {
            tool = _tools.bonus;
            _tools.used = true;
        }
        return Check(c, SkillIds.OpenLock, dc, tool, take20: TakesTwenty(c), versus: target).Success;
    }

    /// <summary>Unlocks a target with optional thieves' tools; the tools are used up when the lock check used them.</summary>
    public bool OpenLock(Creature c, GameObject target, Item? tools)
    {
        if (target is not ILockable l || target.IsDestroyed) return false;
        // An unlocked target counts as opened without a check and without using up the tools.
        if (!l.IsLocked) return true;
        var bonus = tools is { IsDestroyed: false } ? ToolBonus(tools, SkillIds.IpThievesTools) : 0;
        // The lockpick bonus is parked in _tools for the length of the unlock. If the unlock
        // reaches OpenLockCheck for this same creature, the bonus is applied and marked used, and
        // only then are the tools consumed.
        _tools = (c.Id, bonus, false);
        try
        {
            var opened = DoorService.Unlock(_world, target, c, true);
            if (_tools.used && tools is not null) UseUp(tools);
            return opened;
        }
        finally
        {
            // The reset sits in finally, so a later lock check outside OpenLock, or one after an
            // exception, gets no tool bonus.
            _tools = (0x7F000000u, 0, false);
        }
    }

    /// <summary>The best value among an item's valid properties of a type.</summary>
    public int ToolBonus(Item item, int propertyType)
    {
        // Starting at 0 means that no matching property, or only negative values, gives 0.
        var best = 0;
        foreach (var p in item.Properties)
            if (p.Valid && p.Type == propertyType) best = Math.Max(best, CreatureRules.PropertyValue(_world, p));
        return best;
    }

    // ----------------------------------------------------------- skill items

    /// <summary>Using a skill item on a target: a healer's kit heals a creature, thieves' tools open a lock, and a trap
    /// kit is set on the target or at the location.</summary>
    public bool UseSkillItem(GameObject user, Item item, ItemProperty prop, uint target, Location loc)
    {
        if (user is not Creature c) return false;
        var obj = _world.Get(target);
        switch (prop.Type)
        {
            case SkillIds.IpHealersKit: return obj is Creature patient && Heal(c, patient, item);
            case SkillIds.IpThievesTools: return obj is not null && OpenLock(c, obj, item);
            // The trap goes at the target's location when there is a target, and at loc otherwise.
            case SkillIds.IpTrap: return SetTrap(c, item, obj, obj?.Location ?? loc);
            default: return false;
        }
    }

    // ----------------------------------------------------------------- identification (Lore)

    /// <summary>An unidentified item a PC picks up is identified if its Lore allows.</summary>
    public void OnAcquired(Creature by, Item item)
    {
        if (by.IsPC && !item.Identified) TryIdentify(by, item);
    }

    /// <summary>
    /// Identify an item: it is identified when its value does not exceed the creature's Lore limit. A PC's attempt
    /// raises an event whose handler may take the action.
    /// </summary>
    public bool TryIdentify(Creature c, Item item)
    {
        // An item already identified returns true and a destroyed one returns false, both without
        // raising the event.
        if (item.Identified || item.IsDestroyed) return item.Identified;
        var e = c.IsPC ? Nwnx.NwnxEvent.Begin(_world, "NWNX_ON_ITEM_USE_LORE", c)?.Add("ITEM", item) : null;
        if (e?.Before() == true) { e.After(); return false; } // the handler took the action
        using (new Nwnx.NwnxEvent.AfterScope(e))
        {
            // A value equal to the limit still identifies.
            if (ItemValue(item) > LoreLimit(c)) return false;
            item.Identified = true;
            _world.MarkChanged(item);
            if (PlayerOf(c) is { } player) _world.Output?.Notify("item-identified", item, (item.Id, c.Id), player);
            return true;
        }
    }

    /// <summary>The highest item value the creature's Lore can identify, from <c>skillvsitemcost</c>; blank rows are skipped downward.</summary>
    public int LoreLimit(Creature c)
    {
        var chart = _world.Resources.TwoDA("skillvsitemcost");
        // With an empty table the limit is 0, so only items worth 0 or less identify.
        if (chart.RowCount == 0) return 0;
        // Lore is clamped into the table: negative lore uses row 0, and lore beyond the last row
        // uses the last one. A blank row 0 is still read and yields 0.
        var lore = Math.Clamp(Bonus(c, SkillIds.Lore), 0, chart.RowCount - 1);
        while (lore > 0 && chart.IsEmpty(lore, "DeviceCostMax")) lore--;
        return chart.GetInt(lore, "DeviceCostMax", 0);
    }

    /// <summary>An item's value, identified or not.</summary>
    int ItemValue(Item item) => (int)Math.Min(int.MaxValue, _world.Inventory.Rules.UnitValue(item, true) + item.AddCost);

    // ------------------------------------------------------- Use Magic Device emulation

    /// <summary>What a device's use limitation asks of the user.</summary>
    public enum Emulation { Class, Race, Alignment }

    /// <summary>
    /// The Use Magic Device requirement for emulating a class, race or alignment on an item of this value; -1 when it
    /// cannot be emulated.
    /// </summary>
    public int UseMagicDeviceRequirement(Item item, Emulation kind)
    {
        var k = _world.Resources.TwoDA("skillvsitemcost");
        var value = ItemValue(item);
        var column = kind switch { Emulation.Class => "SkillReq_Class", Emulation.Race => "SkillReq_Race", _ => "SkillReq_Align" };
        // The first row in table order whose DeviceCostMax covers the value decides. Rows with a
        // blank cost are skipped, and a blank requirement cell means -1.
        for (var row = 0; row < k.RowCount; row++)
        {
            if (k.IsEmpty(row, "DeviceCostMax") || value > k.GetInt(row, "DeviceCostMax", 0)) continue;
            return k.IsEmpty(row, column) ? -1 : k.GetInt(row, column, 0);
        }
        return -1;
    }

    /// <summary>Can a creature use this item, through its class/race/alignment or through Use Magic Device?</summary>
    public bool CanUseItem(Creature c, Item item, out int required) => CheckItemLimitations(c, item, out required);

    /// <summary>
    /// Whether the creature may activate a spell item: an equippable item must be equipped, and the use limitations
    /// must be met unless an event handler decides.
    /// </summary>
    public bool CanActivateSpellItem(Creature c, Item item)
    {
        // An equippable base item must sit in a slot before any limitation is tested.
        if (_world.Inventory.Rules.EquipableSlots(item.BaseItem) is not 0 && InventorySystem.SlotOf(c, item) < 0) return false;
        var e = Nwnx.NwnxEvent.Begin(_world, "NWNX_ON_VALIDATE_USE_ITEM", c)?.Add("ITEM_OBJECT_ID", item);
        bool allowed;
        // The handler's answer replaces the limitation walk only when its Before reports true.
        // BEFORE_RESULT records the outcome either way.
        if (e is null || !e.Before()) allowed = CheckItemLimitations(c, item, out _);
        else allowed = e.ResultIsTrue;
        e?.Add("BEFORE_RESULT", allowed).After();
        return allowed;
    }

    /// <summary>The limitation walk: one class, one race and one alignment emulation per item.</summary>
    bool CheckItemLimitations(Creature c, Item item, out int required)
    {
        required = 0;
        // Alignment group and specific alignment restrictions share one flag, so meeting either
        // one satisfies both.
        bool hasClass = false, hasRace = false, hasGround = false;
        bool classOk = false, raceOk = false, groundOk = false;
        foreach (var p in item.Properties)
        {
            if (!p.Valid) continue;
            switch (p.Type)
            {
                // Several restrictions of one kind pass when any one matches. A class counts only
                // with a level above 0.
                case SkillIds.IpUseLimitationClass: hasClass = true; classOk |= c.Classes.Any(x => x.Class == p.SubType && x.Level > 0); break;
                case SkillIds.IpUseLimitationRacialType: hasRace = true; raceOk |= c.Race == p.SubType; break;
                case SkillIds.IpUseLimitationAlignmentGroup: hasGround = true; groundOk |= InAlignmentGroup(c, p.SubType); break;
                case SkillIds.IpUseLimitationSpecificAlignment: hasGround = true; groundOk |= SpecificAlignment(c) == p.SubType; break;
            }
        }
        foreach (var (has, ok, kind) in new[] { (hasClass, classOk, Emulation.Class), (hasRace, raceOk, Emulation.Race), (hasGround, groundOk, Emulation.Alignment) })
        {
            if (!has || ok) continue;
            var req = UseMagicDeviceRequirement(item, kind);
            if (req < 0) { required = int.MaxValue; return false; }       // cannot be emulated at all
            // The requirement is the highest among the unmet kinds: a class requirement of 15 and
            // an alignment requirement of 10 need 15.
            required = Math.Max(required, req);
        }
        // A requirement of 0 passes without Use Magic Device, including when an unmet kind's table
        // value is 0.
        return required == 0 || (CanUse(c, SkillIds.UseMagicDevice) && Bonus(c, SkillIds.UseMagicDevice) >= required);
    }

    /// <summary>Whether a creature's alignment falls in an alignment group.</summary>
    static bool InAlignmentGroup(Creature c, int group) => group switch
    {
        0 => true,                                                  // any alignment
        1 => c.LawfulChaotic is > 30 and < 70 || c.GoodEvil is > 30 and < 70, // neutral
        2 => c.LawfulChaotic >= 70, 3 => c.LawfulChaotic <= 30,     // lawful / chaotic
        4 => c.GoodEvil >= 70, 5 => c.GoodEvil <= 30,               // good / evil
        _ => false
    };

    /// <summary>3 × law + good index of a creature's specific alignment.</summary>
    static int SpecificAlignment(Creature c)
    {
        // Scores of 70 or more are lawful or good, 30 or less chaotic or evil, and anything
        // between is neutral. Lawful good is 0, true neutral 4 and chaotic evil 8.
        var law = c.LawfulChaotic >= 70 ? 0 : c.LawfulChaotic <= 30 ? 2 : 1;
        var good = c.GoodEvil >= 70 ? 0 : c.GoodEvil <= 30 ? 2 : 1;
        return law * 3 + good;
    }

    // ------------------------------------------------------------------ Appraise

    /// <summary>The appraise modifiers from the registered hook, or none.</summary>
    public (int speedModifier, int priceModifier) Appraise(Creature pc, Store store)
        => AppraiseModifier?.Invoke(pc, store) ?? (0, 0);

    // ------------------------------------------------------------------------------ parry and its riposte

    /// <summary>
    /// A parry in parry mode: a Parry check against the attack roll, at most as many per round as the defender has
    /// attacks. Returns whether the hit is parried and whether the margin earns a riposte.
    /// </summary>
    public (bool blocked, bool riposte) TryParry(Creature defender, Creature attacker, int attackRoll)
    {
        if (!defender.ActionModes.Contains(SkillIds.ModeParry) || defender.IsDead) return (false, false);
        var now = _world.Time;
        // The round window opens at the first parry and resets once RoundSeconds have passed since
        // that start, not since the last parry. Parries at 0, 4 and 7 seconds fall into two
        // windows, and the third opens the new one.
        if (!_parries.TryGetValue(defender.Id, out var bout) || now - bout.time >= RoundSeconds) bout = (now, 0);
        // The defender gets at least one parry per round, even when AttacksPerRound yields 0.
        if (bout.used >= Math.Max(1, CreatureRules.AttacksPerRound(_world, defender, true))) return (false, false);
        // The slot is spent before the check, so a failed parry still counts against the round.
        _parries[defender.Id] = (bout.time, bout.used + 1);
        // The attack roll is the DC, so a Parry total equal to it blocks.
        var r = Check(defender, SkillIds.Parry, attackRoll, versus: attacker);
        // A riposte also needs the roll's Margin to reach PARRY_RIPOSTE_DIFFERENCE, 10 by default.
        return (r.Success, r.Success && r.Margin >= Rule("PARRY_RIPOSTE_DIFFERENCE", 10));
    }

    // ------------------------------------------------------------------ reveal

    /// <summary>Record that an observer learned of a hider, and by what method.</summary>
    public void RevealTo(Creature hider, Creature observer, int method) =>
        _revealedTo[(hider.Id, observer.Id)] = method;

    /// <summary>Make one creature known to the whole party, or take that back.</summary>
    public void SetRevealToParty(Creature hider, bool reveal, int method)
    {
        if (reveal) _revealedToParty[hider.Id] = method;
        else _revealedToParty.Remove(hider.Id);
    }

    /// <summary>
    /// How a PC observer knows of a hider: a personal reveal, else a party reveal when both share a party; null when
    /// there is none, and always for NPC observers.
    /// </summary>
    public int? RevealMethod(Creature observer, Creature hider)
    {
        // NPC observers, and any query while both maps are empty, answer null at once.
        if (!observer.IsPC || _revealedTo.Count == 0 && _revealedToParty.Count == 0) return null;
        if (_revealedTo.TryGetValue((hider.Id, observer.Id), out var method)) return method;
        // A personal reveal wins over a party reveal.
        return _revealedToParty.TryGetValue(hider.Id, out method) && SameParty(observer, hider) ? method : null;
    }

    /// <summary>Whether the reveal was by sight.</summary>
    public bool RevealedSeen(Creature observer, Creature hider) => RevealMethod(observer, hider) == RevealSeen;

    /// <summary>Whether the reveal was by hearing.</summary>
    public bool RevealedHeard(Creature observer, Creature hider) =>
        RevealMethod(observer, hider) == RevealHeard;

    /// <summary>
    /// Both sides must belong to a PC and share a faction.
    /// </summary>
    bool SameParty(Creature observer, Creature hider) =>
        PlayerOf(observer) is not null && PlayerOf(hider) is not null
        && _world.Factions.FactionOf(observer) is { } faction && faction == _world.Factions.FactionOf(hider);

    /// <summary>Forget a hider's personal reveals for observers that left its area or neither see nor hear it.</summary>
    void EndRevealsOutOfSight(Creature hider)
    {
        if (_revealedTo.Count == 0) return;
        // Keys are copied before removal because the dictionary changes in the loop.
        foreach (var key in _revealedTo.Keys.Where(k => k.hider == hider.Id).ToList())
        {
            var observer = _world.Get<Creature>(key.observer);
            if (observer is null || observer.Area != hider.Area ||
                (!observer.Society.Seen.Contains(hider.Id) && !observer.Society.Heard.Contains(hider.Id)))
                _revealedTo.Remove(key);
        }
    }

    void ForgetReveals(uint id)
    {
        _revealedToParty.Remove(id);
        if (_revealedTo.Count == 0) return;
        // This removes every entry in which the id is either the hider or the observer.
        foreach (var key in _revealedTo.Keys.Where(k => k.hider == id || k.observer == id).ToList()) _revealedTo.Remove(key);
    }

    // ------------------------------------------------------------------ pickpocket and taunt

    /// <summary>
    /// One attempt at a creature's pocket: a dead target has its own DC, a hostile one is harder than a neutral one.
    /// A living victim notices when its Spot roll beats the thief's total; a PC victim is told, an NPC turns hostile
    /// and runs its disturbed event.
    /// </summary>
    public bool PickPocket(Creature thief, Creature victim)
    {
        if (ReferenceEquals(victim, thief) || victim.IsDestroyed || !CanUse(thief, SkillIds.PickPocket)) return false;
        var belongings = victim.Inventory.Where(i => !i.IsDestroyed && i.Pickpocketable && !i.Plot).ToList();
        // With nothing stealable there is no roll at all. Plot items and items that are not
        // pickpocketable were already left out above.
        if (belongings.Count == 0 && victim.Gold <= 0) { Tell(thief, Tlk(10690, "Target has no items or gold.")); return false; }

        var dead = victim.IsDead;
        var hostile = !dead && _world.Factions.IsEnemyOf(victim, thief);
        // Dead victims use their own DC (rule default 0) and never notice. The default DCs are 30
        // for hostile victims and 20 for neutral ones.
        var dc = dead ? Rule("PICKPOCKET_CREATURE_DEAD", 0)
            : hostile ? Rule("PICKPOCKET_HOSTILE_CREATURE_DC", 30) : Rule("PICKPOCKET_NEUTRAL_CREATURE_DC", 20);
        var roll = Check(thief, SkillIds.PickPocket, dc);

        var caught = false;
        if (!dead)
        {
            // The victim's Spot must strictly beat the thief's total. It is rolled whether or not
            // the theft succeeds, so a failed attempt can be noticed too. Hostile victims add
            // SKILL_PICKPOCKET_HOSTILE_SPOT_BONUS, 10 by default.
            var spot = Dice(20) + Bonus(victim, SkillIds.Spot) + (hostile ? Rule("SKILL_PICKPOCKET_HOSTILE_SPOT_BONUS", 10) : 0);
            caught = spot > roll.Total;
        }

        Item? stolen = null;
        var pieces = 0;
        if (roll.Success)                                           // one roll picks an item or the gold
        {
            // Dice(n) gives 1 to n, and gold takes one extra slot after the items. With 3 items
            // and gold, a d4 is rolled and a 4 takes gold. With no items, the d1 always picks the
            // gold.
            var pick = Dice(belongings.Count + (victim.Gold > 0 ? 1 : 0)) - 1;
            if (pick < belongings.Count)
            {
                var candidate = belongings[pick];
                // A null from MoveTo still counts as stolen when the candidate survives and the
                // inventory did not refuse it.
                if ((stolen = _world.Inventory.MoveTo(candidate, thief)) is null && !candidate.IsDestroyed && !_world.Inventory.Refused(candidate))
                    stolen = candidate;
                if (stolen is not null)
                {
                    stolen.Stolen = true;
                    Tell(thief, Format(10422, "You stole a <CUSTOM1> from <CUSTOM0>.", Name(victim), Name(candidate)));
                }
            }
            else
            {
                // Gold taken is d10 times the thief's level (at least 1), capped at what the
                // victim holds. Level 4 with a roll of 7 takes 28 GP, or all of it if the victim
                // has only 15.
                pieces = Math.Min(victim.Gold, Dice(10) * Math.Max(1, thief.TotalLevel));
                _world.Inventory.AddGold(victim, -pieces);
                _world.Inventory.AddGold(thief, pieces);
                Tell(thief, Format(10421, "You stole <CUSTOM0> GP from <CUSTOM1>.", pieces.ToString(), Name(victim)));
            }
        }

        if (caught)
        {
            if (victim.IsPC)
            {
                var text = stolen is not null ? Format(10424, "<CUSTOM0> stole a <CUSTOM1> from you!", Name(thief), Name(stolen))
                    : pieces > 0 ? Format(10425, "<CUSTOM0> stole some money from you!", Name(thief))
                    : Format(10423, "<CUSTOM0> is attempting to steal from you!", Name(thief));
                Tell(victim, text);
            }
            else
            {
                BecomeHostile(victim, thief);
                var ctx = new EventContext().Set("Disturber", thief.Id).Set("DisturbItem", stolen?.Id ?? 0x7F000000u).Set("DisturbType", 2);
                // The disturbed event is queued through _world.After with a delay of 0 rather than
                // run inline. DisturbItem carries 0x7F000000u when nothing was taken, the same
                // value this class compares Master against for no master.
                _world.After(0, () => _world.RunEvent(victim, "ScriptDisturbed", ctx), true);
            }
        }
        // The result reflects the check only, so a success whose item move failed still returns
        // true.
        return roll.Success;
    }

    /// <summary>An NPC records the offender and turns temporarily hostile to it unless it already is.</summary>
    void BecomeHostile(Creature npc, Creature offender)
    {
        if (npc.IsPC || npc.IsDead) return;
        npc.Society.LastHostileActor = offender.Id;
        if (!_world.Factions.IsEnemyOf(npc, offender))
            _world.Factions.SetTemporary(npc, offender, FactionTable.Hostile, false, 0);
    }

    /// <summary>
    /// Taunt against the target's Concentration roll (Bullheaded targets resist better); only a higher total wins.
    /// The margin, capped, becomes an AC penalty linked with arcane spell failure that replaces the previous taunt.
    /// </summary>
    public bool Taunt(Creature taunter, Creature target)
    {
        if (ReferenceEquals(target, taunter) || target.IsDead || target.IsDestroyed) return false;

        // only intelligent creatures can be taunted
        if (CreatureRules.AbilityScore(_world, target, NwRules.AbilityInt, false, true, true, true) < 3) { Tell(taunter, Tlk(7942, "Invalid Target. Only intelligent creatures are valid targets for Taunt.")); return false; }

        // The victim's Concentration roll gives no feedback. Bullheaded adds 2 by default.
        var victimRoll = Roll(target, SkillIds.Concentration, HasFeat(target, SkillIds.FeatBullheaded) ? Rule("BULLHEADED_BONUS_VS_TAUNT", 2) : 0);
        var taunt = Check(taunter, SkillIds.Taunt, victimRoll.Total, feedback: false);

        // Check above counts a tie as success, so the result is recomputed with a strict
        // comparison: a taunt total of 17 against a Concentration total of 17 fails.
        var success = taunt.Total > victimRoll.Total;          // strictly greater: a tie fails
        // The report is rebuilt from the strict result, with the victim's total as the DC. The
        // taunt check itself ran without feedback, so this is the only report shown.
        Report(taunter, new SkillRoll(taunt.Skill, taunt.Roll, taunt.Take20, taunt.Bonus, victimRoll.Total, success), target);
        // The target turns hostile before the success test, so a failed taunt still provokes it.
        BecomeHostile(target, taunter);

        if (!success) return false;

        var k = EffectConstants.Of(_world);
        // The AC penalty is the margin, capped: a taunt of 25 against 17 gives 8, which is capped
        // to 6 by default.
        var ac = NewEffect(k, "AC_DECREASE", taunter, Math.Min(taunt.Total - victimRoll.Total, Rule("TAUNT_MAX_MODIFIER", 6)), k["AC_DODGE_BONUS"], k["AC_VS_DAMAGE_TYPE_ALL"]);
        var spell = NewEffect(k, "SPELL_FAILURE", taunter, Rule("TAUNT_ARCANE_SPELL_FAILURE", 30), k["SPELL_SCHOOL_GENERAL"]);
        var effect = Link(ac, spell);

        var effects = _world.System<EffectSystem>();
        // The previous taunt's link is removed first, so taunts replace each other rather than
        // stack.
        if (_tauntLinks.TryGetValue(target.Id, out var old)) effects.RemoveWhere(target, e => e.LinkId == old, false);
        effects.Apply(effect, k.Temporary, target, RuleF("TAUNT_EFFECT_DURATION", 30f));
        // The link id is read back from this taunter's applied AC effect. If none is found, the
        // map keeps its old entry.
        var applied = target.Effects.LastOrDefault(e => e.Type == ac.Type && e.Creator == taunter.Id);
        if (applied is not null) _tauntLinks[target.Id] = applied.LinkId;
        return true;
    }

    Effect NewEffect(EffectConstants k, string type, Creature creator, params int[] ints)
    {
        var effect = new Effect { Type = k[$"EFFECT_TYPE_{type}"], SubType = k.Extraordinary, Creator = creator.Id };
        // Values beyond the effect's int slots are dropped.
        for (var i = 0; i < ints.Length && i < effect.Ints.Length; i++) effect.Ints[i] = ints[i];
        return effect;
    }

    Effect Link(params Effect[] effects)
    {
        // The wrapper's Linked list is cleared so it holds exactly copies of the given effects,
        // the first one included.
        var wrapper = effects[0].Copy();
        wrapper.Linked.Clear();
        foreach (var e in effects) wrapper.Linked.Add(e.Copy());
        // All linked copies share one fresh link id, which is how the taunt is later removed as a
        // whole.
        wrapper.LinkId = _world.System<EffectSystem>().NewLinkId();
        foreach (var e in wrapper.Linked) e.LinkId = wrapper.LinkId;
        return wrapper;
    }

    // ------------------------------------------------------------------------------------ heal and heal kits

    /// <summary>Heal with an optional healer's kit: heals the check total and removes each disease or poison whose DC
    /// the total meets. The kit is used up.</summary>
    public bool Heal(Creature healer, Creature target, Item? kit)
    {
        if (target.IsDestroyed) return false;
        if (target.IsDead)
        {
            // A dead target costs the kit and returns true, with no roll and no healing.
            if (kit is not null) UseUp(kit);
            return true;
        }
        var afflictions = target.Effects.Where(e => e.Type is SkillIds.EffectDisease or SkillIds.EffectPoison).ToList();
        // A target at full health with no affliction is refused, and the kit is kept.
        if (HitPoints.Current(target) >= HitPoints.Maximum(target) && afflictions.Count == 0)
        {
            Tell(healer, Tlk(10689, "Invalid Target. Valid targets for Heal are any creature that is diseased, poisoned, or injured."));
            return false;
        }

        var bonus = kit is { IsDestroyed: false } ? ToolBonus(kit, SkillIds.IpHealersKit) : 0;
        // The DC is the hardest affliction's; with none it is 0.
        var dc = afflictions.Count == 0 ? 0 : afflictions.Max(AfflictionDc);
        var roll = Check(healer, SkillIds.Heal, dc, bonus, versus: target);
        // Healing follows the total whether or not the check succeeded.
        HitPoints.Heal(_world, target, Math.Max(0, roll.Total)); // negative totals heal nothing

        var effects = _world.System<EffectSystem>();
        // Each affliction is removed against its own DC: a total of 14 removes a DC 12 poison and
        // leaves a DC 16 disease.
        foreach (var e in afflictions)
            if (roll.Total >= AfflictionDc(e)) effects.Remove(target, e);

        // The kit is used up whatever the result.
        if (kit is not null) UseUp(kit);
        return true;
    }

    /// <summary>An affliction's DC (poison.2da Save_DC / disease.2da First_Save).</summary>
    int AfflictionDc(Effect e) => e.Type == SkillIds.EffectPoison
        ? _world.Resources.TwoDA("poison").GetInt(e.Ints[0], "Save_DC", 10)
        : _world.Resources.TwoDA("disease").GetInt(e.Ints[0], "First_Save", 10);

    /// <summary>
    /// Animal Empathy against an animal, beast or magical beast that is no PC and has no master: the DC plus the
    /// creature's total level. Success dominates it for 60 seconds per level of the user and makes it an associate;
    /// failing by 5 or more makes it hostile.
    /// </summary>
    public bool AnimalEmpathy(Creature user, Creature target)
    {
        if (ReferenceEquals(target, user) || target.IsDead || target.IsDestroyed || !CanUse(user, SkillIds.AnimalEmpathy)) return false;
        var dc = target.Race switch
        {
            SkillIds.RaceAnimal => Rule("ANIMAL_EMPATHY_ANIMAL_DC", 15),
            SkillIds.RaceBeast or SkillIds.RaceMagicalBeast => Rule("ANIMAL_EMPATHY_BEAST_DC", 19),
            _ => -1
        };
        // PCs and creatures with a master are refused, along with races that have no DC.
        if (dc < 0 || target.IsPC || target.Master != 0x7F000000u)
        { Tell(user, "Invalid Target. Only animals, beasts and magical beasts can be calmed with Animal Empathy."); return false; }

        // A beast's DC of 19 at level 6 makes 25.
        var roll = Check(user, SkillIds.AnimalEmpathy, dc + target.TotalLevel, versus: target);
        if (!roll.Success)
        {
            // Failing by 1 to 4 has no consequence.
            if (roll.Margin <= -5) BecomeHostile(target, user);
            return false;
        }

        var k = EffectConstants.Of(_world);
        var effect = NewEffect(k, "DOMINATED", user);
        // Domination lasts 60 seconds per user level, counting at least one level, so level 5
        // gives 300 seconds.
        _world.System<EffectSystem>().Apply(effect, k.Temporary, target, 60f * Math.Max(1, user.TotalLevel));
        var applied = target.Effects.LastOrDefault(e => e.Type == SkillIds.EffectDominated && e.Creator == user.Id);
        if (applied is null) return false;       // resisted or immune

        ActionQueues.Clear(_world, target);
        _world.System<CombatSystem>().Stop(target, true);
        Society.AssociateService.Add(_world, user, target, Society.AssociateService.Dominated);
        // The applied effect's unique id is remembered so StepDomination can end the association
        // once the effect is gone.
        _dominated[target.Id] = (user.Id, applied.UniqueId);
        return true;
    }

    /// <summary>Ends the association once the domination effect is gone.</summary>
    void StepDomination()
    {
        if (_dominated.Count == 0) return;
        // The loop walks a snapshot because entries are removed inside it. The association is
        // removed only when both creatures still exist.
        foreach (var (id, (master, effect)) in _dominated.ToList())
        {
            var animal = _world.Get<Creature>(id);
            if (animal is not null && animal.Effects.Any(e => e.UniqueId == effect)) continue;

            _dominated.Remove(id);
            if (animal is not null && _world.Get<Creature>(master) is { } owner) Society.AssociateService.Remove(_world, owner, animal);
        }
    }

    // -------------------------------------------------------------------------------------------- action modes

    /// <summary>A creature may enter stealth while not in combat.</summary>
    public bool CanEnterStealth(Creature c) => !_world.System<Combat.CombatSystem>().IsInCombat(c);

    /// <summary>
    /// Set the stealth or detect action mode, raising the enter/exit events whose handler may take the action.
    /// Setting a mode to its current state succeeds without change; detect mode cannot be changed while the creature
    /// has True Seeing.
    /// </summary>
    public bool SetActionMode(Creature c, int mode, bool on)
    {
        // EnsureInit runs before the mode flags are read.
        CreatureRules.EnsureInit(_world, c);
        switch (mode)
        {
            case SkillIds.ModeStealth:
                // When the creature is already in the requested state, no event is raised, but
                // ActionModes is still synced and the call returns true.
                if (on == c.StealthMode) break;
                // Combat blocks entering stealth, never leaving it.
                if (on && !CanEnterStealth(c)) { Tell(c, Tlk(10719, "You cannot enter stealth mode while in combat.")); return false; }
                var e = Nwnx.NwnxEvent.Begin(_world, on ? "NWNX_ON_STEALTH_ENTER" : "NWNX_ON_STEALTH_EXIT", c);
                if (e?.Before() == true) { e.After(); return false; } // the handler took the action
                c.StealthMode = on;
                // On entering stealth, personal reveals are dropped for observers that left the
                // area or neither see nor hear the creature.
                if (on) EndRevealsOutOfSight(c);
                // a handler's result decides Hide in Plain Sight, else the feat does
                if (on && (e?.HasResult == true ? e.Result == "1" : HasFeat(c, SkillIds.FeatHideInPlainSight))) HideInPlainSight(c);
                ModeChanged(c, mode, on);
                e?.After();
                break;
            case SkillIds.ModeDetect:
                // With True Seeing every detect-mode change fails, even switching off.
                if (HasFeat(c, SkillIds.FeatKeenSense)) return false;                  // detection is permanent with the feat
                if (on == c.DetectMode) break;
                { var pre = Nwnx.NwnxEvent.Begin(_world, on ? "NWNX_ON_DETECT_ENTER" : "NWNX_ON_DETECT_EXIT", c); if (pre?.Before() == true) { pre.After(); return false; } c.DetectMode = on; ModeChanged(c, mode, on); pre?.After(); }
                break;
            default:
                return false;
        }
        // The mode set follows the flag after a successful change or a no-op.
        if (on) c.ActionModes.Add(mode); else c.ActionModes.Remove(mode);
        return true;
    }

    /// <summary>Drop stealth and detect mode.</summary>
    public void BreakStealth(Creature c)
    {
        // Each mode is dropped only if set, so exit events fire only for active modes.
        if (c.StealthMode) SetActionMode(c, SkillIds.ModeStealth, false);
        if (c.DetectMode) SetActionMode(c, SkillIds.ModeDetect, false);
    }

    /// <summary>Marks the creature changed and notifies the mode change.</summary>
    void ModeChanged(Creature c, int mode, bool on)
    {
        _world.MarkChanged(c);
        Requests.AbilityRequests.NotifyMode(_world, c, mode, on);
    }

    /// <summary>Hide in Plain Sight: every other creature in the area must recheck its perception of the hider.</summary>
    void HideInPlainSight(Creature c)
    {
        if (c.Area is null) return;
        foreach (var other in c.Area.Objects)
            if (other is Creature nearby && nearby != c) nearby.Society.MustRecheck.Add(c.Id);
    }

    /// <summary>A creature in stealth or detect mode walks.</summary>
    public static bool ForcesWalk(World world, Creature c) => ModeStages(world, c) > 0;

    /// <summary>The number of slowing modes: stealth, and detect mode unless True Seeing makes detection free.</summary>
    public static int ModeStages(World world, Creature c) =>
        (c.StealthMode ? 1 : 0) + (c.DetectMode && !CreatureRules.HasFeat(world, c, SkillIds.FeatKeenSense, true) ? 1 : 0);

    /// <summary>Whether a creature actively detects: detect mode or True Seeing.</summary>
    public static bool ActiveDetect(World world, Creature c) =>
        c.DetectMode || CreatureRules.HasFeat(world, c, SkillIds.FeatKeenSense, true);

    /// <summary>Actively detecting, or idle, out of combat and standing still.</summary>
    public static bool ActiveObserver(World world, Creature c) =>
        ActiveDetect(world, c) || (c.IdleStance && !c.InCombat && Still(c));

    /// <summary>The active-detect state: 0 none, 1 active detect, 2 alert.</summary>
    public static int DetectModeValue(World world, Creature c) =>
        ActiveDetect(world, c) ? 1 : c.DetectAlert ? 2 : 0;

    /// <summary>Does this observer always perceive that creature, overriding every stealth rule? Itself, a DM,
    /// master and associate, fellow associates, and PC-side creatures of one faction.</summary>
    public bool AlwaysPerceives(Creature observer, Creature target)
    {
        if (ReferenceEquals(observer, target) || observer.Player?.IsDM == true) return true;
        if (observer.Master == target.Id || target.Master == observer.Id) return true;
        if (observer.Master != 0x7F000000u && observer.Master == target.Master) return true;
        return PlayerOf(observer) is not null && PlayerOf(target) is not null
            && _world.Factions.FactionOf(observer) is { } faction && faction == _world.Factions.FactionOf(target);
    }

    /// <summary>The stealth dice of a creature, drawing them on first use.</summary>
    public StealthDice DiceOf(Creature c)
    {
        if (!_dice.TryGetValue(c.Id, out var dice))
        {
            // The first dice are all d10 and RefreshedAt is negative infinity, so the first
            // RefreshDice always redraws.
            dice = new StealthDice { Hide = StealthDie(10), MoveSilently = StealthDie(10), Spot = StealthDie(10), Listen = StealthDie(10), RefreshedAt = double.NegativeInfinity };
            // a destroyed creature gets dice but no remembered row
            if (!c.IsDestroyed) _dice[c.Id] = dice;
        }
        return dice;
    }

    /// <summary>Whether a creature's stealth dice are remembered.</summary>
    public bool HasStealthDice(uint id) => _dice.ContainsKey(id);

    /// <summary>
    /// Redraw a creature's stealth dice once per refresh period: Hide and Move Silently with a d20 in stealth mode,
    /// Spot and Listen with a d20 for an active observer and a d10 otherwise.
    /// </summary>
    public void RefreshDice(Creature c)
    {
        var dice = DiceOf(c);
        // The tiny tolerance keeps a redraw that is due at exactly 6 seconds from being skipped by
        // floating-point error.
        if (_world.Time - dice.RefreshedAt < DiceRefreshSeconds - 1e-6) return; // not due
        dice.RefreshedAt = _world.Time;

        // Hide and Move Silently are redrawn only in stealth mode; otherwise they keep their last
        // values.
        if (c.StealthMode)
        {
            dice.Hide = StealthDie(20);
            dice.MoveSilently = StealthDie(20);
        }
        var senses = ActiveObserver(_world, c) ? 20 : 10;
        dice.Spot = StealthDie(senses);
        dice.Listen = StealthDie(senses);
    }

    /// <summary>Would this observer spot the hider right now?</summary>
    public bool SpotSucceeds(Creature observer, Creature hider) => SpotTotal(observer, hider) > 0;

    /// <summary>Would this observer hear the hider at this distance right now?</summary>
    public bool ListenSucceeds(Creature observer, Creature hider, float distance) => ListenTotal(observer, hider, distance) > 0;

    /// <summary>The observer's Spot margin over the hider's Hide: ranks (halved unless an active observer), dice, the
    /// area modifier, situation, size difference and night.</summary>
    public int SpotTotal(Creature observer, Creature hider)
    {
        var observerRanks = Rank(observer, SkillIds.Spot);
        // Observers that are not active halve their ranks with integer division, so 7 ranks count
        // as 3. The result is a margin: a positive total spots the hider, and 0 does not.
        var value = (ActiveObserver(_world, observer) ? observerRanks : observerRanks / 2)
            + DiceOf(observer).Spot + (int)(observer.Area?.Are.GetInt("ModSpotCheck", 0) ?? 0)
            - DiceOf(hider).Hide - Rank(hider, SkillIds.Hide);
        value += Situation(observer, hider);
        // The difference is hider minus observer. A hider two sizes larger gives +8, two smaller
        // gives -8, and differences outside -2 to 2 give 0.
        value += SpotSizeModifier(CreatureRules.CreatureSize(_world, hider) - CreatureRules.CreatureSize(_world, observer));
        return value + NightModifier(observer, hider);
    }

    /// <summary>The observer's Listen margin over the hider's Move Silently, less a point per 3 m of distance.</summary>
    public int ListenTotal(Creature observer, Creature hider, float distance)
    {
        var observerRanks = Rank(observer, SkillIds.Listen);
        var value = (ActiveObserver(_world, observer) ? observerRanks : observerRanks / 2)
            + DiceOf(observer).Listen + (int)(observer.Area?.Are.GetInt("ModListenCheck", 0) ?? 0)
            - DiceOf(hider).MoveSilently - Rank(hider, SkillIds.MoveSilently) - (int)(distance / 3f);
        value += Situation(observer, hider);
        // Listen uses the hider's size alone: size 1 gives -8, size 5 gives +8, and size 3 gives
        // 0.
        return value + ListenSizeModifier(CreatureRules.CreatureSize(_world, hider));
    }

    /// <summary>A creature standing still.</summary>
    static bool Still(Creature c) => c.Speed <= 0.05f;

    /// <summary>The size modifier of Spot by the size difference.</summary>
    public static int SpotSizeModifier(int difference) => difference switch { -2 => -8, -1 => -4, 1 => 4, 2 => 8, _ => 0 };
    public static int ListenSizeModifier(int size) => size switch { 1 => -8, 2 => -4, 4 => 4, 5 => 8, _ => 0 };

    /// <summary>The situational modifiers: a still hider, a still observer, and an observer in combat.</summary>
    int Situation(Creature observer, Creature hider) =>
        (Still(hider) ? -5 : 0) + (Still(observer) ? 5 : 0) + (observer.InCombat ? -10 : 0);

    /// <summary>At night: a Spot penalty unless the observer has a light or darkvision effect, and a bonus when the
    /// hider carries a light effect.</summary>
    public int NightModifier(Creature observer, Creature hider)
    {
        // No modifier applies outside night. With the defaults, a lit hider seen by an observer
        // without light or darkvision nets +5 (-5 + 10).
        if (!_world.Clock.IsNight) return 0;
        var total = HasVfx(observer, FirstLightVfx, LastLightVfx) || HasVfx(observer, DarkvisionVfx, DarkvisionVfx) ? 0 : -WelleDex.Game.Rules.Ruleset.Int(_world, "SPOT_NO_LIGHT_MODIFIER", 5);
        if (HasVfx(hider, FirstLightVfx, LastLightVfx)) total += WelleDex.Game.Rules.Ruleset.Int(_world, "HIDING_LIGHT_MODIFIER", 10);
        return total;
    }

    bool HasVfx(Creature c, int first, int last)
    {
        var type = EffectConstants.Of(_world).VisualEffect;
        // Only visual effects whose first int lies in the inclusive range count.
        foreach (var e in Society.PerceptionSystem.Effects(c))
            if (e.Type == type && e.Ints.Length > 0 && e.Ints[0] >= first && e.Ints[0] <= last) return true;
        return false;
    }

    void ForgetStealth(uint id)
    {
        ForgetReveals(id);
        _dice.Remove(id);
        foreach (var key in _shown.Keys.Where(k => k.observer == id || k.target == id).ToList()) _shown.Remove(key);
    }

    /// <summary>
    /// Reports, per PC observer and stealthed creature in the same area, each change of whether it is seen or heard;
    /// pairs that no longer exist are reported visible again and forgotten.
    /// </summary>
    void StepStealthVisibility()
    {
        // Without output nothing is latched or cleared, so any change made meanwhile is reported
        // on the first step that has output.
        if (_world.Output is null) return;
        var live = new HashSet<(uint observer, uint target)>();
        foreach (var area in _world.Areas)
        {
            List<Creature>? watchers = null, hidden = null;
            foreach (var o in area.Objects)
            {
                if (o is not Creature c || c.IsDestroyed) continue;
                // A PC in stealth is both a watcher and hidden; its pairing with itself is skipped
                // below.
                if (c.IsPC) (watchers ??= []).Add(c);
                if (c.StealthMode) (hidden ??= []).Add(c);
            }
            if (watchers is null || hidden is null) continue;
            foreach (var observer in watchers)
                foreach (var target in hidden)
                {
                    if (ReferenceEquals(target, observer)) continue;
                    // AlwaysPerceives forces both flags true, whatever the perception sets hold.
                    var seen = AlwaysPerceives(observer, target) || observer.Society.Seen.Contains(target.Id);
                    var heard = AlwaysPerceives(observer, target) || observer.Society.Heard.Contains(target.Id);
                    var key = (observer.Id, target.Id);
                    live.Add(key);
                    // A pair with no latched entry is always reported, so the first step after a
                    // creature enters stealth sends its state.
                    if (_shown.TryGetValue(key, out var previous) && previous.seen == seen && previous.heard == heard) continue; // unchanged
                    _shown[key] = (seen, heard);
                    _world.Output.Notify("stealth-visibility", target, new { target = target.Id, stealth = true, seen, heard }, observer);
                }
        }
        // Pairs not visited this step are dropped. When both objects still exist, each is sent
        // once with the second value false and both seen and heard true.
        foreach (var key in _shown.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _shown.Remove(key);
            if (_world.Get<Creature>(key.observer) is { } observer && _world.Get(key.target) is { } target)
                _world.Output.Notify("stealth-visibility", target, new { target = target.Id, stealth = false, seen = true, heard = true }, observer);
        }
    }

    // ----------------------------------------------------------------------------------------- trap search

    /// <summary>
    /// Every live creature searches for detectable, unflagged traps in its area: PC-side creatures once per refresh
    /// period within the passive or active search range, NPCs on their own schedule.
    /// </summary>
    void StepSearch()
    {
        var now = _world.Time;
        foreach (var area in _world.Areas)
        {
            List<GameObject>? traps = null;
            foreach (var o in area.Objects)
            {
                if (o is { IsDestroyed: false } g && g is ITrappable { IsTrapped: true, Trap.Detectable: true, Trap.Flagged: false }) (traps ??= []).Add(o);
            }
            if (traps is null) continue;
            // The loop walks a copy, so the area's object list may change during the pass.
            foreach (var o in area.Objects.ToArray())
            {
                if (o is not Creature c || c.IsDestroyed || c.IsDead) continue;
                if (!TrapSystem.IsPlayerSide(_world, c)) { NpcSearch(c, traps, now); continue; }
                // Player-side creatures search once per DiceRefreshSeconds. The timer is set even
                // when no trap lies in range.
                if (_nextSearch.TryGetValue(c.Id, out var due) && now < due) continue;
                _nextSearch[c.Id] = now + DiceRefreshSeconds;
                var range = ActiveDetect(_world, c) ? ActiveSearchRange : PassiveSearchRange;
                foreach (var t in traps)
                {
                    if (t.IsDestroyed || ((ITrappable)t).Trap.DetectedBy.Contains(c.Id)) continue;
                    if (DistanceTo(t, c.Position) > range) continue;
                    if (SearchCheck(c, t)) Detected(c, t);
                }
            }
        }
    }

    /// <summary>An NPC searches for traps of sides that are neither its own nor friendly to it, every 3 seconds
    /// actively or 6 passively; a find also reveals the trap to its living master in the same area.</summary>
    void NpcSearch(Creature c, List<GameObject> traps, double now)
    {
        var active = ActiveDetect(_world, c);
        // The NPC timer is checked and set before the loop, so an NPC waits its full interval even
        // when no trap was eligible.
        if (_nextSearch.TryGetValue(c.Id, out var due) && now < due) return;
        _nextSearch[c.Id] = now + (active ? NpcActiveSearchInterval : NpcPassiveSearchInterval);
        var range = active ? NpcActiveSearchRange : NpcPassiveSearchRange;
        var side = _world.Factions.FactionOf(c) ?? c.Faction;
        foreach (var t in traps)
        {
            var tt = ((ITrappable)t).Trap;
            // Triggers use the trap's own faction. Other objects use their object faction, falling
            // back to the trap's.
            var who = t is Trigger ? tt.Faction : _world.Factions.FactionOf(t) ?? tt.Faction;
            if (t.IsDestroyed || tt.DetectedBy.Contains(c.Id) || tt.Faction == side) continue;
            // A reputation of 90 or more counts as friendly.
            if (_world.Factions.FactionReputation(who, side) >= 90) continue;                  // friendly traps are not searched for
            if (DistanceTo(t, c.Position) > range) continue;
            if (((ITrappable)t).TrapDetectDCValue > Rule("MAX_NON_ROGUE_DETECT_LEVEL", 35) && CreatureRules.ClassLevel(c, SkillIds.ClassRogue) == 0) continue;
            // NPCs roll a d20 when active and a d10 when passive, with the full Search bonus.
            // SearchCheck instead rolls a d20 with halved ranks.
            if (Dice(active ? 20 : 10) + Bonus(c, SkillIds.Search) < ((ITrappable)t).TrapDetectDCValue) continue;

            TrapSystem.SetDetected(_world, t, c, true, false);
            if (_world.Get<Creature>(c.Master) is { IsDead: false } owner && owner.Area == t.Area)
                TrapSystem.SetDetected(_world, t, owner, true, false);
        }
    }

    /// <summary>
    /// The Search check against a trap: <c>1d20 + Search</c> against its Detect DC, the ranks halved without detect
    /// mode or True Seeing; past the non-rogue DC cap only rogues can find it.
    /// </summary>
    public bool SearchCheck(Creature c, GameObject trapObject)
    {
        if (trapObject is not ITrappable { IsTrapped: true } t || !t.Trap.Detectable) return false;
        var dc = t.TrapDetectDCValue;
        // Past MAX_NON_ROGUE_DETECT_LEVEL (35 by default), a creature without rogue levels never
        // finds the trap.
        if (dc > Rule("MAX_NON_ROGUE_DETECT_LEVEL", 35) && CreatureRules.ClassLevel(c, SkillIds.ClassRogue) == 0) return false;

        var ranks = Bonus(c, SkillIds.Search);
        // Without detect mode or True Seeing, ranks halve with integer division, so Search 9
        // counts as 4.
        if (!c.DetectMode && !HasFeat(c, SkillIds.FeatKeenSense)) ranks /= 2;
        return Dice(20) + ranks >= dc;
    }

    void Detected(Creature c, GameObject trap)
    {
        TrapSystem.SetDetected(_world, trap, c, true, false);
        // the find is shared with the player and the player's associates in the area
        var player = TrapSystem.PlayerOf(_world, c);
        if (player is null || player.Area != trap.Area) return;
        // An associate's find reaches its player only within
        // MAX_MASTER_DETECTION_DISTANCE_FROM_ASSOCIATE, 10 by default. The player's own find has
        // no such limit.
        if (!ReferenceEquals(player, c) && DistanceTo(trap, player.Position) > RuleF("MAX_MASTER_DETECTION_DISTANCE_FROM_ASSOCIATE", 10f)) return;
        TrapSystem.SetDetected(_world, trap, player, true, false);
        // Every other creature in the area that has a master and belongs to this player learns of
        // the trap too.
        foreach (var o in trap.Area.Objects.ToArray())
            if (o is Creature n && !ReferenceEquals(n, c) && n.Master != 0x7F000000u && TrapSystem.PlayerOf(_world, n) == player) TrapSystem.SetDetected(_world, trap, n, true, false);
    }

    /// <summary>
    /// Distance from a position to a trap in the ground plane: zero inside a trigger's polygon, else the distance to
    /// its nearest edge; for other objects the distance to their position.
    /// </summary>
    static float DistanceTo(GameObject trap, Vector3 p)
    {
        var point = new Vector2(p.X, p.Y);
        // Triggers with fewer than three vertices are measured from their position.
        if (trap is not Trigger { Geometry: { Count: >= 3 } g } tr)
            return Vector2.Distance(point, new Vector2(trap.Position.X, trap.Position.Y));
        if (tr.Contains(p)) return 0f;
        var best = float.MaxValue;
        // j trails i, so the last edge closes the polygon from the final vertex back to the first.
        for (int i = 0, j = g.Count - 1; i < g.Count; j = i++)
            best = MathF.Min(best, SegmentDistance(point, new Vector2(g[j].X, g[j].Y), new Vector2(g[i].X, g[i].Y)));
        return best;
    }

    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var length = ab.LengthSquared();
        // The projection is clamped to the segment, and a degenerate segment is measured to a. For
        // point (1,1) and segment (0,0)-(4,0), t is 0.25 and the distance is 1.
        var t = length < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / length, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    // ----------------------------------------------------------------------------------------- trap disable

    /// <summary>The duration of a trap skill use, from the ruleset.</summary>
    public float TrapSkillDuration(int skill, int subSkill) => skill == SkillIds.SetTrap ? RuleF("SKILL_SET_TRAP_DURATION", 4.5f)
        : RuleF(subSkill switch { SkillIds.SubSkillFlagTrap => "SKILL_FLAG_TRAP_DURATION", SkillIds.SubSkillRecoverTrap => "SKILL_RECOVER_TRAP_DURATION", SkillIds.SubSkillExamineTrap => "SKILL_EXAMINE_TRAP_DURATION", _ => "SKILL_DISABLE_TRAP_DURATION" }, 4.5f);

    /// <summary>
    /// Whether the creature may use Disable Trap on a trapped object; disarming and recovering also need a disarmable trap.
    /// </summary>
    public bool CanDisableTrap(Creature c, GameObject trapObject, int subSkill)
    {
        if (trapObject is not ITrappable { IsTrapped: true } t || trapObject.IsDestroyed) return false;
        if (!CanUse(c, SkillIds.DisableTrap)) return false;
        // Examine and flag also work on traps that are not disarmable.
        return subSkill is not (SkillIds.SubSkillDisableTrap or SkillIds.SubSkillRecoverTrap) || t.Trap.Disarmable;
    }

    /// <summary>
    /// A Disable Trap use against the Disarm DC, adjusted for examine, flag and recover, with a bonus for Set Trap
    /// ranks. Disarming fails past the non-rogue cap and always succeeds on the creature's own trap. An examine shows
    /// the trap's difficulty, a flag marks it, and a critically failed disarm or recover may set it off.
    /// </summary>
    public bool DisableTrap(Creature c, GameObject trapObject, int subSkill)
    {
        if (!CanDisableTrap(c, trapObject, subSkill)) return false;
        var t = (ITrappable)trapObject;
        var disarm = subSkill is SkillIds.SubSkillDisableTrap or SkillIds.SubSkillRecoverTrap;

        // The adjusted DC never drops below 1. With a Disarm DC of 20, examine is 13, flag is 15
        // and recover is 30. With a DC of 5, examine would be -2 and becomes 1.
        var dc = Math.Max(1, t.TrapDisarmDCValue + subSkill switch
        {
            SkillIds.SubSkillExamineTrap => ExamineDcModifier,
            SkillIds.SubSkillFlagTrap => FlagDcModifier,
            SkillIds.SubSkillRecoverTrap => RecoverDcModifier,
            _ => 0
        });
        // The cap is tested on the unadjusted Disarm DC, whatever the sub-skill.
        var epicDisarm = t.TrapDisarmDCValue > Rule("MAX_NON_ROGUE_DISARM_LEVEL", 35) && CreatureRules.ClassLevel(c, SkillIds.ClassRogue) == 0;
        // Synergy counts spent Set Trap ranks only, not modifiers; 5 or more ranks give +2 by
        // default.
        var synergy = Ranks(c, SkillIds.SetTrap) >= Rule("SKILL_DISABLETRAP_SYNERGY_LEVEL", 5) ? Rule("SKILL_DISABLE_TRAP_SYNERGY_BONUS", 2) : 0;
        var take20 = TakesTwenty(c);
        var roll = Check(c, SkillIds.DisableTrap, dc, synergy, take20, trapObject, feedback: false);
        // The forced failure past the rogue-only cap applies to SubSkillDisable only.
        if (subSkill == SkillIds.SubSkillDisableTrap && epicDisarm) roll = roll with { Success = false };
        // This runs after the cap override, so a trap's creator always disarms its own trap, even
        // past the cap.
        if (subSkill == SkillIds.SubSkillDisableTrap && t.Trap.Creator == c.Id) roll = roll with { Success = true };

        var report = subSkill switch
        {
            SkillIds.SubSkillExamineTrap => Tlk(1604, "Examine Trap"),
            SkillIds.SubSkillFlagTrap => Tlk(1589, "Flag Trap"),
            SkillIds.SubSkillRecoverTrap => Tlk(1473, "Recover Trap"),
            _ => SkillName(SkillIds.DisableTrap)
        };
        // Only disarm and recover can fail critically. It never happens under take 20, and only
        // with a Margin of -11 or lower.
        var critical = disarm && !roll.Success && !roll.Take20 && roll.Margin <= -11;

        switch (subSkill)
        {
            // Examine reports the roll and, on success, shows a PC the difficulty; it never
            // disarms.
            case SkillIds.SubSkillExamineTrap:
                Report(c, roll, trapObject, report);
                if (roll.Success && c.IsPC) _world.Output?.Notify("examine", trapObject, new { @object = trapObject.Id, kind = "trap", name = TrapSystem.TrapName(_world, t.TrapBaseType),
                    description = TrapExamineText, portrait = "", icon = new[] { _world.Resources.TwoDA("traps").Get(t.TrapBaseType, "IconResRef") }, properties = Array.Empty<string>(), subtitle = $"Difficulty Level: {Difficulty(c, t, synergy, take20, epicDisarm)}", info = (string?)null, identified = true }, c);
                return roll.Success;
            case SkillIds.SubSkillFlagTrap:
                Report(c, roll, trapObject, report);
                if (!roll.Success) return false;
                // Once flagged and published, the trap is skipped by StepSearch from then on.
                t.Trap.Flagged = true;
                _world.MarkChanged(trapObject);
                TrapSystem.Publish(_world, trapObject);
                return true;
        }

        if (!roll.Success)
        {
            Report(c, roll, trapObject, report, critical);
            // Only an active trap can go off, and only on a non-plot creature when the sides clash
            // or the NPC clash rule applies. It then fires and is spent.
            if (critical && t.Trap.Active && !c.Plot && (TrapSystem.SidesClash(_world, t.Trap.Faction, c) || TrapSystem.NpcCriticalClash(_world, trapObject, c)))
            { TrapSystem.Fire(_world, trapObject, c); TrapSystem.Spent(_world, trapObject); }
            return false;
        }

        // recovering gives the trap's kit to the disarmer
        var baseType = t.TrapBaseType;
        if (subSkill == SkillIds.SubSkillRecoverTrap)
        {
            var loot = _world.Resources.TwoDA("traps").Get(baseType, "ResRef");
            // The kit is the traps table's ResRef, lowercased, created on the disarmer before the
            // trap is disarmed. An empty ResRef gives nothing.
            if (loot.Length > 0) _world.Inventory.CreateOn(loot.ToLowerInvariant(), c, 1, "");
        }
        Report(c, roll, trapObject, report);
        TrapSystem.Disarm(_world, trapObject, c);
        return true;
    }

    /// <summary>
    /// The assessed difficulty of disarming a trap: the take-10 (or take-20) total against the Disarm DC, compared
    /// against the ruleset's thresholds; impossible past the non-rogue cap.
    /// </summary>
    string Difficulty(Creature c, ITrappable t, int synergy, bool take20, bool rogueOnly)
    {
        // The assessment uses the unadjusted Disarm DC and a fixed 10 (or 20) in place of the die.
        // Disable Trap 12, synergy 2 and DC 20 give 10 + 14 - 20 = 4, which is under the
        // Challenging default of 5 and so reads Very Difficult.
        var margin = (take20 ? 20 : 10) + Bonus(c, SkillIds.DisableTrap) + synergy - t.TrapDisarmDCValue;
        // With the defaults, a margin below -10 is Impossible, so margins from -10 through 4 read
        // Very Difficult.
        if (rogueOnly || margin < Rule("ASSESSTRAP_DIFFICULT_MODIFIER", 0) - 10) return Tlk(6422, "Impossible");
        if (margin >= Rule("ASSESSTRAP_EFORTLESS_MODIFIER", 15)) return Tlk(6416, "Effortless");
        if (margin >= Rule("ASSESSTRAP_EASY_MODIFIER", 10)) return Tlk(6417, "Easy");
        if (margin >= Rule("ASSESSTRAP_CHALLENGING_MODIFIER", 5)) return Tlk(6419, "Challenging");
        return Tlk(6420, "Very Difficult");
    }

    // ----------------------------------------------------------------------------------------------- Set Trap

    /// <summary>The trap type of a trap kit, from its trap property's strength and cost table value; -1 if none.</summary>
    public int TrapKitType(Item kit)
    {
        var prop = kit.Properties.FirstOrDefault(x => x.Valid && x.Type == SkillIds.IpTrap);
        if (prop is null) return -1;
        string[] levels = { "Minor", "Average", "Strong", "Deadly", "Epic" };
        if (prop.SubType is < 0 or >= 5) return -1;
        // The property's SubType picks the strength column and its cost table value picks the row.
        // A SubType outside 0 to 4, or a missing cell, gives -1.
        return _world.Resources.TwoDA("iprp_trapcost").GetInt(prop.CostTableValue, levels[prop.SubType], -1);
    }

    /// <summary>Whether the creature can set this kit, on an object that is not already trapped.</summary>
    public bool CanSetTrap(Creature c, Item kit, GameObject? onObject) =>
        TrapKitType(kit) >= 0 && CanUse(c, SkillIds.SetTrap) && onObject is not ITrappable { IsTrapped: true };

    /// <summary>Set Trap with a trap kit, on a door or placeable or else on the ground: a check against the trap's
    /// set DC with a bonus for Disable Trap ranks. The kit is used up; a critical failure in combat sets the trap off.</summary>
    public bool SetTrap(Creature c, Item kit, GameObject? onObject, Location at)
    {
        // Only doors and placeables take a trap on the object; any other target falls back to the
        // ground at the location.
        if (onObject is not Door and not Placeable) onObject = null;
        var type = TrapKitType(kit);
        // A ground trap needs the location's area to resolve to an Area.
        if (!CanSetTrap(c, kit, onObject) || onObject is null && _world.Get(at.Area) is not Areas.Area) return false;
        var trapTable = _world.Resources.TwoDA("traps");
        var synergy = Ranks(c, SkillIds.DisableTrap) >= Rule("SKILL_SETTRAP_SYNERGY_LEVEL", 5) ? Rule("SKILL_SETTRAP_SYNERGY_BONUS", 2) : 0;
        var roll = Check(c, SkillIds.SetTrap, trapTable.GetInt(type, "SetDC", 0), synergy, TakesTwenty(c), onObject, feedback: false);
        // A critical failure needs a Margin of -10 or lower, a real die roll and combat. The trap
        // is still armed below and then set off.
        var critical = !roll.Success && !roll.Take20 && roll.Margin <= -10 && InCombat(c);
        // A plain failure reports the roll and keeps the kit.
        if (!roll.Success && !critical)
        {
            Report(c, roll, onObject);
            return false;
        }

        var faction = _world.Factions.FactionOf(c) ?? c.Faction;
        var bonus = roll.Bonus;
        GameObject? trap;
        if (onObject is not null)
        {
            TrapSystem.Arm(_world, onObject, type, faction, "", "", c.Id, bonus);
            trap = onObject;
        }
        else
        {
            var spot = at;
            // Ground traps are created facing 0 degrees with a size of 2.
            spot = spot with { FacingDegrees = 0f };
            trap = TrapSystem.CreateAt(_world, type, spot, 2f, "", faction, "", "", c.Id, null, bonus);
        }
        // The kit is used up on both success and critical failure, before the trappable test
        // below.
        UseUp(kit);
        Report(c, roll, onObject, critical: critical);

        // If the armed object is not trappable, the call returns false after the kit has already
        // been spent.
        if (trap is not ITrappable armed) return false;
        if (critical)
        {
            TrapSystem.Fire(_world, trap, c);
            TrapSystem.Spent(_world, trap);
            if (trap is Trigger tr && !tr.IsDestroyed) _world.Destroy(tr);   // a critically failed ground trap is removed
            return false;
        }
        TrapSystem.Publish(_world, trap);
        return true;
    }

    /// <summary>Uses one from a stack, destroys an item on its last use (kits, lockpicks).</summary>
    void UseUp(Item item)
    {
        // A destroyed item is left alone. A stack loses one, and a single item is destroyed.
        if (item.IsDestroyed) return;
        if (item.StackSize > 1) { item.StackSize--; _world.MarkChanged(item); }
        else _world.Destroy(item);
    }

    /// <summary>A creature's persistent stealth dice and the clock they were last redrawn at.</summary>
    public sealed class StealthDice
    {
        public int Hide, MoveSilently, Spot, Listen;
        public double RefreshedAt;
    }
}
