/*
 * Plays a loaded module unattended for a fixed time budget and writes what happened, including
 * problems it sees, into a PlaytestReport, a log and screenshots under OutDir. Session events for
 * dialogue, notifications, area loads and chat update fields that the polling loop reads. Run
 * calls Step every quarter second: Step calls Watch, then deals with death, dialogue, open
 * windows, cutscenes and pending instructions, and only then lets Choose pick a scored goal for
 * Pursue or falls back to Wander. Watch drains the log into Classify and checks timers for
 * loading, missing control, black screens, stuck movement and dialogue mismatches, each turned
 * into a Bug recorded once per key. The memory of what was tried (_attempts, _done, _locked,
 * _unreachable) is partly cleared on every area load and by Changed whenever a journal step or new
 * dialogue line appears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Game;
using WelleDex.Game.Areas;
using static WelleDex.Game.Areas.Walkmesh;
using WelleDex.Game.Combat;
using WelleDex.Game.Conversations;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.WorldObjects;
using WelleDex.Net;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Client.Playtest;

/// <summary>
/// Plays the module on its own the way a tester would: talks to everyone, picks up and uses what it
/// finds, fights what is hostile, picks locks, takes exits and walks each conversation through its
/// replies. Problems are recorded with the message log, a screenshot and whatever was happening.
/// </summary>
public partial class Autopilot : Node
{
    /// <summary>
    /// Root folder for log.txt, the report and the shots subfolder; _Ready creates both folders
    /// before anything is written.
    /// </summary>
    public string OutDir = "out/playtest";
    /// <summary>
    /// Time budget; Run stops once Now passes start plus Minutes * 60 seconds, so 20 gives 1200 s
    /// of play after control is gained.
    /// </summary>
    public double Minutes = 20;
    /// <summary>
    /// When set, Run sends "/god" once in the game and Step checks every 20 s that the creature is
    /// still immortal.
    /// </summary>
    public bool God;
    /// <summary>
    /// Only the last path segment, without extension and after trailing slashes are trimmed,
    /// becomes the report's module name.
    /// </summary>
    public string ModulePath = "";
    public string Character = "";
    /// <summary>
    /// Has to be assigned before the node enters the tree, because _Ready subscribes to
    /// Host.Session straight away.
    /// </summary>
    public PlaytestHost Host = null!;

    /// <summary>
    /// Shared sink for all messages; Godot log lines and console output are routed here in _Ready,
    /// and Watch drains it into Classify.
    /// </summary>
    readonly PlaytestLog _log = new();
    PlaytestReport _report = new();
    /// <summary>
    /// Fixed seed, so Wander draws the same sequence of random triangles when the walkmesh and the
    /// order of calls are the same.
    /// </summary>
    readonly Random _rng = new(1234);
    /// <summary>
    /// Counts screenshots taken; Shot returns null once it reaches MaxShots.
    /// </summary>
    int _shots;
    const int MaxShots = 300;
    /// <summary>
    /// Set only by Finish; it ends the main loop, stops the frame checks in _Process and makes a
    /// second Finish return at once.
    /// </summary>
    bool _finished;

    // Dialogue currently on screen.
    DialogMessage? _dialog;
    /// <summary>
    /// Raised on every dialogue message, including endings; callers keep a copy and compare it
    /// later to learn whether a new line arrived in between.
    /// </summary>
    int _dialogSeq;
    /// <summary>
    /// Converse waits until one second has passed since this time before replying.
    /// </summary>
    double _dialogAt;
    /// <summary>
    /// Only changes are recorded; while set, Step takes no goals and Watch reports a cutscene
    /// lasting over 90 s.
    /// </summary>
    bool _cutscene;
    string _cutsceneArea = "";
    double _cutsceneSince;
    /// <summary>
    /// Set by a "fade" notify; Step holds still for up to 15 s after a fade to black, and Watch
    /// counts it as a black screen.
    /// </summary>
    bool _fadedBlack;
    double _fadedSince;
    /// <summary>
    /// Set by a death notify and cleared by Step after it asks for a respawn.
    /// </summary>
    bool _deathPanel;

    // Where we are.
    string _areaResRef = "";
    /// <summary>
    /// Time of the latest area load; Choose and ChooseExit measure the area's age from it, and
    /// _Process ignores the first 4 s after it.
    /// </summary>
    double _areaSince;
    /// <summary>
    /// Start of the slice of time not yet added to _area.Seconds; OnAreaLoaded and SaveReport add
    /// the slice and move this forward so no second is counted twice.
    /// </summary>
    double _areaClock;
    /// <summary>
    /// Raised on every area load; a copy taken before an action tells Follow, FightGoal and
    /// AreaShot that the area changed meanwhile.
    /// </summary>
    int _areaSeq;
    PlaytestArea? _area;
    int _journalEpoch;
    /// <summary>
    /// Set when closable windows are first seen; HandleWindows leaves them for 3 s and then closes
    /// them all and clears this.
    /// </summary>
    double? _windowsOpenSince;
    double _godCheck;
    /// <summary>
    /// When the current move order started; Watch reports being stuck once both this and the last
    /// real movement are over 60 s old.
    /// </summary>
    double? _wantsToMoveSince;
    /// <summary>
    /// Counts wanders over the whole run, not per area, and drives the dead-end check in Wander.
    /// </summary>
    int _wanders;

    // What we have tried.
    readonly Dictionary<uint, int> _attempts = new();
    /// <summary>
    /// Objects that need no more attention for now; Changed clears it, so they come back after a
    /// new journal step or a dialogue with new lines.
    /// </summary>
    readonly HashSet<uint> _done = new();
    /// <summary>
    /// Objects whose lock could not be picked; skipped only while StillLocked still holds, and
    /// cleared by Changed, a new key or a journal step.
    /// </summary>
    readonly HashSet<uint> _locked = new();
    /// <summary>
    /// How many times each object proved locked; ChooseExit skips a locked door exit once it
    /// reaches 2, until a journal step or a new key clears it.
    /// </summary>
    readonly Dictionary<uint, int> _lockedTimes = new();
    /// <summary>
    /// Conversations begun per owner; Choose stops offering a creature as a talk goal after 12.
    /// </summary>
    readonly Dictionary<uint, int> _talks = new();
    /// <summary>
    /// Door detours made for each target; Pursue makes at most 2 before the target is marked
    /// unreachable.
    /// </summary>
    readonly Dictionary<uint, int> _doorRetries = new();
    /// <summary>
    /// Cleared on every area load and whenever a door goal is opened, so targets behind a door are
    /// tried again.
    /// </summary>
    readonly HashSet<uint> _unreachable = new();
    /// <summary>
    /// Keyed "from&gt;to"; each use lowers that exit's score in ChooseExit by 25.
    /// </summary>
    readonly Dictionary<string, int> _exitsTaken = new();
    readonly HashSet<string> _visitedAreas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest first and at most 24 long; replaced by words from each journal step and prepended to
    /// by direction names from dialogue.
    /// </summary>
    readonly List<string> _keywords = new();
    readonly HashSet<string> _notifyKinds = new();
    /// <summary>
    /// Count of key-like items in the pack; -1 until the first count, so the first count never
    /// reads as a key being picked up.
    /// </summary>
    int _packCount = -1;
    /// <summary>
    /// Chat lines per speaker; WeaponTrial watches the instructor's count and stops as soon as it
    /// changes.
    /// </summary>
    readonly Dictionary<uint, int> _chatFrom = new();
    /// <summary>
    /// Set by Follow when an area change ends a goal, and used by Pursue to build the key for the
    /// exit just taken.
    /// </summary>
    string _previousArea = "";
    readonly HashSet<string> _deadEndReported = new();
    readonly Dictionary<uint, int> _picks = new();
    /// <summary>
    /// Keyed by line hash, "|" and reply text, across all conversations, so a reply taken once
    /// stays taken when the same line is met again.
    /// </summary>
    readonly Dictionary<string, int> _repliesTaken = new();
    /// <summary>
    /// Hashes of every line ever seen; a conversation that adds none to it is treated as having
    /// nothing new.
    /// </summary>
    readonly HashSet<string> _seenLines = new();
    /// <summary>
    /// How often each speaker gave each instruction; Converse queues it only for the first three
    /// times.
    /// </summary>
    readonly Dictionary<string, int> _lessons = new();
    /// <summary>
    /// Latest rest state from a notify about the controlled creature; FollowInstruction empties it
    /// before resting and waits for it to change.
    /// </summary>
    string _restState = "";
    /// <summary>
    /// Bookkeeping for the conversation in progress: Visits counts how often each line hash came
    /// up, and Stale counts the visits where every reply was an ending, a repeat or already taken.
    /// </summary>
    sealed class ConvoState
    {
        public required PlaytestConversation Record;
        public int Steps, NewLines;
        public double Started;
        public uint Owner;
        public readonly Dictionary<string, int> Visits = new();
        public readonly Dictionary<string, int> Stale = new();
    }
    /// <summary>
    /// Null between conversations; BeginConvo creates it on the first line and EndConvo clears it
    /// when the server ends the conversation.
    /// </summary>
    ConvoState? _convo;

    // What a line of dialogue asked us to do, and who asked.
    (string What, uint Instructor, string Name)? _instruction;
    /// <summary>
    /// The instructor last served; Choose adds 100 to its talk score so the bot goes back to it
    /// next.
    /// </summary>
    uint _talkNext;

    // Stuck detection.
    double _lastMoved;
    Vector3 _lastPos;
    /// <summary>
    /// Each holds the time the condition began, or -1 while it does not hold; Watch reports once
    /// the gap passes its own limit.
    /// </summary>
    double _loadingSince = -1, _noControlSince = -1, _blackSince = -1, _dialogMismatchSince = -1;
    double _lastLumaAt;
    /// <summary>
    /// Starts fully lit so nothing counts as black before Luma has run for the first time.
    /// </summary>
    float _luma = 1f;

    // Frames left out of the frame-time check after a screenshot.
    int _skipFrames;
    /// <summary>
    /// Keys of problems already recorded; Bug adds to it and later sightings only raise the count.
    /// </summary>
    readonly HashSet<string> _bugKeys = new();
    double _sinceAreaLoad;

    enum GoalKind { Fight, Talk, Loot, Use, Door, PickUp, Exit }
    /// <summary>
    /// Outcome of Follow: Done when the player came to rest near enough, DialogOpened and
    /// AreaChanged when those events cut it short, Unreachable and TimedOut when it gave up.
    /// </summary>
    enum Outcome { Done, DialogOpened, AreaChanged, Unreachable, TimedOut }
    /// <summary>
    /// The highest Score wins in Choose; Why is only written to the log and the exit bug text.
    /// </summary>
    sealed record Goal(GoalKind Kind, GameObject Target, double Score, string Why);

    /// <summary>
    /// Output folders and log sinks come first so that everything after is captured; the session
    /// events are subscribed before Run starts, and Run is left running without being awaited.
    /// </summary>
    public override void _Ready()
    {
        Directory.CreateDirectory(OutDir);
        Directory.CreateDirectory(Path.Combine(OutDir, "shots"));
        _log.OpenFile(Path.Combine(OutDir, "log.txt"));
        // Godot's own log lines go into _log too, which is how engine errors and warnings reach
        // Classify.
        OS.AddLogger(new PlaytestLog.GodotSink { Log = _log });
        // Console output still goes to the old writer and is copied into _log as well.
        Console.SetOut(new PlaytestLog.ConsoleTee(Console.Out, _log));

        _report = new PlaytestReport
        {
            Module = Path.GetFileNameWithoutExtension(ModulePath.TrimEnd('/', '\\')),
            Character = Character.Length > 0 ? Character : "(selection screen)",
            Started = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            GodMode = God,
        };
        // Mutes audio bus 0, the first bus, for the whole run.
        AudioServer.SetBusMute(0, true);

        Host.Session.DialogReceived += OnDialog;
        Host.Session.NotifyReceived += OnNotify;
        Host.Session.AreaLoaded += OnAreaLoaded;
        // Unnamed speakers and the controlled creature itself are not counted, so WeaponTrial only
        // reacts to chat from someone else.
        Host.Session.ChatReceived += m =>
        {
            _log.Add("chat", m.SpeakerName + ": " + m.Text);
            if (m.SpeakerName.Length > 0 && m.Speaker != Host.Session.ControlledId)
                _chatFrom[m.Speaker] = _chatFrom.GetValueOrDefault(m.Speaker) + 1;
        };
        GD.Print($"[playtest] {ModulePath} for {Minutes} min, report in {OutDir}");
        // Run catches its own exceptions, so the task is dropped on purpose here.
        _ = Run();
    }

    /// <summary>
    /// All timing in this class uses this clock, in seconds.
    /// </summary>
    double Now => _log.Now;

    GameServer? Server => Host.Server();
    World? World => Server?.World;
    /// <summary>
    /// Null when there is no server, no world, or no creature with the controlled id.
    /// </summary>
    Creature? Me => World?.Get<Creature>(Host.Session.ControlledId);
    ObjectView? MyView => Host.Session.Controlled;

    /// <summary>
    /// Falls back to the area resref when the area has no name.
    /// </summary>
    string AreaName => Host.Session.Area?.Info.Name is { Length: > 0 } n ? n : _areaResRef;

    /// <summary>
    /// Compared without regard to case; these words never become keywords or direction names.
    /// </summary>
    static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","this","that","there","their","they","them","then","than","with","from","have","your","what",
        "when","where","which","will","would","should","could","about","into","some","after","before","been",
        "were","must","also","once","speak","talk","find","return","told","said","asked","perhaps","however",
        "these","those","other","only","just",
    };
    /// <summary>
    /// Lower-case fragments matched by IsEnding against the stripped, lower-cased reply.
    /// </summary>
    static readonly string[] EndingWords =
    {
        "[end", "goodbye", "good bye", "farewell", "bye.", "[leave", "i must go", "i have to go",
        "i'll be going", "i should go", "i'll leave", "leave now", "nothing.", "never mind", "nevermind",
    };
    /// <summary>
    /// Needs "me" after the verb inside one sentence, so "Go on, hit me!" matches but "Hit it. Then
    /// see me." does not.
    /// </summary>
    static readonly Regex AttackMe = new(@"\b(attack|punch|hit|strike|fight)\b[^.!?]*\bme\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Example: "Shoot the target with your bow" matches here and Ranged finds "bow", so
    /// Instruction returns "target-ranged".
    /// </summary>
    static readonly Regex HitTarget = new(@"\b(hit|attack|shoot|strike|destroy)\b[^.!?]*\b(target|dummy|dummies)\b", RegexOptions.IgnoreCase);
    static readonly Regex Ranged = new(@"\b(missile|ranged|bow|crossbow|sling|throw)", RegexOptions.IgnoreCase);
    static readonly Regex NotImplemented = new(@"not implemented: (\w+)", RegexOptions.Compiled);

    /// <summary>What a line of dialogue asks the player to do, if anything.</summary>
    static string? Instruction(string text)
    {
        // Combat wording is checked first and needs no prompt word; the window actions below need
        // a word such as "try " or "press " to be present.
        if (AttackMe.IsMatch(text)) return "attack";
        if (HitTarget.IsMatch(text)) return Ranged.IsMatch(text) ? "target-ranged" : "target-melee";
        var low = text.ToLowerInvariant();
        // Named first: "rest and check myself... then check your map and journal" means the rest,
        // not the journal it ends by mentioning.
        if (!(low.Contains("try ") || low.Contains("go ahead") || low.Contains("press ")
              || low.Contains("click") || low.Contains("open "))) return null;
        // The first keyword in this order wins, so "try to rest, then open your inventory" gives
        // "rest".
        if (low.Contains("rest")) return "rest";
        if (low.Contains("inventory")) return "inventory";
        if (low.Contains("journal")) return "journal";
        if (low.Contains("map")) return "map";
        if (low.Contains("character sheet") || low.Contains("character record")) return "character";
        if (low.Contains("spell book") || low.Contains("spellbook")) return "spellbook";
        return null;
    }

    static readonly string[] RepeatWords =
    {
        "again", "repeat", "go over", "once more", "start over", "from the beginning",
    };

    /// <summary>
    /// Markup is stripped before matching; "Tell me that again" counts as a repeat because it
    /// contains "again".
    /// </summary>
    static bool IsRepeat(string text)
    {
        var low = NwnText.Strip(text).ToLowerInvariant();
        return Array.Exists(RepeatWords, low.Contains);
    }

    /// <summary>
    /// Names a line tells the player to go to ("speak to ...", "find the ..."). They raise the score of
    /// objects and exits that carry them.
    /// </summary>
    static readonly Regex Directions = new(
        @"\b(?:speak|talk|report|go|see|find|ask)\b(?:\s+(?:to|with|for))?\s+(?:the\s+)?([A-Z][a-zA-Z'\-]+(?:\s+[A-Z][a-zA-Z'\-]+)?)",
        RegexOptions.Compiled);
    /// <summary>
    /// Example: "Go see the Old Miller" gives the capture "Old Miller"; "Old" is too short and
    /// "Miller" is added once unless already present in any case.
    /// </summary>
    void LearnNames(string text)
    {
        foreach (Match m in Directions.Matches(text))
            foreach (var w in m.Groups[1].Value.Split(' '))
                if (w.Length >= 4 && !StopWords.Contains(w)
                    && !_keywords.Contains(w, StringComparer.OrdinalIgnoreCase))
                {
                    // Inserted at the front so the latest direction sits first, and the trim below
                    // drops the oldest words beyond 24.
                    _keywords.Insert(0, w);
                    _log.Add("bot", "direction: " + w);
                }
        if (_keywords.Count > 24) _keywords.RemoveRange(24, _keywords.Count - 24);
    }

    /// <summary>
    /// A negative reply index always counts as ending; otherwise the reply must start with an
    /// ending fragment, or contain one while under 40 characters, so a long sentence that merely
    /// mentions "goodbye" in the middle does not count.
    /// </summary>
    static bool IsEnding(int index, string text)
        => index < 0 || EndingWords.Any(w => NwnText.Strip(text).Trim().ToLowerInvariant() is var t
            && (t.StartsWith(w) || (t.Contains(w) && t.Length < 40)));

    void OnDialog(DialogMessage m)
    {
        _dialogSeq++;
        _dialogAt = Now;
        // An ending message clears _dialog and closes the ConvoState; any other one becomes the
        // line Step will answer.
        _dialog = m.Ended ? null : m;
        if (!m.Ended) _log.Add("dialog", $"{m.SpeakerName}: {Short(m.Text, 160)} [" +
            string.Join(" | ", m.Replies.Select(r => Short(r.Item2, 40))) + "]");
        else { _log.Add("dialog", "(conversation ended)"); EndConvo(); }
    }

    void OnNotify(NotifyMessage m)
    {
        // The first notify of each kind is logged with its JSON so new kinds show up once in the
        // log.
        if (_notifyKinds.Add(m.Kind)) _log.Add("notify", "first " + m.Kind + ": " + Short(m.Json, 200));
        // A missing property or bad JSON throws and is only logged, so one odd notify does not
        // stop the bot.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(m.Json);
            var d = doc.RootElement;
            switch (m.Kind)
            {
                case "cutscene":
                    bool on = d.GetProperty("enabled").GetBoolean();
                    // Only switches are recorded, so repeated "enabled" messages do not restart
                    // the 90 s cutscene timer.
                    if (on != _cutscene)
                    {
                        _cutscene = on; _cutsceneSince = Now; _cutsceneArea = AreaName;
                        _report.Event(Now, "cutscene", on ? "cutscene mode on" : "cutscene mode off");
                    }
                    break;
                case "fade":
                    string op = d.GetProperty("op").GetString() ?? "";
                    // Any other op, such as fading back in, clears the black state.
                    bool black = op is "to-black" or "black";
                    if (black != _fadedBlack) { _fadedBlack = black; _fadedSince = Now; }
                    _log.Add("fx", "fade " + op);
                    break;
                case "gui-death":
                    _deathPanel = true;
                    _report.Event(Now, "death", "the player died");
                    _report.Count("deaths");
                    break;
                case "rest":
                    // Rest notices about other creatures are ignored.
                    if (m.Subject == Host.Session.ControlledId) _restState = d.GetProperty("state").GetString() ?? "";
                    break;
                case "journal":
                    OnJournal(d);
                    break;
            }
        }
        catch (Exception e) { _log.Add("bot", $"notify {m.Kind}: {e}"); }
    }

    void OnJournal(System.Text.Json.JsonElement d)
    {
        // Removals of journal entries change nothing here.
        if (d.TryGetProperty("removed", out var rm) && rm.ValueKind == System.Text.Json.JsonValueKind.True) return;
        var tag = d.GetProperty("tag").GetString() ?? "";
        var state = d.GetProperty("state").GetInt32();
        var name = d.GetProperty("name").GetString() ?? tag;
        var text = d.GetProperty("text").GetString() ?? "";
        bool end = d.TryGetProperty("end", out var e) && e.GetBoolean();
        // Quests are matched by tag without regard to case; a new one is added with the time first
        // seen.
        var q = _report.Quests.FirstOrDefault(x => x.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
        if (q == null) _report.Quests.Add(q = new PlaytestQuest { Tag = tag, Name = NwnText.Strip(name), FirstTime = Math.Round(Now, 1) });
        // The same state twice in a row is ignored, so keywords and the Changed reset run only on
        // a real step.
        if (q.States.Count > 0 && q.States[^1] == state) return;
        q.States.Add(state);
        q.LastText = NwnText.Strip(text);
        q.Finished = end;
        q.LastTime = Math.Round(Now, 1);
        _report.Event(Now, "quest", $"{q.Name} → {state}{(end ? " (finished)" : "")}: {Short(q.LastText, 140)}");
        // Words from the latest journal text guide what to try next.
        _keywords.Clear();
        // Keywords takes capitalised words of four or more letters, trims trailing apostrophes and
        // s letters and keeps sixteen; "Guards" gives "Guard", while "Boss" becomes "Bo" and is
        // dropped.
        _keywords.AddRange(Keywords(q.Name + " " + q.LastText));
        _journalEpoch++;
        // A new quest step may have opened what was locked.
        _lockedTimes.Clear();
        // A new step makes every object worth another look.
        Changed();
    }

    /// <summary>Capitalised words in a piece of journal or dialogue text, sixteen at most.</summary>
    static IEnumerable<string> Keywords(string text)
        => Regex.Matches(NwnText.Strip(text), @"\b[A-Z][a-zA-Z'\-]{3,}\b")
            .Select(m => m.Value.TrimEnd('\'', 's'))
            .Where(w => w.Length >= 4 && !StopWords.Contains(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16);

    /// <summary>
    /// Called by the session for every area load, including a return to an area already seen.
    /// </summary>
    void OnAreaLoaded()
    {
        var info = Host.Session.Area?.Info;
        if (info == null) return;
        // Closes the time slice of the area being left before _area moves to the new one.
        if (_area != null) _area.Seconds = Math.Round(_area.Seconds + Now - _areaClock, 1);
        _areaResRef = info.ResRef;
        _areaSince = Now; _areaClock = Now; _areaSeq++;
        // Attempts and unreachable marks only hold for the area they were made in.
        _attempts.Clear();
        _unreachable.Clear();
        _area = _report.Areas.FirstOrDefault(a => a.ResRef.Equals(info.ResRef, StringComparison.OrdinalIgnoreCase));
        bool first = _area == null;
        _area ??= new PlaytestArea { ResRef = info.ResRef, Name = NwnText.Strip(info.Name), FirstEntered = Math.Round(Now, 1) };
        if (first) _report.Areas.Add(_area);
        _area.Visits++;
        _visitedAreas.Add(info.ResRef);
        _report.Event(Now, "area", $"entered {_area.Name} ({info.ResRef}){(first ? " — first visit" : "")}");
        // Only a first visit gets an area screenshot, taken in the background once the area has
        // settled.
        if (first) _ = AreaShot(_area, _areaSeq);
    }

    async Task AreaShot(PlaytestArea area, int seq)
    {
        // Waits up to 300 polls of 0.1 s for loading to finish and control to appear, then 2 s
        // more for the scene to settle.
        for (int i = 0; i < MaxShots && (Host.Loading() || Host.Session.Controlled == null); i++) await Wait(0.1);
        await Wait(2);
        // Another area load in the meantime means the shot would show the wrong place, so it is
        // skipped.
        if (seq != _areaSeq) return;
        area.Screenshot = await Shot("area_" + Safe(area.ResRef));
    }

    // ==================================================================
    // Main loop

    async Task Run()
    {
        // Any exception that escapes the loop marks the run as crashed, saves the report and
        // quits.
        try
        {
            var start = Now;
            // Nothing can be played until there is a controlled creature and no loading screen.
            while (Host.Session.Controlled == null || Host.Loading())
            {
                await Wait(0.5);
                // After 15 s with no creature and no loading, the selection screen is tried every
                // half second until a character is picked.
                if (Now - start > 15 && Host.Session.Controlled == null && !Host.Loading()) await PickCharacter();
                // After 180 s without a creature the run ends with a no-control bug.
                if (Now - start > 180) { await Bug("no-control", "never got a character", "No controlled creature 3 minutes after starting.", true); await Finish("never entered the game"); return; }
            }
            _report.Event(Now, "start", $"in the game after {Now - start:0.0} s");
            await Wait(1);
            if (God) Chat("/god");
            var end = Now + Minutes * 60;
            // The report is rewritten every 30 s so a crash leaves a recent copy.
            double nextSave = Now + 30;
            while (!_finished && Now < end)
            {
                await Wait(0.25);
                if (Now > nextSave) { SaveReport(); nextSave = Now + 30; }
                // A failing Step becomes one bug per error type and the loop goes on after 2 s; a
                // TaskCanceledException skips this handler and ends the run through the outer one.
                try { await Step(); }
                catch (Exception e) when (e is not TaskCanceledException)
                {
                    await Bug("autopilot", "autopilot error: " + e.GetType().Name, e.ToString(), false);
                    await Wait(2);
                }
            }
            if (!_finished) await Finish("time budget used");
        }
        catch (Exception e) { GD.PrintErr("[playtest] crashed: " + e); _report.Outcome = "autopilot crashed: " + e.Message; SaveReport(); Host.Quit(); }
    }

    async Task PickCharacter()
    {
        // Searches the whole scene tree for a visible character selection panel; nothing happens
        // if none is shown.
        var select = GetTree().Root.FindChildren("*", "Control", true, false).OfType<CharacterSelectPanel>()
            .FirstOrDefault(p => p.Visible);
        if (select == null) return;
        _report.Event(Now, "start", "choosing the first character on the selection screen");
        await Shot("select");
        select.Play();
        await Wait(5);
    }

    /// <summary>
    /// One tick of play; the checks are in priority order and each early return leaves the rest for
    /// a later tick.
    /// </summary>
    async Task Step()
    {
        await Watch();
        if (Host.Loading() || Host.Session.Controlled == null || Me is not { } me) return;
        // Checked at most every 20 s and not during cutscenes; heals when hit points drop below a
        // third, so 31 maximum heals below 10.
        if (God && Now - _godCheck > 20 && !_cutscene)
        {
            _godCheck = Now;
            if (!me.IsImmortal) Chat("/god");
            else if (me.CurrentHitPoints < me.MaxHitPoints / 3) Chat("/heal");
        }
        // A screenshot of the death is taken before asking for a respawn, and the panel flag is
        // cleared afterwards.
        if (_deathPanel || me.IsDead)
        {
            await Wait(2);
            await Shot("death");
            Host.Session.Request("respawn");
            _deathPanel = false;
            await Wait(3);
            return;
        }
        // An open dialogue is answered before anything else, but only when the dialogue window is
        // actually visible.
        if (_dialog != null && Host.Dialog.Visible) { await Converse(); return; }
        if (await HandleWindows()) return;
        if (_cutscene) return;                // cutscenes move us on their own
        if (_fadedBlack && Now - _fadedSince < 15) return;
        // A queued move does not count as busy, so a new goal can replace it; any other action is
        // left to finish.
        if (me.Actions.Count > 0 && me.Actions[0] is not MoveAction) return;   // busy with a real action
        if (_instruction is { } todo) { _instruction = null; await FollowInstruction(todo); return; }

        // Counts items of base item 24 or with "key" in tag or resolved name; a rise in the count
        // is reported as a key and clears the lock memory so locked things are tried again.
        int pack = me.Inventory.Count(i => i.BaseItem == 24 || i.Tag.Contains("key", StringComparison.OrdinalIgnoreCase)
            || i.Name.Resolve(World?.Resources.Talk).Contains("key", StringComparison.OrdinalIgnoreCase));
        if (pack != _packCount)
        {
            if (_packCount >= 0 && pack > _packCount) { _lockedTimes.Clear(); _locked.Clear(); _report.Event(Now, "key", "got a key"); }
            _packCount = pack;
        }

        var goal = Choose(me);
        if (goal == null) { await Wander(me); return; }
        await Pursue(goal);
    }

    /// <summary>
    /// Returns true when it dealt with a window, which makes Step skip goal choice for this tick.
    /// </summary>
    async Task<bool> HandleWindows()
    {
        // A visible loot window has its "Take all" button pressed by its label, then is closed if
        // it is still open.
        if (Host.Loot is { Visible: true } loot)
        {
            await Wait(0.6);
            var take = loot.FindChildren("*", "Button", true, false).OfType<Button>()
                .FirstOrDefault(b => b.Text == "Take all" && b.IsVisibleInTree());
            if (take != null) { take.EmitSignal(BaseButton.SignalName.Pressed); _report.Count("containers looted"); }
            await Wait(0.6);
            if (loot.Visible) loot.Close();
            return true;
        }
        // Only valid, visible and closable windows count; non-closable ones are never closed here.
        var open = WindowStack.Windows.Where(w => GodotObject.IsInstanceValid(w) && w.Visible && w.Closable).ToList();
        if (open.Count == 0) return false;
        // Let a window stay open for a while before closing it.
        _windowsOpenSince ??= Now;
        // Stays true for the first 3 s so the window can be seen and drawn before it is closed.
        if (Now - _windowsOpenSince is < 3) return true;
        foreach (var w in open)
        {
            _report.Event(Now, "window", "closing " + w.GetType().Name);
            // Store screenshots are numbered by the stores count before it is raised, so the first
            // store is store_0.
            if (w is StorePanel) await Shot("store_" + _report.Stats.GetValueOrDefault("stores"));
            if (w is StorePanel) _report.Count("stores");
            w.Close();
        }
        _windowsOpenSince = null;
        return true;
    }

    /// <summary>
    /// Everything noteworthy in the area around the player, with something to do about it. Hostile
    /// creatures above all, then items on the ground, creatures to talk to, containers, doors and
    /// usable placeables.
    /// </summary>
    Goal? Choose(Creature me)
    {
        // Builds one candidate per object; the highest score wins, with hostiles far above
        // everything else.
        var area = me.Area;
        var world = World;
        if (area == null || world == null) return null;
        var goals = new List<Goal>();
        var views = Host.Session.Objects;
        foreach (var o in area.Objects)
        {
            // Objects done, unreachable or still locked are left out before scoring.
            if (o == me || o.IsDestroyed) continue;
            if (_unreachable.Contains(o.Id) || _done.Contains(o.Id)) continue;
            if (_locked.Contains(o.Id) && StillLocked(o)) continue;
            int tried = _attempts.GetValueOrDefault(o.Id);
            float dist = Vector3.Distance(o.Position, me.Position);
            // Distance costs a quarter point per metre, so an object 8 m away loses 2, enough to
            // break ties but not to outweigh a keyword bonus of 40.
            double near = -dist / 4;   // prefer the closest of equals

            switch (o)
            {
                // Dead creatures, creatures the client has no view of, and those whose template
                // has IsDM set are never goals.
                case Creature c when c.IsDead || !views.ContainsKey(c.Id) || c.Template.GetInt("IsDM") != 0: continue;
                // Fights score 200 within 30 m and for up to 3 tries, but only when the enemy
                // targets us or is neither plot nor immortal.
                case Creature c when world.Factions.IsEnemy(c, me):
                {
                    bool aggro = world.System<CombatSystem>().TargetOf(c) == me.Id;
                    if (dist < 30 && tried < 3 && (aggro || (!c.Plot && !c.IsImmortal)))
                        goals.Add(new(GoalKind.Fight, c, 200 + near, aggro ? "attacking us" : "hostile"));
                    continue;
                }
                // Talk candidates need a conversation or dialogue script and the Master value
                // shown; each earlier try costs 30, and the creature to go back to gets 100 more.
                case Creature c when tried < 2 && _talks.GetValueOrDefault(c.Id) < 12
                    && (c.Conversation.Length > 0 || c.Script("ScriptDialogue").Length > 0)
                    && c.Master == 0x7f000000u:
                    goals.Add(new(GoalKind.Talk, c, 60 + Bias(c) + near - tried * 30 + (c.Id == _talkNext ? 100 : 0),
                        c.Id == _talkNext ? "asked to come back" : "not talked to yet"));
                    continue;
                // Example: an item 4 m away whose name matches a keyword scores 70 + 40 - 1 = 109
                // and beats an equal talk candidate at 60 + 40 - 1 = 99.
                case Item it when views.ContainsKey(it.Id) && tried < 2:
                    goals.Add(new(GoalKind.PickUp, it, 70 + Bias(it) + near, "on the ground"));
                    continue;
                // Containers score 58, other usable placeables 45, and a lock costs 30 more; each
                // is tried once per area unless Changed clears its attempts.
                case Placeable p when views.ContainsKey(p.Id) && p.Useable && tried < 1:
                    goals.Add(new(p.HasInventory ? GoalKind.Loot : GoalKind.Use,
                        p, (p.HasInventory ? 58 : 45) + Bias(p) + near - (p.Locked ? 30 : 0),
                        p.Locked ? "locked" : "usable"));
                    continue;
                // Transition doors are left to ChooseExit; plain closed doors score 55, or 35 when
                // locked.
                case Door d when views.ContainsKey(d.Id) && !d.IsTransition && !d.IsOpen && tried < 1:
                    goals.Add(new(GoalKind.Door, d, 55 + near - (d.Locked ? 20 : 0), d.Locked ? "locked door" : "closed door"));
                    continue;
            }
        }

        // After a while in one area, an exit comes before anything but a fight.
        float age = (float)(Now - _areaSince);
        // After 360 s in an area only a fight still beats an exit; earlier, the exit is used only
        // when nothing else is left.
        var pending = goals.OrderByDescending(c => c.Score).FirstOrDefault();
        if (pending != null && (pending.Kind == GoalKind.Fight || age < 360)) return pending;
        return ChooseExit(me, area) ?? pending;
    }

    Goal? ChooseExit(Creature me, Area area)
    {
        if (Now - _areaSince < 30) return null;        // let the area load and its scripts run
        var world = World!;
        var goals = new List<Goal>();
        foreach (var t in area.Objects)
        {
            // Exits are transition doors, triggers of type 1, and closed doors that have an
            // OnClick script.
            bool isExit = (t is Door d && d.IsTransition) || (t is Trigger tr && tr.TriggerType == 1)
                || (t is Door d2 && d2.Script("OnClick").Length > 0 && !d2.IsOpen);
            if (!isExit || _unreachable.Contains(t.Id)) continue;
            if (_locked.Contains(t.Id) && StillLocked(t)) continue;
            // A door exit found locked twice is left out until a journal step or new key clears
            // the count.
            if (_lockedTimes.GetValueOrDefault(t.Id) >= 2 && t is Door { Locked: true }) continue;
            if (_attempts.GetValueOrDefault(t.Id) >= 3) continue;
            // Null for an exit without a resolvable target, which then keys on its tag and gets no
            // unvisited or keyword bonus.
            var dst = TransitionService.ResolveTarget(world, t)?.Area;
            if (dst == area) continue;
            var key = area.ResRef + ">" + (dst?.ResRef ?? t.Tag);
            int taken = _exitsTaken.GetValueOrDefault(key);
            // Example: an unvisited destination 20 m away, never taken, scores 50 - 2 + 60 = 108;
            // a visited one taken twice scores 50 - 50 - 2 = -2 and still wins if it is all that
            // is left.
            double score = 50 - taken * 25 - Vector3.Distance(t.Position, me.Position) / 10;
            // Exits to areas not visited yet come first.
            if (dst != null && !_visitedAreas.Contains(dst.ResRef)) score += 60;
            // Exits to places named in the journal or in dialogue are preferred.
            if (dst != null) score += BiasText(dst.Name.Resolve(world.Resources.Talk) + " " + dst.Tag);
            goals.Add(new(GoalKind.Exit, t, score, dst != null ? "to " + dst.Name.Resolve(world.Resources.Talk) : "scripted exit"));
        }
        return goals.OrderByDescending(c => c.Score).FirstOrDefault();
    }

    /// <summary>
    /// Scores the resolved name together with the tag against the current keywords.
    /// </summary>
    double Bias(GameObject o) => BiasText(o.Name.Resolve(World?.Resources.Talk) + " " + o.Tag);

    /// <summary>
    /// A flat 40 when any keyword appears in the text, however many match, and 0 otherwise.
    /// </summary>
    double BiasText(string text)
    {
        if (_keywords.Count == 0) return 0;
        foreach (var k in _keywords)
            if (text.Contains(k, StringComparison.OrdinalIgnoreCase)) return 40;
        return 0;
    }

    async Task Pursue(Goal goal)
    {
        var target = goal.Target;
        // Counted before acting, so a goal that fails still uses up one of its tries.
        _attempts[target.Id] = _attempts.GetValueOrDefault(target.Id) + 1;
        // Copies taken now let Follow tell a change caused by this goal from one before it.
        int areaSeq = _areaSeq, dialogSeq = _dialogSeq;
        var name = Name(target);
        _log.Add("bot", $"{goal.Kind} {name} ({goal.Why}, score {goal.Score:0})");

        switch (goal.Kind)
        {
            // A fight runs its own loop and skips Follow and the outcome handling below.
            case GoalKind.Fight: await FightGoal((Creature)target); return;
            case GoalKind.PickUp: Host.Session.Request("pickup", new { item = target.Id }); break;
            case GoalKind.Talk:
                // A real mouse click is tried first; when it misses or the object is off screen,
                // the action request is sent directly.
                if (!await Click(target))
                    Host.Session.Send(new ActionRequestMessage { Action = ActionKind.Talk, Target = target.Id }.Write(), true);
                break;
            default:
                if (!await Click(target))
                    Host.Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = target.Id }.Write(), true);
                break;
        }

        var outcome = await Follow(goal, areaSeq, dialogSeq);
        _wantsToMoveSince = null;
        if (_area != null)
        {
            if (goal.Kind == GoalKind.Talk && outcome != Outcome.Unreachable) _area.Talked++;
            // Talks, uses and pickups count towards the area statistics only when the target could
            // be reached.
            if (goal.Kind is GoalKind.Loot or GoalKind.Use or GoalKind.Door or GoalKind.PickUp && outcome != Outcome.Unreachable) _area.Used++;
        }
        switch (outcome)
        {
            case Outcome.Unreachable:
                // A closed door in the way turns the door into the goal: open it and then try the
                // thing behind it. Otherwise the thing is recorded as unreachable and left out.
                if (goal.Kind != GoalKind.Door && _doorRetries.GetValueOrDefault(target.Id) < 2
                    && Me is { } me && me.Area is { } here
                    && here.Objects.OfType<Door>()
                        .Where(d => !d.IsOpen && (!d.Locked || CanPick(d)) && !d.IsTransition
                            && Vector3.Distance(d.Position, me.Position) < 5)
                        .OrderBy(d => Vector3.Distance(d.Position, me.Position)).FirstOrDefault() is { } inTheWay)
                {
                    // A nearby closed door that is unlocked or pickable is opened before the
                    // target is tried again.
                    _log.Add("bot", "opening " + Name(inTheWay) + " on the way to " + name);
                    _report.Count("doors opened on the way");
                    if (inTheWay.Locked) await PickLock(inTheWay);
                    Host.Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = inTheWay.Id }.Write(), true);
                    await Wait(2.5);
                    _doorRetries[target.Id] = _doorRetries.GetValueOrDefault(target.Id) + 1;
                    // The detour refunds the target's attempt, so opening the door does not use up
                    // one of its tries.
                    _attempts[target.Id] = Math.Max(0, _attempts.GetValueOrDefault(target.Id) - 1);
                    break;
                }
                _unreachable.Add(target.Id);
                _report.Count("unreachable"); _log.Add("bot", "could not reach " + name);
                break;
            case Outcome.AreaChanged:
                if (goal.Kind == GoalKind.Exit && _area != null) _area.Transitions++;
                break;
            case Outcome.Done:
                // A locked door, container or exit that was reached gets one lock-picking try
                // before it is written off as locked.
                if (goal.Kind is GoalKind.Loot or GoalKind.Door or GoalKind.Exit
                    && target is Door { Locked: true } or Placeable { Locked: true })
                {
                    if (await PickLock(target))
                    {
                        // Picked the lock; now use it.
                        Host.Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = target.Id }.Write(), true);
                        await Wait(2);
                    }
                    else
                    {
                        _locked.Add(target.Id);
                        _lockedTimes[target.Id] = _lockedTimes.GetValueOrDefault(target.Id) + 1;
                        _attempts.Remove(target.Id);   // worth trying again once the skill or an item has improved
                        _report.Count("locked"); _log.Add("bot", name + " is locked");
                    }
                }
                else if (goal.Kind == GoalKind.Exit)
                {
                    // An exit reached three times without an area change is reported once per tag
                    // and id.
                    if (_attempts.GetValueOrDefault(target.Id) >= 3)
                        await Bug("transition", $"exit {name} in {AreaName} does nothing",
                            $"Used it 3 times ({goal.Why}); still in {AreaName}.", true,
                            "transition:" + target.Tag + target.Id);
                }
                else if (goal.Kind == GoalKind.Talk)
                {
                    // No conversation came of it: nothing to say to this one for now.
                    if (_dialogSeq == dialogSeq) _done.Add(target.Id);
                }
                else if (goal.Kind == GoalKind.Door)
                {
                    _done.Add(target.Id);                          // the opening itself is what we wanted
                    _unreachable.Clear();                          // and maybe there is more behind it
                }
                else
                    _done.Add(target.Id);
                break;
        }
        // Counts the transition under "from>to", the same form ChooseExit looks up, so repeated
        // exits lose score.
        if (goal.Kind == GoalKind.Exit && outcome == Outcome.AreaChanged)
        {
            string? fromRef = World?.Areas.FirstOrDefault(a => a.ResRef == _previousArea)?.ResRef;
            var key = fromRef + ">" + _areaResRef;
            _exitsTaken[key] = _exitsTaken.GetValueOrDefault(key) + 1;
        }
    }

    async Task<Outcome> Follow(Goal goal, int areaSeq, int dialogSeq)
    {
        string fromArea = _areaResRef;
        _wantsToMoveSince = null;
        double start = Now, lastMove = Now;
        var lastPos = Me?.Position ?? default;
        var startPos = lastPos;
        double idleSince = -1;
        // Polls every quarter second for at most 60 s; the first event that decides the outcome
        // ends the wait.
        while (Now - start < 60)
        {
            await Wait(0.25);
            await Watch();
            // An area change or loading screen wins over every other outcome and remembers the
            // area left behind.
            if (_areaSeq != areaSeq || Host.Loading()) { _previousArea = fromArea; return Outcome.AreaChanged; }
            // Only a dialogue line that arrived after the goal began counts.
            if (_dialogSeq != dialogSeq && _dialog != null) return Outcome.DialogOpened;
            if (Me is not { } me) return Outcome.Done;
            // Moves under 0.3 m are treated as standing still.
            if (Vector3.Distance(me.Position, lastPos) > 0.3f) { lastPos = me.Position; lastMove = Now; }
            // Marks the start of a move for the 60 s stuck check in Watch; left unchanged while
            // the same move goes on.
            if (me.Actions.Count > 0 && me.Actions[0] is MoveAction) _wantsToMoveSince ??= Now;
            // Trying to move, with nothing happening for a few seconds: stuck somewhere the walkmesh
            // does not help with, or the order got lost. Give up early so other things get tried.
            if (me.Actions.Count > 0 && me.Actions[0] is MoveAction && Now - lastMove > 4)
            {
                _log.Add("bot", $"no progress for 4 s at {me.Position.X:0.0},{me.Position.Y:0.0} " +
                    $"(moved {Vector3.Distance(me.Position, startPos):0.0} m since the order; speed {me.Speed:0.00}, " +
                    $"mode {me.Mode}, {Vector3.Distance(me.Position, goal.Target.Position):0.0} m from the target)");
                Stop();
                return Outcome.Unreachable;
            }
            // Nothing to do and nowhere to go: the action completed.
            if (me.Actions.Count == 0)
            {
                idleSince = idleSince < 0 ? Now : idleSince;
                // Talks and exits get 2.5 s of idleness before they count as finished, because
                // their effect can arrive late; everything else gets 1.2 s.
                if (Now - idleSince > (goal.Kind is GoalKind.Talk or GoalKind.Exit ? 2.5 : 1.2))
                {
                    _wantsToMoveSince = null;
                    if (Now - start < 1) continue;     // has to have started something
                    // Within 6 m of an exit or 4 m of anything else counts as reached; triggers
                    // and pickups count as done at any distance, so a door left 5 m away is
                    // Unreachable while an exit at 5 m is Done.
                    float tol = goal.Kind == GoalKind.Exit ? 6f : 4f;
                    return goal.Target is Trigger || Vector3.Distance(me.Position, goal.Target.Position) <= tol
                           || goal.Kind == GoalKind.PickUp ? Outcome.Done : Outcome.Unreachable;
                }
            }
            else idleSince = -1;
        }
        Stop();
        _wantsToMoveSince = null;
        return Outcome.TimedOut;
    }

    /// <summary>
    /// A move order to the current position replaces whatever was queued, which halts the creature
    /// where it stands.
    /// </summary>
    void Stop()
        => Host.Session.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = Me?.Position ?? Vector3.Zero, Run = true }.Write(), true);

    async Task FightGoal(Creature enemy)
    {
        if (_area != null) _area.Fought++;
        _report.Count("fights");
        _report.Event(Now, "fight", "attacking " + Name(enemy));
        // The attack is requested once here and again later only when the creature has fallen
        // idle.
        Host.Session.Request("attack", new { target = enemy.Id });
        double start = Now, lastHpChange = Now, closer = Now;
        float closest = float.MaxValue;
        int hp = enemy.CurrentHitPoints;
        int areaSeq = _areaSeq;
        bool reported = false;
        // Ends when the enemy dies or is destroyed, either side leaves the area, the area reloads
        // or 150 s pass.
        while (!enemy.IsDead && !enemy.IsDestroyed && enemy.Area == Me?.Area && _areaSeq == areaSeq && Now - start < 150)
        {
            await Wait(0.5);
            await Watch();
            if (_dialog != null) return;
            if (Me is not { IsDead: false } me || World is not { } w) return;
            if (!w.Factions.IsEnemy(enemy, me)) { _report.Event(Now, "fight", Name(enemy) + " is no longer hostile"); return; }
            if (enemy.CurrentHitPoints != hp) { hp = enemy.CurrentHitPoints; lastHpChange = Now; }
            // After the first 3 s an idle creature is told to attack again.
            if (me.Actions.Count == 0 && Now - start > 3) Host.Session.Request("attack", new { target = enemy.Id });
            float dist = Vector3.Distance(me.Position, enemy.Position);
            // Getting closer only counts in steps of 0.5 m; more than 5 m away with no such step
            // for 15 s marks the enemy unreachable.
            if (dist < closest - 0.5f) { closest = dist; closer = Now; }
            // Cornered somewhere out of reach: better to go back to exploring than to stand here.
            if (dist > 5 && Now - closer > 15) { _log.Add("bot", $"can't get at {Name(enemy)} ({dist:0.0} m away)"); _unreachable.Add(enemy.Id); Stop(); return; }
            // Within 5 m and no hit point change for 60 s: reported once per enemy tag, then given
            // up.
            if (!reported && Now - lastHpChange > 60 && dist < 5)
            {
                reported = true;
                await Bug("combat", "fight with " + Name(enemy) + " never resolves",
                    $"No hit point change for 60 s (hp {enemy.CurrentHitPoints}/{enemy.MaxHitPoints}, plot {enemy.Plot}, immortal {enemy.IsImmortal}, " +
                    $"our actions [{string.Join(", ", me.Actions.Select(a => a.GetType().Name))}], distance {Vector3.Distance(me.Position, enemy.Position):0.0} m).",
                    true, "combat:" + enemy.Tag);
                _unreachable.Add(enemy.Id);
                Stop();
                return;
            }
        }
        if (enemy.IsDead) { _report.Count("kills"); _report.Event(Now, "fight", $"{Name(enemy)} died after {Now - start:0} s"); }
    }

    /// <summary>
    /// Nothing of note is left here: walk to a random reachable part of the walkmesh. An area where
    /// this keeps happening is reported as a dead end.
    /// </summary>
    async Task Wander(Creature me)
    {
        // Also the only goal left when Choose finds nothing, so it runs over and over in an
        // exhausted area.
        var area = me.Area;
        if (area == null) return;
        _report.Count("wanders");
        // Because the count is global, the check runs on every tenth wander from the 30th on, and
        // each area can be reported only once.
        if (++_wanders % 10 == 0 && _wanders >= 30 && !_deadEndReported.Contains(area.ResRef))
        {
            _deadEndReported.Add(area.ResRef);
            await Bug("dead-end", "nothing left to do in " + AreaName,
                "Every reachable object has been tried and no usable exit remains.", true, "deadend:" + area.ResRef);
        }
        // Only walkable triangles are candidates; with none, it waits 2 s and returns.
        var walkable = area.Walkmesh.Triangles.Where(t => t.Walkable).ToList();
        if (walkable.Count == 0) { await Wait(2); return; }
        Vector3? spot = null;
        // Up to 12 random triangle centres are tried; one is taken only if the pathfinder's path
        // ends within 1 m of it.
        for (int i = 0; i < 12 && spot == null; i++)
        {
            var tri = walkable[_rng.Next(walkable.Count)];
            var centre = (tri.A + tri.B + tri.C) / 3f;
            var path = area.Pathfinder.FindPath(me.Position, centre, 20000, null, 0f);
            if (path != null && path.Count > 0 && Vector3.Distance(path[^1], centre) < 1f) spot = centre;
        }
        if (spot is not { } to) { await Wait(2); return; }
        Host.Session.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = to, Run = true }.Write(), true);
        int areaSeq = _areaSeq, dialogSeq = _dialogSeq;
        // The player is passed as its own target, so Follow simply waits for the walk to end or be
        // cut short; the outcome is not used.
        await Follow(new Goal(GoalKind.Use, me, 0, "wander"), areaSeq, dialogSeq);
        // Every sixth wander clears the done and locked memory so earlier objects get another
        // chance.
        if (_wanders % 6 == 0) Changed();
    }

    /// <summary>
    /// Clicks on an object on screen as a player would. False when it is not on screen or the click
    /// did not reach it.
    /// </summary>
    async Task<bool> Click(GameObject target)
    {
        // Needs a visible view of the object and a controlled creature; otherwise the caller falls
        // back to a direct request.
        if (!Host.Session.Objects.TryGetValue(target.Id, out var view) || !view.Visible || Me is not { } me) return false;
        var camera = Host.Camera;
        // Aims 1.1 m above creatures and 0.6 m above other objects, so the click lands on the body
        // rather than the feet.
        float lift = target is Creature ? 1.1f : 0.6f;
        var point = view.GlobalPosition + Godot.Vector3.Up * lift;
        if (camera.IsPositionBehind(point)) return false;
        var at = camera.UnprojectPosition(point);
        var size = GetViewport().GetVisibleRect().Size;
        // Points within 20 px of the screen edge count as off screen.
        if (at.X < 20 || at.Y < 20 || at.X > size.X - 20 || at.Y > size.Y - 20)
        {
            _report.Count("clicks off screen");
            return false;
        }
        // Copies taken before the click so a dialogue or area change it causes counts as a hit.
        int dialogSeq = _dialogSeq, areaSeq = _areaSeq;
        await ClickAt(at);
        await Wait(0.15);
        // Success means a move to the target, an interaction with it or any transition got queued,
        // or a dialogue or area change happened.
        if (me.Actions.Any(x => x is MoveAction mv && mv.TargetObject == target.Id
                || x is WelleDex.Game.Conversations.InteractAction ia && ia.Target == target.Id
                || x is TransitionAction)
            || _dialogSeq != dialogSeq || _areaSeq != areaSeq)
        {
            _report.Count("mouse clicks");
            return true;
        }
        // Tells the two kinds of miss apart in the report: a move queued to the object id shown,
        // or nothing queued at all.
        bool ground = me.Actions.Any(x => x is MoveAction mv && mv.TargetObject == 0x7f000000u);
        _report.Count(ground ? "clicks picked the ground" : "clicks swallowed (UI or wrong object)");
        _log.Add("bot", $"click on {Name(target)} at {at} did not reach it ({(ground ? "walked to the ground" : "nothing queued")}; hovered control {GetViewport().GuiGetHoveredControl()?.Name})");
        return false;
    }

    /// <summary>
    /// A lock is worth picking when it needs no key, the player has the lock-picking skill and it has
    /// not been tried three times already.
    /// </summary>
    bool CanPick(GameObject o)
    {
        if (Me is not { } me || World is not { } w) return false;
        // A lock that needs a key is never picked.
        bool noKey = o is Door { KeyRequired: 0 } or Placeable { KeyRequired: 0 };
        // Needs skill 9 as the rules report it and fewer than 3 earlier tries on this object.
        return noKey && CreatureRules.HasSkill(w, me, 9) && _picks.GetValueOrDefault(o.Id) < 3;
    }

    /// <summary>Uses the lock-picking skill on a lock and waits for it to open.</summary>
    async Task<bool> PickLock(GameObject o)
    {
        if (!CanPick(o)) return false;
        // The try is counted before the request, so a failed pick still uses one of the three.
        _picks[o.Id] = _picks.GetValueOrDefault(o.Id) + 1;
        _log.Add("bot", "picking the lock of " + Name(o));
        _report.Count("locks picked (tries)");
        Host.Session.Request("use-skill", new Dictionary<string, object> { ["skill"] = 9, ["sub"] = 0, ["target"] = (long)o.Id });
        // Waits up to 40 polls of 0.25 s, 10 s in all, for the lock to open.
        for (int t = 0; t < 40 && StillLocked(o); t++) await Wait(0.25);
        bool open = o is Door { Locked: false } or Placeable { Locked: false };
        _log.Add("bot", open ? "unlocked " + Name(o) : "could not pick " + Name(o));
        if (open) _report.Count("locks picked");
        return open;
    }

    /// <summary>
    /// Closed doors with an OnClick script also count, so scripted exits marked locked stay skipped
    /// until they open.
    /// </summary>
    static bool StillLocked(GameObject o)
        => o is Door { Locked: true } or Placeable { Locked: true } || o is Door { IsOpen: false } d && d.Script("OnClick").Length > 0;

    /// <summary>
    /// New text in the journal or a new line of dialogue makes the whole world worth looking at again.
    /// </summary>
    void Changed()
    {
        // Attempts are kept for items and unlocked placeables, so an item tried twice stays out of
        // Choose after this.
        _done.Clear();
        _locked.Clear();
        // Doors, exits, locked placeables and creatures may behave differently now.
        foreach (uint id in _attempts.Keys.ToList())
            if (World?.Get(id) is Door or Trigger || World?.Get(id) is Placeable { Locked: true } or Creature)
                _attempts.Remove(id);
    }

    // ==================================================================
    // Helpers

    /// <summary>Says something the way a player would, including NWN chat commands.</summary>
    void Chat(string text) => Host.Session.Send(new ChatSendMessage { Text = text }.Write(), true);

    /// <summary>
    /// Gives "name [tag]", or just "[tag]" when the resolved name is empty after stripping.
    /// </summary>
    string Name(GameObject o) => NwnText.Strip(o.Name.Resolve(World?.Resources.Talk)) is { Length: > 0 } n ? n + $" [{o.Tag}]" : $"[{o.Tag}]";

    /// <summary>
    /// Newlines become spaces before the length check; Short("abcdef", 4) gives "abc…".
    /// </summary>
    static string Short(string s, int n) => (s = s.Replace('\n', ' ').Trim()).Length <= n ? s : s[..(n - 1)] + "…";
    /// <summary>
    /// Every character that is not a letter, digit, dash or underscore becomes an underscore, so
    /// the result works as a file name.
    /// </summary>
    static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>
    /// The first 6 bytes of the SHA-1 as 12 hex characters; used as a stable id for a speaker and
    /// line.
    /// </summary>
    static string Hash(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)), 0, 6);

    /// <summary>
    /// Waits on a scene tree timer, so all waits follow the engine's clock and resume on the main
    /// thread.
    /// </summary>
    async Task Wait(double seconds) => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    async Task<string?> Shot(string name)
    {
        // Returns null without a file once 300 shots are taken; callers store the null.
        if (_shots >= MaxShots) return null;
        _shots++;
        // The frame check is muted both before and after the readback, since reading the viewport
        // back slows those frames.
        _skipFrames = 3;
        // Waiting for the frame to be drawn makes the image show the current state.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var img = GetViewport().GetTexture().GetImage();
        // The counter prefix keeps files in the order they were taken.
        string file = $"shots/{_shots:000}_{Safe(name)}.jpg";
        img.SaveJpg(Path.Combine(OutDir, file), 0.85f);
        _skipFrames = 3;
        return file;
    }

    void SaveReport()
    {
        _report.Seconds = Math.Round(Now, 1);
        // Adds the time since the last slice to the current area and starts a new slice.
        if (_area != null) _area.Seconds = Math.Round(_area.Seconds + Now - _areaClock, 1);
        _areaClock = Now;
        // A write failure is only printed; the run goes on.
        try { _report.Write(OutDir); } catch (IOException e) { GD.PrintErr("[playtest] report: " + e.Message); }
    }

    async Task Finish(string outcome)
    {
        // A second call, such as FinishSoon after the time budget ended, does nothing.
        if (_finished) return;
        // No new quest step or area for five minutes counts as a stall.
        double last = _report.Timeline.Where(e => (e.Kind is "quest" or "area" && !e.Text.Contains("first visit")) || (e.Kind == "area" && e.Text.Contains("first visit")))
            .Select(e => e.Time).DefaultIfEmpty(0).Max();
        // Five minutes without a quest step or area event is a progress bug; a last event at 600 s
        // and an end at 1200 s reads "no progress for 10 minutes".
        if (Now - last > 300)
        {
            var latest = _report.Quests.OrderByDescending(q => q.LastTime).FirstOrDefault();
            await Bug("progress", $"no progress for {(Now - last) / 60:0} minutes in {AreaName}",
                $"Last new quest step or area at {last / 60:0.0} min. Latest quest: {(latest == null ? "none" : $"{latest.Name} ({latest.Tag} {latest.States.LastOrDefault()}): {latest.LastText}")}", true, "progress");
        }
        _finished = true;
        _report.Outcome = outcome;
        _report.Event(Now, "end", outcome);
        await Shot("end");
        SaveReport();
        GD.Print($"[playtest] done: {outcome}; {_report.Bugs.Count} distinct bugs; report {Path.GetFullPath(Path.Combine(OutDir, "report.md"))}");
        // The log is closed only after the last bug, screenshot and report write.
        _log.Close();
        Host.Quit();
    }

    async Task FinishSoon(string outcome)
    {
        // Leaves 8 s for what the module does next to reach the log before the run ends.
        await Wait(8);
        await Finish(outcome);
    }

    // ==================================================================
    // Watching for problems

    public override void _Process(double delta)
    {
        // Checks frame time only; all other problems are found in Watch.
        if (_finished) return;
        // Frames after a viewport readback are not counted as spikes.
        if (_skipFrames > 0) { _skipFrames--; return; }
        // Loading, the first 4 s of an area and moments with no controlled creature are ignored.
        if (Host.Loading() || Now - _areaSince < 4 || Host.Session.Controlled == null) return;
        // A frame over 250 ms is a spike; the first one in an area becomes a bug and later ones in
        // that area only update its count.
        if (delta > 0.25)
        {
            _report.Count("frame spikes");
            var key = "spike:" + _areaResRef;
            var detail = $"{delta * 1000:0} ms frame";
            if (_bugKeys.Contains(key)) { Recount(key, detail); return; }
            _ = Bug("frame-spike", "hitches in " + AreaName, detail + " (first seen; later ones in this area are counted).", false, key);
        }
    }

    void Recount(string key, string detail)
    {
        var bug = _report.Bugs.FirstOrDefault(x => x.Key == key);
        if (bug == null) return;
        bug.Count++;
        // Frame spikes keep a running summary, for example "4 frames over 250 ms; latest 310 ms
        // frame."
        if (bug.Kind == "frame-spike") bug.Detail = $"{bug.Count} frames over 250 ms; latest {detail}.";
    }

    /// <summary>Records a problem once per key; later sightings only add to its count.</summary>
    async Task Bug(string kind, string title, string detail, bool shot, string? key = null)
    {
        // Without a key, digits in the title are normalised, so the same message with different
        // numbers becomes one bug.
        key ??= kind + ":" + Normalise(title);
        // A known key only raises that bug's count; the title and details of later sightings are
        // dropped.
        if (!_bugKeys.Add(key)) { Recount(key, ""); return; }
        var bug = new PlaytestBug { Kind = kind, Key = key, Title = title, Detail = detail, Area = AreaName, Time = Math.Round(Now, 1), Log = _log.Tail(20) };
        _report.Bugs.Add(bug);
        _report.Event(Now, "bug", "[" + kind + "] " + title);
        GD.Print("[playtest] bug [" + kind + "] " + title);
        // At most 120 bugs get a screenshot, and Shot's own limit of 300 still applies.
        if (shot && _report.Bugs.Count(b => b.Screenshot != null) < 120)
            bug.Screenshot = await Shot("bug_" + kind);
    }

    async Task Watch()
    {
        // Drained into a list first, since Classify can add lines to the log while it runs.
        foreach (var line in _log.Drain().ToList()) await Classify(line);

        if (Host.Loading()) { if (_loadingSince < 0) _loadingSince = Now; }
        else _loadingSince = -1;
        // A loading screen up for over 20 s is reported once per area.
        if (_loadingSince >= 0 && Now - _loadingSince > 20)
            await Bug("loading", "loading screen stays up", "Visible for more than 20 s (area " + _areaResRef + ").", true, "loading:" + _areaResRef);

        // Only counted after the first area was entered, so the start-up wait in Run is not
        // reported here.
        if (Host.Session.Controlled == null && !Host.Loading() && _report.Areas.Count > 0) { if (_noControlSince < 0) _noControlSince = Now; }
        else _noControlSince = -1;
        if (_noControlSince >= 0 && Now - _noControlSince > 15)
            await Bug("no-control", "no controlled creature", "The client has had no creature to control for 15 s.", true, "nocontrol:" + _areaResRef);

        // The key holds the second the cutscene began, so each cutscene is reported once.
        if (_cutscene && Now - _cutsceneSince > 90)
            await Bug("cutscene", "cutscene from " + _cutsceneArea + " lasts over 90 s",
                $"Cutscene mode since {_cutsceneSince:0} s (started in {_cutsceneArea}, now in {AreaName}); dialog open: {_dialog != null}. Long intros can be legitimate; check the timeline.",
                true, "cutscene:" + (int)_cutsceneSince);

        // Reading the screen is slow, so brightness is sampled at most every 2 s and only while
        // playing.
        if (Now - _lastLumaAt > 2 && !Host.Loading() && Host.Session.Controlled != null)
        {
            _lastLumaAt = Now;
            _luma = await Luma();
        }
        // Black means under 0.5% of the middle of the screen lit, or a script fade to black.
        if ((_luma < 0.005f || _fadedBlack) && !Host.Loading()) { if (_blackSince < 0) _blackSince = Now; }
        else _blackSince = -1;
        if (_blackSince >= 0 && Now - _blackSince > 10)
            await Bug("black-screen", "screen black in " + AreaName,
                $"Screen {(_fadedBlack ? "faded to black by a script" : $"black ({_luma * 100f:0.00}% of the middle of the screen lit)")} for over 10 s; cutscene mode {_cutscene}, dialog open {_dialog != null}.",
                true, "black:" + _areaResRef + ":" + (int)(_blackSince / 60));

        if (Me is { } me)
        {
            // Moves under 0.5 m do not count as movement for the stuck check.
            if (Vector3.Distance(me.Position, _lastPos) > 0.5f) { _lastPos = me.Position; _lastMoved = Now; }
            if (_wantsToMoveSince is { } since && _dialog == null && !_cutscene && Now - since > 60 && Now - _lastMoved > 60)
            {
                // Restarts the move timer so the same stuck spot is not reported again on the next
                // tick.
                _wantsToMoveSince = Now;
                await Bug("stuck", "stuck in " + AreaName,
                    $"Trying to move for 60 s without getting anywhere (at {me.Position.X:0.0}, {me.Position.Y:0.0}).",
                    true, "stuck:" + _areaResRef + ":" + (int)me.Position.X + ":" + (int)me.Position.Y);
            }
            var session = World?.System<ConversationService>().SessionOf(me);
            bool shown = Host.Dialog.Visible;
            // The server's conversation for the player and the visible dialogue window should
            // agree; a disagreement lasting over 6 s is reported.
            if (shown != (session != null)) { if (_dialogMismatchSince < 0) _dialogMismatchSince = Now; }
            else _dialogMismatchSince = -1;
            if (_dialogMismatchSince >= 0 && Now - _dialogMismatchSince > 6)
            {
                await Bug("ui", shown ? "dialogue window left open after the conversation ended" : "conversation running but no dialogue window",
                    shown ? "The server has no conversation for the player, but the window is still showing."
                          : $"The server is in conversation {session!.ResRef} (entry {session.Entry}, paused {session.Paused}) but the window is hidden.",
                    true, "dialogmismatch:" + shown + ":" + _areaResRef);
                _dialogMismatchSince = -1;
                // Counted when the server holds a conversation that the client never showed.
                if (!shown && session != null && _dialog == null) _report.Count("hidden conversations");
            }
        }

        // Every pair of visible windows is compared once.
        var windows = WindowStack.Windows.Where(w => GodotObject.IsInstanceValid(w) && w.Visible && w.IsVisibleInTree()).ToList();
        for (int i = 0; i < windows.Count; i++)
            for (int j = i + 1; j < windows.Count; j++)
            {
                var a = windows[i].GetGlobalRect();
                var b = windows[j].GetGlobalRect();
                // Overlap counts when the shared area exceeds 30% of the smaller window: 200×100
                // and 100×100 sharing a 40×100 strip give 4000 > 3000.
                if (a.Intersection(b).Area > 0.3f * Math.Min(a.Area, b.Area))
                    await Bug("ui", windows[i].GetType().Name + " and " + windows[j].GetType().Name + " overlap", $"{a} and {b}", true,
                        "overlap:" + windows[i].GetType().Name + windows[j].GetType().Name);
            }
    }

    async Task Classify(LogLine line)
    {
        string t = line.Text;
        // The first matching rule wins, so a script error is never also counted as a Godot error;
        // content messages use the text after the 9-character "[content]" marker as title.
        if (t.Contains("[script error]"))
            await Bug("script-error", Short(Normalise(t.Replace("[script error]", "").Trim()), 160), t, false, "script:" + Normalise(t));
        else if (NotImplemented.Match(t) is { Success: true } ni)
            await Bug("unimplemented", "engine function not implemented: " + ni.Groups[1].Value, t, false, "ni:" + ni.Groups[1].Value);
        else if (t.Contains("[content]"))
            await Bug("content", Short(t[(t.IndexOf("[content]") + 9)..].Trim(), 160), t, false, "content:" + t);
        else if (t.Contains("StartNewModule("))
        {
            // A request for the next module ends the run after 8 s.
            await Bug("module-switch", "the module asked to start the next module", t, true, "startnewmodule");
            _report.Event(Now, "end", "module finished (StartNewModule)");
            _ = FinishSoon("module finished: " + t.Trim());
        }
        else if (line.Error && !t.StartsWith("[playtest]"))
        {
            // A line with "Exception" or a stack frame counts as an exception and gets a
            // screenshot; other errors do not.
            bool exception = t.Contains("Exception") || t.Contains("   at ");
            // Errors that start with "[playtest]", the bot's own messages, are skipped.
            await Bug(exception ? "exception" : "godot-error", Short(Normalise(t), 160), t, exception, "err:" + Short(Normalise(t), 120));
        }
        else if (line.Warning && !t.Contains("[content]"))
            await Bug("godot-warning", Short(Normalise(t), 160), t, false, "warn:" + Short(Normalise(t), 120));
        else if (line.Source == "console" && t.StartsWith("[server]"))
        {
            // Server console lines only count when they mention a failure or an error.
            if (t.Contains("failed") || t.Contains("error", StringComparison.OrdinalIgnoreCase))
                await Bug("server", Short(Normalise(t), 160), t, false, "server:" + Short(Normalise(t), 120));
        }
    }

    /// <summary>Share of the middle of the screen that is not black.</summary>
    async Task<float> Luma()
    {
        // The frame check is muted around the readback, as in Shot.
        _skipFrames = 3;
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var img = GetViewport().GetTexture().GetImage();
        _skipFrames = 3;
        // Shrunk to 80×45 so the check reads a few thousand pixels instead of the full screen.
        img.Resize(80, 45, Image.Interpolation.Bilinear);
        int lit = 0, total = 0;
        // The middle 48×27 block, x 16 to 63 and y 9 to 35, 1296 pixels in all.
        for (int y = 9; y < 36; y++)
            for (int x = 16; x < 64; x++)
            {
                var c = img.GetPixel(x, y);
                // Rec. 709 luma weights; a pixel is lit above 0.05.
                if (0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B > 0.05f) lit++;
                total++;
            }
        return (float)lit / total;
    }

    // ==================================================================
    // Instructions given in dialogue

    static readonly Regex Digits = new(@"\b(0x)?[0-9A-Fa-f]{4,}\b|\d+", RegexOptions.Compiled);
    /// <summary>
    /// Hex runs of four or more characters and any digit run become "#": "error 12 at 0x1F2E"
    /// becomes "error # at #", and so does any whole word made only of hex letters.
    /// </summary>
    static string Normalise(string s) => Digits.Replace(s, "#").Trim();

    /// <summary>How specific an instruction is; a less specific one never displaces a more specific one from the same speaker.</summary>
    static int Specificity(string what) => what switch { "target-ranged" => 3, "target-melee" => 2, "attack" => 1, _ => 0 };

    /// <summary>
    /// Does what one line of dialogue asked the player to do, then goes back to whoever asked.
    /// </summary>
    async Task FollowInstruction((string What, uint Instructor, string Name) todo)
    {
        // Each instruction is logged to the timeline with who gave it.
        _report.Event(Now, "instruction", todo.Name + " asked to " + todo.What);
        _log.Add("bot", $"following instruction: {todo.What} ({todo.Name})");
        switch (todo.What)
        {
            // Attacks the instructor for up to 20 s or until a dialogue opens, and stops if none
            // came.
            case "attack":
                Host.Session.Request("attack", new { target = todo.Instructor });
                // Polls 80 times at 0.25 s.
                for (int i = 0; i < 80 && _dialog == null; i++) await Wait(0.25);
                if (_dialog == null) Stop();
                break;
            case "target-ranged" or "target-melee":
                await WeaponTrial(todo.What == "target-ranged", todo.Instructor);
                break;
            case "rest":
                _restState = "";
                PressAction("rest");
                // Waits up to 30 s while the rest state is empty or "started"; any other state
                // ends the wait.
                for (int i = 0; i < 120 && _restState is ("" or "started"); i++) await Wait(0.25);
                _report.Event(Now, "rest", _restState.Length > 0 ? "rest " + _restState : "rest: nothing happened");
                break;
            default:
                // Window instructions press the bound key, take a screenshot and press the key
                // again to close the window; an unknown kind falls to the spell book.
                string action = todo.What switch
                { "inventory" => "inventory", "journal" => "journal", "map" => "map", "character" => "character", _ => "spellbook" };
                PressAction(action);
                await Wait(1.5);
                await Shot("window_" + todo.What);
                PressAction(action);
                await Wait(0.5);
                break;
        }
        // The instructor becomes a goal again and, through _talkNext, the most urgent talk
        // candidate.
        _done.Remove(todo.Instructor);
        _attempts.Remove(todo.Instructor);
        _talkNext = todo.Instructor;
    }

    /// <summary>
    /// Takes the kind of weapon asked for and attacks a training target with it until the instructor
    /// reacts or the target is gone.
    /// </summary>
    async Task WeaponTrial(bool ranged, uint instructor)
    {
        // Needs a controlled creature, a world and an area, or there is nothing to do.
        if (Me is not { } me || World is not { } world || me.Area is not { } area) return;
        // A base item counts as ranged when its "RangedWeapon" column in this table is not empty.
        var bi = world.Resources.TwoDA("baseitems");
        // Without any ranged weapon carried or equipped, the nearest usable container with
        // "weapon" in its tag or name is opened and looted.
        if (ranged && !me.Inventory.Any(i => !bi.IsEmpty(i.BaseItem, "RangedWeapon"))
            && !me.Equipment.Values.Any(i => !bi.IsEmpty(i.BaseItem, "RangedWeapon"))
            && area.Objects.OfType<Placeable>().Where(p => p.HasInventory && p.Useable
                   && (p.Tag + p.Name.Resolve(world.Resources.Talk)).Contains("weapon", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => Vector3.Distance(p.Position, me.Position)).FirstOrDefault() is { } cache)
        {
            _log.Add("bot", "taking a missile weapon from " + Name(cache));
            Host.Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = cache.Id }.Write(), true);
            for (int i = 0; i < 80 && Host.Loot is not { Visible: true }; i++) await Wait(0.25);
            await HandleWindows();
        }
        // Ranged: the first ranged item carried. Melee: only when a ranged weapon is equipped, the
        // costliest carried item that is not ranged and has a WeaponType above 0. Otherwise what
        // is held stays.
        var weapon = ranged
            ? me.Inventory.FirstOrDefault(i => !bi.IsEmpty(i.BaseItem, "RangedWeapon"))
            : me.Equipment.Values.Any(i => !bi.IsEmpty(i.BaseItem, "RangedWeapon"))
                ? me.Inventory.Where(i => bi.IsEmpty(i.BaseItem, "RangedWeapon") && bi.GetInt(i.BaseItem, "WeaponType", 0) > 0)
                    .OrderByDescending(l => l.Cost).FirstOrDefault()
                : null;
        // The equip requests are followed by 2 s for them to take effect.
        if (weapon != null)
        {
            _log.Add("bot", "equipping " + Name(weapon));
            Host.Session.Request("equip", new { item = weapon.Id });
            // A ranged weapon needs its ammunition equipped too.
            if (ranged && me.Inventory.FirstOrDefault(i => i.BaseItem == bi.GetInt(weapon.BaseItem, "RangedWeapon", -1) && i != weapon) is { } ammo)
                Host.Session.Request("equip", new { item = ammo.Id });
            await Wait(2);
        }
        // Ranged trials look for "target"; melee trials prefer "dummy", then "target".
        var want = ranged ? new[] { "target" } : new[] { "dummy", "target" };
        // Names with "spell" or "steal" are left out; ties go to the target nearest the
        // instructor, or to the player if the instructor is gone.
        var target = area.Objects.OfType<Creature>().Where(c => !c.IsDead && c != me)
            .Select(c => (c, n: (c.Tag + " " + c.Name.Resolve(world.Resources.Talk)).ToLowerInvariant()))
            .Where(x => want.Any(x.n.Contains) && !x.n.Contains("spell") && !x.n.Contains("steal"))
            .OrderBy(x => Array.FindIndex(want, w => x.n.Contains(w)))
            .ThenBy(x => Vector3.Distance(x.c.Position, (world.Get(instructor) ?? me).Position))
            .Select(x => x.c).FirstOrDefault();
        if (target == null) { _log.Add("bot", "no training target here"); return; }
        // Closer than 15 m to a ranged target, the player moves to 16 m from it on the side facing
        // away from the instructor.
        if (ranged && Vector3.Distance(me.Position, target.Position) < 15 && world.Get(instructor) is { } teacher)
        {
            // Z is zeroed so the offset is horizontal; the height then comes from the walkmesh, or
            // the spot becomes the instructor's position when there is no ground.
            var away = teacher.Position - target.Position; away.Z = 0;
            var spot = target.Position + Vector3.Normalize(away) * 16;
            if (me.Area?.Walkmesh.HighestGround(spot.X, spot.Y) is { } ground) spot.Z = ground;
            else spot = teacher.Position;
            Host.Session.Send(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = spot, Run = true }.Write(), true);
            // Waits up to 15 s to arrive within 1.5 m.
            for (int i = 0; i < 60 && Vector3.Distance(me.Position, spot) > 1.5f; i++) await Wait(0.25);
        }
        _log.Add("bot", $"attacking {Name(target)} for the {(ranged ? "ranged" : "melee")} trial from {Vector3.Distance(me.Position, target.Position):0.0} m");
        Host.Session.Request("attack", new { target = target.Id });
        // A copy of the instructor's chat count; any new chat line from them ends the trial.
        int chat = _chatFrom.GetValueOrDefault(instructor);
        // Runs up to 240 polls, 60 s, until a dialogue, a chat line from the instructor, or the
        // target dying or being removed.
        for (int i = 0; i < 240 && _dialog == null && _chatFrom.GetValueOrDefault(instructor) == chat
                && target is { IsDead: false, IsDestroyed: false }; i++)
        {
            await Wait(0.25);
            // Every 24th poll, 6 s, the attack is requested again if the creature has fallen idle.
            if (i % 24 == 23 && Me is { Actions.Count: 0 }) Host.Session.Request("attack", new { target = target.Id });
        }
        // 3 s more lets the instructor react before the player is stopped.
        await Wait(3);
        if (_dialog == null) Stop();
    }

    /// <summary>Presses the key bound to an action, as the player would.</summary>
    void PressAction(string action)
    {
        // Only the first binding of the action is used; an action without one, or whose binding
        // yields no event, does nothing.
        var bind = Settings.Bindings.Get(action, 0);
        if (bind == null || InputBindings.ToEvent(bind) is not { } vev) return;
        Input.ParseInputEvent(vev);
        // Key events also get a release, so the action does not stay held.
        if (vev is InputEventKey key)
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key.PhysicalKeycode, CtrlPressed = key.CtrlPressed,
                ShiftPressed = key.ShiftPressed, AltPressed = key.AltPressed, Pressed = false });
    }

    // ==================================================================
    // Conversations: as many replies as the writing allows, by their own records.

    /// <summary>
    /// Every option that leads somewhere new gets its turn first, the option that most obviously
    /// closes the conversation last.
    /// </summary>
    int PickReply(DialogMessage m, string node, bool forceEnd)
    {
        // For each reply: its index, the reply id, its text, how often it was taken from this
        // line, and whether it ends or repeats.
        var opts = m.Replies.Select((r, i) => (i, r.Item1, r.Item2, taken: _repliesTaken.GetValueOrDefault(node + "|" + r.Item2),
            end: IsEnding(r.Item1, r.Item2) || IsRepeat(r.Item2))).ToList();
        // No replies gives -1, which Converse answers with Escape.
        if (opts.Count == 0) return -1;
        // Forced endings pick the first ending reply; with none, the empty default tuple leads to
        // -1 and Escape.
        if (forceEnd) { var e = opts.FirstOrDefault(o => o.end); return e.Item3 is null ? -1 : e.Item1; }
        // Replies not taken yet that lead on come first.
        var fresh = opts.Where(o => !o.end && o.taken == 0).ToList();
        // Example with replies A and "Goodbye.": first visit takes A, the second takes the untried
        // "Goodbye." since A is used, later visits take A again while it has fewer than two uses,
        // then "Goodbye.".
        if (fresh.Count > 0) return fresh[0].Item1;
        // Then an untried ending, once everything else has been tried.
        var knowing = opts.Where(o => o.end && o.taken == 0).ToList();
        // An untried ending is taken only after every non-ending reply has been taken at least
        // once.
        if (knowing.Count > 0 && opts.All(o => o.end || o.taken > 0)) return knowing[0].Item1;
        var tried = opts.OrderBy(o => o.taken).FirstOrDefault(o => !o.end);
        if (tried.Item3 != null && tried.taken < 2) return tried.Item1;
        // With nothing else left the first ending or repeat reply is used, or else the last reply.
        var repeat = opts.FirstOrDefault(o => o.end);
        return repeat.Item3 == null ? opts[^1].Item1 : repeat.Item1;
    }

    async Task Converse()
    {
        // Step calls this only while _dialog is set, so the copy is the line on screen.
        var m = _dialog!;
        // Waits until the line has been up for a second; a newer line in the meantime makes this
        // call return and the next Step answer that line.
        int seq = _dialogSeq;
        while (Now - _dialogAt < 1 && _dialogSeq == seq) await Wait(0.1);
        if (_dialogSeq != seq || _dialog == null) return;
        // The line is identified by a hash of speaker and text, so the same line keeps its reply
        // history across conversations.
        string node = Hash(m.SpeakerName + "|" + m.Text);
        // A less specific instruction from the same speaker does not replace a pending more
        // specific one.
        if (Instruction(NwnText.Strip(m.Text)) is { } instruction
            && !(_instruction is { } current && current.Instructor == m.Speaker && Specificity(current.What) > Specificity(instruction)))
        {
            // The same instruction from the same speaker is followed three times at most.
            var key = $"{m.Speaker}:{instruction}";
            _lessons[key] = _lessons.GetValueOrDefault(key) + 1;
            if (_lessons[key] <= 3)
                _instruction = (instruction, m.Speaker, NwnText.Strip(m.SpeakerName));
        }
        // The first line of a conversation creates its state and record.
        if (_convo == null) await BeginConvo(m);
        var convo = _convo!;
        convo.Steps++;
        convo.Record.Nodes++;
        if (_seenLines.Add(node)) convo.NewLines++;
        convo.Visits[node] = convo.Visits.GetValueOrDefault(node) + 1;
        int visits = convo.Visits[node];
        // A visit is stale when every reply is an ending, a repeat or already taken from this
        // line; only stale visits raise the count.
        int staleVisits = m.Replies.All(r => IsEnding(r.Item1, r.Item2) || IsRepeat(r.Item2) || _repliesTaken.ContainsKey(node + "|" + r.Item2))
            ? convo.Stale[node] = convo.Stale.GetValueOrDefault(node) + 1 : convo.Stale.GetValueOrDefault(node);
        // Reported once per line, when the sixth or later visit brings the stale count to exactly
        // 3.
        if (visits > 5 && staleVisits == 3)
            await Bug("dialog-loop", "conversation with " + NwnText.Strip(m.SpeakerName) + " keeps coming back to the same line",
                $"Seen {visits} times in one conversation, {staleVisits} of them with every reply already tried: “{Short(NwnText.Strip(m.Text), 300)}”\nReplies: " + string.Join(" | ", m.Replies.Select(r => Short(r.Item2, 60))),
                true, "loop:" + node);
        // Forces an ending after three stale visits, more than 12 visits to one line, or over 60
        // steps in one conversation.
        bool forceEnd = visits > 5 && staleVisits >= 3 || visits > 12 || convo.Steps > 60;
        // Reported once, on the 61st step.
        if (convo.Steps == 61)
            await Bug("dialog-long", "conversation with " + NwnText.Strip(m.SpeakerName) + " ran 60+ steps",
                "The autopilot is ending it (probably a long tutorial or menu conversation, but worth a look).",
                false, "long:" + convo.Record.Speaker);
        // Names the line points to become keywords before the reply is chosen.
        LearnNames(NwnText.Strip(m.Text));
        int pick = PickReply(m, node, forceEnd);
        // Text for the log; an Escape shows as "(Esc)".
        var replyText = pick is >= 0 and var i && i < m.Replies.Count ? m.Replies[i].Item2 : "(Esc)";
        if (pick >= 0 && pick < m.Replies.Count) { _repliesTaken[node + "|" + m.Replies[pick].Item2] = _repliesTaken.GetValueOrDefault(node + "|" + m.Replies[pick].Item2) + 1; convo.Record.Replies++; }
        _log.Add("bot", $"reply {pick + 1}: {Short(replyText, 80)}");
        _report.Count("replies");

        // Replies 0 to 8 use number keys 1 to 9, later ones a click on their place in the window,
        // and -1 presses Escape.
        if (pick < 0) PressKey(Key.Escape);
        else if (pick < 9) PressKey((Key)((int)Key.Key1 + pick));
        else if (Host.Dialog.ReplyPosition(pick) is { } at) await ClickAt(at);

        // A reply that the window does not pass on would leave the conversation open forever.
        if (await DialogAdvanced(seq)) return;
        var pcs = Me;
        // A conversation paused on the server gets 40 s more before it counts as stuck.
        var pausedConvo = pcs is not null
            ? World?.System<ConversationService>().SessionOf(pcs) is { Paused: true } : false;
        bool advanced = pausedConvo && await DialogAdvanced(seq, 40);
        if (advanced) return;

        // A conversation that ended or moved on during the wait needs nothing more.
        if (_dialogSeq != seq || _dialog == null) return;
        // The reply that did nothing is reported once per line before the fallbacks below.
        await Bug("dialog", "a reply did nothing",
            $"Picked “{Short(replyText, 80)}” (key {pick + 1}) on “{Short(NwnText.Strip(m.Text), 160)}” from {m.SpeakerName}; " +
            $"nothing happened for {(pausedConvo ? 46 : 6)} s{(pausedConvo ? " (the conversation is paused on the server)" : "")}. Sending the reply directly.",
            true, "noreply:" + node);
        // The reply is sent straight to the server, then an ending request, each given 6 s.
        Host.Session.Send(new DialogReplyMessage { Choice = pick >= 0 ? m.Replies[pick].Item1 : -1 }.Write(), true);
        if (await DialogAdvanced(seq)) return;
        Host.Session.Send(new DialogReplyMessage { Choice = -1 }.Write(), true);
        if (await DialogAdvanced(seq)) return;
        // When nothing works, the local dialogue state is dropped so the bot can carry on playing.
        await Bug("dialog", "conversation cannot be left", "Neither the reply nor ending it closed the window (" + m.SpeakerName + ").", true, "stuckdialog:" + node);
        _dialog = null; _convo = null;
    }

    async Task<bool> DialogAdvanced(int seq, double seconds = 6)
    {
        double start = Now;
        // True as soon as any dialogue message arrives, whether a new line or an ending.
        while (Now - start < seconds) { await Wait(0.2); if (_dialogSeq != seq) return true; }
        return false;
    }

    void PressKey(Key key)
    {
        // Both keys, because InputMap actions are bound to the physical key and to the character.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    /// <summary>
    /// Motion, press and release are a frame apart so the hover state is updated before the press
    /// arrives.
    /// </summary>
    async Task ClickAt(Vector2 at)
    {
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at, GlobalPosition = at, ButtonMask = MouseButtonMask.Left });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at, GlobalPosition = at });
    }

    async Task BeginConvo(DialogMessage m)
    {
        var speaker = NwnText.Strip(m.SpeakerName);
        var first = NwnText.Strip(m.Text);
        // A conversation is the same one when speaker and first line match; a repeat only raises
        // its Times count.
        var record = _report.Conversations.FirstOrDefault(c => c.Speaker == speaker && c.FirstLine == first);
        if (record == null)
        {
            _report.Conversations.Add(record = new PlaytestConversation { Speaker = speaker, FirstLine = first, Area = AreaName, Time = Math.Round(Now, 1) });
            record.Screenshot = await Shot("talk_" + speaker);
            _report.Event(Now, "talk", speaker + ": “" + Short(first, 100) + "”");
        }
        else record.Times++;
        // Owner is the object the server named as the conversation's owner, which EndConvo marks
        // done or frees.
        _convo = new ConvoState { Record = record, Started = Now, Owner = m.Owner };
        // Feeds the limit of 12 conversations per creature in Choose.
        _talks[m.Owner] = _talks.GetValueOrDefault(m.Owner) + 1;
    }

    void EndConvo()
    {
        var convo = _convo;
        if (convo == null) return;
        // Cleared before Changed runs, so the next dialogue line always starts a fresh ConvoState.
        _convo = null;
        // A conversation that said nothing new is finished; one that said something new makes
        // everything worth trying again.
        if (convo.NewLines == 0) _done.Add(convo.Owner);
        else { Changed(); _attempts.Remove(convo.Owner); }
    }
}
