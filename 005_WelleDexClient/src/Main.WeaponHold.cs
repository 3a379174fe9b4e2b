/*
 * Runs an in-game check of the weapon-hold toggle. After the key press it samples equipment, then
 * polls the controlled creature's draw clip for frames until its position passes 0.36. It then
 * compares held-model slots 16 and 32 against the expected items and takes screenshots. Finally it
 * checks the action bar entry at (0, 4) for icons, toggle state and usability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelleDex.Content;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Net;
using WelleDex.Client.UI;
using WelleDex.Client.Views;
using Godot;
using Vec2 = Godot.Vector2;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Presses the pair's quickbar key (F5, slot 4) and follows the draw animation until the held
    /// models change, recording each reading through <paramref name="check"/>.
    /// </summary>
    async Task VerifyWeaponHoldTransitions(string dir, Creature pc, Item main, Item off, Action<string, bool> check,
        string phase, bool on)
    {
        Press(Key.F5);
        await Wait(.15);
        // Read only 0.15 s after the press, before the draw clip reaches its event.
        check($"{phase} equipment", on ? HoldsWeapons(pc, main, off) : HandsEmpty(pc));
        var player = (CreatureView)_session.Controlled!;
        check($"{phase} authored draw action", player.Animator?.CaptureAction()?.Clip == "drwright");
        // Stops at position 0.36, when the animator or action is null, or after 30 frames.
        for (var frame = 0; frame < 30 && player.Animator?.CaptureAction() is { Position: < .36f }; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // One more frame lets the event's model update land before slots are read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var hands = player.CurrentAppearance.Equipment.Where(e => e.Slot is 16 or 32).ToArray();
        check($"{phase} draw event updates held models", on
            ? hands.Any(e => e.Slot == 16 && e.BaseItem == main.BaseItem)
              && hands.Any(e => e.Slot == 32 && e.BaseItem == off.BaseItem)
            : hands.Length == 0);
        await Shot(dir, $"{phase}_transition");
        // The 0.7 s wait lets the animation finish before the settled readings repeat the model
        // check.
        await Wait(.7);
        var shoot = ActionBar.User.Look(ActionBar.Get(0, 4));
        check($"{phase} pair art and toggle", shoot.SecondaryIcons.Length > 0 && shoot.Icons.Length > 0
            && shoot.Toggled == on && shoot.Usable);
        var settled = player.CurrentAppearance.Equipment.Where(e => e.Slot is 16 or 32).ToArray();
        check($"{phase} settled held models", on
            ? settled.Any(e => e.Slot == 16 && e.BaseItem == main.BaseItem)
              && settled.Any(e => e.Slot == 32 && e.BaseItem == off.BaseItem)
            : settled.Length == 0);
        await Shot(dir, $"{phase}_settled");
    }
}
