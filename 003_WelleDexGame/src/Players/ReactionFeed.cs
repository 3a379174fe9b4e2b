using WelleDex.Game.Objects;

namespace WelleDex.Game.Players
{
    /// <summary>
    /// Sends each connected player, every half second, how the creatures in their area react to them.
    /// Only changed reactions are sent; a player new to an area gets a complete snapshot marked as a reset.
    /// </summary>
    public sealed class ReactionFeed : IWorldSystem
    {
        private const float Interval = 0.5f;
        /// <summary>
        /// The reactions a client can show for a creature.
        /// </summary>
        public const int Neutral = 0, Friendly = 1, Hostile = 2;

        private readonly World _world;
        private float _timer;
        private readonly Dictionary<uint, (uint Area, Dictionary<uint, int> Sent)> _players =
            new Dictionary<uint, (uint Area, Dictionary<uint, int> Sent)>();

        public ReactionFeed(World world) => _world = world;

        public int Order => 101;

        public void Step(float dt)
        {
            // Reaching zero resets the timer to Interval instead of adding it, so one long frame
            // gives one send, not a burst. With no Output the timer stays expired and sending
            // starts on the first step after Output appears.
            _timer -= dt;
            if (_timer > 0f || _world.Output == null) return;
            _timer = Interval;

            // Players missing from this pass lose their record below, so a returning player gets a
            // fresh snapshot with reset.
            var seen = new HashSet<uint>();
            foreach (var pc in _world.ConnectedPCs)
            {
                // Marked seen before the area check, so a player between areas keeps their record.
                seen.Add(pc.Id);
                var area = pc.Area;
                if (area == null)
                    continue; // between areas: the snapshot waits for arrival
                // a new area starts from an empty record, so every creature in it is sent
                bool fresh = !_players.TryGetValue(pc.Id, out var state) || state.Area != area.Id;
                if (fresh)
                    _players[pc.Id] = state = (area.Id, new Dictionary<uint, int>());
                var update = new Dictionary<string, object?>();
                // creatures only
                foreach (var obj in area.Objects)
                {
                    if (!(obj is Creature c) || c == pc || c.IsDestroyed)
                        continue;
                    var reaction = Of(c, pc);
                    if (state.Sent.TryGetValue(c.Id, out var sent) && sent == reaction)
                        continue;
                    state.Sent[c.Id] = reaction;
                    // Keys are id strings because the payload map is keyed by string.
                    update[c.Id.ToString()] = reaction;
                }
                // Sent even when the area has no other creatures, so the client still learns its
                // old state is void.
                if (fresh)
                    update["reset"] = true;
                if (update.Count > 0)
                    _world.Output.Notify("reactions", pc, update, pc);
            }
            foreach (var gone in _players.Keys.Where(id => !seen.Contains(id)).ToList())
                _players.Remove(gone);
        }

        /// <summary>The reaction the player sees for this creature.</summary>
        public int Of(Creature c, Creature pc)
        {
            var reputation = _world.Factions.ReputationOf(c, pc);
            // Example: reputation 5 gives Hostile, or Neutral for a player-controlled creature
            // that PvP does not allow; 11 gives Friendly only within the same faction; -1 gives
            // Neutral.
            if (reputation < 0) return Neutral;
            if (reputation > 10)
                return _world.Factions.FactionOf(c) == _world.Factions.FactionOf(pc) ? Friendly : Neutral;
            if (_world.ControllingPlayer(c) != null && !_world.PvpAllows(pc, c)) return Neutral;
            return Hostile;
        }
    }
}
