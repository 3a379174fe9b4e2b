/*
 * Drives the inventory with simulated mouse and key input through a ground-item cycle and checks
 * world state and the character's animation together. Dragging a carried item onto terrain must
 * queue a put-down with a bend, hold and recovery. With the inventory open, clicking the ground
 * item must start a drag that key 27 cancels, and dropping it on a backpack cell or paperdoll slot
 * must queue pickup into that place. With it closed, a click must pick up without a drag, and a
 * short click behind the character must walk there, ending with the original facing. Placed and
 * acquired notices are collected through NotifyReceived to count acknowledgements. Check records
 * each result and throws on failure; finally unsubscribes, restores ModernView, writes
 * ground-inventory.json and quits with 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Anim;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main
{
    private async Task CaptureGroundInventory(string dir)
    {
        var checks = new List<object>();
        var notices = new List<(string Name, uint Id)>();
        var passed = false;
        var oldView = InventorySettings.ModernView;
        // Only these two kinds are kept, with the notice subject, so the counts below see nothing
        // else.
        void Notice(NotifyMessage n) { if (n.Kind is "item-placed" or "item-acquired") notices.Add((n.Kind, n.Subject)); }
        _session.NotifyReceived += Notice;
        void Check(string name, bool ok)
        {
            checks.Add(new { name, ok });
            if (!ok) throw new Exception(name);
        }
        try
        {
            await Wait(3.0);
            var world = _server.World;
            var pc = world.Get<Creature>(_session.ControlledId);
            pc.Feats.Add(46);
            var classic = ClassicInventory.Current;
            // Only the modern layout shifts the camera; the terrain screen point below is also
            // chosen per layout.
            if (classic == null)
            {
                _camera.HOffset = 4.5f;
                _camera.VOffset = -1.5f;
            }
            if (classic != null) classic.Inventory.Open();
            else Inventory.Toggle();
            // Set after opening; the original value is restored in finally.
            InventorySettings.ModernView = false;
            await Wait(0.8);
            var grid = classic == null ? Descendants<ItemGrid>(Inventory).First(g => g.DragSource == "pack") : null;
            async Task WaitUntil(Func<bool> predicate, string label)
            {
                // Polls up to 150 times at 0.1s, about 15 seconds, then records the predicate's
                // final value as the check.
                for (int i = 0; i < 150 && !predicate(); ++i)
                    await Wait(.1);
                Check(label, predicate());
            }
            Vector2 PointForRow(int x, int y, int h = 1)
            {
                // The modern grid counts rows from the top, the classic grid from the bottom: with
                // 6 rows, y 0 and h 2 the classic point sits (6 - 0 - 2 + .5) = 4.5 cells down,
                // the centre of the item's top cell.
                if (classic == null)
                    return grid.GetGlobalRect().Position +
                        new Vector2((x + .5f) * grid.Cell, (y + .5f) * grid.Cell);
                return classic.Inventory.Grid.GetGlobalRect().Position +
                    new Vector2(
                        (x + .5f) * classic.Inventory.Grid.Cell.X,
                        (classic.Inventory.Grid.Rows - y - h + .5f) *
                            classic.Inventory.Grid.Cell.Y);
            }
            Vector2 PointForObject(Item item)
                => _camera.UnprojectPosition(_session.Objects[item.Id].GlobalPosition + Godot.Vector3.Up * .1f);
            var terrain = classic != null ? new Vector2(1030, 365) : new Vector2(150, 250);
            // The world point under the terrain screen point, used as the expected put-down
            // position in later distance checks.
            var destination = _interaction.PickGround(terrain)!.Value;
            var owned = world.Inventory.CreateOn("nw_wswdg001", pc, 1, "CAPTURE_GROUND");
            _session.Request("inventory", null);
            await Wait(0.5);
            var entry = Inventory.Carried.Single(i => i.Id == owned.Id);
            var skeleton = ((CreatureView)_session.Controlled).Skeleton;
            var rootBone = skeleton.FindBone("rootdummy");
            // The root bone's height while standing is the baseline for the bend checks, where low
            // means more than 0.25 below it.
            var standingHeight = skeleton.GetBonePosePosition(rootBone).Z;
            var from = PointForRow(entry.X, entry.Y, entry.H);
            Button(from, MouseButton.Left, true);
            await MovePushed(from, terrain, true, 10);
            Button(terrain, MouseButton.Left, false);
            await Wait(0.15);
            // Releasing over terrain must queue a put-down action, not transfer the item at once.
            // Positions count as equal within 0.03 units.
            bool PutsAtDestination(PutDownItemAction a) =>
                a.Destination is Location location &&
                    System.Numerics.Vector3.Distance(location.Position, destination) < .03f;
            Check("world drag keeps selected terrain", pc.Actions.OfType<PutDownItemAction>().Any(PutsAtDestination));
            Check("world drag retains item while approaching", world.Inventory.Owner(owned) == pc);
            await Shot(dir, "a_drop_approach");
            await WaitUntil(() => ((CreatureView)_session.Controlled).Animator?.CaptureAction()?.Clip == "getlow", "drop bend begins after approach");
            await Wait(0.4);
            var animator = (_session.Controlled as CreatureView)?.Animator;
            Check("drop bend clip plays", animator?.CaptureAction()?.Clip is "getlow" or "getlowlp" && skeleton.GetBonePosePosition(rootBone).Z < standingHeight - 0.25f);
            await Shot(dir, "b_drop_bend");
            await Wait(0.55);
            // After 0.55s more the loop clip must be playing, with the body still low and the item
            // not yet transferred.
            Check("drop low pose continues until transfer", (_session.Controlled as CreatureView)?.Animator?.CaptureAction()?.Clip == "getlowlp" && skeleton.GetBonePosePosition(rootBone).Z < standingHeight - 0.25f && world.Inventory.Owner(owned) == pc);
            await Shot(dir, "b1_drop_hold");
            // Taken while still low so the recovery check can see the body rising.
            var lowHeight = skeleton.GetBonePosePosition(rootBone).Z;
            await WaitUntil(() => world.Inventory.Owner(owned) == null && owned.Area != null, "world drop completes");
            Check("world item stays at cursor terrain", System.Numerics.Vector3.Distance(owned.Position, destination) < 0.03f);
            Check("one placement acknowledgement", notices.Count(n => n.Name == "item-placed") == 1);
            await Wait(0.2);
            // Checks a point mid-recovery: more than 0.05 above the low pose yet still more than
            // 0.03 short of standing.
            Check("drop recovers after transfer", skeleton.GetBonePosePosition(rootBone).Z > lowHeight + 0.05f && skeleton.GetBonePosePosition(rootBone).Z < standingHeight - 0.03f);
            await Shot(dir, "b2_drop_recovery");
            await Wait(0.3);
            var start = pc.Position;
            await Click(PointForObject(owned));
            Check("open inventory ground click carries artwork", GetViewport().GuiIsDragging() && ItemDragging.Current(Inventory)?.Source == "ground");
            // The click must not move the player or queue anything; it only starts a drag sourced
            // from the ground.
            Check("carrying leaves item on ground and player still", owned.Area != null && pc.Position == start && pc.Actions.Count == 0);
            await Shot(dir, "c_ground_carry");
            VisualKey(27, true); VisualKey(27, false);
            await Wait(0.2);
            Check("escape cancels without acquisition", !GetViewport().GuiIsDragging() && owned.Area != null);
            await Click(PointForObject(owned));
            var pack = PointForRow(7, 2, entry.H);
            await MovePushed(PointForObject(owned), pack, false, 10);
            await Click(pack);
            // The pickup action carries the chosen cell (7, 2), which the item must still have
            // once owned.
            Check("backpack choice queues pickup", pc.Actions.OfType<PickUpItemAction>().Any(a => a.Cell == (7, 2)));
            await Wait(0.3);
            await Shot(dir, "d0_pickup_bend");
            await WaitUntil(() => owned.Area == null && world.Inventory.Owner(owned) == pc && owned.InvX == 7 && owned.InvY == 2, "pickup to chosen backpack completes");
            Check("chosen backpack cell retained", owned.InvX == 7 && owned.InvY == 2);
            await Wait(0.4);
            await Shot(dir, "d_picked_to_cell");
            var groundPoint = _interaction.PickGround(terrain)!.Value;
            // Puts the item back on the ground directly through the inventory rather than by a
            // gesture, so the paperdoll part starts with it there.
            world.Inventory.Drop(owned, new Location(pc.Area!.Id, groundPoint, 0f), pc);
            await Wait(0.5);
            await Click(PointForObject(owned));
            Check("equipment carry exposes valid paperdoll target", GetViewport().GuiIsDragging());
            // Slot 4 is used in both layouts and is the slot checked through its bit in pc.Equipment.
            Control slot = classic == null ? Descendants<ItemSlot>(Inventory).Single(s => s.EquipSlot == 4) : classic.Inventory.Slots[4];
            await MovePushed(PointForObject(owned), slot.GetGlobalRect().GetCenter(), false, 10);
            await Shot(dir, "e_equip_carry");
            await Click(slot.GetGlobalRect().GetCenter());
            // An equipped item is off the ground and owned by the player.
            await WaitUntil(() => pc.Equipment.GetValueOrDefault(EquipSlot.Bit(4)) is Item i && i.Area == null && world.Inventory.Owner(owned) == pc, "ground paperdoll choice acquires and equips");
            await Wait(0.4);
            await Shot(dir, "f_equipped");
            if (classic != null) classic.Inventory.Close(); else Inventory.Close();
            await Wait(0.2);
            var potion = world.Items.FromBlueprint("nw_it_mpotion001");
            world.Register(potion);
            // Dropped with no owner argument; the acquisition count is taken before the click so
            // exactly one new notice can be checked.
            world.Inventory.Drop(potion, new Location(pc.Area!.Id, _interaction.PickGround(terrain)!.Value, 0f), null);
            await Wait(0.5);
            var acquisitions = notices.Count(n => n.Name == "item-acquired");
            await Click(PointForObject(potion));
            // With the inventory closed the click must queue a pickup and start no drag.
            Check("closed inventory ground click starts pickup", !GetViewport().GuiIsDragging() && pc.Actions.OfType<PickUpItemAction>().Any());
            await WaitUntil(() => world.Inventory.Owner(potion) == pc, "closed inventory pickup completes");
            Check("closed pickup acknowledges acquisition once", notices.Count(n => n.Name == "item-acquired") == acquisitions + 1);
            await Shot(dir, "g_closed_pickup");
            await Wait(0.65);
            var forward = pc.Facing;
            // A point 0.8 units directly behind the facing angle in the simulation's X-Y plane,
            // converted to Godot space through Space.ToGlobal before projecting to the screen.
            var backPoint = pc.Position - new System.Numerics.Vector3(MathF.Cos(forward), MathF.Sin(forward), 0) * 0.8f;
            var backTarget = _camera.UnprojectPosition(_session.Space.ToGlobal(new Vector3(backPoint.X, backPoint.Y, backPoint.Z)));
            await Click(backTarget);
            // Walk mode must hold in both the simulation and the animator.
            Check("short ground click uses backward movement", pc.Mode == MovementMode.Walk && (_session.Controlled as CreatureView)?.Animator?.DriveMode == MovementMode.Walk);
            await Shot(dir, "h_short_backstep");
            await WaitUntil(() => pc.Actions.Count == 0 && System.Numerics.Vector3.Distance(pc.Position, backPoint) < 0.08f, "short backstep completes");
            // IEEERemainder wraps the facing change into -π..π, so a change of 2π - 0.05 counts as
            // -0.05 and stays within the 0.08 limit.
            Check("short backstep reaches point facing away from travel", System.Numerics.Vector3.Distance(pc.Position, backPoint) < 0.08f && MathF.Abs(MathF.IEEERemainder(pc.Facing - forward, MathF.PI * 2)) < 0.08f);
            passed = true;
            GD.Print("VISUAL|done");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[ground-inventory] " + ex);
            await Shot(dir, "failed");
        }
        finally
        {
            // Detaches the handler and restores the view setting before writing the JSON and
            // quitting.
            _session.NotifyReceived -= Notice;
            InventorySettings.ModernView = oldView;
            File.WriteAllText(Path.Combine(dir, "ground-inventory.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }
}
