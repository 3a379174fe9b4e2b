using System;
using System.Collections.Generic;
using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Game.WorldObjects;
using WelleDex.Game.Players;
using WelleDex.Game.Society;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Game.Scripting.Functions;

/// <summary>
/// The camera, cutscene, GUI panel, targeting, audio-stream, client and dialogue functions — each a
/// thin veneer over a PLAYER_NOTIFY out-message, with the handful that state anything storing it on the
/// session.
/// </summary>
internal static class PlayerFunctions
{
    /// <summary>
    /// Yields null for a non-creature or a creature that is not a PC, so every Tell given its
    /// result sends nothing.
    /// </summary>
    static Creature? Pc(Call c, int index)
    {
        var o = c.Obj<Creature>(index);
        return o is { IsPC: true } ? o : null;
    }

    /// <summary>
    /// Uses the calling object rather than an argument, so a script run by an NPC or a placeable
    /// moves no camera.
    /// </summary>
    static Creature? SelfPc(Call c)
        => (c.Self as Creature) is { IsPC: true } pc ? pc : null;

    /// <summary>
    /// Marshals a camera/GUI request to its one owner; with no player there is no notification.
    /// </summary>
    static void Tell(Call c, Creature? pc, string kind, object data)
    {
        // The player is both the subject and the only recipient. With no output attached, nothing
        // is sent.
        if (pc != null) c.World.Output?.Notify(kind, pc, data, pc);
    }

    [NwFunc("SetCameraFacing")]
    static object? SetCameraFacing(Call c)
    {
        // A one-to-one delivery with no area: no other player's camera may move.
        Tell(c, SelfPc(c), "camera", new
        {
            Op = "facing", Direction = c.F(0), Pitch = c.F(1, -1), Distance = c.F(2, -1), Transition = c.I(3)
        });
        return null;
    }

    [NwFunc("RestoreCameraFacing")]
    static object? RestoreCameraFacing(Call c)
    {
        // A player's camera is the engine's, stored where the script can reach it.
        if (SelfPc(c) is { } pc)
        {
            Tell(c, pc, "camera", new { Op = "restore" });
            pc.StoredCamera = null;
        }
        return null;
    }

    [NwFunc("SetCameraMode")]
    static object? SetCameraMode(Call c)
    {
        // numPlayerCameraModes — an unknown mode sets nothing.
        int mode = c.I(1);
        // Mode 3, or -1, leaves both the stored mode and the client untouched.
        if (Pc(c, 0) is { } pc && mode is >= 0 and <= 2)
        {
            pc.CameraMode = mode;
            Tell(c, pc, "camera", new { Op = "mode", Mode = mode });
        }
        return null;
    }

    [NwFunc("SetCameraHeight")]
    static object? SetCameraHeight(Call c)
    {
        if (Pc(c, 0) is { } pc)
        {
            pc.CameraHeight = c.F(1);
            Tell(c, pc, "camera", new { Op = "height", Height = pc.CameraHeight });
        }
        return null;
    }

    [NwFunc("SetCameraLimits")]
    static object? SetCameraLimits(Call c)
    {
        // A limit of -1 restores the rule's default.
        Tell(c, Pc(c, 0), "camera", new
        {
            Op = "limits", MinPitch = c.F(1, -1), MaxPitch = c.F(2, -1), MinDistance = c.F(3, -1), MaxDistance = c.F(4, -1)
        });
        return null;
    }

    [NwFunc("SetCameraFlags")]
    static object? SetCameraFlags(Call c)
    {
        if (Pc(c, 0) is { } pc)
        {
            pc.CameraFlags = c.I(1);
            Tell(c, pc, "camera", new { Op = "flags", Flags = pc.CameraFlags });
        }
        return null;
    }

