using System.Globalization;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// What a swing looks and sounds like, read from the server's 2das: which
/// animation an attacker plays for the weapons it holds, and which weapon and
/// armour sounds go with the blow.
/// </summary>
/// <remarks>
/// The animation prefix is the weapon the hand holds - <c>nw</c>, <c>1h</c>,
/// <c>2h</c>, <c>2w</c>, <c>pl</c> - and the style is picked from the weapon's
/// own <c>baseitems</c> weights: <c>slashl</c>, <c>slashr</c> or <c>stab</c>,
/// with <c>slasho</c> for the off hand.
/// </remarks>
public static class NwnSwings
{
    public const int SlotRight = 16;
    public const int SlotLeft = 32;

    private const int WieldShield = 7;
    private const int WieldBow = 5;
    private const int WieldCrossbow = 6;
    private const int WieldSling = 10;
    private const int WieldThrown = 11;
    private const int WieldTwoHanded = 4;
    private const int WieldDouble = 8;

    /// <summary>The attack animation for an attacker holding <paramref name="right"/> and <paramref name="left"/>.</summary>
    public static string Swing(INwnBridgeData data, int appearance, int right, int left,
        bool ranged, bool offHand, float distance, int roll)
    {
        var modelType = data.TwoDA("appearance", appearance, "MODELTYPE");
        // Appearances whose MODELTYPE starts with L or S use the creature set: a close hit within
        // reach, else ca1 styles.
        if (modelType.Length > 0 && char.ToUpperInvariant(modelType[0]) is 'L' or 'S')
        {
            var reach = float.TryParse(data.TwoDA("appearance", appearance, "PREFATCKDIST"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var preferred) ? preferred : 1f;
            // The 0.01 slack keeps a target at exactly the preferred distance in reach despite
            // float rounding; a blank PREFATCKDIST counts as 1.
            return distance <= reach + 0.01f ? "ccloseh" : Pick(data, "ca1", right, roll);
        }

        if (IsWeapon(right))
        {
            var shot = Wield(right);
            if (shot == WieldBow) return "bowshot";
            if (shot == WieldCrossbow) return "xbowshot";
            if (shot is WieldSling or WieldThrown) return "throwr";
        }
        else if (ranged) return "bowshot";

        string prefix;
        if (!IsWeapon(right)) prefix = "nw";
        else
        {
            var size = Int("appearance", appearance, "SIZECATEGORY", 3);
            // A missing or non-positive size category counts as 3.
            if (size <= 0) size = 3;
            var wield = Wield(right);
            // A left-hand weapon wins over everything; e.g. WeaponSize 4 against size 3 with one
            // weapon gives "2h".
            prefix = IsWeapon(left) ? "2w"
                : wield is WieldTwoHanded or WieldDouble ? "pl"
                : Int("baseitems", right, "WeaponSize", 0) > size ? "2h" : "1h";
        }
        // The off hand always plays slasho, without the weighted pick.
        return offHand ? prefix + "slasho" : Pick(data, prefix, right, roll);

        int Int(string table, int row, string column, int fallback) =>
            row >= 0 && int.TryParse(data.TwoDA(table, row, column), out var value) ? value : fallback;

        bool IsBaseItem(int row) => row >= 0 && row < data.TwoDARowCount("baseitems");

        int Wield(int row) => IsBaseItem(row) ? Int("baseitems", row, "WeaponWield", 0) : 0;

        // Rows outside baseitems, wield 1, shields and wield 9 are never weapons.
        bool IsWeapon(int row) =>
            IsBaseItem(row) && Int("baseitems", row, "WeaponType", 0) > 0 &&
            Wield(row) is not (1 or WieldShield or 9);
    }

    /// <summary>One of the weapon's slash, slash or stab styles, weighted by its <c>baseitems</c> columns.</summary>
    private static string Pick(INwnBridgeData data, string prefix, int weapon, int roll)
    {
        // Unreadable weights fall back to 34/33/33.
        var slashLeft = Weight("%AnimSlashL", 34);
        var slashRight = Weight("%AnimSlashR", 33);
        var stab = Weight("%AnimSlashS", 33);
        var total = Math.Max(1, slashLeft + slashRight + stab);
        // Wraps negative rolls: roll -5 with total 100 gives 95, past 34+33, so "stab". Total is
        // at least 1 so all-zero weights don't divide by zero; they pick "stab".
        var at = (roll % total + total) % total;
        return prefix + (at < slashLeft ? "slashl" : at < slashLeft + slashRight ? "slashr" : "stab");

        int Weight(string column, int fallback) =>
            weapon >= 0 && int.TryParse(data.TwoDA("baseitems", weapon, column), out var value) ? value : fallback;
    }

    /// <summary>The sounds of one blow, from <c>weaponsounds</c>: misses, parries, armour hits and criticals.</summary>
    public static string[] Sounds(INwnBridgeData data, int weapon, int attackerAppearance, string clip,
        int targetAppearance, int targetArmour, bool hit, bool critical, bool parried, bool ranged, int roll)
    {
        int row;
        // A held weapon picks its weaponsounds row by WeaponMatType; a negative weapon means
        // unarmed.
        if (weapon >= 0)
            row = Int("baseitems", weapon, "WeaponMatType", 0);
        else
        {
            // An unarmed attacker sounds by its appearance's sound set and the clip it plays.
            var column = clip.EndsWith("slashl") ? "WeapTypeL"
                : clip.EndsWith("slashr") ? "WeapTypeR"
                : clip.EndsWith("closel") ? "WeapTypeClsLw"
                : clip.EndsWith("closeh") ? "WeapTypeClsH"
                : clip.EndsWith("reach") ? "WeapTypeRch"
                : "WeapTypeS";
            row = Int("appearancesndset", Int("appearance", attackerAppearance, "SOUNDAPPTYPE", 0), column, 0);
        }

        var sounds = new List<string>();
        // A ranged attack always adds a miss sound, hit or not; melee adds one only when it
        // neither hits nor is parried.
        if (ranged) sounds.Add(Either("Miss0", "Miss1"));
        if (hit)
        {
            var armour = Armour(data, targetAppearance, targetArmour);
            sounds.Add(Sound(armour + "0"));
            sounds.Add(Sound(armour + "1"));
            if (critical) sounds.Add(Sound("Critical0"));
        }
        else if (parried) sounds.Add(Sound("Parry0"));
        else if (!ranged) sounds.Add(Either("Miss0", "Miss1"));
        // Empty and "****" cells drop out and duplicates collapse, so the result can be empty.
        return sounds.Where(s => s.Length > 0).Distinct().ToArray();

        int Int(string table, int at, string column, int fallback) =>
            at >= 0 && int.TryParse(data.TwoDA(table, at, column), out var value) ? value : fallback;

        string Sound(string column)
        {
            var sound = data.TwoDA("weaponsounds", row, column);
            return sound is { Length: > 0 } && sound != "****" ? sound : "";
        }

        // -3 % 2 is -1, so negative odd rolls still take the odd column.
        string Either(string even, string odd) => roll % 2 == 0 ? Sound(even) : Sound(odd);
    }

    /// <summary>The armour sound column prefix for a target, by its sound set or else its armour class.</summary>
    private static string Armour(INwnBridgeData data, int appearance, int armourAc)
    {
        var soundSet = int.TryParse(data.TwoDA("appearance", appearance, "SOUNDAPPTYPE"), out var set) ? set : 0;
        // With no sound-set armour type the target's AC decides: 6 and up Plate, 4-5 Chain, else
        // Leather. An unknown type is Leather.
        return data.TwoDA("appearancesndset", soundSet, "ArmorType").ToLowerInvariant() switch
        {
            "" or "****" => armourAc >= 6 ? "Plate" : armourAc >= 4 ? "Chain" : "Leather",
            "chain" => "Chain",
            "plate" => "Plate",
            "stone" or "crystal" => "Stone",
            "wood" => "Wood",
            "chitin" => "Chitin",
            "scale" => "Scale",
            "ethereal" => "Ethereal",
            _ => "Leather",
        };
    }
}
