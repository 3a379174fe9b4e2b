/*
 * Drives a scripted check of the trap radial menu. It moves and clicks a synthetic pointer through
 * Godot input events, asserts the menu's state after each step, and saves screenshots through the
 * shot callback. The name of each passing check is collected and written to result.json before
 * quit(0). The first failing check throws, so the catch saves a "failed" shot, writes failure.txt
 * and calls quit(2). All timing relies on the wait callback.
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

public static class TrapRadialCapture
{
    public static async Task Run(string directory, ClientSession session, Camera3D camera,
        Interaction interaction, RadialMenu radial, Func<string, string, Task> shot,
        Func<double, Task> wait, Action<int> quit)
    {
        try
        {
            Directory.CreateDirectory(directory);
            List<string> checks = new();

            // Sets the pointer override and parses a motion event, so Interaction and Godot input
            // see the same position; the 0.1 s wait lets it settle.
            async Task Move(Vector2 point)
            {
                interaction.PointerOverride = point;

                InputEventMouseMotion motion = new();
                motion.Position = point;
                motion.GlobalPosition = point;
                Input.ParseInputEvent(motion);

                await wait(0.1);
            }
            // Moves first, then sends a press and a release of the same button 0.05 s apart; the
            // 0.4 s wait afterwards gives the menu time to react.
            async Task Click(MouseButton button, Vector2 point)
            {
                await Move(point);

                InputEventMouseButton down = new();
                down.ButtonIndex = button;
                down.Pressed = true;
                down.Position = point;
                down.GlobalPosition = point;
                Input.ParseInputEvent(down);

                await wait(0.05);

                InputEventMouseButton up = new();
                up.ButtonIndex = button;
                up.Pressed = false;
                up.Position = point;
                up.GlobalPosition = point;
                Input.ParseInputEvent(up);

                await wait(0.4);
            }

            // Keep the pointer in the corner and wait so the scene is stable before the first shot.
            interaction.PointerOverride = Vector2.Zero;
            await wait(4);

            // Single throws unless exactly one object's name ends with "_RT_CHEST", so zero or
            // duplicate matches fail the run.
            ObjectView trap = session.Objects.Values.Single(v => v.Name.ToString().EndsWith("_RT_CHEST"));
            // Aims 0.7 units above the trap's origin, projected to screen coordinates.
            await Click(MouseButton.Right, camera.UnprojectPosition(trap.GlobalPosition + Vector3.Up * 0.7f));

            Check(radial.IsOpen && ReferenceEquals(radial.Target, trap), "actual chest right-click", checks);
            Check(!radial.Shown[3].Disabled, "trained trap submenu available", checks);
            await shot(directory, "root");

            await Click(MouseButton.Left, radial.WedgePoint("Trap")!.Value);

            Check(radial.Path.Count == 2 && radial.ParentEntry?.Label == "Trap", "submenu replaces root portrait with parent icon", checks);
            // The ! assumes the submenu left an override set; a null throws and fails the run.
            Vector2 submenuPointer = interaction.PointerOverride!.Value;
            Check(submenuPointer.DistanceTo(radial.Centre) < 1, "submenu recenters synthetic pointer", checks);
            Check(radial.Labels.SequenceEqual(["Examine", "", "Disable Trap", "", "Flag Trap", "", "Recover Trap", ""]), "native cardinal order and labels", checks);

            (int Direction, string Icon, int Sub)[] expected =
            [
                (0, "ir_examine", 102),
                (2, "ir_dis_trap", 0),
                (4, "ir_flag_trap", 100),
                (6, "ir_rec_trap", 101),
            ];
            // Each tuple pairs an index in radial.Shown with its expected icon and Sub command;
            // the odd indices are the empty labels checked above.
            foreach ((int direction, string icon, int sub) in expected)
            {
                RadialEntry entry = radial.Shown[direction];
                Check(entry.Look?.Icons.SequenceEqual([icon]) == true, $"{entry.Label} native icon", checks);
                Check(entry.Slot?.Sub == sub && !entry.Disabled, $"{entry.Label} correct enabled skill command", checks);
                await Move(radial.WedgePoint(entry.Label)!.Value);
                await wait(0.4);
                await shot(directory, $"direction_{direction}");
            }

            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { Checks = checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[trap-radial] {checks.Count} checks passed");
            quit(0);
        }
        catch (Exception exception)
        {
            await shot(directory, "failed");
            File.WriteAllText(Path.Combine(directory, "failure.txt"), exception.ToString());
            GD.PrintErr($"[trap-radial] {exception}");
            quit(2);
        }
    }

    /// <summary>
    /// Throwing stops the run at the first failure, so checks holds only names that passed.
    /// </summary>
    private static void Check(bool condition, string name, List<string> checks)
    {
        if (!condition)
        {
            throw new InvalidOperationException(name);
        }
        checks.Add(name);
    }
}
