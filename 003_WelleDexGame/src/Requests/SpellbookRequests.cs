/*
 * Sends the spellbook to the client and handles memorising spells into the slots of prepared
 * casters. A memorise request wraps the rule check in a pair of NWNX events: Before can veto the
 * change and After reports the result. Every path of that request ends by resending the book.
 * Describe builds the book as nested anonymous objects, one per casting class and spell level. As
 * it goes, it gathers every spell id it mentions into one set and then emits a detail entry for
 * each. Preparable and DomainSpells supply the spells a prepared slot may hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Progression;
using WelleDex.Game.Rules;
using WelleDex.Game.Spells;

namespace WelleDex.Game.Requests
{
    public static class SpellbookRequests
    {
        /// <summary>
        /// Each metamagic bit is paired with its feat row and display name. Memorize accepts a
        /// nonzero meta only when it equals exactly one of these bits, so a combined value such as
        /// 0x03 is rejected.
        /// </summary>
        public static readonly (int Bit, int Feat, string Name)[] MetaFeats =
            { (0x01, 11, "Empower"), (0x02, 12, "Extend"),
              (0x04, 25, "Maximize"), (0x08, 29, "Quicken"),
              (0x10, 33, "Silent"), (0x20, 37, "Still") };

        [ClientRequest("spellbook")]
        private static void Spellbook(Request r) => SendBook(r);

        private static void SendBook(Request r)
        {
            var output = r.World.Output;
            // With no output, nothing is sent and AbilitiesFeed isn't told either.
            if (output == null) return;
            object book = Describe(r.World, r.Player);
            output.Notify("spellbook", r.Player, book, r.Player);
            // The feed receives the same book object the client was sent.
            r.World.System<AbilitiesFeed>().SpellbookSent(r.Player, book);
        }

        // ---- prepared casters -------------------------------------------

        [ClientRequest("spell-memorize")]
        private static void Memorize(Request r)
        {
            // Missing fields default to -1. A negative spell means clear the slot.
            int cls = r.Int("class", -1), level = r.Int("level", -1), slot = r.Int("slot", -1);
            int spell = r.Int("spell", -1), meta = r.Int("meta", 0);
            int mc = CreatureRules.ClassIndex(r.Player, cls);
            // A negative spell raises the clear event; otherwise the set event is raised. The set
            // event carries the slot level as SPELL_DOMAIN only for a domain slot, and 0
            // otherwise. If Begin yields null, every later nx step is skipped.
            var nx = spell < 0
                ? NwnxEvent.Begin(r.World, "NWNX_CLEAR_MEMORIZED_SPELL_SLOT", r.Player)?
                    .Add("SPELL_MULTICLASS", mc).Add("SPELL_LEVEL", level).Add("SPELL_SLOT", slot)
                : NwnxEvent.Begin(r.World, "NWNX_SET_MEMORIZED_SPELL_SLOT", r.Player)?
                    .Add("SPELL_MULTICLASS", mc).Add("SPELL_LEVEL", level).Add("SPELL_SLOT", slot).Add("SPELL_ID", spell)
                    .Add("SPELL_DOMAIN", mc >= 0 && r.Player.DomainSlots.Contains((mc, level, slot)) ? level : 0)
                    .Add("SPELL_METAMAGIC", meta).Add("SPELL_FROMCLIENT", true);
            // When Before returns true, the rule side never runs: a false result is reported,
            // After is raised and the book is resent.
            if (nx?.Before() == true) { nx.Add("ACTION_RESULT", false).After(); SendBook(r); return; }
            string err = Memorize(r.World, r.Player, cls, level, slot, spell, meta);
            // Only set events get an ACTION_RESULT; a clear event's After carries none.
            if (spell >= 0) nx?.Add("ACTION_RESULT", err == null);
            nx?.After();
            if (err != null) r.World.Output?.Notify("spellbook-error", r.Player, new { message = err }, r.Player);
            SendBook(r);
        }

        /// <summary>The rule side of memorising a spell into a slot: null when
        /// the slot was set, otherwise the reason it wasn't.</summary>
        public static string Memorize(World w, Creature c, int cls, int level, int slot, int spell, int meta)
        {
            CreatureRules.EnsureInit(w, c);
            int mc = CreatureRules.ClassIndex(c, cls);
            // mc < 0 means the class wasn't found on the creature, which fails the same way as a
            // class that doesn't prepare spells.
            if (mc < 0 || !CreatureRules.MemorizesSpells(w, cls))
                return "That class doesn't prepare spells.";
            // The level must lie in 0–9 and EnsureSlot must succeed for the slot index.
            if (level < 0 || level > 9 || !CreatureRules.EnsureSlot(w, c, cls, level, slot))
                return "There is no such spell slot.";
            var memorized = c.Classes[mc].Memorized[level];
            // Clearing happens before the spell and metamagic checks, so any existing slot can be
            // emptied.
            if (spell < 0) { memorized[slot] = (-1, 0, false); return null; }
            if (!SpellTable.Exists(w, spell)) return "Unknown spell.";
            if (meta != 0 && !Array.Exists(MetaFeats, m => m.Bit == meta && CreatureRules.HasFeat(w, c, m.Feat)))
                return "You don't have that metamagic feat.";
            if (meta != 0 && (MetaMagicAllowed(w, spell) & meta) == 0)
                return "That metamagic can't be applied to this spell.";
            bool dslot = c.DomainSlots.Contains((mc, level, slot));
            // The slot level minus the metamagic cost gives the list the spell must come from. For
            // example, a cost of 2 in a level-3 slot draws from the level-1 list. A negative
            // result is refused.
            int srcLevel = level - CreatureRules.MetaMagicCost(w, meta);
            if (srcLevel < 0 || !Preparable(w, c, mc, srcLevel, dslot).Contains(spell))
                return "You can't prepare that spell in this slot.";
            // A newly memorised spell is stored as not ready.
            memorized[slot] = (spell, meta, false);
            return null;
        }

        /// <summary>What a memorising class may put in one of its slots: its
        /// full list at that spell's level — a domain slot takes only its
        /// domains' spells.</summary>
        public static IReadOnlyList<int> Preparable(World w, Creature c, int classIndex, int level,
            bool domainSlot = false)
        {
            var cc = c.Classes[classIndex];
            // A domain slot offers only domain spells, never the class's full list.
            if (domainSlot) return DomainSpells(w, cc, level).ToList();
            // Classes with a spellbook use their known spells at that level. The others use the
            // class list, filtered by the class's school.
            var all = ProgressionRules.HasSpellbook(w, cc.Class)
                ? cc.KnownSpells[level]
                : ProgressionRules.ClassSpells(w, cc.Class, level, cc.School);
            // Unknown ids and duplicates are dropped.
            return all.Where(s => SpellTable.Exists(w, s)).Distinct().ToList();
        }

        // ---- the book ----------------------------------------------------

        private static IEnumerable<int> DomainSpells(World w, CreatureClass cc, int level)
        {
            // Level 0 has no domain column, so there are no domain spells there.
            if (level < 1) yield break;
            var domains = w.Resources.TwoDA("domains");
            foreach (int d in new[] { cc.Domain1, cc.Domain2 })
            {
                // A negative domain means none. An empty, non-numeric or unknown Level_N entry is
                // skipped.
                if (d < 0) continue;
                string label = domains.Get(d, $"Level_{level}");
                if (label != null && label.Length > 0 && int.TryParse(label, out int spell)
                    && SpellTable.Exists(w, spell)) yield return spell;
            }
        }

        /// <summary>Which metamagic a spell can wear, from its MetaMagic column
        /// (hex).</summary>
        private static int MetaMagicAllowed(World w, int spell)
        {
            string hex = SpellTable.Get(w, spell, "MetaMagic");
            // The column may carry a "0x" prefix. A value such as "0x05" yields 5, allowing bits
            // 0x01 and 0x04. An empty or unparsable value yields 0, so the spell accepts no
            // metamagic.
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            return hex.Length > 0 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int m) ? m : 0;
        }

        /// <summary>The whole spellbook: one entry per casting class, every
        /// spell it can reach, and what's left to cast. Prepared casters get
        /// their slots' contents instead of everything they know.</summary>
        public static object Describe(World w, Creature c)
        {
            CreatureRules.EnsureInit(w, c);
            var res = w.Resources;
            var spells = SpellTable.Table(w);
            // Uses the TLK string from the Name strref, falling back to the Label column when the
            // strref is missing.
            string Name(int spell)
            {
                int strref = spells.GetInt(spell, "Name", -1);
                return strref >= 0 ? res.TlkString((uint)strref) : spells.Get(spell, "Label");
            }
            var classes = res.TwoDA("classes");

            // Every spell shown anywhere in the book goes into this set. The set guarantees
            // exactly one info entry per spell id.
            var reachable = new HashSet<int>();

            var classArr = new List<object>();
            for (int ci = 0; ci < c.Classes.Count; ci++)
            {
                var cc = c.Classes[ci];
                if (!CreatureRules.IsSpellCaster(w, cc.Class)) continue;
                bool prepares = CreatureRules.MemorizesSpells(w, cc.Class);
                var levels = new List<object>();
                for (int level = 0; level < 10; level++)
                {
                    var casting = new List<object>();
                    var memorized = new List<object>();
                    var preparable = new List<int>();
                    int total, left;
                    if (prepares)
                    {
                        // The slot count comes from the rules and can differ from slots.Count. The
                        // loop below treats any missing slot as empty.
                        total = CreatureRules.MemorizedSlotCount(w, c, cc.Class, level);
                        var slots = cc.Memorized[level];
                        // The same spell with different metamagic forms separate groups. "ready"
                        // counts slots still flagged Ready, and "total" counts every slot.
                        foreach (var g in System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(slots, m => SpellTable.Exists(w, m.Spell)),
                                     m => (m.Spell, m.Meta)))
                        {
                            reachable.Add(g.Key.Spell);
                            casting.Add(new { spell = g.Key.Spell, meta = g.Key.Meta,
                                              ready = System.Linq.Enumerable.Count(g, m => m.Ready),
                                              total = System.Linq.Enumerable.Count(g) });
                        }
                        // Counts only slots that hold a known spell and are still ready.
                        left = 0;
                        for (int s = 0; s < total; s++)
                        {
                            var m = s < slots.Count ? slots[s] : (Spell: -1, Meta: 0, Ready: false);
                            bool has = SpellTable.Exists(w, m.Spell);
                            if (has && m.Ready) left++;
                            // A slot is flagged as a domain slot by its (class index, level, slot
                            // index) key.
                            bool domain = c.DomainSlots.Contains((ci, level, s));
                            memorized.Add(new { index = s, spell = has ? m.Spell : -1,
                                                meta = has ? m.Meta : 0, ready = has && m.Ready, domain });
                        }
                        // The available list is filled only for levels that have slots. Domain
                        // spells are merged in without duplicates.
                        if (total > 0)
                        {
                            preparable.AddRange(Preparable(w, c, ci, level));
                            foreach (int d in DomainSpells(w, cc, level))
                                if (!preparable.Contains(d)) preparable.Add(d);
                        }
                        foreach (int s in preparable) reachable.Add(s);
                    }
                    else
                    {
                        // Spontaneous casters share one pool per level. Every known spell reports
                        // that same left/total pair.
                        total = CreatureRules.SpellSlots(w, c, cc.Class, level);
                        left = CreatureRules.SlotsLeft(w, c, ci, level);
                        foreach (int s in System.Linq.Enumerable.Where(cc.KnownSpells[level], sp => SpellTable.Exists(w, sp)))
                        {
                            reachable.Add(s);
                            casting.Add(new { spell = s, meta = 0, ready = left, total });
                        }
                    }
                    // A level appears only when it has a casting group or a slot row.
                    if (casting.Count > 0 || memorized.Count > 0)
                        levels.Add(new { level, spells = casting, slots = memorized, available = preparable, max = total, left });
                }
                classArr.Add(new {
                    @class = cc.Class, name = res.TlkString((uint)classes.GetInt(cc.Class, "Name", 0)),
                    icon = classes.Get(cc.Class, "Icon").ToLowerInvariant(), level = cc.Level,
                    casterLevel = CreatureRules.CasterLevel(w, c, cc.Class),
                    ability = classes.Get(cc.Class, "SpellcastingAbil").ToUpperInvariant(),
                    memorizes = prepares, spellbook = ProgressionRules.HasSpellbook(w, cc.Class), levels,
                });
            }

            // Form abilities keep their positions, and unknown ones become -1. Only real ids join
            // the reachable set.
            var innate = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                EffectSystem.FormAbilities(w, c), sp => SpellTable.Exists(w, sp) ? sp : -1));
            foreach (int s in innate) if (s >= 0) reachable.Add(s);
            var abilities = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                c.SpellAbilities, a => SpellTable.Exists(w, a.Spell)));
            // Spell-like abilities are grouped by spell with ready and total counts, the same way
            // as prepared slots.
            var ready = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(
                abilities, a => a.Spell), g => new
            {
                spell = g.Key,
                ready = System.Linq.Enumerable.Count(g, a => a.Ready),
                total = System.Linq.Enumerable.Count(g),
            }));
            foreach (var a in ready) reachable.Add(a.spell);
            var schools = res.TwoDA("spellschools");
            // Looks up the school by a case-insensitive match on its letter across all rows. It
            // prefers the TLK name and falls back to Label, and returns "" when no row matches.
            string School(string letter)
            {
                for (int i = 0; i < schools.RowCount; i++)
                    if (string.Equals(schools.Get(i, "Letter"), letter, StringComparison.OrdinalIgnoreCase))
                    {
                        int strref = schools.GetInt(i, "StringRef", -1);
                        return strref >= 0 ? res.TlkString((uint)strref) : schools.Get(i, "Label");
                    }
                return "";
            }
            var featTable = res.TwoDA("feat");
            // Lists only the metamagic feats the creature has, each with its level cost and icon.
            var metaFeats = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                MetaFeats, m => CreatureRules.HasFeat(w, c, m.Feat)),
                m => new { meta = m.Bit, name = m.Name, levels = CreatureRules.MetaMagicCost(w, m.Bit),
                           icon = featTable.Get(m.Feat, "ICON").ToLowerInvariant() }));

            object Entry(int spell)
            {
                string range = spells.Get(spell, "Range");
                // The target type is parsed as hex only when it has an "0x" prefix and at least
                // one digit after it, so "0x09" gives 9. Anything else gives 0.
                string hex = spells.Get(spell, "TargetType");
                return new
                {
                    spell,
                    name = Name(spell),
                    icon = spells.Get(spell, "IconResRef").ToLowerInvariant(),
                    range,
                    school = School(spells.Get(spell, "School")),
                    components = spells.Get(spell, "VS").ToUpperInvariant(),
                    innate = spells.GetInt(spell, "Innate", -1),
                    metamagic = MetaMagicAllowed(w, spell),
                    targetType = Convert.ToInt32(hex != null && hex.Length > 2 && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? hex.Substring(2) : "0", 16),
                    hostile = SpellTable.Hostile(w, spell),
                };
            }

            // The polymorphed flag is true whenever the creature has a polymorph form set.
            return new {
                classes = classArr, abilities = ready, polymorphed = c.PolymorphForm != null,
                formAbilities = innate, metamagic = metaFeats,
                info = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(reachable, Entry)),
            };
        }
    }
}
