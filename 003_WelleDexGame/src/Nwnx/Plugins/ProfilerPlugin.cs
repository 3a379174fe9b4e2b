namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>Port of NWNX_Profiler. WelleDex exports no metrics, so PushPerfScope is consumed but recorded
/// nowhere; instead, scopes are counted so PopPerfScope can report an unmatched Pop rather than letting the
/// stack drift silently.</summary>
internal static class ProfilerPlugin
{
	private const string P = "Profiler";
	private const string Reason = "WelleDex exports no metrics; perf scopes are not recorded";

	[NwnxFunc(P, "PushPerfScope")]
	private static void Push(NwnxCall n)
	{
		// Arguments are discarded because the scope is never recorded.
		n.PopAll();
		n.ReportUnsupported(Reason);
		// The counter lives on the invalid object's state, so every script shares one depth.
		var state = n.State(0x7F000000u);
		state["profiler:depth"] = NwnxValue.Int(state.TryGetValue("profiler:depth", out var d) && d.Value is int i ? i + 1 : 1);
	}

	[NwnxFunc(P, "PopPerfScope")]
	private static void Pop(NwnxCall n)
	{
		var state = n.State(0x7F000000u);
		var depth = state.TryGetValue("profiler:depth", out var d) && d.Value is int i ? i : 0;
		if (depth <= 0) n.Registry.Log($"[nwnx] {P}: PopPerfScope without a matching PushPerfScope" + (n.Thread is not null ? $" (in {n.Thread.Program.Name})" : ""));
		// Clamped at zero so an unmatched Pop doesn't make the next Push/Pop pair look unbalanced.
		state["profiler:depth"] = NwnxValue.Int(Math.Max(0, depth - 1));
	}
}
