using WelleDex.Aurora.Formats;
using WelleDex.Content;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using System.Text.Json;
namespace WelleDex.Game.Requests;

/// <summary>Client requests that read and edit a character's quickbar.</summary>
public static class QuickbarRequests
{
	// Shared limits the generic name check and the macro arm both enforce.
	/// <summary>Maximum length, in code units, a macro's display name may have.</summary>
	public const int MacroLabelLimit = 512;
	/// <summary>Maximum length, in code units, of the command a macro runs.</summary>
	public const int MacroTextLimit = 1024;

	// Dropping or destroying a paired item unpairs the slots that reference it, so the
	//  other half of the pair no longer acts on an item the creature no longer has.
	public static void LostPairItem(World world, Objects.Creature character, Item item)
	{
		var stored = WelleDex.Aurora.Formats.BicQuickbar.Read(character.Template);
		bool any = false;
		// ToArray takes the keys before the loop removes entries from both maps, so the removals
		// never change a collection still being enumerated. Distinct stops a key found in both
		// maps from being handled twice.
		foreach (int key in character.QuickbarItems.Where(p => p.Value == item).Select(p => p.Key)
							.Concat(character.QuickbarSecondaryItems.Where(p => p.Value == item).Select(p => p.Key)).Distinct().ToArray())
		{
			// An edit entry decides pairing even when it is null, because a null edit is a cleared
			// slot. Only slots with no edit fall back to the stored list, whose bounds are checked
			// first.
			bool paired = character.QuickbarEdits.TryGetValue(key, out var edit) ? edit?.Paired ?? false
				: stored != null && key < stored.Length && (stored[key].Paired || stored[key].SavedAction?.Paired == true);
			if (!paired) continue;
			// A null edit is stored rather than the key removed, so Read does not bring back the
			// stored entry for this slot.
			character.QuickbarEdits[key] = null;
			character.QuickbarItems.Remove(key);
			character.QuickbarSecondaryItems.Remove(key);
			any = true;
		}
		if (any) world.Output?.Notify("quickbar-pair-lost", character, new { item = item.Id }, character);
	}

	/// <summary>Queues equipping an item together with its paired second item. Both must be
	///  distinct items the player owns.</summary>
	[ClientRequest("equip-pair")]
	private static void EquipPair(Request r)
	{
		// Both items must be distinct objects, each owned by the player, and the action queue must
		// accept the player.
		if (r.Obj<Item>("item") is not { } item || r.Obj<Item>("secondaryItem") is not { } secondary
			|| ReferenceEquals(item, secondary) || !r.Owns(item) || !r.Owns(secondary)
			|| !ActionQueues.Accepts(r.Player)) return;
		ActionQueues.EnqueuePlayerTask(r.World, r.Player,
			new EquipPairAction { MainItem = item.Id, SecondaryItem = secondary.Id });
	}

	/// <summary>Answers a `quickbar` request with the character's quickbar slots, read fresh from
	///  the stored quickbar and the in-memory edits. No list anywhere → a success with no payload,
	///  so the client keeps its default bar.</summary>
	[ClientRequest("quickbar")]
	private static void Quickbar(Request r)
	{
		var list = Read(r.World, r.Player, message =>
		{
			var scripts = r.World.Scripts;
			if (scripts != null) scripts.Log(message); else Console.WriteLine(message);
		});

		bool hasChangedSinceLoginAndCanSave = WelleDex.Aurora.Formats.BicQuickbar.HasSavedEdits(r.Player.Template) || r.Player.QuickbarEdits.Count > 0;
		// Saving is only possible while not controlling a familiar; then an empty bar is sent.
		bool canSave = r.Player.Player?.FamiliarMaster == null;
		// With no list and no saving, 36 null slots are sent so the client replaces its bar rather
		// than keeping the default.
		if (list == null && !canSave) list = new WelleDex.Content.QuickbarSlot[36];
		// While saving is blocked the flag is always reported true.
		hasChangedSinceLoginAndCanSave |= !canSave;
		r.World.Output?.Notify("quickbar", r.Player, new
		{
			present = list != null,
			//The slots keep their own property names, as the client's QuickbarSlot reads them
			slots = JsonSerializer.SerializeToElement(list),
			authoritative = hasChangedSinceLoginAndCanSave,
			canSave
		}, r.Player);
	}

