/*
 * Turns client JSON requests into input messages for the server (memorizing spells, toggling
 * modes, using feats, skills and items) and builds the "abilities" snapshot from cached player
 * state. State merges server mode bits into the shared _modesOn set, which ModeList and ModeOn
 * later read. SendAbilities does nothing until a player exists and _abilitiesWanted is set.
 * UseSkill hands item-targeted uses to UseItem. ItemList and UseItem count activatable properties
 * the same way, so a property's listed position matches the index sent back.
 */
using System.Text.Json.Nodes;

using WelleDex.Net.Nwn.Messages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Player abilities — feats, skills, modes, and items. Everything that casts or toggles is sent as a request; the server validates it.</summary>
public sealed partial class NwnAbilities
{
    /// <summary>
    /// Chooses how a cast is aimed: a real target id wins, then a position if one was given; with
    /// neither, it aims at the player with HasTarget.
    /// </summary>
    private (InputMessages.CastSpellFlags, uint?, (float X, float Y, float Z)?) Aim(JsonObject d) { uint target = Id(d, "target"); return target != 0x7F000000 ? (InputMessages.CastSpellFlags.HasTarget, target, null) : Pos(d) is { } place ? (InputMessages.CastSpellFlags.HasPosition, null, place) : (InputMessages.CastSpellFlags.HasTarget, _player, null); }

    /// <summary>Prepare or clear a spell slot. Domain slots carry their spell level in the domain-level byte.</summary>
    private void Memorize(JsonObject d)
    {
        // Missing fields default to -1, so they fail the range checks below.
        int cls = Int(d, "class", -1), lvl = Int(d, "level", -1), slot = Int(d, "slot", -1), spell = Int(d, "spell", -1);
        // The message carries the index of the class within _classes, not the class id.
        int multi = _classes.FindIndex(c => c.Class == cls);
        if (multi < 0 || multi >= ClassSlots || lvl is < 0 or >= SpellLevels || slot < 0) return;
        // A negative spell clears the slot, and no domain check is needed.
        if (spell < 0) { send(new InputMessages.InputUnMemorizeSpell { MultiClass = (byte)multi, SpellLevel = (byte)lvl, SpellSlot = (byte)slot}); return; }
        bool domain = _domainSlots.Contains((multi, lvl, slot));
        // DomainLevel repeats the spell level only for slots listed in _domainSlots, otherwise 0;
        // a domain slot at level 3 sends 3.
        send(new InputMessages.InputMemorizeSpell { MultiClass = (byte)multi, SpellId = (uint)spell, SpellSlot = (byte)slot, DomainLevel = (byte)(domain ? lvl : 0), MetaType = (byte)Int(d, "meta", 0) });
    }

    private bool ModeOn(int mode) => _modesOn.Contains(mode);

    private void State(uint state)
    {
        // The first state read only reports modes that are on; modes found off are cleared silently.
        bool first = !_stateKnown; _stateKnown = true;
        foreach (var (mode, bit) in ModeBits)
        {
            // Unchanged modes are skipped, so repeating the same state sends no notifications.
            bool on = (state & bit) != 0; if (on == _modesOn.Contains(mode)) continue;
            if (on) _modesOn.Add(mode); else _modesOn.Remove(mode);
            if (first && !on) continue;
            Notify("action-mode", new JsonObject { ["creature"] = _player, ["mode"] = mode, ["on"] = on, ["name"] = ModeName(mode), ["feedback"] = "" });
        }
    }

    /// <summary>
    /// Modes above ModeDefensiveStance, and counterspell, are never sent; the int is cast straight
    /// to the wire enum.
    /// </summary>
    private void ToggleMode(int mode) { if (mode > ModeDefensiveStance || mode == ModeCounterspell) return; send(new InputMessages.InputToggleMode { Mode = (InputMessages.ToggleMode)mode }); }

    /// <summary>Mode names: the feat's name where the row has a feat, otherwise the row's own name.</summary>
    private string ModeName(int mode)
    { var modeRow = Modes.FirstOrDefault(x => x.Mode == mode); return modeRow.Name is null ? (mode == ModeCounterspell ? "Counterspell" : "") : modeRow.Feat >= 0 ? FeatName(modeRow.Feat) : mode == ModeParry ? Tlk("skills", SkillParry, "Name", modeRow.Name) : modeRow.Name; }

