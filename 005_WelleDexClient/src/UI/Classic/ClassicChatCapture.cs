using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Classic;
using WelleDex.Game;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Exercises the classic chat bar's radial menu and resize grips:
/// 1. Pressing RIGHT on the bar opens the menu; moving while held hovers entries.
/// 2. Releasing RIGHT on an entry that has a submenu opens the submenu.
/// 3. A click outside the menu closes it.
/// 4. A RIGHT-click on the bar keeps the menu open; a LEFT-click on the top entry splits the chat.
/// 5. A LEFT-drag on the world leaves the chat alone.
/// 6. LEFT-drags on the bars resize the two windows, saved as row counts.
/// The settings are restored afterwards and PASS or FAIL is printed.
/// </summary>
public static class ClassicChatCapture
{
    /// <summary>Drives the classic chat menus and takes shots along the way.</summary>
    public static async Task Run(string dir, Func<string, string, Task> shot,
        Func<double, Task> wait, Action quit)
    {
        Directory.CreateDirectory(dir);
        // Gives the classic HUD time to come up; if the context or HUD is still missing after
        // this, the run quits without touching settings.
        await wait(4);
        ClassicContext? ctx = ClassicGame.Current;
        ClassicHudRoot? hud = ClassicHud.Current;
        if (ctx == null || hud == null)
        {
            GD.PrintErr("[classic-chat] the classic interface is not on (run with --ui classic)");
            quit();
            return;
        }
        InterfaceSettings interfaceSettings = Settings.Current.Interface;
        // ChatExcluded is copied with ToList, so the Clear below does not empty the saved copy.
        var before = (interfaceSettings.ChatSplit, interfaceSettings.ChatLines,
            interfaceSettings.ChatSecondaryLines, ChatExcluded: interfaceSettings.ChatExcluded.ToList());
        // A fixed start (unsplit, 4 rows each) is what the later checks and drag distances assume.
        Settings.Update(settings =>
        {
            settings.Interface.ChatSplit = false;
            settings.Interface.ChatLines = 4;
            settings.Interface.ChatSecondaryLines = 4;
            settings.Interface.ChatExcluded.Clear();
        });
        hud.Chat.Refresh();
        SceneTree tree = hud.GetTree();
        RadialMenu radial = ctx.Hud.GetChildren().OfType<RadialMenu>().First();
        bool failed = false;
        // A failed check is logged and remembered, but the run carries on so every label is
        // printed.
        void Check(bool ok, string label) { GD.Print($"[classic-chat] {label}={ok}"); failed |= !ok; }

        async Task Frame() => await hud.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        // Tracks the pressed buttons so motion events report a held button, as a real drag would.
        MouseButtonMask held = 0;
        async Task Move(Vector2 at)
        {
            var motion = new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = held };
            Input.ParseInputEvent(motion);
            // Two frames per event, so the handlers have run before the next step reads menu or
            // settings state.
            await Frame();
            await Frame();
        }
        async Task Button(Vector2 at, MouseButton button, bool pressed)
        {
            MouseButtonMask mask = button == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;
            // Sets or clears only this button's bit; the other button stays as it was.
            held = pressed ? held | mask : held & ~mask;
            var press = new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at, ButtonMask = held };
            Input.ParseInputEvent(press);
            await Frame();
            await Frame();
        }
        async Task Drag(Vector2 from, Vector2 to)
        {
            await Move(from);
            await Button(from, MouseButton.Left, true);
            // Six steps of a sixth each; the 48.75 px drag below moves 8.125 px per step.
            for (int i = 1; i <= 6; i++)
                await Move(from.Lerp(to, i / 6f));
            await Button(to, MouseButton.Left, false);
        }
        Vector2 Slot(int index)
        {
            // Eight entries on a 100 px ring, index 0 at the top and going clockwise because
            // screen Y points down: Slot(2) is Centre + (100, 0) and Slot(4) is Centre + (0, 100).
            var angle = index * Mathf.Tau / 8;
            return radial.Centre + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * 100;
        }
        void SaySay(ChatChannel ch, string text) =>
            ctx!.Session.Send(new ChatSendMessage { Channel = ch, Text = text }.Write(), reliable: true);
        SaySay(ChatChannel.Talk, "Talk line for the left window.");
        SaySay(ChatChannel.Shout, "A shout, also on the left.");
        await wait(0.5);
        ctx.Feedback("Server message for the right window.");
        ctx.Chat.Feedback("Someone damages Brannoc Ashvale: 3 (3 Magical)", "#e8d080", ChatLog.Category.System);
        ctx.Chat.Feedback("Brannoc Ashvale : Fortitude Save : *success* : (12 + 1 = 13 vs. DC: 12)", "#e8d080", ChatLog.Category.System);
        await wait(1);

        Vector2 bar = hud.Chat.BarRect().GetCenter();
        await Move(bar);
        await Button(bar, MouseButton.Right, true);
        Check(radial.IsOpen, "menu_opens_on_press");
        await Move(Slot(0));
        Check(radial.Hovered == 0, "held_hover_top");
        await wait(0.25);
        await shot(dir, "c1_held_top");
        await Move(Slot(4));
        Check(radial.Hovered == 4, "held_hover_bottom");
        await wait(0.25);
        await shot(dir, "c2_held_bottom");
        await Move(Slot(7)); // an entry with a submenu
        await Button(Slot(7), MouseButton.Right, false);
        // A path of two means the submenu level has been entered.
        Check(radial.IsOpen && radial.Path.Count == 2, "release_opens_submenu");
        await Move(Slot(2));
        Check(radial.Hovered == 2, "submenu_hover");
        await wait(0.25);
        await shot(dir, "c3_submenu");

        // This point is taken to lie outside both the menu and the chat.
        await Button(new Vector2(1000, 200), MouseButton.Left, true);
        await Button(new Vector2(1000, 200), MouseButton.Left, false);
        Check(!radial.IsOpen, "click_outside_closes");

        await Move(bar);
        await Button(bar, MouseButton.Right, true);
        await Button(bar, MouseButton.Right, false);
        Check(radial.IsOpen, "click_keeps_menu_open");
        // Moving away and back gives a fresh motion onto the top entry after a click-opened menu.
        await Move(Slot(1));
        await Move(Slot(0));
        Check(radial.Hovered == 0, "click_hover_top");
        await wait(0.25);
        await shot(dir, "c4_click_hover_top");
        await Button(Slot(0), MouseButton.Left, true);
        await Button(Slot(0), MouseButton.Left, false);
        Check(!radial.IsOpen && Settings.Current.Interface.ChatSplit, "left_click_splits");
        await wait(0.3);
        await shot(dir, "c5_split");

        // A left-drag on the world is untouched by the resize grip.
        await Move(new Vector2(1000, 300));
        await Button(new Vector2(1000, 300), MouseButton.Left, true);
        await Move(new Vector2(1000, 150));
        await Button(new Vector2(1000, 150), MouseButton.Left, false);
        // Unchanged rows mean the grip ignored a drag that began on the world.
        Check(Settings.Current.Interface.ChatLines == 4, "world_drag_leaves_chat");

        // Dragging each window's bar upwards resizes it; the heights are saved
        // as row counts: 7 rows for the top window and 10 for the bottom one.
        Vector2 edge = hud.Chat.BarRect().GetCenter();
        // At 16.25 px a row, 48.75 px adds 3 rows (4 to 7) and 97.5 px adds 6 (4 to 10).
        await Drag(edge, edge - new Vector2(0, 48.75f));
        // Read after the first drag, since resizing moves the second bar.
        Vector2 right = hud.Chat.BarRect(true).GetCenter();
        await Drag(right, right - new Vector2(0, 97.5f));
        InterfaceSettings resized = Settings.Current.Interface;
        Check(resized.ChatLines == 7 && resized.ChatSecondaryLines == 10,
            $"heights_saved({resized.ChatLines},{resized.ChatSecondaryLines})");
        await wait(0.3);
        await shot(dir, "c6_split_resized");

        // RIGHT-press the bottom bar and hover the top entry.
        right = hud.Chat.BarRect(true).GetCenter();
        await Move(right);
        await Button(right, MouseButton.Right, true);
        await Move(Slot(0));
        await wait(0.25);
        await shot(dir, "c7_combine");
        // Released over the centre rather than an entry, so the top entry is only hovered for the
        // shot.
        await Move(radial.Centre);
        await Button(radial.Centre, MouseButton.Right, false);

        await Button(radial.Centre, MouseButton.Left, true);
        await Button(radial.Centre, MouseButton.Left, false);

        // The saved values go back in place before the verdict.
        Settings.Update(settings =>
        {
            settings.Interface.ChatSplit = before.ChatSplit;
            settings.Interface.ChatLines = before.ChatLines;
            settings.Interface.ChatSecondaryLines = before.ChatSecondaryLines;
            settings.Interface.ChatExcluded.Clear();
            settings.Interface.ChatExcluded.AddRange(before.ChatExcluded);
        });
        GD.Print(failed ? "[classic-chat] FAIL" : "[classic-chat] PASS");
        quit();
    }
}
