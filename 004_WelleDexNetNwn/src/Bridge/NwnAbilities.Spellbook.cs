using System.Numerics;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>Spellbook and casting. The server already sends everything the client needs to know
/// about its own spell slots: CNWCCreatureStats::SetMemorizedSpell(class,level,index,spell,ready,
/// meta,domain) and ::SetKnownSpell(class,level,spell) at login, and updates both whenever a slot
/// changes. The HUD's memorise window reads nothing else. <c>Player1</c> is the controlled creature.
/// UseAbility itself validates the request — hp, POSITIVE/NEGATIVE_SPELLS_BLOCKED, charm, AOE_PERSIST
/// — so refusals are explained by the server; the bridge only has to know what to stop sending.</summary>
public sealed partial class NwnAbilities
{
    // ---------------------------------------------------------------------------------- spellbook
    // One request, no reply. The server already sends everything this needs — SetKnownSpell,
    // SetMemorizedSpell and SetSpellLikeAbility, with metamagic — at login and after every change,
    // so there is nothing to wait for.

  private void SendSpellbook()
  {
    // Without a controlled creature there is nothing to describe, so no spellbook is sent.
    if (_player == 0) return;
    // Every spell id mentioned anywhere below goes in here, so the info array lists each spell
    // once, in ascending id order.
    SortedSet<int> names = [];
    var classes = new JsonArray();
    var abilities = new JsonArray();
    var info = new JsonArray();
    foreach (var (ci, cl) in CasterClasses())
    {
      var memorizes = Memorizes(cl.Class);
      var levels = new JsonArray();
      // Spell levels 0 through 9.
      for (var level = 0; level < 10; level++)
      {
        var spells = new JsonArray();
        var slots = new JsonArray();
        var available = new JsonArray();
        var left = 0;
        int max;
        if (memorizes)
        {
          max = _slots[ci, level];
          var prepared = _prepared.Where(p => p.Key.Class == ci && p.Key.Level == level && SpellExists(p.Value.Spell)).ToList();
          // Copies of one spell with different metamagic are listed separately; ready counts the
          // copies not yet spent and total counts every copy.
          foreach (var group in prepared.GroupBy(p => (p.Value.Spell, p.Value.Meta)))
          {
            names.Add(group.Key.Spell);
            spells.Add(new JsonObject { ["spell"] = group.Key.Spell, ["meta"] = group.Key.Meta, ["ready"] = group.Count(p => p.Value.Ready), ["total"] = group.Count() });
          }
          for (var i = 0; i < max; i++)
          {
            // An empty slot, or one holding a spell that no longer exists, is reported as spell
            // -1, not ready.
            var s = _prepared.TryGetValue((ci, level, i), out var slot) && SpellExists(slot.Spell) ? slot : new Prepared(-1, 0, false, false);
            if (s.Ready) left++;
            slots.Add(new JsonObject { ["index"] = i, ["spell"] = s.Spell, ["meta"] = s.Meta, ["ready"] = s.Ready, ["domain"] = _domainSlots.Contains((ci, level, i)) });
          }
          // Only levels with at least one slot offer choices; Distinct drops a domain spell that
          // is also on the class list.
          if (max > 0) foreach (var s in Preparable(ci, cl, level).Concat(DomainSpells(cl, level)).Distinct())
          {
            available.Add(s);
            names.Add(s);
          }
        }
        else
        {
          max = SpontaneousSlots(cl, level);
          // Spontaneous spells of one level share a single pool, so every known spell reports the
          // same uses left and the same maximum.
          left = _usesLeft[ci, level];
          foreach (var s in _known[ci].Where(s => SpellExists(s) && SpellLevel(cl.Class, s) == level).Order())
          {
            names.Add(s);
            spells.Add(new JsonObject { ["spell"] = s, ["meta"] = 0, ["ready"] = left, ["total"] = max });
          }
        }
        // Levels with nothing to show are left out; for a spontaneous caster that includes levels
        // that have slots but no known spells.
        if (spells.Count > 0 || slots.Count > 0) levels.Add(new JsonObject { ["level"] = level, ["spells"] = spells, ["slots"] = slots, ["available"] = available, ["max"] = max, ["left"] = left });
      }
      classes.Add(new JsonObject
      {
        ["class"] = cl.Class, ["name"] = Tlk("classes", cl.Class, "Name"),
        ["icon"] = Lower(data.TwoDA("classes", cl.Class, "Icon")),
        ["level"] = cl.Level, ["casterLevel"] = cl.Level, // the server does not track a separate caster level per class
        ["ability"] = data.TwoDA("classes", cl.Class, "SpellcastingAbil").ToUpperInvariant(),
        ["memorizes"] = memorizes, ["spellbook"] = HasSpellbook(cl.Class), ["levels"] = levels,
      });
    }
    // Spell-like abilities are grouped by spell; ready counts the uses whose Item4 flag is set.
    foreach (var grp in _spellAbilities.Where(a => SpellExists(a.Item2)).GroupBy(a => a.Item2))
    {
      names.Add(grp.Key);
      abilities.Add(new JsonObject { ["spell"] = grp.Key, ["ready"] = grp.Count(a => a.Item4), ["total"] = grp.Count() });
    }
    foreach (var s in _formSpells.Where(SpellExists)) names.Add(s);
    var meta = new JsonArray();
    foreach (var m in MetaFeats.Where(m => _feats.ContainsKey(m.Item2)))
      meta.Add(new JsonObject { ["meta"] = m.Item1, ["name"] = m.Item3, ["levels"] = MetaCost(m.Item1), ["icon"] = Lower(data.TwoDA("feat", m.Item2, "ICON")) });
    foreach (var spell in names) info.Add(SpellInfo(spell));
    // A shape with form spells counts as polymorphed. Missing form spells become -1 so the
    // remaining entries keep their positions.
    Notify("spellbook", new JsonObject { ["classes"] = classes, ["abilities"] = abilities, ["polymorphed"] = _polymorphed || _formSpells.Length > 0,
      ["formAbilities"] = new JsonArray(_formSpells.Select(s => (JsonNode)(SpellExists(s) ? s : -1)).ToArray()), ["metamagic"] = meta, ["info"] = info });
  }

