using System;
using System.Buffers.Binary;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Audio notifications for clients: one-shot sounds, area music and ambience, and positional sound
/// objects. The client plays what it is told and reports nothing back.
/// </summary>
public static class SoundService
{
    /// <summary>
    /// Play a one-shot from <paramref name="source"/>. Resolves <paramref name="strRef"/> to its sound
    /// resref when one is wanted and none was given. No resref resolved -> nothing played, which is how a
    /// sound-less talk-table row stays silent.
    /// </summary>
    public static void Play(World world, GameObject source, string resref, int strRef = -1)
    {
        // Negative strRef means none. The talk table is consulted only when no resref was passed.
        if (strRef >= 0 && resref.Length == 0) resref = world.Resources.Talk.Sound((uint)strRef);
        if (resref.Length == 0) return;
        world.Output?.Notify("play-sound", source, new { Resref = resref, Position = Vec(source.Position), Strref = strRef });
    }

    public static float[] Vec(System.Numerics.Vector3 v) => [v.X, v.Y, v.Z];

    /// <summary>An area's music/ambience set and play state.</summary>
    public static void NotifyAudio(World world, Area area)
        => world.Output?.Notify("area-audio", area, AudioData(AreaSettings.Of(world, area)));

    /// <summary>An area's music/ambience set and play state (the wire shape).</summary>
    public static object AudioData(AreaEnvironment env) => new
    {
        env.MusicDay, env.MusicNight, env.MusicBattle, env.MusicDelay, env.MusicPlaying, env.BattlePlaying,
        env.AmbientDay, env.AmbientNight, env.AmbientDayVolume, env.AmbientNightVolume, env.AmbientPlaying
    };

    /// <summary>A positional sound object's state for clients: its current play list and volume.</summary>
    public static void NotifySoundObject(World world, Sound s, string action)
        => world.Output?.Notify("sound-object", s, new { Action = action, s.Active, s.Volume, Position = Vec(s.Position), s.Sounds });

    /// <summary>
    /// Duration of a WAV, from its RIFF header, or 0 when it cannot be read. Some WAVs carry a 470-byte
    /// prefix before the <c>RIFF</c> header.
    /// </summary>
    public static float WavDuration(ResMan rm, string resref)
    {
        if (resref.Length == 0 || rm.Read(resref, ResType.Wav) is not { } raw) return 0f;
        // Prefix detection only needs RIFF at 470. The check below then needs 482 bytes for RIFF
        // plus WAVE.
        int at = raw.Length > 478 && raw.AsSpan(470, 4).SequenceEqual("RIFF"u8) ? 470 : 0;
        if (raw.Length < at + 12 || !raw.AsSpan(at, 4).SequenceEqual("RIFF"u8) || !raw.AsSpan(at + 8, 4).SequenceEqual("WAVE"u8)) return 0f;
        int p = at + 12, rate = 0;
        // Stops once fewer than 8 bytes remain for a chunk header.
        while (p + 8 <= raw.Length)
        {
            var id = raw.AsSpan(p, 4);
            int len = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(p + 4));
            // Offset 16 of a fmt chunk is its byte rate (bytes per second), so data size over it
            // gives seconds. 16-bit stereo at 44100 Hz is 176400; 352800 data bytes is 2 s.
            if (id.SequenceEqual("fmt "u8) && p + 16 <= raw.Length) rate = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(p + 16));
            else if (id.SequenceEqual("data"u8))
            {
                // A data chunk before any fmt chunk, or a zero rate, gives 0 rather than dividing
                // by zero.
                if (rate <= 0) return 0f;
                // The declared data size can run past the end of the file; clamp to what is actually there.
                int size = Math.Min(len, raw.Length - p - 8);
                return (float)size / rate;
            }
            // A negative length would move p backwards or loop forever.
            if (len < 0) break;
            // RIFF pads odd chunks to even length. A 7-byte chunk advances 8 + 7 + 1 = 16.
            p += 8 + len + (len & 1);
        }
        return 0f;
    }
}
