using System.Globalization;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Inventory;

/// <summary>
/// The static rules of an item kind, read from its baseitems.2da row and the tables it points to:
/// equippable slots, weapon handling, inventory footprint, weight, armor class and value.
/// </summary>
public sealed class ItemRules
{
    public enum SpellItemStyle
    {
        Ordinary,
        Potion,
        Scroll,
        CraftedScroll
    }

    /// <summary>
    /// How a spell-bearing item is presented, read from its base item alone.
    /// </summary>
    public static SpellItemStyle SpellStyle(int baseItem) => baseItem switch
    {
        49 or 104 => SpellItemStyle.Potion,
        SpellScrollBaseItem => SpellItemStyle.Scroll,
        105 => SpellItemStyle.CraftedScroll,
        _ => SpellItemStyle.Ordinary
    };

    public static bool IsPotion(int baseItem) => SpellStyle(baseItem) == SpellItemStyle.Potion;

    public const int BaseItemInvalid = 256;
    public const int BaseItemArmor = 16;
    public const int BaseItemGold = 76;
    public const int PropAcBonus = 1;
    public const int PropEnhancement = 6;
    public const int PropCastSpell = 15;
    public const int PropWeightReduction = 11;
    public const int PropAttackBonus = 56;
    public const int PropContainerWeight = 32;
    public const int PropWeightIncrease = 81;
    public const int DurationPermanent = 2;

    /// <summary>The base item of a spell scroll.</summary>
    public const int SpellScrollBaseItem = 75;

    private const int PropDamageBonus = 16;

    public ItemRules(World world)
    {
        _world = world;
    }

    private readonly World _world;

    private TwoDA BaseItems => _world.Resources.TwoDA("baseitems");
    /// <summary>
    /// A row counts only when it lies inside the table and has a non-empty label; every lookup that
    /// checks it falls back to a default for any other row.
    /// </summary>
    private bool Valid(int baseItem) => baseItem >= 0 && baseItem < BaseItems.RowCount && BaseItems.Get(baseItem, "label").Length > 0;

    /// <summary>How many of one item a single inventory cell holds; non-stacking items hold one.</summary>
    public int MaxStack(int baseItem) => Valid(baseItem) ? Math.Max(1, BaseItems.GetInt(baseItem, "Stacking", 1)) : 1;

