using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>The ring pieces the other parts call by name: a spell level, the party commands, an
/// inventory item's powers, opening and bartering, and the categories of the quickbar's assign ring.</summary>
public partial class RadialMenu : Control
{
    /// <summary>One spell level of a class spellbook: its spells, disabled when the level holds none.
    /// The detail counts the ready casts.</summary>
    private RadialEntry SpellSlotLevel(List<BookSpell> spells, int level, ObjectView t, bool self)
    {
        var atLevel = spells.Where(s => s.Level == level).ToList();
        return Icon(new RadialEntry
        {
            Label = level == 0 ? "Cantrips" : $"Level {level}", Glyph = "magic",
            Detail = $"{atLevel.Sum(s => s.Ready)} ready", Disabled = atLevel.Count == 0,
            Open = atLevel.Count == 0 ? null : () => SpellList(atLevel, t, self),
        }, $"ir_level{level}");
    }

    /// <summary>Opens a lootable corpse as a click opens it: the use action on it shows its inventory.</summary>
    private void OpenContainer(uint id) =>
        Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = id }.Write(), true);

    /// <summary>Asks the other player to barter.</summary>
    private void Barter(ObjectView t) => Session.Request("barter-request", new { target = t.ObjectId });

    /// <summary>A party command: its talk-table label, its icon, disabled unless allowed, and the
    /// request it sends.</summary>
    private RadialEntry Ability(uint strref, string fallback, string icon, bool enabled, string request, object data) =>
        Icon(new RadialEntry { Label = Tlk(strref, fallback), Glyph = "party", Disabled = !enabled,
            Act = () => Session.Request(request, data) }, icon);

    /// <summary>One power of the inventory item the menu is open on, used as its quickbar slot would
    /// use it.</summary>
    private RadialEntry PowerEntry(ItemPower power)
    {
        var item = _inventoryItem;
        return SlotEntry(new BarSlot { Kind = "item", Item = item.Id, Prop = power.Index, Name = item.Name }, null, power.Name);
    }

    /// <summary>The custom text macro of the assign ring: asks for a label, then the command, and puts
    /// the macro on the slot. The assignment is taken when the ring is built, as the slot ring takes it,
    /// because choosing the entry closes the menu first.</summary>
    private Action AssignCustomMacro
    {
        get
        {
            Action<BarSlot> assign = _assign;
            return () => EditMacro(null, MacroField.Both, assign);
        }
    }

    /// <summary>Every spell the character can cast, by class spellbook, to put on the slot.</summary>
    private List<RadialEntry> SpellAssignRing() => Spells(null, true);

    /// <summary>The combat modes and combat feats, to put on the slot.</summary>
    private List<RadialEntry> SpecialAttackAssignRing() => CombatAbilities(null, true);

    /// <summary>The character's own special abilities ring (crafting, search, modes, the familiar and
    /// the other feats), to put on the slot.</summary>
    private List<RadialEntry> FeatAssignRing() => SpecialAbilities(null, true);
}
