/*
 * Runs a headless scripted sequence against a single ObjectView registered under id 42 in a
 * ClientSession, driving it both through the EffectPlayer's notify handling and through direct
 * setters. The sequence runs twice, once for each animation value. The first failing check throws,
 * which writes a failure file and returns 1. When every check passes, the check names are written
 * as JSON and 0 is returned. The Godot objects are freed in either case.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Net;

namespace WelleDex.Client.Views;

/// <summary>
/// Verifies presentation-state interaction without requiring a display:
/// disappearance remains latched while pulses, sellarenl updates, and persistent
/// states change, and every later visibility input is honored.
/// </summary>
public static class DisappearVisibilityProbe
{
    /// <summary>
    /// Returns 0 only when every check passes and 1 on any exception; the output directory is
    /// created if it does not exist.
    /// </summary>
    public static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        var session = new ClientSession();
        var fx = new EffectPlayer { Session = session };
        var view = new ObjectView { ObjectId = 42 };
        // The dictionary key matches ObjectId, which is the Subject that Notify puts in each
        // message.
        session.Objects[42] = view;
        try
        {
            foreach (int animation in new[] { 0, 1 })
            {
                string prefix = $"animation={animation}: ";
                Notify("disappear", animation);
                Check(!view.Visible, prefix + "disappear hides");

                view.SetEffectLook(1, new ObjectView.EffectLook { Alpha = 0.8f, PulsePeriod = 1, PulseAlpha = 0.2f });
                Check(!view.Visible, prefix + "applying a duration effect does not reveal");
                // A quarter of the 1-second pulse period must move EffectAlpha below its 0.8 base
                // while the view stays hidden.
                view._Process(0.25);
                Check(!view.Visible && view.EffectAlpha < 0.8f, prefix + "active pulse advances without revealing");

                view.SetPerception(true, false);
                view.SetStealth(true);
                view.SetStealth(false);
                Check(!view.Visible, prefix + "perception and stealth updates do not reveal");

                view.SetEffectLook(1, null);
                Check(!view.Visible, prefix + "removing final effect does not reveal");

                view.AddChild(new MeshInstance3D { Mesh = new BoxMesh() });
                view.SetEffectAlpha(2, 0.4f);
                Check(!view.Visible, prefix + "new model look update retains disappearance");

                view.SetPerception(false, false);
                Notify("appear", animation);
                // With perception unseen, appear alone must not show the view; once perception
                // becomes seen, the 0.4 alpha set under key 2 is expected as the presentation
                // alpha.
                Check(!view.Visible, prefix + "appear respects unseen perception");
                view.SetPerception(true, false);
                Check(view.Visible && System.Math.Abs(view.PresentationAlpha - 0.4f) < 0.001f,
                      prefix + "appear cleared disappearance and retained opacity");

                view.SetStealthVisibility(true);
                Notify("disappear", animation);
                Notify("appear", animation);
                Check(!view.Visible, prefix + "appear respects hidden stealth");
                view.SetStealthVisibility(false);
                Check(view.Visible, prefix + "clearing final independent blocker reveals");
                // Clears the key-2 alpha so the next iteration starts with both effect keys
                // cleared, though the mesh child added above remains.
                view.SetEffectAlpha(2, null);
            }

            // Serializes to an object with one "checks" array holding the names in the order they
            // passed.
            File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(
                new { checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[disappear-visibility] {checks.Count} checks passed");
            return 0;
        }
        catch (System.Exception ex)
        {
            File.WriteAllText(Path.Combine(directory, "failure.txt"), ex.ToString());
            GD.PrintErr(ex);
            return 1;
        }
        finally
        {
            fx.Free();
            view.Free();
            session.Free();
        }

        void Notify(string kind, int animation) =>
            fx.Handle(new NotifyMessage { Kind = kind, Subject = view.ObjectId, Json = $"{{\"animation\":{animation}}}" });

        void Check(bool pass, string name)
        {
            // The exception message is the check name, so failure.txt identifies the first step
            // that failed, and no later checks run.
            if (!pass) throw new System.InvalidOperationException(name);
            checks.Add(name);
        }
    }
}
