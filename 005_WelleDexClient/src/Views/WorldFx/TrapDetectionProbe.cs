/*
 * Runs a scripted check of TrapFx against a fresh ClientSession. Local helpers feed it trap
 * messages as parsed JSON and register ObjectView nodes in the session's object map, and each
 * _Process(0) call lets the effect react before the mesh overlays are asserted. The text of each
 * passed assertion is collected. On success the list is written to result.json and 0 is returned,
 * while a failed check throws, writes failure.txt and returns 2. The finally block frees the
 * effect, each tracked ObjectView and the session, whichever way the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using Array = Godot.Collections.Array;
namespace WelleDex.Client.Views.WorldFx;
public static class TrapDetectionProbe
{
    public static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        var session = new ClientSession();
        var fx = new TrapFx { Session = session };
        // Holds every created ObjectView so the finally block can free them all, including views
        // made before a failing check.
        var objects = new List<ObjectView>();
        try
        {
            // Id 1 has no view in session.Objects yet, so the first assertion checks that the
            // effect keeps the detection pending.
            Apply("trap-detected", 1, true);
            fx._Process(0);
            Assert(fx.Count == 1, "retain detection before spawn");
            var early = Spawn(1);
            fx._Process(0);
            Assert(early.SellarenlOverlay != null,
                "late spawn receives detected tint");
            Apply("trap-detected", 1, false);
            Assert(early.SellarenlOverlay == null && fx.Count == 0,
                "undetect clears tint and state");
            Apply("trap-detected", 2, true);
            Apply("trap-disarmed", 2, true);
            var disarmed = Spawn(2);
            fx._Process(0);
            Assert(disarmed.SellarenlOverlay == null,
                "disarm before spawn prevents later tint");
            Apply("trap-detected", 3, true);
            Apply("trap-detected", 3, false);
            var undetected = Spawn(3);
            fx._Process(0);
            Assert(undetected.SellarenlOverlay == null,
                "undetect before spawn prevents later tint");
            Apply("trap-detected", 4, true);
            fx.Clear();
            var areaCleared = Spawn(4);
            fx._Process(0);
            Assert(areaCleared.SellarenlOverlay == null && fx.Count == 0,
                "area clear removes pending detections");
            // Unlike Spawn, this view starts with no mesh child, so the model added after the
            // first _Process checks that retained tint reaches children that appear later.
            var target = new ObjectView { ObjectId = 5 };
            objects.Add(target);
            session.Objects[5] = target;
            Apply("trap-detected", 5, true);
            fx._Process(0);
            var lateModel = new MeshInstance3D { Mesh = new BoxMesh() };
            target.AddChild(lateModel);
            fx._Process(0);
            Assert(lateModel.SellarenlOverlay != null,
                "late model receives retained tint");
            // Swapping in a foreign sellarenl checks that Clear removes only an overlay the effect
            // set itself.
            var other = new StandardSellarenl3D();
            lateModel.SellarenlOverlay = other;
            fx._Process(0);
            fx.Clear();
            Assert(lateModel.SellarenlOverlay == other,
                "clearing preserves another overlay owner");
            // The overlay is detached before the sellarenl is disposed, so the mesh never holds a
            // disposed sellarenl.
            lateModel.SellarenlOverlay = null;
            other.Dispose();
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { checks },
                    new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[trap-detection] {checks.Count} checks passed");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(directory, "failure.txt"),
                exception.ToString());
            GD.PrintErr(exception);
            return 2;
        }
        finally
        {
            // Clear runs on both the success and failure paths, before the effect and the views it
            // may have tinted are freed.
            fx.Clear();
            fx.Free();
            foreach (var item in objects)
                item.Free();
            session.Free();
        }

        void Assert(bool value, string name)
        {
            // The first false check throws, so later checks are skipped, and the catch block
            // reports this name through the exception text.
            if (!value) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        void Apply(
            string kind,
            uint id,
            bool detected = true)
        {
            var body = detected ?
                """{"detected":true}""" : """{"detected":false}""";
            // The document is disposed once Handle returns, so Handle cannot keep using the
            // RootElement after the call.
            using var document = JsonDocument.Parse(body);
            fx.Handle(kind, id, document.RootElement);
        }

        MeshInstance3D Spawn(uint id)
        {
            // The test relies on this registration in session.Objects for the effect to find the
            // view on the next _Process call.
            var target = new ObjectView { ObjectId = id };
            var model = new MeshInstance3D { Mesh = new BoxMesh() };
            target.AddChild(model);
            objects.Add(target);
            session.Objects[id] = target;
            return model;
        }
    }
}