    [NwFunc("AttachCamera")]
    static object? AttachCamera(Call c)
    {
        if (Pc(c, 0) is not { } pc) return null;
        var target = c.Obj(1);
        // Only creatures and placeables can be attached; anything else, or nothing, detaches.
        pc.CameraAttachedTo = target is Creature or Placeable ? target.Id : GameObject.InvalidId;
        // Target is InvalidId when the target was rejected, so the client detaches rather than
        // keeping an old subject.
        Tell(c, pc, "camera", new { Op = "attach", Target = pc.CameraAttachedTo, FindClearView = c.I(2) != 0 });
        return null;
    }

    [NwFunc("SetCutsceneMode")]
    static object? SetCutsceneMode(Call c)
    {
        if (c.Obj<Creature>(0) is not { } cre) return null;
        // A second argument of FALSE withdraws the cutscene.
        bool on = c.I(1, 1) != 0;

        // Entering a cutscene stores the player's camera first — the settings it would otherwise clobber.
        // Withdrawing restores it.
        if (cre.IsPC && on != cre.InCutscene)
        {
            // Only a change of state stores the camera. A second "on" call would otherwise store
            // the cutscene camera over the player's own.
            if (on) c.World.Output?.Notify("camera-store", cre, new { }, cre);
            else Tell(c, cre, "camera", new { Op = "restore" });
        }

        if (on)
        {
            // Saved only on entry: a repeated "on" call would otherwise save the forced true below
            // and never give back the real value.
            if (!cre.InCutscene) cre.PlotBeforeCutscene = cre.Plot;
            cre.InCutscene = true;
            cre.CutsceneLeftClick = c.I(2) != 0;
            // Plot is forced true for the whole cutscene and undone only by the branch below.
            cre.Plot = true;
        }
        else if (cre.InCutscene)
        {
            // Withdrawing restores what the player could do before, where entering set it.
            cre.InCutscene = false;
            cre.CutsceneLeftClick = false;
            // Puts back the value saved on entry, whatever scripts set Plot to during the
            // cutscene.
            cre.Plot = cre.PlotBeforeCutscene;
        }

        if (cre.IsPC) Tell(c, cre, "cutscene", new { Enabled = cre.InCutscene, LeftClick = cre.CutsceneLeftClick });
        return null;
    }

    [NwFunc("GetCutsceneMode")]
    static object? GetCutsceneMode(Call c) => c.Obj<Creature>(0)?.InCutscene == true ? 1 : 0;

    [NwFunc("GetCutsceneCameraMoveRate")]
    static object? GetCameraMoveRate(Call c) => c.Obj<Creature>(0)?.CutsceneCameraMoveRate ?? 0f;

    [NwFunc("SetCutsceneCameraMoveRate")]
    static object? SetCameraMoveRate(Call c)
    {
        // Clamped to 0.1..2.0; only a PC ever reads it back.
        if (c.Obj<Creature>(0) is { } cre)
        {
            // For example 5 becomes 2 and 0 becomes 0.1. Non-creatures keep nothing.
            cre.CutsceneCameraMoveRate = Math.Clamp(c.F(1), 0.1f, 2f);
            if (cre.IsPC) Tell(c, cre, "camera", new { Op = "move-rate", Rate = cre.CutsceneCameraMoveRate });
        }
        return null;
    }

    static object? Fade(Call c, string op, float speed = 0)
    {
        // A one-to-one overlay — no area.
        Tell(c, Pc(c, 0), "fade", new { Op = op, Speed = speed });
        return null;
    }

    /// <summary>
    /// Speed defaults to 0.01. StopFade and BlackScreen always send a speed of 0.
    /// </summary>
    [NwFunc("FadeFromBlack")]
    static object? FadeFromBlack(Call c) => Fade(c, "from-black", c.F(1, 0.01f));
    [NwFunc("FadeToBlack")]
    static object? FadeToBlack(Call c) => Fade(c, "to-black", c.F(1, 0.01f));
    [NwFunc("StopFade")]
    static object? StopFade(Call c) => Fade(c, "stop");
    [NwFunc("BlackScreen")]
    static object? BlackScreen(Call c) => Fade(c, "black");

