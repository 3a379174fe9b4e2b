using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Classic.Sheets;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>The Record step's 360-wide panel, holding the two NWN document pages
/// (Chargen.XML §4.6.7: InputType 7 = char sheet, 8 = ability description) and
/// swapping them with the panel's four tab toggles. Creation picks fill the
/// summary client-side rather than through <c>GetItemStats</c>, which reports
/// only characters the server controls: the new character has no server
/// controller until the creation update runs.</summary>
public partial class CgRecord : Control
{
    public ClassicAssets Assets;
    public bool ShowAbilities = true;
    public bool ShowCombat = true;
    public string[] Identity = [];
    public string Portrait = "";

    /// <summary>True on the creation slide: the saving-throw rows subtract the
    /// record's <c>baseSaves</c> from its <c>saves</c>, so the sheet shows the
    /// difference alone.</summary>
    public bool CreationSaves;
    private Control _pages = null!, _charPage = null!, _listPage = null!;
    private PortraitView _charView = null!;
    private GuiLabel _title = null!, _identity = null!;
    private SheetScroll _summary = null!, _list = null!, _desc = null!;
    private SheetLine _descText = null!;
    private readonly CgButton[] _tabs = new CgButton[4];
    private readonly Dictionary<string, GuiLabel> _labels = [];
    private int _tab, _selected = -1;
    private string _name = "";
    private JsonElement? _last;

