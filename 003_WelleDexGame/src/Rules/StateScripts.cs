using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>
/// Runs the script that statescripts.2da names for the highest state row among a creature's
/// effects, once per heartbeat.
/// </summary>
public static class StateScripts
{
    public const int Dazed = 5;
    public const int Dominated = 7;

    /// <summary>The highest statescripts.2da row among the creature's effects, or -1.</summary>
    public static int Row(Creature c)
    {
        int most = -1;
        foreach (Effect e in c.Effects)
        {
            int row = RowOf(e.Type);
            // The highest row wins, not the highest effect type, e.g. types 23 and 26 give rows 1
            // and 7, so row 7.
            if (row > most) most = row;
        }
        return most;
    }

    /// <summary>The row of an effect type in statescripts.2da, or -1 where it has none.</summary>
    public static int RowOf(int effectType) => effectType switch
    {
        23 => 1, 24 => 2, 25 => 3, 35 => 4,
        28 => 5, 29 => 6, 26 => 7, 27 => 8,
        30 => 9, _ => -1
    };

    /// <summary>Whether an effect of this type resets the creature's state-script heartbeat.</summary>
    public static bool ResetsHeartbeat(int effectType) => effectType is
        >= 23 and <= 30 or 35 or 79 or 80;

    /// <summary>Runs the script of the creature's highest state row, unless the row is the dazed or
    /// dominated one or names no script.</summary>
    public static void Run(World world, Creature c)
    {
        if (world.Scripts is null || c.IsDead || c.IsDying || c.IsDestroyed) return;
        int row = Row(c);
        // Since only the highest row is considered, a dazed or dominated row also keeps any lower
        // row's script from running.
        if (row < 0 || row == Dazed || row == Dominated) return;
        TwoDA states = world.Resources.TwoDA("statescripts");
        string name = states.Get(row, "SCRIPTNAME");
        // "****" is the 2DA blank cell.
        if (string.IsNullOrEmpty(name) || name == "****") return;
        // Script names are looked up in lower case.
        world.Scripts.Run(name.ToLowerInvariant(), c.Id, new EventContext());
    }
}
