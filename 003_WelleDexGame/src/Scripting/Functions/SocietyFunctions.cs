/*
 * Script-callable functions, each marked with NwFunc, that read their arguments by position from a
 * Call and return an id, an int, a string or null. Faction membership and reputation go through
 * the world's FactionTable. Parties and associates go through PartyService and AssociateService.
 * Perception and listening state live on each creature's Society. First/Next pairs share cursor
 * state kept on the world's SocietyService: the First call snapshots a list of ids and stores
 * position 0, and each Next advances that stored position. A Next with no earlier First for the
 * same key returns the invalid id.
 */
#pragma warning disable S3925

using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;

namespace WelleDex.Game.Scripting.Functions;

/// Factions and reputation, parties and henchmen, perception and the
/// listening patterns, and line of sight.
static class SocietyFunctions
{
    /// <summary>
    /// Maps a null object to GameObject.InvalidId, so a picker that finds nothing returns the
    /// invalid id rather than failing.
    /// </summary>
    static uint Id(GameObject o) => o?.Id ?? GameObject.InvalidId;
    static FactionTable Factions(Call c) => c.World.Factions;
    static SocietyService Service(Call c) => SocietyService.Of(c.World);

    // ---- factions -------------------------------------------------------

    [NwFunc("GetFactionEqual")]
    static object FactionEqual(Call c)
    {
        var a = c.Obj(0);
        var b = c.Obj(1);
        // A null argument on either side reports FALSE rather than comparing two missing factions.
        if (a == null || b == null) return 0;
        var fa = Factions(c).FactionOf(a);
        // The HasValue test keeps two factionless objects, whose lookups are both null, from
        // comparing equal.
        return fa.HasValue && fa == Factions(c).FactionOf(b) ? 1 : 0;
    }

    [NwFunc("ChangeFaction")]
    static object ChangeFaction(Call c)
    {
        var a = c.Obj(0);
        var b = c.Obj(1);
        // Player characters are never moved by this call, and both objects must already belong to
        // a faction.
        if (a == null || b == null || a is Creature { IsPC: true }) return null;
        if (Factions(c).FactionOf(b) is { } faction
            && Factions(c).FactionOf(a) is not null)
        {
            Factions(c).SetObjectFaction(a, faction);
            // The party service is refreshed for the moved creature once its faction has changed.
            if (a is Creature moved) PartyService.Of(c.World).Refresh(moved);
        }
        return null;
    }

    [NwFunc("ChangeToStandardFaction")]
    static object ChangeToStandard(Call c)
    {
        // StandardFaction maps the constant in argument 1 to a faction index; a negative or
        // invalid result leaves the creature unchanged, as does a player character in argument 0.
        var faction = Factions(c).StandardFaction(c.I(1));
        if (c.Obj(0) is Creature m && !m.IsPC && faction >= 0
            && Factions(c).IsValidFaction(faction))
        {
            m.Faction = faction;
        }
        return null;
    }

    /// Members of the creature's faction, or null when the caller's
    /// object is not one.
    static List<Creature> Members(Call c, GameObject member, bool pcOnly = false)
    {
        // Non-creatures and factionless creatures yield null, which the callers turn into the
        // invalid id or -1.
        if (member is not Creature
            || Factions(c).FactionOf(member) is not { } faction)
        {
            return null;
        }
        return Service(c).FactionMembers(faction, pcOnly);
    }

    [NwFunc("GetFirstFactionMember")]
    static object FirstMember(Call c)
    {
        var o = c.Obj(0);
        if (o is not Creature
            || Factions(c).FactionOf(o) is not { } faction)
        {
            return GameObject.InvalidId;
        }
        // Argument 1 defaults to 1, restricting the walk to player characters; ids are stored
        // rather than creatures so later lookups can detect destroyed members.
        var members = Service(c).FactionMembers(faction, c.I(1, 1) != 0)
            .Select(m => m.Id).ToList();
        // The cursor is keyed by faction, so a second First on the same faction restarts any walk
        // already under way.
        Service(c).FactionCursors[faction] = (members, 0);
        return members.Count > 0 ? members[0] : GameObject.InvalidId;
    }

