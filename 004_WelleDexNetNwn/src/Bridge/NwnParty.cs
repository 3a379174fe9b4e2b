/*
 * Keeps a client-side picture of the multiplayer roster and the player's party, and turns it into
 * JSON notifications and server chat lines for the client. Server traffic comes in through
 * ToClient, ObjectList, Area and Feedback. These update the roster, the member list, each
 * creature's party status, the like and dislike maps and the pending invitation. The player's own
 * actions come in through FromClient as JSON and leave as game messages through send. Most state
 * changes end in Changed, which rebuilds the party JSON and the player list and emits each one
 * only when its text differs from the last one sent.
 */
namespace WelleDex.Net.Nwn.Bridge;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.PartyMessages;
using static WelleDex.Net.Nwn.Messages.PlayerListMessages;
using static WelleDex.Net.Nwn.Messages.PopupGuiPanelMessages;
using static WelleDex.Net.Nwn.Messages.PvpMessages;
using WelleDex.Net.Nwn.Session;
using WelleDex.Net.Nwn.Wire;

/// <summary>The party: the player list, who leads, who is in it, who may be asked along, and
/// how folk feel about each other.</summary>
public sealed class NwnParty
{
	/// <summary>
	/// send takes messages built from the player's actions, and emit takes already serialised chat
	/// and notify messages for the client. settings may return null, in which case the one-party
	/// rule is off and the server pvp setting counts as 1.
	/// </summary>
	private readonly INwnBridgeData data;
	private readonly NwnWorldMirror world;
	private readonly Action<NwnMessage> send;
	private readonly Action<byte[]> emit;
	private readonly Func<BnxrPacket?> settings;

	/// <summary>
	/// The roster is keyed by player id, while _members and _status are keyed by creature object
	/// id, so PlayerOf has to search to get from a creature to its player.
	/// </summary>
	private readonly Dictionary<uint, Player> _players = new();
	/// <summary>
	/// These are the object ids of the other party members. Changed and List treat the player as
	/// outside this list: they put the player in front and count one extra.
	/// </summary>
	private readonly List<uint> _members = new();
	/// <summary>
	/// Holds the latest party status for each creature, taken from the object list; Restate can
	/// also overwrite the player's own entry.
	/// </summary>
	private readonly Dictionary<uint, Status> _status = new();
	/// <summary>
	/// Both maps are keyed by player id: _attitude takes the updates where the player is the
	/// source, shown as dislike, and _reaction takes the others, shown as dislikedBy. A value of
	/// false means dislike.
	/// </summary>
	private readonly Dictionary<uint, bool> _attitude = new();
	private readonly Dictionary<uint, bool> _reaction = new();
	/// <summary>
	/// uint.MaxValue means the player's own id is not yet known; until the first PlayerListAdd sets
	/// it, Me falls back to the roster entry for the controlled creature.
	/// </summary>
	private uint _self = uint.MaxValue;
	/// <summary>
	/// The creature whose invitation is still open, or InvalidObject when there is none.
	/// </summary>
	private uint _invitedBy = InvalidObject;
	/// <summary>
	/// The value 3 lies outside the 0 to 2 range that Pvp honours, so the server's setting applies
	/// until Area delivers a value.
	/// </summary>
	private int _areaPvp = 3;
	private bool _listening;
	/// <summary>
	/// These are the last JSON texts emitted for the list and for the party; nothing is emitted
	/// again until the text differs, and clearing _lastList forces the next list out.
	/// </summary>
	private string _lastList = "";
	private string _lastParty = "";

	/// <summary>
	/// These are string refs that are looked up through data.Text, with the placeholders in the
	/// looked-up lines replaced by hand.
	/// </summary>
	private const uint Joined = 6610;
	private const uint JoinedDm = 6611;
	private const uint Left = 6612;
	private const uint LeftDm = 6613;
	private const uint LeftParty = 6453;
	private const uint JoinedParty = 6454;
	private const uint NowLeader = 6455;
	private const uint AlreadyConsidering = 6456;
	private const uint InNegotiations = 6457;
	private const uint IgnoringYou = 6458;
	private const uint ReceivedInvitation = 6460;
	private const uint SentInvitation = 6462;
	private const uint YouIgnore = 6464;
	private const uint YouRejected = 6465;
	private const uint YouWereKicked = 6466;
	private const uint WasKicked = 6467;
	private const uint Expired = 6468;
	private const uint RejectedYours = 6469;
	private const uint YouLeft = 10427;
	private const uint OnePartyCantLeave = 66735;
	private const uint OnePartyCantKick = 66736;
	private const uint LeaderOnly = 66858;
	private const uint AlreadyInParty = 66891;
	private const uint InvitationText = 66776;
	private const uint DislikesYou = 7992;