  private JsonObject SpellInfo(int spell) => new()
  {
    ["spell"] = spell, ["name"] = Tlk("spells", spell, "Name", data.TwoDA("spells", spell, "Label")),
    ["icon"] = Lower(data.TwoDA("spells", spell, "IconResRef")), ["range"] = data.TwoDA("spells", spell, "Range"),
    ["school"] = SchoolName(data.TwoDA("spells", spell, "School")),
    ["components"] = data.TwoDA("spells", spell, "VS").ToUpperInvariant(),
    ["innate"] = Cell("spells", spell, "Innate", -1),
    ["metamagic"] = Hex(data.TwoDA("spells", spell, "MetaMagic")), ["targetType"] = SpellTargetType(spell),
    ["hostile"] = Cell("spells", spell, "HostileSetting", 0) == 1,
  };
  // USEABILITY_PACKAGE_USE_TARGET_TYPE — a spell carries its own target flags and the client checks
  // the combination itself. 0 when the cell is blank, so an old client can leave it out.
  private int SpellTargetType(int spell) => Hex(data.TwoDA("spells", spell, "TargetType"));

  private string SchoolName(string letter)
  {
    // The first school whose letter matches wins; an unknown letter gives an empty name.
    for (var i = 0; i < data.TwoDARowCount("spellschools"); i++)
      if (string.Equals(data.TwoDA("spellschools", i, "Letter"), letter, StringComparison.OrdinalIgnoreCase)) return Tlk("spellschools", i, "StringRef", data.TwoDA("spellschools", i, "Label"));
    return "";
  }

