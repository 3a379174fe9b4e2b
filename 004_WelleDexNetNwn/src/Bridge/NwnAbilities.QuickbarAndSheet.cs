using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Content;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GuiCharacterSheetMessages;
using static WelleDex.Net.Nwn.Messages.GuiQuickbarMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

public sealed partial class NwnAbilities
{
    /// <summary>An item object the player has seen — carried, equipped, or on the ground — for a quickbar
    /// button to follow.</summary>
    private ItemAppearanceAndProps? Look(uint id) => Carried?.Invoke().Where(i => i.ItemId == id)
        .Select(i => i.Item).FirstOrDefault()
        ?? _items.GetValueOrDefault(id);

    /// <summary>The full set, on zone-in. xp26 carries no version, so a repeat is the whole set again.</summary>
    public void Quickbar(GuiQuickbarSetAllButtons all)
    {
        // A fresh array: slots beyond what the set carries stay null, and extra incoming slots are
        // ignored.
        _quickbar = new NwnTagged[QuickbarSlots];
        for (var i = 0; i < Math.Min(QuickbarSlots, all.Slots.Count); i++) Button(i, all.Slots[i]);
        if (_quickbarWanted) SendQuickbar();
        SendAbilities(0x7F000000u); // the items it names draw out of msg2's icon resrefs
    }

    /// <summary>One slot changed (the orange <c>0x51</c>), sent when the client drag-drops a button.</summary>
    public void QuickbarButton(GuiQuickbarSetButton one)
    {
        if (one.Button >= QuickbarSlots) return;
        // A single-slot change can arrive before any full set, so allocate on demand.
        if (_quickbar.Length == 0) _quickbar = new NwnTagged[QuickbarSlots];
        // Capture the old button before Button overwrites the slot, or the icon check below loses
        // what left.
        var was = _quickbar[one.Button]?.Value as ButtonItem;
        Button(one.Button, one.Slot);
        // A slot leaving what it held must take the item's icon with it, or it lingers until
        // the item leaves the avatar.
        var gone = was?.Primary;
        // The icon is dropped only when the slot was emptied, the item is not equipped, and no
        // other slot still holds it as primary. This slot is already overwritten, so it no longer
        // counts.
        if (gone != null && one.Slot.Value is ButtonEmpty && !_equipped.ContainsKey(gone.ObjectId)
            && !_quickbar.Any(b => b?.Value is ButtonItem { Primary: { } p } && p.ObjectId == gone.ObjectId))
        {
            _items.Remove(gone.ObjectId);
            SendAbilities(0x7F000000u);
        }
        if (_quickbarWanted) SendQuickbar();
    }

    /// <summary>Record one slot's button and any item it carries, for the next re-send and rebuild.</summary>
    private void Button(int index, NwnTagged button)
    {
        _quickbar[index] = button;
        if (button.Value is ButtonItem item)
        {
            if (item.Primary is { } p) _items[p.ObjectId] = p.Item;
            if (item.Secondary is { } s) _items[s.ObjectId] = s.Item;
        }
    }

    /// <summary>push the quickbar to the chat pane - its current contents whenever it changes, so many
    /// slots at a time are fine.</summary>
    private void SendQuickbar()
    {
        // With no player, nothing is sent and the first-send state is kept.
        if (_player == 0) return;
        var slots = new JsonArray();
        // Empty or unconvertible slots stay as JSON null so that positions keep their indices.
        foreach (var b in _quickbar) slots.Add(b is not null && Slot(b) is { } slot ? JsonSerializer.SerializeToNode(slot) : null);
        Notify("quickbar", new JsonObject
        {
            ["present"] = true, ["slots"] = slots,
            ["authoritative"] = true, ["localCache"] = false,
            ["update"] = _quickbarSent,
        });
        // The first push goes out with update false, and every later one with true.
        _quickbarSent = true;
    }

