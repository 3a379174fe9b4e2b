using System.Runtime.CompilerServices;
using System.Text.Json;
using WelleDex.Game.Rules;
using WelleDex.Game.Objects;
using WelleDex.Game.Society;
using WelleDex.Game.Spells;
using WelleDex.Game.Inventory;
using WelleDex.Game.Requests;

namespace WelleDex.Game.Players;

/// <summary>Streams the player's health, XP, action queue, party and current target to the client HUD. The client reports
/// its target selection, and the server reports everything back.</summary>
public sealed class HudFeed : IWorldSystem
{
    /// <summary>
    /// HUD updates go out at most four times a second, unless _timer is zeroed to send at the next
    /// step.
    /// </summary>
    private const float Interval = 0.25f;
    private readonly World _world;
    private float _timer;

    public HudFeed(World world) => _world = world;
    public int Order => 100;

    /// <summary>Drops the cached HUD of whichever creature is currently controlled, so it is sent again - at the next step
    /// when <paramref name="now"/> is set.</summary>
    public void Resend(Creature controlled, bool now = true)
    {
        // Removing the cached payload makes the next build go out even if it matches the last one.
        FamiliarPossession.SessionOf(controlled)?.LastHud.Remove(controlled.Id);
        if (now) _timer = 0;
    }

    //Target per PC, by object id, as the client chose it through "hud-target"
    private readonly Dictionary<uint, uint> _targets = [];

    //Action-bar order - shared by the message and the request, so "index" means the same thing on both sides
    private static List<GameAction> Visible(Creature pc) => pc.Actions.Where(a => a.ActionType is not
        (0x24 or 0xFFFF)).Take(QueueShown).ToList();

    //Queue slots are per action, not per array position. Adding a later action or running its colocated-object continuation
    //must not retarget a client's clicked list slot at the action that has just moved to index 0.
    private readonly ConditionalWeakTable<GameAction, QueueIdentity> _queueIds = [];
    private uint _nextQueueId;
    /// <summary>
    /// Ids start at 1 and last as long as the action object does. The weak table lets finished
    /// actions drop out without cleanup.
    /// </summary>
    private uint QueueId(GameAction action) => _queueIds.GetValue(action, _ =>
        new QueueIdentity { Id = ++_nextQueueId }).Id;

    private sealed class QueueIdentity { public uint Id; }

    public void Step(float dt)
    {
        // A long frame can push _timer below zero; the overshoot is dropped when it is reset to
        // the full interval.
        _timer -= dt;
        if (_timer > 0 || _world.Output is null) return;
        _timer = Interval;
        foreach (var pc in _world.ConnectedPCs)
        {
            // Every connected PC is built and serialized on each tick, and comparing the JSON
            // strings is the only change check.
            var json = JsonSerializer.Serialize(Build(pc));
            var session = FamiliarPossession.SessionOf(pc);
            //Each connection caches its own last payload. A shared cache for a PC and her familiar would otherwise skip the
            //familiar's first receive and leave its client frozen on the body's HUD.
            if (session is null || session.LastHud.TryGetValue(pc.Id, out var last) && last == json) continue;
            session.LastHud[pc.Id] = json;
            // Parsed from the same string that was cached, so what is sent matches what later
            // ticks compare against.
            _world.Output.Notify("hud", pc, JsonDocument.Parse(json).RootElement, pc);
        }
    }

    private object Build(Creature pc)
    {
        int level = pc.TotalLevel;
        var party = new List<object>();
        //Full health/level/roster for faction members and their associates. Only a party faction is read as a party;
        //otherwise the PC stands alone.
        IReadOnlyList<Creature> members = FactionTable.IsPartyFaction(pc.Faction) ? PartyService.Of(_world).Members(pc.Faction) : [pc];
        // Associates of every member are listed, including those of a lone PC. The PC itself never
        // appears, neither as a member nor as another creature's associate when it is a possessed
        // familiar.
        foreach (var c in members)
        {
            if (c != pc) party.Add(Member(c));
            foreach (var associate in AssociateService.AllAssociates(_world, c))
                if (associate != pc) party.Add(Member(associate));
        }
        //xpLevel and xpNext bound the progress bar: the XP of the current level and of the next one, or the PC's own
        //experience at the highest level
        return new
        {
            self = new {
            id = pc.Id, name = pc.DisplayName(_world.Resources.Talk), portrait = PortraitOf(pc), area = AreaName(pc),
            hp = pc.CurrentHitPoints, maxHp = pc.MaxHitPoints, tempHp = CreatureRules.TemporaryHitPoints(pc), dead = pc.IsDead,
            level, xp = pc.Experience, xpLevel = CreatureRules.XPForLevel(_world, level),
            xpNext = level < CreatureRules.MaxLevel ? CreatureRules.XPForLevel(_world, level + 1) : pc.Experience,
            //True when the PC can level up - drives the Level Up indicator beside the XP bar
            canLevelUp = CreatureRules.CanLevelUp(_world, pc),
            gold = pc.Gold, queue = Queue(pc), effects = _world.System<Rules.EffectSystem>().PortraitIcons(pc) },
            party, target = Target(pc)
        };
    }

    //How many queued actions the HUD shows
    private const int QueueShown = 6;

    private object Member(Creature c) => new
    {
        id = c.Id, name = c.DisplayName(_world.Resources.Talk), portrait = PortraitOf(c), area = AreaName(c),
        hp = c.CurrentHitPoints, maxHp = c.MaxHitPoints, dead = c.IsDead, pc = c.IsPC, associate = c.AssociateType,
        //So the client can tell whose associate this is
        master = c.Master
    };

