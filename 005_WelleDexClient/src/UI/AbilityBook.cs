using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelleDex.Client.Gameplay;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>The controlled creature's ABILITY BOOK: feats with their current uses, action
/// modes, skills, usable items and spells, from `abilities` and `spellbook` frames, kept
/// live by notifies and cleared on control change.</summary>
public sealed class AbilityBook
{
    public readonly ClientSession Session;

    /// <summary>
    /// Replaced wholesale by each abilities frame, so re-read the property after Changed rather
    /// than keeping a reference to an older list.
    /// </summary>
    public List<FeatAbility> Feats { get; private set; } = [];
    public List<ModeAbility> Modes { get; private set; } = [];
    public List<SkillAbility> Skills { get; private set; } = [];
    /// <summary>
    /// Also replaced, not mutated, when an equipment notify flips one item's Equipped flag.
    /// </summary>
    public List<ItemAbility> Items { get; private set; } = [];

    /// <summary>The controlled creature's known spells from the last spellbook frame.</summary>
    public List<BookSpell> Spells { get; private set; } = [];
    /// <summary>The spellbook's casting classes: name and icon by class id.</summary>
    public readonly Dictionary<int, string> ClassNames = [];
    public readonly Dictionary<int, string> ClassIcons = [];
    /// <summary>Item display facts learned from item-info answers and the inventory, by item id.</summary>
    public readonly Dictionary<uint, (string Name, string[] Icon, bool Equippable)> ItemInfo = [];
    /// <summary>
    /// Item id to the slot it is equipped in. A missing entry means not equipped.
    /// </summary>
    private readonly Dictionary<uint, int> _equipmentSlots = [];
    /// <summary>
    /// Item id to its equippable slots value. Zero reads as not equippable.
    /// </summary>
    private readonly Dictionary<uint, int> _equipableSlots = [];
    /// <summary>Server-supplied facts for an explicitly requested target, by id.</summary>
    public readonly Dictionary<uint, JsonElement> TargetFacts = [];
    /// <summary>
    /// Items already asked for with item-info. EquipableSlots and DescribeItem share it, so each
    /// item is requested at most once until Reset.
    /// </summary>
    private readonly HashSet<uint> _askedInfo = [];
    /// <summary>The creature the spellbook was last loaded for; spell counts read as
    /// unloaded unless this is the controlled creature.</summary>
    public uint SpellbookLoadedFor { get; private set; }
    /// <summary>True while the controlled creature is polymorphed, per the last spellbook frame.</summary>
    public bool Polymorphed { get; private set; }

    /// <summary>True after the first abilities frame for the controlled creature; cleared
    /// on control change.</summary>
    public bool Loaded { get; private set; }
    public uint LoadedFor { get; private set; }

    /// <summary>The controlled creature's form-ability numbers from the last spellbook frame.</summary>
    public int[] FormAbilities { get; private set; } = [];

    public event Action? Changed;

    public AbilityBook(ClientSession session)
    {
        Session = session;
        Session.NotifyReceived += OnNotify;
        Session.ControlledChanged += Reset;
    }