    /// <summary>One slot, read back for the browser.</summary>
    private QuickbarSlot? Slot(NwnTagged button) => button.Value switch
    {
        ButtonItem { Primary: { } p, Secondary: { } s } => new()
        {
            Kind = "item", Paired = true, Item = p.ObjectId, SecondaryItem = s.ObjectId, Name = ItemName(p.Item)
        },
        ButtonItem { Primary: { } p } => new()
        {
            Kind = "item", Item = p.ObjectId, Prop = ItemProperty(p), Name = ItemName(p.Item)
        },
        ButtonSpell s => new()
        {
            Kind = "spell", Id = (int)s.SpellId, Class = s.MultiClass < _classes.Count ? _classes[s.MultiClass].Class : -1,
            Meta = s.MetaType, Sub = s.DomainLevel
        },
        ButtonSpellLikeAbility s => new() { Kind = "spell", Id = (int)s.SpellId, Class = 255, Meta = 0 },
        ButtonSkill { SkillId: SkillHide or SkillMoveSilently } => new() { Kind = "mode", Id = ModeStealth }, // hide / move silently
        ButtonSkill { SkillId: 6 or 14 or 17 } => new() { Kind = "mode", Id = 0 }, // listen / search / spot
        ButtonSkill { SkillId: 10 } => new() { Kind = "mode", Id = 2 }, // parry
        ButtonSkill s => new() { Kind = "skill", Id = s.SkillId },
        ButtonFeat s => new() { Kind = "feat", Id = s.FeatId },
        ButtonModeToggle s => new() { Kind = "mode", Id = s.Mode },
        ButtonDialog => new() { Kind = "command", Arg = "talk" },
        ButtonAttack => new() { Kind = "command", Arg = "attack" },
        ButtonExamine => new() { Kind = "command", Arg = "examine" },
        ButtonBarter => new() { Kind = "command", Arg = "barter" },
        ButtonEmote e when Emotes.FromId(e.EmoteId) is { } em => new()
        { Kind = "emote", Arg = em.Key, Name = em.Name },
        ButtonCommandLine c => new() { Kind = "macro", Name = c.Label, Text = c.Cmd },
        _ => null
    };

    /// <summary>Quickbar bits in properties-first order. Properties are the first child of an item's msg2.</summary>
    private static int ItemProperty(ButtonItem.PrimaryItem p)
    {
        // Only activatable properties are counted. The low byte picks the Nth of them, and the
        // result is that property's index in the full list. With [plain, activatable, activatable]
        // and a low byte of 1, this returns 2.
        var quickbarBit = p.PropertyId & 0xFF;
        var prop = 0;
        for (var j = 0; j < p.Item.Properties.Count; j++)
            if (Activatable(p.Item.Properties[j]) && prop++ == quickbarBit) return j;
        return -1;
    }

    /// <summary>Set or change one quickbar slot, from the browser picker. Arguments arrive already
    /// resolved, so this never asks the game for ids and names.</summary>
    private void QuickbarSet(JsonObject d)
    {
        var index = Int(d, "index", -1);
        if (index is < 0 or >= QuickbarSlots) return;
        // A slot is one character's; a stale tab mustn't write into another's quickbar.
        if (d["creature"] is not null && Id(d, "creature") != _player) return;
        QuickbarSlot? slot;
        try { slot = d["slot"] is JsonObject je ? JsonSerializer.Deserialize<QuickbarSlot>(je) : null; }
        catch (JsonException) { return; }
        // A missing or non-object "slot" gives null, which becomes an empty button, so it clears
        // the slot rather than being ignored.
        var now = Button(slot);
        if (now is null) return; // unknowable slot — leave it alone
        if (_quickbar.Length == 0) _quickbar = new NwnTagged[QuickbarSlots];
        var was = _quickbar[index];
        if (was is not null && Same(was, slot)) return; // idle poll — nothing to report
        _quickbar[index] = now;
        // Item buttons go out by object id and property, with no item data. Everything else is
        // sent as the whole button.
        send?.Invoke(now.Value switch
        {
            // orange: rebuilt from the equipped set and the spellbook, which aurora keeps
            ButtonItem { Primary: { } p } => new GuiQuickbarSetItemButton
            {
                Button = (byte)index, Item = p.ObjectId, PropertyId = p.PropertyId,
                SecondaryItem = ((ButtonItem)now.Value).Secondary?.ObjectId
            },
            _ => new GuiQuickbarSetButton { Button = (byte)index, Slot = now }
        });
    }

