/*
 * Script-callable sound and music handlers. Each NwFunc method reads its arguments from the Call,
 * changes a sound object or an area's audio settings, and then notifies SoundService so the change
 * is pushed out. One-shot sounds go through PlayOrQueue, which either queues a PlaySoundAction on
 * the caller or plays at once. The area music and ambient handlers share Env and Audio: Env
 * resolves argument 0 to an area and its AreaEnvironment, and Audio applies one change and then
 * calls NotifyAudio, so a non-area argument changes and notifies nothing.
 */
using System;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Scripting.Functions;

internal static class SoundFunctions
{
    /// <summary>
    /// Named sounds pass a resref with strRef -1, and talk-table sounds pass an empty resref with a
    /// strRef. A null caller does nothing. When asAction is set, the caller is neither an Area nor
    /// the Module, and it sits in an area, the sound is queued only if the caller is commandable;
    /// otherwise it is dropped rather than played.
    /// </summary>
    private static void PlayOrQueue(Call c, string resref, int strRef, bool asAction)
    {
        var self = c.Self;
        if (self is null) return;
        // Inside an area the action queue governs pacing/deletion; at module level (or when not asked for an
        // action) play immediately.
        if (asAction && self is not Area and not Objects.Module && self.Area is not null)
        {
            if (self.Commandable)
                self.Actions.Add(new PlaySoundAction { Sound = resref, StrRef = strRef });
        }
        else SoundService.Play(c.World, self, resref, strRef);
    }

    [NwFunc("PlaySound")]
    private static object? PlaySound(Call c)
    {
        var resref = c.S(0);
        // When the Nwnx registry's TryLegacyCall reports the resref as handled, the function
        // returns without playing or queueing anything.
        if (c.World.System<Nwnx.NwnxRegistry>().TryLegacyCall(resref, c.Host, c.Thread)) return null;
        PlayOrQueue(c, resref, -1, asAction: true);
        return null;
    }

    [NwFunc("PlaySoundByStrRef")]
    private static object? PlaySoundByStrRef(Call c)
    {
        // Argument 1 defaults to 1, so a call without it queues an action; passing 0 plays
        // immediately.
        PlayOrQueue(c, "", c.I(0), c.I(1, 1) != 0);
        return null;
    }

    /// <summary>
    /// Looks up the talk-table sound resref for the strref and returns that WAV's duration;
    /// GetDialogSoundLength below computes the same value.
    /// </summary>
    [NwFunc("GetStrRefSoundDuration")]
    private static object? StrRefDuration(Call c) =>
        SoundService.WavDuration(c.World.Resources, c.World.Resources.Talk.Sound((uint)c.I(0)));

    [NwFunc("GetDialogSoundLength")]
    private static object? DialogSoundLength(Call c) =>
        SoundService.WavDuration(c.World.Resources, c.World.Resources.Talk.Sound((uint)c.I(0)));

    [NwFunc("SoundObjectPlay")]
    private static object? SoundPlay(Call c)
    {
        // Any object that is not a Sound is ignored, with no state change and no notification.
        if (c.Obj(0) is Objects.Sound sound)
        {
            sound.Active = true;
            SoundService.NotifySoundObject(c.World, sound, "play");
        }
        return null;
    }

    [NwFunc("SoundObjectStop")]
    private static object? SoundStop(Call c)
    {
        if (c.Obj(0) is Objects.Sound sound)
        {
            sound.Active = false;
            SoundService.NotifySoundObject(c.World, sound, "stop");
        }
        return null;
    }

    [NwFunc("SoundObjectSetVolume")]
    private static object? SoundVolume(Call c)
    {
        if (c.Obj(0) is Objects.Sound sound)
        {
            // Volume is held to 0..127: 200 becomes 127 and -5 becomes 0.
            sound.Volume = Math.Clamp(c.I(1), 0, 127);
            SoundService.NotifySoundObject(c.World, sound, "volume");
        }
        return null;
    }

