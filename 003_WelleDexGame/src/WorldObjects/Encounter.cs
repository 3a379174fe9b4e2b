using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Scripting.Functions;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// State for an encounter object: its spawn table and settings, plus the parts that change at runtime
/// (occupancy, spawned creatures, the respawn countdown and the spawn pool).
/// </summary>
public sealed class EncounterState
{
	/// <summary>One line of the creature spawn table (<c>CreatureList</c>).</summary>
	public sealed record Entry(string ResRef, float CR, bool SingleSpawn);

	public readonly List<Entry> Creatures = new();
	public readonly List<(Vector3 Position, float Orientation)> SpawnPoints = new();
	/// <summary>Row of <c>encdifficulty.2da</c>; a higher row is harder.</summary>
	public int DifficultyIndex = 2;
	public int MaxCreatures = 8;
	public int RecCreatures = 1;
	/// <summary>-1 unlimited.</summary>
	public int SpawnsMax = -1;
	public bool Reset = true;
	public float ResetTime = 60;
	public bool PlayerOnly = true;
	/// <summary>The encounter's faction; creatures whose standing toward it is hostile can trigger it.</summary>
	public int Faction = 1;

	/// <summary>Creature ids currently standing in the trigger area — drives OnEntered/OnExit.</summary>
	public readonly HashSet<uint> Inside = new();
	/// <summary>Everything this encounter has spawned this round, kept even after death.</summary>
	public readonly List<uint> Spawned = new();
	public double ExhaustedAt = double.NegativeInfinity;
	public uint LastTrigger = 0x7F000000;
	public uint LastEntered = 0x7F000000;
	public int SpawnsCurrent;
	public int SpawnOption;
	/// <summary>Indices of single-spawn entries already used this round.</summary>
	public readonly HashSet<int> UsedUnique = new();
	/// <summary>Ids whose CR is still counted against the open pool (spawned, not yet dead).</summary>
	public readonly Dictionary<uint, float> Counted = new();
	public bool Triggered;
	public bool RespawnPending;
	public float Pool;
	public float PointsInPlay;

	/// <summary>Reads the encounter's spawn table and settings from its GFF struct.</summary>
	public void Load(GffStruct s)
	{
		Creatures.Clear();
		foreach (var c in s.GetList("CreatureList"))
			Creatures.Add(new Entry(c.GetString("ResRef", ""), c.GetFloat("CR", c.GetInt("CR")), c.GetInt("SingleSpawn", 0) != 0));
		SpawnPoints.Clear();
		foreach (var p in s.GetList("SpawnPointList"))
			SpawnPoints.Add((new Vector3(p.GetFloat("X"), p.GetFloat("Y"), p.GetFloat("Z")), p.GetFloat("Orientation")));
		DifficultyIndex = (int)s.GetInt("DifficultyIndex", 2);
		// Both counts are at least 1, whatever the file holds.
		MaxCreatures = (int)Math.Max(1, s.GetInt("MaxCreatures", 8));
		RecCreatures = (int)Math.Max(1, s.GetInt("RecCreatures", 1));
		SpawnsMax = (int)s.GetInt("Respawns", -1);
		SpawnsCurrent = (int)s.GetInt("NumberSpawned", 0);
		Reset = s.GetInt("Reset", 1) != 0;
		ResetTime = s.GetInt("ResetTime", 60);
		SpawnOption = (int)s.GetInt("SpawnOption", 0);
		PlayerOnly = s.GetInt("PlayerOnly", 1) != 0;
		Faction = (int)s.GetInt("Faction", 1);
	}

