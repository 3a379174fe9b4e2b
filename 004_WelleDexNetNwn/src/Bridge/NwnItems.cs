using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Item dispatch surface for equip and unequip, the picked-up stack, open
/// containers, store items, and the items a player carries.
/// ToServer sends the packets, Emit stages JSON, Controlled names the
/// possessed creature, Position gives the drop point, NameOf looks up a
/// live object's name.
/// </summary>
public sealed record NwnInventoryHost(
    Action<NwnMessage> ToServer,
    Action<byte[]> Emit,
    Func<uint> Controlled,
    Func<Vector3> Position,
    Func<uint, string> NameOf);

/// <summary>
/// An item's name, art, classification, and UI data: the JSON the drag
/// ghost, the equip paper doll, the icon renderer, and the UI's item
/// adapter read off an item id.
/// </summary>
public static class NwnItems
{
    // base_item.2da rows.
    private const int BaseArmor = 16, BaseSpellScroll = 75;

    // itempropdef.2da rows: cast spell, the use-limitation range, and the
    // tool properties that make an item usable.
    private const int PropCastSpell = 15;

    /// <summary>
    /// Properties 62 through 66 inclusive go to requirements, not property lines. Cast spell and
    /// rows 55, 70 and 80 make an item usable.
    /// </summary>
    private const int PropUseLimitAlignmentGroup = 62, PropUseLimitTerrain = 66, PropThievesTools = 55, PropTrap = 70, PropHealersKit = 80;

    // EquipableSlots flags from base_item.2da.
    private const int SlotHead = 0x1, SlotBoots = 0x4, SlotArms = 0x8, SlotRightHand = 0x10, SlotCloak = 0x40;

    /// <summary>
    /// SlotRings spans two flag bits, 0x80 and 0x100; either one makes an item jewelry.
    /// </summary>
    private const int SlotRings = 0x180, SlotNeck = 0x200, SlotBelt = 0x400;

    /// <summary>
    /// An item's display name: its original name, by string ref or text,
    /// or its display name; empty when it has none.
    /// </summary>
    public static string Name(INwnBridgeData data, ItemAppearanceAndProps item)
    {
        // A null Name, or a kind not handled here, falls to the empty default.
        switch (item.Name?.Value)
        {
            case OriginalItemName n:
                return n.Name.IsStrRef ? data.Text(n.Name.StrRef, n.Name.Gender) : n.Name.Text;
            case DisplayItemName d:
                return d.Name;
            default:
                return "";
        }
    }

    /// <summary>
    /// One item's slots[] entry: inventory and equip panels, armor preview,
    /// shop rows. id is the item id, the drag ghost's identity for unequip
    /// and drop.
    /// </summary>
    public static JsonObject Entry(INwnBridgeData data, uint id, ItemAppearanceAndProps item, bool female)
    {
        var icon = new JsonArray();
        foreach (var layer in Icon(data, item, female)) icon.Add(layer);

        return new JsonObject
        {
            ["id"] = id, ["name"] = Name(data, item), ["baseItem"] = (int)item.BaseItemId,
            ["stack"] = Stack(item), ["icon"] = icon, ["identified"] = item.Identified,
            ["info"] = Info(data, item),
        };
    }

    // 2DA read safe on a missing table or column: "".
    private static string Cell(INwnBridgeData data, string table, int row, string column)
    {
        try
        {
            // The row bounds check runs before the lookup, so an out-of-range row returns ""
            // without reaching the catch.
            return row >= 0 && row < data.TwoDARowCount(table) ? data.TwoDA(table, row, column) : "";
        }
        catch (Exception e) when (e is ArgumentException or System.Collections.Generic.KeyNotFoundException or IndexOutOfRangeException)
        {
            return "";
        }
    }

    // A 2DA cell read as Int32; "****" and unparsable text take fallback.
    // Hex cells ("0x001D") parse as hex.
    private static int Int(INwnBridgeData data, string table, int row, string column, int fallback = 0)
    {
        string s = Cell(data, table, row, column);
        // "0x001D" parses as hex 29. A bare "0x" fails the parse and takes the fallback.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex) ? hex : fallback;
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
    }

    // Localized text by StrRef; a negative StrRef is the empty string.
    private static string Tlk(INwnBridgeData data, int strRef) =>
        strRef >= 0 ? data.Text((uint)strRef, 0) : "";

