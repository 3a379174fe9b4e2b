using WelleDex.Game.Objects;

namespace WelleDex.Game.Players
{
    /// <summary>
    /// Per-player visibility overrides for objects. One value per (target, player); a row filed under the
    /// invalid object id applies to every player.
    /// </summary>
    public sealed class VisibilityOverrides : IWorldSystem
    {
        public const int Default = -1, Visible = 0, HiddenAlways = 1, DMOnly = 2,
                         AlwaysVisible = 3, AlwaysVisibleDMOnly = 4;

        private readonly Dictionary<uint, Dictionary<uint, int>> _byTarget =
            new Dictionary<uint, Dictionary<uint, int>>();

        /// <summary>
        /// Only destroyed objects are purged; an object removed without being destroyed keeps its
        /// overrides. A destroyed creature is also dropped as a viewer from every row, and rows
        /// left empty go. ToList lets rows be removed while looping.
        /// </summary>
        public VisibilityOverrides(World world) => world.ObjectRemoved += o =>
        {
            if (!o.IsDestroyed || _byTarget.Count == 0) return;
            _byTarget.Remove(o.Id);
            if (o is Creature)
                foreach (var (target, rows) in _byTarget.ToList())
                    if (rows.Remove(o.Id) && rows.Count == 0) _byTarget.Remove(target);
        };

        /// <summary>
        /// Nothing to step; state changes only through Set and object removal.
        /// </summary>
        public void Step(float dt) {}

        public bool Any => _byTarget.Count > 0;
        /// <summary>
        /// Only the player's own value; the target-wide fallback is applied by For.
        /// </summary>
        public int Get(uint player, uint target) =>
            _byTarget.TryGetValue(target, out var t) && t.TryGetValue(player, out var v) ? v : Default;

        public void Set(uint player, uint target, int value)
        {
            // Default deletes the entry and drops an emptied row, so no empty rows linger and Any
            // stays accurate.
            if (value == Default)
            {
                if (_byTarget.TryGetValue(target, out var t) && t.Remove(player) && t.Count == 0)
                    _byTarget.Remove(target);
                return;
            }
            if (!_byTarget.TryGetValue(target, out var row))
                _byTarget[target] = row = new Dictionary<uint, int>();
            // Filing under 0x7F000000u sets the target-wide value that For falls back to.
            row[player] = value;
        }

        /// <summary>What a player sees: their own row, then the target-wide one, then the default.</summary>
        public int For(uint player, uint target) =>
            _byTarget.TryGetValue(target, out var t)
            ? t.TryGetValue(player, out var own) ? own : t.TryGetValue(0x7F000000u, out var all) ? all : Default
            : Default;

        /// <summary>
        /// Whether <paramref name="target"/> is hidden from this player's view; null when no override decides it.
        /// </summary>
        public bool? Hidden(uint player, bool viewerIsDM, uint target) => For(player, target) switch
        {
            HiddenAlways => true,
            DMOnly => viewerIsDM ? null : true,
            AlwaysVisible => false,
            AlwaysVisibleDMOnly => !viewerIsDM,
            _ => null,
        };
    }
}
