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
    void Check(string name, bool ok)
    {
        checks.Add(new { name, ok });
        // The result is recorded before throwing, so the failing check still appears in the list
        // and the first failure ends the run.
        if (!ok)
            throw new InvalidOperationException(name);
    }

    async Task UntilControlSettled(Func<bool> ready)
    {
        // This polls every 0.1 s for at most 60 tries, about 6 s. The condition is then checked
        // once more, so a timeout fails here.
        for (var attempt = 0; attempt < 60 && !ready(); attempt++)
            await Wait(.1);
        Check("control and abilities settled", ready());
        await Wait(.3);
    }

    bool FamiliarControlled() => _session.ControlledId == familiar.Id
        && ActionBar.Book.LoadedFor == familiar.Id && ActionBar.Book.SpellbookLoadedFor == familiar.Id;

    bool MasterControlled() => _session.ControlledId == master.Id
        && ActionBar.Book.LoadedFor == master.Id && ActionBar.Book.SpellbookLoadedFor == master.Id;

    bool PossessedByMaster(ItemAbility ability) => world.Get<Item>(ability.Item)?.Possessor == master.Id;

    void OnQuickbarNotify(NotifyMessage message)
    {
        // Notices of other kinds or for other subjects are ignored.
        if (message.Kind != "quickbar" || message.Subject != restored.Id)
            return;
        using var document = JsonDocument.Parse(message.Json);
        received = true;
        authoritative = document.RootElement.GetProperty("authoritative").GetBoolean();
    }

    Creature RestoredFor(PlayerSession session) => restored;

    async Task VerifyWeaponHoldTransitions(string phase, bool on)
    {
        Press(Key.F5);
        await Wait(.15);
        Check($"{phase} equipment", on ? armed() : unarmed());
        var player = (CreatureView)_session.Controlled!;
        Check($"{phase} authored draw action", player.Animator?.CaptureAction()?.Clip == "drwright");
        // This waits up to 30 frames until the draw action passes position .36. One more frame
        // follows so the held-model change is visible before the appearance is read.
        for (var frame = 0; frame < 30 && player.Animator?.CaptureAction() is { Position: < .36f }; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var hands = player.CurrentAppearance.Equipment.Where(e => e.Slot is 16 or 32).ToArray();
        Check($"{phase} draw event updates held models", on
            ? hands.Any(e => e.Slot == 16 && e.BaseItem == main.BaseItem)
              && hands.Any(e => e.Slot == 32 && e.BaseItem == off.BaseItem)
            : hands.Length == 0);
        await Shot(dir, $"{phase}_transition");
        await Wait(.7);
        var shoot = ActionBar.User.Look(ActionBar.Get(0, 4));
        Check($"{phase} pair art and toggle", shoot.SecondaryIcons.Length > 0 && shoot.Icons.Length > 0
            && shoot.Toggled == on && shoot.Usable);
        // The held models are checked again 0.7 s later, so they must still be there after the
        // draw ends.
        var settled = player.CurrentAppearance.Equipment.Where(e => e.Slot is 16 or 32).ToArray();
        Check($"{phase} settled held models", on
            ? settled.Any(e => e.Slot == 16 && e.BaseItem == main.BaseItem)
              && settled.Any(e => e.Slot == 32 && e.BaseItem == off.BaseItem)
            : settled.Length == 0);
        await Shot(dir, $"{phase}_settled");
    }
    async Task VerifyQuickbarDrag(Item item)
    {
        var entry = Inventory.Carried.Single(i => i.Id == item.Id);
        Vec2 source;
        if (classic is null)
        {
            source = grid.GetGlobalRect().Position
                + new Vec2((entry.X + .5f) * grid.Cell, (entry.Y + .5f) * grid.Cell);
        }
        else
        {
            var classicGrid = classic.Inventory.Grid;
            // Classic grid rows are flipped. With Rows 5, Y 1 and H 2, the row is 5 - 1 - 2 + .5 =
            // 2.5, the centre of the item's top cell.
            source = classicGrid.GetGlobalRect().Position
                + new Vec2((entry.X + .5f) * classicGrid.Cell.X,
                    (classicGrid.Rows - (entry.Y % classicGrid.Rows) - entry.H + .5f) * classicGrid.Cell.Y);
        }
        // The pointer moves to the source with the button up, presses, and then moves in 10 steps
        // so the drag starts before the release.
        await MovePushed(destination, source, false, 3);
        await Wait(.1);
        Button(source, MouseButton.Left, true);
        await MovePushed(source, destination, true, 10);
        Check("inventory to quickbar drag", GetViewport().GuiIsDragging());
        Button(destination, MouseButton.Left, false);
        await Wait(.7);
        GD.Print($"[quickbar-pair] bound {item.Id}: {System.Text.Json.JsonSerializer.Serialize(ActionBar.Get(0, 11))}; " +
            $"main mask {ActionBar.Book.EquipableSlots(createdMain!.Id)}, off mask {ActionBar.Book.EquipableSlots(createdOff!.Id)}");
    }

    async Task VerifyHandDraw(string phase, bool on, int slot, Item? item)
    {
        // A null item means the created main item.
        item ??= createdMain;
        var bit = EquipSlot.Bit(slot);
        await Wait(.12);
        var player = (CreatureView)_session!.Controlled!;
        Check($"{phase} authoritative hand", on
            ? pc.Equipment.GetValueOrDefault(bit) == item
            : !pc.Equipment.ContainsKey(bit));
        Check($"{phase} shared draw animation", player.Animator?.CaptureAction()?.Clip == (slot == 4 ? "drwright" : "drwleft"));
        for (var frame = 0; frame < 30 && player.Animator?.CaptureAction() is { Position: < .36f }; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check($"{phase} held model at draw event", on
            ? player.CurrentAppearance.Equipment.Any(e => e.Slot == bit && e.BaseItem == item.BaseItem)
            : !player.CurrentAppearance.Equipment.Any(e => e.Slot == bit));
        await Shot(dir, phase);
        await Wait(.65);
        // After another 0.65 s no action should remain.
        Check($"{phase} draw completes", player.Animator?.CaptureAction() is null);
    }
}