    [NwFunc("GetNextFactionMember")]
    static object NextMember(Call c)
    {
        var o = c.Obj(0);
        if (o is not Creature
            || Factions(c).FactionOf(o) is not { } faction
            || !Service(c).FactionCursors.TryGetValue(faction, out var cursor))
        {
            return GameObject.InvalidId;
        }
        // Ids whose objects the world no longer returns are skipped. Example: snapshot [A, B, C]
        // at position 0 with B destroyed moves to 1, then 2, and returns C.
        var next = cursor.Item2 + 1;
        while (next < cursor.Item1.Count && c.World.Get(cursor.Item1[next]) == null)
        {
            next++;
        }
        // The position is stored even past the end, so every further Next keeps returning the
        // invalid id.
        Service(c).FactionCursors[faction] = (cursor.Item1, next);
        return next < cursor.Item1.Count ? cursor.Item1[next] : GameObject.InvalidId;
    }

    [NwFunc("GetFactionLeader")]
    static object Leader(Call c)
    {
        // A leader exists only for party factions; other factions report the invalid id.
        if (c.Obj(0) is not Creature m
            || Factions(c).FactionOf(m) is not { } faction
            || !FactionTable.IsPartyFaction(faction))
        {
            return GameObject.InvalidId;
        }
        return Id(PartyService.Of(c.World).Leader(faction));
    }

    /// Visibility of one member as the caller sees it: always so when
    /// the perception flag is FALSE, the caller is not a creature, or
    /// the member is the caller itself.
    static bool Visible(Call c, Creature m, bool mustBeVisible)
    {
        if (!mustBeVisible || c.Self is not Creature self || self == m)
        {
            return true;
        }
        // Seen holds the ids this creature currently perceives by sight.
        return self.Society.Seen.Contains(m.Id);
    }

    /// Strongest or weakest member, dead excluded, the perception
    /// flag applied, ties keeping the first found in iteration
    /// order.
    static object Pick(
        Call c,
        Func<Creature, double> score,
        bool highest,
        bool partyPlayersOnly = false)
    {
        // pcOnly is true only when argument 0 is a creature in a party faction, so weakest and
        // strongest within a player's party look only at player characters.
        var members = Members(
            c,
            c.Obj(0),
            partyPlayersOnly
            && c.Obj(0) is Creature { } pc
            && FactionTable.IsPartyFaction(pc.Faction));
        if (members == null)
        {
            return GameObject.InvalidId;
        }
        // Argument 1, default 1, turns the perception filter on.
        var mustBeVisible = c.I(1, 1) != 0;
        Creature best = null;
        // The seed value is never compared, because the first eligible member is always taken
        // while best is null.
        var bestScore = 0.0;
        foreach (var m in members)
        {
            if (SocietyService.IsDead(m) || !Visible(c, m, mustBeVisible))
            {
                continue;
            }
            var s = score(m);
            // The comparison is strict, so among equal scores the member found first is kept.
            if (best == null || (highest ? s > bestScore : s < bestScore))
            {
                best = m;
                bestScore = s;
            }
        }
        return Id(best);
    }

    /// <summary>
    /// Level outweighs hit points while hit points stay below 10000. Example: level 3 with 25 HP
    /// scores 30025, which beats level 2 with 9000 HP at 29000.
    /// </summary>
    static double Strength(Creature m) => m.TotalLevel * 10000.0 + m.CurrentHitPoints;

    [NwFunc("GetFactionWeakestMember")]
    static object Weakest(Call c) => Pick(
        c,
        Strength,
        highest: false,
        partyPlayersOnly: true);

    [NwFunc("GetFactionStrongestMember")]
    static object Strongest(Call c) => Pick(
        c,
        Strength,
        highest: true,
        partyPlayersOnly: true);

