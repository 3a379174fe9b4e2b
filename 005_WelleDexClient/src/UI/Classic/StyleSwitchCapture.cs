using Godot;
using WelleDex.Client.Preferences;

namespace WelleDex.Client.UI.Classic;

/// <summary>Opt-in interface-style proof: capture the current style, switch
/// the settings mode with Inventory, Character and Menu open, capture each step,
/// then log the HUD state and quit.</summary>
public static class StyleSwitchCapture
{
    public sealed class PlayerInputHandle
    {
        private readonly WelleDex.Client.Gameplay.PlayerInput input;
        public PlayerInputHandle(WelleDex.Client.Gameplay.PlayerInput input) { this.input = input; }
        /// <summary>
        /// An unset handler makes the call a no-op.
        /// </summary>
        public void ToggleInventory() => input.ToggleInventory?.Invoke();
        public void ToggleCharacter() => input.ToggleCharacter?.Invoke();
        public void OpenGameMenu() => input.OpenGameMenu?.Invoke();
    }

    /// <summary>
    /// Shot names start a_ to i_ so the files sort in step order.
    /// </summary>
    public static async System.Threading.Tasks.Task Run(string dir, PlayerInputHandle input, System.Func<string, string, System.Threading.Tasks.Task> shot, System.Func<double, System.Threading.Tasks.Task> wait, System.Action quit)
    {
        System.IO.Directory.CreateDirectory(dir);
        await wait(5.0);
        // The order follows the current mode: if Classic is on, first is "classic" and second
        // "modern", otherwise the reverse.
        var first = Settings.Current.Interface.Classic ? "classic" : "modern";
        var second = first == "classic" ? "modern" : "classic";

        // 1. The baseline screen.
        await shot(dir, "a_" + first);
        // 2. and 3. Open Inventory, then switch only the mode.
        input.ToggleInventory();
        await wait(1.0);
        await shot(dir, "b_" + first + "_inventory");
        set(second);
        await wait(1.5);
        await shot(dir, "c_" + second + "_with_inventory_open");
        // 4. Toggle Inventory in the new mode.
        input.ToggleInventory();
        await wait(1.0);
        await shot(dir, "d_" + second + "_inventory");
        // Closes Inventory with no wait or shot, so Character opens on its own.
        input.ToggleInventory();
        // 5. Open Character.
        input.ToggleCharacter();
        await wait(1.0);
        await shot(dir, "e_" + second + "_character");
        // 6. Open the game menu.
        input.OpenGameMenu();
        await wait(1.0);
        await shot(dir, "f_" + second + "_menu");
        // 7. and 8. Switch back to the first style with the menu open.
        set(first);
        await wait(1.5);
        await shot(dir, "g_" + first + "_after_switch_from_menu");
        input.ToggleCharacter();
        await wait(1.0);
        await shot(dir, "h_" + first + "_character");
        // 9. Switch to the second style again and open Inventory.
        set(second);
        await wait(1.5);
        input.ToggleInventory();
        await wait(1.0);
        await shot(dir, "i_" + second + "_again_inventory");
        var c = ClassicGame.Current;
        // Logs nothing when no ClassicGame is current, and quit still runs.
        if (c != null)
            GD.Print($"[switch] TopRight={c.Hud.TopRight.Visible} roots={System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<ClassicHudRoot>(c.Hud.GetChildren()))} rootValid={ClassicHud.Current != null} processing={ClassicHud.Current?.CanProcess()} player={c.Hud.Player.Visible}");
        quit();
    }

    /// <summary>
    /// Previews a clone of the current settings with only Interface.Style set to s; Run passes only
    /// "classic" or "modern".
    /// </summary>
    internal static void set(string s) => Settings.Preview(Settings.Current.Clone().Also(g => g.Interface.Style = s));
}
