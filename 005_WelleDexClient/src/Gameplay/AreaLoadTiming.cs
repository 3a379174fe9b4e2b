/*
 * Collects timings for one area load: Begin clears the marks and totals and restarts the clock,
 * Mark and Phase record elapsed times or block durations, Add sums named costs, and End adds a
 * "ready" mark, stops the clock and prints one line. Every recorder checks that the clock is
 * running, so calls before Begin or after End record nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;

namespace WelleDex.Client.Gameplay;

public static class AreaLoadTiming
{
	private static readonly Stopwatch Clock = new();
	private static readonly List<(string Mark, double Ms)> Marks = [];
	private static string _area = "";

	/// <summary>Per-name cost and count summed through Add; printed with a '*' after the name.</summary>
	private static readonly Dictionary<string, (double Ms, int Count)> Totals = [];

	public static void Begin(string area)
	{
		_area = area;
		Marks.Clear();
		Totals.Clear();
		Clock.Restart();
	}

	public static void Mark(string mark)
	{
		if (Clock.IsRunning)
			Marks.Add((mark, Clock.Elapsed.TotalMilliseconds));
	}

	public static bool Running => Clock.IsRunning;

	public static void Add(string name, double ms)
	{
		if (!Clock.IsRunning)
			return;
		// For example, Add("x", 2) then Add("x", 3) leaves (5, 2), which End prints as "x* 5/2".
		Totals[name] = Totals.TryGetValue(name, out var t) ? (t.Ms + ms, t.Count + 1) : (ms, 1);
	}

	/// <summary>Times a block and records its duration as a mark named with a trailing '+'.</summary>
	public static IDisposable Phase(string name) => new Scope(name);

	private sealed class Scope(string name) : IDisposable
	{
		private readonly double _start = Clock.Elapsed.TotalMilliseconds;
		public void Dispose()
		{
			// A scope disposed after End records nothing, because End stops the clock.
			if (Clock.IsRunning)
				Marks.Add(($"{name}+", Clock.Elapsed.TotalMilliseconds - _start));
		}
	}

	public static void End()
	{
		if (!Clock.IsRunning)
			return;
		Mark("ready");
		Clock.Stop();
		GD.Print($"[client] area {_area} " + string.Join(", ", Marks.Select(m => $"{m.Mark} {m.Ms:0}")) + " ms" +
				 (Totals.Count > 0 ? " (" + string.Join(", ", Totals.Select(t => $"{t.Key}* {t.Value.Ms:0}/{t.Value.Count}")) + ")" : ""));
	}
}
