using System.Runtime.CompilerServices;
using WelleDex.Game.Scripting;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>
/// Per-damage-type amounts for a damage event. Values[i] is the amount for the damage type at
/// bit i, or -1 when absent.
/// </summary>
public sealed class NwnxDamageData
{
    /// <summary>
    /// Values is indexed by bit position, so 32 slots cover every bit of an int damage-flags value.
    /// </summary>
    public const int Types = 32;
    public const int BaseIndex = 12;
    /// <summary>
    /// -1 marks a type as absent. 0 is a present type with no damage, and ToDictionary keeps it.
    /// </summary>
    public readonly int[] Values = Enumerable.Repeat(-1, Types).ToArray();

    /// <summary>Damage-flags bit for the damage type at <paramref name="index"/>.</summary>
    public static int Bit(int index) => 1 << index;

    public static NwnxDamageData From(IReadOnlyDictionary<int, int> byType)
    {
        var data = new NwnxDamageData();
        // Amounts are clamped at 0 and summed per slot. For example, {2: 3, 6: 4} gives Values[1]
        // = 7. Flags of 0 are skipped, and a negative amount still marks its type present with 0.
        foreach (var (flags, amount) in byType)
            // Each entry is credited to its lowest set damage-type bit only.
            for (var index = 0; index < Types; index++)
                if ((flags & Bit(index)) != 0) { data.Values[index] = Math.Max(0, data.Values[index]) + Math.Max(0, amount); break; }
        return data;
    }

    public Dictionary<int, int> ToDictionary()
    {
        var result = new Dictionary<int, int>();
        for (var i = 0; i < Types; i++) if (Values[i] >= 0) result[Bit(i)] = Values[i];
        return result;
    }

    /// <summary>
    /// Compares all 32 slots, so a script that only turns -1 into 0 still counts as a change.
    /// </summary>
    public bool SameAs(NwnxDamageData other) => Values.AsSpan().SequenceEqual(other.Values);
    public NwnxDamageData Copy() { var c = new NwnxDamageData(); Values.CopyTo(c.Values, 0); return c; }
}

/// <summary>
/// Payload for an attack event.
/// </summary>
public sealed class NwnxAttackEventData
{
    public uint Target = GameObject.InvalidId;
    public NwnxDamageData Damage = new();
    public int AttackNumber;
    public int AttackResult;
    public int WeaponAttackType;
    public int SneakAttack;
    public int AttackType;
    public int ToHitRoll;
    public int ToHitModifier;
    public bool KillingBlow;
    public bool Ranged;

    // Attack result values.
    public const int Hit = 1, Parried = 2, CriticalHit = 3, Miss = 4, Resisted = 5, AutomaticHit = 7,
                     Concealed = 8, MissChance = 9, DevastatingCritical = 10;

    /// <summary>
    /// Parried, Miss, Resisted, Concealed and MissChance are not hits.
    /// </summary>
    public static bool IsHit(int result) => result is Hit or CriticalHit or AutomaticHit or DevastatingCritical;
}

/// <summary>
/// NWNX Damage plugin: per-object attack and damage event scripts, plus direct damage dealing.
/// </summary>
public static class DamagePlugin
{
    private const string P = "Damage";

    private const string AttackKey = "nwnx:damage:attack";
    private const string DamageKey = "nwnx:damage:damage";
    private const string SpellKey = "nwnx:damage:spell";
    private const string DamagerKey = "nwnx:damage:damager";

    // Keyed by the world's NwnxRegistry, so plugin state stays tied to the host that installed it.
    private static readonly ConditionalWeakTable<NwnxRegistry, Scripts> _state = new();

    private sealed class Scripts
    {
        public readonly Dictionary<uint, string> Attack = new();
        public readonly Dictionary<uint, string> Damage = new();
    }
    /// <summary>
    /// Creates the script maps on first use for each registry.
    /// </summary>
    private static Scripts State(NwnxRegistry r) => _state.GetValue(r, _ => new Scripts());

    [NwnxFunc(P, "SetEventScript")]
    private static void SetEventScript(NwnxCall n)
    {
        var eventName = n.PopString();
        var script = n.PopString();
        var owner = n.PopObjectId();
        var map = eventName.Equals("ATTACK", StringComparison.OrdinalIgnoreCase) ? State(n.Registry).Attack
                : eventName.Equals("DAMAGE", StringComparison.OrdinalIgnoreCase) ? State(n.Registry).Damage
                : null;
        if (map is null) return;
        // An empty script name unregisters the owner.
        if (script.Length == 0) map.Remove(owner); else map[owner] = script;
    }

    /// <summary>
    /// An owner's own script wins. A script stored under INVALID applies to every object without
    /// one. The Count check skips both lookups when the map is empty.
    /// </summary>
    private static string ScriptFor(Dictionary<uint, string> map, uint owner)
        => map.Count > 0 && (map.TryGetValue(owner, out var s) || map.TryGetValue(GameObject.InvalidId, out s)) ? s : "";

    private static NwnxRegistry? Registry(World world) => world.Systems.OfType<NwnxRegistry>().FirstOrDefault();

