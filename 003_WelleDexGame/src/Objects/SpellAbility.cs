namespace WelleDex.Game.Objects;

/// <summary>
/// One spell-like ability with its own caster level. Ready tracks whether its use is still
/// available.
/// </summary>
public sealed class SpellAbility
{
    public int Spell;
    public int CasterLevel;
    public bool Ready = true;                  // false after memorized charge spent
}