    /// <summary>
    /// Damage is max minus current hit points; 40 max with 15 current scores 25.
    /// </summary>
    [NwFunc("GetFactionMostDamagedMember")]
    static object MostDamaged(Call c) => Pick(
        c,
        m => m.MaxHitPoints - m.CurrentHitPoints,
        highest: true);

    [NwFunc("GetFactionLeastDamagedMember")]
    static object LeastDamaged(Call c) => Pick(
        c,
        m => m.MaxHitPoints - m.CurrentHitPoints,
        highest: false);

    [NwFunc("GetFactionWorstAC")]
    static object WorstAC(Call c) => PickAC(c, highest: false);

    [NwFunc("GetFactionBestAC")]
    static object BestAC(Call c) => PickAC(c, highest: true);

    static object PickAC(Call c, bool highest)
    {
        var o = c.Obj(0);
        var members = Members(c, o);
        if (members == null)
        {
            return GameObject.InvalidId;
        }
        // In this pair, argument 1 is a line-of-sight flag rather than a perception flag, and it
        // requires the caller's object to have an area.
        var line = c.I(1, 1) != 0;
        if (line && o.Area == null)
        {
            return GameObject.InvalidId;
        }
        Creature best = null;
        // A member is taken only when its AC is strictly above 0 for the best or strictly below
        // 999 for the worst; ties keep the earlier member.
        var bestAc = highest ? 0 : 999;
        foreach (var m in members)
        {
            // Only members in the same area are tested for line of sight; the object itself and
            // members elsewhere stay eligible.
            if (line && m != o && m.Area == o.Area
                && !LineOfSight.Between(c.World, o, m))
            {
                continue;
            }
            var ac = SocietyService.FactionArmorClass(c.World, m);
            if (highest ? ac > bestAc : ac < bestAc)
            {
                best = m;
                bestAc = ac;
            }
        }
        return Id(best);
    }

    [NwFunc("GetFactionGold")]
    static object Gold(Call c)
    {
        var members = Members(c, c.Obj(0));
        // A missing faction gives -1, while an empty member list sums to 0.
        return members == null ? -1 : members.Sum(m => m.Gold);
    }

    static object Average(Call c, Func<Creature, int> value)
    {
        var members = Members(c, c.Obj(0));
        if (members == null || members.Count == 0)
        {
            return -1;
        }
        // The sum is taken in long so large totals cannot overflow int, then integer division
        // truncates toward zero: 10 and 11 give 10, and -3 and -4 give -3.
        return (int)(members.Sum(m => (long)value(m)) / members.Count);
    }

    [NwFunc("GetFactionAverageGoodEvilAlignment")]
    static object AvgGoodEvil(Call c) => Average(c, m => m.GoodEvil);

    [NwFunc("GetFactionAverageLawChaosAlignment")]
    static object AvgLawChaos(Call c) => Average(c, m => m.LawfulChaotic);

    [NwFunc("GetFactionAverageLevel")]
    static object AvgLevel(Call c) => Average(c, m => m.TotalLevel);

    [NwFunc("GetFactionAverageXP")]
    static object AvgXP(Call c) => Average(c, m => m.Experience);

    [NwFunc("GetFactionAverageReputation")]
    static object AvgReputation(Call c)
    {
        var members = Members(c, c.Obj(0));
        var target = c.Obj(1);
        if (members == null || members.Count == 0 || target == null)
        {
            return -1;
        }
        // Math.Round uses round-half-to-even by default, so an average of 50.5 gives 50 and 51.5
        // gives 52.
        return (int)Math.Round(members.Average(m => Factions(c).ReputationOf(m, target)));
    }

