using System.Runtime.CompilerServices;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Nwnx;

/// <summary>
/// Change detection for the calendar events: hour, day, month and year changes, and entering
/// dawn or dusk. An event fires only when something listens for it.
/// </summary>
public static class NwnxCalendar
{
	/// <summary>
	/// The table is weakly keyed, so a world's last-seen time goes away with the World.
	/// </summary>
	private static readonly ConditionalWeakTable<World, Last> _last = new();

	public static void Check(World world)
	{
		var clock = world.Clock;
		var last = _last.GetValue(world, _ => new Last());

		// An Hour of -1 marks a world never checked. Its first check records the time and fires
		// nothing.
		if (last.Hour < 0) { Remember(last, clock); return; } // first check: nothing to compare with

		if (last.Hour == clock.Hour && last.Day == clock.Day && last.Month == clock.Month && last.Year == clock.Year) return;

		// Remember before firing: a script can advance the clock from inside a handler, and the
		// nested check must compare against what was shown rather than re-fire the same change.
		int oldHour = last.Hour, oldDay = last.Day, oldMonth = last.Month, oldYear = last.Year;
		Remember(last, clock);

		// Every field that changed fires, in this order. A year rollover at midnight fires hour,
		// day, month and year.
		if (oldHour != clock.Hour) Fire(world, "NWNX_ON_CALENDAR_HOUR", oldHour, clock.Hour);
		if (oldDay != clock.Day) Fire(world, "NWNX_ON_CALENDAR_DAY", oldDay, clock.Day);
		if (oldMonth != clock.Month) Fire(world, "NWNX_ON_CALENDAR_MONTH", oldMonth, clock.Month);
		if (oldYear != clock.Year) Fire(world, "NWNX_ON_CALENDAR_YEAR", oldYear, clock.Year);

		// dawn and dusk fire on entering the configured hour
		if (oldHour != clock.Hour && clock.Hour == clock.DawnHour)
			NwnxEvent.Begin(world, "NWNX_ON_CALENDAR_DAWN", world.Module)?.Fire();
		if (oldHour != clock.Hour && clock.Hour == clock.DuskHour)
			NwnxEvent.Begin(world, "NWNX_ON_CALENDAR_DUSK", world.Module)?.Fire();
	}

	private static void Remember(Last last, GameClock k)
	{
		last.Hour = k.Hour;
		last.Day = k.Day;
		last.Month = k.Month;
		last.Year = k.Year;
	}

	private static void Fire(World world, string name, int old, int now)
	{
		NwnxEvent.Begin(world, name, world.Module)?.Add("OLD", old).Add("NEW", now).Fire();
	}

	private sealed class Last
	{
		public int Hour = -1;
		public int Day;
		public int Month;
		public int Year;
	}
}
