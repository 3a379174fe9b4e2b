/*
 * Bridges combat traffic between the game protocol and a client. Client requests become input
 * messages, and server object lists, damage, feedback and visual-effect messages update a cache of
 * creatures and produce combat chat lines and JSON notices sent through emit. Attack swings are
 * timed on an internal clock so that animations play one after another, and damage is timed to
 * land with the swing that caused it. Notices raised while an object list is being processed are
 * held until the mirror callback has seen that list. Tick must be called regularly: it advances
 * the clock, releases scheduled messages and sends reaction, label and throttled HUD updates.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.AmbientMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageCombatMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.DeathMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAnimationMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateDeleteMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateSharedMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.PopupGuiPanelMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

public sealed class NwnCombat(INwnBridgeData data, NwnWorldMirror world, Action<byte[]> emit)
{
    /// <summary>
    /// Seconds a queued swing start stays usable for matching damage: a swing started at 10.0 still
    /// matches damage at clock 12.0 but not at 12.5.
    /// </summary>
    private const double HitWait = 2.0;

    /// <summary>
    /// Created on demand by Of. On an area change, every entry except the controlled creature is
    /// dropped.
    /// </summary>
    private readonly Dictionary<uint, Creature> _creatures = [];
    private readonly List<(ushort Icon, bool Flashing)> _icons = [];
    /// <summary>
    /// Start times of hit swings not yet paired with a damage message, oldest first, one queue per
    /// attacker and target pair.
    /// </summary>
    private readonly Dictionary<(uint Attacker, uint Target), Queue<double>> _pendingHits = [];
    /// <summary>
    /// Clock time at which each attacker's current swing animation ends, so that the next swing can
    /// be chained after it.
    /// </summary>
    private readonly Dictionary<uint, double> _swingEnds = [];
    /// <summary>
    /// Messages held until the clock reaches When, released by Tick in the order they were added.
    /// </summary>
    private readonly List<(double When, byte[] Message)> _later = [];
    /// <summary>
    /// Messages produced while ObjectList runs, emitted after its mirror callback.
    /// </summary>
    private readonly List<byte[]> _afterList = [];
    /// <summary>
    /// Last reaction sent per creature, so Reactions sends only changes.
    /// </summary>
    private readonly Dictionary<uint, int> _reactionsSent = [];
    private readonly Dictionary<uint, (string Name, int DamageLevel)> _labelsSent = [];
    /// <summary>
    /// Scratch list reused by Labels, so that removals happen after the dictionary has been
    /// enumerated.
    /// </summary>
    private readonly List<uint> _gone = [];
    /// <summary>
    /// Overlay ids per creature and effect, kept as a stack so that a removal retires the most
    /// recently added one.
    /// </summary>
    private readonly Dictionary<(uint Creature, ushort Effect), Stack<long>> _effects = [];
    private long _nextEffect;
    /// <summary>
    /// Starts at uint.MaxValue so that the first Labels call normally sees an area change and sends
    /// a reset.
    /// </summary>
    private uint _labelArea = uint.MaxValue;
    private uint _reactionArea = uint.MaxValue;
    private uint _area;
    private uint _target;
    private int _gold;
    private int _ac;
    private uint? _xp;
    private bool _canLevelUp;
    private bool _hudDirty;
    private bool _inList;
    private string _lastHud = "";
    /// <summary>
    /// Seconds accumulated from Tick; every schedule in this class is measured against it.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Earliest clock time for the next HUD; each send pushes it 0.25 seconds ahead.
    /// </summary>
    private double _nextHud;
    /// <summary>
    /// The HUD is withheld until the clock passes the latest start of a hit swing against the
    /// controlled creature.
    /// </summary>
    private double _hudHeld;
    /// <summary>
    /// Seed for the linear congruential generator in Swing, masked to be non-negative.
    /// </summary>
    private int _roll = Environment.TickCount & int.MaxValue;
    private JsonArray _queue = [];
    private IReadOnlyList<(uint Id, string Name, string Portrait)> _partyPlayers = [];

    public const int Neutral = 0;
    public const int Friendly = 1;
    public const int Hostile = 2;
    /// <summary>
    /// Hit points at or below this make a PC dead; from -9 to 0 they make it dying.
    /// </summary>
    private const int DeadAt = -10;
    private const int DamageLevelDead = 5;
    /// <summary>
    /// Used both as the equipment slot matched for the target's chest item and as the index into
    /// that item's ArmorParts.
    /// </summary>
    private const int ChestSlot = 2;

    /// <summary>
    /// Default Master value of a cached creature, and the master sent for party players not yet
    /// cached.
    /// </summary>
    private const uint InvalidObject = 0x7F000000;

    /// <summary>
    /// Any other kind returns null without parsing. A blank body, or JSON that is not an object,
    /// becomes an empty object, so each Id lookup yields 0.
    /// </summary>
    public NwnMessage? FromClient(string kind, string json)
    {
        if (kind is not ("attack" or "respawn" or "hud-target"))
            return null;
        var body = (string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json)) as JsonObject ?? new JsonObject();

        switch (kind)
        {
            // An attack with a missing or zero target falls through to the final null.
            case "attack" when Id("target") is var target and not 0:
                return new InputAttack { Target = target };
            case "respawn":
                return new DeathRespawn();
            // Produces no message; it resets _nextHud so the next Tick can send the HUD at once,
            // though _hudHeld still applies.
            case "hud-target":
                _target = Id("id");
                _hudDirty = true;
                _nextHud = 0;
                break;
        }

        return null;

        // Returns 0 when the key is missing or its value cannot be read as a uint.
        uint Id(string key) => body[key] is JsonValue value && value.TryGetValue<uint>(out var id) ? id : 0;
    }

    /// <summary>
    /// Attacks only a cached creature that is hostile, has neither the dying nor the dead flag and
    /// is not the controlled creature; anything else gives null.
    /// </summary>
    public NwnMessage? Click(uint target)
    {
        return _creatures.TryGetValue(target, out var creature) && creature.Reaction == Hostile
            && creature.Condition == 0 && target != world.Controlled
            ? new InputAttack { Target = target }
            : null;
    }

    public int Reaction(uint id) => _creatures.TryGetValue(id, out var c) ? c.Reaction : Neutral;

    /// <summary>
    /// Returns true when the message has been handled here and false when the caller should handle
    /// it.
    /// </summary>
    public bool ToClient(NwnMessage message)
    {
        switch (message)
        {
            // The hp-change notice may be scheduled for later, but the combat log line is emitted
            // at once.
            case ClientSideMessageComplexDamage d:
                Damage(d);
                Log(NwnCombatLog.Line(d, data, Name));
                return true;
            case ClientSideMessageComplexAttack or ClientSideMessageSpecialAttack or ClientSideMessageTouchAttack or
                ClientSideMessageComplexDeath or ClientSideMessageInitiative or ClientSideMessageSavingThrow or
                ClientSideMessageSpellResistance or ClientSideMessageCounterspell or ClientSideMessageDispelMagic:
                Log(NwnCombatLog.Line(message, data, Name));
                return true;
            // The help text is the override string when present, otherwise the looked-up string
            // reference, otherwise empty.
            case PopUpGUIPanelPopUpPlayerDeathPanel death:
                Notify("gui-death", world.Controlled, new JsonObject
                {
                    ["respawn"] = death.RespawnButton,
                    ["waitForHelp"] = death.WaitForHelpButton,
                    ["help"] = death.StringOverride.Length > 0 ? death.StringOverride :
                        death.StringReference != 0 ? data.Text(death.StringReference, 0) : "",
                });
                return true;
            case PopUpGUIPanelDestroyPlayerDeathPanel:
                Notify("gui-death-close", world.Controlled, new JsonObject());
                return true;
            case AmbientBattleMusicPlay music:
                Notify("battle-music", world.Controlled, new JsonObject { ["on"] = music.Play });
                return true;
            case GameObjUpdateVisEffect v:
                VisualEffect(v);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns false and sends nothing when NwnCombatLog makes no line. A heal is sent immediately,
    /// with combat false, unlike damage.
    /// </summary>
    public bool Feedback(ClientSideMessageFeedback feedback)
    {
        var line = NwnCombatLog.Feedback(feedback.Payload, data, Name);
        if (line is null) return false;
        if (feedback.Payload.Value is FeedbackDamageHealed healed)
            Notify("hp-change", healed.Target, new JsonObject
            {
                ["target"] = healed.Target,
                ["amount"] = healed.Amount,
                ["type"] = 0,
                ["combat"] = false,
            });
        Log(line);
        return true;
    }

    /// <summary>
    /// On an area change, every creature except the controlled one is dropped, along with all
    /// swing, hit and overlay bookkeeping. _inList makes At divert due messages into _afterList, so
    /// they and any icon or overlay notices go out only after mirror(list) has run.
    /// </summary>
    public void ObjectList(GameObjUpdateObjList list, Action<GameObjUpdateObjList> mirror)
    {
        if (_area != world.AreaId)
        {
            _area = world.AreaId;
            foreach (var id in _creatures.Keys.Where(id => id != world.Controlled).ToList())
                _creatures.Remove(id);
            _pendingHits.Clear();
            _swingEnds.Clear();
            _effects.Clear();
        }

        _inList = true;
        foreach (var entry in list.Entries)
        {
            switch (entry)
            {
                case ObjListDeleteCreature gone:
                    Forget(gone.ObjectId);
                    break;
                // Player info is applied only for the controlled creature, or for any entry while
                // no creature is controlled yet.
                case GameObjUpdateObjListPlayerInfo { ObjectId: var self } info when self == world.Controlled || world.Controlled == 0:
                    PlayerInfo(info);
                    break;
                case GameObjUpdateObjListUpdateCreature update:
                    Update(update);
                    break;
                case ObjListGuiEntry { Value: GuiCharacterSheet { Experience: { } xp } }:
                    _xp = xp;
                    _hudDirty = true;
                    break;
            }
        }
        _inList = false;
        mirror(list);
        foreach (var message in _afterList)
            emit(message);
        _afterList.Clear();
    }

    /// <summary>
    /// Marks the HUD dirty when the removed creature was an associate of the controlled one or was
    /// the current target. Swing ends and pending hits are cleared whichever side the id was on.
    /// Overlay stacks are left alone.
    /// </summary>
    private void Forget(uint id)
    {
        if (_creatures.Remove(id, out var creature))
            _hudDirty |= creature.Master == world.Controlled || id == _target;
        _swingEnds.Remove(id);
        foreach (var key in _pendingHits.Keys.Where(k => k.Attacker == id || k.Target == id).ToList())
            _pendingHits.Remove(key);
    }

    /// <summary>
    /// Only fields present in the update are applied. holds is true when this creature is shown on
    /// the HUD, as self, an associate, the target or a party player, so only those changes mark the
    /// HUD dirty.
    /// </summary>
    private void Update(GameObjUpdateObjListUpdateCreature u)
    {
        var c = Of(u.ObjectId);
        var holds = u.ObjectId == world.Controlled || c.Master == world.Controlled || u.ObjectId == _target
            || _partyPlayers.Any(p => p.Id == u.ObjectId);

        if (u.PcPartyStatus is { } party)
            c.IsPc = party.IsPc;
        if (u.HpCurrent is { } hp) { c.Hp = hp; c.MaxHp = u.HpMax; c.TempHp = u.HpTemp; _hudDirty |= holds; }
        if (u.DamageLevel is { } level) { c.DamageLevel = level; _hudDirty |= holds; }
        if (u.AiReaction is { } reaction && reaction != c.Reaction) { c.Reaction = reaction; _hudDirty |= holds; }
        // Ids below 65534 look up the portraits table, where an empty or "****" entry gives "";
        // 65534 and above use the lowercased custom portrait.
        if (u.PortraitId is { } id)
            c.Portrait = id < 65534
                ? data.TwoDA("portraits", id, "BaseResRef") is { Length: > 0 } name and not "****"
                    ? "po_" + name.ToLowerInvariant() : ""
                : (u.CustomPortrait ?? "").ToLowerInvariant();
        // The creature level is the sum of its class levels.
        if (u.PrimaryAttributes is { } attributes)
            c.Level = attributes.Classes.Sum(k => k.Level);
        if (u.MasterAndAssoc is { } ownership)
            (c.Master, c.Associate) = (ownership.MasterId, ownership.AssociateType);

        switch (u.AnimTypeData)
        {
            case { } anim:
                foreach (var attack in anim.Attacks)
                    Swing(u.ObjectId, attack);
                break;
        }

        // The condition is recomputed after every update, once hit points, damage level and PC
        // status have been applied.
        Condition(u.ObjectId);
        if (u.Effects is { } effects)
            DurationEffects(u.ObjectId, effects);
    }

    /// <summary>
    /// PCs and the controlled creature with known hit points use thresholds: 5 gives no flag, 0
    /// gives Dying, -10 gives Dead. Everyone else is Dead only at damage level 5 and is never
    /// Dying. Only a change reaches world.SetFlags, with both flags in the mask.
    /// </summary>
    private void Condition(uint id)
    {
        var c = Of(id);
        var condition = (c.IsPc || id == world.Controlled) && c.Hp is { } hp
            ? hp <= DeadAt ? ObjectFlags.Dead : hp <= 0 ? ObjectFlags.Dying : 0
            : c.DamageLevel == DamageLevelDead ? ObjectFlags.Dead : 0;
        if (condition == c.Condition) return;
        c.Condition = condition;
        world.SetFlags(id, condition, ObjectFlags.Dying | ObjectFlags.Dead);
        _hudDirty = true;
    }

    /// <summary>
    /// Removal deletes only the first matching icon, and it runs before additions. Each added icon
    /// also queues a flash notice in _afterList.
    /// </summary>
    private void PlayerInfo(GameObjUpdateObjListPlayerInfo p)
    {
        if (p.AcGoldWeightLevelup is { } stats)
        {
            (_gold, _ac, _canLevelUp) = ((int)stats.Gold, stats.Ac, stats.CanLevelUp);
            _hudDirty = true;
        }

        if (p.EffectIcons is not { } icons)
            return;

        foreach (var removed in icons.Remove)
        {
            var i = _icons.FindIndex(i => i.Icon == removed);
            if (i >= 0) _icons.RemoveAt(i);
        }
        foreach (var added in icons.Add)
        {
            _icons.Add((added.Icon, added.Flashing));
            _afterList.Add(Notice("effect-icon-flash", world.Controlled,
                new JsonObject { ["icon"] = (int)added.Icon, ["flashing"] = added.Flashing }));
        }
        _hudDirty = true;
    }

    /// <summary>
    /// For example, at clock 5.0 with the previous swing ending at 5.8 and AnimLen 1200, the swing
    /// starts at 5.8, ends at 7.0, and its notice is held until 5.8.
    /// </summary>
    private void Swing(uint attacker, AttackRecord a)
    {
        // The attack animation plays to completion; the next one starts when it ends.
        var start = Math.Max(_clock, _swingEnds.GetValueOrDefault(attacker));
        _swingEnds[attacker] = start + a.AnimLen / 1000.0;

        var hit = NwnCombatLog.IsHit(a.Result);
        // Results 3 and 10 count as critical, 2 as parried, and 8 or 9 as concealed further down;
        // WeaponAttackType 2 counts as off-hand.
        var critical = a.Result is 3 or 10;
        var parried = a.Result == 2;
        var offHand = a.WeaponAttackType == 2;
        if (hit)
        {
            if (!_pendingHits.TryGetValue((attacker, a.TargetId), out var queue))
                _pendingHits[(attacker, a.TargetId)] = queue = new Queue<double>();
            // Damage looks this start time up so that its hp-change lands with the swing.
            queue.Enqueue(start);
            // The HUD keeps the old hit points until the strike lands.
            if (a.TargetId == world.Controlled) _hudHeld = Math.Max(_hudHeld, start);
        }

        var attackerCreature = world.AppearanceOf(attacker);
        // Gives the base item in a slot, or -1 when the attacker has no appearance or no item
        // there. Slots 16 and 32 are passed as main and off hand.
        int Base(int slot) => attackerCreature?.Equipment
            .FirstOrDefault(e => e.Slot == slot)?.BaseItem ?? -1;
        var mainHand = Base(16);
        var offHand2 = Base(32);
        // Falls back to a distance of 1 when either pose is unknown.
        var distance = world.TryPose(attacker, out var at, out _, out _, out _)
            && world.TryPose(a.TargetId, out var target, out _, out _, out _)
            ? Vector2.Distance(new Vector2(at.X, at.Y), new Vector2(target.X, target.Y)) : 1f;
        // Keeps 31 bits. The animation choice takes bits from 8 upward and the sound choice from 4
        // upward.
        _roll = (int)((_roll * 1103515245L + 12345) & 0x7FFFFFFF);
        var animation = NwnSwings.Swing(data, attackerCreature?.Type ?? 0, mainHand,
            offHand2, a.Ranged, offHand, distance, _roll >> 8);
        var target2 = world.AppearanceOf(a.TargetId);
        var chest = target2?.Equipment.FirstOrDefault(e => e.Slot == ChestSlot);
        // The ACBONUS value is parsed as an invariant-culture float and truncated. No chest, too
        // few parts or an unparsable value gives 0.
        var armor = chest?.ArmorParts is { Length: > ChestSlot } parts
            && float.TryParse(data.TwoDA("parts_chest", parts[ChestSlot], "ACBONUS"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var ac) ? (int)ac : 0;
        var sounds = NwnSwings.Sounds(data, offHand ? offHand2 : mainHand, attackerCreature?.Type ?? 0,
            animation, target2?.Type ?? 0, armor, hit, critical, parried, a.Ranged, _roll >> 4);

        var concealed = a.Result is 8 or 9;

        // Both damage and dealt carry the swing's damage.
        At(start, Notice("attack", attacker, new JsonObject
        {
            ["pending"] = false,
            ["attacker"] = attacker,
            ["target"] = a.TargetId,
            ["hit"] = hit,
            ["critical"] = critical,
            ["damage"] = (int)a.Damage,
            ["dealt"] = (int)a.Damage,
            ["ranged"] = a.Ranged,
            ["animation"] = animation,
            ["parried"] = parried,
            ["concealed"] = concealed,
            ["killed"] = a.Killing,
            ["offHand"] = offHand,
            ["kind"] = "normal",
            ["sounds"] = new JsonArray(sounds.Select(s => (JsonNode)s).ToArray()),
        }));
    }

    /// <summary>
    /// Matches damage to the oldest queued hit swing that is still within HitWait, discarding stale
    /// ones. With a queue of [3.0, 8.0] at clock 7.0, 3.0 is dropped (5.0 &lt; 7.0) and 8.0 is
    /// chosen, so the notice waits until 8.0. With no match it is sent now, with combat false.
    /// </summary>
    private void Damage(ClientSideMessageComplexDamage d)
    {
        var total = NwnCombatLog.DamageParts(d.Damages, data).Amount;
        double? when = null;
        if (_pendingHits.TryGetValue((d.Effector, d.Target), out var pending))
        {
            while (pending.Count > 0 && when is null)
            {
                var sent = pending.Dequeue();
                if (sent + HitWait >= _clock) when = sent;
            }
            // Drops an empty queue so that finished pairs leave no key behind.
            if (pending.Count == 0) _pendingHits.Remove((d.Effector, d.Target));
        }

        At(when ?? _clock, Notice("hp-change", d.Target, new JsonObject
        {
            ["target"] = d.Target,
            ["source"] = d.Effector,
            ["amount"] = -total,
            ["type"] = NwnCombatLog.MainType(d.Damages),
            ["combat"] = when.HasValue,
        }));
    }

    /// <summary>
    /// Forwards only effects whose Type_FD entry is "F", ignoring case, as a one-shot with duration
    /// 0 and id 0.
    /// </summary>
    private void VisualEffect(GameObjUpdateVisEffect v)
    {
        var visual = data.TwoDA("visualeffects", v.VisualEffectId, "Type_FD");
        if (!visual.Equals("F", StringComparison.OrdinalIgnoreCase)) return;
        var message = new JsonObject
        {
            ["vfx"] = (int)v.VisualEffectId,
            ["duration"] = 0f,
            ["id"] = 0L,
        };
        // An object the world knows is the subject. Otherwise the effect is placed at the target
        // location in the current area, and it is dropped if any coordinate is not finite.
        if (world.KindOf(v.TargetId) is not null)
            Notify("vfx", v.TargetId, message);
        else
        {
            var (x, y, z) = v.TargetLocation;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return;
            message["pos"] = new JsonArray([x, y, z]);
            Notify("vfx", world.AreaId, message);
        }
    }

    /// <summary>
    /// Beams are skipped. ChangeType 65 creates an overlay whose id is bit 40 combined with a
    /// running counter; ChangeType 68 retires the most recent overlay for the same creature and
    /// effect. A removal with nothing to pop is ignored.
    /// </summary>
    private void DurationEffects(uint id, List<VisualEffectUpdate> effects)
    {
        foreach (var effect in effects)
        {
            var beam = NwnPresentation.IsBeam(data, effect.EffectId);
            if (beam)
                continue;
            var k = (id, effect.EffectId);
            if (effect.ChangeType == 65)
            {
                var overlay = (1L << 40) | ++_nextEffect;
                if (!_effects.TryGetValue(k, out var stack))
                    _effects[k] = stack = new Stack<long>();
                stack.Push(overlay);
                _afterList.Add(Notice("vfx", id, new JsonObject
                {
                    ["vfx"] = (int)effect.EffectId,
                    ["duration"] = -1f,
                    ["id"] = overlay,
                }));
            }
            else if (effect.ChangeType == 68 && _effects.TryGetValue(k, out var buried)
                && buried.TryPop(out var wire))
            {
                // Drops the empty stack so the key does not linger.
                if (buried.Count == 0) _effects.Remove(k);
                _afterList.Add(Notice("effect-removed", id, new JsonObject
                {
                    ["id"] = wire,
                    ["type"] = 0,
                    ["linkId"] = "",
                    ["icon"] = 0,
                }));
            }
        }
    }

    public void ActionQueue(JsonArray queue)
    {
        // The array is kept as given; Hud deep-clones it into each snapshot.
        _queue = queue;
        _hudDirty = true;
    }

    public void PartyPlayers(IReadOnlyList<(uint Id, string Name, string Portrait)> players)
    {
        _partyPlayers = players;
        _hudDirty = true;
    }

    /// <summary>
    /// The i-- steps back after RemoveAt so the shifted entry is not skipped. Nothing after the
    /// release loop runs while no creature is controlled.
    /// </summary>
    public void Tick(float seconds)
    {
        _clock += seconds;
        for (var i = 0; i < _later.Count; i++)
        {
            if (_later[i].When > _clock) continue;
            emit(_later[i].Message);
            _later.RemoveAt(i--);
        }

        if (world.Controlled == 0) return;
        Reactions();
        // Runs before the HUD check because a rename seen here can mark the HUD dirty.
        Labels();
        // A HUD goes out only when dirty, at least 0.25 seconds after the last one, and once the
        // clock has reached _hudHeld.
        if (!_hudDirty || _clock < _nextHud || _clock < _hudHeld) return;
        _hudDirty = false;
        _nextHud = _clock + 0.25;
        var json = Hud().ToJsonString();
        // The dirty flag is already cleared, so an unchanged snapshot is simply not resent.
        if (json == _lastHud) return;
        _lastHud = json;
        emit(new NotifyMessage { Kind = "hud", Subject = world.Controlled, Json = json }.Write());
    }

    /// <summary>
    /// The party lists each party player, from the cache or as a zero-hit-point placeholder,
    /// followed by cached associates of the controlled creature. Of(self) adds a cache entry if one
    /// is missing.
    /// </summary>
    private JsonObject Hud()
    {
        var self = world.Controlled;
        var creature = Of(self);
        var party = new JsonArray();
        foreach (var (id, name, portrait) in _partyPlayers)
            party.Add(_creatures.TryGetValue(id, out var member)
                ? Member(id, member)
                : new JsonObject
                {
                    ["id"] = id, ["name"] = name, ["portrait"] = portrait,
                    ["hp"] = 0, ["maxHp"] = 0, ["dead"] = false, ["pc"] = true,
                    ["associate"] = 0, ["master"] = InvalidObject,
                });
        foreach (var (id, c) in _creatures)
            if (id != self && c.Master == self)
                party.Add(Member(id, c));
        var xp = (int)(_xp ?? 0);
        // All xp fields stay 0 until a character sheet reports experience. At level 3, xpLevel
        // reads exptable row 2 and xpNext reads row 3, but never less than the current xp.
        var xpLevel = _xp is null ? 0 : Xp(creature.Level);
        var xpNext = _xp is null ? 0 : Math.Max(xp, Xp(creature.Level + 1));

        var hud = new JsonObject
        {
            ["self"] = new JsonObject
            {
                ["id"] = self,
                ["name"] = Name(self),
                ["portrait"] = creature.Portrait,
                ["hp"] = creature.Hp ?? 0,
                ["maxHp"] = creature.MaxHp ?? 0,
                ["tempHp"] = creature.TempHp ?? 0,
                ["dead"] = creature.Condition == ObjectFlags.Dead,
                ["level"] = creature.Level,
                ["xp"] = xp,
                ["xpLevel"] = xpLevel,
                ["xpNext"] = xpNext,
                ["canLevelUp"] = _canLevelUp,
                ["gold"] = _gold,
                ["ac"] = _ac,
                ["queue"] = _queue.DeepClone(),
                ["effects"] = new JsonArray(_icons.Select(i => (JsonNode)(int)i.Icon).ToArray()),
                },
            ["party"] = party,
            ["target"] = Target(),
        };
        return hud;
    }

    // Hit points from an update, or what the creature's damage level implies until one arrives.
    private JsonObject Member(uint id, Creature c)
    {
        // Negative hit points are shown as 0.
        var (hp, max) = Health(c);
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = Name(id),
            ["portrait"] = c.Portrait,
            ["hp"] = Math.Max(0, hp),
            ["maxHp"] = max,
            ["dead"] = c.Condition == ObjectFlags.Dead,
            ["pc"] = c.IsPc,
            ["associate"] = c.Associate,
            ["master"] = c.Master,
        };
    }

    /// <summary>
    /// Cached hit points are used only with a positive maximum. Otherwise damage level 2 gives (60,
    /// 100), and an unknown level of -1 gives (100, 100).
    /// </summary>
    private static (int Hp, int Max) Health(Creature c) => c switch
    {
        { Hp: { } hp, MaxHp: { } max } when max > 0 => (hp, max),
        _ => ((int)MathF.Round(LevelHealth(c.DamageLevel) * 100), 100),
    };

    /// <summary>
    /// Levels 5 and above map to 0.
    /// </summary>
    private static float LevelHealth(int level) => level switch
    {
        <= 0 => 1,
        1 => 0.85f,
        2 => 0.6f,
        3 => 0.35f,
        4 => 0.1f,
        _ => 0,
    };

    /// <summary>
    /// Returns null without a target, or when the target is not a creature, door or placeable.
    /// Exact hit points are used only for self or an associate with known hit points: 12 of 40
    /// gives health 0.3, and hp and maxHp are -1 otherwise. Doors and placeables report full
    /// health.
    /// </summary>
    private JsonObject? Target()
    {
        if (_target == 0 || world.KindOf(_target) is not (ObjectKind.Creature or ObjectKind.Door or ObjectKind.Placeable))
            return null;
        var creature = world.KindOf(_target) == ObjectKind.Creature ? Of(_target) : null;
        var held = creature is not null && (_target == world.Controlled || creature.Master == world.Controlled)
            && creature.Hp is not null;
        var health = creature is not null ? held && creature.MaxHp is { } max and > 0
                ? Math.Clamp(creature.Hp!.Value / (float)max, 0, 1) : LevelHealth(creature.DamageLevel)
            : 1f;

        return new JsonObject
        {
            ["id"] = _target,
            ["name"] = Name(_target),
            ["portrait"] = creature?.Portrait ?? "",
            ["health"] = health,
            ["hp"] = held ? creature!.Hp : -1,
            ["maxHp"] = held ? creature!.MaxHp : -1,
            ["level"] = creature?.Level ?? 0,
            ["attitude"] = creature is null ? "object" : creature.Reaction switch
            {
                Hostile => "hostile",
                Friendly => "friendly",
                _ => "neutral",
            },
            ["dead"] = creature is not null && creature.Condition == ObjectFlags.Dead,
            ["plot"] = false,
        };
    }

    /// <summary>
    /// Sends only changed reactions, plus a reset flag after an area change. A creature seen for
    /// the first time is left out while it is neutral.
    /// </summary>
    private void Reactions()
    {
        var changes = new JsonObject();
        if (_reactionArea != world.AreaId)
        {
            _reactionArea = world.AreaId;
            changes["reset"] = true;
            _reactionsSent.Clear();
        }

        foreach (var (id, c) in _creatures)
        {
            if (id == world.Controlled || world.KindOf(id) != ObjectKind.Creature)
                continue;
            if (_reactionsSent.TryGetValue(id, out var sent) ? sent == c.Reaction : c.Reaction == Neutral)
                continue;
            _reactionsSent[id] = c.Reaction;
            changes[id.ToString()] = c.Reaction;
        }

        if (changes.Count > 0)
            Notify("reactions", world.Controlled, changes);
    }

    /// <summary>
    /// Creatures whose damage level is still -1 get no label. Each label pairs the name with the
    /// damage level and is resent when either changes; a departed creature is sent as null so its
    /// label can be dropped.
    /// </summary>
    private void Labels()
    {
        var changes = new JsonObject();
        if (_labelArea != world.AreaId)
        {
            _labelArea = world.AreaId;
            changes["reset"] = true;
            _labelsSent.Clear();
        }

        foreach (var (id, c) in _creatures)
        {
            if (c.DamageLevel < 0 || world.KindOf(id) != ObjectKind.Creature)
                continue;
            (string Name, int DamageLevel) label = (Name(id), c.DamageLevel);
            if (_labelsSent.TryGetValue(id, out var sent) && sent == label)
                continue;
            // On a first send, sent is the default tuple with a null name, so no HUD change is
            // flagged.
            if (sent.Name is { } old && old != label.Name)
                _hudDirty |= id == world.Controlled || c.Master == world.Controlled || id == _target;
            _labelsSent[id] = label;
            changes[id.ToString()] = new JsonObject
            {
                ["name"] = label.Name,
                ["playerName"] = "",
                ["damageLevel"] = label.DamageLevel,
            };
        }

        _gone.Clear();
        foreach (var id in _labelsSent.Keys)
            if (!_creatures.ContainsKey(id))
                _gone.Add(id);
        foreach (var id in _gone)
        {
            _labelsSent.Remove(id);
            changes[id.ToString()] = null;
        }

        if (changes.Count > 0)
            Notify("creature-labels", world.Controlled, changes);
    }

    /// <summary>
    /// Lookups through Of always succeed by adding a default entry, which is why updates can create
    /// cache entries.
    /// </summary>
    private Creature Of(uint id)
    {
        if (!_creatures.TryGetValue(id, out var creature))
            _creatures[id] = creature = new Creature();
        return creature;
    }

    private string Name(uint id) => world.NameOf(id);

    /// <summary>
    /// Null or empty lines are dropped.
    /// </summary>
    private void Log(string line)
    {
        if (!string.IsNullOrEmpty(line))
            emit(new ChatMessage { Channel = ChatChannel.Combat, Text = line }.Write());
    }

    /// <summary>
    /// Future messages wait in _later. Due messages go to _afterList during ObjectList and are
    /// emitted at once otherwise.
    /// </summary>
    private void At(double when, byte[] message)
    {
        if (when > _clock)
            _later.Add((when, message));
        else if (_inList)
            _afterList.Add(message);
        else
            emit(message);
    }

    private static byte[] Notice(string kind, uint subject, JsonObject json) =>
        new NotifyMessage { Kind = kind, Subject = subject, Json = json.ToJsonString() }.Write();

    private void Notify(string kind, uint subject, JsonObject json) => emit(Notice(kind, subject, json));

    /// <summary>
    /// Reads exptable row level - 1. Level 0 or below, or an unparsable entry, gives 0.
    /// </summary>
    private int Xp(int level) =>
        level > 0 && int.TryParse(data.TwoDA("exptable", level - 1, "XP"), out var xp) ? xp : 0;

    /// <summary>
    /// Hit points stay null until an update sends them. DamageLevel -1 means none has been reported
    /// yet, and Master InvalidObject means no master.
    /// </summary>
    private sealed class Creature
    {
        public int? Hp;
        public int? MaxHp;
        public int? TempHp;
        public int Reaction;
        public bool IsPc;
        public int Level;
        public int Associate;
        public ObjectFlags Condition;
        public int DamageLevel = -1;
        public string Portrait = "";
        public uint Master = InvalidObject;
    }
}