    [NwFunc("PopUpGUIPanel")]
    static object? PopUpGUIPanel(Call c)
    {
        // For example 12 or 23 is dropped, while 22 and 0 go through.
        int panel = c.I(1);
        // Panels a script may not pop up, and tokens outside the range, leave the client nothing to show.
        if (panel is 3 or (>= 9 and <= 15) || panel < 0 || panel > 22)
            return null;

        // So that closing it can put the death overlay back up, where the player asked for it.
        if (panel == 0 && Pc(c, 0)?.Player is { } sess)
            sess.DeathPanelRespawn = true;

        Tell(c, Pc(c, 0), "gui-panel", new { Panel = panel });
        return null;
    }

    [NwFunc("PopUpDeathGUIPanel")]
    static object? PopUpDeathGUIPanel(Call c)
    {
        // A non-empty string argument wins over the strref. A strref of 0 gives an empty injured
        // text.
        string injured = c.S(4).Length > 0 ? c.S(4) : c.I(3) != 0 ? c.World.TlkStringOverridden(c.I(3)) : "";

        // Stored from the same flag the client is sent, which defaults to 1, so the session and
        // the panel agree.
        if (Pc(c, 0)?.Player is { } sess)
            sess.DeathPanelRespawn = c.I(1, 1) != 0;

        Tell(c, Pc(c, 0), "gui-death", new { respawn = c.I(1, 1) != 0, waitForHelp = c.I(2, 1) != 0, help = injured });
        return null;
    }

    [NwFunc("SetPanelButtonFlash")]
    static object? SetPanelButtonFlash(Call c)
    {
        Tell(c, Pc(c, 0), "panel-flash", new { Panel = c.I(1), State = c.I(2) != 0 });
        return null;
    }

    [NwFunc("SetGuiPanelDisabled")]
    static object? SetGuiPanelDisabled(Call c)
    {
        if (Pc(c, 0) is not { } pc) return null;
        int panel = c.I(1);
        bool on = c.I(2) != 0;

        if (on) pc.DisabledGuiPanels[panel] = c.O(3);
        else pc.DisabledGuiPanels.Remove(panel);

        Tell(c, pc, "gui-disable", new { Panel = panel, Disabled = on, Target = c.O(3) });
        return null;
    }

    // GetLastGuiEvent{Player,Type,Integer,Object,Vector} read the last GUI event the world recorded.
    [NwFunc("GetLastGuiEventPlayer")]
    static object? GuiPlayer(Call c) => c.World.LastGuiEvent?.Player ?? GameObject.InvalidId;
    [NwFunc("GetLastGuiEventType")]
    static object? GuiType(Call c) => c.World.LastGuiEvent?.Type ?? 0;
    [NwFunc("GetLastGuiEventInteger")]
    static object? GuiInteger(Call c) => c.World.LastGuiEvent?.Integer ?? 0;

    // An object no longer in the world reads back INVALID_OBJECT_ID rather than the id the event kept.
    [NwFunc("GetLastGuiEventObject")]
    static object? GuiObject(Call c) => c.World.LastGuiEvent is { } e && c.World.Get(e.Object) != null
        ? e.Object : GameObject.InvalidId;
    [NwFunc("GetLastGuiEventVector")]
    static object? GuiVector(Call c) => c.World.LastGuiEvent?.Vector ?? Vector3.Zero;

    [NwFunc("PostString")]
    static object? PostString(Call c)
    {
        // Colours are cast to uint, so -1 arrives as 0xFFFFFFFF. Life defaults to 10.
        Tell(c, Pc(c, 0), "post-string", new
        {
            Text = c.S(1), X = c.I(2), Y = c.I(3), Layer = c.I(4),
            Life = c.F(5, 10), Colour = (uint)c.I(6), Background = (uint)c.I(7),
            Tag = c.I(8), Font = c.S(9)
        });
        return null;
    }

