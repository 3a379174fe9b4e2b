using System.Buffers.Binary;
using System.Collections.Concurrent;
using Godot;
using WelleDex.Aurora.Resources;

namespace WelleDex.Client.Views;

/// <summary>
/// Sounds from the game's resources as Godot streams, decoded once and cached by resref (misses
/// too). A WAV resource holds PCM in a RIFF file, or MP3 frames in a RIFF file or after a "BMU V1.0"
/// header; some carry a 470-byte prefix before the RIFF header.
/// </summary>
public sealed class AudioLoader
{
    private readonly ResMan _resources;
    private readonly ConcurrentDictionary<string, AudioStream?> _streams = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AudioStream?> _looping = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Preloads under way, so each resref is decoded by one task only.</summary>
    private readonly ConcurrentDictionary<string, Task> _pending = new(StringComparer.OrdinalIgnoreCase);

    public AudioLoader(ResMan resources) => _resources = resources;

    /// <summary>The sound, or null when no resource has it or it cannot be decoded.</summary>
    public AudioStream? Get(string resref)
    {
        if (string.IsNullOrEmpty(resref)) return null;
        return _streams.GetOrAdd(resref, Load);
    }

    /// <summary>The sound set to loop over its whole length; null as for <see cref="Get"/>.</summary>
    public AudioStream? GetLooping(string resref)
    {
        if (string.IsNullOrEmpty(resref)) return null;
        return _looping.GetOrAdd(resref, r => Looping(Get(r)));
    }

    /// <summary>Decodes the sounds in the background, so a later <see cref="Get"/> does not stall a frame.</summary>
    public void Preload(IEnumerable<string> resrefs)
    {
        foreach (string resref in resrefs)
        {
            if (string.IsNullOrEmpty(resref) || _streams.ContainsKey(resref)) continue;
            _pending.GetOrAdd(resref, r => Task.Run(() =>
            {
                Get(r);
                _pending.TryRemove(r, out _);
            }));
        }
    }

    /// <summary>
    /// True once the sound has been decoded, whether or not that worked (a failure gives a null
    /// stream); false while it is still loading or was never asked for.
    /// </summary>
    public bool TryGetLoaded(string resref, out AudioStream? stream)
    {
        stream = null;
        return !string.IsNullOrEmpty(resref) && _streams.TryGetValue(resref, out stream);
    }

    private AudioStream? Load(string resref)
    {
        byte[]? raw = _resources.Read(resref, ResType.Wav) ?? _resources.Read(resref, ResType.Bmu);
        if (raw == null) return null;
        try
        {
            return Decode(raw);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[audio] {resref} could not be decoded: {ex.Message}");
            return null;
        }
    }

    private static AudioStream? Decode(byte[] raw)
    {
        ReadOnlySpan<byte> data = raw;
        if (data.StartsWith("BMU V1.0"u8)) return Mp3(data[8..]);
        int at = data.Length > 478 && data.Slice(470, 4).SequenceEqual("RIFF"u8) ? 470 : 0;
        if (data.Length < at + 12 || !data.Slice(at, 4).SequenceEqual("RIFF"u8) || !data.Slice(at + 8, 4).SequenceEqual("WAVE"u8))
            return LooksLikeMp3(data) ? Mp3(data) : null;

        // The format tag tells PCM (1, 3) from MP3 (0x55), whose frames are the data chunk.
        int p = at + 12, format = 0;
        while (p + 8 <= data.Length)
        {
            ReadOnlySpan<byte> id = data.Slice(p, 4);
            int len = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(p + 4));
            if (len < 0) break;
            if (id.SequenceEqual("fmt "u8) && p + 10 <= data.Length)
                format = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(p + 8));
            else if (id.SequenceEqual("data"u8))
            {
                if (format == 0x55) return Mp3(data.Slice(p + 8, Math.Min(len, data.Length - p - 8)));
                break;
            }
            p += 8 + len + (len & 1);
        }
        return AudioStreamWav.LoadFromBuffer(data[at..].ToArray(), new Godot.Collections.Dictionary());
    }

    private static bool LooksLikeMp3(ReadOnlySpan<byte> data) =>
        data.StartsWith("ID3"u8) || data.Length > 2 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0;

    private static AudioStream Mp3(ReadOnlySpan<byte> frames) => new AudioStreamMP3 { Data = frames.ToArray() };

    private static AudioStream? Looping(AudioStream? stream)
    {
        switch (stream)
        {
            case AudioStreamMP3 mp3:
                var loopMp3 = (AudioStreamMP3)mp3.Duplicate();
                loopMp3.Loop = true;
                return loopMp3;
            case AudioStreamWav wav:
                var loopWav = (AudioStreamWav)wav.Duplicate();
                int bytesPerFrame = (wav.Stereo ? 2 : 1) * wav.Format switch
                {
                    AudioStreamWav.FormatEnum.Format8Bits => 1,
                    _ => 2,
                };
                loopWav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                loopWav.LoopBegin = 0;
                loopWav.LoopEnd = wav.Data.Length / bytesPerFrame;
                return loopWav;
            default:
                return stream;
        }
    }
}