    [NwFunc("GetFactionMostFrequentClass")]
    static object FrequentClass(Call c)
    {
        var members = Members(c, c.Obj(0));
        if (members == null || members.Count == 0)
        {
            return -1;
        }
        var tally = new Dictionary<int, int>();
        foreach (var m in members)
        {
            foreach (var entry in m.Classes)
            {
                // Only class entries with at least one level are tallied, one count per entry.
                if (entry.Level > 0)
                {
                    tally[entry.Class] = tally.GetValueOrDefault(entry.Class) + 1;
                }
            }
        }
        if (tally.Count == 0)
        {
            return -1;
        }
        // Ties go to the lowest class id: counts {3:2, 1:2, 5:1} return 1.
        return tally.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
    }

    // ---- reputation -----------------------------------------------------

    [NwFunc("GetReputation")]
    static object Reputation(Call c) => Factions(c).ReputationOf(c.Obj(0), c.Obj(1));

    [NwFunc("AdjustReputation")]
    static object Adjust(Call c)
    {
        // Argument 0 is the subject whose standing changes and argument 1 the source; the change
        // in argument 2 is handed on unchanged.
        if (c.Obj(0) is { } subject && c.Obj(1) is { } source)
        {
            Factions(c).Adjust(subject, source, c.I(2));
        }
        return null;
    }

    static object Rep(Call c, Func<int, bool> test)
    {
        // Argument 0 is the source and argument 1, defaulting to the caller, is the subject; a
        // negative reputation counts as failure and reports FALSE.
        var source = c.Obj(0);
        var subject = c.ObjOrSelf(1);
        if (source == null || subject == null)
        {
            return 0;
        }
        var rep = Factions(c).ReputationOf(subject, source);
        return rep >= 0 && test(rep) ? 1 : 0;
    }

    /// <summary>
    /// 10 is still enemy, 11 through 89 are neutral, and 90 is friend.
    /// </summary>
    static bool Enemy(int r) => r <= 10;

    static bool Friend(int r) => r >= 90;

    static bool Neutral(int r) => r > 10 && r < 90;

    [NwFunc("GetIsEnemy")]
    static object IsEnemy(Call c) => Rep(c, Enemy);

    [NwFunc("GetIsFriend")]
    static object IsFriend(Call c) => Rep(c, Friend);

    [NwFunc("GetIsNeutral")]
    static object IsNeutral(Call c) => Rep(c, Neutral);

    static bool FriendlyReaction(Call c)
    {
        var source = c.Obj(0);
        var subject = c.ObjOrSelf(1);
        if (subject == null || source == null)
        {
            return false;
        }
        // Unless both are player characters, they must share a faction, so members of different
        // factions never react as friendly whatever their reputation.
        if (!(subject is Creature { IsPC: true } && source is Creature { IsPC: true })
            && Factions(c).FactionOf(subject) != Factions(c).FactionOf(source))
        {
            return false;
        }
        return Friend(Factions(c).ReputationOf(subject, source));
    }

    [NwFunc("GetIsReactionTypeFriendly")]
    static object ReactFriendly(Call c) => FriendlyReaction(c) ? 1 : 0;

    /// <summary>
    /// Neutral means not hostile and not a friendly reaction. Example: two creatures of different
    /// factions with reputation 95 count as neutral here.
    /// </summary>
    [NwFunc("GetIsReactionTypeNeutral")]
    static object ReactNeutral(Call c) =>
        Rep(c, r => !Enemy(r)) is int notHostile && notHostile == 1 && !FriendlyReaction(c) ? 1 : 0;

    [NwFunc("GetIsReactionTypeHostile")]
    static object ReactHostile(Call c) => Rep(c, Enemy);

    [NwFunc("ClearPersonalReputation")]
    static object ClearPersonal(Call c)
    {
        if (c.Obj(0) is { } subject && c.ObjOrSelf(1) is { } source)
        {
            // Note the order: argument 1, or the caller, is the source and argument 0 is the
            // subject.
            Factions(c).ClearPersonal(source.Id, subject.Id);
        }
        return null;
    }

