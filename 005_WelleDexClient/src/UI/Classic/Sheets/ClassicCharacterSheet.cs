/*
 * A three-tab character sheet window: a stats page, plus one list page that shows skills on tab 1
 * and feats on tab 2. Refresh only sends a "character" request; the reply comes back through
 * OnNotify, which parses it into the JsonDocument kept in _last. Fill then fills only the page the
 * current tab shows: FillCharacter for tab 0, FillList for the other two. ShowTab switches pages,
 * clears the selected row and refills from _last, so changing tabs needs no new request. Positions
 * come from nodes of the slot models, with fixed coordinates used when a node is absent.
 */
using System.Text.Json;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Net;
using Godot;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>The classic character sheet.</summary>
public partial class ClassicCharacterSheet : ClassicWindow
{
    /// <summary>
    /// These four arrays run in parallel, indexed 0 to 5 in the same order; the short names also
    /// build the label keys (e.g. "STRStat", "STRMod") and, lowercased, the icon node names (e.g.
    /// "strIcon").
    /// </summary>
    private static readonly string[] Abilities = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];
    private static readonly string[] AbilityNodes = ["Strength", "Dexterity", "Constitution",
        "Intelligence", "Wisdom", "Charisma"];
    private static readonly uint[] AbilityNames = [135, 133, 132, 134, 136, 131];
    private static readonly string[] AbilityIcons = ["gui_chrsht_str", "gui_chrsht_dex",
        "gui_chrsht_con", "gui_chrsht_int", "gui_chrsht_wis", "gui_chrsht_cha"];

    /// <summary>
    /// One button per tab; the array index is the tab number that ShowTab and Fill use.
    /// </summary>
    private readonly GuiButton[] _tabs = new GuiButton[3];
    /// <summary>
    /// Labels are registered by Done in BuildCharPage and read by key in FillCharacter, so a key
    /// read there but never registered would throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, GuiLabel> _labels = new();
    /// <summary>
    /// The last parsed sheet, kept so ShowTab can refill without a request and so OnNotify can skip
    /// identical payloads; it is disposed when replaced.
    /// </summary>
    private JsonDocument? _last;
    /// <summary>
    /// Index of the clicked row on the list page, or -1 for none; FillList highlights that row, and
    /// with -1 it shows the first entry's description.
    /// </summary>
    private int _selected = -1;

    private int _tab;
    private Control _pages = null!, _charPage = null!, _listPage = null!;
    private PortraitView _charView = null!;
    private GuiLabel _title = null!;
    private GuiButton _levelUp = null!;
    private SheetScroll _summary = null!, _list = null!, _desc = null!;
    private SheetLine _descText = null!;

    /// <summary>Raised by the Level Up button.</summary>
    public System.Action? LevelUpRequested;

    protected override GuiPanel Build()
    {
        var a = Assets;
        var panel = GuiPanel.FromModel(a, "pnl_chrsht");

        // The slot model's "title0"/"title1" are the marker's two endpoints, left and right;
        // the label stretches between them, captions left-aligned
        _title = SheetKit.NodeBox(panel.Frame, "title0", "title1") is { } bar
                ? SheetKit.Text(panel, a, bar, "", "fnt_galahad14")
                : SheetKit.Text(panel, a, new Rect2(5, 1, 330, 18), "", "fnt_galahad14");                        // empty until filled

        var close = GuiButton.Create(a, "ctl_btn_x", "", "");
        // Node gives null when the model lacks the node, so the fixed coordinate is used instead.
        close.PlaceOrigin(panel.Node("xbutton") ?? new Vector2(342, 18));
        panel.AddChild(close);
        panel.Register("XButton", close);

        var at = panel.Node("pages") ?? new Vector2(0, 59);
        var bottom = panel.Node("resizebar") ?? new Vector2(0, 468);
        // The container spans from the "pages" node down to the resize bar, e.g. 468 - 59 = 409
        // high with both fallbacks; clipping keeps scrolled rows inside it.
        _pages = new Control { Position = at, Size = new Vector2(360, bottom.Y - at.Y),
                               ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
        panel.AddChild(_pages);                                                  // under the tab strip

        // Both page builders size their pages from _pages.Size, so they must run after _pages
        // exists.
        BuildCharPage();
        BuildListPage();

        var resize = GuiModelView.Create(a, "ctl_chrsht_resiz");                 // just the handle
        resize.PlaceOrigin(bottom);
        panel.AddChild(resize);                                                  // at the bottom

        var group = new ButtonGroup();                                           // radio behaviour
        var tabAt = panel.Node("tabs") ?? new Vector2(0, 58);
        ReadOnlySpan<string> tabModels = ["ctl_chr_btn_tab1", "ctl_chr_btn_tab2", "ctl_chr_btn_tab3"];
        for (var i = 0; i < 3; i++)
        {
            // A per-iteration copy is needed because a C# for loop shares one variable, so
            // capturing i would make every tab call ShowTab(3).
            var index = i;
            var btn = GuiButton.Create(a, tabModels[i], "", "");
            btn.ToggleMode = true;
            btn.TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled;
            btn.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            btn.ButtonGroup = group;
            // Only the first tab starts pressed, matching _tab's initial 0.
            btn.ButtonPressed = i == 0;
            btn.PlaceOrigin(tabAt);
            btn.Pressed += () => ShowTab(index);
            panel.AddChild(btn);
            _tabs[i] = btn;
            // Each tab after the first is placed by the previous tab model's "next" offset, or 90
            // px to the right when that node is missing.
            tabAt += btn.Model?.Node("next") is { } step ? step : new Vector2(90, 0);
        }

        panel.Size = panel.CustomMinimumSize = new Vector2(360, bottom.Y);
        return panel;
    }

    /// <summary>The stats page.</summary>
    private void BuildCharPage()
    {
        var a = Assets;
        _charPage = new Control { Size = _pages.Size, MouseFilter = MouseFilterEnum.Pass };
        _pages.AddChild(_charPage);

        _charView = new PortraitView { Assets = a, Name = "pnl_chrsht_char",
                                       Model = a.Model("pnl_chrsht_char") };
        _charView.Position = Vector2.Zero;                                       // the model's own place
        _charPage.AddChild(_charView);

        // Done makes a label in the box between two char-model nodes and registers it under key;
        // if the pair is missing, GetValueOrDefault gives an empty Rect2 at the origin, so the key
        // still resolves but the label sits at 0,0 with no size.
        GuiLabel Done(string key, string n0, string n1, float alignH = 0f, string font = "fnt_galahad14") =>
            _labels[key] = SheetKit.Text(_charPage, a, SheetKit.NodeBox(_charView, n0, n1).GetValueOrDefault(), "",
                font, alignH: alignH);

        // Ability scores, captions at their "l<Ability>0/1" text boxes
        for (var i = 0; i < 6; i++)
        {
            Done("l" + Abilities[i], "l" + AbilityNodes[i] + "0", "l" + AbilityNodes[i] + "1").Text =
                a.Tlk(AbilityNames[i]);
            Done(Abilities[i] + "Stat", Abilities[i] + "Stat0", Abilities[i] + "Stat1", 0.5f);
            Done(Abilities[i] + "Mod", Abilities[i] + "Mod0", Abilities[i] + "Mod1", 0.5f);
            // An icon is added only when both the node and the texture exist; otherwise the row
            // simply has no icon.
            if (_charView.Node(Abilities[i].ToLowerInvariant() + "Icon") is { } p
                && a.Texture(AbilityIcons[i]) is { } icon)
            {
                // Subtracting 8 from the node centres the 16x16 icon on it, and Floor keeps it on
                // whole pixels.
                _charPage.AddChild(new TextureRect
                {
                    Texture = icon,
                    Position = (p - new Vector2(8, 8)).Floor(),                   // node = icon centre
                    Size = new Vector2(16, 16),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    MouseFilter = MouseFilterEnum.Ignore,                          // over the model
                });
            }
        }
        Done("lAC", "lAC0", "lAC1", 0.5f).Text = a.Tlk(321);                      // "Armour Class"
        Done("lHP", "lHP0", "lHP1", 0.5f).Text = a.Tlk(320);                      // "Hit Points"
        Done("AC", "ArmorClass0", "ArmorClass1", 0.5f);
        Done("HP", "HitPoints0", "HitPoints1", 0.5f);
        Done("XP", "Experience0", "Experience1");
        Done("Next", "NextLevel0", "NextLevel1");
        var identity = SheetKit.NodeBox(_charView, "RaceAlignClass0", "RaceAlignClass1")
            ?? new Rect2(136, 2, 219, 72);
        _labels["Identity"] = SheetKit.Text(_charPage, a, identity, "", "fnt_galahad14", alignH: 0.5f);
        // Wrapping lets race and alignment, plus one line per class, fit the box.
        _labels["Identity"].Wrap = true;

        _levelUp = GuiButton.Create(a, "ctl_chrsht_lvlup", a.Tlk(8346), "fnt_galahad14");   // "Level Up"
        _levelUp.PlaceOrigin(_charView.Node("LevelUpButton") ?? new Vector2(130, 255));
        // Hidden until FillCharacter finds the experience has reached the next level.
        _levelUp.Visible = false;
        _levelUp.Pressed += () => LevelUpRequested?.Invoke();
        _charPage.AddChild(_levelUp);

        // The summary scroll: from the model's "List" node down to the pane's bottom, its bar
        // at the model's "scrollmin" X
        var top = _charView.Node("List")?.Y ?? 258;
        var bottom = _pages.Size.Y;
        var width = _charView.Node("scrollmin")?.X ?? 342;                       // scroll track left edge, pane coords
        _summary = SheetScroll.Create(a, new Rect2(0, top - 3, 340, bottom - top + 3),
            new Rect2(width + 2 - 7, top + 2, 14, bottom - top - 6), _charPage);
    }

    /// <summary>The lists page.</summary>
    private void BuildListPage()
    {
        var a = Assets;
        // This single page serves both the skills tab and the feats tab; only its rows change.
        _listPage = new Control { Size = _pages.Size, MouseFilter = MouseFilterEnum.Pass, Visible = false };
        _pages.AddChild(_listPage);

        // The page is the pnl_chrsht_skils model: the description at the top, the list below
        // its "List" node
        var skilsModel = GuiModelView.Create(a, "pnl_chrsht_skils");
        _listPage.AddChild(skilsModel);

        // The cut splits the description (above) from the list (below); with the fallback 155 the
        // description is 147 high and the list starts at 157.
        var cut = skilsModel.Node("List")?.Y ?? 155;
        _desc = SheetScroll.Create(a, new Rect2(6, 4, 334, cut - 8), new Rect2(344, 4, 14, cut - 8),
            _listPage);
        // The height starts at 0; ShowDescription sets it from the wrapped line count.
        _descText = new SheetLine { Assets = a, Wrap = true, Position = Vector2.Zero,
                                    Size = new Vector2(334, 0) };
        _desc.Content.AddChild(_descText);
        var bottom = _pages.Size.Y;
        _list = SheetScroll.Create(a, new Rect2(0, cut + 2, 340, bottom - cut - 2),
            new Rect2(344, cut + 4, 14, bottom - cut - 8), _listPage);
        _list.Bar.Step = 20;
    }

    public override void _Ready()
    {
        base._Ready();
        CharacterSheetRefresh.Attach(this, Ctx.Session);                         // auto refresh
        Ctx.Session.NotifyReceived += OnNotify;
        // Unsubscribing on exit stops the session from calling into a window that has left the
        // tree.
        TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
    }

    public override void Refresh() => Ctx.Session.Request("character");

    public void ShowTab(int tab)
    {
        // Clamping maps out-of-range calls from code to tab 0 or 2; SetPressedNoSignal moves the
        // radio group without raising Pressed, which would call ShowTab again.
        _tab = Math.Clamp(tab, 0, 2);                                            // programmatic too
        _tabs[_tab].SetPressedNoSignal(true);
        _charPage.Visible = _tab == 0;
        _listPage.Visible = _tab != 0;
        // Row indexes from one list mean nothing on the other, so the selection is cleared.
        _selected = -1;                                                          // resets the description
        if (_last is not null)
        {
            Fill(_last.RootElement);
        }

    }

    private void OnNotify(NotifyMessage m)
    {
        // A change in experience triggers a new request only while the sheet is visible; the new
        // data then arrives as a "character-sheet" notification.
        if (m.Kind == "xp-changed" && m.Subject == Ctx.Session.ControlledId)
        {
            if (Visible)
            {
                Ctx.Session.Request("character");
            }
            return;
        }
        // Other kinds, other subjects and payloads whose raw text equals _last's are ignored; the
        // test is exact string equality, so the same data with different formatting is parsed
        // again.
        if (m.Kind != "character-sheet" || m.Subject != Ctx.Session.ControlledId
            || _last?.RootElement.GetRawText() == m.Json)                       // unchanged: keep
        {
            return;
        }
        // JsonDocument holds pooled buffers, so the old one is disposed before it is replaced.
        _last?.Dispose();
        _last = JsonDocument.Parse(m.Json);
        Fill(_last.RootElement);
    }

    private static int I(JsonElement e, string name, int fallback = 0) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.TryGetInt32(out var r) ? r : fallback;

    /// <summary>
    /// S returns the named string property after NwnText.Strip, and "" for a non-object, a missing
    /// name or a non-string value.
    /// </summary>
    private static string S(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? NwnText.Strip(v.GetString() ?? "") : "";

    /// <summary>
    /// The title is always set, but only the visible page is filled; ShowTab refills the other page
    /// when it is shown.
    /// </summary>
    private void Fill(JsonElement d)
    {
        var a = Assets;
        _title.Text = a.Tlk(61826) + ", " + S(d, "name");                       // "Character Sheet"
        if (_tab == 0)
        {
            FillCharacter(d);
        }
        else
        {
            FillList(d, _tab == 1 ? "skills" : "feats");
        }

    }

    private void FillCharacter(JsonElement d)
    {
        var a = Assets;
        // The portrait, drawn over the slot model's replaceable mesh
        _charView.Portrait =
            ChargenModel.Portrait(Ctx.Session.Content, S(d, "portrait"), "l");
        var identity = new List<string> { S(d, "race") + ", " + S(d, "alignment") };
        // GetProperty throws when "classes" is absent, and so does EnumerateArray when it is not
        // an array; "abilities" and "saves" below are required in the same way.
        foreach (var c in d.GetProperty("classes").EnumerateArray())
        {
            // e.g. {"name":"Fighter","level":3} gives "Fighter (3)".
            identity.Add($"{S(c, "name")} ({I(c, "level")})");
        }

        _labels["Identity"].Text = string.Join("\n", identity);
        var idx = 0;
        foreach (var ab in d.GetProperty("abilities").EnumerateArray())
        {
            // Only the first six entries are used, in Abilities order; with fewer, the remaining
            // labels keep their old text.
            if (idx >= 6)
            {
                break;
            }
            _labels[Abilities[idx] + "Stat"].Text = I(ab, "score").ToString();
            // A score above base tints both the score and the modifier green, e.g. base 14 and
            // score 16; below base is red, equal is white.
            var tint = I(ab, "score") > I(ab, "base") ? Godot.Colors.Green
                : I(ab, "score") < I(ab, "base") ? Godot.Colors.Red : Godot.Colors.White;
            _labels[Abilities[idx] + "Stat"].Modulate = tint;
            _labels[Abilities[idx] + "Mod"].Modulate = tint;
            _labels[Abilities[idx] + "Mod"].Text = I(ab, "mod").ToString();
            idx++;
        }

        _labels["AC"].Text = I(d, "ac").ToString();
        // Temporary hit points add to current ones, e.g. hp 20, tempHp 5 and maxHp 30 show
        // "25/30".
        _labels["HP"].Text = $"{I(d, "hp") + I(d, "tempHp")}/{I(d, "maxHp")}";
        var level = I(d, "level");
        var xp = I(d, "xp");
        var xpNext = I(d, "xpNext");
        _labels["XP"].Text = $"{a.Tlk(314)}: {xp}";                              // "Experience"
        _labels["Next"].Text = level >= 40 ? "" : $"{a.Tlk(315)}: {xpNext}";     // "Next Level"
        // The Level Up button shows, encouraged, once the experience reaches the next level
        var earned = xp >= xpNext && level < 40;
        _levelUp.Visible = earned;
        _levelUp.ForcedState = earned ? "encouraged" : null;
        _labels["XP"].Visible = _labels["Next"].Visible = !earned;               // behind the button

        // The summary rows, in the scroll
        var sum = _summary;
        // The offset is kept so a refresh does not throw the reader back to the top after Clear.
        var keep = sum.Bar.Offset;
        sum.Clear();
        var rows = new List<(string caption, string value)>();
        // Keyed by the index the bonus row will take, which is rows.Count just before its Add.
        var styled = new Dictionary<int, Godot.Color>();                         // a bonus row's colour

        // A hand's attack rows; each bonus row gets its own colour
        void Weapon(JsonElement wpn, uint caption, bool offHand)
        {
            // A missing hand (a default JsonElement, kind Undefined) gives one caption row whose
            // value text depends on which hand it is.
            if (wpn.ValueKind != JsonValueKind.Object)
            {
                rows.Add((a.Tlk(caption), a.Tlk(offHand ? 58329u : 58291u)));
                return;
            }
            var name = S(wpn, "name");
            rows.Add((a.Tlk(caption), name.Length > 0 ? name : a.Tlk(58291u)));
            rows.Add((a.Tlk(58292u), SheetKit.Signed(I(wpn, "attack"))));  // attack bonus
            // The threat defaults to 20: 20 or more shows "20", otherwise e.g. 19 shows "19-20".
            var threat = I(wpn, "threat", 20);
            var range = threat >= 20 ? "20" : $"{threat}-20";
            // With diceMin, e.g. diceMin 1, diceMax 8 and flat -1 give "1-8 - 1", and a flat of 0
            // is left out; otherwise min and max are shown. The multiplier defaults to 2.
            var dice = wpn.TryGetProperty("diceMin", out _)
                ? $"{I(wpn, "diceMin")}-{I(wpn, "diceMax")}" + (I(wpn, "flat") switch
                    { > 0 => $" + {I(wpn, "flat")}", < 0 => $" - {-I(wpn, "flat")}", _ => "" })
                : $"{I(wpn, "min")}-{I(wpn, "max")}";
            rows.Add((a.Tlk(58313u), $"{dice} ({a.Tlk(58312u)} {range} / x{I(wpn, "mult", 2)})"));
            if (wpn.TryGetProperty("bonuses", out var bonuses)
                && bonuses.ValueKind == JsonValueKind.Array)
            {
                foreach (var b in bonuses.EnumerateArray())
                {
                    // The colour is read as hex after a "#" prefix; an unparsable value falls back
                    // to SheetKit.White.
                    styled[rows.Count] =
                        Godot.Color.FromString("#" + S(b, "color"), SheetKit.White);
                    // The amount is read with S, so it must be a JSON string; a numeric amount
                    // would give just "+ ".
                    rows.Add(("+" + S(b, "amount") + " ", S(b, "type")));
                }
            }
        }

        // Both hands' attacks
        var wpn = d.TryGetProperty("weapons", out var w) ? w : default;
        var main = wpn.ValueKind == JsonValueKind.Object && wpn.TryGetProperty("main", out var mh) ? mh : default;
        var off = wpn.ValueKind == JsonValueKind.Object
            && wpn.TryGetProperty("off", out var oh) ? oh : default;
        Weapon(main, 58290, false); Weapon(off, 58328, true);                     // "Main Hand","Off Hand"
        var saves = d.GetProperty("saves");
        rows.Add((a.Tlk(317) + ": ", I(saves, "fortitude").ToString()));
        rows.Add((a.Tlk(318) + ": ", I(saves, "reflex").ToString()));
        rows.Add((a.Tlk(319) + ": ", I(saves, "will").ToString()));
        rows.Add((a.Tlk(58349), I(d, "spellResistance").ToString()));             // "Spell Resistance"
        rows.Add((a.Tlk(58350), I(d, "arcaneFailure") + "%"));                   // "Arcane Spell Failure"
        rows.Add((a.Tlk(58351), I(d, "armourCheckPenalty").ToString()));         // "Armour Check Penalty"
        // Rows sit 20 px apart from y = 0; bonus rows are indented to 38 instead of 22, with a
        // white caption and a value in their own colour.
        var y = 0f;
        for (var i = 0; i < rows.Count; i++)
        {
            var (caption, value) = rows[i];
            var row = new SheetLine { Assets = a, Caption = caption, Value = value,
                Position = new Vector2(22, y), Size = new Vector2(316, 20) };
            if (styled.TryGetValue(i, out var colour))
            {
                row.Position = new Vector2(38, y);
                row.CaptionColor = SheetKit.White;
                row.ValueColor = colour;
            }
            sum.Content.AddChild(row);
            y += 20f;
        }

        // The content height is the row count times 20 plus 3, e.g. 12 rows give 243.
        sum.SetContentHeight(y + 3);
        sum.ScrollTo(keep);                                                      // the tab keeps it
    }

    private void FillList(JsonElement d, string key)
    {
        var a = Assets;
        // The offset is kept, as on the stats page, so refills keep the reader's place.
        var keep = _list.Bar.Offset;
        _list.Clear();
        // A missing key gives an empty list, but a present non-array throws. The list is
        // sellarenlised so items[0] can be read below.
        var items = d.TryGetProperty(key, out var v) ? v.EnumerateArray().ToList() : [];
        var y = 2f;
        var i = 0;
        foreach (var e in items)
        {
            // Each row captures its own index, name and description for its click handler.
            var index = i++;
            // For skills, a total that is missing or negative shows "-" in the second column (e.g.
            // 7 shows "7"); for feats both right-hand columns are empty.
            var row = new SheetRow
            {
                Assets = a,
                Icon = a.Texture(S(e, "icon")),
                Name_ = S(e, "name"),                                            // the row button's own title
                Position = new Vector2(4, y),
                Size = new Vector2(334, 36),
                // Skills: "Ranks" and "Total"
                Right = key == "skills" ? $"{I(e, "ranks")}" : "",
                Right2 = key == "skills" ? I(e, "total", -1) < 0 ? "-" : $"{I(e, "total")}" : "",
                Selected = index == _selected,
                Dim = key == "skills" && I(e, "ranks") == 0,                     // untrained reads faded
            };
            var desc = S(e, "description");
            var name = S(e, "name");
            // A click stores the index so the next refill keeps the highlight, updates Selected on
            // every row and redraws it, then shows this entry's text.
            row.Clicked = () =>
            {
                _selected = index;
                foreach (var r in _list.Content.GetChildren().OfType<SheetRow>())
                {
                    r.Selected = r == row;
                    r.QueueRedraw();
                }
                ShowDescription(name, desc);
            };
            _list.Content.AddChild(row);
            y += 36f;
        }

        _list.SetContentHeight(y + 2);
        _list.ScrollTo(keep);
        // With nothing selected the description box shows the first entry
        if (_selected < 0 && items.Count > 0)
        {
            ShowDescription(S(items[0], "name"), S(items[0], "description"));
        }
        else if (items.Count == 0)
        {
            // An empty list clears the description.
            ShowDescription("", "");
        }
    }

    private void ShowDescription(string name, string text)
    {
        var font = Assets.Font("fnt_default");                                   // the client's default
        // The name, then a blank line, then the text; an empty name leaves just the text.
        var full = (name.Length > 0 ? name + "\n\n" : "") + text;
        _descText.Value = full;
        // The height is the wrapped line count of the stripped text times the line height, plus 4,
        // e.g. 5 lines at 16 px give 84.
        var lines = font.Wrap(NwnText.Strip(full), _descText.Size.X).Count;
        _descText.Size = new Vector2(_descText.Size.X, lines * font.LineHeight + 4);
        _descText.QueueRedraw();
        _desc.SetContentHeight(_descText.Size.Y);
        _desc.ScrollTo(0);                                                       // from the top
    }


    /// <summary>The sheet model with the portrait drawn over its gui_replace01 mesh.</summary>
    private partial class PortraitView : GuiModelView
    {
        /// <summary>
        /// With no portrait, only the model is drawn.
        /// </summary>
        private Texture2D? _portrait;

        public Texture2D? Portrait
        {
            get => _portrait;
            set
            {
                _portrait = value;
                QueueRedraw();
            }
        }

        public override void _Draw()
        {
            if (Model is null)
            {
                return;
            }
            var pose = Model.Rest;                                               // the rest stance's box
            // The model is drawn without its gui_replace01 meshes (matched case-insensitively), so
            // the portrait can fill their place.
            GuiDraw.Model(this, Assets, pose, Origin, Colors.White,
                skip: static m => m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase));
            if (_portrait is null)
            {
                return;
            }
            // The portrait over each replaceable mesh's extent, offset by the model's origin
            foreach (var m in pose.Meshes)
            {
                if (m.Texture.Equals("gui_replace01", StringComparison.OrdinalIgnoreCase))
                {
                    // The box starts with no size at the first point and grows over every point,
                    // e.g. points (10,10), (74,10) and (74,110) give position (10,10) and size
                    // (64,100), then it is shifted by Origin.
                    var extent = new Rect2(m.Points[0], Vector2.Zero);
                    foreach (var p in m.Points)
                    {
                        extent = extent.Expand(p);
                    }
                    // Passing false for tiling stretches the portrait across the whole box.
                    DrawTextureRect(_portrait, new Rect2(extent.Position + Origin, extent.Size),
                        false);
                }
            }
        }
    }
}
