/*
 * Builds the contents of the right-click radial menu for the ground, a world object, a shown trap
 * or the player's own creature, and draws its wrapped labels. A ring is a list of entries, and
 * FixedRing places entries at fixed slot indices 0–7, leaving every other slot hidden and
 * disabled. Root first fills a free list of public actions, then replaces it with a fixed ring for
 * items, creatures, doors and placeables. Per-target facts come from _book.TargetFacts, keyed by
 * the world target's id or the inventory item's id. Entries act through ActionRequestMessage sends
 * or Session.Request calls, and child rings are built only when their Open callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Game;
using WelleDex.Net;
using WelleDex.Net.Nwn;

namespace WelleDex.Client.UI;

/// <summary>The NWN right-click command ring. Slots keep fixed directions.</summary>
public partial class RadialMenu : Control
{
    /// <summary>
    /// Word-wraps <paramref name="text"/> to <paramref name="width"/> in at most
    /// <paramref name="lines"/> rows and draws it centred on <paramref name="at"/>, with an
    /// ellipsis when it overflows.
    /// </summary>
    private static void DrawCentred(Control o, Font font, string text, Vector2 at, int size,
        Color color, float width, int lines)
    {
        // An empty string draws nothing; a string of only spaces still splits into empty words.
        if (text.Length == 0) return;
        var words = text.Split(' ');
        var rows = new List<string>();
        var row = "";
        foreach (var w in words)
        {
            // Greedy wrap: a word joins the current row while the row still fits. A single word
            // wider than width goes on a row of its own, because a row is only broken when it
            // already holds text; Fit clips it later.
            var candidate = row.Length == 0 ? w : row + " " + w;
            if (font.GetStringSize(candidate, fontSize: size).X > width && row.Length > 0)
            {
                rows.Add(row);
                row = w;
            }
            else row = candidate;
        }
        if (row.Length > 0) rows.Add(row);
        // Overflow keeps the first rows and puts the ellipsis on the last one kept. For example,
        // lines = 2 with three wrapped rows keeps rows 0 and 1 and gives row 1 a trailing "…",
        // which Fit then clips so the ellipsis stays inside width.
        if (rows.Count > lines)
        {
            rows = rows.Take(lines).ToList();
            rows[^1] = Fit(font, rows[^1] + "…", width, size);
        }
        // Each row takes size + 3 pixels, and top is set so the block is centred vertically on
        // at.Y. For example, size 14 with three rows gives leading 17 and a first row at at.Y -
        // 17.
        float leading = size + 3, top = at.Y - (rows.Count - 1) * leading / 2;
        foreach (var r in rows)
        {
            // The second Fit clips a single overlong word that the wrap left on its own row.
            var s = Fit(font, r, width, size);
            float w = font.GetStringSize(s, fontSize: size).X;
            // draw_string wants the baseline; + .35·size lands on the painted centre.
            o.DrawString(font, new Vector2(at.X - w / 2, top + size * .35f), s,
                HorizontalAlignment.Left, -1, size, modulate: color);
            top += leading;
        }
    }

    /// <summary>Clips a line to <paramref name="width"/>, marking the cut with an ellipsis so
    /// the reader knows there is more behind it.</summary>
    private static string Fit(Font font, string s, float width, int size)
    {
        // A line that fits comes back unchanged, with no ellipsis.
        if (font.GetStringSize(s, fontSize: size).X <= width) return s;
        while (s.Length > 1 && font.GetStringSize(s + "…", fontSize: size).X > width) s = s[..^1];
        // Trailing spaces are trimmed so the ellipsis sits right after the last visible character.
        return s.TrimEnd() + "…";
    }

    /// <summary>The object's plain name, or its kind when it has none.</summary>
    private static string Name(ObjectView v) => v.DisplayName.Length > 0
        ? WelleDex.Client.UI.Kit.NwnText.Strip(v.DisplayName)
        : v.Kind.ToString();

    /// <summary>The target's content-driven affordances, or null.</summary>
    private JsonElement? Facts
    {
        get
        {
            // The world target's id wins over the inventory item's id; with neither set, or with
            // no facts stored for the id, the result is null.
            var target = _target?.ObjectId ?? _inventoryItem?.Id;
            return target is { } i && _book.TargetFacts.TryGetValue(i, out var f) ? f : (JsonElement?)null;
        }
    }

    /// <summary>
    /// Only a JSON literal true counts. A missing property, false, or the string "true" all give
    /// false, and so does a null Facts.
    /// </summary>
    private bool Fact(string name) =>
        Facts is { } f && f.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The null check comes before self, so a null object gives 4 even when self is set. Kinds not
    /// listed give 0.
    /// </summary>
    private int TargetBits(ObjectView t, bool self) => t == null ? 4
        : self ? 3
        : t.Kind switch
        {
            ObjectKind.Creature => 2,
            ObjectKind.Door => 16,
            ObjectKind.Placeable => 32,
            ObjectKind.Item => 8,
            ObjectKind.Trigger => 64,
            _ => 0,
        };

    private List<RadialEntry> GroundRoot()
    {
        // The field is copied into a local so the Move To action uses the point seen when the ring
        // was built. A null point also disables the entry.
        var point = _ground;
        return FixedRing(
            (2, Icon(new RadialEntry { Label = "Move To", Glyph = "move", Disabled = point is null,
                Act = () => { if (point is { } p) Session.Send(new ActionRequestMessage
                    { Action = ActionKind.MoveTo, Position = p, Run = false }.Write(), true); } }, "ir_moveto")),
            (3, Icon(new RadialEntry { Label = Session.Content?.Resources.TlkString(66848) ?? "More Actions", Glyph = "cog",
                Open = () => _tileActions }, "ir_tileaction")),
            (1, Category("Cast Spell", "magic", () => Spells(null, false))),
            (6, Category("Special Abilities", "feat",
                () => Feats(null, false, null).Concat([Category("Items", "bag", () => Items(null, false))]).ToList())));
    }

    /// <summary>The object's ring. <c>self</c> marks the player's own creature.</summary>
    private List<RadialEntry> Root(ObjectView t, bool self)
    {
        var list = new List<RadialEntry>();
        // A creature counts as dead or hostile from either its object flags or the matching fact.
        bool dead = t.Flags.HasFlag(ObjectFlags.Dead) || Fact("dead"), hostile = t.Flags.HasFlag(ObjectFlags.Hostile) || Fact("hostile");
        if (self)
        {
            // Slot 4 is left hidden here so the familiar or polymorph entry below can take it.
            list = FixedRing((0, new RadialEntry { Label = "Character Sheet", Glyph = "character", Act = () => Examine?.Invoke(t.ObjectId) }),
                (1, Category("Cast Spell", "magic", () => Spells(t, true))),
                (2, SlotEntry(new BarSlot { Kind = "command", Arg = "attack" }, null)),
                (3, Category("Special Attacks", "combat", () => CombatAbilities(t, true))), (5, Category("Issue Command", "command", Commands)),
                (6, Category("Special Abilities", "feat", () => SpecialAbilities(t, true))), (7, Category("Emotes", "emote", Emotes)));
            // Unpossess takes priority over Cancel Polymorph; with neither fact set, slot 4 stays
            // hidden.
            if (Fact("canUnpossessFamiliar")) list[4] = FamiliarEntry(false);
            else if (Fact("canCancelPolymorph")) list[4] = new() { Label = "Cancel Polymorph", Glyph = "cancel", Act = () => Session.Request("cancel-polymorph") };
        }
        else
        {
            SkillAbility disarm;
            // Adds an entry that borrows the quickbar look of the command named by icon, with that
            // look's name and glyph replaced by this entry's.
            void Public(string label, string icon, Action act, string detail = "")
            {
                // The command's quickbar look, named and drawn as this entry.
                var look = _user.Look(new BarSlot { Kind = "command", Arg = icon });
                list.Add(new RadialEntry { Label = label, Glyph = icon, Detail = detail, Act = act,
                    Look = look with { Name = label, Glyph = icon } });
            }
            Public("Examine", "eye", () => Examine?.Invoke(t.ObjectId));
            switch (t.Kind)
            {
                case ObjectKind.Creature:
                    // Talk is offered only to living, non-hostile creatures, while Attack is
                    // offered to any living one, with a detail line showing whether it is hostile.
                    if (!dead && !hostile) Public("Talk", "talk", () => Session.Send(new ActionRequestMessage
                        { Action = ActionKind.Talk, Target = t.ObjectId }.Write(), true));
                    if (!dead) Public("Attack", "attack", () => Session.Request("attack",
                        new { target = t.ObjectId }), hostile ? "Hostile" : "Not hostile");
                    // The skill with id 4 is offered only when the creature is alive, the facts
                    // mark it injured and the book holds that skill.
                    if (!dead && Fact("injured") && _book.Skill(4) is { } heal) list.Add(SkillEntry(heal, t, "heal"));
                    break;
                case ObjectKind.Door: case ObjectKind.Placeable:
                    // Computed once, here, and captured by DoorCommand.
                    ActionKind doorAction = DoorMenuAction(t);
                    void DoorCommand()
                    {
                        if (t.Kind == ObjectKind.Door) Session.Send(new ActionRequestMessage
                        { Action = doorAction, Target = t.ObjectId }.Write(), true);
                        // A placeable is used as a click uses it.
                        else Session.Send(new ActionRequestMessage
                        { Action = ActionKind.Use, Target = t.ObjectId }.Write(), true);
                    }
                    // Doors are labelled Close or Open from their Open flag; placeables read Open
                    // when the facts say they have an inventory, else Use.
                    Public(t.Kind == ObjectKind.Door
                        ? (t.Flags.HasFlag(ObjectFlags.Open) ? "Close" : "Open")
                        : (Fact("hasInventory") ? "Open" : "Use"),
                        t.Kind == ObjectKind.Door ? "key" : Fact("hasInventory") ? "chest" : "use",
                        DoorCommand, t.Flags.HasFlag(ObjectFlags.Locked) || Fact("locked") ? "Locked" : "");
                    // The skill with id 9 is added only for locked targets, whether locked by flag
                    // or by fact.
                    if (t.Flags.HasFlag(ObjectFlags.Locked) || Fact("locked"))
                    {
                        if (_book.Skill(9) is { } open)
                            list.Add(SkillEntry(open, t, "lockpick"));
                    }
                    // Bashing is an attack on the door or placeable.
                    Public(t.Kind == ObjectKind.Door ? "Bash" : "Attack", "attack", () =>
                        Session.Request("attack", new { target = t.ObjectId }));
                    break;
                case ObjectKind.Item:
                    Public("Pick up", "pickup", () => Session.Request("pickup", new { item = t.ObjectId }));
                    break;
            }
            // The Trap child needs both the trapped fact and skill 2 in the book.
            if (Fact("trapped"))
            {
                disarm = _book.Skill(2);
                if (disarm != null) list.Add(new RadialEntry { Label = "Trap", Glyph = "trap",
                    Detail = "Disarm, examine, flag or recover",
                    Open = () => TrapCommands(t) });
            }
            // Spells, Skills and Items are added for all four of these kinds; Feats are added for
            // creatures only.
            if (t.Kind is ObjectKind.Creature or ObjectKind.Door or ObjectKind.Placeable or ObjectKind.Item)
            {
                list.Add(Category("Spells", "spellbook", () => Spells(t, false)));
                if (t.Kind == ObjectKind.Creature) list.Add(Category("Feats", "feat", () => Feats(t, false, null)));
                list.Add(Category("Skills", "skill", () => Skills(t, false)));
                list.Add(Category("Items", "bag", () => Items(t, false)));
            }
        }
        // For items the whole free list is thrown away and replaced by a fixed ring.
        if (!self && t.Kind == ObjectKind.Item)
        {
            list = FixedRing((0, new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(t.ObjectId) }),
                (1, Category("Cast Spell", "magic", () => Spells(t, false))),
                (4, Icon(new RadialEntry { Label = "Pick up", Glyph = "pickup",
                    Act = () => Session.Request("pickup", new { item = t.ObjectId }) }, "ir_pickup")));
            // Equip goes in slot 2 and Equip Offhand in slot 6, each only when its fact is true.
            if (Fact("equipGround"))
                list[2] = Icon(new RadialEntry { Label = "Equip", Glyph = "weapon",
                    Act = () => Session.Request("equip-ground", new { item = t.ObjectId }) }, "ir_equip_r");
            if (Fact("equipOffhand"))
                list[6] = Icon(new RadialEntry { Label = "Equip Offhand", Glyph = "offhand",
                    Act = () => Session.Request("equip-ground", new { item = t.ObjectId, offhand = true }) }, "ir_equip_l");
        }
        if (!self && t.Kind == ObjectKind.Creature)
        {
            List<RadialEntry> extra = list.Where(e => e.Label is "Talk" or "Trap").ToList();
            list = FixedRing((0, new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(t.ObjectId) }),
                (1, Category("Cast Spell", "magic", () => Spells(t, false))),
                (3, Category("Special Attacks", "combat", () => CombatAbilities(t, false))),
                (6, Category("Special Abilities", "feat", () => SpecialAbilities(t, false))));
            // A dead creature gets Open in slot 4 only when it is flagged lootable.
            if (dead && t.Flags.HasFlag(ObjectFlags.Lootable))
                list[4] = new RadialEntry { Label = "Open", Glyph = "chest", Act = () => OpenContainer(t.ObjectId) };
            if (!dead) list[2] = new RadialEntry { Label = "Attack", Glyph = "attack",
                Act = () => Session.Request("attack", new { target = t.ObjectId }) };
            // A living associate's ring replaces everything built so far. Otherwise a party entry
            // takes slot 7 when that slot is still hidden, and Barter then fills slot 5 if it is
            // hidden.
            if (!dead && Fact("associate")) list = AssociateRoot(t);
            else if (PartyEntry(t) is { } join && list[7].Hidden)
            {
                list[7] = join;
                if (list[5].Hidden) list[5] = Icon(new RadialEntry { Label = Tlk(6835, "Barter"), Glyph = "party",
                    Act = () => Barter(t) }, "ir_barter");
            }
        }
        if (!self && t.Kind is ObjectKind.Door or ObjectKind.Placeable)       // Slot 5 is always Bash.
        {
            bool door = t.Kind == ObjectKind.Door;
            bool locked = t.Flags.HasFlag(ObjectFlags.Locked) || Fact("locked");
            bool open = t.Flags.HasFlag(ObjectFlags.Open);
            ActionKind action = DoorMenuAction(t);
            // The Trap slot is always present, but disabled unless the target is trapped and skill
            // 2 exists.
            list = FixedRing((0, new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(t.ObjectId) }),
                (1, Category("Cast Spell", "magic", () => Spells(t, false))),
                (2, Icon(new RadialEntry { Label = door ? open ? "Close" : "Open" : "Use", Glyph = "use",
                    Act = () => { if (door)
                        { Session.Send(new ActionRequestMessage { Action = action, Target = t.ObjectId }.Write(), true); }
                    else Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = t.ObjectId }.Write(), true);
                    } }, door ? open ? "ir_close" : "ir_open" : "ir_use")),
                (3, new RadialEntry { Label = "Trap", Glyph = "trap",
                    Disabled = !Fact("trapped") || _book.Skill(2) == null,
                    Open = () => TrapCommands(t) }),
                (5, Icon(new RadialEntry { Label = "Bash", Glyph = "attack",
                    Act = () => Session.Request("attack", new { target = t.ObjectId }) }, "ir_bash")));
            // The single | binds first, so this reads as (!door | locked) || lockable. Every
            // placeable gets slot 6, while a door gets it only when locked or lockable. An
            // unlocked, non-lockable placeable therefore shows Lock, disabled.
            if (!door | locked || Fact("lockable"))
                list[6] = Icon(new RadialEntry { Label = locked ? "Unlock" : "Lock", Glyph = locked ? "unlock" : "lock",
                    Disabled = !locked && !Fact("lockable"),
                    Act = () => Session.Request("lock-object", new { target = t.ObjectId, locked = !locked }) },
                    locked ? "ir_unlock" : "ir_lock");
        }
        // DM tools appear only when the ExtendMenu hook is set and Dm returns at least one tool.
        // Dm is called again when the entry opens, and a null result then gives an empty ring.
        if (Interaction.ExtendMenu != null && Dm(t) is { Count: > 0 } tools)
        {
            var toolRoot = new RadialEntry { Label = "DM tools", Glyph = "magic", Detail = $"Dungeon Master · {tools.Count} tools",
                Open = () => Dm(t) ?? [] };
            // Placement order: first hidden slot of this ring; otherwise, for a full eight-slot
            // ring whose slot 6 opens a child, that child's first hidden slot (or its end);
            // otherwise the end of this list.
            int hidden = list.FindIndex(entry => entry.Hidden);
            if (hidden >= 0) list[hidden] = toolRoot;
            else if (list.Count == 8 && list[6].Open is { } abilities)
                list[6].Open = () =>
                {
                    var children = abilities();
                    int child = children.FindIndex(entry => entry.Hidden);
                    if (child >= 0) children[child] = toolRoot;
                    else children.Add(toolRoot);
                    return children;
                };
            else list.Add(toolRoot);
        }
        return list;
    }
    /// <summary>The Trap child's four choices, on slots 0, 2, 4 and 6.</summary>
    private List<RadialEntry> TrapCommands(ObjectView target)
    {
        // Read when the ring is built, not when a choice is picked.
        bool available = Fact("trapped") && _book.Skill(2) != null;
        // Every choice is disabled when the trap is unavailable. Sub 101 also needs
        // trapRecoverable, and subs 0 and 101 need trapDisarmable. For example, a trap that is
        // recoverable but not disarmable leaves Recover Trap disabled.
        RadialEntry Choice(int sub, string label) => SlotEntry(
            new BarSlot { Kind = "skill", Id = 2, Sub = sub }, target, label, "trap",
            !available || (sub == 101 && !Fact("trapRecoverable")) || (sub is 0 or 101 && !Fact("trapDisarmable")));
        return FixedRing((0, Choice(102, "Examine")),
            (2, Choice(0, "Disable Trap")),
            (4, Choice(100, "Flag Trap")),
            (6, Choice(101, "Recover Trap")));
    }

    public void OpenTrap(TrapFx.Shown trap, Vector2 at)
    {
        // The hidden root only anchors the menu at the screen point. Its children send use-skill
        // with the trap's own id and check no facts.
        var root = new RadialEntry { Label = trap.Name, Glyph = "trap", Hidden = true };     // Anchor only.
        OpenMenu(root, at, () => FixedRing((0, new RadialEntry { Label = "Examine", Glyph = "eye",
            Act = () => Session.Request("use-skill", new { skill = 2, sub = 102, target = trap.Id }) }),
            (1, new RadialEntry { Label = "Disarm Trap", Glyph = "trap",
            Act = () => Session.Request("use-skill", new { skill = 2, sub = 0, target = trap.Id }) }),
            (2, new RadialEntry { Label = "Recover Trap", Glyph = "trap",
            Act = () => Session.Request("use-skill", new { skill = 2, sub = 101, target = trap.Id }) })));
    }

    /// <summary>An eight-slot ring holding the given entries; the other slots are hidden.</summary>
    internal static List<RadialEntry> FixedRing(params (int Slot, RadialEntry Entry)[] entries)
    {
        // Each unused slot is both hidden and disabled. A slot given twice keeps the later entry,
        // and a slot outside 0–7 throws ArgumentOutOfRangeException.
        var ring = Enumerable.Range(0, 8).Select(_ => new RadialEntry { Hidden = true, Disabled = true }).ToList();
        foreach (var (slot, entry) in entries) ring[slot] = entry;
        return ring;
    }

    internal static RadialEntry Icon(RadialEntry entry, string icon)
    {
        // An existing look is kept; otherwise one is built from the label, glyph, Active and
        // usable = !Disabled as they stand now. The icon list is then replaced by the single icon,
        // and the same entry object is changed and returned.
        entry.Look = (entry.Look ?? new SlotLook(entry.Label, [], entry.Glyph, -1, entry.Active, !entry.Disabled))
            with { Icons = [icon] };
        return entry;
    }

    private List<RadialEntry> Commands()
    {
        // Each command sends voice-chat with its own voice id; slots 0, 1 and 7 stay hidden.
        RadialEntry Command(string label, string icon, int voice) => Icon(new RadialEntry { Label = label,
            Glyph = "command", Act = () => Session.Request("voice-chat", new { id = voice }) }, icon);
        return FixedRing((2, Command("Attack Nearest", "ir_attacknearest", 0)),
            (3, Command("Follow", "ir_follow", 22)), (4, Command("Stand Your Ground", "ir_standgrnd", 10)),
            (5, Command("Guard Me", "ir_guard", 9)), (6, Command("Heal Me", "ir_healme", 4)));
    }

    /// <summary>
    /// Falls back when no content is loaded or the TLK string is null or empty.
    /// </summary>
    private string Tlk(uint strref, string fallback) => Session.Content?.Resources.TlkString(strref) is { Length: > 0 } s ? s : fallback;

    /// <summary>
    /// Sends associate-command with the given negative command id for this associate.
    /// </summary>
    private RadialEntry Order(ObjectView t, int command, uint strref, string fallback, string icon) =>
        Icon(new RadialEntry { Label = Tlk(strref, fallback), Glyph = "command",
            Act = () => Session.Request("associate-command", new { target = t.ObjectId, command }) }, icon);

    /// <summary>The ring of an associate: its orders, with the non-combat commands in a child ring.</summary>
    private List<RadialEntry> AssociateRoot(ObjectView t)
    {
        return FixedRing(
            (0, Order(t, -4, 1483, "Heal Me", "ir_healme")), (1, Category("Cast Spell", "magic", () => Spells(t, false))),
            (2, Order(t, -3, 5345, "Attack Nearest", "ir_attacknearest")), (3, Order(t, -5, 682, "Follow", "ir_follow")),
            (4, Order(t, -2, 1477, "Stand Your Ground", "ir_standgrnd")),
            (5, Order(t, -7, 1474, "Guard Me", "ir_guard")), (6, Category("Special Abilities", "feat", () => AssociateAbilities(t))),
            (7, Icon(new RadialEntry { Label = Tlk(1478, "Non-Combat Commands"), Glyph = "command",
                Open = () => AssociateActions(t) }, "ir_assoc_action")));
    }

    private List<RadialEntry> AssociateActions(ObjectView t)
    {
        var actions = FixedRing((0, new RadialEntry { Label = "Examine", Glyph = "eye", Act = () => Examine?.Invoke(t.ObjectId) }));
        // A missing or non-integer associateType reads as 0. Kind 0, or any kind not listed,
        // leaves a ring holding only Examine.
        int kind = Facts is { } f && f.TryGetProperty("associateType", out var value) && value.TryGetInt32(out int raw) ? raw : 0;
        switch (kind)
        {
            case 1:
                actions[1] = Order(t, -18, 1467, "Pick Lock", "ir_picklock");
                actions[2] = Order(t, -19, 3731, "Inventory", "ir_inventory");
                actions[3] = Order(t, -17, 1068, "Remove From Party", "ir_kick");
                actions[4] = Order(t, -20, 3842, "Disarm trap", "ir_hand_trap");
                actions[5] = Order(t, -21, 83327, "Toggle Spell-Casting", "ir_spell");
                actions[6] = Order(t, -22, 83410, "Toggle Stealth Mode", "ir_stealth");
                actions[7] = Order(t, -23, 83411, "Toggle Search Mode", "ir_search");
                break;
            case 2:
                actions[3] = Order(t, -9, 1569, "Unsummon", "ir_unsummon");
                break;
            case 3:
                actions[2] = FamiliarEntry(true);
                // The look was built as usable when the entry was made, so disabling the entry
                // alone would not change how it is drawn.
                if (!Fact("canPossessFamiliar")) { actions[2].Disabled = true; actions[2].Look = actions[2].Look with { Usable = false }; }
                actions[3] = Order(t, -8, 1569, "Unsummon", "ir_unsummon");
                break;
            case 4:
                actions[3] = Order(t, -10, 1569, "Unsummon", "ir_unsummon");
                break;
            case 5:
                actions[3] = Order(t, -12, 6393, "Release from Domination", "ir_reldom");
                break;
        }
        return actions;
    }

    private List<RadialEntry> AssociateAbilities(ObjectView t)
    {
        var abilities = SpecialAbilities(t, true);
        // Assumes the special-abilities ring has a slot 1, then puts the skill with id 18 there.
        if (_book.Skill(18) is { } defensive) abilities[1] = SlotEntry(new BarSlot { Kind = "skill", Id = defensive.Skill }, t);
        return abilities;
    }

    private RadialEntry FamiliarEntry(bool possess)
    {
        // The familiar id comes from the facts; GetUInt32 throws when the value is not a number
        // that fits a uint. Possess sends this target, while Unpossess sends no arguments.
        uint target = Facts is { } f && f.TryGetProperty("familiar", out var v) ? v.GetUInt32() : 0x7F000000u;
        var entry = new RadialEntry { Label = possess ? "Possess Familiar" : "Unpossess Familiar", Glyph = "eye",
            Look = new SlotLook(possess ? "Possess Familiar" : "Unpossess Familiar", [possess ? "ife_possess" : "ife_unpossess"], "eye", -1, false, true),
            Act = () => { if (possess) Session.Request("possess-familiar", new { target }); else Session.Request("unpossess-familiar"); } };
        return entry;
    }

    /// <summary>Combat feats are those of 2DA category 22.</summary>
    private bool CombatFeat(int feat) => Session.Content?.Resources.TwoDA("feat").GetInt(feat, "CATEGORY", -1) == 22;

    /// <summary>
    /// Combat modes other than mode 10 come first, sorted by mode number, followed by the feats
    /// that pass CombatFeat.
    /// </summary>
    private List<RadialEntry> CombatAbilities(ObjectView t, bool self) => _book.Modes.Where(m => m.Combat && m.Mode != 10)
        .OrderBy(m => m.Mode).Select(m => SlotEntry(new BarSlot { Kind = "mode", Id = m.Mode }, null))
        .Concat(Feats(t, self, f => CombatFeat(f.Feat))).ToList();
}
