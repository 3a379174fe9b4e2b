/*
 * Tracks how game objects regard each other as a 0–100 reputation, and keeps a game calendar and
 * clock of 12 months with 28 days each. FactionTable resolves each object to a faction id and
 * reads faction-to-faction values from a table that Load or LoadStandard fills. It then layers
 * per-creature standings and timed personal adjustments on top of those values. ReputationOf
 * combines these layers, and the enemy, friend and neutral tests compare its result with HostileTo
 * and FriendFrom. GameClock turns real seconds into game milliseconds and normalises the date and
 * time after every change.
 */
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;

namespace WelleDex.Game;

public sealed class FactionTable
{
    public const int PlayerFaction = 0;

    public const int Hostile = 1;

    public const int Commoner = 2;

    public const int Merchant = 3;

    public const int Defender = 4;

    /// <summary>
    /// Ids at or above this value belong to parties. NewPartyFaction hands them out in order, and
    /// FactionReputation folds them onto faction 0.
    /// </summary>
    public const int FirstPartyFaction = 100000;
    /// <summary>
    /// Values 0..10 count as enemy, 90..100 count as friend, and everything between is neutral.
    /// </summary>
    public const int HostileTo = 10;
    public const int FriendFrom = 90;
    public bool Fallback { get; private set; }
    public World World { get; internal set; }
    /// <summary>
    /// With no World, time stays at 0, so decaying adjustments never age.
    /// </summary>
    private double Now => World?.Time ?? 0;


    public static bool IsPartyFaction(int faction) => faction >= FirstPartyFaction;

    public bool IsValidFaction(int id) => IsPartyFaction(id) || id >= 0 && id < Factions.Count;

    /// <summary>
    /// Returns null for null input and for object types not listed below.
    /// </summary>
    public int? FactionOf(GameObject o)
    {
        switch (o)
        {
            case null:
                return null;
            case Creature c:
                return c.IsPC && World != null ? PartyService.Of(World).Ensure(c) : NpcFaction(c.Faction);
        }

        // An override from SetObjectFaction wins over the template's Faction field, whose default
        // differs by object type.
        if (_objectFaction.TryGetValue(o.Id, out int f)) return f;
        return o switch
        {
            Placeable p => (int)p.Template.GetInt("Faction", 2),
            Door d => (int)d.Template.GetInt("Faction", 2),
            Encounter e => (int)e.Template.GetInt("Faction", 1),
            Store s => (int)s.Template.GetInt("Faction", 3),
            Trigger _ => 1,
            _ => null,
        };
    }

    public void SetObjectFaction(GameObject o, int faction)
    {
        if (o is Creature c) c.Faction = faction;
        else _objectFaction[o.Id] = faction;
    }

    /// <summary>
    /// Returns -1 when either side is missing or destroyed, and 50 when a faction can't be
    /// resolved. Otherwise it returns the base reputation plus the source's personal adjustments
    /// toward the target, clamped to 0..100.
    /// </summary>
    public int ReputationOf(GameObject source, GameObject target)
    {
        if (source == null || target == null || source.IsDestroyed || target.IsDestroyed) return -1;
        int? sf = FactionOf(source);
        int? tf = FactionOf(target);
        if (sf == null || tf == null) return 50;
        if (source == target) return 100;
        // An NPC under a type-23 effect created by the target counts as a full friend. So does a
        // master and its direct henchman, in either direction.
        if (source is Creature c && !c.IsPC && target is Creature && CharmedBy(c, target.Id)) return 100;
        if (source is Creature { Master: var a } && target is Creature t && (a == t.Id || t.Master == source.Id)) return 100;
        // A party member sees an NPC through that NPC's view of it, so the call recurses once with
        // the roles swapped. The swapped source is not a party, so the recursion stops there. Then
        // the member's own adjustments are added; e.g. the target sees the source at 20 and the
        // member has +15, giving 35.
        if (IsPartyFaction(sf.Value) && !IsPartyFaction(tf.Value)) return Math.Clamp(ReputationOf(target, source) + PersonalSum(source.Id, target.Id), 0, 100);
        return Math.Clamp(BaseReputation(sf.Value, tf.Value, target) + PersonalSum(source.Id, target.Id), 0, 100);
    }

    private static bool CharmedBy(Creature c, uint charmer)
    {
        foreach (Effect e in c.Effects)
            if (e.Type == 23 && e.Creator == charmer) return true;
        return false;
    }

