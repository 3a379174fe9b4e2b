using System.Numerics;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Net;
using WelleDex.Content;
using WelleDex.Client.UI.DM;
using System.Collections.Generic;
using System.Linq;
using System;

namespace WelleDex.Client.UI;

/// <summary>What using a quickbar slot resolves to. Holds the state a slot needs to run - the
/// session to send through, the cast resolver, the book of live abilities - and the work to do.</summary>
public sealed class AbilityUser
{
	public required ClientSession Session;
	public required SpellCasting Casting;
	public required AbilityBook Book;
	public Action<uint>? Examine;
	public Action<string>? Feedback;   // a short line for things that fizzle before anything is sent
	public Action? ToggleAbilitiesWindow;
	public event Action<BarSlot>? Used;
	public Interaction Interaction => Casting.Interaction;

	/// <summary>Use one quickbar slot. A first click starts targeting (or enters a targeted spell's aim);
	/// the picked target, or a second click at the cursor's target, sends it.</summary>
	public void Use(BarSlot slot, ObjectView? target = null, Vector3? ground = null)
	{
		switch (slot.Kind)
		{
		case "spell":
			// Same rule as Look's Usable: only class 255 casts while polymorphed. Returning here
			// also skips the Used event.
			if (Book.Polymorphed && slot.Class != 255) return;
			if (target != null)
				Session.Request("cast-spell", new { spell = slot.Id, @class = slot.Class, meta = slot.Meta, target = target.ObjectId, form = slot.Arg == "form" });
			else
			{
				// A spell missing from Info aims as TargetSelf, so it is sent at once with neither
				// target nor position.
				var info = Casting.Info.GetValueOrDefault(slot.Id);
				// Passes null for the given object, since a given target was already sent above.
				Aim(info?.TargetType ?? AbilityUser.TargetSelf, null, info?.Name ?? "the spell", (t, pos) =>
				{
					if (pos is Vector3 p) Session.Request("cast-spell", new { spell = slot.Id, @class = slot.Class, meta = slot.Meta, pos = new[] { p.X, p.Y, p.Z }, form = slot.Arg == "form" });
					else if (t is uint id) Session.Request("cast-spell", new { spell = slot.Id, @class = slot.Class, meta = slot.Meta, target = id, form = slot.Arg == "form" });
					else Session.Request("cast-spell", new { spell = slot.Id, @class = slot.Class, meta = slot.Meta, form = slot.Arg == "form" });
				}, ground: ground);
			}
			break;
		case "feat":
		{
			var feat = Book.Feat(slot.Id);
			// A mode is only looked up when the book has no feat by that id. Such feats toggle a
			// mode instead of sending use-feat.
			var mode = feat == null ? Book.Modes.FirstOrDefault(m => m.Feat == slot.Id) : null;
			if (mode != null) { ToggleMode(mode.Mode); break; }
			if (feat != null && !feat.Ready)
			{
				Feedback?.Invoke("No uses of " + feat.Name + " left.");   // a targeted feat would eat the click before the server's own answer
				return;
			}
			// An unknown feat is still sent, aimed as TargetSelf.
			int types = feat?.TargetType ?? TargetSelf;
			if (slot.Sub != 0)   // the bar stores the one variant: surfaces pick it through their own dialog
			{
				var subv = feat?.Subs.FirstOrDefault(x => x.Id == slot.Sub);
				// A variant with TargetType 0 keeps the feat's own targeting.
				if (subv is { TargetType: > 0 }) types = subv.TargetType;   // the variant's own way of being used
			}
			Aim(types, target, feat?.Name ?? "the feat", (t, pos) =>
				Session.Request("use-feat", Args(new() { ["feat"] = slot.Id, ["sub"] = slot.Sub }, t, pos)), ground: ground);
			break;
		}
		case "skill":
		{
			var sk = Book.Skill(slot.Id);
			if (slot.Id is 5 or 8) ToggleMode(1);          // hide, move silently: toggles
			else if (slot.Id is 6 or 14 or 17) ToggleMode(0);  // listen, search, spot: the seek mode
			else Aim(sk?.TargetType ?? TargetCreature, target, sk?.Name ?? "the skill", (t, pos) =>
				Session.Request("use-skill", Args(new() { ["skill"] = slot.Id, ["sub"] = slot.Sub }, t, pos)), allowSelfDefault: (sk?.TargetType ?? 0) == TargetSelf, ground: ground);
			break;
		}
		case "item":
			if (slot.Paired)
			{
				// An item id of 0 marks a missing half. Look greys the same slot by the same test.
				if (slot.Item == 0 || slot.SecondaryItem == 0) { Feedback?.Invoke("An item in this equipment pair is missing."); return; }
				Session.Request("equip-pair", new { item = slot.Item, secondaryItem = slot.SecondaryItem });
				break;
			}
			var it = Book.ResolveItem(slot);
			// Only a slot that stored a power counts as a fizzle when its item is gone. A plain
			// equipment slot goes on to equip by id.
			if (it == null && (slot.ItemHasPower || slot.Prop >= 0)) { Feedback?.Invoke("You have no " + (slot.Name.Length > 0 ? slot.Name : "such item") + " left."); return; }
			var power = it == null ? null : Book.ResolvePower(slot, it);
			// A non-negative Prop means one particular power was stored, so losing it must not
			// turn the click into equipping.
			if (power == null && slot.Prop >= 0) { Feedback?.Invoke("That item power is no longer available."); return; }
			if (power == null)
			{
				if (it?.Equipped == true) Session.Request("unequip", new { item = slot.Item });
				else Session.Request("equip", new { item = slot.Item });
				break;
			}
			// A power is only resolved from a found item, so when power is set, it is not null
			// here.
			if (!power.Ready || !it!.Usable) { Feedback?.Invoke(it!.Usable ? it.Name + " has no uses left." : "You cannot use " + it.Name + "."); return; }
			var itemId = it.Item;
			Aim(power.TargetType, target, it.Name + ": " + power.Name, (t, pos) =>
				Session.Request("use-item", Args(new() { ["item"] = (long)itemId, ["prop"] = power.Index }, t, pos)), ground: ground);
			break;
		case "mode":
			ToggleMode(slot.Id);
			break;
		case "emote":
			// An emote not found in the table is sent by its stored key.
			Session.Send(new ActionRequestMessage { Action = ActionKind.Emote, Argument = Emotes.Find(slot.Arg)?.Key ?? slot.Arg }.Write(), true);
			break;
		case "command":
			Command(slot.Arg, target);
			break;
		case "macro":
		{
			var (ch, body) = ChatInput.Parse(slot.Text, ChatChannel.Talk);
			// A macro with an empty body sends nothing, but still counts as used.
			if (body.Length > 0)
				Session.Send(new ChatSendMessage { Channel = ch, Text = body }.Write(), true);
			break;
		}
		default:
			return;
		}
		// Raised once the click is handled, even when Aim has only armed a pick and nothing is
		// sent yet. Every early return skips it.
		Used?.Invoke(slot);
	}

