namespace WelleDex.Game.Players
{
    /// <summary>
    /// The client's own account of itself: its build, the SHA1 of its build, the platform and language,
    /// its device properties, and its latency.
    /// </summary>
    public sealed class ClientInfo
    {
        public bool Relayed;

        /// <summary>
        /// Fixed starting values that stand until something assigns the client's own.
        /// </summary>
        public int BuildMajor = 8193;
        public int BuildMinor = 37;
        public int BuildPostfix = 17;
        public string BuildSha1 = "";
        public int Platform = 2;
        public int Language = 0;
        /// <summary>
        /// Ordinal keys, so property names differing only in case are separate entries.
        /// </summary>
        public readonly Dictionary<string, int> DeviceProperties =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// The client's latency in milliseconds, raw and smoothed.
        /// </summary>
        public int LatencyMs;
        public int LatencySmoothedMs;
    }
}
