/*
 * Runs a server-driven visual check pass. It sends /script chat commands, points the orbit camera
 * at the controlled object or a chosen creature, waits a fixed time, and then saves the viewport
 * as a PNG in dir while printing state such as grass counts, poses, beam and trap counts, clip
 * lengths, audio and camera locks. Every step is awaited in order, because each script's effect
 * must appear before its screenshot. The creature steps run only when a suitable creature is
 * found. The trap polygon is injected locally through Handle. The run ends by quitting with code
 * 0, and exceptions are not caught here.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Audio;
using WelleDex.Client.Gameplay;

#nullable disable
namespace WelleDex.Client.Views.WorldFx;

/// Server-directed visual verification matrix.
public static class FxCapture
{
    public static void AddTestScripts(Aurora.Resources.ResMan rm)
        => rm.Add(new Aurora.Resources.DirectorySource(Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "tests", "scripts"))));

    public static async Task Run(Node host, ClientSession session, OrbitCamera camera, string dir)
    {
        Directory.CreateDirectory(dir);
        // Verbose is turned on for the whole run and is never reset.
        WorldFxPlayer.Verbose = true;
        // First() throws if the host has no WorldFxPlayer child.
        WorldFxPlayer fx = host.GetChildren().OfType<WorldFxPlayer>().First();
        async Task Wait(double s) =>
            await host.ToSignal(host.GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        void Say(string line) => session.Send(new WelleDex.Net.ChatSendMessage { Text = line }.Write(), true);
        async Task Shot(string name)
        {
            await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            ((Texture2D)host.GetViewport().GetTexture()).GetImage().SavePng(Path.Combine(dir, name + ".png"));
            GD.Print("captured " + name);
        }
        // Sets all camera fields and then calls Snap. Yaw changes only when one is passed, so
        // without it the previous heading is kept.
        void Frame(Node3D target, float distance, float pitchDeg, float height = 1.2f, float? yaw = null)
        {
            camera.Target = target;
            camera.Distance = distance;
            camera.Pitch = Mathf.DegToRad(pitchDeg);
            camera.HeightOffset = height;
            if (yaw is { } y)
                camera.Yaw = y;
            camera.Snap();
        }

        ObjectView me = session.Controlled;
        Say("/script fx_spawn"); // grid around myself (includes the COW for hilite/VT)
        Frame(me, 9, -22, height: 1.2f);
        // Saved so the texture shot can return to the same heading after the beam step has turned
        // the camera.
        float baseYaw = camera.Yaw;
        await Wait(2.5);
        await Shot("fx_00_base");
        GD.Print("[capture-fx] grass tufts: " + string.Join(", ", fx.Grass.Counts.Select(kv=>$"{kv.Key}={kv.Value}")));

        Say("/script fx_rain"); await Wait(7.0); await Shot("fx_01_rain");
        Say("/script fx_snow"); await Wait(7.0); await Shot("fx_02_snow");
        // The long wait after fx_clear lets the rain and snow settle before fog is captured.
        Say("/script fx_clear"); await Wait(6.5);
        Say("/script fx_fog"); await Wait(1.6); await Shot("fx_03_fog");
        Say("/script fx_clear"); await Wait(1.0);

        // Distance 38, pitch -62°, zero height offset and yaw 0 give a top-down view that matches
        // between the before and after tile shots.
        Frame(me, 38, -62, 0f, 0f); // overhead of the freshly placed particles
        await Wait(1.0); await Shot("fx_04_tile_before");
        Say("/script fx_tile"); await Wait(1.5); await Shot("fx_04_tile_after");

        // VT on a real creature: catcow (BlkBrdCatCow) if present
        ObjectView npc = session.Objects.Values.FirstOrDefault(v=>((string)v.Name).EndsWith("_FX_COW",StringComparison.OrdinalIgnoreCase))
            ?? session.Objects.Values.Where(v=>v.Kind==Net.ObjectKind.Creature && v!=me && IsAlive(v))
                .OrderBy(v=>v.Position.DistanceTo(me.Position)).FirstOrDefault();
        // The creature is an object whose name ends in _FX_COW, or else the nearest creature other
        // than the player that IsAlive accepts. If neither is found, every step from the VT shots
        // to the clip lengths is skipped.
        if (npc is not null)
        {
            Frame(npc, 8, -12, height: 1.4f);
            await Wait(0.6); await Shot("fx_05_vt_before");
            Say("/script fx_vt"); await Wait(1.0);
            GD.Print($"[capture-fx] vt mid {fx.Objects.PoseOf(npc.ObjectId)}"); await Shot("fx_05_vt_mid");
            await Wait(1.6);
            GD.Print($"[capture-fx] vt end {fx.Objects.PoseOf(npc.ObjectId)}"); await Shot("fx_05_vt_end");
            Say("/script fx_vtclear"); await Wait(0.5);

            // beam: caster → target, look along its travel
            camera.Target = me; camera.Distance = 9; camera.Pitch = Mathf.DegToRad(-18);
            // Atan2 of the X and Z differences gives the heading from the creature toward the
            // player. Adding 1.2 rad turns the camera to the side of that line, so the beam
            // crosses the view instead of pointing into it.
            camera.Yaw = Mathf.Atan2(me.GlobalPosition.X - npc.GlobalPosition.X,
                me.GlobalPosition.Z - npc.GlobalPosition.Z) + 1.2f;
            camera.Snap();
            Say("/script fx_beam"); await Wait(0.9);
            GD.Print($"[capture-fx] beams {fx.Beams.Count}"); await Shot("fx_06_beam");

            // hilite on the creature (forced, so the capture doesn't
            // depend on the cursor's timing)
            Say("/script fx_hilite"); await Wait(0.4);
            // Forcing the hilite is undone right after the shot so that later captures are not
            // highlighted.
            fx.Objects.ForcedHilite = npc;
            Frame(npc, 6, -12); await Wait(0.4); await Shot("fx_07_hilite");
            fx.Objects.ForcedHilite = null;
            Say("/script fx_texture");
            Frame(me, 9, -22, height: 1.2f, yaw: baseYaw);
            await Wait(0.8);
            await Shot("fx_13_texture");
            Say("/script fx_textureoff"); await Wait(0.5);

            // animation clip lengths before and after fx_anim
            GD.Print($"[capture-fx] cpause1 {fx.Objects.ClipLength(npc.ObjectId,"cpause1"):0.00}s before");
            Say("/script fx_anim"); await Wait(0.5);
            GD.Print($"[capture-fx] cpause1 {fx.Objects.ClipLength(npc.ObjectId,"cpause1"):0.00}s after " +
                     $"(cdead {fx.Objects.ClipLength(npc.ObjectId,"cdead"):0.00}s)");
        }

        // trap row on a placed trap
        Say("/script fx_trap"); Frame(me, 12, -50, height: 0.5f); await Wait(1.2);
        GD.Print($"[capture-fx] traps shown {fx.Traps.Count}"); await Shot("fx_08_trap");

        // detected trap: a synthesized triangle next to me
        Vector3 p = me.Position;
        // Invariant formatting keeps '.' as the decimal separator in the JSON. The triangle's
        // corners are offset (+2,+1,0), (+7,+1,0) and (+2,+6,0) from the player's position.
        fx.Handle(new Net.NotifyMessage { Kind = "trap-detected", Subject = 2147483632u, Json = FormattableString.Invariant(
            $"{{\"detected\":true,\"geometry\":[[{p.X + 2},{p.Y + 1},{p.Z}],[{p.X + 7},{p.Y + 1},{p.Z}],[{p.X + 2},{p.Y + 6},{p.Z}]]}}") });
        Frame(me, 16, -80, height: 0f, yaw: 0);
        await Wait(0.8); await Shot("fx_08_trap_polygon");
        // The same Subject as the detection lets the disarm notice remove that polygon.
        fx.Handle(new Net.NotifyMessage { Kind = "trap-disarmed", Subject = 2147483632u, Json = "{}" });

        // grass at my feet + module sky + night + tile lights
        Say("/script fx_grass"); Frame(me, 6, -14, height: 1.0f); await Wait(1.5);
        await Shot("fx_09_grass");
        Say("/script fx_sky"); Frame(me, 9, -4, height: 2.5f); await Wait(1.2); await Shot("fx_10_sky");
        Say("/script fx_night"); Frame(me, 14, -35, height: 1.0f); await Wait(2.6); await Shot("fx_11_night");
        Say("/script fx_light"); await Wait(0.8); await Shot("fx_12_tilelight");

        Say("/script fx_audio"); await Wait(1.0);
        AreaAudio audio = session.AreaAudio;
        // AreaAudio may be null, in which case the music and ambient values print as empty.
        GD.Print($"[capture-fx] audio music={audio?.CurrentMusic} ambient={audio?.CurrentAmbient} sound={fx.LastSound}");
        Say("/script fx_lock"); await Wait(0.5);
        GD.Print($"[capture-fx] camera locks pitch={camera.LockPitch} distance={camera.LockDistance} yaw={camera.LockYaw}");
        await Wait(0.3);
        host.GetTree().Quit(0);
    }

    /// <summary>
    /// A creature counts as alive when bit value 32 of its Flags is clear.
    /// </summary>
    static bool IsAlive(ObjectView v) => ((uint)v.Flags & 32u) == 0;
}