    /// <summary>
    /// Runs the damage event script registered for <paramref name="target"/> (or for all objects).
    /// Returns null if no script is registered or the script left the damage data unchanged;
    /// otherwise the breakdown the script wrote back. <paramref name="spellId"/> is passed on to the script.
    /// </summary>
    public static Dictionary<int, int>? RunDamageEvent(World world, Objects.GameObject target, uint damager, IReadOnlyDictionary<int, int> byType, int spellId)
    {
        if (world.Scripts is null || Registry(world) is not { } registry) return null;
        var script = ScriptFor(State(registry).Damage, target.Id);
        if (script.Length == 0) return null;

        var data = NwnxDamageData.From(byType);
        // Snapshot taken before the script runs, so edits can be detected afterwards.
        var before = data.Copy();
        var eventContext = new EventContext().Set(DamageKey, data).Set(DamagerKey, damager).Set(SpellKey, spellId);
        world.Scripts.Run(script, target.Id, eventContext);
        // Returning null lets the caller keep its original breakdown untouched.
        return data.SameAs(before) ? null : data.ToDictionary();
    }

    /// <summary>
    /// Whether an attack event script is registered for <paramref name="attacker"/> (or for all objects).
    /// </summary>
    public static bool HasAttackEvent(World world, uint attacker)
        => world.Scripts is not null && Registry(world) is { } registry && ScriptFor(State(registry).Attack, attacker).Length > 0;

    /// <summary>
    /// Runs the attack event script registered for <paramref name="attacker"/> with <paramref name="data"/>.
    /// A no-op when nothing is registered or no host is installed.
    /// </summary>
    public static void RunAttackEvent(World world, uint attacker, NwnxAttackEventData data)
    {
        if (world.Scripts is null || Registry(world) is not { } registry) return;
        var script = ScriptFor(State(registry).Attack, attacker);
        if (script.Length == 0) return;
        world.Scripts.Run(script, attacker, new EventContext().Set(AttackKey, data));
    }

    private static NwnxDamageData? CurrentDamage(NwnxCall n) =>
        n.Host?.CurrentEvent.Values.GetValueOrDefault(DamageKey) as NwnxDamageData;
    private static NwnxAttackEventData? CurrentAttack(NwnxCall n) =>
        n.Host?.CurrentEvent.Values.GetValueOrDefault(AttackKey) as NwnxAttackEventData;

    /// <summary>
    /// Pushes from index 31 down to 0, mirroring PopDamage's 0-to-31 order.
    /// </summary>
    private static void PushDamage(NwnxCall n, NwnxDamageData d) { for (var i = NwnxDamageData.Types - 1; i >= 0; i--) n.Push(d.Values[i]); }
    private static void PopDamage(NwnxCall n, NwnxDamageData d) { for (var i = 0; i < NwnxDamageData.Types; i++) d.Values[i] = n.PopInt(); }

    [NwnxFunc(P, "GetDamageEventData")]
    private static void GetDamageEventData(NwnxCall n)
    {
        var data = CurrentDamage(n) ?? new NwnxDamageData();
        // Push order is spell id (-1 when absent), then 32 damage values, then the damager.
        n.Push(n.Host?.CurrentEvent.Values.GetValueOrDefault(SpellKey) is int spell ? spell : -1);
        PushDamage(n, data);
        n.PushObject((uint)(n.Host?.CurrentEvent.Obj(DamagerKey) ?? GameObject.InvalidId));
    }

    [NwnxFunc(P, "SetDamageEventData")]
    private static void SetDamageEventData(NwnxCall n)
    {
        var data = CurrentDamage(n);
        // Outside a damage event the values still go into a throwaway, so the call's arguments are
        // consumed.
        PopDamage(n, data ?? new NwnxDamageData());
    }

    [NwnxFunc(P, "GetAttackEventData")]
    private static void GetAttackEventData(NwnxCall n)
    {
        var data = CurrentAttack(n) ?? new NwnxAttackEventData();
        n.Push(data.Ranged);
        n.Push(data.ToHitModifier);
        n.Push(data.ToHitRoll);
        n.Push(data.AttackType);
        n.Push(data.KillingBlow);
        n.Push(data.SneakAttack);
        n.Push(data.WeaponAttackType);
        n.Push(data.AttackResult);
        n.Push(data.AttackNumber);
        for (var i = NwnxDamageData.Types - 1; i >= 0; i--) n.Push(data.Damage.Values[i]);
        n.PushObject(data.Target);
    }

    [NwnxFunc(P, "SetAttackEventData")]
    private static void SetAttackEventData(NwnxCall n)
    {
        // Only damage, attack result and sneak attack are writable. The other fields keep their
        // values.
        var data = CurrentAttack(n) ?? new NwnxAttackEventData();
        PopDamage(n, data.Damage);
        data.AttackResult = n.PopInt();
        data.SneakAttack = n.PopInt();
    }

    [NwnxFunc(P, "DealDamage")]
    private static void DealDamage(NwnxCall n)
    {
        var damager = n.PopObjectId();
        var target = n.PopObject();
        var damage = new NwnxDamageData();
        PopDamage(n, damage);
        var spellId = n.PopInt();
        var showFeedback = n.PopInt() != 0;
        // Arguments are all popped before this check, so a missing target still consumes them.
        if (target is null) return;

        var byType = new Dictionary<int, int>();
        for (var i = 0; i < NwnxDamageData.Types; i++)
            if (i != NwnxDamageData.BaseIndex && damage.Values[i] > 0) byType[NwnxDamageData.Bit(i)] = damage.Values[i];
        // No positive amount means no damage call at all.
        if (byType.Count == 0) return;

        WelleDex.Game.Rules.HitPoints.Damage(n.World, target, damager, byType, spellId: spellId);
    }
}
