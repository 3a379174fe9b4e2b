using WelleDex.Game.Objects;

namespace WelleDex.Game.Players
{
    /// <summary>
    /// The targeting cursor for a spell or feat: the shape, the target flags, the footprint size and
    /// the range.
    /// </summary>
    public sealed class SpellTargetingData
    {
        /// <summary>
        /// The spell or feat being targeted; -1 when none.
        /// </summary>
        public int Spell = -1, Feat = -1;
        /// <summary>
        /// Shape and Flags are stored as given; this class neither checks nor combines them.
        /// </summary>
        public int Shape;
        public int Flags;
        public float SizeX, SizeY, Range;
    }
}
