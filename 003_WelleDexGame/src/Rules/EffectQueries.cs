using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>Queries over an object's applied effects: liveness, versus-matching, summation.</summary>
public static class EffectQueries {
    /// <summary>Every active effect of a type that applies to a versus target (or every one of the type when versus is ignored).</summary>
    public static IEnumerable<Effect> Active(GameObject o, int effectType, GameObject? versus = null, bool ignoreVersus = false)
    {
        // versusTrap is left false here, so trap-only effects never match. A race or alignment
        // conditioned effect never matches a null versus.
        foreach (var e in o.Effects) if (e.Type == effectType && (ignoreVersus || AppliesVersus(e, versus))) yield return e;
    }

    /// <summary>Every active effect matching a predicate.</summary>
    public static IEnumerable<Effect> Active(GameObject o, Func<Effect, bool> filter) => o.Effects.Where(filter);

    // True when an active effect of a type exists — the shape every immunity/condition guard takes.
    public static bool Has(GameObject o, int effectType) => o.Effects.Any(e => e.Type == effectType);

    // Sum of a type's int param over every matching active effect that applies to the versus target.
    public static int Sum(GameObject o, int effectType, Func<Effect, bool>? filter = null, int valueIndex = 0, GameObject? versus = null) {
        int total = 0;
        // Every matching effect must have an int at valueIndex.
        foreach (var e in Active(o, effectType, versus)) if (filter == null || filter(e)) total += e.Ints[valueIndex];
        return total;
    }

    // Max of a type's int param over every matching active effect that applies to the versus target (0 when none).
    public static int Max(GameObject o, int effectType, Func<Effect, bool>? filter = null, int valueIndex = 0, GameObject? versus = null) {
        int best = 0;
        // The running best starts at 0, so negative params never lower the result.
        foreach (var e in Active(o, effectType, versus)) if ((filter == null || filter(e)) && e.Ints[valueIndex] > best) best = e.Ints[valueIndex];
        return best;
    }

    /// <summary>Whether the object carries an unhidden effect from the given spell.</summary>
    public static bool HasSpell(GameObject o, int spellId) => o.Effects.Any(e => !e.Hidden && e.SpellId == spellId);

    // Whether an effect reaches a versus subject: an unconditioned one always does.
    public static bool AppliesVersus(Effect e, GameObject? versus, bool versusTrap = false) {
        // A trap condition is decided before race and alignment, which are then ignored.
        if (e.VersusTraps) return versusTrap;
        bool byRace = e.VersusRace >= 0;
        bool byAlign = e.VersusLawChaos != 0 || e.VersusGoodEvil != 0;
        if (!byRace && !byAlign) return true;
        // A conditioned effect reaches only creatures.
        if (versus is not Creature c) return false;
        if (byRace && c.Race != e.VersusRace) return false;
        // Both axes use the same codes. A value of 70 counts as lawful or good, 30 as chaotic or
        // evil, and 31-69 as neutral. Any other want, 0 included, matches everything.
        return Axis(e.VersusLawChaos, c.LawfulChaotic) && Axis(e.VersusGoodEvil, c.GoodEvil);
    }

    // DONT_CARE(0)/LAW(2)/CHAOS(3) of the Law-Chaos axis, NEUTRAL(1) of the 30-70 band both it and Good-Evil share.
    private static bool Axis(int want, int value) => want switch { 1 => value is > 30 and < 70, 2 => value >= 70, 3 => value <= 30, _ => true };
}
