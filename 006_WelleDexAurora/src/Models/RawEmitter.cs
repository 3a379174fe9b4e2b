namespace WelleDex.Aurora.Models;

/// <summary>Authored emitter state, for model-packet tests: every field a consumer may act on.</summary>
public sealed class RawEmitter
{
    public string Node = "";
    /// <summary>
    /// Header fields as text. Flags appear both as the hex word and as one 0/1 entry per named bit.
    /// </summary>
    public SortedDictionary<string, string> Fields = new();
    /// <summary>Controller name -> (row count, values of the first row).</summary>
    public SortedDictionary<string, (int Rows, float[] First)> Controllers = new();
    /// <summary>Every row of every controller some animation drives: (animation, controller, rows, times, values).</summary>
    public List<(string Animation, string Controller, int Rows, float[] Times, float[][] Values)> Animated = new();
}