	/// <summary>Copies the spawn table and settings of another encounter.</summary>
	public void CopyFrom(EncounterState o)
	{
		// Appends to the existing lists rather than replacing them. Runtime state (occupancy,
		// spawned ids, pool) is not copied.
		Creatures.AddRange(o.Creatures);
		SpawnPoints.AddRange(o.SpawnPoints);
		DifficultyIndex = o.DifficultyIndex;
		MaxCreatures = o.MaxCreatures;
		RecCreatures = o.RecCreatures;
		SpawnsMax = o.SpawnsMax;
		SpawnsCurrent = o.SpawnsCurrent;
		Reset = o.Reset;
		ResetTime = o.ResetTime;
		SpawnOption = o.SpawnOption;
		PlayerOnly = o.PlayerOnly;
		Faction = o.Faction;
	}
}

/// <summary>
/// Random-spawn encounters. Entering an armed encounter's trigger spawns a band of its creature table
/// scaled to the party's strength; once every spawned creature is dead the encounter is exhausted and,
/// if it may reset, re-arms after its reset time.
/// </summary>
public sealed class EncounterSystem : IWorldSystem
{
	private readonly World _world;
	public const float PartyRange = 30f;
	public int Order => 20;
	public EncounterSystem(World world) { _world = world; }

	/// <summary>
	/// The level offset an encounter's difficulty adds to the party level, from encdifficulty.2da column
	/// <c>VALUE</c>; without a row the fallback is 0 / 1 / 2 / 5 and 9 for any higher index.
	/// </summary>
	public static int DifficultyValue(World world, int index) =>
		world.Resources.TwoDA("encdifficulty").GetInt(index, "VALUE", index switch
		{
			0 => 0,
			1 => 1,
			2 => 2,
			3 => 5,
			_ => 9,
		});

	/// <summary>Steps every live encounter of every area.</summary>
	public void Step(float dt)
	{
		foreach (var area in _world.Areas.ToArray())
		{
			List<Encounter>? encounters = null;
			foreach (var g in area.Objects)
				if (g is Encounter { IsDestroyed: false } e)
					(encounters ??= []).Add(e);
			if (encounters is null)
				continue;

			// One scan of the creatures serves every encounter in the area; dead creatures never enter.
			var creatures = area.Objects.OfType<Creature>().Where(c => !c.IsDestroyed && !c.IsDead).ToList();
			// DM avatars do not count as a player being present.
			var playerHere = creatures.Any(c => c.IsPC && !c.IsDMAvatar);
			foreach (var enc in encounters)
				StepEncounter(area, enc, creatures, playerHere);
		}
	}

