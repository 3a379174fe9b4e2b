using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

public sealed class DoorSystem(World world) : IWorldSystem
{
    readonly World _world = world;
    readonly HashSet<uint> _synced = [];

    /// <summary>
    /// Runs only once per area id; later door changes rely on DoorService resyncing each door.
    /// </summary>
    public void Step(float dt)
    {
        // Each area's door openings are synced into its walkmesh once, when the area is first seen
        foreach (var a in _world.Areas)
            if (_synced.Add(a.Id)) DoorService.SyncWalkmesh(a);
    }
}
