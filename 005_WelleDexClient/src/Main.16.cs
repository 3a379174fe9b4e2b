/*
 * Nested helper classes of Main that hold the state and small steps for scripted UI tests covering
 * gold dropping, ground inventory, item notes, item placement drags, camera screenshots and combat
 * chat marks. Screen points are computed from inventory grid cells, with separate formulas for the
 * classic layout and the other item grid. Each Check records a named result into a shared list and
 * throws on failure, so a run stops at its first failed step. Chat and notify handlers collect
 * messages or schedule screenshots, and the wait loops poll those collections until a predicate
 * holds or time runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Game.Inventory;
using WelleDex.Net;
using WelleDex.Game.Objects;

namespace WelleDex.Client;

public partial class Main : global::Godot.Node3D
{
    sealed partial class gp
    {
        internal async Task ConfirmGoldDrop()
        {
            dhf.dhd.Click(goldButton, MouseButton.Left, false);
            await dhf.dhd.Wait(.2);
            // The classic layout confirms through its split panel (All, then OK); otherwise the
            // confirm overlay's Drop button is used.
            if (classic != null)
            {
                dhf.dhd.Click(classic.Split.Panel.Get<GuiButton>("AllButton"), MouseButton.Left, false);
                await dhf.dhd.Wait(.1);
                dhf.dhd.Click(classic.Split.Panel.Get<GuiButton>("OkButton"), MouseButton.Left, false);
            }
            else
            {
                // Single throws unless exactly one confirm overlay exists under the inventory.
                ConfirmOverlay overlay = Descendants<ConfirmOverlay>(dhf.dhd.Inventory).Single();
                dhf.dhd.Click(Descendants<global::Godot.Button>(overlay).First(b => b.Text == "Drop"), MouseButton.Left, false);
            }
            await dhf.dhd.Wait(.2);
            // Passes only if the viewport is still dragging and the controlled creature's gold is
            // exactly 198.
            dhf.dhe("confirmed gold follows pointer without spending",
                dhf.dhd.GetViewport().GuiIsDragging() && pc.Gold == 198);
            // Moves the pointer from the gold button's center to the terrain point in 3 steps.
            await dhf.dhd.MovePushed(Center(goldButton), terrain, false, 3);
        }
    }

    sealed class GroundInventoryTest
    {
        /// <summary>
        /// Kind and subject pairs appended by OnNotify, read by the scene's use-notice predicate.
        /// </summary>
        public List<(string Kind, uint Subject)> notices;

        public List<object> checks;

        public Main main;

        internal void OnNotify(global::WelleDex.Net.NotifyMessage message) =>
            notices.Add((message.Kind, message.Subject));

        /// <summary>
        /// The result is added to checks and printed before throwing, so a failed check still
        /// appears in the recorded list.
        /// </summary>
        internal void Check(string name, bool ok)
        {
            checks.Add(new { Name = name, Passed = ok });
            GD.Print($"[ground-inventory] {name}: {ok}");
            if (!ok) throw new InvalidOperationException(name);
        }

        /// <summary>
        /// Polls up to 150 times at 0.1 s (about 15 s), then evaluates the predicate once more for
        /// the check, so a condition that becomes true on the last wait still passes.
        /// </summary>
        internal async Task WaitFor(Func<bool> predicate, string label)
        {
            for (int i = 0; i < 150 && !predicate(); ++i)
                await main.Wait(.1);
            Check(label, predicate());
        }
    }

    sealed class GroundInventoryScene
    {
        public ClassicItems classic;

        public ItemGrid grid;

        public global::WelleDex.Game.Objects.Item owned;

        public System.Numerics.Vector3 destination;

        public global::WelleDex.Game.Objects.Creature pc;

        public global::WelleDex.Game.World world;

        public global::WelleDex.Game.Objects.Item potion;

        public GroundInventoryTest test;

        /// <summary>
        /// Returns the center of cell (x, y). In the classic grid rows count from the bottom: with
        /// 4 rows, y = 0 and h = 2 give 4 - 0 - 2 + .5 = 2.5 cells down, the item's upper cell.
        /// </summary>
        internal Vector2 CellPoint(int x, int y, int h = 1)
        {
            if (classic == null)
                return grid.GetGlobalRect().Position +
                    new Vector2((x + .5f) * grid.Cell, (y + .5f) * grid.Cell);
            return classic.Inventory.Grid.GetGlobalRect().Position +
                new Vector2(
                    (x + .5f) * classic.Inventory.Grid.Cell.X,
                    (classic.Inventory.Grid.Rows - y - h + .5f) *
                        classic.Inventory.Grid.Cell.Y);
        }

        internal bool IsOwned(ItemEntry i) => i.Id == owned.Id;

        /// <summary>
        /// Counts as a match only when the destination is a Location within 0.03 units of the
        /// expected point.
        /// </summary>
        internal bool PutsAtDestination(PutDownItemAction a) =>
            a.Destination is global::WelleDex.Game.Objects.Location location &&
                System.Numerics.Vector3.Distance(location.Position, destination) < .03f;

        internal bool WasUsed() =>
            test.notices.Any(IsUseNotice);

        internal bool IsUseNotice((string Kind, uint Subject) n) =>
            n.Kind == "object-use" && n.Subject == pc.Id;

        internal bool OwnedOnGround() => owned.Area != null;

        internal bool OwnedByPc() => world.Inventory.Owner(owned) == pc;

        /// <summary>
        /// GetValueOrDefault yields null when slot 16 is empty, so this is false rather than
        /// throwing.
        /// </summary>
        internal bool OwnedEquipped() =>
            pc.Equipment.GetValueOrDefault(16) == owned;

        internal bool PotionOwned() => world.Inventory.Owner(potion) == pc;

        internal bool Idle() => pc.Actions.Count == 0;
    }

    sealed class ItemNoteContext
    {
        public ClassicItems classic;

        public ItemGrid grid;

        public ItemEntry item;

        public Main main;

        public List<object> rows;

        public string dir;

        /// <summary>
        /// Reads the page from the classic grid when present, otherwise from the other grid.
        /// </summary>
        internal int CurrentPage() => classic?.Inventory.Grid.Page ?? grid.Page;

        internal Vector2 ItemPoint()
        {
            if (classic != null)
            {
                ClassicItemGrid grid = classic.Inventory.Grid;
                // Y modulo Rows maps an item on a later page to its row on the shown page; with 5
                // rows, Y = 7 and H = 1 give 5 - 2 - 1 + .5 = 2.5 cells down.
                return grid.GetGlobalRect().Position +
                    new Vector2(
                        (item.X + .5f) * grid.Cell.X,
                        (grid.Rows - item.Y % grid.Rows - item.H + .5f) *
                            grid.Cell.Y);
            }
            // The non-classic grid is searched for the slot holding the item; First throws if none
            // is shown. Half a cell is added to hit the slot's first cell center.
            return Descendants<ItemSlot>(grid).First(s => s.Item?.Id == item.Id)
                .GetGlobalRect().Position + Vector2.One * grid.Cell / 2;
        }

        internal bool IsCarried() =>
            (classic?.Data.Carried ?? main.Inventory.Carried).Any(i => i.Id == item.Id);

        /// <summary>
        /// Records the note, then a snapshot row, then a screenshot, all under the same name.
        /// </summary>
        internal async Task Note(string name)
        {
            main.RecordVisualAudioNote($"VISUAL|note|{name}");
            rows.Add(new {
                Name = name, ItemId = item.Id, Open = IsCarried(), Page = CurrentPage(),
                Dragging = main.GetViewport().GuiIsDragging(),
                ObjectPosition = main._session.Objects.TryGetValue(item.Id, out WelleDex.Client.Views.ObjectView view) ? view.Position.ToString() : null
            });
            await main.Shot(dir, name);
        }
    }

    sealed class PlacementTest
    {
        public List<object> checks;

        public List<object> clickTrace;

        public Main main;

        internal void Check(string name, bool ok)
        {
            checks.Add(new { Name = name, Passed = ok });
            GD.Print($"[inventory-placement] {name}: {ok}");
            if (!ok) throw new InvalidOperationException(name);
        }
    }

    sealed class PlacementScene
    {
        public ClassicItems classic;

        public ItemGrid pack;

        public ItemGrid container;

        public global::WelleDex.Game.World world;

        public global::WelleDex.Game.Objects.Item shield;

        public global::WelleDex.Game.Objects.Item club;

        public global::WelleDex.Game.Objects.Item bag;

        public PlacementTest test;

        internal Vector2 PackPoint(global::WelleDex.Game.Objects.Item item, int grabX = 0, int grabY = 0)
        {
            // Single throws unless the item appears exactly once among carried entries. grabX and
            // grabY pick a cell inside the item relative to its origin.
            ItemEntry entry = test.main.Inventory.Carried.Single(i => i.Id == item.Id);
                if (classic == null)
                    return
                        pack.GetGlobalRect().Position +
                        new Vector2((entry.X + grabX + .5f) * pack.Cell, (entry.Y + grabY + .5f) * pack.Cell);
                // Same bottom-up row flip and per-page modulo as the classic formula in
                // ItemNoteContext.
                return
                    classic.Inventory.Grid.GetGlobalRect().Position +
                    new Vector2(
                        (entry.X + grabX + .5f) * classic.Inventory.Grid.Cell.X,
                        (classic.Inventory.Grid.Rows - entry.Y % classic.Inventory.Grid.Rows -
                            entry.H + grabY + .5f) * classic.Inventory.Grid.Cell.Y);
        }

        /// <summary>
        /// Uses a quarter-cell offset, so the point lies toward the top-left of the cell rather
        /// than its center.
        /// </summary>
        internal Vector2 ContainerPoint(int x, int top)
        {
            if (classic == null)
                return container.GetGlobalRect().Position +
                    new Vector2((x + .25f) * container.Cell, (top + .25f) * container.Cell);
            return classic.Inventory.ContainerGrid.GetGlobalRect().Position +
                new Vector2(
                    (x + .25f) * classic.Inventory.ContainerGrid.Cell.X,
                    (top + .25f) * classic.Inventory.ContainerGrid.Cell.Y);
        }

        /// <summary>
        /// Presses at the item's pack point, moves with the button held over 10 steps and checks
        /// that a real GUI drag started; the button is not released here.
        /// </summary>
        internal async Task Drag(global::WelleDex.Game.Objects.Item item, Vector2 to, int grabX = 0, int grabY = 0)
        {
            Vector2 from = PackPoint(item, grabX, grabY);
            test.main.Button(from, MouseButton.Left, true);
            await test.main.MovePushed(from, to, true, 10);
            await test.main.Wait(.12);
            test.Check("actual drag active", test.main.GetViewport().GuiIsDragging());
        }

        internal bool IsBagEntry(ItemEntry i) => i.Id == bag.Id;

        internal bool IsBagCarried(ItemEntry i) => i.Id == bag.Id;
    }

    sealed class PlacementClicks
    {
        public int clicked;

        public Func<ItemEntry, bool> onClick;

        public int dropped;

        public Action<ItemDrag, int, int> onDrop;

        public PlacementScene scene;

        /// <summary>
        /// Counts every click even without a handler, and reports false when onClick is null.
        /// </summary>
        internal bool CountClick(ItemEntry item)
        {
            clicked++;
            return onClick?.Invoke(item) ?? false;
        }

        internal void CountDrop(ItemDrag drag, int x, int y)
        {
            dropped++;
            onDrop?.Invoke(drag, x, y);
        }

        /// <summary>
        /// Snapshots the counters, drag state, holders (null when none) and grid positions of
        /// shield and club under the given phase.
        /// </summary>
        internal void Trace(string phase, ref gx a) =>
            scene.test.clickTrace.Add(new {
                Variant = a.variant, Phase = phase, Clicked = clicked,
                Dropped = dropped, Dragging = scene.test.main.GetViewport().GuiIsDragging(),
                ShieldHolder = scene.world.Inventory.Holder(scene.shield)?.Id,
                ClubHolder = scene.world.Inventory.Holder(scene.club)?.Id,
                Shield = new[] { scene.shield.InvX, scene.shield.InvY },
                Club = new[] { scene.club.InvX, scene.club.InvY }
            });
    }

    sealed class CameraShots
    {
        public Main main;

        public string dir;

        public bool done;

        /// <summary>
        /// Each entry maps a chat prefix to a shot name and the delays, in seconds, at which shots
        /// are taken.
        /// </summary>
        public (string Text, string Name, double[] Steps)[] plan;

        /// <summary>
        /// The yaw in degrees plus 90 is wrapped into 0 to 360 by the double modulo: -30 gives (-30
        /// + 360) % 360 = 330.
        /// </summary>
        internal async Task ShotAfter(string name, double after)
        {
            await main.Wait(after);
            var yaw = Mathf.RadToDeg(main._camera.Yaw) + 90;
            var pitch = 90 + Mathf.RadToDeg(main._camera.Pitch);
            GD.Print($"[nwn-camera] {name}: direction {(yaw % 360 + 360) % 360:0.0} pitch {pitch:0.0} distance {main._camera.Distance:0.00} " +
                $"height {main._camera.HeightOffset:0.00} target {(main._camera.Target as ObjectView)?.ObjectId}");
            await main.Shot(dir, name);
            // Marks the plan finished once the shot with this name has been saved.
            if (name == "p_custom1_3") done = true;
        }

        /// <summary>
        /// Only the first plan entry whose prefix matches the message is used.
        /// </summary>
        internal void OnChat(ChatMessage m)
        {
            foreach (var (text, name, steps) in plan)
                if (m.Text.StartsWith(text, System.StringComparison.Ordinal))
                {
                    GD.Print($"[nwn-camera] step \"{m.Text}\"");
                    // Shots are started without awaiting, so all delays count from the message,
                    // not from each other; steps {0.5, 1} yield name_0 and name_1.
                    for (var i = 0; i < steps.Length; ++i)
                        ShotAfter(steps.Length > 1 ? $"{name}_{i}" : name, steps[i]);
                    return;
                }
        }
    }

    sealed class CombatMarks
    {
        public List<string> marks;

        public Main main;

        internal void OnChat(ChatMessage chat)
        {
            // The lock guards the list that WaitForMark polls; the "BC " prefix is stripped before
            // storing.
            if (chat.Text.StartsWith("BC ", System.StringComparison.Ordinal))
                lock (marks)
                    marks.Add(chat.Text[3..]);
        }

        /// <summary>
        /// Polls seconds times 10 at 0.1 s intervals; on timeout it logs an error and returns false
        /// instead of throwing.
        /// </summary>
        internal async Task<bool> WaitForMark(string step, double seconds)
        {
            hd match = new() { step = step };
            for (int i = 0; i < seconds * 10; ++i)
            {
                lock (marks)
                    if (marks.Any(match.djm))
                        return true;
                await main.Wait(.1);
            }
            GD.PrintErr($"[nwn-combat] no \"BC {step}\" after {seconds} s");
            return false;
        }

        /// <summary>
        /// Matches creatures other than the controlled one whose display name contains "Goblin",
        /// compared case-sensitively.
        /// </summary>
        internal bool IsGoblin(ObjectView o) =>
            o.Kind == ObjectKind.Creature && o.ObjectId != main._session.ControlledId &&
                o.DisplayName.Contains("Goblin", System.StringComparison.Ordinal);
    }
}
