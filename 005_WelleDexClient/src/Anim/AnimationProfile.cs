using System;
using System.Collections.Generic;

namespace WelleDex.Client.Anim;

/// <summary>
/// Which clip plays in each movement state, the movement speeds, and per-clip transition values.
/// </summary>
public sealed class AnimationProfile
{
	public string Idle = "pause1";
	public string Walk = "walk";
	public string Run = "run";
	public string CombatIdle = "";
	public string CombatWalk = "";
	public string ItemReady = "";

	public float WalkSpeed = 1.8f;
	public float RunSpeed = 3.5f;
	public string UpperBodyRoot = "torso_g";
	/// <summary>
	/// Keys match ignoring letter case, so "Walk" and "walk" address the same transition entry.
	/// </summary>
	public Dictionary<string, float> Transitions = new(StringComparer.OrdinalIgnoreCase);
}
