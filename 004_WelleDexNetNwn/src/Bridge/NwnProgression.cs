/*
 * Connects a client's level-up builder to the server. Server object updates are cached by object
 * id (attributes, names, player descriptions) and rebuilt into one local creature whenever they
 * change. A "levelup-data" request asks the server to begin a level, and the summary is answered
 * once the server's list of allowed classes has arrived. A "levelup-apply" choice is checked
 * locally, planned, and sent as a level-up message. The level being taken moves from
 * `_pendingLevel` (asked) to `_confirmedLevel` (confirmed) and is cleared once the descriptions
 * show it; results go back to the client through `rules.Notify`.
 */
using System.Text.Json;
using WelleDex.Game;
using WelleDex.Game.Progression;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Net.Nwn.Messages;
using Objects = WelleDex.Game.Objects;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// `rules` supplies the world, the current subject, client notifications and emitted messages,
/// while `send` carries messages to the server.
/// </summary>
public sealed class NwnProgression(NwnRules rules, Action<Wire.NwnMessage> send)
{
    /// <summary>
    /// False until the server has described the controlled character.
    /// </summary>
    public bool CanLevelUp => Me?.CanLevelUp ?? false;
    public uint Player
    {
        get;
        // Switching to another character resets every piece of per-character level state. An open
        // builder or unanswered level is refused first, so the client still gets a result.
        set
        {
            if (value == field) return;                         // possessing the same creature again must not wipe anything
            if (_awaitingClasses || _pendingLevel >= 0)         // control switching mid-level would strand us forever
                Refused([new RuleError("control", "Control of the character changed.")]);
            field = value;
            // `rules` is kept pointed at the same character.
            rules.Subject = value;
            _validClasses = null;
            _awaitingClasses = false;
            _pendingLevel = -1;
            _confirmedLevel = -1;
            _classes.Clear();
            // Forces the next `Creature()` call to resync from the cached descriptions.
            _dirty = true;
        }
    } = 0x7F000000u;

    /// <summary>
    /// The number of skills the level-up message has room for; skills at or past this index can't
    /// be raised, and synced skill arrays are at least this long.
    /// </summary>
    public const int SkillsInMessage = 32;
    /// <summary>
    /// String reference of the level-due notice in the talk table.
    /// </summary>
    private const uint LevelDue = 8302;

    /// <summary>
    /// Caches keyed by server object id; `Keep` bounds the first two, and `PlayerInfo` bounds the
    /// third.
    /// </summary>
    private readonly Dictionary<uint, Messages.GameObjUpdateUpdateMessages.PrimaryAttributes> _attributes = [];
    private readonly Dictionary<uint, string> _names = [];
    private readonly Dictionary<uint, Described> _described = [];
    private readonly List<ClassSlot> _classes = [];

    private World? _world;
    private Objects.Creature? _creature;                        // decided by the data itself, never the UI
    private bool _dirty = true;
    /// <summary>
    /// Allowed classes indexed by class id, from the server's begin answer; while null, `Apply`
    /// skips the class check and `Summary` leaves availability as the rules worked it out.
    /// </summary>
    private List<bool>? _validClasses;
    /// <summary>
    /// Set while the client has opened the builder and is waiting for its data.
    /// </summary>
    private bool _awaitingClasses;
    private int _pendingLevel = -1;                             // the level the server is being asked for
    private int _confirmedLevel = -1;                           // its answer, until the descriptions catch up

    private Described? Me => _described.GetValueOrDefault(Player);

