using System.Numerics;
using WelleDex.Game.Conversations;
using WelleDex.Game.Inventory;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Requests;

/// <summary>
/// Which containers a client has open, and the mutations it may ask for.
/// <para>
/// Clicking a container is what opens it, and take/put requests only reach
/// the container that is open. <see cref="Step"/> closes a container whose
/// occupant has walked away, so the server never trusts a client to hang up.
/// </para>
/// </summary>
public sealed class ContainerService : IWorldSystem
{
    /// <summary>Beyond this, a still-open container closes itself.</summary>
    public const float ReachDistance = 3.5f;

    private readonly World _world;
    /// <summary>
    /// Keyed by player id, so a player has at most one container open. One container may have
    /// several viewers. _openedAt holds the same keys and is removed alongside.
    /// </summary>
    private readonly Dictionary<uint, uint> _open = [];
    private readonly Dictionary<uint, Vector3> _openedAt = [];

    public ContainerService(World world) => _world = world;

    public Placeable? OpenFor(Creature pc) =>
        _open.TryGetValue(pc.Id, out var id) ? _world.Get<Placeable>(id) : null;

    /// <summary>Show a container to a player and remember that
    /// <paramref name="pc"/> has it open. Opening a second container closes
    /// the first: only one is ever rendered at a time.</summary>
    public void Show(Creature pc, Placeable container)
    {
        // Non-PCs are never tracked, so Step never closes anything for them.
        if (!pc.IsPC) return;
        var before = OpenFor(pc);
        // Reopening the same container fires no close. It resends the grid and resets the
        // opened-at position.
        if (before != null && before != container) Close(pc);
        _open[pc.Id] = container.Id;
        _openedAt[pc.Id] = pc.Position;
        Send(pc, container);
    }

    /// <summary>The full grid, with only the items the container itself holds.</summary>
    private void Send(Creature pc, Placeable container)
    {
        var inventory = _world.Inventory;
        var shape = inventory.Shape(container);
        var talk = _world.Resources.Talk;
        _world.Output?.Notify("container-open", container, new
        {
            id = container.Id,
            name = container.Name.Resolve(talk),
            grid = Grid(shape),
            items = inventory.Items(container).Where(i => inventory.Holder(i) == container).Select(i => new
            {
                id = i.Id,
                name = i.Name.Resolve(talk),
                baseItem = i.BaseItem,
                stack = i.StackSize,
                icon = inventory.Icon(i, pc),
                identified = i.Identified,
                x = i.InvX,
                y = i.InvY,
                info = inventory.ItemInfo(i, pc),
            }).ToArray(),
        }, pc);
    }

    /// <summary>Re-send an open container after a mutation it caused.</summary>
    public void Refresh(Creature pc)
    {
        if (OpenFor(pc) is { } container) Send(pc, container);
    }

    /// <summary>Re-send every window currently showing this container.</summary>
    public void RefreshViewers(Placeable container)
    {
        // Snapshot, so Send cannot disturb the enumeration.
        foreach (var id in _open.Where(pair => pair.Value == container.Id).Select(pair => pair.Key).ToArray())
            if (_world.Get<Creature>(id) is { IsPC: true, IsDestroyed: false } pc) Send(pc, container);
    }

    public void Close(Creature pc, bool notifyClient = true)
    {
        // The entry is removed first so the ContainsValue checks below see only the other viewers.
        if (!_open.Remove(pc.Id, out var id)) return;
        _openedAt.Remove(pc.Id);
        if (_world.Get<Placeable>(id) is { } container)
        {
            // With no event, Before and the after scope do nothing. The scope ends after the door,
            // notify and corpse steps.
            var close = NwnxEvent.Begin(_world, "NWNX_ON_PLACEABLE_CLOSE", container)?.Add("OBJECT", pc);
            close?.Before();
            using var after = new NwnxEvent.AfterScope(close);

            // A door's visible/open state is shared by everyone viewing it.
            // Close it only when the last viewer leaves and it is still open.
            if (!_open.ContainsValue(id) && DoorService.IsOpen(container))
                DoorService.Close(_world, container, pc);

            // False when the client asked to close, so the requester gets no container-close
            // echoed back.
            if (notifyClient) _world.Output?.Notify("container-close", container, new
            {
                id,
            }, pc);

            // CorpseSystem hears only when the last viewer has gone.
            if (!_open.ContainsValue(id)) _world.System<CorpseSystem>().Closed(container);
        }
    }

