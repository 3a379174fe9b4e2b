using WelleDex.Client.Gameplay;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI;

/// <summary>Builds a session's ability book + policy once, and shares them between the bar, the window and right-click.</summary>
public static class AbilityServices
{
	private static readonly Dictionary<ClientSession, (AbilityBook Book, AbilityUser User)> All = new();

	/// <summary>
	/// Only the first call for a session builds the pair and keeps its casting; later calls return
	/// it unchanged, and leaving the tree drops the entry.
	/// </summary>
	public static (AbilityBook Book, AbilityUser User) For(ClientSession session, SpellCasting casting)
	{
		if(All.TryGetValue(session, out var existing)) return existing;

		var book = new AbilityBook(session);
		var user = new AbilityUser { Session = session, Casting = casting, Book = book };

		session.ControlledChanged += user.ResetControl;

		All[session] = (book, user);
		session.TreeExiting += () => All.Remove(session);

		return (book, user);
	}
}