    /// <summary>The PC's chosen target as the HUD shows it. Attitude is hostile at a reputation of 10 or below, friendly at
    /// 90 or above and neutral otherwise (and below zero).</summary>
    private object? Target(Creature pc)
    {
        GameObject? target = null;
        // A target that is gone, destroyed or no longer perceived shows as none. It stays in
        // _targets, so it reappears once it is perceived again.
        if (_targets.TryGetValue(pc.Id, out uint id))
        {
            target = _world.Get(id);
            if (target is null || target.IsDestroyed || !GameServer.Perceives(_world, pc, target))
                target = null;
        }
        if (target is null) return null;
        // With max at zero, health shows full rather than dividing by zero. For example, 30 of 40
        // hit points gives 0.75, and a value above max clamps to 1.
        int current, max;
        switch (target)
        {
            case Creature creature: current = creature.CurrentHitPoints; max = creature.MaxHitPoints; break;
            case Door door: current = door.CurrentHitPoints; max = door.HitPoints; break;
            case Placeable placeable: current = placeable.CurrentHitPoints; max = placeable.HitPoints; break;
            default: return null;
        }
        int rep = _world.Factions.ReputationOf(target, pc);
        string attitude = target is not Creature ? "object"
            : rep < 0 ? "neutral" : rep <= 10 ? "hostile" : rep >= 90 ? "friendly" : "neutral";
        // Sharing a faction counts here even when it is not a party faction.
        bool party = target is Creature c && (c == pc || c.Faction == pc.Faction);
        //Exact hit points only for the PC itself or a member of its faction; anyone else shows the health fraction alone
        return new
        {
            id = target.Id, name = target.DisplayName(_world.Resources.Talk), portrait = target is Creature tc ? PortraitOf(tc) : "",
            health = max > 0 ? Math.Clamp((float)current / max, 0f, 1f) : 1f,
            hp = party ? current : -1, maxHp = party ? max : -1,
            level = target is Creature lc ? lc.TotalLevel : 0, attitude,
            dead = target is Creature ac && ac.IsDead || (current <= 0 && max > 0), plot = target.Plot
        };
    }

    private string PortraitOf(Creature c) => Portraits.Display(_world, c);
    private string AreaName(Creature c) => c.Area?.DisplayName(_world.Resources.Talk) ?? "";

    private object[] Queue(Creature pc) => Visible(pc).Select(a =>
    {
        // A spell of -1 leaves both the icon and the name empty.
        int spell = a switch
        {
            CastSpellAction c => c.Spell,
            //An item's cast-spell property names its spell through a row of iprp_spells
            UseItemAction { Property.Type: 15 } u => _world.Resources.TwoDA("iprp_spells").GetInt(u.Property.SubType, "SpellIndex", -1),
            //A feat's sub-feat where it has one, else the spell its own row names
            Scripting.Functions.UseFeatAction f => f.SubFeat > 0 ? f.SubFeat : _world.Resources.TwoDA("feat").GetInt(f.Feat, "SPELLID", -1),
            _ => -1
        };
        var spells = SpellTable.Table(_world);
        int name = spell >= 0 ? spells.GetInt(spell, "Name", -1) : -1;
        return new
        {
            id = QueueId(a),
            action = (int)a.ActionType, spell, icon = spell >= 0 ? spells.Get(spell, "IconResRef").ToLowerInvariant() : "",
            //The spell's name from the talk table - empty where there is none
            name = name >= 0 ? _world.Resources.TlkString((uint)name) : ""
        };
    }).ToArray();

    [ClientRequest("clear-actions")]
    private static void ClearActions(Request r)
    {
        var pc = r.Player!;
        // Requests from a creature whose queue does not accept input are dropped.
        if (!ActionQueues.Accepts(pc)) return;
        // An absent index reads as -1.
        int index = r.Int("index", -1);
        //Filtered exactly as the queue was sent, so an index names the same slot on both sides.
        var queue = Visible(pc);
        //A click by id names the exact queue entry it read; otherwise the position is used, and a negative index clears the
        //whole queue.
        if (r.Element("id") is null && index < 0) { ActionQueues.Clear(r.World, pc); return; }
        // Only the six shown entries are searched, whether by id or by index. An index past the
        // shown count, such as 3 with two shown, finds nothing.
        GameAction? action = r.Element("id") is not null
            ? queue.FirstOrDefault(a => r.World.System<HudFeed>().QueueId(a) == r.Id("id"))
            : index < queue.Count ? queue[index] : null;
        if (action is null) return; //stale click - the queue has already moved on
        //The running first action may keep itself through a clear; the request then leaves it be.
        if (ReferenceEquals(pc.Actions.FirstOrDefault(), action) && action.RetainsAfterQueueClear(r.World, pc)) return;
        // Only the chosen action is removed; those behind it stay queued.
        action.Cancel(r.World, pc);
        pc.Actions.Remove(action);
    }

    [ClientRequest("hud-target")]
    private static void SetTarget(Request r)
    {
        var feed = r.World.System<HudFeed>();
        // Targets are keyed by the requesting creature's id, so a possessed familiar keeps its own
        // target apart from its master's.
        uint id = r.Id("id");
        //GameObject.InvalidId (2130706432) or 0 clears the target
        if (id == 2130706432u || id == 0u) feed._targets.Remove(r.Player!.Id);
        else feed._targets[r.Player!.Id] = id;
        feed._timer = 0; //Echo the choice back so the portrait confirms it
    }
}