	/// <summary>One encounter's occupancy, spawn, exhaustion and reset step.</summary>
	private void StepEncounter(Area area, Encounter e, List<Creature> creatures, bool playerHere)
	{
		var st = e.State;

		// Iterates a copy because ids are removed as they are found. A creature that died, left
		// the area, moved outside the polygon or no longer resolves fires OnExit.
		foreach (uint id in st.Inside.ToList())
		{
			var c = _world.Get<Creature>(id);
			if (c is null || !ReferenceEquals(c.Area, area) || c.IsDead || !Contains(e, c.Position))
			{
				st.Inside.Remove(id);
				_world.RunEvent(e, "OnExit", new EventContext().Set("Exiting", id));
			}
		}
		foreach (var c in creatures)
		{
			if (st.Inside.Contains(c.Id) || !Contains(e, c.Position))
				continue;
			st.Inside.Add(c.Id);
			// Set before OnEntered and TrySpawn so that the budget is read from the party around
			// this creature.
			st.LastEntered = c.Id;
			_world.RunEvent(e, "OnEntered", new EventContext().Set("Entering", c.Id));
			if (e.IsDestroyed)
				return; // OnEntered destroyed the encounter
			// Spawning needs a non-DM PC somewhere in the area, even when PlayerOnly is off.
			if (playerHere && CanTrigger(e, c))
				TrySpawn(e, c);
		}

		// A counted creature that is gone or dead stops counting against the points in play;
		// a living one keeps its current CR.
		foreach (uint id in st.Counted.Keys.ToList())
		{
			var c = _world.Get<Creature>(id);
			if (c is { IsDead: false, IsDestroyed: false })
			{
				// Refreshed every step so the cost subtracted on death follows the creature's
				// latest CR.
				st.Counted[id] = c.ChallengeRating;
				continue;
			}
			float lost = c?.ChallengeRating ?? st.Counted[id];
			st.Counted.Remove(id);
			st.PointsInPlay = Math.Max(0, st.PointsInPlay - PointValue(lost));
		}

		// Exhausted: the band spawned and every one of it is dead or gone.
		if (st.Triggered && st.Spawned.All(id => { var c = _world.Get<Creature>(id); return c is null || c.IsDead; }))
		{
			// Triggered is set only when something spawned, so an empty Spawned list never reads
			// as exhausted before the first spawn.
			st.Triggered = false;
			st.Spawned.Clear();
			st.UsedUnique.Clear();
			e.Active = false;
			st.ExhaustedAt = _world.Time;
			// SpawnsMax below zero means no limit. With Respawns 2 and NumberSpawned already 2,
			// the encounter stays exhausted.
			st.RespawnPending = st.SpawnOption == 0 && st.Reset && (st.SpawnsMax < 0 || st.SpawnsCurrent < st.SpawnsMax);
			_world.RunEvent(e, "OnExhausted", new EventContext());
			if (e.IsDestroyed)
				return; // OnExhausted destroyed the encounter
		}

		// Reset: once the reset time has passed, the encounter re-arms and spawns for the first creature
		// still inside that can trigger it.
		if (st.RespawnPending && _world.Time - st.ExhaustedAt >= st.ResetTime)
		{
			// SpawnsCurrent counts re-arms, whether or not anyone inside sets off a spawn.
			st.RespawnPending = false;
			e.Active = true;
			st.SpawnsCurrent++;
			var trigger = st.Inside.Select(id => _world.Get<Creature>(id)).FirstOrDefault(c => c != null && CanTrigger(e, c));
			if (trigger != null && playerHere)
				TrySpawn(e, trigger);
			// These are cleared after TrySpawn, so a re-arm spawn's leftover pool and points in
			// play do not carry over. When those creatures die, the subtraction is clamped at
			// zero.
			st.Pool = 0;
			st.PointsInPlay = 0;
		}
	}

	/// <summary>Whether a creature entering the encounter may set it off.</summary>
	public bool CanTrigger(Encounter e, Creature c)
	{
		if (!e.Active || e.State.Triggered || c.IsDMAvatar || c.IsDead)
			return false;
		if (e.State.PlayerOnly && !c.IsPC)
			return false;
		// A standing of 10 or less reads as hostile here, the same cut PartyStrength uses.
		return _world.Factions.Standing(e.State.Faction, c) <= 10;
	}