    /// <summary>
    /// A control change drops everything, including the asked set, so the next creature re-requests
    /// item facts. Changed lets views discard stale entries.
    /// </summary>
    private void Reset(uint controlled)
    {
        Loaded = false;
        // Zero makes SpellUses read as unloaded until the new creature's spellbook frame arrives.
        LoadedFor = SpellbookLoadedFor = 0;
        Feats.Clear();
        Modes.Clear();
        Skills.Clear();
        Items.Clear();
        Spells.Clear();
        ClassNames.Clear();
        ClassIcons.Clear();
        ItemInfo.Clear();
        TargetFacts.Clear();
        _equipmentSlots.Clear();
        _equipableSlots.Clear();
        _askedInfo.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// An item with no recorded slot compares as -1.
    /// </summary>
    public bool IsEquipped(uint item, int slot) =>
        _equipmentSlots.GetValueOrDefault(item, -1) == slot;

    public int EquipableSlots(uint item)
    {
        // Returns 0 until the answer arrives. The answer fills this map only if it carries
        // equipSlots.
        if (!_equipableSlots.ContainsKey(item) && _askedInfo.Add(item))
            Session.Request("item-info", new { item });
        return _equipableSlots.GetValueOrDefault(item);
    }

    /// <summary>The inventory panel already carries the slot and display facts for a
    /// carried item; remember them here.</summary>
    public void RememberInventoryItem(ItemEntry item)
    {
        var info = item.Info;
        if (info is null)
            return;
        // Equippable is derived from a non-zero Slots value.
        ItemInfo[item.Id] = (item.Name, item.Icon, info.Slots != 0);
        _equipableSlots[item.Id] = info.Slots;
    }

    public void Refresh(uint target = 0)
    {
        // A target of 0 asks for the controlled creature alone.
        if (target != 0) Session.Request("abilities", new { target });
        else Session.Request("abilities");
    }

    /// <summary>
    /// With duplicate ids, these lookups return the first match.
    /// </summary>
    public FeatAbility? Feat(int id) => Feats.FirstOrDefault(f => f.Feat == id);
    public ModeAbility? Mode(int id) => Modes.FirstOrDefault(m => m.Mode == id);
    public SkillAbility? Skill(int id) => Skills.FirstOrDefault(s => s.Skill == id);
    public ItemAbility? Item(uint id) => Items.FirstOrDefault(i => i.Item == id);

    /// <summary>Resolve a bar item binding's current item from the live list; null when
    /// it is not carried.</summary>
    public ItemAbility? ResolveItem(BarSlot slot) => Item(slot.Item);

    /// <summary>The power a bar slot names: by its stable key when it has one, else by
    /// property index; with no property set, the first ready power or else the first.</summary>
    public ItemPower? ResolvePower(BarSlot slot, ItemAbility item)
    {
        // A bound property uses a non-empty power key over the index. When neither matches, the
        // result is null; there is no fallback to another power.
        if (slot.Prop >= 0)
            return slot.ItemPowerKey.Length > 0
                ? item.Powers.FirstOrDefault(p => p.Key == slot.ItemPowerKey)
                : item.Powers.FirstOrDefault(p => p.Index == slot.Prop);
        // Null when the item has no powers.
        return item.Powers.FirstOrDefault(p => p.Ready) ?? item.Powers.FirstOrDefault();
    }

    /// <summary>Refresh an item slot's identity and presentation from the live item;
    /// returns whether anything changed.</summary>
    public bool RememberItem(BarSlot slot)
    {
        // Only item slots whose item is in the live list are refreshed.
        if (slot.Kind != "item" || ResolveItem(slot) is not { } item)
            return false;
        // Computed before the assignments below, which would otherwise make every comparison
        // equal.
        var changed = slot.Item != item.Item
            || slot.Name != item.Name
            || slot.ItemKey != item.Key
            || slot.ItemHasPower != (item.Powers.Length > 0)
            || !slot.ItemIcons.SequenceEqual(item.Icon);
        // An unresolved bound power leaves Prop and ItemPowerKey as they were.
        if (slot.Prop >= 0 && ResolvePower(slot, item) is { } power)
        {
            changed |= slot.Prop != power.Index || slot.ItemPowerKey != power.Key;
            slot.Prop = power.Index;
            slot.ItemPowerKey = power.Key;
        }
        slot.Item = item.Item;
        slot.Name = item.Name;
        slot.ItemKey = item.Key;
        slot.ItemIcons = item.Icon;
        slot.ItemHasPower = item.Powers.Length > 0;
        return changed;
    }

    /// <summary>Whether a mode is currently on, per the last frame or notify.</summary>
    public bool ModeOn(int mode) => Mode(mode)?.On == true;

    /// <summary>Name and icons for an item, from the live list or learned item facts; an
    /// unknown item is asked for once and yields null.</summary>
    public (string Name, string[] Icon)? DescribeItem(uint id)
    {
        if (Item(id) is { } item) return (item.Name, item.Icon);
        if (ItemInfo.TryGetValue(id, out var info)) return (info.Name, info.Icon);
        // One request per item the first time its name is needed.
        if (_askedInfo.Add(id)) Session.Request("item-info", new { item = id });
        // Stays null until the item-info notify lands. Changed then prompts callers to ask again.
        return null;
    }

    /// <summary>Live use/total counters for a spell. `cls` is the casting class, `meta` the
    /// requested metamagic mask, or 255 for only the unmodified base spell. Results read as
    /// unloaded until the controlled creature's spellbook has arrived.</summary>
    public QuickbarSpellCounts SpellUses(int spell, int cls, int meta = 255) =>
        QuickbarSpellCounts.Read(Spells,
            SpellbookLoadedFor != 0 && SpellbookLoadedFor == Session.ControlledId,
            spell, cls, meta);

    private void OnNotify(NotifyMessage m)
    {
        // Frames and item notifies count only when their subject is the controlled creature.
        if (m.Kind == "abilities" && m.Subject == Session.ControlledId) Parse(m.Json);
        else if (m.Kind == "spellbook" && m.Subject == Session.ControlledId) ParseSpellbook(m.Json);
        else if (m.Kind == "item-info"
            && m.Subject == Session.ControlledId)
        {
            using var doc = JsonDocument.Parse(m.Json);
            var root = doc.RootElement;
            var item = root.GetProperty("item").GetUInt32();
            ItemInfo[item] = (Str(root, "name"), Strings(root, "icon"), root.GetProperty("equippable").GetBoolean());
            // equipSlots is optional. Without it, any earlier value is kept.
            if (root.TryGetProperty("equipSlots", out var requestedSlots))
                _equipableSlots[root.GetProperty("item").GetUInt32()] = requestedSlots.GetInt32();
            // Equipped with a slot records it. Equipped without a slot, or unequipped, clears the
            // entry.
            if (root.TryGetProperty("equipped", out var equipped))
            {
                var identity = root.GetProperty("item").GetUInt32();
                if (equipped.GetBoolean() && root.TryGetProperty("slot", out var slot))
                    _equipmentSlots[identity] = slot.GetInt32();
                else
                    _equipmentSlots.Remove(identity);
            }
            Changed?.Invoke();
        }
        else if (m.Kind == "creature-equipment"
            && m.Subject == Session.ControlledId)
        {
            using var doc = JsonDocument.Parse(m.Json);
            var item = doc.RootElement.GetProperty("item").GetUInt32();
            var slot = doc.RootElement.GetProperty("slot").GetInt32();
            // A negative slot means the item came off.
            var equipped = slot >= 0;
            if (equipped)
                _equipmentSlots[item] = slot;
            else
                _equipmentSlots.Remove(item);
            Items = [.. Items.Select(i => i.Item == item ? i with { Equipped = equipped } : i)];
            Changed?.Invoke();
        }
        else if (m.Kind == "action-mode")
        {
            using var doc = JsonDocument.Parse(m.Json);
            var j = doc.RootElement;
            // Action-mode notifies name their creature in the body, so other creatures' modes are
            // filtered here.
            if (j.GetProperty("creature").GetUInt32() != Session.ControlledId) return;
            var mode = j.GetProperty("mode").GetInt32();
            var on = j.GetProperty("on").GetBoolean();
            // A mode missing from the list is not added.
            Modes = [.. Modes.Select(x => x.Mode == mode ? x with { On = on } : x)];
            Changed?.Invoke();
        }
    }

    private void Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // GetProperty throws on a missing field, so these fields are required. Str, Strings and
        // Subs fall back to empty or -1 instead.
        Feats = [.. r.GetProperty("feats").EnumerateArray().Select(f => new FeatAbility(
            f.GetProperty("feat").GetInt32(), Str(f, "name"), Str(f, "icon"),
            f.GetProperty("uses").GetInt32(), f.GetProperty("max").GetInt32(),
            f.GetProperty("targetType").GetInt32(), f.GetProperty("hostile").GetBoolean(),
            f.GetProperty("master").GetInt32(), Str(f, "masterName"), Str(f, "masterIcon"),
            Subs(f)))];
        Modes = [.. r.GetProperty("modes").EnumerateArray().Select(x => new ModeAbility(
            x.GetProperty("mode").GetInt32(), Str(x, "name"), Str(x, "icon"),
            x.GetProperty("on").GetBoolean(), x.GetProperty("feat").GetInt32(),
            x.GetProperty("combat").GetBoolean()))];
        Skills = [.. r.GetProperty("skills").EnumerateArray().Select(s => new SkillAbility(
            s.GetProperty("skill").GetInt32(), Str(s, "name"), Str(s, "icon"),
            s.GetProperty("rank").GetInt32(), s.GetProperty("targetType").GetInt32(),
            s.GetProperty("hostile").GetBoolean(), Subs(s)))];
        Items = [.. r.GetProperty("items").EnumerateArray().Select(i => new ItemAbility(
            i.GetProperty("item").GetUInt32(), Str(i, "name"), Strings(i, "icon"),
            i.GetProperty("stack").GetInt32(), i.GetProperty("charges").GetInt32(),
            i.GetProperty("identified").GetBoolean(), i.GetProperty("equipped").GetBoolean(),
            i.GetProperty("usable").GetBoolean(),
            [.. i.GetProperty("props").EnumerateArray().Select(p => new ItemPower(
                p.GetProperty("index").GetInt32(), Str(p, "name"), p.GetProperty("spell").GetInt32(), Str(p, "icon"),
                p.GetProperty("targetType").GetInt32(), p.GetProperty("hostile").GetBoolean(),
                p.GetProperty("uses").GetInt32(), p.GetProperty("ready").GetBoolean(),
                Str(p, "key")))],
            Str(i, "key")))];
        // Entries are only added or overwritten here. An item listed without a slot keeps any
        // earlier entry.
        foreach (var item in r.GetProperty("items").EnumerateArray())
            if (item.TryGetProperty("slot", out var slot))
                _equipmentSlots[item.GetProperty("item").GetUInt32()] = slot.GetInt32();
        Loaded = true;
        LoadedFor = Session.ControlledId;
        // Target facts are kept only when the field is an object.
        if (r.TryGetProperty("target", out var tf) && tf.ValueKind == JsonValueKind.Object)
        {
            var id = tf.GetProperty("id").GetUInt32();
            // Clone is needed because the document, and every element borrowed from it, is
            // disposed when this method returns.
            TargetFacts[id] = tf.Clone();
            // Raised before Changed, for the one target id.
            TargetFactsArrived?.Invoke(id);
        }
        Changed?.Invoke();
    }

