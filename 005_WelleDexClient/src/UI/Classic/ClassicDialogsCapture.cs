/*
 * Steps the classic interface through a fixed sequence of screens, captures each one through the
 * shot callback into dir, and then calls quit. It waits up to 10 s for the conversation dialog to
 * be attached and up to 8 s for a dialog message. If no message arrives, it sends a move to the
 * nearest other creature and waits up to 10 s more. Input is simulated with Input.ParseInputEvent.
 * Each popup is cancelled through ClassicPopup.Top before the next one opens.
 */
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>Headless capture of the conversation-related screens: an NPC conversation and a
/// hovered reply, the game menu with an exit confirmation, the ok / yes-no-cancel /
/// scrolling / edit panels, the death screen, and the loading screen.</summary>
public static class ClassicDialogsCapture
{
    public static async System.Threading.Tasks.Task Run(string dir, ClientSession session,
        System.Func<string, string, System.Threading.Tasks.Task> shot,
        System.Func<double, System.Threading.Tasks.Task> wait, System.Action quit)
    {
        System.IO.Directory.CreateDirectory(dir);
        DialogMessage last = null;
        // Records the most recent dialog message for the whole run; the loops below only test it
        // for null.
        session.DialogReceived += m => last = m;

        // Polls at 0.1 s steps, up to 100 times.
        for (int i = 0; i < 100 && ClassicDialogs.Conversation == null; i++)
            await wait(0.1);
        var talk = ClassicDialogs.Conversation;
        var menu = ClassicDialogs.Menu;
        var death = ClassicDialogs.Death;
        var ctx = ClassicGame.Current;
        // If any of these is missing, it reports the error and quits without taking a single shot.
        if (talk == null || menu == null || death == null || ctx == null)
        {
            GD.PrintErr("[classic-dialogs] the classic interface is not attached (run with --ui classic)");
            quit();
            return;
        }

        // Without a conversation yet, the nearest NPC is followed to start one.
        for (int i = 0; i < 80 && last == null; i++) await wait(0.1);
        if (last == null)
        {
            var me = session.Controlled;
            if (me != null)
            {
                // Picks the closest creature that isn't the controlled object, by global distance.
                var npc = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(
                        session.Objects.Values, v => v.Kind == Net.ObjectKind.Creature && v != me),
                    v => v.GlobalPosition.DistanceTo(me.GlobalPosition)).FirstOrDefault();
                if (npc != null)
                {
                    session.Send(new Net.ActionRequestMessage
                        { Action = Net.ActionKind.MoveTo, Target = npc.ObjectId }.Write());
                }
                // If there is no controlled object or no creature is found, the run goes on
                // without a conversation.
                for (int i = 0; i < 100 && last == null; i++) await wait(0.1);
            }
        }

        // a) the conversation and its replies
        await wait(2.0);
        await shot(dir, "a_dialog");
        // The hover shot is taken only when ReplyPosition(1) returns a point; a mouse-motion event
        // is then sent to that position.
        if (talk.ReplyPosition(1) is Vector2 repl)
        {
            Godot.Input.ParseInputEvent(new InputEventMouseMotion { Position = repl, GlobalPosition = repl });
            await wait(0.3);
            await shot(dir, "a2_dialog_hover");
        }
        // Press sends a key-down and then a key-up.
        await Press(Key.Key1, wait);
        await wait(2.0);
        await shot(dir, "b_dialog_reply");

        // b) close it, then the game menu
        await Press(Key.Escape, wait);
        await wait(1.5);
        await shot(dir, "c_after");
        menu.Open();
        await wait(1.0);
        await shot(dir, "d_menu");
        // The leave-game confirmation, over the menu:
        ClassicPopup.OkCancel(menu, ctx.Assets,
            "Exit to the main menu? Progress since your last save will be lost.", () => { });
        await wait(0.5);
        await shot(dir, "d2_menu_exit_confirm");
        ClassicPopup.Top?.Cancel();
        menu.Close();
        await wait(0.5);

        // c) the panels, over the popup host
        var popups = ClassicDialogs.PopupHost;
        ClassicPopup.Ok(popups, ctx.Assets, "You cannot rest so close to enemies.");
        await wait(0.4);
        await shot(dir, "f_okpanel");
        ClassicPopup.Top?.Cancel();
        ClassicPopup.YesNoCancel(popups, ctx.Assets, "Save changes to the character before leaving?",
            () => { }, () => { });
        await wait(0.4);
        await shot(dir, "g_yesnocancel");
        ClassicPopup.Top?.Cancel();
        ClassicPopup.OkScroll(popups, ctx.Assets, string.Join(" ", System.Linq.Enumerable.Repeat(
            "A long message that the original shows in a scrolling list, as the server's message of the day or a module's notes.", 6)));
        await wait(0.4);
        await shot(dir, "h_okscroll");
        ClassicPopup.Top?.Cancel();
        // Opens an edit panel prefilled with text; its result is discarded.
        ClassicPopup.Edit(popups, ctx.Assets, "Name your familiar:", "Wolfie", _ => { });
        await wait(0.4);
        await shot(dir, "i_edit");
        ClassicPopup.Top?.Cancel();

        // d) the death screen
        await wait(0.3);
        // An empty help string makes Show use the panel's default message.
        death.Show(respawn: true, waitForHelp: true, help: "");
        await wait(0.8);
        await shot(dir, "e_death");
        // The screen is hidden directly rather than through one of its buttons.
        death.Visible = false;

        // e) the loading screen
        var loading = System.Linq.Enumerable.OfType<LoadingScreen>(
            ctx.Main.GetChildren(false)).FirstOrDefault();
        // This runs only when Main has a LoadingScreen child and the session has an area.
        if (loading is { } && session.Area is { } area)
        {
            loading.Present(session.ModuleName, area.Info.Name, session.Content,
                area.Info.LoadScreen, area.Info.Tileset);
            await wait(1.5);
            await shot(dir, "j_loading");
            // Sets the status text with a progress value of 0.4.
            loading.SetStatus("Downloading module content  -  48.2 of 120.5 MB", 0.4f);
            await wait(1.0);
            await shot(dir, "k_loading_progress");
            loading.Finish(0);
            await wait(1.0);
        }
        quit();
    }

    /// <summary>
    /// Sends a key press and then its release, with a 0.05 s wait after each.
    /// </summary>
    private static async System.Threading.Tasks.Task Press(Key key, System.Func<double, System.Threading.Tasks.Task> wait)
    {
        Godot.Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        await wait(0.05);
        Godot.Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
        await wait(0.05);
    }
}
