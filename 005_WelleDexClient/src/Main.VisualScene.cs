/*
 * Runs a scripted visual-verification session. It prepares an output directory and applies
 * command-line overrides to audio, graphics and keyhole settings. It then attaches optional
 * logging hooks, traces and audio recording. After that it keeps polling two queues: queued input
 * commands are replayed as synthetic keyboard and mouse events through Input.ParseInputEvent, and
 * queued shot requests become screenshots with their side files. This continues until _visualDone
 * is set or the idle time limit runs out. Shutdown unhooks the handlers, saves the recordings,
 * awaits the traces and quits the tree. Probe, Tap, VisualKey and VisualPointerModifiers are the
 * helpers that build those captures and events.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Diagnostics;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    // Visual-verification scene: a keyboard timeline interleaved with screenshots.
    private async Task RunVisualScene(string dir)
    {
        // Earlier runs' logs are removed because every later write appends. File.Delete does
        // nothing when the file is absent, so a fresh directory is fine.
        Directory.CreateDirectory(dir);
        File.Delete(Path.Combine(dir, "shots.txt"));
        File.Delete(Path.Combine(dir, "notes.txt"));
        File.Delete(Path.Combine(dir, "state.jsonl"));
        File.Delete(Path.Combine(dir, "frames.txt"));
        File.Delete(Path.Combine(dir, "chat.txt"));
        _visualDir = dir;
        // Chat logging needs both the flag and a chat log. The same bool gates the unsubscribe at
        // shutdown, so the handlers are added and removed as a pair.
        var chat = _args.ContainsKey("visual-chat") && _chatLog is not null;
        // Chat and feedback share chat.txt as pipe-separated lines, and the first field tells the
        // two kinds apart.
        void ChatEvent(ChatMessage m) => File.AppendAllText(Path.Combine(dir, "chat.txt"),
            $"chat|{m.SpeakerName}|{m.Channel}|{m.Text}\n");
        void FeedbackEvent(string t, string c) => File.AppendAllText(Path.Combine(dir, "chat.txt"), $"feedback|{c}|{t}\n");
        if (chat)
        {
            _session.ChatReceived += ChatEvent;
            _chatLog.FeedbackAdded += FeedbackEvent;
        }
        if (_args.ContainsKey("visual-familiar-proof"))
            _session.NotifyReceived += VisualNotify;
        // Invariant culture makes "0.5" parse the same under every locale. A missing argument
        // fails TryParse and leaves the setting untouched.
        if (float.TryParse(_args.GetValueOrDefault("visual-audio-bias"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var bias))
            Settings.Update(s => s.Audio.SpatialBias = bias);
        if (_args.TryGetValue("visual-volumes", out var volumes))
            Settings.Update(settings =>
            {
                var values = volumes.Split(',');
                // This starts at 0 because the out variable is only written in the four-value
                // case. It is read only when a fourth value exists. There is no clamping, so "150"
                // becomes 1.5.
                var weather = 0;
                // Three percentages set music, effects and interface. A fourth also sets the ambient
                // weather. Any unparsable value leaves all of them unchanged: "80,60,40,20" sets all four.
                if (values.Length is 3 or 4 &&
                    int.TryParse(values[0], out var music) &&
                    int.TryParse(values[1], out var effects) &&
                    int.TryParse(values[2], out var interface_) &&
                    (values.Length == 3 || int.TryParse(values[3], out weather)))
                {
                    settings.Audio.Music = music / 100f;
                    settings.Audio.Effects = effects / 100f;
                    settings.Audio.Interface = interface_ / 100f;
                    if (values.Length == 4) settings.Audio.Ambient = weather / 100f;
                }
            });
        if (_args.TryGetValue("visual-graphics", out var overrides))
            Settings.Update(settings =>
            {
                // Format is "[name=value]" repeated, for example "[keyholing=1]". Unknown names are
                // skipped.
                foreach (var pair in overrides.Split(']'))
                {
                    // Splitting "[keyholing=yes]" on ']' gives "[keyholing=yes" and an empty tail.
                    // The tail has no '=' and is skipped.
                    var parts = pair.Split('=', 2);
                    if (parts.Length != 2) continue;
                    var name = parts[0].Trim().TrimStart('[');
                    var value = parts[1].Trim();
                    switch (name)
                    {
                        // Any value other than "1", "yes" or "true" turns keyholing off.
                        case "keyholing": settings.Graphics.Keyholing = value is "1" or "yes" or "true"; break;
                    }
                }
            });
        if (_args.TryGetValue("keyhole", out var keyhole))
        {
            // Expects comma-separated name=value pairs such as "min-diameter=2,enabled=false".
            // Pieces without '=' are dropped, and a repeated name makes ToDictionary throw.
            var values = keyhole.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            // Only the exact text "false" disables keyholing. No value here enables it.
            if (values.TryGetValue("enabled", out var enabled) && enabled == "false")
                Settings.Update(s => s.Graphics.Keyholing = false);
            // A missing key falls back to the current Keyhole value, written out and parsed back
            // in invariant form, so it passes through unchanged. A malformed number throws from
            // float.Parse.
            Keyhole.Configure(
                float.Parse(values.GetValueOrDefault("min-diameter",
                    Keyhole.MinDiameter.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture),
                float.Parse(values.GetValueOrDefault("max-diameter",
                    Keyhole.MaxDiameter.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture),
                float.Parse(values.GetValueOrDefault("min-z-offset",
                    Keyhole.MinZOffset.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture));
        }
        // This is the pause before each queued screenshot, 0.35 s unless overridden.
        var delay = double.TryParse(_args.GetValueOrDefault("visual-delay"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : 0.35;
        // The clock only advances in the idle branch below. Time spent replaying input or taking
        // shots does not count, so 120 means 2400 idle polls of 0.05 s.
        var limit = double.TryParse(_args.GetValueOrDefault("seconds"), out var s) ? s : 120;
        var clock = 0.0;
        var gui = _args.ContainsKey("visual-gui");
        // The traces start now and are awaited at shutdown. Task.CompletedTask lets the disabled
        // case be awaited the same way.
        var cameraTrace = _args.ContainsKey("visual-camera-trace") ? TraceVisualCamera(dir) : Task.CompletedTask;
        var movementTrace = _args.ContainsKey("visual-movement-trace") ? TraceVisualMovement(dir) : Task.CompletedTask;
        // FootstepPlayed is static, so this handler must be removed before returning or it would
        // keep writing after the run.
        void FootstepEvent(CreatureView view, string event_) =>
            File.AppendAllText(Path.Combine(dir, "terrain.txt"),
                $"footstep|{view.Name}|{event_}|{_server.World.Time:0.0000}|{DateTimeOffset.UtcNow:O}\n");
        if (_args.ContainsKey("visual-footsteps"))
            CreatureView.FootstepPlayed += FootstepEvent;
        // Voices take precedence: with both flags only Voice3D is recorded. If the bus is missing,
        // GetBusIndex returns -1 and nothing is recorded.
        var audioRecord = (AudioEffectRecord)null;
        var voices = _args.ContainsKey("visual-voices");
        var audioBus = AudioServer.GetBusIndex(voices ? "Voice3D" : "Effects3D");
        var audioEffect = -1;
        if ((voices || _args.ContainsKey("visual-footsteps")) && audioBus >= 0)
        {
            audioRecord = new AudioEffectRecord();
            // The effect is appended at the end of the bus. Its index is therefore the count
            // before adding, which is what RemoveBusEffect needs later.
            audioEffect = AudioServer.GetBusEffectCount(audioBus);
            AudioServer.AddBusEffect(audioBus, audioRecord);
            audioRecord.SetRecordingActive(true);
        }
        if (_args.ContainsKey("visual-audio")) StartVisualAudioEvidence();
        if (_args.ContainsKey("visual-input-log")) AddChild(new InputLog { Name = "InputLog", Path = Path.Combine(dir, "input.txt") });
        // These hold the button the scripted mouse is pressing, so "mouse" steps send only presses
        // and releases that change that state.
        var visualMouseDown = false;
        var visualMouseButton = MouseButton.Left;
        while (clock < limit)
        {
            if (!gui) HideOverlays();
            // Input commands drain before shot requests, so every queued key and mouse step runs
            // before the next screenshot is taken.
            if (_visualKeys.TryDequeue(out var key))
            {
                if (key[0] == "burst")
                {
                    // key[1] is a name prefix, key[2] a duration and key[3] a rate. A 1 s burst at
                    // 12 fps gives 12 frames, named prefix_000 to prefix_011.
                    var duration = Math.Clamp(double.Parse(key[2], CultureInfo.InvariantCulture), 0.05, 5);
                    var fps = Math.Clamp(double.Parse(key[3], CultureInfo.InvariantCulture), 1, 30);
                    var watch = Stopwatch.StartNew();
                    for (var frame = 0; frame < (int)(duration * fps); frame++)
                    {
                        // Each frame is due at frame/fps from the start. When captures run late
                        // the wait is skipped, so frames.txt records the real elapsed time.
                        var wait = frame / fps - watch.Elapsed.TotalSeconds;
                        if (wait > 0) await Wait(wait);
                        var name = $"{key[1]}_{frame:000}";
                        var elapsed = watch.Elapsed.TotalSeconds;
                        await Shot(dir, name);
                        File.AppendAllText(Path.Combine(dir, "frames.txt"), FormattableString.Invariant($"{name}|{elapsed:0.0000}\n"));
                    }
                    continue;
                }
                if (key[0] == "hover")
                {
                    var before = _interaction.PointerOverride ?? GetViewport().GetMousePosition();
                    var part = key[1].Split(',');
                    // Coordinates are fractions of the viewport, so "0.5,0.5" on 1920x1080 becomes
                    // (960, 540). Anything but two values clears the override.
                    _interaction.PointerOverride = part.Length == 2 ?
                        new Vector2(float.Parse(part[0], CultureInfo.InvariantCulture), float.Parse(part[1], CultureInfo.InvariantCulture)) *
                        GetViewport().GetVisibleRect().Size : null;
                    if (_interaction.PointerOverride is { } pointer)
                    {
                        var motion = new InputEventMouseMotion();
                        motion.Position = pointer;
                        motion.GlobalPosition = pointer;
                        motion.Relative = pointer - before;
                        motion.ButtonMask = Input.GetMouseButtonMask();
                        Input.ParseInputEvent(motion);
                    }
                    continue;
                }
                // The right-button drag path sends one press or release per step. It leaves
                // visualMouseDown untouched, so it does not interact with left-button state.
                if (key[0] == "mouse" && key.Length > 3 && key[3] == "right")
                {
                    var point = key[1].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    var position = new Vector2(point[0], point[1]) * GetViewport().GetVisibleRect().Size;
                    _interaction.PointerOverride = position;
                    var motion = new InputEventMouseMotion();
                    motion.Position = position;
                    motion.GlobalPosition = position;
                    Input.ParseInputEvent(motion);
                    var drag = new InputEventMouseButton { ButtonIndex = MouseButton.Right };
                    drag.Position = position;
                    drag.GlobalPosition = position;
                    drag.Pressed = key[2] == "down";
                    Input.ParseInputEvent(VisualPointerModifiers(drag));
                    continue;
                }
                if (key[0] == "mouse")
                {
                    var p = key[1].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    var world = _interaction.PointerOverride;
                    var position = new Vector2(p[0], p[1]) * GetViewport().GetVisibleRect().Size;
                    var automationTarget = key.Length > 3 ? key[3] : "";
                    var drag = automationTarget is "left" or "right";
                    var side = automationTarget == "right" ? MouseButton.Right : MouseButton.Left;
                    // A non-button fourth field is a "dx,dy" offset from the controlled creature,
                    // used only on "down". On "up" the previous pointer is kept, so the release
                    // lands where the press did.
                    if (!drag && automationTarget.Length > 0 && _session.Controlled is { } controlled)
                    {
                        var offset = key[3].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        position = key[2] == "down" ?
                            _camera.UnprojectPosition(_session.Space.ToGlobal(controlled.Position + new Vector3(offset[0], offset[1], 0))) :
                            world ?? position;
                    }
                    var before = world ?? position;
                    _interaction.PointerOverride = position;
                    var motion = new InputEventMouseMotion();
                    motion.Position = position;
                    motion.GlobalPosition = position;
                    motion.Relative = position - before;
                    motion.ButtonMask = Input.GetMouseButtonMask();
                    Input.ParseInputEvent(motion);
                    var down = key[2] == "down";
                    // A button change while one is held first releases the old button. Then it
                    // presses the new one, or releases the same one. An "up" step with nothing
                    // held sends no button event.
                    if (down != visualMouseDown || side != visualMouseButton)
                    {
                        if (visualMouseDown && side != visualMouseButton)
                        {
                            var release = new InputEventMouseButton { ButtonIndex = visualMouseButton };
                            release.Position = position;
                            release.GlobalPosition = position;
                            release.Pressed = false;
                            Input.ParseInputEvent(VisualPointerModifiers(release));
                        }
                        if (down || side == visualMouseButton)
                        {
                            var button = new InputEventMouseButton { ButtonIndex = side };
                            button.Position = position;
                            button.GlobalPosition = position;
                            button.Pressed = down;
                            Input.ParseInputEvent(VisualPointerModifiers(button));
                        }
                    }
                    visualMouseDown = down;
                    visualMouseButton = side;
                    continue;
                }
                if (key[0] is "click" or "rightclick")
                {
                    var p = key[1].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    var position = new Vector2(p[0], p[1]) * GetViewport().GetVisibleRect().Size;
                    // A third field picks the session object whose name ends in "_" plus that
                    // text. The click lands half a unit above it. A fourth-field offset from the
                    // controlled creature overrides this.
                    if (key.Length > 2 && key[2].Length > 0)
                        if (_session.Objects.Values.FirstOrDefault(v => v.Name.ToString().EndsWith("_" + key[2], StringComparison.OrdinalIgnoreCase)) is { } target)
                            position = _camera.UnprojectPosition(target.GlobalPosition + Vector3.Up * 0.5f);
                    if (key.Length > 3 && key[3].Length > 0 && _session.Controlled is { } controlled)
                    {
                        var offset = key[3].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        position = _camera.UnprojectPosition(_session.Space.ToGlobal(
                            controlled.Position + new Vector3(offset[0], offset[1], 0)));
                    }
                    _interaction.PointerOverride = position;
                    var button = key[0] == "rightclick" ? MouseButton.Right : MouseButton.Left;
                    var motion = new InputEventMouseMotion();
                    motion.Position = position;
                    motion.GlobalPosition = position;
                    Input.ParseInputEvent(motion);
                    var press = new InputEventMouseButton { ButtonIndex = button };
                    press.Position = position;
                    press.GlobalPosition = position;
                    press.Pressed = true;
                    Input.ParseInputEvent(VisualPointerModifiers(press));
                    // Press and release are a frame apart, so the game sees the button held for at
                    // least one processed frame.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    var release = new InputEventMouseButton { ButtonIndex = button };
                    release.Position = position;
                    release.GlobalPosition = position;
                    release.Pressed = false;
                    Input.ParseInputEvent(VisualPointerModifiers(release));
                    File.AppendAllText(Path.Combine(dir, "notes.txt"), $"VISUAL|note|click|{position.X},{position.Y}\n");
                    continue;
                }
                // "key" with "down" or "up" holds or releases the key. Every other command
                // reaching here, including "keyshot", taps key[1] and needs it to be an integer.
                if (key[0] == "key" && key[2] != "tap")
                    VisualKey(int.Parse(key[1]), key[2] == "down");
                else await Tap(int.Parse(key[1]));
                if (key[0] == "keyshot")
                {
                    // keyshot waits key[3] seconds, or 1.5 s by default, then captures key[2]. An
                    // optional key[4] code is tapped afterwards.
                    await Wait(key.Length > 3 && double.TryParse(key[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var hold) ? hold : 1.5);
                    await Shot(dir, key[2]);
                    File.AppendAllText(Path.Combine(dir, "shots.txt"), "VISUAL|shot|" + key[2] + "\n");
                    if (key.Length > 4 && int.TryParse(key[4], out var unwind)) await Tap(unwind);
                }
                continue;
            }
            // Shot requests are served only while no input command is waiting.
            if (_visualShots.TryDequeue(out var shot))
            {
                // With notes-only set, requests are consumed without capturing or logging to
                // shots.txt.
                if (!_args.ContainsKey("visual-notes-only"))
                {
                    await Wait(delay);
                    // Overlays are hidden again after the delay, right before the capture.
                    if (!gui) HideOverlays();
                    await Shot(dir, shot.Shot);
                    if (_args.ContainsKey("visual-state")) VisualState(dir, shot.Shot);
                    if (_args.ContainsKey("visual-visibility-check")) CheckVisualVisibility(dir, shot.Shot);
                    // Each SubViewport whose name starts with "Hilite" is saved next to the
                    // screenshot, using the shot name plus the viewport name.
                    if (_args.ContainsKey("visual-hilite-probe"))
                        foreach (var viewport in GetTree().Root.FindChildren("Hilite*", "SubViewport", true, false)
                            .OfType<SubViewport>())
                            viewport.GetTexture().GetImage().SavePng(Path.Combine(dir, shot.Shot + "." + viewport.Name + ".png"));
                    if (_args.ContainsKey("visual-probe")) Probe(dir, shot.Shot);
                    if (_args.ContainsKey("visual-fadeprobe")) await FadeShots(dir, shot.Shot);
                    // The shot is logged only after every capture for it is written.
                    File.AppendAllText(Path.Combine(dir, "shots.txt"), shot.Line + "\n");
                }
                continue;
            }
            // Completion is honoured only once both queues are empty, so queued work always
            // finishes first.
            if (_visualDone) break;
            await Wait(0.05);
            clock += 0.05;
        }
        if (clock >= limit) GD.Print("[visual] time limit reached before VISUAL|done");
        // Set here too, so a run ended by the time limit is also marked done.
        _visualDone = true;
        CreatureView.FootstepPlayed -= FootstepEvent;
        if (audioRecord is not null)
        {
            // Recording stops before saving. A null recording skips the WAV, and the effect is
            // removed at the index captured when it was added.
            audioRecord.SetRecordingActive(false);
            audioRecord.GetRecording()?.SaveToWav(Path.Combine(dir, voices ? "voices.wav" : "footsteps.wav"));
            AudioServer.RemoveBusEffect(audioBus, audioEffect);
        }
        SaveVisualAudioEvidence(dir);
        // The traces are awaited before Quit so they are not cut off mid-run.
        await cameraTrace;
        await movementTrace;
        // Removing a handler that was never added is a no-op for C# events, so this needs no flag
        // check.
        _session.NotifyReceived -= VisualNotify;
        if (chat)
        {
            _session.ChatReceived -= ChatEvent;
            _chatLog.FeedbackAdded -= FeedbackEvent;
        }
        // Exit code 0 is used whichever way the loop ended.
        GetTree().Quit(0);
    }

    private void Probe(string dir, string name)
    {
        // No camera or physics space means no probe file is written.
        if (GetViewport().GetCamera3D() is not { } camera) return;
        if (camera.GetWorld3D()?.DirectSpaceState is not { } state) return;
        var size = GetViewport().GetVisibleRect().Size;
        var feet = (camera as OrbitCamera)?.Target?.GlobalPosition ?? Vector3.Zero;
        var report = new System.Text.StringBuilder();
        // The header records the camera, the orbit target (or the origin without one), the field
        // of view and the viewport size. It also records the target's depth in camera space,
        // negated because the camera looks down -Z.
        report.AppendLine(string.Create(CultureInfo.InvariantCulture, $"camera {camera.GlobalPosition.X} {camera.GlobalPosition.Y} {camera.GlobalPosition.Z} feet {feet.X} {feet.Y} {feet.Z} fov {camera.Fov} size {size.X} {size.Y} depth {-(camera.GlobalTransform.AffineInverse() * feet).Z}"));
        var forward = -camera.GlobalBasis.Z;
        // Rays go through the centre of each 4x4 pixel cell. A 1920x1080 viewport gives 480 by
        // 270, that is 129600 rays.
        for (var y = 2; y < size.Y; y += 4)
            for (var x = 2; x < size.X; x += 4)
            {
                var start = camera.ProjectRayOrigin(new Vector2(x, y));
                // Each ray runs 200 units from the near point under that pixel.
                var end = start + camera.ProjectRayNormal(new Vector2(x, y)) * 200;
                var query = PhysicsRayQueryParameters3D.Create(start, end, 1572864u);
                query.HitBackFaces = true;
                var hit = state.IntersectRay(query);
                // A miss writes -1 -1. A hit writes its depth along the view direction and its
                // height relative to the target.
                if (hit.Count == 0) report.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{x} {y} -1 -1"));
                else { var p = hit["position"].AsVector3(); report.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{x} {y} {(p - camera.GlobalPosition).Dot(forward):F3} {p.Y - feet.Y:F3}")); }
            }
        File.WriteAllText(Path.Combine(dir, name + ".probe.txt"), report.ToString());
    }
    
    private async Task Tap(int vk)
    {
        VisualKey(vk, true);
        // Waiting a frame after both press and release means the press is seen in its own frame,
        // and the next command starts with the key up.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        VisualKey(vk, false);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
    
    private static T VisualPointerModifiers<T>(T e) where T : InputEventWithModifiers
    {
        // The event copies whichever modifier keys Input reports as physically held at the time it
        // is built.
        e.ShiftPressed = Input.IsPhysicalKeyPressed(Key.Shift);
        e.CtrlPressed = Input.IsPhysicalKeyPressed(Key.Ctrl);
        e.AltPressed = Input.IsPhysicalKeyPressed(Key.Alt);
        e.MetaPressed = Input.IsPhysicalKeyPressed(Key.Meta);
        return e;
    }

    private static void VisualKey(int vk, bool pressed)
    {
        // Codes 112 to 135 count up from F1, so 115 becomes F1 + 3. Listed codes map to named
        // keys, and any other number is cast straight to Key, so 65 becomes Key.A.
        var key = vk is >= 112 and <= 135 ? Key.F1 + (vk - 112) : vk switch
        {
            27 => Key.Escape, 13 => Key.Enter, 9 => Key.Tab, 32 => Key.Space,
            16 => Key.Shift, 37 => Key.Left, 38 => Key.Up, 39 => Key.Right,
            40 => Key.Down, 33 => Key.Pageup, 34 => Key.Pagedown, 45 => Key.Insert, 46 => Key.Delete,
            96 => Key.Kp0, 97 => Key.Kp1, 98 => Key.Kp2, 99 => Key.Kp3, 100 => Key.Kp4,
            101 => Key.Kp5, 102 => Key.Kp6, 103 => Key.Kp7, 104 => Key.Kp8, 105 => Key.Kp9,
            _ => (Key)vk
        };
        // Keycode and PhysicalKeycode are both set, so handlers reading either one see the key.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
    }
}
