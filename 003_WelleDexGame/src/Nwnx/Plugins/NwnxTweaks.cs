/*
 * Turns NWNX_TWEAKS_* environment settings into typed flags and numbers, and holds the game rules
 * that read them. Of builds one NwnxTweaks per World from that world's NwnxRegistry and keeps it
 * in a weak table, rebuilding it when the registry's variable reader changes. EquippedAtCreation
 * queues a module event for each occupied equipment slot instead of running it at once.
 * ChargeCostMultiplier depends on the clamped charge-cost mode; StringToIntAuto is a standalone
 * prefix-aware integer parser.
 */
using System.Runtime.CompilerServices;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Nwnx.Plugins;

/// <summary>Runtime behavior toggles read from NWNX_TWEAKS_* environment variables (cached per world while the reader
/// is unchanged), and the creature equipment-at-creation event that fires right after a creature's gear spawns.</summary>
public sealed class NwnxTweaks
{
    public bool StringToIntBaseToAuto { get; }
    public int ItemChargesCostMode { get; }
    public bool CompareVariablesWhenMerging { get; }
    public bool FireEquipEventsForAllCreatures { get; }
    public bool PreserveDepletedItems { get; }
    public int PlayerDyingHpLimit { get; }
    public bool SneakAttackIgnoreCritImmunity { get; }
    public bool ParryAllAttacks { get; }
    public bool AlwaysReturnFullDexStat { get; }
    public bool DisablePause { get; }
    public bool DisableQuicksave { get; }

    private readonly NwnxRegistry _registry;
    private readonly Func<string, string?> _source;

    private NwnxTweaks(NwnxRegistry reg)
    {
        _registry = reg;
        _source = reg.EnvironmentVariable;
        StringToIntBaseToAuto = reg.EnvBool("NWNX_TWEAKS_STRINGTOINT_BASE_TO_AUTO");
        // Out-of-range modes are pulled to the nearest end, so 7 gives 3 and -2 gives 0.
        ItemChargesCostMode = Math.Clamp(reg.EnvInt("NWNX_TWEAKS_ITEM_CHARGES_COST_MODE"), 0, 3);
        CompareVariablesWhenMerging = reg.EnvBool("NWNX_TWEAKS_COMPARE_VARIABLES_WHEN_MERGING");
        FireEquipEventsForAllCreatures = reg.EnvBool("NWNX_TWEAKS_FIRE_EQUIP_EVENTS_FOR_ALL_CREATURES");
        PreserveDepletedItems = reg.EnvBool("NWNX_TWEAKS_PRESERVE_DEPLETED_ITEMS");
        // An unset variable gives -10; a set one is clamped to -127..0, so "-200" gives -127 and
        // "5" gives 0.
        PlayerDyingHpLimit = reg.Env("NWNX_TWEAKS_PLAYER_DYING_HP_LIMIT") is not null ? Math.Clamp(reg.EnvInt("NWNX_TWEAKS_PLAYER_DYING_HP_LIMIT", -10), -127, 0) : -10;
        SneakAttackIgnoreCritImmunity = reg.EnvBool("NWNX_TWEAKS_SNEAK_ATTACK_IGNORE_CRIT_IMMUNITY");
        ParryAllAttacks = reg.EnvBool("NWNX_TWEAKS_PARRY_ALL_ATTACKS");
        AlwaysReturnFullDexStat = reg.EnvBool("NWNX_TWEAKS_ALWAYS_RETURN_FULL_DEX_STAT");
        DisablePause = reg.EnvBool("NWNX_TWEAKS_DISABLE_PAUSE");
        DisableQuicksave = reg.EnvBool("NWNX_TWEAKS_DISABLE_QUICKSAVE");
    }

    private static readonly ConditionalWeakTable<World, NwnxTweaks> Cache = new();

    /// <summary>Cached per world while the reader is unchanged (tests swap it to override single vars).</summary>
    public static NwnxTweaks Of(World w)
    {
        // Delegate equality checks that the registry's reader is still the one captured at
        // construction; after a swap every setting is read again and the table entry is replaced.
        if (Cache.TryGetValue(w, out var cached) && cached._source == cached._registry.EnvironmentVariable)
        {
            return cached;
        }
        cached = new(w.System<NwnxRegistry>());
        Cache.AddOrUpdate(w, cached);
        return cached;
    }

