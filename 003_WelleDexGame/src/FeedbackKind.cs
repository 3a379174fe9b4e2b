/*
 * Plain int constants from 1 to 15, with no zero, naming kinds of feedback message such as damage,
 * death, attacks, saving throws, skills and spell events.
 */
namespace WelleDex.Game;

public static class FeedbackKind
{
    public const int Adjective = 1;
    public const int Damage = 2;
    public const int ComplexDamage = 3;
    public const int Death = 4;
    public const int Attack = 5;
    public const int SpecialAttack = 6;
    public const int SavingThrow = 7;
    public const int CastSpell = 8;
    public const int UseSkill = 9;
    public const int SpellResistance = 10;
    public const int Message = 11;
    public const int Counterspell = 12;
    public const int TouchAttack = 13;
    public const int Initiative = 14;
    public const int DispelMagic = 15;
}
