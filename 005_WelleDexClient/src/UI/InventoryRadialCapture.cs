/*
 * Runs a scripted check of the inventory panel's item radial menu by holding the right button over
 * real item slots and choosing wedges. It opens the inventory and refreshes inventory and
 * spellbook data, then opens the ring on four items in turn. For each it checks the wedge labels,
 * the center release that keeps the ring open and the second press that closes it. Next it uses
 * the potion power, equips the dagger offhand, casts Magic Weapon on it through nested wedges,
 * unequips slot 1 and drops the potion. After each action it refreshes and asserts on the panel's
 * data. Checks throw on failure, and the run ends with result.json and exit 0, or failure.txt and
 * exit 2.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using System.Text.Json;

namespace WelleDex.Client.UI;

// Real open-inventory right-hold captures over exact backpack and character roots.
// No item object, WeaponArt, PropArt, slot look, or cursor styling is injected.
public static class InventoryRadialCapture
{
    /// <summary>
    /// The inventory must hold exactly one carried item with BaseItem 49, one with 22 and one with
    /// 16, plus an item equipped in slot 1; Single and the dictionary indexer throw otherwise.
    /// </summary>
    public static async Task Run(string directory, ClientSession session, Interaction interaction,
        InventoryPanel inventory, RadialMenu radial, Func<string, string, Task> shot,
        Func<double, Task> wait, Action<int> quit)
    {
        Directory.CreateDirectory(directory);
        List<string> checks = [];
        void Check(bool ok, string label)
        {
            if (!ok) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        // Under the headless display server, screenshots become no-ops while all checks still run.
        if (DisplayServer.GetName() == "headless") shot = (_, _) => Task.CompletedTask;
        async Task Hold(MouseButton button, Vector2 point)
        {
            interaction.PointerOverride = point;
            InputEventMouseMotion move = new();
            move.Position = point;
            move.GlobalPosition = point;
            Input.ParseInputEvent(move);
            await wait(.08);
            InputEventMouseButton press = new() { ButtonIndex = button, Pressed = true };
            press.Position = point;
            press.GlobalPosition = point;
            Input.ParseInputEvent(press);
            await wait(.08);
            InputEventMouseButton release = new() { ButtonIndex = button, Pressed = false };
            release.Position = point;
            release.GlobalPosition = point;
            Input.ParseInputEvent(release);
            await wait(.6);
        }
        // Classic layout: an equipped item (Slot >= 0) uses its slot control's center, and a
        // carried item uses its grid cell center, with rows counted up from the bottom and Y
        // wrapped by Rows. Example: Rows 4, Y 1, H 2 gives (4 - 1 - 1) = 2 cells down in grid
        // space before the global transform. Any other layout needs exactly one visible ItemSlot
        // showing that item id.
        Vector2 SlotFor(ItemEntry item)
        {
            if (Client.UI.Classic.ClassicInventory.Current is ClassicItems classic)
            {
                if (item.Slot >= 0) return classic.Inventory.Slots[item.Slot].GetGlobalRect().GetCenter();
                ClassicItemGrid grid = classic.Inventory.Grid;
                return grid.GetGlobalTransform() * new Vector2((item.X + item.W * .5f) * grid.Cell.X, (grid.Rows - item.Y % grid.Rows - item.H * .5f) * grid.Cell.Y);
            }
            return inventory.FindChildren("*", "Control", true, false).OfType<ItemSlot>()
                .Single(control => control.IsVisibleInTree() && control.Item?.Id == item.Id).GetGlobalRect().GetCenter();
        }
        // Presses right and does not release it, leaving the button held like a real right-hold,
        // then waits 0.6 s and requires the ring to be open on this exact item.
        async Task Open(ItemEntry item)
        {
            Vector2 point = SlotFor(item);
            interaction.PointerOverride = point;
            InputEventMouseMotion move = new();
            move.Position = point;
            move.GlobalPosition = point;
            Input.ParseInputEvent(move);
            await wait(.08);
            InputEventMouseButton press = new() { ButtonIndex = MouseButton.Right, Pressed = true };
            press.Position = point;
            press.GlobalPosition = point;
            Input.ParseInputEvent(press);
            await wait(.6);
            Check(radial.IsOpen && radial.TargetItemArt?.Id == item.Id, item.Name + " actual held-RMB item root");
        }
        // The motion carries the right-button mask so it reads as a drag with the button still
        // held; releasing over a wedge point selects that wedge.
        async Task Release(Vector2 point)
        {
            interaction.PointerOverride = point;
            InputEventMouseMotion move = new InputEventMouseMotion();
            move.Position = point;
            move.GlobalPosition = point;
            move.ButtonMask = MouseButtonMask.Right;
            Input.ParseInputEvent(move);
            await wait(.08);
            InputEventMouseButton release = new() { ButtonIndex = MouseButton.Right, Pressed = false };
            release.Position = point;
            release.GlobalPosition = point;
            Input.ParseInputEvent(release);
            await wait(.6);
        }
        async Task Refresh()
        {
            session.Request("inventory");
            await wait(.4);
        }
        try
        {
            interaction.PointerOverride = Vector2.Zero;
            await wait(4);
            BareKey(Key.I);
            await wait(.5);
            await Refresh();
            session.Request("spellbook");
            await wait(.4);
            // Ids are captured once so later lookups follow the same items after each Refresh
            // rebuilds the lists.
            uint potionId = inventory.Carried.Single(i => i.BaseItem == 49).Id;
            uint daggerId = inventory.Carried.Single(i => i.BaseItem == 22).Id;
            foreach (ItemEntry item in new[] { inventory.Carried.Single(i => i.Id == potionId), inventory.Carried.Single(i => i.Id == daggerId), inventory.Carried.Single(i => i.BaseItem == 16), inventory.Equipped[1] })
            {
                await Open(item);
                var labels = radial.Labels;
                // Every item shares Examine, Cast Spell and Drop at indices 0, 1 and 4.
                Check(labels.Count == 8 && labels[0] == "Examine" && labels[1] == "Cast Spell" && labels[4] == "Drop", item.Name + " N NE S native slots");
                if (item.Slot >= 0)
                    Check(labels[6] == "Unequip" && labels[2] == "", "W Unequip and empty E");
                else if (item.BaseItem == 49)
                {
                    // The label at index 3 must start with "Use : ", and that wedge's look must
                    // include the named icon, compared case-insensitively.
                    Check(labels[3].StartsWith("Use : ") &&
                        radial.Shown[3].Look.Icons.Any(icon => icon.Equals("is_CurLgtW", StringComparison.OrdinalIgnoreCase)),
                        "SE actual healing power icon");
                    Check(radial.TargetItemArt!.Stack == 5, "authoritative potion stack5 center");
                }
                else
                    Check(labels[2] == "Equip" && labels[6] == (item.BaseItem == 22 ? "Equip Offhand" : ""), item.Name + " equipment directions");
                await shot(directory, item.Slot >= 0 ? "equipped_root" : item.BaseItem == 22 ? "dagger_root" : item.BaseItem == 49 ? "potion_root" : "armor_root");
                // Releases at the ring center, then presses and releases there again, to check
                // that the opening release keeps the ring open and a second press closes it; the
                // last release leaves the button up for the next item.
                Vector2 center = radial.Centre;
                InputEventMouseButton held = new() { ButtonIndex = MouseButton.Right, Pressed = false };
                held.Position = held.GlobalPosition = center;
                Input.ParseInputEvent(held);
                await wait(.15);
                Check(radial.IsOpen, item.Name + " opening release at center keeps ring open");
                InputEventMouseButton pressAgain = new() { ButtonIndex = MouseButton.Right, Pressed = true };
                pressAgain.Position = pressAgain.GlobalPosition = center;
                Input.ParseInputEvent(pressAgain);
                await wait(.1);
                Check(!radial.IsOpen, item.Name + " second right press closes ring");
                InputEventMouseButton releaseAgain = new() { ButtonIndex = MouseButton.Right, Pressed = false };
                releaseAgain.Position = releaseAgain.GlobalPosition = center;
                Input.ParseInputEvent(releaseAgain);
                await wait(.1);
            }
            await Open(inventory.Carried.Single(i => i.Id == potionId));
            // Reads the full label from the ring, because the text after "Use : " is not fixed
            // here.
            string powerLabel = radial.Labels[3];
            await Release(radial.WedgePoint(powerLabel)!.Value);
            Check(!radial.IsOpen, "power selection closes ring");
            await wait(4);
            await Refresh();
            // Using the power must leave the same stack at 4, down from the 5 checked earlier.
            Check(inventory.Carried.Single(i => i.Id == potionId).Stack == 4, "exact potion power consumed5 to4");
            await Open(inventory.Carried.Single(i => i.Id == daggerId));
            await Release(radial.WedgePoint("Equip Offhand")!.Value);
            await wait(1.2);
            await Refresh();
            Check(inventory.Equipped.TryGetValue(4, out ItemEntry? offhand) && offhand.Id == daggerId,
                "offhand command fills empty right hand");
            await Open(inventory.Equipped[4]);
            // Walks the spell path: the first step is picked by releasing the held right button,
            // later steps by left clicks; each wedge is checked before .Value is read, and the
            // ring state is logged after every step.
            foreach (string label in new[] { "Cast Spell", "Wizard", "Level 1", "Magic Weapon" })
            {
                Check(radial.WedgePoint(label) != null, label + " inventory spell path present");
                if (label == "Cast Spell") await Release(radial.WedgePoint(label)!.Value);
                else await Hold(MouseButton.Left, radial.WedgePoint(label)!.Value);
                GD.Print("[inventory-radial] after " + label + " open=" + radial.IsOpen +
                    " path=" + string.Join("/", radial.Path) + " entries=" + string.Join("|", radial.Labels));
            }
            Check(!radial.IsOpen, "inventory spell closes ring after capturing owned target");
            await wait(7);
            await Refresh();
            // The cast counts as applied when any property on the offhand item is marked
            // Temporary.
            Check(inventory.Equipped[4].Info.Properties.Any(property => property.Temporary),
                "Magic Weapon applied to exact equipped inventory target");
            await Open(inventory.Equipped[1]);
            await Release(radial.WedgePoint("Unequip")!.Value);
            await wait(1.2);
            await Refresh();
            Check(!inventory.Equipped.ContainsKey(1), "robe unequipped");
            await Open(inventory.Carried.Single(i => i.Id == potionId));
            await Release(radial.WedgePoint("Drop")!.Value);
            await wait(2);
            await Refresh();
            Check(inventory.Carried.All(i => i.Id != potionId), "remaining potion stack dropped");
            await shot(directory, "actions_completed");
            // Opens the ring on an inventory item and then sends I, so the ring has to close
            // together with the panel.
            await Open(inventory.Equipped[4]);
            BareKey(Key.I);
            await wait(.3);
            Check(!radial.IsOpen, "closing inventory closes its context ring");
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { renderer = DisplayServer.GetName(), checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[inventory-radial] {checks.Count} checks passed");
            quit(0);
        }
        catch (Exception e)
        {
            await shot(directory, "failed");
            File.WriteAllText(Path.Combine(directory, "failure.txt"), e.ToString());
            GD.PrintErr("[inventory-radial] " + e);
            quit(2);
        }
    }
    /// <summary>
    /// Sends a press and then a release with both the logical and physical keycode set and no
    /// modifiers; GroundItemCapture uses it too.
    /// </summary>
    internal static void BareKey(Key key)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }
}
