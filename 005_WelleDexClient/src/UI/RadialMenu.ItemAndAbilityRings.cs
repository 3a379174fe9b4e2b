/*
 * Builds the radial menu's rings for carried items, caller-supplied item menus and a character's
 * non-combat abilities, spells, feats, skills, items, modes, emotes and DM commands. The two open
 * methods reset the world-target state, store the item context, clamp the centre inside the
 * viewport and push a root ring whose Build delegate produces its entries on demand. Builders
 * return lists of RadialEntry: an entry either acts through SlotEntry's call to _user.Use, or
 * carries an Open delegate that builds a nested ring only when that ring is opened. Several
 * builders start from FixedRing, fill set directions, move leftovers into hidden slots and append
 * the rest. Abilities are matched to a target by ANDing TargetBits with each ability's TargetType,
 * and ClearInventoryContext removes the Changed handler that OpenInventory adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Content;
using WelleDex.Net;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI;

/// <summary>
/// Radial action menu: rings of abilities, spells, items and commands for a target, a ground point
/// or an inventory item.
/// </summary>
public partial class RadialMenu : Control
{
    /// <summary>Opens the menu for an inventory item at the pointer, with the panel's callbacks for
    /// dropping, splitting, opening and selling it.</summary>
    public void OpenInventory(ItemEntry item, Vector2 at, InventoryPanel data, Func<bool> visible, Action<ItemEntry> drop, Action<ItemEntry> split, Action<ItemEntry> openBag = null, Action<ItemEntry> sell = null, Func<ItemEntry, bool> canSell = null)
    {
        Close();
        _target = null;
        _ground = null;
        // Bumping _tileQuery and replacing _tileActions means no tile actions from an earlier
        // opening remain in this item menu.
        _tileQuery++;
        _tileActions = new();
        _inventoryItem = item;
        _inventoryArea = Session.Area;
        _inventoryData = data;
        _inventoryValid = visible;
        _inventoryDrop = drop;
        _inventorySplit = split;
        _inventoryOpenBag = openBag;
        _inventorySell = sell;
        _inventoryCanSell = canSell;
        BeginPointerSelection(at);
        // This subscription stays until ClearInventoryContext removes it.
        data.Changed += InventoryChanged;
        _controlledAtOpen = Session.ControlledId;
        _stack.Clear();
        _stack.Add(new Ring { Title = item.Name, Build = InventoryRoot });
        var vp = GetViewportRect().Size;
        // The centre is clamped so the ring stays on screen. With a 1280×720 viewport, no skin and
        // the pointer at (50, 700), the margin is 190 and the centre becomes (190, 530). Math.Max
        // keeps the upper bound at least the margin on small viewports, because Math.Clamp throws
        // when its minimum exceeds its maximum.
        var margin = Skin == null ? 190f : 154f;
        _centre = new Vector2(Math.Clamp(at.X, margin, Math.Max(margin, vp.X - margin)), Math.Clamp(at.Y, margin, Math.Max(margin, vp.Y - margin)));
        // _pointer keeps the real pointer position, while _centre may have been moved by the
        // clamp.
        _pointer = at;
        RecenterPointer();
        _hover = -1;
        _dragging = false;
        MouseFilter = MouseFilterEnum.Stop;
        Visible = true;
        // Moving to the last child index makes Godot draw this control above its siblings.
        GetParent().MoveChild(this, -1);
        _book.Refresh(item.Id);
        // The spellbook is requested when content is loaded but the book has no spells yet.
        if (Session.Content != null && _book.Spells.Count == 0) Session.Request("spellbook");
        Rebuild();
        Animate(0.86f);
    }

    /// <summary>Forgets the inventory or foreign item the menu was opened for.</summary>
    private void ClearInventoryContext()
    {
        // The null check covers menus opened for a foreign item or the world, which never
        // subscribed.
        if (_inventoryData != null) _inventoryData.Changed -= InventoryChanged;
        _inventoryData = null;
        _inventoryItem = null;
        _inventoryArea = null;
        _inventoryValid = null;
        _inventoryDrop = null;
        _inventorySplit = null;
        _inventoryOpenBag = null;
        _inventorySell = null;
        _inventoryCanSell = null;
        _foreignItem = null;
        _foreignValid = null;
    }

    /// <summary>True while the menu is open for a carried or foreign item instead of something in
    /// the world.</summary>
    private bool ItemContext => _inventoryItem != null || _foreignItem != null;

    /// <summary>Opens the menu for an item with actions supplied by the caller.</summary>
    public void OpenItemMenu(ItemEntry item, Vector2 at, Func<bool> valid, Func<List<RadialEntry>> build)
    {
        Close();
        _target = null;
        _ground = null;
        // Unlike OpenInventory, the root ring here comes entirely from the caller's build
        // delegate, and no Changed subscription is made.
        _custom = true;
        _tileQuery++;
        _tileActions = new();
        _foreignItem = item;
        _foreignValid = valid;
        BeginPointerSelection(at);
        _controlledAtOpen = Session.ControlledId;
        _stack.Clear();
        _stack.Add(new Ring { Title = item.Name, Build = build });
        var vp = GetViewportRect().Size;
        var margin = Skin == null ? 190f : 154f;
        _centre = new Vector2(Math.Clamp(at.X, margin, Math.Max(margin, vp.X - margin)), Math.Clamp(at.Y, margin, Math.Max(margin, vp.Y - margin)));
        _pointer = at;
        RecenterPointer();
        Preview = Array.Empty<RadialEntry>();
        _hover = -1;
        _dragging = false;
        MouseFilter = MouseFilterEnum.Stop;
        Visible = true;
        GetParent().MoveChild(this, -1);
        Rebuild();
        Animate(0.86f);
    }

    /// <summary>Non-combat feats, skills and items; for the character itself a fixed ring with
    /// crafting, search, modes and the familiar.</summary>
    private List<RadialEntry> SpecialAbilities(ObjectView t, bool self)
    {
        // Only feats that CombatFeat rejects are kept here.
        var feats = Feats(t, self, f => !CombatFeat(f.Feat));
        // For another object the ring is plain: matching skills, then feats, then an Items
        // category.
        if (!self) return Skills(t, false).Concat(feats).Concat(new[]
        {
            Category("Items", "bag", () => Items(t, false))
        }).ToList();
        // For the character itself, Craft is fixed at slot 0, and the other fixed slots are filled
        // below only when the book has the matching skill or mode.
        var right = FixedRing((0, Icon(new RadialEntry { Label = "Craft", Glyph = "craft", Act = () => Session.Request("craft") }, "ir_craft")));
        if (_book.Skill(18) is { } search) right[1] = SlotEntry(new BarSlot { Kind = "skill", Id = search.Skill }, null, disabled: self);
        if (_book.Mode(0) != null) right[2] = SlotEntry(new BarSlot { Kind = "mode", Id = 0 }, null);
        if (_book.Mode(1) != null) right[6] = SlotEntry(new BarSlot { Kind = "mode", Id = 1 }, null);
        // Feat 303, when present, moves to slot 5 and is removed from the feat list so it does not
        // appear twice. The canPossessFamiliar fact then replaces that slot with FamiliarEntry.
        var familiar = feats.FirstOrDefault(e => e.Slot?.Id == 303);
        if (familiar != null) { right[5] = familiar; feats.Remove(familiar); }
        if (Fact("canPossessFamiliar")) right[5] = FamiliarEntry(true);
        var spill = feats;
        // Remaining feats fill hidden slots among the first eight, in order. If slots 3, 4 and 7
        // are hidden and five feats remain, three fill those slots and two are appended after slot
        // 7.
        for (var i = 0; i < 8 && spill.Count > 0; i++)
        {
            if (right[i].Hidden) { right[i] = spill[0]; spill.RemoveAt(0); }
        }
        if (spill.Count > 0) right.AddRange(spill);
        return right;
    }

    /// <summary>An entry that opens a submenu, disabled when that submenu would be empty.</summary>
    private RadialEntry Category(string label, string glyph, Func<List<RadialEntry>> build)
    {
        // The rows are built once only for counting. Open keeps the delegate, so the submenu is
        // rebuilt fresh when it is opened.
        var rows = build();
        var shown = rows.Count(e => !e.Hidden);
        var ready = rows.Count(e => !e.Disabled && !e.Hidden);
        // With 5 rows of which 3 are visible and usable, Detail reads "5 · 3 ready". When every
        // row is hidden, the entry is disabled and has no Open.
        return new RadialEntry { Label = label, Glyph = glyph, Open = shown == 0 ? null : build, Disabled = shown == 0, Detail = rows.Count == 0 ? "None" : $"{rows.Count} · {ready} ready" };
    }

    private RadialEntry SlotEntry(BarSlot slot, ObjectView target, string label = null, string glyph = null, bool disabled = false)
    {
        // SlotEntry supplies the label, detail, usability and toggle state of an entry from the
        // slot's look. Act captures the target and ground at build time, not when the entry is
        // clicked.
        var look = _user.Look(slot);
        // A chosen target takes the place of the ground point.
        var ground = target != null ? null : _ground;
        // The fallback glyph is used only when the look has no icons of its own.
        if (glyph != null && look.Icons.Length == 0) look = look with { Glyph = glyph };
        return new RadialEntry { Label = label ?? look.Name, Detail = look.Detail.Length > 0 ? look.Detail : look.Kind, Look = look, Glyph = look.Glyph,
            Disabled = disabled || !look.Usable, Active = look.Toggled, Slot = slot, Act = () => _user.Use(slot, target, ground) };
    }
    private RadialEntry SkillEntry(SkillAbility skill, ObjectView t, string glyph) => SlotEntry(new BarSlot { Kind = "skill", Id = skill.Skill }, t, skill.Name, glyph);
    /// <summary>
    /// The target is passed on only when _user.Fits accepts it for the ability's target type;
    /// otherwise the ability is used without that object.
    /// </summary>
    private ObjectView Given(int types, ObjectView t) => t == null || !_user.Fits(types, t) ? null : t;

    /// <summary>Spells grouped by class spellbook, or the form's abilities while polymorphed.</summary>
    private List<RadialEntry> Spells(ObjectView t, bool self)
    {
        // When the menu is open for an inventory item, a fixed mask of 8 replaces the
        // target-derived bits.
        var bits = _inventoryItem != null ? 8 : TargetBits(t, self);
        if (_book.Polymorphed)
        {
            var form = FixedRing();
            // While polymorphed, at most three form abilities fill slots 1 to 3. Negative ids are
            // skipped and leave that slot as FixedRing made it. An unknown spell defaults to
            // target type 1.
            for (var i = 0; i < 3 && i < _book.FormAbilities.Length; i++)
            {
                var id = _book.FormAbilities[i];
                if (id < 0) continue;
                var type = Casting.Info.GetValueOrDefault(id)?.TargetType ?? 1;
                form[i + 1] = SlotEntry(new BarSlot { Kind = "spell", Id = id, Class = 255, Arg = "form" }, t == null ? null : Given(type, t));
            }
            return form;
        }
        // Spells with no casting info count as target type 0, so they are dropped unless the menu
        // is for the character itself.
        var spells = _book.Spells
            .Where(s => self || ((Casting.Info.GetValueOrDefault(s.Spell)?.TargetType ?? 0) & bits) != 0)
            .ToList();
        var right = FixedRing((6, Icon(new RadialEntry { Label = "Spellcasting Abilities", Glyph = "magic",
            Open = () => CastingAbilities(spells, t, self) }, "ir_spell_abs")));
        // Class 10 is ordered first and always takes slot 5. Other classes follow in ascending
        // order into the first hidden slot, or are appended when none is left. For classes {3, 10,
        // 1} the order is 10, 1, 3.
        foreach (var cls in _book.ClassNames.Keys.OrderBy(c => c == 10 ? 0 : 1).ThenBy(c => c))
        {
            var book = spells.Where(s => s.Class == cls).ToList();
            var entry = new RadialEntry { Label = _book.ClassNames.GetValueOrDefault(cls, "Spells"), Glyph = "spellbook", Detail = $"{book.Sum(s => s.Ready)} ready",
                Open = () => SpellLevels(book, t, self) };
            entry = Icon(entry, _book.ClassIcons.GetValueOrDefault(cls, "ir_splbook"));
            var at = cls == 10 ? 5 : right.FindIndex(e => e.Hidden);
            if (at >= 0) right[at] = entry;
            else right.Add(entry);
        }
        return right;
    }
    private List<RadialEntry> CastingAbilities(List<BookSpell> spells, ObjectView t, bool self)
    {
        // Counterspell sits at slot 0 and is disabled for the character itself or for any target
        // that is not a creature.
        var right = FixedRing((0, Icon(new RadialEntry { Label = "Counterspell", Glyph = "magic",
            Disabled = self || t?.Kind != ObjectKind.Creature, Act = () => { if (t != null) Session.Request("counterspell", new { target = t.ObjectId }); } }, "ir_cntrspell")));
        if (_book.Mode(10) != null) right[1] = SlotEntry(new BarSlot { Kind = "mode", Id = 10 }, null);
        // Spells of class 255 fill slots 2 to 7, and any overflow is appended.
        var scrolls = SpellList(spells.Where(s => s.Class == 255).ToList(), t, self);
        for (var at = 2; at < 8 && scrolls.Count > 0; at++) { right[at] = scrolls[0]; scrolls.RemoveAt(0); }
        right.AddRange(scrolls);
        return right;
    }
    private List<RadialEntry> SpellLevels(List<BookSpell> spells, ObjectView t, bool self)
    {
        // Levels 0 to 6 get their own entries, and an eighth entry opens levels 7 to 9.
        var entries = Enumerable.Range(0, 7).Select(l => SpellSlotLevel(spells, l, t, self)).ToList();
        entries.Add(Icon(new RadialEntry { Label = "Levels 7-9", Glyph = "magic",
            Open = () => Enumerable.Range(7, 3).Select(l => SpellSlotLevel(spells, l, t, self)).ToList() }, "ir_level789"));
        return entries;
    }
    /// <summary>
    /// Copies of the same spell and metamagic are merged into one entry. Three copies with ready 1,
    /// 0, 1 and total 1 each show "2 of 3 ready", and the entry is disabled only when none is
    /// ready.
    /// </summary>
    private List<RadialEntry> SpellList(List<BookSpell> spells, ObjectView t, bool self) => spells
        .GroupBy(s => (s.Spell, s.Meta))
        .Select(g => {
            var first = g.First();
            var slot = new BarSlot { Kind = "spell", Id = first.Spell, Class = first.Class, Meta = first.Meta };
            var type = Casting.Info.GetValueOrDefault(first.Spell)?.TargetType ?? 1;
            var entry = SlotEntry(slot, t == null ? null : Given(type, t));
            // With no target in an inventory menu, the cast is aimed at the item itself by its id.
            if (t == null && _inventoryItem is { } container)
            {
                var targetId = container.Id;
                entry.Act = () => Session.Request("cast-spell", new { spell = first.Spell, @class = first.Class, meta = first.Meta, target = targetId });
            }
            var ready = g.Sum(s => s.Ready); var total = g.Sum(s => s.Total);
            entry.Look = entry.Look with { Uses = ready }; entry.Detail = $"{ready} of {total} ready"; entry.Disabled = ready == 0;
            return entry;
        })
        .ToList();
    /// <summary>
    /// Feats are grouped by master feat. A group with a master of 0 or more and several feats
    /// becomes one entry that opens the family, while single feats and feats with a negative master
    /// are listed directly.
    /// </summary>
    private List<RadialEntry> Feats(ObjectView t, bool self, Func<FeatAbility, bool> include = null)
    {
        var bits = TargetBits(t, self);
        var entries = new List<RadialEntry>();
        // Feats sharing a master feat are shown as one entry that opens the whole family.
        foreach (var group in _book.Feats.Where(f => self || (f.TargetType & bits) != 0)
            .Where(include ?? (_ => true)).GroupBy(f => f.Master))
        {
            var feats = group.ToList();
            if (group.Key >= 0 && feats.Count > 1)
            {
                var first = feats[0];
                entries.Add(new RadialEntry
                {
                    Label = first.MasterName.Length > 0 ? first.MasterName : first.Name,
                    Detail = $"{feats.Count} feats",
                    Look = new SlotLook(first.MasterName, new[] { first.MasterIcon }, "feat"),
                    Open = () => feats.Select(f => FeatEntry(f, t, type => self || (type & bits) != 0)).ToList()
                });
                continue;
            }
            entries.AddRange(feats.Select(f => FeatEntry(f, t, type => self || (type & bits) != 0)));
        }
        return entries;
    }
    /// <summary>A feat as a direct action, or, when it has subchoices, as a ring of the subchoices
    /// that fit.</summary>
    private RadialEntry FeatEntry(FeatAbility f, ObjectView t, Func<int, bool> fits)
    {
        // A feat without subchoices is a direct action. Otherwise each subchoice uses its own
        // target type when that is above zero, and its feat's type otherwise, both for filtering
        // and for Given.
        if (f.Subs.Length == 0) return SlotEntry(new BarSlot { Kind = "feat", Id = f.Feat }, Given(f.TargetType, t));
        var look = _user.Look(new BarSlot { Kind = "feat", Id = f.Feat });
        return new RadialEntry { Label = f.Name, Look = look, Detail = look.Detail.Length > 0 ? look.Detail : $"{f.Subs.Length} choices", Disabled = !f.Ready, Slot = new BarSlot { Kind = "feat", Id = f.Feat }, Open = () => f.Subs
            .Where(s => fits(s.TargetType > 0 ? s.TargetType : f.TargetType))
            .Select(s => SlotEntry(new BarSlot { Kind = "feat", Id = f.Feat, Sub = s.Id }, Given(s.TargetType > 0 ? s.TargetType : f.TargetType, t), s.Name))
            .ToList() };
    }
    /// <summary>
    /// A skill with subchoices opens a ring of them, using "trap" as the fallback glyph and the
    /// skill's own target type for every sub.
    /// </summary>
    private List<RadialEntry> Skills(ObjectView t, bool self)
    {
        var bits = TargetBits(t, self);
        var entries = new List<RadialEntry>();
        foreach (var s in _book.Skills)
        {
            if (!self && (s.TargetType & bits) == 0) continue;
            if (s.Subs.Length > 0) entries.Add(new RadialEntry
            {
                Label = s.Name, Look = _user.Look(new BarSlot { Kind = "skill", Id = s.Skill }), Detail = $"Rank {s.Rank}",
                Open = () => [.. s.Subs.Select(sub => SlotEntry(new BarSlot { Kind = "skill", Id = s.Skill, Sub = sub.Id },
                    Given(s.TargetType, t), sub.Name, "trap"))]
            });
            else entries.Add(SlotEntry(new BarSlot { Kind = "skill", Id = s.Skill }, Given(s.TargetType, t)));
        }
        return entries;
    }

    /// <summary>One entry per distinct carried item. A multi-power item opens its powers; a
    /// one-power item is a direct action.</summary>
    private List<RadialEntry> Items(ObjectView t, bool self)
    {
        // For the grouping key, power names are joined with "|", so items are duplicates only when
        // their names and ordered power names all match.
        var bits = TargetBits(t, self);
        var entries = new List<RadialEntry>();
        // Items with the same name and power list are shown once, preferring a usable copy with a
        // power ready.
        foreach (var item in _book.Items.GroupBy(i => (i.Name, string.Join("|", i.Powers.Select(p => p.Name))))
            .Select(g => g.FirstOrDefault(i => i.Usable && i.Powers.Any(p => p.Ready)) ?? g.First()))
        {
            var powers = item.Powers.Where(p => self || (p.TargetType & bits) != 0).ToList();
            // Items with no power that fits the target are left out. A single fitting power
            // becomes a direct action whose detail is, for example, "Cure · 3 left" when the look
            // reports a use count of 0 or more.
            if (powers.Count == 0) continue;
            if (powers.Count == 1)
            {
                var entry = SlotEntry(new BarSlot { Kind = "item", Item = item.Item, Prop = powers[0].Index, Name = item.Name }, Given(powers[0].TargetType, t));
                entry.Detail = powers[0].Name + (entry.Look.Uses >= 0 ? $" · {entry.Look.Uses} left" : "");
                entries.Add(entry); continue;
            }
            entries.Add(new RadialEntry
            {
                Label = item.Name, Look = new SlotLook(item.Name, item.Icon, "bag", -1, false, item.Usable), Detail = $"{powers.Count} powers", Disabled = !item.Usable,
                Slot = new BarSlot { Kind = "item", Item = item.Item, Name = item.Name },
                Open = () => [.. powers.Select(power => SlotEntry(new BarSlot { Kind = "item", Item = item.Item, Prop = power.Index,
                    Name = item.Name }, Given(power.TargetType, t), power.Name))]
            });
        }
        return entries;
    }

    /// <summary>
    /// One entry for each mode in the book, always used without a target.
    /// </summary>
    private List<RadialEntry> Modes() => _book.Modes.Select(m => SlotEntry(new BarSlot { Kind = "mode", Id = m.Mode }, null)).ToList();

    private List<RadialEntry> Emotes() => EmoteRing(0);

    private List<RadialEntry> EmoteRing(int ring)
    {
        // Each emote in the ring is placed at its own Direction index.
        var entries = FixedRing();
        foreach (var emote in WelleDex.Content.Emotes.All.Where(e => e.Ring == ring))
            entries[emote.Direction] = SlotEntry(new BarSlot { Kind = "emote", Arg = emote.Key, Name = emote.Name }, null);
        // The last slot opens the next emote ring.
        if (ring < 2) entries[7] = Icon(Category(Tlk(702, "More Emotes"), "emote", () => EmoteRing(ring + 1)), "ir_moreemotes");
        return entries;
    }

    /// <summary>The DM commands, taken from the client's own <see cref="Interaction.ExtendMenu"/>
    /// hook.</summary>
    private List<RadialEntry> Dm(ObjectView t)
    {
        // The hook fills a popup menu; each row's id is handed to MenuChosen when picked, as long
        // as the target still exists.
        var menu = new PopupMenu();
        // The finally block frees the PopupMenu even when the hook or reading a row throws.
        try
        {
            Interaction.ExtendMenu(menu, t);
            var rows = new List<RadialEntry>();
            for (var i = 0; i < menu.ItemCount; i++)
            {
                if (menu.IsItemSeparator(i)) continue;
                long id = menu.GetItemId(i);
                var text = menu.GetItemText(i);
                // Trailing dots and ellipses are trimmed from labels. Text ending in "..." is
                // marked as asking for a value. When clicked, MenuChosen receives the captured id
                // only if t is still a valid Godot instance and a handler is set.
                rows.Add(new RadialEntry { Label = text.TrimEnd('.', '…'), Glyph = DmGlyph(text), Disabled = menu.IsItemDisabled(i),
                    Detail = text.EndsWith("...") ? "Asks for a value" : "", Act = () => { if (GodotObject.IsInstanceValid(t)) Interaction.MenuChosen?.Invoke(id, t); } });
            }
            return rows;
        }
        finally { menu.Free(); }
    }

    /// <summary>Picks an icon from the DM command's verb.</summary>
    private static string DmGlyph(string text)
    {
        // The checks are case-insensitive substring tests, and the first match wins. "Toggle AI"
        // passes every earlier test and gets "cog", while text matching nothing gets "shield".
        var s = text.ToLowerInvariant();
        if (s.Contains("examine")) return "eye";
        if (s.Contains("heal")) return "heal";
        if (s.Contains("kill") || s.Contains("destroy")) return "death";
        if (s.Contains("go to") || s.Contains("summon") || s.Contains("jump")) return "compass";
        if (s.Contains("possess")) return "character";
        if (s.Contains("gold")) return "gold";
        if (s.Contains("experience") || s.Contains("level")) return "levelup";
        if (s.Contains("lock")) return "lock";
        if (s.Contains("rest")) return "rest";
        if (s.Contains("mute") || s.Contains("boot")) return "sound";
        if (s.Contains("give") || s.Contains("put")) return "chest";
        if (s.Contains("effect")) return "magic";
        if (s.Contains("ai")) return "cog";
        if (s.Contains("limbo")) return "hourglass";
        return "shield";
    }
}
