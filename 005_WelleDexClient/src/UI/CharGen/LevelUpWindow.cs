using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;
using WelleDex.Game.Progression;
using WelleDex.Net;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// Advances a character by one level.
///
/// The level is put together one step at a time: class, ability increase,
/// class options, skills, feats, spells and a final check. Steps this level
/// has nothing to ask for are left out. The server checks the choice as it
/// grows, can fill in recommended picks, and applies the finished level.
/// </summary>
public partial class LevelUpWindow : UiTheme.Window
{
    public ClientSession Session = null!;

    private ChargenModel? _model;
    private LevelSteps _steps = null!;
    private LevelChoice _choice = new();
    private LevelPlanView? _plan;
    private WizardFrame _f = null!;

    /// <summary>The character's current state, for the summary panel.</summary>
    private JsonElement? _summary;

    /// <summary>
    /// Which part a Recommend is waiting on. While this is null, any auto picks in an incoming plan
    /// are ignored.
    /// </summary>
    private string? _pendingAutoPart;

    /// <summary>
    /// Descriptions the server has sent, by kind and id, so each option is
    /// asked for once and remembered.
    /// </summary>
    private readonly Dictionary<(string kind, int id), (string name, string text)> _descCache = [];

    private static readonly string[] StepNames =
        ["Class", "Ability", "Class options", "Skills", "Feats", "Spells", "Confirm"];
    private static readonly string[] StepHints =
    [
        "Advance a class you have, or take a new one. Prestige classes appear once you meet their requirements.",
        "Every fourth level raises one ability score by one point.",
        "Choices this class makes at its first level.",
        "Spend this level's skill points. Class skills cost one point per rank, cross-class skills two.",
        "Choose the feats this level gives you. Double-click to add or remove.",
        "Choose the spells this level adds.",
        "Check the new level, then confirm it."
    ];

    /// <summary>The steps to show, in order. Follows what the server reports this level needs,
    /// and drives the rail.</summary>
    private List<Step> _shownSteps = new();

    private Step _step = Step.Class;

    public enum Step { Class, Ability, Options, Skills, Feats, Spells, Confirm }

    public LevelChoice Choice => _choice;

    public Step Current => _step;

    public static LevelUpWindow Create(ClientSession session)
    {
        var d = Create<LevelUpWindow>("Level up", new Vector2(1180, 680));
        d.Session = session;
        d.AddThemeStyleboxOverride("panel",
            Styles.Box(Palette.Bg1, 14, Palette.LineStrong, 1, 0, 0, 22, 0.5f));
        d.Sellarenl = null;
        d.AnchorLeft = d.AnchorRight = d.AnchorTop = d.AnchorBottom = 0.5f;
        // Half of the 1180 by 680 size on each side, so the window is centred on the 0.5 anchors.
        d.OffsetLeft = -590; d.OffsetRight = 590; d.OffsetTop = -340; d.OffsetBottom = 340;
        return d;
    }

    public override void _Ready()
    {
        Theme = GameTheme.Theme;
        _f = WizardFrame.Build(Body, "Level up", true);

        _f.Cancel.Pressed += Close;
        _f.Back.Pressed += () => Go(-1);
        _f.Next.Pressed += () => { if (_step == Step.Confirm) Apply(); else Go(1); };
        // Other steps map to "all", but the button is shown only on Skills, Feats and Spells.
        _f.Recommend.Pressed += () => Recommend(_step switch
        {
            Step.Skills => "skills",
            Step.Feats => "feats",
            Step.Spells => "spells",
            _ => "all"
        });
        _f.Rail.StepClicked += i =>
        {
            // The rail counts only the shown steps, so its index is a position in _shownSteps and
            // not a Step value.
            if (i < _shownSteps.Count) GoTo(_shownSteps[i]);
        };

        _f.SetDescription("Level up",
            "Choose a class to advance. Select a class to read about it; classes you can't take yet show what they need.", null);

        Session.NotifyReceived += OnNotify;
    }