    [NwFunc("EnterTargetingMode")]
    static object? EnterTargetingMode(Call c)
    {
        if (Pc(c, 0) is not { } pc) return null;
        int valid = c.I(1, 32767);
        int targetingType = c.I(2, 29);
        int originType = c.I(3, 31);

        // A reticle shape, where one was given, travels with the request itself.
        var shape = pc.PendingTargetingData;
        // Cleared here so a shape applies to one request only. A later call without fresh data
        // sends shape 0 with spell and feat -1.
        pc.PendingTargetingData = null;
        pc.AwaitingTarget = true;

        Tell(c, pc, "targeting-mode", new
        {
            Types = valid, Cursor = targetingType, BadCursor = originType,
            Shape = shape?.Shape ?? 0, SizeX = shape?.SizeX ?? 0f, SizeY = shape?.SizeY ?? 0f,
            Flags = shape?.Flags ?? 0, Range = shape?.Range ?? 0f,
            Spell = shape?.Spell ?? -1, Feat = shape?.Feat ?? -1
        });
        return null;
    }

    [NwFunc("SetEnterTargetingModeData")]
    static object? SetTargetingData(Call c)
    {
        // Recorded for the next request; EnterTargetingMode consumes it. One given to a creature with no
        // request outstanding waits for the next one.
        if (Pc(c, 0) is { } pc)
            pc.PendingTargetingData = new SpellTargetingData
            {
                Shape = c.I(1), SizeX = c.F(2), SizeY = c.F(3),
                Flags = c.I(4), Range = c.F(5), Spell = c.I(6, -1), Feat = c.I(7, -1)
            };
        return null;
    }

    [NwFunc("GetLastPlayerToSelectTarget")]
    static object? TargetPlayer(Call c) => c.World.LastTarget?.Player ?? GameObject.InvalidId;
    [NwFunc("GetTargetingModeSelectedObject")]
    static object? TargetObject(Call c) => c.World.LastTarget is { } t && c.World.Get(t.Target) != null
        ? t.Target : GameObject.InvalidId;
    [NwFunc("GetTargetingModeSelectedPosition")]
    static object? TargetPosition(Call c) => c.World.LastTarget?.Position ?? Vector3.Zero;

    [NwFunc("StartAudioStream")]
    static object? StartAudioStream(Call c)
    {
        // Background music — one-to-one, no area.
        Tell(c, Pc(c, 0), "audio-stream", new
        {
            Op = "start", Stream = c.I(1), Resource = c.S(2), Loop = c.I(3) != 0,
            Start = c.F(4), Stop = c.F(5, -1), Volume = c.F(6, 1)
        });
        return null;
    }

    [NwFunc("StopAudioStream")]
    static object? StopAudioStream(Call c)
    {
        Tell(c, Pc(c, 0), "audio-stream", new { Op = "stop", Stream = c.I(1), Transition = c.F(2) });
        return null;
    }

    [NwFunc("SetAudioStreamPaused")]
    static object? PauseAudioStream(Call c)
    {
        Tell(c, Pc(c, 0), "audio-stream", new { Op = "pause", Stream = c.I(1), Paused = c.I(2) != 0, Transition = c.F(3) });
        return null;
    }

    [NwFunc("SetAudioStreamVolume")]
    static object? AudioStreamVolume(Call c)
    {
        // For example 1.5 is sent as 1 and -0.2 as 0. An omitted volume is 1.
        Tell(c, Pc(c, 0), "audio-stream", new { Op = "volume", Stream = c.I(1), Volume = Math.Clamp(c.F(2, 1f), 0f, 1f), Transition = c.F(3) });
        return null;
    }

    [NwFunc("SeekAudioStream")]
    static object? SeekAudioStream(Call c)
    {
        Tell(c, Pc(c, 0), "audio-stream", new { Op = "seek", Stream = c.I(1), Position = c.F(2) });
        return null;
    }

