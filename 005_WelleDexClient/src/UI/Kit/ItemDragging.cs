using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// Shared drag-and-drop helpers for item payloads: pointer tracking, item sounds, drag previews and
/// detection of drops onto the world rather than onto an open window.
/// </summary>
public static class ItemDragging
{
    /// <summary>Last pointer position seen by <see cref="Observe"/>, if any.</summary>
    private static Vector2? _pointer;

    /// <summary>Records the pointer position carried by mouse events.</summary>
    public static void Observe(InputEvent e)
    {
        if (e is InputEventMouse m)
        {
            _pointer = m.Position;
        }
    }

    /// <summary>The last observed pointer position, or the viewport's mouse position when none was seen.</summary>
    public static Vector2 Pointer(Godot.Control control)
    {
        return _pointer ?? control.GetViewport().GetMousePosition();
    }

    /// <summary>Plays the item pickup sound.</summary>
    public static void PlayPickupSound(ClientContent content)
    {
        if (content != null)
        {
            ClassicSounds.Play(ClassicAssets.For(content), "it_pickup");
        }
    }

    /// <summary>
    /// Plays an item's inventory sound, falling back to the sound type of its base item when the item
    /// does not name one.
    /// </summary>
    public static void PlaySound(ClientContent content, ItemEntry item)
    {
        if (content == null)
        {
            return;
        }

        string snd = item.Info?.InventorySound;
        if (snd == null)
        {
            var baseItems = content.Resources.TwoDA("baseitems");
            int type = baseItems.GetInt(item.BaseItem, "InvSoundType", -1);
            snd = content.Resources.TwoDA("inventorysnds").Get(type, "InventorySound");
        }

        ClassicSounds.Play(ClassicAssets.For(content), snd);
    }

    public static void PlayDropSound(ClientContent content, ItemDrag drag)
    {
        // When the server plays the placement sound, the local one is skipped so it is not heard
        // twice.
        if (!drag.ServerPlacementSound)
        {
            PlaySound(content, drag.Item);
        }
    }

    /// <summary>The item payload of the drag in progress in this control's viewport, if any.</summary>
    public static ItemDrag Current(Godot.Control c)
    {
        // GetViewport needs the control inside the tree, so a detached control reports no drag.
        return c.IsInsideTree() && c.GetViewport().GuiIsDragging() ? From(c.GetViewport().GuiGetDragData()) : null;
    }

    /// <summary>
    /// Our item out of drag data: the payload object itself, or a dictionary carrying the payload under "drag".
    /// </summary>
    public static ItemDrag From(Variant data)
    {
        return data.VariantType switch
        {
            Variant.Type.Object => data.AsGodotObject() as ItemDrag,
            Variant.Type.Dictionary when data.AsGodotDictionary().TryGetValue("drag", out var p)
                && p.VariantType == Variant.Type.Object => p.AsGodotObject() as ItemDrag,
            _ => null,
        };
    }

    /// <summary>Dress a panel as its dragged self and aim it at the cursor.</summary>
    public static ItemDrag Begin(Godot.Control from, ItemEntry item, ClientContent content, string source,
                                 int slot = -1, float cell = 0, Vector2 grabbedAt = default, uint gridHolder = 0)
    {
        PlayPickupSound(content);
        // The holder and the ghost ignore the mouse, so the preview is never picked as the control
        // under the pointer.
        var holder = new Godot.Control { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        int grabX = 0, grabY = 0;
        // Without a grid cell the preview is a 60 by 60 slot centred on the pointer, and GrabX and
        // GrabY stay 0.
        Vector2 size = new(60, 60), at = new(-30, -30);
        if (cell > 0)
        {
            size = new Vector2(item.W * cell, item.H * cell);
            // The grab cell is clamped into the item, so a grab on the panel's edge or padding
            // still names a real cell. With cell 32 and grabbedAt.X 70, grabX is 2, and an item
            // two cells wide clamps it to 1, which puts the pointer at x 48. Item W and H must be
            // at least 1 here, or the clamp range is empty.
            grabX = Math.Clamp((int)(grabbedAt.X / cell), 0, item.W - 1);
            grabY = Math.Clamp((int)(grabbedAt.Y / cell), 0, item.H - 1);
            // nudge so the point you grab it at, not its corner, is what sits under the pointer
            at = -new Vector2((grabX + 0.5f) * cell, (grabY + 0.5f) * cell);
        }
        var ghost = new Godot.PanelContainer { MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Size = size, Position = at };
        var style = cell > 0
            ? Styles.Box(Palette.Bg3 with { A = 0.35f }, 6, Palette.LineStrong, 1, 3, -1, 0, 0.45f)
            : Styles.Slot(hover: true, active: true);
        style.ShadowColor = new Godot.Color(0, 0, 0, 0.45f);
        style.ShadowSize = 12;
        ghost.AddThemeStyleboxOverride("panel", style);
        if (content != null)
        {
            // The icon is 8 smaller than the shorter side, so a 60 by 60 slot gets a 52 icon.
            ghost.AddChild(UiTheme.Icon(content, item.Icon, item.Stack, (int)Math.Min(size.X, size.Y) - 8));
        }
        // you are holding it, so it still reads as the thing rather than a flat emblem
        ghost.Modulate = new Godot.Color(1f, 1f, 1f, cell > 0 ? 0.7f : 0.88f);
        holder.AddChild(ghost);
        // the holder is the drag preview; source, slot, grid holder and grab cell ride on the payload
        from.SetDragPreview(holder);
        return new ItemDrag { Item = item, Source = source, Slot = slot, Holder = gridHolder, GrabX = grabX, GrabY = grabY };
    }

    /// <summary>
    /// True when no open window is under the cursor, i.e. the item would be dropped onto the
    /// world rather than onto a panel.
    /// </summary>
    public static bool OverWorld(Godot.Control c)
    {
        var t = c.GetViewport();
        // the cursor over an open classic window is over the menu, not the world
        var pointer = Pointer(c);
        foreach (var w in WelleDex.Client.UI.Classic.ClassicWindow.OpenWindows)
        {
            // Freed windows can linger in the list, so they are checked before their rectangles
            // are read.
            if (Godot.GodotObject.IsInstanceValid(w) && w.IsVisibleInTree() && w.GetGlobalRect().HasPoint(pointer))
            {
                return false;
            }
        }
        // the same holds for the shared kit's windows
        foreach (var w in WindowStack.Windows)
        {
            if (Godot.GodotObject.IsInstanceValid(w) && w.Visible && w.GetGlobalRect().HasPoint(pointer))
            {
                return false;
            }
        }
        // With no window under the pointer, any hovered control still counts as interface rather
        // than world.
        return t.GuiGetHoveredControl() == null;
    }
}