    public void Open()
    {
        Visible = true;
        // Each opening starts from a blank choice and no plan. The model is kept and asked for
        // only once.
        _choice = new LevelChoice();
        _plan = null;
        _step = Step.Class;
        if (_model == null) Session.Request("chargen-data");
        Session.Request("levelup-data");
        Render();
    }

    private void OnNotify(NotifyMessage m)
    {
        switch (m.Kind)
        {
            case "chargen-data":
                // Only the first copy is taken, so _steps keeps the model it was built with.
                if (_model != null) return;
                _model = ChargenModel.Parse(m.Json);
                _steps = new LevelSteps
                {
                    Model = _model,
                    Content = Session.Content,
                    Choice = () => _choice,
                    Plan = () => _plan,
                    Changed = () => { Validate(); Render(); },
                    Describe = Describe,
                    Recommend = Recommend
                };
                if (Visible) Render();
                break;

            case "levelup-data":
                // Summaries and plans that arrive while the dialog is hidden are dropped.
                if (!Visible) break;
                // Cloned so the element does not depend on the parsed document.
                _summary = JsonDocument.Parse(m.Json).RootElement.Clone();
                Render();
                break;

            case "levelup-plan":
                if (!Visible) break;
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    _plan = LevelPlanView.Parse(doc.RootElement);

                    // Auto picks are merged only in answer to a pending Recommend. A plan that
                    // comes back from an ordinary check leaves the player's choice alone.
                    if (_plan.Auto is { } auto && _pendingAutoPart != null)
                    {
                        var fresh = LevelChoice.FromJson(auto);
                        var part = _pendingAutoPart;
                        // Only the named part is replaced. "all" also takes the server's ability,
                        // domains and school.
                        if (part is "skills" or "all") _choice.Skills = fresh.Skills;
                        if (part is "feats" or "all") _choice.Feats = fresh.Feats;
                        if (part is "spells" or "all") _choice.Spells = fresh.Spells;
                        if (part == "all")
                        {
                            _choice.Ability = fresh.Ability;
                            _choice.Domain1 = fresh.Domain1;
                            _choice.Domain2 = fresh.Domain2;
                            _choice.School = fresh.School;
                        }
                        // Cleared before the merged choice is sent back, so that check's reply is
                        // never merged a second time.
                        _pendingAutoPart = null;
                        Validate();
                    }
                    Render();
                }
                break;

            case "levelup-result":
                if (!Visible) break;
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var root = doc.RootElement;

                    // Success closes without a note: the dialog and the sheet beneath
                    // it both move to the new level, which is the whole confirmation.
                    if (root.GetProperty("ok").GetBoolean()) Close();
                    else _f.ShowErrors(root.GetProperty("errors").EnumerateArray()
                        .Select(e => e.GetProperty("message").GetString() ?? ""));
                }
                break;

