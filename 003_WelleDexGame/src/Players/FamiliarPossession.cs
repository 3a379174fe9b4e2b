using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.Society;
using WelleDex.Game.Requests;
using WelleDex.Game.Nwnx;
using WelleDex.Net;

namespace WelleDex.Game.Players;

/// <summary>Possession of a familiar or another creature. The possessed creature becomes the session's <see cref="PlayerSession.Creature"/>;
/// the master keeps its body, which is stopped while control is away.</summary>
public sealed class FamiliarPossession : IWorldSystem
{
    private readonly World _world;

    public FamiliarPossession(World world)
    {
        _world = world;
        // Every removed object passes through here, but only a destroyed creature ends a pairing.
        // A destroyed body releases its own session, and a destroyed master releases the session
        // controlling it, so no session is left pointing at a destroyed creature.
        world.ObjectRemoved += o =>
        {
            if (o is Creature { IsDestroyed: true } familiar)
            {
                if (familiar.Player is { FamiliarMaster: not null } player)
                    Release(player);
                else if (familiar.FamiliarController is { } owner)
                    Release(owner);
            }
        };
    }

    public void Step(float dt) { }

    /// <summary>
    /// Only a non-DM session that controls its own player creature and holds no pairing qualifies.
    /// The target must be this master's current familiar, alive, in the same area and controlled by
    /// no player.
    /// </summary>
    public static bool CanPossess(World world, Creature master, Creature familiar) =>
        master.Player is { IsDM: false, FamiliarMaster: null } player && ReferenceEquals(player.Creature, master) &&
        !master.IsDead && !master.IsDestroyed && master.Commandable &&
        !familiar.IsDead && !familiar.IsDestroyed && familiar.Player is null && familiar.Area is not null && ReferenceEquals(familiar.Area, master.Area) &&
        familiar.Master == master.Id && familiar.AssociateType == NwRules.AssociateFamiliar &&
        AssociateService.Get(world, master, NwRules.AssociateFamiliar, 1) == familiar;

    public bool Possess(PlayerSession session, Creature familiar)
    {
        if (session.Creature is not { } master || !CanPossess(_world, master, familiar)) return false;
        Take(session, master, familiar);
        return true;
    }

    /// <summary>Possesses any live non-player creature in the same area as the creature the session controls.</summary>
    public bool PossessCreature(PlayerSession session, Creature target)
    {
        // Unlike CanPossess, any live non-PC creature qualifies, not just the familiar. A creature
        // whose control is already away is refused, as is a session already paired, so pairings
        // never chain.
        if (session.Creature is not { } controlled || controlled.Player != session || session.FamiliarMaster is not null || session.IsDM || controlled.IsDead || controlled.IsDestroyed ||
            target == controlled || target.IsPC || target.Player is not null || target.FamiliarController is not null || target.IsDead || target.IsDestroyed || target.Area is null || !ReferenceEquals(target.Area, controlled.Area))
            return false;
        Take(session, controlled, target);
        return true;
    }

    /// <summary>
    /// The master loses its Player before the body gains it, and session.Creature moves last. Both
    /// creatures are stopped so neither keeps old queued actions or movement. Publish runs last
    /// because it reads the new session.Creature.
    /// </summary>
    private void Take(PlayerSession session, Creature master, Creature familiar)
    {
        session.FamiliarMaster = master;
        master.FamiliarController = session;
        master.PossessedFamiliar = familiar.Id;
        master.Player = null;
        familiar.Player = session;
        session.Creature = familiar;
        Stop(master); Stop(familiar);
        Publish(session, master, familiar);
    }

    public void Release(PlayerSession session)
    {
        if (session.FamiliarMaster is not { } master) return;
        (_world.Output as GameServer)?.SettleAreaEntry(session);
        Creature? familiar = session.Creature;
        session.FamiliarMaster = null;
        master.FamiliarController = null;
        // This is the same value hud-target treats as GameObject.InvalidId (2130706432).
        master.PossessedFamiliar = 0x7F000000u;
        // The body may be null or the master itself; in that case only the master is reset.
        if (familiar is not null && !ReferenceEquals(familiar, master))
        {
            familiar.Player = null;
            Stop(familiar);
        }
        master.Player = session;
        session.Creature = master;
        Stop(master);
        // When the session's area is not the master's, the session re-enters the master's area at
        // its position and facing.
        if (master.Area is { } area && !ReferenceEquals(session.Area, area) && _world.Output is GameServer gs)
            gs.EnterArea(session, area, master.Position, master.Facing, true);
        Publish(session, master, familiar);
    }

