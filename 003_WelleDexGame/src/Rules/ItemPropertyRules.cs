using WelleDex.Aurora.Formats;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>Engine rules for itemprops: the damage bits of a param1 row, and aggregated queries over a wearer's equipment.</summary>
public static class ItemPropertyRules {
    public const int NoParam = 255;

    /// <summary>Makes an itemprop, checking it against the 2da wiring the itemprop definitions declare: a named subtype must be a named row of its
    /// subtype 2da, a cost value must be a named row of the cost table (and is rejected when the type has none), and a param1 value must be a row of
    /// the param table. An invalid combination yields an empty itemprop.</summary>
    public static ItemProperty Make(World world, int type, int subType = -1, int costValue = -1, int param1Value = -1) {
        // A negative type is rejected before any 2DA is read.
        if (type < 0) return new ItemProperty();
        var resources = world.Resources;
        var propdef = resources.TwoDA("itempropdef");
        // An unnamed type (past the table or with an empty Label) skips every subtype, cost and
        // param1 check, so only a stray cost value can reject it.
        bool named = type < propdef.RowCount && !propdef.IsEmpty(type, "Label");
        // The table fields start at -1 and are filled only after their check passes. Param1Value
        // is kept as the caller gave it.
        var made = new ItemProperty { Type = type, SubType = subType, CostTable = -1, CostTableValue = -1, Param1 = -1, Param1Value = param1Value, DurationType = 2 };
        var subName = named ? propdef.Get(type, "SubTypeResRef") : "";
        var sub = subName.Length > 0 ? resources.TwoDA(subName.ToLowerInvariant()) : null;
        // Only a type that names a subtype 2DA constrains subType. Otherwise any subType, -1
        // included, is kept.
        if (sub != null && !NamedRow(sub, subType)) return new ItemProperty();
        if (named && !propdef.IsEmpty(type, "CostTableResRef")) made.CostTable = propdef.GetInt(type, "CostTableResRef", -1);
        // A cost table index of 0 or less counts as no cost table. The caller must then pass -1,
        // so a cost value of 3 makes an empty itemprop.
        if (made.CostTable > 0) {
            var table = resources.TwoDA("iprp_costtable");
            // An index past iprp_costtable's rows yields no table, and any cost value is rejected.
            var costTable = made.CostTable < table.RowCount ? resources.TwoDA(table.Get(made.CostTable, "Name").ToLowerInvariant()) : null;
            if (costTable == null || !NamedRow(costTable, costValue)) return new ItemProperty();
            made.CostTableValue = costValue;
        } else if (costValue != -1) return new ItemProperty();
        // The subtype 2da's own param1 column (when it has one) is used when the itemprop names none.
        int param1 = named && !propdef.IsEmpty(type, "Param1ResRef") ? propdef.GetInt(type, "Param1ResRef", -1) : -1;
        bool subParam = false;
        // The column is looked up first, so a subtype 2DA without a Param1ResRef column is never
        // asked for that cell.
        if (param1 < 0 && sub != null && sub.ColumnIndex("Param1ResRef") >= 0 && !sub.IsEmpty(subType, "Param1ResRef")) {
            param1 = sub.GetInt(subType, "Param1ResRef", -1);
            subParam = true;
        }
        // A param1 that comes from the subtype row is optional: -1 passes. One the itemprop type
        // declares must be given. A value must be a row index of the param table, so a 4-row table
        // accepts 0-3.
        if (param1 >= 0 && (!subParam || param1Value != -1)) {
            var paramTable = resources.TwoDA("iprp_paramtable");
            // A param1 past iprp_paramtable's rows gives 0 rows, so every value is rejected.
            int rows = param1 < paramTable.RowCount ? resources.TwoDA(paramTable.Get(param1, "TableResRef").ToLowerInvariant()).RowCount : 0;
            if (param1Value < 0 || param1Value >= rows) return new ItemProperty();
            made.Param1 = param1;
        }
        return made;
    }

    /// <summary>
    /// A 2DA without a Name column accepts every in-range row.
    /// </summary>
    private static bool NamedRow(TwoDA t, int row) => row >= 0 && row < t.RowCount && (t.ColumnIndex("Name") < 0 || !t.IsEmpty(row, "Name"));

    /// <summary>The damage-type bits a damage itemprop's subtype row selects (0 for a row that selects none).</summary>
    public static int DamageTypeBits(int iprpRow) => iprpRow switch {
        0 => 1, 1 => 2, 2 => 4, 4 => 7,
        >= 5 and <= 13 => 8 << (iprpRow - 5),
        _ => 0,
    };

    /// <summary>The +n power of a protection itemprop's subtype row: row + 1 below row 5, row + 2 from there on.</summary>
    public static int ProtectionPower(int row) => row < 5 ? row + 1 : row + 2;