    /// <summary>
    /// The range check keeps the bit shift inside the mask; skill 3 tests bit 8 of _skillsUsable.
    /// </summary>
    private bool SkillUsable(int skill) => skill is >= 0 and < TargetPlaceable && ((int)_skillsUsable & (1 << skill)) != 0;
    /// <summary>
    /// A negative Feat or Skill means no such requirement; Caster asks only for any caster class.
    /// </summary>
    private bool Qualifies((int Mode, int Feat, int Skill, bool Caster, string Name) m) => (m.Feat < 0 || _feats.ContainsKey(m.Feat)) && (m.Skill < 0 || SkillUsable(m.Skill)) && (!m.Caster || _classes.Any(c => IsCaster(c.Class)));

    /// <summary>Sends the feats, modes, skills and items the player can use, plus facts about the given target.</summary>
    private void SendAbilities(uint target = 0x7F000000)
    {
        if (_player == 0 || !_abilitiesWanted) return; // the session's user hasn't asked for them
        // The target sentinel sends a null target; injured and canCancelPolymorph can be true only
        // when the target is the player; party is null when PartyFacts is unset.
        Notify("abilities", new JsonObject { ["feats"] = FeatList(), ["modes"] = ModeList(), ["skills"] = SkillList(), ["items"] = ItemList(), ["target"] = target == 0x7F000000 ? null : new JsonObject { ["id"] = target, ["self"] = target == _player, ["injured"] = target == _player && _hp < _maxHp, ["canCancelPolymorph"] = target == _player && (_polymorphed || _formSpells.Length != 0), ["party"] = PartyFacts?.Invoke(target) } });
    }

    /// <summary>
    /// Falls back to the 2DA LABEL when the talk table has no name.
    /// </summary>
    private string FeatName(int feat) => Tlk("feat", feat, "FEAT", data.TwoDA("feat", feat, "LABEL"));

    /// <summary>
    /// A feat counts as usable from the bar if it is an attack feat or casts a spell.
    /// </summary>
    private bool IsActiveFeat(int feat) => AttackFeats.Contains(feat) || Cell("feat", feat, "SPELLID", -1) >= 0;

    private JsonArray FeatList()
    {
        // Successors of feats the player holds are hidden, so only the lowest rung of each chain
        // is listed; holding A and B where A's SUCCESSOR is B drops B.
        var ladder = _feats.Keys.Select(f => Cell("feat", f, "SUCCESSOR", -1)).Where(f => f >= 0).ToHashSet();
        // Feats tied to modes appear in ModeList instead.
        var modeFeats = Modes.Where(m => m.Feat >= 0).Select(m => m.Feat).ToHashSet();
        JsonArray arr = [];
        foreach (var (feat, baseUses) in _feats)
        {
            if (ladder.Contains(feat) || modeFeats.Contains(feat) || !IsActiveFeat(feat)) continue;
            int spell = Cell("feat", feat, "SPELLID", -1);
            int master = Cell("feat", feat, "MASTERFEAT", -1);
            JsonArray subs = [];
            // Feat 5 gets two fixed sub-options, ids 1 and 2, each with target type 2; other feats
            // take up to five radial sub-spells that exist.
            if (feat == 5)
            {
                subs.Add(new JsonObject { ["id"] = 1, ["name"] = "Leg", ["icon"] = "", ["targetType"] = 2 });
                subs.Add(new JsonObject { ["id"] = 2, ["name"] = "Arm", ["icon"] = "", ["targetType"] = 2 });
            }
            else if (spell >= 0) for (int i = 1; i <= 5; i++) { int sub = Cell("spells", spell, $"SubRadSpell{i}", -1); if (sub > 0 && SpellExists(sub)) subs.Add(new JsonObject { ["id"] = sub, ["name"] = Tlk("spells", sub, "Name", data.TwoDA("spells", sub, "Label")), ["icon"] = Lower(data.TwoDA("spells", sub, "IconResRef")), ["targetType"] = SpellTargetType(sub) }); }
            // A null use count means unlimited and sends -1 for uses and max. Target type
            // precedence: attack feat, then TARGETSELF, then the spell's own type, else 1.
            arr.Add(new JsonObject { ["feat"] = feat, ["name"] = FeatName(feat), ["icon"] = Lower(data.TwoDA("feat", feat, "ICON")), ["uses"] = baseUses ?? -1, ["max"] = baseUses is null ? -1 : _featMax.GetValueOrDefault(feat), ["targetType"] = AttackFeats.Contains(feat) ? 2 : Cell("feat", feat, "TARGETSELF", 0) == 1 ? 1 : spell >= 0 ? SpellTargetType(spell) : 1, ["hostile"] = Cell("feat", feat, "HostileFeat", 0) == 1 || (spell >= 0 && Cell("spells", spell, "HostileSetting", 0) == 1), ["spell"] = spell, ["master"] = master, ["masterName"] = master >= 0 ? Tlk("masterfeats", master, "STRREF", "") : "", ["masterIcon"] = master >= 0 ? Lower(data.TwoDA("masterfeats", master, "ICON")) : "", ["subs"] = subs });
        }
        return arr;
    }

