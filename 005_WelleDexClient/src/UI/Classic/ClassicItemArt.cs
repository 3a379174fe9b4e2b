using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using WelleDex.Client.UI.Kit;
using EquipSlot = WelleDex.Game.Objects.EquipSlot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Inventory item art: icons fitted to their item cells, the cell and slot
/// highlight textures, the inv_slot_* silhouettes of empty slots, stack counts
/// and the floating picture of a dragged item.
/// </summary>
public static partial class ClassicItemArt
{
    public const string CellPlain       = "gui_invm_unhl";
    public const string CellHover       = "gui_invm_hl";
    public const string CellUnidentified = "gui_invm_hl_xid";
    public const string CellUnusable    = "gui_invm_hl_xuse";
    public const string CellBlocked     = "gui_invm_ocupied";
    public const string SlotHilite      = "gui_inv_hilite";
    public const string SlotUnhilite    = "gui_inv_unhilite";

    public static readonly Color CountColor = new(1, 1, 1);

    /// <summary>The dark silhouette a character-window slot shows while empty. The slot is an
    /// index (0 head … 13 bolts), matched through its bit.</summary>
    public static string Silhouette(int slot) => EquipSlot.Bit(slot) switch
    {
        EquipSlot.Head      => "inv_slot_helm",
        EquipSlot.Chest     => "inv_slot_armor",
        EquipSlot.Boots     => "inv_slot_boots",
        EquipSlot.Arms      => "inv_slot_gloves",
        EquipSlot.RightHand => "inv_slot_right",
        EquipSlot.LeftHand  => "inv_slot_left",
        EquipSlot.Cloak     => "inv_slot_cloak",
        EquipSlot.LeftRing or EquipSlot.RightRing => "inv_slot_ring",
        EquipSlot.Neck      => "inv_slot_amulet",
        EquipSlot.Belt      => "inv_slot_belt",
        EquipSlot.Arrows    => "inv_slot_arrow",
        EquipSlot.Bullets   => "inv_slot_sling",
        EquipSlot.Bolts     => "inv_slot_bolts",
        _                   => "",
    };

    /// <summary>
    /// An item's icon size: the first available texture's native size, capped
    /// at the item's cells of 32×32 each.
    /// </summary>
    public static Vector2 IconSize(ClassicAssets assets, ItemEntry item)
    {
        foreach (var name in item.Icon)
        {
            var tex = assets.Texture(name);
            // Only the first texture found sets the size. A 2×3 item is capped at 64×96.
            if (tex != null)
                return tex.GetSize().Min(new Vector2(32 * item.W, 32 * item.H));
        }
        // With no texture at all, the icon takes the item's full cell area.
        return new Vector2(32 * item.W, 32 * item.H);
    }

    public static void DrawIcon(CanvasItem ci, ClassicAssets assets, ItemEntry item,
        Rect2 area, Color modulate, Vector2? centre = null)
    {
        var size  = IconSize(assets, item);
        // Never scales up, only down to fit the area. A 64×96 icon in a 32×64 area gets min(1,
        // 0.5, 0.667) = 0.5 and is drawn at 32×48.
        float fit = Math.Min(1, Math.Min(area.Size.X / size.X, area.Size.Y / size.Y));
        var drawn = size * fit;
        var pos = (centre ?? area.GetCenter()) - drawn / 2;
        // Clamping keeps an off-centre icon inside the area. Math.Max keeps the upper bound at or
        // above the lower one, since Math.Clamp throws when min exceeds max.
        pos.X = Math.Clamp(pos.X, area.Position.X, Math.Max(area.Position.X, area.End.X - drawn.X));
        pos.Y = Math.Clamp(pos.Y, area.Position.Y, Math.Max(area.Position.Y, area.End.Y - drawn.Y));
        // Every texture found in item.Icon is drawn into the same rectangle, so later layers cover
        // earlier ones.
        foreach (var name in item.Icon)
        {
            var tex = assets.Texture(name);
            // The source region is the first texture's capped size, so a larger layer is cropped
            // from its top-left.
            if (tex != null) ci.DrawTextureRectRegion(tex, new Rect2(pos.Round(), drawn),
                new Rect2(Vector2.Zero, size), modulate);
        }
    }

