/*
 * Builds the radial menu's ring for an inventory item and its party sub-ring, keeps an open item
 * ring in step with inventory changes, and holds two static self-checks that drive real menu
 * objects. InventoryChanged finds the open item again by id and either closes the menu or rebuilds
 * it. InventoryRoot places an ItemRingLayout on a fixed eight-direction ring, and an owned power
 * overrides direction 3. PartyEntry turns boolean facts under "party" into the enabled state of
 * seven party commands. Each verify method writes result.json and returns 0 when all checks pass;
 * on the first failed check or any exception it writes failure.txt and returns 1, and it frees its
 * Godot objects in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Gameplay.Logic;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

public partial class RadialMenu : Control
{
    void InventoryChanged()
    {
        // Follow the item by id: regeneration swaps every ItemEntry.
        // Vanished, or moved to another slot, closes.
        if (_inventoryItem == null || _inventoryData == null) return;
        // Searches carried items first, then equipped items, then every bag's contents;
        // FirstOrDefault keeps the first match, so an id found in more than one place resolves to
        // the earliest collection.
        var moved = _inventoryData.Carried.Concat(_inventoryData.Equipped.Values)
            .Concat(_inventoryData.BagContents.Values.SelectMany(items => items))
            .FirstOrDefault(item => item.Id == _inventoryItem.Id);
        if (moved == null || moved.Slot != _inventoryItem.Slot)
        {
            Close();
            return;
        }
        // The ring's closures captured the old entry when they were built, so the stored reference
        // must be replaced before Rebuild makes new closures over the fresh entry.
        _inventoryItem = moved;
        Rebuild();
    }

    /// The inventory item's eight directions, laid out by ItemRingLayout; an
    /// owned item power takes direction 3.
    List<RadialEntry> InventoryRoot()
    {
        // Copied to a local so every action lambda below stays bound to this entry, even if
        // _inventoryItem is reassigned or cleared later.
        var item = _inventoryItem;
        if (item == null) return [];
        // The callbacks are captured the same way, so a ring that was already built keeps the
        // drop, split, sell and open actions it was made with, even when the fields change, as the
        // checks below change them between calls.
        var (drop, split, sell, openBag) = (_inventoryDrop, _inventorySplit, _inventorySell, _inventoryOpenBag);
        var ability = _book.Item(item.Id);
        // A book entry with no powers counts as no ability, so it neither sets the layout's power
        // flag nor replaces direction 3.
        if (ability?.Powers is not { Length: > 0 }) ability = null;
        // The layout flags are: a bag with an open action, a non-negative Slot (the checks use -1
        // for unworn and 1 for a worn robe), Info.Slots above zero, the equipOffhand fact, a
        // stack, an owned power, and a sell action being present.
        var layout = ItemRingLayout.Owned(new(
            item.IsBag && openBag != null,
            item.Slot >= 0,
            item.Info?.Slots > 0,
            Fact("equipOffhand"),
            item.Stack,
            ability != null,
            sell != null));
        // Starts from the fixed eight-slot ring; a direction that the layout leaves unmapped keeps
        // its placeholder, which the checks see as Hidden.
        var ring = FixedRing();
        for (int i = 0; i < 8; i++)
        {
            // Drop greys only without a Skin and for a plot item, and Sell greys only when
            // _inventoryCanSell returns false. A null sell-check callback leaves Sell enabled.
            var entry = layout[i] switch
            {
                ItemRingCommand.Examine => new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(item.Id) },
                // With the item open, Spells lists the spells that take an item and casts them at it.
                ItemRingCommand.CastSpell => Category("Cast Spell", "magic", () => Spells(null, false)),
                ItemRingCommand.Drop => Icon(new RadialEntry { Label = "Drop", Glyph = "drop", Disabled = Skin == null && item.Info?.Plot == true, Act = () => drop?.Invoke(item) }, "ir_drop"),
                ItemRingCommand.Open => Icon(new RadialEntry { Label = "Open", Glyph = "bag", Act = () => openBag?.Invoke(item) }, "ir_open"),
                ItemRingCommand.Sell => Icon(new RadialEntry { Label = "Sell", Glyph = "bag", Disabled = Skin == null && _inventoryCanSell?.Invoke(item) == false, Act = () => sell?.Invoke(item) }, "ir_sell"),
                ItemRingCommand.Equip => Icon(new RadialEntry { Label = "Equip", Glyph = "weapon", Act = () => Session.Request("equip", new { item = item.Id }) }, "ir_equip_r"),
                ItemRingCommand.Unequip => Icon(new RadialEntry { Label = "Unequip", Glyph = "bag", Act = () => Session.Request("unequip", new { item = item.Id }) }, "ir_unequip"),
                ItemRingCommand.EquipOffhand => Icon(new RadialEntry { Label = "Equip Offhand", Glyph = "offhand", Act = () => Session.Request("equip", new { item = item.Id, offhand = true }) }, "ir_equip_l"),
                ItemRingCommand.Split => Icon(new RadialEntry { Label = "Split", Glyph = "bag", Act = () => split?.Invoke(item) }, "ir_split"),
                _ => null
            };
            if (entry != null) ring[i] = entry;
        }
        // Runs after the layout loop, so a power always wins direction 3. With one power the ring
        // shows that power directly; with several, a "Use" category builds the list of powers only
        // when it is opened.
        if (ability != null)
            ring[3] = ability.Powers.Length == 1 ? PowerEntry(ability.Powers[0]) : Category("Use", "use",
                () => ability.Powers.Select(PowerEntry).ToList());
        return ring;
    }

    /// <summary>
    /// Checks that DM commands added through Interaction.ExtendMenu join the radial ring without
    /// moving any direction, keep their enabled states and dispatch the chosen command id, and then
    /// checks the item ring's layout with and without a store.
    /// </summary>
    public static int VerifyDmDirections(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        // Throws on the first failing check, so checks only ever lists checks that passed, in the
        // order they ran.
        void Check(bool pass, string name)
        {
            if (!pass) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        var session = new ClientSession();
        var interaction = new Interaction { Session = session };
        var casting = new SpellCasting { Session = session, Interaction = interaction };
        var book = new AbilityBook(session);
        var menu = new RadialMenu { Session = session, Casting = casting, _book = book, _user = new AbilityUser { Session = session, Casting = casting, Book = book } };
        var target = new ObjectView { ObjectId = 42 };
        long selected = -1;
        // Records the command id that the menu dispatches, so the check can see which popup item
        // was run.
        interaction.MenuChosen = (id, _) => selected = id;
        try
        {
            // Six cases: a self target with and without the polymorph fact, then non-self targets
            // of four kinds.
            foreach (var (kind, self, full) in new (ObjectKind, bool, bool)[]
            {
                (ObjectKind.Other, true, false),
                (ObjectKind.Other, true, true),
                (ObjectKind.Other, false, false),
                (ObjectKind.Placeable, false, false),
                (ObjectKind.Creature, false, false),
                (ObjectKind.Door, false, false)
            })
            {
                target.Kind = kind;
                menu._target = target;
                // With full set, canCancelPolymorph moves DM tools into the ring[6] sub-ring.
                // Clone lets the stored element outlive the disposed document.
                using var facts = JsonDocument.Parse(full ? "{\"canCancelPolymorph\":true}" : "{}");
                book.TargetFacts[target.ObjectId] = facts.RootElement.Clone();
                interaction.ExtendMenu = null;
                // The baseline ring is built with ExtendMenu cleared, so the comparison below
                // shows what the DM extension changed.
                var expected = menu.Root(target, self);
                // Adds two commands with ids 700 and 701 and disables index 1, which is 701, so
                // both the dispatch and the disabled state can be checked.
                interaction.ExtendMenu = (popup, _) =>
                {
                    popup.AddItem("Heal", 700, (Key)0);
                    popup.AddItem("Disabled", 701, (Key)0);
                    popup.SetItemDisabled(1, true);
                };
                var ring = menu.Root(target, self);
                var suffix = $"{kind}/self={self}/full={full}";
                Check(ring.Count == 8, $"{suffix} remains one eight-direction ring");
                // Only the baseline's visible directions must match; hidden slots may be filled by
                // the DM entry.
                for (int direction = 0; direction < 8; direction++)
                    if (!expected[direction].Hidden)
                        Check(ring[direction].Label == expected[direction].Label, $"{suffix} preserves direction {direction}");
                // With full set, DM tools sits inside the ring[6] sub-ring; otherwise it sits on
                // the top ring. Single throws if it is missing or appears twice.
                var commands = (full ? ring[6].Open() : ring).Single(entry => entry.Label == "DM tools").Open();
                Check(commands.Count == 2 && commands[1].Disabled, $"{suffix} preserves DM command states");
                selected = -1;
                commands[0].Act();
                Check(selected == 700, $"{suffix} dispatches original DM command id and target");
                if (full) Check(ring[6].Open().Count == 8, $"{suffix} keeps the Special Abilities sub-ring at eight directions");
                if (full) Check(ring[4].Act != null && ring[6].Open().Any(entry => entry.Label == "Craft"),
                    $"{suffix} retains polymorph and existing abilities");
            }
            menu._target = null;

            ItemEntry opened = null;
            menu._inventoryOpenBag = item => opened = item;
            var bag = new ItemEntry(77, "Bag", 66, 1, [], -1, 0, true) { Info = new() { Category = "container" } };
            menu._inventoryItem = bag;
            var bRing = menu.InventoryRoot();
            // Direction 0 is north and 2 is east, matching the N and E wording of the check names.
            Check(bRing.Count == 8 && bRing[0].Label == "Examine" && bRing[2].Label == "Open", "bag ring has Examine N and Open E");
            bRing[2].Act();
            Check(opened == bag, "bag Open opens that bag");
            menu._inventoryItem = new ItemEntry(78, "Gem", 77, 1, [], -1, 0, true) { Info = new() { Category = "misc" } };
            Check(menu.InventoryRoot().All(e => e.Label != "Open"), "non-bag ring has no Open");

            // Sell E hands the item to the injected action and greys when the
            // store won't buy it.
            var sold = new List<ItemEntry>();
            // Slots = 16 makes the sword equippable, so with no store Equip takes east.
            var sword = new ItemEntry(79, "Sword", 1, 1, [], -1, 0, true) { Info = new() { Category = "weapon", Slots = 16 } };
            menu._inventoryItem = sword;
            Check(menu.InventoryRoot()[2].Label == "Equip", "unworn sword: Equip E without a store");
            menu._inventorySell = sold.Add;
            var sRing = menu.InventoryRoot();
            // With a store, Sell replaces Equip on the east, and for an unworn sword west stays
            // hidden.
            Check(sRing[2].Label == "Sell" && !sRing[2].Disabled && sRing[6].Hidden, "store open: sword Sell E, nothing W");
            Check(sRing[0].Label == "Examine" && sRing[1].Label == "Cast Spell" && sRing[4].Label == "Drop", "store open: N NE S kept");
            sRing[2].Act();
            Check(sold.SequenceEqual([sword]), "ring Sell sells that item");
            // The sell check is consulted when the ring is built, so the ring must be built again
            // to show the greyed state.
            menu._inventoryCanSell = _ => false;
            Check(menu.InventoryRoot()[2].Disabled, "modern ring greys Sell when the store won't buy");
            menu._inventoryCanSell = null;
            menu._inventoryItem = bag;
            Check(menu.InventoryRoot()[2].Label == "Open", "store open: bag keeps Open E (no Sell)");

            // A worn robe sells E and unequips W.
            menu._inventoryItem = new ItemEntry(80, "Robe", 16, 1, [], 1, 0, true) { Info = new() { Category = "armor", Slots = 2 } };
            var wornRing = menu.InventoryRoot();
            Check(wornRing[2].Label == "Sell" && wornRing[6].Label == "Unequip", "store open: worn robe Sell E, Unequip W");

            // A stack sells E and splits W.
            menu._inventoryItem = new ItemEntry(81, "Arrows", 20, 50, [], -1, 0, true) { Info = new() { Category = "ammo", Slots = 2048 } };
            var stackRing = menu.InventoryRoot();
            Check(stackRing[2].Label == "Sell" && stackRing[6].Label == "Split", "store open: stack Sell E, Split W");

            // Without a store the stack keeps Split W.
            menu._inventorySell = null;
            Check(menu.InventoryRoot()[6].Label == "Split", "stack Split W without a store");
            // Clears the menu's fields before the objects are freed.
            menu._inventoryItem = null;
            menu._inventoryOpenBag = null;
            File.WriteAllText(System.IO.Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[dm-radial] {checks.Count} checks passed");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(System.IO.Path.Combine(directory, "failure.txt"), exception.ToString());
            GD.PrintErr(exception);
            return 1;
        }
        finally
        {
            target.Free();
            menu.Free();
            interaction.Free();
            session.Free();
        }
    }

    /// <summary>
    /// True only when Facts exists, "party" is a JSON object, and the named property is the JSON
    /// literal true; a missing property, a string or a number counts as false.
    /// </summary>
    bool PartyFact(string name) =>
        Facts is { } facts && facts.TryGetProperty("party", out var party) &&
        party.ValueKind == JsonValueKind.Object && party.TryGetProperty(name, out var fact) &&
        fact.ValueKind == JsonValueKind.True;

    RadialEntry PartyEntry(ObjectView t)
    {
        // Returns null unless the target is flagged as a player, so non-players get no party entry
        // at all.
        if (!PartyFact("player")) return null;
        var target = t.ObjectId;
        var invited = PartyFact("invitedMe");
        var ring = FixedRing();
        // Invite is enabled only when inviting is allowed and this player has not already invited
        // the target.
        ring[0] = Ability(1067, "Invite Into Party", "ir_invite", PartyFact("canInvite") && !PartyFact("invitedThem"),
            "party-invite", new { other = target });
        // Accept, Reject and Ignore share the invitedMe flag and send the same request kind,
        // differing only in the answer field.
        ring[1] = Ability(6386, "Accept Invitation from", "ir_accept", invited, "party-answer",
            new { from = target, answer = "accept" });
        ring[2] = Ability(6385, "Reject Invitation from", "ir_reject", invited, "party-answer",
            new { from = target, answer = "reject" });
        ring[3] = Ability(6384, "Ignore Invitations from", "ir_ignore", invited, "party-answer",
            new { from = target, answer = "ignore" });
        // Leave is enabled for a shared party unless the oneParty fact is set; it sends no
        // arguments.
        ring[4] = Ability(1071, "Leave Party", "ir_leave", PartyFact("sameParty") && !PartyFact("oneParty"), "party-leave",
            new { });
        ring[5] = Ability(1068, "Remove From Party", "ir_kick", PartyFact("canKick"), "party-kick", new { other = target });
        ring[6] = Ability(6383, "Transfer Leadership", "ir_transleader", PartyFact("canTransfer"), "party-leader",
            new { other = target });
        // The sub-ring is assembled from the seven prepared entries each time it opens, and
        // direction 7 is left empty. The enabled states come from the facts as they were when
        // PartyEntry ran.
        return Icon(new RadialEntry { Label = Tlk(6382, "Party"), Glyph = "party", Open = () => FixedRing(
            (0, ring[0]), (1, ring[1]), (2, ring[2]), (3, ring[3]), (4, ring[4]), (5, ring[5]), (6, ring[6])) }, "ir_party");
    }

    /// An owned item power used through the ring: potions 0x31 and 0x68 act on
    /// the controlled player without a target cursor, while 0x2C asks for a
    /// target, and the use-item request carries the exact fields.
    public static int VerifyPotionTargeting(string directory)
    {
        // Uses a loopback connection pair so the test can read exactly which use-item request the
        // ring's power sends.
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        void Check(bool pass, string name)
        {
            if (!pass) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        var (local, peer) = LoopbackConnection.CreatePair();
        var session = new ClientSession { Connection = local };
        var interaction = new Interaction { Session = session };
        var casting = new SpellCasting { Session = session, Interaction = interaction };
        var book = new AbilityBook(session);
        var menu = new RadialMenu { Session = session, Casting = casting, _book = book, _user = new AbilityUser { Session = session, Casting = casting, Book = book } };
        var target = new ObjectView { ObjectId = 99, Kind = ObjectKind.Other };
        try
        {
            // The control message must be processed before the ring is used, because a power that
            // skips targeting sends the controlled id, 7, as its target.
            peer.Send(new ControlObjectMessage { ObjectId = 7 }.Write(), true);
            session._Process(0);
            Check(session.ControlledId == 7, "controlled player received through session");
            foreach (var potion in new[] { 0x31, 0x68, 0x2C })
            {
                // Resets the book on each pass, so item 42 has exactly one power, with property 3,
                // and direction 3 is that power itself rather than a Use category.
                book.Items.Clear();
                book.Items.Add(new(42, "Power", [], 1, 1, true, false, true, [new(3, "Healing", 1, "", 2, false, 1, true, "power")], "item"));
                menu._inventoryItem = new(42, "Power", potion, 1, [], -1, 0, true);
                var use = menu.InventoryRoot()[3];
                Check(!use.Disabled && use.Act != null, $"base {potion} has a usable power");
                use.Act();
                // 0x2C asks for a target; the potions skip the cursor.
                if (potion == 0x2C)
                {
                    // Before a target is chosen nothing is sent; the request goes out only after
                    // Targeting is called with object 99.
                    Check(interaction.Targeting != null && !peer.TryReceive(out _), "non-potion retains target selection");
                    interaction.Targeting(target, null);
                }
                else Check(interaction.Targeting == null, $"potion {potion} skips targeting");
                Check(peer.TryReceive(out var packet), $"base {potion} sends activation");
                var read = ClientRequestMessage.Read(new(packet));
                using var json = JsonDocument.Parse(read.Json);
                // Worked case: 0x2C waits for the picked target, so the request must carry 99,
                // while 0x31 and 0x68 must carry the controlled id, 7.
                uint intended = potion == 0x2C ? 99u : 7u;
                Check(read.Kind == "use-item" && json.RootElement.GetProperty("item").GetUInt32() == 42
                    && json.RootElement.GetProperty("prop").GetInt32() == 3
                    && json.RootElement.GetProperty("target").GetUInt32() == intended,
                    $"base {potion} sends exact item, property and intended target");
            }
            File.WriteAllText(System.IO.Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[potion-targeting] {checks.Count} checks passed");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(System.IO.Path.Combine(directory, "failure.txt"), exception.ToString());
            GD.PrintErr(exception);
            return 1;
        }
        finally
        {
            target.Free();
            menu.Free();
            interaction.Free();
            session.Free();
            // The local end is disconnected after the Godot objects are freed, and this happens on
            // both the pass and the fail path.
            local.Disconnect();
        }
    }
}
