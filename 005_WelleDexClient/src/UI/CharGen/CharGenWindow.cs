/*
 * Drives a step-by-step character creation wizard in which the client edits one NewCharacter (_n)
 * and the server supplies the rules data and judges every answer. Opening the window asks for
 * chargen-data; its reply builds the ChargenModel and a LevelSteps helper. From then on, each
 * choice writes into _n, sends chargen-validate and re-renders. OnNotify routes each server reply
 * into shared fields that Render, RenderChrome and StepErrors read: portrait lists, the rebuilt
 * level plan with identity errors, description texts and the creation result. Navigation through
 * Go and GoTo depends on StepShown and StepErrors, which judge from the last plan received, and
 * Finish sends chargen-create only once the Finish step reports no errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Game.Progression;
using WelleDex.Net;
using WelleDex.Net.Nwn;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.CharGen;

/// <summary>
/// Character creation wizard.
///
/// The server owns every rule: the step list, what's allowed where, the
/// modifiers, the budget. This window only renders what the server last told it
/// (chargen-data, chargen-plan) and sends choices back (chargen-validate,
/// chargen-create). Pages match NWN's own creator: gender, race, portrait,
/// class, alignment, ability scores, package, then the per-level options
/// (class skills, class feats, spells).
/// </summary>
public partial class CharGenWindow : UiTheme.Window
{
	/// <summary>
	/// _Ready reads Session.Content and subscribes to Session.NotifyReceived, so Session has to be
	/// assigned before the window enters the tree; Create assigns it straight after construction.
	/// </summary>
	public ClientSession Session;
	/// <summary>
	/// Raised from the Closed handler wired in Create, and only when a listener is attached; a
	/// successful chargen-result hides the window by setting Visible rather than calling Close.
	/// </summary>
	public System.Action Cancelled;

	public ChargenModel Model => _model;           // null until the server has answered
	public NewCharacter Character => _n;
	public LevelPlanView Plan => _plan;
	public Step Current => _step;
	public CreaturePreview Preview => _stage?.Preview;
	/// <summary>
	/// Holds the standard portraits from the last chargen-portraits reply, as (id, resref) pairs;
	/// RequestPortraits empties it while a new list is on its way.
	/// </summary>
	public IReadOnlyList<(int Id, string ResRef)> Portraits => _portraits;

	/// <summary>
	/// Builds a 1240x700 window and centres it: every anchor sits at 0.5 and the offsets are half
	/// the size (±620 wide, ±350 high), so the box is centred on the parent's midpoint whatever the
	/// parent's size.
	/// </summary>
	public static CharGenWindow Create(ClientSession session)
	{
		var w = Create<CharGenWindow>("New character", new Vector2(1240, 700));
		w.Session = session;
		w.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg1, 14, Palette.LineStrong, 1, 0, 0, 22, 0.5f));
		w.Sellarenl = null;                      // standalone: no CRT over our preview
		w.AnchorLeft = w.AnchorRight = w.AnchorTop = w.AnchorBottom = 0.5f;
		w.OffsetLeft = -620; w.OffsetRight = 620;
		w.OffsetTop = -350; w.OffsetBottom = 350;
		w.Closed += () => w.Cancelled?.Invoke();
		return w;
	}

	/// <summary>
	/// The one character being edited. Every Set method writes here, and Validate and Finish send
	/// it to the server through ToJson.
	/// </summary>
	private readonly NewCharacter _n = new();
	/// <summary>
	/// Stays null until chargen-data arrives; Render, RenderChrome and RenderSummary return early
	/// while it is null.
	/// </summary>
	private ChargenModel _model;
	/// <summary>
	/// Stays null until the first chargen-plan arrives. StepShown then hides Options and Spells,
	/// and the plan-based checks in StepErrors report nothing.
	/// </summary>
	private LevelPlanView _plan;
	/// <summary>
	/// Renders the Options, Skills, Feats and Spells pages. Its Choice and Plan callbacks are
	/// lambdas, so they read _n.Level and _plan when called and see replacements made after
	/// construction.
	/// </summary>
	private LevelSteps _steps;
	private WizardFrame _f;
	// Identity checks are advertised by the server (in chargen-plan), so rule
	// changes travel over the wire rather than living in the client.
	private List<(string Code, string Message)> _identity = new();
	/// <summary>
	/// Server-reported point totals, overwritten by every chargen-plan reply.
	/// </summary>
	private int _pointsSpent, _budget;
	/// <summary>
	/// The order of the members matters. StepNames and StepHints are indexed by (int)Step, and
	/// comparisons such as s &gt;= Step.Abilities and _step &gt; Step.Alignment rely on the numeric
	/// order, so both arrays must keep the enum's order and length.
	/// </summary>
	public enum Step
	{
		Gender, Race, Portrait, Class, Alignment, Abilities, Package,
		Options, Skills, Feats, Spells, Appearance, Details, Finish,
	}
	// Step titles and sidebar labels match NWN's creator.
	private static readonly string[] StepNames =
	{
		"Gender", "Race", "Portrait", "Class", "Alignment", "Abilities", "Package",
		"Class options", "Skills", "Feats", "Spells", "Appearance", "Details", "Finish",
	};
	/// <summary>
	/// RenderChrome passes the current step's hint to the frame together with its name.
	/// </summary>
	private static readonly string[] StepHints =
	{
		"Gender decides the body models, portraits and voices offered. Both are equal in the rules.",
		"Your race sets ability adjustments, racial feats, skill points and the favoured class. Double-click to choose and continue.",
		"The picture other players see for your character.",
		"Your first class. Prestige classes open up later, through level-up.",
		"Your character's moral and ethical outlook. Some classes require particular alignments.",
		"Spend your points on the six abilities. Higher scores cost more; racial adjustments apply on top.",
		"A package is a ready-made build for your class. Recommended lets it choose your skills, feats and spells.",
		"Choices your class makes at its first level.",
		"Class skills cost one point per rank, cross-class skills two. Unspent points are saved for later levels.",
		"Select a feat to read about it; double-click to add or remove it.",
		"Choose the spells your character starts with.",
		"Head, body, colours and voice. Drag the preview to turn your character.",
		"Your name is how other players will know you. Deity, age and description are for role-play.",
		"Check your character, then create it. It is saved to your vault and enters the game.",
	};

	// Short blurbs, enough to orient without the full rules text.
	private static readonly Dictionary<string, string> AlignmentBlurbs = new()
	{
		["Lawful Good"] = "Honour and compassion", ["Neutral Good"] = "Kindness above rules", ["Chaotic Good"] = "Freedom and goodwill",
		["Lawful Neutral"] = "Order and tradition", ["True Neutral"] = "Balance in all things", ["Chaotic Neutral"] = "Following one's whims",
		["Lawful Evil"] = "Tyranny with a code", ["Neutral Evil"] = "Selfish and ruthless", ["Chaotic Evil"] = "Cruelty and destruction",
	};
	/// <summary>
	/// Indexed 0 to 5 in step with ChargenModel.AbilityNames in RenderAbilities; the texts follow
	/// strength, dexterity, constitution, intelligence, wisdom, charisma.
	/// </summary>
	private static readonly string[] AbilityBlurbs =
	{
		"Melee attacks and damage, carrying", "Armour class, ranged attacks, Reflex", "Hit points, Fortitude",
		"Skill points, wizard spells", "Will, divine spells, Spot and Listen", "Social skills, sorcerer and bard spells",
	};

	/// <summary>
	/// The rail reports an index into _shownSteps, which RenderChrome rebuilds from StepShown. A
	/// click therefore maps to a visible step, and the bounds check drops an index that is out of
	/// date.
	/// </summary>
	public override void _Ready()
	{
		Theme = GameTheme.Theme;
		_f = WizardFrame.Build(Body, "New character");

		_f.Cancel.Pressed += Close;
		_f.Back.Pressed += () => Go(-1);
		// On the last step the same button turns into "Create character" and submits instead of
		// advancing.
		_f.Next.Pressed += () => { if (_step == Step.Finish) Finish(); else Go(1); };
		_f.Recommend.Pressed += OnRecommend;
		_f.Rail.StepClicked += i => { if (i < _shownSteps.Count) GoTo(_shownSteps[i]); };

		_stage = PreviewStage.Create(Session.Content);
		_f.Stage.AddChild(_stage);

		// Every server reply meant for this window arrives through OnNotify.
		Session.NotifyReceived += OnNotify;
	}

	/// <summary>
	/// Clearing _creating matters because RenderChrome disables Next while it is set. On the first
	/// opening only the data request goes out, and the first Render happens when chargen-data comes
	/// back.
	/// </summary>
	public void Open()
	{
		Visible = true;
		_creating = false;
		if (_model == null)
		{
			Session.Request("chargen-data", null);
			return;
		}
		Render();
	}

	private void OnNotify(NotifyMessage m)
	{
		// While the window is hidden, only chargen-data is handled, so the model can load before
		// the window shows; every other kind is dropped.
		if (!Visible && m.Kind != "chargen-data") return;
		switch (m.Kind)
		{
			case "chargen-data":
				// Each chargen-data replaces both the model and the LevelSteps helper. The
				// helper's Changed callback revalidates and re-renders after any pick made on the
				// level pages.
				_model = ChargenModel.Parse(m.Json);
				_steps = new LevelSteps
				{
					Model = _model, Content = Session.Content,
					Choice = () => _n.Level,
					Plan = () => _plan,
					Changed = () => { Validate(); Render(); },
					Describe = Describe,
					Recommend = part => Recommend(part),
				};
				// Defaults run only while no race is chosen (_n.Race negative), so a repeated
				// chargen-data keeps the answers already given.
				if (_n.Race < 0) Defaults();
				Render();
				break;

			case "chargen-portraits":
				using (var doc = JsonDocument.Parse(m.Json))
				{
					// The list is replaced rather than merged, so it always matches the race and
					// gender of the latest request.
					_portraits.Clear();
					foreach (var e in doc.RootElement.GetProperty("portraits").EnumerateArray())
						_portraits.Add((e.GetProperty("id").GetInt32(), e.GetProperty("resref").GetString() ?? ""));
					// Default to the first standard portrait so the character is never faceless.
					if (_n.PortraitId < 0 && _n.Portrait.Length == 0 && _portraits.Count > 0)
						_n.PortraitId = _portraits[0].Id;
					// Only the portrait page draws this list, so content is rebuilt only there;
					// the summary is always refreshed because it shows the chosen portrait.
					if (_step == Step.Portrait) Render();
					RenderSummary();
				}
				break;

			case "chargen-plan":
				using (var doc = JsonDocument.Parse(m.Json))
				{
					var root = doc.RootElement;
					_plan = LevelPlanView.Parse(root.GetProperty("plan"));
					// Identity errors are replaced wholesale. StepErrors reads them for the
					// Abilities and Finish steps.
					_identity = root.GetProperty("identity").EnumerateArray()
						.Select(e => (e.GetProperty("code").GetString() ?? "", e.GetProperty("message").GetString() ?? "")).ToList();
					_pointsSpent = root.GetProperty("pointsSpent").GetInt32();
					_budget = root.GetProperty("pointsBudget").GetInt32();

					// Take the recommendation only for the parts that were asked for.
					if (_plan.Auto is { } auto && _pendingAutoPart != null)
					{
						// Example: Recommend("feats") leaves _pendingAutoPart as "feats", so only
						// rec.Feats is copied and the skills and spells already picked stay. "all"
						// also copies the domains, school, familiar and companion.
						var rec = LevelChoice.FromJson(auto);
						if (_pendingAutoPart is "skills" or "all") _n.Level.Skills = rec.Skills;
						if (_pendingAutoPart is "feats" or "all") _n.Level.Feats = rec.Feats;
						if (_pendingAutoPart is "spells" or "all") _n.Level.Spells = rec.Spells;
						if (_pendingAutoPart == "all")
						{ _n.Level.Domain1 = rec.Domain1; _n.Level.Domain2 = rec.Domain2; _n.Level.School = rec.School;
						  _n.Level.Familiar = rec.Familiar; _n.Level.Companion = rec.Companion; }
						// Clearing the flag before revalidating means the follow-up chargen-plan,
						// sent with auto false, does not copy the recommendation again; the server
						// then judges the adopted picks.
						_pendingAutoPart = null;
						Validate();
					}
					// These pages do not depend on the plan, so only the frame is redrawn. Text
					// fields and scroll positions are not rebuilt while the player is typing or
					// browsing.
					if (_step is Step.Gender or Step.Race or Step.Portrait or Step.Appearance or Step.Details) RenderChrome();
					else Render();
				}
				break;

			case "chargen-describe":
				using (var doc = JsonDocument.Parse(m.Json))
				{
					var r = doc.RootElement;
					// Descriptions are cached by (kind, id). One is shown only if it is still the
					// item last asked for, so a late reply to an earlier click does not replace
					// the current text.
					var key = (r.GetProperty("kind").GetString() ?? "", r.GetProperty("id").GetInt32());
					_descCache[key] = (r.GetProperty("name").GetString() ?? "", r.GetProperty("text").GetString() ?? "");
					if (_describing == key) ShowDescription(key.Item1, key.Item2);
				}
				break;

			case "chargen-result":
				using (var doc = JsonDocument.Parse(m.Json))
				{
					var r = doc.RootElement;
					// On failure the server's messages are shown and Next is enabled again, so the
					// player can correct the answers and retry.
					_creating = false;
					if (r.GetProperty("ok").GetBoolean()) { Visible = false; return; }
					_f.ShowErrors(r.GetProperty("errors").EnumerateArray().Select(e => e.GetProperty("message").GetString() ?? ""));
					_f.Next.Disabled = false;
				}
				break;
		}
	}

	// -- Model choices -----------------------------------------------------

	/// Sensible starting point: a human male, default scores and first body types.
	private void Defaults()
	{
		// Race 6 is preferred when the model has it; otherwise the first race key is used, or -1
		// if there are none. Scores all start at AbilityMin, and four colour slots match the four
		// channels in ColorNames.
		var m = _model;
		_n.Gender = 0;
		_n.Race = m.Races.Keys.Contains(6) ? 6 : m.Races.Keys.FirstOrDefault(-1);   // human
		_n.Abilities = Enumerable.Repeat(m.AbilityMin, 6).ToArray();
		_n.FirstName = "";
		_n.SoundSet = DefaultSoundSet();
		_n.BodyParts = CharacterFactory.DefaultBodyParts();
		_n.Colors = new int[4];
	}

	private int DefaultSoundSet()
	{
		var m = _model; if (m == null) return -1;
		// Takes the first sound set, in dictionary order, whose gender field matches the current
		// gender, and -1 when none does.
		return m.SoundSets.Values.Where(s => s.Int("gender", 0) == _n.Gender).Select(s => s.Id).DefaultIfEmpty(-1).First();
	}

	/// Ask the server to rebuild the level plan for the current answers.
	private void Validate(bool auto = false) => Session.Request("chargen-validate", new { character = _n.ToJson(), auto });

	/// <summary>
	/// Clears only the requested parts and then asks the server for an automatic plan; the
	/// chargen-plan handler copies the same parts back from plan.Auto.
	/// </summary>
	public void Recommend(string part)
	{
		_pendingAutoPart = part;
		// Clear the picks the server is about to re-derive.
		if (part is "skills" or "all") _n.Level.Skills.Clear();
		if (part is "feats" or "all") _n.Level.Feats.Clear();
		if (part is "spells" or "all") _n.Level.Spells.Clear();
		Validate(auto: true);
	}

	private void OnRecommend()
	{
		// Ability recommendations are computed locally; the Package and Options steps ask the
		// server for a full recommendation.
		switch (_step)
		{
			case Step.Abilities: RecommendAbilities(); break;
			case Step.Package:
			case Step.Options: Recommend("all"); break;
			case Step.Skills: Recommend("skills"); break;
			case Step.Feats: Recommend("feats"); break;
			case Step.Spells: Recommend("spells"); break;
		}
	}

	/// <summary>
	/// Records the requested item first, so both the cached path and a later chargen-describe reply
	/// compare against the same key.
	/// </summary>
	private void Describe(string kind, int id)
	{
		_describing = (kind, id);
		if (_descCache.ContainsKey((kind, id))) ShowDescription(kind, id);
		else Session.Request("chargen-describe", new { kind, id });
	}

	private void ShowDescription(string kind, int id)
	{
		var (name, text) = _descCache[(kind, id)];
		// An unknown kind, or an id missing from the model, falls back to an empty icon name.
		var icon = kind switch
		{
			"feat" => _model?.Feats.GetValueOrDefault(id)?.Icon,
			"spell" => _model?.Spells.GetValueOrDefault(id)?.Icon,
			"skill" => _model?.Skills.GetValueOrDefault(id)?.Icon,
			"domain" => _model?.Domains.GetValueOrDefault(id)?.Icon,
			"class" => _model?.Classes.GetValueOrDefault(id)?.Icon,
			_ => "",
		} ?? "";
		SetDescription(name, text, icon);
	}

	/// NWN's introductions for the steps that have no items: what a page is for, shown once on arriving.
	private void StepHelp(string title, string text)
	{
		// Render runs after every change, so without this guard the introduction would replace a
		// skill or feat description the player had just opened. Resetting _describing stops an
		// outstanding description reply from overwriting the introduction.
		if (_helpFor == _step) return;
		_helpFor = _step;
		_describing = ("", -1);
		SetDescription(title, text);
	}

	private void SetDescription(string title, string text, string icon = "") =>
		_f.SetDescription(title, text, ChargenModel.Icon(Session.Content, icon));

	// -- Navigation --------------------------------------------------------

	private bool StepShown(Step s) => s switch
	{
		Step.Options => _plan?.HasOptions ?? false,
		Step.Spells => _plan?.HasSpells ?? false,
		_ => true,
	};

	/// Problems with one step's current answers, judged from what the server last said.
	private List<string> StepErrors(Step s)
	{
		// Race, portrait, class and name are checked locally; the other steps rely on the plan or
		// on identity entries from the server, so with no plan yet they report no errors.
		var plan = _plan;
		var e = new List<string>();
		switch (s)
		{
			case Step.Race: if (_n.Race < 0) e.Add("Choose a race."); break;
			case Step.Portrait: if (_n.PortraitId < 0 && _n.Portrait.Length == 0) e.Add("Choose a portrait."); break;
			case Step.Class:
				if (_n.Level.Class < 0) e.Add("Choose a class.");
				else if (plan != null) e.AddRange(plan.ErrorsFor("class", "prereq"));
				break;
			case Step.Alignment:
				if (plan != null) e.AddRange(plan.ErrorsFor("alignment")); break;
			// Ability problems come only from identity entries whose code is "abilities".
			case Step.Abilities: e.AddRange(_identity.Where(i => i.Code == "abilities").Select(i => i.Message)); break;
			case Step.Options:
				if (plan != null) e.AddRange(plan.ErrorsFor("domains", "school", "familiar", "companion")); break;
			case Step.Skills: if (plan != null) e.AddRange(plan.ErrorsFor("skills")); break;
			case Step.Feats: if (plan != null) e.AddRange(plan.ErrorsFor("feats", "feat-prereq", "feats-unspent")); break;
			case Step.Spells: if (plan != null) e.AddRange(plan.ErrorsFor("spells")); break;
			case Step.Details: if (_n.FirstName.Trim().Length == 0) e.Add("Enter a first name."); break;
			case Step.Finish:
				// Finish collects every identity error and every plan error, which catches steps
				// that were skipped by jumping along the rail.
				e.AddRange(_identity.Select(i => i.Message));
				if (plan != null) e.AddRange(plan.Errors.Select(x => x.Message));
				break;
		}
		return e;
	}

	/// Advance, step by step, to the next step that applies to this character. Changing a
	/// class skips the class-options step for a standard class, and Back must agree.
	private void Go(int dir)
	{
		if (dir > 0)                                       // can't leave a step with problems
		{
			// Only forward moves are checked; Back is always allowed.
			var errs = StepErrors(_step);
			if (errs.Count > 0) { _f.ShowErrors(errs); return; }
		}
		var next = _step;
		// Moves one step at a time, clamped to 0..Finish, and skips steps StepShown hides.
		// Example: from Package (6) with HasOptions false, Next tries Options (7), finds it hidden
		// and lands on Skills (8); Back from Skills skips Options the same way and returns to
		// Package.
		do { next = (Step)Math.Clamp((int)next + dir, 0, (int)Step.Finish); }
		while (!StepShown(next) && next != Step.Finish && next != 0);
		GoTo(next);
	}

	public void GoTo(Step s)
	{
		// GoTo itself checks no errors; the rail only lets the player click steps RenderChrome
		// marked selectable.
		_step = s;
		// Entering the portrait step after changing the race or gender must refetch
		// them: the server filters by both, and keeping the previous race's pictures
		// lets an incompatible one be applied.
		if (s == Step.Portrait && _portraitsFor != (_n.Race, _n.Gender)) RequestPortraits();
		// Entering the later steps must fetch the server's advice, or those
		// steps show nothing until the player happens to make a change.
		if (s >= Step.Abilities) Validate();
		// Both requests are asynchronous, so this Render shows the old data; the replies redraw
		// the page.
		Render();
	}

	/// <summary>
	/// The race and gender the portrait list was last requested for. Starting at (-1, -1) forces
	/// the first fetch.
	/// </summary>
	private (int, int) _portraitsFor = (-1, -1);

	private void RequestPortraits()
	{
		// The key is set when the request goes out, not on reply. Clearing the list makes the
		// portrait page show its loading text until the reply arrives.
		_portraitsFor = (_n.Race, _n.Gender);
		_portraits.Clear();
		Session.Request("chargen-portraits", new { race = _n.Race, gender = _n.Gender });
	}

	// -- Rendering ---------------------------------------------------------

	private void Render()
	{
		// A full rebuild: frame, preview, then the current step's content. The appearance controls
		// and colour picker are nulled because their nodes are freed below; RefreshPreview and
		// SetColor check for that.
		if (_model == null || !IsInsideTree()) return;
		RenderChrome();
		SyncPreview();
		var box = _f.Content;
		// Children are detached before QueueFree so the old nodes leave the layout at once instead
		// of sitting beside the new content until the end of the frame.
		foreach (var c in box.GetChildren()) { box.RemoveChild(c); c.QueueFree(); }
		_appearanceControls = null;
		_colourPicker = null;
		switch (_step)
		{
			case Step.Gender: RenderGender(); break;
			case Step.Race: RenderRace(); break;
			case Step.Portrait: RenderPortrait(); break;
			case Step.Class: RenderClass(); break;
			case Step.Alignment: RenderAlignment(); break;
			case Step.Abilities: RenderAbilities(); break;
			case Step.Package: RenderPackage(); break;
			case Step.Options: box.AddChild(_steps.Options()); StepHelp("Class options", "Choices your class makes at its first level: a cleric's domains, a wizard's school of magic, a familiar or animal companion."); break;
			case Step.Skills: box.AddChild(_steps.Skills()); StepHelp("Skills", "Class skills cost one point per rank, cross-class skills two. Ranks are capped at level + 3 (half that for skills none of your classes has). Unspent points are saved for later levels."); break;
			case Step.Feats: box.AddChild(_steps.Feats()); StepHelp("Feats", "Select a feat to read about it; double-click to add or remove it. Feats whose requirements you don't meet are not listed."); break;
			case Step.Spells: box.AddChild(_steps.Spells()); StepHelp("Spells", "Click spells to learn them; their descriptions show here."); break;
			case Step.Appearance: RenderAppearance(); break;
			case Step.Details: RenderDetails(); break;
			case Step.Finish: RenderFinish(); break;
		}
		// Any full re-render clears the error list; errors reappear only from Go, Finish or a
		// failed chargen-result.
		_f.ShowErrors(Array.Empty<string>());
	}

	/// Everything that frames the steps (the rail, title, summary panel and buttons),
	/// without rebuilding the step content and its scroll position.
	private void RenderChrome()
	{
		if (_model == null || !IsInsideTree()) return;
		// The visible step list is recomputed from the current plan, so Options and Spells appear
		// or disappear as the class changes.
		_shownSteps = Enumerable.Range(0, (int)Step.Finish + 1)
			.Select(i => (Step)i).Where(StepShown).ToList();
		var entries = new List<StepRail.Entry>();
		for (var i = 0; i < _shownSteps.Count; ++i)
		{
			var s = _shownSteps[i];
			// A step can be jumped to if it's at or before the one being edited, or
			// every step before it checks out.
			var selectable = s <= _step || _shownSteps.Take(i).All(x => StepErrors(x).Count == 0);
			// Arguments: the step's name, whether it lies before the current step, whether it is
			// the current one, whether it can be clicked, and whether a step already passed now
			// reports errors.
			entries.Add(new StepRail.Entry(StepNames[(int)s], s < _step, s == _step, selectable,
				s < _step && StepErrors(s).Count > 0));
		}
		// The current step may have become hidden, for example on Options when a new plan has no
		// options. IndexOf then returns -1, and Max keeps the rail index at 0.
		_f.SetSteps(entries, Math.Max(0, _shownSteps.IndexOf(_step)), StepNames[(int)_step], StepHints[(int)_step]);

		TitleLabel.Text = "New character";
		_f.Back.Disabled = _step == Step.Gender;
		_f.Next.Text = _step == Step.Finish ? "Create character" : "Next";
		_f.Next.Disabled = _creating;
		// The Recommend button needs the model to allow recommendations and is shown on Package,
		// Abilities, Skills, Feats, Spells and Options.
		_f.Recommend.Visible = (_model.Recommended && _step is Step.Package or Step.Abilities or Step.Skills or Step.Feats or Step.Spells)
			|| (_model.Recommended && _step == Step.Options);
		// The stage is 290 high on the pages with little content and 230 elsewhere; the second
		// argument is true only on the Appearance page.
		_f.SetStage(_step is Step.Gender or Step.Portrait or Step.Details or Step.Finish ? 290 : 230, _step == Step.Appearance);
		if (_stage != null) _stage.ZoomButtons = _step == Step.Appearance;
		_f.Recommend.TooltipText = _step == Step.Abilities ? "Scores your class suggests, fitted to your points" : "Let your class package choose for you";
		RenderSummary();
	}

	/// Everything chosen so far: race, class, and (once reached) alignment and abilities.
	private void RenderSummary()
	{
		// Rebuilt on every frame render, when portraits arrive and on every keystroke in the
		// required name field.
		var m = _model;
		if (m == null) return;
		var box = _f.SummaryBox;
		foreach (var c in box.GetChildren()) { box.RemoveChild(c); c.QueueFree(); }

		var row = Ui.HBox(12);
		box.AddChild(row);

		var frame = new PanelContainer();
		frame.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.AccentDim, 1, 2, -1, 0, 0.45f));
		// With no texture for the chosen portrait (none picked, or the list not loaded yet), a
		// generic character icon stands in.
		var portraitPicked = PortraitResRef();
		var pic = ChargenModel.Portrait(Session.Content, portraitPicked, "l");
		if (pic != null)
			frame.AddChild(new TextureRect { Texture = pic, CustomMinimumSize = new Vector2(60, 78),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered });
		else frame.AddChild(Icons.Rect("character", 60, Palette.TextMuted));
		row.AddChild(frame);

		var text = Ui.VBox(2);
		text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(text);
		var name = _n.FullName.Length > 0 ? _n.FullName : "Unnamed hero";
		var nameLabel = Ui.Text(name, Ui.TextStyle.Title, _n.FullName.Length > 0 ? null : Palette.TextMuted);
		nameLabel.ClipText = true;
		nameLabel.CustomMinimumSize = new Vector2(200, 0);   // clips rather than sizing the grid to a long name
		text.AddChild(nameLabel);
		text.AddChild(Ui.Text($"{(_n.Gender == 1 ? "Female" : "Male")} {m.Races.GetValueOrDefault(_n.Race)?.Name}",
			Ui.TextStyle.Small));
		if (_n.Level.Class >= 0)
			text.AddChild(Ui.Text($"{m.ClassName(_n.Level.Class)} 1", Ui.TextStyle.Small, Palette.Text));
		// The alignment is shown only after the Alignment step. With no match, FirstOrDefault
		// yields a default tuple whose Name is null, shown as an empty string.
		if (_step > Step.Alignment)
			text.AddChild(Ui.Text(m.Alignments.FirstOrDefault(a => a.LawChaos == _n.LawChaos && a.GoodEvil == _n.GoodEvil).Name ?? "", Ui.TextStyle.Small));

		// Scores here are the plan's, as reported by the server, not _n.Abilities. They are shown
		// only past the Abilities step and only when the plan carries exactly six.
		if (_plan is { Abilities.Length: 6 } plan && _step > Step.Abilities)
		{
			var grid = new GridContainer { Columns = 6 };
			grid.AddThemeConstantOverride("h_separation", 4);
			for (var i = 0; i < 6; ++i)
			{
				var col = Ui.VBox();
				col.CustomMinimumSize = new Vector2(46, 0);
				var l = Ui.Text(ChargenModel.AbilityShort[i], Ui.TextStyle.Caption, Palette.TextSecondary, 10);
				l.HorizontalAlignment = HorizontalAlignment.Center;
				col.AddChild(l);
				var v = Ui.Text($"{plan.Abilities[i]}", Ui.TextStyle.Strong, null, 17); v.HorizontalAlignment = HorizontalAlignment.Center;
				col.AddChild(v);
				grid.AddChild(col);
			}
			box.AddChild(new Divider { Color = Palette.LineStrong, Fade = Divider.FadeMode.Both, CustomMinimumSize = new Vector2(0, 1) });
			box.AddChild(grid);
		}
	}

	private string PortraitResRef()
	{
		// A standard pick is resolved through the current _portraits list. If the list lacks that
		// id (for example while it reloads), the default tuple gives a null ResRef and the result
		// is "". Otherwise the custom name is returned.
		if (_n.PortraitId >= 0)
			return _portraits.FirstOrDefault(p => p.Id == _n.PortraitId).ResRef ?? "";
		return _n.Portrait;
	}

	private void RenderGender()
	{
		var row = Ui.HBox(16);
		_f.Content.AddChild(row);
		// Ids 0 and 1 match the Gender == 1 checks used elsewhere for "Female".
		foreach (var (id, name, pronoun) in new[] { (0, "Male", "He / him"), (1, "Female", "She / her") })
		{
			var card = SelectCard.Create(name, pronoun, Icons.Get("character", 128), 72, vertical: true, titleSize: 20);
			card.CustomMinimumSize = new Vector2(200, 190);
			card.Selected = _n.Gender == id;
			card.Pressed += () => SetGender(id);
			// A double-click chooses and advances; Go still refuses to leave if the step has
			// errors.
			card.DoubleClicked += () => { SetGender(id); Go(1); };
			row.AddChild(card);
		}
		SetDescription("Gender", "Male and female characters are equal in the rules; gender changes appearance, portraits and voice.");
	}

	/// <summary>
	/// A gender change drops the portrait, because the server filters portraits by gender. It
	/// resets the voice to the first matching set and the head to 1, because Heads() builds its
	/// model prefix from the gender. Render runs even when nothing changed.
	/// </summary>
	public void SetGender(int g)
	{
		if (_n.Gender != g)
		{
			_n.Gender = g;
			_n.PortraitId = -1; _n.Portrait = "";
			_n.SoundSet = DefaultSoundSet();
			// 1 is also the head Heads() falls back to when no models match.
			_n.BodyParts[0] = 1;
		}
		Render();
	}

	private void RenderRace()
	{
		var m = _model;
		var (scroll, grid) = WizardFrame.CardGrid(2, 10);
		_f.Content.AddChild(scroll);
		foreach (var r in m.Races.Values.OrderBy(r => r.Id))
		{
			var fav = r.Int("favored", -1);
			var card = SelectCard.Create(r.Name, fav >= 0 ? "Favoured class: " + m.ClassName(fav) : "Favoured class: any");
			card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			card.CustomMinimumSize = new Vector2(0, 92);
			var adjust = r.Ints("adjust");
			var badges = Ui.HBox(6);
			badges.MouseFilter = Control.MouseFilterEnum.Ignore;
			// Chips are made only for non-zero adjustments, bounded by both 6 and the array
			// length, so a shorter array cannot overrun.
			for (var a = 0; a < 6 && a < adjust.Length; ++a)
				if (adjust[a] != 0)
					badges.AddChild(Chip.Create(ChargenModel.AbilityShort[a] + " " + ChargenModel.Signed(adjust[a]), adjust[a] > 0 ? Palette.Success : Palette.Danger, false, null, 12));
			if (badges.GetChildCount() == 0) badges.AddChild(Chip.Create("No adjustments", Palette.TextSecondary, false, null, 12));
			card.Body.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });
			card.Body.AddChild(badges);

			card.Selected = r.Id == _n.Race;
			var id = r.Id;
			card.Pressed += () => SetRace(id);
			card.DoubleClicked += () => { SetRace(id); Go(1); };
			grid.AddChild(card);
		}
		// The selected race's description is shown again each time the page is built.
		if (m.Races.TryGetValue(_n.Race, out var selected)) ShowRace(selected);
	}

	private void ShowRace(ChargenEntry r)
	{
		var m = _model;
		var fav = r.Int("favored", -1);
		SetDescription(r.Name, r.Description
			+ $"\n\nAbility points: {r.Int("budget", 0)}"
			+ (fav >= 0 ? "\nFavoured class: " + m.ClassName(fav) : "\nFavoured class: any"), "");
	}

	/// <summary>
	/// A new race clears the portrait and head as SetGender does. The level choice is rebuilt
	/// keeping only class and package, which drops skills, feats, spells and options. No Validate
	/// is sent here; GoTo sends one on entering Abilities or any later step.
	/// </summary>
	public void SetRace(int race)
	{
		if (_n.Race != race)
		{
			_n.Race = race;
			_n.PortraitId = -1; _n.Portrait = "";
			_n.BodyParts[0] = 1;
			// A new race can't keep a pick that doesn't exist for it.
			_n.Level = new LevelChoice { Class = _n.Level.Class, Package = _n.Level.Package };
		}
		if (_model.Races.TryGetValue(race, out var r)) ShowRace(r);
		Render();
	}

	private void RenderPortrait()
	{
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_f.Content.AddChild(scroll);
		var grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", 10);
		grid.AddThemeConstantOverride("v_separation", 10);
		scroll.AddChild(Ui.Pad(grid, 4, 4, 12, 4));
		((MarginContainer)grid.GetParent()).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		// The loading text also stays if the server returns an empty list.
		if (_portraits.Count == 0) grid.AddChild(Ui.Text("Loading portraits…", Ui.TextStyle.Secondary));
		foreach (var (id, resref) in _portraits)
		{
			var tex = ChargenModel.Portrait(Session.Content, resref, "l");
			// A portrait with no loadable texture gets no tile, so it cannot be picked here.
			if (tex == null) continue;
			var picked = _n.PortraitId == id;
			var normal = Styles.Box(Palette.Bg0, 6, Palette.Line, 1, 3);
			var hover = Styles.Box(Palette.Bg0, 6, Palette.AccentDim, 1, 3);
			var pressed = Styles.Box(Palette.Bg0, 6, Palette.AccentBright, 2, 3);
			pressed.ShadowColor = Palette.AccentGlow; pressed.ShadowSize = 10;
			var tile = new Button { CustomMinimumSize = new Vector2(82, 108), ToggleMode = true, ButtonPressed = picked,
				FocusMode = Control.FocusModeEnum.None, TooltipText = resref,
				MouseDefaultCursorShape = Control.CursorShape.PointingHand };
			// The picked tile uses the pressed style for normal and hover too, so it stays
			// highlighted under the cursor.
			tile.AddThemeStyleboxOverride("normal", picked ? pressed : normal);
			tile.AddThemeStyleboxOverride("hover", picked ? pressed : hover);
			tile.AddThemeStyleboxOverride("pressed", pressed);
			tile.AddThemeStyleboxOverride("hover_pressed", pressed);
			tile.AddChild(new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
				AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 3, OffsetTop = 3, OffsetRight = -3, OffsetBottom = -3,
				MouseFilter = Control.MouseFilterEnum.Ignore });
			var pid = id;
			tile.Pressed += () => SetPortrait(pid);
			grid.AddChild(tile);
		}
		// Custom portraits by name, for anything outside the standard set that the server accepts.
		if (_model.CustomPortraits)
		{
			var custom = Ui.HBox(10);
			custom.AddChild(Ui.Text("Custom portrait", Ui.TextStyle.Small));
			// The field shows the custom name only while no standard portrait is picked. MaxLength
			// caps the entry at 16 characters.
			var edit = new LineEdit { Text = _n.PortraitId < 0 ? _n.Portrait : "", PlaceholderText = "po_...", CustomMinimumSize = new Vector2(220, 0), MaxLength = 16 };
			// Submitting switches to the custom name and drops any standard id. An empty
			// submission leaves neither set, so the Portrait step reports an error again.
			edit.TextSubmitted += t => { _n.PortraitId = -1; _n.Portrait = t.Trim().ToLowerInvariant(); Render(); };
			custom.AddChild(edit);
			custom.AddChild(Ui.Text("Press Enter to use it", Ui.TextStyle.Caption));
			_f.Content.AddChild(custom);
		}
		SetDescription("Portrait", "The picture other players see for your character, in the party list, on the character sheet and in conversations.");
	}

	/// <summary>
	/// Picking a standard portrait clears the custom name, so PortraitResRef and StepErrors see
	/// only one source.
	/// </summary>
	public void SetPortrait(int id) { _n.PortraitId = id; _n.Portrait = ""; Render(); }

	private void RenderClass()
	{
		var m = _model;
		var (scroll, grid) = WizardFrame.CardGrid(2, 10);
		_f.Content.AddChild(scroll);
		// Only classes flagged for players and not prestige are offered, sorted by name.
		foreach (var c in m.Classes.Values.Where(c => c.Bool("player") && !c.Bool("prestige")).OrderBy(c => c.Name))
		{
			var card = SelectCard.Create(c.Name, $"d{c.Int("hitDie", 0)} hit die  ·  {c.Int("skillPoints", 0)} + INT skill points",
				ChargenModel.Icon(Session.Content, c.Icon), 38);
			card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			if (c.Bool("caster")) card.Trailing.AddChild(Chip.Create("Spells", Palette.Magic, false, null, 12));
			// The value is null when the race is unknown, so the int? comparison with c.Id fails
			// and no chip is added.
			var fav = m.Races.GetValueOrDefault(_n.Race)?.Int("favored", -1);
			if (fav == c.Id) card.Trailing.AddChild(Chip.Create("Favoured", Palette.Accent, false, "Your race's favoured class: no multiclass experience penalty", 12));
			card.Selected = c.Id == _n.Level.Class;
			var id = c.Id;
			card.Pressed += () => SetClass(id);
			card.DoubleClicked += () => { SetClass(id); Go(1); };
			grid.AddChild(card);
		}
		if (m.Classes.TryGetValue(_n.Level.Class, out var selected)) ShowClass(selected);
	}

	private void ShowClass(ChargenEntry c)
	{
		var m = _model;
		var allowed = c.Bools("alignments");
		// The alignments flags run parallel to m.Alignments by index. All true gives "any", and so
		// does an empty array, since All on no elements is true.
		var al = allowed.All(x => x) ? "any" : string.Join(", ", m.Alignments.Where((a, i) => i < allowed.Length && allowed[i]).Select(a => a.Name));
		SetDescription(c.Name, $"Hit die: d{c.Int("hitDie", 0)}\nSkill points: {c.Int("skillPoints", 0)} + INT per level\nAlignment: {al}\n\n{c.Description}", c.Icon);
	}

	public void SetClass(int cls)
	{
		var m = _model;
		if (_n.Level.Class != cls)
		{
			// A different class starts a fresh level choice on that class's default package (-1 if
			// it has none), dropping every earlier level pick.
			var pkg = m.Classes.TryGetValue(cls, out var c) ? c.Int("defaultPackage", -1) : -1;
			_n.Level = new LevelChoice { Class = cls, Package = pkg };
			// e.g. paladins can't be anything but lawful good
			var allowed = m.Classes.GetValueOrDefault(cls)?.Bools("alignments") ?? Array.Empty<bool>();
			var cur = m.Alignments.FindIndex(a => a.LawChaos == _n.LawChaos && a.GoodEvil == _n.GoodEvil);
			// Moves to the first allowed alignment when the current one is not found, lies beyond
			// the flags, or is disallowed. Example: a class whose only true flag is lawful good
			// sets the character to lawful good. If no flag is true, first is -1 and the alignment
			// stays.
			if (cur < 0 || cur >= allowed.Length || !allowed[cur])
			{
				var first = Array.IndexOf(allowed, true);
				if (first >= 0) { _n.LawChaos = m.Alignments[first].LawChaos; _n.GoodEvil = m.Alignments[first].GoodEvil; }
			}
		}
		if (m.Classes.TryGetValue(cls, out var selected)) ShowClass(selected);
		// Validate and Render run even when the same class is clicked again.
		Validate();
		Render();
	}

	private void RenderAlignment()
	{
		var m = _model;
		var grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", 10);
		grid.AddThemeConstantOverride("v_separation", 10);
		_f.Content.AddChild(grid);
		var cls = m.Classes.GetValueOrDefault(_n.Level.Class);
		var allowed = cls?.Bools("alignments") ?? Array.Empty<bool>();
		for (var i = 0; i < m.Alignments.Count; ++i)
		{
			var (lc, ge, name) = m.Alignments[i];
			var card = SelectCard.Create(name, AlignmentBlurbs.GetValueOrDefault(name, ""), vertical: true, titleSize: 16);
			card.CustomMinimumSize = new Vector2(0, 96);
			card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			card.Selected = _n.LawChaos == lc && _n.GoodEvil == ge;
			// Indexes beyond the flags count as allowed, so with no class chosen, or a class with
			// no flags, every alignment can be picked.
			var ok = i >= allowed.Length || allowed[i];
			card.Disabled = !ok;
			if (!ok)
				card.Tooltip = () => Tip.Card(name, "Not allowed", body: $"{cls?.Name} characters can't be {name.ToLowerInvariant()}.");
			else
				card.Pressed += () => SetAlignment(lc, ge);
			grid.AddChild(card);
		}
		SetDescription("Alignment", "Lawful characters respect order and tradition; chaotic ones value freedom. Good characters protect others; evil ones harm them for gain. Neutral characters keep to the middle.\n\nSome classes need a particular alignment: paladins are lawful good, monks lawful, druids neutral on at least one axis, and bards and barbarians can't be lawful.");
	}

	public void SetAlignment(int lc, int ge)
	{
		_n.LawChaos = lc; _n.GoodEvil = ge;
		Validate();
		Render();
	}

	private void RenderAbilities()
	{
		var m = _model;
		var race = m.Races.GetValueOrDefault(_n.Race);
		// An unknown race falls back to zero adjustments and a budget of 30.
		var adjust = race?.Ints("adjust") ?? new int[6];
		var budget = race?.Int("budget", 30) ?? 30;
		// Spending is computed from the six base scores through CostOf. left can go negative and
		// is then drawn in the danger colour.
		var spent = Enumerable.Range(0, 6).Sum(i => m.CostOf(_n.Abilities[i]));
		var left = budget - spent;

		var pool = new PanelContainer();
		pool.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg2, 10, left == 0 ? new Color(Palette.Success, 0.5f) : Palette.Line, 1, 16, 10));
		var poolRow = Ui.HBox(12);
		pool.AddChild(poolRow);
		var poolText = Ui.VBox(0);
		poolText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		poolText.AddChild(Ui.Text("POINTS REMAINING", Ui.TextStyle.Caption, Palette.TextSecondary));
		poolText.AddChild(Ui.Text($"Scores start at {m.AbilityMin} and go up to {m.AbilityMax} before racial adjustments.", Ui.TextStyle.Small));
		poolRow.AddChild(poolText);
		poolRow.AddChild(Ui.Text(left.ToString(), Ui.TextStyle.Display, left == 0 ? Palette.Success : left < 0 ? Palette.Danger : Palette.AccentBright, 34));
		var poolOf = Ui.Text($"/ {budget}", Ui.TextStyle.Secondary);
		poolOf.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		poolRow.AddChild(poolOf);
		_f.Content.AddChild(pool);

		var list = Ui.VBox(6);
		_f.Content.AddChild(list);
		for (var a = 0; a < 6; ++a)
		{
			// A for-loop variable is shared by all iterations, so the lambdas below capture this
			// copy; capturing a would make every button act on index 6.
			var row = a;
			var card = new TipPanel { MouseFilter = Control.MouseFilterEnum.Stop };
			var normal = Styles.Box(Palette.Bg2, 10, Palette.Line, 1, 14, 6);
			card.AddThemeStyleboxOverride("panel", normal);
			card.MouseEntered += () => card.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg3, 10, Palette.AccentDim, 1, 14, 6));
			card.MouseExited += () => card.AddThemeStyleboxOverride("panel", normal);

			var r = Ui.HBox(12);
			r.MouseFilter = Control.MouseFilterEnum.Ignore;
			card.AddChild(r);

			var text = Ui.VBox(0);
			text.MouseFilter = Control.MouseFilterEnum.Ignore;
			text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			text.AddChild(Ui.Text(ChargenModel.AbilityNames[a], Ui.TextStyle.Strong));
			text.AddChild(Ui.Text(AbilityBlurbs[a], Ui.TextStyle.Caption));
			r.AddChild(text);

			// The price of the next raise is the difference in CostOf between the next score and
			// the current one. Example: if CostOf gave 6 at 14 and 8 at 15, raising 14 would cost
			// 2.
			var cost = m.CostOf(_n.Abilities[a] + 1) - m.CostOf(_n.Abilities[a]);
			// The lambda reads _n.Abilities[row] when clicked, not the value captured while
			// drawing.
			var down = RoundButton("−", _n.Abilities[a] <= m.AbilityMin, () => SetAbility(row, _n.Abilities[row] - 1), "Lower");
			r.AddChild(down);
			var score = Ui.Text(_n.Abilities[a].ToString(), Ui.TextStyle.Display, Palette.Text, 26);
			score.HorizontalAlignment = HorizontalAlignment.Center;
			score.CustomMinimumSize = new Vector2(44, 0);
			r.AddChild(score);
			// Raise is disabled at AbilityMax, or when its cost would take spending over the
			// budget.
			var up = RoundButton("+", _n.Abilities[a] >= m.AbilityMax || spent + cost > budget, () => SetAbility(row, _n.Abilities[row] + 1),
				_n.Abilities[a] < m.AbilityMax ? $"Raise (costs {cost} point{(cost == 1 ? "" : "s")})" : "At the maximum");
			r.AddChild(up);

			var racial = Ui.HBox(0); racial.CustomMinimumSize = new Vector2(64, 0); racial.Alignment = BoxContainer.AlignmentMode.Center;
			if (adjust.Length > a && adjust[a] != 0)
				racial.AddChild(Chip.Create(ChargenModel.Signed(adjust[a]) + " race", adjust[a] > 0 ? Palette.Success : Palette.Danger, false, null, 12));
			r.AddChild(racial);

			// The final score adds the racial adjustment to the bought score, and the modifier
			// chip is based on that final score.
			var final = _n.Abilities[a] + (adjust.Length > a ? adjust[a] : 0);
			var arrow = Ui.Text("→", Ui.TextStyle.Secondary, Palette.TextMuted);
			arrow.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			r.AddChild(arrow);
			var finalLabel = Ui.Text(final.ToString(), Ui.TextStyle.Display, Palette.AccentBright, 26);
			finalLabel.HorizontalAlignment = HorizontalAlignment.Center;
			finalLabel.CustomMinimumSize = new Vector2(44, 0);
			r.AddChild(finalLabel);

			var m2 = ChargenModel.Modifier(final);
			var modBox = Ui.HBox(0); modBox.CustomMinimumSize = new Vector2(44, 0); modBox.Alignment = BoxContainer.AlignmentMode.Center;
			modBox.AddChild(Chip.Create(ChargenModel.Signed(m2), m2 > 0 ? Palette.Accent : m2 < 0 ? Palette.Danger : Palette.TextSecondary, false, null, 13));
			r.AddChild(modBox);

			list.AddChild(card);
		}
		SetDescription("Ability scores",
			"Strength: melee attack and damage, carrying.\n"
			+ "Dexterity: armour class, ranged attacks, reflexes.\n"
			+ "Constitution: hit points, fortitude.\n"
			+ "Intelligence: skill points, wizard spells.\n"
			+ "Wisdom: will, cleric and druid spells.\n"
			+ "Charisma: social skills, sorcerer and bard spells.\n\n"
			+ "Your class's important abilities are listed in its description. Recommended picks the scores your class suggests.");
	}

	/// <summary>
	/// Focus is off so the buttons never take keyboard focus. A corner radius of 17 on a 34 by 34
	/// button makes it round.
	/// </summary>
	private static Button RoundButton(string text, bool disabled, Action pressed, string tooltip)
	{
		var b = new Button { Text = text, Disabled = disabled, CustomMinimumSize = new Vector2(34, 34),
			FocusMode = Control.FocusModeEnum.None, TooltipText = tooltip, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand };
		b.AddThemeStyleboxOverride("normal", Styles.Box(new Color(0, 0, 0, 0.3f), 17, Palette.LineStrong, 1, 0, 0, 0));
		b.AddThemeStyleboxOverride("hover", Styles.Box(Palette.Bg4, 17, Palette.Accent, 1, 0, 0, 0));
		b.AddThemeStyleboxOverride("pressed", Styles.Box(Palette.AccentDim, 17, Palette.Accent, 1, 0, 0, 0));
		b.AddThemeStyleboxOverride("disabled", Styles.Box(Colors.Transparent, 17, Palette.Line, 1, 0, 0, 0));
		b.AddThemeFontOverride("font", Fonts.UiBold);
		b.AddThemeFontSizeOverride("font_size", 18);
		b.Pressed += pressed;
		return b;
	}

	public void SetAbility(int a, int score)
	{
		var m = _model;
		// The score is clamped to the model's range. Level picks are then reset because they
		// depend on the abilities.
		_n.Abilities[a] = Math.Clamp(score, m.AbilityMin, m.AbilityMax);
		ResetLevelPicks();
		Validate();
		Render();
	}

	public void SetAbilities(int[] scores)
	{
		// The array is cloned so later edits to _n.Abilities do not change the caller's array.
		_n.Abilities = (int[])scores.Clone();
		ResetLevelPicks();
		Validate();
		Render();
	}

	public void RecommendAbilities()
	{
		var m = _model;
		// Uses the class's six recommended scores, or six 10s when the class has none or the array
		// is not exactly six long.
		var rec = m.Classes.GetValueOrDefault(_n.Level.Class)?.Ints("recommended") is { Length: 6 } r ? r : Enumerable.Repeat(10, 6).ToArray();
		var v = rec.Select(x => Math.Clamp(x, m.AbilityMin, m.AbilityMax)).ToArray();
		var budget = m.Races.GetValueOrDefault(_n.Race)?.Int("budget", 30) ?? 30;
		// Spend down to fit the budget, shaving the highest score each time.
		while (v.Sum(m.CostOf) > budget)
		{
			// IndexOf returns the first of any tied highest scores, so ties are shaved from the
			// left.
			var i = Array.IndexOf(v, v.Max());
			v[i]--;
		}
		// Add points back towards the recommendation while the budget allows.
		foreach (var i in Enumerable.Range(0, 6).OrderByDescending(i => rec[i]))
			while (v[i] < m.AbilityMax && v.Select((x, k) => k == i ? x + 1 : x).Sum(m.CostOf) <= budget && v[i] < rec[i] + 2)
				v[i]++;
		// Goes through SetAbilities, so level picks are cleared and the server revalidates.
		SetAbilities(v);
	}

	private void ResetLevelPicks()
	{
		// Skills and feats depend on ability scores (INT, and prerequisites), so a
		// score change invalidates the level's earlier picks rather than carrying
		// ones the new scores no longer allow.
		_n.Level.Skills.Clear(); _n.Level.Feats.Clear(); _n.Level.Spells.Clear();
	}

	private void RenderPackage()
	{
		var m = _model;
		var (scroll, grid) = WizardFrame.CardGrid(1, 8);
		_f.Content.AddChild(scroll);
		// Only packages belonging to the chosen class are listed, ordered by id.
		var packages = m.Packages.Values.Where(p => p.Int("class", -1) == _n.Level.Class).OrderBy(p => p.Id).ToList();
		foreach (var p in packages)
		{
			// The description, flattened and shortened, as the blurb.
			var blurb = NwnText.Strip(p.Description).Replace('\n', ' ').Trim();
			var card = SelectCard.Create(p.Name, Tip.Trim(blurb, 120));
			card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			if (card.SubtitleLabel != null) card.SubtitleLabel.CustomMinimumSize = new Vector2(380, 0);
			card.Selected = p.Id == _n.Level.Package;
			var id = p.Id;
			// Marks the class's default package, the one SetClass assigns on a class change.
			var wasDefault = m.Classes.GetValueOrDefault(_n.Level.Class)?.Int("defaultPackage", -1);
			if (id == wasDefault) card.Trailing.AddChild(Chip.Create("Default", Palette.Accent, false, null, 12));
			var pkg = p;
			card.Pressed += () =>
			{
				// Choosing a package only updates _n.Level.Package and re-renders; the plan is
				// revalidated when a later step is entered through GoTo.
				_n.Level.Package = pkg.Id;
				SetDescription(pkg.Name, pkg.Description, "");
				Render();
			};
			grid.AddChild(card);
		}
		var selected = packages.FirstOrDefault(p => p.Id == _n.Level.Package);
		if (selected != null) SetDescription(selected.Name, selected.Description);
	}

	/// Head models available for the current race, gender and body type.
	private List<int> Heads()
	{
		// Builds the model name prefix from "p", f or m by gender, the appearance row's RACE
		// column, the phenotype and "_head", then collects the numeric suffixes of matching model
		// resrefs. Example: gender 1, a RACE value of "a" and phenotype 0 give "pfa0_head", and
		// "pfa0_head012" yields head 12.
		var c = Session.Content;
		if (c == null) return new List<int> { 1 };
		var race = c.Resources.TwoDA("appearance").Get(AppearanceRow(), "RACE").ToLowerInvariant();
		var prefix = $"p{(_n.Gender == 1 ? 'f' : 'm')}{race}{_n.Phenotype}_head";
		// Results are cached per prefix so stepping through heads does not rescan every model
		// resource.
		if (_headCache.TryGetValue(prefix, out var cached)) return cached;
		var heads = c.Resources.All(2002)   // models
			.Select(k => k.ResRef.ToLowerInvariant()).Where(r => r.StartsWith(prefix) && int.TryParse(r[prefix.Length..], out _))
			.Select(r => int.Parse(r[prefix.Length..])).Distinct().OrderBy(x => x).ToList();
		// With no matching models the list is [1], so Stepper always has a value to show.
		if (heads.Count == 0) heads.Add(1);
		return _headCache[prefix] = heads;
	}

	// -- Appearance step ---------------------------------------------------

	/// The appearance.2da row to preview: the race's own, unless the player chose another.
	private int AppearanceRow() =>
		_n.Appearance >= 0 ? _n.Appearance : _model?.Races.GetValueOrDefault(_n.Race)?.Int("appearance", 0) ?? 6;

	/// <summary>
	/// Narrows the character's ints to the byte and ushort fields the preview's Appearance uses.
	/// </summary>
	private Appearance PreviewAppearance() => new()
	{
		Type = AppearanceRow(), Gender = (byte)_n.Gender, Phenotype = (byte)_n.Phenotype,
		BodyParts = _n.BodyParts.Select(p => (ushort)p).ToArray(),
		Colors = _n.Colors.Select(c => (byte)c).ToArray(),
		Wings = _n.Wings, Tail = _n.Tail,
	};

	/// Keep the preview in step with every change the player makes.
	private void SyncPreview()
	{
		// Nothing is previewed until a race is chosen. The key covers every appearance field, so
		// the model is reloaded only when something visible has changed and not on every Render.
		if (_stage == null || _model == null || _n.Race < 0) return;
		var preview = _stage.Preview;
		if (preview.Content == null) preview.Content = Session.Content;
		var a = PreviewAppearance();
		var key = $"{a.Type}/{a.Gender}/{a.Phenotype}/{string.Join(",", a.BodyParts)}/{string.Join(",", a.Colors)}/{a.Wings}/{a.Tail}";
		if (key == _previewKey) return;
		_previewKey = key;
		_stage.Preview.Show(a);
	}

	private void RenderAppearance()
	{
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_f.Content.AddChild(scroll);
		// Kept so ScrollToColour can bring a chosen swatch into view.
		_appearanceScroll = scroll;
		_appearanceControls = Ui.VBox(12);
		_appearanceControls.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		scroll.AddChild(Ui.Pad(_appearanceControls, right: 12));
		((MarginContainer)_appearanceControls.GetParent()).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		BuildAppearanceControls();
		SetDescription("Appearance", "Choose your character's head, body type, colours and voice. Armour and clothing will cover most of the body in play.\n\nDrag the preview to turn the character.");
	}

	/// (Re)build the controls. Called on entering the step and whenever a change
	/// needs its lists refreshed (head availability depends on race and body type).
	private void BuildAppearanceControls()
	{
		var m = _model;
		var box = _appearanceControls;
		// Old controls are detached and freed first so the rebuilt lists reflect the current race,
		// gender and phenotype.
		foreach (var c in box.GetChildren()) { box.RemoveChild(c); c.QueueFree(); }

		// Head and body
		var body = Group(box, "Head and body");
		var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", 18);
		grid.AddThemeConstantOverride("v_separation", 8);
		body.AddChild(grid);

		var heads = Heads();
		// A head change zooms in close (1); the body, wings and tail zoom out to full length (0).
		grid.AddChild(Stepper("Head", _n.BodyParts[0], heads, v =>
		{ _n.BodyParts[0] = v; Zoom(1f); RefreshPreview(); }));
		if (m.Phenotypes.Count > 1)
		{
			var pheno = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "Body type" };
			foreach (var p in m.Phenotypes.Values.OrderBy(p => p.Id))
			{
				pheno.AddItem(p.Name, p.Id);
				if (p.Id == _n.Phenotype) pheno.Select(pheno.ItemCount - 1);
			}
			// The head list depends on the phenotype, so RefreshPreview rebuilds these controls.
			// The head is kept at 1 or higher.
			pheno.ItemSelected += i => { _n.Phenotype = pheno.GetItemId((int)i); _n.BodyParts[0] = Math.Max(1, _n.BodyParts[0]); Zoom(0f); RefreshPreview(); };
			grid.AddChild(Labeled("Body", pheno));
		}
		// Wings and tails appear only when there is more than one choice, and the stepper offers
		// at most 100 values.
		if (m.Wings > 1)
			grid.AddChild(Stepper("Wings", _n.Wings, Enumerable.Range(0, Math.Min(m.Wings, 100)).ToList(),
				v => { _n.Wings = v; Zoom(0f); RefreshPreview(); }));
		if (m.Tails > 1)
			grid.AddChild(Stepper("Tail", _n.Tail, Enumerable.Range(0, Math.Min(m.Tails, 100)).ToList(),
				v => { _n.Tail = v; Zoom(0f); RefreshPreview(); }));

		// Colours: skin, hair and tattoos over NWN's own palettes.
		var group = Group(box, "Colours");
		// The picker starts on the remembered channel, so a rebuild keeps the palette the player
		// was using.
		_colourPicker = ColourPicker.Create(Session.Content, ColorNames, ColorPalettes, _n.Colors,
			ColourPicked, _colourChannel);
		_colourPicker.ChannelChanged = ch =>
		{
			_colourChannel = ch;
			// Hair is shown up close, the rest at full length.
			Zoom(ch == 1 ? 1f : 0f);
		};
		group.AddChild(_colourPicker);

		// Voice
		var voice = Group(box, "Voice");
		var voices = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "The voice set your character speaks with" };
		foreach (var v in m.SoundSets.Values.Where(s => s.Int("gender", 0) == _n.Gender).OrderBy(s => s.Name))
		{
			voices.AddItem(v.Name, v.Id);
			if (v.Id == _n.SoundSet) voices.Select(voices.ItemCount - 1);
		}
		// A voice choice only updates _n; it neither re-renders nor touches the preview.
		voices.ItemSelected += i => _n.SoundSet = voices.GetItemId((int)i);
		voice.AddChild(Labeled("Voice set", voices));
	}

	private void Zoom(float z) { if (_stage != null) _stage.Preview.Zoom = z; }

	private static VBoxContainer Group(VBoxContainer parent, string title)
	{
		var panel = new PanelContainer();
		panel.AddThemeStyleboxOverride("panel", Styles.Card(12));
		var box = Ui.VBox(8);
		panel.AddChild(box);
		box.AddChild(Ui.Section(title));
		parent.AddChild(panel);
		return box;
	}

	private void RefreshPreview()
	{
		SyncPreview();
		if (_step == Step.Appearance && _appearanceControls is { } box && GodotObject.IsInstanceValid(box))
			BuildAppearanceControls();
	}

	private static HBoxContainer Labeled(string label, Control c)
	{
		if (c is OptionButton ob) { ob.ClipText = true; ob.FitToLongestItem = false; ob.CustomMinimumSize = new Vector2(150, 0); }
		var row = Ui.HBox(10);
		row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		var l = Ui.Text(label, Ui.TextStyle.Small);
		l.CustomMinimumSize = new Vector2(50, 0);
		l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(l);
		c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(c);
		return row;
	}

	private static HBoxContainer Stepper(string label, int value, List<int> values, Action<int> set)
	{
		// A value missing from the list shows as the first entry, and both arrows wrap. Example:
		// values [1, 2, 5] at 1: previous gives 5, next gives 2, and the caption reads "1 of 3".
		var idx = Math.Max(0, values.IndexOf(value));
		var row = Ui.HBox(8);
		var prev = RoundButton("‹", false, () => set(values[(idx - 1 + values.Count) % values.Count]), "Previous");
		var next = RoundButton("›", false, () => set(values[(idx + 1) % values.Count]), "Next");
		row.AddChild(prev);
		var v = Ui.Text($"{value}", Ui.TextStyle.Title);
		v.CustomMinimumSize = new Vector2(46, 0); v.HorizontalAlignment = HorizontalAlignment.Center;
		v.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(v);
		row.AddChild(next);
		var of = Ui.Text($"{idx + 1} of {values.Count}", Ui.TextStyle.Caption);
		of.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(of);
		return Labeled(label, row);
	}

	private void ColourPicked(int channel, int value)
	{
		// Writes the colour and remembers its channel, then updates the preview without rebuilding
		// the picker, so the picker keeps its state.
		_n.Colors[channel] = value;
		_colourChannel = channel;
		SyncPreview();
	}

	/// Pick a palette entry for a channel, scrolling it into view.
	public void SetColor(int channel, int value)
	{
		// When the picker is live, the change goes through it so its channel and selection show
		// it; otherwise the value is written straight through ColourPicked.
		if (_colourPicker != null && GodotObject.IsInstanceValid(_colourPicker) && _colourPicker.IsInsideTree())
		{
			if (_colourPicker.Channel != channel) _colourPicker.SelectChannel(channel);
			_colourPicker.Pick(value);
			ScrollToColour(_colourPicker);
		}
		else ColourPicked(channel, value);
	}

	private async void ScrollToColour(ColourPicker picker)
	{
		// New swatches must be laid out before they can be scrolled into view.
		for (var i = 0; i < 2; ++i) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// Everything is checked again because the step may have been rebuilt or left while
		// awaiting.
		if (GodotObject.IsInstanceValid(picker) &&
			picker.SelectedSwatch is { } swatch && _appearanceScroll is { } scroll &&
			GodotObject.IsInstanceValid(scroll))
			scroll.EnsureControlVisible(swatch);
	}

	/// Show a zone's palette without changing its value.
	public void SelectColourChannel(int channel)
	{
		// Without a live picker the channel is only remembered, and the next
		// BuildAppearanceControls opens on it.
		if (_colourPicker != null && GodotObject.IsInstanceValid(_colourPicker))
			_colourPicker.SelectChannel(channel);
		else
			_colourChannel = channel;
	}

	/// <summary>
	/// The head is set as given, without checking it against Heads().
	/// </summary>
	public void SetHead(int head) { _n.BodyParts[0] = head; Zoom(1f); RefreshPreview(); }

	public List<int> AvailableHeads => Heads();

	private void RenderDetails()
	{
		var card = new PanelContainer();
		card.AddThemeStyleboxOverride("panel", Styles.Card(16));
		_f.Content.AddChild(card);
		var box = Ui.VBox(12);
		card.AddChild(box);

		var grid = new GridContainer { Columns = 2 };
		grid.AddThemeConstantOverride("h_separation", 16); grid.AddThemeConstantOverride("v_separation", 10);
		box.AddChild(grid);
		// Builds a label and line edit pair. Required fields refresh the summary on each
		// keystroke, so the name shows there as it is typed.
		void field(string label, string value, Action<string> set, int max = 40, string placeholder = "", bool required = false)
		{
			var title = label + (required ? "  *" : "");
			var l = Ui.Text(title, Ui.TextStyle.Small, required ? Palette.Text : null);
			l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			l.CustomMinimumSize = new Vector2(96, 0);
			grid.AddChild(l);
			var le = new LineEdit { Text = value, CustomMinimumSize = new Vector2(340, 36), MaxLength = max, PlaceholderText = placeholder };
			le.TextChanged += t => { set(t); if (required) RenderSummary(); };
			grid.AddChild(le);
		}
		field("First name", _n.FirstName, t => _n.FirstName = t, placeholder: "Required", required: true);
		field("Last name", _n.LastName, t => _n.LastName = t, placeholder: "Optional");
		// While _n.Age is negative the box shows the race's default age (or 20 with no race) but
		// leaves _n.Age unset; text that does not parse sets it back to -1.
		field("Age", _n.Age < 0 ? (_model.Races.GetValueOrDefault(_n.Race)?.Int("age", 0) ?? 20).ToString() : _n.Age.ToString(),
			t => _n.Age = int.TryParse(t, out var a) ? a : -1, max: 4);
		field("Deity", _n.Deity, t => _n.Deity = t, max: 64, placeholder: "None");
		field("Subrace", _n.Subrace, t => _n.Subrace = t, max: 64, placeholder: "None");

		box.AddChild(Ui.Section("Description"));
		var desc = new TextEdit { Text = _n.Description, CustomMinimumSize = new Vector2(0, 170),
			WrapMode = TextEdit.LineWrappingMode.Boundary, PlaceholderText = "What others see when they examine your character." };
		desc.AddThemeFontOverride("font", Fonts.Reading);
		desc.AddThemeFontSizeOverride("font_size", 17);
		desc.TextChanged += () => _n.Description = desc.Text;
		box.AddChild(desc);

		SetDescription("Details", "Your character's name is how other players will know you. Deity, age and description are for role-play.");
	}

	public void SetName(string first, string last) { _n.FirstName = first; _n.LastName = last; Render(); }

	public void SetDetails(string deity, string description) { _n.Deity = deity; _n.Description = description; Render(); }

	private void RenderFinish()
	{
		var m = _model;
		var plan = _plan;
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_f.Content.AddChild(scroll);
		var box = Ui.VBox(14);
		box.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		scroll.AddChild(Ui.Pad(box, right: 12));
		((MarginContainer)box.GetParent()).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

		// A character sheet in miniature: portrait and name up top.
		var top = new PanelContainer();
		top.AddThemeStyleboxOverride("panel", Styles.Card(14));
		box.AddChild(top);
		var row = Ui.HBox(18);
		top.AddChild(row);
		var pic = new PanelContainer();
		pic.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.Accent, 1, 2, -1));
		// ChargenModel.Portrait may yield no texture, which leaves the frame empty.
		pic.AddChild(new TextureRect { Texture = ChargenModel.Portrait(Session.Content, PortraitResRef(), "l"), CustomMinimumSize = new Vector2(110, 142),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered });
		row.AddChild(pic);
		var text = Ui.VBox(8);
		text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		row.AddChild(text);
		text.AddChild(Ui.Text(_n.FullName.Length > 0 ? _n.FullName : "Unnamed hero", Ui.TextStyle.Heading));
		var al = m.Alignments.FirstOrDefault(a => a.LawChaos == _n.LawChaos && a.GoodEvil == _n.GoodEvil).Name;
		text.AddChild(Ui.Text($"{(_n.Gender == 1 ? "Female" : "Male")} {m.Races.GetValueOrDefault(_n.Race)?.Name}   ·   {al}" + (_n.Deity.Length > 0 ? "   ·   " + _n.Deity : ""),
			Ui.TextStyle.Secondary));
		var classRow = Ui.HBox(8);
		var cls = m.Classes.GetValueOrDefault(_n.Level.Class);
		classRow.AddChild(ClassChip(cls));
		text.AddChild(classRow);

		// Ability scores and derived stats.
		if (plan is { Abilities.Length: 6 })
		{
			var derived = Ui.HBox(8);
			// Hit points are the plan's hit die plus the constitution modifier (ability index 2),
			// at least 1. Example: a hit die of 6 with a -2 modifier gives 4; a hit die of 4 with
			// a -4 modifier would give 0 and is raised to 1.
			var hit = Math.Max(1, (plan.HitDie) + ChargenModel.Modifier(plan.Abilities[2]));
			foreach (var (label, val) in new[] { ("HP", hit.ToString()), ("BAB", ChargenModel.Signed(plan.Bab)),
				("FORT", ChargenModel.Signed(plan.Fortitude)), ("REF", ChargenModel.Signed(plan.Reflex)), ("WILL", ChargenModel.Signed(plan.Will)) })
				derived.AddChild(MiniStat(label, val));
			text.AddChild(derived);
		}
		if (plan is { Abilities.Length: 6 })
		{
			var stats = Ui.HBox(8);
			for (var i = 0; i < 6; ++i)
			{
				var v = plan.Abilities[i];
				var m2 = ChargenModel.Modifier(v);
				var cell = MiniStat(ChargenModel.AbilityShort[i], v.ToString(), ChargenModel.Signed(m2));
				cell.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				stats.AddChild(cell);
			}
			box.AddChild(stats);
		}

		// Proficiencies.
		var skills = _n.Level.Skills.Where(k => k.Value > 0).Select(k => ($"{m.SkillName(k.Key)} {k.Value}",
			m.Skills.GetValueOrDefault(k.Key)?.Icon ?? "")).ToList();
		ChipSection(box, "Skills" + (_plan is { SkillLeft: > 0 } p ? $"  ·  {p.SkillLeft} points saved" : ""), skills, "None");
		var granted = (IEnumerable<int>)_plan?.Granted ?? Array.Empty<int>();
		// Feats granted by the plan are joined with the player's picks, with duplicates removed.
		var feats = granted.Concat(_n.Level.Feats).Distinct().Select(f => (m.FeatName(f), m.Feats.GetValueOrDefault(f)?.Icon ?? "")).ToList();
		ChipSection(box, "Feats", feats, "None");
		var spells = _n.Level.Spells.SelectMany(k => k.Value).Select(s => (m.SpellName(s), m.Spells.GetValueOrDefault(s)?.Icon ?? "")).ToList();
		// Spells get a section only when there are some; an empty "" placeholder would show
		// nothing anyway.
		if (spells.Count > 0) ChipSection(box, "Spells", spells, "");

		var left = StepErrors(Step.Finish);
		if (left.Count > 0)
		{
			var note = new PanelContainer();
			note.AddThemeStyleboxOverride("panel", Styles.Box(new Color(Palette.Warning, 0.08f), 6, new Color(Palette.Warning, 0.4f), 1, 12, 8));
			// Repeated messages are merged and at most six are listed.
			var l = Ui.Text("Still to do:\n" + string.Join("\n", left.Distinct().Take(6).Select(x => "•  " + x)), Ui.TextStyle.Small, Palette.Warning);
			l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			l.CustomMinimumSize = new Vector2(380, 0);
			note.AddChild(l);
			box.AddChild(note);
		}
		SetDescription("Finish", "Check your character. \"Create character\" saves it to your vault and enters the game.");
	}

	private Control ClassChip(ChargenEntry cls)
	{
		var panel = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		panel.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.3f), 6, Palette.LineStrong, 1, 8, 3));
		var row = Ui.HBox(6);
		var icon = ChargenModel.Icon(Session.Content, cls?.Icon ?? "");
		if (icon != null)
			row.AddChild(new TextureRect { Texture = icon, CustomMinimumSize = new Vector2(22, 22),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered });
		row.AddChild(Ui.Text(cls?.Name ?? "", Ui.TextStyle.Strong, null, 14));
		row.AddChild(Ui.Text("1", Ui.TextStyle.Strong, Palette.AccentBright, 14));
		panel.AddChild(row);
		return panel;
	}

	private static PanelContainer MiniStat(string label, string value, string sub = null)
	{
		var p = new PanelContainer { CustomMinimumSize = new Vector2(64, 0) };
		p.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg2, 6, Palette.Line, 1, 8, 5));
		var v = Ui.VBox(0);
		var l = Ui.Text(label, Ui.TextStyle.Caption, Palette.TextSecondary, 10); l.HorizontalAlignment = HorizontalAlignment.Center; v.AddChild(l);
		var val = Ui.Text(value, Ui.TextStyle.Display, null, 20); val.HorizontalAlignment = HorizontalAlignment.Center; v.AddChild(val);
		if (sub != null) { var s = Ui.Text(sub, Ui.TextStyle.Caption, Palette.Accent); s.HorizontalAlignment = HorizontalAlignment.Center; v.AddChild(s); }
		p.AddChild(v);
		return p;
	}

	/// <summary>
	/// The empty placeholder is shown only when there are no items and the placeholder text is not
	/// blank.
	/// </summary>
	private void ChipSection(VBoxContainer box, string title, List<(string Name, string Icon)> items, string empty)
	{
		box.AddChild(Ui.Section(title));
		var flow = new HFlowContainer();
		flow.AddThemeConstantOverride("h_separation", 6); flow.AddThemeConstantOverride("v_separation", 6);
		box.AddChild(flow);
		if (items.Count == 0 && empty.Length > 0) flow.AddChild(Ui.Text(empty, Ui.TextStyle.Small, Palette.TextMuted));
		foreach (var (name, icon) in items)
		{
			var panel = new PanelContainer();
			panel.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg2, 6, Palette.Line, 1, 6, 3));
			var row = Ui.HBox(6);
			var tex = ChargenModel.Icon(Session.Content, icon);
			if (tex != null)
				row.AddChild(new TextureRect { Texture = tex, CustomMinimumSize = new Vector2(20, 20), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered });
			var label = Ui.Text(name, Ui.TextStyle.Small, Palette.Text); label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			row.AddChild(label);
			panel.AddChild(row);
			flow.AddChild(panel);
		}
	}

	/// <summary>
	/// Set while a chargen-create is outstanding, so Next stays disabled and cannot send it twice;
	/// chargen-result and Open clear it.
	/// </summary>
	bool _creating;
	public void Finish()
	{
		// The same checks as the Finish page's notes, so creation is refused while any of them is
		// listed.
		var errs = StepErrors(Step.Finish);
		if (errs.Count > 0) { _f.ShowErrors(errs); return; }
		_creating = true; _f.Next.Disabled = true;
		Session.Request("chargen-create", new { character = _n.ToJson() });
	}

	Step _step = Step.Gender;
	/// <summary>
	/// -1 matches no step, so the first StepHelp call always shows its text.
	/// </summary>
	Step _helpFor = (Step)(-1);
	(string, int) _describing;
	/// <summary>
	/// The part ("skills", "feats", "spells" or "all") the next chargen-plan should copy from its
	/// recommendation; null when no recommendation is pending.
	/// </summary>
	string _pendingAutoPart;
	List<Step> _shownSteps = new();
	string _previewKey = "";
	PreviewStage _stage;
	VBoxContainer _appearanceControls;
	ScrollContainer _appearanceScroll;
	ColourPicker _colourPicker;
	/// <summary>
	/// Survives control rebuilds and feeds the next ColourPicker.Create, so the chosen channel
	/// persists.
	/// </summary>
	int _colourChannel;
	readonly Dictionary<(string, int), (string Name, string Text)> _descCache = new();
	readonly List<(int Id, string ResRef)> _portraits = new();
	/// <summary>
	/// Head lists keyed by model prefix; see Heads.
	/// </summary>
	readonly Dictionary<string, List<int>> _headCache = new();
	/// <summary>
	/// ColorNames and ColorPalettes run parallel, one entry per colour channel 0 to 3, matching the
	/// four slots Defaults gives _n.Colors.
	/// </summary>
	private static readonly string[] ColorNames = { "Skin", "Hair", "Tattoo 1", "Tattoo 2" };
	private static readonly string[] ColorPalettes = { "pal_skin01", "pal_hair01", "pal_tattoo01", "pal_tattoo01" };
}
