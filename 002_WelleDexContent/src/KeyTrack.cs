namespace WelleDex.Content;

/// <summary>Time/value keys for one emitter parameter.</summary>
public sealed class KeyTrack
{
    public float[] Times = [];

    /// <summary>Values, interleaved: Width floats per key.</summary>
    public float[] Values = [];
    public int Width = 1;

    /// <summary>One column at time t. Before the first key the value holds at
    /// the first key and after the last at the last: the timeline extends, it
    /// doesn't loop.</summary>
    public float Sample(float t, int column = 0)
    {
        if (Times.Length == 0) return 0;
        if (t <= Times[0]) return Values[column];
        for (var i = 1; i < Times.Length; i++)
        {
            if (t > Times[i]) continue;
            var span = Times[i] - Times[i - 1];
            // Equal times give a zero span, so the later key's value is taken instead of dividing
            // by zero. Keys (0, 2) and (1, 6) give 3 at t = 0.25.
            var f = span > 1e-6f ? (t - Times[i - 1]) / span : 1f;
            return Values[(i - 1) * Width + column]
                 + (Values[i * Width + column] - Values[(i - 1) * Width + column]) * f;
        }
        return Values[(Times.Length - 1) * Width + column];
    }

    public float Max(int column = 0)
    {
        var max = float.MinValue;
        for (var i = 0; i < Times.Length; i++) max = Math.Max(max, Values[i * Width + column]);
        // An empty track reports 0, not float.MinValue.
        return Times.Length == 0 ? 0 : max;
    }
}
