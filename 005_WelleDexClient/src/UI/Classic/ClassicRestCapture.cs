/*
 * Runs a scripted end-to-end check of the classic rest panel. It drives the session through these
 * stages: start a rest, let it progress, pause, resume, cancel with the panel's X button, then
 * start a second rest and let it finish. Screenshots are taken between stages. Each Check throws
 * on its first failed condition, which skips every later step. The finally block always writes
 * checks.json and calls quit, so the caller's shot, wait and quit delegates control timing,
 * capture and process exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Anim;

namespace WelleDex.Client.UI.Classic;

public static class ClassicRestCapture
{
    public static async Task Run(string dir, Func<string, string, Task> shot,
        Func<double, Task> wait, Action<int> quit)
    {
        // code starts at 1 and becomes 0 only after the last check passes, so any exception leaves
        // a failing exit status.
        int checks = 0, code = 1; string error = null; var passed = new List<string>();
        try
        {
            Directory.CreateDirectory(dir); await wait(3);
            var ctx = ClassicGame.Current ?? throw new InvalidOperationException("classic mode required");
            var panel = ClassicRest.Current ?? throw new InvalidOperationException("rest panel missing");
            var fx = panel.Fx;
            void Check(bool value, string name)
            {
                if (!value) throw new InvalidOperationException("[classic-rest] FAIL " + name);
                GD.Print("[classic-rest] PASS " + name); checks++; passed.Add(name);
            }
            ctx.Session.Request("clear-actions", null); await wait(0.3);
            ctx.Session.Request("rest", null); await wait(0.5);
            Check(fx.RestActive && panel.Visible, "server-start-shows-panel");
            Check(fx.RestDuration > 0f && panel.Progress > 0f, "server-duration-progress");
            // Expected position is the viewport centre minus the model origin, rounded; e.g. a
            // 1280x720 viewport with origin (100,50) gives (540,310).
            Check(panel.Position == (panel.GetViewportRect().Size / 2 - panel.Panel.ModelOrigin).Round(), "native-model-origin-placement");
            Check(!fx.GetChildren(false).OfType<Label>().Any(l => l.Visible && l.Text.StartsWith("Resting")), "modern-rest-banner-suppressed");
            float startProgress = panel.Progress; await shot(dir, "01_started");
            await wait(1.7);
            var actionPose = (ctx.Session.Controlled as WelleDex.Client.Views.CreatureView)?.Animator?.CaptureAction();
            Check(actionPose?.Clip == "sitcrossps", "actual-rest-loop-sitcrossps");
            Check(panel.Progress > startProgress, "progress-advances");
            ctx.Session.Request("pause", null); await wait(0.3);
            Check(fx.RestPaused, "pause-acknowledged");
            // Progress is sampled, then compared with exact equality after 0.6 seconds, so any
            // advance while paused fails the check.
            float paused = panel.Progress; await wait(0.6);
            Check(panel.Progress == paused, "pause-freezes-progress");
            await shot(dir, "02_paused");
            // The same "pause" request is sent again to resume, so it behaves as a toggle.
            ctx.Session.Request("pause", null); await wait(0.5);
            Check(!fx.RestPaused && panel.Progress > paused, "resume-advances-progress");
            // Emitting Pressed runs the panel's own button handler instead of a direct session
            // request; the next check expects that to end the rest.
            panel.Panel.Get<GuiButton>("CancelButton").EmitSignal(BaseButton.SignalName.Pressed);
            await wait(0.5);
            Check(!fx.RestActive && !panel.Visible, "X-cancels-authoritatively");
            await shot(dir, "03_cancelled");

            ctx.Session.Request("rest", null); await wait(0.4);
            Check(fx.RestActive && panel.Visible, "second-rest-starts");
            // Waits the duration the panel received plus a 0.3-second margin, so the rest ends
            // without intervention.
            await wait(fx.RestDuration + 0.3);
            Check(!fx.RestActive && !panel.Visible, "server-finish-hides-panel");
            await shot(dir, "04_finished");
            GD.Print($"[classic-rest] COMPLETE checks={checks}"); code = 0; GD.Print("VISUAL|done|1");
        }
        catch (Exception ex) { error = ex.ToString(); GD.PrintErr(error); }
        finally
        {
            // requestedNames holds only the checks that passed, and error is null on success.
            File.WriteAllText(Path.Combine(dir, "checks.json"), JsonSerializer.Serialize(new
                { status = code, checks, requestedNames = passed, error }, new JsonSerializerOptions { WriteIndented = true }));
            quit(code);
        }
    }
}
