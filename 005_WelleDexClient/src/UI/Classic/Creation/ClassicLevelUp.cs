/*
 * Runs a character's level-up dialog. It asks the session for level-up data and shows the dialog
 * only after both that summary and the chargen model have arrived. The player picks a class here,
 * then the shared level-up steps in the base flow take over, and a summary popup sends the final
 * apply request. Server replies arrive in OnNotify: "levelup-data" fills _summary, "levelup-plan"
 * replaces the plan and may merge an auto-filled proposal, "levelup-summary" opens the summary
 * popup, and "levelup-result" closes the dialog or lists errors. Open must come before the data
 * does, because Show acts only while _opening is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Game.Progression;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>Nwn3_LevelUp: class screen → the shared level-up steps → a summary</summary>
public partial class ClassicLevelUp : CgFlow
{
    /// <summary>
    /// Set in _Ready and cleared on tree exit only if it still points at this instance, so a newer
    /// instance's registration is not wiped.
    /// </summary>
    public static ClassicLevelUp Current { get; private set; }

    private LevelChoice _choice = new();
    private LevelPlanView _plan;
    private JsonElement? _summary;
    private string _pendingAuto; //A validate awaiting the auto-filled proposal (skills/feats/domains/spells)
    /// <summary>
    /// One-shot callback run when the next "levelup-plan" arrives; the class screen uses it to move
    /// to the ability step only once the plan for the chosen class exists.
    /// </summary>
    private Action _afterPlan;
    /// <summary>
    /// Set by LevelStepsDone so that a "levelup-summary" message is acted on only after the player
    /// finishes the steps.
    /// </summary>
    private bool _waitingSummary;
    public bool SinglePlayer;
    private bool _paused;
    /// <summary>
    /// Last state reported by a "pause" notification; Show tests its bit 2.
    /// </summary>
    private int _pauseState;

    //Waiting for the level-up data before the screen shows
    private bool _opening;

    protected override LevelChoice Choice => _choice;
    protected override LevelPlanView Plan => _plan;

    /// <summary>
    /// Uses the plan's new class level, at least 1, and 1 before any plan has arrived.
    /// </summary>
    protected override int AssociateLevel => Math.Max(1, _plan?.NewClassLevel ?? 1);

    /// <summary>
    /// Removes racial adjustments from the plan's scores so they compare with AbilitiesBefore; a
    /// planned 16 with a racial +2 gives 14. Falls back to AbilitiesBefore while there is no plan
    /// or it lacks six entries.
    /// </summary>
    protected override int[] AbilitiesAfter
    {
        get
        {
            int[] abilities = _plan?.Abilities;
            return abilities is { Length: 6 }
                ? abilities.Select((v, i) => v - RacialAdjustments[i]).ToArray()
                : AbilitiesBefore;
        }
    }

    protected override int[] AbilitiesBefore => Ints("baseAbilities") is { Length: 6 } a ? a : new int[6];

    /// <summary>
    /// Looks up the race whose id is the summary's "race"; six zeros when that race or a six-entry
    /// "adjust" array is absent.
    /// </summary>
    protected override int[] RacialAdjustments =>
        Model?.Races.GetValueOrDefault(Int("race"))?.Ints("adjust") is { Length: 6 } a ? a : new int[6];

    /// <summary>
    /// Returns fallback when there is no summary or the property is missing, not a number, or
    /// outside the int range.
    /// </summary>
    private int Int(string name, int fallback = -1) =>
        _summary is { } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;

    private int[] Ints(string name) =>
        _summary is { } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetInt32()).ToArray()
            : null;

    /// <summary>
    /// Any missing or non-string property reads as an empty string.
    /// </summary>
    private string Str(string name) =>
        _summary is { } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    public static ClassicLevelUp Create(ClientSession session, bool singlePlayer) => new()
    {
        Session = session,
        SinglePlayer = singlePlayer,
        Name = nameof(ClassicLevelUp)
    };

    public override void _Ready()
    {
        Current = this;
        base._Ready();
        TreeExiting += () =>
        {
            if (Current == this) Current = null;
        };
    }

    /// <summary>Nwm_OnLevelUp</summary>
    public void Open()
    {
        // Resets the choice, plan and summary so nothing from an earlier level-up carries over.
        // The chargen data is requested only when no model is loaded yet.
        if (Visible) return;
        _opening = true;
        _choice = new LevelChoice();
        _plan = null;
        _summary = null;
        _pendingAuto = null;
        _afterPlan = null;
        if (Model == null) Session.Request("chargen-data");
        Session.Request("levelup-data");
    }

    private void Show()
    {
        // Called from both OnModel and OnNotify, so it runs once both the model and the summary
        // exist; clearing _opening keeps a later call from showing the dialog again.
        if (!_opening || _summary == null || Model == null) return;
        _opening = false;
        Visible = true;
        GetParent()?.MoveChild(this, -1); //pad→menu→popup
        PlayerInput.Blocked = true;

        //Nwn3_LevelUp: PauseGame() — only if the game isn't already paused for a level-up
        _paused = SinglePlayer && (_pauseState & 2) == 0;
        // _paused records whether this dialog sent the pause, so Close sends state 0 only in that
        // case; when bit 2 of the last pause state is set, no pause is sent.
        if (_paused) Session.Request("pause", new { state = 1 });

        OpenClass();
    }

    public void Close()
    {
        // Cleared before the visibility check so that closing during the wait for data also
        // cancels the pending Show.
        _opening = false;
        if (!Visible) return;
        Visible = false;
        ClosePopup();
        if (Screen != null)
        {
            RemoveChild(Screen);
            Screen.QueueFree();
            Screen = null;
        }

        PlayerInput.Blocked = false;
        if (_paused) Session.Request("pause", new { state = 0 });
        _paused = false;
    }

    /// <summary>
    /// The auto flag is true while a Recommend is waiting for its proposal.
    /// </summary>
    protected override void Validate() =>
        Session.Request("levelup-data", new { choice = _choice.ToJson(), auto = _pendingAuto != null });

    /// <summary>
    /// Empties the skills, feats or spells being recommended so the proposal starts from nothing;
    /// school, domains and ability are not cleared but are overwritten when the proposal arrives.
    /// </summary>
    protected override void Recommend(string part)
    {
        _pendingAuto = part;
        if (part is "skills" or "all") _choice.Skills.Clear();
        if (part is "feats" or "all") _choice.Feats.Clear();
        if (part is "spells" or "all") _choice.Spells.Clear();
        Validate();
    }

    protected override void OnModel() => Show();

    protected override void OnNotify(NotifyMessage m)
    {
        base.OnNotify(m);

        // The pause state is kept even while the dialog is hidden, so Show sees the current value.
        if (m.Kind == "pause")
        {
            using var d = JsonDocument.Parse(m.Json);
            _pauseState = d.RootElement.GetProperty("state").GetInt32();
        }

        // While opening, only data and result messages count. A failed result cancels the opening
        // and shows up to four error messages on the parent, and the following Show call then
        // returns early.
        if (_opening && m.Kind is "levelup-data" or "levelup-result")
        {
            using var doc = JsonDocument.Parse(m.Json);
            if (m.Kind == "levelup-data")
            {
                // Cloned because the parsed document is disposed when the using block ends.
                _summary = doc.RootElement.Clone();
            }
            else if (!doc.RootElement.GetProperty("ok").GetBoolean())
            {
                _opening = false;
                var msg = string.Join("\n", doc.RootElement.GetProperty("errors").EnumerateArray()
                    .Select(e => e.GetProperty("message").GetString() ?? "").Take(4));
                if (GetParent() is { } pad) ClassicPopup.Ok(pad, A, msg);
            }

            Show();
            return;
        }

        // Plan, summary and result messages are ignored unless the dialog is visible.
        if (!Visible) return;
        switch (m.Kind)
        {
            case "levelup-plan":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    _plan = LevelPlanView.Parse(doc.RootElement);
                    // Only the requested part of the proposal is merged into the choice.
                    // _pendingAuto is cleared first, so the follow-up Validate sends auto as false
                    // with the merged choice.
                    if (_plan.Auto is { } auto && _pendingAuto != null)
                    {
                        var p = LevelChoice.FromJson(auto);
                        var part = _pendingAuto;
                        _pendingAuto = null;
                        if (part is "skills" or "all") _choice.Skills = p.Skills;
                        if (part is "feats" or "all") _choice.Feats = p.Feats;
                        if (part is "spells" or "all") _choice.Spells = p.Spells;
                        if (part is "school" or "all") _choice.School = p.School;
                        if (part is "domains" or "all")
                        {
                            _choice.Domain1 = p.Domain1;
                            _choice.Domain2 = p.Domain2;
                        }

                        if (part is "ability" or "all") _choice.Ability = p.Ability;
                        Validate();
                    }

                    // Cleared before invoking so the callback runs once and may set a new one.
                    var after = _afterPlan;
                    _afterPlan = null;
                    after?.Invoke();
                    RefreshScreen?.Invoke();
                }

                break;
            case "levelup-summary" when _waitingSummary:
                _waitingSummary = false;
                using (var doc = JsonDocument.Parse(m.Json)) ShowSummary(doc.RootElement.Clone());
                break;
            case "levelup-result":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var r = doc.RootElement;
                    // Success closes the dialog; failure keeps it open and shows up to four error
                    // messages.
                    if (r.GetProperty("ok").GetBoolean()) Close();
                    else ClassicPopup.Ok(this, A,
                        string.Join("\n", r.GetProperty("errors").EnumerateArray()
                            .Select(e => e.GetProperty("message").GetString() ?? "").Take(4)));
                }

                break;
        }
    }

    /// <summary>Nwm_OnLevelUpTitleUpdate</summary>
    protected override string Title(string title)
    {
        if (Model == null) return title;
        var classes = new List<string>();
        var held = _summary is { } s && s.TryGetProperty("classLevels", out var cl)
            ? cl.EnumerateArray().Select(c => (id: c.GetProperty("id").GetInt32(),
                level: c.GetProperty("level").GetInt32())).ToList()
            : new List<(int id, int level)>();
        var hasNew = false;
        foreach (var (id, have) in held)
        {
            // A held class gains one level if it is the chosen class: Fighter at 3 with Fighter
            // chosen shows "Fighter (4)". A chosen class not yet held is appended with (1).
            var n = have + (id == _choice.Class ? 1 : 0);
            hasNew |= id == _choice.Class;
            classes.Add($"{Model.ClassName(id)} ({n})");
        }

        if (!hasNew && _choice.Class >= 0) classes.Add($"{Model.ClassName(_choice.Class)} (1)");

        //25 px before the classes, 65 px between
        var font = A.Font("fnt_galahad14");
        // Pixel gaps become a count of spaces, at least one. With a 5 px space, the 25 px gap is 5
        // spaces and the 65 px gap is 13.
        var space = Math.Max(1f, font.Measure(" "));
        string Gap(float px) => new(' ', Math.Max(1, (int)MathF.Round(px / space)));
        return $"{Str("name")}{Gap(25)}{string.Join(" ", classes)}{Gap(65)}{title}";
    }

    //Step 1 — the class list, selected by its buttons
    private void OpenClass()
    {
        var panel = ShowScreen("cg_class");
        if (panel == null || Model == null || _summary is not { } s) return;

        // Classes missing from the model are dropped; available classes come first, then all are
        // sorted by name.
        var rows = s.GetProperty("classes").EnumerateArray()
            .Select(c => (id: c.GetProperty("id").GetInt32(), available: c.GetProperty("available").GetBoolean()))
            .Where(c => Model.Classes.ContainsKey(c.id))
            .OrderBy(c => c.available ? 0 : 1).ThenBy(c => Model.ClassName(c.id), StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var selected = Int("lastClass");
        // Falls back to the first available class; when none is available, the default tuple gives
        // id 0.
        if (!rows.Any(r => r.id == selected)) selected = rows.FirstOrDefault(r => r.available).id;

        var list = CgList.Attach(panel, "ClassListBox");
        var buttons = new Dictionary<int, CgButton>();
        foreach (var (cls, available) in rows)
        {
            var c = Model.Classes[cls];
            var b = CgButton.Make(A, "ctl_cg_btn_class", c.Name, ChargenModel.Icon(A.Content, c.Icon));
            b.Greyed = !available;
            b.Pressed += () => Select(cls);
            buttons[cls] = b;
            list?.Add(b);
        }

        void Select(int cls)
        {
            selected = cls;
            if (Model.Classes.GetValueOrDefault(cls) is { } c) SetHelp(c.Name, c.Description);
            foreach (var (k, b) in buttons) b.Selected = k == cls;
            // OK is enabled only for an available class, and the OK handler checks again.
            Enable("OkButton", IsAvailable(cls));
        }

        bool IsAvailable(int cls) => rows.Any(r => r.id == cls && r.available);

        On("RecommendButton", () =>
        {
            var cls = Int("lastClass");
            if (IsAvailable(cls)) Select(cls);
        });
        On("OkButton", () =>
        {
            if (!IsAvailable(selected)) return;
            // A fresh choice is made only when the class changed, so re-confirming the same class
            // keeps earlier picks.
            if (_choice.Class != selected) _choice = new LevelChoice { Class = selected };
            _afterPlan = () => GoStep(LevelStep.Ability);
            Validate();
        });
        On("CancelButton", Close);
        // The recommend button is hidden when the model does not offer recommendations.
        if (!Model.Recommended && Btn("RecommendButton") is { } rec) rec.Visible = false;
        Select(selected);
        // Scrolls so the selected row sits about four rows down; index 10 scrolls to row 6, and
        // early rows clamp to 0.
        list?.ScrollTo(Math.Max(0, rows.FindIndex(r => r.id == selected) - 4));
    }

    protected override void LevelStepsCancelled() => Close();

    /// <summary>
    /// The summary flag asks for the summary instead of a plan; the reply is accepted only because
    /// _waitingSummary is now set.
    /// </summary>
    protected override void LevelStepsDone()
    {
        _waitingSummary = true;
        Session.Request("levelup-data", new { choice = _choice.ToJson(), summary = true });
    }

    protected override int CurrentRanks(int skill)
    {
        var ranks = Ints("ranks");
        // Skills beyond the ranks array, or with no array, count as 0 ranks.
        return ranks != null && skill < ranks.Length ? ranks[skill] : 0;
    }

    protected override int PackageSchool() => 0;

    /// <summary>
    /// The stored associate id from the summary, clamped to at least 0; a missing value gives 0.
    /// </summary>
    protected override int DefaultAssociate(bool companion) =>
        Math.Max(0, Int(companion ? "companion" : "familiar", 0));

    /// <summary>Set_Companion/Set_Familiar: the stored name</summary>
    protected override string CurrentAssociateName(bool companion) =>
        Str(companion ? "companionName" : "familiarName");

    //LevelUpSummary: hitpoints, classes, spell replacements, skills, feats
    private void ShowSummary(JsonElement s)
    {
        if (Model == null) return;
        var panel = ShowPopup("cg_lvlup_summary");
        if (panel == null) return;
        // The step screen is hidden while the summary popup is shown.
        if (Screen != null) Screen.Visible = false;

        var lines = new List<string>
        {
            $"{A.Tlk(6388)} : {Model.ClassName(_choice.Class)}",
            "",
            $"{A.Tlk(6389)} : {CgFlow.Signed(s.GetProperty("hitPoints").GetInt32())}",
            ""
        };
        var none = A.Tlk(68687);
        // The spell section appears only when the plan has spells. It lists every spell in the
        // choice's spell lists, and its second heading always shows the "none" text.
        if (_plan?.HasSpells ?? false)
        {
            lines.Add($"{A.Tlk(6390)} :");
            var forgotten = _choice.Spells.SelectMany(k => k.Value).Select(Model.SpellName).ToList();
            lines.AddRange(forgotten.Count > 0 ? forgotten : [none]);
            lines.Add("");
            lines.Add($"{A.Tlk(10587)} :");
            lines.Add(none);
            lines.Add("");
        }

        lines.Add($"{A.Tlk(6391)} :");
        var ranks = _choice.Skills.Where(k => k.Value > 0)
            .OrderBy(k => Model.SkillName(k.Key)).Select(k => $"{Model.SkillName(k.Key)}+{k.Value}").ToList();
        lines.AddRange(ranks.Count > 0 ? ranks : [none]);
        lines.Add("");
        lines.Add($"{A.Tlk(6392)} :");
        // Domain feats are listed last: first the granted non-domain feats, then the chosen feats,
        // then the granted domain feats.
        var domainFeats = Model.Domains.Values.Select(d => d.Int("feat")).Where(f => f >= 0).ToHashSet();
        var granted = _plan?.Granted ?? [];
        var feats = granted.Where(f => !domainFeats.Contains(f))
            .Concat(_choice.Feats).Concat(granted.Where(domainFeats.Contains))
            .Select(Model.FeatName).ToList();
        lines.AddRange(feats.Count > 0 ? feats : [none]);

        var box = panel.Get<GuiList>("EditBox");
        if (box?.Frame is { } frame)
        {
            box.Bar.Visible = false;
            foreach (var child in box.GetChildren(false).OfType<Control>())
                if (child != frame) child.Visible = false;
            // The text area spans the frame's text0 and text1 nodes, or a fixed rectangle when
            // either is missing.
            var area = frame.Node("text0") is { } a && frame.Node("text1") is { } b
                ? new Rect2(a, Vector2.Zero).Expand(b) : new Rect2(10, 10, 370, 320);
            var bar = CgHelp.BarRect(A, frame, area);
            var text = CgText.Create(A, new Rect2(box.Position + area.Position, area.Size),
                new Rect2(box.Position + bar.Position, bar.Size), panel);
            text.Justify = false;
            text.Text = string.Join("\n", lines);
        }

        // Apply sends the final choice; a successful "levelup-result" then closes the dialog
        // through OnNotify.
        if (panel.Get<GuiButton>("OkButton") is { } ok)
            ok.Pressed += () => Session.Request("levelup-apply", new { choice = _choice.ToJson() });
        if (panel.Get<GuiButton>("CancelButton") is { } cancel)
            cancel.Pressed += Close;
    }
}
