/*
 * Runs a scripted check that picking up ground items through the world radial menu equips them in
 * the chosen hand. Run listens to session notifications so it can keep the latest "inventory-open"
 * payload. For each of the two named ground objects it projects the object to the screen and
 * synthesizes a right click there. It then checks the radial wedges, clicks Equip or Equip
 * Offhand, asks for the inventory and asserts on the equipped slots. A passing Check records its
 * label and a failing one throws, so the run ends in result.json and exit code 0, or in
 * failure.txt and exit code 2.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using System.Text.Json;

namespace WelleDex.Client.UI;

// Synthetic right-click captures against live nearby ground objects and the equip results
// they produce. This is test-only automation and is never used by ordinary play input.
public static class GroundItemCapture
{
    /// <summary>
    /// The session must hold exactly one object named "Ground main" and one named "Ground offhand",
    /// because Open uses Single; shot takes the output directory and an image name, wait takes
    /// seconds and quit takes an exit code.
    /// </summary>
    public static async Task Run(string directory, ClientSession session, Camera3D camera,
        Interaction interaction, RadialMenu radial, Func<string, string, Task> shot,
        Func<double, Task> wait, Action<int> quit)
    {
        Directory.CreateDirectory(directory);
        List<string> checks = [];
        List<JsonElement> snapshots = [];
        // Clone detaches the root element from its JsonDocument, so the snapshot stays readable
        // after parsing and can be kept in snapshots.
        JsonElement? inventory = null;
        void Received(WelleDex.Net.NotifyMessage message)
        {
            if (message.Kind == "inventory-open")
                inventory = JsonDocument.Parse(message.Json).RootElement.Clone();
        }
        session.NotifyReceived += Received;
        // The first false condition throws with its label as the message, which jumps straight to
        // the catch block; passing labels are kept in order for result.json.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // PointerOverride is set first so Interaction reads the synthetic point, then motion,
        // press and release are fed with short gaps and a 0.4 s settle at the end.
        async Task Hold(MouseButton button, Vector2 point)
        {
            interaction.PointerOverride = point;
            InputEventMouseMotion move = new();
            move.Position = point;
            move.GlobalPosition = point;
            Input.ParseInputEvent(move);
            await wait(0.05);
            InputEventMouseButton press = new() { ButtonIndex = button, Pressed = true };
            press.Position = point;
            press.GlobalPosition = point;
            Input.ParseInputEvent(press);
            await wait(0.05);
            InputEventMouseButton release = new() { ButtonIndex = button, Pressed = false };
            release.Position = point;
            release.GlobalPosition = point;
            Input.ParseInputEvent(release);
            await wait(0.4);
        }
        async Task Open(string name, int slot)
        {
            var target = session.Objects.Values.Single(o => o.DisplayName == $"Ground {name}");
            var id = target.ObjectId;
            // Aims 0.1 units above the object's origin, projected to screen coordinates by the
            // camera.
            await Hold(MouseButton.Right, camera.UnprojectPosition(target.GlobalPosition + Vector3.Up * 0.1f));
            Check(radial.IsOpen && radial.Target == target, name + " actual right-click target");
            // All eight compass slots must match in order, and empty strings stand for unused
            // directions.
            Check(radial.Labels.SequenceEqual(["Examine", "Cast Spell", "Equip", "", "Pick up", "", "Equip Offhand", ""]), name + " native compass slots");
            await shot(directory, name + "_menu");
            // Slot 4 picks the Equip wedge and any other slot picks Equip Offhand; a missing label
            // makes WedgePoint null, so .Value throws into the failure path.
            await Hold(MouseButton.Left, radial.WedgePoint(slot == 4 ? "Equip" : "Equip Offhand")!.Value);
            Check(!radial.IsOpen, name + " selection closes menu");
            await wait(3.5);
            // Clearing the field means only a notification arriving after this request can satisfy
            // the check below.
            inventory = null;
            InventoryRadialCapture.BareKey(Key.I);
            session.Request("inventory");
            await wait(0.4);
            Check(inventory != null, name + " authoritative inventory received");
            JsonElement json = inventory!.Value;
            snapshots.Add(json);
            // The picked-up item must appear in the requested slot under the ground object's own
            // ObjectId.
            Check(json.GetProperty("equipped").EnumerateArray()
                .Any(e => e.GetProperty("slot").GetInt32() == slot &&
                    e.GetProperty("id").GetUInt32() == id), name + " picked up and equipped in selected hand");
            // Slot 5 (offhand) additionally requires slot 4 to still hold a different item; slot 4
            // instead requires an item with baseItem 22 to remain in the items list.
            if (slot == 5)
                Check(json.GetProperty("equipped").EnumerateArray()
                    .Any(e => e.GetProperty("slot").GetInt32() == 4 &&
                        e.GetProperty("id").GetUInt32() != id), "offhand preserves main hand");
            else
                Check(json.GetProperty("items").EnumerateArray()
                    .Any(e => e.GetProperty("baseItem").GetInt32() == 22), "main hand replacement keeps dagger in backpack");
            await shot(directory, name + "_equipped");
            InventoryRadialCapture.BareKey(Key.I);
            await wait(0.3);
        }
        try
        {
            interaction.PointerOverride = Vector2.Zero;
            await wait(4);
            await Open("main", 4);
            // A 6 s gap separates the two pickups.
            await wait(6.0);
            await Open("offhand", 5);
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { checks, snapshots },
                    new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[ground-item] {checks.Count} checks passed");
            quit(0);
        }
        catch (Exception e)
        {
            await shot(directory, "failed");
            File.WriteAllText(Path.Combine(directory, "failure.txt"), e.ToString());
            GD.PrintErr("[ground-item] " + e);
            quit(2);
        }
        finally
        {
            // Runs after quit on both paths, so the handler never outlives the capture.
            session.NotifyReceived -= Received;
        }
    }
}
