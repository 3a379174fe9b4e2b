/*
 * Maps script-side weapon calls onto the weapon rule overrides held by the world's CombatSystem,
 * and runs the devastating-critical script event. Each call pops its arguments in a fixed order
 * before checking them. Feats, finesse sizes, the unarmed and monk lists, option bonuses,
 * one-and-a-half strength and ranged distances all go into those overrides. The event's script
 * name is kept per registry. RunDevastatingCriticalEvent hands a data object to that script
 * through the event context, and GetEventData and SetEventData read and change that object while
 * the script runs.
 */
using System.Runtime.CompilerServices;
using WelleDex.Game.Combat;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>The mechanical half of the weapon-feat and weapon-property surface.</summary>
public static class WeaponPlugin
{
    const string P = "Weapon";

    /// <summary>
    /// The table is keyed weakly on the registry. Each registry gets its own State, created on
    /// first lookup, and the table does not keep the State alive longer than its registry.
    /// </summary>
    static readonly ConditionalWeakTable<NwnxRegistry, State> _state = new();
    static State StateOf(NwnxRegistry r) => _state.GetValue(r, _ => new State());

    /// <summary>
    /// This is looked up on every call rather than cached, so the overrides always come from the
    /// world of the current call.
    /// </summary>
    static WeaponRuleOverrides Rules(NwnxCall n) =>
        n.World.System<CombatSystem>().WeaponOverrides;

    // One argument order for every feat: the weapon type, then the granting level.
    static void Feat(NwnxCall n, WeaponFeat kind)
    {
        var baseType = n.PopInt();
        var level = n.PopInt();
        // A negative level is dropped and no feat is recorded. Both values have already been
        // popped, so the arguments are consumed either way.
        if (level < 0)
        {
            return;
        }

        Rules(n).AddFeat(baseType, kind, level);
    }

    [NwnxFunc(P, "SetWeaponFocusFeat")] static void Focus(NwnxCall n) => Feat(n, WeaponFeat.Focus);
    [NwnxFunc(P, "SetEpicWeaponFocusFeat")] static void EpicFocus(NwnxCall n) => Feat(n, WeaponFeat.EpicFocus);
    [NwnxFunc(P, "SetGreaterWeaponFocusFeat")] static void GreaterFocus(NwnxCall n) => Feat(n, WeaponFeat.GreaterFocus);
    [NwnxFunc(P, "SetWeaponSpecializationFeat")] static void Spec(NwnxCall n) => Feat(n, WeaponFeat.Specialization);
    [NwnxFunc(P, "SetEpicWeaponSpecializationFeat")] static void EpicSpec(NwnxCall n) => Feat(n, WeaponFeat.EpicSpecialization);
    [NwnxFunc(P, "SetGreaterWeaponSpecializationFeat")] static void GreaterSpec(NwnxCall n) => Feat(n, WeaponFeat.GreaterSpecialization);
    [NwnxFunc(P, "SetWeaponImprovedCriticalFeat")] static void ImprovedCritical(NwnxCall n) => Feat(n, WeaponFeat.ImprovedCritical);
    [NwnxFunc(P, "SetEpicWeaponOverwhelmingCriticalFeat")] static void Overwhelming(NwnxCall n) => Feat(n, WeaponFeat.OverwhelmingCritical);
    [NwnxFunc(P, "SetEpicWeaponDevastatingCriticalFeat")] static void Devastating(NwnxCall n) => Feat(n, WeaponFeat.DevastatingCritical);
    [NwnxFunc(P, "SetWeaponOfChoiceFeat")] static void OfChoice(NwnxCall n) => Feat(n, WeaponFeat.WeaponOfChoice);

    [NwnxFunc(P, "SetWeaponFinesseSize")]
    static void SetFinesseSize(NwnxCall n)
    {
        var baseType = n.PopInt();
        var size = n.PopInt();
        // This replaces any earlier size set for the same base type.
        Rules(n).FinesseSize[baseType] = size;
    }

    [NwnxFunc(P, "GetWeaponFinesseSize")]
    static void GetFinesseSize(NwnxCall n)
    {
        var baseType = n.PopInt();
        // When the live combat rules are CreatureCombatRules, they give the answer. Otherwise only
        // a size set here counts, and -1 means none was set.
        n.Push(n.World.System<CombatSystem>().Rules is CreatureCombatRules rules
            ? rules.FinesseSize(baseType)
            : Rules(n).FinesseSize.TryGetValue(baseType, out var size) ? size : -1);
    }

    [NwnxFunc(P, "SetWeaponUnarmed")]
    static void Unarmed(NwnxCall n) => Rules(n).FinesseAsUnarmed.Add(n.PopInt());

    [NwnxFunc(P, "SetWeaponIsMonkWeapon")]
    static void Monk(NwnxCall n) => Rules(n).MonkWeapons.Add(n.PopInt());

    const int OptGreaterFocus = 0;
    const int OptGreaterSpecialization = 1;

