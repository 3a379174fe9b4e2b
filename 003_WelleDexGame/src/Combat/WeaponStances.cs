using WelleDex.Aurora.Formats;

namespace WelleDex.Game.Combat;

/// <summary>
/// What a wielded weapon makes the humanoid model's stance do: its ready and shot clips
/// and its idle, walk and run chains.
/// </summary>
public static class WeaponStances
{
    /// <summary>
    /// Prefixes for stance and swing clip names, e.g. "1h" + "readyr" gives "1hreadyr" and "1h" +
    /// "stab" gives "1hstab".
    /// </summary>
    public const string Unarmed = "nw", OneHanded = "1h", TwoHanded = "2h", Polearm = "pl", Dual = "2w";
    const int SizeMedium = 3;

    public sealed record Stance(
        string Prefix, string Ready, string Shot, string[] Idle, string[] Walk, string[] Run);

    /// <summary>
    /// Picks the stance for the weapons held in the right and left hand.
    /// </summary>
    public static Stance For(TwoDA baseItems, int creatureSize, int right, int left,
        Func<int, bool>? chainAnimated = null)
    {
        // A size of zero or less counts as medium (3) for the two-handed size check.
        if (creatureSize <= 0)
            creatureSize = SizeMedium;
        List<string> idles = [];
        List<string> walks = [], runs = [];
        // Left-hand chains are added first, so they come before the right-hand ones in Walk and
        // Run.
        if (Shield(left, baseItems))
        {
            walks.Add("walk_shieldl");
            runs.Add("run_shieldl");
        }
        else if (Melee(left, baseItems))
        {
            walks.Add("walk_swordl");
            runs.Add("run_swordl");
        }

        string weapon, ready, shot = "";
        int wield = Wield(right, baseItems);
        // A right hand outside the table (such as -1), a zero weapon type or wield 1, 7 or 9 all
        // take the unarmed stance.
        if (!Melee(right, baseItems))
        {
            weapon = Unarmed;
            ready = "nwreadyr";
        }
        else if (wield == 5)
        {
            (weapon, ready, shot) = ("", "bowrdy", "bowshot");
            walks.Add("walk_bowl");
            runs.Add("run_bowl");
        }
        else if (wield == 6)
        {
            (weapon, ready, shot) = ("", "xbowrdy", "xbowshot");
            idles.Add("xbowr");
        }
        else if (wield is 10 or 11)
        {
            weapon = OneHanded;
            ready = "1hreadyr";
            shot = "throwr";
            // Wield 10 and 11 both ready one-handed and throw. Only 11 adds the right-hand sword
            // chains.
            if (wield == 11)
            {
                walks.Add("walk_swordr");
                runs.Add("run_swordr");
            }
        }
        else
        {
            // A weapon larger than its wielder is two-handed: a size 4 weapon on a medium (3)
            // creature.
            bool oversize = baseItems.GetInt(right, "WeaponSize") > creatureSize;
            // A melee left hand wins over polearm and size, so a dual stance never gets plpause1.
            // A shield in the left hand is not melee here.
            weapon = Melee(left, baseItems) ? Dual
                : (Wield(right, baseItems) is 4 or 8) ? Polearm
                : oversize ? TwoHanded : OneHanded;
            ready = weapon + "readyr";
            if (weapon is Polearm or TwoHanded)
            {
                // plpause1 fills idle, walk and run only when no callback reports chains for the
                // right-hand weapon.
                if (chainAnimated is null || !chainAnimated(right))
                {
                    idles.Add("plpause1");
                    walks.Add("plpause1");
                    runs.Add("plpause1");
                }
            }
            else
            {
                walks.Add("walk_swordr");
                runs.Add("run_swordr");
            }
        }

        // A bow or crossbow leaves Prefix empty, so Swing on that stance gives bare names such as
        // "stab".
        return new Stance(weapon, ready, shot, idles.ToArray(), walks.ToArray(), runs.ToArray());
    }