    /// <summary>One explicitly known target just refreshed (for summaries that display its
    /// facts); distinct from <see cref="Changed"/> which is about the controlled creature.</summary>
    public event Action<uint>? TargetFactsArrived;

    /// <summary>Read a spellbook frame: every class's known spells by level, then the
    /// class-less spell abilities.</summary>
    private void ParseSpellbook(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var spells = new List<BookSpell>();
        // Cleared before refilling, so classes absent from this frame vanish.
        ClassNames.Clear(); ClassIcons.Clear();
        foreach (var cls in root.GetProperty("classes").EnumerateArray())
        {
            var classIndex = cls.GetProperty("class").GetInt32();
            ClassNames[classIndex] = Str(cls, "name");
            ClassIcons[classIndex] = Str(cls, "icon");
            foreach (var level in cls.GetProperty("levels").EnumerateArray())
            {
                var lvl = level.GetProperty("level").GetInt32();
                foreach (var s in level.GetProperty("spells").EnumerateArray())
                    spells.Add(new BookSpell(s.GetProperty("spell").GetInt32(), classIndex, lvl,
                        s.GetProperty("meta").GetInt32(), s.GetProperty("ready").GetInt32(),
                        s.GetProperty("total").GetInt32()));
            }
        }
        // Class-less spell abilities are stored with class 255, level -1 and meta 0.
        if (root.TryGetProperty("abilities", out var aliases))
            foreach (var spell in aliases.EnumerateArray())
                spells.Add(new BookSpell(spell.GetProperty("spell").GetInt32(),
                    255, -1, 0,
                    spell.GetProperty("ready").GetInt32(), spell.GetProperty("total").GetInt32()));
        // Swapped in only once fully built, so readers never see a partial list.
        Spells = spells;
        // Only a literal true counts. A missing or non-boolean value reads false.
        Polymorphed = root.TryGetProperty("polymorphed", out var p) &&
            p.ValueKind == JsonValueKind.True;
        FormAbilities = root.TryGetProperty("formAbilities", out var fa) &&
            fa.ValueKind == JsonValueKind.Array
            ? [.. fa.EnumerateArray().Select(x => x.GetInt32())] : [];
        SpellbookLoadedFor = Session.ControlledId;
        Changed?.Invoke();
    }

    /// <summary>
    /// An absent or non-string value yields an empty string.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? Kit.NwnText.Strip(p.GetString()!)
            : "";
    /// <summary>
    /// Null array elements become empty strings.
    /// </summary>
    private static string[] Strings(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
            ? [.. p.EnumerateArray().Select(x => x.GetString() ?? "")]
            : [];
    /// <summary>
    /// A subs value that is present but not an array makes EnumerateArray throw. A missing
    /// targetType reads -1.
    /// </summary>
    private static SubChoice[] Subs(JsonElement e) =>
        e.TryGetProperty("subs", out var p)
            ? [.. p.EnumerateArray().Select(s => new SubChoice(s.GetProperty("id").GetInt32(), Str(s, "name"), Str(s, "icon"),
                s.TryGetProperty("targetType", out var t) ? t.GetInt32() : -1))]
            : [];
}
