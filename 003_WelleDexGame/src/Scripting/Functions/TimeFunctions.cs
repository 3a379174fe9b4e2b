/*
 * Reads the world clock for scripts and lets them move it. The time and calendar getters return
 * the clock's fields directly, and the day-phase flags come back as 1 or 0. Both setters record
 * the clock's total milliseconds and apply the change, then run the calendar check. Finally, they
 * hand the difference in seconds to the world's SkipTime.
 */
namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// The world's calendar.
/// </summary>
static class TimeFunctions
{
    [NwFunc("GetTimeHour")]        static object Hour(Call c)        { return c.World.Clock.Hour; }
    [NwFunc("GetTimeMinute")]      static object Minute(Call c)      { return c.World.Clock.Minute; }
    [NwFunc("GetTimeSecond")]      static object Second(Call c)      { return c.World.Clock.Second; }
    [NwFunc("GetTimeMillisecond")] static object Millisecond(Call c) { return c.World.Clock.Millisecond; }

    [NwFunc("GetCalendarYear")]    static object Year(Call c)        { return c.World.Clock.Year; }
    [NwFunc("GetCalendarMonth")]   static object Month(Call c)       { return c.World.Clock.Month; }
    [NwFunc("GetCalendarDay")]     static object Day(Call c)         { return c.World.Clock.Day; }

    [NwFunc("GetIsDay")]           static object IsDay(Call c)       { return c.World.Clock.IsDay ? 1 : 0; }
    [NwFunc("GetIsNight")]         static object IsNight(Call c)     { return c.World.Clock.IsNight ? 1 : 0; }
    [NwFunc("GetIsDawn")]          static object IsDawn(Call c)      { return c.World.Clock.IsDawn ? 1 : 0; }
    [NwFunc("GetIsDusk")]          static object IsDusk(Call c)      { return c.World.Clock.IsDusk ? 1 : 0; }

    [NwFunc("SetTime")]
    static object SetTime(Call c)
    {
        var clock = c.World.Clock;
        long before = clock.TotalMs;
        clock.SetTime(c.I(0), c.I(1), c.I(2), c.I(3));
        Nwnx.NwnxCalendar.Check(c.World);
        // The difference is converted from milliseconds to seconds. For example, a change of
        // 7,200,000 ms passes 7200.0, and a backwards change passes a negative number.
        c.World.SkipTime((clock.TotalMs - before) / 1000.0);   // absorb the jump, not a one-second-per-second run
        return null;
    }

    [NwFunc("SetCalendar")]
    static object SetCalendar(Call c)
    {
        var clock = c.World.Clock;
        long before = clock.TotalMs;
        // Year, month and day come from arguments 0 to 2. The before/after measurement is the same
        // as in SetTime.
        clock.SetCalendar(c.I(0), c.I(1), c.I(2));
        Nwnx.NwnxCalendar.Check(c.World);
        c.World.SkipTime((clock.TotalMs - before) / 1000.0);
        return null;
    }
}
