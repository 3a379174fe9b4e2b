/*
 * Answers the player-list panel's client requests: pausing, likes and dislikes, and party
 * invitations, answers, leaving, kicking and leadership. Each handler reads its arguments from the
 * Request and ignores targets that are not player characters. Party work goes to PartyService, and
 * likes go to PlayerRelations. Pausing and likes first raise an NWNX event: if Before returns true
 * the change is skipped, and After runs either way. Send builds one player's view of every other
 * connected player, sorted by name.
 */
using WelleDex.Content;
using WelleDex.Game.Objects;
using WelleDex.Game.Society;

namespace WelleDex.Game.Requests;

/// <summary>Pausing, the player list, likes and the party.</summary>
internal static class PlayerListRequests
{
	/// <summary>Pause or unpause the world. Without player pausing, only a Dungeon Master may.</summary>
	[ClientRequest("pause")]
	static void Pause(Request r)
	{
		// Pausing works only when the world's output is a GameServer; otherwise the request is
		// dropped silently.
		if (r.World.Output is not GameServer server) return;
		// When games are not saved and player pausing is off, anyone who is not a DM or DM avatar
		// is refused with a message.
		if (!server.Options.SaveGames && !server.Options.AllowPlayerPausing)
			if (r.Player.Player?.IsDM != true && !r.Player.IsDMAvatar)
			{
				server.SendMessage(r.Player, "Only a Dungeon Master can pause this game.");
				return;
			}
		// When games are not saved, the NWNX tweak DisablePause silently stops DMs from pausing.
		if (!server.Options.SaveGames && Nwnx.Plugins.NwnxTweaks.Of(r.World).DisablePause && (r.Player.Player?.IsDM == true || r.Player.IsDMAvatar)) return;
		var before = r.World.PauseState;
		// Only bit 2 of PauseState is touched, and other bits are kept. A state of 1 sets it and 0
		// clears it; a missing state toggles it, so 3 becomes 1.
		int wanted = r.Int("state", -1);
		int next = wanted switch {
			1 => before | 2,
			0 => before & ~2,
			_ => (before & 2) != 0 ? before & ~2 : before | 2,
		};
		var ev = Nwnx.NwnxEvent.Begin(r.World, "NWNX_ON_INPUT_TOGGLE_PAUSE", r.Player)?.Add("PAUSE_STATE", (next & 2) != 0);
		if (ev?.Before() == true) { ev.After(); return; }
		r.World.PauseState = next;
		ev?.After();
		// An explicit state that leaves PauseState unchanged broadcasts nothing.
		if (r.World.PauseState != before || wanted < 0) r.World.NotifyAllPlayers("pause", new { state = r.World.PauseState });
	}

	[ClientRequest("player-list")]
	static void List(Request r)
	{
		// The player is registered as a listener before the first list is sent.
		PartyService.Of(r.World).ListenToPlayerList(r.Player);
		Send(r.World, r.Player);
	}

	[ClientRequest("pc-like")]
	static void Like(Request r)
	{
		var other = r.Obj<Creature>("other");
		// Likes are only between two different real players, and never involve a DM avatar on
		// either side.
		if (other is not { IsPC: true } || other == r.Player || other.IsDMAvatar || r.Player.IsDMAvatar) return;
		var ev = Nwnx.NwnxEvent.Begin(r.World, "NWNX_ON_PVP_ATTITUDE_CHANGE", r.Player)?
			.Add("TARGET_OBJECT_ID", other).Add("ATTITUDE", r.Bool("like"));
		if (ev?.Before() == true) { ev.After(); return; }
		PlayerRelations.SetLike(r.World, r.Player, other, r.Bool("like"));
		ev?.After();
		// After the change, every listener gets a refreshed list.
		PartyService.Of(r.World).ListenToPlayerList(r.Player);
		PartyService.Of(r.World).PlayerListChanged();
	}

	[ClientRequest("party-invite")]
	static void Invite(Request r)
	{
		var other = r.Obj<Creature>("other");
		if (other is { IsPC: true }) PartyService.Of(r.World).Invite(r.Player, other);
	}

	[ClientRequest("party-answer")]
	static void Answer(Request r)
	{
		var from = r.Obj<Creature>("from");
		if (from is { IsPC: true }) PartyService.Of(r.World).Answer(r.Player, from, r.Str("answer"));
	}

	[ClientRequest("party-leave")]
	static void Leave(Request r) => PartyService.Of(r.World).LeaveByPlayer(r.Player);

	[ClientRequest("party-kick")]
	static void Kick(Request r)
	{
		var other = r.Obj<Creature>("other");
		if (other is { IsPC: true }) PartyService.Of(r.World).Kick(r.Player, other);
	}

	[ClientRequest("party-leader")]
	static void Leader(Request r)
	{
		var other = r.Obj<Creature>("other");
		if (other is { IsPC: true }) PartyService.Of(r.World).TransferLeadership(r.Player, other);
	}

	/// <summary>The whole list, for this player alone — everyone's standing, and the invitations still open.</summary>
	public static void Send(World world, Creature player)
	{
		var talk = world.Resources.Talk;
		var party = PartyService.Of(world);
		// A possessed familiar sees its master's standing, and creatures with a master are left
		// out of the peers.
		var me = player.Player?.FamiliarMaster ?? player;
		uint invitedBy = party.InvitedBy(me);
		var mine = party.InvitationsFrom(me);
		var peers = world.ConnectedPCs.Where(p => p != me && !p.IsDMAvatar && !p.IsDestroyed && p.Player?.FamiliarMaster == null)
			.Select(p => new {
				id = p.Id,
				name = p.Name.Resolve(talk),
				party = party.SameParty(p, me),
				leader = party.Leader(party.Ensure(p))?.Id == p.Id,
				partySize = party.PartyOf(p).Count,
				dislike = me.Dislikes.Contains(p.Id),
				dislikedBy = p.Dislikes.Contains(me.Id),
				invitedMe = invitedBy == p.Id,
				invitedThem = mine.Contains(p.Id)})
			.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
		var pvp = world.AreaPvp(me.Area);
		world.Output?.Notify("player-list", player, new {
			players = peers, leader = party.IsLeader(me), inParty = party.PartyOf(me).Count > 1,
			oneParty = world.OneParty, invitedBy, dm = player.Player?.IsDM == true || player.IsDMAvatar,
			pvp = (int)pvp,
			// This area's PvP setting as text, honouring any tlk override.
			pvpText = world.TlkStringOverridden(pvp switch {
				PvpSetting.Full => 8019,
				PvpSetting.None => 8020,
				_ => 8018,
			}),
		}, player: player);
	}
}
