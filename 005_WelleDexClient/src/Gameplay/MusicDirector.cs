using System;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The music rules as data. A module names three tracks: day or night in the
/// background, and battle for as long as battle music is on and the module has
/// a battle track. A track change fades the playing track out before the next
/// one starts; a finished background track waits out the module's repeat delay
/// before it plays again, while a finished battle track restarts at once.
/// </summary>
public sealed class MusicDirector
{
    /// Cross-fade duration in seconds. Also added to the delay after leaving a
    /// battle track before the background track starts again.
    public const double FadeSeconds = 0.85;

    public const double DayNightFadeSeconds = 10.0;
    private string _day = "";
    private string _night = "";
    private string _battle = "";
    private string _battleStinger = "";
    /// <summary>
    /// This is the clock as last set; _nightChanged records a flip that no Update has seen yet.
    /// </summary>
    private bool _night_;
    private bool _battleOn;
    /// Seconds of silence between repeats of a background track.
    private double _delay;
    /// Whether the playing track was started as battle music.
    private bool _trackIsBattle;
    /// <summary>
    /// Only a real flip sets this, and the next Update clears it, so only that Update can choose
    /// the long day/night fade.
    /// </summary>
    private bool _nightChanged;
    /// <summary>
    /// Countdown before a background track may start; battle tracks skip it.
    /// </summary>
    private double _wait;
    private bool _restart;
    private bool _backgroundOn = true;

    private string _track = "";
    /// Seconds left in a fade-out of the current track: -1 while nothing is
    /// fading.
    private double _fade = -1.0;
    /// How long the current fade runs: the quick 0.85 s, or the 10 s day/night
    /// fade.
    private double _fadeLength = FadeSeconds;
    /// The battle stinger waiting to be taken after leaving a battle track, or "".
    private string _stinger = "";

    /// The track that should be playing right now: a battle track if the module
    /// has one and the flag is set (battle beats day/night), otherwise the day or
    /// night track. "" if no track should be playing at all.
    private string Desired() => BattleDesired() ? _battle : !_backgroundOn ? "" : _night_ ? _night : _day;

    /// Whether battle music is on and the module has a battle track.
    private bool BattleDesired() => _battleOn && _battle.Length > 0;

    private void Start(string track, bool battle)
    {
        _track = track;
        _trackIsBattle = battle;
        _fade = -1.0;
        // Starting silence ("") asks for no restart.
        _restart = track.Length > 0;
    }

    /// <summary>The track playing now, or "" for silence.</summary>
    public string Track => _track;

    /// <summary>Current fade gain: 1 while nothing is fading, falling to 0 over
    /// the fade.</summary>
    public float Gain => _fade < 0
        ? 1f
        : (float)Math.Clamp(_fade / _fadeLength, 0.0, 1.0);

    /// <summary>True while a battle track is playing.</summary>
    public bool BattlePlaying => _track.Length > 0 && _trackIsBattle;

    /// <summary>Whether the track has to be started from the beginning; reading
    /// it clears it.</summary>
    public bool TakeRestart()
    {
        bool r = _restart;
        _restart = false;
        return r;
    }

    /// <summary>The stinger waiting to play after leaving a battle track, if
    /// any; reading it clears it.</summary>
    public string TakeStinger()
    {
        string s = _stinger;
        _stinger = "";
        return s;
    }

    /// <summary>Start the director on a new module. <paramref name="isNight"/> is
    /// the clock at the moment of entry; "" means a track is absent.</summary>
    public void Enter(string day, string night, string battle,
        string battleStinger, double delaySeconds, bool isNight)
    {
        _day = day;
        _night = night;
        _battle = battle;
        _battleStinger = battleStinger;
        // A negative delay counts as none.
        _delay = Math.Max(0, delaySeconds);
        _night_ = isNight;
        _backgroundOn = true;
        _battleOn = false;
        _fade = -1.0;
        _wait = 0.0;
        _stinger = "";
        // Battle is off on entry, so the day or night track starts at once, with no wait and no
        // fade.
        Start(Desired(), BattleDesired());
    }

