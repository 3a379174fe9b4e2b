using System.Security.Cryptography;
using System.Text.Json;
using WelleDex.Content;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;
namespace WelleDex.Game.Requests;

/// <summary>
/// What a quickbar slot remembers of the item it is filed against: a key for the item as a whole,
/// a key for the power it offers, and the item's name and icons.
/// </summary>
public static class QuickbarItemState
{
	/// <summary>What a quickbar slot filed against this item remembers of it.</summary>
	public static string Key(Item item) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
		baseItem = item.BaseItem, resRef = item.ResRef.ToLowerInvariant(), tag = item.Tag,
		identified = item.Identified, stolen = item.Stolen, plot = item.Plot, infinite = item.Infinite,
		properties = item.Properties.Select(p => new { p.Type, p.SubType, p.CostTable, p.CostTableValue, p.Param1, p.Param1Value, p.DurationType }).ToArray(),
	})));

	/// <summary>One property, measured by its type, subtype, cost, parameter and duration.</summary>
	public static string PowerKey(ItemProperty p) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
		new { p.Type, p.SubType, p.CostTable, p.CostTableValue, p.Param1, p.Param1Value, p.DurationType })));

	/// <summary>
	/// Files a slot against an item. A slot whose power has moved since re-takes it by key,
	/// so a refreshed offer stays what it was offered.
	/// </summary>
	public static void Remember(World world, Creature owner, Item item, QuickbarSlot slot)
	{
		// A negative Prop means the slot is not tied to any item property.
		if (slot.Prop >= 0)
		{
			// With a stored key, the slot follows that power to its new index and keeps the old
			// index if nothing matches. Without one, the key is taken from the current index when
			// it is in range.
			if (slot.ItemPowerKey.Length > 0)
			{
				// When identical properties repeat, the lowest index wins.
				int same = item.Properties.FindIndex(p => p.Valid && p.Useable && AbilityRequests.IsActivatable(p) && PowerKey(p) == slot.ItemPowerKey);
				if (same >= 0) slot.Prop = same;
			}
			else if (slot.Prop < item.Properties.Count) slot.ItemPowerKey = PowerKey(item.Properties[slot.Prop]);
		}
		slot.Name = item.Name.Resolve(world.Resources.Talk);
		slot.ItemIcons = world.Inventory.Icon(item, owner);
		// Any change to the hashed fields gives a new key. The name and icons are not part of the
		// hash.
		slot.ItemKey = Key(item);
		slot.ItemHasPower = item.Properties.Any(p => p.Valid && p.Useable && AbilityRequests.IsActivatable(p));
	}
}