    /// <summary>Toggle modes the player qualifies for, with their icon, state and whether they are combat modes.</summary>
    private JsonArray ModeList()
    {
        JsonArray arr = [];
        // Only rows passing the feat, skill and caster requirements are listed.
        foreach (var m in Modes.Where(Qualifies))
        {
            // the feat's own icon, else the skill icon for the first three modes
            string icon = m.Feat >= 0 ? Lower(data.TwoDA("feat", m.Feat, "ICON")) : m.Mode is >= 0 and <= 2 ? Lower(data.TwoDA("skills", m.Mode == ModeParry ? SkillParry : m.Mode == ModeStealth ? SkillMoveSilently : SkillSearch, "Icon")) : "";
            arr.Add(new JsonObject { ["mode"] = m.Mode, ["name"] = ModeName(m.Mode), ["icon"] = icon, ["on"] = ModeOn(m.Mode), ["feat"] = m.Feat, ["combat"] = CombatModes.Contains(m.Mode) });
        }
        return arr;
    }

    private JsonArray SkillList()
    {
        JsonArray arr = [];
        // ActiveSkills maps each skill to its target type and hostility.
        foreach (var (skill, (ttype, hostile)) in ActiveSkills)
        {
            if (!SkillUsable(skill)) continue;
            JsonArray subs = [];
            // The four trap actions use fixed sub-skill ids 0, 102, 100 and 101.
            if (skill == SkillDisableTrap)
            {
                subs.Add(new JsonObject { ["id"] = 0, ["name"] = "Disarm Trap", ["icon"] = "ir_dis_trap" });
                subs.Add(new JsonObject { ["id"] = 102, ["name"] = "Examine Trap", ["icon"] = "ir_examine" });
                subs.Add(new JsonObject { ["id"] = 100, ["name"] = "Flag Trap", ["icon"] = "ir_flag_trap" });
                subs.Add(new JsonObject { ["id"] = 101, ["name"] = "Recover Trap", ["icon"] = "ir_rec_trap" });
            }
            // Skills missing from _skillRanks report rank 0.
            arr.Add(new JsonObject { ["skill"] = skill, ["name"] = Tlk("skills", skill, "Name", data.TwoDA("skills", skill, "Label")), ["icon"] = Lower(data.TwoDA("skills", skill, "Icon")), ["rank"] = _skillRanks.TryGetValue(skill, out var s) ? s.Rank : 0, ["targetType"] = ttype, ["hostile"] = hostile, ["subs"] = subs });
        }
        return arr;
    }

    private static bool Activatable(GameObjUpdateAppearanceMessages.ItemPropertyEntry p) => p.Name is PropCastSpell or PropThievesTools or PropTrap or PropHealersKit;
    /// <summary>
    /// Only these two base item ids are treated as potions.
    /// </summary>
    private static bool IsPotion(uint baseItem) => baseItem is 49 or 104;