            // Not gated on Visible: a description is remembered even if it arrives after closing.
            case "chargen-describe":
                using (var doc = JsonDocument.Parse(m.Json))
                {
                    var root = doc.RootElement;
                    var key = (root.GetProperty("kind").GetString() ?? "", root.GetProperty("id").GetInt32());
                    _descCache[key] = (root.GetProperty("name").GetString() ?? "", root.GetProperty("text").GetString() ?? "");

                    // Refresh only if this is still what the player is pointing at. Answers
                    // arrive later than the hover that asked for them, and in any order.
                    if (_describing == key) ShowDescription(key);
                }
                break;
        }
    }

    /// <summary>
    /// Sends the choice so far to be checked. <paramref name="auto"/> asks the server to
    /// fill in what has been left blank as well.
    /// </summary>
    private void Validate(bool auto = false)
    {
        // With the member typed as object, System.Text.Json writes the choice by its runtime type.
        Session.Request("levelup-data", new { choice = (object)_choice.ToJson(), auto });
    }

    /// <summary>
    /// Fills in recommended picks. What the named part held is cleared first.
    ///
    /// <paramref name="part"/> names what to fill: one step, or all of it.
    /// </summary>
    public void Recommend(string part)
    {
        // Set before the request goes out, so the reply to it knows what to fill. If a second
        // Recommend is made before the first is answered, the later part is the one applied.
        _pendingAutoPart = part;
        if (part is "skills" or "all") _choice.Skills.Clear();
        if (part is "feats" or "all") _choice.Feats.Clear();
        if (part is "spells" or "all") _choice.Spells.Clear();
        Validate(auto: true);
    }

    private (string kind, int id) _describing;

    /// <summary>
    /// Describes whatever the player is pointing at.
    ///
    /// The first time an option is pointed at, its description is asked of the
    /// server and remembered; after that it is answered from memory.
    /// </summary>
    private void Describe(string kind, int id)
    {
        // Set even when the answer is already remembered, so a late reply for an earlier hover
        // cannot take over the panel.
        _describing = (kind, id);

        if (_descCache.ContainsKey((kind, id)))
        {
            ShowDescription((kind, id));
            return;
        }
        Session.Request("chargen-describe", new { kind, id });
    }

    /// <summary>
    /// Puts a remembered description up, with the option's icon where it has one.
    /// </summary>
    private void ShowDescription((string kind, int id) key)
    {
        // Only called with keys already in the cache. The indexer would throw otherwise.
        var (name, text) = _descCache[key];
        // Unknown kinds, or ids the model lacks, end up with an empty icon name.
        string? icon = key.kind switch
        {
            "feat" => _model?.Feats.GetValueOrDefault(key.id)?.Icon,
            "spell" => _model?.Spells.GetValueOrDefault(key.id)?.Icon,
            "skill" => _model?.Skills.GetValueOrDefault(key.id)?.Icon,
            "domain" => _model?.Domains.GetValueOrDefault(key.id)?.Icon,
            _ => null
        } ?? "";

        _f.SetDescription(name, text, ChargenModel.Icon(Session.Content, icon));
    }

    /// <summary>
    /// Whether a step has anything to ask for this level.
    /// </summary>
    private bool StepShown(Step s) => s switch
    {
        Step.Ability => _plan?.AbilityIncrease ?? false,
        Step.Options => _plan?.HasOptions ?? false,
        Step.Spells => _plan?.HasSpells ?? false,
        _ => true
    };

    /// <summary>
    /// An empty list means the step may be left. Class is judged before any plan exists, so once a
    /// class is picked with no plan yet, the list is empty. Every other step waits for the server.
    /// </summary>
    private List<string> StepErrors(Step s)
    {
        var plan = _plan;

        if (s == Step.Class)
            return _choice.Class >= 0 ? plan?.ErrorsFor("class", "prereq", "alignment").ToList() ?? [] : ["Choose a class."];

        if (plan == null) return ["Waiting for the server..."];

        return s switch
        {
            Step.Ability => plan.ErrorsFor("ability").ToList(),
            Step.Options => plan.ErrorsFor("domains", "school", "familiar", "companion").ToList(),
            Step.Skills => plan.ErrorsFor("skills").ToList(),
            Step.Feats => plan.ErrorsFor("feats", "feat-prereq", "feats-unspent").ToList(),
            Step.Spells => plan.ErrorsFor("spells").ToList(),
            Step.Confirm => plan.Errors.Select(e => e.Message).ToList(),
            _ => []
        };
    }

    private void Go(int dir)
    {
        // Only moving forward is checked. Back is never blocked.
        if (dir > 0)
        {
            var errors = StepErrors(_step);
            if (errors != null && errors.Count > 0)
            {
                _f.ShowErrors(errors);
                return;
            }
        }

        // Steps nothing asks for are stepped over, so moving on with Next never
        // lands on a page that offers no choice.
        int i = (int)_step;
        // Class and Confirm are always shown, so the loop always ends. Example: with no ability
        // increase and no class options, Next from Class skips 1 and 2 and lands on Skills. Back
        // from Skills lands on Class.
        do i = Math.Clamp(i + dir, 0, StepNames.Length - 1);
        while (!StepShown((Step)i) && i != (int)Step.Confirm && i != (int)Step.Class);
        GoTo((Step)i);
    }

    /// <summary>
    /// Nothing is checked here. Only Go and Apply look at step errors.
    /// </summary>
    public void GoTo(Step s)
    {
        _step = s;
        Render();
    }

    public void SetClass(int cls)
    {
        // A different class starts a fresh choice, since every later pick belongs to the class.
        // Picking the same class again keeps them.
        if (_choice.Class != cls)
            _choice = new LevelChoice { Class = cls };
        if (_model != null && _model.Classes.TryGetValue(cls, out var c))
            _f.SetDescription(c.Name, c.Description, ChargenModel.Icon(Session.Content, c.Icon));
        Validate();
        Render();
    }

    public void SetAbility(int a)
    {
        _choice.Ability = a;
        // Skills and feats depend on the ability raised, so a change sends
        // their picks back.
        _choice.Skills.Clear();
        _choice.Feats.Clear();
        Validate();
        Render();
    }

    // ---- Render --------------------------------------------------------

    private void Render()
    {
        if (!IsInsideTree()) return;

        // The steps this level actually needs, in order.
        _shownSteps = Enumerable.Range(0, 7).Select(i => (Step)i).Where(StepShown).ToList();

        var entries = new List<StepRail.Entry>();
        for (int i = 0; i < _shownSteps.Count; i++)
        {
            var s = _shownSteps[i];
            // A step can be reached once no step before it has a problem, and a step
            // already passed can always be gone back to.
            bool reachable = (int)s <= (int)_step || !_shownSteps.Take(i).Any(x => StepErrors(x).Count > 0);
            // A step counts as done when it comes before the current one in Step order.
            entries.Add(new StepRail.Entry(StepNames[(int)s], (int)s < (int)_step, s == _step, reachable));
        }

        // The level being reached: a summary level of 7 gives 8. This stays 0 until the summary
        // arrives, and then the captions leave the number out.
        int level = _summary is { } sum ? sum.GetProperty("level").GetInt32() + 1 : 0;
        _f.Caption.Text = level > 0 ? $"LEVEL UP  ·  LEVEL {level}" : "LEVEL UP";

        // Max keeps the index at zero when the current step is no longer among the shown ones, for
        // example after a new plan drops the ability step.
        _f.SetSteps(entries, Math.Max(0, _shownSteps.IndexOf(_step)),
            StepNames[(int)_step], StepHints[(int)_step]);

        TitleLabel.Text = level > 0 ? $"Level up  —  level {level}" : "Level up";

        RenderSummary(level);

        var content = _f.Content;
        // Removed before being freed, so the old nodes leave the container now. QueueFree only
        // frees them later, and new content is added in the same pass.
        foreach (var c in content.GetChildren())
        {
            content.RemoveChild(c);
            c.QueueFree();
        }

        // The page waits until model, steps and summary are all present.
        if (_model == null || _steps == null || _summary == null)
        {
            content.AddChild(Ui.Text("Loading…", Ui.TextStyle.Secondary));
        }
        else
        {
            switch (_step)
            {
                case Step.Class: RenderClasses(); break;
                case Step.Ability: RenderAbility(); break;
                case Step.Options: content.AddChild(_steps.Options()); break;
                case Step.Skills: content.AddChild(_steps.Skills()); break;
                case Step.Feats: content.AddChild(_steps.Feats()); break;
                case Step.Spells: content.AddChild(_steps.Spells()); break;
                case Step.Confirm: RenderConfirm(); break;
            }
        }

        _f.Back.Disabled = _step == Step.Class;
        _f.Next.Text = _step == Step.Confirm ? "Level up" : "Next";
        // Offered only on the three pick steps, and only when the model says recommendations
        // exist.
        _f.Recommend.Visible = (_model?.Recommended ?? false) &&
                               _step is Step.Skills or Step.Feats or Step.Spells;
        // Every render clears the error list. Errors shown by Go or Apply last until the next
        // change.
        _f.ShowErrors([]);
    }

    private void RenderSummary(int level)
    {
        var box = _f.SummaryBox;
        foreach (var c in box.GetChildren())
        {
            box.RemoveChild(c);
            c.QueueFree();
        }

        if (_summary is not { } sum || _model == null)
        {
            _f.SummaryCard.Visible = false;
            return;
        }

        _f.SummaryCard.Visible = true;

        var row = Ui.HBox(12);
        box.AddChild(row);

        row.AddChild(new LevelBadge { Level = level, CustomMinimumSize = new Vector2(56, 56) });

        var texts = Ui.VBox(2);
        texts.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        texts.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(texts);

        // The class level is left off while there is no plan. The nullable comparison is then
        // false.
        texts.AddChild(Ui.Text(_choice.Class >= 0
                ? $"{_model.ClassName(_choice.Class)} {(_plan?.NewClassLevel > 0 ? _plan.NewClassLevel.ToString() : "")}"
                : "Choose a class",
            Ui.TextStyle.Body, _choice.Class < 0 ? Palette.TextMuted : null));
        texts.AddChild(Ui.Text($"Character level {level}", Ui.TextStyle.Small));
        // The XP line appears only when both values are in the summary.
        if (sum.TryGetProperty("xp", out var xp) && sum.TryGetProperty("next", out var next))
            texts.AddChild(Ui.Text($"{xp.GetInt32():N0} / {next.GetInt32():N0} XP", Ui.TextStyle.Caption));
    }

    /// <summary>
    /// The classes this character has and the ones it could take next, each
    /// with what a level in it would mean and, for a class it cannot take
    /// yet, what it is waiting on.
    /// </summary>
    private void RenderClasses()
    {
        var m = _model!;

        // Classes held come first, then those that can be taken, then by name.
        var rows = _summary!.Value.GetProperty("classes").EnumerateArray().Select(c => new
        {
            Id = c.GetProperty("id").GetInt32(),
            Level = c.GetProperty("level").GetInt32(),
            Available = c.GetProperty("available").GetBoolean(),
            Reasons = c.GetProperty("reasons").EnumerateArray().Select(x => x.GetString() ?? "").ToList()
        })
        .OrderByDescending(c => c.Level)
        .ThenByDescending(c => c.Available)
        .ThenBy(c => m.ClassName(c.Id))
        .ToList();

        var (scroll, grid) = WizardFrame.CardGrid(2, 10);
        _f.Content.AddChild(scroll);

        foreach (var c in rows)
        {
            var e = m.Classes.GetValueOrDefault(c.Id);

            // Example: a class held at level 3 reads "Level 3 → 4". The hit die is blank for a
            // class missing from the model.
            string meta = c.Level > 0
                ? $"Level {c.Level}  →  {c.Level + 1}"
                : c.Available
                    ? $"New class  ·  d{e?.Int("hitDie")} hit die"
                    : "Requirements not met";

            var card = SelectCard.Create(m.ClassName(c.Id), meta,
                ChargenModel.Icon(Session.Content, e?.Icon ?? ""));
            card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            card.Selected = c.Id == _choice.Class;
            card.Disabled = !c.Available;

            if (e?.Bool("prestige") ?? false)
                card.Trailing.AddChild(Chip.Create("Prestige", Palette.Plot));
            if (c.Level > 0)
                card.Trailing.AddChild(Chip.Create("Current", Palette.Accent));

            var cls = c;
            if (!c.Available)
                card.Tooltip = () => Tip.Card(m.ClassName(cls.Id), "Not available yet", null, null, null,
                    string.Join("\n", cls.Reasons));

            card.Pressed += () =>
            {
                if (cls.Available)SetClass(cls.Id);
                else _f.SetDescription(m.ClassName(cls.Id),
                    "Not available yet:\n" + string.Join("\n", cls.Reasons.Select(r => "•  " + r)) + "\n\n" + e?.Description,
                    ChargenModel.Icon(Session.Content, e?.Icon ?? ""));
            };

            // A double-click selects and moves on. Moving on from Class passes once a class is
            // set, even before a plan arrives.
            card.DoubleClicked += () => { if (cls.Available) { SetClass(cls.Id); Go(1); } };

            grid.AddChild(card);
        }
    }

    private void RenderAbility()
    {
        // The summary is expected to hold six scores, in the order of AbilityNames.
        var abilities = _summary!.Value.GetProperty("abilities").EnumerateArray().Select(a => a.GetInt32()).ToArray();

        var grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 10);
        _f.Content.AddChild(grid);

        for (int i = 0; i < 6; i++)
        {
            int ab = i;
            // Example: a chosen score of 14 reads "14 → 15".
            bool chosen = _choice.Ability == ab;
            var card = SelectCard.Create(ChargenModel.AbilityNames[i],
                chosen ? $"{abilities[i]}  →  {abilities[i] + 1}" : abilities[i].ToString(), null, 40, vertical: true, titleSize: 16);
            card.CustomMinimumSize = new Vector2(0, 92);
            card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            card.Selected = chosen;
            card.Pressed += () => SetAbility(ab);
            grid.AddChild(card);
        }
    }

    /// <summary>
    /// What the server says this level adds up to.
    /// </summary>
    private void RenderConfirm()
    {
        var m = _model!;
        var plan = _plan;
        // Without a plan the confirm page stays empty. Apply is blocked in the same state.
        if (plan == null) return;

        var box = Ui.VBox(14);
        _f.Content.AddChild(box);

        // Class up by one, with its new attack bonuses and the hit points
        // it brings on, then what this level spends it on.
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", Styles.Card(14));
        box.AddChild(card);

        var headRow = Ui.HBox(16);
        card.AddChild(headRow);

        var icon = ChargenModel.Icon(Session.Content, m.Classes.GetValueOrDefault(_choice.Class)?.Icon ?? "");
        if (icon != null) headRow.AddChild(new TextureRect
        {
            Texture = icon,
            CustomMinimumSize = new Vector2(56, 56),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        });

        var titles = Ui.VBox(4);
        headRow.AddChild(titles);
        titles.AddChild(Ui.Text($"{m.ClassName(_choice.Class)} {plan.NewClassLevel}", Ui.TextStyle.Heading));
        titles.AddChild(Ui.Text($"Character level {plan.NewLevel}   ·   hit points up to +{plan.HitDie} plus Constitution",
            Ui.TextStyle.Secondary));

        // The attack and save row is shown only when the plan carries six ability scores.
        if (plan.Abilities.Length == 6)
        {
            var row = Ui.HBox(8);
            foreach (var (n, v) in new[] {
                         ("BAB", ChargenModel.Signed(plan.Bab)),
                         ("FORT", ChargenModel.Signed(plan.Fortitude)),
                         ("REF", ChargenModel.Signed(plan.Reflex)),
                         ("WILL", ChargenModel.Signed(plan.Will))
                     })
            {
                var c = new PanelContainer { CustomMinimumSize = new Vector2(70, 0) };
                c.AddThemeStyleboxOverride("panel",
                    Styles.Box(Palette.Bg2, 6, Palette.Line, 1, 8, 5, 0, 0.45f));
                var col = Ui.VBox();
                var l = Ui.Text(n, Ui.TextStyle.Caption, Palette.TextSecondary, 10);
                l.HorizontalAlignment = HorizontalAlignment.Center;
                col.AddChild(l);
                var t = Ui.Text(v, Ui.TextStyle.Display, null, 20);
                t.HorizontalAlignment = HorizontalAlignment.Center;
                col.AddChild(t);
                c.AddChild(col);
                row.AddChild(c);
            }
            box.AddChild(row);
        }

        Section(box, "Ability increase",
            _choice.Ability >= 0 ? [ChargenModel.AbilityNames[_choice.Ability] + " +1"] : []);

        // Points left unspent are listed as saved rather than as an error.
        Section(box, "Skills" + (plan.SkillLeft > 0 ? $"  ·  {plan.SkillLeft} points saved" : ""),
            _choice.Skills.Where(k => k.Value > 0).Select(k => $"{m.SkillName(k.Key)} +{k.Value}"));
        // Feats the level grants come before the ones chosen.
        Section(box, "Feats", plan.Granted.Concat(_choice.Feats).Select(m.FeatName));
        Section(box, "Spells",
            _choice.Spells.SelectMany(k => k.Value).Select(m.SpellName));

        if (plan.Errors.Count > 0)
        {
            var note = new PanelContainer();
            note.AddThemeStyleboxOverride("panel",
                Styles.Box(Palette.Warning with { A = 0.08f }, 6, Palette.Warning with { A = 0.4f }, 1, 12, 8, 0, 0.45f));
            // Repeated messages are shown once, and at most six lines are listed.
            var t = Ui.Text("Still to do:\n" + string.Join("\n",
                plan.Errors.Select(x => "•  " + x.Message).Distinct().Take(6)), Ui.TextStyle.Small, Palette.Warning);
            t.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            t.CustomMinimumSize = new Vector2(380, 0);
            note.AddChild(t);
            box.AddChild(note);
        }
    }

    /// <summary>
    /// The new character level, drawn as a round seal.
    /// </summary>
    private partial class LevelBadge : Control
    {
        public int Level;

        public override void _Draw()
        {
            var c = Size / 2;
            // Leaves 2 pixels for the glow ring. Example: a 56 by 56 badge gives r 26 and a glow
            // of radius 28.
            float r = Math.Min(Size.X, Size.Y) / 2 - 2;

            DrawCircle(c, r + 2, Palette.AccentGlow);
            DrawCircle(c, r, Palette.Bg0);
            DrawArc(c, r, 0, Mathf.Tau, 48, Palette.AccentBright, 2, true);

            var f = Fonts.DisplayBold;
            var s = Level.ToString();
            var w = f.GetStringSize(s, HorizontalAlignment.Left, -1, 24).X;
            // DrawString places the baseline, so it sits 9 pixels below centre for the 24-pixel
            // digits.
            DrawString(f, new Vector2(c.X - w / 2, c.Y + 9), s, HorizontalAlignment.Left, -1, 24,
                Palette.AccentBright);
        }
    }

    /// <summary>
    /// A titled group of what the level adds, skipped when it adds nothing:
    /// a level without a feat should not have an empty Feats heading on it.
    /// </summary>
    private void Section(VBoxContainer box, string title, IEnumerable<string> items)
    {
        var list = items.ToList();
        // An empty group adds nothing to the page.
        if (list.Count == 0) return;

        box.AddChild(Ui.Section(title));
        var l = Ui.Text(string.Join("   ·   ", list), Ui.TextStyle.Body, null, 14);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(420, 0);
        box.AddChild(l);
    }

    /// <summary>
    /// Sends the level to be applied. The result arrives as a notify:
    /// success closes the dialog, failure comes back as the reasons and
    /// leaves everything as it was.
    /// </summary>
    public void Apply()
    {
        // The whole plan is checked, not just the last step. With no plan yet, this blocks with
        // the waiting message.
        var errors = StepErrors(Step.Confirm);
        if (errors != null && errors.Count > 0)
        {
            _f.ShowErrors(errors);
            return;
        }
        Session.Request("levelup-apply", new { choice = (object)_choice.ToJson() });
    }
}
