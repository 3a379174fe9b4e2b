/*
 * Holds the client's HUD data and rebuilds it from server notify messages. HudState subscribes to
 * session events in its constructor. A "hud" snapshot for the controlled creature replaces Self,
 * the counters, the action queue, the party and the target. "pause", "party" and "attack" notifies
 * update single fields. Select asks the server for a target. Every update ends by raising Changed,
 * and a change of controlled creature clears everything back to defaults.
 */
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
namespace WelleDex.Client.UI.HudParts {
/// <summary>
/// The positional values are shared by self, party members and targets; the init properties are
/// filled per role through "with", and Health defaults to full.
/// </summary>
public sealed record Vitals(uint Id, string Name, string Portrait, int Hp, int MaxHp, bool Dead) {
	public float Health { get; init; } = 1;
	public int TempHp { get; init; }
	public int Level { get; init; }
	public string Attitude { get; init; } = "";
	public bool Pc { get; init; }
	public int Associate { get; init; }
	public string Area { get; init; } = "";
}
public sealed class HudState {
	public Vitals? Self;
	public uint Selected { get; private set; }
	public Vitals? Target;
	public uint Leader;
	public readonly System.Collections.Generic.List<Vitals> Party = new();
	public readonly System.Collections.Generic.List<QueuedAction> Queue = new();
	public int Level;
	public int Xp, XpLevel, XpNext, Gold;
	public bool CanLevelUp;
	public bool Paused;
	public event System.Action? Changed;
	public void Refresh() => Changed?.Invoke();
	public event System.Action? LevelUpAvailable;
	readonly ClientSession _session;
	public HudState(ClientSession session) {
		_session = session;
		session.NotifyReceived += OnNotify;
		// Loading an area clears the selection through Select, which also sends a request to the
		// server.
		session.AreaLoaded += () => Select(0);
		session.ControlledChanged += _ => {
			Self = Target = null;
			Selected = Leader = 0;
			Party.Clear();
			Queue.Clear();
			Level = Xp = XpLevel = XpNext = Gold = 0;
			CanLevelUp = false;
			Changed?.Invoke();
		};
	}
	// Select a target; 0 clears it. The server's answer comes as a notify.
	public void Select(uint id) {
		// Selecting the current id again sends no request and raises no event.
		if (id == Selected) return;
		Selected = id;
		// A non-zero id keeps the old Target until a snapshot arrives.
		if (id == 0) Target = null;
		_session.Request("hud-target", new { id });
		Changed?.Invoke();
	}
	void OnNotify(NotifyMessage m) {
		if (m.Kind == "pause") {
			using var doc = JsonDocument.Parse(m.Json);
			// Paused follows the bit with value 2 in "state": 3 pauses, 1 does not.
			Paused = (doc.RootElement.GetProperty("state").GetInt32() & 2) != 0;
			Changed?.Invoke();
			return;
		}
		if (m.Kind == "party") {
			using var doc = JsonDocument.Parse(m.Json);
			// A message without a leader resets Leader to 0.
			Leader = doc.RootElement.TryGetProperty("leader", out var l) ? l.GetUInt32() : 0;
			Changed?.Invoke();
			return;
		}
		// The controlled creature's combat also selects its target.
		if (m.Kind == "attack") {
			using var doc = JsonDocument.Parse(m.Json);
			if (doc.RootElement.GetProperty("attacker").GetUInt32() == _session.ControlledId)
				Select(doc.RootElement.GetProperty("target").GetUInt32());
			return;
		}
		// Snapshots about any other subject are ignored.
		if (m.Kind != "hud" || m.Subject != _session.ControlledId) return;
		using var snap = JsonDocument.Parse(m.Json);
		var root = snap.RootElement;
		var self = root.GetProperty("self");
		// Only the rising edge of a level-up fires the event.
		bool wasCanLevelUp = CanLevelUp;
		Self = Read(self) with { TempHp = self.GetProperty("tempHp").GetInt32() };
		Level = self.GetProperty("level").GetInt32();
		Xp = self.GetProperty("xp").GetInt32();
		XpLevel = self.GetProperty("xpLevel").GetInt32();
		XpNext = self.GetProperty("xpNext").GetInt32();
		Gold = self.GetProperty("gold").GetInt32();
		CanLevelUp = self.GetProperty("canLevelUp").GetBoolean();
		// The queue and party are rebuilt each time, so a snapshot without a queue array leaves
		// the queue empty.
		Queue.Clear();
		if (self.TryGetProperty("queue", out var queue) && queue.ValueKind == JsonValueKind.Array)
			foreach (var q in queue.EnumerateArray())
				Queue.Add(new QueuedAction(q.GetProperty("id").GetUInt32(), q.GetProperty("action").GetInt32(), q.GetProperty("spell").GetInt32(),
					q.GetProperty("icon").GetString() ?? "", q.GetProperty("name").GetString() ?? ""));
		Party.Clear();
		foreach (var e in root.GetProperty("party").EnumerateArray())
			Party.Add(Read(e) with { Pc = e.GetProperty("pc").GetBoolean(), Associate = e.GetProperty("associate").GetInt32() });
		Target = root.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.Object
			? Read(t) with { Health = t.GetProperty("health").GetSingle(), Level = t.GetProperty("level").GetInt32(), Attitude = t.GetProperty("attitude").GetString() ?? "" }
			: null;
		// A target whose id is not the current selection is dropped. For example, a snapshot
		// naming id 7 after the selection moved to 9 leaves Target null.
		if (Target?.Id != Selected) Target = null;
		Changed?.Invoke();
		if (CanLevelUp && !wasCanLevelUp) LevelUpAvailable?.Invoke();
	}
	/// <summary>
	/// Reads the fields common to every entry and strips markup from the name and area; a missing
	/// area becomes "".
	/// </summary>
	static Vitals Read(JsonElement e) => new(e.GetProperty("id").GetUInt32(), NwnText.Strip(e.GetProperty("name").GetString() ?? ""), e.GetProperty("portrait").GetString() ?? "",
		e.GetProperty("hp").GetInt32(), e.GetProperty("maxHp").GetInt32(), e.GetProperty("dead").GetBoolean()) { Area = e.TryGetProperty("area", out var a) ? NwnText.Strip(a.GetString() ?? "") : "" };
	public sealed record QueuedAction(uint Id, int Action, int Spell, string Icon, string Name);
}
}
