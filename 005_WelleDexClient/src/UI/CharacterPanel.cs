/*
 * Builds and live-refreshes a character sheet from JSON documents that the session delivers.
 * Opening the window or an xp-changed notice sends a "character" request. The "character-sheet"
 * reply for the controlled creature reaches OnNotify, which keeps the parsed document in _last.
 * Fill then throws away the whole widget tree and rebuilds the header, ability column, combat
 * column and tabs from that document. View state lives in fields and carries across each rebuild:
 * the chosen tab, the skill search, the trained-only switch, and scroll positions keyed by
 * ScrollContainer name. _Ready dereferences Session, so Session must be set before the panel
 * enters the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
using static WelleDex.Client.UI.Kit.Palette;
using static WelleDex.Client.UI.Kit.Ui;

namespace WelleDex.Client.UI;

/// <summary>The character-sheet window: abilities, saving throws, combat
/// statistics, and feats and skills. Kept up to date live.</summary>
public partial class CharacterPanel : UiTheme.Window
{
    /// <summary>The player whose sheet this is.</summary>
    public ClientSession? Session;

    /// <summary>Raised when the player asks to level up.</summary>
    public Action? LevelUpRequested;
    /// <summary>
    /// The one container that Fill empties and repopulates; every part of the sheet hangs below it,
    /// so clearing it clears the whole sheet.
    /// </summary>
    VBoxContainer _content = null!;
    /// <summary>
    /// The Level Up button of the current header; each Fill replaces it, so OnNotify checks that it
    /// is still a valid object before touching it.
    /// </summary>
    Button _levelUp = null!;
    /// <summary>
    /// Last "canLevelUp" value from an xp-changed notice, false until the first one arrives; Header
    /// reads it for both the medallion glow and the button, so it survives rebuilds.
    /// </summary>
    bool _canLevelUp;
    /// <summary>
    /// Selected tab index, written by TabChanged and by ShowTab, and clamped to 0..2 when Tabs
    /// applies it.
    /// </summary>
    int _tab;
    /// <summary>
    /// Trimmed skill search text, kept here so the rebuilt search box and filter start from the
    /// player's last input.
    /// </summary>
    string _skillFilter = "";
    /// <summary>
    /// State of the "Trained only" box, restored on each rebuild like the search text.
    /// </summary>
    bool _trainedOnly;
    /// <summary>
    /// Icon textures by resref; null results are stored too, so a resref that has no icon is looked
    /// up only once.
    /// </summary>
    readonly Dictionary<string, Texture2D?> _icons = [];

    /// <summary>
    /// Indexed by an ability's position in the sheet's "abilities" array, so that array must list
    /// the six abilities in this order and have no more than six entries.
    /// </summary>
    static readonly string[] AbilityFull =
        ["Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma"];

    /// <summary>Feat category ids to their display name, in display order.</summary>
    static readonly Dictionary<int, string> FeatCategories = new()
    {
        [5] = "Class and racial",
        [1] = "Combat",
        [2] = "Active combat",
        [3] = "Defensive",
        [4] = "Magical",
        [6] = "Other",
    };

    /// <summary>
    /// Parallel to AbilityFull: entry i is the tooltip text for the ability at index i.
    /// </summary>
    static readonly string[] AbilityAffects =
    [
        "Melee attack and damage rolls, how much you can carry, and Strength skills such as Discipline.",
        "Armour Class (up to your armour's limit), ranged attack rolls, Reflex saves, and skills such as Hide, Move Silently, Parry and Tumble.",
        "Hit points gained every level, Fortitude saves, and Concentration.",
        "Skill points every level, a wizard's spells (bonus spells and save DCs), and skills such as Lore, Search and Spellcraft.",
        "Will saves, the spells of clerics, druids, paladins and rangers, and skills such as Heal, Listen and Spot.",
        "The spells of sorcerers and bards, turning undead, and social skills such as Persuade, Bluff and Intimidate.",
    ];

    /// <summary>
    /// Makes a 1010 by 690 window placed at (40, 70) and ties it to the given session.
    /// </summary>
    public static CharacterPanel Create(ClientSession session)
    {
        var panel = Create<CharacterPanel>("Character", new Vector2(1010, 690));
        panel.Session = session;
        panel.OffsetLeft = 40;
        panel.OffsetTop = 70;
        return panel;
    }

    /// <summary>
    /// Shows a "Loading…" placeholder until the first sheet arrives and Fill replaces it.
    /// </summary>
    public override void _Ready()
    {
        Theme = GameTheme.Theme;
        _content = Ui.VBox(14);
        _content.SizeFlagsVertical = SizeFlags.ExpandFill;
        Body.AddChild(_content);
        _content.AddChild(Ui.Text("Loading…", Ui.TextStyle.Secondary));
        CharacterSheetRefresh.Attach(this, Session!);
        // The handler is removed again when the panel leaves the tree, so the session stops
        // calling OnNotify on a panel that is gone.
        Session!.NotifyReceived += OnNotify;
        TreeExiting += () => Session!.NotifyReceived -= OnNotify;
    }

    /// <summary>Shows or hides the sheet, and refreshes it when opening.</summary>
    public void Toggle()
    {
        // Closing keeps the last sheet; opening shows it at once and asks for a fresh one, which
        // arrives later through OnNotify.
        if (Visible)
        {
            Close();
            return;
        }
        Visible = true;
        Session!.Request("character");
    }

    /// <summary>Switches to a given tab — 0 Skills, 1 Feats, 2 Details.</summary>
    public void ShowTab(int tab)
    {
        // Rebuilds from the cached document so the new tab shows at once; with no document yet,
        // the index simply waits for the first Fill.
        _tab = tab;
        if (_last is not null) Fill(_last.RootElement);
    }

    // --- live updates ---

    JsonDocument? _last;

    /// <summary>
    /// Handles two notice kinds, and only for the creature the session controls. xp-changed updates
    /// the level-up flag without a rebuild. character-sheet replaces the cached document and
    /// rebuilds.
    /// </summary>
    void OnNotify(NotifyMessage m)
    {
        if (m.Kind == "xp-changed" && m.Subject == Session!.ControlledId)
        {
            // The notice document is disposed at the end of this branch; only the flag is kept
            // from it.
            using var doc = JsonDocument.Parse(m.Json);
            _canLevelUp = doc.RootElement.TryGetProperty("canLevelUp", out var up) &&
                          up.ValueKind == JsonValueKind.True;
            // Only the button's visibility changes here; the medallion glow picks up the new flag
            // at the next Fill.
            if (_levelUp is not null && GodotObject.IsInstanceValid(_levelUp))
                _levelUp.Visible = _canLevelUp;
            // The XP bar and level need fresh numbers, but only an open sheet asks for them.
            if (Visible) Session.Request("character");
            return;
        }
        if (m.Kind != "character-sheet" || m.Subject != Session!.ControlledId) return;
        // Exact text comparison: an unchanged payload skips the rebuild and keeps hover and scroll
        // state. Any difference in formatting counts as a change.
        if (_last?.RootElement.GetRawText() == m.Json) return;
        // JsonDocument holds pooled buffers, so the old one is disposed before it is replaced.
        // Elements taken from it must not outlive it.
        _last?.Dispose();
        _last = JsonDocument.Parse(m.Json);
        Fill(_last.RootElement);
    }

    // --- sheet ---

    static string WeaponDamage(JsonElement weapon)
    {
        // Two payload shapes. Without "diceMin" it is a plain "min-max" range. Otherwise dice
        // range, signed flat part and extra bonuses, e.g. diceMin 2, diceMax 16, flat -1 and one
        // bonus {amount "1d6", type "Fire"} gives "2-16 - 1, +1d6 Fire".
        if (!weapon.TryGetProperty("diceMin", out _))
            return $"{I(weapon, "min")}-{I(weapon, "max")}";
        var flat = I(weapon, "flat");
        var s = $"{I(weapon, "diceMin")}-{I(weapon, "diceMax")}" +
                (flat > 0 ? $" + {flat}" : flat < 0 ? $" - {-flat}" : "");
        // Bonus "amount" and "type" are read as strings through S, so each must be a JSON string
        // to show.
        if (weapon.TryGetProperty("bonuses", out var bonuses) &&
            bonuses.ValueKind == JsonValueKind.Array)
            foreach (var b in bonuses.EnumerateArray())
                s += $", +{S(b, "amount")} {S(b, "type")}";
        return s;
    }

    /// <summary>
    /// Zero shows as "+0"; negative numbers keep their own minus sign.
    /// </summary>
    static string Signed(int v) => v < 0 ? v.ToString() : "+" + v;

    /// <summary>
    /// Returns the fallback when the property is missing or not a whole number that fits an int,
    /// such as 2.5 or a string. The element itself must be a JSON object, because TryGetProperty
    /// throws on any other kind.
    /// </summary>
    static int I(JsonElement e, string name, int fallback = 0) =>
        e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;

    /// <summary>
    /// Only JSON strings count; null, numbers and missing properties give "". Text is passed
    /// through NwnText.Strip before display.
    /// </summary>
    static string S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? NwnText.Strip(v.GetString() ?? "") : "";

    /// <summary>
    /// True only for a literal JSON true; "true" as a string or 1 reads as false.
    /// </summary>
    static bool B(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    Texture2D? GameIcon(string resref)
    {
        // An empty resref returns null without touching the cache.
        if (resref.Length == 0) return null;
        return _icons.TryGetValue(resref, out var t) ? t
            : _icons[resref] = ChargenModel.Icon(Session!.Content, resref);
    }

    /// <summary>
    /// Rebuilds the whole sheet from one document. Scroll positions are saved by node name first,
    /// so ScrollContainer names must be unique under _content, or ToDictionary throws.
    /// </summary>
    void Fill(JsonElement d)
    {
        // owned is false because nodes created in code have no owner, and the default search would
        // not find them.
        var scrollOffsets = _content.FindChildren("*", "ScrollContainer", true, false)
            .OfType<ScrollContainer>()
            .ToDictionary(s => s.Name.ToString(), s => s.ScrollVertical);
        foreach (var child in _content.GetChildren(false))
        {
            // Detaching before QueueFree takes the old nodes out at once, so they neither share
            // layout with the new ones nor get found by the deferred restore below.
            _content.RemoveChild(child);
            child.QueueFree();
        }

        TitleLabel.Text = "Character";
        _content.AddChild(Header(d));
        var columns = HBox(20);
        columns.SizeFlagsVertical = SizeFlags.ExpandFill;
        _content.AddChild(columns);
        columns.AddChild(AbilityColumn(d));
        columns.AddChild(CombatColumn(d));
        // Column order matters: the header sits above, and abilities, combat and tabs run left to
        // right.
        columns.AddChild(Tabs(d));

        // Restored after a deferred call, once the new ScrollContainers have had a layout pass;
        // before that their range is empty and a set offset would be clamped to zero.
        Callable.From(() =>
        {
            // The panel may have been freed before the deferred call runs.
            if (!GodotObject.IsInstanceValid(_content)) return;
            foreach (var s in _content.FindChildren("*", "ScrollContainer", true, false).OfType<ScrollContainer>())
                if (scrollOffsets.TryGetValue(s.Name.ToString(), out var v)) s.ScrollVertical = v;
        }).CallDeferred();
    }

    /// <summary>The sheet's head: the level medallion (glowing while a level can be taken), the name,
    /// race and classes, the experience bar from this level's threshold to the next, and the Level Up
    /// button, shown only while the character can level up.</summary>
    Control Header(JsonElement d)
    {
        // Header builds a new button on every Fill. Header also stores it in _levelUp, so OnNotify
        // works on the current one.
        var row = HBox(16);
        row.AddChild(new LevelMedallion { Level = I(d, "level"), Glow = _canLevelUp, CustomMinimumSize = new Vector2(72, 72) });
        var text = VBox(4);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(text);
        text.AddChild(Text(S(d, "name"), Ui.TextStyle.Heading));
        // Example: "Half-elf  ·  Fighter 3 / Wizard 2".
        var classes = d.TryGetProperty("classes", out var cl) && cl.ValueKind == JsonValueKind.Array
            ? string.Join(" / ", cl.EnumerateArray().Select(c => $"{S(c, "name")} {I(c, "level")}"))
            : "";
        // Empty parts are dropped so there is no stray separator, e.g. a missing race leaves just
        // the classes.
        text.AddChild(Text(string.Join("  ·  ", new[] { S(d, "race"), classes }.Where(x => x.Length > 0)), Ui.TextStyle.Secondary));
        // The bar runs from this level's threshold to the next one's.
        int xp = I(d, "xp"), from = I(d, "xpLevel"), to = I(d, "xpNext");
        var bar = new Bar { CustomMinimumSize = new Vector2(0, 14), FontSize = 10, ShowTrail = false,
            Fill = Palette.Xp, FillTop = Palette.Xp.Lightened(0.3f), TextOverride = $"{xp} / {to} XP" };
        // The range is kept at least 1, for when both thresholds are equal or missing.
        bar.Set(xp - from, Math.Max(1, to - from));
        text.AddChild(bar);
        // The click only raises LevelUpRequested; what happens then is up to whoever subscribes.
        _levelUp = Ui.Primary("Level Up", () => LevelUpRequested?.Invoke());
        _levelUp.Visible = _canLevelUp;
        _levelUp.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_levelUp);
        return row;
    }

    Control AbilityColumn(JsonElement d)
    {
        var col = VBox(10);
        col.CustomMinimumSize = new Vector2(252, 0);

        col.AddChild(Section("Abilities"));
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        col.AddChild(grid);
        var index = 0;
        // "abilities" is required; GetProperty throws when it is missing.
        foreach (var a in d.GetProperty("abilities").EnumerateArray())
        {
            // A fresh local for each pass, so each tooltip closure keeps its own index rather than
            // the final counter.
            var i = index++;
            var score = I(a, "score");
            var @base = I(a, "base");
            var mod = I(a, "mod");
            var row = new TipPanel { CustomMinimumSize = new Vector2(122, 84), MouseFilter = MouseFilterEnum.Stop };
            row.AddThemeStyleboxOverride("panel",
                Styles.Box(Bg2, 10, Line, 1, 10, 8, 0, .45f));
            Hover(row,
                Styles.Box(Bg2, 10, Line, 1, 10, 8, 0, .45f),
                Styles.Box(Bg3, 10, AccentDim, 1, 10, 8, 0, .45f));
            var inner = VBox(0);
            inner.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(inner);
            var name = Text(AbilityFull[i].ToUpperInvariant(), Ui.TextStyle.Caption, TextSecondary, 11);
            name.AddThemeFontOverride("font", Fonts.UiBold);
            inner.AddChild(name);
            var line = HBox(8);
            line.MouseFilter = MouseFilterEnum.Ignore;
            // Score above base is green, below is red. Example: base 14 with a +2 belt gives score
            // 16 in green.
            var scoreColor = score > @base ? Success : score < @base ? Danger : Palette.Text;
            line.AddChild(Text(score.ToString(), Ui.TextStyle.Display, scoreColor, 32));
            line.AddChild(Spacer());
            line.AddChild(Chip.Create(Signed(mod),
                mod > 0 ? Accent : mod < 0 ? Danger : TextSecondary, false, null, 13));
            inner.AddChild(line);
            var rows = new List<(string, string, Color?)> { ("Modifier", Signed(mod), null), ("Base score", @base.ToString(), null) };
            // The effects row shows only when items or effects move the score, e.g. "+2" for 14 →
            // 16.
            if (score != @base)
                rows.Add(("From effects and items", Signed(score - @base), score > @base ? Success : Danger));
            // The card is built only when the tooltip opens, from values captured now.
            row.Tooltip = () => Tip.Card(AbilityFull[i], $"Score {score}",
                AbilityAffects[i], null, rows);
            grid.AddChild(row);
        }

        col.AddChild(Section("Saving throws"));
        var saves = HBox(8);
        col.AddChild(saves);
        var sv = d.GetProperty("saves");
        // baseSaves is optional; when it is absent or not an object, the whole save value counts
        // as the class base.
        var baseSaves = d.TryGetProperty("baseSaves", out var bs) ? bs : (JsonElement?)null;
        // Modifiers by array position, matching AbilityFull indexes: 1 Dexterity, 2 Constitution,
        // 4 Wisdom.
        var abilities = d.GetProperty("abilities").EnumerateArray().Select(a => I(a, "mod")).ToArray();
        foreach (var (at, title, ability, what) in new[]
        {
            ("fortitude", "Fortitude", 2, "Resists poison, disease, death magic and other attacks on your body."),
            ("reflex", "Reflex", 1, "Lets you dodge area attacks such as fireballs and traps for half damage or less."),
            ("will", "Will", 4, "Resists charms, fear, compulsions and other attacks on your mind."),
        })
        {
            var value = I(sv, at);
            var b = baseSaves is { ValueKind: JsonValueKind.Object } bb ? I(bb, at) : value;
            // A short abilities array gives a modifier of 0 rather than an index error.
            var abilityMod = ability < abilities.Length ? abilities[ability] : 0;
            var box = StatTile(title.ToUpperInvariant(), Signed(value), null, new Vector2(78, 64));
            // The remainder after the class base and the ability is what feats, items and effects
            // add. Example: Fortitude 7, base 5, Constitution +1 gives +1.
            box.Tooltip = () => Tip.Card(title + " save", Signed(value), what, null,
                [("Class base", Signed(b), null), (AbilityFull[ability] + " modifier", Signed(abilityMod), null),
                 ("Feats, items and effects", Signed(value - b - abilityMod), null)]);
            saves.AddChild(box);
        }
        return col;
    }

    Control CombatColumn(JsonElement d)
    {
        var col = VBox(10);
        col.CustomMinimumSize = new Vector2(232, 0);

        col.AddChild(Section("Combat"));
        var main = HBox(8);
        col.AddChild(main);
        var hp = I(d, "hp");
        var max = I(d, "maxHp");
        var temp = I(d, "tempHp");
        // The tile's suffix shows the maximum beside the current value, e.g. "23 / 30".
        var hpBox = StatTile("HIT POINTS", hp.ToString(), "heart", new Vector2(112, 84), HealthBright, suffix: "/ " + max);
        var hpBar = new Bar { CustomMinimumSize = new Vector2(0, 5), ShowText = false, Radius = 2, ShowTrail = false };
        // Temporary hit points go to the bar as its third value.
        hpBar.Set(hp, max, temp);
        ((VBoxContainer)hpBox.GetChild(0)).AddChild(hpBar);
        hpBox.Tooltip = () => Tip.Card("Hit points", $"{hp} of {max}",
            "When your hit points fall to zero you fall unconscious and die. Resting restores them.",
            null, temp > 0 ? new[] { ("Temporary", "+" + temp, (Color?)TempHealth) } : null);
        main.AddChild(hpBox);
        var ac = I(d, "ac");
        var acBox = StatTile("ARMOR CLASS", ac.ToString(), "shield", new Vector2(112, 84), Info);
        // acParts is optional; without it the tooltip shows only the base 10.
        var parts = d.TryGetProperty("acParts", out var p) ? p : (JsonElement?)null;
        acBox.Tooltip = () =>
        {
            // Every AC breakdown starts from the fixed base of 10; parts that are zero are left
            // out.
            var rows = new List<(string, string, Color?)> { ("Base", "10", null) };
            if (parts is { ValueKind: JsonValueKind.Object } ap)
            {
                foreach (var (key, label) in new[]
                {
                    ("armour", "Armour"), ("shield", "Shield"), ("dex", "Dexterity"), ("size", "Size"),
                    ("natural", "Natural"), ("deflection", "Deflection"), ("dodge", "Dodge"),
                })
                    if (I(ap, key) != 0) rows.Add((label, Signed(I(ap, key)), null));
                // "penalty" arrives as a positive amount and is shown with a minus, in the danger
                // colour.
                if (I(ap, "penalty") != 0) rows.Add(("Penalties", "-" + I(ap, "penalty"), Danger));
            }
            return Tip.Card("Armor Class", $"AC {ac}",
                "How hard you are to hit: an attack hits when its roll plus attack bonus reaches your AC.",
                null, rows);
        };
        main.AddChild(acBox);

        var lines = VBox(2);
        col.AddChild(lines);
        // Only hands whose entry is a JSON object get a row, so a missing off-hand entry adds
        // nothing.
        if (d.TryGetProperty("weapons", out var w))
            foreach (var key in new[] { "main", "off" })
                if (w.TryGetProperty(key, out var W) && W.ValueKind == JsonValueKind.Object)
                    lines.AddChild(StatRow("combat", key == "main" ? "Attack bonus" : "Off-hand attack",
                        Signed(I(W, "attack")), S(W, "name") + " - damage " + WeaponDamage(W),
                        "Weapon attack bonus"));
        var bab = I(d, "bab");
        var attacks = Math.Max(1, I(d, "attacks"));
        // Each extra attack steps down by 5. Example: bab 11 with 3 attacks gives "+11 / +6 / +1".
        // At least one attack is always shown.
        var chain = string.Join(" / ", Enumerable.Range(0, attacks).Select(i => Signed(bab - 5 * i)));
        lines.AddChild(StatRow("combat", "Base attack", chain,
            $"{attacks} attack{(attacks == 1 ? "" : "s")} per round. Each extra attack in a round is made at -5.",
            "Base attack bonus"));
        lines.AddChild(StatRow("magic", "Spell resistance", I(d, "spellResistance").ToString(),
            "Hostile spells must beat this number (d20 + caster level) to affect you.", "Spell resistance"));
        var asf = I(d, "arcaneFailure");
        lines.AddChild(StatRow("book", "Arcane failure", asf + "%",
            "The chance that an arcane spell with a somatic component fails because of the armour and shield you wear.",
            "Arcane spell failure", asf > 0 ? Warning : null));
        var acp = I(d, "armourCheckPenalty");
        lines.AddChild(StatRow("armor", "Armour check", acp > 0 ? $"-{acp}" : "0",
            "Penalty from armour and shield to skills marked with the armour icon (Hide, Move Silently, Tumble...).",
            "Armour check penalty", acp > 0 ? Warning : null));
        // When present, runSpeed must be a JSON number; GetSingle throws on anything else.
        var runSpeed = d.TryGetProperty("runSpeed", out var r) ? r.GetSingle() : 0f;
        lines.AddChild(StatRow("boots", "Speed", $"{runSpeed:0.0} m/s",
            "How fast you run. Walking, stealth and detect mode are slower.", "Movement speed"));
        // Encumbrance, in tenths of a pound.
        var weight = I(d, "weight");
        var normal = I(d, "carryNormal");
        var heavy = I(d, "carryHeavy");
        var loadBox = VBox(4);
        loadBox.MouseFilter = MouseFilterEnum.Ignore;
        var loadRow = HBox(8);
        loadRow.MouseFilter = MouseFilterEnum.Ignore;
        loadRow.AddChild(Icons.Rect("inventory", 16, TextMuted));
        var loadTitle = Text("Load", TextStyle.Small);
        loadTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        loadRow.AddChild(loadTitle);
        // Overloaded only when a limit is known and weight exceeds it; weight equal to the limit
        // is not over.
        var over = normal > 0 && weight > normal;
        loadRow.AddChild(Text(normal > 0
                ? $"{weight / 10.0:0.#} / {normal / 10.0:0} lb"
                : $"{weight / 10.0:0.#} lb",
            TextStyle.Strong, over ? Warning : null, 14));
        loadBox.AddChild(loadRow);
        // The bar needs a positive limit as its range, so without one only the weight text shows.
        if (normal > 0)
        {
            var bar = new Bar { CustomMinimumSize = new Vector2(0, 5), ShowText = false, Radius = 2,
                Fill = over ? Warning : AccentDim, FillTop = Accent, ShowTrail = false };
            bar.Set(weight, normal, 0);
            loadBox.AddChild(bar);
        }
        // Built by hand like StatRow, because its body holds a bar as well as the text line.
        var loadLine = new TipPanel { MouseFilter = MouseFilterEnum.Stop };
        var loadHover = Styles.Box(Colors.Transparent, 6, null, 0, 6, 5, 0, .45f);
        loadLine.AddThemeStyleboxOverride("panel", loadHover);
        Hover(loadLine, loadHover, Styles.Box(new Color(1, 1, 1, .05f), 6, null, 0, 6, 5, 0, .45f));
        loadLine.AddChild(loadBox);
        loadLine.Tooltip = () => Tip.Card("Load", $"{weight / 10.0:0.#} lb carried",
            "Carrying more than your Strength allows slows you down; far more and you can barely move.",
            null, normal > 0 ? [("Unencumbered up to", $"{normal / 10.0:0} lb", null),
                ("Overloaded beyond", $"{heavy / 10.0:0} lb", null)] : null);
        lines.AddChild(loadLine);
        return col;
    }

    /// <summary>A labelled figure in a bordered box, for a headline value.</summary>
    static TipPanel StatTile(string caption, string value, string? icon,
        Vector2 size, Color? valueColor = null, string? suffix = null)
    {
        // Layout: the box holds a VBox (index 0, which CombatColumn reaches into) with a
        // caption-and-icon row above a value row.
        var box = new TipPanel { CustomMinimumSize = size, MouseFilter = MouseFilterEnum.Stop, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var normal = Styles.Box(Bg2, 10, Line, 1, 10, 8, 0, .45f);
        box.AddThemeStyleboxOverride("panel", normal);
        // The same normal style is set first and handed to Hover, so leaving the tile restores
        // exactly its starting look.
        Hover(box, normal,
            Styles.Box(Bg3, 10, AccentDim, 1, 10, 8, 0, .45f));
        var col = VBox(2);
        col.MouseFilter = MouseFilterEnum.Ignore;
        box.AddChild(col);
        var top = HBox(4);
        top.MouseFilter = MouseFilterEnum.Ignore;
        var cap = Text(caption, Ui.TextStyle.Caption, TextSecondary, 10);
        cap.AddThemeFontOverride("font", Fonts.UiBold);
        cap.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(cap);
        // The icon takes the value colour, or Accent, at 0.8 alpha.
        if (icon is not null)
            top.AddChild(Icons.Rect(icon, 16, (valueColor ?? Accent) with { A = .8f }));
        col.AddChild(top);
        var val = HBox(4);
        val.MouseFilter = MouseFilterEnum.Ignore;
        val.AddChild(Text(value, Ui.TextStyle.Display, valueColor ?? Palette.Text, 26));
        // The suffix sits at the bottom of the value row, next to the big number's baseline.
        if (suffix is not null)
        {
            var s = Text(suffix, Ui.TextStyle.Small, TextMuted);
            s.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            val.AddChild(s);
        }
        col.AddChild(val);
        return box;
    }

    /// <summary>A compact icon + label + value row with a tooltip.</summary>
    static TipPanel StatRow(string icon, string label, string value, string explain, string title,
            Color? color = null)
    {
        // The value shown in the row also heads the tooltip card, under the given title.
        var row = new TipPanel { MouseFilter = MouseFilterEnum.Stop };
        var normal = Styles.Box(Colors.Transparent, 6, null, 0, 6, 5, 0, .45f);
        row.AddThemeStyleboxOverride("panel", normal);
        Hover(row, normal, Styles.Box(new Color(1, 1, 1, .05f), 6, null, 0, 6, 5, 0, .45f));
        var line = HBox(8);
        line.MouseFilter = MouseFilterEnum.Ignore;
        line.AddChild(Icons.Rect(icon, 16, TextMuted));
        var name = Text(label, TextStyle.Small);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(name);
        line.AddChild(Text(value, TextStyle.Strong, color, 14));
        row.AddChild(line);
        row.Tooltip = () => Tip.Card(title, value, explain);
        return row;
    }

    /// <summary>
    /// Hover swaps the "panel" style override on mouse enter and exit. The control must have
    /// MouseFilter Stop for these signals, which every caller sets.
    /// </summary>
    static void Hover(Control c, StyleBox normal, StyleBox hover)
    {
        c.MouseEntered += () => c.AddThemeStyleboxOverride("panel", hover);
        c.MouseExited += () => c.AddThemeStyleboxOverride("panel", normal);
    }

    /// <summary>
    /// Child order fixes the tab indexes used by ShowTab and _tab: 0 Skills, 1 Feats, 2 Details.
    /// </summary>
    Control Tabs(JsonElement d)
    {
        var tabs = new TabContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        var skills = SkillsTab(d);
        var feats = FeatsTab(d);
        var details = DetailsTab(d);
        tabs.AddChild(skills);
        tabs.AddChild(feats);
        tabs.AddChild(details);
        tabs.SetTabTitle(0, "Skills");
        tabs.SetTabTitle(1, "Feats");
        tabs.SetTabTitle(2, "Details");
        tabs.CurrentTab = Math.Clamp(_tab, 0, 2);
        // Each switch is stored, so the next rebuild reopens the same tab.
        tabs.TabChanged += t => _tab = (int)t;
        return tabs;
    }

    Control SkillsTab(JsonElement d)
    {
        var column = VBox(8);
        // The Skills column is the tab page itself and is not scrolled; only the list below it
        // scrolls.
        column.Name = "Skills";
        var filters = HBox(10);
        var search = new LineEdit { PlaceholderText = "Search skills", Text = _skillFilter,
            ClearButtonEnabled = true, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        filters.AddChild(search);
        var trained = new CheckBox { Text = "Trained only", ButtonPressed = _trainedOnly,
            FocusMode = Control.FocusModeEnum.None };
        trained.AddThemeFontSizeOverride("font_size", 13);
        filters.AddChild(trained);
        column.AddChild(filters);
        var head = HBox(8);
        head.AddChild(new Control { CustomMinimumSize = new Vector2(26, 0) });
        var skillHead = Text("SKILL", Ui.TextStyle.Caption);
        skillHead.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(skillHead);
        head.AddChild(Fixed(Text("RANKS", Ui.TextStyle.Caption), 52, HorizontalAlignment.Right));
        head.AddChild(Fixed(Text("TOTAL", Ui.TextStyle.Caption), 52, HorizontalAlignment.Right));
        column.AddChild(Ui.Pad(head, 8, 0, 14, 0));
        // Its name is the key Fill uses to restore the list's scroll position.
        var scroll = new ScrollContainer { Name = "SkillsList", SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        column.AddChild(scroll);
        var list = VBox(1);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(list);

        var acp = I(d, "armourCheckPenalty");
        // Maps ability name to modifier, so a skill's "ability" key must match an ability's
        // "name"; a duplicate name makes ToDictionary throw.
        var abilities = d.GetProperty("abilities").EnumerateArray()
            .ToDictionary(a => S(a, "name"), a => I(a, "mod"));
        var rows = new List<(Control Row, string Name, bool Trained)>();
        foreach (var s in d.GetProperty("skills").EnumerateArray())
        {
            var name = S(s, "name");
            var key = S(s, "ability");
            var ranks = I(s, "ranks");
            var total = I(s, "total");
            var armour = B(s, "armourCheck");
            var row = new TipPanel { MouseFilter = MouseFilterEnum.Stop };
            var normal = Styles.Box(Colors.Transparent, 6, null, 0, 8, 4, 0, .45f);
            row.AddThemeStyleboxOverride("panel", normal);
            Hover(row, normal, Styles.Box(new Color(1, 1, 1, .05f), 6, null, 0, 8, 4, 0, .45f));
            var inner = HBox(8);
            inner.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(inner);
            // The skill's icon.
            var icon = GameIcon(S(s, "icon"));
            inner.AddChild(new TextureRect
            {
                Texture = icon, CustomMinimumSize = new Vector2(26, 26),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            });
            var label = Text(name, ranks > 0 ? Ui.TextStyle.Body : Ui.TextStyle.Secondary, null, 14);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            label.ClipText = true;
            inner.AddChild(label);
            // The armour icon warns only while a penalty is in effect; otherwise it is dimmed.
            if (armour)
                inner.AddChild(Icons.Rect("armor", 14, acp > 0 ? Warning : (TextMuted with { A = .5f })));
            if (key.Length > 0)
                inner.AddChild(Fixed(Chip.Create(key, TextSecondary, false, null, 10), 36, HorizontalAlignment.Center));
            inner.AddChild(Fixed(Text(ranks.ToString(), Ui.TextStyle.Secondary, ranks > 0 ? TextSecondary : TextMuted, 14), 40, HorizontalAlignment.Right));
            // A negative total marks a skill that cannot be used untrained; it shows a dash and
            // "Needs training" in the tooltip.
            var totalLabel = Text(total < 0 ? "—" : total.ToString(), Ui.TextStyle.Number,
                total < 0 ? TextMuted : ranks > 0 ? AccentBright : Palette.Text, 17);
            inner.AddChild(Fixed(totalLabel, 46, HorizontalAlignment.Right));
            // An unknown or empty key gives a modifier of 0.
            var modValue = abilities.GetValueOrDefault(key);
            row.Tooltip = () =>
            {
                var facts = new List<(string, string, Color?)> { ("Ranks", ranks.ToString(), null) };
                if (key.Length > 0)
                    facts.Add((key + " modifier", Signed(modValue), null));
                if (armour && acp > 0)
                    facts.Add(("Armour check penalty", "-" + acp, Warning));
                if (total >= 0)
                {
                    // The armour penalty is added back because the total already includes it.
                    // Example: total 8, ranks 4, Dexterity +3, armour check with penalty 2 gives 8
                    // - 4 - 3 + 2 = +3.
                    var misc = total - ranks - modValue + (armour ? acp : 0);
                    if (misc != 0)
                        facts.Add(("Feats, items and effects", Signed(misc), null));
                    facts.Add(("Total", total.ToString(), AccentBright));
                }
                var footer = (key.Length > 0 ? "Key ability: " + key : "") +
                             (armour ? "   ·   Armour check penalty applies" : "") +
                             (total < 0 ? "   ·   Needs training" : "");
                return Tip.Card(name, footer,
                    S(s, "description"), icon, facts);
            };
            list.AddChild(row);
            rows.Add((row, name, ranks > 0));
        }

        // A row shows only when it passes both filters: trained if required, and containing the
        // search text in any case.
        void Filter()
        {
            foreach (var (row, name, isTrained) in rows)
                row.Visible = (!_trainedOnly || isTrained) &&
                              (_skillFilter.Length == 0 || name.Contains(_skillFilter, StringComparison.OrdinalIgnoreCase));
        }
        // The stored filter is trimmed while the box keeps what was typed, so trailing spaces do
        // not hide every row.
        search.TextChanged += t => { _skillFilter = t.Trim(); Filter(); };
        trained.Toggled += on => { _trainedOnly = on; Filter(); };
        // Applies the saved filter to the new rows right away, since a rebuild restores the box
        // text without raising TextChanged.
        Filter();
        return column;
    }

    /// <summary>Sets a control to a fixed width, so columns line up.</summary>
    static Control Fixed(Control c, int width, HorizontalAlignment align)
    {
        // Sets the width only; the existing minimum height is kept. Alignment is applied only to
        // Labels, so chips keep their own.
        c.CustomMinimumSize = new Vector2(width, c.CustomMinimumSize.Y);
        if (c is Label l) l.HorizontalAlignment = align;
        c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return c;
    }

    Control FeatsTab(JsonElement d)
    {
        var scroll = new ScrollContainer { Name = "Feats", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var column = VBox(10);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var pad = Ui.Pad(column, 0, 2, 10, 4);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(pad);
        // "feats" is required; GetProperty throws when it is missing.
        var all = d.GetProperty("feats").EnumerateArray().ToList();
        var order = FeatCategories.Keys.ToList();
        // Ids not in FeatCategories fall into 6 ("Other"); groups follow the key order of
        // FeatCategories, so class and racial feats (5) come first.
        foreach (var group in all.GroupBy(f => FeatCategories.ContainsKey(I(f, "category")) ? I(f, "category") : 6)
                                 .OrderBy(g => order.IndexOf(g.Key)))
        {
            // The heading carries the feat count, e.g. "Combat  ·  4".
            column.AddChild(Section($"{FeatCategories[group.Key]}  ·  {group.Count()}"));
            var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 6);
            grid.AddThemeConstantOverride("v_separation", 6);
            column.AddChild(grid);
            foreach (var f in group)
            {
                var name = S(f, "name");
                var icon = GameIcon(S(f, "icon"));

                var entry = new TipPanel { MouseFilter = MouseFilterEnum.Stop, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(0, 44) };
                var normal = Styles.Box(Bg2, 6, Line, 1, 6, 4, 0, .45f);
                entry.AddThemeStyleboxOverride("panel", normal);
                Hover(entry, normal,
                    Styles.Box(Bg3, 6, AccentDim, 1, 6, 4, 0, .45f));
                var line = HBox(8);
                line.MouseFilter = MouseFilterEnum.Ignore;
                entry.AddChild(line);
                // A framed icon, so flat ones read as feats rather than stray images.
                var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
                frame.AddThemeStyleboxOverride("panel",
                    Styles.Box(new Color(0, 0, 0, .4f), 4, Line, 1, 1, -1, 0, .45f));
                frame.AddChild(new TextureRect { Texture = icon,
                    CustomMinimumSize = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
                line.AddChild(frame);
                var n = Text(name, TextStyle.Body, null, 14);
                n.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                n.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                n.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                n.CustomMinimumSize = new Vector2(110, 0);
                line.AddChild(n);
                var category = I(f, "category");
                // The raw category is looked up again, so an unknown id reads "Other feat",
                // matching its group.
                entry.Tooltip = () => Tip.Card(name,
                    FeatCategories.GetValueOrDefault(category, "Other") + " feat", S(f, "description"),
                    icon, null, null, 380);
                grid.AddChild(entry);
            }
        }
        // With no feats the loop adds no sections, so this line is the tab's only content.
        if (all.Count == 0)
            column.AddChild(Text("No feats.", TextStyle.Secondary));
        return scroll;
    }

    Control DetailsTab(JsonElement d)
    {
        var scroll = new ScrollContainer { Name = "Details", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var column = VBox(12);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var pad = Ui.Pad(column, 0, 2, 10, 4);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(pad);
        var row = HBox(18);
        column.AddChild(row);
        var facts = VBox(4);
        facts.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(facts);
        // Skips empty values, so missing fields add no row rather than a blank one.
        void Fact(string label, string value)
        {
            if (value.Length == 0) return;
            var r = HBox(8);
            var l = Text(label, TextStyle.Small);
            l.CustomMinimumSize = new Vector2(84, 0);
            r.AddChild(l);
            var v = Text(value, TextStyle.Body, null, 14);
            v.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            v.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            v.CustomMinimumSize = new Vector2(150, 0);
            r.AddChild(v);
            facts.AddChild(r);
        }
        facts.AddChild(Section("Identity"));

        // The base race is preferred over the current one.
        Fact("Race", S(d, "baseRace") is { Length: > 0 } base_ ? base_ : S(d, "race"));
        Fact("Subrace", S(d, "subrace"));
        Fact("Gender", S(d, "gender"));
        // Age 0 or a missing age is hidden.
        Fact("Age", I(d, "age") > 0 ? I(d, "age").ToString() : "");
        // Deity always shows, as "None" when empty.
        Fact("Deity", S(d, "deity") is { Length: > 0 } deity ? deity : "None");
        Fact("Alignment", S(d, "alignment"));

        // The lawful-chaotic x good-evil grid, with the player's point marked.
        var alignCol = VBox(4);
        row.AddChild(alignCol);
        alignCol.AddChild(Section("Alignment"));
        // Both axes default to 50 when missing, which places the mark in the centre cell.
        alignCol.AddChild(new AlignmentGrid
        {
            LawChaos = I(d, "lawChaos", 50),
            GoodEvil = I(d, "goodEvil", 50),
            CustomMinimumSize = new Vector2(150, 150),
            TooltipText = $"Law–chaos {I(d, "lawChaos", 50)}, good–evil {I(d, "goodEvil", 50)}",
        });
        column.AddChild(Section("Description"));
        var bio = S(d, "description");
        var text = Text(bio.Length > 0 ? bio : "No description.",
            bio.Length > 0 ? Ui.TextStyle.Body : Ui.TextStyle.Secondary, null, 18);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.CustomMinimumSize = new Vector2(360, 0);
        column.AddChild(text);
        return scroll;
    }
}

partial class CharacterPanel
{
    /// <summary>The lawful-chaotic by good-evil alignment chart.</summary>
    private partial class AlignmentGrid : Control
    {
        /// <summary>
        /// Higher LawChaos is more lawful and higher GoodEvil is more good; 70 and above or 30 and
        /// below leaves the middle band.
        /// </summary>
        public int LawChaos = 50;
        public int GoodEvil = 50;

        /// <summary>
        /// Example: LawChaos 85 and GoodEvil 20 pick column 0 and row 2, the "LE" cell, and put the
        /// dot at 15% across and 80% down.
        /// </summary>
        public override void _Draw()
        {
            // Uses the shorter side, so the grid is square and anchored at the top left.
            var cell = MathF.Min(Size.X, Size.Y) / 3f;
            var font = Fonts.UiBold;
            // Row-major order: rows run good to evil, columns lawful to chaotic, read as names[r *
            // 3 + c].
            string[] names = ["LG", "NG", "CG", "LN", "N", "CN", "LE", "NE", "CE"];
            var column = LawChaos >= 70 ? 0 : LawChaos <= 30 ? 2 : 1;
            var row = GoodEvil >= 70 ? 0 : GoodEvil <= 30 ? 2 : 1;
            for (var r = 0; r < 3; r++)
                for (var c = 0; c < 3; c++)
                {
                    // A 2 px inset on each side leaves gaps between cells.
                    var rect = new Rect2(c * cell + 2, r * cell + 2, cell - 4, cell - 4);
                    var mine = r == row && c == column;
                    DrawStyleBox(Styles.Box(mine ? Accent with { A = .22f } : new Color(0, 0, 0, .3f), 6,
                        mine ? Accent : Line, 1, 12, -1, 0, .45f),
                        rect);
                    var label = names[r * 3 + c];
                    var size = font.GetStringSize(label, HorizontalAlignment.Left, -1, 12);
                    // The label is centred on its measured width, and +4 lowers the baseline so
                    // the text sits near the cell's middle.
                    DrawString(font, rect.GetCenter() + new Vector2(-size.X / 2, 4), label,
                        HorizontalAlignment.Left, -1, 12, mine ? AccentBright : TextMuted);
                }
            // The player's exact point within the grid.
            var point = new Vector2((100 - LawChaos) / 100f * cell * 3, (100 - GoodEvil) / 100f * cell * 3);
            // Kept 6 px inside the grid, so a dot at an extreme such as 100 is not cut in half.
            point = point.Clamp(new Vector2(6, 6), new Vector2(cell * 3 - 6, cell * 3 - 6));
            DrawCircle(point, 5, AccentBright);
            DrawArc(point, 7, 0, Mathf.Tau, 24, TextOnAccent, 1.5f, true);
        }
    }
}
