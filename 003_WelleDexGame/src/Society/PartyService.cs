/*
 * Keeps player parties as ordered id lists keyed by a party faction, where the first id is the
 * leader, and keeps each member's faction and its associates' factions matching that list. The
 * world's add and remove events create, join or dissolve parties. Ensure lazily gives any PC a
 * solo party before other methods read the lists. Each player operation checks its rules, lets an
 * NWNX "before" event veto it, changes the lists and then sends party updates, chat messages, an
 * "after" event and a player-list refresh. Invitations and ignores are timed against the world
 * clock, and Step sweeps out invitations that have expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using WelleDex.Game.Objects;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Requests;

namespace WelleDex.Game.Society;

/// <summary>
/// The party model. Targets are whole creatures: associates and
/// familiars share their master's fate; a familiar's master acts as itself.
/// Runtime state is kept by id and not persisted.
/// </summary>
public sealed class PartyService : IWorldSystem
{
    /// <summary>
    /// An invitation is open for 30 units of world time (30000 / 1000), counted from the moment
    /// Invite stores it.
    /// </summary>
    public const float InvitationLifetime = 30_000f / 1000f;
    /// <summary>
    /// After an "ignore" answer, further invitations from the same inviter to the same player are
    /// refused for 300 units of world time.
    /// </summary>
    public const float IgnoreTime = 300;

    /// <summary>
    /// Talk-table string refs passed to Tell; "&lt;CUSTOM0&gt;" in the text is replaced with the
    /// name of the creature the message is about.
    /// </summary>
    public const int LeftParty = 6453, JoinedParty = 6454, NowLeader = 6455, AlreadyConsidering = 6456,
        InNegotiations = 6457, IgnoringYou = 6458, ReceivedInvitation = 6460, SentInvitation = 6462, YouIgnore = 6464,
        YouRejected = 6465, YouWereKicked = 6466, WasKicked = 6467, Expired = 6468, RejectedYours = 6469, YouLeft = 10427, OnePartyCantLeave = 66735,
        OnePartyCantKick = 66736, LeaderOnly = 66858, AlreadyInParty = 66891;
    /// <summary>
    /// String ref for the invitation prompt that TellInvitation sends while an invitation is open.
    /// </summary>
    public const int InvitationText = 66776;

    public const int DislikesYou = 7992;

    private readonly World _world;
    /// <summary>
    /// Maps a party faction to its member ids in order: index 0 is the leader, and the rest follow
    /// in joining order. A list that becomes empty is removed by RemoveMember.
    /// </summary>
    private readonly Dictionary<int, List<uint>> _parties = new();
    /// <summary>
    /// Keyed by the invited player, so a player holds at most one pending invitation. The value
    /// records the inviter and the world time at which the invitation expires.
    /// </summary>
    private readonly Dictionary<uint, (uint From, double Expires)> _invitations = new();
    /// <summary>
    /// Keyed by (invited, inviter), so an ignore applies one way between one pair of players. The
    /// value is the world time at which the ignore ends.
    /// </summary>
    private readonly Dictionary<(uint Invited, uint From), double> _ignored = new();
    /// <summary>
    /// Ids that receive the player list. Ids that no longer resolve to a PC are pruned each time
    /// the list is sent.
    /// </summary>
    private readonly HashSet<uint> _listListeners = new();

    public PartyService(World world)
    {
        _world = world;
        // Only PCs get a party when they enter the world. Removal runs for every creature, and
        // Removed filters out those not listed in a party.
        world.ObjectAdded += o => { if (o is Creature c && c.IsPC) Added(c); };
        world.ObjectRemoved += o => { if (o is Creature c) Removed(c); };
    }

    /// <summary>
    /// Expires invitations. Each expired entry is dropped, the invitee's prompt is closed, and the
    /// player list is resent.
    /// </summary>
    public void Step(float dt)
    {
        if (_invitations.Count == 0) return;

        // The matches are copied with ToList first, because removing entries while enumerating the
        // dictionary itself would throw.
        foreach (var (invited, (from, expires)) in _invitations.Where(kv => kv.Value.Expires <= _world.Time).ToList())
        {
            _invitations.Remove(invited);
            if (_world.Get<Creature>(invited) is { } c) TellInvitation(c, from, false);
            PlayerListChanged();
        }
    }

    public static PartyService Of(World world) => world.System<PartyService>();

    // Account ---------------------------------------------------------------

    /// <summary>A member's party faction, making its own when it has none.</summary>
    public int Ensure(Creature pc)
    {
        // A creature driven as a familiar resolves to its master's party, so both always report
        // the same faction.
        var master = pc.Player?.FamiliarMaster;
        if (master is not null && master != pc) return Ensure(master);

        // Non-PCs never get a party, so their current faction is returned unchanged.
        if (!pc.IsPC) return pc.Faction;
        // The current faction is kept only when it is a party faction and the list for it really
        // contains this id. Otherwise a fresh solo party is built below.
        if (FactionTable.IsPartyFaction(pc.Faction) && _parties.TryGetValue(pc.Faction, out var list) &&
            list.Contains(pc.Id))
            return pc.Faction;

        // Clears the id from any other list, so that it sits in only one list once the new party
        // exists.
        foreach (var l in _parties.Values) l.Remove(pc.Id);
        var id = _world.Factions.NewPartyFaction();
        _parties[id] = new List<uint> { pc.Id };
        // The player's associates move into the new faction together with the player.
        MoveWithAssociates(pc, id);

        return id;
    }

    /// <summary>The members of a party, leader first, then in joining order.</summary>
    public IReadOnlyList<Creature> Members(int faction) =>
        _parties.TryGetValue(faction, out var ids)
            ? ids.Select(id => _world.Get<Creature>(id)).Where(c => c is not null && !c.IsDestroyed).ToList()!
            : Array.Empty<Creature>();

    /// <summary>
    /// Calling Ensure here means that asking for a party can create one.
    /// </summary>
    public IReadOnlyList<Creature> PartyOf(Creature pc) => Members(Ensure(pc));
    public Creature? Leader(int faction) => Members(faction).FirstOrDefault();
    /// <summary>
    /// The comparison uses Real(pc), so a familiar counts as leader when its master leads.
    /// </summary>
    public bool IsLeader(Creature pc) => Leader(Ensure(pc)) == Real(pc);
    public bool SameParty(Creature a, Creature b) => Ensure(a) == Ensure(b);

    // Invitations -------------------------------------------------------------

    /// <summary>Who a prospective member is considering, 0x7F000000 when nobody.</summary>
    public uint InvitedBy(Creature pc) =>
        _invitations.TryGetValue(Real(pc).Id, out var i) && i.Expires > _world.Time ? i.From : 0x7F000000;

    public IReadOnlyList<uint> InvitationsFrom(Creature pc)
    {
        // Only invitations that have not expired are returned. They are matched by the resolved
        // inviter's id.
        var from = Real(pc).Id;

        return _invitations
            .Where(kv => kv.Value.From == from && kv.Value.Expires > _world.Time)
            .Select(kv => kv.Key)
            .ToList();
    }

    // Mutations ---------------------------------------------------------------

    /// <summary>Join the target object's party: leaving your own first, messages, leader note. Returns false when there was nothing to do and nothing was sent.</summary>
    public bool Join(Creature pc, Creature leaderOrMember)
    {
        pc = Real(pc);
        leaderOrMember = Real(leaderOrMember);
        // Both sides must be distinct, non-DM PCs after familiars resolve to their masters.
        if (!pc.IsPC || !leaderOrMember.IsPC || pc == leaderOrMember || pc.IsDMAvatar || leaderOrMember.IsDMAvatar) return false;

        var target = Ensure(leaderOrMember);
        var from = Ensure(pc);
        if (from == target) return false;

        // Leadership only passes on when the old party had other members. Leaving a solo party
        // produces no leader notice.
        var wasLeader = _parties[from].Count > 1 && _parties[from][0] == pc.Id;
        // If the player was the last member, the old party entry is deleted. In that case the
        // Announce and Members(from) calls below find nobody and send nothing.
        RemoveMember(from, pc.Id);
        _parties[target].Add(pc.Id);
        MoveWithAssociates(pc, target);
        // Joining also drops any invitation this player was considering.
        _invitations.Remove(pc.Id);

        Announce(from);
        Announce(target);
        foreach (var m in Members(from))
            Tell(m, LeftParty, pc);

        // A leader notice is sent only when at least two members remain. For example, a party of
        // three whose leader joins elsewhere leaves two members, and both hear that rest[0] now
        // leads.
        if (wasLeader && Members(from).Count > 1)
        {
            var rest = Members(from);
            foreach (var m in rest) Tell(m, NowLeader, rest[0]);
        }

        foreach (var m in Members(target)) Tell(m, JoinedParty, pc);
        PlayerListChanged();

        return true;
    }

    /// <summary>Leave onto a party of your own.</summary>
    public bool Leave(Creature pc) => Depart(Real(pc), false);

    /// <summary>Make the given member leader of their party.</summary>
    public void SetLeader(Creature pc)
    {
        pc = Real(pc);
        var faction = Ensure(pc);
        var list = _parties[faction];
        // If the player already leads, the method returns early with no announce and no messages.
        if (list.Count > 0 && list[0] == pc.Id) return;

        list.Remove(pc.Id);
        // Moving the id to index 0 is what makes the player leader, since Members and Leader read
        // the list order.
        list.Insert(0, pc.Id);
        Announce(faction);

        // A solo party is announced but nobody is told about a new leader.
        if (list.Count > 1)
            foreach (var m in Members(faction)) Tell(m, NowLeader, pc);

        PlayerListChanged();
    }

    // Mechanics -------------------------------------------------------------

    private bool Depart(Creature pc, bool kicked)
    {
        if (!pc.IsPC) return false;

        var from = Ensure(pc);
        // A player alone in a party cannot leave it, and false is returned.
        if (_parties[from].Count <= 1) return false;

        var wasLeader = _parties[from][0] == pc.Id;
        RemoveMember(from, pc.Id);

        // The departing player always gets a brand-new solo party faction.
        var faction = _world.Factions.NewPartyFaction();
        _parties[faction] = new List<uint> { pc.Id };
        MoveWithAssociates(pc, faction);

        Announce(from);
        Announce(faction);

        var rest = Members(from);
        // The departing player's own message has no name to insert, so null is passed.
        Tell(pc, kicked ? YouWereKicked : YouLeft, null);
        foreach (var m in rest) Tell(m, kicked ? WasKicked : LeftParty, pc);

        if (wasLeader && rest.Count > 1)
            foreach (var m in rest) Tell(m, NowLeader, rest[0]);

        PlayerListChanged();

        return true;
    }

    private void RemoveMember(int faction, uint id)
    {
        // An unknown faction is ignored, so calling this twice is harmless.
        if (!_parties.TryGetValue(faction, out var list)) return;

        list.Remove(id);
        if (list.Count == 0) _parties.Remove(faction);
    }

    private void Added(Creature c)
    {
        // The newcomer gets a solo party first, so the comparison with other players' parties
        // below has a faction to compare against.
        var own = Ensure(c);

        // With one party, a newcomer joins the first other connected player outside their party; on their own when there is none.

        if (_world.OneParty && !c.IsDMAvatar && c.Player?.FamiliarMaster == null &&
            _world.ConnectedPCs.FirstOrDefault(p =>
                p != c && !p.IsDMAvatar && p.Player?.FamiliarMaster == null && Ensure(p) != own) is { } other)
            Join(c, other);
        else
            PlayerListChanged();
    }

    private void Removed(Creature c)
    {
        // Invitations addressed to the leaving creature are dropped silently. Invitations it sent
        // are closed and the invitees are notified.
        _invitations.Remove(c.Id);
        foreach (var invited in _invitations.Where(kv => kv.Value.From == c.Id).Select(kv => kv.Key).ToList())
        {
            _invitations.Remove(invited);
            if (_world.Get<Creature>(invited) is { } other) TellInvitation(other, c.Id, false);
        }

        // Reads c.Faction directly instead of calling Ensure, so a creature that is leaving never
        // gets a new party.
        if (!FactionTable.IsPartyFaction(c.Faction) || !_parties.TryGetValue(c.Faction, out var list) ||
            !list.Contains(c.Id)) return;

        var wasLeader = list[0] == c.Id;
        var faction = c.Faction;
        RemoveMember(faction, c.Id);
        Announce(faction);

        var rest = Members(faction);
        foreach (var m in rest) Tell(m, LeftParty, c);
        if (wasLeader && rest.Count > 1)
            foreach (var m in rest) Tell(m, NowLeader, rest[0]);

        PlayerListChanged();
    }

    private void MoveWithAssociates(Creature master, int faction, HashSet<Creature>? moved = null)
    {
        // A creature already moved is skipped, so two creatures mastering each other end the walk.
        moved ??= new HashSet<Creature>(ReferenceEqualityComparer.Instance);
        // The set uses reference equality, so the walk compares creature instances, not Equals.
        if (!moved.Add(master)) return;
        // The faction is set before recursing, so each associate walk sees the master already
        // moved.
        master.Faction = faction;
        foreach (var a in AssociateService.AllAssociates(_world, master))
            if (a != master) MoveWithAssociates(a, faction, moved);
    }

    /// <summary>Every member gets an update about the whole party.</summary>
    private void Announce(int faction)
    {
        // With no output channel there is nobody to notify, and the party data is not built.
        if (_world.Output is null) return;

        var members = Members(faction);
        if (members.Count == 0) return;

        // Everything in the faction, associates included: this is wire data.
        var all = _world.AllObjects.OfType<Creature>().Where(c => c.Faction == faction && !c.IsDestroyed)
            .Select(c => new { c.Id, c.IsPC, c.Master, c.AssociateType })
            .ToList();

        // The leader is the first live member.
        var data = new { Leader = members[0].Id, Members = all };
        foreach (var m in members)
        {
            // The update goes to the creature controlling a familiar, when there is one, so the
            // player at the controls receives it.
            var pc = m.FamiliarController?.Creature ?? m;
            _world.Output.Notify("party", pc, data, pc);
        }
    }

    /// <summary>Someone's form changed what their party should look like.</summary>
    public void Refresh(Creature anyMember)
    {
        // Only creatures already in a party faction trigger an update. Ensure is not called here,
        // so no party is created.
        if (FactionTable.IsPartyFaction(anyMember.Faction)) Announce(anyMember.Faction);
    }

    // Player operations -----------------------------------------------------

    /// <summary>Invite; the answer arrives later carrying who was invited.</summary>
    public bool Invite(Creature inviter, Creature invited)
    {
        inviter = Real(inviter);
        invited = Real(invited);
        // Invalid targets, self-invites and invites within the same party are refused without any
        // message.
        if (!Valid(inviter) || !Valid(invited) || inviter == invited || SameParty(inviter, invited)) return false;

        if (!IsLeader(inviter)) { Tell(inviter, LeaderOnly, null); return false; }
        if (PartyOf(invited).Count > 1) { Tell(inviter, AlreadyInParty, invited); return false; }

        // A live ignore entry for this pair blocks the invite. An expired entry is overwritten on
        // the next "ignore" answer.
        if (_ignored.TryGetValue((invited.Id, inviter.Id), out var until) && until > _world.Time)
        {
            Tell(inviter, IgnoringYou, invited);
            return false;
        }

        var currently = InvitedBy(invited);
        // Re-inviting someone who is already considering this same inviter fails silently. A
        // different pending inviter gets a message.
        if (currently != 0x7F000000)
        {
            if (currently != inviter.Id) Tell(inviter, AlreadyConsidering, invited);
            return false;
        }
        // The invite is refused while the invitee has invitations of its own out, or while the
        // inviter is considering one.
        if (InvitationsFrom(invited).Count > 0 || InvitedBy(inviter) != 0x7F000000)
        {
            Tell(inviter, InNegotiations, invited);
            return false;
        }

        // A true result from Before means a handler vetoed the invite, and nothing is stored.
        if (Before("INVITE", inviter, ("INVITED", invited))) return false;

        // The invitation expires at now plus InvitationLifetime. For example, at time 100 it
        // expires at 130.
        _invitations[invited.Id] = (inviter.Id, _world.Time + InvitationLifetime);
        Tell(inviter, SentInvitation, invited);
        Tell(invited, ReceivedInvitation, inviter);
        TellInvitation(invited, inviter.Id, true);
        After("INVITE", inviter, ("INVITED", invited));
        PlayerListChanged();

        return true;
    }

    /// <summary>Answer an invitation addressed to this creature.</summary>
    public bool Answer(Creature invited, Creature inviter, string answer)
    {
        invited = Real(invited);
        inviter = Real(inviter);
        if (!Valid(invited)) return false;

        // Covers a missing, mismatched or expired invitation. The invitee's prompt is closed
        // either way.
        if (!_invitations.TryGetValue(invited.Id, out var i) || i.From != inviter.Id || i.Expires <= _world.Time)
        {
            if (answer == "accept") Tell(invited, Expired, inviter);
            // When no entry exists, i is the default tuple, so its From is 0.
            if (i.From == inviter.Id) _invitations.Remove(invited.Id);
            TellInvitation(invited, inviter.Id, false);
            return false;
        }

        // Any answer other than "accept" or "ignore" is treated as a rejection.
        var tag = answer switch { "accept" => "ACCEPT_INVITATION", "ignore" => "IGNORE_INVITATION", _ => "REJECT_INVITATION" };
        var data = answer == "accept"
            ? new[] { ("INVITED_BY", inviter), ("PARTY_LEADER", Leader(Ensure(inviter)) ?? inviter) }
            : new[] { ("INVITED_BY", inviter) };
        // A vetoed answer returns before removal, so the invitation stays pending until it
        // expires.
        if (Before(tag, invited, data)) return false;

        _invitations.Remove(invited.Id);
        TellInvitation(invited, inviter.Id, false);

        switch (answer)
        {
            case "accept":
                Join(invited, inviter);
                break;
            case "ignore":
                // The ignore runs from now until now plus IgnoreTime.
                _ignored[(invited.Id, inviter.Id)] = _world.Time + IgnoreTime;
                Tell(invited, YouIgnore, inviter);
                Tell(inviter, IgnoringYou, invited);
                break;
            default:
                Tell(invited, YouRejected, inviter);
                Tell(inviter, RejectedYours, invited);
                break;
        }

        After(tag, invited, data);
        PlayerListChanged();

        return true;
    }

    public bool LeaveByPlayer(Creature pc)
    {
        pc = Real(pc);
        // Players alone in a party have nothing to leave.
        if (!Valid(pc) || PartyOf(pc).Count <= 1) return false;
        if (_world.OneParty) { Tell(pc, OnePartyCantLeave, null); return false; }
        if (Before("LEAVE", pc, ("LEAVING", pc))) return false;

        // The After event fires even if Depart returns false.
        var ok = Leave(pc);
        After("LEAVE", pc, ("LEAVING", pc));

        return ok;
    }

    public bool Kick(Creature leader, Creature member)
    {
        leader = Real(leader);
        member = Real(member);
        if (!Valid(leader) || !Valid(member) || leader == member || !SameParty(leader, member)) return false;

        if (!IsLeader(leader)) { Tell(leader, LeaderOnly, null); return false; }
        if (_world.OneParty) { Tell(leader, OnePartyCantKick, null); return false; }
        if (Before("KICK", leader, ("KICKED", member))) return false;

        // Passing true makes Depart send the kicked messages instead of the left messages.
        var ok = Depart(member, true);
        After("KICK", leader, ("KICKED", member));

        return ok;
    }

    public bool TransferLeadership(Creature leader, Creature member)
    {
        leader = Real(leader);
        member = Real(member);
        if (!Valid(leader) || !Valid(member) || leader == member || !SameParty(leader, member)) return false;

        if (!IsLeader(leader)) { Tell(leader, LeaderOnly, null); return false; }
        if (Before("TRANSFER_LEADERSHIP", leader, ("NEW_LEADER", member))) return false;

        // SetLeader resolves the member's faction again and puts the member first in the list.
        SetLeader(member);
        After("TRANSFER_LEADERSHIP", leader, ("NEW_LEADER", member));

        return true;
    }

    /// <summary>
    /// A creature acting as a familiar is replaced by its master. Any other creature stands for
    /// itself.
    /// </summary>
    private static Creature Real(Creature c) => c.Player?.FamiliarMaster ?? c;
    /// <summary>
    /// Valid players are live, non-DM PCs.
    /// </summary>
    private static bool Valid(Creature c) => c.IsPC && !c.IsDestroyed && !c.IsDMAvatar;

    private void Tell(Creature pc, int strref, Creature? about)
    {
        if (_world.Output is null) return;

        var text = _world.TlkStringOverridden(strref);
        // The name is only inserted when there is a creature to name.
        if (about is not null) text = text.Replace("<CUSTOM0>", Name(about));

        _world.Output.SendMessage(pc, text);
    }

    private string Name(Creature c)
    {
        var n = c.DisplayName(_world.Resources.Talk);
        // Falls back to the tag when the display name is null or empty.
        return n is { Length: > 0 } ? n : c.Tag;
    }

    private void TellInvitation(Creature invited, uint from, bool open)
    {
        var inviter = _world.Get<Creature>(from);
        var name = inviter is null ? "" : Name(inviter);
        // Closing an invitation sends empty text with Open set to false.
        var text = open ? _world.TlkStringOverridden(InvitationText).Replace("<CUSTOM0>", name) : "";
        _world.Output?.Notify("party-invitation", invited, new { From = from, Name = name, Open = open, Text = text }, invited);
    }

    // The client's player list: sent to every listener whenever a party
    // changes, log-outs included.

    public void ListenToPlayerList(Creature pc) => _listListeners.Add(pc.Id);

    public void PlayerListChanged()
    {
        if (_world.Output is null || _listListeners.Count == 0) return;

        // Listeners that have left the world or are no longer PCs are pruned before sending.
        _listListeners.RemoveWhere(id => _world.Get<Creature>(id) is not { IsPC: true });
        // Iterates a copy of the set, so Send can run without touching the set while it is
        // enumerated.
        foreach (var id in _listListeners.ToList())
            if (_world.Get<Creature>(id) is { } c) PlayerListRequests.Send(_world, c);
    }

    // NWNX_ON_PARTY_*: veto before the change, report after.

    private bool Before(string evt, Creature self, params (string Key, Creature Value)[] data) =>
        EventsPlugin.Signal(_world, "NWNX_ON_PARTY_" + evt + "_BEFORE", self, EventData(data)).Skipped;

    private void After(string evt, Creature self, params (string Key, Creature Value)[] data) =>
        EventsPlugin.Signal(_world, "NWNX_ON_PARTY_" + evt + "_AFTER", self, EventData(data));

    /// <summary>
    /// Values are creature ids in lowercase hex with invariant culture. For example, id 255 becomes
    /// "ff". Keys must be distinct or ToDictionary throws.
    /// </summary>
    private static Dictionary<string, string> EventData((string Key, Creature Value)[] data) =>
        data.ToDictionary(x => x.Key, x => x.Value.Id.ToString("x", CultureInfo.InvariantCulture));

    // The client's greyed-out options between two players.
    public object Facts(Creature viewer, Creature other)
    {
        viewer = Real(viewer);
        other = Real(other);

        // Options that involve the other player require both players to be valid and distinct.
        var considering = Valid(other) && Valid(viewer) && other != viewer;
        var same = considering && SameParty(viewer, other);
        // Leadership is reported even when no other player is being considered.
        var leader = IsLeader(viewer);

        return new
        {
            player = considering,
            SameParty = same,
            IsLeader = leader,
            OtherIsLeader = considering && IsLeader(other),
            invitedMe = considering && InvitedBy(viewer) == other.Id,
            invitedThem = considering && InvitedBy(other) == viewer.Id,
            CanInvite = considering && !same && leader && !_world.OneParty,
            CanKick = same && leader && !_world.OneParty,
            CanTransfer = same && leader,
            InParty = PartyOf(viewer).Count > 1,
            OneParty = _world.OneParty,
            Dislikes = viewer.Dislikes.Contains(other.Id),
        };
    }
}
