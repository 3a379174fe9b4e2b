/*
 * Holds dealt and immunity amounts per damage type, plus resistance, reduction and plot.
 */
namespace WelleDex.Game.Rules;

/// <summary>Amounts per damage type.</summary>
public sealed class DamageBreakdown
{
	public readonly Dictionary<int, int> Dealt = new();
	public readonly Dictionary<int, int> Immunity = new();
	public int Resistance, Reduction;
	public bool Plot;
}
