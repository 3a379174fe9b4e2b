using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Combat;

/// <summary>Creature deaths, including combat-state cleanup.</summary>
public static class Death
{
    public static void Kill(World world, Creature c, GameObject? killer)
    {
        // Without a killer, the invalid object id is passed, the same value PlannedAttack uses for
        // no target.
        HitPoints.Kill(world, c, killer?.Id ?? 0x7F000000u, false);
        // Combat state is cleared only if the creature is actually dead after the kill call.
        if (c.IsDead) world.System<CombatSystem>().Stop(c, true);
    }
}

public sealed class RandomDice(Random? rng = null) : IDice
{
    private readonly Random _rng = rng ?? Random.Shared;
    /// <summary>
    /// Random.Next excludes its upper bound, so sides + 1 gives 1..sides. One side or fewer returns
    /// 1 without drawing.
    /// </summary>
    public int Roll(int sides) => sides <= 1 ? 1 : _rng.Next(1, sides + 1);
}

/// <summary>A predetermined sequence for tests: queued values first, then a seeded random fallback.</summary>
public sealed class ScriptedDice(int seed = 1, params int[] rolls) : IDice
{
    /// <summary>
    /// The fixed seed makes the fallback rolls repeat from run to run.
    /// </summary>
    private readonly Random _rng = new(seed);
    private readonly Queue<int> _queued = new(rolls);
    public ScriptedDice Then(params int[] rolls) { foreach (var r in rolls) _queued.Enqueue(r); return this; }
    public int Remaining => _queued.Count;
    /// <summary>
    /// A queued value is dequeued even when out of range and is clamped to 1..sides. For example,
    /// 25 queued for a d20 rolls 20, and any value rolls 1 when sides is 0. The seeded fallback is
    /// used only once the queue is empty.
    /// </summary>
    public int Roll(int sides) => _queued.Count > 0 ? Math.Clamp(_queued.Dequeue(), 1, Math.Max(1, sides))
                                : sides <= 1 ? 1 : _rng.Next(1, sides + 1);
}

public static class DiceExtensions
{
    /// <summary>Sum of `count` dice with `sides` faces.</summary>
    public static int Roll(this IDice d, int count, int sides)
    {
        var sum = 0;
        // Dice with zero or fewer sides add 0 without calling Roll, so a ScriptedDice queue is not
        // consumed. A count of zero or less returns 0.
        for (var i = 0; i < count; i++) sum += sides <= 0 ? 0 : d.Roll(sides);
        return sum;
    }
}

/// <summary>One attack of a turn, decided up front: the weapon, the hand, the penalty and whether it is
/// an extra attack.</summary>
public sealed class PlannedAttack
{
    public Item? Weapon;       // null = unarmed strike
    public bool OffHand;
    public int Penalty;
    public bool Extra;         // trailing attack of a multi-attack turn
    public uint OpportunityTarget = 0x7F000000u; // invalid object id
    public override string ToString() => $"{(OffHand ? "off" : "main")} {(Weapon?.BaseItem.ToString() ?? "unarmed")} -{Penalty}{(Extra ? " extra" : "")}";
}

/// <summary>Everything a single attack needs.</summary>
public sealed class AttackContext
{
    public required World World;
    public required Creature Attacker;
    public required GameObject Target;
    public required IDice Dice;

    public Item? Weapon;   // null = unarmed
    public Item? Ammo;
    public bool OffHand;
    public bool Ranged;
    public bool Thrown;
    public bool CreatureWeapon;
    public int Penalty;
    public int Modifier;
    public int SpecialAttack;
    public bool Touch;
    public string? Animation; // override for the default attack animation
    public bool ExtraAttack;  // the trailing attack of a multi-attack turn
    public bool TargetDeniedDex;
    public bool FlatFooted;
    public bool Flanked;
    public bool AttackerUnseen;
    public bool TargetUnseen;
    public float Distance;
    public bool Unarmed => Weapon == null;
    public Creature? TargetCreature => Target as Creature;
    public AttackKind Kind = AttackKind.Normal;
    public int SpecialFeat = -1;
    public bool ShowFeedback = true;
    public int AttackNumber = 1;
}

/// <summary>Per-damage-type accounting for a single attack.</summary>
public sealed class DamageRoll
{
    public int Power;
    public bool Defended;
    public DamageRoll? Met;
    public int Sneak;
    public bool DeathAttack;
    public readonly Dictionary<int, int> ByType = [];
    public readonly Dictionary<int, int> Unresisted = [];
    /// <summary>
    /// Only ByType is summed; Unresisted is not part of Total.
    /// </summary>
    public int Total => ByType.Values.Sum();
    /// <summary>
    /// Zero amounts and type 0 are never stored, so ByType never holds a zero entry. Negative
    /// amounts do accumulate.
    /// </summary>
    public void Add(int type, int amount) { if (amount == 0 || type == 0) return; ByType[type] = ByType.GetValueOrDefault(type) + amount; }
}