    public int BaseReputation(int sf, int tf, GameObject target)
    {
        if (sf == tf) return FactionReputation(sf, tf);
        bool sPC = IsPartyFaction(sf), tPC = IsPartyFaction(tf);
        // Two different parties are neutral to each other.
        if (sPC && tPC) return 50;
        if (sPC) return FactionReputation(tf, sf);
        // A per-creature standing set by Adjust or SetStanding overrides the faction table for
        // that PC only.
        if (tPC && target != null && _pcStanding.TryGetValue((sf, target.Id), out int pc)) return pc;
        return FactionReputation(sf, tf);
    }

    public bool IsEnemyOf(GameObject source, GameObject target)
    {
        int r = ReputationOf(source, target);
        // Unlike IsEnemy, the -1 for a missing or destroyed object is not treated as an enemy
        // here.
        return r >= 0 && r <= HostileTo;
    }

    public bool IsFriendOf(GameObject source, GameObject target) => ReputationOf(source, target) >= FriendFrom;

    public bool IsNeutralTo(GameObject source, GameObject target)
    {
        int r = ReputationOf(source, target);
        return r > HostileTo && r < FriendFrom;
    }

    /// <summary>
    /// Shifts how sourceMember's faction sees the target's faction. Plot members, party sources and
    /// same-faction pairs change nothing and return false.
    /// </summary>
    public bool Adjust(GameObject target, GameObject sourceMember, int adjustment)
    {
        int? a = FactionOf(sourceMember), b = FactionOf(target);
        if (a == null || b == null || sourceMember.Plot || IsPartyFaction(a.Value) || a == b) return false;
        if (IsPartyFaction(b.Value))
        {
            if (target is not Creature { IsPC: true }) return false;
            // Toward a party, only the PC itself gets a new standing, starting from its current
            // one; e.g. 50 with an adjustment of -30 stores 20.
            _pcStanding[(a.Value, target.Id)] = Math.Clamp(BaseReputation(a.Value, b.Value, target) + adjustment, 0, 100);
        }
        else SetFactionReputation(a.Value, b.Value, FactionReputation(a.Value, b.Value) + adjustment);
        return true;
    }

    public void SetStanding(int faction, Creature creature, int value, World world = null)
    {
        value = Math.Clamp(value, 0, 100);
        // Falls back to the creature's raw Faction field when FactionOf yields null.
        int subject = FactionOf(creature) ?? creature.Faction;
        if (subject == faction) return;
        if (IsPartyFaction(subject)) _pcStanding[(faction, creature.Id)] = value;
        else if (world == null) SetFactionReputation(faction, subject, value);
        else
        {
            // Begin may return null, and the value is then stored without any event.
            NwnxEvent e = NwnxEvent.Begin(world, "NWNX_ON_SET_NPC_FACTION_REPUTATION", world.Module)
                ?.Add("FACTION_ID", subject).Add("SUBJECT_FACTION_ID", faction)
                .Add("PREVIOUS_REPUTATION", FactionReputation(faction, subject)).Add("NEW_REPUTATION", value);
            // When Before returns true, the old value is kept, but After still runs.
            if (e?.Before() == true) { e.After(); return; }
            // A result that parses as an integer replaces the requested value and is clamped again
            // to 0..100.
            if (e != null && e.HasResult && int.TryParse(e.Result, out int r)) value = Math.Clamp(r, 0, 100);
            SetFactionReputation(faction, subject, value);
            // NEW_REPUTATION is refreshed so that After reports the value actually stored.
            e?.Add("NEW_REPUTATION", value).After();
        }
    }

    public int Standing(int faction, Creature creature) => BaseReputation(faction, FactionOf(creature) ?? creature.Faction, creature);

