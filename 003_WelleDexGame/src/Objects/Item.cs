using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;

namespace WelleDex.Game.Objects;

public sealed class Item : GameObject {
    public override ObjectType Type => ObjectType.Item;
    public GffStruct Template = new(0);

    /// <summary>
    /// A new item is a stack of one.
    /// </summary>
    public int StackSize = 1;
    public bool UseableOnGround = true;
    public bool Identified = true;
    public bool Droppable = true;
    public bool Pickpocketable = true;
    public int StorePanel = -1;
    public readonly Dictionary<int, int> PartColorOverrides = new();
    /// <summary>A SetWeight override in tenths of a point; -1 falls back to the template.</summary>
    public int WeightOverride = -1;
    public readonly List<Scripting.ItemProperty> Properties = new();
    /// <summary>The item's inventory coordinates (-1 when uncomputed).</summary>
    public int InvX = -1, InvY = -1;
    public readonly List<Item> Inventory = new();
    /// <summary>The holder while the item is carried, or invalid when free-standing.</summary>
    public uint Possessor = InvalidId;
    /// <summary>An infinite item is never deleted when used or given away (SetItemInfinite).</summary>
    public bool Infinite;
    public bool DefaultAmmo;
    public bool HiddenWhenEquipped;
    /// <summary>The charges the item's price was last worked out for; null until set.</summary>
    public int? PricedCharges;
    public int? BaseValueOverride;
    public int? HeldValue;
    public bool Stolen, Cursed;
    public double HeldAt;
    public List<Scripting.ItemProperty>? RemovedProperties;
    /// <summary>The item's current charges.</summary>
    public int Charges;
    public int Cost;
    public int AddCost;
    public int BaseItem;
    public bool UsedUp;

    /// <summary>Drops the cached prices so they are worked out again.</summary>
    public void Reprice() {
        // Resetting an int? gives null, so all three read as not yet worked out. Charges and Cost
        // are kept.
        PricedCharges = default;
        HeldValue = default;
        BaseValueOverride = default;
    }
}
