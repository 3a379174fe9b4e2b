using WelleDex.Game.WorldObjects;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>
/// A model's visual transform channels, keyed by scope and transform. Set accepts an elapsed head-start so a
/// channel can resume mid-animation.
/// </summary>
public sealed class VisualTransformSet
{
    /// <summary>Transform ids.</summary>
    public const int Scale = 10, RotateX = 21, RotateY = 22, RotateZ = 23, TranslateX = 31, TranslateY = 32, TranslateZ = 33, AnimationSpeed = 40;

    /// <summary>The default scope.</summary>
    public const int ScopeBase = 0;
    /// <summary>
    /// One channel per scope and transform pair. Set replaces any existing channel.
    /// </summary>
    private readonly Dictionary<(int Scope, int Transform), VisualTransform> _channels = new();

    public bool IsEmpty => _channels.Count == 0;

    public IEnumerable<int> Scopes => _channels.Keys.Select(k => k.Scope).Distinct();

    /// <summary>
    /// Negative elapsed counts as 0. The start is moved back so the channel reads elapsed seconds
    /// in.
    /// </summary>
    public void Set(int scope, int transform, float from, float to, int lerp, float duration, int behavior, int repeats, double now, double elapsed = 0)
        => _channels[(scope, transform)] = new VisualTransform
        {
            From = from, To = to, LerpType = lerp, LerpDuration = duration, Behavior = behavior, Repeats = repeats,
            StartTime = now - Math.Max(0, elapsed), PauseWithGame = false,
        };

    /// <summary>scope -1: every scope.</summary>
    public void Clear(int scope)
    {
        // Matching keys are copied to a list first, because the dictionary cannot change while it
        // is being enumerated.
        if (scope == -1) _channels.Clear();
        else foreach (var key in _channels.Keys.Where(k => k.Scope == scope).ToList()) _channels.Remove(key);
    }

    /// <summary>
    /// Without a channel, the transform's default value is returned.
    /// </summary>
    public float Value(int scope, int transform, double now) => _channels.TryGetValue((scope, transform), out var vt) ? vt.ValueAt(now) : VisualTransform.Default(transform);

    public VisualPose Pose(int scope, double now)
        => new(Value(scope, Scale, now), Value(scope, RotateX, now), Value(scope, RotateY, now), Value(scope, RotateZ, now), Value(scope, TranslateX, now), Value(scope, TranslateY, now), Value(scope, TranslateZ, now), Value(scope, AnimationSpeed, now));

    /// <summary>Any channel still animating, timed channels within their duration, looping ones always.</summary>
    public bool Animating(double now) => _channels.Values.Any(vt => vt.LerpType != 0 && vt.LerpDuration > 0 && (vt.Repeats < 0 || now - vt.StartTime < vt.LerpDuration * (vt.Repeats + 1) + .05));
}