	/// <summary>Ray-casting point-in-polygon test in the X/Y plane.</summary>
	public static bool Contains(Encounter e, Vector3 p)
	{
		var pts = e.Geometry;
		bool inside = false;
		// An empty geometry runs no iteration and gives false.
		for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
		{
			var a = pts[i];
			var b = pts[j];
			if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + 1e-12f) + a.X)
				inside = !inside;
		}
		return inside;
	}

	/// <summary>
	/// The spawn roll: adds the party's budget to the pool, chooses entries from the creature table and
	/// spawns them at the selected spawn point. Returns the number of creatures spawned.
	/// </summary>
	public int TrySpawn(Encounter e, Creature trigger)
	{
		var st = e.State;
		if (!e.Active || st.Triggered || e.Area is null || st.Creatures.Count == 0)
			return 0;
		st.LastTrigger = trigger.Id;

		// The budget comes from the party around the last creature that entered, if it is still in the area.
		var lastEntered = _world.Get<Creature>(st.LastEntered);
		// If the last creature to enter is gone, destroyed or in another area, no budget is added
		// and only an existing pool can be spent.
		float strength = lastEntered is { IsDestroyed: false } le && ReferenceEquals(le.Area, e.Area)
			? PartyStrength(_world, e, lastEntered) : 0f;
		if (strength > 0)
		{
			// Example: one level-5 member gives strength 7.59 and party level 2. A difficulty
			// value of 2 makes 4, and Budget(4) = PointValue(3) = 3.375. The pool accumulates
			// across triggers and is zeroed only on reset.
			st.Pool += Budget(PartyLevel(strength) + DifficultyValue(_world, st.DifficultyIndex));
		}
		if (st.Pool <= 0)
			return 0;

		// Only spawned creatures not yet dead take slots from MaxCreatures.
		int alive = st.Spawned.Count(id => _world.Get<Creature>(id) is { IsDead: false });
		var picks = ChooseEntries(st, alive, Random.Shared);
		if (picks.Count == 0)
			return 0;

		// A pool smaller than the cheapest creature's cost is spent.
		if (st.Pool < st.Creatures.Min(c => PointValue(c.CR)))
			st.Pool = 0;

		// Every creature of the band spawns at the same position.
		var sp = SpawnPoint(e, lastEntered ?? trigger);
		int spawned = 0;
		foreach (int i in picks)
		{
			var entry = st.Creatures[i];
			var created = ObjectFunctions.Spawn(_world, 1, entry.ResRef, e.Area, sp.Position, 0f);
			if (created is not Creature c)
				continue;
			float value = PointValue(entry.CR);
			st.Pool = Math.Max(0, st.Pool - value);
			st.PointsInPlay += value;
			c.SpawnedByEncounter = e.Id;
			st.Spawned.Add(c.Id);
			st.Counted[c.Id] = c.ChallengeRating;
			spawned++;
		}
		// Engage only when something actually arrived.
		st.Triggered = st.Spawned.Count > 0;
		return spawned;
	}

	/// <summary>
	/// Party strength: the sum of 1.5^level of every living, non-DM character within
	/// <see cref="PartyRange"/> on X and Y of <paramref name="center"/> whose standing toward the
	/// encounter's faction is hostile. PCs count, as do creatures whose master is a PC; other NPCs do not.
	/// </summary>
	public static float PartyStrength(World world, Encounter e, Creature center)
	{
		float p = 0;
		if (center.Area is null)
			return 0;
		foreach (var c in center.Area.Objects.OfType<Creature>())
		{
			if (c.IsDestroyed || c.IsDead || c.CurrentHitPoints <= 0 || c.IsDMAvatar)
				continue;
			// The range is a square, not a circle: a member 30 units off on both axes (about 42
			// away) still counts.
			if (Math.Abs(c.Position.X - center.Position.X) > PartyRange
				|| Math.Abs(c.Position.Y - center.Position.Y) > PartyRange)
				continue;
			// A non-PC is skipped when its Master is 0x7F000000 or names a non-PC creature. A
			// Master that does not resolve to a creature lets it count.
			if (!c.IsPC && (c.Master == 0x7F000000
				|| world.Get<Creature>(c.Master) is { IsPC: false }))
				continue;
			if (world.Factions.Standing(e.State.Faction, c) > 10)
				continue;
			// A level-5 member adds 1.5^5 ≈ 7.59.
			p += MathF.Pow(1.5f, MemberLevel(world, c));
		}
		return p;
	}

	/// <summary>
	/// A member's level for party strength: the higher of its class level total and the level its
	/// experience gives, at least 1.
	/// </summary>
	private static int MemberLevel(World world, Creature c) =>
		Math.Max(1, Math.Max(c.TotalLevel, CreatureRules.LevelForXP(world, c.Experience)));

	/// <summary>The party level a strength reads as: log(strength / 4) / log 1.5, rounded.</summary>
	public static int PartyLevel(float strength) =>
		(int)(MathF.Log(strength / 4f) / MathF.Log(1.5f) + 0.5f);

	/// <summary>The party level of a set of member levels, summed as 1.5^level.</summary>
	public static int PartyLevel(IEnumerable<int> levels) => PartyLevel(levels.Sum(l => MathF.Pow(1.5f, l)));

	/// <summary>The spawn budget for a party at <paramref name="level"/>: the point value of <c>level - 1</c>.</summary>
	public static float Budget(int level) => PointValue(level - 1);

	/// <summary>
	/// The point value of a challenge rating: 1.5^floor(cr) from 1 up to 50, 1.5^cr above 50 and below 0,
	/// 1 at 0, and fixed values for the fractional CRs between.
	/// </summary>
	public static float PointValue(float cr)
	{
		// From CR 1 to 50 the CR is floored first, so CR 3.7 costs 1.5^3 = 3.375, the same as CR
		// 3.
		if (cr >= 1)
			return cr <= 50f
				? MathF.Pow(1.5f, MathF.Floor(cr))
				: MathF.Pow(1.5f, cr);
		if (cr == 0)
			return 1;
		if (cr < 0)
			return MathF.Pow(1.5f, cr);
		// Fractional CRs map to powers of 1.5 below one. 0.4 and up gives 1, 0.3 gives 1.5^-1
		// (0.667), 0.2 gives 1.5^-2, 0.15 gives 1.5^-3, and anything smaller gives 1.5^-4 (0.198).
		return cr >= 0.4f ? 1f : cr >= 0.3f ? 0.6666667f : cr >= 0.2f ? 0.44444445f : cr >= 0.15f ? 0.2962963f : 0.19753087f;
	}

	/// <summary>
	/// Creature-table selection: most expensive CR group first over the remaining budget and free slots,
	/// single-spawn entries retired once used; then, if fewer than the recommended number were picked,
	/// expensive picks are swapped for cheaper entries, and finally the cheapest open entries fill up to
	/// the recommended number.
	/// </summary>
	public static List<int> ChooseEntries(EncounterState st, int alive, Random rng)
	{
		var picks = new List<int>();
		if (st.Creatures.Count == 0)
			return picks;

		float remaining = st.Pool - st.PointsInPlay;
		// This tolerance is fixed from the starting budget, so a group may be bought while its
		// cost exceeds what is left by up to a tenth. With 3.1 remaining, a CR 3 entry (3.375)
		// still fits under 3.41.
		float narrow = remaining / 10f;
		int slots = st.MaxCreatures - alive;
		bool OpenUnique(int i) => !(st.Creatures[i].SingleSpawn && st.UsedUnique.Contains(i));
		void TakeUnique(int i) { if (st.Creatures[i].SingleSpawn) st.UsedUnique.Add(i); }

		// Entries of equal CR form one group; a pick draws at random from the whole group.
		foreach (var group in Enumerable.Range(0, st.Creatures.Count).GroupBy(i => st.Creatures[i].CR).OrderByDescending(g => g.Key).Select(g => g.ToList()))
		{
			if (slots <= 0 || remaining <= 0)
				break;
			float cr = st.Creatures[group[0]].CR;
			// CR 0 entries are never bought here; the top-up below can still add them.
			if (cr == 0)
				continue;
			float cost = PointValue(cr);
			var tried = new HashSet<int>();
			// Ends because every pick lowers remaining by a positive cost and uses a slot, or on
			// the break below.
			while (cost <= remaining + narrow && slots > 0)
			{
				int i = group[rng.Next(group.Count)];
				tried.Add(i);
				if (OpenUnique(i))
				{
					TakeUnique(i);
					picks.Add(i);
					remaining -= cost;
					slots--;
				}
				else if (group.All(j => st.Creatures[j].SingleSpawn && tried.Contains(j)))
				{
					break;
				}
			}
		}
		// The recommended count is clamped to 1..MaxCreatures, less the creatures still alive.
		// Zero or less means no top-up.
		int minimum = Math.Min(Math.Max(1, st.RecCreatures), st.MaxCreatures) - alive;
		if (picks.Count < minimum)
		{
			// Step down the picks from the last one: each expensive pick is replaced by cheaper
			// entries worth at most its cost, while free slots remain.
			var cheapest = st.Creatures.Min(c => PointValue(c.CR));
			if (st.Pool > cheapest && picks.Count > 0)
			{
				// Walks backward so that inserting swaps at a position does not shift the picks
				// still to visit.
				for (int pick = picks.Count - 1; pick >= 0 && picks.Count < minimum; pick--)
				{
					float highest = PointValue(st.Creatures[picks[pick]].CR);
					if (highest <= cheapest)
						continue; // cheapest entry picked: nothing below it
					float highestLeft = highest;
					var swaps = new List<int>();
					foreach (var group in Enumerable.Range(0, st.Creatures.Count)
						.GroupBy(i => st.Creatures[i].CR).OrderByDescending(g => g.Key).Select(g => g.ToList()))
					{
						float groupCr = PointValue(st.Creatures[group[0]].CR);
						if (groupCr >= highest)
							continue;
						// The replaced pick frees its own slot, hence the -1. Example: a CR 4 pick
						// (5.06) with CR 2 entries open becomes two CR 2 creatures (4.5), leaving
						// 0.56 of its cost unused.
						while (groupCr <= highestLeft && picks.Count - 1 + swaps.Count < st.MaxCreatures - alive)
						{
							var from = group.Where(si => !(st.Creatures[si].SingleSpawn && st.UsedUnique.Contains(si))).ToList();
							if (from.Count == 0)
								break;
							int leaving = from[rng.Next(from.Count)];
							TakeUnique(leaving);
							swaps.Add(leaving);
							highestLeft -= groupCr;
						}
					}
					if (swaps.Count == 0)
						continue;
					picks.RemoveAt(pick);
					picks.InsertRange(pick, swaps);
				}
			}
			var topped = Enumerable.Range(0, st.Creatures.Count).OrderBy(i => PointValue(st.Creatures[i].CR)).ToList();
			// Each pass adds one pick, and survivors is never empty while the table has entries,
			// so the loop ends.
			while (picks.Count < minimum && picks.Count < st.MaxCreatures - alive)
			{
				// The cheapest entries still open; with none open, the cheapest entries of the table.
				var survivors = topped.Where(OpenUnique).ToList();
				if (survivors.Count > 0)
				{
					float low = PointValue(st.Creatures[survivors[0]].CR);
					survivors = survivors.Where(i => PointValue(st.Creatures[i].CR) == low).ToList();
				}
				else
					survivors = topped.Where(i => PointValue(st.Creatures[i].CR) == cheapest).ToList();
				int take = survivors[rng.Next(survivors.Count)];
				TakeUnique(take);
				picks.Add(take);
			}
		}

		return picks;
	}

	/// <summary>
	/// The band's spawn position: the spawn point farthest from the creature that entered (a point must be
	/// farther by more than a small margin to replace an earlier one), or, with no spawn points, the
	/// encounter's own position placed on the ground, facing 0.
	/// </summary>
	private (Vector3 Position, float Orientation) SpawnPoint(Encounter e, Creature trigger)
	{
		var st = e.State;
		if (st.SpawnPoints.Count > 0)
		{
			var best = st.SpawnPoints[0];
			foreach (var sp in st.SpawnPoints)
				if (Vector3.DistanceSquared(sp.Position, trigger.Position) > Vector3.DistanceSquared(best.Position, trigger.Position) + 1e-4f)
					best = sp;
			return best;
		}
		var pos = e.Position;
		// Area is non-null here because TrySpawn returns early without one.
		var ground = e.Area!.Walkmesh.HighestGround(pos.X, pos.Y);
		if (ground is { } z)
			pos.Z = z;
		return (pos, 0);
	}
}
