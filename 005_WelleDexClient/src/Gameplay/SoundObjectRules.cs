using System;
using System.Numerics;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// The decisions behind a placed sound object, as data tests can carry:
/// level constants, time-of-day gating, interval and volume variation,
/// distance attenuation and where the listener sits.
/// </summary>
public static class SoundObjectRules
{
    /// <summary>Level of a non-positional sound.</summary>
    public const float FlatLevel = 0.59f;

    /// <summary>Level of a positional sound.</summary>
    public const float PositionalLevel = 0.304f;

    /// <summary>Level of a footstep sound.</summary>
    public const float FootstepLevel = 0.071f;

    /// <summary>Distance at which a footstep sound falls silent.</summary>
    public const float FootstepMaxDistance = 20f;

    /// <summary>Gain compensation for a panned sound.</summary>
    public const float PannedCompensation = 1.41f;

    /// <summary>Where the audio listener sits between the walking avatar
    /// and the camera, as a fraction of the way toward the camera.</summary>
    public const float ListenerCameraFraction = 0.19f;

    /// <summary>The TIMES column: whether a placed sound object plays at the
    /// current time.</summary>
    public static bool Audible(int times, uint hours, bool night, int hour) => times switch
    {
        // Day: whenever it is not night.
        1 => !night,
        // Night: whenever it is night.
        2 => night,
        // Hours: the bit for the current hour is set in the hours bitmask.
        0 => hour is >= 0 and < 32 && (hours & (1u << hour)) != 0,
        // Always.
        _ => true,
    };

    /// <summary>The interval between plays:
    /// <c>max(interval + (2*rnd - 1) * variation, 0)</c>, a negative variation
    /// counting as 0.</summary>
    public static double Gap(double interval, double variation, double unit)
        => Math.Max(0.0, interval + (2.0 * unit - 1.0) * Math.Max(0.0, variation));

    /// <summary>Same rule for the object's own volume and its variation,
    /// clamped to 0..127.</summary>
    public static int Volume(int volume, int variation, double unit)
        => Math.Clamp(volume + (int)Math.Round((2.0 * unit - 1.0) * Math.Max(0, variation)), 0, 127);

    /// <summary>A 0..127 volume as a gain.</summary>
    public static float Gain(int volume)
        => Math.Clamp(volume, 0, 127) / 127f;

    /// <summary>Linear attenuation: full volume at the source, silence at the
    /// maximum distance and beyond.</summary>
    public static float DistanceGain(float distance, float max)
        => max <= 0f ? 0f : Math.Clamp((max - distance) / max, 0f, 1f);

    /// <summary>Where the audio listener sits: the walking avatar
    /// <paramref name="player"/>, <see cref="ListenerCameraFraction"/> of
    /// the way toward <paramref name="camera"/>.  With the camera at the avatar,
    /// this is the avatar itself.</summary>
    public static Vector3 Listener(Vector3 player, Vector3 camera)
        => player + (camera - player) * ListenerCameraFraction;
}