    /// <summary>
    /// base_item.2da EquipableSlots, zero for noneditems and absent rows.
    /// </summary>
    public static int EquipableSlots(INwnBridgeData data, int baseItem) =>
        Int(data, "baseitems", baseItem, "EquipableSlots", 0);

    /// <summary>
    /// base_item.2da StorePanel mapped to the UI's panel numbers: 0 stays 0,
    /// 1 becomes 4, 2 and 3 stay, anything else or a missing row is 1.
    /// </summary>
    public static int StorePanel(INwnBridgeData data, int baseItem) =>
        Int(data, "baseitems", baseItem, "StorePanel", 4) switch
        {
            0 => 0, 1 => 4, 2 => 2, 3 => 3, _ => 1,
        };

    /// <summary>
    /// The item's icon layers: a scroll's spell icon from iprp_spells, else
    /// art built from the base item's ItemClass by model type, else
    /// baseitems.DefaultIcon; empty when there is none.
    /// </summary>
    public static string[] Icon(INwnBridgeData data, ItemAppearanceAndProps item, bool female)
    {
        int baseItem = (int)item.BaseItemId;
        // A scroll shows its cast-spell property's spell icon when that
        // resource exists.
        if (baseItem == BaseSpellScroll)
        {
            // Only the first cast-spell property chooses the icon. Without it, or when its icon
            // resource is absent, the scroll falls through to its class art.
            var cast = item.Properties.FirstOrDefault(p => p.Name == PropCastSpell);
            string spell = cast == null ? "" : Cell(data, "iprp_spells", cast.Subtype, "Icon").ToLowerInvariant();
            if (spell is { Length: > 0 } && data.HasResource(spell, 3))
                return [spell];
        }
        string itemClass = Cell(data, "baseitems", baseItem, "ItemClass").ToLowerInvariant();
        string def = Cell(data, "baseitems", baseItem, "DefaultIcon").ToLowerInvariant();
        if (itemClass.Length == 0)
            return def.Length > 0 ? [def] : [];
        switch (item.ModelData?.Value)
        {
            case CompositeModel c:
                // Parts are padded to three digits: ItemClass "abc" with parts 1, 2 and 3 gives
                // "iabc_b_001", "iabc_m_002" and "iabc_t_003".
                return [$"i{itemClass}_b_{c.Part1:000}", $"i{itemClass}_m_{c.Part2:000}",
                        $"i{itemClass}_t_{c.Part3:000}"];
            case ArmorModel a:
            {
                // The robe part's parts_robe row decides which layers it hides.
                int robe = At(a.Parts, 18);
                // Indices below 6 read Palette; from 6 up, PalettePerPart is addressed six entries
                // per part, so index 20 reads part 2, entry 2. An entry past either list reads
                // 255. A robe column counts only when its cell is exactly 1.
                string[] layers = ArmourIcon.Layers(female, i => i switch
                {
                    >= 6 => (i - 6) / 6 >= a.PalettePerPart.Count || (i - 6) % 6 >= a.PalettePerPart[(i - 6) / 6].Count ? 255 : a.PalettePerPart[(i - 6) / 6][(i - 6) % 6],
                    _ => At(a.Palette, i),
                }, i => At(a.Parts, i), name => data.HasResource(name, 6),
                    column => Int(data, "parts_robe", robe, column) == 1);
                // When ArmourIcon yields no layers, DefaultIcon is used in their place.
                return layers.Length > 0 ? layers : [def];
            }
            case LayeredModel l:
                return Layered(data, $"i{itemClass}_{l.Part1:000}", l.Palette);
            case SimpleModel s:
                return [$"i{itemClass}_{s.Part1:000}"];
        }
        return def.Length > 0 ? [def] : [];
    }

    // An out-of-range index reads 0.
    private static int At<T>(IReadOnlyList<T> list, int index) where T : IConvertible =>
        index >= 0 && index < list.Count ? list[index].ToInt32(CultureInfo.InvariantCulture) : 0;

