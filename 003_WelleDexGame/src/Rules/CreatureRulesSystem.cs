using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

/// <summary>
/// Every two seconds, makes sure each live creature in every area has its
/// rule state initialised and its hit points in sync.
/// </summary>
public sealed class CreatureRulesSystem : IWorldSystem
{
	const float Interval = 2.0f;
	readonly World _world;
	float _elapsed;

	public CreatureRulesSystem(World world) { _world = world; }

	public int Order => 50;

	public void Step(float dt)
	{
		_elapsed += dt;
		if (_elapsed < Interval) return;
		// Reset rather than subtracted, so leftover time is dropped and a long frame runs only one
		// pass.
		_elapsed = 0f;
		// The object list is copied first, so objects added or removed during the pass do not
		// break the loop.
		foreach (WelleDex.Game.Areas.Area area in _world.Areas)
			foreach (var obj in area.Objects.ToArray())
				if (obj is Creature c && !c.IsDestroyed) { CreatureRules.EnsureInit(_world, c); CreatureRules.SyncHitPoints(_world, c); }
	}
}