    /// <summary>
    /// Folds one batch of object updates into the caches, marking the creature dirty when the
    /// player's own data changes. It notes whether a description with level-up info for the player
    /// landed, then may answer a waiting builder.
    /// </summary>
    public void ObjectList(Messages.GameObjUpdateMessages.GameObjUpdateObjList list)
    {
        // True when this batch carried the player's level-up block, which is enough to retire a
        // confirmed level.
        var landed = false;
        foreach (var e in list.Entries)
            if (e is Messages.GameObjUpdateUpdateMessages.GameObjUpdateObjListUpdateCreature { PrimaryAttributes: { } p } u)
            { Keep(_attributes, u.ObjectId, p); _dirty |= u.ObjectId == Player; }
            else if (e is Messages.GameObjUpdateAppearanceMessages.GameObjUpdateObjListAppearanceCreature { Name.Value: Messages.GameObjUpdateAppearanceMessages.OriginalCreatureName n } a)
                Keep(_names, a.ObjectId, (Text(n.First) + " " + Text(n.Last)).Trim());
            else if (e is Messages.GameObjUpdatePlayerinfoMessages.GameObjUpdateObjListPlayerInfo i)
            { PlayerInfo(i); landed |= i.ObjectId == Player && i.AcGoldWeightLevelup != null; }
            else if (e is Messages.GameObjUpdateMessages.ObjListGuiEntry { Value: Messages.GameObjUpdateGuiMessages.GuiCharacterSheet { Experience: { } xp } gui })
            { var v = xp; if (_described.TryGetValue(gui.ObjectId, out var d)) { d.Experience = v; _dirty = true; } }

        // A confirmed level is retired by a description of the character, or by class levels that show it.
        if (_confirmedLevel >= 0 && (landed || (_attributes.GetValueOrDefault(Player)?.Classes.Sum(k => k.Level) ?? int.MinValue) >= _confirmedLevel))
            _confirmedLevel = -1;

        // A description that just arrived may be what a waiting builder needed, or may have
        // retired the level in flight.
        AnswerOpen();
    }

    /// <summary>
    /// Bounds a cache at 512 entries: when it is full and a new id arrives, every entry except the
    /// player's is dropped before storing.
    /// </summary>
    private void Keep<T>(Dictionary<uint, T> values, uint id, T value)
    {
        if (values.Count >= 512 && !values.ContainsKey(id))
            foreach (var stale in values.Keys.Where(k => k != Player).ToList())
                values.Remove(stale);

        values[id] = value;
    }

    /// <summary>
    /// Applies one player description to its `Described` entry, creating it on first sight. Feats
    /// and known spells arrive as changes applied on top of what is held.
    /// </summary>
    private void PlayerInfo(Messages.GameObjUpdatePlayerinfoMessages.GameObjUpdateObjListPlayerInfo p)
    {
        _dirty = true;
        if (!_described.TryGetValue(p.ObjectId, out var c))
        {
            // At 64 described objects the whole table is cleared, the player's entry included; the
            // player's entry then lacks `Complete` until a new-object description arrives.
            if (_described.Count >= 64)
                _described.Clear();
            _described[p.ObjectId] = c = new();
        }

        // A new-object description starts from scratch; `Complete` is what lets `Creature()` build
        // from this entry.
        if ((p.Flags & Messages.GameObjUpdatePlayerinfoMessages.UpdatePlayerCreatureFlags.Newobject) != 0)
        {
            c.Feats.Clear();
            foreach (var set in c.Known) set.Clear();
            c.Complete = true;
        }

        if (p.AcGoldWeightLevelup is { } ag)
        {
            c.CanLevelUp = ag.CanLevelUp;
            if (ag.LevelUpInfo is { } li)
            {
                c.SkillPoints = li.SkillPts;
                // Ranks are replaced wholesale, not merged.
                c.Ranks = [.. li.SkillRanks];
                (c.Familiar, c.FamiliarName) = (li.FamiliarType, li.FamiliarName);
                (c.Companion, c.CompanionName) = (li.CompanionType, li.CompanionName);
                // Clamped into a byte range: 300 becomes 255.
                c.Package = li.StartingPackageNew <= 255 ? (int)li.StartingPackageNew : 255;
            }
        }

        if (p.AbilityScores?.Values is { } a)
            new[] { a.StrBase, a.DexBase, a.ConBase, a.IntBase, a.WisBase, a.ChaBase }.CopyTo(c.Abilities, 0);

        if (p.Feats is { } f)
            foreach (var change in f.Changes)
            {
                // Change types other than `Add` and `Delete` are ignored.
                var t = (Messages.GameObjUpdatePlayerinfoMessages.FeatChangeType)change.ChangeType;
                if (t == Messages.GameObjUpdatePlayerinfoMessages.FeatChangeType.Add)
                    c.Feats.Add((int)change.FeatId);
                else if (t == Messages.GameObjUpdatePlayerinfoMessages.FeatChangeType.Delete)
                    c.Feats.Remove((int)change.FeatId);
            }

        // Rows past the eight class slots held are ignored.
        if (p.KnownSpells is { } rows)
            for (var l = 0; l < Math.Min(c.Known.Length, rows.Count); l++)
            {
                foreach (var s in rows[l].SpellsToDelete) c.Known[l].Remove((int)s);
                foreach (var s in rows[l].SpellsToAdd) c.Known[l].Add((int)s);
            }
    }

