/*
 * Decides which creatures each creature sees and hears, area by area, and reports each change as a
 * ScriptOnNotice event. Step picks which creatures are due on their timers and runs Update on
 * each. Update filters targets by range, room visibility, sanctuary, invisibility, line of sight
 * and stealth skill checks, and Apply compares the result with the stored Seen/Heard sets to queue
 * and fire the events. Line-of-sight results are cached per creature pair. Player pairs are keyed
 * to walkmesh, door and placeable versions, which world change events and door-state snapshots
 * keep current.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Areas;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Skills;

namespace WelleDex.Game.Society;

/// <summary>Recomputes what each creature perceives, including line-of-sight and walkmesh doors.</summary>
public sealed class PerceptionSystem : IWorldSystem
{
  public const float Interval = 4f;
  public const float PlayerInterval = 0.1f;
  public const float VeryLowInterval = 6f;
  public const float VeryLowFirst = 7.8f;

  public const int EffectDeaf = 13;
  public const int EffectSilence = 34;
  public const int EffectInvisibility = 56;
  public const int EffectImprovedInvisibility = 57;
  public const int EffectDarkness = 58;
  public const int EffectSanctuary = 63;
  public const int EffectTrueSeeing = 64;
  public const int EffectSeeInvisible = 65;
  public const int EffectBlindness = 67;
  public const int EffectUltravision = 70;
  public const int EffectEthereal = 81;

  public const int InvisibilityNormal = 1;
  public const int InvisibilityDarkness = 2;
  public const int InvisibilityImproved = 4;

  public const int SkillHide = 5, SkillListen = 6, SkillMoveSilently = 8, SkillSpot = 17;
  /// <summary>
  /// Stored in _sanctuarySaves in place of a register count once an observer has passed its Will
  /// save against one sanctuary effect.
  /// </summary>
  private const int SanctuarySaved = -1; // 0/1 are register counts; a passed save is kept
  private readonly World _world;
  /// <summary>
  /// Keyed by observer id and the effect's UniqueId, or its hash code when UniqueId is 0, so each
  /// observer rolls once per sanctuary effect.
  /// </summary>
  private readonly Dictionary<(uint, long), int> _sanctuarySaves = new();

  /// <summary>Rows of ranges.2da.</summary>
  public const int RangesLong = 10;
  public const int RangesPlayer = 12;
  public const int RangesMonster = 13;

  /// <summary>
  /// Reused scratch lists: _creatures holds the current area's creatures during Step, and _due
  /// holds those whose perception pass runs this tick.
  /// </summary>
  private readonly List<Creature> _creatures = new();
  private readonly List<Creature> _due = [];

  private double _sightCachePruned;
  private const double SightCacheSeconds = 2;
  /// <summary>
  /// A cached player line-of-sight result, valid only while both endpoints, the walkmesh version
  /// and the area's sight version all match exactly.
  /// </summary>
  private readonly record struct PlayerSight(Vector3 A, Vector3 B, int WalkmeshVersion, long SightVersion, double UsedAt, bool Clear);
  private sealed class PlayerSightArea
  {
    /// <summary>
    /// Bumped whenever a door or placeable in the area changes or a door's open state differs from
    /// the snapshot in Doors, which invalidates every cached pair in Pairs.
    /// </summary>
    public long Version;
    public readonly Dictionary<(uint, uint), PlayerSight> Pairs = new();
    public readonly Dictionary<Door, bool> Doors = new();
  }
  /// <summary>
  /// NPC line-of-sight cache keyed by the ordered id pair: the two positions, the time stored and
  /// the result.
  /// </summary>
  private readonly Dictionary<(uint, uint), (Vector3, Vector3, double, bool)> _sightCache = new();
  /// <summary>
  /// Records which area each door or placeable was registered in, so a move or removal can
  /// invalidate that older area as well.
  /// </summary>
  private readonly ConditionalWeakTable<GameObject, Area> _blockerAreas = new();
  private readonly ConditionalWeakTable<Area, PlayerSightArea> _playerSightAreas = new();

  public PerceptionSystem(World world)
  {
    _world = world;
    world.ObjectChanged += InvalidateBlocker;
    world.CreatureLeftArea += Left;
    // A removed creature leaves every other creature's Seen, Heard and Listed. Those still alive
    // get inaudible and vanished notices for it.
    world.ObjectRemoved += o =>
    {
      // Removing a door or placeable changes what the cached player sight pairs may see.
      InvalidateBlocker(o);
      if (o is not Creature removed) return;
      foreach (var c in world.AllObjects.ToList())
        if (c is Creature other && !ReferenceEquals(other, removed))
        {
          bool inaudible = other.Society.Heard.Remove(o.Id), vanished = other.Society.Seen.Remove(o.Id);
          other.Society.Listed.Remove(o.Id);
          if (other.IsDestroyed) continue;
          if (inaudible) Notice(other, o.Id, "PerceptionInaudible");
          if (vanished && !other.IsDestroyed) Notice(other, o.Id, "PerceptionVanished");
        }
    };
  }

  public int Order => RangesLong;

  /// <summary>
  /// Player characters keep their perception state when they leave. A departing NPC forgets
  /// everything and disappears from the other creatures still in the old area.
  /// </summary>
  private void Left(Creature c, Area area)
  {
    if (c.IsPC) return;
    c.Society.Seen.Clear(); c.Society.Heard.Clear(); c.Society.Listed.Clear();
    foreach (var o in area.Objects.ToList())
    {
      if (o is not Creature other || ReferenceEquals(other, c) || other.IsDestroyed) continue;
      var state = other.Society;
      var inaudible = state.Heard.Remove(c.Id);
      var vanished = state.Seen.Remove(c.Id);
      state.Listed.Remove(c.Id);
      if (inaudible) Notice(other, c.Id, "PerceptionInaudible");
      if (vanished && !other.IsDestroyed) Notice(other, c.Id, "PerceptionVanished");
    }
  }

  /// <summary>
  /// Exactly one of the four Perception* flags is set to 1, the one matching key, before the
  /// creature's ScriptOnNotice script runs.
  /// </summary>
  private void Notice(Creature c, uint target, string key)
  {
    var context = new EventContext()
      .Set("Perceived", target).Set("PerceptionSeen", key == "PerceptionSeen" ? 1 : 0)
      .Set("PerceptionHeard", key == "PerceptionHeard" ? 1 : 0)
      .Set("PerceptionVanished", key == "PerceptionVanished" ? 1 : 0)
      .Set("PerceptionInaudible", key == "PerceptionInaudible" ? 1 : 0)
      .Set("EventScriptType", 5001);
    _world.RunEvent(c, "ScriptOnNotice", context);
  }

  /// <summary>Cache misses from player-side walkmesh sight checks; invalidation must also show here.</summary>
  public long PlayerSightQueries { get; private set; }

  /// <summary>
  /// Only doors and placeables block sight. The area the object was registered in gets its version
  /// bumped and loses its door snapshot. The area it is now in is bumped only if it differs, since
  /// the same area was already bumped.
  /// </summary>
  private void InvalidateBlocker(GameObject o)
  {
    if (o is not (Door or Placeable)) return;
    if (_blockerAreas.TryGetValue(o, out var oldArea) && _playerSightAreas.TryGetValue(oldArea, out var old))
    {
      old.Version++;
      if (o is Door oldDoor) old.Doors.Remove(oldDoor);
    }
    _blockerAreas.Remove(o);
    if (!o.IsDestroyed && o.Area is { } area)
    {
      if (_playerSightAreas.TryGetValue(area, out var state))
      {
        if (!ReferenceEquals(area, oldArea)) state.Version++;
        if (o is Door door) state.Doors[door] = door.IsOpen;
      }
      _blockerAreas.Add(o, area);
    }
  }

  /// <summary>
  /// Builds an area's sight state lazily the first time a player checks sight there, registering
  /// every door and placeable and snapshotting each door's open state.
  /// </summary>
  private PlayerSightArea PlayerSightFor(Area area)
  {
    if (_playerSightAreas.TryGetValue(area, out var state)) return state;
    state = new();
    foreach (var o in area.Objects)
      if (o is Door or Placeable)
      {
        _blockerAreas.AddOrUpdate(o, area);
        if (o is Door door) state.Doors.Add(door, door.IsOpen);
      }
    _playerSightAreas.Add(area, state);
    return state;
  }

  /// <summary>
  /// Compares each door with its snapshot. Any door that opened or closed since then bumps the
  /// version, so cached player pairs for the area are rechecked.
  /// </summary>
  private static void RefreshDoors(PlayerSightArea state)
  {
    foreach (var (door, open) in state.Doors)
      if (door.IsOpen != open)
      {
        state.Version++;
        state.Doors[door] = door.IsOpen;
      }
  }

  /// <summary>
  /// Runs once per world tick. Creatures are gathered area by area, the due ones are ordered, and a
  /// pass runs on each. The shared sight caches are pruned afterwards.
  /// </summary>
  public void Step(float dt)
  {
    var now = _world.Time;
    foreach (var area in _world.Areas)
    {
      if (area.Objects.Count == 0) continue;
      _creatures.Clear();
      foreach (var o in area.Objects) if (o is Creature c) _creatures.Add(c);
      if (_creatures.Count == 0) continue;
      // Handed to Update so its target scan can reuse this list; it is cleared after the loop, so
      // a call from outside Step scans area.Objects.
      _areaCreatures = _creatures;
      var hasPlayer = false;
      foreach (var c in _creatures) if (c.IsPC) { hasPlayer = true; break; }
      _due.Clear();
      foreach (var c in _creatures)
      {
        if (c.IsDestroyed) continue;
        var state = c.Society;
        var level = _world.EffectiveAILevel(c, hasPlayer);
        _world.NoteAILevel(c, level);
        if (!c.IsPC)
        {
          // A negative NextPerception marks a creature not yet timed. The first tick only starts
          // its clock, so its first pass comes a full delay later.
          if (state.NextPerception < 0)
          {
            state.NextPerception = state.PerceptionFrom = now;
            state.PerceivedOnce = false;
            continue;
          }
          // AI level 0 waits 7.8 seconds before its first pass and 6 after that; any other level
          // waits 4. Example: timed at 100, a level-0 creature runs at 107.8 and then at 113.8.
          var delay = level == 0 ? state.PerceivedOnce ? VeryLowInterval : VeryLowFirst : Interval;
          if (now < state.PerceptionFrom + delay) continue;
          state.NextPerception = state.PerceptionFrom = now;
          state.PerceivedOnce = true;
          state.PlayersAtPass = hasPlayer ? area.Id : 0x7F000000;
          _due.Add(c);
          continue;
        }
        // A player runs every 0.1 seconds, and at once on the first tick in a new area, because
        // PerceptionArea then holds another area's id.
        if (state.PerceptionArea == area.Id && now < state.NextPerception) continue;
        state.NextPerception = now + PlayerInterval;
        _due.Add(c);
      }
      // Players rank as level 4. Higher AI levels run first, and ties go by AILevelJoin, lowest
      // first.
      if (_due.Count > 1) _due.Sort((a, b) =>
      {
        var al = a.IsPC ? 4 : a.AILevelNow; var bl = b.IsPC ? 4 : b.AILevelNow;
        return al != bl ? bl.CompareTo(al) : a.AILevelJoin.CompareTo(b.AILevelJoin);
      });
      var due = _due.ToArray();
      for (var i = 0; i < due.Length; i++)
      {
        // Queued events run between passes but not before the first, so each creature sees what
        // the previous pass caused. A creature destroyed or moved meanwhile is skipped.
        if (i > 0) _world.RunEventsBeforeUpdate();
        if (!due[i].IsDestroyed && ReferenceEquals(due[i].Area, area)) Update(due[i]);
      }
    }
    _areaCreatures = null;
    // Pruning runs at most every 10 seconds and drops entries not used in the last 2 seconds.
    if (now - _sightCachePruned > SightCacheSeconds * 5)
    {
      _sightCachePruned = now;
      foreach (var pair in _sightCache.ToList())
        if (now - pair.Value.Item3 >= SightCacheSeconds) _sightCache.Remove(pair.Key);
      foreach (var (_, state) in _playerSightAreas)
        foreach (var pair in state.Pairs.ToList())
          if (now - pair.Value.UsedAt >= SightCacheSeconds) state.Pairs.Remove(pair.Key);
    }
  }

  private List<Creature>? _areaCreatures;

  /// <summary>
  /// Runs one creature's perception pass over the other creatures in its area, then hands the new
  /// seen and heard sets to Apply.
  /// </summary>
  public void Update(Creature c)
  {
    var state = c.Society;
    var area = c.Area;
    if (area == null || c.IsDestroyed) return;
    if (SocietyService.IsDead(c)) return;
    // Players check the door snapshot first, so a door toggled since their last pass invalidates
    // cached sight before any lookup.
    if (c.IsPC) RefreshDoors(PlayerSightFor(area));
    var skills = _world.System<SkillSystem>();
    // NWNX_DetectMode: those ON_DETECT_MODE_CHANGED scripts run after this tick settles.
    if (c.DetectAlertPending) { c.DetectAlertPending = false; c.DetectAlert = true; }

    var seen = new HashSet<uint>();
    var heard = new HashSet<uint>();
    Ranges(c, out var sight, out var hearing);
    var trueSeeing = Has(c, EffectTrueSeeing);
    var blind = Blind(c, trueSeeing);
    var deaf = Has(c, EffectDeaf) || Has(c, EffectSilence);
    var rolled = false;
    var rooms = RoomVisibility.For(_world, area);
    var roomSounds = RoomVisibility.ForSound(_world, area);
    // Step collects the area's creatures once, so the scan can skip the area's other objects.
    var areaCreatures = _areaCreatures;
    IEnumerable<GameObject> others = areaCreatures is { Count: > 0 } ac && ReferenceEquals(ac[0].Area, area)
      ? (IEnumerable<GameObject>)ac
      : area.Objects;
    foreach (var o in others)
    {
      if (o is not Creature t || ReferenceEquals(t, c) || t.IsDestroyed) continue;
      if (t.IsDMUndetectable) continue;
      // An ethereal target is skipped entirely when the observer's reputation toward it is at most
      // 10.
      if (Has(t, EffectEthereal) && _world.Factions.ReputationOf(c, t) <= RangesLong) continue;
      var distance = Vector3.Distance(c.Position, t.Position);
      // Targets beyond both ranges are dropped before any room, sanctuary or line-of-sight work.
      if (distance > sight && distance > hearing) continue;
      var byVision = rooms == null || rooms.AllowsPerception(area, c.Position, t.Position);
      var bySound = roomSounds == null || roomSounds.AllowsPerception(area, c.Position, t.Position) || SoundCarries(area, c, t);
      if (!byVision && !bySound) continue;
      var sanctuary = Sanctuary(c, t);
      if (sanctuary == SanctuaryHidesAll) continue;
      // Dice are refreshed at most once per pass, and only if some target gets this far.
      if (!rolled) { skills.RefreshDice(c); rolled = true; }
      // A target marked in MustRecheck loses its still-seen and still-heard status for this pass
      // and must be perceived afresh.
      var atPass = state.MustRecheck.Remove(t.Id);
      var stillHeard = !atPass && state.Heard.Contains(t.Id);
      var stillSeen = !atPass && state.Seen.Contains(t.Id);
      var invisible = InvisibleTo(c, t, trueSeeing);
      // A player needs the distance strictly below sight range, while an NPC also sees at exactly
      // that distance.
      var inRange = c.IsPC ? distance < sight : distance <= sight;
      var visualCandidate = !blind && !invisible && sanctuary == SanctuaryNone && inRange && byVision;
      // Line of sight is traced only for a visual candidate or a target already perceived, which
      // saves ray casts for everyone else.
      var canSee = (visualCandidate || stillSeen || stillHeard) && (c.IsPC ? PlayerSees(c, t) : NpcSees(c, t));
      var canHear = bySound || canSee;
      var silenced = Has(t, EffectSilence);
      bool canSeeNow, heardNow;
      // A target still seen and heard, still in sight and not hushed on either side keeps being
      // heard without a skill roll, and its sight follows visualCandidate alone.
      if (stillSeen && stillHeard && canSee && inRange && !deaf && !silenced)
      {
        canSeeNow = visualCandidate;
        heardNow = true;
      }
      else
      {
        // Seeing needs no roll unless the target is newly sighted and in stealth with Hide ranks,
        // and the observer has no true seeing, no always-perceives rule and no earlier reveal. In
        // that case a Spot check decides.
        canSeeNow = visualCandidate && canSee
          && (!(!stillSeen && t.StealthMode && !trueSeeing && !skills.AlwaysPerceives(c, t)
              && skills.Rank(t, SkillHide) != 0 && !skills.RevealedSeen(c, t))
            || Detection(skills, c, t, invisible, spot: true, distance));
        var obscured = blind || invisible;
        // A blind observer or an invisible target can be heard only within CloseRange. A stealthy
        // target with Move Silently ranks needs a Listen check unless it was already heard with
        // line of sight and is not obscured.
        heardNow = !deaf && !silenced && canHear && distance <= hearing
          && (!obscured || distance <= CloseRange(c, t))
          && (!((!(stillHeard && canSee) || obscured) && t.StealthMode && !skills.AlwaysPerceives(c, t)
              && skills.Rank(t, SkillMoveSilently) != 0 && !skills.RevealedHeard(c, t))
            || Detection(skills, c, t, invisible, spot: false, distance));
      }
      if (heardNow && c.IsPC && invisible && (Has(t, EffectInvisibility) || Has(t, EffectImprovedInvisibility)))
        heardNow = false; // a player never hears a target hidden by an invisibility effect
      if (canSeeNow) seen.Add(t.Id);
      if (heardNow) heard.Add(t.Id);
    }
    state.PerceptionArea = area.Id;
    // The larger of the two ranges is how far a creature may get before Apply drops it from
    // Listed.
    Apply(c, seen, heard, MathF.Max(sight, hearing));
  }

  /// <summary>One closed door between them is enough to stop the sound, per the original server.</summary>
  private static bool SoundCarries(Area area, Creature c, Creature t)
  {
    // Uses 10-unit grid cells. Example: c at (12, 5) is in cell (1, 0) and t at (25, 18) is in
    // cell (2, 1), which are neighbours, so the door check runs. A gap of two cells on either axis
    // returns false.
    const float tile = 10;
    var cellX = (int)MathF.Floor(c.Position.X / tile);
    var cellY = (int)MathF.Floor(c.Position.Y / tile);
    var targetX = (int)MathF.Floor(t.Position.X / tile);
    var targetY = (int)MathF.Floor(t.Position.Y / tile);
    if (Math.Abs(cellX - targetX) > 1 || Math.Abs(cellY - targetY) > 1) return false;
    foreach (var door in area.Doors)
    {
      if (door.IsOpen) continue;
      var doorX = (int)MathF.Floor(door.Position.X / tile);
      var doorY = (int)MathF.Floor(door.Position.Y / tile);
      if ((doorX == cellX && doorY == cellY) || (doorX == targetX && doorY == targetY)) return false;
    }
    return true;
  }

  /// <summary>EffectsSeeInvisible / EffectsUltravision; true seeing sees both, as in UpdatePerception.</summary>
  private static bool Blind(Creature c, bool trueSeeing) => !trueSeeing
    && (Has(c, EffectBlindness) || Has(c, EffectDarkness) && !Has(c, EffectUltravision));

  /// <summary>
  /// Ints[0], when nonzero, overrides the invisibility kind. Otherwise the effect type picks
  /// improved or normal. Darkness-kind invisibility is pierced by ultravision, any other kind by
  /// see invisible, and a darkness effect on the target hides it unless the observer has
  /// ultravision.
  /// </summary>
  private static bool InvisibleTo(Creature c, Creature t, bool trueSeeing)
  {
    var seeInvisible = trueSeeing || Has(c, EffectSeeInvisible);
    var ultravision = trueSeeing || Has(c, EffectUltravision);
    foreach (var e in Effects(t))
      switch (e.Type)
      {
        case EffectInvisibility or EffectImprovedInvisibility:
          var kind = e.Ints.Length > 0 && e.Ints[0] != 0 ? e.Ints[0]
            : e.Type == EffectImprovedInvisibility ? InvisibilityImproved : InvisibilityNormal;
          if (kind == InvisibilityDarkness ? !ultravision : !seeInvisible) return true;
          break;
        case EffectDarkness when !ultravision: return true;
      }
    return false;
  }

  /// <summary>
  /// Adds the observer's PREFATCKDIST, the target's HITDIST and 1.5. With the table defaults that
  /// is 1.7 + 0.3 + 1.5 = 3.5 units.
  /// </summary>
  public float CloseRange(Creature observer, Creature target)
  {
    var appearance = _world.Resources.TwoDA("appearance");
    return appearance.GetFloat(observer.AppearanceType, "PREFATCKDIST", 1.7f) +
      appearance.GetFloat(target.AppearanceType, "HITDIST", 0.3f) + 1.5f;
  }

  /// <summary>
  /// Listed keeps the order in which events fire. Anything perceived but missing from it is first
  /// put at the front. The list is walked from the end, so RemoveAt does not shift entries still to
  /// be visited.
  /// </summary>
  private void Apply(Creature c, HashSet<uint> seen, HashSet<uint> heard, float range)
  {
    var state = c.Society;
    var listed = state.Listed;
    foreach (var id in state.Heard.Concat(state.Seen)) if (!listed.Contains(id)) listed.Insert(0, id);
    var pending = new List<(uint, string)>();
    var wasListed = new HashSet<uint>(listed);
    for (var i = listed.Count - 1; i >= 0; i--)
    {
      var id = listed[i];
      if (seen.Contains(id) && !state.Seen.Contains(id)) pending.Add((id, "PerceptionSeen"));
      if (heard.Contains(id) && !state.Heard.Contains(id)) pending.Add((id, "PerceptionHeard"));
      if (state.Heard.Contains(id) && !heard.Contains(id)) pending.Add((id, "PerceptionInaudible"));
      if (state.Seen.Contains(id) && !seen.Contains(id)) pending.Add((id, "PerceptionVanished"));
      // An entry leaves Listed once its creature is gone, destroyed, in another area or beyond
      // range. The events already queued for it still stand.
      if (_world.Get(id) is not Creature other || other.IsDestroyed || other.Area != c.Area ||
          Vector3.Distance(c.Position, other.Position) > range) listed.RemoveAt(i);
    }
    // Newly perceived ids are sorted by X position rounded to 2 decimals, then by descending id,
    // and get a heard notice before a seen notice.
    var newcomers = seen.Union(heard).Where(id => !wasListed.Contains(id))
      .OrderBy(id => _world.Get(id) is { } o ? MathF.Round(o.Position.X, 2) : float.MaxValue)
      .ThenByDescending(id => id).ToList();
    foreach (var id in newcomers)
    {
      if (heard.Contains(id)) pending.Add((id, "PerceptionHeard"));
      if (seen.Contains(id)) pending.Add((id, "PerceptionSeen"));
      listed.Add(id);
    }
    // The stored sets are replaced before any script runs, so notice scripts read the new state.
    state.Seen.Clear(); state.Seen.UnionWith(seen);
    state.Heard.Clear(); state.Heard.UnionWith(heard);
    foreach (var (id, key) in pending)
    {
      // Stops if a script destroyed the observer, and skips targets that no longer exist.
      if (c.IsDestroyed) break;
      if (_world.Get(id) == null) continue;
      Notice(c, id, key);
    }
  }

  /// <summary>
  /// For a player, a begun NWNX event may cancel the roll, and its Result of "1" then means
  /// success. Otherwise the Spot or Listen check decides. The outcome is passed to the event's
  /// After step as BEFORE_RESULT.
  /// </summary>
  private bool Detection(SkillSystem skills, Creature c, Creature t, bool invisible, bool spot, float dist)
  {
    var nwnx = c.IsPC ? NwnxEvent.Begin(_world, spot ? "NWNX_ON_DO_SPOT_DETECTION" : "NWNX_ON_DO_LISTEN_DETECTION", c) : null;
    if (nwnx == null) return spot ? skills.SpotSucceeds(c, t) : skills.ListenSucceeds(c, t, dist);
    nwnx.Add("TARGET", t).Add("TARGET_INVISIBLE", invisible);
    var canceled = nwnx.Before();
    var result = canceled ? nwnx.Result == "1" : spot ? skills.SpotSucceeds(c, t) : skills.ListenSucceeds(c, t, dist);
    nwnx.Add("BEFORE_RESULT", result).After();
    return result;
  }

  private bool NpcSees(Creature c, Creature t)
  {
    // The pair is ordered by id, so both directions share one entry. A hit needs both endpoints
    // within 0.5 units of the cached ones (squared distance below 0.25) and an age under 2
    // seconds.
    var key = c.Id < t.Id ? (c.Id, t.Id) : (t.Id, c.Id);
    var (a, b) = c.Id < t.Id ? (c.Position, t.Position) : (t.Position, c.Position);
    var now = _world.Time;
    if (_sightCache.TryGetValue(key, out var cached) && now - cached.Item3 < SightCacheSeconds
        && Vector3.DistanceSquared(cached.Item1, a) < 0.25f && Vector3.DistanceSquared(cached.Item2, b) < 0.25f)
      return cached.Item4;
    var visible = LineOfSight.Between(_world, c, t);
    _sightCache[key] = (a, b, now, visible);
    return visible;
  }

  private bool PlayerSees(Creature c, Creature t)
  {
    var area = c.Area;
    if (area == null || !ReferenceEquals(t.Area, area)) return false;
    var key = c.Id < t.Id ? (c.Id, t.Id) : (t.Id, c.Id);
    var (a, b) = c.Id < t.Id ? (c.Position, t.Position) : (t.Position, c.Position);
    var now = _world.Time;
    var state = PlayerSightFor(area);
    // Unlike the NPC cache, this one reuses a result only for identical positions and unchanged
    // walkmesh and sight versions, and a hit refreshes UsedAt so pruning keeps it.
    if (state.Pairs.TryGetValue(key, out var cached) && cached.A == a && cached.B == b
        && cached.WalkmeshVersion == area.Walkmesh.Version && cached.SightVersion == state.Version)
    {
      state.Pairs[key] = cached with { UsedAt = now };
      return cached.Clear;
    }
    PlayerSightQueries++;
    var visible = LineOfSight.Between(_world, c, t);
    state.Pairs[key] = new(a, b, area.Walkmesh.Version, state.Version, now, visible);
    return visible;
  }

  private const int SanctuaryNone = 0;
  private const int SanctuaryHidesSight = 1;
  private const int SanctuaryHidesAll = 2;

  /// <summary>Whether this attacker has a failed save recorded against the target's sanctuary
  /// (see <see cref="Sanctuary"/>); nothing is rolled here.</summary>
  public bool SanctuaryBars(Creature attacker, Creature target)
  {
    // True if any sanctuary effect on the target has a stored entry for this attacker that is not
    // a pass.
    foreach (var e in Effects(target))
      if (e.Type == EffectSanctuary &&
          _sanctuarySaves.TryGetValue((attacker.Id, e.UniqueId != 0 ? e.UniqueId : e.GetHashCode()), out var count)
          && count != SanctuarySaved)
        return true;
    return false;
  }

  /// <summary>
  /// Player observers are never affected. A failed save at 0 moves to 1 once the target has been
  /// perceived, and 1 moves to 2, one step per pass. So the observer first loses sight and then
  /// skips the target entirely. The highest value over all sanctuary effects is returned, with a
  /// pass counting as 1.
  /// </summary>
  private int Sanctuary(Creature c, Creature t)
  {
    if (c.IsPC) return SanctuaryNone;
    var state = SanctuaryNone;
    foreach (var e in Effects(t))
    {
      if (e.Type != EffectSanctuary) continue;
      // Same-faction perceivers ignore the effect, per the original server's UpdatePerception.
      if (_world.Factions.ReputationOf(c, t) > RangesLong) continue;
      var key = (c.Id, e.UniqueId != 0 ? e.UniqueId : e.GetHashCode());
      if (!_sanctuarySaves.TryGetValue(key, out var count)) count = SanctuarySave(c, t, e, key);
      else if (count is SanctuaryNone or SanctuaryHidesSight)
      {
        // Register 0 only counts on once the target has been seen or heard.
        if (count == SanctuaryHidesSight || c.Society.Seen.Contains(t.Id) || c.Society.Heard.Contains(t.Id))
          _sanctuarySaves[key] = ++count;
      }
      state = Math.Max(state, count == SanctuarySaved ? SanctuaryHidesSight : count);
    }
    return state;
  }

  /// <summary>Whether this observer's Will save against the sanctuary was a failure. The save is
  /// rolled at most once per observer and effect, exactly as the perception pass does it.</summary>
  public bool SanctuaryFailedNow(Creature c, Creature t)
  {
    // Rolls only for effects with no stored entry, and reports true if any sanctuary effect on the
    // target is not passed.
    if (c.IsPC) return false;
    var failed = false;
    foreach (var e in Effects(t))
    {
      if (e.Type != EffectSanctuary) continue;
      if (_world.Factions.ReputationOf(c, t) > RangesLong) continue;
      var key = (c.Id, e.UniqueId != 0 ? e.UniqueId : e.GetHashCode());
      if (!_sanctuarySaves.TryGetValue(key, out var count)) count = SanctuarySave(c, t, e, key);
      failed |= count != SanctuarySaved;
    }
    return failed;
  }

  /// <summary>Rolls the Will save EffectSanctuary asks for (DC 10 unless its first int says
  /// otherwise) and remembers what it counts for; a failure leaves registers counting, 0/1.</summary>
  private int SanctuarySave(Creature c, Creature t, Effect e, (uint, long) key)
  {
    var dc = e.Ints.Length > 0 ? e.Ints[0] : RangesLong;
    var passed = Rules.CreatureRules.SavingThrow(_world, c, 3 /* SAVING_THROW_WILL */, 0, t);
    // A natural 20 always passes and a natural 1 always fails. Otherwise d20 plus the save result
    // must reach the DC, for example 8 + 3 = 11 against 10 passes.
    var d = Random.Shared.Next(1, 21);
    var passes = d == 20 || d != 1 && d + passed >= dc;
    var seen = c.Society.Seen.Contains(t.Id) || c.Society.Heard.Contains(t.Id);
    // A failure starts counting at 1 if the target is already seen or heard, else at 0.
    _sanctuarySaves[key] = passes ? SanctuarySaved : seen ? SanctuaryHidesSight : SanctuaryNone;
    // Only a player-controlled master gets the roll printed.
    if (_world.Get<Creature>(c.Master) is { IsPC: true } master)
      _world.Output?.SendMessage(master, $"{c.Name.Resolve(_world.Resources.Talk)} : Will Save : *{(passes ? "success" : "failure")}* : ({d} + {passed} = {d + passed} vs. DC: {dc})");
    return _sanctuarySaves[key];
  }

  /// <summary>Effects as perception sees them: a linked effect is perceived with its parent.</summary>
  public static IEnumerable<Effect> Effects(GameObject o)
  {
    // Walks depth-first: each effect comes before its linked effects, and their links follow
    // recursively.
    foreach (var e in o.Effects)
    {
      yield return e;
      foreach (var l in Linked(e)) yield return l;
    }
  }

  private static IEnumerable<Effect> Linked(Effect e)
  {
    foreach (var l in e.Linked)
    {
      yield return l;
      foreach (var x in Linked(l)) yield return x;
    }
  }

  public static bool Has(GameObject o, int effectType)
  {
    foreach (var e in Effects(o)) if (e.Type == effectType) return true;
    return false;
  }

  /// <summary>
  /// Results are cached on the creature under a key packing row, appearance and the combat flag.
  /// They are recomputed when any of these changes or when no range is stored yet (NaN).
  /// </summary>
  public void Ranges(Creature c, out float sight, out float hearing)
  {
    var state = c.Society;
    var row = c.IsPC ? RangesPlayer : c.PerceptionRange;
    var inCombat = !c.IsPC && c.InCombat;
    var key = row & 0xFF | (c.AppearanceType & 0x3FFFFF) << 8 | (inCombat ? 0x40000000 : 0);
    if (state.RangesRow != key || float.IsNaN(state.SightRange))
    {
      var (s, h) = RowRanges(c, row);
      // In combat, the row's ranges are replaced by row 10's when the row's sight is at least row
      // 10's, and otherwise by row 13's. Example: a sight of 20 against 40 in row 10 takes row 13.
      if (inCombat)
      {
        var (s2, h2) = RowRanges(c, RangesLong);
        (s, h) = s >= s2 ? (s2, h2) : RowRanges(c, RangesMonster);
      }
      state.SightRange = s; state.HearingRange = h;
      state.RangesRow = key;
    }
    sight = state.SightRange; hearing = state.HearingRange;
  }

  private (float, float) RowRanges(Creature c, int row)
  {
    var ranges = _world.Resources.TwoDA("ranges");
    // An empty ranges table gives 20 for both ranges. A negative or missing column falls back to
    // the appearance's PERCEPTIONDIST row (default 9), and then to 20.
    if (ranges.RowCount == 0) return (20, 20);
    var primary = ranges.GetFloat(row, "PrimaryRange", -1);
    var secondary = ranges.GetFloat(row, "SecondaryRange", -1);
    if (primary < 0 || secondary < 0)
    {
      var appearance = _world.Resources.TwoDA("appearance").GetInt(c.AppearanceType, "PERCEPTIONDIST", 9);
      if (primary < 0) primary = ranges.GetFloat(appearance, "PrimaryRange", 20);
      if (secondary < 0) secondary = ranges.GetFloat(appearance, "SecondaryRange", 20);
    }
    return (primary, secondary);
  }
}
