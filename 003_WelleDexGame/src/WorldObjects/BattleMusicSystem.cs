using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Nwnx;
using WelleDex.Net;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Battle music — strikes landing on a plot-less PC cue the area's battle track until the fight's been quiet for a few seconds (OnAreaPlayBattleMusic fires around the change).
/// </summary>
public sealed class BattleMusicSystem(World world) : IWorldSystem
{
	/// <summary>
	/// Out of combat for this many seconds and it stops.
	/// </summary>
	public const double HoldSeconds = 9.0;

	private readonly World _world = world;
	private bool _subscribed;
	private readonly Dictionary<uint, State> _states = [];

	public int Order => 45;

	public bool IsOn(Creature pc) => _states.TryGetValue(pc.Id, out var s) && s.On;

	public void OnAttack(Creature attacker, GameObject target)
	{
		// Only hits by someone else on a non-plot PC in an area count.
		if (target is not Creature pc || !pc.IsPC || pc.Plot || pc.Area is null || ReferenceEquals(attacker, pc)) return;
		if (!_states.TryGetValue(pc.Id, out var s)) _states[pc.Id] = s = new();
		// Every qualifying hit restarts the quiet timer.
		s.OutOfCombatSince = -1;
		// While music is already on in this area, no repeat notice or event is sent.
		if (s.On && s.Area == pc.Area.Id) return;
		s.On = true;
		s.Area = pc.Area.Id;
		// The event brackets the client notice. When the event is absent, the notice still goes
		// out.
		var ev = NwnxEvent.Begin(_world, "NWNX_ON_AREA_PLAY_BATTLE_MUSIC", pc.Area)?.Add("PLAY", true);
		ev?.Before();
		_world.Output?.Notify("battle-music", pc, new { on = true }, pc);
		ev?.After();
	}

	/// <summary>
	/// Someone else is attacking the PC right now.
	/// </summary>
	private bool Engaged(Creature pc)
	{
		if (pc.IsDead || pc.Area is null) return false;
		var combat = _world.System<CombatSystem>();
		foreach (var o in pc.Area.Objects)
			if (o is Creature c && !c.IsDead && !o.IsDestroyed && !ReferenceEquals(c, pc) && combat.TargetOf(c) == pc.Id) return true;
		return false;
	}

	public void Step(float dt)
	{
		if (!_subscribed)
		{
			_subscribed = true;
			// This subscribes on the first Step rather than in the constructor. The flag keeps it
			// to a single handler.
			_world.System<CombatSystem>().AttackResolved += o => OnAttack(o.Context.Attacker, o.Context.Target);
		}
		if (_states.Count == 0) return;
		double now = _world.Time;
		// Iterates over a copy, because entries are removed inside the loop.
		foreach (var (id, s) in _states.ToList())
		{
			if (_world.Get(id) is not Creature pc || !pc.IsPC || pc.IsDestroyed)
			{
				_states.Remove(id);
				continue;
			}
			if (!s.On) { _states.Remove(id); continue; }
			if (pc.Area?.Id != s.Area) { _states.Remove(id); continue; } // restored on its next battle, in the new area
			if (Engaged(pc)) s.OutOfCombatSince = -1;
			else
			{
				// The first quiet step starts the clock. If quiet starts at 20.0, the music stops
				// on the first step at or after 29.0.
				if (s.OutOfCombatSince < 0) s.OutOfCombatSince = now;
				if (now - s.OutOfCombatSince < HoldSeconds) continue;
				s.On = false;
				_states.Remove(id);
				var ev = NwnxEvent.Begin(_world, "NWNX_ON_AREA_PLAY_BATTLE_MUSIC", pc.Area)?.Add("PLAY", false);
				ev?.Before();
				_world.Output?.Notify("battle-music", pc, new { on = false }, pc);
				ev?.After();
			}
		}
	}

	private sealed class State
	{
		public bool On;
		public uint Area;
		/// <summary>
		/// -1 means the quiet timer isn't running.
		/// </summary>
		public double OutOfCombatSince = -1;
	}
}
