/*
 * Keeps a running copy of one player's character state (classes, ability scores, feats, spell
 * slots, known and prepared spells, skills, items, action queue and sheet fields), updated from
 * game object-list messages whose entries are filtered to the bound player id. ObjectList routes
 * each entry to a handler that writes fields and raises one of three flags: spells, abilities or
 * sheet. After the loop, those flags decide whether SendSpellbook, SendAbilities or a sheet
 * refresh follows. Lists that arrive before Player is set are buffered and replayed by the Player
 * setter. Binding a different nonzero player first clears everything through Reset.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using NwnId = System.UInt32;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAnimationMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using WelleDex.Net.Nwn.Wire;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages.UpdatePlayerCreatureFlags;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>The player's character sheet as the server last stated it.</summary>
public sealed partial class NwnAbilities(INwnBridgeData data, Action<byte[]> emit, Action<NwnMessage> send,
    Func<double>? clock = null)
{
    /// <summary>
    /// When no clock is supplied, time is the number of seconds elapsed since this instance was
    /// built.
    /// </summary>
    private readonly Func<double> _clock = clock ?? StopwatchSeconds();
    /// <summary>
    /// Bounds every per-class table. An update naming a class index of 8 or more is dropped by
    /// Levels, or cut off by the Math.Min loops in PlayerInfo.
    /// </summary>
    private const int ClassSlots = 8;
    /// <summary>
    /// Spell levels 0 through 9, matching the ten LevelN fields that Levels reads.
    /// </summary>
    private const int SpellLevels = 10;
    private NwnId _player;
    private readonly List<ClassEntry> _classes = [];
    /// <summary>
    /// Six scores in the order Str, Dex, Con, Int, Wis, Cha, as PlayerInfo copies them;
    /// _abilityFinal uses the same order.
    /// </summary>
    private readonly int[] _abilityBase = new int[6];
    private readonly int[] _abilityFinal = new int[6];
    /// <summary>
    /// Maps feat id to uses remaining, with null until a use count has been received; the sorted
    /// keys keep feats in id order.
    /// </summary>
    private readonly SortedDictionary<int, int?> _feats = [];
    private readonly HashSet<int> _bonusFeats = [];
    /// <summary>
    /// Highest uses-remaining seen for each feat; only deleting the feat or Reset lowers or removes
    /// it.
    /// </summary>
    private readonly Dictionary<int, int> _featMax = [];
    /// <summary>
    /// Keyed by class index, spell level and slot, so re-adding the same slot replaces its spell.
    /// </summary>
    private readonly Dictionary<(int Class, int Level, int Slot), Prepared> _prepared = [];
    private readonly HashSet<(int, int, int)> _domainSlots = [];
    private readonly int[,] _slots = new int[ClassSlots, SpellLevels];
    private readonly int[,] _usesLeft = new int[ClassSlots, SpellLevels];
    /// <summary>
    /// One set per class slot, all created up front so indexing by class never finds a missing set.
    /// </summary>
    private readonly HashSet<int>[] _known = Enumerable.Range(0, ClassSlots).Select(_ => new HashSet<int>()).ToArray();
    /// <summary>
    /// PlayerInfo keeps at most one entry per Index, replacing on update and trimming on resize.
    /// </summary>
    private readonly List<(int Index, int SpellId, int CasterLevel, bool Readied)> _spellAbilities = [];
    /// <summary>
    /// Stays empty when the last polymorph update had no form spell, i.e. all three ids negative.
    /// </summary>
    private int[] _formSpells = [];
    private bool _polymorphed;
    private uint _skillsUsable;
    private bool _stateKnown;
    private short _ac;
    private uint _gold;
    private int _weight;
    private bool _canLevelUp;
    private short _hp;
    private short _maxHp;
    private short _tempHp;
    private int _race = -1;
    private int _gender;
    private int _goodEvil = 50;
    private int _lawChaos = 50;
    private string _subrace = "";
    private string _deity = "";
    private string _portrait = "";
    private GuiCharacterSheet? _sheet;
    private readonly Dictionary<int, (int Rank, bool)> _skillRanks = [];
    private readonly List<(ushort Action, ushort Group, int Spell)> _queue = [];
    private readonly Dictionary<uint, ItemAppearanceAndProps> _items = [];
    private readonly Dictionary<uint, int> _equipped = [];
    private string _name = "";
    private float _walkRate;
    private float _runRate;
    private NwnTagged[] _quickbar = [];
    private bool _quickbarWanted;
    private bool _quickbarSent;
    private bool _abilitiesWanted;
    private bool _resting;
    private bool _timingIsRest;
    private const byte TimingRest = 6;
    private const int QuickbarSlots = 36;
    private const int FirstProperty = 0xFF0000;
    private const double SheetClosedAfter = 2.0;
    private const double PanelSwitchEvery = 3.0;
    private bool _sheetOpen;
    private bool _sheetDirty = true;
    private bool _sheetFilled;
    private double _sheetPolled;
    private double _panelSince;
    private sbyte _panel = -1;
    private int _sheetVersion;
    private string _sheetJson = "";
    private readonly Dictionary<(int, int), List<int>> _preparable = [];
    private const byte FormClass = 255;
    private const int TargetSelf = 1;
    private const int TargetCreature = 2;
    private const int TargetDoor = 16;
    private const int TargetPlaceable = 32;
    private const int TargetTrigger = 64;
    private const int TargetItem = 8;
    private const int ModeDetect = 0;
    private const int ModeStealth = 1;
    private const int ModeParry = 2;
    private const int ModeCounterspell = 5;
    private const int ModeDefensiveCast = 10;
    private const int SkillAnimalEmpathy = 0;
    private const int SkillDisableTrap = 2;
    private const int SkillHeal = 4;
    private const int SkillHide = 5;
    private const int SkillListen = 6;
    private const int SkillLore = 7;
    private const int SkillMoveSilently = 8;
    private const int SkillOpenLock = 9;
    private const int SkillParry = 10;
    private const int SkillPickPocket = 13;
    private const int SkillSearch = 14;
    private const int SkillSetTrap = 15;
    private const int SkillSpot = 17;
    private const int SkillTaunt = 18;
    private const int PropCastSpell = 15;
    private const int PropThievesTools = 55;
    private const int PropTrap = 70;
    private const int PropHealersKit = 80;
    private const int ModeDefensiveStance = 12;
    private readonly HashSet<int> _modesOn = [];

    /// <summary>
    /// The stopwatch starts here and the closure captures it, so every call returns seconds since
    /// this call.
    /// </summary>
    private static Func<double> StopwatchSeconds()
    {
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed.TotalSeconds;
    }

    // ---- what the character acts with --------------------------------------------

    /// <summary>Filled per area.GUI; the bridge serves them on /creatureinventory
    /// (http-loop.c:273, create_creature_inventory_array).</summary>
    public Func<IEnumerable<(NwnId ItemId, ItemAppearanceAndProps Item)>>? Carried { get; set; }

    /// <summary>The action queue -- "cForAutomove" (the auto-move canary), "cPlayerActionString"
    /// (the action icon a tip otherwise holds), progress, the spell behind it.</summary>
    public Action<JsonArray>? QueueChanged { get; set; }

    /// <summary>RC -- the classic's cre array (aiRadarUpdate, playerapi.c:156): HP, actions,
    /// protections, spells, augmentation for the player and each henchman / familiar /
    /// companion, dead ones included.</summary>
    public Func<NwnId, JsonObject>? PartyFacts { get; set; }

    public NwnId Player
    {
        get => _player;
        set
        {
            // Setting the same id is a no-op, so it neither resets state nor replays buffered
            // lists.
            if (value == _player) return;
            // Only a switch away from a bound player clears state. The first binding from 0 keeps
            // a quickbar gathered earlier, so the last line can still send it.
            if (_player != 0) Reset();                       // newsave: player_api_initial_clear
            _player = value;
            // The area's living list and inventory are already on hand -- universe.browse.player
            // asks again only when neither has shown them (aiGetPlayerData, playerapi.c:321).
            var early = _early.ToArray();
            _early.Clear();
            foreach (var list in early) ObjectList(list);
            if (_quickbarWanted && _quickbar.Length > 0) SendQuickbar();   // said before the player bound
        }
    }

    /// <summary>
    /// Returns the character fields to their initial values but leaves _player, the buffered lists
    /// and the _quickbarWanted and _abilitiesWanted request flags untouched, so a pending request
    /// outlives the switch.
    /// </summary>
    private void Reset()
    {
        _classes.Clear();
        Array.Clear(_abilityBase);
        Array.Clear(_abilityFinal);
        _feats.Clear();
        _bonusFeats.Clear();
        _featMax.Clear();
        _prepared.Clear();
        _domainSlots.Clear();
        Array.Clear(_slots);
        Array.Clear(_usesLeft);
        foreach (var set in _known) set.Clear();
        _spellAbilities.Clear();
        _formSpells = [];
        _polymorphed = false;
        _skillsUsable = 0;
        _stateKnown = false;
        _modesOn.Clear();
        _ac = 0; _gold = 0; _weight = 0; _canLevelUp = false; _hp = 0; _maxHp = 0; _tempHp = 0;
        _race = -1; _gender = 0; _goodEvil = 50; _lawChaos = 50;
        _subrace = ""; _deity = ""; _portrait = ""; _name = "";
        _walkRate = 0; _runRate = 0;
        _skillRanks.Clear();
        _queue.Clear();
        // Listeners get an empty queue so the old player's actions do not stay on display.
        QueueChanged?.Invoke(new JsonArray());
        _items.Clear();
        _equipped.Clear();
        _quickbar = [];
        _timingIsRest = _resting = false;
        _quickbarSent = false;
        _preparable.Clear();
        ResetSheet();  // an area's GUI sheet is not the next area's player
    }

    /// <summary>CAR: an area change drops the action queue (the walking-to-cast case); a rest
    /// runs to the area's end -- the server's told, by guard or the sleeper waking.</summary>
    // The classic's pmsgGameobjevents resets every player's queue on an area change, the
    // player's included.  Cleared only toward a waiting client -- every action's replied to.
    public void AreaChanged()
    {
        // The listener receives an empty array; a rest still in progress is then ended as
        // cancelled.
        _queue.Clear();
        QueueChanged?.Invoke(new());
        if (_resting) RestEnded("cancelled");
    }

    // ---- object-list GUI: what the character acts with ---------------------------

    // GUI entries for the player, objects said before the id arrives included (rare -- the greeting's message 6 precedes
    // message 5 on the chosen-character path).
    private readonly List<GameObjUpdateObjList> _early = [];

    // A cast animation names the spell and its target when it starts: elemental shapes
    // cost and cast a spell by it, and target-onset feedback -- animation defaults, the hit-spark's clear --
    // keys off the same target.
    public void ObjectList(GameObjUpdateObjList list)
    {
        // At most 64 lists are held before binding; later ones are dropped until Player is set.
        if (_player == 0) { if (_early.Count < 64) _early.Add(list); return; }
        // byYou is passed to PlayerInfo and Creature as the spells flag, skillsSaid as abilities
        // and sheetSaid as sheet.
        bool byYou = false, skillsSaid = false, sheetSaid = false;
        foreach (var entry in list.Entries)
        {
            if (entry is GameObjUpdateObjListUpdateCreature creature)
            {
                // Checked for every creature, not only the player, before the switch; a SpellId of
                // uint.MaxValue means no spell is named.
                var cast = creature.AnimTypeData?.Spell;
                if (cast is { SpellId: not uint.MaxValue }) Casting(creature.ObjectId, cast, creature.AnimTypeData!.CastTarget);
            }
            switch (entry)
            {
                // Player info, creature and appearance cases need the player's id, while the GUI
                // quickbar, inventory and repository cases apply whatever object they arrive
                // under.
                case GameObjUpdateObjListPlayerInfo info when info.ObjectId == _player:
                    PlayerInfo(info, ref byYou, ref skillsSaid, ref sheetSaid);
                    break;
                case GameObjUpdateObjListUpdateCreature update when update.ObjectId == _player:
                    sheetSaid |= Creature(update, ref byYou);
                    break;
                case GameObjUpdateObjListAppearanceCreature update when update.ObjectId == _player:
                    skillsSaid |= Appearance(update); sheetSaid = true; break;
                case ObjListGuiEntry { Value: GuiCharacterSheet sheet } when sheet.ObjectId == _player:
                    CharacterSheet(sheet); sheetSaid = true; break;
                case ObjListGuiEntry { Value: GuiQuickbarUseCount counts }:
                    skillsSaid |= UseCounts(counts); break;
                case ObjListGuiEntry { Value: GuiInventorySlotAdd slot }:
                    _items[slot.ItemId] = slot.Item; skillsSaid = true; break;
                case ObjListGuiEntry { Element: 'R' or 'r', Value: GuiRepositoryItemAdd item }:
                    _items[item.ItemId] = item.Item; skillsSaid = true; break;
                // A stack-size update for an item not already held is ignored.
                case ObjListGuiEntry { Element: 'R' or 'r', Value: GuiRepositoryItemUpdate update }
                    when _items.TryGetValue(update.ItemId, out var current):
                    current.StackSize = update.StackSize; skillsSaid = true; break;
                case ObjListGuiEntry { Element: 'R' or 'r', Value: GuiRepositoryItemDelete gone }:
                    // An equipped item stays in _items, and the abilities flag is raised only when
                    // a removal actually happened.
                    skillsSaid |= !_equipped.ContainsKey(gone.ItemId) && _items.Remove(gone.ItemId); break;
            }
        }
        // Replies follow the whole list, so many entries in one message cause at most one send of
        // each kind.
        if (byYou) SendSpellbook();
        if (skillsSaid || byYou) SendAbilities(0x7F000000u);
        if (sheetSaid) _sheetDirty = true;
    }

    /// <summary>
    /// Each block runs only when its flag bit is set and, for most, its payload is present. The
    /// three ref flags are only ever raised here, never lowered, so earlier entries in the same
    /// list keep their effect.
    /// </summary>
    private void PlayerInfo(GameObjUpdateObjListPlayerInfo p, ref bool spells, ref bool abilities, ref bool sheet)
    {
        var flags = p.Flags;
        bool Has(UpdatePlayerCreatureFlags flag) => (flags & flag) != 0;

        if (Has(AcGoldWeightLevelup) && p.AcGoldWeightLevelup is
            { } dress)
        {
            (_ac, _gold, _weight, _canLevelUp) = (dress.Ac, dress.Gold, dress.Weight, dress.CanLevelUp);
            sheet = true;
        }
        // The skill usability bitmask is replaced whole, not merged.
        if (Has(Guiskill)) { _skillsUsable = p.GuiSkillUseable; abilities = true; }
        if (Has(UpdatePlayerCreatureFlags.State)) State(p.PlayerState);
        if (Has(Polymorphspell) && p.PolymorphSpells is { } form)
        {
            // All three ids are kept if any one is non-negative: (-1, 12, -1) stores [-1, 12, -1],
            // while (-1, -1, -1) stores an empty array.
            _formSpells = new[] { form.SpellId1, form.SpellId2, form.SpellId3 }.All(s => s < 0) ? [] :
                [form.SpellId1, form.SpellId2, form.SpellId3];
            spells = true;
        }
        // Levels writes only the levels a count gives, so one class update leaves the other levels
        // and classes as they were.
        if (Has(Guinumbermemorizedspells))
            foreach (var counts in p.NumMemorizedSpellSlots ?? [])
                spells |= Levels(counts, _slots);
        if (Has(Guiknownspelluses))
            foreach (var counts in p.KnownSpellUses ?? [])
                spells |= Levels(counts, _usesLeft);
        if (Has(Guiknownspell) && p.KnownSpells is { } known)
            for (var c = 0; c < Math.Min(ClassSlots, known.Count); c++)
            {
                // Deletes run before adds, so an id in both lists ends up known. The flag is
                // raised whenever either list is non-empty, even if the set did not change.
                foreach (var id in known[c].SpellsToDelete) _known[c].Remove((int)id);
                foreach (var id in known[c].SpellsToAdd) _known[c].Add((int)id);
                spells |= known[c].SpellsToDelete.Count + known[c].SpellsToAdd.Count > 0;
            }
        if (Has(Guimemorizedspell) && p.MemorizedSpells is { } memorized)
            for (var c = 0; c < Math.Min(ClassSlots, memorized.Count); c++)
            {
                // Removing a prepared slot does not touch _domainSlots; adding a domain spell
                // records its slot there as well.
                foreach (var gone in memorized[c].SpellsToDelete)
                    _prepared.Remove((c, (int)gone.SpellLevel, (int)gone.SpellSlot));
                foreach (var added in memorized[c].SpellsToAdd)
                {
                    _prepared[(c, (int)added.SpellLevel, (int)added.SpellSlot)] =
                        new Prepared((int)added.SpellId, added.MetaType, added.Readied, added.DomainSpell);
                    if (added.DomainSpell) _domainSlots.Add((c, (int)added.SpellLevel, (int)added.SpellSlot));
                }
                spells |= memorized[c].SpellsToDelete.Count + memorized[c].SpellsToAdd.Count > 0;
            }
        if (Has(Feat) && p.Feats is { } feats)
        {
            foreach (var change in feats.Changes)
                switch ((FeatChangeType)change.ChangeType)
                {
                    // TryAdd keeps a use count already held for the feat instead of resetting it
                    // to null.
                    case FeatChangeType.Add: _feats.TryAdd((int)change.FeatId, null); break;
                    case FeatChangeType.BonusAdd: _feats.TryAdd((int)change.FeatId, null); _bonusFeats.Add((int)change.FeatId); break;
                    // Either kind of delete removes the feat, its bonus mark and its remembered
                    // maximum.
                    case FeatChangeType.Delete or FeatChangeType.BonusDelete:
                        _feats.Remove((int)change.FeatId); _bonusFeats.Remove((int)change.FeatId); _featMax.Remove((int)change.FeatId); break;
                }
            foreach (var use in feats.Uses)
            {
                // A use count is stored even for a feat that no add has named, which makes the
                // feat present.
                _feats[(int)use.FeatId] = (int)use.UsesRemaining;
                // The most it's shown has seen -- the greeting's, else a use's; the classic keeps no such memory.
                _featMax[(int)use.FeatId] = Math.Max(_featMax.GetValueOrDefault((int)use.FeatId), (int)use.UsesRemaining);
            }
            abilities = sheet = true;
        }
        if (Has(ActionQueue) && p.ActionQueue is { } queue) Queue(queue);
        if (Has(AbilityScores) && p.AbilityScores?.Values is { } now)
        {
            // Both arrays are built in full and copied over the stored scores, so all six are
            // replaced at once.
            int[] b = [now.StrBase, now.DexBase, now.ConBase, now.IntBase, now.WisBase, now.ChaBase];
            int[] f = [now.StrFinal, now.DexFinal, now.ConFinal, now.IntFinal, now.WisFinal, now.ChaFinal];
            b.CopyTo(_abilityBase, 0);
            f.CopyTo(_abilityFinal, 0);
            spells = sheet = true;
        }
        if (Has(Spelllikeability))
            foreach (var entry in p.SpellLikeAbilities ?? [])
            {
                switch (entry.Value)
                {
                    // Resizing to 2 keeps indexes 0 and 1 and drops every higher entry; growing
                    // adds nothing until updates arrive.
                    case SpellLikeAbilityResize resize:
                        _spellAbilities.RemoveAll(v => v.Index >= resize.NewSize);
                        break;
                    case SpellLikeAbilityEntryUpdate update:
                        _spellAbilities.RemoveAll(v => v.Index == update.Index);
                        _spellAbilities.Add(((int)update.Index, (int)update.SpellId, (int)update.CasterLevel, update.Readied));
                        break;
                }
                // Any entry raises the spells flag, including a resize that removed nothing.
                spells = true;
            }
    }

    /// <summary>
    /// Copies the non-null level counts of one class into the given table and reports whether any
    /// were present. For example, Level0 = 4 with the rest null sets only [class, 0] to 4 and
    /// returns true.
    /// </summary>
    private static bool Levels(SpellSlotClassUpdate c, int[,] into)
    {
        // An out-of-range class index writes nothing and counts as no change.
        if (c.ClassIndex >= ClassSlots) return false;
        byte?[] levels = [c.Level0, c.Level1, c.Level2, c.Level3, c.Level4, c.Level5,
            c.Level6, c.Level7, c.Level8, c.Level9];
        var any = false;
        for (var level = 0; level < SpellLevels; level++)
            if (levels[level] is { } n) { into[c.ClassIndex, level] = n; any = true; }
        return any;
    }
}