    private sealed class ClassSlot
    {
        public int Class, Level;
        public int School = -1, Domain1 = -1, Domain2 = -1;   // -1: the class had none, which is not the same as 0
    }

    private sealed class Described
    {
        public int SkillPoints;
        public bool CanLevelUp, Complete;
        public uint? Experience;

        /// <summary>
        /// Abilities start at 10 each until ability scores are described.
        /// </summary>
        public readonly int[] Abilities = [10, 10, 10, 10, 10, 10];
        public readonly SortedSet<int> Feats = [];
        public sbyte[] Ranks = [];
        public int Package = 255, Familiar = 255, Companion = 255;
        public string FamiliarName = "", CompanionName = "";

        // Known spells, one set per class slot in the order the server lists the classes.
        public readonly HashSet<int>[] Known = Enumerable.Range(0, 8).Select(_ => new HashSet<int>()).ToArray();
    }

    /// <summary>
    /// Handles server-to-client messages that matter to levelling. It returns true for the level-up
    /// messages it consumes, and false for everything else, including the level-due feedback after
    /// its notice is emitted.
    /// </summary>
    public bool ToClient(Wire.NwnMessage message)
    {
        switch (message)
        {
            case Messages.LevelupMessages.LevelUpBeginS2C world:
                // The allowed classes arrive; a builder opened earlier can now be answered.
                _validClasses = world.ValidClasses;
                AnswerOpen();                                   // a level may already be owed from when we asked
                return true;

            case Messages.LevelupMessages.LevelUpConfirm:
                // A confirm with no level asked for is consumed without any effect.
                if (_pendingLevel >= 0)
                {
                    var done = _pendingLevel;                   // so the UI can retire without waiting for a description
                    _confirmedLevel = done;
                    _pendingLevel = -1;
                    rules.Notify("levelup-result", new { Ok = true, Errors = Array.Empty<object>(), Level = done });
                }
                return true;

            case Messages.LevelupMessages.LevelUpDeny:
                // The builder stops waiting, and `Refused` clears the pending level while
                // reporting the error.
                _awaitingClasses = false;
                Refused([new RuleError("server", "The server refused the level.")]);
                return true;

            // The server puts the level button back; whether the level is still owed follows in its next description.
            case Messages.LevelupMessages.LevelUpButtonOn:
                if (Me is { } c) c.CanLevelUp = true;
                return true;

            // The server tells the player a level is due; the notice is looked up here, where the talk table is.
            case Messages.ClientSideMessageFeedbackMessages.ClientSideMessageFeedback
                { Payload.Value: Messages.ClientSideMessageFeedbackMessages.FeedbackStatsLevelUp }:
            {
                if (rules.World?.Resources.TlkString(LevelDue) is { Length: > 0 } text)
                    rules.Emit(new ChatMessage { Channel = ChatChannel.Server, Text = text }.Write());
                // The feedback message is not consumed.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Answers the open builder only when it is waiting, the allowed classes are known, and no
    /// level is in flight. The flag is cleared before the work, so a failure is refused once rather
    /// than retried on every update.
    /// </summary>
    private void AnswerOpen()
    {
        if (!_awaitingClasses || _validClasses == null || LevelInFlight) return;
        _awaitingClasses = false;
        Guarded(() =>
        {
            var c = Creature() ?? throw new InvalidOperationException("the server hasn't described the character yet");
            rules.Notify("levelup-data", Summary(rules.World, c));
        });
    }

    /// <summary>
    /// In flight while the server hasn't answered, or after a confirm until the synced class levels
    /// reach it. Confirmed 6 with class levels summing to 5 is still in flight; a sum of 6 is not.
    /// </summary>
    private bool LevelInFlight => _pendingLevel >= 0 || _confirmedLevel >= 0 && _classes.Sum(c => c.Level) < _confirmedLevel;

    /// <summary>
    /// Reports the level the synced classes add up to, not the level that was asked for.
    /// </summary>
    private void Refused(List<RuleError> errors)
    {
        _pendingLevel = -1;
        rules.Notify("levelup-result", new { Ok = false, Errors = errors.Select(e => new { e.Code, e.Message }).ToArray(), Level = _classes.Sum(c => c.Level) });
    }

    public bool FromClient(string kind, string json)
    {
        // Any other kind is left for other handlers by returning false.
        if (kind != "levelup-data" && kind != "levelup-apply") return false;

        Guarded(() => Request(kind, json));
        return true;
    }

    // A failing request is refused on its own instead of escaping to the caller.
    private void Guarded(Action run)
    {
        try
        {
            run();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure also ends any wait for builder data, so it isn't answered later.
            _awaitingClasses = false;
            Refused([new RuleError("bridge", "The level can't be worked out here: " + ex.Message)]);
        }
    }

    private void Request(string kind, string json)
    {
        // An empty body gives a default element whose kind is Undefined, so no choice is found.
        var message = json.Length == 0 ? default : JsonDocument.Parse(json).RootElement;
        var choice = message.ValueKind == JsonValueKind.Object && message.TryGetProperty("choice", out var c)
            && c.ValueKind == JsonValueKind.Object ? c : (JsonElement?)null;

        // A request without a choice is the client opening the builder.
        if (kind == "levelup-data" && choice is null)
        {
            _awaitingClasses = true;                            // the timing of answers isn't guaranteed
            // An old class list is dropped, so the answer waits for the server's fresh one.
            _validClasses = null;
            send(new Messages.LevelupMessages.LevelUpBegin());
            return;
        }

        // Throwing here is turned into a refusal by `Guarded`.
        var c2 = Creature() ?? throw new InvalidOperationException("the server hasn't described the character yet");
        var w = rules.World;

        if (kind == "levelup-apply")
            Apply(w, c2, choice is { } ch ? LevelChoice.FromJson(ch) : new());
        else
            ClientRequests.Handle(w, c2, kind, json);
    }

    /// <summary>
    /// The first three checks are exclusive, with the first failing one reported; the skill check
    /// is added on top of them. Planning runs only when no check failed. The pending level is set
    /// before sending, so a second apply is refused until the server answers.
    /// </summary>
    private void Apply(World w, Objects.Creature c, LevelChoice ch)
    {
        var errors = new List<RuleError>();

        // One at a time: a second apply sent before the server has answered the first is refused.
        if (LevelInFlight)
            errors.Add(new RuleError("pending", "The server is still taking the last level."));
        else if (!CanLevelUp)
            errors.Add(new RuleError("xp", "You don't have enough experience to gain a level."));
        else if (_validClasses is { } v && (ch.Class < 0 || ch.Class >= v.Count || !v[ch.Class]))
            errors.Add(new RuleError("class", "The server does not allow that class."));

        // The message carries only the first 32 skills.
        if (ch.Skills.Any(k => k.Key >= SkillsInMessage && k.Value != 0))
            errors.Add(new RuleError("skills", "Skills past the 32nd can't be raised on this server yet."));

        if (errors.Count == 0)
        {
            var plan = ProgressionRules.Plan(w, c, ch, true, -1, true);
            errors.AddRange(plan.Errors);
            if (errors.Count == 0)
            {
                _pendingLevel = plan.NewCharacterLevel;
                send(LevelUp(w, c, ch, plan));
                return;
            }
        }

        // Failures report the creature's current total level.
        rules.Notify("levelup-result", new { Ok = false, Errors = errors.Select(e => new { e.Code, e.Message }).ToArray(), Level = c.TotalLevel });
    }

    /// <summary>
    /// Builds the server's level-up message from a checked choice and its plan.
    /// </summary>
    public static Messages.LevelupMessages.LevelUpNull LevelUp(World w, Objects.Creature c, LevelChoice ch, LevelPlan plan) => new()
    {
        ClassLeveledUpIn = (byte)ch.Class,
        HasAbilityGain = plan.AbilityIncrease,
        AbilityGain = (byte)Math.Max(0, ch.Ability),

        // A hit die already held for this level is kept; otherwise it is rolled the way the rules roll it.
        HitDie = (byte)(LevelUpRequests.HeldHitDie(c, ch.Class, plan.NewCharacterLevel)
            ?? LevelApplier.HitPointsForLevel(w, plan.NewCharacterLevel, plan.HitDie, w.System<ProgressionSystem>().AlwaysMaxHitPoints, w.System<ProgressionSystem>().Random)),

        SkillChanges = new()
        {
            // One entry per skill the message carries; skills without ranks are left empty.
            Ranks = [.. Enumerable.Range(0, Math.Min(SkillsInMessage, w.Resources.TwoDA("skills").RowCount))
                .Select(s => ch.SkillRanks(s) is var r and not 0 ? (sbyte?)r : null)],
        },

        SkillPointsRemaining = (ushort)Math.Max(0, plan.SkillPointsLeft),

        // The chosen feats together with those the level grants.
        Feats = [.. ch.Feats.Concat(plan.GrantedFeats).Distinct().Select(f => (ushort)f)],

        SpellChanges = [.. Enumerable.Range(0, 10).Select(l => new Messages.LevelupMessages.LevelUpSpellLevelChanges
        {
            Added = [.. ch.Spells.GetValueOrDefault(l, []).Select(s => (uint)s)],
            Removed = [],
        })],

        FamiliarCreatureType = plan.PickFamiliar && ch.Familiar >= 0 ? ch.Familiar : c.FamiliarType,
        FamiliarName = plan.PickFamiliar && ch.Familiar >= 0 ? ch.FamiliarName : c.FamiliarName,
        AnimalCompanionCreatureType = plan.PickCompanion && ch.Companion >= 0 ? ch.Companion : c.CompanionType,
        AnimalCompanionName = plan.PickCompanion && ch.Companion >= 0 ? ch.CompanionName : c.CompanionName,

        // A class without a domain or school holds -1, which goes out as 0.
        Domain1 = (byte)Math.Max(0, plan.PickDomains ? ch.Domain1
            : c.Classes.FirstOrDefault(k => k.Class == ch.Class)?.Domain1 ?? 0),
        Domain2 = (byte)Math.Max(0, plan.PickDomains ? ch.Domain2
            : c.Classes.FirstOrDefault(k => k.Class == ch.Class)?.Domain2 ?? 0),
        School = (byte)Math.Max(0, plan.PickSchool ? ch.School
            : c.Classes.FirstOrDefault(k => k.Class == ch.Class)?.School ?? 0),
    };

    // The server's own list of allowed classes overrides the availability the rules worked out.
    private object Summary(World w, Objects.Creature c)
    {
        // The rules' summary is turned into a JSON tree so class availability can be patched in
        // place.
        var node = JsonSerializer.SerializeToNode(LevelUpRequests.Summary(w, c))!.AsObject();
        if (_validClasses is { } v && node["classes"] is System.Text.Json.Nodes.JsonArray all)
            foreach (var n in all)
            {
                if (n is not System.Text.Json.Nodes.JsonObject o) continue;

                var i = o["id"]!.GetValue<int>();
                // A class id past the end of the server's list counts as not allowed.
                var now = i < v.Count && v[i];
                // Classes where the server and the rules agree keep the reasons the rules gave.
                if (now == o["available"]!.GetValue<bool>()) continue;

                o["available"] = now;
                o["reasons"] = now ? new System.Text.Json.Nodes.JsonArray()
                    : new System.Text.Json.Nodes.JsonArray("The server does not allow this class.");
            }

        // The summary also carries whether the level button is on, since the rules' own summary
        // may not reflect the latest description.
        node["canLevelUp"] = CanLevelUp;                        // the button, for when nothing else arrived in time
        return node.ToJsonString();
    }

    // A creature assembled from the server's descriptions, kept between levels and resynced whenever they change.
    private Objects.Creature? Creature()
    {
        // Returns null until the player's description is `Complete` and a world exists. A new
        // blank creature is built when the world changes, and a dirty one is resynced before it is
        // returned.
        var w = rules.World;
        if (Me is not { Complete: true } || w == null) return null;

        if (_creature == null || w != _world)
        {
            _world = w;
            _creature = w.Creatures.FromTemplate(CharacterFactory.BlankTemplate(w,
                new NewCharacter { Race = 0 }), false);       // a fresh character is Human
            CreatureRules.EnsureInit(w, _creature);
            _dirty = true;
        }

        if (_dirty) Sync(w, _creature, Me);
        _dirty = false;
        return _creature;
    }

    /// <summary>
    /// Overwrites the creature with the cached descriptions. Attributes give race, gender,
    /// alignment and classes, while the player description gives abilities, feats, known spells,
    /// skills and companions.
    /// </summary>
    private void Sync(World w, Objects.Creature c, Described d)
    {
        if (_attributes.GetValueOrDefault(Player) is { } a)
        {
            // Race is clamped to a byte, and a gender above 1 is taken as 0.
            c.Race = (byte)Math.Min((int)a.Race, 255);
            c.Gender = (byte)(a.Gender <= 1 ? a.Gender : 0);
            c.Subrace = a.Subrace;
            c.Deity = a.Deity;
            c.GoodEvil = a.AlignmentGoodEvil;
            c.LawfulChaotic = a.AlignmentLawChaos;
            // Class slots are rebuilt only when attributes are cached; otherwise the previous
            // slots are kept.
            _classes.Clear();
            foreach (var k in a.Classes)
                _classes.Add(new() { Class = k.ClassId, Level = k.Level, School = k.School ?? -1, Domain1 = k.Domain1 ?? -1, Domain2 = k.Domain2 ?? -1 });
        }
        ((Objects.GameObject)c).Name = new(_names.GetValueOrDefault(Player, ""));
        d.Abilities.CopyTo(c.Abilities, 0);

        c.Classes.Clear();
        for (var i = 0; i < _classes.Count; i++)
        {
            var k = _classes[i];
            var cc = new Objects.CreatureClass
                { Class = k.Class, Level = k.Level, Domain1 = k.Domain1, Domain2 = k.Domain2, School = k.School };

            // Known spells are matched to classes by slot position; a spell whose level for that
            // class falls outside 0–9 is dropped.
            if (i < d.Known.Length)
                foreach (var s in d.Known[i])
                {
                    var spellLevel = CreatureRules.SpellLevelForClass(w, k.Class, s);
                    if (spellLevel is >= 0 and < 10) cc.KnownSpells[spellLevel].Add(s);
                }

            c.Classes.Add(cc);
        }

        c.Feats.Clear();
        c.Feats.AddRange(d.Feats);
        // The array is sized to at least the message's 32 skills, so an empty rank list still
        // gives 32 zero skills.
        c.Skills = new int[Math.Max(SkillsInMessage, d.Ranks.Length)];
        for (var s = 0; s < d.Ranks.Length; s++) c.Skills[s] = d.Ranks[s];
        c.Template.SetWord("SkillPoints", d.SkillPoints);
        c.StartingPackage = d.Package;
        (c.FamiliarType, c.FamiliarName) = (d.Familiar, d.FamiliarName);
        (c.CompanionType, c.CompanionName) = (d.Companion, d.CompanionName);

        // A character owed a level holds at least the experience for it; one that isn't stays just below it.
        var level = c.TotalLevel;
        // At the level cap there is no next threshold, and `int.MaxValue` keeps `start - 1` from
        // overflowing.
        var start = level < CreatureRules.MaxLevel ? CreatureRules.XPForLevel(w, level + 1) : int.MaxValue;

        // Without reported experience, the experience for the current level (at least level 1) is
        // assumed.
        var owed = d.Experience is { } xp ? (int)Math.Min(xp, int.MaxValue) : CreatureRules.XPForLevel(w, Math.Max(1, level));

        // If level 4 needs 6000 and 5800 was reported while a level is owed, experience becomes
        // 6000. If 6200 was reported and no level is owed, it becomes 5999.
        c.Experience = d.CanLevelUp ? Math.Max(owed, start) : Math.Min(owed, start - 1);
    }

    /// <summary>
    /// Strings given by reference are looked up in the talk table, and become empty when there is
    /// no world.
    /// </summary>
    private string Text(Wire.NwnLocString s) => s.IsStrRef ? rules.World?.Resources.TlkString(s.StrRef) ?? "" : s.Text;
}