	/// <summary>
	/// Sends the wanted state, the opposite of what the book now holds, rather than a bare toggle.
	/// </summary>
	public void ToggleMode(int mode)
		=> Session.Request("action-mode", new { mode, on = !Book.ModeOn(mode) });

	/// <summary>The fixed actions that are not an ability of the controlled creature: answered on the
	/// server and carried out there, where they are the same whatever the client that sent them.</summary>
	private void Command(string command, ObjectView? target)
	{
		switch (command)
		{
		case "rest":
			Session.Request("rest", null);
			break;
		case "stance":
			Session.Send(new ActionRequestMessage { Action = ActionKind.ToggleStance }.Write(), true);
			break;
		case "attack":
			// Attack never defaults to self, and the pick drops the controlled creature's own id.
			// With no ground flag, a ground click sends nothing.
			Aim(TargetCreature | TargetDoor | TargetPlaceable, target, "an attack", (t, _) =>
			{
				if (t is uint id && id != Session.ControlledId)
					Session.Request("attack", new { target = id });
			}, allowSelfDefault: false);
			break;
		case "examine":
			Aim(TargetSelf | TargetCreature | TargetItem | TargetDoor | TargetPlaceable, target, "examining", (t, _) =>
				Examine?.Invoke(t is uint id ? id : Session.ControlledId), allowSelfDefault: false);
			break;
		case "talk":
			Aim(TargetCreature, target, "talking", (t, _) =>
			{
				if (t is uint id)
					Session.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = id, Argument = "talk" }.Write(), true);
			}, allowSelfDefault: false);
			break;
		case "barter":
			Aim(TargetCreature, target, "bartering", (t, _) =>
			{
				if (t is uint id && id != Session.ControlledId)
					Session.Request("barter-request", new { target = id });
			}, allowSelfDefault: false);
			break;
		case "craft":
			Session.Request("craft", null);
			break;
		default:
		{
			// A command with no case and no voice (-1) does nothing.
			var voice = BarCatalog.AssociateVoice(command);
			if (voice >= 0) Session.Request("voice-chat", new { id = voice });
			break;
		}
		}
	}

	/// <summary>
	/// Fills in and returns the caller's dictionary. A position wins over a target, and ids are
	/// widened to long.
	/// </summary>
	private static Dictionary<string, object?> Args(Dictionary<string, object?> d, uint? target, Vector3? pos)
	{
		if (pos is Vector3 p) d["pos"] = new[] { p.X, p.Y, p.Z };
		else if (target is uint id) d["target"] = (long)id;
		return d;
	}

	/// <summary>
	/// The parameter is not used. Dropping the pending pick keeps it from firing for the creature
	/// control just left.
	/// </summary>
	internal void ResetControl(uint controlled)   // gameplay state is the controlled creature's, not the player's
	{
		Interaction.Targeting = null;
		TargetingFor = null;
	}

	/// <summary>
	/// Bit flags, combined with |. Attack asks for 2|16|32 = 50.
	/// </summary>
	public const int TargetSelf = 1, TargetCreature = 2, TargetGround = 4, TargetItem = 8, TargetDoor = 16, TargetPlaceable = 32, TargetTrigger = 64;

	/// <summary>What the player is being asked to pick when the aim is not resolved on arrival: the spell
	/// or ability's name, or null when nothing is being targeted. One slot is enough: entering targeting
	/// puts the cast on hold, and surfaces other than a player's quickbar wait on it through this rather
	/// than by reading the bar's slots.</summary>
	public string? TargetingFor { get; private set; }

	/// <summary>Aim then act: what the cursor is over if it is the right kind, else a one-shot pick.
	/// Ground spells resolve on the spot when the cursor is at hand. Self targeting is explicit: allowed
	/// only if the ability can target itself and the caller asks for that default.</summary>
	public void Aim(int types, ObjectView? given, string what, Action<uint?, Vector3?> send, bool allowSelfDefault = true, Vector3? ground = null)
	{
		// Order matters: ground spot, then given object, then self default, then an armed pick. A
		// given object is sent without the Fits check.
		if (ground is Vector3 g && (types & TargetGround) != 0) { send(null, g); return; }   // nothing to hit but the spot
		if (given != null) { send(given.ObjectId, null); return; }
		// A TargetType of 0 is treated like self.
		if (allowSelfDefault && (types == 0 || types == TargetSelf)) { send(null, null); return; }
		// Overwrites any pick already pending; only one is kept.
		TargetingFor = what;
		Interaction.Targeting = (t, pos) =>
		{
			// Cleared before send, so a send that arms a new pick is not undone here.
			Interaction.Targeting = null;
			TargetingFor = null;
			if (t != null)
			{
				if (Fits(types, t)) send(t.ObjectId, null);
				else Feedback?.Invoke("That is not a valid target for " + what + ".");
			}
			else if (pos is Vector3 p)
			{
				// A ground click for an ability that cannot hit ground just ends the pick, with no
				// feedback.
				if ((types & TargetGround) != 0) send(null, p);
			}
		};
		if ((types & TargetItem) != 0)   // exactly one item mode may be pending, and item power wins
			Interaction.ItemTargeting = item => { TargetingFor = null; send(item, null); };
	}

	public bool Fits(int types, ObjectView v)
	{
		// Checked before Kind, so a self-only ability accepts a click on one's own creature.
		if (v.ObjectId == Session.ControlledId) return (types & (TargetSelf | TargetCreature)) != 0;
		return v.Kind switch
		{
			ObjectKind.Creature => (types & TargetCreature) != 0,
			ObjectKind.Door => (types & TargetDoor) != 0,
			ObjectKind.Placeable => (types & TargetPlaceable) != 0,
			ObjectKind.Item => (types & TargetItem) != 0,
			ObjectKind.Trigger => (types & TargetTrigger) != 0,
			_ => false,
		};
	}

	/// <summary>How a bar slot looks right now, resolved from the live controlled creature.</summary>
	public SlotLook Look(BarSlot s)
	{
		switch (s.Kind)
		{
		case "spell":
		{
			if (s.Arg == "form")
			{
				var fs = Casting.Info.GetValueOrDefault(s.Id);
				var fn = fs != null ? WelleDex.Client.UI.Kit.NwnText.Strip(fs.Name) : $"Spell {s.Id}";
				return new SlotLook(fn, fs?.Icon is { Length: > 0 } fi ? new[] { fi } : Array.Empty<string>(),
					Glyph: "magic", Uses: -1, Toggled: false,
					Usable: Book.FormAbilities.Contains(s.Id), Kind: "Form ability", Detail: "");
			}
			var info = Casting.Info.GetValueOrDefault(s.Id);
			var uses = Book.SpellUses(s.Id, s.Class, s.Meta);
			var cls = Book.ClassNames.GetValueOrDefault(s.Class, "");
			var sn = info != null ? WelleDex.Client.UI.Kit.NwnText.Strip(info.Name) : $"Spell {s.Id}";
			// Usable repeats Use's polymorph rule. Detail shows "Ready of Total" only once the
			// uses are loaded.
			return new SlotLook(sn, info?.Icon is { Length: > 0 } i ? new[] { i } : Array.Empty<string>(),
				Glyph: "magic", Uses: uses.Badge, Toggled: false,
				Usable: uses.Usable && (!Book.Polymorphed || s.Class == 255),
				Kind: cls.Length > 0 ? cls + " spell" : "Spell",
				Detail: Book.Polymorphed && s.Class != 255 ? "You cannot cast spells while polymorphed." : uses.Loaded ? $"{uses.Ready} of {uses.Total} ready" : "");
		}
		case "feat":
		{
			var feat = Book.Feat(s.Id);
			if (feat != null) {
				var sub = s.Sub != 0 ? feat.Subs.FirstOrDefault(x => x.Id == s.Sub) : null;   // cast/use with its stored variant
				// The variant's icon wins over the feat's, and an empty icon leaves no picture.
				return new SlotLook(
					sub != null ? feat.Name + ": " + sub.Name : feat.Name,
					(sub?.Icon is { Length: > 0 } sfi ? sfi : feat.Icon) is { Length: > 0 } fi ? new[] { fi } : Array.Empty<string>(),
					Glyph: "feat",                 // a letter in a box for the class abilities that have nothing to draw
					Uses: feat.Unlimited ? -1 : feat.Uses,
					Toggled: false,
					Usable: feat.Ready,
					Kind: "Feat",
					Detail: feat.Unlimited ? "" : $"{feat.Uses} use{(feat.Uses == 1 ? "" : "s")} left today");
			}
			var mode = Book.Modes.FirstOrDefault(m => m.Feat == s.Id);   // a combat mode: power attack and friends
			if (mode != null) return new SlotLook(mode.Name,
				new[] { mode.Icon },
				Glyph: BarCatalog.ModeGlyph(mode.Mode),
				Uses: -1, Toggled: mode.On,
				Usable: true,
				Kind: "Mode",
				Detail: mode.On ? "On" : "Off");
			return new SlotLook($"Feat {s.Id}", Array.Empty<string>(), Glyph: "feat", Uses: -1, Toggled: false,
				Usable: !Book.Loaded,                  // waiting for the sheet counts as usable, so nothing greys until the answer says otherwise
				Kind: "Feat", Detail: Book.Loaded ? "You can't use this feat" : "");
		}
		case "skill":
		{
			var sk = Book.Skill(s.Id);
			var sub = sk?.Subs.FirstOrDefault(x => x.Id == s.Sub);
			return new SlotLook(s.Sub != 0 && sub?.Name is { Length: > 0 } sn ? sn : sk?.Name ?? $"Skill {s.Id}",
				(sub?.Icon is { Length: > 0 } si ? si : sk?.Icon) is { Length: > 0 } i ? new[] { i } : Array.Empty<string>(),
				Glyph: "skill", Uses: -1, Toggled: false,
				Usable: sk != null || !Book.Loaded,
				Kind: "Skill",
				Detail: sk != null ? $"Rank {sk.Rank}" : "");
		}
		case "item":
		{
			var it = Book.ResolveItem(s);
			if (s.Item != 0) Book.EquipableSlots(s.Item);
			if (s.Paired)
			{
				var primary = s.Item == 0 ? null : Book.DescribeItem(s.Item);
				var second = Book.Item(s.SecondaryItem);
				// The secondary is only described by id when the book lacks it and the id is
				// non-zero.
				var secondary = second != null || s.SecondaryItem == 0 ? null : Book.DescribeItem(s.SecondaryItem);
				// On only when both halves sit in their slots, 4 and 5.
				var equipped = Book.IsEquipped(s.Item, 4) && Book.IsEquipped(s.SecondaryItem, 5);
				// Same test as Use's missing-half check.
				var available = s.Item != 0 && s.SecondaryItem != 0;
				var pair = new SlotLook((it?.Name ?? primary?.Name ?? s.Name) + " / " + (second?.Name ?? secondary?.Name ?? "Item"),
					it?.Icon ?? primary?.Icon ?? s.ItemIcons, Glyph: "bag", Uses: -1, Toggled: equipped, Usable: available,
					Kind: "Paired equipment", Detail: !available ? "An item in the pair is missing" : equipped ? "Equipped · click to take off both" : "Click to equip both");
				var secondaryIcons = second?.Icon ?? secondary?.Icon ?? Array.Empty<string>();
				pair = pair with { SecondaryIcons = secondaryIcons };
				return pair;
			}
			// Before the book loads, this falls through to the equipment look instead of "None
			// left".
			if (it == null && (s.ItemHasPower || s.Prop >= 0) && Book.Loaded)   // the whole item is gone, every power with it
				return new SlotLook(s.Name.Length > 0 ? s.Name : "Item", s.ItemIcons, Glyph: "potion", Uses: 0, Toggled: false, Usable: false, Kind: "Item", Detail: "None left");
			if (it == null) {
				// Usable only if the id can still be described.
				var equipment = Book.DescribeItem(s.Item);
				return new SlotLook(
					equipment?.Name ?? (s.Name.Length > 0 ? s.Name : "Item"),
					equipment?.Icon ?? Array.Empty<string>(),
					Glyph: "bag",
					Uses: -1,
					Toggled: false,
					Usable: equipment != null,
					Kind: "Item",
					Detail: "Click to equip");
			}
			var power = Book.ResolvePower(s, it);
			if (power == null && s.Prop >= 0)   // its power is gone: equipping works, the power does not
				return new SlotLook(it.Name, it.Icon, Glyph: "potion", Uses: 0, Toggled: false, Usable: false, Kind: "Item", Detail: "Power no longer available");
			if (power == null)                  // no drawn power to speak of: equipping is all it does
				return new SlotLook(it.Name, it.Icon, Glyph: "bag",
					Uses: it.Stack > 1 ? it.Stack : -1, Toggled: it.Equipped, Usable: true,
					Kind: "Item", Detail: it.Equipped ? "Equipped" : "Click to equip");
			// A negative count means unlimited and passes on as the badge. Three uses reads "3
			// uses left", one reads "1 use left".
			var uses = power.Uses;
			var usable = it.Usable && power.Ready;
			var detail = !it.Usable ? "You cannot use this item" :
				uses >= 0 ? $"{uses} use{(uses == 1 ? "" : "s")} left" : "Unlimited uses";
			return new SlotLook(it.Name, it.Icon, Glyph: "potion", Uses: uses, Toggled: false, Usable: usable,
				Kind: power.Name, Detail: detail);
		}
		case "mode":
		{
			var m = Book.Mode(s.Id);
			return new SlotLook(m?.Name ?? "Mode",
				m?.Icon is { Length: > 0 } i ? new[] { i } : Array.Empty<string>(),
				Glyph: BarCatalog.ModeGlyph(s.Id), Uses: -1, Toggled: m?.On ?? false,
				Usable: m != null || !Book.Loaded,
				Kind: "Mode",
				Detail: m?.On == true ? "On · click to turn off" : "Off · click to turn on");
		}
		case "emote":
		{
			var emote = Emotes.Find(s.Arg);
			// The talk table's text wins when non-empty, then the emote's Name. An unknown emote
			// shows its raw key.
			var name = emote != null ? Session.Content?.Resources.TlkString(emote.StrRef) is { Length: > 0 } txt ? txt : emote.Name : s.Arg;
			return new SlotLook(name,
				emote != null ? new[] { emote.Icon } : Array.Empty<string>(),
				Glyph: "emote", Uses: -1, Toggled: false, Usable: emote != null,
				Kind: "Emote",
				Detail: "");
		}
		case "macro":
			return new SlotLook(s.Name, Array.Empty<string>(),
				Glyph: "talk", Uses: -1, Toggled: false, Usable: true, Kind: "Text macro", Detail: s.Text);
		case "command":
		{
			// An unknown command gets the default tuple's nulls, so the slot shows its Arg with
			// the "cog" glyph.
			var (id, name, icon, desc) = BarCatalog.Command(s.Arg);
			return new SlotLook(name ?? s.Arg, Array.Empty<string>(),
				Glyph: icon ?? "cog", Uses: -1, Toggled: false, Usable: true, Kind: "Action", Detail: desc ?? "");
		}
		default:
			// An unknown kind is greyed. Use ignores it as well, without raising Used.
			return new SlotLook("", Array.Empty<string>(), Glyph: "cog", Uses: -1, Toggled: false, Usable: false, Kind: "", Detail: "");
		}
	}
}