    static object Temporary(Call c, int value)
    {
        if (c.Obj(0) is { } subject && c.ObjOrSelf(1) is { } source)
        {
            // Argument 2 is a nonzero flag, and argument 3 is a float defaulting to 180.
            Factions(c).SetScriptedTemporary(
                source,
                subject,
                value,
                c.I(2) != 0,
                c.F(3, 180f));
        }
        return null;
    }

    /// <summary>
    /// 100, 0 and 50 fall inside the friend, enemy and neutral bands used by the reputation tests.
    /// </summary>
    [NwFunc("SetIsTemporaryFriend")]
    static object TempFriend(Call c) => Temporary(c, 100);

    [NwFunc("SetIsTemporaryEnemy")]
    static object TempEnemy(Call c) => Temporary(c, 0);

    [NwFunc("SetIsTemporaryNeutral")]
    static object TempNeutral(Call c) => Temporary(c, 50);

    [NwFunc("SetStandardFactionReputation")]
    static object SetStandard(Call c)
    {
        // The faction comes from argument 0 and the value from argument 1; the creature is
        // argument 2 or the caller.
        var faction = Factions(c).StandardFaction(c.I(0));
        if (faction >= 0 && Factions(c).IsValidFaction(faction)
            && c.ObjOrSelf(2) is Creature creature)
        {
            Factions(c).SetStanding(faction, creature, c.I(1), c.World);
        }
        return null;
    }

    [NwFunc("GetStandardFactionReputation")]
    static object GetStandard(Call c)
    {
        // An unknown faction or a non-creature reports -1.
        var faction = Factions(c).StandardFaction(c.I(0));
        if (faction < 0 || !Factions(c).IsValidFaction(faction)
            || c.ObjOrSelf(1) is not Creature creature)
        {
            return -1;
        }
        return Factions(c).Standing(faction, creature);
    }

    [NwFunc("GetLastHostileActor")]
    static object LastHostile(Call c)
    {
        if (c.ObjOrSelf(0) is not Creature subject)
        {
            return GameObject.InvalidId;
        }
        // The actor is stored as an id, so a destroyed or dead actor gives the invalid id.
        var actor = c.World.Get<Creature>(subject.Society.LastHostileActor);
        return actor is { } && !SocietyService.IsDead(actor) ? actor.Id : GameObject.InvalidId;
    }

    [NwFunc("AddToParty")]
    static object AddToParty(Call c)
    {
        // Both must be player characters; the first joins the second's party.
        if (c.Obj<Creature>(0) is { IsPC: true } add
            && c.Obj<Creature>(1) is { IsPC: true } party)
        {
            PartyService.Of(c.World).Join(add, party);
        }
        return null;
    }

    [NwFunc("RemoveFromParty")]
    static object RemoveFromParty(Call c)
    {
        if (c.Obj<Creature>(0) is { IsPC: true } leaving)
        {
            PartyService.Of(c.World).Leave(leaving);
        }
        return null;
    }

    [NwFunc("GetMaster")]
    static object Master(Call c) =>
        c.ObjOrSelf(0) is Creature m && c.World.Get<Creature>(m.Master) is { } master
            ? master.Id
            : GameObject.InvalidId;

    [NwFunc("GetAssociateType")]
    static object AssociateType(Call c)
    {
        // Argument 0 has no caller default, and an unresolvable master reports 0 even when the
        // creature holds an associate type.
        return c.Obj(0) is Creature m && c.World.Get<Creature>(m.Master) is { }
            ? m.AssociateType
            : 0;
    }

    [NwFunc("GetLastAssociateCommand")]
    static object LastCommand(Call c) =>
        c.ObjOrSelf(0) is Creature m ? m.Society.LastAssociateCommand : 0;

    [NwFunc("SetAssociateListenPatterns")]
    static object AssociatePatterns(Call c)
    {
        if (c.ObjOrSelf(0) is Creature m)
        {
            // Setting the associate patterns also turns listening on.
            m.Society.AssociatePatterns = true;
            m.Society.Listening = true;
        }
        return null;
    }

