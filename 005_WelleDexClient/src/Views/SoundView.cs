/*
 * Builds a world sound from spawn JSON and plays it on the client. Create reads the settings into
 * fields, preloads the clips through the loader and attaches either a 3D or a flat player. Each
 * frame, _Process checks time-of-day audibility, refreshes the distance gain while a clip plays,
 * counts down wait and calls PlayNext. OnFinished sets the next wait when a clip ends, and
 * ApplyScript applies script messages. A wait of 1e9 parks the sound until an event resets it,
 * rather than acting as a real timer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using WelleDex.Aurora;
using WelleDex.Client.Audio;
using WelleDex.Net;
using WelleDex.Content;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.Views;

/// <summary>
/// Client view for a world sound. The spawn JSON carries the sounds, volume, times,
/// hours and range, and the view plays them either flat or as a positional source
/// with its own distance falloff. Script messages can start, stop, change the volume
/// of or move the sound later.
/// </summary>
public partial class SoundView : ObjectView
{
    /// <summary>
    /// Can shrink at runtime: PlayNext removes a clip whose load came back null.
    /// </summary>
    private readonly List<string> _sounds = [];
    private AudioLoader loader;
    private AudioStreamPlayer3D positional;
    private AudioStreamPlayer flat;
    private bool looping, continuous, random, randomPosition, active, audible;
    private float rangeX, rangeY, elevation, maxDistance;
    private double interval, intervalVar;
    private int volume = 127, volumeVar, times = 3, playVolume = 127;
    private uint hours;
    /// <summary>
    /// Seconds left before the next clip may start. It is set to 1e9 while a clip plays or the
    /// sound is parked.
    /// </summary>
    private double wait;
    /// <summary>
    /// Counts clips started. Sequential mode uses next % count as the index, and OnFinished treats
    /// next &gt;= count as the end of a one-shot pass.
    /// </summary>
    private int next;
    private bool onceDone;

    public static SoundView? Create(SpawnMessage spawn, AudioLoader loader)
    {
        // Empty extra data, or a sounds array with no non-empty names, yields null and no view.
        if (spawn.Extra.Length == 0) return null;
        using var doc = JsonDocument.Parse(spawn.Extra);
        var root = doc.RootElement;
        var view = new SoundView { loader = loader };
        view.Init(spawn);
        foreach (var sound in root.GetProperty("sounds").EnumerateArray())
        {
            var name = sound.GetString();
            if (!string.IsNullOrEmpty(name)) view._sounds.Add(name);
        }
        if (view._sounds.Count == 0) return null;
        view.loader = loader;
        loader.Preload(view._sounds);
        view.active = root.GetProperty("active").GetBoolean();
        view.looping = root.GetProperty("looping").GetBoolean();
        view.continuous = root.GetProperty("continuous").GetBoolean();
        view.random = root.GetProperty("random").GetBoolean();
        view.randomPosition = root.GetProperty("randomPosition").GetBoolean();
        view.rangeX = root.GetProperty("rangeX").GetSingle();
        view.rangeY = root.GetProperty("rangeY").GetSingle();
        view.elevation = root.GetProperty("elevation").GetSingle();
        // Milliseconds become seconds, so 2500 becomes 2.5.
        view.interval = root.GetProperty("interval").GetInt32() / 1000.0;
        view.intervalVar = root.GetProperty("intervalVariation").GetInt32() / 1000.0;
        view.volume = Math.Clamp(root.GetProperty("volume").GetInt32(), 0, 127);
        view.volumeVar = root.TryGetProperty("volumeVariation", out var volumeVar) ? volumeVar.GetInt32() : 0;
        view.times = root.TryGetProperty("times", out var times) ? times.GetInt32() : 3;
        view.hours = root.TryGetProperty("hours", out var hours) ? hours.GetUInt32() : 0;
        // Floored at 0.1 before it reaches DistanceGain.
        view.maxDistance = Math.Max(0.1f, root.GetProperty("maxDistance").GetSingle());
        if (root.GetProperty("positional").GetBoolean())
        {
            // The 3D player's own attenuation is off and it sits at the elevation offset on z.
            // UpdateDistance supplies the gain instead.
            view.positional = new AudioStreamPlayer3D
            {
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
                MaxDistance = 0f,
                AttenuationFilterCutoffHz = 20500,
                Position = new Vector3(0, 0, view.elevation),
                Bus = "Ambient3D",
            };
            view.AddChild(view.positional);
            view.positional.Finished += view.OnFinished;
        }
        else
        {
            view.flat = new AudioStreamPlayer { Bus = "Ambient" };
            view.AddChild(view.flat);
            view.flat.Finished += view.OnFinished;
        }
        // Start scheduled even when time of day cuts the sound, so it can start once it becomes audible.
        view.audible = view.TimesAllow();
        // Zero lets the first frame start a clip at once if the sound is active and audible.
        view.wait = 0;
        return view;
    }

    private bool TimesAllow() => SoundObjectRules.Audible(times, hours, AudioWorld.Night, AudioWorld.Hour);

    private void OnFinished()
    {
        if (!active) return;
        // A sequential one-shot ends once every clip has started (next >= count). A random
        // one-shot ends after its single clip. Both are parked through onceDone.
        if (!looping && !continuous && !random && next >= _sounds.Count)
        {
            onceDone = true; wait = 1e9; return;
        }
        if (!looping && !continuous && random) { onceDone = true; wait = 1e9; return; }
        // Looping replays immediately; otherwise the gap comes from interval and its variation.
        wait = looping ? 0 : SoundObjectRules.Gap(interval, intervalVar, GD.Randf());
    }

    private bool Playing => positional?.Playing == true || flat?.Playing == true;

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Only changes of audibility act here. Losing audibility stops the players; regaining it
        // clears onceDone and wait so the sound restarts without waiting for a script message.
        var nowAudible = TimesAllow();
        if (nowAudible != audible)
        {
            audible = nowAudible;
            if (!nowAudible)
            {
                StopPlayers();
            }
            else
            {
                wait = 0;
                onceDone = false;
            }
        }
        // Runs before the early return so a playing positional sound keeps following the
        // listener's distance.
        if (positional != null && Playing) UpdateDistance();
        if (!active || !audible || onceDone || Playing) return;
        wait -= delta;
        if (wait > 0) return;
        PlayNext();
    }

    private void PlayNext()
    {
        if (_sounds.Count == 0) { active = false; return; }
        // Random picks any index from 0 to count-1 inclusive. Sequential with next = 4 and 3 clips
        // picks index 1.
        var index = random ? GD.RandRange(0, _sounds.Count - 1) : next % _sounds.Count;
        // A clip not yet loaded returns here with wait still at or below zero, so the next frame
        // retries. A null result means the load failed, and that clip is dropped.
        if (!loader.TryGetLoaded(_sounds[index], out var loaded)) return;
        if (loaded == null)
        {
            _sounds.RemoveAt(index);
            if (_sounds.Count == 0) active = false;
            return;
        }
        next++;
        // Looping uses the looping variant if the loader has one, else the plain stream.
        var stream = looping ? loader.GetLooping(_sounds[index]) ?? loaded : loaded;
        playVolume = SoundObjectRules.Volume(volume, volumeVar, GD.Randf());
        if (positional != null)
        {
            // A random offset lies within ±rangeX and ±rangeY of the view's origin.
            positional.Position = randomPosition
                ? new Vector3((float)GD.RandRange(-rangeX, rangeX), (float)GD.RandRange(-rangeY, rangeY), elevation)
                : new Vector3(0, 0, elevation);
            positional.Stream = stream;
            UpdateDistance();
            positional.Play();
        }
        else if (flat != null)
        {
            flat.Stream = stream;
            // The 1e-4 floor, about -80 dB, keeps LinearToDb away from zero, whose decibel value
            // would be negative infinity.
            flat.VolumeDb = Mathf.LinearToDb(Math.Max(1e-4f, 0.59f * SoundObjectRules.Gain(playVolume)));
            flat.Play();
        }
        // Stays parked until OnFinished or a script message sets a real wait.
        wait = 1e9;
    }

    private void UpdateDistance()
    {
        if (positional == null) return;
        // With no listener the distance counts as 0, so only the volume gain applies.
        var distance = AudioWorld.Listener?.DistanceTo(positional.GlobalPosition) ?? 0f;
        // The player's own attenuation is disabled, so the distance falloff is applied here.
        var gain = 0.42863998f * SoundObjectRules.Gain(playVolume) * SoundObjectRules.DistanceGain(distance, maxDistance);
        positional.VolumeDb = Mathf.LinearToDb(Math.Max(1e-4f, gain));
    }

    public bool Active => active;

    public void ApplyScript(JsonElement d)
    {
        switch (WorldFx.J.S(d, "action", ""))
        {
            // Restarts the sequence from the first clip and stops whatever is playing. The next
            // _Process starts playback.
            case "play": active = true; wait = 0; next = 0; onceDone = false; StopPlayers(); break;
            case "stop": active = false; StopPlayers(); break;
            case "volume":
                // Sets the base and the current volume together. Volume variation comes back on
                // the next PlayNext.
                volume = playVolume = Math.Clamp(WorldFx.J.I(d, "volume", 127), 0, 127);
                if (positional != null) UpdateDistance();
                if (flat != null) flat.VolumeDb = Mathf.LinearToDb(Math.Max(1e-4f, 0.59f * SoundObjectRules.Gain(volume)));
                break;
            case "position":
                // Only a present position is applied; it sets both Position and TargetPosition.
                if (WorldFx.J.V(d, "position") is { } position) TargetPosition = Position = position;
                break;
        }
    }

    private void StopPlayers()
    {
        positional?.Stop();
        flat?.Stop();
        if (!active) wait = 1e9; // a stopped sound waits for a play message rather than spinning
    }
}
