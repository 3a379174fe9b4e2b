using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Progression;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>
/// The level-up steps and the associate step of creation, one GuiPanel
/// screen at a time. Nothing here holds a rule: the plan comes from the
/// engine (chargen-data).
/// </summary>
public abstract partial class CgFlow : Control
{
    /// <summary>
    /// Must be assigned before the node enters the tree.
    /// </summary>
    public ClientSession Session = null!;
    protected ChargenModel? Model;
    protected GuiPanel? Screen;
    protected CgHelp? Help;
    /// Repaints the current screen from Choice: every place that ends in
    /// changing Choice calls it.
    protected Action? RefreshScreen;
    protected LevelStep? CurrentStep;

    /// <summary>The veil holding the open popup, if any.</summary>
    Control? _popup;
    /// <summary>The descriptions the engine sent, by kind and id.</summary>
    readonly Dictionary<(string, int), (string Name, string Text)> _descriptions = [];
    readonly List<(string Kind, int Id, Action<string, string> Then)> _waiting = [];
    int _skillSelected = -1;
    /// <summary>
    /// -1 means no level is chosen yet; Rebuild then picks one.
    /// </summary>
    int _spellLevel = -1;

    protected abstract LevelChoice Choice { get; }
    protected abstract LevelPlanView? Plan { get; }
    /// <summary>Give the engine's plan one more pass.</summary>
    protected abstract void Validate();
    /// <summary>Fill a step by recommendation ("school", "domains", "spells",
    /// "feats", "skills").</summary>
    protected abstract void Recommend(string part);
    protected abstract int AssociateLevel { get; }
    protected abstract void LevelStepsDone();
    protected abstract void LevelStepsCancelled();
    /// <summary>Ability scores after and before the level, and the racial
    /// adjustments, by ability index.</summary>
    protected abstract int[] AbilitiesAfter { get; }
    protected abstract int[] AbilitiesBefore { get; }
    protected abstract int[] RacialAdjustments { get; }
    protected ClassicAssets A => ClassicAssets.For(Session.Content);

    protected virtual string Title(string title) => title;

    /// <summary>The engine's record of the character, when there is one.</summary>
    protected virtual JsonElement? Record => null;

    /// <summary>
    /// The order Str to Cha matches AbilityIndex 0 to 5, and every per-ability array here is read
    /// by that index.
    /// </summary>
    static readonly string[] AbilityTags = ["Str", "Dex", "Con", "Int", "Wis", "Cha"];
    /// The ability info titles and texts (dialog.tlk) per ability.
    static readonly uint[] AbilityInfoTitles = [473, 474, 475, 477, 476, 479];
    static readonly uint[] AbilityInfoTexts = [459, 460, 461, 463, 462, 478];
    /// The ability display names.
    static readonly uint[] AbilityNameRefs = [135, 133, 132, 134, 136, 131];
    static readonly string[] SchoolTags = ["General", "Abjuration", "Conjuration", "Divination", "Enchantment", "Evocation", "Illusion", "Necromancy", "Transmutation"];

    /// <summary>An ability's help text: base, racial, class bonus, total and
    /// modifier, then the description.</summary>
    protected string AbilityInfo(int a, int baseScore, int racial, int classBonus)
    {
        // For example, a base of 15, +2 racial and no class bonus give 17 with a modifier of +3.
        var score = baseScore + racial + classBonus;
        return $"{A.Tlk(61919)}: {baseScore}\n{A.Tlk(6273)}: {Signed(racial)}\n"
             + $"{A.Tlk(6388)}: {classBonus}\n{A.Tlk(6275)}: {score}\n{A.Tlk(6274)}: {Signed(Mod(score))}\n\n"
             + A.Tlk(AbilityInfoTexts[a]);
    }

