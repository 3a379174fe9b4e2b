/*
 * Runs a scripted check of dropping the controlled creature's equipped chest armour, with movement
 * keys or other requests arriving partway through, then writes the results to drop-freeze.json and
 * quits. Check records every named result and throws on the first false one, so the run jumps to
 * the catch, which saves a "failed" screenshot. Each armour drop goes through QueuedAction, which
 * equips the armour again afterwards so later attempts start alike. With the drop-chain-only
 * argument only CaptureDropChain runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Anim;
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
    private async Task CaptureDropFreeze(string dir)
    {
        Directory.CreateDirectory(dir);
        var checks = new List<object>();
        var passed = false;
        // Turned off before the first wait and never restored, since the run ends by quitting.
        Settings.Current.Gameplay.PauseOnFocusLoss = false;
        void Check(string name, bool ok)
        {
            checks.Add(new { name, ok });
            // The failing entry is added before the throw, so the JSON lists it with ok false.
            if (!ok) throw new Exception(name);
        }
        try
        {
            await Wait(3.0);
            var world = _server.World;
            var pc = world.Get<Creature>(_session.ControlledId);
            Item Armour() => pc.Equipment.GetValueOrDefault(EquipSlot.Chest);
            async Task Settle()
            {
                // A tick of no time serves whatever the server has queued without moving the world.
                _server.Tick(0);
                await Wait(1.2);
            }
            // The tag lets QueuedAction find the armour again by lookup; with nothing in the chest
            // slot, Armour() yields null here and the run ends in the catch.
            Armour().Tag = "CAPTURE_ARMOUR";
            // Waits for the controlled creature's queue to empty, then lets the last notices arrive.
            async Task AwaitPending(string label)
            {
                // Polls at most 100 times at 0.1s, about 10 seconds, and logs still busy rather
                // than failing when the queue never empties.
                for (int i = 0; i < 100 && pc.Actions.Count > 0; i++) await Wait(0.1);
                GD.Print($"[drop-freeze] {label}: {(pc.Actions.Count == 0 ? "settled" : "still busy")}");
                await Wait(0.3);
            }
            // Each group is held down together for a moment, then let go, one group after another.
            async Task PressKeys(int[][] groups)
            {
                foreach (var group in groups)
                {
                    foreach (var key in group) VisualKey(key, true);
                    await Wait(0.15);
                    foreach (var key in group) VisualKey(key, false);
                }
            }
            // Drops the equipped armour the way the inventory does; `interrupt` fires `at` seconds
            // after the request, and `after` once the queue has settled. True when the armour
            // reached the ground. The armour is put back on either way, so every run starts alike.
            async Task<bool> QueuedAction(string label, double at, Action? interrupt, Action? after)
            {
                var armour = world.ByTag("CAPTURE_ARMOUR").OfType<Item>().First();
                _session.Request("drop", new { item = armour.Id });
                // A negative `at`, as in the first call with -1, skips the interrupt entirely.
                if (at >= 0)
                {
                    await Wait(at);
                    // The PressKeys lambdas do not await its task, so key groups are still being
                    // pressed and released while AwaitPending polls below.
                    interrupt?.Invoke();
                }
                await AwaitPending(label);
                after?.Invoke();
                bool landed = armour.Area != null;
                GD.Print($"[drop-freeze] {label}: {(landed ? "dropped" : "kept")}");
                // Re-equips only when the chest slot no longer holds this armour, passing the
                // chest slot through EquipSlot.Index for Equip.
                if (!ReferenceEquals(Armour(), armour))
                {
                    world.Inventory.MoveTo(armour, pc);
                    world.Inventory.Equip(pc, armour, EquipSlot.Index(EquipSlot.Chest));
                }
                await Settle();
                return landed;
            }
            await Wait(1.0);
            if (_args.ContainsKey("drop-chain-only"))
            {
                await CaptureDropChain(dir, Check, () => ((CreatureView)_session.Controlled).Animator, Settle);
                passed = true;
                return;
            }
            var queued = await QueuedAction("equipped armour", -1, null, null);
            Check("equipped armour lands on the ground", queued);
            // An ordinary pack item must also drop; its CAPTURE_PACK tag is looked up again
            // further on.
            var pack = world.Inventory.CreateOn("nw_it_mpotion001", pc, 1, "CAPTURE_PACK");
            await Wait(0.4);
            _session.Request("drop", new { item = pack.Id });
            await AwaitPending("backpack item");
            Check("backpack item lands on the ground", pack.Area != null);
            await Settle();
            // Each time runs twice: a single D press, then W, A, S and D in turn followed by a
            // zero tick. Only times below 1.4 are checked, so for 0.15, 0.70 and 1.10 both runs
            // must keep the armour, while 1.45 is only logged.
            foreach (var at in new[] { 0.15, 0.70, 1.10, 1.45 })
            {
                queued = await QueuedAction($"equipped armour, move order at {at:0.00}s", at, () => PressKeys(new[] { new[] { (int)Key.D } }), null);
                var moved = queued;
                queued = await QueuedAction($"equipped armour, WASD at {at:0.00}s", at, () => PressKeys(new[] { new[] { (int)Key.W }, new[] { (int)Key.A }, new[] { (int)Key.S }, new[] { (int)Key.D } }), () => _server.Tick(0));
                if (at < 1.4) Check($"moving at {at:0.00}s keeps the armour", !moved && !queued);
            }
            pack = world.ByTag("CAPTURE_PACK").OfType<Item>().First();
            // This result and the equip interrupt's below are logged but not checked; these steps
            // fail only by throwing.
            await QueuedAction("equipped armour, second drop at 0.7s", 0.7, () => _session.Request("drop", new { item = pack.Id }), null);
            await AwaitPending("second drop finishes");
            await Settle();
            var ring = world.Inventory.CreateOn("nw_it_mring001", pc, 1, "CAPTURE_PACK");
            await QueuedAction("equipped armour, equip at 0.7s", 0.7, () => _session.Request("equip", new { item = ring.Id }), null);
            await CaptureDropChain(dir, Check, () => ((CreatureView)_session.Controlled).Animator, Settle);
            passed = true;
            GD.Print("VISUAL|done");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[drop-freeze] " + ex);
            await Shot(dir, "failed");
        }
        finally
        {
            // Runs on success and failure alike, so the JSON and the exit code always match
            // `passed`.
            File.WriteAllText(Path.Combine(dir, "drop-freeze.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
            GetTree().Quit(passed ? 0 : 1);
        }
    }
}