    /// <summary>
    /// The clip one melee swing plays: a left slash, a right slash or a stab, weighted by
    /// the weapon's %AnimSlash columns (about a third each without them).
    /// </summary>
    public static string Swing(Stance stance, TwoDA baseItems, int weapon, int roll)
        => Swing(stance.Prefix, baseItems, weapon, roll);

    /// <summary>Whether a model type starting with L or S uses the creature animation set.</summary>
    public static bool CreatureSet(string modelType)
        => modelType.Length > 0 && char.ToUpperInvariant(modelType[0]) is 'L' or 'S';

    /// <summary>
    /// A creature model's melee clip: <c>ccloseh</c> when the foe stands at or inside the
    /// strike's preferred distance, and the <c>ca1</c> sweep otherwise.
    /// </summary>
    public static string CreatureSwing(TwoDA baseItems, int weapon, int roll, float distance, float preferredDistance)
        => distance <= preferredDistance + CloseSlack ? "ccloseh" : Swing(CreatureAttack, baseItems, weapon, roll);

    /// <summary>
    /// Maps a swing clip between the humanoid and the creature naming, or <c>null</c> when
    /// the clip has no counterpart.
    /// </summary>
    public static string? SwingAlias(string clip)
    {
        // Matching is done in lowercase, so every alias comes back lowercase.
        clip = clip.ToLowerInvariant();
        foreach (string suffix in SwingSuffixes)
        {
            if (!clip.EndsWith(suffix, StringComparison.Ordinal))
                continue;
            string stem = clip[..^suffix.Length];
            // Slashes and stabs map to the ca1 sweep, and closeh, closel and reach map to the bare
            // c prefix: "1hstab" gives "ca1stab", "2hcloseh" gives "ccloseh". Both ca1 and ca2 map
            // back to nw, e.g. "ca2slashl" gives "nwslashl".
            bool sweep = suffix is "slashl" or "slashr" or "stab";
            if (HumanoidPrefixes.Contains(stem))
                return sweep ? CreatureAttack + suffix : "c" + suffix;
            if (sweep ? stem is CreatureAttack or "ca2" : stem == "c")
                return Unarmed + suffix;
        }
        return null;
    }

    public const string CreatureAttack = "ca1";
    /// <summary>
    /// Lets a foe a hundredth of a unit past the preferred distance still count as close.
    /// </summary>
    const float CloseSlack = 0.01f;

    static readonly string[] SwingSuffixes = ["slashl", "slashr", "stab", "closeh", "closel", "reach"];
    static readonly string[] HumanoidPrefixes = [Unarmed, OneHanded, TwoHanded, Polearm, Dual];

    static string Swing(string prefix, TwoDA baseItems, int weapon, int roll)
    {
        // These weights sum to 100. They apply to every weapon when the table lacks %AnimSlashL or
        // the row is out of range.
        int left = 34, right = 33, stab = 33;
        if (weapon >= 0 && weapon < baseItems.RowCount && baseItems.ColumnIndex("%AnimSlashL") >= 0)
        {
            left = baseItems.GetInt(weapon, "%AnimSlashL", 34);
            right = baseItems.GetInt(weapon, "%AnimSlashR", 33);
            stab = baseItems.GetInt(weapon, "%AnimSlashS", 33);
        }

        // The double modulo keeps a negative roll in 0..total-1: roll -1 with total 100 picks 99,
        // a stab. Max(1, ...) avoids dividing by zero when all weights are 0, and then the pick is
        // always a stab.
        int total = Math.Max(1, left + right + stab), pick = (roll % total + total) % total;
        return prefix + (pick < left ? "slashl" : pick < left + right ? "slashr" : "stab");
    }

    static bool Row(int row, TwoDA baseItems) => row >= 0 && row < baseItems.RowCount;
    static int Wield(int row, TwoDA baseItems) => Row(row, baseItems) ? baseItems.GetInt(row, "WeaponWield") : 0;
    static bool Melee(int row, TwoDA baseItems) => Row(row, baseItems) && baseItems.GetInt(row, "WeaponType") > 0
                                                   && Wield(row, baseItems) is not (1 or 7 or 9);
    static bool Shield(int row, TwoDA baseItems) => Row(row, baseItems) && Wield(row, baseItems) == 7;
}
