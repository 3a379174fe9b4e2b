/*
 * Every tenth of a second, sends each connected PC the seen and heard state of each creature it
 * knows in its area, diffing against what was last sent in a per-session State. Read yields null
 * whenever the marks do not apply, and that null is stored and compared like any other value.
 * Creatures that leave the known set are sent as null, a change of area or of controlled creature
 * adds a reset flag, and Invalidate or disconnection discards a session's State so the next pass
 * starts over.
 */
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Skills;
using WelleDex.Game.Society;

namespace WelleDex.Game.Players;

/// <summary>Mirrors NWN's seen and heard marks to clients.</summary>
public sealed class CreatureVisibilityFeed : IWorldSystem
{
    private readonly World _world;
    private readonly Dictionary<PlayerSession, State> _players = [];
    private float _timer;

    public CreatureVisibilityFeed(World world) => _world = world;
    public int Order => 103;
    /// <summary>
    /// The next pass treats this session as new and sends a reset.
    /// </summary>
    public void Invalidate(PlayerSession player) => _players.Remove(player);

    public static Visibility? Read(World world, Creature viewer, Creature target)
    {
        // Null unless the viewer is a live non-DM PC outside a cutscene whose perception data is
        // for its current area, and the target is a live non-PC, non-DM creature in the same area
        // that the viewer does not always perceive.
        if (viewer.Area is null || viewer.Area != target.Area || viewer.Society.PerceptionArea != viewer.Area.Id ||
            !viewer.IsPC || viewer.IsDMAvatar || viewer.InCutscene ||
            SocietyService.IsDead(viewer) || target.IsPC || target.IsDMAvatar ||
            SocietyService.IsDead(target) ||
            world.System<SkillSystem>().AlwaysPerceives(viewer, target)) return null;
        return new(viewer.Society.Seen.Contains(target.Id), viewer.Society.Heard.Contains(target.Id));
    }

    public void Step(float dt)
    {
        _timer -= dt;
        if (_timer > 0.0f || _world.Output == null) return;
        _timer = 0.1f;
        var connected = new HashSet<PlayerSession>();
        foreach (var viewer in _world.ConnectedPCs)
        {
            if (viewer.Player is not { } viewerSession) continue;
            connected.Add(viewerSession);
            if (viewer.Area is not { } area) _players.Remove(viewerSession);
            else
            {
                var changed = !_players.TryGetValue(viewerSession, out var player) ||
                              player.Area != area.Id || player.Viewer != viewer.Id;
                if (changed) _players[viewerSession] = player = new State { Area = area.Id, Viewer = viewer.Id };
                var patch = new Dictionary<string, object?>();
                var present = new HashSet<uint>();
                foreach (var target in area.Objects.OfType<Creature>())
                {
                    if (target.IsDestroyed || !viewerSession.Known.Contains(target.Id) ||
                        target.IsDMUndetectable && !viewerSession.IsDM &&
                            target.DMOwner != viewerSession) continue;
                    present.Add(target.Id);
                    var visibility = Read(_world, viewer, target);
                    // Null entries count: a creature that stays without marks is sent once and
                    // then skipped.
                    if (player.Sent.TryGetValue(target.Id, out var sent) && sent == visibility) continue;
                    player.Sent[target.Id] = visibility;
                    patch[target.Id.ToString()] = visibility;
                }
                foreach (var id in player.Sent.Keys.Where(id => !present.Contains(id)).ToArray())
                {
                    player.Sent.Remove(id);
                    patch[id.ToString()] = null;
                }
                if (changed) patch["reset"] = true;
                if (patch.Count > 0) _world.Output.Notify("creature-visibility", viewer, patch, viewer);
            }
        }
        foreach (var stale in _players.Keys.Where(p => !connected.Contains(p)).ToArray())
            _players.Remove(stale);
    }

    private sealed class State
    {
        public uint Area;
        public uint Viewer;
        public readonly Dictionary<uint, Visibility?> Sent = new();
    }

    /// <param name="seen">Whether the viewer's seen list contains the target.</param>
    /// <param name="heard">Whether the viewer's heard list contains the target.</param>
    public sealed record Visibility(bool seen, bool heard);
}
