using WelleDex.Game.Objects;

namespace WelleDex.Game.Rules;

public static partial class CreatureRules
{
    /// <summary>
    /// The creature's maximum hit points: its hit dice, its Constitution modifier per level,
    /// Toughness (one per level) and Epic Toughness (20 per rank), and any offset set on it.
    /// Never below 1.
    /// </summary>
    public static int MaxHitPoints(World w, Creature c)
    {
        EnsureInit(w, c);
        int levels = Math.Max(1, c.TotalLevel);
        int max = c.BaseHitPoints + AbilityModifier(w, c, NwRules.AbilityCon) * levels;
        if (c.Feats.Contains(NwRules.FeatToughness)) max += levels;
        for (int f = NwRules.FeatEpicToughness10; f >= NwRules.FeatEpicToughness1; f--)
            if (c.Feats.Contains(f)) { max += 20 * (f - NwRules.FeatEpicToughness1 + 1); break; }
        return Math.Max(1, max + c.HitPointOffset);
    }

    /// <summary>The creature's current hit points, once its rules are set up.</summary>
    public static int CurrentHitPoints(World w, Creature c)
    {
        EnsureInit(w, c);
        return c.CurrentHitPoints;
    }

    /// <summary>The temporary hit points the creature's effects still hold.</summary>
    public static int TemporaryHitPoints(Creature c)
    {
        int total = 0;
        foreach (var e in c.Effects)
            if (e.Type == NwRules.EffectTemporaryHitpoints && e.Ints[0] > 0) total += e.Ints[0];
        return total;
    }

    /// <summary>
    /// The hit points a raised Constitution adds over the creature's own: always what worn items
    /// add, plus what effects add (<paramref name="includeEffects"/>) and a polymorph form's
    /// Constitution (<paramref name="includeTemporary"/>).
    /// </summary>
    public static int HitPointBonus(World w, Creature c, bool includeEffects, bool includeTemporary)
    {
        int own = AbilityScore(w, c, NwRules.AbilityCon, false, false, false, false);
        int with = AbilityScore(w, c, NwRules.AbilityCon, false, includeTemporary, includeEffects, true);
        return (Modifier(with) - Modifier(own)) * Math.Max(1, c.TotalLevel);
    }

    /// <summary>The maximum hit points as a saved creature keeps them: without what its worn items add.</summary>
    public static int StoredMaxHitPoints(World w, Creature c, int max) => Math.Max(1, max - HitPointBonus(w, c, false, false));

    /// <summary>
    /// Brings the maximum hit points up to date, moving the current hit points by the same amount
    /// while the creature is alive and above zero; a loss that takes them to zero or below is
    /// checked for death.
    /// </summary>
    public static void SyncHitPoints(World w, Creature c)
    {
        EnsureInit(w, c);
        int max = MaxHitPoints(w, c);
        int shift = max - c.MaxHitPoints;
        if (shift == 0) return;
        int was = c.CurrentHitPoints;
        c.MaxHitPoints = max;
        if (!c.IsDead && was > 0) c.CurrentHitPoints = Math.Min(max, was + shift);
        else if (c.CurrentHitPoints > max) c.CurrentHitPoints = max;
        w.MarkChanged(c);
        if (!c.IsDead && was > 0 && c.CurrentHitPoints <= 0)
            HitPoints.CheckDeath(w, c, GameObject.InvalidId, was);
    }

    /// <summary>Remembers who last damaged an object and how much of each damage type it took.</summary>
    public static void RecordDamage(GameObject target, GameObject? damager, IReadOnlyDictionary<int, int> dealt)
    {
        target.LastDamager = damager?.Id ?? GameObject.InvalidId;
        target.LastDamageByType.Clear();
        foreach (var (type, amount) in dealt) target.LastDamageByType[type] = amount;
    }

    /// <summary>
    /// A full rest: every spell and spell-like ability ready again, every limited feat at its full
    /// uses, and the hit points at their maximum.
    /// </summary>
    public static void Rest(World w, Creature c)
    {
        EnsureInit(w, c);
        RestoreSpells(w, c);
        RestoreFeatUses(w, c);
        SyncHitPoints(w, c);
        if (!c.IsDead) c.CurrentHitPoints = c.MaxHitPoints;
        w.MarkChanged(c);
    }
}
