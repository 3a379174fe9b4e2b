using WelleDex.Game.Objects;
using WelleDex.Game.Scripting;

namespace WelleDex.Game.Rules;

/// <summary>
/// Conditional item properties: bonuses versus an alignment group, a race, a specific alignment or,
/// for armour class, a damage type. <see cref="Applies"/> tells whether one counts against a given
/// opponent; any other property applies unconditionally.
/// </summary>
public static class ItemPropertyVersus
{
    public const int AcVsAlignGroup = 2;
    public const int AcVsDamageType = 3;
    public const int AcVsRace = 4;
    public const int AcVsAlign = 5;
    public const int EnhancementVsAlignGroup = 7;
    public const int EnhancementVsRace = 8;
    public const int EnhancementVsAlign = 9;
    public const int DamageVsAlignGroup = 17;
    public const int DamageVsRace = 18;
    public const int DamageVsAlign = 19;
    public const int AttackVsAlignGroup = 57;
    public const int AttackVsRace = 58;
    public const int AttackVsAlign = 59;

    /// <param name="versus">The creature the wearer with it is facing (a wielder's attack roll) or the
    /// one facing them (their armour class).</param>
    /// <param name="damageType">The damage-type bits of the hit; 0 when it doesn't matter.</param>
    public static bool Applies(World w, ItemProperty ip, GameObject versus, int damageType = 0)
    {
        switch (ip.Type)
        {
            case AcVsAlignGroup: case EnhancementVsAlignGroup: case DamageVsAlignGroup: case AttackVsAlignGroup:
                // A non-creature opponent never matches an alignment group or an exact alignment.
                return AlignGroup(ip.SubType, versus);
            case AcVsRace: case EnhancementVsRace: case DamageVsRace: case AttackVsRace:
                return versus is Creature vs && vs.Race == ip.SubType;
            case AcVsAlign: case EnhancementVsAlign: case DamageVsAlign: case AttackVsAlign:
                return SpecificAlignment(ip.SubType, versus);
            case AcVsDamageType:
                // Any shared damage bit is enough; damageType 0 never matches.
                return (ItemPropertyRules.DamageTypeBits(ip.SubType) & damageType) != 0;
            default:
                // Any other property applies unconditionally.
                return true;
        }
    }

    /// <summary>An alignment group 0–5: any, neutral, lawful, chaotic, good, evil.</summary>
    public static bool AlignGroup(int group, GameObject versus)
    {
        if (versus is not Creature c) return false;
        // LawChaos gives 2 lawful, 1 neutral, 3 chaotic; GoodEvil gives 4 good, 1 neutral, 5 evil.
        int law = CreatureRules.LawChaos(c.LawfulChaotic);
        int good = CreatureRules.GoodEvil(c.GoodEvil);
        return group switch
        {
            0 => true,
            1 => law == 1 || good == 1,
            2 => law == 2,
            3 => law == 3,
            4 => good == 4,
            5 => good == 5,
            _ => false
        };
    }

    /// <summary>An exact alignment row 0–8: row / 3 picks the law axis (lawful, neutral, chaotic),
    /// row % 3 the good axis (good, neutral, evil).</summary>
    public static bool SpecificAlignment(int row, GameObject versus)
    {
        if (versus is not Creature c || row < 0 || row > 8) return false;
        // E.g. row 5: 5 / 3 = 1 is neutral and 5 % 3 = 2 is evil, so neutral evil.
        int law = (row / 3) switch { 0 => 2, 1 => 1, _ => 3 };   // 0 lawful, 1 neutral, 2 chaotic
        int good = (row % 3) switch { 0 => 4, 1 => 1, _ => 5 };  // 4 good, 1 neutral, 5 evil
        return CreatureRules.LawChaos(c.LawfulChaotic) == law
            && CreatureRules.GoodEvil(c.GoodEvil) == good;
    }
}
