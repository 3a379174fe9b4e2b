using System.Numerics;
using WelleDex.Game.Areas;
using WelleDex.Game.Objects;
using WelleDex.Net;

namespace WelleDex.Game;

/// <summary>
/// One player's state in the shared world: the link, the creature they play, the area they're 
/// in, and what they've been sent. What they see is the whole game object graph -- the world keeps 
/// no per-player copies -- so this holds only the connection and the player's Id handles.
/// </summary>
public sealed class PlayerSession
{
    /// <summary>
    /// Must be given at construction; Send forwards to it and is reliable unless asked otherwise.
    /// </summary>
    public required IConnection Connection;
    public void Send(byte[] message, bool reliable = true) => Connection.Send(message, reliable);

    /// <summary>
    /// The creature the player controls now. While a familiar is possessed this is the familiar,
    /// and the player's own body is held in FamiliarMaster.
    /// </summary>
    public Creature? Creature;
    /// <summary>For a DM in possession of a familiar, the master left in their old body.</summary>
    public Creature? FamiliarMaster;
    /// <summary>The player's own body: the master left behind while a familiar is possessed, else the played creature.</summary>
    public Creature? PlayerCreature => FamiliarMaster ?? Creature;
    public Area? Area;
    public bool IsDM;
    public bool SkipVaultSave;
    /// <summary>The seconds at which this session's creature is removed, if its link has gone.</summary>
    internal double? DropAt;
    /// <summary>Whether the client has completed its area load handshake.</summary>
    public bool AreaReadyHandshake;
    /// <summary>Whether the client's hello has been received.</summary>
    public bool HelloReceived;
    internal double AcceptedAt;
    /// <summary>The client is in its area-transition fade, rendering paused until the Area send completes.</summary>
    public bool IsAreaLoading;
    /// <summary>The respawn was asked for from the death panel.</summary>
    public bool DeathPanelRespawn;
    internal bool CommittingArea;
    /// <summary>Bumped on every load; an ack from a superseded load is ignored.</summary>
    internal uint LoadToken;
    /// <summary>The entry deferred while the client's area acknowledgement is in flight.</summary>
    internal (Creature Moved, Area Area, Vector3 At, float Bearing, bool Transition, bool DmFollow)? PendingEntry;
    /// <summary>The session's creature's cached state, so changes can be sent.</summary>
    public readonly Dictionary<uint, string> LastHud = new();
    /// <summary>
    /// These identity strings start empty rather than null, so they can be read without a null
    /// check.
    /// </summary>
    public string PlayerName = "";
    public string PublicKey = "";
    public string Address = "";
    /// <summary>The player's own waypoint in this area, as the client advertised it.</summary>
    public string PortalWaypoint = "";
    /// <summary>Objects ever sent to the client.</summary>
    public readonly HashSet<uint> Known = [];
}
