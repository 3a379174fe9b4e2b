/*
 * Drives the radial quickslot menu with synthesized mouse and key events and logs each check by
 * label, accumulating a failure flag instead of stopping at the first failed check. It loads the
 * spellbook and puts a spell in slot 11 of page 0. It then opens the ring with a right press and
 * goes through emptying the slot, each assign submenu, the emote pages, examining a spell, and a
 * custom text macro whose use must produce a shout. Slot positions come from the classic HUD when
 * one exists, otherwise from the action bar. On normal completion slot 11 is restored and the
 * process exits with 1 if any check failed, else 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Classic.Sheets;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>Exercises the radial quickslot menu against the live client.</summary>
public static class QuickbarRadialCapture
{
    /// <summary>Drives the quickslot ring with simulated input, writes screenshots of every screen, and restores slot 12 afterwards.</summary>
    public static async Task Run(string dir, ActionBar bar, RadialMenu radial, Func<string, string, Task> shot, Func<double, Task> wait, Action<int> quit)
    {
        Directory.CreateDirectory(dir);
        bool failed = false;
        // Logs each result; one false check sets failed for the rest of the run, while later
        // checks still run and log.
        void Ok(bool ok, string label)
        {
            GD.Print($"[quickbar-radial] {label}={ok}");
            failed |= !ok;
        }

        var tree = radial.GetTree();
        // Tracks which buttons are down so that motion and button events carry a matching
        // ButtonMask, as they would during a real drag.
        MouseButtonMask held = 0;
        // Waits one process frame; the helpers pump twice so a parsed event is delivered and its
        // effects have run before the next step reads state.
        async Task Pump() => await radial.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        async Task MoveTo(Vector2 at)
        {
            var motion = new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = held };
            Input.ParseInputEvent(motion);
            await Pump();
            await Pump();
        }
        async Task Button(Vector2 at, MouseButton button, bool pressed)
        {
            // Sets or clears only this button's bit; any button other than Left is treated as
            // Right.
            held = pressed ? held | (button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right)
                           : held & ~(button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right);
            var press = new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at, ButtonMask = held };
            Input.ParseInputEvent(press);
            await Pump();
            await Pump();
        }
        async Task Tap(Vector2 at, MouseButton button = MouseButton.Left)
        {
            await MoveTo(at);
            await Button(at, button, true);
            await Button(at, button, false);
        }
        async Task Choose(string label)
        {
            // WedgePoint gives null when no wedge has that label; the check is logged as false and
            // the tap skipped, leaving the menu unchanged.
            var point = radial.WedgePoint(label);
            Ok(point != null, "offers:" + label);
            if (point != null) { await MoveTo(point.Value); await Tap(point.Value); }
        }

        try
        {
            await wait(4);
            var classic = ClassicHud.Current;
            bar.SetBasePage(0);
            bar.Book.Refresh();
            bar.Book.Session.Request("spellbook");
            // Polls up to 100 times at 0.1 s until the book is loaded and reports at least one
            // class name.
            for (int i = 0; i < 100 && (!bar.Book.Loaded || bar.Book.ClassNames.Count == 0); i++) await wait(0.1);
            GD.Print($"[quickbar-radial] book: {bar.Book.Spells.Count} spells in {string.Join(", ", bar.Book.ClassNames.Values)}");
            // Saved so slot 11 can be put back at the end of the run.
            var original = bar.Get(0, 11);
            bar.Set(0, 11, new BarSlot { Kind = "spell", Id = 100, Class = 10, Meta = 255 });
            await wait(0.5);
            await shot(dir, "a_bar");
            Vector2 slotCenter(int index) => classic != null ? classic.Quickbar.Slots[index].GetGlobalRect().GetCenter() : bar.SlotRect(index).GetCenter();
            await MoveTo(slotCenter(11));
            await Button(slotCenter(11), MouseButton.Right, true);
            // A right press alone must open the ring in assigning mode, with the pointer moved to
            // the ring centre rather than left over the slot.
            Ok(radial.IsOpen && radial.Assigning, "opens_on_press");
            Ok(radial.Pointer == radial.Centre && radial.Centre != slotCenter(11), "pointer_to_centre_on_open");
            await Button(slotCenter(11), MouseButton.Right, false);
            Ok(radial.IsOpen, "stays_open_after_release");
            var labels = radial.Labels;
            // A filled slot offers eight wedges, with a "Use : " entry at index 3 and Empty
            // Quickslot at index 4.
            Ok(labels.Count == 8 && labels[3].StartsWith("Use : ", System.StringComparison.Ordinal) && labels[4] == "Empty Quickslot",
                "filled_ring:" + string.Join("/", labels));
            await wait(0.3);
            await shot(dir, "b_full");
            // Only hovers the Use wedge, without clicking, so its highlight appears in a
            // screenshot.
            if (radial.WedgePoint(labels[3]) is { } primaryUse)
            {
                await MoveTo(primaryUse);
                await wait(0.2);
                await shot(dir, "b_full_use");
            }

            await Choose("Empty Quickslot");
            await wait(0.3);
            Ok(!radial.IsOpen && bar.Get(0, 11) is null, "emptied");
            await MoveTo(new Vector2(640, 300));
            await shot(dir, "c_emptied");

            // A right tap on the now empty slot must show the eight entries below, in this order.
            await Tap(slotCenter(11), MouseButton.Right);
            labels = radial.Labels;
            var empty = new[] { "Custom Text Macro", "Assign Spell", "Attack", "Assign Special Attacks", "Assign Other Actions", "Assign Command", "Assign Special Abilities", "Emote" };
            Ok(labels.SequenceEqual(empty), "empty_ring:" + string.Join("/", labels));
            await wait(0.3);
            await shot(dir, "d_empty");
            // Each pair names a wedge and the suffix used in its screenshot names; after the tap,
            // Path must hold two levels, and tapping the centre returns to the top ring.
            foreach (var (label, name) in new[] { ("Assign Spell", "ne"), ("Assign Special Attacks", "se"), ("Assign Other Actions", "s"),
                ("Assign Command", "sw"), ("Assign Special Abilities", "w"), ("Emote", "nw") })
            {
                var point = radial.WedgePoint(label);
                if (point is null) { Ok(false, "offers:" + label); continue; }
                await MoveTo(point.Value);
                await wait(0.3);
                await shot(dir, "d_empty_" + name);
                await Tap(point.Value);
                Ok(radial.Path.Count == 2, "opens:" + label + ":" + string.Join("/", radial.Labels.Where(l => l.Length > 0)));
                await wait(0.3);
                await shot(dir, "e_" + name);
                await Tap(radial.Centre);
            }
            // Leaves the ring on the Other Actions submenu, whose labels are checked at indices 0,
            // 2 and 7.
            await Choose("Assign Other Actions");
            labels = radial.Labels;
            Ok(labels[0] == "Assign Examine" && labels[2] == "Assign Talk To" && labels[7] == "Assign Barter",
                "other_actions:" + string.Join("/", labels));

            await Choose("Assign Examine");
            await wait(0.3);
            // Choosing Assign Examine must close the ring and store a command slot whose Arg is
            // "examine".
            Ok(!radial.IsOpen && bar.Get(0, 11) is { Kind: "command", Arg: "examine" }, "assigned_examine");
            await Tap(slotCenter(11), MouseButton.Right);
            Ok(radial.Labels[4] == "Empty Quickslot", "now_filled");
            await Choose("Empty Quickslot");

            await Tap(slotCenter(11), MouseButton.Right);
            await Choose("Emote");
            Ok(radial.Labels.SequenceEqual(new[] { "Bow", "Threaten", "Greet", "Laugh", "Salute", "Cheer", "Goodbye", "More Emotes" }), "emote_ring:" + string.Join("/", radial.Labels));
            // More Emotes pages forward; the second extra page has an empty label at index 1,
            // which the exact sequence check expects.
            await Choose("More Emotes");
            Ok(radial.Labels.SequenceEqual(new[] { "Nod", "Tired", "Beg", "Poisoned", "Bored", "Look Far", "Scratch Head", "More Emotes" }), "more_emotes:" + string.Join("/", radial.Labels));
            await wait(0.3);
            await shot(dir, "e_more_emotes");
            await Choose("More Emotes");
            Ok(radial.Labels.SequenceEqual(new[] { "Fall down forwards", "", "Sit on ground", "Meditate", "Drink potion", "Read", "Worship", "Fall down backwards" }), "more_emotes2:" + string.Join("/", radial.Labels));
            await wait(0.3);
            await shot(dir, "e_more_emotes2");
            await Choose("Sit on ground");
            await wait(0.3);
            Ok(bar.Get(0, 11) is { Kind: "emote", Arg: "sit" }, "assigned_emote:sit");
            await MoveTo(new Vector2(640, 300));
            await shot(dir, "f_assigned");

            // Puts the spell back directly so the ring for a spell slot can be checked for Examine
            // at index 0.
            bar.Set(0, 11, new BarSlot { Kind = "spell", Id = 100, Class = 10, Meta = 255 });
            await Tap(slotCenter(11), MouseButton.Right);
            Ok(radial.Labels[0] == "Examine", "spell_examine_offered");
            await Choose("Examine");
            await wait(1.5);
            // The examine result counts if it is a visible ClassicDescription or a visible themed
            // window titled "Light"; whichever is found first is closed afterwards.
            var description = tree.Root.FindChildren("*", "Control", true, false).OfType<Control>().FirstOrDefault(c => c.IsVisibleInTree()
                && (c is ClassicDescription || (c is UiTheme.Window w && w.TitleLabel?.Text == "Light")));
            Ok(description is not null, "description_opened");
            await shot(dir, "g_examine_spell");
            if (description is ClassicDescription sheet) sheet.Close();
            else (description as UiTheme.Window)?.Close();
            string heard = "";
            // Keeps the channel and text of a chat line containing "well met"; attached before the
            // macro is made so the shout cannot be missed.
            void Heard(WelleDex.Net.ChatMessage m) { if (m.Text.Contains("well met")) heard = $"{m.Channel}:{m.Text}"; }
            bar.Session.ChatReceived += Heard;
            await Tap(slotCenter(11), MouseButton.Right);
            await Choose("Empty Quickslot");
            await Tap(slotCenter(11), MouseButton.Right);
            await Choose("Custom Text Macro");
            await wait(0.3);
            // With the classic HUD, the label and then the text go into the top popup's first
            // LineEdit, each confirmed with Enter; otherwise the "Text macro" window is filled and
            // its Save button pressed.
            if (classic != null)
            {
                await TypeInto("Hail", "h_macro_label");
                await TypeInto("Hail and well met", "h_macro_text");

                // Returns without typing when no popup or field is present, which leaves the
                // assigned_macro check to fail.
                async Task TypeInto(string text, string name)
                {
                    var popup = ClassicPopup.Top;
                    if (popup is null) return;
                    LineEdit? field = popup.Panel.GetChildren(false).OfType<LineEdit>().FirstOrDefault();
                    if (field is null) return;
                    field.Text = text;
                    await shot(dir, name);
                    // Press and release are sent as separate events, each followed by two frames,
                    // so the popup receives a complete Enter keystroke.
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = true });
                    await Pump();
                    await Pump();
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = false });
                    await Pump();
                    await Pump();
                }
            }
            else
            {
                var editor = tree.Root.FindChildren("*", "Control", true, false).OfType<UiTheme.Window>().FirstOrDefault(w => w.IsVisibleInTree() && w.TitleLabel.Text == "Text macro");
                if (editor is not null)
                {
                    var edits = editor.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
                    // The first LineEdit found takes the label and the second the macro text.
                    edits[0].Text = "Hail"; edits[1].Text = "Hail and well met";
                    await shot(dir, "h_macro_editor");
                    editor.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text == "Save").EmitSignal(BaseButton.SignalName.Pressed);
                }
            }
            await wait(0.3);
            Ok(bar.Get(0, 11) is { Kind: "macro", Name: "Hail", Text: "Hail and well met" }, "assigned_macro");
            await MoveTo(slotCenter(11));
            await wait(1.5);
            await shot(dir, "h_macro_slot");
            await Tap(slotCenter(11), MouseButton.Left);
            // Waits up to 30 times at 0.1 s; the expected string includes the channel, so the
            // macro text must arrive on the Shout channel.
            for (int i = 0; i < 30 && heard.Length == 0; i++) await wait(0.1);
            Ok(heard == "Shout:Hail and well met", "macro_shouts:" + heard);

            // Reopening a macro slot offers Edit Label, Execute Command, Empty Quickslot and Edit Command.
            await Tap(slotCenter(11), MouseButton.Right);
            labels = radial.Labels;
            Ok(labels.Count == 8 && labels[2] == "Edit Label" && labels[3] == "Execute Command" && labels[4] == "Empty Quickslot" && labels[6] == "Edit Command",
                "macro_ring:" + string.Join("/", labels));
            await wait(0.3);
            await shot(dir, "i_macro_ring");

            // A right tap on the centre followed by Close makes sure the ring is shut before the
            // chat handler is removed and slot 11 restored.
            await Tap(radial.Centre, MouseButton.Right);
            radial.Close();
            bar.Session.ChatReceived -= Heard;
            bar.Set(0, 11, original);
            GD.Print(failed ? "[quickbar-radial] FAIL" : "[quickbar-radial] PASS");
            quit(failed ? 1 : 0);
        }
        catch (System.Exception e)
        {
            // Any exception quits with 1; on this path slot 11 and the chat handler are left as
            // they were.
            GD.PushError($"[quickbar-radial] {e}");
            quit(1);
        }
    }
}
