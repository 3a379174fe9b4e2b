/*
 * Random source for combat; Roll takes the number of sides.
 */
namespace WelleDex.Game.Combat;

public interface IDice
{
    int Roll(int sides);
}