    [NwFunc("GetPlayerBuildVersionMajor")]
    static object? BuildMajor(Call c) => Pc(c, 0)?.Client.BuildMajor ?? 0;
    [NwFunc("GetPlayerBuildVersionMinor")]
    static object? BuildMinor(Call c) => Pc(c, 0)?.Client.BuildMinor ?? 0;
    [NwFunc("GetPlayerBuildVersionPostfix")]
    static object? BuildPostfix(Call c) => Pc(c, 0)?.Client.BuildPostfix ?? 0;
    [NwFunc("GetPlayerBuildVersionCommitSha1")]
    static object? BuildSha1(Call c) => Pc(c, 0)?.Client.BuildSha1 ?? "";
    [NwFunc("GetPlayerLanguage")]
    static object? Language(Call c) => Pc(c, 0)?.Client.Language ?? -1;
    [NwFunc("GetPlayerDevicePlatform")]
    static object? Platform(Call c) => Pc(c, 0)?.Client.Platform ?? 0;
    /// <summary>
    /// A non-PC or an unknown property name both read as -1.
    /// </summary>
    [NwFunc("GetPlayerDeviceProperty")]
    static object? DeviceProperty(Call c)
        => Pc(c, 0) is { } pc ? pc.Client.DeviceProperties.GetValueOrDefault(c.S(1), -1) : -1;

    [NwFunc("GetPlayerNetworkLatency")]
    static object? Latency(Call c)
    {
        // A non-PC reads as 0 latency.
        if (Pc(c, 0) is not { } pc) return 0;
        // Argument 1 selects the smoothed figure, which the default asks for.
        return c.I(1, 1) != 0 ? pc.Client.LatencySmoothedMs : pc.Client.LatencyMs;
    }

    [NwFunc("GetIsPlayerConnectionRelayed")]
    static object? Relayed(Call c) => Pc(c, 0)?.Client.Relayed == true ? 1 : 0;
    [NwFunc("GetIsPlayerDM")]
    static object? IsPlayerDM(Call c) => Pc(c, 0)?.IsPlayerDM == true ? 1 : 0;

    [NwFunc("BootPC")]
    static object? BootPC(Call c)
    {
        // A possessed familiar is booted through its master's connection.
        if (c.Obj<Creature>(0) is not { } pc
            || Players.FamiliarPossession.SessionOf(pc) is not { } sess)
            return null;

        // The reason goes out before the connection drops, while there is still a connection to
        // carry it.
        Tell(c, sess.Creature, "boot", new { Reason = c.S(1) });
        sess.Connection.Disconnect();
        return null;
    }

    [NwFunc("Vibrate")]
    static object? Vibrate(Call c)
    {
        // Intensity is clamped to 0..1. Duration and frequency pass through as given.
        Tell(c, Pc(c, 0), "vibrate", new
        {
            Duration = c.I(1), Intensity = Math.Clamp(c.F(2), 0f, 1f), Frequency = c.F(3)
        });
        return null;
    }

    [NwFunc("UnlockAchievement")]
    static object? UnlockAchievement(Call c)
    {
        Tell(c, Pc(c, 0), "achievement", new
        {
            Id = c.S(1), PercentComplete = c.I(2), Min = c.I(3), Max = c.I(4)
        });
        return null;
    }

    [NwFunc("SetPCLike")]
    static object? SetPCLike(Call c)
    {
        // Both objects must be PCs, or no relation changes.
        if (Pc(c, 0) is { } dislike && Pc(c, 1) is { } feels)
            PlayerRelations.SetLike(c.World, dislike, feels, true);
        return null;
    }

    [NwFunc("SetPCDislike")]
    static object? SetPCDislike(Call c)
    {
        if (Pc(c, 0) is { } like && Pc(c, 1) is { } dislikes)
            PlayerRelations.SetLike(c.World, like, dislikes, false);
        return null;
    }