    /// <summary>
    /// The owner is argument 0 or the caller, and the nth henchman comes from argument 1, default
    /// 1.
    /// </summary>
    [NwFunc("GetHenchman")]
    static object Henchman(Call c) =>
        c.ObjOrSelf(0) is Creature owner
            ? Id(AssociateService.Get(c.World, owner, AssociateService.Henchman, c.I(1, 1)))
            : GameObject.InvalidId;

    /// <summary>
    /// Here the associate type is argument 0, the owner argument 1 and the index argument 2.
    /// </summary>
    [NwFunc("GetAssociate")]
    static object Associate(Call c) =>
        c.ObjOrSelf(1) is Creature owner
            ? Id(AssociateService.Get(c.World, owner, c.I(0), c.I(2, 1)))
            : GameObject.InvalidId;

    [NwFunc("AddHenchman")]
    static object AddHenchman(Call c)
    {
        // The owner must be argument 0, and a creature cannot become its own henchman.
        if (c.Obj(0) is not Creature owner || c.ObjOrSelf(1) is not Creature add
            || add == owner)
        {
            return null;
        }
        // Player characters and DM-controlled creatures are refused.
        if (add.IsPC || add.Player is { IsDM: true })
        {
            return null;
        }
        // Re-adding an existing henchman of the same owner does nothing.
        if (add.Master == owner.Id && add.AssociateType == AssociateService.Henchman)
        {
            return null;
        }
        // The cap is checked before adding: with a maximum of 1 and one henchman already hired,
        // the call is refused.
        if (AssociateService.Count(c.World, owner, AssociateService.Henchman)
            >= Service(c).MaxHenchmen)
        {
            return null;
        }
        AssociateService.Add(c.World, owner, add, AssociateService.Henchman);
        return null;
    }

    [NwFunc("RemoveHenchman")]
    static object RemoveHenchman(Call c)
    {
        // Only creatures marked as henchmen are removed by this call; RemoveSummonedAssociate
        // below has no type check.
        if (c.Obj(0) is Creature owner && c.ObjOrSelf(1) is Creature hench
            && hench.AssociateType == AssociateService.Henchman)
        {
            AssociateService.Remove(c.World, owner, hench);
        }
        return null;
    }

    [NwFunc("RemoveSummonedAssociate")]
    static object RemoveSummoned(Call c)
    {
        if (c.Obj(0) is Creature owner && c.ObjOrSelf(1) is Creature add)
        {
            AssociateService.Remove(c.World, owner, add);
        }
        return null;
    }

    [NwFunc("SetMaxHenchmen")]
    static object SetMax(Call c)
    {
        // The value is stored as given; with 0 or less, the count test in AddHenchman always
        // refuses.
        Service(c).MaxHenchmen = c.I(0);
        return null;
    }

    [NwFunc("GetMaxHenchmen")]
    static object GetMax(Call c) => Service(c).MaxHenchmen;

    /// <summary>
    /// Arguments 1 and 3 default to 255 and argument 2 is a flag; the result of LevelUp is returned
    /// as is, or 0 for a non-creature.
    /// </summary>
    [NwFunc("LevelUpHenchman")]
    static object LevelUp(Call c) =>
        c.Obj(0) is Creature m
            ? Progression.HenchmanLevels.LevelUp(
                c.World,
                m,
                c.I(1, 255),
                c.I(2) != 0,
                c.I(3, 255))
            : 0;

    // ---- perception -----------------------------------------------------

    [NwFunc("GetLastPerceived")]
    static object LastPerceived(Call c) =>
        c.Self is Creature
        && c.Event.Values.TryGetValue("Perceived", out var v) && v is uint seen
            ? seen
            : GameObject.InvalidId;

    /// <summary>
    /// These four read the current perception event's values, so they report the event being
    /// handled by the script.
    /// </summary>
    [NwFunc("GetLastPerceptionHeard")]
    static object PerceptionHeard(Call c) => c.Event.Int("PerceptionHeard");

