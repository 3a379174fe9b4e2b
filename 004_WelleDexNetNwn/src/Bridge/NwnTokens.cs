using WelleDex.Content;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Chat tokens resolved against what the server sent - each player's name,
/// race, classes, deity and alignment, the game clock and custom tokens.
/// </summary>
public sealed class NwnTokens(INwnBridgeData data)
{
    private readonly INwnBridgeData _data = data;
    private readonly Dictionary<uint, Who> _who = new();
    private readonly Dictionary<int, string> _custom = new();

    /// <summary>
    /// Clock values hold until the server sends the time: noon, month 1, day.
    /// </summary>
    public int Hour = 12;
    public int Minute;
    public int Month = 1;
    public int Year;
    public bool IsDay = true;

    /// <summary>The record for player <paramref name="id"/>, made on first use.</summary>
    public Who Of(uint id)
    {
        // Every id asked for is stored, so the map grows until Forget.
        if (!_who.TryGetValue(id, out var who)) _who[id] = who = new Who();
        return who;
    }

    public void SetCustom(int number, string value) => _custom[number] = value;

    /// <summary>
    /// Drops what is known of <paramref name="id"/>; a player with a name keeps it,
    /// but loses the confirmed identity, race and classes.
    /// </summary>
    public void Forget(uint id)
    {
        if (!_who.TryGetValue(id, out var who)) return;
        // A record without a player name is dropped outright; a named one keeps its name, gender,
        // deity and alignment and resets only identity, race and classes.
        if (who.PlayerName.Length == 0)
            _who.Remove(id);
        else
        {
            who.Known = false;
            who.Race = -1;
            who.Classes = [];
        }
    }

    /// <summary>
    /// Text without '&lt;' skips token work. An unknown target resolves against a blank record that
    /// is not stored.
    /// </summary>
    public string Resolve(string text, uint target, bool markup = true, int gender = 0) =>
        text.IndexOf('<') < 0
            ? text
            : TextTokens.Replace(text, new Subject(this, _who.GetValueOrDefault(target) ?? new Who(), gender), markup);

    /// <summary>One player: everything an utterance by them names.</summary>
    public sealed class Who
    {
        /// <summary>The declared gender; 0 until answered.</summary>
        public int Gender;
        public string FirstName = "";
        public string LastName = "";
        public string PlayerName = "";

        /// <summary>
        /// Whether the server has confirmed this player's identity; until then the
        /// gender passed to <see cref="Resolve"/> stands in for <see cref="Gender"/>.
        /// </summary>
        public bool Known;
        /// <summary>The <c>racialtypes</c> row, -1 until known.</summary>
        public int Race = -1;
        /// <summary>The declared subrace text.</summary>
        public string Subrace = "";
        public string Deity = "";
        /// <summary>
        /// Alignment axes start at the midpoint, 50.
        /// </summary>
        public int GoodEvil = 50, LawChaos = 50;

        /// <summary>(class row, level) pairs in declaration order - the first is "the class".</summary>
        public List<(int Row, int Level)> Classes = [];
    }

    private sealed class Subject(NwnTokens tokens, Who who, int gender) : ITokenSubject
    {
        /// <summary>The talk-table text a 2da cell's strref names, or "" when there is none.</summary>
        private string Cell(string table, int row, string column) =>
            row >= 0 && uint.TryParse(tokens._data.TwoDA(table, row, column), out var strRef)
                ? tokens._data.Text(strRef, 0)
                : "";

        public string FirstName => who.FirstName;
        public string LastName => who.LastName;
        /// <summary>
        /// Trim keeps a missing first or last name from leaving a stray space.
        /// </summary>
        public string FullName => (who.FirstName + " " + who.LastName).Trim();
        public string PlayerName => who.PlayerName;

        public string ClassName(string column) =>
            who.Classes.Count > 0 ? Cell("classes", who.Classes[0].Row, column) : "";

        public string RaceName(string column) => Cell("racialtypes", who.Race, column);

        public string Subrace => who.Subrace;
        public string Deity => who.Deity;
        /// <summary>
        /// Sums every class's level: (row 4, level 3) and (row 8, level 2) give 5.
        /// </summary>
        public int Level => who.Classes.Sum(c => c.Level);
        public bool Female => (who.Known ? who.Gender : gender) == 1;
        public int GoodEvil => who.GoodEvil;
        public int LawChaos => who.LawChaos;
        public bool IsDay => tokens.IsDay;
        public int Hour => tokens.Hour;
        public int Minute => tokens.Minute;
        public int Year => tokens.Year;
        public int Month => tokens.Month;

        public string Custom(int number) => tokens._custom.GetValueOrDefault(number, "");
    }
}
