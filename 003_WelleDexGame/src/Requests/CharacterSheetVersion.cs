/*
 * Builds a per-process fingerprint of everything the character sheet renders, so a caller can
 * compare two strings and tell whether the sheet needs redrawing. Read feeds the creature's
 * fields, collections, world limits, effects, equipped and carried items and any polymorph overlay
 * into one running hash. Item is called for every item, including nested contents, with the same
 * hash passed by reference. The result is the 64-bit value as 16 hex digits.
 */
using System.Globalization;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Requests;

/// <summary>
/// Fingerprints the renderable inputs of the character sheet. Creature and item
/// versions catch normal stored mutations; this catches derived state that can
/// change while the source object is untouched: a cumulative ability bonus, a
/// newly-appearing effect tab, a name/appearance/stat recalculation, or a
/// polymorph overlay. The value is deliberately not persisted and carries no
/// meaning outside one server process.
/// </summary>
public static class CharacterSheetVersion
{
    public static string Read(World w, Creature c)
    {
        // Runs before any field is read so that values initialised lazily are already settled and
        // the hash does not change on the next call just because initialisation happened.
        CreatureRules.EnsureInit(w, c);
        var h = new InputHash();
        h.Add(c.Id);
        h.Add(c.Name.Resolve(w.Resources.Talk, 0));
        h.Add(c.Description);
        h.Add(c.Portrait);
        h.Add(c.PortraitId);
        h.Add(c.Race);
        h.Add(c.Subrace);
        h.Add(c.Gender);
        h.Add(c.Deity);
        h.Add(c.Age);
        h.Add(c.LawfulChaotic);
        h.Add(c.GoodEvil);
        h.Add(c.Experience);
        h.Add(c.CurrentHitPoints);
        h.Add(c.MaxHitPoints);
        h.Add(c.BaseHitPoints);
        h.Add(c.HitPointOffset);
        h.Add(c.NaturalAC);
        h.Add(c.Size);
        h.Add(c.AppearanceType);
        h.Add(c.BaseAttackOverride);
        h.Add(c.FortBonus);
        h.Add(c.RefBonus);
        h.Add(c.WillBonus);
        h.Add(c.WalkRate);
        h.Add(c.RunRate);
        h.Add(c.IsDead);
        h.Add(c.InCombat);

        // Each collection is prefixed with its count so that elements cannot shift across a
        // boundary unnoticed; for example, abilities [1,2] with skills [] then hash differently
        // from abilities [1] with skills [2].
        h.Add(c.Abilities.Length);
        foreach (var v in c.Abilities) h.Add(v);
        h.Add(c.Skills.Length);
        foreach (var v in c.Skills) h.Add(v);
        h.Add(c.Feats.Count);
        foreach (var v in c.Feats) h.Add(v);
        h.Add(c.FeatUses.Count);
        foreach (var pair in c.FeatUses) { h.Add(pair.Key); h.Add(pair.Value); }
        h.Add(c.ActionModes.Count);
        foreach (var v in c.ActionModes) h.Add(v);
        h.Add(c.Classes.Count);
        foreach (var cc in c.Classes) { h.Add(cc.Class); h.Add(cc.Level); h.Add(cc.Domain1); h.Add(cc.Domain2); h.Add(cc.School); }
        var levelStats = c.Template.GetList("LvlStatList");
        h.Add(levelStats.Count);
        foreach (GffStruct level in levelStats) h.Add(level.GetInt("LvlStatClass"));

        h.Add(w.Limits.AbilityBonus);
        h.Add(w.Limits.AbilityPenalty);
        h.Add(w.Limits.AttackBonus);
        h.Add(w.Limits.DamageBonus);
        h.Add(w.Limits.SavingThrowBonus);
        h.Add(w.Limits.SkillBonus);

        h.Add(c.Effects.Count);
        foreach (var e in c.Effects)
        {
            h.Add(e.UniqueId);
            h.Add(e.Type);
            h.Add(e.SubType);
            h.Add(e.Hidden);
            h.Add(e.Creator);
            h.Add(e.SpellId);
            h.Add(e.CasterLevel);
            h.Add(e.VersusRace);
            h.Add(e.VersusLawChaos);
            h.Add(e.VersusGoodEvil);
            h.Add(e.VersusTraps);
            h.Add(e.CurseBlockedAbilities);
            // This flag turns true once world time passes the effect's application time, so the
            // fingerprint changes at that moment even though the effect itself does not.
            h.Add(e.Type == EffectConstants.Of(w).Disappear && e.AppliedAt < w.Time);
            foreach (var v in e.Ints) h.Add(v);
            foreach (var v in e.Floats) h.Add(v);
            foreach (var v in e.Strings) h.Add(v);
        }

        h.Add(c.Equipment.Count);
        foreach (var (s, item) in c.Equipment) { h.Add(s); Item(w, item, ref h); }
        h.Add(c.Inventory.Count);
        foreach (var item in c.Inventory) Item(w, item, ref h);

        // The presence flag keeps "no overlay" distinct from an overlay whose added fields happen
        // to match nothing.
        h.Add(c.PolymorphForm != null);
        if (c.PolymorphForm is { } f)
        {
            h.Add(f.Row);
            h.Add(f.Str);
            h.Add(f.Con);
            h.Add(f.Dex);
            h.Add(f.NaturalAC);
            h.Add(f.Ending);
            h.Add(f.Stored.Count);
            foreach (var (slot, item) in f.Stored)
            {
                h.Add(slot);
                h.Add(f.StillHeld(c, item));
                Item(w, item, ref h);
            }
        }
        // "x16" pads to 16 lowercase hex digits, so the string always has the same length.
        return h.Value.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The hash is a struct, so it goes by ref; a copy would drop every Add made here.
    /// </summary>
    private static void Item(World w, Item item, ref InputHash h, int depth = 0)
    {
        h.Add(item.Id);
        h.Add(item.BaseItem);
        h.Add(item.StackSize);
        h.Add(item.IsDestroyed);
        h.Add(item.Name.Resolve(w.Resources.Talk, 0));
        // ArmorPart_Torso is the sheet's visible armour part; the other
        // appearance fields are left out of the fingerprint.
        h.Add(CreatureFactory.Wide(item.Template, "ArmorPart_Torso"));
        h.Add(item.Properties.Count);
        foreach (var p in item.Properties)
        {
            h.Add(p.Type); h.Add(p.SubType); h.Add(p.CostTable); h.Add(p.CostTableValue);
            h.Add(p.Param1); h.Add(p.Param1Value); h.Add(p.Useable); h.Add(p.UsesPerDay);
        }
        h.Add(item.Inventory.Count);
        // Recursion stops at depth 4, but the count at each level is still hashed, so a change in
        // the number of items at the deepest level is still seen.
        if (depth < 4) foreach (var contained in item.Inventory) Item(w, contained, ref h, depth + 1);
    }

    private struct InputHash
    {
        /// <summary>
        /// These are the 64-bit FNV offset basis and FNV prime, so Add computes FNV-1a.
        /// </summary>
        public ulong Value = 14695981039346656037UL;
        /// <summary>
        /// The explicit constructor is what lets the field initializer run for new InputHash();
        /// without it the hash would start from zero.
        /// </summary>
        public InputHash() { }
        public void Add(long value)
        {
            // Every value, even a bool or a char, contributes eight bytes, starting from the low
            // byte.
            for (int i = 0; i < 8; i++)
            {
                Value = (Value ^ (byte)value) * 1099511628211UL;
                value >>= 8;
            }
        }
        public void Add(bool value) => Add(value ? 1L : 0L);
        /// <summary>
        /// Hashing the raw bits means 0.0f and -0.0f give different hashes.
        /// </summary>
        public void Add(float value) => Add(BitConverter.SingleToInt32Bits(value));
        public void Add(string value)
        {
            // The length prefix separates adjacent strings, so "ab","c" and "a","bc" differ.
            Add(value.Length);
            foreach (char c in value) Add(c);
        }
    }
}