    /// <summary>Replace the tracks without stopping whatever is playing.</summary>
    public void SetTracks(string day, string night, string battle, string battleStinger)
    {
        _day = day;
        _night = night;
        _battle = battle;
        _battleStinger = battleStinger;
    }

    /// <summary>Replace only the background repeat delay.</summary>
    public void SetDelay(double seconds) => _delay = Math.Max(0, seconds);

    /// <summary>Switch between the day and night tracks; a change fades over
    /// <see cref="DayNightFadeSeconds"/>.</summary>
    public void SetNight(bool night)
    {
        if (night != _night_) _nightChanged = true;
        _night_ = night;
    }

    /// <summary>Mute the background tracks as distinct from battle music.</summary>
    public void SetBackground(bool on)
    {
        // Turning the background back on drops any remaining repeat wait.
        if (on && !_backgroundOn) _wait = 0.0;
        _backgroundOn = on;
    }

    /// <summary>Battle music takes priority over background music while on.
    /// Switching it off while a battle track plays stops that track, queues the
    /// battle stinger and waits the delay plus <see cref="FadeSeconds"/> before
    /// the background track starts.</summary>
    public void SetBattle(bool on)
    {
        if (_battleOn == on) return;
        _battleOn = on;
        // The battle track is cut off rather than faded, so the stinger plays in its place. With a
        // 30 s delay, the background returns after 30.85 s.
        if (!on && _trackIsBattle && _track.Length > 0)
        {
            _stinger = _battleStinger;
            _track = "";
            _fade = -1.0;
            _wait = _delay + FadeSeconds;
        }
    }

    /// <summary>Advance the gap timer and the fade by dt seconds. <paramref
    /// name="finished"/> tells the director the playing track's audio has run
    /// out. Day and night tracks repeat after the module's delay, and battle
    /// tracks restart at once.</summary>
    public void Update(double dt, bool finished)
    {
        if (_fade >= 0.0)
        {
            _fade -= dt;
            // While the fade runs nothing else is decided, including a finished flag from the
            // outgoing track.
            if (_fade > 0.0) return;
            _fade = -1.0;      // the faded-out track: silence, then the next one
            _track = "";
            // The fade itself was the gap, so the next track waits for nothing more.
            _wait = 0.0;
        }
        // A battle track restarts when it ends; a day/night track repeats only
        // after the module's delay.
        if (_track.Length > 0 & finished)
        {
            // The battle track is kept and restarted; a change of track is picked up on a later
            // Update.
            if (_trackIsBattle) { _restart = true; return; }
            else { _track = ""; _wait = _delay; }
        }

        string desired = Desired();
        // A change between battle and background music fades even when both
        // name the same file.
        bool battle = BattleDesired();
        if (_track.Length > 0)
        {
            // The comparison ignores case, so names that differ only in case do not interrupt the
            // music.
            if (!string.Equals(desired, _track, StringComparison.OrdinalIgnoreCase)
                || battle != _trackIsBattle)
            {
                // The long fade applies only to a night flip into background music; entering or
                // leaving battle uses the quick fade. Gain divides by _fadeLength, so the length
                // is fixed when the fade starts.
                _fadeLength = _nightChanged && !battle && _backgroundOn ? DayNightFadeSeconds : FadeSeconds;
                _fade = _fadeLength;
            }
            // The flag is consumed even when no fade starts, for example when the day and night
            // tracks are the same file.
            _nightChanged = false;
        }
        else
        {
            // A flip during silence just starts the new track, without a fade.
            _nightChanged = false;
            if (desired.Length == 0) return;
            // The wait begins counting down in the same Update that saw the track finish.
            if (!battle && _wait > 0.0)
            {
                _wait -= dt;
                if (_wait > 0.0) return;
            }
            // Any leftover wait is dropped, including when a battle track starts without waiting.
            _wait = 0.0;
            Start(desired, battle);
        }
    }
}
