using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>The immunity lookup applied to an incoming effect: each effect type maps to the immunity types that stop it, checked against the target's
/// rules, immunity effects and equipped itemprops; plot and immortal creatures also resist subdual and harmful effects.</summary>
public static class EffectImmunity {
    /// <summary>The result of <see cref="BlockedBy"/> when nothing stops the effect.</summary>
    public const int NotBlocked = -1;
    /// <summary>The result of <see cref="BlockedBy"/> when a plot or immortal creature resists the effect.</summary>
    public const int BlockedByPlot = -2;

    // Whether an immunity type protects the target against an effect created by versus; creature overrides on either side may bypass the rules' answer.
    public static bool IsImmune(World world, GameObject target, int immunityType, GameObject? versus = null) {
        // The rules' answer is always computed and handed to BypassImmunity, which has the final
        // say once either creature has overrides. Non-creature targets get the rules' answer.
        bool engine = ImmuneByRules(world, target, immunityType, versus);
        return target is Creature creature && (creature.Overrides != null || versus is Creature viewer && viewer.Overrides != null)
            ? CreatureRules.BypassImmunity(world, creature, immunityType, versus as Creature, engine) : engine;
    }

    private static bool ImmuneByRules(World world, GameObject target, int immunityType, GameObject? versus) {
        // Creature rules are asked before immunity effects and equipped items.
        if (target is Creature c && CreatureRules.IsImmuneByRules(world, c, immunityType, versus)) return true;
        EffectConstants k = EffectConstants.Of(world);
        foreach (var immunity in target.Effects)
            if (immunity.Type == k.Immunity && immunity.Ints[0] == immunityType && EffectQueries.AppliesVersus(immunity, versus)) return true;
        if (target is Creature creature) foreach (var item in creature.Equipment.Values)
            foreach (var ip in item.Properties) if (ItemPropertyRules.GrantsImmunity(k, ip, immunityType)) return true;
        return false;
    }

    /// <summary>Whether anything stops the effect on the target.</summary>
    public static bool Blocks(World world, GameObject target, Effect e) => BlockedBy(world, target, e) != NotBlocked;

    /// <summary>The immunity type that stops the effect on the target, <see cref="BlockedByPlot"/> when a plot or immortal creature resists it, or
    /// <see cref="NotBlocked"/>.</summary>
    public static int BlockedBy(World world, GameObject target, Effect e) {
        var k = EffectConstants.Of(world);
        // Order matters. Subdual types are refused to plot or immortal creatures even when the
        // effect ignores immunity. Harmful types are refused only to plot creatures, and only when
        // immunity is not ignored. A non-plot immortal creature can therefore take harmful
        // effects.
        bool protectedCreature = target is Creature c && (target.Plot || c.IsImmortal);
        if (protectedCreature && IsSubdual(k, e.Type)) return BlockedByPlot;
        if (e.IgnoreImmunity) return NotBlocked;
        if (target is Creature && target.Plot && IsHarmful(k, e.Type)) return BlockedByPlot;
        var immunities = ImmunitiesFor(k, e.Type);
        // Effect types with no mapped immunity are never blocked past the plot checks.
        if (immunities.Length == 0) return NotBlocked;
        // When the creator is not a creature, versus-conditioned immunity effects cannot apply.
        var creator = world.Get(e.Creator);
        // The first match in map order is returned, so the specific immunity is reported before
        // mind spells.
        foreach (int immunity in immunities) if (IsImmune(world, target, immunity, creator)) return immunity;
        return NotBlocked;
    }

    /// <summary>
    /// Immunity types without an entry here produce no message.
    /// </summary>
    private static readonly (string Name, uint Line)[] ImmuneLines = [
        ("DISEASE", 62453), ("CRITICAL_HIT", 62454), ("DEATH", 62455),
        ("FEAR", 62456), ("KNOCKDOWN", 62457), ("PARALYSIS", 62458), ("NEGATIVE_LEVEL", 62459),
        ("MIND_SPELLS", 62460), ("POISON", 62461), ("SNEAK_ATTACK", 62462),
        ("SLEEP", 62463), ("DAZED", 62464), ("CONFUSED", 62465), ("STUN", 62466),
        ("BLINDNESS", 62467), ("DEAFNESS", 62468), ("CURSED", 62469),
        ("CHARM", 62470), ("DOMINATE", 62471), ("ENTANGLE", 62472), ("SILENCE", 62473),
        ("SLOW", 62474)];

    // The tlk line for an immunity with <CUSTOM0> replaced by the affected creature's name (null when there is none).
    public static string? ImmuneMessage(World world, EffectConstants k, int immunity, string name) {
        string? line = null;
        foreach (var (n, id) in ImmuneLines) if (immunity == k["IMMUNITY_TYPE_" + n]) { line = world.Resources.TlkString(id); break; }
        // An empty tlk line is treated like a missing one.
        return string.IsNullOrEmpty(line) ? null : line.Replace("<CUSTOM0>", name);
    }