    [NwFunc("GetLastPerceptionInaudible")]
    static object PerceptionInaudible(Call c) => c.Event.Int("PerceptionInaudible");

    [NwFunc("GetLastPerceptionSeen")]
    static object PerceptionSeen(Call c) => c.Event.Int("PerceptionSeen");

    [NwFunc("GetLastPerceptionVanished")]
    static object PerceptionVanished(Call c) => c.Event.Int("PerceptionVanished");

    [NwFunc("GetObjectSeen")]
    static object ObjectSeen(Call c)
    {
        if (c.Obj(0) is not Creature target
            || c.ObjOrSelf(1) is not Creature subject)
        {
            return 0;
        }
        // A creature always sees and hears itself; otherwise the target's id must be in the
        // subject's Seen set, or in its Heard set below.
        return subject == target || subject.Society.Seen.Contains(target.Id) ? 1 : 0;
    }

    [NwFunc("GetObjectHeard")]
    static object ObjectHeard(Call c)
    {
        if (c.Obj(0) is not Creature target
            || c.ObjOrSelf(1) is not Creature subject)
        {
            return 0;
        }
        return subject == target || subject.Society.Heard.Contains(target.Id) ? 1 : 0;
    }

    /// The three criteria pairs a nearest-object call accepts: the
    /// first from the leading two ints, the others from four ints in
    /// a row, a negative first meaning none.
    static (int, int)[] Criteria(Call c, int first) =>
        [(c.I(0, -1), c.I(1, -1)), (c.I(first, -1), c.I(first + 1, -1)),
         (c.I(first + 2, -1), c.I(first + 3, -1))];

    [NwFunc("GetNearestCreature")]
    static object Nearest(Call c)
    {
        // The origin is argument 2 or the caller; an area passed as the origin is used directly as
        // the search area.
        if (c.ObjOrSelf(2) is not { } from)
        {
            return GameObject.InvalidId;
        }
        var area = from is Area a ? a : from.Area;
        // The index comes from argument 3, default 1, and Criteria(c, 4) reads arguments 0 and 1
        // and then 4 through 7.
        return Id(NearestCreature.Find(
            c.World,
            area,
            from.Position,
            from,
            from,
            c.I(3, 1),
            Criteria(c, 4)));
    }

    [NwFunc("GetNearestCreatureToLocation")]
    static object NearestToLocation(Call c)
    {
        var from = c.L(2);
        // The location's area id is resolved through the world, and anything that is not an Area
        // becomes null.
        var area = c.World.Get(from.Area) as Area;
        return Id(NearestCreature.Find(
            c.World,
            area,
            from.Position,
            null,
            c.Self,
            c.I(3, 1),
            Criteria(c, 4)));
    }

    [NwFunc("GetIsListening")]
    static object IsListening(Call c) =>
        c.Obj(0) is Creature m && m.Society.Listening ? 1 : 0;

    [NwFunc("SetListening")]
    static object SetListening(Call c)
    {
        if (c.Obj(0) is Creature m)
        {
            // Any nonzero value in argument 1 turns listening on.
            m.Society.Listening = c.I(1) != 0;
        }
        return null;
    }

    [NwFunc("SetListenPattern")]
    static object SetListenPattern(Call c)
    {
        if (c.Obj(0) is not Creature m)
        {
            return null;
        }
        var patterns = m.Society.ListenPatterns;
        var number = c.I(2);
        // Pattern numbers stay unique per creature: an existing number is replaced in place and
        // keeps its list position, and a new one is appended.
        var index = patterns.FindIndex(p => p.Number == number);
        var pattern = new ListenPattern(number, c.S(1));
        if (index >= 0)
        {
            patterns[index] = pattern;
        }
        else
        {
            patterns.Add(pattern);
        }
        return null;
    }

    [NwFunc("TestStringAgainstPattern")]
    static object TestPattern(Call c) =>
        ListenPatterns.Match(c.S(0), c.S(1)) is null ? 0 : 1;

