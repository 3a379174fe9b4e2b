/*
 * One query taking a World and an owner object and answering whether it reaches where it stands.
 */
using WelleDex.Game.Objects;

namespace WelleDex.Game.Inventory;

public interface IGroundReach
{
    bool ReachesWhereItStands(World world, GameObject owner);
}