	/// <summary>Object id the client hands around for "nobody".</summary>
	private const uint InvalidObject = 0x7F000000;

	/// <summary>A player as the roster shows them: the account name beside the character's.</summary>
	public sealed record Player(uint PlayerId, uint ObjectId, string Name, string PlayerName,
		bool IsDm, string Portrait);

	/// <summary>Where a character stands in the party.</summary>
	private readonly record struct Status(bool Alone, bool Leader, uint InvitedBy);

	public NwnParty(INwnBridgeData data, NwnWorldMirror world,
		Action<NwnMessage> send, Action<byte[]> emit, Func<BnxrPacket?> settings)
	{
		this.data = data;
		this.world = world;
		this.send = send;
		this.emit = emit;
		this.settings = settings;
	}

	public IReadOnlyDictionary<uint, Player> Players => _players;

	public IReadOnlyList<uint> Members => _members;

	/// <summary>Fires when the party changes. Raised with the members and their names — so the
	/// module can hear what folk are called before anybody has addressed them.</summary>
	public Action<IReadOnlyList<(uint ObjectId, string Name, string Portrait)>>? PartyChanged { get; set; }

	// ---- From the player: through the client's own party panels ------------------------------

	/// <summary>Take what the player means by sticking in the party, or asking the list.</summary>
	public bool FromClient(string kind, string json)
	{
		// Returns false for kinds this class does not own. Any other kind starting with party-
		// falls through the switch and is claimed without sending anything.
		if (!kind.StartsWith("party-", StringComparison.Ordinal) && kind is not ("player-list" or "pc-like"))
			return false;
		// Empty text and JSON that is not an object both become an empty object, so the lookups
		// below see missing keys; malformed JSON still throws from Parse.
		var at = (string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json)) as JsonObject ?? new JsonObject();
		// A missing key, or a value that is not an unsigned integer, reads as 0, so a command
		// without "other" goes out aimed at creature 0.
		uint Id(string key) => (at[key] as JsonValue)?.TryGetValue<uint>(out var value) == true ? value : 0;
		switch (kind)
		{
			case "player-list":
			{
				// Folk coming and going arrive as the game's own messages. Keep answering while
				// the panel stays open, and answer at once with what is already here.
				_listening = true;
				// Clearing the last text makes SendList emit at once, even if the list has not
				// changed since the panel was last open.
				_lastList = "";
				SendList();
				return true;
			}
			case "party-invite":
			{
				var target = Id("other");
				send(new PartyInvite { Creature = target });
				return true;
			}
			case "party-kick":
			{
				var target = Id("other");
				send(new PartyKick { Creature = target });
				return true;
			}
			case "party-leader":
			{
				var target = Id("other");
				send(new PartyTransferLeadership { Creature = target });
				return true;
			}
			case "party-leave":
			{
				// Falls back to the controlled creature while the roster does not yet hold the
				// player.
				send(new PartyLeave { Creature = Me?.ObjectId ?? world.Controlled });
				return true;
			}
			case "party-answer":
			{
				var from = Id("from");
				// Only "accept" and "ignore" are recognised; any other answer, including a missing
				// one, rejects the invitation.
				send(((at["answer"] as JsonValue)?.TryGetValue<string>(out var answer) == true ? answer : "")
					switch
				{
					"accept" => (NwnMessage)new PartyAcceptInvitation { Creature = from },
					"ignore" => new PartyIgnoreInvitation { Creature = from },
					_ => new PartyRejectInvitation { Creature = from },
				});
				return true;
			}
			case "pc-like":
			{
				// The attitude is true only when "like" is present and is the boolean true, so a
				// missing or malformed value sends dislike.
				send(new PVPAttitudeChangeC2S
				{
					TargetOid = Id("other"),
					Attitude = (at["like"] as JsonValue)?.TryGetValue<bool>(out var like) == true && like,
				});
				return true;
			}
		}
		return true;
	}

	// ---- To the player: echoed, their names and the game's own words -------------------------

	public bool ToClient(NwnMessage message)
	{
		switch (message)
		{
			case PlayerListFull full:
			{
				_players.Clear();
				// A full list replaces the roster but leaves _self, the members, the statuses and
				// the attitudes as they were.
				foreach (var player in full.Players) _players[player.PlayerId] = Read(player);
				break;
			}
			case PlayerListAdd add:
			{
				// The first PlayerListAdd after construction fixes _self, and from then on Me
				// resolves to that player.
				if (_self == uint.MaxValue) _self = add.Player.PlayerId;
				var player = Read(add.Player);
				// A join is announced only for a player not already on the roster, and only when
				// the message asks for it, so re-adding a known player stays quiet.
				if (!_players.ContainsKey(player.PlayerId) && add.DisplayDmMsg)
					Say(data.Text(player.IsDm ? JoinedDm : Joined).Replace("<PlayerName>", player.PlayerName) + ".");
				_players[player.PlayerId] = player;
				break;
			}
			case PlayerListDelete gone:
			{
				if (_players.Remove(gone.PlayerId, out var player))
				{
					if (gone.DisplayDmMsg)
						Say(data.Text(player.IsDm ? LeftDm : Left).Replace("<PlayerName>", player.PlayerName) + ".");
					// Party state is keyed by creature, so it is dropped through the departing
					// player's object id. The attitude maps are keyed by player id and are cleared
					// even for a player who was not on the roster.
					_status.Remove(player.ObjectId);
					_members.Remove(player.ObjectId);
				}
				_attitude.Remove(gone.PlayerId);
				_reaction.Remove(gone.PlayerId);
				break;
			}
			case PartyList list:
			{
				// When a full list arrives while no members were known, the player's stored status
				// becomes in a party and not leading.
				if (_members.Count == 0 && list.Members.Count > 0) Restate(leader: false);
				_members.Clear();
				_members.AddRange(list.Members);
				break;
			}
			case PartyListAdd add:
			{
				// When members are added to an empty list, the player is restated as leader
				// instead; the loop then skips any ids already present.
				if (_members.Count == 0) Restate(leader: true);
				foreach (var member in add.Members)
					if (!_members.Contains(member)) _members.Add(member);
				break;
			}
			case PartyListRemove remove:
			{
				foreach (var member in remove.Members) _members.Remove(member);
				break;
			}
			// IsSource picks the map the value goes into. Only the player's own attitude toward a
			// known player is echoed to the client as pc-like, keyed by that player's creature.
			case PVPAttitudeChangeS2C attitude:
			{
				(attitude.IsSource ? _attitude : _reaction)[attitude.OtherPlayerId] = attitude.Attitude;
				if (attitude.IsSource && _players.TryGetValue(attitude.OtherPlayerId, out var to))
					Notify("pc-like", new JsonObject { ["other"] = to.ObjectId, ["like"] = attitude.Attitude });
				break;
			}
			case PopUpGUIPanelPopUpPartyInvitationReceivedPanel invitation:
			{
				// The panel message carries only the inviter's name. The id comes from _invitedBy,
				// which the received-invitation feedback stores, and it stays InvalidObject if
				// that feedback has not come. Invitation calls Changed itself.
				Invitation(_invitedBy, invitation.Inviter, open: true);
				return true;
			}
			default:
				// Messages this class does not handle return false and do not trigger Changed.
				return false;
		}
		Changed();
		return true;
	}

	/// <summary>From the object list: who is driving whom about the party, theirs alongside ours.</summary>
	public void ObjectList(GameObjUpdateObjList list)
	{
		var changed = false;
		foreach (var entry in list.Entries)
		{
			if (entry is not GameObjUpdateObjListUpdateCreature creature
				|| creature.PcPartyStatus is not { } party) continue;
			// An invitation is recorded only when the status says invited; if there is no inviter
			// id, it still counts as none.
			var status = new Status(party.InParty, party.IsLeader,
				party.Invited ? party.InvitedByValue?.InviterId ?? InvalidObject : InvalidObject);
			// A creature whose status has not changed is skipped, so a list that repeats known
			// statuses does not trigger Changed.
			if (_status.TryGetValue(creature.ObjectId, out var before) && before == status) continue;
			_status[creature.ObjectId] = status;
			changed = true;
			// If the player's own creature no longer shows an invitation while _invitedBy is still
			// set, the open invitation is closed and the client is told.
			if (creature.ObjectId == Me?.ObjectId && status.InvitedBy == InvalidObject
				&& _invitedBy != InvalidObject) Invitation(_invitedBy, "", false);
		}
		// Changed runs once per list, however many entries changed, and its text comparison
		// absorbs the extra call that closing an invitation makes.
		if (changed) Changed();
	}

	public void Area(AreaClientArea area)
	{
		_areaPvp = area.Pvp;
		Changed();
	}

	/// <summary>The client's party feedback, read out in the game's own words.</summary>
	public bool Feedback(ClientSideMessageFeedback feedback)
	{
		// Each feedback kind picks a string ref and the creature whose name fills <CUSTOM0>.
		// Receiving an invitation opens it, while ignoring it, rejecting it or letting it expire
		// goes through Answered to close it. Any other payload yields null.
		var text = feedback.Payload.Value switch
		{
			FeedbackPartyNewLeader leader => Named(NowLeader, leader.Leader),
			FeedbackPartyMemberKicked kicked => Named(WasKicked, kicked.Member),
			FeedbackPartyKickedYou => Named(YouWereKicked),
			FeedbackPartyAlreadyConsidering considering => Named(AlreadyConsidering, considering.Target),
			FeedbackPartyAlreadyInvolved involved => Named(InNegotiations, involved.Target),
			FeedbackPartySentInvitation sent => Named(SentInvitation, sent.Invitee),
			FeedbackPartyReceivedInvitation received => Received(received.Inviter),
			FeedbackPartyJoined joined => Named(JoinedParty, joined.Member),
			FeedbackPartyInvitationIgnored ignored => Named(IgnoringYou, ignored.Invitee),
			FeedbackPartyYouIgnoredInvitation others => Answered(YouIgnore, others.Inviter),
			FeedbackPartyInvitationRejected rejected => Named(RejectedYours, rejected.Invitee),
			FeedbackPartyYouRejectedInvitation yours => Answered(YouRejected, yours.Inviter),
			FeedbackPartyInvitationExpired expired => Answered(Expired, expired.Invitee),
			FeedbackPartyLeftParty left => Named(LeftParty, left.Member),
			FeedbackPartyYouLeft => Named(YouLeft),
			FeedbackPartyCannotLeaveTheOneParty => Named(OnePartyCantLeave),
			FeedbackPartyCannotKickFromTheOneParty => Named(OnePartyCantKick),
			FeedbackPartyYouInvitedNonSingleton other => Named(AlreadyInParty, other.Target),
			FeedbackGuiOnlyPartyLeaderMayClick => Named(LeaderOnly),
			FeedbackPvpReactionDislikesYou dislikes => Named(DislikesYou, dislikes.Creature),
			_ => (string?)null,
		};
		if (text is null) return false;
		Say(text);
		return true;
	}

	/// <summary>Where another player's creature stands against ours, for the one the player's
	/// cursor has found. Null for anyone who is not another player.</summary>
	public JsonObject? Facts(uint target)
	{
		var player = PlayerOf(target);
		var me = Me;
		// This is also null while the player is missing from the roster, which callers cannot tell
		// apart from a target who is not a player.
		if (player is null || player.IsDm || me is null || player.PlayerId == me.PlayerId) return null;
		var sameParty = _members.Contains(target);
		var leader = Leading(me.ObjectId);
		var alone = OneParty;
		// Inviting and kicking are withheld in one-party mode. Transferring leadership needs only
		// a shared party with the player leading. dislike is false when no attitude is known.
		return new JsonObject
		{
			["player"] = true,
			["sameParty"] = sameParty,
			["leader"] = leader,
			["theirLeader"] = Leading(target),
			["invitedMe"] = _invitedBy == target,
			["invitedThem"] = InvitedBy(target) == me.ObjectId,
			["canInvite"] = !sameParty && leader && !alone,
			["canKick"] = sameParty && leader && !alone,
			["canTransfer"] = sameParty && leader,
			["inParty"] = _members.Count > 0,
			["oneParty"] = alone,
			["dislike"] = _attitude.TryGetValue(player.PlayerId, out var liked) && !liked,
		};
	}

	// ---- Reading the roster ------------------------------------------------------------------

	private Player? Me => _players.TryGetValue(_self, out var mine) ? mine
		: _players.Values.FirstOrDefault(p => p.ObjectId == world.Controlled);

	/// <summary>
	/// Searches the roster for the creature, and the first match wins.
	/// </summary>
	private Player? PlayerOf(uint creature) => _players.Values.FirstOrDefault(p => p.ObjectId == creature);

	private bool OneParty => settings()?.OnePartyOnly == true;

	private bool Leading(uint creature)
	{
		var mine = creature == Me?.ObjectId;
		// A player with no known members is taken to lead their own party of one.
		if (mine && _members.Count == 0) return true;
		var inMyParty = mine || _members.Contains(creature);
		// With a status, a creature leads if it is flagged leader, or if it is alone and outside
		// our party. Without a status, the player leads, no other member of our party does, and
		// any outsider does. Example: an outside player with no status gives mine false and
		// inMyParty false, so the result is true.
		return _status.TryGetValue(creature, out var status) ? status.Leader || (status.Alone && !inMyParty)
			: mine || !inMyParty;
	}

	private uint InvitedBy(uint creature) =>
		_status.TryGetValue(creature, out var status) ? status.InvitedBy : InvalidObject;

	private void Restate(bool leader)
	{
		var me = Me;
		// Only an existing status is rewritten, and its InvitedBy is kept; until ObjectList has
		// reported the player, nothing is stored.
		if (me is not null && _status.TryGetValue(me.ObjectId, out var status))
			_status[me.ObjectId] = status with { Alone = false, Leader = leader };
	}

	/// <summary>The server's pvp setting, lowered to the area's where the area gives one in range.</summary>
	private int Pvp
	{
		get
		{
			var server = (int)(settings()?.PvpSetting ?? 1);
			// An area value from 0 to 2 can only lower the setting: a server value of 2 with area
			// 0 gives 0, while area 3 leaves it at 2.
			return _areaPvp is >= 0 and <= 2 ? Math.Min(_areaPvp, server) : server;
		}
	}

	/// <summary>
	/// An empty roster name falls back to the world mirror's name for the creature.
	/// </summary>
	private string NameOf(uint creature) => PlayerOf(creature)?.Name is { Length: > 0 } name ? name : world.NameOf(creature);

	private Player Read(Messages.PlayerListMessages.Player p)
	{
		var pc = p.PrimaryPc;
		// First and last names are joined and trimmed, so a missing last name leaves no trailing
		// space; an empty result uses the account name instead.
		var character = pc is null ? "" : $"{Name(pc.FirstName)} {Name(pc.LastName)}".Trim();
		return new Player(p.PlayerId, p.ObjectId, character.Length > 0 ? character : p.PlayerName,
			p.PlayerName, p.IsDm, pc?.PortraitResref ?? "");
	}

	private void Invitation(uint from, string name, bool open)
	{
		// A close is ignored unless it names the invitation that is open, so an unrelated answer
		// cannot clear it; an open always replaces the current invitation.
		if (!open && (from == InvalidObject || _invitedBy != from)) return;
		_invitedBy = open ? from : InvalidObject;
		if (name.Length == 0) name = NameOf(from);
		Notify("party-invitation", new JsonObject
		{
			["from"] = from,
			["name"] = name,
			["open"] = open,
			["text"] = open ? data.Text(InvitationText).Replace("<CUSTOM0>", name) : "",
		});
		Changed();
	}

	private void Changed()
	{
		if (Me is { } me)
		{
			// The leader is the player if Leading says so, otherwise the first member that passes
			// Leading, otherwise the player after all.
			var leader = Leading(me.ObjectId) ? me.ObjectId : _members.FirstOrDefault(Leading, me.ObjectId);
			// The player is listed first, ahead of the members, and each entry is a PC with no
			// master.
			var party = new JsonObject
			{
				["leader"] = leader,
				["members"] = new JsonArray(new[] { me.ObjectId }.Concat(_members).Select(id => (JsonNode?)new JsonObject
				{
					["id"] = id,
					["pc"] = true,
					["master"] = InvalidObject,
					["associateType"] = 0,
				}).ToArray()),
			};
			var text = party.ToJsonString();
			// The party notification and PartyChanged fire only when the serialised party differs
			// from the last one. PartyChanged receives only the other members, each with a name
			// and a portrait.
			if (text != _lastParty)
			{
				_lastParty = text;
				Notify("party", party);
				PartyChanged?.Invoke([.. _members.Select(id
					=> (id, NameOf(id), PlayerOf(id)?.Portrait ?? ""))]);
			}
		}
		// While the list panel is listening, each change also refreshes the list, and SendList
		// drops any copy that has not changed.
		if (_listening) SendList();
	}

	private void SendList()
	{
		var text = List().ToJsonString();
		if (text == _lastList) return;
		_lastList = text;
		emit(new NotifyMessage { Kind = "player-list", Subject = world.Controlled, Json = text }.Write());
	}

	/// <summary>The panel's list: everybody but the player and the DMs, and where each stands.</summary>
	public JsonObject List()
	{
		var me = Me;
		var players = new JsonArray();
		foreach (var player in _players.Values
			.Where(p => !p.IsDm && p.PlayerId != me?.PlayerId)
			.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
		{
			var inMine = _members.Contains(player.ObjectId);
			var alone = !_status.TryGetValue(player.ObjectId, out var status) || status.Alone;
			// partySize counts our members plus the player for anyone in our party. For anyone
			// else only "alone or not" is known: a player who is not alone shows as 2, and a
			// player with no status counts as alone.
			players.Add(new JsonObject
			{
				["id"] = player.ObjectId,
				["name"] = player.Name,
				["party"] = inMine,
				["leader"] = Leading(player.ObjectId),
				["partySize"] = inMine ? _members.Count + 1 : alone ? 1 : 2,
				["dislike"] = _attitude.TryGetValue(player.PlayerId, out var liked) && !liked,
				["dislikedBy"] = _reaction.TryGetValue(player.PlayerId, out var reaction) && !reaction,
				["invitedMe"] = _invitedBy == player.ObjectId,
				["invitedThem"] = me is not null && InvitedBy(player.ObjectId) == me.ObjectId,
			});
		}
		var pvp = Pvp;
		// leader is true while the player is unknown, and invitedBy reports 0 rather than
		// InvalidObject when no invitation is open. pvpText picks one of three lines by the pvp
		// value, and any value other than 0 or 2 takes the last one.
		return new JsonObject
		{
			["players"] = players,
			["leader"] = me is null || Leading(me.ObjectId),
			["inParty"] = _members.Count > 0,
			["oneParty"] = OneParty,
			["invitedBy"] = _invitedBy == InvalidObject ? 0 : _invitedBy,
			["dm"] = me?.IsDm == true,
			["pvp"] = pvp,
			["pvpText"] = data.Text(pvp switch { 2 => 8019u, 0 => 8020u, _ => 8018u }),
		};
	}

	/// <summary>
	/// Plain text goes out as a chat line on the server channel.
	/// </summary>
	private void Say(string text) => emit(new ChatMessage { Channel = ChatChannel.Server, Text = text }.Write());

	private void Notify(string kind, JsonObject json) =>
		emit(new NotifyMessage { Kind = kind, Subject = world.Controlled, Json = json.ToJsonString() }.Write());

	/// <summary>The game's line about a creature, with the name hand-substituted the way the
	/// client does it.</summary>
	private string Named(uint strRef, uint about = InvalidObject) =>
		data.Text(strRef).Replace("<CUSTOM0>", NameOf(about));

	private string Received(uint inviter)
	{
		// The inviter is stored before the line is built, so a later invitation panel message can
		// pick up the id.
		_invitedBy = inviter;
		return Named(ReceivedInvitation, inviter);
	}

	private string Answered(uint line, uint inviter)
	{
		// Closes the invitation only if it came from this inviter, then builds the line.
		Invitation(inviter, "", open: false);
		return Named(line, inviter);
	}

	/// <summary>
	/// A string ref goes through data.Text with its gender; otherwise the literal text is used.
	/// </summary>
	private string Name(NwnLocString s) => s.IsStrRef ? data.Text(s.StrRef, s.Gender) : s.Text;
}