    /// <summary>Whether a quickbar slot already holds what the browser asked for.</summary>
    private bool Same(NwnTagged current, QuickbarSlot? slot)
    {
        if (slot is null) return current.Value is ButtonEmpty;
        return Slot(current) is { } s
            && (s.Kind, s.Id, s.Class, s.Meta, s.Sub, s.Item, s.Paired, s.SecondaryItem, s.Prop, s.Arg, s.Text)
            == (slot.Kind, slot.Id, slot.Class, slot.Meta, slot.Sub, slot.Item, slot.Paired, slot.SecondaryItem,
                slot.Prop, slot.Arg, slot.Text)
            && (slot.Kind != "macro" || s.Name == slot.Name);
    }

    /// <summary>Browser spec to quickbar button. Null means not something we can put there.</summary>
    private NwnTagged? Button(QuickbarSlot? s)
    {
        if (s is null) return Btn(ButtonObjectType.Empty, new ButtonEmpty());
        switch (s.Kind)
        {
            case "item":
                // A dual-wieldable pair goes back as one button.
                if (s.Paired)
                {
                    // Both halves must be known items, or the pair cannot be rebuilt.
                    if (!_items.TryGetValue(s.Item, out var a) || !_items.TryGetValue(s.SecondaryItem, out var b)) return null;
                    return Btn(ButtonObjectType.Item, new ButtonItem
                    {
                        Primary = new() { ObjectId = s.Item, PropertyId = FirstProperty, Item = a },
                        Secondary = new() { ObjectId = s.SecondaryItem, Item = b }
                    });
                }
                if (!_items.TryGetValue(s.Item, out var item)) return null;
                // This is the inverse of ItemProperty: it counts the activatable properties before
                // s.Prop. With [plain, activatable, activatable] and Prop 2, the index is 1. A
                // negative Prop falls back to the first.
                var index = s.Prop < 0 ? 0 : item.Properties.Take(s.Prop).Count(Activatable);
                return Btn(ButtonObjectType.Item, new ButtonItem
                    { Primary = new() { ObjectId = s.Item, PropertyId = FirstProperty | index, Item = item } });
            case "spell" when s.Class == 255:
                return Btn(ButtonObjectType.Spelllikeability, new ButtonSpellLikeAbility
                    { SpellId = (uint)s.Id, CasterLevel = (byte)(_spellAbilities.FirstOrDefault(a => a.Item2 == s.Id).Item3) });
            case "spell":
                // An unset class picks the first caster class, or index 0 if there is none. A
                // class the character lacks gives -1 and is refused.
                var multiClass = s.Class < 0 ? CasterClasses().Select(c => c.Index).DefaultIfEmpty(0).First()
                    : _classes.FindIndex(c => c.Class == s.Class);
                if (multiClass < 0) return null;
                return Btn(ButtonObjectType.Spell, new ButtonSpell
                    { MultiClass = (byte)multiClass, SpellId = (uint)s.Id, MetaType = (byte)(s.Meta == 0xFF ? 0 : s.Meta),
                      DomainLevel = (byte)Math.Clamp(s.Sub, 0, 9) });
            case "skill":
                return Btn(ButtonObjectType.Skill, new ButtonSkill { SkillId = s.Id });
            case "feat":
                return Btn(ButtonObjectType.Feat, new ButtonFeat { FeatId = s.Id });
            case "mode":
                return Btn(ButtonObjectType.ModeToggle, new ButtonModeToggle { Mode = s.Id });
            case "command" when s.Arg == "talk": return Btn(ButtonObjectType.Dialog, new ButtonDialog());
            case "command" when s.Arg == "attack": return Btn(ButtonObjectType.Attack, new ButtonAttack());
            case "command" when s.Arg == "examine": return Btn(ButtonObjectType.Examine, new ButtonExamine());
            case "command" when s.Arg == "barter": return Btn(ButtonObjectType.Barter, new ButtonBarter());
            case "emote" when Emotes.Find(s.Arg) is { Id: >= 0 } e:
                return Btn(ButtonObjectType.Emote, new ButtonEmote { EmoteId = e.Id });
            case "macro":
                return Btn(ButtonObjectType.CommandLine, new ButtonCommandLine { Label = s.Name, Cmd = s.Text });
            default:
                return null;
        }
    }

    /// <summary>A quickbar button: its object type as the tag, its payload as the value.</summary>
    private static NwnTagged Btn(ButtonObjectType type, INwnStruct button) => new((long)type, button);