  /// <summary>Everything the <paramref name="cl"/> class could prepare at this level — its
  /// spell column in spells.2da, or for spellbook classes every known spell of that level.</summary>
  private IEnumerable<int> Preparable(int ci, ClassEntry cl, int level)
  {
    // Spellbook classes are read from the known list every time; the column scan below is cached
    // once per class and level and never cleared.
    if (HasSpellbook(cl.Class)) return _known[ci].Where(s => SpellExists(s) && SpellLevel(cl.Class, s) == level).Order();
    if (_preparable.TryGetValue((cl.Class, level), out var cached)) return cached;
    var column = SpellColumn(cl.Class);
    List<int> spells = [];
    for (var s = 0; s < data.TwoDARowCount("spells"); s++)
    {
      // Blank or non-numeric cells mean the class cannot cast that spell.
      if (int.TryParse(data.TwoDA("spells", s, column), out var l) && l == level) spells.Add(s);
    }
    return _preparable[(cl.Class, level)] = spells;
  }

  /// <summary>Spells a cleric's domains grant at this level (domains.2da GrantedFeats column),
  /// expressed as spell ids — the domain slots hold these and cannot be spent on anything else.</summary>
  private IEnumerable<int> DomainSpells(ClassEntry cl, int level)
  {
    var feats = data.TwoDA("classes", cl.Class, "FeatsTable");
    if (feats.Length == 0) yield break;
    for (var i = 0; i < 16; i++)
    {
      // Row cl.Level - 1 holds the values for class level cl.Level, so level 1 reads row 0.
      var domain = Cell(feats, cl.Level - 1, $"Domain{i + 1}", -1);
      // A missing cell reads as -1, and ids below 4 are skipped.
      if (domain < 4) continue;
      var grants = data.TwoDA("domains", domain, "GrantedFeats");
      if (grants.Length == 0) continue;
      for (var g = 0; g < 12; g++)
      {
        var feat = Cell(grants, g, "Feat", -1);
        if (feat < 0) continue;
        var spell = Cell("feat", feat, "SPELLID", -1);
        if (spell >= 0 && SpellExists(spell) && SpellLevel(cl.Class, spell) == level) yield return spell;
      }
    }
  }

  /// <summary>Slots per day for a spontaneous caster (classes.2da SpellGainTable): base, plus
  /// one bonus slot per four points of the casting ability's modifier over the spell level.</summary>
  private int SpontaneousSlots(ClassEntry cl, int level)
  {
    var table = data.TwoDA("classes", cl.Class, "SpellGainTable");
    // With no gain table or a blank cell, the class has no slots at that level.
    if (table.Length == 0 || !int.TryParse(data.TwoDA(table, cl.Level - 1, $"SpellLevel{level}"), out var slots)) return 0;
    var ability = Array.IndexOf(new[] { "STR", "DEX", "CON", "INT", "WIS", "CHA" }, data.TwoDA("classes", cl.Class, "SpellcastingAbil").ToUpperInvariant());
    // Floor keeps odd scores below 10 correct: a score of 9 gives -1, not 0.
    var bonus = ability < 0 ? 0 : (int)Math.Floor((_abilityFinal[ability] - 10) / 2.0);
    // Example: with a modifier of 5, level 1 gains (5-1)/4+1 = 2 slots, level 5 gains 1 and level
    // 6 gains none. Cantrips and levels with no base slots never gain any.
    if (level > 0 && slots > 0 && bonus >= level) slots += (bonus - level) / 4 + 1;
    return slots;
  }