    /// <summary>Fires each equipped item's Mod_OnPlrEqItm right after the gear is on.</summary>
    public static void EquippedAtCreation(World w, Creature c)
    {
        // Slot numbers 0..17 are mapped to slot keys by EquipSlot.Bit, and empty slots are
        // skipped.
        for (int slot = 0; slot < 18; slot++)
        {
            if (!c.Equipment.TryGetValue(EquipSlot.Bit(slot), out var item))
            {
                continue;
            }
            // A for-loop variable is shared by every lambda made in the loop, so without this copy
            // each queued event would see the final value 18.
            int idx = slot;
            w.After(0.0, () =>
            {
                // The event runs later, so the item or the creature may have been destroyed in
                // between; in that case the event is dropped.
                if (!item.IsDestroyed && !c.IsDestroyed)
                {
                    w.RunEvent(w.Module, "Mod_OnPlrEqItm", new EventContext()
                        .Set("EquippedItem", item.Id).Set("EquippedBy", c.Id).Set("EquippedSlot", idx));
                }
            }, true);
        }
    }

    /// <summary>Charge cost multiplier by ItemChargesCostMode: 0 = charges/50, 1 = charges capped at 50, /10,
    /// 2 = charges/10 up to 50 then a quarter rate beyond, 3 = charges/10.</summary>
    public float ChargeCostMultiplier(int charges) => ItemChargesCostMode switch
    {
        1 => Math.Min(charges, 50) / 10f,
        2 => charges <= 50 ? charges / 10f : 5f + (charges - 50) / 4 / 10f + (charges - 50) % 4 / 50f,
        3 => charges / 10f,
        _ => charges / 50f,
    };

    /// <summary>Integer parse with the base taken from the prefix ("0x" hex, "0b" binary, leading '0' octal,
    /// otherwise decimal); values outside the int range give 0.</summary>
    public static int StringToIntAuto(string s)
    {
        int i = 0;
        // The whitespace set is tab, newline, vertical tab, form feed, carriage return and space;
        // it is skipped only before the sign.
        bool Space(int j) => j < s.Length && s[j] is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';
        while (Space(i))
        {
            i++;
        }
        bool neg = false;
        if (i < s.Length && (s[i] is '+' or '-'))
        {
            neg = s[i] == '-';
            i++;
        }
        int radix = 10;
        // A "0x" prefix counts as hex only when a hex digit follows. "0xg" falls through to octal,
        // reads the single "0", stops at 'x' and returns 0.
        if (i + 1 < s.Length && s[i] == '0' && s[i + 1] is 'x' or 'X' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 2]))
        {
            radix = 16;
            i += 2;
        }
        else if (i + 1 < s.Length && s[i] == '0' && s[i + 1] is 'b' or 'B' && i + 2 < s.Length && s[i + 2] is '0' or '1')
        {
            radix = 2;
            i += 2;
        }
        else if (i < s.Length && s[i] == '0')
        {
            // The leading '0' is not skipped here, and as an octal digit it adds nothing: "-017"
            // reads 0, 1 and 7 and gives -15.
            radix = 8;
        }
        long e = 0;
        while (i < s.Length)
        {
            char c = s[i];
            // Letters map to 10..35 and any other character to 99, so the first character that is
            // not a digit in the chosen base ends the number.
            int v = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'z' ? c - 'a' + 10 : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : 99;
            if (v >= radix)
            {
                break;
            }
            e = e * radix + v;
            // Stopping once the value passes 2^33 keeps the long from overflowing on very long
            // inputs; such a value is already outside int.
            if (e > 1L << 33)
            {
                return 0;
            }
            i++;
        }
        if (neg)
        {
            e = -e;
        }
        // The range check runs after negation, so "-2147483648" parses while "2147483648" gives 0.
        return e is >= -(1L << 31) and <= (1L << 31) - 1 ? (int)e : 0;
    }

}