/// <summary>One swing, fully resolved.</summary>
public sealed class AttackOutcome
{
    public required AttackContext Context;
    public int Roll;            // the d20
    public int AttackBonus;
    public int ArmorClass;
    public bool Hit;
    public bool Critical;
    public bool Threat;         // a roll inside the crit range
    public bool Devastating;
    public bool CriticalImmune;
    public bool SneakImmune;
    public int ConfirmRoll;
    public int Concealment;
    public bool Concealed;
    public bool Parried;
    public bool Deflected;
    public bool EpicDodged;
    public bool SneakSituation;
    public DamageRoll? Damage;
    public int Dealt;
    public DamageBreakdown? Breakdown;   // resolved damage per type
    public string Animation = "";
    public float Swing = 1f;
    public readonly List<string> Feedback = [];
    public bool Killed;
    public bool CoupDeGrace;
    public bool OutOfAmmo;
    public bool Pending;
    public bool Landed;
}

/// <summary>Visibility and helplessness checks used by combat.</summary>
public static class CombatVision
{
    private const int Invisibility = 56;
    private const int ImprovedInvisibility = 57;
    private const int Darkness = 58;
    private const int TrueSeeing = 64;
    private const int SeeInvisible = 65;
    private const int Blindness = 67;
    private const int Ultravision = 70;
    private const int Ethereal = 81;

    private const int Paralyze = 27;
    private const int Stunned = 29;
    private const int Sleep = 30;
    private const int TimeStop = 66;
    private const int Petrify = 79;
    private const int CutsceneParalyze = 80;

    private const int UncannyDodge1 = 195;
    private const int UncannyDodge2 = 251;
    private const int UncannyDodge6 = 255;

    /// <summary>Does `o` carry an effect of the given type?</summary>
    public static bool Has(GameObject o, int effectType)
    {
        foreach (var e in o.Effects) if (e.Type == effectType) return true;
        return false;
    }

    /// <summary>Can `observer` see `target`? Blindness hides everything; invisibility, darkness, the ethereal
    /// state and stealth hide a creature unless the observer's vision effects overcome them.</summary>
    public static bool CanSee(World world, Creature observer, GameObject target, bool darkness = true)
    {
        // Objects that are not creatures are hidden only by the observer's own blindness.
        if (target is not Creature tc) return !Has(observer, Blindness);
        if (Has(observer, Blindness)) return false;
        var trueSeeing = Has(observer, TrueSeeing);
        var seesInvisible = trueSeeing || Has(observer, SeeInvisible);
        var seesInDark = trueSeeing || Has(observer, Ultravision);
        foreach (var e in tc.Effects) switch (e.Type)
            {
                case Invisibility:
                case ImprovedInvisibility:
                    // Ints[0] chooses which vision defeats this invisibility, and 0 falls back to
                    // 4 for improved invisibility or 1 otherwise. Only the value 2 is overcome by
                    // ultravision or true seeing; every other value is overcome by see invisible
                    // or true seeing.
                    if ((e.Ints[0] != 0 ? e.Ints[0] : (e.Type == ImprovedInvisibility ? 4 : 1)) == 2 ? !seesInDark : !seesInvisible) return false; break;
                case Darkness:
                    // With darkness false, darkness effects on the target are ignored.
                    if (!(seesInDark || !darkness)) return false; break;   // darkness hides unless ultravision / true seeing
                // Ethereal hides the target even from true seeing and ultravision.
                case Ethereal: return false;                               // never seen
            }
        // stealth hides the target unless the observer has true seeing or has already seen it
        if (tc.StealthMode && !trueSeeing && !observer.Society.Seen.Contains(tc.Id)) return false;
        return true;
    }

    /// <summary>Is the object unable to defend itself (paralysis, stun, sleep, time stop, petrification)?</summary>
    public static bool Helpless(GameObject o)
    {
        foreach (var e in o.Effects)
            switch (e.Type)
            {
                case Paralyze or Stunned or Sleep or TimeStop or Petrify or CutsceneParalyze: return true;
            }
        return false;
    }

    /// <summary>Has the creature any of the Uncanny Dodge feats?</summary>
    public static bool UncannyDodge(World w, Creature c) =>
        CreatureRules.HasFeat(w, c, UncannyDodge1, true) || HasImprovedUncannyDodge(w, c);

    public static bool ImprovedUncannyDodge(World w, Creature c) => HasImprovedUncannyDodge(w, c);

    static bool HasImprovedUncannyDodge(World w, Creature c)
    {
        // Feats 251 through 255 are checked as one contiguous range, and any one of them counts.
        for (var f = UncannyDodge2; f <= UncannyDodge6; f++) if (CreatureRules.HasFeat(w, c, f, true)) return true;
        return false;
    }
}