  // ------------------------------------------------------------------------------------- input
  // A cast names the class whose slot it comes from; 255 asks for a spell-like ability instead.
  private void CastSpell(JsonObject d)
  {
    var spell = Int(d, "spell", -1);
    if (!SpellExists(spell)) return;
    var cls = Int(d, "class", -1);
    // 255 means the request accepts any metamagic.
    var meta = Int(d, "meta", 255);
    // Form casts are checked before class 255, so a form spell is never handled as a spell-like
    // ability.
    if (Bool(d, "form")) { CastFormAbility(d, spell); return; }
    if (cls == 255) { CastAbility(d, spell); return; }
    var spontaneous = Bool(d, "spontaneous");
    // A negative class lets any caster class supply the spell.
    var casters = CasterClasses().Where(c => cls < 0 || c.Index == cls).ToList();
    if (casters.Count == 0) return;
    var ready = spontaneous ? null : ReadyCopy(casters, spell, meta);
    // A spell that can be spent spontaneously while it is also prepared: call it through
    // the class that has it in their list rather than no class at all.
    if (ready is null && !spontaneous && Cell("spells", spell, "SpontaneouslyCast") == 1 && casters.Any(c => _known[c.Index].Contains(spell)))
    {
      ready = (casters.First(c => _known[c.Index].Contains(spell)).Index, 0, 0);
      spontaneous = true; // no prepared copy left — let the server's spell-like path find it
    }
    // With no ready copy, the cast goes through the first class that knows the spell, or else the
    // first caster class. A meta of 255 is sent as 0.
    var cast = ready ?? ((casters.Where(c => _known[c.Index].Contains(spell)).Select(c => (int?)c.Index).FirstOrDefault() ?? casters[0].Index), meta == 0xFF ? 0 : meta, 0);
    var msg = new InputCastSpell
    {
      SpellId = (uint)spell, MultiClass = (byte)cast.Item1,
      DomainLevel = (byte)cast.Item3, MetaType = (byte)cast.Item2,
      Flags = spontaneous ? CastSpellFlags.Spontaneous : 0,
      SpellTargetType = (ushort)SpellTargetType(spell),
    };
    var (flags, target, position) = Aim(d);
    // The aim flags are ORed in, so the spontaneous flag is kept.
    msg.Flags |= flags; msg.Target = target; msg.Position = position;
    send(msg);
  }

  /// <summary>The prepared slot this spell can be cast from — the spell, the metamagic the request
  /// names, and not used up. Non-domain slots first, then the lowest level.</summary>
  private (int Class, int Meta, int Domain)? ReadyCopy(List<(int Index, ClassEntry Cl)> casters, int spell, int meta)
  {
    foreach (var (ci, cl) in casters)
    {
      if (Memorizes(cl.Class))
      {
        // Slots that are not domain slots sort first (false before true), then the lowest level.
        var hit = _prepared
          .Where(p => p.Key.Class == ci && p.Value.Spell == spell && p.Value.Ready && (meta == 0xFF || p.Value.Meta == meta))
          .OrderBy(p => p.Value.Domain).ThenBy(p => p.Key.Level).Select(p => (KeyValuePair<(int Class, int Level, int Slot), Prepared>?)p).FirstOrDefault();
        // For a domain slot the Domain field carries the slot's level; otherwise it is 0.
        if (hit is { } p) return (ci, p.Value.Meta, p.Value.Domain ? p.Key.Level : 0);
      }
      else if (_known[ci].Contains(spell) && SpellLevel(cl.Class, spell) is var level and >= 0 && _usesLeft[ci, level] > 0)
        return (ci, meta == 0xFF ? 0 : meta, 0);
    }
    return null;
  }

  /// <summary>Casts a spell-like ability at the caster level recorded for it, preferring a
  /// ready use.</summary>
  private void CastAbility(JsonObject d, int spell)
  {
    // A ready use is preferred over a spent one.
    var a = _spellAbilities.Where(x => x.Item2 == spell).OrderByDescending(x => x.Item4).FirstOrDefault();
    var (flags, target, position) = Aim(d);
    send(new InputCastSpellLikeAbility { SpellId = (uint)spell, CasterLevel = (byte)a.Item3, Flags = flags, Target = target, Position = position });
  }

  /// <summary>Casts one of the current shape's spells; class 255, so the server does not look
  /// for a memorised copy.</summary>
  private void CastFormAbility(JsonObject d, int spell)
  {
    if (!_formSpells.Contains(spell)) return;
    var (flags, target, position) = Aim(d);
    send(new InputCastSpell { SpellId = (uint)spell, MultiClass = 255, Flags = flags, Target = target, Position = position, SpellTargetType = (ushort)SpellTargetType(spell) });
  }
}