    private static readonly string[] Abilities = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];
    private static readonly string[] AbilityNodes = ["Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma"];
    // Talk-table captions for Strength, Dexterity, Constitution, Intelligence, Wisdom, Charisma.
    private static readonly uint[] AbilityNames = [135, 133, 132, 134, 136, 131];
    private static readonly string[] AbilityIcons = ["gui_chrsht_str", "gui_chrsht_dex", "gui_chrsht_con", "gui_chrsht_int", "gui_chrsht_wis", "gui_chrsht_cha"];
    // 0=Combat, 1=Skills, 2=Feats, 3=Spells
    private static readonly uint[] TabNames = [0, 327, 326, 2295];
    // Hover texts for the four tab buttons; the last has none.
    private static readonly uint[] TabHovers = [1059, 327, 326, 0];

    /// <summary>
    /// The panel runs from at.Y down to bottom, so at.Y 40 and bottom 560 give a height of 520.
    /// </summary>
    public static CgRecord Create(ClassicAssets assets, Vector2 at, float bottom)
    {
        var panel = new CgRecord { Assets = assets, Position = at, MouseFilter = MouseFilterEnum.Pass, Name = "CgRecord" };
        panel.Build(bottom - at.Y);
        return panel;
    }

    /// <summary>The panel chrome, the title, the two pages and the tab column
    /// as real toggle buttons.</summary>
    private void Build(float height)
    {
        ClassicAssets a = Assets;
        var chrome = GuiModelView.Create(a, "pnl_chrsht2");
        AddChild(chrome);
        var corner = chrome.Origin;
        chrome.Position = Vector2.Zero - corner + corner;
        Size = new Vector2(360, height);

        // The title sits in the model's title0/title1 box.
        Rect2 titleText = SheetKit.NodeBox(chrome, "title0", "title1") ?? new(5, 1, 333, 18);
        _title = SheetKit.Text(this, a, titleText, "", "fnt_galahad14");

        // Pages start below the tabs.
        Vector2 pagesAt = chrome.Node("pages") ?? new(0, 59);
        // The pages take whatever height is left below their origin and clip, so an overlong list
        // or summary never draws over the panel below.
        _pages = new Control { Position = pagesAt, Size = new(360, height - pagesAt.Y), ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
        AddChild(_pages);

        BuildCharPage();
        BuildListPage();

        Vector2 tabAt = chrome.Node("tabs") ?? new(0, 58);
        string[] button = ["ctl_chr_btn_tab1", "ctl_chr_btn_tab2", "ctl_chr_btn_tab3", "ctl_chr_btn_tab4"];
        for (int i = 0; i < 4; i++)
        {
            // The loop keeps one shared i, so each tab's handler needs its own copy; without it
            // every tab would call ShowTab(4), which clamps to the Spells tab.
            int index = i;
            var tab = CgButton.Make(a, button[i]);
            tab.ToggleMode = true;
            tab.TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled;
            tab.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            // Only the first toggle starts pressed, matching _tab starting at 0.
            tab.ButtonPressed = i == 0;
            tab.PlaceOrigin(tabAt);
            tab.Pressed += () => ShowTab(index);
            if (TabHovers[i] != 0) tab.SetMeta("classic_hover", a.Tlk(TabHovers[i]));
            AddChild(tab);
            _tabs[i] = tab;
            // Each model's "next*" node is the step from one origin to the next.
            tabAt += tab.Model?.Rest.Nodes.FirstOrDefault(n => n.Key.StartsWith("next", StringComparison.OrdinalIgnoreCase)).Value is { } step && step != Vector2.Zero ? step : new(90, 0);
        }
    }

    private void BuildCharPage()
    {
        ClassicAssets a = Assets;
        _charPage = new Control { Size = _pages.Size, MouseFilter = MouseFilterEnum.Pass };
        _pages.AddChild(_charPage);

        // pnl_chrsht_char2: title bar (identity), portrait, ability table and
        // summary viewport. The portrait well's gui_replace01 quad presents the
        // character's portrait.
        _charView = new PortraitView { Assets = a, Name = "pnl_chrsht_char2" };
        _charView.Model = a.Model("pnl_chrsht_char2");
        _charPage.AddChild(_charView);

        for (int i = 0; i < 6; i++)
        {
            AddStat("l" + Abilities[i], "l" + AbilityNodes[i] + "0", "l" + AbilityNodes[i] + "1").Text = a.Tlk(AbilityNames[i]);
            AddStat(Abilities[i] + "Stat", Abilities[i] + "Stat0", Abilities[i] + "Stat1", 0.5f);
            AddStat(Abilities[i] + "Mod", Abilities[i] + "Mod0", Abilities[i] + "Mod1", 0.5f);
            // Each ability's icon is centred on the model's "<ability>Icon" node.
            if (_charView.Node(Abilities[i].ToLowerInvariant() + "Icon") is { } icon && a.Texture(AbilityIcons[i]) is { } texture)
                _charPage.AddChild(new TextureRect { Texture = texture, Position = (icon - new Vector2(8, 8)).Floor(), Size = new(16, 16), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, MouseFilter = MouseFilterEnum.Ignore });
        }
        // The AC/HP captions (tlk 321/320) and their value boxes.
        AddStat("lAC", "lAC0", "lAC1", 0.5f).Text = a.Tlk(321);
        AddStat("lHP", "lHP0", "lHP1", 0.5f).Text = a.Tlk(320);
        AddStat("AC", "ArmorClass0", "ArmorClass1", 0.5f);
        AddStat("HP", "HitPoints0", "HitPoints1", 0.5f);
        Rect2 identityBox = SheetKit.NodeBox(_charView, "RaceAlignClass0", "RaceAlignClass1") ?? new(136, 2, 219, 72);
        _identity = SheetKit.Text(_charPage, a, identityBox, "", "fnt_galahad14");
        _identity.Wrap = true;

        // The summary viewport below the model's List node.
        float below = _charView.Node("List")?.Y ?? 258, height = _pages.Size.Y;
        float rail = _charView.Node("scrollmin")?.X ?? 340;
        // The bar is 14 wide and centred on rail + 2, so a rail at 340 puts it at x 335. The
        // viewport starts 3 pixels above the List node.
        _summary = SheetScroll.Create(a, new(0, below - 3, 340, height - below + 3),
            new(rail + 2 - 7, below + 2, 14, height - below - 6), _charPage);
    }

    private void BuildListPage()
    {
        ClassicAssets a = Assets;
        _listPage = new Control { Size = _pages.Size, MouseFilter = MouseFilterEnum.Pass, Visible = false };
        _pages.AddChild(_listPage);

        // pnl_chrsht_skil2: the description document above, the list below its List node.
        GuiModelView rail = GuiModelView.Create(a, "pnl_chrsht_skil2");
        _listPage.AddChild(rail);

        float trough = rail.Node("List")?.Y ?? 155;
        _desc = SheetScroll.Create(a, new(6, 4, 334, trough - 8), new(344, 4, 14, trough - 8), _listPage);
        _descText = new() { Assets = a, Wrap = true, Position = Vector2.Zero, Size = new(334, 0) };
        _desc.Content.AddChild(_descText);

        // The list scrolls in 36-pixel notches, one per row.
        float below = rail.Node("List")?.Y ?? 155, height = _pages.Size.Y;
        _list = SheetScroll.Create(a, new(0, below + 2, 340, height - below - 2),
            new(344, below + 4, 14, height - below - 8), _listPage);
        // The step matches the 36-pixel SheetRow height in FillList.
        _list.Bar.Step = 36;
    }

    public void ShowTab(int tab)
    {
        // Out-of-range values land on the Combat or Spells tab rather than indexing past the four
        // toggles.
        _tab = Math.Clamp(tab, 0, 3);
        // Clicking the active toggle would release it, so every toggle is set again here. NoSignal
        // keeps this from emitting their signals.
        for (int i = 0; i < 4; i++) _tabs[i].SetPressedNoSignal(i == _tab);
        _charPage.Visible = _tab == 0;
        _listPage.Visible = _tab != 0;
        // Row indices belong to the list being replaced, so the selection is dropped on every tab
        // change.
        _selected = -1;
        Refill();
    }

    /// <summary>
    /// A missing property, a non-object, or a non-integer or out-of-range number all yield the
    /// fallback.
    /// </summary>
    private static int I(JsonElement e, string name, int fallback = 0)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : fallback;
    private static string S(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? NwnText.Strip(v.GetString() ?? "") : "";

    /// <summary>Shows a creation pick's derived stats in all four tabs.</summary>
    public void Fill(JsonElement? record, string name)
    {
        // Clone detaches the element from its JsonDocument, so it stays readable after the caller
        // disposes that document.
        _last = record?.Clone();
        _name = name;
        Refill();
    }

    private void Refill()
    {
        ClassicAssets a = Assets;
        _title.Text = a.Tlk(61826) + ", " + _name;
        // Without a record or a "sheet" object, d is an undefined element. Every reader below
        // checks ValueKind before using it.
        JsonElement d = _last is { ValueKind: JsonValueKind.Object } l && l.TryGetProperty("sheet", out JsonElement s) ? s : default;
        if (_tab == 0) FillCharacter(d);
        else FillList(d, _tab);
    }

    private void FillCharacter(JsonElement d)
    {
        ClassicAssets a = Assets;
        // The chosen portrait, else the record's, else the NWN logo.
        string portrait = Portrait.Length > 0 ? Portrait : S(d, "portrait");
        _charView.Portrait = ChargenModel.Portrait(a.Content, portrait.Length > 0 ? portrait : "gui_po_nwnlogo_", "l");
        _identity.Text = string.Join("\n", Identity);
        var abilities = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("abilities", out var ab) ? ab.EnumerateArray().ToList() : [];
        for (int i = 0; i < 6; i++)
        {
            // Entries past the end of the abilities array, or all of them when ShowAbilities is
            // false, show blank.
            bool has = ShowAbilities && i < abilities.Count;
            _labels[Abilities[i] + "Stat"].Text = has ? I(abilities[i], "score").ToString() : "";
            _labels[Abilities[i] + "Mod"].Text  = has ? I(abilities[i], "mod").ToString() : "";
        }
        _labels["AC"].Text = ShowAbilities && d.ValueKind == JsonValueKind.Object ? I(d, "ac").ToString() : "";
        // Shown as current over maximum, e.g. "8/10".
        _labels["HP"].Text = ShowAbilities && d.ValueKind == JsonValueKind.Object ? $"{I(d, "hp")}/{I(d, "maxHp")}" : "";

        // Combat and summary rows; skipped outright without a record.
        _summary.Clear();
        if (!ShowCombat || d.ValueKind != JsonValueKind.Object) { _summary.SetContentHeight(0); return; }
        // SheetLine rows in the viewport at x 22, 316 wide, 20 tall.
        var rows = new List<(string Caption, string Value)>();
        void Weapon(JsonElement wpn, uint caption, bool offHand)
        {
            // An absent weapon gives one row, its caption with a placeholder text, and no attack
            // or damage rows.
            if (wpn.ValueKind != JsonValueKind.Object) { rows.Add((a.Tlk(caption), a.Tlk(offHand ? (uint)58329 : 58291))); return; }
            string name = S(wpn, "name");
            rows.Add((a.Tlk(caption), name.Length > 0 ? name : a.Tlk(58291)));
            rows.Add((a.Tlk(58292), SheetKit.Signed(I(wpn, "attack"))));        // attack bonus
            // A threat of 20 or more shows "20", while 19 shows "19-20".
            int threat = I(wpn, "threat", 20);
            string critical = threat >= 20 ? "20" : $"{threat}-20";
            int flat = I(wpn, "flat");
            // With diceMin, diceMax 8 and flat 3 give "1-8 + 3", and flat -1 gives "1-8 - 1".
            // Without diceMin the plain min-max range is shown. The multiplier defaults to 2.
            string dice = wpn.TryGetProperty("diceMin", out _)
                ? $"{I(wpn, "diceMin")}-{I(wpn, "diceMax")}" + (flat > 0 ? $" + {flat}" : flat < 0 ? $" - {-flat}" : "")
                : $"{I(wpn, "min")}-{I(wpn, "max")}";
            rows.Add((a.Tlk(58313), $"{dice} ({a.Tlk(58312)} {critical} / x{I(wpn, "mult", 2)})"));  // damage
        }
        // d is an object here, because the early return above handles every other case.
        var weapons = d.TryGetProperty("weapons", out var w) ? w : default;
        var main = weapons.ValueKind == JsonValueKind.Object && weapons.TryGetProperty("main", out var wm) ? wm : default;
        var off = weapons.ValueKind == JsonValueKind.Object && weapons.TryGetProperty("off", out var wo) ? wo : default;
        Weapon(main, 58290, offHand: false);   // "Primary Weapon:"
        Weapon(off, 58328, offHand: true);     // "Secondary Weapon:"
        var saves = d.TryGetProperty("saves", out var sv) ? sv : default;
        var bases = CreationSaves && d.TryGetProperty("baseSaves", out var b) ? b : default;
        // Outside creation, or without baseSaves, nothing is subtracted. A fortitude of 5 with a
        // base of 2 shows 3.
        int Save(string key) => I(saves, key) - (bases.ValueKind == JsonValueKind.Object ? I(bases, key) : 0);
        rows.Add((a.Tlk(317) + ": ", Save("fortitude").ToString()));   // "Fortitude"
        rows.Add((a.Tlk(318) + ": ", Save("reflex").ToString()));      // "Reflex"
        rows.Add((a.Tlk(319) + ": ", Save("will").ToString()));        // "Will"
        rows.Add((a.Tlk(40424), I(d, "bab").ToString()));              // "Base Attack Bonus:"
        rows.Add((a.Tlk(58349), I(d, "spellResistance").ToString()));  // "Spell Resistance:"
        rows.Add((a.Tlk(58350), I(d, "arcaneFailure") + "%"));         // "Arcane Spell Failure"
        rows.Add((a.Tlk(58351), I(d, "armourCheckPenalty").ToString())); // "Armor Check Penalty:"

        float y = 0;
        foreach (var (caption, value) in rows)
        {
            _summary.Content.AddChild(new SheetLine { Assets = a, Caption = caption, Value = value, Position = new(22, y), Size = new(316, 20) });
            y += 20;
        }
        // Three pixels of bottom margin.
        _summary.SetContentHeight(y + 3);
    }

    private void FillList(JsonElement d, int tab)
    {
        ClassicAssets a = Assets;
        _list.Clear();
        var rows = new List<JsonElement>();
        if (tab == 3)
        {
            // Spells come from the record itself, not its sheet.
            if (_last is { } l && l.TryGetProperty("spells", out var sp)) rows = sp.EnumerateArray().ToList();
        }
        else if (d.ValueKind == JsonValueKind.Object)
        {
            if (d.TryGetProperty(tab == 1 ? "skills" : "feats", out var r)) rows = r.EnumerateArray().ToList();
        }
        // Rows are 36 tall; skills show their total on the right.
        float y = 2;
        for (int i = 0; i < rows.Count; i++)
        {
            // Each row's handler needs its own index. It also captures its own row to pick out in
            // the highlight loop.
            int index = i;
            var row = new SheetRow
            {
                Assets = a, Icon = a.Texture(S(rows[i], "icon")), Name_ = S(rows[i], "name"),
                Position = new(4, y), Size = new(334, 36), Selected = index == _selected,
                Right2 = tab == 1 ? (I(rows[i], "total", -1) < 0 ? "-" : I(rows[i], "total").ToString()) : "",
            };
            // Name and description are read once here, so a click never reads the JSON again.
            string desc = S(rows[i], "description"), name = S(rows[i], "name");
            row.Clicked = () =>
            {
                _selected = index;
                // The highlight moves without rebuilding the list, keeping the scroll position.
                foreach (var c in _list.Content.GetChildren().OfType<SheetRow>()) { c.Selected = c == row; c.QueueRedraw(); }
                ShowDescription(name, desc);
            };
            _list.Content.AddChild(row);
            y += 36;
        }
        _list.SetContentHeight(y + 2);
        // Before anything is picked the description shows the tab's heading.
        ShowDescription("", "", a.Tlk(TabNames[tab]));
    }

    /// <summary>The description document: <paramref name="heading"/> alone is the
    /// state before anything is picked — a centred label at (0, 22), size (334, 20);
    /// otherwise the name over the body text.</summary>
    private void ShowDescription(string name, string text, string heading = "")
    {
        GuiFont bodyFont = Assets.Font("fnt_default");
        // This clears a heading label left by an earlier call. QueueFree removes it at the end of
        // the frame.
        foreach (var old in _desc.Content.GetChildren().OfType<GuiLabel>()) old.QueueFree();
        if (heading.Length > 0)
        {
            _descText.Value = "";
            var only = GuiLabel.Create(Assets, heading, "fnt_galahad14", Colors.White, 0.5f);
            only.Position = new(0, 22); only.Size = new(334, 20);
            _desc.Content.AddChild(only);
            // The heading alone leaves no scroll range.
            _desc.SetContentHeight(0);
            return;
        }
        // Paragraphs keep their own line breaks, with a blank line after the name.
        string body = (name.Length > 0 ? name + "\n\n" : "") + text;
        _descText.Value = body;
        // wrap the document to the body's real width, then fit the scroll range
        int lines = bodyFont.Wrap(NwnText.Strip(body), _descText.Size.X).Count;
        _descText.Size = new(_descText.Size.X, lines * bodyFont.LineHeight + 4);
        _descText.QueueRedraw();
        _desc.SetContentHeight(_descText.Size.Y);
        // Each new selection starts at the top of its text.
        _desc.ScrollTo(0);
    }

    /// <summary>A label on the character page in the box between the portrait
    /// view's nodes <paramref name="n0"/> and <paramref name="n1"/>, kept under
    /// <paramref name="key"/>.</summary>
    private GuiLabel AddStat(string key, string n0, string n1, float alignH = 0)
    {
        ClassicAssets a = Assets;
        // A missing node pair yields an empty box at the origin.
        GuiLabel label = SheetKit.Text(_charPage, a, SheetKit.NodeBox(_charView, n0, n1).GetValueOrDefault(), "", "fnt_galahad14", alignH: alignH);
        _labels[key] = label;
        return label;
    }

    /// <summary>NWN's pnl_chrsht_char2, drawn: the portrait well's gui_replace01
    /// quad presents the selected portrait, everything else the character page's
    /// own model.</summary>
    private partial class PortraitView : GuiModelView
    {
        private Texture2D? _portrait;
        /// <summary>
        /// Setting a portrait redraws immediately.
        /// </summary>
        public Texture2D? Portrait { get => _portrait; set { _portrait = value; QueueRedraw(); } }

        public override void _Draw()
        {
            if (Model is not { } m) return;
            var rest = m.Rest;
            GuiDraw.Model(this, Assets, rest, Origin, Colors.White, null,
                mesh => mesh.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase) || mesh.Points.Max(q => q.Y) - mesh.Points.Min(q => q.Y) > 600);
            // Without a portrait, the well stays empty.
            if (_portrait is null) return;
            foreach (var mesh in rest.Meshes)
            {
                if (!mesh.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase)) continue;
                // The portrait is stretched over the bounding box of the quad's points.
                var rect = new Rect2(mesh.Points[0], Vector2.Zero);
                foreach (var p in mesh.Points) rect = rect.Expand(p);
                DrawTextureRect(_portrait, new Rect2(rect.Position + Origin, rect.Size), false);
            }
        }
    }
}