	/// <summary>Stores a quickbar slot assignment in the character's in-memory edit overlay. The slot
	///  is decoded from the JSON the client sends; a null slot clears the assignment. Item slots must
	///  reference items the player owns.</summary>
	[ClientRequest("quickbar-set")]
	private static void Set(Request r)
	{
		// Requests naming another creature are ignored.
		if (r.Element("creature") is { } source && r.Id("creature") != r.Player.Id) return;
		int which = r.Int("index", -1);
		// The bar has 36 slots, so valid indexes run from 0 to 35.
		if (which < 0 || which >= 36 || r.Element("slot") is not { } element) return;
		WelleDex.Content.QuickbarSlot? slot;
		try { slot = element.ValueKind == JsonValueKind.Null ? null : element.Deserialize<WelleDex.Content.QuickbarSlot>(); }
		catch (JsonException) { return; } // a blob that isn't the slot shape: ignore, same as a malformed frame
		if (slot != null && !Valid(slot)) return;
		// NWNX listeners may skip the request before any state changes.
		var pb = NwnxEvent.Begin(r.World, "NWNX_ON_QUICKBAR_SET_BUTTON", r.Player)?
			.Add("BUTTON", which)
			.Add("TYPE", NwnxButtonType(slot));
		// When a listener skips the request, After still runs so the event pair is completed.
		// Nothing has been stored at this point.
		if (pb?.Before() is true) { pb.After(); return; }
		// The scope runs the After half of the event on every return below, including the
		// ownership rejections.
		using var after = new NwnxEvent.AfterScope(pb);

		// Item slots may only reference existing items the player owns.
		Item? item = null;
		Item? paired = null;
		if (slot?.Kind == "item")
		{
			if (slot.Paired)
			{
				paired = r.World.Get<Item>(slot.SecondaryItem);
				// The second item is checked before the main one. A main Item of 0 or one equal to
				// the second item rejects the pair.
				if (paired == null || paired.IsDestroyed || !r.Owns(paired) || slot.Item == slot.SecondaryItem || slot.Item == 0) return;
			}
			item = r.World.Get<Item>(slot.Item);
			// An item-power slot with no live item, Item 0 and a 64-unit key is stored with no
			// item reference and skips the ownership checks.
			if (item == null && slot.Item == 0 && slot.ItemHasPower && slot.ItemKey.Length == 64) { }
			else
			{
				// A Prop of -1 passes this check. Paired slots must use -1, because Valid enforces
				// it.
				if (item == null || item.IsDestroyed || !r.Owns(item) || slot.Prop >= item.Properties.Count) return;
				QuickbarItemState.Remember(r.World, r.Player, item, slot);
			}
		}
		// A null slot is stored as an edit, not removed, so Read treats the index as cleared
		// instead of falling back to the stored list.
		r.Player.QuickbarEdits[which] = slot;
		r.Player.QuickbarItems.Remove(which);
		r.Player.QuickbarSecondaryItems.Remove(which);
		if (item != null) r.Player.QuickbarItems[which] = item;
		if (paired != null) r.Player.QuickbarSecondaryItems[which] = paired;
	}

	/// <summary>Maps a decoded quickbar slot to the button type value carried in the NWNX event payload.</summary>
	static int NwnxButtonType(WelleDex.Content.QuickbarSlot? s) => s?.Kind switch
	{
		"item" => s.Prop >= 0 ? 9 : 1,
		"spell" => 2,
		"skill" => 3,
		"feat" => 4,
		"mode" => 10,
		"emote" => 8,
		"macro" => 18,
		_ => 0
	};

	// Validates every slot before anything is stored or dispatched: text lengths, numeric ranges,
	//  item pairing and the kind-specific values.
	static bool Valid(WelleDex.Content.QuickbarSlot s) =>
		s.Name is { Length: <= MacroLabelLimit } && s.Arg is { Length: <= 64 } && s.Text is { Length: <= MacroTextLimit }
		&& (s.Kind == "macro" || s.Text.Length == 0)
		&& (s.Paired ? s.Kind == "item" && s.Prop == -1 : s.SecondaryItem == 0)
		&& s.ItemPowerKey is { Length: <= 64 } && s.ItemKey is { Length: <= 64 }
		&& s.ItemIcons is { Length: <= 16 } && s.ItemIcons.All(i => i is { Length: <= 64 })
		&& s.Id is >= 0 and <= 65535 && s.Class is >= -1 and <= 255 && s.Meta is >= 0 and <= 255 && s.Sub is >= 0 and <= 65535
		&& s.Prop is >= -1 and < 255
		// The kind must be known and its id or argument one the server accepts.
		&& s.Kind switch
		{
			"spell" or "item" or "feat" or "skill" => true,
			"macro" => s.Name.Length <= MacroLabelLimit,
			"mode" => s.Id <= 11,
			"command" => s.Arg is "attack" or "talk" or "examine" or "rest" or "stance" or "barter" or "craft" or "attacknearest" or "follow" or "standground" or "guardme" or "healme",
			"emote" => Emotes.Find(s.Arg) != null,
			_ => false
		};