    // A palettized icon: when the PLT exists it becomes an iconplt entry
    // carrying the palette's six channels as hex, else the bare resref.
    private static string[] Layered(INwnBridgeData data, string resref, IReadOnlyList<byte> palette)
    {
        bool Tintable(string r) => data.HasResource(r, 6) ||
            data.HasResource(r, 3) || data.HasResource(r, 2033);
        // Without art of its own, the resref falls back to its "m_"
        // variant when that PLT exists.
        if (!Tintable(resref))
        {
            int cut = resref.LastIndexOf('_');
            // The "m_" goes in after the last underscore, so "iabc_005" becomes "iabc_m_005". An
            // underscore at index 0, or none at all, leaves no fallback.
            string fallback = cut > 0 ? resref.Insert(cut + 1, "m_") : "";
            if (cut > 0 && data.HasResource(fallback, 6))
                resref = fallback;
        }
        // Only a PLT becomes an iconplt entry. Art that passed Tintable under another resource
        // type is returned as the bare resref.
        if (!data.HasResource(resref, 6))
            return [resref];
        // Bytes 6, 7, 4, 5, 2 and 3 take palette entries 0 to 5 in that order, each clamped to
        // 0..175; bytes 0, 1, 8 and 9 stay zero. A palette of 1, 2, 3, 4, 5, 6 gives
        // "00000506030401020000".
        var channels = new byte[10];
        int[] columns = [6, 7, 4, 5, 2, 3];
        for (int i = 0; i < columns.Length; i++)
            channels[columns[i]] = (byte)Math.Clamp(At(palette, i), 0, 175);
        return ["iconplt:" + resref + ":" + Convert.ToHexString(channels)];
    }

