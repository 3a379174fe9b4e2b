/*
 * Every quarter second, builds for each connected PC a label for each creature it knows in its
 * area (shown name, player name, damage level) and sends the client only the labels that changed
 * since the last pass. Per-session State remembers what was sent; creatures no longer visible are
 * sent as null, and an area change starts a fresh State and adds a reset flag. Sessions no longer
 * connected are dropped at the end of each pass.
 */
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Players;

/// <summary>Mirrors floating creature names and PCs' player names to clients,
/// leaving NWN's unreliable floating-text path unused.</summary>
public sealed class CreatureLabelFeed : IWorldSystem
{
    private readonly World _world;
    private readonly Dictionary<PlayerSession, State> _players = new();
    private float _timer;

    public CreatureLabelFeed(World world) => _world = world;
    public int Order => 102;

    public void Step(float dt)
    {
        _timer -= dt;
        // When there is no output the timer is not reset, so the pass runs on the first step where
        // output exists.
        if (_timer > 0.0f || _world.Output == null)
            return;
        _timer = 0.25f;
        var connected = new HashSet<PlayerSession>();
        foreach (var viewer in _world.ConnectedPCs)
        {
            if (viewer.Player is not { } viewerSession)
                continue;
            connected.Add(viewerSession);
            if (viewer.Area is not { } area)
            {
                _players.Remove(viewerSession);
                continue;
            }
            var changedArea = !_players.TryGetValue(viewerSession, out var player) ||
                              player.Area != area.Id;
            if (changedArea)
                _players[viewerSession] = player = new State { Area = area.Id };
            var patch = new Dictionary<string, object?>();
            var visible = new HashSet<uint>();
            foreach (var creature in area.Objects.OfType<Creature>())
            {
                // DM-undetectable creatures are skipped unless the viewer is a DM or is the
                // creature's DM owner.
                if (creature.IsDestroyed || !viewerSession.Known.Contains(creature.Id) ||
                    creature.IsDMUndetectable && !viewerSession.IsDM &&
                        creature.DMOwner != viewerSession)
                    continue;
                visible.Add(creature.Id);
                var name = PlayerPlugin.ShownName(_world, creature, viewer,
                    creature.DisplayName(_world.Resources.Talk));
                var playerName = creature.Player?.PlayerName ?? "";
                if (creature.IsPC)
                    (name, playerName) = RenamePlugin.Shown(_world, creature, viewer, name, playerName);
                var label = new Label(name, playerName,
                    DamageLevel(_world, creature));
                // Label is a record, so this compares by value and an unchanged label is not
                // resent.
                if (player.Sent.TryGetValue(creature.Id, out var sent) && sent == label)
                    continue;
                player.Sent[creature.Id] = label;
                patch[creature.Id.ToString()] = label;
            }
            foreach (var id in player.Sent.Keys.Where(id => !visible.Contains(id)).ToList())
            {
                player.Sent.Remove(id);
                patch[id.ToString()] = null;
            }
            if (changedArea)
                patch["reset"] = true;
            if (patch.Count > 0)
                _world.Output.Notify("creature-labels", viewer, patch, viewer);
        }
        foreach (var stale in _players.Keys.Where(p => !connected.Contains(p)).ToList())
            _players.Remove(stale);
    }

    /// <summary>
    /// The health band from HealthLevel, passed through ObrizaPlugin.ShiftDamageLevel.
    /// </summary>
    public static int DamageLevel(World world, Creature c)
        => ObrizaPlugin.ShiftDamageLevel(world, c, HealthLevel(world, c));

    /// <summary>
    /// Bands run from 0 (at least 95% of max) to 4 (under 25%), with 5 for dead; temporary hit
    /// points count as health, and long math keeps the products from overflowing. With max 40 and
    /// 30 hp: 3000 &lt; 3800, then 120 &gt;= 120, so band 1. Max is clamped to at least 1.
    /// </summary>
    private static int HealthLevel(World world, Creature c)
    {
        if (c.IsDead)
            return 5;
        long hp = CreatureRules.CurrentHitPoints(world, c) + CreatureRules.TemporaryHitPoints(c);
        long max = Math.Max(1, c.MaxHitPoints);
        if (hp * 100 >= max * 95) return 0;
        if (hp * 4 >= max * 3) return 1;
        if (hp * 2 >= max) return 2;
        if (hp * 4 >= max) return 3;
        return 4;
    }

    private sealed class State
    {
        public uint Area;
        public readonly Dictionary<uint, Label> Sent = new();
    }

    public sealed record Label(string name, string playerName, int damageLevel);
}
