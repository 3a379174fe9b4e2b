/*
 * Builds the local player's character sheet as JSON from the cached sheet message, ability arrays,
 * class list, skill ranks and feats, turning ids into names, icons and descriptions through 2da
 * cells and talk-table lookups. SendSheet serializes the result and compares it with the last
 * string it sent. A change bumps the version and forces a notification, and Versioned stamps that
 * version onto a parsed copy. Weapon, XpFor and Alignment each derive one part of the sheet, while
 * the remaining helpers read spell-casting columns from the classes and spells tables.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// The character sheet of the local player. Everything is resolved against
/// the 2da tables and the talk table, so the client gets display strings only.
/// </summary>
public sealed partial class NwnAbilities
{
  private void SendSheet(bool force)
  {
    // Without a player creature id there is nothing to describe, so even a forced send is dropped.
    if (_player == 0) return;
    // Nothing changed: only a forced re-send of the last sheet goes out.
    if (!_sheetDirty)
    {
      // A forced send before any sheet was built still sends nothing, because the cached string is
      // empty.
      if (force && _sheetJson.Length > 0) Notify("character-sheet", Versioned(_sheetJson));
      return;
    }
    _sheetDirty = false;
    var s = _sheet;
    var a = s?.Abilities;
    // The ability values from the sheet message win over the cached arrays. Both are ordered Str,
    // Dex, Con, Int, Wis, Cha, and score[0] is later read as strength for encumbrance.
    int[] score = a != null ? [a.StrStat, a.DexStat, a.ConStat, a.IntStat, a.WisStat, a.ChaStat] : _abilityFinal;
    int[] raw = a != null ? [a.StrBase, a.DexBase, a.ConBase, a.IntBase, a.WisBase, a.ChaBase] : _abilityBase;

    var abilities = new JsonArray();
    for (int i = 0; i < 6; i++)
      abilities.Add(new JsonObject { ["name"] = AbilityNames[i], ["base"] = raw[i], ["score"] = score[i],
        ["mod"] = (int)Math.Floor((score[i] - 10) / 2.0) });

    // Character level is the sum of all class levels, e.g. Fighter 4 plus Wizard 2 gives 6.
    int level = _classes.Sum(c => c.Level);
    int xp = (int)(s?.Experience ?? 0);
    var classes = new JsonArray();
    foreach (var c in _classes)
      classes.Add(new JsonObject { ["id"] = c.Class, ["name"] = Tlk("classes", c.Class, "Name"), ["level"] = c.Level,
        ["icon"] = Lower(data.TwoDA("classes", c.Class, "Icon")) });

    var skills = new JsonArray();
    int skillRows = data.TwoDARowCount("skills");
    for (int i = 0; i < skillRows; i++)
    {
      string name = Tlk("skills", i, "Name");
      // Rows with no talk-table name, or a name starting with '{', are left off the sheet.
      if (name.Length == 0 || name[0] == '{') continue;
      // A skill appears if the player can use it or already has ranks in it.
      if (!SkillUsable(i) && !_skillRanks.ContainsKey(i)) continue;
      // A skill with no entry yields the default tuple, so its ranks are 0; total is set to ranks
      // alone.
      int ranks = _skillRanks.GetValueOrDefault(i).Item1;
      skills.Add(new JsonObject { ["id"] = i, ["name"] = name, ["ranks"] = ranks, ["total"] = ranks,
        ["icon"] = Lower(data.TwoDA("skills", i, "Icon")),
        ["ability"] = data.TwoDA("skills", i, "KeyAbility").ToUpperInvariant(),
        ["armourCheck"] = Cell("skills", i, "ArmorCheckPenalty") != 0,
        ["untrained"] = Cell("skills", i, "Untrained", 1) != 0,
        ["description"] = Tlk("skills", i, "Description") });
    }

    var feats = new JsonArray();
    foreach (int id in _feats.Keys)
    {
      string name = Tlk("feat", id, "FEAT");
      if (name.Length == 0) continue;
      feats.Add(new JsonObject { ["id"] = id, ["name"] = name, ["icon"] = Lower(data.TwoDA("feat", id, "ICON")),
        ["category"] = Cell("feat", id, "TOOLSCATEGORIES", 6),
        ["description"] = Tlk("feat", id, "DESCRIPTION") });
    }

    var ci = s?.CombatInfo;
    // The encumbrance row is picked by strength and clamped to the table. With 51 rows, a strength
    // of 60 reads row 50; an empty table gives row 0.
    int row = Math.Clamp(score[0], 0, Math.Max(0, data.TwoDARowCount("encumbrance") - 1));
    string race = Tlk("racialtypes", _race, "Name");

    // xpNext at level 40 repeats the current xp. Skills and feats are sorted by name and
    // deep-cloned, since a JSON node can only belong to one parent array.
    var json = new JsonObject
    {
      ["creature"] = _player,
      ["name"] = _name,
      ["portrait"] = _portrait,
      ["race"] = _subrace.Length > 0 ? _subrace : race, // a subrace wins over the base race
      ["baseRace"] = race,
      ["subrace"] = _subrace,
      ["gender"] = _gender == 1 ? "Female" : "Male",
      ["deity"] = _deity,
      ["age"] = 0,
      ["description"] = "",
      ["alignment"] = Alignment(_lawChaos, _goodEvil),
      ["lawChaos"] = _lawChaos,   // 0-30 chaotic · 31-69 neutral · 70-100 lawful
      ["goodEvil"] = _goodEvil,   // 0-30 evil · 31-69 neutral · 70-100 good
      ["level"] = level,
      ["xp"] = xp,
      ["xpLevel"] = XpFor(level),   // start of the current level's band
      ["xpNext"] = level < 40 ? XpFor(level + 1) : xp,
      ["classes"] = classes,
      ["abilities"] = abilities,
      ["hp"] = _maxHp > 0 ? _hp : s?.HitPoints?.CurrentHp ?? 0,
      ["maxHp"] = _maxHp > 0 ? _maxHp : s?.HitPoints?.MaxHp ?? 0,
      ["tempHp"] = _tempHp,
      ["ac"] = s?.Ac ?? _ac,
      ["acParts"] = new JsonObject
        {
          ["dex"] = a?.DexAcMod ?? 0,
        },
      ["bab"] = s?.BaseAttack?.BaseAttack ?? 0,
      ["attacks"] = ci?.NumAttacks ?? 1,
      ["saves"] = new JsonObject
        {
          ["fortitude"] = s?.FortSave ?? 0,
          ["reflex"] = s?.ReflexSave ?? 0,
          ["will"] = s?.WillSave ?? 0,
        },
      ["baseSaves"] = new JsonObject
        {
          ["fortitude"] = s?.BaseFortSave ?? 0,
          ["reflex"] = s?.BaseReflexSave ?? 0,
          ["will"] = s?.BaseWillSave ?? 0,
        },
      ["spellResistance"] = ci?.SpellResistance ?? 0,
      ["arcaneFailure"] = ci?.ArcaneSpellFailure ?? 0,
      ["armourCheckPenalty"] = ci?.ArmorCheckPenalty ?? 0,
      ["weight"] = _weight, // tenths of a pound
      ["walkSpeed"] = _walkRate,
      ["runSpeed"] = _runRate,
      ["carryNormal"] = Cell("encumbrance", row, "Normal", 0),
      ["carryHeavy"] = Cell("encumbrance", row, "Heavy", 0),
      ["weapons"] = ci != null
        ? new JsonObject
          {
            ["main"] = Weapon(4, ci.OnHandAttackMod, ci.OnHandDamageMod, ci.OnHandCritRange, ci.OnHandCritMult,
              (ci.UnarmedDamageDice, ci.UnarmedDamageDie)),
            ["off"] = ci.OffHandEquipped ? Weapon(5, ci.OffHandAttackMod ?? 0,
              ci.OffHandDamageMod ?? 0, ci.OffHandCritRange ?? 1, ci.OffHandCritMult ?? 2, null) : null,
          }
        : new JsonObject(),
      ["skills"] = new JsonArray([.. skills.OrderBy(k => (string)k["name"]!).Select(k => k!.DeepClone())]),
      ["feats"] = new JsonArray([.. feats.OrderBy(k => (string)k["name"]!).Select(k => k!.DeepClone())]),
    };

    string fresh = json.ToJsonString();
    // The version only increases when the serialized text really differs, and such a change is
    // always sent, forced or not.
    if (fresh != _sheetJson)
    {
      _sheetJson = fresh;
      force = true;
      _sheetVersion++;
    }
    if (force) Notify("character-sheet", Versioned(fresh));
  }

  // The sheet JSON with the current version stamped on it.
  private JsonNode Versioned(string json)
  {
    // Stamping a parsed copy keeps the version out of _sheetJson, so the comparison above sees
    // only sheet content.
    var node = JsonNode.Parse(json)!;
    node["version"] = _sheetVersion.ToString();
    return node;
  }

  /// <summary>
  /// XP thresholds come from exptable row level-1; level 3 reads row 2, and level 1 or below needs
  /// 0.
  /// </summary>
  private int XpFor(int level) => level <= 1 ? 0 : Cell("exptable", level - 1, "XP");

  private JsonObject Weapon(int slot, int attack, int damage, int critRange, int critMult,
    (int Dice, int Die)? unarmed)
  {
    // If no equipped item sits in the slot, the key falls back to 0.
    uint item = _equipped.FirstOrDefault(kv => kv.Value == slot).Key;
    int dice, die;
    // An unknown item, or a base item without dice, uses the unarmed dice; the off hand passes
    // null, giving 0 dice.
    if (!_items.TryGetValue(item, out var f) || (dice = Cell("baseitems", (int)f.BaseItemId, "NumDice")) <= 0)
      (dice, die) = unarmed ?? (0, 0);
    else
      die = Cell("baseitems", (int)f.BaseItemId, "DieToRoll");
    // A 1d8 weapon with +3 damage gives min 4 and max 11, each floored at 1. A crit range of 2
    // gives a threat of 19.
    return new JsonObject
      {
        ["name"] = f != null ? ItemName(f) : "",
        ["attack"] = attack,
        ["min"] = Math.Max(1, dice + damage),
        ["max"] = Math.Max(1, dice * die + damage),
        ["diceMin"] = dice,
        ["diceMax"] = dice * die,
        ["flat"] = damage,
        ["bonuses"] = new JsonArray(),
        ["threat"] = 21 - Math.Max(1, critRange),
        ["mult"] = critMult,
      };
  }

  // Each axis reads lawful/good at 70 and up, chaotic/evil at 30 and below,
  // neutral in between; neutral on both axes is "True Neutral".
  private static string Alignment(int lawChaos, int goodEvil)
  {
    string axis1 = lawChaos >= PropTrap ? "Lawful" : lawChaos <= 30 ? "Chaotic" : "Neutral";
    string axis2 = goodEvil >= PropTrap ? "Good" : goodEvil <= 30 ? "Evil" : "Neutral";
    // Only neutral on both axes becomes "True Neutral"; any other pair joins the axes, as in
    // "Neutral Evil".
    return axis1 == "Neutral" && axis2 == "Neutral" ? "True Neutral" : axis1 + " " + axis2;
  }

  // Spell-level cost of each metamagic flag; unknown flags cost nothing.
  private static int MetaCost(int meta)
  {
    // Flags are matched one at a time, so a combined value such as 3 falls through and returns 0.
    switch (meta)
    {
      case 1: return 2;
      case 2: return 1;
      case 4: return 3;
      case 8: return 4;
      case 16: return 1;
      case 32: return 1;
    }
    return 0;
  }

  // spells.2da column naming this class' level for a spell: the class' own
  // SpellTableColumn, else its Label.
  private string SpellColumn(int cls)
  {
    var col = data.TwoDA("classes", cls, "SpellTableColumn");
    // The pattern accepts only a non-null, non-empty column name.
    return col is { Length: > 0 } ? col : data.TwoDA("classes", cls, "Label");
  }

  private bool IsCaster(int cls) => Cell("classes", cls, "SpellCaster") == 1;
  private bool Memorizes(int cls) => Cell("classes", cls, "MemorizesSpells") == 1;
  private bool HasSpellbook(int cls) => Cell("classes", cls, "SpellbookRestricted") == 1;

  /// <summary>
  /// -1 is handed to Cell as the fallback for a spell with no level in this class's column.
  /// </summary>
  private int SpellLevel(int cls, int spell) => Cell("spells", spell, SpellColumn(cls), -1);

  /// <summary>
  /// Negative ids are rejected before the table is read, and a row counts as existing only if it
  /// has a Label.
  /// </summary>
  private bool SpellExists(int spell) =>
      spell >= 0 && data.TwoDA("spells", spell, "Label").Length > 0;

  // Class slots 0..7 whose 2da row says it casts, in class order.
  private IEnumerable<(int Index, ClassEntry Entry)> CasterClasses() =>
      _classes.Select((c, i) => (i, c)).Where(x => x.i < ClassSlots && IsCaster(x.c.Class));
}