    /// <summary>
    /// The item-info sidebar's data: what the bridge reads from the tables
    /// and item state alone.
    /// </summary>
    public static JsonObject Info(INwnBridgeData data, ItemAppearanceAndProps item)
    {
        int baseItem = (int)item.BaseItemId;
        // The base item's localized name, else its label.
        string type = Tlk(data, Int(data, "baseitems", baseItem, "Name", -1));
        if (type.Length == 0)
            type = Cell(data, "baseitems", baseItem, "label");
        string category = Category(data, baseItem);
        int slots = EquipableSlots(data, baseItem);

        // Damage dice, damage type and critical range for weapons and ammo.
        string damage = "", damageType = "", critical = "";
        if (category is "weapon" or "ammo")
        {
            int dice = Int(data, "baseitems", baseItem, "NumDice"), die = Int(data, "baseitems", baseItem, "DieToRoll");
            // Both dice and die must be positive; otherwise damage, damage type and critical all
            // stay empty.
            if (dice > 0 && die > 0)
            {
                damage = $"{dice}d{die}";
                damageType = Int(data, "baseitems", baseItem, "WeaponType") switch
                {
                    1 => "Piercing", 2 => "Bludgeoning", 3 => "Slashing",
                    4 => "Piercing / Slashing", 5 => "Bludgeoning / Piercing", _ => "",
                };
                int threat = Math.Max(1, Int(data, "baseitems", baseItem, "CritThreat", 1));
                int mult = Math.Max(2, Int(data, "baseitems", baseItem, "CritHitMult", 2));
                // CritThreat 1 gives "20 / ×2", and CritThreat 3 with CritHitMult 3 gives "18–20 /
                // ×3". Missing cells still yield at least a threat of 1 and ×2.
                critical = (threat > 1 ? $"{21 - threat}–20" : "20") + $" / ×{mult}";
            }
        }

        // Armor summary from armor.2da by its AC; shields from
        // base_item.2da, CheckPenalty negated.
        JsonObject? armor = null;
        // ac stays -1 for non-armor items and for armor without an ArmorValue. For armor, -1
        // selects the cloth inventory sound.
        int ac = -1;
        if (baseItem == BaseArmor && item.ArmorValue is { } av)
        {
            ac = av;
            // A DEXBONUS of 100 or more, or a missing cell, is sent as maxDex -1, the same value
            // shields send.
            int dex = Int(data, "armor", av, "DEXBONUS", 100);
            armor = new JsonObject
            {
                ["weight"] = av == 0 ? "Clothing" : av <= 3 ? "Light" : av <= 5 ? "Medium" : "Heavy",
                ["maxDex"] = dex >= 100 ? -1 : dex,
                ["checkPenalty"] = Int(data, "armor", av, "ACCHECK"),
                ["spellFailure"] = Int(data, "armor", av, "ARCANEFAILURE%"),
            };
        }
        else if (category == "shield")
        {
            ac = Int(data, "baseitems", baseItem, "BaseAC");
            armor = new JsonObject
            {
                ["weight"] = "Shield",
                ["maxDex"] = -1,
                ["checkPenalty"] = -Math.Abs(Int(data, "baseitems", baseItem, "ArmorCheckPen")),
                ["spellFailure"] = Int(data, "baseitems", baseItem, "ArcaneSpellFailure"),
            };
        }

        // Property lines split at the use-limitation range of
        // itempropdef.2da; unidentified items list none, while usability
        // scans all of them.
        var lines = new JsonArray();
        var restrictions = new JsonArray();
        bool usable = false;
        foreach (ItemPropertyEntry p in item.Properties)
        {
            // This check runs before the Identified skip, so an unidentified item still reports
            // usable even though it lists no property lines.
            if (p.Name is PropCastSpell or PropThievesTools or PropTrap or PropHealersKit)
                usable = true;
            if (!item.Identified)
                continue;
            string text = PropertyText(data, p);
            if (text.Length == 0)
                continue;
            // Every requirement is sent as met.
            if (p.Name is >= PropUseLimitAlignmentGroup and <= PropUseLimitTerrain)
                restrictions.Add(new JsonObject { ["text"] = text, ["met"] = true });
            else
                lines.Add(new JsonObject { ["text"] = text, ["bad"] = false, ["temporary"] = false });
        }

        int charges = Int(data, "baseitems", baseItem, "ChargesStarting");
        // Uses are reported only when the base item starts with charges and the item carries at
        // least one uses entry. A null first entry reads 0; anything else is -1.
        int uses = charges > 0 && item.UsesLeft is { UseableProperties: > 0, Uses.Count: > 0 } left
            ? left.Uses[0] ?? 0
            : -1;

        // The type name drops trailing stars and spaces.
        return new JsonObject
        {
            ["type"] = type.TrimEnd('*', ' '), ["category"] = category,
            // baseitems.StorePanel, the item's store panel.
            ["panel"] = StorePanel(data, baseItem),
            // The inventory sound: by AC for armor, else by the base
            // item's InvSoundType.
            ["inventorySound"] = InventorySound(data, baseItem, ac),
            ["damage"] = damage, ["damageType"] = damageType, ["critical"] = critical,
            ["ac"] = ac, ["armor"] = armor, ["properties"] = lines, ["requirements"] = restrictions,
            ["charges"] = uses,
            ["weight"] = Weight(data, item),
            ["value"] = item.Identified ? (int)Math.Min(item.Cost, int.MaxValue) : -1,
            ["plot"] = false, ["stolen"] = item.Stolen, ["cursed"] = item.Cursed,
            ["usable"] = usable,
            ["maxStack"] = Math.Max(1, Int(data, "baseitems", baseItem, "Stacking", 1)),
            ["width"] = Math.Max(1, Int(data, "baseitems", baseItem, "InvSlotWidth", 1)),
            ["height"] = Math.Max(1, Int(data, "baseitems", baseItem, "InvSlotHeight", 1)),
            // base_item.2da's EquipableSlots flags.
            ["slots"] = slots,
        };
    }

    /// <summary>An item's weight in tenths of a pound: armor.2da WEIGHT
    /// for armor with an AC, else base_item.2da TenthLBS, multiplied by
    /// the stack; tenths, so the UI renders /10 with one decimal.</summary>
    public static int Weight(INwnBridgeData data, ItemAppearanceAndProps item)
    {
        int baseItem = (int)item.BaseItemId;
        int tenths = baseItem == BaseArmor && item.ArmorValue is { } av
            ? Int(data, "armor", av, "WEIGHT")
            : Int(data, "baseitems", baseItem, "TenthLBS");
        // Clamped into int range.
        return (int)Math.Clamp((long)tenths * Stack(item), int.MinValue, int.MaxValue);
    }

    // The stack size, never below 1; shared by the Weight arithmetic and
    // the stack field.
    public static int Stack(ItemAppearanceAndProps item) => (int)Math.Clamp(item.StackSize, 1u, int.MaxValue);

