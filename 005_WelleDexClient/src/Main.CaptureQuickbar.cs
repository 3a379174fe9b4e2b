/*
 * Three scripted quickbar capture scenarios, each driving the running client through pushed input
 * and direct world calls, recording named checks, taking screenshots and finally writing a JSON
 * result file and quitting with exit code 0 or 1. The pair scenario builds a paired weapon
 * shortcut by dragging two items onto one slot, toggles it with F12, runs hold transitions,
 * removes ownership, then equips and unequips through the inventory paperdoll by double-click and
 * drag. The possession scenario edits the owner's bar, hands control to a same-named familiar and
 * back, and compares before-and-after snapshots of the bar, the disk cache and the saved layout.
 * The reload scenario saves the character, rebuilds it in a fresh world whose item ids differ,
 * swaps worlds and checks that the client adopts the server's authoritative bar over its stale
 * cache. Each scenario reports through the shared Expect pattern, and its finally block writes the
 * result file whether or not a step threw.
 */
using System.Text.Json;
using System.Threading.Channels;
using Godot;
using WelleDex.Aurora;
using WelleDex.Aurora.Formats;
using WelleDex.Content;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Game.Combat;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Society;
using WelleDex.Game.Spells;
using WelleDex.Net;
using WelleDex.Net.Nwn;
using Vec3 = global::System.Numerics.Vector3;

namespace WelleDex.Client;

