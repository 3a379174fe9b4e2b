/*
 * Drives a Godot node's area music, battle stinger and ambient loop through three
 * AudioStreamPlayer children, while MusicDirector and AmbientDirector decide what should sound.
 * Area track and ambient numbers are rows in the "ambientmusic" and "ambientsound" 2DA tables;
 * rows are turned into resource names before they reach the directors. Configure must run first:
 * until it sets _configured, _Process and Refresh do nothing. Script keys, day/night and combat
 * state feed Refresh, which pushes every remembered input again. Apply then copies the directors'
 * restart, stinger and gain state onto the players.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WorldFx = WelleDex.Client.Views.WorldFx;
using WelleDex.Net;

namespace WelleDex.Client.Audio;

/// <summary>
/// Area music and ambience. The scheduling lives in <see cref="MusicDirector"/> and
/// <see cref="AmbientDirector"/>.
/// </summary>
public partial class AreaAudio : Node
{
    public required AudioLoader Loader;
    public required ResMan Resources;
    public const float MusicLevelDb = 0f;

    readonly MusicDirector _director = new();
    readonly AmbientDirector _ambience = new();

    AudioStreamPlayer _music;
    AudioStreamPlayer _stinger;       // battle sting plays over the track
    AudioStreamPlayer _ambient;       // water, wind
    /// <summary>
    /// Set by the music player's Finished signal and cleared in _Process once the director has seen
    /// it, so one finish is reported once.
    /// </summary>
    bool _finished;                   // the current track has played through

    // The inputs, remembered from the last area so a script can change one and have the
    // rest hold. LoadArea sends them whole; a script sends only what it changed.
    bool _configured;
    int _dayTrack, _nightTrack, _battleTrack;
    int _dayAmbient, _nightAmbient;
    /// <summary>
    /// Volumes are on a 0 to 127 scale and are clamped to it whenever they are taken from an area
    /// or a script.
    /// </summary>
    int _dayAmbientVolume = 127, _nightAmbientVolume = 127;
    bool _musicOn = true, _ambientOn = true;
    bool _scriptBattle, _autoBattle;
    bool _isNight;
    double _musicDelay;

    public override void _Ready()
    {
        _music = new AudioStreamPlayer { Name = "Music", Bus = "Music", VolumeDb = MusicLevelDb };
        _stinger = new AudioStreamPlayer { Name = "Stinger", Bus = "Music", VolumeDb = MusicLevelDb };
        _ambient = new AudioStreamPlayer { Name = "Ambient", Bus = "Ambient" };
        AddChild(_music);
        AddChild(_stinger);
        AddChild(_ambient);

        _music.Finished += () => _finished = true;
    }

    public void Stop()
    {
        _music.Stop();
        _stinger.Stop();
        _ambient.Stop();
        _music.Stream = null;
        _ambient.Stream = null;
        // With _configured false, _Process and Refresh return early until the next Configure.
        _configured = false;
        _autoBattle = false;
    }

    public void Configure(LoadAreaMessage area)
    {
        // Players are stopped before the new area's inputs replace the old ones, so nothing from
        // the previous area keeps sounding.
        _music.Stop();
        _stinger.Stop();
        _ambient.Stop();

        TakeArea(area);

        _director.Enter(Row("ambientmusic", _dayTrack), Row("ambientmusic", _nightTrack),
            Row("ambientmusic", _battleTrack), Stinger(_battleTrack), _musicDelay, _isNight);
        // Turning ambience off is expressed by passing an empty resource name.
        _ambience.Enter(_ambientOn ? AmbientResource : "", AmbientVolume);
        _configured = true;
        Apply();
    }

    /// <summary>
    /// A row of 0 or below means no track and yields an empty name; otherwise the "Resource" column
    /// of that row is used.
    /// </summary>
    string Row(string table, int row) => row <= 0 ? "" : Resources.TwoDA(table).Get(row, "Resource");

    string Stinger(int row) => row <= 0 ? "" : Resources.TwoDA("ambientmusic").Get(row, "Stinger1");

    public override void _Process(double delta)
    {
        if (!_configured)
        {
            return;
        }

        // The finish flag is cleared right after it is passed on, so a single Finished signal is
        // not reported on later frames.
        _director.Update(delta, _finished);
        _finished = false;
        _ambience.Update(delta);
        Apply();
    }

    void Apply()
    {
        if (_director.TakeRestart())
        {
            // An empty track leaves Stream null, so nothing is played.
            _music.Stream = _director.Track.Length > 0 ? Loader.Get(_director.Track) : null;
            if (_music.Stream != null)
            {
                _music.Play();
            }
        }

        if (_director.Track.Length == 0 && _music.Playing)
        {
            _music.Stop();
        }

        // Gain is linear and floored at 0.0001 so LinearToDb never receives zero; at that floor
        // the music sits at -80 dB below MusicLevelDb.
        _music.VolumeDb = MusicLevelDb + Mathf.LinearToDb(Math.Max(0.0001f, _director.Gain));

        var sting = _director.TakeStinger();
        // The stinger has its own player, so it sounds over the music without replacing the music
        // stream.
        if (sting != null && sting.Length > 0)
        {
            AudioStream stream = Loader.Get(sting);
            if (stream != null)
            {
                _stinger.Stream = stream;
                _stinger.Play();
            }
        }

        if (_ambience.TakeRestart())
        {
            // Ambient streams are loaded through GetLooping, while music uses Get.
            _ambient.Stream = _ambience.Playing.Length > 0 ? Loader.GetLooping(_ambience.Playing) : null;
            if (_ambient.Stream != null)
            {
                _ambient.Play();
            }
        }

        if (_ambience.Playing.Length == 0 && _ambient.Playing)
        {
            _ambient.Stop();
        }

        _ambient.VolumeDb = Mathf.LinearToDb(Math.Max(0.0001f, _ambience.Gain));
    }

    string AmbientResource => Row("ambientsound", _isNight ? _nightAmbient : _dayAmbient);
    int AmbientVolume => _isNight ? _nightAmbientVolume : _dayAmbientVolume;

    // The script's music controls. Each key is optional; the rest of the area's music is untouched.
    public void ApplyScript(JsonElement d)
    {
        _dayTrack = WorldFx.J.I(d, "musicDay", _dayTrack);
        _nightTrack = WorldFx.J.I(d, "musicNight", _nightTrack);
        _battleTrack = WorldFx.J.I(d, "musicBattle", _battleTrack);
        if (WorldFx.J.Has(d, "musicDelay"))
        {
            // The delay arrives in milliseconds and is stored in seconds, with negatives clamped
            // to 0; 2500 gives 2.5. Unlike the other keys, it is changed only when the key is
            // present.
            _musicDelay = Math.Max(0d, WorldFx.J.I(d, "musicDelay", 0) / 1000d);
        }

        _musicOn = WorldFx.J.B(d, "musicPlaying", _musicOn);
        _scriptBattle = WorldFx.J.B(d, "battlePlaying", _scriptBattle);

        _dayAmbient = WorldFx.J.I(d, "ambientDay", _dayAmbient);
        _nightAmbient = WorldFx.J.I(d, "ambientNight", _nightAmbient);
        _dayAmbientVolume = Math.Clamp(WorldFx.J.I(d, "ambientDayVolume", _dayAmbientVolume), 0, 127);
        _nightAmbientVolume = Math.Clamp(WorldFx.J.I(d, "ambientNightVolume", _nightAmbientVolume), 0, 127);
        _ambientOn = WorldFx.J.B(d, "ambientPlaying", _ambientOn);
        // Script values sent before Configure are stored, but TakeArea overwrites all of them when
        // the next area loads.
        Refresh();
    }

    // What is actually sounding, for a test or the HUD.
    public string CurrentMusic => _director.BattlePlaying ? "" : _director.Track;
    /// <summary>
    /// The director keeps one Track; which property reports it depends on BattlePlaying.
    /// </summary>
    public string CurrentBattle => _director.BattlePlaying ? _director.Track : "";
    public string CurrentAmbient => _ambience.Playing;

    void TakeArea(LoadAreaMessage area)
    {
        _dayTrack = area.MusicDay;
        _nightTrack = area.MusicNight;
        _battleTrack = area.MusicBattle;
        // The same milliseconds-to-seconds conversion as the script path, so both sources store
        // the delay in seconds.
        _musicDelay = Math.Max(0, area.MusicDelay / 1000.0);
        _dayAmbient = area.AmbientDay;
        _nightAmbient = area.AmbientNight;
        _dayAmbientVolume = Math.Clamp(area.AmbientDayVolume, 0, 127);
        _nightAmbientVolume = Math.Clamp(area.AmbientNightVolume, 0, 127);
        // A new area resets the script's on/off switches and both battle flags.
        _musicOn = _ambientOn = true;
        _scriptBattle = _autoBattle = false;
        _isNight = area.IsNight;
    }

    public void Remember(LoadAreaMessage area)
    {
    }

    /// <summary>
    /// The automatic battle music, driven from the combat state. The script's battle flag
    /// ORs with it.
    /// </summary>
    public void SetAutoBattle(bool on)
    {
        _autoBattle = on;
        Refresh();
    }

    /// <summary>
    /// Day/night change: swaps the tracks to the matching set. Does nothing before the
    /// area is configured or when the time of day is unchanged.
    /// </summary>
    public void SetNight(bool night)
    {
        // An unchanged time of day skips Refresh, which would otherwise re-read the tables and
        // resend every input.
        if (!_configured || night == _isNight)
        {
            return;
        }

        _isNight = night;
        Refresh();
    }

    void Refresh()
    {
        if (!_configured)
        {
            return;
        }

        // Every input is resent whole, so the directors always see the full current state rather
        // than only the changed key.
        _director.SetTracks(Row("ambientmusic", _dayTrack), Row("ambientmusic", _nightTrack),
            Row("ambientmusic", _battleTrack), Stinger(_battleTrack));
        _director.SetDelay(_musicDelay);
        _director.SetNight(_isNight);
        _director.SetBackground(_musicOn);
        // Battle music is on when either the script flag or the combat-driven flag is set.
        _director.SetBattle(_scriptBattle || _autoBattle);
        _ambience.Set(AmbientResource, AmbientVolume, _ambientOn);
        if (WorldFx.WorldFxPlayer.Verbose)
        {
            GD.Print($"[audio] music={CurrentMusic} battle={CurrentBattle} ambient={CurrentAmbient} night={_isNight}");
        }
    }

}
