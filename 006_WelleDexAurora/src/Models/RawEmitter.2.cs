/*
 * Holds raw emitter data for one node: case-insensitive text fields, controller row counts with
 * their times, and animated entries with value rows.
 */
namespace WelleDex.Aurora.Models;

public sealed class RawEmitter
{
    public string Node = "";
    public readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (int Rows, float[] Times)> Controllers = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<(string Name, string Node, int Rows, float[] Times, float[][] Values)> Animated = [];
}