    private static readonly string[] Subdual = ["SLEEP", "STUNNED", "PARALYZE", "DAZED", "CONFUSED", "FRIGHTENED", "CHARMED", "DOMINATED", "PETRIFY", "TURNED"];

    // The effect types a plot creature resists.
    private static readonly string[] Harmful = ["KNOCKDOWN", "ENTANGLE", "CUTSCENE_PARALYZE", "CUTSCENE_DOMINATED", "SLOW", "BLINDNESS", "DEAF", "SILENCE", "CURSE", "NEGATIVELEVEL", "POISON", "DISEASE", "ABILITY_DECREASE", "AC_DECREASE", "ATTACK_DECREASE", "SKILL_DECREASE", "SAVING_THROW_DECREASE", "MOVEMENT_SPEED_DECREASE", "DAMAGE_IMMUNITY_DECREASE", "SPELL_RESISTANCE_DECREASE", "DAMAGE_DECREASE"];

    // Whether an effect type is one of the subdual (disabling) types, or one of the harmful types.
    public static bool IsSubdual(EffectConstants k, int type) => In(k, type, Subdual);
    public static bool IsHarmful(EffectConstants k, int type) => In(k, type, Harmful);
    private static bool In(EffectConstants k, int type, string[] names) {
        foreach (var n in names) if (type == k["EFFECT_TYPE_" + n]) return true;
        return false;
    }

    // The effect type → immunity types map, built once per constants instance.
    private static readonly ConditionalWeakTable<EffectConstants, Dictionary<int, int[]>> _maps = new();

    /// <summary>
    /// The map is built once per constants instance and dropped with it. The cached array itself is
    /// returned, so callers must not modify it. Unmapped types get a fresh empty array.
    /// </summary>
    public static int[] ImmunitiesFor(EffectConstants k, int effectType) =>
        _maps.GetValue(k, Build).TryGetValue(effectType, out int[]? v) ? v : [];

    private static Dictionary<int, int[]> Build(EffectConstants k) {
        int Immunity(string n) => k["IMMUNITY_TYPE_" + n];
        // In each mind-affecting row, mind-spell immunity is listed after the specific one so
        // BlockedBy reports the specific one.
        int M = Immunity("MIND_SPELLS");
        var rows = new (string Type, int[] Codes)[] {
            ("POISON", [Immunity("POISON")]),
            ("DISEASE", [Immunity("DISEASE")]),
            ("FRIGHTENED", [Immunity("FEAR"), M]),
            ("PARALYZE", [Immunity("PARALYSIS"), M]),
            ("BLINDNESS", [Immunity("BLINDNESS")]),
            ("DEAF", [Immunity("DEAFNESS")]),
            ("SLOW", [Immunity("SLOW")]),
            ("ENTANGLE", [Immunity("ENTANGLE")]),
            ("SILENCE", [Immunity("SILENCE")]),
            ("STUNNED", [Immunity("STUN"), M]),
            ("SLEEP", [Immunity("SLEEP"), M]),
            ("CHARMED", [Immunity("CHARM"), M]),
            ("DOMINATED", [Immunity("DOMINATE"), M]),
            ("CONFUSED", [Immunity("CONFUSED"), M]),
            ("DAZED", [Immunity("DAZED"), M]),
            ("CURSE", [Immunity("CURSED")]),
            ("ABILITY_DECREASE", [Immunity("ABILITY_DECREASE")]),
            ("ATTACK_DECREASE", [Immunity("ATTACK_DECREASE")]),
            ("DAMAGE_DECREASE", [Immunity("DAMAGE_DECREASE")]),
            ("DAMAGE_IMMUNITY_DECREASE", [Immunity("DAMAGE_IMMUNITY_DECREASE")]),
            ("AC_DECREASE", [Immunity("AC_DECREASE")]),
            ("MOVEMENT_SPEED_DECREASE", [Immunity("MOVEMENT_SPEED_DECREASE")]),
            ("SAVING_THROW_DECREASE", [Immunity("SAVING_THROW_DECREASE")]),
            ("SPELL_RESISTANCE_DECREASE", [Immunity("SPELL_RESISTANCE_DECREASE")]),
            ("SKILL_DECREASE", [Immunity("SKILL_DECREASE")]),
            ("KNOCKDOWN", [Immunity("KNOCKDOWN")]),
            ("NEGATIVELEVEL", [Immunity("NEGATIVE_LEVEL")]),
        };
        var map = new Dictionary<int, int[]>();
        // A type listed twice keeps its later row.
        foreach (var (type, codes) in rows) map[k["EFFECT_TYPE_" + type]] = codes;
        return map;
    }
}