    /// <summary>Drop the snapshot — zone-in, or the wire went away.</summary>
    private void ResetSheet()
    {
        // _panel goes to -1, not 0, so the next Panel(0) is not skipped as already showing.
        _sheet = null; _sheetOpen = false; _sheetDirty = true; _sheetFilled = false; _panel = -1; _sheetJson = "";
    }

    /// <summary>Polled while the browser watches the sheet: keeps the client's panel moving and re-sends
    /// the sheet when the browser's copy is not the current version.</summary>
    private void Sheet(JsonObject d)
    {
        if (_player == 0) return;
        var now = _clock();
        // A gap of more than 2 seconds between polls counts as a reopen.
        if (!_sheetOpen || now - _sheetPolled > 2.0)
        {
            // Open, or reopened after a gap: panel 1 if the stats are already in, otherwise start again
            // from panel 0.
            _sheetOpen = true;
            if (_panel == 0 && _sheetFilled) Panel(1, now); else { _sheetFilled = false; Panel(0, now); }
        }
        else if (_sheetFilled && now - _panelSince >= 3.0) Panel((sbyte)(1 - _panel), now); // back and forth, each panel winking
        _sheetPolled = now;
        var version = d["version"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        // A missing version never matches, so a browser with no copy always gets a re-send.
        SendSheet(version != _sheetVersion.ToString());
    }

    /// <summary>Switch the character panel, unless it already shows that one.</summary>
    private void Panel(sbyte panel, double now)
    {
        // Skip a status message for the panel already shown.
        if (panel == _panel) return;
        _panel = panel; _panelSince = now;
        send!(new GuiCharacterSheetStatus { ActivePanel = panel, Creature = _player });
    }

    /// <summary>Merge a sheet update into the snapshot, taking only the fields its flags say it carries.</summary>
    private void CharacterSheet(GuiCharacterSheet s)
    {
        // The object id comes from the first update only, and later packets never change it.
        _sheet ??= new GuiCharacterSheet { ObjectId = s.ObjectId };
        var f = s.Flags; // what this packet carries
        // Flags accumulate, so the snapshot reports every field it has ever received, not just
        // this packet's.
        _sheet.Flags |= f;
        bool have(CharacterSheetFlags flag) => (f & flag) != 0;
        if (have(CharacterSheetFlags.Abilities)) _sheet.Abilities = s.Abilities;
        if (have(CharacterSheetFlags.Fortsave)) _sheet.FortSave = s.FortSave;
        if (have(CharacterSheetFlags.Willsave)) _sheet.WillSave = s.WillSave;
        if (have(CharacterSheetFlags.Reflexsave)) _sheet.ReflexSave = s.ReflexSave;
        if (have(CharacterSheetFlags.BaseFortsave)) _sheet.BaseFortSave = s.BaseFortSave;
        if (have(CharacterSheetFlags.BaseWillsave)) _sheet.BaseWillSave = s.BaseWillSave;
        if (have(CharacterSheetFlags.BaseReflexsave)) _sheet.BaseReflexSave = s.BaseReflexSave;
        if (have(CharacterSheetFlags.Currentxp)) _sheet.Experience = s.Experience;
        if (have(CharacterSheetFlags.Baseattack)) _sheet.BaseAttack = s.BaseAttack;
        if (have(CharacterSheetFlags.CombatInformation)) _sheet.CombatInfo = s.CombatInfo;
        if (have(CharacterSheetFlags.Ac)) _sheet.Ac = s.Ac;
        if (have(CharacterSheetFlags.Hitpoints)) _sheet.HitPoints = s.HitPoints;
        if (have(CharacterSheetFlags.Feats)) _sheet.Feats = s.Feats;
        // First abilities while the sheet is open: the sheet is filled, so move the client to panel 1.
        if (have(CharacterSheetFlags.Abilities) && !_sheetFilled && _sheetOpen) { _sheetFilled = true; Panel(1, _clock()); }
        // Null rank entries keep whatever rank was stored before.
        if (have(CharacterSheetFlags.Skills) && s.Skills is { } ss)
            for (var i = 0; i < ss.Ranks.Count; i++)
                if (ss.Ranks[i] is { } r) _skillRanks[i] = (r.Item1, r.Item2);
    }
}
