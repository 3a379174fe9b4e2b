/*
 * Keeps a cached view of the player's creature up to date from decoded server messages: hit
 * points, movement rates, portrait, classes, name, equipped items, charges and the action queue.
 * It reports changes as JSON notifications through emit, and turns client requests, each a kind
 * plus a JSON body, into input messages through send. ToClient decides which server messages this
 * class consumes. FromClient parses the request body and dispatches it through Handle. Rest state
 * is shared between TimingEvent and Feedback through _resting and _timingIsRest. Small helpers
 * read 2DA cells and talk-table text through data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAnimationMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdatePlayerinfoMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using WelleDex.Net.Nwn.Bridge;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageMiscMessages;
using static WelleDex.Net.Nwn.Messages.ItemPropertyMessages;
using static WelleDex.Net.Nwn.Messages.GuiTimingEventMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

public sealed partial class NwnAbilities
{
    /// <summary>
    /// Copies only the fields present in the update; rates come in thousandths, so a walk rate of
    /// 1500 becomes 1.5f, and zero or negative rates are ignored. The result is true only when hit
    /// points, walk rate, portrait or attributes arrived; max HP, temporary HP or run rate alone
    /// leave it false.
    /// </summary>
    private bool Creature(GameObjUpdateObjListUpdateCreature u, ref bool spells)
    {
        bool changed = false;
        if (u.HpCurrent is { } hp) { _hp = hp; changed = true; }
        if (u.HpMax is { } hm) _maxHp = hm;
        if (u.HpTemp is { } ht) _tempHp = ht;
        if (u.WalkRate is { } wr && wr > 0) { _walkRate = wr / 1000f; changed = true; }
        if (u.RunRate is { } rr && rr > 0) _runRate = rr / 1000f;
        if (u.PortraitId is { } port)
        {
            _portrait = NwnWorldMirror.PortraitResRef(data, port, u.CustomPortrait);
            changed = true;
        }
        if (u.PrimaryAttributes is { } a)
        {
            (_race, _subrace, _deity, _gender, _goodEvil, _lawChaos) =
                (a.Race, a.Subrace, a.Deity, a.Gender, a.AlignmentGoodEvil, a.AlignmentLawChaos);
            // The class list is rebuilt from scratch on each attribute update, and a missing
            // domain or school is stored as -1.
            _classes.Clear();
            foreach (var c in a.Classes)
                _classes.Add(new ClassEntry
                {
                    Class = c.ClassId, Level = c.Level,
                    Domain1 = c.Domain1 ?? -1, Domain2 = c.Domain2 ?? -1, School = c.School ?? -1
                });
            // The caller's spells flag is only ever raised here, never cleared, so it can gather
            // changes over several updates.
            spells = changed = true;
        }
        return changed;
    }

    // A name arrives either as the original first/last pair or as a display
    // name; anything else keeps the name we already have.
    private bool Appearance(GameObjUpdateObjListAppearanceCreature a)
    {
        // With an original name whose last part is empty, Trim drops the trailing space, so "Ann"
        // and "" give "Ann".
        if ((a.Flags & UpdateCreatureAppearanceFlags.Name) != 0 &&
            a.Name?.Value is { } name)
            _name = name switch
            {
                OriginalCreatureName o => $"{Text(o.First)} {Text(o.Last)}".Trim(),
                DisplayCreatureName d => d.Name,
                _ => _name,
            };
        // Returns true whenever item info is flagged and present, even if the list is empty.
        if ((a.Flags & UpdateCreatureAppearanceFlags.ItemInfo) == 0 ||
            a.EquippedItems is not { } items) return false;
        foreach (var item in items)
            switch (item.Value)
            {
                case EquippedItemAdd add:
                    // One live item per slot: the bit picks the slot.
                    int slot = System.Numerics.BitOperations.Log2(add.Slot);
                    // The matching keys are copied into an array first, so removing them does not
                    // change the dictionary while it is being enumerated.
                    foreach (var prior in _equipped.Where(kv => kv.Value == slot).Select(kv => kv.Key).ToArray())
                        _equipped.Remove(prior);
                    _equipped[add.Oid] = slot;
                    // The item record stays in _items after a delete, which only frees the slot,
                    // so later charge updates can still find it.
                    _items[add.Oid] = add.Item;
                    break;
                case EquippedItemDelete del:
                    int gone = System.Numerics.BitOperations.Log2(del.Slot);
                    foreach (var prior in _equipped.Where(kv => kv.Value == gone).Select(kv => kv.Key).ToArray())
                        _equipped.Remove(prior);
                    break;
            }
        return true;
    }

    // A button that just used charges: the server owns the counter, so its
    // update is the whole truth — write it in.
    private bool UseCounts(GuiQuickbarUseCount q)
    {
        // Only object type 1 buttons naming a known item are applied. The uses list is padded with
        // nulls up to the property index: with one entry and index 3, three nulls are added and
        // then [3] is set. Counts above 255 are clamped to fit a byte.
        foreach (var b in q.Buttons)
        {
            if (b.ObjectType != 1 ||
                !_items.TryGetValue(b.ItemId, out var item)) continue;
            while (item.UsesLeft.Uses.Count <= b.PropertyIndex) item.UsesLeft.Uses.Add(null);
            item.UsesLeft.Uses[(int)b.PropertyIndex] = (byte)Math.Min(255, (int)b.Uses);
        }
        // True when the message carried any buttons, even if none of them matched a known item.
        return q.Buttons.Count > 0;
    }

    /// <summary>
    /// Applies adds and deletes, then publishes the whole queue rather than just the change. A
    /// delete removes every entry with the same action and group pair.
    /// </summary>
    private void Queue(ActionQueueChanges changes)
    {
        // Spell id 0 is a real spell (Acid Splash), so "none" can't be 0.
        foreach (var change in changes.Entries)
            switch (change.Value)
            {
                case ActionQueueAdd a:
                    // An add without a spell is stored as -1, which later gives an empty icon and
                    // name.
                    _queue.Add((a.ActionId, a.GroupId, a.SpellId is { } s ? (int)s : -1));
                    break;
                case ActionQueueDelete d:
                    _queue.RemoveAll(q => (q.Action, q.Group) == (d.Id, d.GroupId));
                    break;
            }
        // Each entry's id packs the action above the group: action 3 with group 5 gives
        // 0x00030005.
        var json = new JsonArray();
        foreach (var (action, group, spell) in _queue)
            json.Add(new JsonObject
            {
                ["id"] = QueueId((action, group)), ["action"] = action,
                ["spell"] = spell,
                ["icon"] = spell >= 0 ? Lower(data.TwoDA("spells", spell, "IconResRef")) : "",
                ["name"] = spell >= 0 ? Tlk("spells", spell, "Name") : ""
            });
        QueueChanged?.Invoke(json);
    }

    /// <summary>Decode what we keep. False leaves the bytes alone.</summary>
    public bool ToClient(NwnMessage message)
    {
        switch (message)
        {
            case GuiTimingEventInfo timing:
                TimingEvent(timing);
                return true;
            case ItemPropertyUpdateUses uses:
                ItemUses(uses);
                return true;
            // A polymorph of any other creature falls through to default and is left undecoded.
            case ClientSideMessagePolymorph shape when shape.Morpher == _player:
                // Our own creature changed shape: spellbook and abilities follow.
                _polymorphed = shape.IsPolymorphed;
                SendSpellbook();
                // 0x7F000000 is the same "no object" id that Id returns for a missing or invalid
                // target.
                SendAbilities(0x7F000000u);
                return true;
            default:
                return false;
        }
    }

    // A timing bar of event type 6 is a rest: its start begins one, and its
    // end without a finished rest cancels it.
    public void TimingEvent(GuiTimingEventInfo m)
    {
        if (m.Starting)
        {
            // A start that is not a rest marks the current bar as not-a-rest, so its later end
            // does nothing.
            _timingIsRest = m.EventType.GetValueOrDefault() == TimingRest;
            if (!_timingIsRest) return;
            _resting = true;
            Notify("rest", new JsonObject { ["state"] = "started",
                ["duration"] = m.Duration.GetValueOrDefault() / 1000f, ["nwnxAnimation"] = -1 });
        }
        else
        {
            // If finish feedback has already cleared _resting, the bar's end sends no second,
            // "cancelled" notice.
            if (_timingIsRest && _resting) RestEnded("cancelled");
            _timingIsRest = false;
        }
    }
    public void Feedback(ClientSideMessageFeedback m)
    {
        switch (m.Payload.Value)
        {
            // The _resting guard means a rest is reported as ended only once, whichever arrives
            // first: the feedback or the end of the timing bar.
            case FeedbackRestFinishedRest when _resting: RestEnded("finished"); break;
            case FeedbackRestCancelRest when _resting: RestEnded("cancelled"); break;
        }
    }
    private void RestEnded(string state)
    {
        _resting = false;
        Notify("rest", new JsonObject { ["state"] = state, ["duration"] = 0f });
    }

    /// <summary>Charges change on their own; the server announces each new
    /// count, and the abilities are sent again.</summary>
    public void ItemUses(ItemPropertyUpdateUses m)
    {
        // Updates for items never seen worn are dropped. The incoming counts replace the old list
        // as a new list.
        if (!_items.TryGetValue(m.Item, out var a)) return;
        a.UsesLeft.Uses = m.UsesLeft.Uses.ToList();
        SendAbilities(0x7F000000u);
    }

    /// One cast, as a notification. target is null for a conjuration
    /// (nothing targeted), a position for ground targeting.
    private void Casting(uint caster, CastAnimData spell, CastTargetData? target)
    {
        int sp = (int)spell.SpellId;
        // A ground target gives a three-number pos array; with no target position, pos is null.
        var pos = target?.TargetPosition is { } q
            ? new JsonArray(q.Item1, q.Item2, q.Item3) : null;
        uint castWith = spell.CastItemId;
        // With no target the spell is a conjuration, reported with the conj columns and the none
        // target; otherwise a cast, whose target falls back to the none id when only a position is
        // given.
        if (target is null)  // conjure: nothing to aim at, playback goes to caster
        NotifyFor(caster, "spell-conjure", new JsonObject
        {
            ["spell"] = sp, ["presentation"] = 0,
            ["target"] = 0x7F000000u, ["pos"] = null,
            ["duration"] = Seconds("ConjTime"), ["animation"] = Column("ConjAnim"),
            ["headVfx"] = Column("ConjHeadVisual"), ["handVfx"] = Column("ConjHandVisual"),
            ["groundVfx"] = Column("ConjGrndVisual"),
            ["sound"] = spell.Silent ? "" : Column("ConjSoundVFX"),
            ["voice"] = "", ["metaMagic"] = 0, ["fake"] = false
        });
        else NotifyFor(caster, "spell-cast", new JsonObject
        {
            ["spell"] = sp, ["presentation"] = 0,
            ["target"] = target.TargetOid ?? 0x7F000000u, ["pos"] = pos,
            ["duration"] = Seconds("CastTime"), ["recovery"] = 0f,
            ["animation"] = Column("CastAnim"), ["attackAnimation"] = "",
            ["headVfx"] = Column("CastHeadVisual"), ["handVfx"] = Column("CastHandVisual"),
            ["groundVfx"] = Column("CastGrndVisual"), ["sound"] = Column("CastSound"),
            ["item"] = castWith, ["fake"] = false
        });

        // Cells of the spell's own spells 2DA row; its times are in milliseconds.
        string Column(string col) => data.TwoDA("spells", sp, col);
        // "1500" gives 1.5f; an empty or non-numeric cell gives 0f.
        float Seconds(string col) => int.TryParse(Column(col), out var ms) ? ms / 1000f : 0f;
    }

    // Notifications name the object they concern.
    private void NotifyFor(uint subject, string kind, JsonNode payload) =>
        emit(new NotifyMessage { Kind = kind, Subject = subject,
            Json = payload.ToJsonString() }.Write());
    /// <summary>
    /// Same as NotifyFor, with the player's own creature as the subject.
    /// </summary>
    private void Notify(string kind, JsonNode payload) =>
        emit(new NotifyMessage { Kind = kind, Subject = _player,
            Json = payload.ToJsonString() }.Write());

    /// <summary>True when the kind was the bridge's to serve (used or not).</summary>
    public bool FromClient(string kind, string json)
    {
        JsonObject d;
        // An empty body reads as "{}", and a malformed or non-object body becomes an empty object,
        // so handlers always get an object.
        try { d = JsonNode.Parse(json.Length == 0 ? "{}" : json) as JsonObject ?? new(); }
        catch (JsonException) { d = new(); }
        // These three exception types, thrown while handling a claimed kind, are swallowed and
        // still report the kind as served.
        try { return Handle(kind, d); }
        catch (Exception e) when (e is InvalidOperationException or FormatException
                                  or JsonException) { return true; }
    }

    // Claimed kinds return true even when they don't act.
    private bool Handle(string kind, JsonObject d)
    {
        switch (kind)
        {
            case "quickbar":
                // The client asks; without a quickbar yet, the push waits
                // until one arrives.
                _quickbarWanted = true;
                // The _quickbarWanted flag records the request so the push can happen later once a
                // quickbar exists.
                if (_quickbar.Length != 0) SendQuickbar();
                return true;
            case "quickbar-set":
                QuickbarSet(d);
                return true;
            case "spellbook":
                SendSpellbook();
                return true;
            case "abilities":
                _abilitiesWanted = true;
                // A missing target reads as the none id.
                SendAbilities(Id(d, "target"));
                return true;
            case "character":
                Sheet(d);
                return true;
            case "cast-spell":
                CastSpell(d);
                return true;
            case "use-feat":
                UseFeat(d);
                return true;
            case "use-skill":
                UseSkill(d);
                return true;
            case "use-item":
            case "item-use":
                // Both spellings go to UseItem, which is told which one was used and decides the
                // return value.
                return UseItem(d, kind == "item-use");
            case "action-mode":
                // The default of -1 means a request without a mode does nothing.
                int mode = Int(d, "mode", -1);
                // Toggles when the mode is not in ModeBits or its requested state differs from the
                // current one; a missing "on" reads as false, so a request for an active mode
                // without it turns that mode off.
                if (mode >= 0 && (!ModeBits.ContainsKey(mode) || Bool(d, "on") != ModeOn(mode)))
                    ToggleMode(mode);
                return true;
            case "counterspell":
                uint target = Id(d, "target");
                // Counterspell is sent only when a real target was given.
                if (target != 0x7F000000u)
                    send(new InputToggleMode
                    {
                        Mode = Messages.InputMessages.ToggleMode.Counterspell,
                        Target = target
                    });
                return true;
            case "rest":
                send(new Messages.InputMessages.InputRest());
                return true;
            case "clear-actions":
                ClearActions(d);
                return true;
            case "cancel-polymorph":
                send(new Messages.InputMessages.InputCancelPolymorph { Creature = _player });
                return true;
            case "spell-memorize":
                Memorize(d);
                return true;
            default:
                return false;
        }
    }

    // By queue id, one entry by its index, or without either the whole queue.
    private void ClearActions(JsonObject d)
    {
        // Without an id, a missing or negative index clears the whole queue, and an index past the
        // end clears nothing.
        IEnumerable<(ushort Action, ushort Group, int Spell)> picked;
        if (d["id"] is null)
        {
            int index = Int(d, "index", -1);
            picked = index < 0 ? _queue : _queue.Skip(index).Take(1);
        }
        else picked = _queue.Where(q => QueueId((q.Action, q.Group)) == Id(d, "id"));
        // The picked entries are copied into an array before any cancel is sent.
        foreach (var (action, group, _) in picked.ToArray())
            send(new Messages.InputMessages.InputCancelAction
                { ActionId = action, GroupId = group });
    }

    /// <summary>A queue entry's identity: the action is what waits, the group
    /// is where — only the pair is unique.</summary>
    public static uint QueueId((ushort Action, ushort Group) q) => (uint)q.Action << 16 | q.Group;

    private static int Int(JsonObject d, string key, int fallback = 0)
    {
        if (d[key] is JsonValue v)
        {
            // Whole numbers are read as int first; a fractional value such as 2.9 is truncated to
            // 2, and strings or missing keys give the fallback.
            if (v.TryGetValue<int>(out int i)) return i;
            if (v.TryGetValue<double>(out double f)) return (int)f;
        }
        return fallback;
    }

    /// <summary>
    /// A missing key or a non-boolean value reads as false.
    /// </summary>
    private static bool Bool(JsonObject d, string key) =>
        d[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    /// <summary>An object id; missing or not positive reads as none.</summary>
    private static uint Id(JsonObject d, string key)
    {
        // Zero, negative, missing and non-numeric values all map to the 0x7F000000 "no object" id.
        if (d[key] is JsonValue v && v.TryGetValue<long>(out var n) && n > 0) return (uint)n;
        return 0x7F000000u;
    }

    private static (float, float, float)? Pos(JsonObject d)
    {
        // Needs exactly three entries; if any of them is not a number, the whole position is null.
        if (d["pos"] is not JsonArray p || p.Count != 3) return null;
        var xyz = (Coord(p[0]), Coord(p[1]), Coord(p[2]));
        return xyz is ({ } x, { } y, { } z) ? (x, y, z) : null;
    }

    /// <summary>One coordinate; anything but a number reads as none.</summary>
    private static float? Coord(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var c) ? (float)c : null;

    /// <summary>
    /// The 2DA cell holds a talk-table reference; an unparsable cell or empty text returns the
    /// fallback.
    /// </summary>
    private string Tlk(string table, int row, string column, string fallback = "") =>
        uint.TryParse(data.TwoDA(table, row, column), out uint r) &&
        data.Text(r) is { Length: > 0 } t ? t : fallback;

    /// <summary>Hex cells, with or without a 0x prefix.</summary>
    private static int Hex(string raw) => int.TryParse(
        raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? raw[2..] : raw,
        System.Globalization.NumberStyles.HexNumber, null, out int v) ? v : 0;

    /// <summary>
    /// A cell that is not an integer, including an empty one, gives the fallback, -1 by default.
    /// </summary>
    private int Cell(string table, int row, string column, int fallback = -1) =>
        int.TryParse(data.TwoDA(table, row, column), out int v) ? v : fallback;

    // Resource names are case-insensitive; the client reads them lowercase.
    private static string Lower(string s) => s.ToLowerInvariant();

    /// <summary>
    /// String references are resolved with the string's gender; literal strings are returned as
    /// they are.
    /// </summary>
    private string Text(NwnLocString l) => l.IsStrRef ? data.Text(l.StrRef, l.Gender) : l.Text;

    private string ItemName(ItemAppearanceAndProps item) => NwnItems.Name(data, item);

    /// <summary>The carried items when there are any, else every item seen
    /// worn.</summary>
    private IEnumerable<(uint Oid, ItemAppearanceAndProps Item)> KnownItems()
    {
        // A null Carried delegate is treated the same as an empty list, so the worn items in
        // _items are used instead.
        var carried = Carried?.Invoke().ToList() ?? [];
        return carried.Count > 0 ? carried :
            _items.Select(kv => (kv.Key, kv.Value));
    }
}
