/*
 * Turns item data read from GFF structs into Item objects, including the items nested inside
 * containers. FromTemplate reads a full item struct, its property list and its ItemList. Each
 * ItemList entry goes to FromListEntry, which calls FromBlueprint or FromTemplate again, so bags
 * nest to any depth. Visual is static and builds a slot's appearance from the item's stored
 * Template and its light property.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Inventory;
using WelleDex.Game.Scripting;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;

namespace WelleDex.Game.Objects;

/// <summary>BIC/UTC inventory structs ("ItemList") and UTI templates → <see cref="Item"/>s. Items
/// inside a bag nest via the bag's own "ItemList".</summary>
public sealed class ItemFactory
{
    private readonly World _world;
    /// <summary>
    /// The world is used to read UTI resources and to register each nested child item.
    /// </summary>
    public ItemFactory(World world) => _world = world;

    /// <summary>
    /// The struct itself is kept as Template, which Visual later reads for model, color and armor
    /// part fields.
    /// </summary>
    public Item FromTemplate(GffStruct s)
    {
        Item it = new()
        {
            Template = s, Tag = s.GetString("Tag"), ResRef = s.GetString("TemplateResRef"),
            BaseItem = (int)s.GetInt("BaseItem"),
            StackSize = (int)Math.Max(1, s.GetInt("StackSize", 1)),
            Name = s.GetLocString("LocalizedName"),
            Description = s.GetLocString("DescIdentified").FirstString,
            Plot = s.GetInt("Plot") != 0,
        };
        it.Locals.LoadFrom(s);
        // Identified defaults to true when the field is absent.
        it.Identified = s.GetInt("Identified", 1) != 0;
        it.Stolen = s.GetInt("Stolen") != 0;
        it.Cursed = s.GetInt("Cursed") != 0;
        it.Charges = (int)s.GetInt("Charges");
        it.Cost = (int)s.GetInt("Cost");
        it.AddCost = (int)s.GetInt("AddCost");
        it.Droppable = s.GetInt("Dropable") != 0;
        it.Pickpocketable = s.GetInt("Pickpocketable") != 0;
        // ChanceAppear defaults to 100. When UsesPerDay is absent, it takes MaxUsesPerDay for the
        // property's cost table and value if that is positive, and 255 otherwise.
        foreach (GffStruct p in s.GetList("PropertiesList"))
            it.Properties.Add(new ItemProperty
            {
                Type = (int)p.GetInt("PropertyName"), SubType = (int)p.GetInt("Subtype"),
                CostTable = (int)p.GetInt("CostTable"), CostTableValue = (int)p.GetInt("CostValue"),
                Param1 = (int)p.GetInt("Param1"), Param1Value = (int)p.GetInt("Param1Value"),
                ChanceToAppear = (int)p.GetInt("ChanceAppear", 100), OnItem = true, DurationType = 2,
                UsesPerDay = (int)p.GetInt("UsesPerDay",
                    (int)WelleDex.Game.Inventory.InventorySystem.MaxUsesPerDay((int)p.GetInt("CostTable"), (int)p.GetInt("CostValue"))
                        is var mx && mx > 0 ? mx : 255),
                Useable = p.GetInt("Useable", 1) != 0, Tag = p.GetString("Tag"),
            });
        if (it.Properties.Count == 0) it.Identified = true; // nothing to identify
        // An entry that yields no item is skipped. Each child is registered with the world, given
        // this item's Id as Possessor, and added to its inventory.
        foreach (GffStruct entry in s.GetList("ItemList"))
        {
            Item? child = FromListEntry(entry);
            if (child == null) continue;
            _world.Register(child);
            child.Possessor = it.Id;
            it.Inventory.Add(child);
        }
        return it;
    }

    /// <summary>Instantiate a UTI blueprint by resref (UTC Equip_ItemList entries and placed items).</summary>
    public Item? FromBlueprint(string resref)
    {
        // A missing UTI resource gives null, and the caller decides what to do.
        GffStruct? s = _world.Resources.ReadGff(resref, ResType.Uti);
        if (s == null) return null;
        Item it = FromTemplate(s);
        // The requested resref is used only when the template's own TemplateResRef is empty.
        if (it.ResRef.Length == 0) it.ResRef = resref;
        return it;
    }

    /// <summary>BIC "Equip_ItemList"/"ItemList" entry → item. The entry carries an
    /// EquippedRes/InventoryRes resref (UTI blueprint) and/or local overrides of some fields
    /// a full UTI has; some resref-less entries inline a whole UTI struct (BaseItem present).
    /// A fresh item is always instantiated from the blueprint.</summary>
    public Item? FromListEntry(GffStruct entry)
    {
        Item? it = null;
        // EquippedRes is checked before InventoryRes and the first non-empty one wins. The loop
        // stops even if that blueprint fails to load, which leaves the inline path below as the
        // fallback.
        foreach (string r in new[] { "EquippedRes", "InventoryRes" })
        {
            string? res = entry.GetString(r);
            if (res is { Length: > 0 }) { it = FromBlueprint(res); break; }
        }

        // An inline struct is used only when no blueprint item was obtained and the entry has a
        // BaseItem field.
        if (it == null && entry.Has("BaseItem")) it = FromTemplate(entry);
        // The grid position is read only when the X field is present, and Y is read under the key
        // exactly as spelled.
        if (it != null && entry.Has("Repos_PosX"))
        {
            it.InvX = (int)entry.GetInt("Repos_PosX");
            it.InvY = (int)entry.GetInt("Repos_Posy");
        }
        // Only blueprint-based entries get these overrides, because FromTemplate already read the
        // flags from inline structs.
        if (it != null && !entry.Has("BaseItem"))
        {
            // Per-entry overrides of the blueprint's flags.
            if (entry.Has("Dropable")) it.Droppable = entry.GetInt("Dropable") != 0;
            if (entry.Has("Pickpocketable")) it.Pickpocketable = entry.GetInt("Pickpocketable") != 0;
        }

        return it;
    }

    public const int PropertyLight = 44; // ILR_PROP_NAME_LIGHT

    /// <summary>
    /// This order sets the index of each value in ItemVisual.Colors, from 0 to 5.
    /// </summary>
    public static readonly string[] ColorFields =
        ["Cloth1Color", "Cloth2Color", "Leather1Color", "Leather2Color", "Metal1Color", "Metal2Color"];
    /// <summary>
    /// Index 0 is empty so that each part number matches its array index, and the empty entry
    /// always yields 0.
    /// </summary>
    public static readonly string[] ArmorPartFields = ["", "ArmorPart_Neck", "ArmorPart_Torso", "ArmorPart_Pelvis", "ArmorPart_Belt",
        "ArmorPart_RShoul", "ArmorPart_LShoul", "ArmorPart_RBicep", "ArmorPart_LBicep", "ArmorPart_RFArm",
        "ArmorPart_LFArm", "ArmorPart_RHand", "ArmorPart_LHand", "ArmorPart_RThigh", "ArmorPart_LThigh",
        "ArmorPart_RShin", "ArmorPart_LShin", "ArmorPart_RFoot", "ArmorPart_LFoot", "ArmorPart_Robe"];

    /// <summary>An inventory slot's visual: resolved part/color fields plus any
    /// light among the item's properties.</summary>
    public static ItemVisual Visual(int slot, Item item)
    {
        GffStruct t = item.Template;
        // A light counts only if Param1Value is between 0 and 254, and the first such property
        // wins.
        ItemProperty? light = item.Properties.FirstOrDefault(p => p.Type == PropertyLight && p.Param1Value is >= 0 and < 255);
        // Without a light, the color is 0xFF and the level 0. The level is clamped to 0..254, so a
        // CostTableValue of 300 gives 254.
        return new ItemVisual
        {
            LightColor = light != null ? (byte)light.Param1Value : (byte)0xFF,
            LightLevel = light != null ? (byte)Math.Clamp(light.CostTableValue, 0, 254) : (byte)0,
            Slot = slot, BaseItem = item.BaseItem,
            ModelParts = [(ushort)CreatureFactory.Wide(t, "ModelPart1"), (ushort)CreatureFactory.Wide(t, "ModelPart2"), (ushort)CreatureFactory.Wide(t, "ModelPart3")],
            Colors = ColorFields.Select(f => (byte)t.GetInt(f)).ToArray(),
            ArmorParts = ArmorPartFields.Select(f => f.Length == 0 ? (ushort)0 : (ushort)CreatureFactory.Wide(t, f)).ToArray(),
        };
    }
}
