/*
 * Builds a new character on the client and leaves every rule to the server: each change to the
 * in-memory NewCharacter is sent as a "chargen-validate" request, and OnNotify takes the replies.
 * A "chargen-plan" reply refreshes the level plan, the identity errors and the sheet, and applies
 * any pending recommendation. A "chargen-portraits" reply fills the portrait list, and
 * "chargen-result" either closes the panel or shows the errors. The main screen opens eight step
 * screens in a fixed order. Opening a step snapshots the character so Cancel can restore it, and
 * OK records how far the player has got, which decides which step buttons are enabled. Open must
 * come before anything else, and it blocks player input until Close; RefreshScreen is reassigned
 * by whichever screen is showing, so each reply redraws only that screen.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.CharGen;
using WelleDex.Client.Views;
using WelleDex.Game.Progression;
using WelleDex.Net;
using System.Text.Json;

namespace WelleDex.Client.UI.Classic.Creation;

/// <summary>The classic character creation panel over the shipped `cg_*` screens. One panel, full
/// window. Eight step buttons that unlock in order, a character sheet that fills in as you go, and
/// Play once every step is taken. OK/Cancel close the sub-screens, with Recommend in the corner.
///
/// The rules all live on the server; this panel sends the picks, asks for validation and shows
/// what comes back.</summary>
public partial class ClassicCharGen : CgFlow
{
    /// <summary>The gender values a character carries (0 male, 1 female) and the racialtypes row of
    /// Human, the race a new character starts as.</summary>
    private const int Male = 0, Female = 1, Human = 6;

    /// <summary>
    /// The character being edited. Reset and Abandon replace it as a whole, and ApplyClass and
    /// ChoosePackage replace its Level.
    /// </summary>
    private NewCharacter _n = new();
    /// <summary>
    /// The copy taken when a step screen opens. Abandon restores it and Taken drops it, so it is
    /// null whenever no step screen is open.
    /// </summary>
    private NewCharacter? _snapshot;
    /// <summary>
    /// The identity errors from the last plan reply, as code and message. Play refuses to create
    /// the character while any remain.
    /// </summary>
    private List<(string Code, string Message)> _identity = [];
    public NewCharacter Character => _n;
    /// <summary>
    /// The number of steps taken, from 0 to 8. Taken sets it to the step's index plus one rather
    /// than raising it, so retaking Race (index 1) after all eight leaves it at 2 and locks the
    /// later buttons again.
    /// </summary>
    private int _done;
    /// <summary>
    /// Raised by the main screen's Cancel after the panel has closed; a successful creation does
    /// not raise it.
    /// </summary>
    public System.Action? Cancelled;
    private LevelPlanView? _plan;
    /// <summary>
    /// The sheet object from the latest plan reply, cloned so it outlives the parsed document that
    /// is disposed at the end of the reply handler.
    /// </summary>
    private JsonElement? _record;
    public int StepsDone => _done;
    /// <summary>
    /// The base flow sees a level-one view of the new character.
    /// </summary>
    protected override LevelChoice Choice => _n.Level;
    protected override LevelPlanView? Plan => _plan;
    protected override int AssociateLevel => 1;
    /// <summary>
    /// Both properties return the same live array, so an edit to the scores shows through both.
    /// </summary>
    protected override int[] AbilitiesAfter => _n.Abilities;
    protected override int[] AbilitiesBefore => _n.Abilities;
    /// <summary>
    /// The race's six "adjust" values, or six zeros when there is no model, the race is unknown, or
    /// the array does not have exactly six entries.
    /// </summary>
    protected override int[] RacialAdjustments =>
        Model?.Races.GetValueOrDefault(_n.Race)?.Ints("adjust") is { Length: 6 } a ? a : new int[6];
    protected override JsonElement? Record => _record;
    /// <summary>
    /// The part ("skills", "feats", "all" and so on) that is waiting for the server's recommended
    /// picks. Recommend sets it, and the next plan reply that carries Auto consumes it.
    /// </summary>
    private string? _pendingAuto;
    /// <summary>
    /// Runs once after recommended picks have been copied in. The packages screen uses it to take
    /// its step only after the picks have arrived.
    /// </summary>
    private System.Action? _afterAuto;
    /// <summary>
    /// True from the moment chargen-create is sent until its result arrives. It keeps Play disabled
    /// so a second create is not sent.
    /// </summary>
    private bool _creating;
    private CgRecord? _mainRecord;
    private CreaturePreview? _preview;
    private bool _alignmentChosen;
    /// <summary>
    /// The ability whose next-point cost the abilities screen shows; -1 shows no cost.
    /// </summary>
    private int _abilitySelected = -1;

    /// <summary>
    /// Only builds the panel for a session; Open must still be called to show it and start a
    /// character.
    /// </summary>
    public static ClassicCharGen Create(ClientSession session) => new() { Session = session, Name = "ClassicCharGen" };

    private ColorRect? _black;

    public override void _Ready()
    {
        // The Stop mouse filter makes the backdrop swallow clicks meant for whatever lies beneath
        // the panel. It is added before base._Ready, so it is the first child and Godot draws it
        // beneath later children.
        _black = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Stop };
        _black.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_black);
        base._Ready();
    }

    public void Open()
    {
        Visible = true;
        _creating = false;
        // Moving the panel to the last place among its siblings makes it draw over them.
        GetParent()?.MoveChild(this, -1);
        PlayerInput.Blocked = true;
        // Reset needs the model. When the model has not arrived, the chargen-data reply reaches
        // OnModel, which resets the character because the panel is now visible.
        if (Model is null) Session.Request("chargen-data"); else Reset();
    }

    /// <summary>
    /// A model that arrives while the panel is hidden does not reset it; Open does that instead.
    /// </summary>
    protected override void OnModel() { if (Visible) Reset(); }

    private void Reset()
    {
        // Starts as male and as Human when the model has that race, otherwise the first race key,
        // or -1 when there are no races.
        _n = new NewCharacter
        {
            Gender = Male,
            Race = Model!.Races.ContainsKey(Human) ? Human : Model.Races.Keys.DefaultIfEmpty(-1).First(),
            BodyParts = CharacterFactory.DefaultBodyParts(),
        };
        // All six abilities start at the model's minimum, which is where the point-buy begins.
        _n.Abilities = Enumerable.Repeat(Model.AbilityMin, 6).ToArray();
        // Set after Gender because the default sound set is filtered by gender.
        _n.SoundSet = DefaultSoundSet();
        _done = 0;
        _plan = null;
        _record = null;
        // The validation reply fills the sheet later through RefreshScreen, which ShowMain points
        // at RefreshMain.
        Validate();
        ShowMain();
    }

    /// <summary>
    /// The first sound set whose "gender" matches the character's, in the dictionary's order, or -1
    /// when none matches or there is no model.
    /// </summary>
    private int DefaultSoundSet() => Model?.SoundSets.Values
        .Where(s => s.Int("gender", 0) == _n.Gender).Select(s => s.Id).DefaultIfEmpty(-1).First() ?? -1;

    /// <summary>
    /// Closing keeps the character as it is; the next Open starts a new one with Reset.
    /// </summary>
    public void Close()
    {
        Visible = false;
        ClosePopup();
        PlayerInput.Blocked = false;
    }

    /// <summary>
    /// Each validation sends the whole character. auto is true only while a Recommend is
    /// outstanding, which is how the server knows to return picks.
    /// </summary>
    protected override void Validate() =>
        Session.Request("chargen-validate", new { character = _n.ToJson(), auto = _pendingAuto is not null, recommended = true });

    protected override void Recommend(string part)
    {
        // Kept until the plan reply arrives, which copies the server's picks into only this part.
        _pendingAuto = part;
        // Asking again with an existing pick clears it first.
        if (part is "skills" or "all") _n.Level.Skills.Clear();
        if (part is "feats" or "all") _n.Level.Feats.Clear();
        if (part is "spells" or "all") _n.Level.Spells.Clear();
        // The reply is handled in OnNotify, where _pendingAuto is read.
        Validate();
    }

    protected override void OnNotify(NotifyMessage m)
    {
        base.OnNotify(m);
        // While the panel is hidden only chargen-data gets past this check, and the switch below
        // has no case for it, so a hidden panel ignores every reply handled here.
        if (!Visible && m.Kind != "chargen-data") return;
        switch (m.Kind)
        {
            case "chargen-plan":
                {
                    // The using declaration disposes the document at the end of this block, which
                    // is why the sheet element is cloned.
                    using var doc = JsonDocument.Parse(m.Json);
                    var e = doc.RootElement;
                    _plan = LevelPlanView.Parse(e.GetProperty("plan"));
                    _identity = e.GetProperty("identity").EnumerateArray()
                        .Select(i => (i.GetProperty("code").GetString() ?? "", i.GetProperty("message").GetString() ?? "")).ToList();
                    // Only an object is kept as the sheet; a missing sheet or any other kind of
                    // value clears the record.
                    _record = e.TryGetProperty("sheet", out var s) && s.ValueKind == JsonValueKind.Object ? s.Clone() : null;
                    // Picks are copied only when this panel asked for them. A plan with Auto that
                    // arrives with nothing pending is only displayed.
                    if (_plan.Auto is { } a && _pendingAuto is not null)
                    {
                        // The server's recommended picks, copied into the parts that were asked for.
                        var before = LevelChoice.FromJson(a);
                        // Pending is cleared before Validate, so the follow-up request goes out
                        // with auto false and does not ask for picks again.
                        var part = _pendingAuto; _pendingAuto = null;
                        var l = _n.Level;
                        if (part is "skills" or "all") l.Skills = before.Skills;
                        if (part is "feats" or "all") l.Feats = before.Feats;
                        if (part is "spells" or "all") l.Spells = before.Spells;
                        if (part is "school" or "all") l.School = before.School;
                        if (part is "domains" or "all") { l.Domain1 = before.Domain1; l.Domain2 = before.Domain2; }
                        if (part is "familiar" or "all") l.Familiar = before.Familiar;
                        if (part is "companion" or "all") l.Companion = before.Companion;
                        // Sends the character again so the server checks the picks that were just
                        // copied in.
                        Validate();
                        // Cleared before it is invoked, so the continuation runs once even though
                        // it validates again.
                        var then = _afterAuto; _afterAuto = null; then?.Invoke();
                    }
                    RefreshScreen?.Invoke();
                    break;
                }
            case "chargen-portraits":
                {
                    using var doc = JsonDocument.Parse(m.Json);
                    // Rebuilt from scratch on each reply; a portrait whose small ("s") texture
                    // cannot be loaded is left out of the list.
                    _portraits.Clear();
                    foreach (var p in doc.RootElement.GetProperty("portraits").EnumerateArray())
                    {
                        var r = p.GetProperty("resref").GetString() ?? "";
                        if (ChargenModel.Portrait(Session.Content, r, "s") is not null)
                            _portraits.Add((p.GetProperty("id").GetInt32(), r));
                    }
                    RefreshScreen?.Invoke();
                    break;
                }
            case "chargen-result":
                {
                    using var doc = JsonDocument.Parse(m.Json);
                    var r = doc.RootElement;
                    _creating = false;
                    // On success the panel closes. Otherwise at most the first four error messages
                    // are shown and Play becomes usable again.
                    if (r.GetProperty("ok").GetBoolean()) { Close(); break; }
                    var errors = r.GetProperty("errors").EnumerateArray().Select(e => e.GetProperty("message").GetString() ?? "").ToList();
                    ClassicPopup.Ok(this, A, string.Join("\n", errors.Take(4)), null);
                    RefreshScreen?.Invoke();
                    break;
                }
        }
    }

    // ------------------------------------------------------------ The main screen.

    private static readonly string[] MainTags =
        ["GenderButton", "RaceButton", "PortraitButton", "ClassButton", "AlignButton", "AbilitiesButton", "PackagesButton", "CustomizeButton"];

    public void ShowMain()
    {
        CurrentStep = null;
        var g = ShowScreen("cg_main");
        if (g is null) return;
        for (var i = 0; i < MainTags.Length; i++)
        {
            // The loop variable is copied for the closure. Without the copy, every button would
            // see the loop's final value, 8, which matches no step.
            var step = i;
            // MainTags is in the same order as MainStep, so an index casts straight to its step.
            On(MainTags[i], () => OpenMain((MainStep)step));
        }
        On("PlayButton", Play);
        On("ResetButton", () => { Reset(); });
        On("CancelButton", () => { Close(); Cancelled?.Invoke(); });

        // The sheet is placed at the screen's CharacterSheet node, or at a fixed offset from the
        // model origin when that node is missing.
        var pos = g.Node("CharacterSheet") ?? g.ModelOrigin + new Vector2(9, -221);
        _mainRecord = CgRecord.Create(A, pos, g.ModelOrigin.Y + 263 - 2);
        _mainRecord.CreationSaves = true;
        g.AddChild(_mainRecord);
        // While the main screen shows, replies redraw its buttons and sheet.
        RefreshScreen = RefreshMain;
        RefreshMain();
    }

    private void RefreshMain()
    {
        if (Screen is null || Model is null) return;
        for (var i = 0; i < MainTags.Length; i++)
        {
            var b = Btn(MainTags[i]);
            if (b is null) continue;
            // Steps above the count are locked, and the next one flashes. With a count of 3,
            // Gender through Class are enabled and Class flashes.
            b.Disabled = i > _done;
            b.ForcedState = i == _done ? "encouraged" : null; // Flash the next step
        }
        var play = Btn("PlayButton");
        // Play is enabled and flashing only once all eight steps are taken and no create request
        // is pending.
        if (play is not null) { play.Disabled = _done < MainTags.Length || _creating; play.ForcedState = _done >= MainTags.Length && !_creating ? "encouraged" : null; }
        if (_mainRecord is null) return;
        _mainRecord.Identity = IdentityLines();
        // The abilities appear once the Abilities step (index 5) is taken, and the portrait once
        // Portrait (index 2) is taken.
        _mainRecord.ShowAbilities = _done > 5;
        _mainRecord.Portrait = _done > 2 ? PortraitResRef() : "gui_po_nwnlogo_";
        _mainRecord.Fill(_record, _n.FullName);
    }

    /// <summary>The sheet's identity lines as the steps are taken: the race, with its alignment
    /// once that is chosen, then the class at level one.</summary>
    private string[] IdentityLines()
    {
        // The thresholds follow the step indexes: race after Race (1), class after Class (3), and
        // alignment after Alignment (4).
        var m = Model!;
        var lines = new List<string>();
        if (_done > 1)
        {
            var r = m.Races.GetValueOrDefault(_n.Race)?.Name ?? "";
            if (_done > 4) r += ", " + AlignmentName(_n.LawChaos, _n.GoodEvil);
            lines.Add(r);
        }
        if (_done > 3) lines.Add(m.ClassName(_n.Level.Class) + " (1)");
        return [.. lines];
    }

    /// <summary>
    /// Snaps the character's values to one of the nine rows, so any pair of numbers yields a name.
    /// </summary>
    private string AlignmentName(int lc, int ge) => A.Tlk(AlignmentRefs[AlignmentIndex(lc, ge)]);
    /// <summary>
    /// A portrait id is looked up in the server's list first. An id missing from that list gives
    /// the default tuple with a null File, which falls through to the portraits.2da row. An id
    /// below zero means a custom resref held in Portrait.
    /// </summary>
    private string PortraitResRef() =>
        _n.PortraitId >= 0 ? _portraits.FirstOrDefault(p => p.Id == _n.PortraitId).File ?? PortraitFromRow(_n.PortraitId) : _n.Portrait;

    // ------------------------------------------------------------ The steps.

    public void OpenMain(MainStep step)
    {
        // Every step screen opens with a fresh snapshot, so Cancel undoes only that visit.
        _snapshot = Clone(_n); // Undo reverts
        switch (step)
        {
            case MainStep.Gender: OpenGender(); break;
            case MainStep.Race: OpenRace(); break;
            case MainStep.Portrait: OpenPortrait(); break;
            case MainStep.Class: OpenClass(); break;
            case MainStep.Alignment: OpenAlignment(); break;
            case MainStep.Abilities: OpenAbilities(); break;
            case MainStep.Packages: OpenPackages(); break;
            case MainStep.Customize: OpenAppearance(); break;
        }
    }

    /// <summary>
    /// The copy is made by a round trip through the character's JSON form, ToJson then FromJson.
    /// </summary>
    private static NewCharacter Clone(NewCharacter n) => NewCharacter.FromJson(JsonSerializer.SerializeToElement(n.ToJson()));
    private void Taken(MainStep step)
    {
        // The snapshot is dropped, so a later Abandon cannot roll back a step that was taken.
        _done = (int)step + 1;
        _snapshot = null;
        Validate();
        ShowMain();
    }
    private void Abandon()
    {
        // Restores the character as it was when the step opened; with no snapshot the current
        // character stands.
        if (_snapshot is not null) _n = _snapshot;
        _snapshot = null;
        Validate();
        ShowMain();
    }

    private void WireMain(MainStep step, Func<bool>? canTake = null)
    {
        // A null condition means OK always takes the step; otherwise OK does nothing while the
        // condition is false.
        On("OkButton", () => { if (canTake?.Invoke() ?? true) Taken(step); });
        On("CancelButton", Abandon);
        // Recommend is hidden only when the model explicitly says recommendations are off.
        if (Model?.Recommended == false) { var r = Btn("RecommendButton"); if (r is not null) r.Visible = false; }
    }

    /// <summary>Shows the outstanding errors, or asks the server to create the character.</summary>
    private void Play()
    {
        if (_done < MainTags.Length || _creating) return;
        // Identity errors and plan errors are merged with duplicates removed, and at most four are
        // shown.
        var errors = _identity.Select(e => e.Message).Concat(_plan?.Errors.Select(e => e.Item2) ?? [])
            .Distinct().ToList();
        if (errors.Count > 0) { ClassicPopup.Ok(this, A, string.Join("\n", errors.Take(4)), null); return; }
        // Set and drawn before the request goes out, so Play greys out at once.
        _creating = true;
        RefreshMain();
        Session.Request("chargen-create", new { character = _n.ToJson() });
    }

    /// <summary>
    /// The levelling screens reached through Configure finish here: completing them takes the
    /// Packages step, and cancelling restores the snapshot.
    /// </summary>
    protected override void LevelStepsDone() => Taken(MainStep.Packages);
    protected override void LevelStepsCancelled() => Abandon();

    /// <summary>The `School` column of the chosen package, zero when it is missing or negative.</summary>
    protected override int PackageSchool() => Session.Content?.Resources.TwoDA("packages").GetInt(_n.Level.Package, "School", 0) is { } s && s >= 0 ? s : 0;

    /// <summary>
    /// Reads the chosen package's Associate column; a missing or negative value gives 0.
    /// </summary>
    protected override int DefaultAssociate(bool companion)
    {
        var associate = Session.Content?.Resources.TwoDA("packages").GetInt(_n.Level.Package, "Associate", -1) ?? -1;
        return associate < 0 ? 0 : associate;
    }

    private void OpenAppearance()
    {
        // OK on this screen moves on to the character info screen rather than taking a step; the
        // Customize step is taken there.
        var p = ShowScreen("cg_appearance");
        if (p is null || Model is null) return;
        On("OkButton", OpenCharInfo);
        On("CancelButton", Abandon);
        // The step handlers index BodyParts[0], so an empty array is refilled first.
        if (_n.BodyParts.Length == 0) _n.BodyParts = CharacterFactory.DefaultBodyParts();
        if (p.Get<GuiModelView>("ModelViewer") is { } viewer)
        {
            // The preview fills the box between the viewer's CharModel (bottom-left) and
            // CharModelTop (top-right) nodes. Without them it is inset by 3: a 200 by 300 viewer
            // gives a box at (3,3) that is 194 by 294.
            var bl = viewer.Node("CharModel") ?? new Vector2(3, viewer.Size.Y - 3);
            var tr = viewer.Node("CharModelTop") ?? new Vector2(viewer.Size.X - 3, 3);
            var look = new Rect2(viewer.Position + new Vector2(bl.X, tr.Y), new Vector2(tr.X - bl.X, bl.Y - tr.Y));
            _preview = new CreaturePreview { Content = Session.Content, Position = look.Position, Size = look.Size, Stretch = true, Zoom = 0 };
            p.AddChild(_preview);
        }
        // The plain row buttons become creation buttons.
        foreach (var b in new[] { "HeadButton", "TattooButton", "BodyButton", "ClothingButton", "SkinButton", "HairButton", "TattooColButton" })
            if (Btn(b) is { } old and not CgButton) CgButton.From(old);

        var heads = Heads();
        // Reloads the head list, finds the current head (index 0 when it is absent), and steps
        // with wraparound. With heads [1,2,5] and head 5, a step of +1 gives (2+1+3)%3=0, which is
        // head 1.
        buttons("HeadButton", d => { heads = Heads(); var i = Math.Max(0, heads.IndexOf(_n.BodyParts[0])); _n.BodyParts[0] = heads[(i + d + heads.Count) % heads.Count]; });
        // Either arrow toggles the tattoo parts together: all of them become 1 when part 2 is
        // currently 2, and 2 otherwise.
        buttons("TattooButton", d => { var on = _n.BodyParts.Length > 2 && _n.BodyParts[2] == 2 ? 1 : 2;
            foreach (var i in new[] { 2, 7, 8, 9, 10, 13, 14, 15, 16 }) if (i < _n.BodyParts.Length) _n.BodyParts[i] = on; });
        // Steps through the sorted phenotype keys with wraparound. The heads are then reloaded,
        // and a head that does not exist for the new phenotype is replaced by the first one
        // available.
        buttons("BodyButton", d => {
            var phenos = Model.Phenotypes.Keys.OrderBy(x => x).ToList();
            if (phenos.Count == 0) return;
            var i = Math.Max(0, phenos.IndexOf(_n.Phenotype));
            _n.Phenotype = phenos[(i + d + phenos.Count) % phenos.Count];
            heads = Heads(); if (!heads.Contains(_n.BodyParts[0])) _n.BodyParts[0] = heads[0];
        });
        buttons("ClothingButton", _ => { });
        // The channel indexes both PaletteTextures or PaletteModels and _n.Colors: 0 is skin, 1 is
        // hair, and 2 and 3 are the two tattoo colours.
        Swatch("SkinButton", "button1", "ctl_cg_btn_colw", 0);
        Swatch("HairButton", "button1", "ctl_cg_btn_colw", 1);
        Swatch("TattooColButton", "button1", "ctl_cg_btn_col", 2);
        Swatch("TattooColButton", "button2", "ctl_cg_btn_col", 3);

        // On this screen a refresh only redraws the swatches, which read their colours through
        // their Value callbacks.
        RefreshScreen = () => { foreach (var s in p.FindChildren("*", "", recursive: true, owned: false).OfType<CgSwatch>()) s.QueueRedraw(); };
        ShowLook();
    }

    /// <summary>Adds the left and right step buttons to a row, at the row's button1 and button2
    /// nodes; each steps the choice and refreshes the preview.</summary>
    private void buttons(string tag, Action<int> step)
    {
        // The arrows go at the row model's button1 and button2 nodes, or otherwise at 77% and 88%
        // of the row's width, 4 up from the bottom. A 300 by 20 row gives (231,16) and (264,16).
        if (Btn(tag) is not { } row) return;
        Godot.Vector2 arrowAt(string n, float fx) =>
            row.Model?.Node(n) is { } at ? at + row.Origin : new Godot.Vector2(row.Size.X * fx, row.Size.Y - 4);
        var l = CgButton.Make(A, "ctl_cg_btn_left", "");
        l.PlaceOrigin(arrowAt("button1", 0.77f));
        l.Pressed += () => { step(-1); ShowLook(); };
        row.AddChild(l);
        var rt = CgButton.Make(A, "ctl_cg_btn_right", "");
        rt.PlaceOrigin(arrowAt("button2", 0.88f));
        rt.Pressed += () => { step(1); ShowLook(); };
        row.AddChild(rt);
    }

    public bool PressSwatch(int channel)
    {
        // Emitting Pressed on the first swatch of the channel opens its palette as a click would.
        // It returns false when the current screen has no such swatch.
        var push = Screen?.FindChildren("*", "", recursive: true, owned: false).OfType<CgSwatch>().FirstOrDefault(s => s.Channel == channel);
        if (push is null) return false;
        push.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    public void PickColour(int channel, int value)
    {
        _n.Colors[channel] = value;
        ClosePopup();
        // The palette veils are children of the panel rather than popups, so they are freed here
        // separately from ClosePopup.
        foreach (var veil in GetChildren(false).OfType<Control>().Where(c => c.Name == "PopupVeil")) veil.QueueFree();
        ShowLook();
        RefreshScreen?.Invoke();
    }

    /// <summary>Picks the first portrait on offer.</summary>
    public void PickFirstPortrait()
    {
        if (_portraits.Count == 0) return;
        // Clearing the custom resref lets the portrait id take effect.
        _n.PortraitId = _portraits[0].Id; _n.Portrait = "";
        RefreshScreen?.Invoke();
    }

    private void Swatch(string tag, string node, string model, int channel)
    {
        if (Btn(tag) is not { } button) return;
        var s = new CgSwatch
        {
            Assets = A, Name = "CgSwatch", Channel = channel,
            Texture_ = PaletteTextures[channel],
            Value = () => _n.Colors[channel],
        };
        s.Model = A.Model(model);
        // Placed at the button's node, or otherwise 74 pixels in from the right and 4 up from the
        // bottom.
        s.PlaceOrigin(button.Model?.Node(node) is { } at ? at + button.Origin : new Godot.Vector2(button.Size.X - 74, button.Size.Y - 4));
        s.Pressed += () => ColourPopup(s, channel);
        button.AddChild(s);
    }

    /// <summary>The palette grid over the swatch, sixteen colours to a row; a click picks a colour,
    /// and any click closes it.</summary>
    private void ColourPopup(CgSwatch swatch, int channel)
    {
        ClosePopup();
        // The veil covers the whole window, so a click outside the palette lands on it and closes
        // it.
        var veil = new Control { MouseFilter = Control.MouseFilterEnum.Stop, Name = "PopupVeil" };
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(veil);
        var grid = GuiModelView.Create(A, PaletteModels[channel]);
        veil.AddChild(grid);
        var at = swatch.GetGlobalTransformWithCanvas().Origin - GetGlobalTransformWithCanvas().Origin;
        // The palette's bottom edge is lined up with the swatch's bottom edge, and the position is
        // floored to whole pixels.
        grid.Position = (at + new Vector2(0, swatch.Size.Y - grid.Size.Y)).Floor();
        grid.MouseFilter = Control.MouseFilterEnum.Stop;
        grid.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
            {
                // Each cell is 16 pixels. A click at (40,20) is column 2, row 1, which gives
                // colour 1*16+2=18; the check keeps the column between 0 and 15, the index below
                // 256 and the click inside the grid.
                var col = (int)(mb.Position.X / 16);
                var row = (int)(mb.Position.Y / 16);
                if (col is >= 0 and < 16 && row >= 0 && (row * 16 + col) < 256 && mb.Position.Y < grid.Size.Y)
                {
                    _n.Colors[channel] = row * 16 + col;
                    ClassicSounds.Play(A, "gui_select");
                    ShowLook();
                    RefreshScreen?.Invoke();
                }
                // Any left click on the grid closes it, even a click that falls outside a cell.
                ClosePopupVeil(veil);
            }
        };
        // The veil closes on a press of any mouse button.
        veil.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) ClosePopupVeil(veil); };
    }

    /// <summary>
    /// Both the grid and the veil handlers free the same veil, so the check skips a veil that is
    /// already gone.
    /// </summary>
    private void ClosePopupVeil(Control veil) { if (GodotObject.IsInstanceValid(veil)) veil.QueueFree(); }

    /// <summary>
    /// The portraits last received from the server, for the race and gender recorded below; (-1,-1)
    /// makes the first visit request them.
    /// </summary>
    private readonly List<(int Id, string File)> _portraits = [];
    private (int Race, int Gender) _portraitsFor = (-1, -1);

    /// <summary>
    /// Head lists keyed by model prefix, kept for the panel's lifetime.
    /// </summary>
    private readonly Dictionary<string, List<int>> _heads = [];

    /// <summary>The head numbers that have a model for this appearance, gender and phenotype,
    /// cached by model prefix.</summary>
    private List<int> Heads()
    {
        // Without content there is a single head, 1.
        if (Session.Content is not { } c) return [1];
        // An explicit appearance wins. Otherwise the race's "appearance" column is used, which is
        // 0 when the race lacks it and 6 when there is no model or no race.
        var a = _n.Appearance >= 0 ? _n.Appearance :
            Model?.Races.GetValueOrDefault(_n.Race)?.Int("appearance", 0) ?? 6;
        var race = c.Resources.TwoDA("appearance").Get(a, "RACE").ToLowerInvariant();
        // A male character with RACE "d" and phenotype 2 gets the prefix "pmd2_head", so a model
        // "pmd2_head012" counts as head 12.
        var prefix = $"p{(_n.Gender == Female ? 'f' : 'm')}{race}{_n.Phenotype}_head";
        if (_heads.TryGetValue(prefix, out var cached)) return cached;
        List<int> sets = [.. c.Resources.All((ushort)WelleDex.Aurora.Resources.ResType.Mdl)
            .Select(k => k.ResRef.ToLowerInvariant())
            .Where(r => r.StartsWith(prefix) && int.TryParse(r[prefix.Length..], out _))
            .Select(r => int.Parse(r[prefix.Length..])).Distinct().OrderBy(x => x)];
        // An empty list becomes [1], so the cycling code and heads[0] always have an entry.
        if (sets.Count == 0) sets.Add(1);
        return _heads[prefix] = sets;
    }

    /// <summary>Shows the character on the preview, wearing the model's clothing when it has some.</summary>
    private void ShowLook()
    {
        // The preview belongs to the appearance screen and may already be freed once another
        // screen has replaced it.
        if (_preview is null || !GodotObject.IsInstanceValid(_preview) || Model is null) return;
        var look = new Appearance
        {
            Type = _n.Appearance >= 0 ? _n.Appearance : Model.Races.GetValueOrDefault(_n.Race)?.Int("appearance", 0) ?? 6,
            Gender = (byte)_n.Gender, Phenotype = (byte)_n.Phenotype,
            BodyParts = _n.BodyParts.Select(x => (ushort)Math.Max(0, x)).ToArray(),
            Colors = _n.Colors.Select(c => (byte)c).ToArray(),
            Wings = _n.Wings, Tail = _n.Tail,
        };
        // A clothing item is added only when the model's "clothing" value is an object. Arrays
        // missing from it become empty, and colours are clamped to 0 through 255.
        if (Model.Raw("clothing") is { } clothing)
        {
            int[] Ints(string n) => clothing.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Select(x => x.GetInt32()).ToArray() : [];
            if (clothing.ValueKind == JsonValueKind.Object)
                look.Equipment.Add(new ItemVisual
                {
                    Slot = clothing.GetProperty("slot").GetInt32(), BaseItem = clothing.GetProperty("baseItem").GetInt32(),
                    ModelParts = Ints("modelParts").Select(x => (ushort)Math.Max(0, x)).ToArray(),
                    Colors = Ints("colors").Select(x => (byte)Math.Clamp(x, 0, 255)).ToArray(),
                    ArmorParts = Ints("armorParts").Select(x => (ushort)Math.Max(0, x)).ToArray(),
                });
        }
        _preview.Show(look);
    }

    // ------------------------------------------------------------ Name, age, description, soundset.

    private void OpenCharInfo()
    {
        var p = ShowScreen("cg_char_info");
        if (p is null || Model is null) return;
        var race = Model.Races.GetValueOrDefault(_n.Race);
        // Defaults are filled only when the fields are empty: a generated name, the race's "age"
        // (20 without a race), and the race's biography.
        if (_n.FirstName.Length == 0) GenerateName();
        if (_n.Age < 0) _n.Age = race?.Int("age", 0) ?? 20;
        if (_n.Description.Length == 0) _n.Description = race?.Str("biography") ?? "";

        // Hides the list's scroll bar and every child except the frame, then lays a single-line
        // edit limited to max characters over it.
        LineEdit? Field(string tag, int max)
        {
            if (p.Get<GuiList>(tag) is not { } box) return null;
            box.Bar.Visible = false;
            foreach (var child in box.GetChildren(false).OfType<Control>())
                if (child != box.Frame) child.Visible = false;
            return CgEdit.Over(A, p, box, max);
        }
        var first = Field("FirstNameEdit", 40);
        var last = Field("LastNameEdit", 40);
        var age = Field("AgeEdit", 4);
        if (first is not null) { first.Text = _n.FirstName; first.TextChanged += t => _n.FirstName = t; }
        if (last is not null) { last.Text = _n.LastName; last.TextChanged += t => _n.LastName = t; }
        // Text that is not a number stores -1, so the next visit fills the age from the race
        // again.
        if (age is not null) { age.Text = _n.Age.ToString(); age.TextChanged += t => _n.Age = int.TryParse(t, out var a) ? a : -1; }
        if (p.Get<GuiList>("DescEdit") is { } desc)
        {
            desc.Bar.Visible = false;
            foreach (var c in desc.GetChildren(false).OfType<Control>())
                if (c != desc.Frame) c.Visible = false;
            var box = CgEdit.Area(A, p, desc);
            box.Text = _n.Description;
            box.TextChanged += () => _n.Description = box.Text;
        }
        var sets = CgList.Attach(p, "SoundSetEdit");
        var rows = new Dictionary<int, CgButton>();
        // Only sound sets matching the character's gender are listed, in id order. Pressing one
        // selects it and moves the highlight.
        foreach (var s in Model.SoundSets.Values.Where(s => s.Int("gender", 0) == _n.Gender).OrderBy(s => s.Id))
        {
            var id = s.Id;
            var b = CgButton.Make(A, "ctl_cg_btn_snds", s.Name);
            b.Pressed += () => { _n.SoundSet = id; foreach (var (n, x) in rows) x.Selected = n == id; };
            rows[id] = b;
            sets?.Add(b);
        }
        foreach (var (n, b) in rows) b.Selected = n == _n.SoundSet;

        On("RandomButton", () =>
        {
            GenerateName();
            if (first is not null) first.Text = _n.FirstName;
            if (last is not null) last.Text = _n.LastName;
        });
        // The deity text is trimmed and limited to 64 characters.
        On("DeityButton", () => ClassicPopup.Edit(this, A, A.Tlk(8156), _n.Deity, t => _n.Deity = t.Trim(), null, 64));

        On("OkButton", () =>
        {
            _n.FirstName = _n.FirstName.Trim(); _n.LastName = _n.LastName.Trim();
            if (_n.FirstName.Length == 0) return; // Nothing entered, so nothing taken
            // Customize is the last step, so this sets the count to 8 and enables Play.
            Taken(MainStep.Customize);
        });
        On("CancelButton", Abandon);
    }

    private void GenerateName()
    {
        // The race's name syllables, when the model has them.
        List<string> prefix = Model?.Races.GetValueOrDefault(_n.Race)?.Raw.TryGetProperty("nameGen", out var p) == true
            ? p.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : [];
        // The name comes from CgNames, based on the content, these syllables and the gender.
        var (first, last) = CgNames.Character(A.Content, prefix, _n.Gender);
        _n.FirstName = first;
        _n.LastName = last;
    }

    /// <summary>The portrait resref of a `portraits.2da` row, empty when the row has none.</summary>
    private string PortraitFromRow(int row)
    {
        var res = Session.Content?.Resources.TwoDA("portraits").Get(row, "BaseResRef");
        // Returns "po_" plus the row's BaseResRef in lower case, or an empty string when the row
        // has no value.
        return res is { Length: > 0 } ? "po_" + res.ToLowerInvariant() : "";
    }

}
