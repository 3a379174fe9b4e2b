using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;

namespace WelleDex.Game.Combat;

/// <summary>The difficulty settings kept in diffsettings.2da.</summary>
public static class Difficulty
{
    // The difficulty tiers, each reading the matching entry of Columns.
    public const int VeryEasy = 0, Easy = 1, Normal = 2, CoreRules = 3, Difficult = 4;
    static readonly string[] Columns = ["DMEasy", "Easy", "Normal", "Hardcore", "DMPlayers"];

    /// <summary>A setting's value in the column of the current difficulty.</summary>
    public static int Setting(World world, string name)
    {
        TwoDA diffs = world.Resources.TwoDA("diffsettings");
        // An out-of-range difficulty reads the nearest column, so a negative value reads DMEasy
        // and anything above 4 reads DMPlayers.
        int tier = Math.Clamp(world.GameDifficulty, 0, Columns.Length - 1);
        for (int r = 0; r < diffs.RowCount; r++)
            if (string.Equals(diffs.Get(r, "Name"), name, StringComparison.OrdinalIgnoreCase))
                return diffs.GetInt(r, Columns[tier]);
        // A name with no row gives 0, which turns off both damage scalings and the critical spare.
        return 0;
    }

    static bool IsPlayer(GameObject o) => o is Creature c && c.IsPC;

    /// <summary>
    /// Scales a weapon damage roll by the difficulty: a player's hit on a non-player
    /// creature is raised toward the maximum, a non-player's hit on a player is scaled
    /// by the non-player damage percentage.
    /// </summary>
    public static int ScaleWeaponDice(World world, Creature attacker, GameObject target, int roll, int max, IDice dice)
    {
        if (!(max > 0))
            return roll;
        if (attacker.IsPC && target is Creature && !IsPlayer(target))
            return PlayerDice(roll, max, Setting(world, "MinPCDamagePercent"), dice);
        if (!attacker.IsPC && IsPlayer(target))
            return NpcDice(roll, max, Setting(world, "MaxNPCDamagePercent"), dice);
        return roll;
    }

    /// <summary>
    /// Adds <paramref name="percent"/> of the maximum plus a random share to the roll,
    /// never going above the maximum.
    /// </summary>
    public static int PlayerDice(int roll, int max, int percent, IDice dice)
    {
        if (!(percent > 0))
            return roll;
        // Integer division: max 10 at percent 95 gives 9, so the roll goes on. At percent 60, a
        // dice.Roll(40) of 21 gives chance 20, and roll 3 becomes min(10, 3 + 8) = 10.
        if (percent * max / 100 == max)
            return max;
        if (!(percent < 100))
            return roll;
        int chance = dice.Roll(100 - percent) - 1;
        return Math.Min(max, roll + (percent + chance) * max / 100);
    }

    public static int NpcDice(int roll, int max, int percent, IDice dice)
    {
        if (percent <= 0 || percent == 100)
            return roll;
        if (percent < 100)
            return Math.Max(1, roll - max * (100 - percent) / 100);
        // above 100 percent, adds a random share of the maximum
        int chance = dice.Roll(percent - 100) - 1;
        // Nothing caps this result, so it can go above max.
        return roll + max * chance / 100;
    }

    public static bool SparesCritical(World world, Creature attacker, GameObject target)
        => IsPlayer(target) && !attacker.IsPC && Setting(world, "NoCriticalOnPC") != 0;
}
