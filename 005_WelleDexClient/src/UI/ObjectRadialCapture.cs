/*
 * Scripts a run of the world-object radial menu and records its state. It right-clicks tagged
 * objects at their projected screen positions and asserts the menu's target, labels and slot
 * states, collecting each passed check and a snapshot of the menu while the injected shot callback
 * saves screenshots. The steps run in a fixed order with waits between them, and the same chest is
 * expected to read unlocked, then locked, then trapped on later visits. On success it writes
 * result.json and calls quit(0); the first failed check or exception writes failure.txt and calls
 * quit(2).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI;

public static class ObjectRadialCapture
{
    public static async Task Run(string directory, ClientSession session, Camera3D camera, Interaction interaction, RadialMenu radial, Func<string, string, Task> shot, Func<double, Task> wait, Action<int> quit)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        var records = new List<object>();
        // Throws on failure, so the run stops at the first broken expectation. Only the names of
        // passed checks are kept.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        async Task Click(MouseButton button, Vector2 point)
        {
            // The override is set before the events are sent so the interaction reads this point;
            // the motion event first puts the hover on it before the press.
            interaction.PointerOverride = point;
            var motion = new InputEventMouseMotion();
            motion.Position = motion.GlobalPosition = point;
            Input.ParseInputEvent(motion);
            await wait(0.05);
            var press = new InputEventMouseButton { ButtonIndex = button, Pressed = true };
            press.Position = press.GlobalPosition = point;
            Input.ParseInputEvent(press);
            await wait(0.05);
            var release = new InputEventMouseButton { ButtonIndex = button, Pressed = false };
            release.Position = release.GlobalPosition = point;
            Input.ParseInputEvent(release);
            await wait(0.35);
        }
        async Task RightTarget(string tag, float height)
        {
            radial.Close();
            // Single throws when no object, or more than one, ends with "_" plus the tag, and that
            // ends the run through the catch.
            var target = session.Objects.Values.Single(v => v.Name.ToString().EndsWith("_" + tag));
            // The height lifts the click above the object's origin.
            var point = camera.UnprojectPosition(target.GlobalPosition + Vector3.Up * height);
            await Click(MouseButton.Right, point);
            Check(radial.IsOpen && radial.Target == target, "input target " + tag);
            await wait(0.2);
        }
        async Task Capture(string name, bool door, bool locked, bool lockable, bool trap)
        {
            // Expects eight slots in order. Slot 2 reads Open for doors and Use otherwise; slot 6
            // reads Unlock when locked, Lock when lockable or not a door, and is empty otherwise.
            // So an unlocked, unlockable door expects "" there, while a chest expects "Lock".
            Check(radial.Labels.SequenceEqual(new[] { "Examine", "Cast Spell", door ? "Open" : "Use", "Trap", "", "Bash", locked ? "Unlock" : lockable || !door ? "Lock" : "", "" }), name + " compass slots");
            Check(radial.Shown[3].Disabled == !trap, name + " trap availability");
            // When slot 6 shows a label, it must be disabled exactly when the target is neither
            // locked nor lockable. For an unlocked door that cannot be locked, the slot must be
            // hidden instead.
            Check(!door || locked || lockable ? radial.Shown[6].Disabled == (!locked && !lockable) : radial.Shown[6].Hidden, name + " lock availability");
            Check(radial.TargetPortrait.Length > 0, name + " portrait metadata");
            records.Add(new { name, portrait = radial.TargetPortrait, slots = radial.Shown.Select(e => new { e.Label, e.Hidden, e.Disabled, e.Look?.Icons }).ToArray() });
            await shot(directory, name);
        }

        try
        {
            interaction.PointerOverride = Vector2.Zero;
            await wait(4);
            await RightTarget("RC_CHEST", 0.7f);
            await Capture("a_unlocked", false, false, false, false);
            radial.Close();
            await wait(4);
            await RightTarget("RC_CHEST", 0.7f);
            await Capture("b_locked", false, true, false, false);
            radial.Close();
            await wait(3);
            await RightTarget("RC_CHEST", 0.7f);
            await Capture("c_trapped", false, true, false, true);
            radial.Close();
            await wait(3);
            await RightTarget("RC_CHEST", 0.7f);
            // Kept to prove that the later check hits the same chest.
            var chestId = radial.Target.ObjectId;
            // A missing Unlock wedge throws here, which also ends the run.
            await Click(MouseButton.Left, radial.WedgePoint("Unlock")!.Value);
            Check(!radial.Visible, "unlock input closes radial");
            await wait(3);
            await RightTarget("RC_CHEST", 0.7f);
            Check(radial.Target.ObjectId == chestId && radial.Labels[6] == "Lock", "key unlock completed on same target");
            await shot(directory, "d_unlocked_with_key");
            radial.Close();
            await RightTarget("RC_DOOR", 1f);
            await Capture("e_door", true, false, false, false);
            radial.Close();
            await wait(6.5);
            await RightTarget("RC_TABLE", 0.7f);
            await Capture("f_usable", false, false, false, false);
            radial.Close();
            // Reached only when every check has passed.
            File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { checks, records }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[object-radial] {checks.Count} checks passed"); quit(0);
        }
        catch (Exception e) { GD.PrintErr("[object-radial] " + e); File.WriteAllText(Path.Combine(directory, "failure.txt"), e.ToString()); quit(2); }
    }
}