    /// <summary>
    /// Runs backwards so that RemoveAt doesn't shift entries still to be visited; expired entries
    /// are pruned as a side effect.
    /// </summary>
    private int PersonalSum(uint source, uint target)
    {
        if (!_personalAdj.TryGetValue((source, target), out var list)) return 0;
        double now = Now;
        double total = 0;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            PersonalAdjustment a = list[i];
            if (!a.Decays)
            {
                total += a.Amount;
                continue;
            }
            // Scripted entries fade over a fixed 180 seconds and also end at their Duration, so
            // each one lives min(Duration, 180) seconds.
            if (a.Scripted && now - a.Start >= a.Duration) { list.RemoveAt(i); continue; }
            double remain = a.Duration <= 0 ? 0 : 1 - (now - a.Start) / (a.Scripted ? 180 : a.Duration);
            if (remain <= 0) { list.RemoveAt(i); continue; }
            if (a.Scripted)
            {
                // Scripted fades move in whole percent steps, rounded up; e.g. Amount -100 at 90
                // seconds gives step 50 and adds -50.
                int step = (int)Math.Ceiling((now - a.Start) * 100 / 180);
                total += a.Amount - a.Amount * step / 100;
            }
            else total += a.Amount * remain;
        }
        // An empty list drops its key, so HasPersonal then reports false.
        if (list.Count == 0) _personalAdj.Remove((source, target));
        return (int)Math.Round(total, MidpointRounding.AwayFromZero);
    }

    public void SetTemporary(GameObject source, GameObject target, int value, bool decays, double duration)
    {
        if (source == target) return;
        int r = ReputationOf(source, target);
        if (r < 0) return;
        // The amount is the gap from the current reputation, with personal entries included, so
        // the total reads value right afterwards; e.g. 30 now and value 80 gives +50. Entries
        // stack rather than replace each other.
        int amount = value - r;
        if (amount == 0 && !decays) return;
        if (!_personalAdj.TryGetValue((source.Id, target.Id), out var list))
            _personalAdj[(source.Id, target.Id)] = list = [];
        list.Add(new PersonalAdjustment { Amount = amount, Decays = decays && duration > 0, Start = Now, Duration = duration });
    }

    public void SetScriptedTemporary(GameObject source, GameObject target, int value, bool decays, double duration)
    {
        if (source is Creature { IsPC: true } && target is Creature { IsPC: true })
        {
            SetTemporary(source, target, value, decays, duration);
            return;
        }
        // Past this point only NPC sources in a different faction from the target remain.
        if ((source as Creature)?.IsPC == true || source == target || FactionOf(source) == FactionOf(target)) return;
        if (ReputationOf(source, target) < 0) return;
        // Only 100 and 0 map exactly; any other value becomes -50. The new entry replaces every
        // earlier entry for this pair.
        int amount = value switch { 100 => 100, 0 => -100, _ => -50 };
        _personalAdj[(source.Id, target.Id)] = [new PersonalAdjustment { Amount = amount, Scripted = true, Decays = decays && duration > 0, Start = Now, Duration = duration }];
    }

    public void ClearPersonal(uint source, uint target) => _personalAdj.Remove((source, target));

    /// <summary>
    /// PersonalSum runs first to prune expired entries, so the key check sees only live ones,
    /// including entries that net to zero.
    /// </summary>
    public bool HasPersonal(uint source, uint target) => PersonalSum(source, target) != 0 || _personalAdj.ContainsKey((source, target));

    public void Forget(uint id)
    {
        // Keys are copied with ToList before removal so the dictionary isn't changed while it is
        // being enumerated.
        foreach ((uint, uint) k in _personalAdj.Keys.Where(k => k.Item1 == id || k.Item2 == id).ToList()) _personalAdj.Remove(k);
        foreach ((int, uint) k in _pcStanding.Keys.Where(k => k.Item2 == id).ToList()) _pcStanding.Remove(k);
        _objectFaction.Remove(id);
    }

    private sealed class PersonalAdjustment
    {
        public int Amount; public bool Decays, Scripted; public double Start, Duration;
    }

    public sealed record Faction(int Id, string Name, int Parent, bool Global);

    public readonly List<Faction> Factions = [];
    /// <summary>
    /// Keyed (toward, of), and the value is how faction "of" sees faction "toward". Every read and
    /// write uses this order.
    /// </summary>
    private readonly Dictionary<(int, int), int> _rep = [];
    private int _nextPartyFaction = FirstPartyFaction;
    /// <summary>
    /// Maps standard index 0..3 to the ids of the Hostile, Commoner, Merchant and Defender factions
    /// in the current layout.
    /// </summary>
    private int[] _standard = [1, 2, 3, 4];
    private readonly Dictionary<(uint, uint), List<PersonalAdjustment>> _personalAdj = [];
    private readonly Dictionary<(int, uint), int> _pcStanding = [];
    private readonly Dictionary<uint, int> _objectFaction = [];

    public void Load(Aurora.Resources.ResMan rm)
    {
        var repute = rm.ReadGff("repute", 2038);
        if (repute == null)
        {
            // The fallback numbers its five factions in a different order, and _standard is
            // rearranged so each index still points at the same named role.
            Fallback = true;
            string[] fb = ["PC", "Hostile", "Merchant", "Defender", "Commoner"];
            for (int i = 0; i < fb.Length; i++) Factions.Add(new Faction(i, fb[i], -1, true));
            _standard = [1, 4, 2, 3];
            for (int a = 1; a <= 4; a++)
                for (int b = 0; b <= 4; b++)
                    if (a != b) SetFactionReputation(a, b, a == 1 || b == 1 ? 0 : 100);
        }
        else
        {
            var list = repute.GetList("FactionList");
            for (int i = 0; i < list.Count; i++)
                Factions.Add(new Faction(i, list[i].GetString("FactionName", ""), (int)(uint)list[i].GetInt("FactionParentID"), list[i].GetInt("FactionGlobal") != 0));
            foreach (var rep in repute.GetList("RepList"))
                _rep[((int)rep.GetInt("FactionID1"), (int)rep.GetInt("FactionID2"))] = (int)rep.GetInt("FactionRep");
        }
    }

    public void LoadStandard()
    {
        Factions.Clear();
        _rep.Clear();
        Fallback = false;
        _standard = [1, 2, 3, 4];
        string[] names = ["PC", "Hostile", "Commoner", "Merchant", "Defender"];
        for (int i = 0; i < names.Length; i++) Factions.Add(new Faction(i, names[i], -1, true));
        for (int a = 1; a <= 4; a++)
            for (int b = 0; b <= 4; b++)
                if (a != b) SetFactionReputation(a, b, a == 1 || b == 1 ? 0 : b == 0 ? 50 : 100);
    }

    public int NewPartyFaction() => _nextPartyFaction++;
    /// <summary>
    /// Indexes outside 0..3 give -1.
    /// </summary>
    public int StandardFaction(int standard) => standard >= 0 && standard <= 3 ? _standard[standard] : -1;

    public int NpcFaction(int id)
    {
        // Only in fallback mode do ids that are negative, 0 or past the list become Hostile (1);
        // party ids always pass through.
        return Fallback && (id <= 0 || id >= Factions.Count) && !IsPartyFaction(id) ? 1 : id;
    }

    public int FactionReputation(int of, int toward)
    {
        bool selfRelation = of == toward;
        if (selfRelation && IsPartyFaction(of)) return 100;
        // Party ids collapse to faction 0, so two different parties compare as 50 below, and a
        // party reads faction 0's table entries.
        if (IsPartyFaction(of)) of = 0;
        if (IsPartyFaction(toward)) toward = 0;
        if (of == toward && !selfRelation) return 50;
        // A missing entry defaults to 100 for a faction toward itself and to 50 otherwise.
        return _rep.TryGetValue((toward, of), out int v) ? v : selfRelation ? 100 : 50;
    }

    public void SetFactionReputation(int of, int toward, int value)
        => _rep[(toward, of)] = Math.Clamp(value, 0, 100);

    public int Reputation(Creature source, Creature target) => ReputationOf(source, target);

    public void SetPersonal(Creature source, Creature target, int value)
        => SetTemporary(source, target, Math.Clamp(value, 0, 100), false, 0);

    public void ClearPersonal(Creature source, Creature target) => ClearPersonal(source.Id, target.Id);

    /// <summary>
    /// The -1 for a missing or destroyed creature counts as an enemy here.
    /// </summary>
    public bool IsEnemy(Creature source, Creature target) => Reputation(source, target) <= HostileTo;

    public bool IsFriend(Creature source, Creature target) => Reputation(source, target) >= FriendFrom;

    public bool IsNeutral(Creature source, Creature target)
    {
        int v = Reputation(source, target);
        return v > HostileTo && v < FriendFrom;
    }

    /// <summary>
    /// Returns -1 when no name matches. Otherwise the index equals the faction id, since both
    /// loaders number factions from 0.
    /// </summary>
    public int FindByName(string name) => Factions.FindIndex(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A game hour lasts MinutesPerHour real minutes, so minutes run 0..MinutesPerHour-1, while seconds
/// and milliseconds keep their real scale. A year is 336 days.
/// </summary>
public sealed class GameClock
{
    public int Minute, Second, Millisecond;

    /// <summary>
    /// Holds the fractional milliseconds left over by Advance, so many short frames still add up.
    /// </summary>
    private double _carry;

    public void Load(Aurora.Formats.GffStruct ifo)
    {
        Year = (int)ifo.GetInt("Mod_StartYear", 1372);
        Month = (int)Math.Clamp(ifo.GetInt("Mod_StartMonth", 1), 1, 12);
        Day = (int)Math.Clamp(ifo.GetInt("Mod_StartDay", 1), 1, 28);
        Hour = (int)Math.Clamp(ifo.GetInt("Mod_StartHour", 13), 0, 23);
        MinutesPerHour = (int)Math.Max(1, ifo.GetInt("Mod_MinPerHour", 2));
        DawnHour = (int)ifo.GetInt("Mod_DawnHour", 6);
        DuskHour = (int)ifo.GetInt("Mod_DuskHour", 18);
    }

    /// <summary>
    /// With the default of 2, an hour is 120,000 ms and a day is 2,880,000 ms.
    /// </summary>
    public long HourMs => MinutesPerHour * 60_000L;

    public long TimeOfDayMs => Hour * HourMs + Minute * 60_000L + Second * 1000L + Millisecond;

    /// <summary>
    /// Counts days from year 0; e.g. year 1372, month 1, day 1 is day 460,992.
    /// </summary>
    public long DayNumber => (Year * 12L + (Month - 1)) * 28L + (Day - 1);

    public long TotalMs => DayNumber * 24 * HourMs + TimeOfDayMs;

    public void Advance(double realSeconds)
    {
        _carry += realSeconds * 1000;
        long ms = (long)_carry;
        if (ms <= 0) return;
        _carry -= ms;
        AddMilliseconds(ms);
    }

    public void AddMilliseconds(long ms) => SetDayAndTime(DayNumber, TimeOfDayMs + ms);
    public void AddSeconds(long s) => AddMilliseconds(s * 1000);
    public void AddHours(long h) => AddMilliseconds(h * HourMs);

    private void SetDayAndTime(long day, long ms)
    {
        long ms2Day = 24 * HourMs;
        // DivRem truncates toward zero, so a negative offset leaves a remainder above -ms2Day, and
        // borrowing one day fixes it.
        day += Math.DivRem(ms, ms2Day, out ms);
        if (ms < 0) { ms += ms2Day; day -= 1; }
        Hour = (int)(ms / HourMs);
        ms %= HourMs;
        Minute = (int)(ms / 60000);
        ms %= 60000;
        Second = (int)(ms / 1000);
        Millisecond = (int)(ms % 1000);
        Year = (int)(day / 336);
        Month = (int)(day / 28 % 12) + 1;
        Day = (int)(day % 28) + 1;
    }

    public void SetTime(int hour, int minute, int second, int ms)
    {
        if (hour < 0 || minute < 0 || second < 0 || ms < 0) return;
        long total = ((hour * 60L + minute) * 60 + second) * 1000 + ms;
        long h = total / 3600000, m = total % 3600000 / 60000;
        // Real minutes beyond MinutesPerHour roll into extra game hours. With MinutesPerHour 2,
        // 5:03:10 gives hour 6, minute 1 and 10 seconds, which is 790,000 ms.
        long newMs = (h + m / MinutesPerHour) * HourMs + m % MinutesPerHour * 60_000 + total % 60_000;
        // A time earlier than the current one moves to the next day, so the clock never runs
        // backwards.
        SetDayAndTime(newMs < TimeOfDayMs ? DayNumber + 1 : DayNumber, newMs);
    }

    public void SetCalendar(int year, int month, int day)
    {
        long d = (year * 12L + (month - 1)) * 28L + (day - 1);
        // Dates at or before the current day are ignored, and the time of day is kept.
        if (d > DayNumber) SetDayAndTime(d, TimeOfDayMs);
    }

    /// <summary>
    /// Clamps each field without touching the date or rolling overflow into the next unit.
    /// </summary>
    public void Set(int hour, int minute, int second, int ms)
    {
        Hour = Math.Clamp(hour, 0, 23);
        Minute = Math.Clamp(minute, 0, MinutesPerHour - 1);
        Second = Math.Clamp(second, 0, 59);
        Millisecond = Math.Clamp(ms, 0, 999);
    }

    public double HourOfDay => (double)TimeOfDayMs / HourMs;

    /// <summary>
    /// The dawn and dusk hours are phases of their own, and night covers every other hour outside
    /// the day.
    /// </summary>
    public bool IsDay => Hour > DawnHour && Hour < DuskHour;

    public bool IsNight => !IsDay && !IsDawn && !IsDusk;

    public bool IsDawn => Hour == DawnHour;

    public bool IsDusk => Hour == DuskHour;

    public long TotalHours => DayNumber * 24 + Hour;

    public int Year = 1372, Month = 1, Day = 1, Hour = 13;
    public int MinutesPerHour = 2, DawnHour = 6, DuskHour = 18;
}
