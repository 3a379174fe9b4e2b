/*
 * Spawns a door from real client content, drives it through a sequence of flag updates, and
 * asserts how it picks, animates, fades, shows its transition plane, and chooses its cursor and
 * radial action. It then checks the visibility blockers, area tile exploration, a door spawned
 * already open, ray picking between the bars of a second door, and whether door sounds decode. The
 * door's state carries over from one step to the next, so the order of the steps matters. Each
 * passed label is recorded in result.json; the first failed check aborts the run and is written to
 * failure.txt.
 */
using System.Text.Json;
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Net;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Views;

/// <summary>Scene-level proof that doors show, animate, pick and fade.</summary>
public static class DoorPresentationProbe {
  /// <summary>
  /// Returns 0 when every check passes and 1 on the first failure, so the result can serve as a
  /// process exit code.
  /// </summary>
  public static async Task<int> Run(Godot.Node owner, string directory) {
    // This runs outside the try, so a failure here propagates instead of being written to
    // failure.txt.
    Directory.CreateDirectory(directory);
    var checks = new List<string>();
    // A failed check throws with its label, which ends all later checks and becomes the message in
    // failure.txt; labels of passed checks are kept in order.
    void Check(bool condition, string label) {
      if (!condition) throw new InvalidOperationException(label);
      checks.Add(label);
    }
    try {
      var local = LocalConfig.Find(Godot.ProjectSettings.GlobalizePath("res://"));
      // The using disposes the resource manager when the try block exits, whether it succeeds or
      // throws.
      using var resources = ResMan.ForClient(new GamePaths(local.GameRoot, local.UserRoot, local.Language),
        Array.Empty<string>(), "");
      var content = new ClientContent(resources);
      // Every later state is built by OR-ing flags onto this Selectable base.
      var flags = ObjectFlags.Selectable;
      var message = new SpawnMessage { ObjectId = 1, Kind = ObjectKind.Placeable, Flags = flags,
        Appearance = new() { GenericDoorType = 0 } };
      var door = StaticObjectView.Create(message, content);
      owner.AddChild(door);
      var animation = door.GetNode<Godot.AnimationPlayer>("AnimationPlayer");

      // Applies the flags, advances two seconds so the activation animation completes, adds a 0.1
      // s runtime tick, then waits one process frame so per-frame presentation updates run before
      // the caller checks.
      async Task SetState(ObjectFlags state) {
        door.ApplyUpdate(new UpdateMessage { Flags = state });
        animation.Advance(2);      // finish the activation animation
        animation.Advance(.1);     // runtime presentation tick
        await owner.ToSignal(owner.GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
      }
      // Both points are given in door-local space. Only the Y values change between calls, and the
      // checks treat the sign of each Y as the side of the door the camera or actor is on.
      void SetCamera(float eye, float actor) {
        door.UpdateDoorCamera(door.ToGlobal(new Godot.Vector3(4, eye, 4)),
          door.ToGlobal(new Godot.Vector3(0, actor, 0)));
      }

      // The door's nodes are addressed by part indices taken from this model, so the spawned door
      // must be built from it.
      var model = content.Models.Get("t_door01");
      int sam = model.FindPart("sam");
      var transition = door.GetNode<Godot.MeshInstance3D>($"fx_door_transition_{sam}");
      var samMesh = model.Parts[sam].Mesh;
      var restGlobals = model.RestGlobals();
      var samGlobal = Convert.T(restGlobals[sam]);
      Godot.Vector3 average = samMesh.Vertices.Select(Convert.V)
        .Aggregate(Godot.Vector3.Zero, (a, b) => a + b) / samMesh.Vertices.Length;
      // The normal comes from the first three vertices in array order, not from the index list, so
      // its direction follows their winding.
      Godot.Vector3 a0 = Convert.V(samMesh.Vertices[0]), namedNormal =
        (Convert.V(samMesh.Vertices[1]) - a0).Cross(Convert.V(samMesh.Vertices[2]) - a0);
      Godot.Vector3 normal = samGlobal.Basis * namedNormal.Normalized();
      // For a centroid c and unit normal n, the ray starts at c + 5n and travels along -n, so it
      // passes through the middle of the doorway.
      Godot.Vector3 closedOrigin = samGlobal * average + normal * 5, closedDirection = -normal;
      await SetState(flags);
      Check(door.PickDoor(closedOrigin, closedDirection) != null, "closed door covers doorway");
      Check(!transition.Visible, "closed transition mesh hidden");

      // Each open side gets the same full set of open and transition checks.
      foreach (var side in new[] { ObjectFlags.None, ObjectFlags.OpenSide2 }) {
        await SetState(flags | ObjectFlags.Open | side);
        Check(door.PickDoor(closedOrigin, closedDirection) == null,
          $"open side {side}: empty doorway passes through");
        // Picks the first DR_01 part with more than 30 indices (more than ten triangles) as the
        // door leaf.
        int leafIndex = model.Parts.FindIndex(p => p.Mesh?.Texture == "DR_01" && p.Mesh.Indices?.Length > 30);
        var pedestrianLeaf = door.GetNode<Godot.Skeleton3D>("Skeleton3D");
        // Using the skeleton's current pose means the triangle is tested where the open animation
        // has placed it, not at rest.
        var leafBone = pedestrianLeaf.GetBoneGlobalPose(leafIndex);
        var leafMesh = model.Parts[leafIndex].Mesh!;
        var leaf = leafMesh.Indices.Take(3)
          .Select(i => leafBone * Convert.V(leafMesh.Vertices[i])).ToArray();
        var leafPoint = (leaf[0] + leaf[1] + leaf[2]) / 3f;
        var leafNormal = (leaf[1] - leaf[0]).Cross(leaf[2] - leaf[0]).Normalized();
        // The ray starts one unit off the leaf triangle's centroid along its normal and points
        // back at it.
        Check(door.PickDoor(leafPoint + leafNormal, -leafNormal) != null,
          $"open side {side}: posed leaf is pickable");
        Check(WelleDex.Client.UI.RadialMenu.DoorMenuAction(door) == ActionKind.CloseDoor,
          "open radial uses explicit CloseDoor");
        Check(WelleDex.Client.UI.HudParts.Cursors.DoorCursor(door.Flags) == 23,
          "plain open door cursor");

        // Open together with Transition is the linked case; the out flag reports that the hit came
        // from the doorway plane rather than the leaf.
        await SetState(flags | ObjectFlags.Open | ObjectFlags.Transition | side);
        Check(door.PickDoor(closedOrigin, closedDirection, out bool throughPlane) != null && throughPlane,
          "linked opening picks authored plane");
        Check(!transition.Visible, "unhovered transition stays invisible but pickable");
        door.SetDoorHovered(true);
        Check(transition.Visible, "hover reveals transition plane");
        // The plane's material alpha must stay at 0.25, within a tolerance of 0.001.
        Check(Math.Abs(((StandardSellarenl3D)transition.Mesh!.SurfaceGetSellarenl(0)).AlbedoColor.A - .25f) < .001f,
          "authored trans alpha is retained");
        Check(WelleDex.Client.UI.HudParts.Cursors.DoorCursor(door.Flags) == 21, "linked open door transition cursor");
        Check(WelleDex.Client.UI.RadialMenu.DoorMenuAction(door) == ActionKind.CloseDoor,
          "linked radial closes rather than uses transition");
        // Clearing hover here lets the next side, and the states after the loop, start unhovered.
        door.SetDoorHovered(false);
        Check(!transition.Visible, "leaving doorway hides plane");
      }

      await SetState(flags | ObjectFlags.Transition);
      Check(!transition.Visible && WelleDex.Client.UI.HudParts.Cursors.DoorCursor(door.Flags) == 23,
        "closing restores door cursor and hides transition");
      Check(WelleDex.Client.UI.RadialMenu.DoorMenuAction(door) == ActionKind.OpenDoor,
        "closed radial uses explicit OpenDoor");
      // In Godot, CurrentAnimation is empty once a non-looping animation ends, while
      // AssignedAnimation keeps its name, so either one may report the dead pose.
      await SetState(flags | ObjectFlags.Open | ObjectFlags.Transition | ObjectFlags.Dead);
      Check(animation.CurrentAnimation == "dead" || animation.AssignedAnimation == "dead",
        "killed door holds its dead pose");
      Check(door.PickDoor(closedOrigin, closedDirection, out bool killedThroughPlane) != null && killedThroughPlane,
        "killed linked doorway picks the transition plane");
      Check(WelleDex.Client.UI.HudParts.Cursors.DoorCursor(door.Flags) == 21, "killed linked door shows the transition cursor");
      door.SetDoorHovered(true);
      Check(transition.Visible, "hovering a killed linked doorway reveals the transition plane");
      door.SetDoorHovered(false);

      await SetState(flags | ObjectFlags.Transition);
      Check(door.FindChildren("*", "MeshInstance3D", true, false).OfType<Godot.MeshInstance3D>()
        .All(m => !Rendering.Keyhole.IsKeyholed(m)), "doors have no keyhole sellarenl or mask cut");
      // Rolls the door about Z by 0, 90 and 180 degrees. Together with three states this gives
      // nine runs of the full camera sequence, showing that fading depends only on the local side.
      foreach (float lateral in new float[] { 0, MathF.PI / 2, MathF.PI }) {
        door.Rotation = new Godot.Vector3(0, 0, lateral);
        foreach (var state in new[] { flags, flags | ObjectFlags.Open,
          flags | ObjectFlags.Open | ObjectFlags.Transition }) {
          await SetState(state);
          SetCamera(8, -3);
          // This is an exact float comparison: a faded door must report exactly 0.25.
          Check(door.CameraFaded && door.PresentationAlpha == .25f,
            "opposite sides fade independent of lateral offset, rotation and open pose");
          Check(door.PickDoor(closedOrigin, closedDirection) == null,
            "faded leaf and transition cannot intercept picks");
          door.SetDoorHovered(true);
          Check(!transition.Visible, "faded transition cannot be revealed by stale hover");
          // Effect 99 at 0.1 yields 0.1, not 0.25 × 0.1, with the camera fade active.
          door.SetEffectAlpha(99, .1f);
          Check(door.PresentationAlpha == .1f, "effect alpha composes with camera fade");
          // Passing null removes the effect, and the camera fade alone applies again.
          door.SetEffectAlpha(99, null);
          Check(door.PresentationAlpha == .25f, "removing effect retains camera fade");
          SetCamera(-8, -3);
          Check(!door.CameraFaded && door.PresentationAlpha == 1, "same side restores opacity");
          SetCamera(-8, 3);
          Check(door.CameraFaded, "reverse actor side also fades");
          SetCamera(8, 3);
          Check(!door.CameraFaded, "reverse same side restores picking eligibility");
          // an actor less than 0.2 m onto the camera's side still counts as the far side
          SetCamera(8, .1f);
          Check(door.CameraFaded, "an actor 0.1 m onto the camera side still fades (doorfaredge)");
          SetCamera(8, .2f);
          Check(!door.CameraFaded, "an actor 0.2 m onto the camera side is solid (doorfaredge)");
          SetCamera(-8, -.1f);
          Check(door.CameraFaded, "the band applies from the other side too");
          SetCamera(-8, -.2f);
          Check(!door.CameraFaded, "and clears at 0.2 m there");
        }
      }
      door.Rotation = Godot.Vector3.Zero;
      // Unexplored hides the door, and adding or removing an effect alpha must not make it visible
      // again.
      door.SetUnexplored(true);
      door.SetEffectAlpha(99, .5f);
      door.SetEffectAlpha(99, null);
      Check(!door.Visible, "look updates cannot reveal unexplored geometry");
      door.SetDisappeared(true);
      door.SetUnexplored(false);
      Check(!door.Visible, "discovery cannot reveal disappeared geometry");
      // These checks expect that after SetUnexplored(false) has once been called, a later
      // SetUnexplored(true) no longer hides the door, so the disappeared blocker alone decides.
      door.SetUnexplored(true);
      door.SetDisappeared(false);
      Check(door.Visible, "a door already shown stays drawn when its tiles are unexplored again (unexploredkinds)");
      // Clearing disappeared a second time must leave the door drawn.
      door.SetDisappeared(false);
      Check(door.Visible, "independent visibility blockers clear correctly");

      // freshly built area geometry starts undiscovered
      var interior = new LoadAreaMessage { Width = 2, Height = 1, IsInterior = true, Tileset = "tde01",
        Tiles = new[] { new TileInfo { Id = 4 }, new TileInfo { Id = 4 } }, FogClipDistance = 45 };
      var area = AreaView.Build(interior, content, out var environment, out var sky);
      owner.AddChild(area);
      Check(!area.IsExplored(new Godot.Vector3(5, 5, 0))
        && !area.GetNode("Tiles").GetChildren(false).OfType<Godot.Node3D>()
          .Any(t => t.GetNode<Godot.Node3D>("Details").Visible),
        "fresh interior geometry starts undiscovered");
      area.SetExplored(0, 0, true);
      Check(area.IsExplored(new Godot.Vector3(5, 5, 0)) && !area.IsExplored(new Godot.Vector3(15, 5, 0)),
        "discovery reveals only its tile");
      // a door on the tile boundary is visible from the discovered side
      door.Position = new(10, 5, 0);
      door.Rotation = new(0, 0, MathF.PI / 2);    // normal +X, across the tile boundary
      // A door at x = 10 sits on the boundary and counts as explored because the tile on one side
      // of it is.
      Check(area.IsExplored(door), "boundary door remains visible from the discovered side");
      area.SetAllExplored(true);
      Check(area.IsExplored(new Godot.Vector3(15, 5, 0)), "script exploration reveals room geometry");
      // Clearing exploration after SetAllExplored(true) must leave the revealed tile explored.
      area.SetAllExplored(false);
      Check(area.IsExplored(door) && area.IsExplored(new Godot.Vector3(15, 5, 0)),
        "a reset after a script reveal keeps drawing it (unexploredmemory)");
      // The area is freed deferred, the sky immediately, and the environment is disposed.
      area.QueueFree(); sky.Free(); environment.Dispose();
      door.Position = Godot.Vector3.Zero;
      door.Rotation = Godot.Vector3.Zero;

      // The spawn message is reused with ObjectId 1, now carrying open-side-2 flags, so the door
      // has to take its pose from the spawn alone, with no ApplyUpdate.
      message.Flags = flags | ObjectFlags.Open | ObjectFlags.OpenSide2;
      var lateDoor = StaticObjectView.Create(message, content);
      owner.AddChild(lateDoor);
      lateDoor.GetNode<Godot.AnimationPlayer>("AnimationPlayer").Advance(.1);
      await owner.ToSignal(owner.GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
      Check(lateDoor.GetNode<Godot.AnimationPlayer>("AnimationPlayer").AssignedAnimation == "opened2",
        "late spawn retains opened2");
      // The closed-door ray still applies because this door is also at the origin with zero
      // rotation.
      Check(lateDoor.PickDoor(closedOrigin, closedDirection) == null, "late spawn opening remains clear");

      // The bar checks read geometry from tin_udoor_03 and assume this spawned door uses that
      // model.
      var cellMessage = new SpawnMessage { ObjectId = 2, Kind = ObjectKind.Placeable, Flags = flags,
        Appearance = new() { Type = 43 } };
      var cell = StaticObjectView.Create(cellMessage, content);
      owner.AddChild(cell);
      cell.GetNode<Godot.AnimationPlayer>("AnimationPlayer").Advance(.1);
      await owner.ToSignal(owner.GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
      var cellModel = content.Models.Get("tin_udoor_03");
      var cellRest = cellModel.RestGlobals();
      var cellSam = cellModel.FindPart("sam");
      // Moves a sam vertex into model space with its rest matrix before converting it to a Godot
      // vector.
      Godot.Vector3 RestV(System.Numerics.Vector3 v) => Convert.V(
        System.Numerics.Vector3.Transform(v, cellRest[cellSam]));
      var bars = cellModel.Parts[cellSam].Mesh!.Vertices.Select(RestV).ToArray();
      // Here width holds the minimum X of the bars and depth the maximum X; frontZ and backZ bound
      // Z the same way.
      float width = bars.Min(v => v.X), depth = bars.Max(v => v.X);
      float frontZ = bars.Min(v => v.Z), backZ = bars.Max(v => v.Z);
      int rays = 0, throughDoor = 0, throughFrame = 0;
      // Casts an 11×5 grid (55 rays) at interior fractions i/12 and j/6 of the bar bounds, each
      // starting at Y = 5 and pointing straight down.
      for (int i = 1; i < 12; i++) for (int j = 1; j < 6; j++) {
        var origin = new Godot.Vector3(width + (depth - width) * i / 12f, 5,
          frontZ + (backZ - frontZ) * j / 6f);
        rays++;
        if (cell.PickDoor(origin, new(0, -1, 0)) != null) throughDoor++;
        if (!BarRayCrossesFrame(origin)) throughFrame++;
      }
      Check(throughFrame > 0, $"cell door bars leave gaps ({throughFrame} of {rays} rays miss them)");
      Check(throughDoor == rays, $"closed cell door is picked between its bars ({throughDoor} of {rays})");
      // Tests only parts that render with alpha above 0.01. RayIntersectsTriangle returns a Nil
      // variant on a miss, and the method returns on the first hit.
      bool BarRayCrossesFrame(Godot.Vector3 origin) {
        for (int index = 0; index < cellModel.Parts.Count; index++) {
          var mesh = cellModel.Parts[index].Mesh;
          if (mesh == null || !mesh.Render || mesh.Alpha <= .01f) continue;
          var transform = Convert.T(cellRest[index]);
          // The vertex + 2 bound skips a trailing incomplete triangle.
          for (int vertex = 0; vertex + 2 < mesh.Indices.Length; vertex += 3) {
            if (Godot.Geometry3D.RayIntersectsTriangle(origin, new(0, -1, 0),
              transform * Convert.V(mesh.Vertices[mesh.Indices[vertex]]),
              transform * Convert.V(mesh.Vertices[mesh.Indices[vertex + 1]]),
              transform * Convert.V(mesh.Vertices[mesh.Indices[vertex + 2]])).VariantType != Godot.Variant.Type.Nil)
              return true;
          }
        }
        return false;
      }
      cell.QueueFree();
      // Walks rows 0–11 of placeableobjsnds across its four state columns.
      foreach (int row in Enumerable.Range(0, 12)) foreach (var column in new[]
        { "Opened", "Closed", "Locked", "Destroyed" }) {
        string key = resources.TwoDA("placeableobjsnds").Get(row, column);
        // If this one key has no installed resource, the audio lookup must also return null rather
        // than some substitute sound.
        if (key == "as_dr_metlmedcl2" && resources.Read(key, 4) == null) { Check(content.Audio.Get(key) == null, "installed sliding metal close cue is absent; no invented replacement"); continue; }
        // The ?. operator turns a missing clip into a null comparison, which is false, so a
        // missing sound fails this check.
        Check(content.Audio.Get(key)?.GetLength() > 0, $"door sound {row}/{column}: {key} decodes");
      }
      lateDoor.QueueFree();
      door.QueueFree();

      // The labels are written in the order they passed.
      File.WriteAllText(Path.Combine(directory, "result.json"),
        JsonSerializer.Serialize(new { checks }, new JsonSerializerOptions { WriteIndented = true }));
      Godot.GD.Print($"[door-presentation] {checks.Count} checks passed");
      return 0;
    } catch (Exception exception) {
      // The exception text includes the label of the check that failed.
      File.WriteAllText(Path.Combine(directory, "failure.txt"), exception.ToString());
      Godot.GD.PrintErr(exception);
      return 1;
    }
  }
}
