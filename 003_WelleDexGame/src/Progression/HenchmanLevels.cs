using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;

namespace WelleDex.Game.Progression;

/// <summary>
/// In-engine level-ups for NPCs and creatures, such as henchman and familiar advancement.
/// </summary>
public static class HenchmanLevels
{
    /// <summary>CLASS_TYPE_INVALID.</summary>
    public const int ClassInvalid = 255;
    /// <summary>
    /// A creature at level 40 never advances, and a fourth distinct class is refused.
    /// </summary>
    public const int MaxLevel = 40, MaxClasses = 3;

    /// <summary>Advance an NPC one character level in the given class and package, readying
    /// all spells when asked. Returns the new total level, or 0 when the creature is destroyed,
    /// already at the maximum level, lacks the experience, has no free class slot for a new
    /// class, or did not advance.</summary>
    public static int LevelUp(World world, Creature c, int cls, bool readyAllSpells, int package)
    {
        if (c.IsDestroyed) return 0;
        var ev = NwnxEvent.Begin(world, "NWNX_ON_LEVEL_UP_AUTOMATIC", c);
        ev?.Before();
        int result = LevelUpNow(world, c, cls, readyAllSpells, package);
        ev?.After();
        return result;
    }
    private static int LevelUpNow(World world, Creature c, int cls, bool readyAllSpells, int package)
    {
        int target = c.TotalLevel;
        if (target >= MaxLevel) return 0;
        var exp = world.Resources.TwoDA("exptable");
        // The row index is the current total level, so a level-5 creature needs row 5's XP. A
        // missing row or a missing/negative cell skips the check.
        if (exp.RowCount > target) { int need = exp.GetInt(target, "XP", -1); if (need >= 0 && c.Experience < need) return 0; }
        //  A valid class is accepted while the creature still has a free class slot or
        //  already carries the class.
        if (cls != ClassInvalid && cls >= 0 && c.Classes.All(k => k.Class != cls) && c.Classes.Count >= MaxClasses) return 0;
        int before = c.TotalLevel;
        int newLevel = PackageBuilder.LevelUpNpc(world, c, cls, package, readyAllSpells);
        // When PackageBuilder leaves the level unchanged or lower, the result is 0, not the
        // unchanged level.
        if (newLevel <= before) return 0;
        //  A player character gets an experience update.
        if (c.IsPC)
        {
            world.Output?.Notify("xp-changed", c, new
            {
                Xp = c.Experience,
                Level = newLevel,
                NextLevelXP = newLevel < CreatureRules.MaxLevel ? CreatureRules.XPForLevel(world, newLevel + 1) : -1,
                CanLevelUp = CreatureRules.CanLevelUp(world, c),
                Silent = false
            }, c);
            // Marked changed only for player characters, after the notification.
            world.MarkChanged(c);
        }
        return newLevel;
    }
}