    [NwnxFunc(P, "SetOption")]
    static void SetOption(NwnxCall n)
    {
        var option = n.PopInt();
        var bonus = n.PopInt();
        var rules = Rules(n);
        // Any option other than the two known ones is ignored. The bonus has already been popped
        // in every case.
        switch (option)
        {
            case OptGreaterFocus:
                rules.GreaterFocusAttackBonus = bonus;
                break;
            case OptGreaterSpecialization:
                rules.GreaterSpecializationDamageBonus = bonus;
                break;
        }
    }

    [NwnxFunc(P, "SetDevastatingCriticalEventScript")]
    static void SetDcScript(NwnxCall n) => StateOf(n.Registry).DevastatingCriticalScript = n.PopString();

    /// <summary>
    /// The devastating-critical event hook for critical threats. Runs the script set for
    /// it and returns whether the script asked to bypass the effect.
    /// </summary>
    public static bool RunDevastatingCriticalEvent(World world, Creature attacker,
                                                   Item? weapon, GameObject target, int damage)
    {
        // With no script host or no registry there is no event, so there is no bypass.
        var registry = world.Scripts is null ? null
            : world.Systems.OfType<NwnxRegistry>().FirstOrDefault();
        if (registry is null)
        {
            return false;
        }

        var script = StateOf(registry).DevastatingCriticalScript;
        if (script.Length == 0)
        {
            return false;
        }

        var data = new DevastatingCriticalData
        {
            Weapon = weapon?.Id ?? GameObject.InvalidId,
            Target = target.Id,
            Damage = damage
        };
        // The script works on this same data object through the event context. Bypass is read
        // after Run returns, so only what SetEventData set during the run counts.
        world.Scripts!.Run(script, attacker.Id, new EventContext().Set(DcKey, data));
        return data.Bypass;
    }

    const string DcKey = "nwnx:weapon:dc";
    const int DataDevastatingCritical = 0;
    const int DataBypass = 0;

    sealed class DevastatingCriticalData
    {
        public uint Weapon = GameObject.InvalidId, Target = GameObject.InvalidId;
        public int Damage;
        public bool Bypass;
    }

    sealed class State
    {
        public string DevastatingCriticalScript = "";
    }

    [NwnxFunc(P, "GetEventData")]
    static void GetEventData(NwnxCall n)
    {
        if (n.PopInt() != DataDevastatingCritical)
        {
            return;
        }

        // Outside the event, or when the key holds something else, a fresh object answers instead:
        // damage 0 and the invalid object for both target and weapon.
        if (n.Host?.CurrentEvent.Values.GetValueOrDefault(DcKey) is not DevastatingCriticalData data)
        {
            data = new();
        }

        // The values are pushed in this order: damage, then target, then weapon.
        n.Push(data.Damage);
        n.PushObject(data.Target);
        n.PushObject(data.Weapon);
    }

    [NwnxFunc(P, "SetEventData")]
    static void SetEventData(NwnxCall n)
    {
        var field = n.PopInt();
        var value = n.PopInt();
        // This only has an effect while devastating-critical data is in the current event. Any
        // nonzero value sets the bypass.
        if (field == DataBypass && n.Host?.CurrentEvent.Values.GetValueOrDefault(DcKey)
            is DevastatingCriticalData data)
        {
            data.Bypass = value != 0;
        }
    }

    const string WeaponPowergloves = "NWNX_WEAPON_ONEHALFSTR";

    /// <summary>
    /// 1.5x strength for an item; with the second flag set it is also stored as
    /// NWNX_WEAPON_ONEHALFSTR on the item's template.
    /// </summary>
    [NwnxFunc(P, "SetOneHalfStrength")]
    static void SetOneHalfStrength(NwnxCall n)
    {
        var item = n.PopObject<Item>();
        var enabled = n.PopInt() != 0;
        var powergloves = n.PopInt() != 0;
        // All three arguments are popped before the null check, so a missing item still consumes
        // them.
        if (item is null)
        {
            return;
        }

        var rules = Rules(n);
        if (enabled)
        {
            rules.OneHalfStrength.Add(item.Id);
        }
        else
        {
            rules.OneHalfStrength.Remove(item.Id);
        }

        // The template byte is kept only when both flags are set. In every other case it is
        // removed, so turning the effect off also clears it.
        if (powergloves && enabled)
        {
            item.Template.SetByte(WeaponPowergloves, 1);
        }
        else
        {
            item.Template.Remove(WeaponPowergloves);
        }
    }

    [NwnxFunc(P, "GetOneHalfStrength")]
    static void GetOneHalfStrength(NwnxCall n)
    {
        var item = n.PopObject<Item>();
        // The result is true when either the per-id set or the template byte says so.
        n.Push(item is not null &&
               (Rules(n).OneHalfStrength.Contains(item.Id) ||
                item.Template.GetInt(WeaponPowergloves, 0) != 0));
    }

    [NwnxFunc(P, "SetMaxRangedAttackDistanceOverride")]
    static void SetRangedDistance(NwnxCall n)
    {
        var secondary = n.PopInt();
        var tertiary = n.PopFloat();
        var mod2da = n.PopFloat();
        var mod = n.PopFloat();
        // The entry is keyed by the first argument. A later call with the same key replaces all
        // three values at once.
        Rules(n).RangedDistance[secondary] = (tertiary, mod2da, mod);
    }
}
