/*
 * Runs scripted in-engine captures and checks for the client: it starts an autopilot playtest from
 * command-line arguments, photographs the classic inventory screens, and drives the hotbar and
 * action queue with synthetic key and mouse input. The capture methods share the local sandbox
 * server, the session, the action bar and the HUD state. Each one waits for the world to settle
 * between steps, takes screenshots, and compares the server's creature and item state with the
 * expected values. It then quits with exit code 0, while the checked captures quit with 1 when any
 * step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Spells;
using WelleDex.Net;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Playtest;
using WelleDex.Client.UI;
using WelleDex.Client.UI.FrontEnd;
using Godot;
using WelleDex.Client.UI.Classic;
using WelleDex.Net.Nwn;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    // ------------------------------------------------------------- playtest

    private void StartPlaytest(Hud hud)
    {
        // First throws if no DialogPanel exists among the descendant controls, so a dialog panel
        // is required; the loot panel uses FirstOrDefault and may be null.
        var dialog = FindChildren("*", "Control", true, false).OfType<DialogPanel>().First();
        var loot = FindChildren("*", "Control", true, false).OfType<ContainerPanel>().FirstOrDefault();
        // Parsed with the invariant culture, so "1.5" means ninety seconds in any locale; a
        // missing or unparsable value falls back to 20 minutes.
        double minutes = double.TryParse(_args.GetValueOrDefault("minutes"),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 20;

        // Server and Loading are passed as lambdas, so the autopilot reads _server and the loading
        // state when it calls them rather than at setup. A playtest value of "true" selects
        // out/playtest, any other value is taken as the output path, and GetFullPath makes either
        // one absolute. God mode depends only on whether the godmode key is present, not on its
        // value.
        AddChild(new Autopilot
        {
            Name = "Autopilot",
            Host = new PlaytestHost
            {
                Server = () => _server,
                Session = _session,
                Camera = _camera,
                Interaction = _interaction,
                Loading = () => _loading.Showing,
                Dialog = dialog,
                Loot = loot,
                Quit = () => GetTree().Quit(0),
            },
            OutDir = Path.GetFullPath(_args["playtest"] == "true" ? "out/playtest" : _args["playtest"]),
            Minutes = minutes,
            God = _args.ContainsKey("godmode"),
            ModulePath = _args.GetValueOrDefault("module", _cfg.Module),
            Character = _args.GetValueOrDefault("character", ""),
        });
    }
    // ---------------------------------------------------------- classic inventory

    // Captures the stock inventory screens: store, container and second page.
    private async Task ClassicInventoryScene(string dir, ClassicItems items)
    {
        // Moves the pointer to a fixed spot before the first screenshot.
        Away();
        _session.NotifyReceived += m =>
        {
            // Logs only notifications whose kind begins with container or store; all others are
            // ignored.
            if (m.Kind.StartsWith("container") || m.Kind.StartsWith("store"))
                GD.Print("[classic-inv] notify " + m.Kind);
        };

        await Wait(6);
        await Shot(dir, "a_store");
        items.Store.Close();

        // Polls every 0.2 s, at most 100 times (about 20 s), and carries on to the screenshot even
        // if the container never opened.
        for (int i = 0; i < 100 && !items.Inventory.ContainerOpen; i++) await Wait(0.2);
        await Wait(1);
        await Shot(dir, "b_container");
        items.Inventory.Close();
        await Wait(2);
        // The null-conditional invoke skips this step without error when no handler is assigned;
        // the same holds for CycleInventory.
        _input.ToggleInventory?.Invoke();
        await Wait(1);
        _input.CycleInventory?.Invoke(1);
        await Wait(1);
        await Shot(dir, "c_page2");
        GetTree().Quit(0);
    }
    /// <summary>
    /// Searches the whole tree from the root and returns the first Hud among the CanvasLayer nodes;
    /// First throws when there is none.
    /// </summary>
    private CanvasLayer _hudLayer() => GetTree().Root.FindChildren("*", "CanvasLayer", true, false)
        .OfType<Hud>().First();

    private void Away()
    {
        Mouse(new InputEventMouseMotion { Position = new Vector2(900, 600), GlobalPosition = new Vector2(900, 600) });
    }
    private void Button(Vector2 p, MouseButton b, bool pressed)
    {
        // A press sets the Left mask for the left button and the Right mask for every other
        // button; a release sends an empty mask.
        Mouse(new InputEventMouseButton
        {
            Position = p,
            GlobalPosition = p,
            ButtonIndex = b,
            Pressed = pressed,
            ButtonMask = pressed ? (b == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right)
                                 : default,
        });
    }
    // Moves the mouse in steps, optionally with the left button held.
    private async Task MovePushed(Vector2 from, Vector2 to, bool held, int steps = 10)
    {
        // The index starts at 1, so the first event is already one step from the start and the
        // last lands exactly on the target. For example, ten steps from (0,0) to (100,0) give
        // positions 10, 20 … 100, each with Relative (10,0), about 0.3 s in total. With zero steps
        // no event is sent.
        for (int i = 1; i <= steps; i++)
        {
            var p = from.Lerp(to, (float)i / steps);
            Mouse(new InputEventMouseMotion
            {
                Position = p,
                GlobalPosition = p,
                Relative = (to - from) / steps,
                ButtonMask = held ? MouseButtonMask.Left : default,
            });
            await Wait(0.03);
        }
    }

    /// <summary>
    /// Queues three spells and then three potions through their hotbar keys,
    /// removes the middle entry of each queue and checks that the rest resolve.
    /// </summary>
    private async Task CaptureActionQueue(string dir)
    {
        // Any failed Check or other exception reaches the catch below, which logs it and quits
        // with exit code 1.
        try
        {
            Directory.CreateDirectory(dir);
            await Wait(3);
            var world = _server!.World;
            var pc = world.Get<Creature>(_session.ControlledId);
            // Throws if the controlled PC has no cleric class.
            var cls = pc.Classes.First(c => c.Class == NwRules.ClassCleric);
            // Three castable first-level slots. Queue completion must not
            // depend on having a fortunate, already-castable spell mix.
            cls.Memorized[1].Clear();
            // Slots hold spells 50, 6, 50, all marked ready by the third tuple element. That flag
            // is what the later check reads as unspent.
            cls.Memorized[1].AddRange([(50, 0, true), (6, 0, true), (50, 0, true)]);
            // This offline capture only proves the local pipeline. A server
            // may survive Godot fixture hot reloads and legitimately retain
            // ambient orders from the running client PC.
            ActionQueues.Clear(world, pc);

            // A stack of three: two are queued and drunk later, and exactly one must remain.
            var potion = world.Inventory.CreateOn("nw_it_mpotion001", pc, 3,
                "queue_capture_potion")!;

            ActionBar.Book.Refresh();
            // The book is refreshed and the spellbook requested before any slot is bound, with a
            // one-second wait after the request.
            _session.Request("spellbook", null);
            await Wait(1);
            ActionBar.SetBasePage(0);
            // Slots 0, 1 and 2 are reached through F1, F2 and F3 below, so F1 queues spell 50, F2
            // spell 6 and F3 the potion.
            ActionBar.Set(0, 0, new BarSlot { Kind = "spell", Id = 50, Class = (int)NwRules.ClassCleric });
            ActionBar.Set(0, 1, new BarSlot { Kind = "spell", Id = 6, Class = (int)NwRules.ClassCleric });
            ActionBar.Set(0, 2, new BarSlot { Kind = "item", Item = potion.Id });

            bool classic = ClassicGame.Current != null;
            var hud = GetChildren(false).OfType<Hud>().Single();
            // The classic layout uses a fixed screen point for the portrait; otherwise the point
            // is offset from the HUD player panel's global position.
            Vector2 portrait = classic ? new Vector2(1245, 50)
                : hud.Player.GlobalPosition + new Vector2(44, 50);
            // Prints every outcome so the log shows each named condition, and throws on false to
            // abort the capture.
            static void Check(bool value, string name)
            {
                GD.Print($"[action-queue] {name}={value}");
                if (!value) throw new InvalidOperationException(name);
            }
            // Sends a press, waits 0.05 s, then sends a release (Pressed defaults to false) and
            // waits 0.08 s.
            async Task Key(Godot.Key key)
            {
                Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                await Wait(.05);
                Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key });
                await Wait(.08);
            }
            Task Remove(int index) => ClickQueue(classic, hud, index);
            // Each spell key is followed by a click at the portrait position. The order F1, F2, F1
            // matches the prepared slots 50, 6, 50.
            await Key(Godot.Key.F1);
            await Click(portrait);
            await Key(Godot.Key.F2);
            await Click(portrait);
            await Key(Godot.Key.F1);
            await Click(portrait);
            await Wait(.3);
            await Shot(dir, "01_three_spells");
            GD.Print($"[action-queue] queued={pc.Actions.Count}, shown={_hudState.Queue.Count}, " +
                $"targeting={_interaction.Targeting != null}, commandable={pc.Commandable}");
            // The server-side action list and the HUD's displayed queue must both hold three
            // entries.
            Check(pc.Actions.Count == 3 && _hudState.Queue.Count == 3, "three_spell_commands");

            // Index 1 is the queued spell 6. Removing it leaves the two spell-50 casts, so after
            // they resolve the ready flags must read false, true, false: Bless stays unspent.
            await Remove(1);
            Check(pc.Actions.Count == 2, "middle_removed_only");
            await Wait(5);
            await Shot(dir, "02_waiting_next_spell");
            await Wait(8);
            Check(pc.Actions.Count == 0 && cls.Memorized[1]
                    .Select(s => s.Item3).SequenceEqual(new[] { false, true, false }),
                "two_spells_resolved_bless_unspent");

            // Three presses of the potion key, with no portrait click, must queue three item uses.
            await Key(Godot.Key.F3);
            await Key(Godot.Key.F3);
            await Key(Godot.Key.F3);
            await Wait(.3);
            Check(pc.Actions.Count == 3 && _hudState.Queue.Count == 3, "three_potion_commands");
            // Every queued potion entry must carry spell 32 and a non-empty icon.
            Check(_hudState.Queue.All(a => a.Spell == 32 && a.Icon.Length > 0), "potion_effect_icons");
            await Shot(dir, "03_three_potions");
            await Remove(1);
            Check(pc.Actions.Count == 2, "potion_middle_removed_only");
            await Wait(9);
            // Three minus the two uses left after removing the middle entry leaves a stack of one.
            Check(pc.Actions.Count == 0 && potion.StackSize == 1, "two_potions_consumed");
            await Shot(dir, "04_queue_empty");
            GD.Print("[action-queue] PASS");
            GD.Print("VISUAL|done|1");
            GetTree().Quit(0);
        }
        catch (Exception ex)
        {
            GD.PushError($"[action-queue] {ex}");
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// Binds a spell and a potion stack to the hotbar and checks each use
    /// against the server's state: a separate singleton stack is used up
    /// without touching the bound one, the spell is cast, restored by resting
    /// and cast again, and the bound stack empties without being silently
    /// replaced. Explicit rebinding, a mutated item and a removed power follow.
    /// </summary>
    private async Task CaptureHotbarState(string dir)
    {
        // Each switch diverts the whole capture to a standalone routine. They are tested in this
        // order, and the first match wins.
        if (OS.GetCmdlineUserArgs().Contains("--quickbar-possession-only"))
        {
            await CaptureQuickbarPossession(dir);
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--quickbar-reload-only"))
        {
            await CaptureQuickbarReload(dir);
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--quickbar-pair-only"))
        {
            await CaptureQuickbarPair(dir);
            return;
        }
        try
        {
            await Wait(3);
            var world = _server?.World
                ?? throw new InvalidOperationException("Requires a local sandbox server.");
            var pc = world.Get<Creature>(_session.ControlledId);
            if (!pc.IsPC || pc.Classes.All(c => c.Class != NwRules.ClassCleric))
                throw new InvalidOperationException("Requires the stock cleric PC.");
            // Slot counts are unrelated to its prepared spells. Clear all of
            // them and make Bless the single castable proof case.
            var cls = pc.Classes.First(c => c.Class == NwRules.ClassCleric);
            // Clears all ten spell levels, then restores spells and hit points so every run starts
            // from the same state.
            for (int lvl = 0; lvl < 10; lvl++) cls.Memorized[lvl].Clear();
            CreatureRules.RestoreSpells(world, pc);
            CreatureRules.SyncHitPoints(world, pc);
            // The reusable sandbox may already carry capture potions. This
            // test owns the whole hotbar; leave exactly the two named stacks.
            foreach (var leftover in world.Inventory.AllItems(pc)
                         .Where(i => i.BaseItem == 49).ToList())
                world.Destroy(leftover);
            // Three bottles, named so this capture can tell them apart; a missing template aborts
            // the run.
            var potion = world.Inventory.CreateOn("nw_it_mpotion001", pc, 3,
                "hotbar_capture_potion") ?? throw new InvalidOperationException("Missing stock potion.");

            ActionBar.Book.Refresh();
            _session.Request("spellbook", null);
            await Wait(1.5);
            ActionBar.SetBasePage(0);
            // Unrelated defaults and another capture's potion must not occupy
            // the named proof slots.
            for (int slot = 0; slot < 12; slot++) ActionBar.Set(0, slot, null);
            ActionBar.Set(0, 0, new BarSlot { Kind = "spell", Id = 6, Class = (int)NwRules.ClassCleric });
            ActionBar.Set(0, 1, new BarSlot { Kind = "item", Item = potion.Id });
            ActionBar.Set(0, 4, new BarSlot { Kind = "spell", Id = 46, Class = (int)NwRules.ClassCleric });

            var records = new List<object>();
            // State and Count append to records, which is later written to state.json. State
            // passes prepared as 1 or 0; Count passes the expected prepared and potion numbers
            // with the step name.
            Task State(string name, bool prepared = false) => UseSecondDoomSlot(records, dir, name, prepared ? 1 : 0);
            Task Count(string name, int prepared, int potions) => UseInScene(records, dir, name, prepared, potions);
            Item Unstack(int stack) => AddRawBottle(world, pc, stack);
            void Use() => PrimeDoomAndPickSecond();
            await State("00_spell_unprepared");

            // Memorizing only marks the level-1 slot; it stays unprepared until RestoreSpells
            // makes it ready.
            _session.Request("spell-memorize", new { @class = (int)NwRules.ClassCleric, level = 1, slot = 0, spell = 6, meta = 0 });
            await Wait(1);
            await State("00_spell_prepared_pending_rest");
            CreatureRules.RestoreSpells(world, pc);
            await Wait(1.2);
            await State("00_spell_ready", prepared: true);
            await Count("00_ready", prepared: 3, potions: 1);
            // A separate single bottle goes on its own slot; the spare
            // remains unbound.
            var split = Unstack(1);
            var spare = Unstack(1);
            await Wait(1.2);
            ActionBar.Set(0, 3, new BarSlot { Kind = "item", Item = split.Id });
            await Count("00_separate_stack", prepared: 1, potions: 3);
            await Count("00_bound_stack_unchanged", prepared: 3, potions: 1);
            // Slot 3 is used twice while it holds one bottle. Afterwards split must be destroyed,
            // spare must still hold 1 and the bound stack must still hold 3.
            ActionBar.UseSlot(0, 3);
            ActionBar.UseSlot(0, 3);
            await Wait(7);
            await Count("00_singleton_exhausted", prepared: 0, potions: 3);
            if (!split.IsDestroyed || spare.IsDestroyed || spare.StackSize != 1 || potion.StackSize != 3)
                throw new InvalidOperationException("Queued singleton use consumed a different stack.");
            // With this switch the spell cast and rest section is skipped, and only the item
            // checks run.
            bool itemsOnly = OS.GetCmdlineUserArgs().Contains("--hotbar-items-only");
            if (!itemsOnly)
            {
                // Now spend through the actual spell button and consume the
                // remaining three through the visible potion button.
                Use();
                await Wait(4);
                // A cleared ready flag together with LastSpell 6 confirms the hotbar cast actually
                // happened.
                if (cls.Memorized[1][0].Item3 || pc.LastSpell?.SpellId != 6)
                    throw new InvalidOperationException("First hotbar cast failed.");
                await Count("01_spell_spent", prepared: 3, potions: 1);
                await State("01_spell_zero");
                _session.Request("rest", null);
                await Wait(.3);
                if (!pc.IsResting)
                    throw new InvalidOperationException("Rest did not begin.");
                // Waits the rest duration the rules compute for this PC, plus 1.5 s of margin,
                // before checking that Bless is ready again.
                await Wait(RestAction.Duration(world, pc) + 1.5);
                if (!cls.Memorized[1][0].Item3)
                    throw new InvalidOperationException("Rest did not restore Bless.");
                await Count("02_rested", prepared: 3, potions: 1);
                await State("02_spell_restored", prepared: true);
                // Clearing LastSpell keeps the next check from passing on the first cast's record.
                pc.LastSpell = null;
                Use();
                await Wait(4);
                if (cls.Memorized[1][0].Item3 || pc.LastSpell?.SpellId != 6)
                    throw new InvalidOperationException("Second hotbar cast failed.");
                await State("02_spell_spent_again");
                // Spell -1 empties the level-1 slot again.
                _session.Request("spell-memorize", new { @class = (int)NwRules.ClassCleric, level = 1, slot = 0, spell = -1, meta = 0 });
                await Wait(1.2);
                await State("02_spell_unprepared_again");
            }

            // Runs for remaining 2, 1 and 0, giving steps 03_potion_2, 04_potion_1 and
            // 05_potion_0, and waits five seconds after each use of slot 1.
            for (int remaining = 2; remaining >= 0; remaining--)
            {
                ActionBar.UseSlot(0, 1);
                await Wait(5);
                await Count($"0{5 - remaining}_potion_{remaining}", prepared: remaining, potions: 1);
            }
            // A second equivalent stack exists before the empty slot is set.
            // Dropping/relabelling does not "helpfully" pick that other stack.
            var replacement = Unstack(2);
            await Wait(1.5);
            await Count("06_other_stack_does_not_rebind", prepared: 0, potions: 1);
            ActionBar.Set(0, 1, new BarSlot { Kind = "item", Item = replacement.Id });
            await Count("06_explicit_replacement", prepared: 2, potions: 1);

            // Existing clients may retain a power's number across a catalogue
            // edit. Selection records the concrete UI activation; a changed
            // display then rebuilds around it instead of index pairing.
            var owned = world.Get<Item>(ActionBar.Get(0, 1).Item);
            ActionBar.Set(0, 2, new BarSlot { Kind = "item", Item = owned.Id, Prop = 0 });
            var selectedPower = owned.Properties[0];
            owned.Identified = true;
            owned.Plot = !owned.Plot;
            owned.Properties.Insert(0, new() { Type = WelleDex.Game.Combat.CombatK.IpCastSpell - 1 });
            ActionBar.Book.Refresh();
            await Wait(1.2);
            var selectedSlot = ActionBar.Get(0, 2);
            if (selectedSlot.Item != owned.Id || selectedSlot.Prop != 1 ||
                !ActionBar.User.Look(selectedSlot).Usable)
                throw new InvalidOperationException("Existing item mutation lost its selected power.");
            await Count("07_owned_mutated", prepared: 2, potions: 1);

            // Removing the remembered power must leave the slot unusable rather than letting it
            // fall back to another power.
            owned.Properties.Remove(selectedPower);
            ActionBar.Book.Refresh();
            await Wait(1.2);
            if (ActionBar.User.Look(selectedSlot).Usable)
                throw new InvalidOperationException("Removed power remained usable.");
            await Count("08_power_removed", prepared: 0, potions: 2);
            // Records the character's resolved name, class levels and every step record as
            // indented JSON.
            File.WriteAllText(Path.Combine(dir, "state.json"), System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    character = pc.Name.Resolve(world.Resources.Talk),
                    classes = pc.Classes.Select(c => new { id = c.Class, level = c.Level }),
                    records,
                },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            GD.Print("VISUAL|done|1");
            // The summary names the spell section only when it ran.
            GD.Print("[hotbar-state] PASS: " +
                (itemsOnly
                    ? "items only; "
                    : "actual PC cast/rest/cast; ") +
                "separate bottles 1/0 with spare untouched; potion 3/2/1/0, no implicit replacement, explicit stack 2, owned mutation and removed power");
            GetTree().Quit(0);
        }
        catch (Exception ex)
        {
            GD.PushError($"[hotbar-state] {ex}");
            GetTree().Quit(1);
        }
    }
}