    private JsonArray ItemList()
    {
        JsonArray arr = [];
        foreach (var (id, add) in KnownItems())
        {
            JsonArray props = [];
            // charge counts only activatable properties, so UsesLeft is indexed by activatable
            // position; with properties [other, A, B], A reads entry 0 and B entry 1.
            int charge = 0;
            for (int i = 0; i < add.Properties.Count; i++)
            {
                var p = add.Properties[i];
                if (!Activatable(p)) continue;
                // A missing or null entry gives -1.
                int uses = charge < add.UsesLeft.Uses.Count ? add.UsesLeft.Uses[charge] ?? -1 : -1;
                charge++;
                // Only property name 15 resolves a spell through iprp_spells.
                int spell = p.Name == 15 ? Cell("iprp_spells", p.Subtype, "SpellIndex", -1) : -1;
                // Unidentified items hide the spell name and show "Use".
                string name = p.Name switch { 15 => add.Identified ? Tlk("iprp_spells", p.Subtype, "Name", "Use") : "Use", 80 => "Heal", 55 => "Open Lock", _ => "Set Trap" };
                // Non-spell properties take the target type of the ActiveSkills entries keyed 4, 9
                // and 15. ready is false only when uses is exactly 0, so -1 counts as ready.
                props.Add(new JsonObject { ["index"] = i, ["key"] = $"{p.Name}:{p.Subtype}:{p.CostTableValue}:{p.Param1}", ["name"] = name, ["spell"] = spell, ["icon"] = spell >= 0 ? Lower(data.TwoDA("iprp_spells", p.Subtype, "Icon")) : "", ["targetType"] = p.Name switch { 15 => IsPotion(add.BaseItemId) || spell < 0 ? 1 : SpellTargetType(spell), 80 => ActiveSkills[4].Item1, 55 => ActiveSkills[9].Item1, _ => ActiveSkills[15].Item1 },
                    ["hostile"] = spell >= 0 && Cell("spells", spell, "HostileSetting", 0) == 1, ["uses"] = uses, ["ready"] = uses != 0 });
            }
            if (props.Count == 0) continue; // nothing activatable is nothing to list
            // key joins base item and name; slot is -1 when the item is not equipped.
            arr.Add(new JsonObject { ["item"] = id, ["name"] = ItemName(add), ["icon"] = new JsonArray(NwnItems.Icon(data, add, _gender == 1).Select(i => (JsonNode)i).ToArray()), ["key"] = $"{add.BaseItemId}:{ItemName(add)}", ["stack"] = add.StackSize, ["charges"] = 0, ["identified"] = add.Identified, ["equipped"] = _equipped.ContainsKey(id), ["slot"] = _equipped.TryGetValue(id, out int s) ? s : -1, ["usable"] = add.Useable, ["props"] = props });
        }
        return arr;
    }

    private void UseFeat(JsonObject d)
    {
        int feat = Int(d, "feat", -1); if (feat < 0) return;
        var modeRow = Modes.FirstOrDefault(x => x.Feat == feat);
        // A feat that belongs to a mode row toggles that mode instead of being used.
        if (modeRow.Name is not null) { ToggleMode(modeRow.Mode); return; }
        // With neither target nor place given, the feat targets the player.
        uint target = Id(d, "target"); (float X, float Y, float Z)? place = Pos(d); if (target == 0x7F000000 && place is null) target = _player;
        // A position is sent only when the target is still the sentinel.
        send(new InputMessages.InputUseFeat { Feat = (ushort)feat, SubFeat = (ushort)Int(d, "sub", 0), Target = target, Position = target != 0x7F000000 ? null : place });
    }

    private void UseSkill(JsonObject d)
    {
        int skill = Int(d, "skill", -1);
        // These skills toggle stealth or detect mode and are handled before the negative check.
        switch (skill) { case SkillHide: case SkillMoveSilently: ToggleMode(ModeStealth); return; case SkillListen: case SkillSearch: case SkillSpot: ToggleMode(ModeDetect); return; }
        if (skill < 0) return;
        // When a known item is named, the use goes through the item's first activatable property.
        uint item = Id(d, "item"); if (item != 0x7F000000 && Look(item) is not null) { UseItem(d, true); return; }
        uint target = Id(d, "target"); if (target == 0x7F000000) target = _player;
        // With no position given, the origin is sent.
        send(new InputMessages.InputUseSkill { Skill = (byte)skill, SubSkill = (byte)Int(d, "sub", 0), Target = target, Position = Pos(d) ?? (0, 0, 0) });
    }

    /// <summary>Uses the first activatable property of an item, or the one asked for. Potions, and uses without a target or place, go to the player.</summary>
    private bool UseItem(JsonObject d, bool firstProperty)
    {
        uint id = Id(d, "item");
        if (Look(id) is not { } add) return false;
        // An explicit prop is honoured only when firstProperty is false; otherwise the first
        // activatable property is used.
        int prop = !firstProperty && Int(d, "prop", -1) >= 0 ? Int(d, "prop", -1) : add.Properties.FindIndex(Activatable);
        // Returns true because the item was found, even though nothing is sent.
        if (prop < 0 || prop >= add.Properties.Count || !Activatable(add.Properties[prop])) return true;
        // Converts the property index to its position among activatable properties, matching
        // ItemList's count.
        int charge = add.Properties.Take(prop).Count(Activatable);
        uint target = Id(d, "target"); (float X, float Y, float Z)? place = Pos(d);
        // Potions always go to the player, whatever target was given.
        if (IsPotion(add.BaseItemId) || (target == 0x7F000000 && place is null)) (target, place) = (_player, null);
        // The target is nulled when it is the sentinel, and a position is sent only in that case.
        send(new InputMessages.InputUseItem { Item = id, ActivePropertyIndex = (byte)charge, Target = target != 0x7F000000 ? target : null, Position = target != 0x7F000000 ? null : place });
        return true;
    }
}