	/// <summary>Reads the character's 36 quickbar slots: in-memory edits first, then the stored
	///  quickbar list. Item slots are checked against the items the character still has. No stored
	///  list and no edits → null.</summary>
	public static WelleDex.Content.QuickbarSlot[]? Read(World world, Objects.Creature character, Action<string> log)
	{
		var list = WelleDex.Aurora.Formats.BicQuickbar.Read(character.Template);
		if (list == null && character.QuickbarEdits.Count == 0) return null;
		// Edits exist but nothing is stored. The empty list makes every unedited index past its
		// end stay null.
		list ??= [];
		var slots = new WelleDex.Content.QuickbarSlot?[36];
		// Inventory plus equipped items, minus destroyed ones. Item slots are only kept for items
		// in this set.
		var wieldable = world.Inventory.AllItems(character)
			.Concat(Rules.EffectSystem.OwnEquipment(character).Select(kv => kv.Value))
			.Where(item => !item.IsDestroyed).ToHashSet();
		for (int index = 0; index < slots.Length; index++)
		{
			if (character.QuickbarEdits.TryGetValue(index, out var edit))
			{
				slots[index] = CheckedItem(edit?.Copy(), index);
				continue;
			}
			if (index >= list.Length) continue;
			var entry = list[index];
			if (entry.SavedAction is { } saved)
			{
				if (Valid(saved)) slots[index] = CheckedItem(saved, index);
				else log($"[quickbar] Skipping QBList slot {index + 1}: invalid WelleDex action.");
			}
			else if (entry.Type != 0)
			{
				slots[index] = CheckedItem(Map(entry, character, world, index), index);
				if (slots[index] == null) log($"[quickbar] Skipping QBList slot {index + 1}: type {entry.Type}, parameter {entry.Parameter} (unsupported action/options or missing item).");
			}
			WelleDex.Content.QuickbarSlot? CheckedItem(WelleDex.Content.QuickbarSlot? slot, int index)
			{
				if (slot?.Kind != "item") return slot;
				character.QuickbarItems.TryGetValue(index, out var item);
				if (slot.Paired)
				{
					var second = character.QuickbarSecondaryItems.GetValueOrDefault(index);
					if (item != null && wieldable.Contains(item)) QuickbarItemState.Remember(world, character, item, slot);
					// A paired slot is always returned. Each half that is no longer wieldable
					// becomes 0 instead of dropping the slot.
					slot.SecondaryItem = second != null && wieldable.Contains(second) ? second.Id : 0;
					slot.Item = item != null && wieldable.Contains(item) ? item.Id : 0;
					return slot;
				}
				if (item != null) QuickbarItemState.Remember(world, character, item, slot);
				if (item == null || !wieldable.Contains(item))
				{
					// A power slot with a key outlives its item with Item 0. Any other item slot
					// without a wieldable item is dropped.
					if (slot.ItemHasPower && slot.ItemKey.Length > 0) { slot.Item = 0; return slot; }
					log($"[quickbar] Skipping QBList slot {index + 1}: missing item.");
					return null;
				}
				QuickbarItemState.Remember(world, character, item, slot);
				slot.Item = item.Id;
				return slot;
			}
		}
		return slots;
	}

	/// <summary>
	/// Skills not listed map to null, so their stored slot is skipped.
	/// </summary>
	static WelleDex.Content.QuickbarSlot? Skill(int skill) => skill switch
	{
		10 => new() { Kind = "mode", Id = 2 },
		5 or 8 => new() { Kind = "mode", Id = 1 },
		6 or 14 or 17 => new() { Kind = "mode", Id = 0 },
		0 or 2 or 4 or 7 or 9 or 13 or 15 or 18 => new() { Kind = "skill", Id = skill },
		_ => null
	};

	/// <summary>Maps a stored quickbar entry to a slot. Returns null for unsupported
	///  action/option combinations, skipping the slot rather than synthesizing a different command.</summary>
	static WelleDex.Content.QuickbarSlot? Map(WelleDex.Aurora.Formats.BicQuickbarEntry slot, Objects.Creature character, World world, int index) => slot.Type switch
	{
		1 when slot.UnsupportedItemOptions => null,
		1 when slot.Paired => new() { Kind = "item", Paired = true, Name = "Paired equipment" },
		1 => // the live item is the one already resolved for this slot
			character.QuickbarItems.GetValueOrDefault(index) is { } item ? new() { Kind = "item", Item = item.Id, Paired = slot.Paired, Prop = slot.Property, Name = item.Name.Resolve(world.Resources.Talk) } : null,
		2 when slot.Parameter >= 0 => new() { Kind = "spell", Id = slot.Parameter, Class = slot.Class, Meta = slot.Meta },
		3 => Skill(slot.Parameter),
		4 when slot.Parameter is >= 0 and <= 65535 => new() { Kind = "feat", Id = slot.Parameter },
		6 => new() { Kind = "command", Arg = "talk" },
		7 => new() { Kind = "command", Arg = "attack" },
		10 when slot.Parameter is >= 0 and <= 1 => new() { Kind = "mode", Id = slot.Parameter },
		40 => new() { Kind = "command", Arg = "examine" },
		18 => new() { Kind = "macro", Name = slot.Label, Text = slot.Command },
		8 => Emotes.FromId(slot.Parameter) is { } emote ? new() { Kind = "emote", Arg = emote.Key, Name = emote.Name } : null,
		_ => null
	};
}