    /// <summary>
    /// The inventory sound: armor picks it by AC (cloth up to 1, leather
    /// up to 3, chain up to 5, plate above), other items read
    /// inventorysnds by baseitems.InvSoundType.
    /// </summary>
    private static string InventorySound(INwnBridgeData data, int baseItem, int ac) =>
        baseItem == BaseArmor
            ? ac switch { <= 1 => "it_sellarenlcloth", <= 3 => "it_armorleather", <= 5 => "it_armorchain", _ => "it_armorplate" }
            : Cell(data, "inventorysnds", Int(data, "baseitems", baseItem, "InvSoundType", -1), "InventorySound");

    /// <summary>
    /// The item's category from base_item.2da: container, armor, jewelry,
    /// apparel, weapon, shield, ammo, consumable or misc.
    /// </summary>
    public static string Category(INwnBridgeData data, int b)
    {
        // The order of these tests decides the result: Container wins over everything, then armor,
        // then equip slots, and only then the Category column. An item with a ring or neck slot is
        // jewelry whatever its Category says.
        if (b < 0 || b >= data.TwoDARowCount("baseitems"))
            return "misc";
        if (Int(data, "baseitems", b, "Container") == 1)
            return "container";
        if (b == BaseArmor)
            return "armor";
        int slots = EquipableSlots(data, b);
        if ((slots & (SlotRings | SlotNeck)) != 0)
            return "jewelry";
        if ((slots & (SlotHead | SlotCloak | SlotBoots | SlotArms | SlotBelt)) != 0)
            return "apparel";
        // Category 8 counts as a weapon only with a weapon type, a right-hand
        // slot, and a WeaponWield other than 9.
        bool wieldable = Int(data, "baseitems", b, "WeaponType") > 0 && (slots & SlotRightHand) != 0 &&
            Int(data, "baseitems", b, "WeaponWield") != 9;
        return Int(data, "baseitems", b, "Category") switch
        {
            1 or 2 or 7 => "weapon", 3 => "shield", 6 => "ammo",
            8 => wieldable ? "weapon" : "consumable",
            9 or 10 or 11 or 15 or 19 => "consumable",
            _ => "misc",
        };
    }

    // One itempropdef.2da line: the property's name, from GameStrRef, else
    // Name, else its Label, followed by its subtype, cost value and
    // parameter clauses, each read from the Name column of its own 2DA.
    public static string PropertyText(INwnBridgeData data, ItemPropertyEntry p)
    {
        int name = p.Name;
        // Rows past the end of itempropdef produce no line, so the item shows nothing for them.
        if (name >= data.TwoDARowCount("itempropdef"))
            return "";
        int nameStrRef = Int(data, "itempropdef", name, "GameStrRef", -1);
        if (nameStrRef < 0)
            nameStrRef = Int(data, "itempropdef", name, "Name", -1);
        var parts = new List<string>
        {
            nameStrRef >= 0 ? Tlk(data, nameStrRef) : Cell(data, "itempropdef", name, "Label"),
        };
        string sub = Cell(data, "itempropdef", name, "SubTypeResRef");
        if (sub.Length > 0)
            parts.Add(Sub(data, sub, p.Subtype));
        int costTable = Int(data, "itempropdef", name, "CostTableResRef", -1);
        // A cost table row of 0 counts as no cost table, while Param1ResRef accepts row 0.
        if (costTable > 0)
            parts.Add(Sub(data, Cell(data, "iprp_costtable", costTable, "Name"), p.CostTableValue));
        // A Param1 of 0xFF carries no parameter.
        int param = Int(data, "itempropdef", name, "Param1ResRef", -1);
        // The param table is used only when itempropdef names one and the item's Param1 is not
        // 0xFF.
        if (param >= 0 && p.Param1 != 0xFF)
        {
            string resref = Cell(data, "iprp_paramtable", param, "TableResRef");
            if (resref.Length > 0)
                parts.Add(Sub(data, resref, p.Param1));
        }
        // Empty clauses are dropped, so a missing subtype or cost leaves no double space.
        return string.Join(" ", parts.Where(s => s.Length > 0));
    }

    /// <summary>
    /// The table name is lowercased before lookup; an empty name yields "".
    /// </summary>
    private static string Sub(INwnBridgeData data, string table, int row) =>
        table.Length > 0
            ? Tlk(data, Int(data, table.ToLowerInvariant(), row, "Name", -1))
            : "";
}