    // ---------- screens ----------

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        Resized += () =>
        {
            if (Screen != null) CgKit.Centre(Screen, Size);
            if (_popup is GuiPanel pp) CgKit.Centre(pp, Size);
        };
    }

    /// <summary>
    /// Session must be assigned before the node enters the tree, since the subscription is made
    /// here.
    /// </summary>
    public override void _EnterTree() => Session.NotifyReceived += OnNotify;
    public override void _ExitTree() => Session.NotifyReceived -= OnNotify;

    protected virtual void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            // Only the first chargen-data builds the model, and later ones are ignored while Model
            // is set.
            case "chargen-data" when Model == null:
                Model = ChargenModel.Parse(m.Json);
                OnModel();
                break;
            case "chargen-describe":
            {
                // The document is disposed at the end of this block, so names and texts are read
                // out as strings before then.
                using var doc = JsonDocument.Parse(m.Json);
                var root = doc.RootElement;
                var key = (root.GetProperty("kind").GetString() ?? "", root.GetProperty("id").GetInt32());
                _descriptions[key] = (root.GetProperty("name").GetString() ?? "", root.GetProperty("text").GetString() ?? "");
                // The matches are copied with ToList before removal, since the loop removes from
                // _waiting. The answer is cached even when nothing waits on it.
                foreach (var w in _waiting.Where(x => x.Kind == key.Item1 && x.Id == key.Item2).ToList())
                {
                    _waiting.Remove(w);
                    w.Then(_descriptions[key].Name, _descriptions[key].Text);
                }
                break;
            }
            case "chargen-associate":
                // Clone keeps the element usable on its own after the parsed document is left
                // behind. A screen repaints only while the flow is visible.
                _associate = JsonDocument.Parse(m.Json).RootElement.Clone();
                if (Visible) RefreshScreen?.Invoke();
                break;
        }
    }

    /// <summary>The engine has answered chargen-data: the model is ready.</summary>
    protected virtual void OnModel() { }

    protected void Describe(string kind, int id, Action<string, string> then)
    {
        if (_descriptions.TryGetValue((kind, id), out var hit)) { then(hit.Name, hit.Text); return; }
        // Any earlier wait of the same kind is dropped, so a slow answer for a row no longer shown
        // cannot call back into the help box.
        _waiting.RemoveAll(w => w.Kind == kind);   // only the latest request of a kind is answered
        _waiting.Add((kind, id, then));
        Session.Request("chargen-describe", new { kind, id });
    }

    /// <summary>chargen-associate's answer: the engine's record of the
    /// associate for this table, id and level.</summary>
    protected JsonElement? AssociateRecord(string table, int id, int level)
    {
        // Table, id and level must all match, so a late answer for an earlier pick or level is
        // never shown for the current one.
        if (_associate is { } a && a.GetProperty("table").GetString() == table
         && a.GetProperty("id").GetInt32() == id && a.GetProperty("level").GetInt32() == level
         && a.TryGetProperty("record", out var s) && s.ValueKind == JsonValueKind.Object)
            return s;
        return null;
    }
    JsonElement? _associate;

    /// <summary>Centre one of the GUI's own panels as the current screen.</summary>
    protected GuiPanel? ShowScreen(string layout, string? title = null)
    {
        ClosePopup();
        // Removing the old screen before QueueFree takes it out of the tree at once, so Get and
        // FindChildren lookups in this frame see only the new screen.
        if (Screen != null) { RemoveChild(Screen); Screen.QueueFree(); }
        // RefreshScreen is cleared so that a notify arriving before the new step sets its own
        // cannot repaint the old screen's closures.
        Screen = null; Help = null; RefreshScreen = null;
        var p = GuiPanel.FromLayout(A, layout);
        if (p == null) return null;
        AddChild(p);
        CgKit.Centre(p, Size);
        Screen = p;
        if (title != null) (p.Get<GuiLabel>("Title") ?? p.Get<GuiLabel>("TitleLabel"))?.Let(t => t.Text = title);
        // Labels are drawn above the rest of the panel.
        foreach (var lab in p.GetChildren().OfType<GuiLabel>().ToList())
            p.MoveChild(lab, -1);
        foreach (var tag in new[] { "HelpBox", "HelpEdit" })
            if (CgHelp.Attach(p, tag) is { } h) { Help = h; break; }
        // Every plain text button gets the shared button face.
        foreach (var b in p.GetChildren().OfType<GuiButton>()
            .Where(b => b is not CgButton && b.Caption.Length > 0 && b.Model?.Node("text").HasValue == true && b.Model.Node("text0") == null).ToList())
            CgButton.From(b);
        return p;
    }

    protected GuiButton? Btn(string tag) => Screen?.Get<GuiButton>(tag);

    protected void On(string tag, Action pressed)
    { if (Screen?.Get<GuiButton>(tag) is { } b) b.Pressed += pressed; }

    protected void Enable(string tag, bool on)
    { if (Screen?.Get<GuiButton>(tag) is { } b) b.Disabled = !on; }

    protected void SetHelp(string title, string text) => Help?.Show(title, text);

    /// <summary>Open one of the GUI's own panels over the current screen,
    /// behind a veil that takes the mouse.</summary>
    protected GuiPanel? ShowPopup(string layout)
    {
        ClosePopup();
        var p = GuiPanel.FromLayout(A, layout);
        if (p == null) return null;
        // The veil covers the whole flow and stops the mouse, so the screen below cannot be
        // clicked while a popup is open.
        var veil = new Control { Name = "PopupVeil", MouseFilter = MouseFilterEnum.Stop };
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(veil);
        veil.AddChild(p);
        CgKit.Centre(p, Size);
        _popup = veil;
        return p;
    }

    protected void ClosePopup()
    {
        // The veil may already be freed, so it is only removed from the tree while it is still a
        // valid instance.
        if (_popup != null && GodotObject.IsInstanceValid(_popup))
        {
            RemoveChild(_popup);
            _popup.QueueFree();
        }
        _popup = null;
    }

    /// Every row's info popup (cg_spellinfo): icon, title, description
    /// text and Ok.
    protected void ShowInfo(string kind, int id, string icon)
    {
        var p = ShowPopup("cg_spellinfo");
        if (p == null) return;
        var title = p.Get<GuiLabel>("Title");
        if (p.Get<GuiList>("EditBox") is { } box && box.Frame is { } fr)
        {
            box.Bar.Visible = false;
            foreach (var n in box.GetChildren().OfType<Control>())
                if (n != fr) n.Visible = false;
            // The text area runs from text0 to text1, and the fixed rectangle is used when the
            // frame lacks either node.
            var text = fr.Node("text0") is { } p0 && fr.Node("text1") is { } p1
                ? new Rect2(p0, Vector2.Zero).Expand(p1)
                : new Rect2(60, 10, 320, 300);
            var bar = CgHelp.BarRect(A, fr, text);
            var body = CgText.Create(A, new Rect2(box.Position + text.Position, text.Size),
                new Rect2(box.Position + bar.Position, bar.Size), p);
            body.Justify = false;
            // The 32x32 icon is centred on the model's icon node.
            if (p.Node("icon") is { } ip && A.Texture(icon) is { } it)
                p.AddChild(new TextureRect { Texture = it,
                    Position = (ip - new Vector2(16, 16)).Floor(),
                    Size = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    MouseFilter = MouseFilterEnum.Ignore });
            Describe(kind, id, (name, desc) =>
            {
                if (title != null) title.Text = CgKit.Clean(name);
                body.Text = desc;
            });
        }
        foreach (var tag in new[] { "CloseButton", "OkButton" })
            if (p.Get<GuiButton>(tag) is { } b) b.Pressed += ClosePopup;
    }

    /// <summary>Escape closes the popup, or else presses Cancel; other keys
    /// stop here while the flow is shown.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible) return;
        // Echo repeats are ignored, so holding Escape closes the popup without also pressing
        // Cancel on the next repeat.
        if (e is InputEventKey k && k.Pressed && !k.Echo && (Key)k.Keycode == Key.Escape)
        {
            if (_popup != null) ClosePopup();
            else Btn("CancelButton")?.EmitSignal(BaseButton.SignalName.Pressed);
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventKey) GetViewport().SetInputAsHandled();
    }

    // ---------- the level-up steps ----------
    // The steps open in this order; a step the level doesn't need is
    // skipped: ability increase, skills, feats, school, domains, spells,
    // familiar, animal companion.

    protected enum LevelStep { Ability, Skills, Feats, School, Domains, Spells, Familiar, Companion }

    /// <summary>Whether this level has anything on the step, from the
    /// engine's plan.</summary>
    protected virtual bool StepWanted(LevelStep s) => s switch
    {
        LevelStep.Ability => Plan?.AbilityIncrease == true,
        LevelStep.Skills => true,   // points can always be left behind
        LevelStep.Feats => Plan == null || Plan.GeneralSlots + Plan.BonusSlots > 0,
        LevelStep.School => Plan?.PickSchool == true,
        LevelStep.Domains => Plan?.PickDomains == true,
        LevelStep.Spells => Plan?.HasSpells == true,
        LevelStep.Familiar => Plan?.PickFamiliar == true,
        LevelStep.Companion => Plan?.PickCompanion == true,
        _ => false,
    };

    protected void GoStep(LevelStep from)
    {
        // The enum order is the step order, so the loop opens the first wanted step at or after
        // from. With none left, the steps are done.
        for (var s = from; s <= LevelStep.Companion; s++)
            if (StepWanted(s)) { OpenStep(s); return; }
        CurrentStep = null;
        LevelStepsDone();
    }

    protected void NextStep()
    {
        if (CurrentStep is not { } s) { LevelStepsDone(); return; }
        // Companion is the last step, so nothing follows it.
        if (s == LevelStep.Companion) { CurrentStep = null; LevelStepsDone(); }
        else GoStep(s + 1);
    }

    protected virtual void OpenStep(LevelStep s)
    {
        CurrentStep = s;
        switch (s)
        {
            case LevelStep.Ability: OpenAbilityIncrease(); break;
            case LevelStep.Skills: OpenSkills(); break;
            case LevelStep.Feats: OpenFeats(); break;
            case LevelStep.School: OpenSchool(); break;
            case LevelStep.Domains: OpenDomains(); break;
            case LevelStep.Spells: OpenSpells(); break;
            case LevelStep.Familiar: OpenAssociate(false); break;
            case LevelStep.Companion: OpenAssociate(true); break;
        }
    }

    /// <summary>The step screens' Ok (on to the next step, if canGo allows)
    /// and Cancel.</summary>
    protected void WireStepButtons(Func<bool>? canGo = null)
    {
        // With no canGo, Ok always moves on; a canGo returning false holds the screen.
        On("OkButton", () => { if (canGo?.Invoke() != false) NextStep(); });
        On("CancelButton", LevelStepsCancelled);
    }

    /// <summary>Whether a button on the popup, or else the screen, can be
    /// pressed.</summary>
    public bool CanPress(string tag)
    {
        // A button on the open popup takes precedence over a button of the same tag on the screen.
        // The popup panel is the veil's first GuiPanel child.
        var popup = _popup != null && GodotObject.IsInstanceValid(_popup) ? _popup.GetChildren().OfType<GuiPanel>().FirstOrDefault() : null;
        var b = popup?.Get<GuiButton>(tag) ?? Screen?.Get<GuiButton>(tag);
        return b != null && !b.Disabled && b.IsVisibleInTree();
    }

    public bool Press(string tag)
    {
        var popup = _popup != null && GodotObject.IsInstanceValid(_popup) ? _popup.GetChildren().OfType<GuiPanel>().FirstOrDefault() : null;
        var b = popup?.Get<GuiButton>(tag) ?? Screen?.Get<GuiButton>(tag);
        if (b == null || b.Disabled || !b.IsVisibleInTree()) return false;
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    /// Presses the first visible button whose caption starts with the
    /// given text; skip passes that many matches by.
    public bool PressCaption(string caption, int skip = 0)
    {
        if (Screen == null) return false;
        foreach (var b in Screen.FindChildren("*", recursive: true, owned: false)
                     .OfType<GuiButton>())
            if (b.IsVisibleInTree()
                && NwnText.Strip(b.Caption).StartsWith(caption, StringComparison.OrdinalIgnoreCase))
            {
                // skip is decremented after the test, so skip 1 passes the first match and presses
                // the second.
                if (skip-- > 0) continue;
                b.EmitSignal(BaseButton.SignalName.Pressed);
                return true;
            }
        return false;
    }

    /// A row by caption and the Nth button among its children.
    public bool PressRowButton(string caption, int child)
    {
        if (Screen == null) return false;
        foreach (var r in Screen.FindChildren("*", recursive: true, owned: false)
                     .OfType<CgButton>())
            if (r.IsVisibleInTree()
                && NwnText.Strip(r.Caption).StartsWith(caption, StringComparison.OrdinalIgnoreCase))
            {
                var kids = r.GetChildren().OfType<GuiButton>().ToList();
                // Only the first row whose caption matches is tried; a child index past its
                // buttons gives false.
                if (child >= kids.Count) return false;
                kids[child].EmitSignal(BaseButton.SignalName.Pressed);
                return true;
            }
        return false;
    }

    /// <summary>Scroll a screen's list to the given row. Without a tag the
    /// first list is meant, with one the list named <c>tag_rows</c>.</summary>
    public void ScrollList(int top, string? tag = null)
    {
        var list = Screen?.FindChildren("*", recursive: true, owned: false)
            .OfType<CgList>().FirstOrDefault(l => tag == null || l.Name == tag + "_rows");
        list?.ScrollTo(top);
    }

    public string Tlk(uint strref) => A.Tlk(strref);

    /// <summary>A small button on a row, at the row model's node or else
    /// at its right edge.</summary>
    protected CgButton RowButton(CgButton row, string node, string model, Action pressed)
    {
        var b = CgButton.Make(A, model, "", null, 0f);
        // Without the node, the button sits 36 from the row's right edge and 4 above its bottom.
        b.PlaceOrigin(row.Model?.Node(node) is { } at ? at + row.Origin
            : new Vector2(row.Size.X - 36f, row.Size.Y - 4f));
        b.Pressed += pressed;
        row.AddChild(b);
        return b;
    }

    // ---------- ability increase ----------

    /// The ability increase: one point on one ability.
    void OpenAbilityIncrease()
    {
        var p = ShowScreen("cg_levup_attrib");
        if (p == null) return;
        SetHelp(A.Tlk(261), A.Tlk(457));
        WireStepButtons(() => Choice.Ability >= 0);
        On("RecommendButton", () =>
        {
            // The class's "primary" ability is used; when it is unknown, Recommend changes
            // nothing.
            var a = Model?.Classes.GetValueOrDefault(Choice.Class) is { } c ? AbilityIndex(c.Str("primary")) : -1;
            if (a >= 0)
            {
                Choice.Ability = a;
                Validate();
                RefreshScreen?.Invoke();
            }
        });
        var before = AbilitiesBefore;
        var racial = RacialAdjustments;
        for (int i = 0; i < 6; i++)
        {
            // The loop variable is copied, so each lambda keeps its own ability index.
            int a = i;
            if (p.Get<GuiButton>(AbilityTags[i] + "Label") is { } label)
                label.Pressed += () => SetHelp(A.Tlk(AbilityInfoTitles[a]),
                    AbilityInfo(a, before[a] + (Choice.Ability == a ? 1 : 0), racial[a], 0));
            On(AbilityTags[i] + "UpButton", () =>
            {
                // Only one point is given: Up works only while none is placed, and Down only on
                // the ability holding it.
                if (Choice.Ability < 0) { Choice.Ability = a; Validate(); RefreshScreen?.Invoke(); }
            });
            On(AbilityTags[i] + "DownButton", () =>
            {
                if (Choice.Ability == a) { Choice.Ability = -1; Validate(); RefreshScreen?.Invoke(); }
            });
        }
        RefreshScreen = () =>
        {
            for (int i = 0; i < 6; i++)
            {
                // For example, 14 before, +2 racial and the point here give 17, shown as "17
                // (+3)".
                var score = before[i] + racial[i] + (Choice.Ability == i ? 1 : 0);
                if (p.Get<GuiLabel>(AbilityTags[i] + "Edit") is { } edit)
                    edit.Text = $"{score} ({Signed(Mod(score))})";
            }
            if (p.Get<GuiButton>("PointsEdit") is { } points)
                points.Caption = (Choice.Ability < 0 ? 1 : 0).ToString();
            Enable("OkButton", Choice.Ability >= 0);
        };
        RefreshScreen();
    }

    /// <summary>An ability's index from its short name, -1 if unknown.</summary>
    protected static int AbilityIndex(string label) => label.ToUpperInvariant() switch
    {
        "STR" => 0,
        "DEX" => 1,
        "CON" => 2,
        "INT" => 3,
        "WIS" => 4,
        "CHA" => 5,
        _ => -1,
    };

    // ---------- feats and skills ----------

    /// cg_skills: the point budget, ranks per skill, a recommend pass, and
    /// next.
    void OpenSkills()
    {
        var p = ShowScreen("cg_skills", Title(A.Tlk(396)));
        if (p == null) return;
        SetHelp(A.Tlk(58250), A.Tlk(58251));
        // The selection field outlives the screen, so it is reset each time the skills step opens.
        _skillSelected = -1;
        WireStepButtons();
        On("RecommendButton", () => Recommend("skills"));
        // Skill rows with icons; ranks and costs repainted from Choice.
        var list = CgList.Attach(p, "SkillsButtonBox");
        var rows = new Dictionary<int, (CgButton Row, GuiLabel Ranks)>();
        var remaining = p.Get<GuiLabel>("PtsRemainingBox");
        var cost = p.Get<GuiLabel>("CostBox");
        void Rebuild()
        {
            if (list == null || Model == null) return;
            var top = list.Top;
            list.Clear();
            rows.Clear();
            var plan = Plan;
            foreach (var sk in Model.Skills.Values.Where(s => !s.Bool("hidden")).OrderBy(s => s.Name))
            {
                var entry = plan?.Skills.FirstOrDefault(o => o.Id == sk.Id);
                // Plan entries are structs, so FirstOrDefault yields a default entry with Id 0
                // when the skill is absent; the Any check is what tells a real entry apart from
                // that default.
                var have = entry is { Id: >= 0 } && plan!.Skills.Any(o => o.Id == sk.Id);
                var boosted = have && entry!.Value.ClassSkill;
                int id = sk.Id;
                var row = CgButton.Make(A, "ctl_cg_btn_skill", sk.Name + (boosted ? " " + A.Tlk(52951) : ""),
                    ChargenModel.Icon(A.Content, sk.Icon));
                row.Greyed = !have;
                row.Selected = id == _skillSelected;
                row.Pressed += () => SelectSkill(id);
                // The rank box at the row's skillrank node, the rank
                // written over it.
                var rankBox = GuiModelView.Create(A, "ctl_cg_numbox3");
                rankBox.PlaceOrigin(row.Model?.Node("skillrank") is { } sr ? sr + row.Origin
                    : new Vector2(266, 41));
                row.AddChild(rankBox);
                var ranks = GuiLabel.Create(A, "", "fnt_galahad14", Colors.White, 0.5f, 0.5f);
                ranks.Position = rankBox.Position;
                ranks.Size = rankBox.Size;
                row.AddChild(ranks);
                RowButton(row, "skillup", "ctl_cg_btn_skup", () => SetRank(id, +1));
                RowButton(row, "skilldown", "ctl_cg_btn_skdn", () => SetRank(id, -1));
                list.Add(row);
                rows[id] = (row, ranks);
            }
            list.ScrollTo(top);
        }
        void SelectSkill(int id)
        {
            _skillSelected = id;
            foreach (var (skill, r) in rows) r.Row.Selected = skill == id;
            ShowSkillHelp(id);
            Repaint();
        }
        // + and -: one step, if the bounds allow one.
        void SetRank(int id, int delta)
        {
            if (Plan is not { } plan || !plan.Skills.Any(o => o.Id == id)) return;
            var e = plan.Skills.First(o => o.Id == id);
            var have = Choice.SkillRanks(id);
            // Up is refused once earlier ranks plus chosen ones reach the plan's Max, or when the
            // points left are below one rank's cost. For example, Current 3, chosen 1 and Max 4
            // stops here.
            if (delta > 0 && (e.Current + have >= e.Max || SkillLeft() < e.Cost)) return;
            // Down only removes ranks chosen on this level, so the chosen count never goes below
            // zero and the plan's Current is never lowered.
            if (delta < 0 && have <= 0) return;
            Choice.Skills[id] = have + delta;
            // Zero entries are dropped, so Choice.Skills holds only skills with points spent on
            // them.
            if (Choice.Skills[id] == 0) Choice.Skills.Remove(id);
            if (_skillSelected != id) SelectSkill(id); else ShowSkillHelp(id);
            Repaint();
            Validate();
        }
        void Repaint()
        {
            var plan = Plan;
            if (remaining != null) remaining.Text = SkillLeft().ToString();
            var entry = plan?.Skills.FirstOrDefault(o => o.Id == _skillSelected);
            if (cost != null)
                cost.Text = _skillSelected < 0 || plan == null
                    || !plan.Skills.Any(o => o.Id == _skillSelected) ? "" : entry!.Value.Cost.ToString();
            foreach (var (id, r) in rows)
            {
                var e = plan?.Skills.FirstOrDefault(o => o.Id == id);
                // A skill on the plan shows the plan's Current, and any other skill shows
                // CurrentRanks; chosen ranks are added on top.
                var current = plan != null && plan.Skills.Any(o => o.Id == id) ? e!.Value.Current : CurrentRanks(id);
                r.Ranks.Text = (current + Choice.SkillRanks(id)).ToString();
            }
        }
        Rebuild();
        Repaint();
        // Rows are rebuilt only when the plan's skill count changes, or when there are no rows yet
        // because the model came late. Otherwise only the numbers are repainted, so rows,
        // selection and scroll stay.
        var rebuildWith = Plan?.Skills.Count ?? -1;
        RefreshScreen = () =>
        {
            if ((Plan?.Skills.Count ?? -1) != rebuildWith || rows.Count == 0)
            { rebuildWith = Plan?.Skills.Count ?? -1; Rebuild(); }
            Repaint();
        };
    }

    /// <summary>Skill points the player can still spend; a skill not on the
    /// plan costs 2 per rank.</summary>
    protected int SkillLeft()
    {
        if (Plan is not { } plan) return 0;
        var spent = Choice.Skills.Sum(k =>
            k.Value * (plan.Skills.FirstOrDefault(o => o.Id == k.Key) is { Id: >= 0 } e
                && plan.Skills.Any(o => o.Id == k.Key) ? e.Cost : 2));
        return plan.SkillAvailable - spent;
    }

    /// Ranks the character has in a skill outside the plan.
    protected virtual int CurrentRanks(int skill) => 0;

    /// <summary>The selected skill's help box: ranks, ability modifier and
    /// total, the description below.</summary>
    void ShowSkillHelp(int id)
    {
        if (Model?.Skills.GetValueOrDefault(id) is not { } sk) return;
        var entry = Plan?.Skills.FirstOrDefault(o => o.Id == id);
        var ranks = (Plan != null && Plan.Skills.Any(o => o.Id == id) ? entry!.Value.Current : CurrentRanks(id))
            + Choice.SkillRanks(id);
        var mod = SkillModifier(id, sk);
        const uint ranksRef = 6597, abilityModRef = 6596, totalRef = 6598;
        Describe("skill", id, (name, text) => SetHelp(name,
            $"{A.Tlk(ranksRef)}: {ranks}\n{A.Tlk(abilityModRef)}: {mod}\n"
            + $"{A.Tlk(totalRef)}: {ranks + mod}\n{text}"));
    }

    /// The skill's modifier beyond ranks: from the engine's record when it
    /// has one, else the key ability's modifier.
    int SkillModifier(int id, ChargenEntry sk)
    {
        // With a record, the modifier is total minus ranks. For example, a total of 7 with 4 ranks
        // gives 3.
        if (Record is { } rec && rec.TryGetProperty("sheet", out var sheet)
            && sheet.TryGetProperty("skills", out var skills))
            foreach (var o in skills.EnumerateArray())
                if (o.GetProperty("id").GetInt32() == id)
                    return o.GetProperty("total").GetInt32() - o.GetProperty("ranks").GetInt32();
        int k = AbilityIndex(sk.Str("ability"));
        var after = AbilitiesAfter;
        // An unknown key ability, or an after-array without six entries, gives 0.
        return k < 0 || after.Length != 6 ? 0 : Mod(after[k] + RacialAdjustments[k]);
    }

    /// The feats screen: the feats on offer and those known, with
    /// everything added or taken away recorded in the choice. Master feats
    /// with several options open a popup.
    void OpenFeats()
    {
        var p = ShowScreen("cg_feats", Title(A.Tlk(397)));
        if (p == null) return;
        var available = CgList.Attach(p, "AvailBox");
        var known = CgList.Attach(p, "KnownBox");
        var remaining = p.Get<GuiLabel>("RemainLabel");
        On("OkButton", () => { if (FeatsDone()) NextStep(); });
        On("CancelButton", LevelStepsCancelled);
        On("RecommendButton", () => Recommend("feats"));
        On("ResetButton", () => { Choice.Feats.Clear(); Validate(); RefreshScreen?.Invoke(); });

        // One row is "selected" at a time, remembered by its list and caption.
        string selected = "";
        string Icon(int f) => Model?.Feats.GetValueOrDefault(f)?.Icon ?? "";
        CgButton Row(int f, string name, string icon, bool add, bool greyed, Action arrow, Action info)
        {
            var row = CgButton.Make(A, "ctl_cg_btn_feat", name, ChargenModel.Icon(A.Content, icon));
            row.Greyed = greyed;
            // The key is prefixed with "+" or "-", so the same name on the available and known
            // lists counts as two different rows.
            var key = (add ? "+" : "-") + name;
            // The help button shows only on the selected row.
            var help = RowButton(row, "helpbutton", "ctl_cg_btn_help", info);
            // Rows are remade on every rebuild; the key carries the selection, and with it the
            // help button, across rebuilds.
            help.Visible = row.Selected = key == selected;
            row.Pressed += () =>
            {
                selected = key;
                foreach (var list in new[] { available, known })
                    foreach (var r in list?.Rows.OfType<CgButton>() ?? Enumerable.Empty<CgButton>())
                    {
                        r.Selected = r == row;
                        foreach (var c in r.GetChildren().OfType<CgButton>().Where(c => c.Name == "ctl_cg_btn_help"))
                            c.Visible = r == row;
                    }
            };
            // Granted feats are greyed with their arrow disabled, so they cannot be removed.
            RowButton(row, "addremovebutton", add ? "ctl_cg_btn_right" : "ctl_cg_btn_left", arrow).Disabled = greyed;
            return row;
        }

        void Rebuild()
        {
            if (Model == null || available == null || known == null) return;
            var plan = Plan;
            var left = FeatsLeft();
            if (remaining != null) remaining.Text = left.ToString();
            var (at, at2) = (available.Top, known.Top);
            available.Clear();
            known.Clear();
            // Nothing is offered once every slot is filled.
            if (plan != null && left > 0)
            {
                // Union drops feats that are on both lists, and feats already chosen are left out.
                var pick = plan.GeneralChoices.Union(plan.BonusChoices)
                    .Where(f => !Choice.Feats.Contains(f)).ToList();
                // A master with more than one of its feats on offer becomes
                // one row opening a popup; all rows sort by name.
                var groups = pick.GroupBy(f => Model.Feats.GetValueOrDefault(f)?.Int("master", -1) ?? -1)
                    .ToList();
                var rows = new List<(string Name, Action Arrow, Action Info, string Icon)>();
                foreach (var g in groups)
                    if (g.Key >= 0 && Model.MasterFeats.TryGetValue(g.Key, out var master) && g.Count() > 1)
                    {
                        var subs = g.ToList();
                        rows.Add((master.Name, () => MasterPopup(master, subs),
                            () => ShowInfo("masterfeat", master.Id, master.Icon), master.Icon));
                    }
                    else foreach (var f in g)
                    {
                        int id = f;
                        rows.Add((Model.FeatName(f), () => { Choice.Feats.Add(id); Validate(); Rebuild(); },
                            () => ShowInfo("feat", id, Icon(id)), Icon(id)));
                    }
                foreach (var (name, arrow, info, icon) in rows.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
                    available.Add(Row(-1, name, icon, add: true, greyed: false, arrow, info));
            }
            if (plan != null)
                foreach (var f in plan.Granted.OrderBy(Model.FeatName))
                {
                    int id = f;
                    known.Add(Row(f, Model.FeatName(f), Icon(f), add: false, greyed: true, () => { }, () => ShowInfo("feat", id, Icon(id))));
                }
            foreach (var f in Choice.Feats)
            {
                int id = f;
                known.Add(Row(f, Model.FeatName(f), Icon(f), add: false, greyed: false,
                    () => { Choice.Feats.Remove(id); Validate(); Rebuild(); }, () => ShowInfo("feat", id, Icon(id))));
            }
            available.ScrollTo(at);
            known.ScrollTo(at2);
            Enable("OkButton", FeatsDone());
        }
        Rebuild();
        RefreshScreen = Rebuild;
    }

    /// <summary>How many general and bonus feats are left to place.</summary>
    protected int FeatsLeft()
        => Plan is { } plan ? Math.Max(0, plan.GeneralSlots + plan.BonusSlots - Choice.Feats.Count) : 0;

    /// <summary>Whether the feats step may end: with every slot filled the
    /// engine must report no feat errors; with slots left there must be
    /// nothing left on offer.</summary>
    protected bool FeatsDone()
    {
        if (Plan is not { } plan) return false;
        return FeatsLeft() == 0
            ? !plan.ErrorsFor(["feats", "feat-prereq"]).Any()
            : !plan.GeneralChoices.Union(plan.BonusChoices).Any(f => !Choice.Feats.Contains(f));
    }

    /// <summary>A master feat's popup: pick one of its options, Ok adds it
    /// to the choice.</summary>
    void MasterPopup(ChargenEntry master, List<int> subs)
    {
        var p = ShowPopup("cg_feats_popup");
        if (p == null || Model == null) return;
        if (p.Get<GuiLabel>("TGuiLabel") is { } t) t.Text = master.Name;
        var list = CgList.Attach(p, "FeatsList");
        int picked = -1;
        var rows = new List<CgButton>();
        foreach (var f in subs.OrderBy(Model.FeatName))
        {
            int id = f;
            var row = CgButton.Make(A, "ctl_cg_btn_feat", Model.FeatName(f),
                ChargenModel.Icon(A.Content, Model.Feats.GetValueOrDefault(f)?.Icon ?? ""));
            row.Pressed += () => { picked = id; foreach (var r in rows) r.Selected = r == row; };
            rows.Add(row);
            list?.Add(row);
        }
        if (p.Get<GuiButton>("OkButton") is { } ok) ok.Pressed += () =>
        {
            // Ok with nothing picked does nothing, and the popup stays open.
            if (picked < 0) return;
            ClosePopup();
            Choice.Feats.Add(picked);
            Validate();
            RefreshScreen?.Invoke();
        };
        if (p.Get<GuiButton>("CancelButton") is { } cancel) cancel.Pressed += ClosePopup;
    }

    // ---------- school ----------

    void OpenSchool()
    {
        var p = ShowScreen("cg_school", Title(A.Tlk(381)));
        if (p == null) return;
        SetHelp(A.Tlk(381), A.Tlk(381));
        WireStepButtons(() => Choice.School >= 0);
        On("RecommendButton", () => Recommend("school"));
        // One button per school, captioned with the school's name; a press
        // picks it and shows its description.
        var buttons = new Dictionary<int, CgButton>();
        // The index into SchoolTags is the school id, 0 being General.
        for (int si = 0; si < SchoolTags.Length; si++)
            if (p.Get<GuiButton>(SchoolTags[si]) is { } b)
            {
                int id = si;
                var cube = CgButton.From(b);
                if (Model?.Schools.GetValueOrDefault(id) is { } s) cube.Caption = s.Name;
                cube.Pressed += () =>
                {
                    Choice.School = id;
                    if (Model?.Schools.GetValueOrDefault(id) is { } s2)
                        SetHelp(s2.Name, s2.Description);
                    Validate();
                    RefreshScreen?.Invoke();
                };
                buttons[id] = cube;
            }
        // A default school is set before the first repaint, and the Validate below runs the plan
        // on it even if no button is pressed.
        if (Choice.School < 0) Choice.School = PackageSchool();
        RefreshScreen = () =>
        {
            foreach (var (id, b) in buttons) b.Selected = id == Choice.School;
            Enable("OkButton", Choice.School >= 0);
        };
        RefreshScreen();
        Validate();
    }

    /// <summary>The school picked when there is none yet.</summary>
    protected virtual int PackageSchool() => 0;
}
