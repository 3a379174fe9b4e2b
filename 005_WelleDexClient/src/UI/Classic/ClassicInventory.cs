using System.Collections.Generic;
using WelleDex.Client.Gameplay;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Classic hosting for the inventory machinery: the grid window, item examine,
/// and the store/barter/split/confirm windows, all reading the
/// modern client state they were built on.
/// </summary>
public static class ClassicInventory
{
    public static ClassicItems? Current { get; private set; }
    // Modern panels already hooked; each is hooked only once.
    private static readonly HashSet<Control> Hooked = [];

    public static void Attach(ClassicContext ctx) => AttachParts(ctx);

    private static void AttachParts(ClassicContext ctx)
    {
        var items = new ClassicItems { Ctx = ctx };
        items.Inventory = new ClassicInventoryWindow
            { Ctx = ctx, Items = items, Name = nameof(ClassicInventory) };
        items.Store = new ClassicStoreWindow
            { ArrangeWithPanels = true, Ctx = ctx, Items = items, Name = "ClassicStore" };
        items.Barter = new ClassicBarterWindow
            { ArrangeWithPanels = true, Ctx = ctx, Items = items, Name = "ClassicBarter" };
        items.Examine = new ClassicExamineItem
            { Ctx = ctx, Items = items, Name = nameof(ClassicExamineItem) };
        items.Split = new ClassicStackSplit
            { Ctx = ctx, Items = items, Name = nameof(ClassicStackSplit) };
        // Confirm is not added to the HUD here.
        items.Confirm = new ClassicConfirm { Ctx = ctx };
        // Children added later draw on top, so Split ends above Examine, Inventory, Barter and
        // Store.
        foreach (var w in new ClassicWindow?[]
                 { items.Store, items.Barter, items.Inventory, items.Examine, items.Split })
            ctx.Hud.AddChild(w);
        Current = items;
        // The modern inventory, store and loot panels stay hidden while
        // classic mode runs.
        HideAlways(ctx.Inventory);
        HideAlways(ctx.Store);
        HideAlways(ctx.Loot);
        // The inventory goes through its own Close, while Store and Loot are only hidden.
        ctx.Inventory.Close();
        ctx.Store.Visible = false;
        ctx.Loot.Visible = false;

        // These overwrite the delegates ModernWiring captured before the parts attached.
        ctx.Input.ToggleInventory = items.Inventory.Toggle;
        ctx.Input.CycleInventory = items.Inventory.Cycle;
        ctx.Hud.OpenInventory = items.Inventory.Toggle;
        // Current clears only when it still refers to these items, as in ClassicHud.
        items.Inventory.TreeExiting += () => { if (Current == items) Current = null; };
    }
    public static void Detach(ClassicContext ctx) => DetachParts(ctx);

    private static void DetachParts(ClassicContext ctx)
    {
        if (Current is { } items)
            foreach (var w in new Node?[]
                     { items.Inventory, items.Store, items.Barter, items.Examine, items.Split })
                if (w is not null && GodotObject.IsInstanceValid(w)) w.QueueFree();
        Current = null;
    }

    // Re-show guard checks classic mode at each change, never a captured context.
    private static void HideAlways(Control modern)
    {
        // A content swap re-attaches, and Add returns false for a panel already hooked, so no
        // second handler is added.
        if (!Hooked.Add(modern)) return;
        modern.VisibilityChanged += () =>
        {
            // Hiding here raises VisibilityChanged again, but Visible is then false, so the
            // handler stops.
            if (modern.Visible && ClassicGame.Current is not null) modern.Visible = false;
        };
    }
}
