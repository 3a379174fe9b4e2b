using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary><see cref="WelleDex.Game.Nwnx.Plugins.RenamePlugin"/>: per-observer overrides of what a PC's name and
/// player name look like. Overrides are keyed by (target, observer); an override meant for every observer uses the
/// invalid object id (0x7F000000) as the observer.</summary>
public static class RenamePlugin
{
	private const string P = "Rename";

	public const int PlayerNameDefault = 0;
	public const int PlayerNameObfuscate = 1;
	public const int PlayerNameOverride = 2;
	public const int PlayerNameAnonymous = 3;

	/// <summary>(object the override was set on, observer) to the new Name/PlayerNameState.</summary>
	private sealed class RenameState
	{
		public readonly Dictionary<(uint Target, uint Observer), Override> Overrides = [];
	}

	private sealed record Override(string Name, int PlayerNameState);

	private static readonly ConditionalWeakTable<NwnxRegistry, RenameState> _state = [];

	/// <summary>
	/// One table per registry; the removal handler is subscribed only when that table is first
	/// created.
	/// </summary>
	private static RenameState State(World w) => _state.GetValue(w.System<NwnxRegistry>(), _ =>
	{
		var st = new RenameState();
		//Drop a removed object's overrides -- on either side -- so its ids don't stay stuck in the table.
		w.ObjectRemoved += o =>
		{
			if (st.Overrides.Count == 0) return;
			// ToList is needed because removing keys while enumerating the dictionary would throw.
			foreach (var key in st.Overrides.Keys.Where(k => k.Target == o.Id || k.Observer == o.Id).ToList())
				st.Overrides.Remove(key);
		};
		return st;
	});

	/// <summary>How what <paramref name="observer"/> sees of <paramref name="target"/> is renamed: the real
	/// Name/PlayerName go out untouched unless an override matches (target, observer) or the universal
	/// (target, invalid object) key. DMs always see the real values.</summary>
	public static (string Name, string PlayerName) Shown(World world, Creature target, Creature observer, string name, string playerName)
	{
		var st = State(world);
		// An empty table skips both lookups.
		if (st.Overrides.Count == 0 || observer.Player?.IsDM is true) return (name, playerName);
		// An exact (target, observer) key wins over the universal key.
		if (!st.Overrides.TryGetValue((target.Id, observer.Id), out var o)
			&& !st.Overrides.TryGetValue((target.Id, 0x7F000000u), out o))
			return (name, playerName);
		var shownPlayerName = o.PlayerNameState switch
		{
			PlayerNameObfuscate => Obfuscated(target, observer),
			PlayerNameOverride => o.Name,
			PlayerNameAnonymous => Environment.GetEnvironmentVariable("NWNX_RENAME_ANONYMOUS_NAME") ?? "Someone",
			_ => playerName,
		};
		return (o.Name, shownPlayerName);
	}

	/// <summary>An eight-letter name that stays the same for each (target, observer) pair.</summary>
	private static string Obfuscated(Creature target, Creature observer)
	{
		// A fixed seed per pair makes Random return the same letters on every call.
		var rng = new Random((int)target.Id * -1640531535 ^ (int)observer.Id);
		var letters = new char[8];
		for (var i = 0; i < letters.Length; i++) letters[i] = (char)('a' + rng.Next(26));
		return new string(letters);
	}

	/// <summary>Tells every player that the names shown for <paramref name="target"/> changed.</summary>
	private static void Changed(NwnxCall n, Creature target) =>
		n.World.NotifyAllPlayers("nwnx-player", new { Kind = "name-override", Target = target.Id });

	[NwnxFunc(P, "SetPCNameOverride")]
	private static void SetOverride(NwnxCall n)
	{
		// The pop order must match the order in which the script passed the arguments.
		var pc = n.PopObject<Creature>(); var name = n.PopString(); var surname = n.PopString(); var suffix = n.PopString();
		var playerNameState = n.PopInt(); var observer = n.PopObjectId();
		if (pc is not { IsPC: true }) return;   //no Name property to show on a non-PC
		if (observer != 0x7F000000u && n.World.Get(observer) is not Creature { IsPC: true }) return;   //unknown/non-PC observer could never be looked up again | the invalid object is the explicit "everyone" key
		// Setting the same pair again replaces the earlier override.
		State(n.World).Overrides[(pc.Id, observer)] = new Override(surname + name + suffix, playerNameState);
		Changed(n, pc);
	}

	[NwnxFunc(P, "GetPCNameOverride")]
	private static void GetOverride(NwnxCall n)
	{
		var pc = n.PopObject<Creature>(); var observer = n.PopObjectId();
		var st = State(n.World);
		if (pc is null) { n.Push(""); return; }
		n.Push(st.Overrides.TryGetValue((pc.Id, observer), out var o) || st.Overrides.TryGetValue((pc.Id, 0x7F000000u), out o) ? o.Name : "");
	}

	[NwnxFunc(P, "ClearPCNameOverride")]
	private static void ClearOverride(NwnxCall n)
	{
		var target = n.PopObjectId(); var observer = n.PopObjectId(); var all = n.PopInt() != 0;
		var overrides = State(n.World).Overrides;
		//The invalid object id stands for "every target" / "every observer".
		var toRemove = overrides.Keys.Where(k => target == 0x7F000000u
			? observer == 0x7F000000u || k.Observer == observer
			: k.Target == target && (all && observer == 0x7F000000u || k.Observer == observer)).ToList();
		foreach (var key in toRemove) overrides.Remove(key);
		// Each target is notified once, and targets that no longer exist are skipped.
		foreach (var t in toRemove.Select(k => k.Target).Distinct())
			if (n.World.Get<Creature>(t) is { } o) Changed(n, o);
	}
}
