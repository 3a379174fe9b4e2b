namespace WelleDex.Client.Gameplay;

/// <summary>
/// A toggle that can be flipped from a closure (a virtual pad button that runs
/// on release) and also consumed as a hold (a controller button polled every
/// frame) without one swallowing the other.  A double-tap within
/// <see cref="Threshold"/> latches it; the next tap releases it.
/// </summary>
public sealed class TapLatch
{
    /// <summary>Whether the latch is on.</summary>
    public bool Latched { get; private set; }

    /// <summary>Time, in the caller's seconds, of the last unanswered tap.</summary>
    private double _lastPress = double.NegativeInfinity;

    /// <summary>Gap between taps that still counts as a double-tap.  Public for
    /// tests; nobody edits it between frames.</summary>
    public double Threshold = 0.20;

    /// <summary>Record a tap.</summary>
    public void Press(double now)
    {
        // Any tap while latched releases the latch. It also forgets the last press, so the
        // releasing tap cannot begin a new double-tap.
        if (Latched) { Latched = false; _lastPress = double.NegativeInfinity; return; }
        // Taps at 1.00 and 1.15 latch with the 0.20 threshold; taps at 1.00 and 1.25 do not. The
        // first tap never latches, because the last press starts at negative infinity.
        if (now - _lastPress <= Threshold) { Latched = true; _lastPress = double.NegativeInfinity; return; }
        _lastPress = now;
    }

    /// <summary>Forget everything, as leaving the mode or the module does --
    /// a mode that survives into the next module is one nobody switched on.</summary>
    public void Reset() { Latched = false; _lastPress = double.NegativeInfinity; }

    /// <summary>Active while latched or held.</summary>
    public bool Active(bool held) => Latched | held;
}