    /// <summary>The EquipSlot mask a baseitems row declares; zero leaves the item equippable nowhere.</summary>
    public int EquipableSlots(int baseItem)
    {
        if (!Valid(baseItem)) return 0;
        string value = BaseItems.Get(baseItem, "EquipableSlots");
        // NumberStyles.HexNumber rejects a 0x prefix, so it is cut first; a value that still fails
        // to parse gives zero slots.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value[2..];
        return int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int slots) ? slots : 0;
    }

    /// <summary>Whether the item's base type is a container that may carry other items.</summary>
    public bool IsContainer(int baseItem) => Valid(baseItem) && BaseItems.GetInt(baseItem, "Container", 0) == 1;

    /// <summary>Whether the item is ranged gear — an empty RangedWeapon column means melee.</summary>
    public bool IsRangedWeapon(int baseItem) => Valid(baseItem) && !BaseItems.IsEmpty(baseItem, "RangedWeapon");

    /// <summary>A weapon's weapons.2da row; zero (none) for gear that isn't a weapon.</summary>
    public int WeaponType(int baseItem) => Valid(baseItem) ? BaseItems.GetInt(baseItem, "WeaponType", 0) : 0;

    /// <summary>A weapon's wield column; 9 marks a shield.</summary>
    public int WeaponWield(int baseItem) => Valid(baseItem) ? BaseItems.GetInt(baseItem, "WeaponWield", 0) : 0;

    /// <summary>A weapon's size category, the unit its wielder's size is compared in.</summary>
    public int WeaponSize(int baseItem) => Valid(baseItem) ? BaseItems.GetInt(baseItem, "WeaponSize", 0) : 0;

    /// <summary>Whether the item is a weapon that may go in the right hand; shields (wield 9) are not.</summary>
    public bool IsWeapon(int baseItem)
        => Valid(baseItem) && WeaponType(baseItem) > 0
        && (EquipableSlots(baseItem) & BaseItemArmor) != 0
        && WeaponWield(baseItem) != 9;

    /// <summary>
    /// Whether a wielder may use the weapon: its size must be at most one step above and at most
    /// two steps below the creature's own.
    /// </summary>
    public bool FitsWielder(int baseItem, int creatureSize)
        => !IsWeapon(baseItem)
           || (WeaponSize(baseItem) <= creatureSize + 1 && WeaponSize(baseItem) >= creatureSize - 2);

    /// <summary>
    /// Whether a weapon takes both hands: wield types 4–6 and 8, or a weapon larger than its
    /// wielder (counted as at least size 1).
    /// </summary>
    public bool IsTwoHanded(int baseItem, int creatureSize)
    {
        if (!IsWeapon(baseItem)) return false;
        int wield = WeaponWield(baseItem);
        if (wield is 4 or 5 or 6 or 8) return true;
        // A wielder of size 0 counts as size 1, so a size-1 weapon stays one-handed for it; a
        // size-3 weapon in a size-2 wielder's hand takes both hands.
        return WeaponSize(baseItem) > Math.Max(1, creatureSize);
    }

    /// <summary>
    /// Mean damage per hit with the item: its own dice, its enhancement and the average of its
    /// damage bonus properties.
    /// </summary>
    public float AverageDamage(Objects.Item item)
    {
        if (!Valid(item.BaseItem)) return 0;
        int n = BaseItems.GetInt(item.BaseItem, "NumDice", 0);
        int s = BaseItems.GetInt(item.BaseItem, "DieToRoll", 0);
        // This is the mean of n dice with s sides; the 2f divisor keeps the half, so 1d6 gives 3.5
        // and 2d6 gives 7.
        float sum = n * (s + 1) / 2f;
        sum += Enhancement(item);
        foreach (ItemProperty property in item.Properties)
            if (property.Type == PropDamageBonus) sum += DamageCost(property.CostTableValue);
        return sum;
    }

    /// <summary>
    /// Cost values 6 to 14 map to fixed averages, 5 and below count as flat damage, and anything
    /// above 14 counts as the value minus 10, so 16 gives 6.
    /// </summary>
    private static float DamageCost(int costValue) => costValue switch
    {
        6 => 3.5f,
        7 => 7f,
        8 => 10.5f,
        9 => 14f,
        10 => 6f,
        11 => 4.5f,
        12 => 4f,
        13 => 9f,
        14 => 5.5f,
        _ when costValue <= 5 => costValue,
        _ => costValue - 10f
    };

    public int Enhancement(Objects.Item item)
    {
        // Starting at zero ignores negative values, and several enhancement properties give the
        // highest one, not their sum.
        int value = 0;
        foreach (ItemProperty property in item.Properties)
            if (property.Type == PropEnhancement) value = Math.Max(value, property.CostTableValue);
        return value;
    }

    /// <summary>
    /// Whether an item property type applies to a base item, read from the itemprops.2da column
    /// the base item's PropColumn names. Base items without a usable column allow everything.
    /// </summary>
    public bool AllowsProperty(int baseItem, int type)
    {
        TwoDA table = _world.Resources.TwoDA("itemprops");
        // An unknown property type is never allowed, and it is checked before the base item.
        if (type < 0 || type >= table.RowCount) return false;
        // Only the row range is checked, not the label, so an unlabelled row still reads its
        // PropColumn; a value that is not an integer allows everything.
        if (baseItem < 0 || baseItem >= BaseItems.RowCount
            || !int.TryParse(BaseItems.Get(baseItem, "PropColumn"), out int column))
            return true;
        // PropColumn is a position in the itemprops column list; a position outside that list
        // allows nothing.
        return column >= 0 && column < table.Columns.Length && table.GetInt(type, table.Columns[column], 0) == 1;
    }

    /// <summary>Grid footprint by base item (width, height in cells).</summary>
    public (int w, int h) Footprint(int baseItem)
        => Valid(baseItem)
            ? (Math.Max(1, BaseItems.GetInt(baseItem, "InvSlotWidth", 1)), Math.Max(1, BaseItems.GetInt(baseItem, "InvSlotHeight", 1)))
            : (1, 1);

    /// <summary>Cells one item of a base occupies in the inventory grid.</summary>
    public int Cells(int baseItem)
    {
        if (!Valid(baseItem)) return 1;
        // Each side counts as at least one cell, so a 2 by 3 item takes 6 cells and a 0 by 0 row
        // takes 1.
        return Math.Max(1, BaseItems.GetInt(baseItem, "InvSlotWidth", 1))
               * Math.Max(1, BaseItems.GetInt(baseItem, "InvSlotHeight", 1));
    }

    /// <summary>The store panel a base item is listed on.</summary>
    public int StorePanel(int baseItem)
    {
        if (!Valid(baseItem)) return 1;
        // The column value is remapped: 1 goes to panel 4, while 0, 2 and 3 keep their number.
        // Everything else, including the default 4 for a missing column, goes to panel 1.
        return BaseItems.GetInt(baseItem, "StorePanel", 4) switch
        {
            0 => 0,
            1 => 4,
            2 => 2,
            3 => 3,
            _ => 1
        };
    }

    /// <summary>
    /// Inventory sound for an item — armor by its base armor class, everything else by the base
    /// item's InvSoundType column.
    /// </summary>
    public string? InventorySound(Objects.Item item)
    {
        if (item.BaseItem == BaseItemArmor)
        {
            int ac = BaseAC(item);
            // Bands by base armor class are 0–1 cloth, 2–3 leather, 4–5 chain, and 6 and up plate.
            return ac <= 1 ? "it_sellarenlcloth" : ac <= 3 ? "it_armorleather" : ac <= 5 ? "it_armorchain" : "it_armorplate";
        }

        int type = BaseItems.GetInt(item.BaseItem, "InvSoundType", -1);
        return _world.Resources.TwoDA("inventorysnds").Get(type, "InventorySound");
    }

    /// <summary>
    /// An item's base armor class. Armor reads it from the parts_chest row of its torso part;
    /// other items from the BaseAC column of baseitems.2da.
    /// </summary>
    public int BaseAC(Objects.Item item)
    {
        if (item.BaseItem == BaseItemArmor)
        {
            // The torso part number stored on the template is the parts_chest row; its ACBONUS is
            // a float truncated toward zero.
            int torso = (int)Objects.CreatureFactory.Wide(item.Template, "ArmorPart_Torso");
            return (int)_world.Resources.TwoDA("parts_chest").GetFloat(torso, "ACBONUS");
        }

        return Valid(item.BaseItem) ? BaseItems.GetInt(item.BaseItem, "BaseAC", 0) : 0;
    }

    /// <summary>Armor class the item grants when worn: its base armor class plus any AC bonus properties.</summary>
    public int ACValue(Objects.Item item)
    {
        int value = BaseAC(item);
        // AC bonus properties are summed, unlike Enhancement, which keeps only the highest.
        foreach (ItemProperty property in item.Properties)
            if (property.Type == PropAcBonus) value += property.CostTableValue;
        return value;
    }

    /// <summary>Item weight in tenths of a pound, weight properties and contents included.</summary>
    public int WeightTenths(Objects.Item item) => WeightTenths(item, 0);

    private int WeightTenths(Objects.Item item, int depth)
    {
        // Armor takes its weight from its base armor class row in armor.2da rather than from
        // baseitems.
        float weight = item.BaseItem == BaseItemArmor
            ? _world.Resources.TwoDA("armor").GetInt(BaseAC(item), "WEIGHT")
            : Valid(item.BaseItem) ? BaseItems.GetInt(item.BaseItem, "TenthLBS") : 0;
        float contentsReduction = 0;

        // Only the strongest weight reduction applies.
        float multiplier = 1f;
        foreach (ItemProperty property in item.Properties)
        {
            if (property.Type == PropWeightReduction)
            {
                // The multiplier starts at 1, so factors above 1 never raise the weight.
                multiplier = Math.Min(multiplier, CostTableFloat(property, "Value", 1));
            }
            else if (property.Type == PropWeightIncrease)
            {
                // Increases are added before the multiplier, so a reduction also scales them.
                weight += _world.Resources.TwoDA("iprp_weightinc").GetInt(property.Param1Value, "Value");
            }
            else if (property.Type == PropContainerWeight)
            {
                // Only the strongest container reduction counts.
                contentsReduction = Math.Max(contentsReduction, CostTableFloat(property, "Value", 0));
            }
        }

        weight *= multiplier;
        // A weight override replaces the computed unit weight, properties included, but stack size
        // and contents still apply.
        if (item.WeightOverride >= 0) weight = item.WeightOverride;
        // The float weight is truncated before the stack multiply: 25 tenths at a 0.8 multiplier
        // give 20, and a stack of 3 gives 60.
        long total = (long)weight * Math.Max(1, item.StackSize);
        // Nesting deeper than four levels is counted without its contents, which bounds the
        // recursion.
        if (item.Inventory.Count > 0 && depth < 4)
        {
            // Contents are reduced by the container's reduction fraction, clamped to 0..1.
            long contents = item.Inventory.Sum(i => (long)WeightTenths(i, depth + 1));
            // With 100 tenths inside and a 0.4 reduction, 100 − 40 = 60 is added.
            total += contents - (long)(contents * Math.Clamp(contentsReduction, 0, 1));
        }

        // Sums run in long, so a large stack or heavy contents clamp at int.MaxValue instead of
        // wrapping.
        return (int)Math.Min(int.MaxValue, total);
    }

    private float CostTableFloat(ItemProperty p, string column, float fallback)
    {
        int table = _world.Resources.TwoDA("itempropdef").GetInt(p.Type, "CostTableResRef");
        TwoDA tables = _world.Resources.TwoDA("iprp_costtable");
        // Row 0, or a row past the end of iprp_costtable, means there is no cost table, so the
        // fallback is returned.
        if (table <= 0 || table >= tables.RowCount) return fallback;
        return _world.Resources.TwoDA(tables.Get(table, "Name")).GetFloat(p.CostTableValue, column, fallback);
    }

    /// <summary>A creature's total carried weight in tenths of a pound — gear on its slots included.</summary>
    public int CarriedTenths(Objects.Creature c)
        => (int)Math.Min(int.MaxValue, c.Inventory.Sum(i => (long)WeightTenths(i))
                                       + Rules.EffectSystem.OwnEquipment(c).Sum(kv => (long)WeightTenths(kv.Value)));

    /// <summary>The strength score the encumbrance table is read with.</summary>
    public int CarryStrength(Objects.Creature c)
        => Rules.CreatureRules.AbilityScore(_world, c, Rules.NwRules.AbilityStr,
            false, true, true, true);

    /// <summary>
    /// Carried-weight encumbrance level — 0 normal, 1 over the normal limit, 2 over the heavy
    /// limit — read from the encumbrance.2da row for the creature's carrying strength.
    /// </summary>
    public int Encumbrance(Objects.Creature c)
    {
        TwoDA table = _world.Resources.TwoDA("encumbrance");
        // A strength past the table's end reads its last row; an empty table reads row 0.
        int strength = Math.Clamp(CarryStrength(c), 0, Math.Max(0, table.RowCount - 1));
        int carried = CarriedTenths(c);
        // A missing limit defaults to int.MaxValue, so that level is never reached.
        int normal = table.GetInt(strength, "Normal", int.MaxValue);
        int heavy = table.GetInt(strength, "Heavy", int.MaxValue);
        // Limits are exclusive, so carrying exactly the normal limit stays at level 0.
        return carried > heavy ? 2 : carried > normal ? 1 : 0;
    }

    /// <summary>The item's value in gold for its whole stack.</summary>
    public int GoldValue(Objects.Item item)
    {
        // A held value is reused only while the world time still equals the time it was stored.
        if (item.HeldValue is { } held && item.HeldAt == _world.Time) return held;
        if (item.Plot || IsCreatureItem(item.BaseItem)) return 0;

        int maxStack = MaxStack(item.BaseItem);
        // A base value override replaces the computed unit value; the added cost counts only once
        // the item is identified.
        long basePrice = (item.BaseValueOverride ?? (long)UnitValue(item, item.Identified))
                         + (item.Identified ? item.AddCost : 0);
        // The floor of 1 applies to a full stack, and multiplying before dividing keeps precision.
        // Unit price 10 with a max stack of 50 gives 500, so a stack of 7 gives 500 × 7 / 50 = 70;
        // a unit price of 0 gives 1 × 7 / 50 = 0.
        long value = Math.Max(1, basePrice * maxStack);
        return (int)Math.Clamp(value * Math.Max(1, item.StackSize) / maxStack, 0, int.MaxValue);
    }

    /// <summary>
    /// Whether a base item is creature gear: equippable only in the creature slots.
    /// </summary>
    public bool IsCreatureItem(int baseItem)
    {
        int slots = EquipableSlots(baseItem);
        // A zero mask is not creature gear, and any set bit outside 0x3C000 also rules it out.
        return (slots & 0x3C000) != 0 && (slots & ~0x3C000) == 0;
    }

    /// <summary>
    /// Unit value in gold: the base cost (from armor.2da for armor) times the ItemMultiplier
    /// column, plus, when properties count, the squared sums of positive and negative property
    /// costs and the cast-spell property costs.
    /// </summary>
    public double UnitValue(Objects.Item item, bool includeProperties)
    {
        if (!Valid(item.BaseItem)) return 0;
        float baseCost = item.BaseItem == BaseItemArmor
            ? _world.Resources.TwoDA("armor").GetFloat(BaseAC(item), "COST")
            : BaseItems.GetFloat(item.BaseItem, "BaseCost", 0);
        float multiplier = BaseItems.GetFloat(item.BaseItem, "ItemMultiplier", 0);
        // Without properties the value is the truncated product, never below zero.
        if (!includeProperties) return Math.Max(0, (int)(baseCost * multiplier));

        float additiveSum = 0, subtractiveSum = 0, biggest = 0, second = 0, discounted = 0;
        // The first pricing stores the current charges on the item, and later pricing uses that
        // stored count.
        int charges = item.PricedCharges ??= item.Charges;
        // Removed properties still count toward the price while the world time equals HeldAt.
        IEnumerable<ItemProperty> all = item.RemovedProperties is { } manifold && item.HeldAt == _world.Time
            ? manifold.Concat(item.Properties) : item.Properties;
        foreach (ItemProperty p in all)
        {
            // Only permanent properties are priced.
            if (p.DurationType != DurationPermanent) continue;
            float cost = PropertyCost(p);
            if (p.Type == PropCastSpell)
            {
                // Charge-limited cast-spell properties scale with the item's charges.
                int usage = p.CostTableValue;
                // Usage values 2 to 6 are scaled by the charge multiplier for the stored charge
                // count.
                if (usage is >= 2 and <= 6) cost *= NwnxTweaks.Of(_world).ChargeCostMultiplier(charges);

                // The highest cast-spell cost counts in full and the second at 0.75. Every other
                // one, including a highest one that gets displaced, counts at half: costs 10, 20
                // and 5 in that order give 20 + 5 × 0.75 + 10 × 0.5 = 28.75, truncated to 28.
                if (cost > biggest)
                {
                    discounted += biggest * 0.5f;
                    biggest = cost;
                }
                else if (cost > second)
                {
                    discounted += second * 0.5f;
                    second = cost;
                }
                else discounted += cost * 0.5f;
            }
            else if (cost >= 0) additiveSum += cost;
            else subtractiveSum -= cost;
        }

        // Each sum is squared, scaled by 1000 and truncated on its own; positive costs summing to
        // 0.5 add 250, and negative ones summing to 0.5 remove 250.
        int additive = (int)(1000 * (additiveSum * additiveSum)) - (int)(1000 * (subtractiveSum * subtractiveSum));
        int max = (int)(biggest + second * 0.75f + discounted);
        // The whole sum is scaled by ItemMultiplier and floored at zero.
        return Math.Max(0, (int)((baseCost + additive + max) * multiplier));
    }

    /// <summary>An itempropdef row's cost for its current subtype — base table times the cost-value table.</summary>
    public float PropertyCost(ItemProperty p)
    {
        TwoDA defs = _world.Resources.TwoDA("itempropdef");
        if (p.Type < 0 || p.Type >= defs.RowCount) return 0;
        float baseCost = 0;
        // A Cost on the itempropdef row takes precedence. Otherwise the subtype table's Cost for
        // the property's subtype is used, and zero when there is neither.
        if (!defs.IsEmpty(p.Type, "Cost")) baseCost = defs.GetFloat(p.Type, "Cost", 0);
        else
        {
            string sub = defs.Get(p.Type, "SubTypeResRef");
            if (sub is { Length: > 0 })
            {
                TwoDA subs = _world.Resources.TwoDA(sub);
                if (subs.ColumnIndex("Cost") >= 0) baseCost = subs.GetFloat(p.SubType, "Cost", 0);
            }
        }

        // The factor stays 1 when there is no cost table or the table has no Cost column, but a
        // missing row in a table that has one gives 0. A base of 1.5 with a factor of 2 costs 3.
        float factor = 1;
        TwoDA table = _world.Resources.TwoDA("iprp_costtable");
        int row = defs.GetInt(p.Type, "CostTableResRef");
        if (row > 0 && row < table.RowCount)
        {
            TwoDA costs = _world.Resources.TwoDA(table.Get(row, "Name"));
            if (costs.ColumnIndex("Cost") >= 0) factor = costs.GetFloat(p.CostTableValue, "Cost", 0);
        }

        return baseCost * factor;
    }
}