    /// <summary>
    /// A stored value that is not a List&lt;string&gt; is treated as absent.
    /// </summary>
    static List<string> Matched(Call c) =>
        c.Event.Values.TryGetValue("MatchedSubstrings", out var v) ? v as List<string> : null;

    [NwFunc("GetMatchedSubstring")]
    static object MatchedSubstring(Call c)
    {
        var matched = Matched(c);
        var i = c.I(0);
        // An index outside the list, or a missing list, gives the empty string.
        return matched is { } && i >= 0 && i < matched.Count ? matched[i] : "";
    }

    [NwFunc("GetMatchedSubstringsCount")]
    static object MatchedCount(Call c)
    {
        var matched = Matched(c);
        // The count is -1 when the event carries a pattern number but no substrings, and 0 when it
        // carries neither.
        return matched?.Count ?? (c.Event.Values.ContainsKey("ListenPatternNumber") ? -1 : 0);
    }

    [NwFunc("GetListenPatternNumber")]
    static object PatternNumber(Call c) =>
        c.Event.Values.TryGetValue("ListenPatternNumber", out var v) && v is int n
            ? n
            : -1;

    // ---- line of sight --------------------------------------------------

    [NwFunc("LineOfSightObject")]
    static object LosObject(Call c) =>
        c.Obj(0) is { } from && c.Obj(1) is { } to && LineOfSight.Between(c.World, from, to)
            ? 1
            : 0;

    [NwFunc("LineOfSightVector")]
    static object LosVector(Call c)
    {
        // The line is tested in the caller's area, and a caller with no area reports FALSE.
        var area = c.Self?.Area;
        if (area == null)
        {
            return 0;
        }
        return LineOfSight.Clear(c.World, area, c.V(0), c.V(1), 0.3f, 0.3f) ? 1 : 0;
    }

    // ---- area of effect -------------------------------------------------

    [NwFunc("GetSittingCreature")]
    static object Sitting(Call c) =>
        c.Obj(0) is Placeable chair ? Id(Service(c).SittingOn(chair)) : GameObject.InvalidId;

    [NwFunc("GetFirstInPersistentObject")]
    static object FirstInPersistent(Call c)
    {
        if (c.ObjOrSelf(0) is not { } container)
        {
            return GameObject.InvalidId;
        }
        // The residents list is built with argument 1, default 1, and snapshotted under the
        // container's id.
        var residents = Service(c).PersistentResidents(container, c.I(1, 1));
        Service(c).PersistentCursors[container.Id] = (residents, 0);
        return residents.Count > 0 ? residents[0] : GameObject.InvalidId;
    }

    [NwFunc("GetNextInPersistentObject")]
    static object NextInPersistent(Call c)
    {
        if (c.ObjOrSelf(0) is not { } container
            || !Service(c).PersistentCursors.TryGetValue(container.Id, out var cursor))
        {
            return GameObject.InvalidId;
        }
        // Next reads its own argument 1 and applies it as a bitmask to each candidate's type.
        // Example: mask 1 against type 2 gives 0, so that object is skipped, as are destroyed
        // ones.
        var nth = c.I(1, 1);
        var next = cursor.Item2 + 1;
        while (next < cursor.Item1.Count
               && (c.World.Get(cursor.Item1[next]) is not { } found
                   || (ObjectFunctions.NwType(found) & nth) == 0))
        {
            next++;
        }
        // As with faction members, a position past the end is kept, so later calls keep returning
        // the invalid id.
        Service(c).PersistentCursors[container.Id] = (cursor.Item1, next);
        return next < cursor.Item1.Count ? cursor.Item1[next] : GameObject.InvalidId;
    }

    [NwFunc("GetAreaOfEffectCreator")]
    static object AoeCreator(Call c) =>
        c.ObjOrSelf(0) is { } o ? SocietyService.AreaOfEffectCreator(o) : GameObject.InvalidId;
}
