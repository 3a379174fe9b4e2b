using System.Runtime.CompilerServices;

namespace WelleDex.Game.Nwnx.Plugins;

/// NoStack: standard bonuses to the four penalizable effect columns don't add; within a
/// type the largest applies, between types they stack.
public static class NoStackPlugin
{
    /// <summary>The stacking rule of one effect column: its mode, the default types of
    /// spell and item effects, whether effects without a valid creator are added apart,
    /// and the custom spell types.</summary>
    public sealed class Rules(
        int mode,
        int spellDefault,
        int itemDefault,
        bool separateInvalid,
        Dictionary<int, int> spellTypes)
    {
        /// <summary>The creator of an effect that has no valid one.</summary>
        private const uint InvalidObject = 0x7F000000u;

        /// <summary>The total of the given effects (spell, creator, value) under this
        /// column's mode; a negative spell marks an item effect.</summary>
        public int Total(IReadOnlyList<(int spell, uint creator, int value)> all)
        {
            var invalid = 0;
            var items = new List<int>();
            var spells = new List<(int spell, int value)>();
            foreach (var (spell, creator, value) in all)
            {
                // Only item effects (negative spell) whose creator is the invalid object go apart,
                // and only when enabled. They add in full, outside the mode.
                if (separateInvalid && spell < 0 && creator == InvalidObject)
                    invalid += value;
                else if (spell < 0)
                    items.Add(value);
                else
                    spells.Add((spell, value));
            }
            // Example: items 2 and 3, spell A gives 4 and 1, spell B gives 2. Mode 1 gives 4, mode
            // 2 gives 3+4=7, mode 3 gives 3+4+2=9. Any mode other than 1 to 3 sorts by bonus type.
            var other = mode switch
            {
                1 => Best(items.Concat(spells.Select(s => s.value))),
                2 => Best(items) + Best(spells.Select(s => s.value)),
                3 => Best(items) + Vanilla(spells),
                _ => ByType(items, spells),
            };
            return invalid + other;
        }

        /// <summary>The bonus type whose effects are not reduced to the largest one.</summary>
        private const int Circumstance = 1;

        /// <summary>The largest value, or 0 when there is none.</summary>
        private static int Best(IEnumerable<int> v) => v.DefaultIfEmpty().Max();

        /// <summary>Vanilla: within a spell, the highest; between spells, they stack.</summary>
        private static int Vanilla(IEnumerable<(int spell, int value)> spells) =>
            spells.GroupBy(s => s.spell).Sum(g => g.Max(s => s.value));

        /// <summary>The highest value of each bonus type, summed — except circumstance
        /// ones: their item effects all add, their spell effects stack as in vanilla.</summary>
        private int ByType(List<int> items, List<(int spell, int value)> spells)
        {
            var byType = new Dictionary<int, List<(int spell, int value)>>();
            foreach (var i in items)
                Add(itemDefault, -1, i);
            foreach (var (spell, value) in spells)
                Add(spellTypes.GetValueOrDefault(spell, spellDefault), spell, value);
            // Example: circumstance items 2 and 2, plus spell A giving 3 and 1, add to 2+2+3=7.
            return byType.Sum(kv => kv.Key == Circumstance
                ? kv.Value.Where(s => s.spell < 0).Sum(s => s.value) + Vanilla(kv.Value.Where(s => s.spell >= 0))
                : kv.Value.Max(s => s.value));
            void Add(int type, int spell, int value)
            {
                // Lists are created on first use, so every entry holds a value and Max never sees
                // an empty list.
                if (!byType.TryGetValue(type, out var v)) byType[type] = v = [];
                v.Add((spell, value));
            }
        }
    }

    public enum Category { Ability, Skill, SavingThrow, AttackBonus }

    /// The bonus types set for single spells by SetSpellBonusType.
    private sealed class State
    {
        public readonly Dictionary<int, int> SpellTypes = [];
    }

    /// <summary>
    /// Keyed weakly, so a registry's spell types live only as long as the registry.
    /// </summary>
    private static readonly ConditionalWeakTable<NwnxRegistry, State> States = new();

    private static readonly ConditionalWeakTable<World, Settings> Cache = new();

    /// The variables that give the mode of each penalizable effect column, in the order
    /// of <see cref="Category"/>.
    private static readonly string[] Variables = ["NWNX_NOSTACK_ABILITY", "NWNX_NOSTACK_SKILL", "NWNX_NOSTACK_SAVINGTHROW", "NWNX_NOSTACK_ATTACKBONUS"];

    /// <summary>The rules of both sides of each effect column, rebuilt when the
    /// environment variables come from a different source.</summary>
    private sealed class Settings
    {
        public required NwnxRegistry Registry;
        public required Func<string, string> Source;
        public readonly Rules[] Bonus = new Rules[4];
        public readonly Rules[] Penalty = new Rules[4];
    }

    /// Sets the bonus type of one spell's effects; a negative spell or a type outside
    /// 0..20 is ignored.
    [NwnxFunc("NoStack", "SetSpellBonusType")]
    private static void SetSpellBonusType(NwnxCall n)
    {
        var spell = n.PopInt();
        var type = n.PopInt();
        // This is the same 0..20 range the default types are clamped to.
        if (spell < 0 || type is < 0 or > 20) return;
        States.GetValue(n.Registry, _ => new()).SpellTypes[spell] = type;
    }

    public static Rules For(World w, Category category, bool penalty)
    {
        // Rebuilt when nothing is cached or the cached registry's variable source has been
        // replaced. Delegates compare by target and method.
        if (!Cache.TryGetValue(w, out var settings) || settings.Source != settings.Registry.EnvironmentVariable)
        {
            var registry = w.System<NwnxRegistry>();
            settings = new()
            { Registry = registry, Source = registry.EnvironmentVariable };
            // The live dictionary goes to every Rules, so later SetSpellBonusType calls take
            // effect without a rebuild.
            var spellTypes = States.GetValue(registry, _ => new()).SpellTypes;
            var spellDefault = Math.Clamp(registry.EnvInt("NWNX_NOSTACK_SPELL_DEFAULT_TYPE", 1), 0, 20);
            var itemDefault = Math.Clamp(registry.EnvInt("NWNX_NOSTACK_ITEM_DEFAULT_TYPE", 0), 0, 20);
            var separateInvalid = registry.EnvBool("NWNX_NOSTACK_SEPARATE_INVALID_OID_EFFECTS");
            var always = registry.EnvBool("NWNX_NOSTACK_ALWAYS_STACK_PENALTIES");
            for (var c = 0; c < 4; c++)
            {
                var mode = registry.EnvInt(Variables[c]);
                // An unset or out-of-range mode leaves both entries null, which For returns as is.
                if (mode is < 1 or > 4) continue;
                // Penalties follow the same rule unless they always stack.
                settings.Bonus[c] = new(mode, spellDefault, itemDefault, separateInvalid, spellTypes);
                // When penalties always stack, the penalty entry stays null.
                if (!always) settings.Penalty[c] = settings.Bonus[c];
            }

            Cache.AddOrUpdate(w, settings);
        }

        // The category's value indexes the arrays, in the order of Variables.
        return penalty ? settings.Penalty[(int)category] : settings.Bonus[(int)category];
    }
}