    /// <summary>Close containers whose occupant has gone. Iterates a snapshot
    /// because closing a container removes it from the open set.</summary>
    public void Step(float dt)
    {
        if (_open.Count == 0) return;
        // Snapshot, because Close removes entries from _open.
        foreach (var (pcId, containerId) in _open.ToList())
        {
            var pc = _world.Get<Creature>(pcId);
            var container = _world.Get<Placeable>(containerId);
            // A vanished player's entry is dropped without Close, so no close event, door close or
            // corpse notice fires.
            if (pc == null || pc.IsDestroyed)
            {
                _open.Remove(pcId);
                _openedAt.Remove(pcId);
                continue;
            }
            // Any movement away from the position the container was opened
            // at closes it, as does leaving reach, the area, or dying.
            if (container == null || container.IsDestroyed || container.Area != pc.Area ||
                pc.IsDead || _openedAt.TryGetValue(pcId, out var openedAt) && pc.Position != openedAt ||
                Vector2.Distance(new(pc.Position.X, pc.Position.Y), new(container.Position.X, container.Position.Y)) > ReachDistance)
                Close(pc);
        }
    }

    // ---- wire shapes ---------------------------------------------------------

    public static object Grid(GridShape g) => new { width = g.Width, pageHeight = g.PageHeight, pages = g.Pages };

    private static (int X, int Y)? Cell(Request r)
    {
        // If either coordinate is missing or negative, the caller moves without a target cell.
        var x = r.Int("x", -1);
        if (x < 0) return null;
        var y = r.Int("y", -1);
        return y < 0 ? null : (x, y);
    }

    // ---- requests ------------------------------------------------------------

    [ClientRequest("container-take")]
    private static void Take(Request r)
    {
        var service = r.World.System<ContainerService>();
        if (service.OpenFor(r.Player) is not { } container || r.Obj<Item>("item") is not { } item) return;
        // Only what this container holds: sending some other, unrelated item
        // id must be a no-op, not a way to pocket it.
        if (r.World.Inventory.Holder(item) != container) return;
        if (Cell(r) is { } cell) r.World.Inventory.MoveToCell(item, r.Player, cell.X, cell.Y, r.Player);
        else r.World.Inventory.MoveTo(item, r.Player, r.Player, source: container);
    }

    [ClientRequest("container-take-all")]
    private static void TakeAll(Request r)
    {
        var service = r.World.System<ContainerService>();
        if (service.OpenFor(r.Player) is not { } container) return;
        // Snapshot, because each move changes the container's item list.
        foreach (var item in r.World.Inventory.Items(container).ToList())
            r.World.Inventory.MoveTo(item, r.Player, r.Player, source: container);
    }

    [ClientRequest("container-put")]
    private static void Put(Request r)
    {
        var service = r.World.System<ContainerService>();
        if (service.OpenFor(r.Player) is not { } container || r.Obj<Item>("item") is not { } item) return;
        // Only the player's own, unequipped items may go in.
        if (!r.Owns(item) || r.Player.Equipment.ContainsValue(item)) return;
        if (Cell(r) is { } cell) r.World.Inventory.MoveToCell(item, container, cell.X, cell.Y, r.Player);
        else r.World.Inventory.MoveTo(item, container, r.Player, source: r.Player);
    }

    [ClientRequest("container-close")]
    private static void CloseRequest(Request r) => r.World.System<ContainerService>().Close(r.Player, notifyClient: false);
}
