/*
 * Helpers for scripted capture runs that drive the client with synthetic clicks and key presses,
 * wait, and save screenshots while checking action bar, inventory and equipment state. They share
 * Main's session, action bar, inventory and HUD layer, and write findings into lists the caller
 * passes in. Failed checks throw InvalidOperationException, which ends the run at that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Game;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Right-clicks the first candidate whose centre lies inside the grid, then waits 0.5 s and
    /// logs the radial state and whether a ClassicMenu dropdown appeared. It takes a screenshot and
    /// closes the radial, so the next call starts with no ring open.
    /// </summary>
    async Task ClassicHoverE(ClassicItems items, string dir, UI.Classic.ClassicItemGrid g, IEnumerable<ItemEntry> candidates, Func<ItemEntry, string> expectE, string shot)
    {
        var item = candidates.FirstOrDefault(i => g.GetGlobalRect().HasPoint(g.ScreenCentreOf(i)));
        if (item == null || items.Data.Radial is not { } radial) { GD.Print($"[classic-inv] ring {shot}: no item"); return; }
        var centre = g.ScreenCentreOf(item);
        Button(centre, MouseButton.Right, true);
        Button(centre, MouseButton.Right, false);
        await Wait(0.5);
        bool dropdown = Descendants<ClassicMenu>(_hudLayer()).Any();
        GD.Print($"[classic-inv] ring {shot}: {item.Name} open={radial.IsOpen} dropdown={dropdown} labels=[{string.Join(", ", radial.Shown.Where(e => !e.Hidden).Select(e => e.Label))}]");
        if (expectE != null)
        {
            var want = expectE(item);
            // The third radial label is compared; if it is missing, an empty string is used, so a
            // mismatch is logged rather than thrown.
            var got = radial.Labels.ElementAtOrDefault(2) ?? "";
            GD.Print($"[classic-inv] ring {shot} E: {(got == want ? "ok" : "MISMATCH")} (want '{want}', got '{got}')");
        }
        await Shot(dir, shot);
        radial.Close();
        await Wait(0.3);
    }

    /// <summary>
    /// Integer division maps a row to its page; with 4 rows, Y = 9 gives page 2.
    /// </summary>
    static bool OnPage(UI.Classic.ClassicItemGrid sg, ItemEntry i) => i.Y / sg.Rows == sg.Page;

    async Task ClickQueue(bool classic, Hud hud, int index)
    {
        // Classic queue buttons sit at fixed points 43 px apart from x = 22, so index 2 gives
        // (108, 20). Otherwise the index-th Button child is used, and ElementAt throws if there
        // are too few.
        var at = classic
            ? new Vector2(22 + index * 43, 20f)
            : hud.Queue.GetChildren().OfType<Godot.Button>().ElementAt(index).GetGlobalRect().GetCenter();
        await Click(at);
        await Wait(0.3);
    }

    void PrimeDoomAndPickSecond()
    {
        // Uses bar 0 slot 0, then calls the targeting callback, if one is set, with the controlled
        // creature and no target.
        ActionBar.UseSlot(0, 0);
        Casting.Interaction.Targeting?.Invoke(_session.Controlled, null);
    }

    async Task UseSecondDoomSlot(List<object> records, string dir, string name, int uses)
    {
        // Slot 4 must show icons but have zero uses and not be usable; it is then recorded through
        // slot 0.
        var look = ActionBar.User.Look(ActionBar.Get(0, 4));
        if (look.Uses != 0 || look.Usable || look.Icons.Length == 0)
            throw new InvalidOperationException("Unprepared Doom: " + JsonSerializer.Serialize(look));
        await UseInScene(records, dir, name, uses, 0);
    }

    async Task UseInScene(List<object> records, string dir, string name, int uses, int slotIndex = 1)
    {
        var slot = ActionBar.Get(0, slotIndex);
        var look = ActionBar.User.Look(slot);
        // Usable must be true exactly when uses is above zero.
        if (look.Uses != uses || look.Icons.Length == 0 || look.Usable != uses > 0)
            throw new InvalidOperationException($"{name}: {JsonSerializer.Serialize(look)}");
        // Each record also snapshots slot 0 and, when filled, slot 2.
        records.Add(new { name, slot.Item, slot.ItemKey, look, ch = ActionBar.User.Look(ActionBar.Get(0, 0)), simple = ActionBar.Get(0, 2) is { } simple ? new { simple.Prop, simple.ItemPowerKey, look = ActionBar.User.Look(simple) } : null });
        await Wait(.15);
        await Shot(dir, name);
    }

    Item AddRawBottle(World world, Creature pc, int stack = 1)
    {
        var item = world.Items.FromBlueprint("nw_it_mpotion001");
        world.Register(item); item.StackSize = stack;
        // A null result from MoveTo means the bottle could not be placed.
        if (world.Inventory.MoveTo(item, pc) is null)
            throw new InvalidOperationException("Cannot place separate singleton bottle.");
        return item;
    }

    void PushKey(Key key)
    {
        // A press followed by a release, so the viewport sees a complete keystroke.
        GetViewport().PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        GetViewport().PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    void Check(List<object> checks, string name, bool ok)
    {
        // The record is added before the throw, so a failing check still shows in the list.
        checks.Add(new { name, ok });
        if (!ok) throw new InvalidOperationException(name);
    }

    /// <summary>
    /// Matches by reference, so an equal but different item instance fails.
    /// </summary>
    static bool HoldsWeapons(Creature pc, Item main, Item off) =>
        ReferenceEquals(pc.Equipment.GetValueOrDefault(16), main) && ReferenceEquals(pc.Equipment.GetValueOrDefault(32), off);

    static bool HandsEmpty(Creature pc) => !pc.Equipment.ContainsKey(16) && !pc.Equipment.ContainsKey(32);

    static bool ShowsWeapon(ItemVisual e, int slot, Item item) => e.Slot == slot && e.BaseItem == item.BaseItem;

    Vector2 CarriedItemCentre(ClassicItems classic, ItemGrid grid, Item item)
    {
        // Single throws unless exactly one carried entry matches. Classic grids count rows upward
        // within a page: with 10 rows, Y = 12 and H = 2, the centre is 10 − 2 − 2 + 0.5 = 6.5
        // cells down.
        var entry = Inventory.Carried.Single(i => i.Id == item.Id);
        return classic != null
            ? classic.Inventory.Grid.GetGlobalRect().Position + new Vector2((entry.X + .5f) * classic.Inventory.Grid.Cell.X, (classic.Inventory.Grid.Rows - entry.Y % classic.Inventory.Grid.Rows - entry.H + .5f) * classic.Inventory.Grid.Cell.Y)
            : grid.GetGlobalRect().Position + new Vector2((entry.X + .5f) * grid.Cell, (entry.Y + .5f) * grid.Cell);
    }

    /// <summary>
    /// Without the classic UI, exactly one visible ItemSlot must have the slot number.
    /// </summary>
    Vector2 EquipCentre(ClassicItems classic, int slot = 4) => classic != null
        ? classic.Inventory.Slots[slot].GetGlobalRect().GetCenter()
        : Descendants<ItemSlot>(Inventory).Single(s => s.EquipSlot == slot && s.IsVisibleInTree()).GetGlobalRect().GetCenter();
}
