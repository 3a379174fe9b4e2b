using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The module's looping ambient track, as data. A change of track fades the
/// playing one out before the next one starts. Gain is the fade times the
/// track's volume on a 0-127 scale.
/// </summary>
public sealed class AmbientDirector
{
    /// Fade-out of the outgoing track at every switch.
    public const double FadeSeconds = 6.0;

    private string _want = "";
    /// <summary>The resource playing right now: "" between tracks.</summary>
    private string _playing = "";
    private int _wantVolume = 127;
    private bool _restart;
    private bool _on = true;

    /// <summary>Seconds left in a fade-out: -1 while nothing is fading.</summary>
    private double _fade = -1.0;

    /// <summary>The resource playing right now, or "" for silence.</summary>
    public string Playing => _playing;

    /// <summary>
    /// Entry switches straight to the track with no fade, even if another track is playing.
    /// </summary>
    public void Enter(string resource, int volume)
    {
        _want = resource;
        _wantVolume = volume;
        _on = true;
        _fade = -1.0;
        _playing = resource;
        _restart = resource.Length > 0;
    }

    /// <summary>
    /// This only records the request; Update does the fade and the switch. The volume reaches Gain
    /// at once, even for the outgoing track.
    /// </summary>
    public void Set(string resource, int volume, bool on)
    {
        _want = resource;
        _wantVolume = volume;
        _on = on;
    }

    public bool TakeRestart()
    {
        bool r = _restart;
        _restart = false;
        return r;
    }

    /// <summary>
    /// Halfway through a fade at volume 64, the gain is 0.5 * 64/127, about 0.25.
    /// </summary>
    public float Gain => (_fade < 0 ? 1f : (float)Math.Clamp(_fade / FadeSeconds, 0.0, 1.0))
        * Math.Clamp(_wantVolume, 0, 127) / 127f;

    /// <summary>Advance the fade and start the next track.</summary>
    public void Update(double dt)
    {
        // Turning the ambient off makes the desired track empty, so the playing one fades out.
        string desired = _on ? _want : "";
        if (_fade >= 0.0)
        {
            _fade -= dt;
            if (_fade > 0.0) return;
            _fade = -1.0;      // the faded-out track: silence, then the next one
            _playing = "";
        }
        if (_playing.Length > 0)
        {
            if (!string.Equals(desired, _playing, StringComparison.OrdinalIgnoreCase))
                _fade = FadeSeconds;
            return;
        }
        if (desired.Length == 0) return;       // silence, and it stays silent
        // There is no fade-in: a new track starts at full gain.
        _playing = desired;
        _restart = true;
    }
}