    public static void DrawFitted(CanvasItem ci, Texture2D tex, Rect2 area, Color modulate,
        Vector2? centre = null)
    {
        var size = tex.GetSize();
        float fit = Math.Min(1, Math.Min(area.Size.X / size.X, area.Size.Y / size.Y));
        size *= fit;
        var pos = (centre ?? area.GetCenter()) - size / 2;
        pos.X = Math.Clamp(pos.X, area.Position.X, Math.Max(area.Position.X, area.End.X - size.X));
        pos.Y = Math.Clamp(pos.Y, area.Position.Y, Math.Max(area.Position.Y, area.End.Y - size.Y));
        ci.DrawTextureRect(tex, new Rect2(pos.Round(), size), false, modulate);
    }

    /// <summary>The stack count to write on a picture: base item 76 counts as
    /// one (so nothing is written), everything else shows its stack.</summary>
    public static int CountOf(ItemEntry item)
        => item.BaseItem == 76 ? 1 : item.Stack;

    /// <summary>A stacked item's count: a white fnt_galahad14 number at the
    /// bottom-right, outlined in translucent black.</summary>
    public static void DrawCount(CanvasItem ci, ClassicAssets assets, int stack, Rect2 area)
    {
        // A count of one or less writes nothing.
        if (stack <= 1) return;
        var font = assets.Font("fnt_galahad14");
        var txt = stack.ToString();
        float w = font.Measure(txt);
        // Tucked into the bottom-right against the cell border.
        var pos = new Vector2(area.End.X - w - 1, area.End.Y - font.LineHeight);
        // Four one-pixel offset copies are drawn first so the white number sits on a dark outline.
        foreach (var d in new[] { new Vector2(1, 1), new Vector2(-1, 0),
                                  new Vector2(1, 0), new Vector2(0, 1) })
            font.Draw(ci, pos + d, txt, new Color(0, 0, 0, 0.85f));
        font.Draw(ci, pos, txt, CountColor);
    }

    public static void DrawCells(CanvasItem ci, Texture2D tex, Rect2 area, Vector2 cell)
    {
        if (tex == null) return;
        // Rounding and the minimum of one mean the tiles may overrun or fall short of the area. A
        // 100-wide area with 32-wide cells gets 3 tiles, covering 96.
        int nx = Math.Max(1, (int)Math.Round(area.Size.X / cell.X));
        int ny = Math.Max(1, (int)Math.Round(area.Size.Y / cell.Y));
        for (int y = 0; y < ny; y++) for (int x = 0; x < nx; x++)
            ci.DrawTextureRect(tex, new Rect2(area.Position + new Vector2(x * cell.X, y * cell.Y), cell), false);
    }

    /// <summary>
    /// The ItemDrag object itself travels with the drag data alongside the id and name.
    /// </summary>
    public static Godot.Collections.Dictionary DragData(ItemDrag drag)
        => new()
        {
            { "kind", "item" },
            { "item", drag.Item.Id },
            { "name", drag.Item.Name },
            { "drag", drag },
        };

    /// <summary>
    /// The floating copy under the cursor: the icon at native size held at the
    /// offset the item was grabbed at.
    /// </summary>
    public static Control DragPreview(ClassicAssets assets, ItemEntry item, Vector2 grabOffset)
    {
        // Both controls ignore the mouse so the preview never takes events from what lies beneath
        // it.
        var host = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        var picture = new ItemPicture { Assets = assets, Item = item,
                                         MouseFilter = Control.MouseFilterEnum.Ignore };
        picture.Size = IconSize(assets, item);
        // Shifting by the grab offset keeps the point the item was grabbed at under the cursor.
        picture.Position = -grabOffset;
        host.AddChild(picture);
        return host;
    }

    public partial class ItemPicture : Control
    {
        public ClassicAssets Assets;
        public ItemEntry Item;
        public override void _Draw()
        {
            if (Item == null) return;
            var area = new Rect2(Vector2.Zero, Size);
            ClassicItemArt.DrawIcon(this, Assets, Item, area, Colors.White);
            ClassicItemArt.DrawCount(this, Assets, ClassicItemArt.CountOf(Item), area);
        }
    }

    /// <summary>
    /// An item is unusable when any of its known requirements is unmet.
    /// </summary>
    public static bool Unusable(ItemEntry item)
    {
        var fields = item.Info;
        // An item without Info counts as usable.
        return fields != null && fields.Requirements.Any(r => !r.Met);
    }

    public static Color NameColor(ItemEntry item)
        => item.Identified ? Colors.White : new Color(0.6f, 0.7f, 1f);
}
