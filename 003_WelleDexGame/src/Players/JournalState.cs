namespace WelleDex.Game.Players
{
    /// <summary>A player's journal entry for one quest tag.</summary>
    public sealed class JournalState
    {
        /// <summary>
        /// Required, so every entry is created with its tag.
        /// </summary>
        public required string Tag;
        /// <summary>
        /// State, Day and Time hold the latest entry; older ones go to Earlier.
        /// </summary>
        public int State;
        public int Day;
        public int Time;
        /// <summary>Earlier entries for the same tag.</summary>
        public List<(int State, int Day, int Time)> Earlier = new List<(int, int, int)>();
    }
}