    /// <summary>Whether an itemprop confers an immunity: mind blank grants mind-spell immunity, freedom of movement grants paralysis, entangle, slow
    /// and movement speed decrease immunity, and the miscellaneous immunity's subtype names one: sneak attack (0), negative level (1), mind spells (2),
    /// poison (3), disease (4), fear (5), knockdown (6), paralysis (7), critical hit (8) and death (9). The negative level one also grants immunity to
    /// ability decreases.</summary>
    public static bool GrantsImmunity(EffectConstants k, ItemProperty ip, int immunityType) {
        if (ip.Type == k["ITEM_PROPERTY_MIND_BLANK"]) return immunityType == k["IMMUNITY_TYPE_MIND_SPELLS"];
        if (ip.Type == k["ITEM_PROPERTY_FREEDOM_OF_MOVEMENT"]) return immunityType == k["IMMUNITY_TYPE_PARALYSIS"]
            || immunityType == k["IMMUNITY_TYPE_ENTANGLE"] || immunityType == k["IMMUNITY_TYPE_SLOW"] || immunityType == k["IMMUNITY_TYPE_MOVEMENT_SPEED_DECREASE"];
        if (ip.Type != k["ITEM_PROPERTY_IMMUNITY_MISCELLANEOUS"]) return false;
        var name = ip.SubType switch {
            0 => "SNEAK_ATTACK",
            1 => "NEGATIVE_LEVEL",
            2 => "MIND_SPELLS",
            3 => "POISON",
            4 => "DISEASE",
            5 => "FEAR",
            6 => "KNOCKDOWN",
            7 => "PARALYSIS",
            8 => "CRITICAL_HIT",
            9 => "DEATH",
            _ => "",
        };
        // A subtype outside 0-9 grants no immunity.
        if (name.Length == 0) return false;
        if (ip.SubType == 1 && immunityType == k["IMMUNITY_TYPE_ABILITY_DECREASE"]) return true;
        return immunityType == k["IMMUNITY_TYPE_" + name];
    }

    // Every active itemprop on the items the creature has equipped.
    private static IEnumerable<ItemProperty> Equipped(GameObject o) => o is Creature c
        ? c.Equipment.Values.SelectMany(i => i.Properties).Where(ItemPropertyEffects.Active)
        : Enumerable.Empty<ItemProperty>();

    // A column of a 2DA row's value as a damage amount / % (0 when it names none).
    private static int Cost(World w, string table, string column, int row) => w.Resources.TwoDA(table).GetInt(row, column, 0);

    /// <summary>The wearer's summed item damage immunity against a damage type: each matching DAMAGE_IMMUNITY adds its cost-table %, each matching
    /// DAMAGE_VULNERABILITY subtracts its own.</summary>
    public static int ItemDamageImmunity(World w, GameObject o, int damageType) {
        var k = EffectConstants.Of(w);
        int immune = k["ITEM_PROPERTY_IMMUNITY_DAMAGE_TYPE"], vulnerable = k["ITEM_PROPERTY_DAMAGE_VULNERABILITY"];
        int total = 0;
        foreach (var ip in Equipped(o)) {
            // damageType is a bit mask and any overlap matches. A row-4 property therefore counts
            // against each of the first three types.
            if ((DamageTypeBits(ip.SubType) & damageType) == 0) continue;
            // Immunities stack (two 25% rows give 50) and vulnerabilities subtract. The sum is not
            // clamped, so it can go negative or past 100.
            if (ip.Type == immune) total += Cost(w, "iprp_immuncost", "Value", ip.CostTableValue);
            else if (ip.Type == vulnerable) total -= Cost(w, "iprp_damvulcost", "Value", ip.CostTableValue);
        }
        return total;
    }

    /// <summary>The wearer's best DAMAGE_RESISTANCE amount against a damage type (0 when none).</summary>
    public static int ItemDamageResistance(World w, GameObject o, int damageType) {
        int resist = EffectConstants.Of(w)["ITEM_PROPERTY_DAMAGE_RESISTANCE"];
        int best = 0;
        foreach (var ip in Equipped(o)) if (ip.Type == resist && (DamageTypeBits(ip.SubType) & damageType) != 0)
            best = Math.Max(best, Cost(w, "iprp_resistcost", "Amount", ip.CostTableValue));
        return best;
    }

    /// <summary>The largest untyped DAMAGE_REDUCTION amount whose power exceeds the hit's; one of equal power is not reached (0 when none).</summary>
    public static int ItemDamageReduction(World w, GameObject o, int power) {
        int soak = EffectConstants.Of(w)["ITEM_PROPERTY_DAMAGE_REDUCTION"];
        int best = 0;
        // With row 4 (power 5), a power-4 hit is reduced and a power-5 hit passes.
        foreach (var ip in Equipped(o)) if (ip.Type == soak && power < ProtectionPower(ip.SubType))
            best = Math.Max(best, Cost(w, "iprp_soakcost", "Amount", ip.CostTableValue));
        return best;
    }

    /// <summary>The spell casts per day of a CAST_SPELL itemprop (1-5 from the per-day tokens, 0 when the property isn't a use-limited cast at all).</summary>
    public static int MaxUsesPerDay(World w, ItemProperty ip) {
        var k = EffectConstants.Of(w);
        if (ip.Type != k["ITEM_PROPERTY_CAST_SPELL"]) return 0;
        int first = k["IP_CONST_CASTSPELL_NUMUSES_1_USE_PER_DAY"], last = k["IP_CONST_CASTSPELL_NUMUSES_5_USES_PER_DAY"];
        // Counts from the 1-use token. Any value outside the token range gives 0.
        return ip.CostTableValue >= first && ip.CostTableValue <= last ? ip.CostTableValue - first + 1 : 0;
    }
}