    [NwFunc("SoundObjectSetPosition")]
    private static object? SoundPosition(Call c)
    {
        if (c.Obj(0) is Objects.Sound sound)
        {
            sound.Position = c.V(1);
            c.World.MarkChanged(sound);                    // position is serialized, so it must save/sync
            SoundService.NotifySoundObject(c.World, sound, "position");
        }
        return null;
    }

    /// <summary>
    /// Returns null, with area also null, when argument i is not an Area; otherwise returns that
    /// area's settings from AreaSettings.
    /// </summary>
    private static AreaEnvironment? Env(Call c, int i, out Areas.Area? area)
    {
        area = c.Obj(i) as Areas.Area;
        return area is null ? null : AreaSettings.Of(c.World, area);
    }

    private static object? Audio(Call c, Action<AreaEnvironment> change)
    {
        if (Env(c, 0, out var area) is { } env)
        {
            change(env);
            // area is non-null here because Env only yields an environment after resolving the
            // area.
            SoundService.NotifyAudio(c.World, area!);
        }
        return null;
    }

    [NwFunc("MusicBackgroundPlay")]
    private static object? MusicPlay(Call c) => Audio(c, e => e.MusicPlaying = true);

    [NwFunc("MusicBackgroundStop")]
    private static object? MusicStop(Call c) => Audio(c, e => e.MusicPlaying = false);

    /// <summary>
    /// A negative delay is stored as 0.
    /// </summary>
    [NwFunc("MusicBackgroundSetDelay")]
    private static object? MusicDelay(Call c) =>
        Audio(c, e => e.MusicDelay = Math.Max(0, c.I(1)));

    [NwFunc("MusicBackgroundChangeDay")]
    private static object? MusicDay(Call c) => Audio(c, e => e.MusicDay = c.I(1));

    [NwFunc("MusicBackgroundChangeNight")]
    private static object? MusicNight(Call c) => Audio(c, e => e.MusicNight = c.I(1));

    [NwFunc("MusicBattlePlay")]
    private static object? BattlePlay(Call c) => Audio(c, e => e.BattlePlaying = true);

    [NwFunc("MusicBattleStop")]
    private static object? BattleStop(Call c) => Audio(c, e => e.BattlePlaying = false);

    [NwFunc("MusicBattleChange")]
    private static object? BattleChange(Call c) => Audio(c, e => e.MusicBattle = c.I(1));

    [NwFunc("AmbientSoundPlay")]
    private static object? AmbientPlay(Call c) => Audio(c, e => e.AmbientPlaying = true);

    [NwFunc("AmbientSoundStop")]
    private static object? AmbientStop(Call c) => Audio(c, e => e.AmbientPlaying = false);

    [NwFunc("AmbientSoundChangeDay")]
    private static object? AmbientDay(Call c) => Audio(c, e => e.AmbientDay = c.I(1));

    [NwFunc("AmbientSoundChangeNight")]
    private static object? AmbientNight(Call c) => Audio(c, e => e.AmbientNight = c.I(1));

    /// <summary>
    /// Ambient volumes are clamped to 0..100, a narrower range than the 0..127 used for sound
    /// objects.
    /// </summary>
    [NwFunc("AmbientSoundSetDayVolume")]
    private static object? AmbientDayVolume(Call c) =>
        Audio(c, e => e.AmbientDayVolume = Math.Clamp(c.I(1), 0, 100));

    [NwFunc("AmbientSoundSetNightVolume")]
    private static object? AmbientNightVolume(Call c) =>
        Audio(c, e => e.AmbientNightVolume = Math.Clamp(c.I(1), 0, 100));

    /// <summary>
    /// Each track getter returns 0 when argument 0 is not an area.
    /// </summary>
    [NwFunc("MusicBackgroundGetDayTrack")]
    private static object? GetDayTrack(Call c) =>
        Env(c, 0, out _)?.MusicDay ?? 0;

    [NwFunc("MusicBackgroundGetNightTrack")]
    private static object? GetNightTrack(Call c) => Env(c, 0, out _)?.MusicNight ?? 0;

    [NwFunc("MusicBackgroundGetBattleTrack")]
    private static object? GetBattleTrack(Call c) => Env(c, 0, out _)?.MusicBattle ?? 0;
}