    [NwFunc("SetCommandingPlayer")]
    static object? SetCommandingPlayer(Call c)
    {
        // Only an object still in the world can command the creature; anything else clears it.
        if (c.Obj<Creature>(0) is { } cre)
            cre.CommandingPlayer = c.World.Get(c.O(1)) != null ? c.O(1) : GameObject.InvalidId;
        return null;
    }

    [NwFunc("PlayVoiceChat")]
    static object? PlayVoiceChat(Call c)
    {
        // Only a creature standing in an area can speak.
        if (c.ObjOrSelf(1) is Creature { Area: not null } pc)
            VoiceService.Play(c.World, pc, c.I(0), true);
        return null;
    }

    // The Set* functions below write state any viewer must agree on; they reach those around the object.
    static void TellArea(Call c, GameObject o, string kind, object data) =>
        c.World.Output?.Notify(kind, o, data, null);

    [NwFunc("SetObjectMouseCursor")]
    static object? SetObjectMouseCursor(Call c)
    {
        // A custom cursor for an object; -1 hands the choice back to the object's own.
        if (c.Obj(0) is { } o)
        {
            o.MouseCursor = c.I(1, -1);
            TellArea(c, o, "mouse-cursor", new { Cursor = o.MouseCursor });
        }
        return null;
    }

    [NwFunc("GetObjectUiDiscoveryMask")]
    static object? GetUiDiscovery(Call c) => c.Obj(0) is { } o and not (Areas.Area or Module)
        ? (o.UiDiscoveryMask == -1 ? 0xF : o.UiDiscoveryMask) : -1;

    [NwFunc("SetObjectUiDiscoveryMask")]
    static object? SetUiDiscovery(Call c)
    {
        // The bits mean "shows a description", "shows its interaction options", and the two names.
        if (c.Obj(0) is (Creature or Door or Item or Placeable) and { } o)
        {
            // An omitted mask stores -1, which the getter reports as 0xF.
            o.UiDiscoveryMask = c.I(1, -1);
            TellArea(c, o, "ui-discovery", new { Mask = o.UiDiscoveryMask });
        }
        return null;
    }

    [NwFunc("SetObjectTextBubbleOverride")]
    static object? SetTextBubble(Call c)
    {
        // NONE suppresses the object's bubble entirely; SHOW_STRING_AND_PLOT_UNDERLINE is the default
        if (c.Obj(0) is { } o)
        {
            o.TextBubbleMode = c.I(1);
            o.TextBubbleText = c.S(2);
            TellArea(c, o, "text-bubble", new { Mode = o.TextBubbleMode, Text = o.TextBubbleText });
        }
        return null;
    }

    [NwFunc("SetCreatureExploresMinimap")]
    static object? SetExploresMinimap(Call c)
    {
        // Returns the previous setting, or -1 for anything but a creature.
        if (c.Obj<Creature>(0) is not { } cre)
            return -1;

        // Read before the overwrite so the caller gets the old value back.
        int was = cre.ExploresMinimap ? 1 : 0;
        cre.ExploresMinimap = c.I(1) != 0;
        return was;
    }

    [NwFunc("GetCreatureExploresMinimap")]
    static object? GetExploresMinimap(Call c) => c.Obj<Creature>(0)?.ExploresMinimap == true ? 1 : 0;

    [NwFunc("AddJournalQuestEntry")]
    static object? AddJournal(Call c)
    {
        c.World.System<JournalService>().Add(
            c.S(0), c.I(1), c.Obj<Creature>(2), c.I(3, 1) != 0, c.I(4) != 0, c.I(5) != 0);
        return null;
    }

    [NwFunc("RemoveJournalQuestEntry")]
    static object? RemoveJournal(Call c)
    {
        // Reports nothing about whether an entry was there
        c.World.System<JournalService>().Remove(
            c.S(0), c.Obj<Creature>(1), c.I(2, 1) != 0, c.I(3) != 0);
        return null;
    }

    [NwFunc("GetJournalQuestExperience")]
    static object? JournalXP(Call c) => c.World.System<JournalService>().Experience(c.S(0));
}