    /// <summary>Release a pairing from the creature that is currently controlled - used by the unpossess request.</summary>
    public void Unpossess(Creature creature)
    {
        // Only the controlled side releases here. A master whose control is away is left alone;
        // ReleaseControl covers that case.
        if (creature.Player is { FamiliarMaster: not null } session) Release(session);
    }

    /// <summary>Ends the pairing the creature takes part in, whether it is the controlled body or the master, without raising
    /// the NWNX unpossess event.</summary>
    public void ReleaseControl(Creature creature)
    {
        if (creature.Player is { FamiliarMaster: not null } us) Release(us);
        else if (creature.FamiliarController is { } controller) Release(controller);
    }

    /// <summary>The session currently controlling <paramref name="creature"/>, whether directly or through its body.</summary>
    public static PlayerSession? SessionOf(Creature creature) => creature.Player ?? creature.FamiliarController;

    /// <summary>
    /// Clears queued actions and every movement input, so a creature does not keep acting for a
    /// controller it has just lost or gained.
    /// </summary>
    private void Stop(Creature c)
    {
        ActionQueues.Clear(_world, c);
        c.MoveDirection = System.Numerics.Vector3.Zero;
        c.DriveInput = null;
        c.MoveGoal = null;
    }

    private void Publish(PlayerSession session, Creature master, Creature? familiar)
    {
        _world.MarkChanged(master);
        if (familiar is not null) _world.MarkChanged(familiar);
        // Tells the client which object it now controls. The HUD cache for that creature is
        // dropped, so its HUD is sent again at the next step.
        session.Send(new ControlObjectMessage { ObjectId = session.Creature!.Id }.Write(), true);
        _world.System<HudFeed>().Resend(session.Creature!);
        PartyService.Of(_world).Refresh(master);
    }

    /// <summary>The player characters of the world, each represented by its session's player creature, each once and in
    /// ID order.</summary>
    public static IEnumerable<Creature> Players(World world) => world.AllObjects.OfType<Creature>()
        .Where(c => c.IsPC && !c.IsDestroyed).Select(c => c.Player?.PlayerCreature ?? c).Distinct().OrderBy(c => c.Id);

    /// <summary>Client request to possess the requesting PC's familiar, wrapped in the NWNX possess-familiar event.</summary>
    [ClientRequest("possess-familiar")]
    private static void RequestPossess(Request r)
    {
        if (r.Player.Player is not { } session || r.Obj<Creature>("target") is not { } familiar) return;
        // When Before reports true the possession is skipped, but After still runs on both paths.
        var hook = NwnxEvent.Begin(r.World, "NWNX_ON_POSSESS_FAMILIAR", r.Player)?.Add("FAMILIAR", familiar);
        if (hook?.Before() == true) { hook.After(); return; }
        r.World.System<FamiliarPossession>().Possess(session, familiar);
        hook?.After();
    }

    /// <summary>Client request to give up control of the possessed creature, wrapped in the NWNX unpossess-familiar event
    /// when there is a master to return to.</summary>
    [ClientRequest("unpossess-familiar")]
    private static void RequestRelease(Request r)
    {
        var master = r.Player.Player?.FamiliarMaster;
        // With no master there is nothing to return to, so no event is raised; Unpossess then does
        // nothing.
        var hook = master is not null ? NwnxEvent.Begin(r.World, "NWNX_ON_UNPOSSESS_FAMILIAR", master)?.Add("FAMILIAR", r.Player) : null;
        if (hook?.Before() == true) { hook.After(); return; }
        r.World.System<FamiliarPossession>().Unpossess(r.Player);
        hook?.After();
    }
}