public partial class Main
{
    async Task CaptureQuickbarPair(string dir)
    {
        // Expect only appends a {name, ok} record and never throws, so the run continues past a
        // false check; passed turns true only when every step has run without an exception, and
        // the per-check results go into the result file beside it.
        var checks = new List<object>(); var passed = false;
        void Expect(string name, bool ok) => checks.Add(new { name, ok });
        try
        {
            await Wait(3);
            var world = _server.World;
            var pc = world.Get<global::WelleDex.Game.Objects.Creature>(_session.ControlledId);
            // The fixture character must start with a known pair under equipment keys 16 and 32;
            // indexing throws if either key is empty, which sends the run to the catch block.
            var main = pc.Equipment[16];
            var off = pc.Equipment[32];
            Expect("installed cleric pair", main.ResRef == "nw_wblmml007" && off.ResRef == "nw_ashmsw010");
            ActionBar.SetBasePage(0);
            // Page 0 slot 4 is seeded with the fixture pair; the ownership-loss checks further
            // down expect exactly this slot to be cleared.
            ActionBar.Set(0, 4, new BarSlot { Kind = "item", Paired = true, Item = main.Id, SecondaryItem = off.Id });
            ActionBar.Book.Refresh(0);
            await Wait(1);

            // The pack is emptied first so the two created items are the only carried items and
            // take predictable cells for the drag coordinates.
            foreach (var item in pc.Inventory.ToList()) world.Destroy(item);
            var createdMain = world.Inventory.CreateOn("nw_wblcl001", pc, 1, "capture_bind_main");
            var createdOff = world.Inventory.CreateOn("nw_ashsw001", pc, 1, "capture_bind_off");
            var classic = ClassicInventory.Current;
            var oldView = InventorySettings.ModernView;
            // The classic layout is forced for the drag tests; the previous setting is put back
            // before F12 and again at the end, but not if a step throws.
            InventorySettings.ModernView = false;
            if (classic != null) classic.Inventory.Open(); else Inventory.Toggle();
            _session.Request("inventory");
            await Wait(.6);
            // Slot 11 is cleared so the first drop creates a fresh single shortcut rather than
            // landing on an existing one.
            ActionBar.Set(0, 11, null);
            // The modern pack grid is only looked up when no classic inventory exists; in classic
            // mode it stays null and every later use branches on classic first.
            var grid = classic == null
                ? Descendants<ItemGrid>(Inventory).Single(g => g.DragSource == "pack") : null;
            var destination = classic == null
                ? ActionBar.SlotViews[11].GetGlobalRect().GetCenter()
                : Descendants<ClassicQuickSlot>(this).Single(s => s.Index == 11 && s.IsVisibleInTree()).GetGlobalRect().GetCenter();
            // Drags one carried item from its pack cell onto quickbar slot 11 using real mouse
            // events, so the drop goes through the same GUI drag path a player uses.
            async Task CaptureItem(Item item)
            {
                var entry = Inventory.Carried.Single(i => i.Id == item.Id);
                Vector2 source;
                if (classic is null)
                {
                    // Modern grid rows count from the top, so the cell centre is simply (X + 0.5,
                    // Y + 0.5) cells from the grid origin.
                    source = grid.GetGlobalRect().Position
                        + new Vector2((entry.X + .5f) * grid.Cell, (entry.Y + .5f) * grid.Cell);
                }
                else
                {
                    var classicGrid = classic.Inventory.Grid;
                    // Classic rows count from the bottom: the item's top edge is Rows - (Y % Rows)
                    // - H cells down, plus half a cell for the centre. With Rows 4, Y 0 and H 3
                    // that is 4 - 0 - 3 + 0.5 = 1.5 cells, the middle of the item's top cell.
                    source = classicGrid.GetGlobalRect().Position
                        + new Vector2((entry.X + .5f) * classicGrid.Cell.X,
                            (classicGrid.Rows - (entry.Y % classicGrid.Rows) - entry.H + .5f) * classicGrid.Cell.Y);
                }
                // The pointer is first brought to the source with the button up, then pressed and
                // carried to the slot with the button held; the drag must be live before release,
                // or the drop would act as a plain click.
                await MovePushed(destination, source, false, 3);
                await Wait(.1);
                Button(source, MouseButton.Left, true);
                await MovePushed(source, destination, true, 10);
                Expect("inventory to quickbar drag", GetViewport().GuiIsDragging());
                Button(destination, MouseButton.Left, false);
                await Wait(.7);
                // Logs the stored slot and both items' equipable-slot masks, which helps explain
                // why a drop did or did not form a pair.
                GD.Print($"[quickbar-pair] bound {item.Id}: {System.Text.Json.JsonSerializer.Serialize(ActionBar.Get(0, 11))}; " +
                    $"main mask {ActionBar.Book.EquipableSlots(createdMain!.Id)}, off mask {ActionBar.Book.EquipableSlots(createdOff!.Id)}");
            }
            Task CaptureEquipment(string phase, bool on) => VerifyWeaponHoldTransitions(dir, pc, main, off, Expect, phase, on);
            // Verifies one equip or unequip driven from the inventory: the server-side hand, the
            // matching draw clip (drwright for slot 4, drwleft otherwise), the held model once the
            // clip passes 0.36, and the clip ending afterwards. Defaults check createdMain in slot
            // 4.
            async Task CaptureInventoryEquipment(string phase, bool on, Item? item = null, int slot = 4)
            {
                item ??= createdMain;
                var bit = EquipSlot.Bit(slot);
                await Wait(.12);
                var player = (CreatureView)_session!.Controlled!;
                Expect($"{phase} authoritative hand", on
                    ? pc.Equipment.GetValueOrDefault(bit) == item
                    : !pc.Equipment.ContainsKey(bit));
                Expect($"{phase} shared draw animation", player.Animator?.CaptureAction()?.Clip == (slot == 4 ? "drwright" : "drwleft"));
                // Waits at most 30 frames for the draw clip to reach 0.36; it also stops early
                // once no action or animator is present, and one more frame follows so the
                // appearance update lands before it is checked.
                for (var frame = 0; frame < 30 && player.Animator?.CaptureAction() is { Position: < .36f }; frame++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Expect($"{phase} held model at draw event", on
                    ? player.CurrentAppearance.Equipment.Any(e => e.Slot == bit && e.BaseItem == item.BaseItem)
                    : !player.CurrentAppearance.Equipment.Any(e => e.Slot == bit));
                await Shot(dir, phase);
                await Wait(.65);
                Expect($"{phase} draw completes", player.Animator?.CaptureAction() is null);
            }
            Vector2 Paper(Item item) => CarriedItemCentre(classic, grid, item);
            Vector2 PaperSlot(int slot) => EquipCentre(classic, slot);
            // Produces a double-click by pushing a press flagged DoubleClick after a hover, then a
            // release at the same point.
            async Task Click(Vector2 at)
            {
                await MovePushed(at, at, false, 3);
                GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = true, Position = at, GlobalPosition = at });
                Button(at, MouseButton.Left, false);
            }
            // The first drop must create a plain shortcut to createdMain; dropping the off-hand
            // item onto the same slot must then turn it into a pair with main as Item and off-hand
            // as SecondaryItem.
            await CaptureItem(createdMain);
            BarSlot slot = ActionBar.Get(0, 11);
            Expect("main shortcut created", slot != null && !slot.Paired && slot.Item == createdMain.Id);
            await CaptureItem(createdOff);
            slot = ActionBar.Get(0, 11);
            Expect("offhand drop creates pair", slot != null && slot.Paired && slot.Item == createdMain.Id && slot.SecondaryItem == createdOff.Id);
            await Shot(dir, "a_created_pair");

            if (classic != null) classic.Inventory.Close(); else Inventory.Toggle();
            InventorySettings.ModernView = oldView;
            await Wait(.3);
            // F12 is pressed twice: the first press must equip both created items under keys 16
            // and 32, the second must leave both keys empty.
            PushKey(Godot.Key.F12);
            await Wait(1);
            Expect("created pair activates", pc.Equipment.GetValueOrDefault(16) == createdMain && pc.Equipment.GetValueOrDefault(32) == createdOff);
            await Shot(dir, "a_created_pair_equipped");
            PushKey(Godot.Key.F12);
            await Wait(1);
            Expect("created pair toggles off", !pc.Equipment.ContainsKey(16) && !pc.Equipment.ContainsKey(32));
            // The original fixture pair is re-equipped so the hold-transition phases below start
            // from the pair that slot 4 still references.
            world.Inventory.Equip(pc, main, 4);
            world.Inventory.Equip(pc, off, 5);
            await Wait(.3);
            ActionBar.User.Look(ActionBar.Get(0, 4));
            await Wait(.5);
            await Shot(dir, "a_pair");
            // Removal and restoration phases run on the untouched pair before other items are
            // swapped in.
            await CaptureEquipment("b_remove", false); await CaptureEquipment("c_restore", true);

            // Different items take the hands while slot 4 still names the fixture pair, so
            // d_replace checks a restore over foreign equipment; the following phases remove one
            // hand at a time.
            var otherMain = world.Inventory.CreateOn("nw_wblcl001", pc, 1, "capture_other_main");
            var otherOff = world.Inventory.CreateOn("nw_ashsw001", pc, 1, "capture_other_off");
            Expect("other equipment setup", world.Inventory.Equip(pc, otherMain, 4) && world.Inventory.Equip(pc, otherOff, 5));
            await Wait(.3);
            await CaptureEquipment("d_replace", true);
            world.Inventory.Unequip(pc, off);
            await Wait(.3);
            await CaptureEquipment("e_only_main", true);
            world.Inventory.Unequip(pc, main);
            await Wait(.3);
            await CaptureEquipment("f_only_offhand", true);
            await CaptureEquipment("g_remove_again", false);

            // Moving the off-hand item into a registered container takes it out of the character's
            // possession; slot 4 must clear, and bringing the item back must not recreate the
            // pair.
            var chest = new Placeable { HasInventory = true };
            world.Register(chest);
            world.Inventory.MoveTo(off, chest);
            await Wait(.5);
            Expect("ownership loss clears pair", ActionBar.Get(0, 4) == null);
            world.Inventory.MoveTo(off, pc);
            await Wait(.3);
            Expect("ownership return does not recreate pair", ActionBar.Get(0, 4) == null);
            await Shot(dir, "h_cleared");

            // The inventory is reopened in the forced classic layout for the paperdoll equip and
            // unequip phases.
            InventorySettings.ModernView = false;
            if (classic != null) classic.Inventory.Open(); else Inventory.Toggle();
            _session.Request("inventory");
            await Wait(.7);
            await Click(Paper(createdMain));
            await CaptureInventoryEquipment("i_inventory_double_equip", true);
            await Click(PaperSlot(4));
            await CaptureInventoryEquipment("j_inventory_double_unequip", false);
            var dragFrom = Paper(createdMain); var dragTo = PaperSlot(4);
            await MovePushed(dragTo, dragFrom, false, 3);
            Button(dragFrom, MouseButton.Left, true);
            await MovePushed(dragFrom, dragTo, true, 10);
            Expect("inventory paperdoll drag started", GetViewport().GuiIsDragging());
            Button(dragTo, MouseButton.Left, false);
            await CaptureInventoryEquipment("k_inventory_drag_equip", true);
            // FirstFit yields the pack cell the item would take; the drag targets that cell and
            // the final check requires the item to land exactly there. The Value access throws if
            // nothing fits.
            var cell = world.Inventory.FirstFit(pc, createdMain)!.Value;
            // The classic branch reads the height from the equipped slot 4 entry, because at this
            // point the item is equipped rather than carried.
            Vector2 back = classic == null
                ? grid!.GetGlobalRect().Position + new Vector2(
                    (cell.X + .5f) * grid.Cell, (cell.Y + .5f) * grid.Cell)
                : classic.Inventory.Grid.GetGlobalRect().Position + new Vector2(
                    (cell.X + .5f) * classic.Inventory.Grid.Cell.X,
                    (classic.Inventory.Grid.Rows - cell.Y % classic.Inventory.Grid.Rows - Inventory.Equipped[4].H + .5f) * classic.Inventory.Grid.Cell.Y);
            Button(PaperSlot(4), MouseButton.Left, true);
            await MovePushed(PaperSlot(4), back, true, 10);
            Expect("inventory backpack drag started", GetViewport().GuiIsDragging());
            Button(back, MouseButton.Left, false);
            await CaptureInventoryEquipment("l_inventory_drag_unequip", false);
            Expect("unequip keeps selected backpack cell", createdMain.InvX == cell.X && createdMain.InvY == cell.Y);

            // The same double-click equip and unequip is repeated for the off-hand item in slot 5,
            // which expects the drwleft clip.
            await Click(Paper(createdOff)); await CaptureInventoryEquipment("m_inventory_left_equip", true, createdOff, 5);
            await Click(PaperSlot(5));
            await CaptureInventoryEquipment("n_inventory_left_unequip", false, createdOff, 5);

            InventorySettings.ModernView = oldView;
            passed = true;
            GD.Print("VISUAL|done|1");
        }
        catch (Exception e) { GD.PushError("[quickbar-pair] " + e); await Shot(dir, "failed"); }
        finally { File.WriteAllText(Path.Combine(dir, "pair-state.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true })); GetTree().Quit(passed ? 0 : 1); }
    }

    async Task CaptureQuickbarPossession(string dir)
    {
        // Same result-recording pattern as the pair scenario, written to possession-state.json.
        var checks = new List<object>(); bool passed = false;
        void Expect(string name, bool ok) => checks.Add(new { name, ok });
        try
        {
            await Wait(4);
            var world = _server.World;
            var master = world.Get<global::WelleDex.Game.Objects.Creature>(_session.ControlledId);
            // The current quickbar as its JSON snapshot, and the disk cache as read back.
            string RawQuickbarSlots() => JsonSerializer.Serialize(Enumerable.Range(0, 36).Select(i => ActionBar.Get(i / 12, i % 12)));
            // Reads the cached bar back through its capture accessor, so comparisons see what is
            // actually stored, not in-memory state.
            string RawCharacterCache() => JsonSerializer.Serialize(ActionBar.ReadCacheForReloadCapture());
            // Precondition: the bar is loaded for the master and slot 4 already holds a paired
            // shortcut, which the restore check must preserve.
            Expect("original bar loaded", ActionBar.Book.LoadedFor == master.Id && ActionBar.Get(0, 4) is { Paired: true });
            // Edits touch all three pages: a clear on page 0, a command on page 1 and a mode on
            // page 2, so the restore check covers every page and a cleared slot.
            ActionBar.Set(0, 0, null);
            ActionBar.Set(1, 3, new BarSlot { Kind = "command", Arg = "rest" });
            ActionBar.Set(2, 11, new BarSlot { Kind = "mode", Id = 0 });
            await Wait(.3);
            // Snapshots of the live bar, the disk cache and the saved layout read from the
            // master's serialized creature are the baselines compared after unpossession.
            string layout = RawQuickbarSlots(), cache = RawCharacterCache();
            string savedLayout = JsonSerializer.Serialize(BicQuickbar.Read(ObjectSerializer.CreatureGff(world, master, uint.MaxValue, true)));
            await Shot(dir, "a_owner_bar");

            // A duplicate display name proves identity is the runtime id,
            // not a name lookup.
            var familiar = world.Creatures.FromBlueprint("nw_fm_bat01");
            // Polls up to 60 times at 0.1 s, about 6 seconds, records whether control settled,
            // then waits another 0.3 s for the bar to redraw.
            async Task WaitForPossession(Func<bool> ready)
            {
                for (var attempt = 0; attempt < 60 && !ready(); attempt++)
                    await Wait(.1);
                Expect("control and abilities settled", ready());
                await Wait(.3);
            }
            // Control counts as switched only when the session, the loaded bar and the loaded
            // spellbook all name the same creature.
            bool FamiliarControlled() => _session.ControlledId == familiar.Id
                && ActionBar.Book.LoadedFor == familiar.Id && ActionBar.Book.SpellbookLoadedFor == familiar.Id;
            bool MasterControlled() => _session.ControlledId == master.Id
                && ActionBar.Book.LoadedFor == master.Id && ActionBar.Book.SpellbookLoadedFor == master.Id;
            // An ability whose item no longer exists resolves to null and counts as not possessed
            // by the master.
            bool PossessedByMaster(ItemAbility ability) => world.Get<Item>(ability.Item)?.Possessor == master.Id;
            familiar.Scripts.Clear(); familiar.Name = master.Name;
            world.AddToArea(familiar, master.Area, master.Position + new Vec3(1, 0, 0), master.Facing);
            AssociateService.Add(world, master, familiar, 3);
            // Leaves a pending target whose callback throws; if the possession switch failed to
            // cancel it and it later fired, the exception would fail the run.
            ActionBar.User.Aim(2, null, "old owner target", (_, _) => throw new InvalidOperationException("stale target used"));
            _session.Request("possess-familiar", new { target = familiar.Id });
            await WaitForPossession(FamiliarControlled);
            // The 36 indices cover 3 pages of 12: i / 12 is the page and i % 12 the slot, so i =
            // 27 is page 2 slot 3.
            Expect("native empty familiar bar", Enumerable.Range(0, 36).All(i => ActionBar.Get(i / 12, i % 12) == null));
            Expect("old pending target cancelled", ActionBar.User.TargetingFor == null);
            Expect("same-name familiar leaves owner disk cache intact", RawCharacterCache() == cache);
            Expect("old item metadata discarded", ActionBar.Book.ItemInfo.Count == 0);
            await Shot(dir, "b_familiar_empty");

            ActionBar.Set(0, 0, new BarSlot { Kind = "mode", Id = 0 });
            await Wait(.2);
            // F1 is pushed as a press and release so the key handler fires once, acting on slot 0
            // just set to a mode.
            GetViewport().PushInput(new InputEventKey { Keycode = Key.F1, PhysicalKeycode = Key.F1, Pressed = true });
            GetViewport().PushInput(new InputEventKey { Keycode = Key.F1, PhysicalKeycode = Key.F1, Pressed = false });
            await Wait(.3);
            Expect("F1 acts on familiar only", familiar.DetectMode && !master.DetectMode);
            // Edits made while possessing are stored on the familiar itself, keyed by slot index,
            // while the owner's cache and saved layout stay identical to their snapshots.
            Expect("familiar edit stored on familiar", familiar.QuickbarEdits.GetValueOrDefault(0)?.Kind == "mode");
            Expect("familiar edit does not rewrite cache", RawCharacterCache() == cache);
            Expect("owner BIC unchanged during possession", savedLayout == JsonSerializer.Serialize(BicQuickbar.Read(ObjectSerializer.CreatureGff(world, master, uint.MaxValue, true))));
            await Shot(dir, "c_familiar_mode");

            _session.Request("unpossess-familiar");
            await WaitForPossession(MasterControlled);
            // After unpossession the live bar must match the earlier snapshot string exactly,
            // including the paired slot and the cleared slot.
            Expect("all original slots restored including pair and clear", RawQuickbarSlots() == layout);
            Expect("original character cache restored intact", RawCharacterCache() == cache);
            // All returns true on an empty Items list, so this check only constrains abilities
            // that are present.
            Expect("owner abilities rebound", ActionBar.Book.Items.All(PossessedByMaster));
            await Shot(dir, "d_owner_restored");
            passed = true;
            GD.Print("[quickbar-possession] PASS"); GD.Print("VISUAL|done|1");
        }
        catch (Exception e) { GD.PushError("[quickbar-possession] " + e); await Shot(dir, "failed"); }
        finally { File.WriteAllText(Path.Combine(dir, "possession-state.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true })); GetTree().Quit(passed ? 0 : 1); }
    }

    async Task CaptureQuickbarReload(string dir)
    {
        // observe is declared outside the try so finally can unsubscribe even when a step throws.
        var checks = new List<object>(); bool passed = false; Action<NotifyMessage>? observe = null;
        void Expect(string name, bool ok) => checks.Add(new { name, ok });
        try
        {
            await Wait(3);
            var server = _server; var world = server.World;
            var pc = world.Get<global::WelleDex.Game.Objects.Creature>(_session.ControlledId);
            // The scenario requires a local vault with save games enabled; otherwise this check
            // fails but the steps continue.
            Expect("local-vault single-player fixture", server.Options.Vault == VaultMode.Local && server.Options.SaveGames);
            var main = pc.Equipment[16]; var off = pc.Equipment[32];
            var before = new BarSlot { Kind = "item", Paired = true, Item = main.Id, SecondaryItem = off.Id };
            ActionBar.Set(0, 4, before); ActionBar.Set(0, 0, null); await Wait(.5);
            // Writing and rereading the creature as a BIC GFF gives exactly what a save file
            // holds; the first QBList entry must carry type 0, the record for the cleared slot 0,
            // along with the saved-edits marker.
            var saved = Gff.Read(Gff.Write(ObjectSerializer.CreatureGff(world, pc, uint.MaxValue, true), "BIC "));
            Expect("BIC retains intentional clear and saved marker", BicQuickbar.HasSavedEdits(saved) && saved.GetList("QBList")![0].GetInt("QBObjectType") == 0);
            // A stale cache is planted whose slot 0 holds a rest command and slot 4 the old ids;
            // the reload must override both with the saved data.
            var cachedSave = new QuickbarSave<BarSlot> { Bars = Enumerable.Range(0, 3).Select(_ => new BarSlot[12]).ToArray() };
            cachedSave.Bars[0][0] = new BarSlot { Kind = "command", Arg = "rest" };
            cachedSave.Bars[0][4] = before.Clone();
            ActionBar.WriteCacheForReloadCapture(cachedSave);

            // Mirror the real load path: allocate the next world's objects first
            // so the restored item IDs change.
            var next = new World(world.Resources); next.LoadModule();
            for (int i = 0; i < 100; i++) next.Register(new Placeable());
            global::WelleDex.Game.Objects.Creature restored = next.Creatures.FromTemplate(saved, false);
            next.Register(restored); next.Inventory.Load(restored); CreatureRules.EnsureInit(next, restored);
            next.AddToArea(restored, next.FindArea(pc.Area!.ResRef), pc.Position, pc.Facing); // This is only a fixture location.
            // The server's reading of the restored creature's quickbar gives the expected slot 4
            // with its new item ids; the callback is ignored here.
            var expected = QuickbarRequests.Read(next, restored, _ => { })[4];
            Expect("both item IDs changed on BIC load", expected.Item != before.Item && expected.SecondaryItem != before.SecondaryItem);
            bool received = false, authoritative = false;
            // Only quickbar notifications about the restored creature count; the handler records
            // that one arrived and whether its authoritative flag was set.
            void OnQuickbarNotify(NotifyMessage message)
            {
                if (message.Kind != "quickbar" || message.Subject != restored.Id)
                    return;
                using var document = JsonDocument.Parse(message.Json);
                received = true;
                authoritative = document.RootElement.GetProperty("authoritative").GetBoolean();
            }
            Creature RestoredFor(PlayerSession session) => restored;
            Task CaptureEquipment(string phase, bool on) => VerifyWeaponHoldTransitions(dir, restored,
                next.Get<Item>(expected.Item), next.Get<Item>(expected.SecondaryItem), Expect, phase, on);
            observe = OnQuickbarNotify;
            _session.NotifyReceived += observe;
            // SwapWorld maps the session to the restored creature; the loop then waits up to about
            // 6 seconds for both the notification and the control change.
            server.SwapWorld(next, RestoredFor);
            for (int i = 0; i < 60 && !(received && _session.ControlledId == restored.Id); i++) await Wait(.1);
            await Wait(.5);
            Expect("actual reload received authoritative character reply", received && authoritative && _session.ControlledId == restored.Id);
            var slot = ActionBar.Get(0, 4);
            Expect("client imports both new item IDs", slot is { Paired: true } && slot.Item == expected.Item && slot.SecondaryItem == expected.SecondaryItem);
            Expect("stale local slot cannot undo saved clear", ActionBar.Get(0, 0) == null);
            // No edits may reach the restored creature, so the client did not push its stale
            // cached layout back to the server.
            Expect("stale layout was not sent back as edits", restored.QuickbarEdits.Count == 0);
            var newCache = ActionBar.ReadCacheForReloadCapture();
            // The disk cache itself must now hold the cleared slot 0 and the new ids in slot 4.
            Expect("disk cache rewritten with new IDs and clear", newCache.Bars[0][0] == null && newCache.Bars[0][4].Item == expected.Item && newCache.Bars[0][4].SecondaryItem == expected.SecondaryItem);
            await Shot(dir, "a_reloaded_pair");
            // Hold transitions are rerun with the rebuilt items from the new world, looked up by
            // their new ids.
            await CaptureEquipment("b_reloaded_pair_removed", false); await CaptureEquipment("c_reloaded_pair_restored", true);
            passed = true; GD.Print("VISUAL|done|1");
        }
        catch (Exception e) { GD.PushError("[quickbar-reload] " + e); await Shot(dir, "failed"); }
        finally { if (observe != null) _session.NotifyReceived -= observe; File.WriteAllText(Path.Combine(dir, "reload-state.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true })); GetTree().Quit(passed ? 0 : 1); }
    }
}
