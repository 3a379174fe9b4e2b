/*
 * Runs the networked side of a world. A per-frame Tick drains each connection's messages into
 * Handle, which routes log-in, character choice, movement, chat, actions and client requests to
 * the world's systems. Tick then steps the world and pushes its changes to clients. Each session's
 * Known set records which object ids its client has been spawned; SendSpawn, FlushUpdates,
 * SyncConcealed and OnRemoved keep that set and the client in step, filtered through HiddenFrom.
 * Area changes either commit at once in EnterArea or, for clients using the area-ready handshake,
 * are staged and committed only when the client echoes the matching load token. A module switch is
 * requested through World.PendingModule and carried out at the end of a tick, rebuilding the world
 * and re-entering every player's creature.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Conversations;
using WelleDex.Game.Inventory;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Progression;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Game.Scripting;
using WelleDex.Game.Society;
using WelleDex.Game.Areas;
using WelleDex.Game.Combat;
using WelleDex.Game.Players;
using WelleDex.Game.DungeonMaster;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Nwnx.Plugins;
using WelleDex.Game.SaveGames;
using WelleDex.Game.Scripting.Functions;
using WelleDex.Game.Skills;
using WelleDex.Game.Spells;
using WelleDex.Game.WorldObjects;
using WelleDex.Game.Distribution;
using PcObject = WelleDex.Game.Objects.Creature;
using System;
using WelleDex.Aurora.Resources;
using WelleDex.Content;
using WelleDex.Net;

namespace WelleDex.Game;

/// <summary>Runs a world for connected players and keeps each of their clients in step with it.</summary>
public sealed class GameServer : IWorldOutput
{
    /// <summary>The administration settings of the world being run.</summary>
    public ServerAdministration Admin => World.System<ServerAdministration>();
    /// <summary>Whether a scripted stop was requested.</summary>
    public bool ShutdownRequested => Admin.ShutdownRequested;
    /// <summary>Ends a client's connection shortly after its farewell has been sent, leaving a moment for the
    /// reliable channel to carry it out.</summary>
    private void Drop(PlayerSession s) => s.DropAt ??= _running + DropDelay;
    /// <summary>Refuses a log-in with a reason, then drops the connection.</summary>
    private void Refuse(PlayerSession s, string reason)
    {
        // The reason travels as a JSON object with one "reason" field, on the reliable channel so
        // that it is queued ahead of the disconnect Drop schedules.
        s.Send(new NotifyMessage { Kind = "login-refused", Json = System.Text.Json.JsonSerializer.Serialize(new { reason }) }.Write(), reliable: true);
        // Drop only sets DropAt when it is still unset, so refusing a session twice does not push
        // its disconnect time further out.
        Drop(s);
    }

    /// <summary>
    /// Admission runs in two steps: the ban check on name, key and address, then the player
    /// password. Dungeon Master log-ins skip the player password here because Login checks them
    /// against the DM password instead. An empty PlayerPassword means no password is asked. On
    /// false the session has already been refused and scheduled for dropping, so callers only need
    /// to return.
    /// </summary>
    private bool AdmitLogin(PlayerSession s, HelloMessage hello)
    {
        // BanRefusal yields the refusal text for a banned player, or null when nothing matches;
        // that text is what the client is shown.
        var banned = Admin.BanRefusal(hello.PlayerName, hello.PlayerKey, s.Address);
        if (banned != null) { Refuse(s, banned); return false; }
        if (!hello.DM && Admin.PlayerPassword.Length > 0 && hello.Password != Admin.PlayerPassword)
        { Refuse(s, "Invalid password."); return false; }
        return true;
    }

    /// <summary>Refuses a character whose level lies outside the server's range, telling the player why.
    /// Dungeon Masters are always admitted.</summary>
    private bool AdmitLevel(PlayerSession s, PcObject c)
    {
        if (s.IsDM) return true;
        // A character with no class levels counts as level 1. For example, TotalLevel 0 with a
        // range of 1 to 40 becomes level 1 and is admitted, while TotalLevel 41 is refused.
        int level = Math.Max(1, c.TotalLevel);
        if (level >= Admin.MinLevel && level <= Admin.MaxLevel) return true;
        // Only the chat line is sent here. Each caller decides what follows a refusal: Login drops
        // the session, and ChooseCharacter destroys the registered creature but keeps the
        // connection so another character can be chosen.
        s.Send(new ChatMessage { Channel = ChatChannel.Server, Text = $"This server takes characters of level {Admin.MinLevel} to {Admin.MaxLevel}." }.Write(), reliable: true);
        return false;
    }

    /// <summary>Ends a client's session with a reason, on the control channel it already has.
    /// With <paramref name="skipVaultSave"/> the character is not saved to the server vault on leaving.</summary>
    public void Boot(PlayerSession s, string reason, bool skipVaultSave = false)
    {
        // The flag is set before the boot notice goes out, because Disconnect reads it later, when
        // the connection closes, to decide whether to export the character.
        if (skipVaultSave) s.SkipVaultSave = true;
        s.Send(new NotifyMessage { Kind = "boot", Json = System.Text.Json.JsonSerializer.Serialize(new { reason }) }.Write(), true);
        Drop(s);
    }

    /// <summary>Holds back a player's entry into another area until its client has loaded that area.</summary>
    private bool DeferAreaEntry(GameObject obj, Area area, Vector3 position, float facing,
        bool exact, bool enterEvent)
    {
        // Installed as World.DeferAreaEntry in Attach. A false return lets the world place the
        // object itself. That happens for non-creatures, for creatures whose player does not use
        // the handshake or is already committing an entry, and for moves within the creature's
        // current area. A true return means the server has taken the move over.
        if (obj is not Creature subject
            || subject.Player is not { AreaReadyHandshake: true, CommittingArea: false } owner
            || subject.Area == area) return false;
        // A second request for the same creature and the same target area, made while that area
        // still loads, only replaces the stored destination and flags. The client keeps loading
        // the snapshot it already has, and no second snapshot is sent.
        if (owner.PendingEntry is (var pc, var pendingArea, _, _, _, _)
            && ReferenceEquals(pc, subject) && ReferenceEquals(pendingArea, area))
        {
            owner.PendingEntry = (subject, area, position, facing, exact, enterEvent);
            return true;
        }
        // Any other request starts a fresh staged load, which sends the whole target area again.
        StageAreaEntry(owner, area, position, facing, exact, enterEvent);
        return true;
    }

    /// <summary>Commits a staged area entry at once, if one is waiting.</summary>
    internal void SettleAreaEntry(PlayerSession s)
    {
        // Commits a staged entry without waiting for the client's acknowledgement. EnterArea calls
        // it before an immediate entry, and StageAreaEntry calls it when a different creature is
        // still pending.
        if (s.PendingEntry is not (var creature, var area, var position, var facing, var exact, var enterEvent))
            return;
        // The pending entry and loading flag are cleared before committing, so nothing that runs
        // inside the commit finds the session still loading.
        s.PendingEntry = null;
        s.IsAreaLoading = false;
        // A creature destroyed while its client was loading is dropped silently; the session is no
        // longer loading but has no committed entry.
        if (!creature.IsDestroyed)
            CommitAreaEntry(s, (creature, area, position, facing, exact, enterEvent));
    }

    private void CommitAreaEntry(PlayerSession s,
        (PcObject, Area, Vector3, float, bool, bool) entry)
    {
        var (creature, area, position, facing, exact, enterEvent) = entry;
        // While CommittingArea is true, DeferAreaEntry returns false and EnterArea does not stage.
        // World.AddToArea therefore really places the creature instead of looping back into
        // another staged load. The finally clears the flag even if AddToArea throws.
        s.CommittingArea = true;
        try { World.AddToArea(creature, area, position, facing, exact, enterEvent); }
        finally { s.CommittingArea = false; }
        // An invalid PerceptionArea together with NextPerception -1 makes perception start over
        // for the new area. Until that happens, ConcealedFrom treats concealed creatures as
        // unseen.
        if (creature.Society.PerceptionArea != area.Id)
        {
            creature.Society.PerceptionArea = GameObject.InvalidId;
            creature.Society.NextPerception = -1;
        }
        World.System<MapExploration>().Sync(creature);
        // Other players in the area only learn of the arriving creature now. SendSpawn holds back
        // a creature whose own player is still loading, so it stayed invisible to them until this
        // commit.
        foreach (var peer in _sessions)
            if (!ReferenceEquals(peer, s) && peer.Area == area) SendSpawn(peer, creature);
        // The PvP notice is given once the creature is actually in the area.
        AnnounceArea(s, area);
    }

    /// <summary>
    /// Sends the client the complete new area while the creature is held out of the world. The old
    /// picture is withdrawn, the area description carries a fresh LoadToken, and the closing
    /// "area-snapshot-ready" notice repeats that token. The client answers with an "area-ready"
    /// request, which CompleteAreaEntry matches against the token. Until then, IsAreaLoading makes
    /// Handle drop any input that would change the world.
    /// </summary>
    private void StageAreaEntry(PlayerSession s, Area area, Vector3 position, float facing,
        bool exact, bool enterEvent)
    {
        var creature = s.Creature;
        if (creature == null) return;
        // If the pending entry belongs to a different creature than the one the session now
        // controls, that older entry is committed first rather than overwritten.
        if (s.PendingEntry is (var pendingCreature, _, _, _, _, _) && !ReferenceEquals(pendingCreature, creature)) SettleAreaEntry(s);
        s.IsAreaLoading = true;
        s.PendingEntry = (creature, area, position, facing, exact, enterEvent);
        // The creature is suspended in the world, then OnRemoved despawns it from every client
        // that knows it and forgets its appearance records, so nobody sees it between the two
        // areas.
        World.SuspendForAreaLoad(creature);
        OnRemoved(creature);
        // The target position and facing are set ahead of the commit, so the spawn sent in this
        // snapshot already shows where the creature will stand.
        creature.Position = position; creature.Facing = facing;
        foreach (uint id in s.Known) s.Send(new DespawnMessage { ObjectId = id }.Write(), reliable: true);
        s.Known.Clear();
        s.Area = area;
        // The visibility feed starts over for the new area.
        World.System<CreatureVisibilityFeed>().Invalidate(s);
        var describe = area.Describe(World.Resources.Talk);
        // Every staged load gets a new token. An acknowledgement that arrives late for an older
        // load (token 3 while LoadToken is 4) is ignored by CompleteAreaEntry.
        describe.LoadToken = ++s.LoadToken;
        s.Send(describe.Write(), reliable: true);
        s.Send(Clock().Write(), reliable: true);
        // The area's objects go first, then the player's own creature. SendSpawn lets a loading
        // player see its own creature, even though others are not shown it yet.
        foreach (var o in area.Objects) SendSpawn(s, o);
        SendSpawn(s, creature);
        s.Send(new ControlObjectMessage { ObjectId = creature.Id }.Write(), reliable: true);
        s.Send(new NotifyMessage { Kind = "area-snapshot-ready", Subject = area.Id,
            Json = System.Text.Json.JsonSerializer.Serialize(new AreaSnapshotReadyNotice(s.LoadToken)) }.Write(), reliable: true);
    }

    /// <summary>
    /// Commits only when all of these hold: the session is still loading, an entry is pending, its
    /// creature survives, and the JSON is an object whose "token" is an unsigned 32-bit number
    /// equal to LoadToken. For example, {"token":4} with LoadToken 4 commits, while {"token":"4"},
    /// {"token":3} or unparseable text is ignored and the load stays pending.
    /// </summary>
    private void CompleteAreaEntry(PlayerSession s, string json)
    {
        if (!s.IsAreaLoading || s.PendingEntry is not (var creature, var area, var position, var facing, var exact, var enterEvent)
            || creature.IsDestroyed) return;
        System.Text.Json.JsonDocument document;
        try { document = System.Text.Json.JsonDocument.Parse(json); }
        catch (System.Text.Json.JsonException) { return; }
        using (document)
        {
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !document.RootElement.TryGetProperty("token", out var token)
                || token.ValueKind != System.Text.Json.JsonValueKind.Number
                || !token.TryGetUInt32(out uint acknowledged) || acknowledged != s.LoadToken) return;
            s.PendingEntry = null;
            s.IsAreaLoading = false;
            CommitAreaEntry(s, (creature, area, position, facing, exact, enterEvent));
        }
    }

    /// <summary>
    /// Shows a command reticle at a position for the given action with no target object, the same
    /// way HandleAction and Interact track their own moves.
    /// </summary>
    public void TrackOrder(
        Creature pc, GameAction action, Vector3 position)
        => _commandReticles.Track(pc, action, position, GameObject.InvalidId);

    /// <summary>The world being run; replaced when the server switches module.</summary>
    public World World { get; private set; }
    /// <summary>Every connected player.</summary>
    public IReadOnlyList<PlayerSession> Sessions => _sessions;
    /// <summary>What hosting the world offers and what it allows.</summary>
    public ServerOptions Options => _options;
    /// <summary>Sends custom resources to clients that lack them. <c>null</c> when the server does not serve content.</summary>
    public ContentServer Content { get; private set; }

    /// <summary>
    /// Nominal frame rate of the server loop; Tick itself advances by whatever dt the engine
    /// passes.
    /// </summary>
    public const float TickRate = 30f;
    private readonly ServerOptions _options;
    private readonly List<PlayerSession> _sessions = new();
    /// <summary>
    /// Objects the world reported as changed since the last flush. A set, so an object changed
    /// several times in one frame is sent once. Filled by the ObjectChanged handler in Attach and
    /// emptied by FlushUpdates.
    /// </summary>
    private readonly HashSet<GameObject> _dirty = new();
    private CommandReticles _commandReticles;
    /// <summary>
    /// Actions queued through Defer. They run near the end of Tick, after updates are flushed and
    /// before any module switch.
    /// </summary>
    private readonly List<Action> _deferred = new();
    /// <summary>
    /// Per creature id, the last appearance fingerprint from AppearanceKey. CheckAppearance
    /// compares against it to decide whether an appearance message is needed.
    /// </summary>
    private readonly Dictionary<uint, string> _looks = new();
    /// <summary>
    /// World time before which a creature's appearance is not checked again. This limits appearance
    /// checks to one per second per creature.
    /// </summary>
    private readonly Dictionary<uint, double> _nextLookCheck = new();
    /// <summary>
    /// Ids of creatures waiting for an appearance check. FlushUpdates and Notify add ids, and the
    /// end of FlushUpdates works through them.
    /// </summary>
    private readonly HashSet<uint> _pendingLooks = new();
    /// <summary>
    /// The resource manager StartModule built for the current module; it is disposed when a later
    /// module replaces it. It stays null for the world passed to the constructor, which this server
    /// does not dispose.
    /// </summary>
    private ResMan _ownedModuleResources;
    /// <summary>
    /// Seconds of server running time between Drop being called and the connection being closed.
    /// </summary>
    public const double DropDelay = 0.5;

    /// <summary>
    /// With no options, defaults are used. A content server exists only when ServeContent is set,
    /// so Content stays null otherwise and its callers use ?. throughout.
    /// </summary>
    public GameServer(World world, ServerOptions options = null)
    {
        World = world;
        _options = options ?? new ServerOptions();
        if (_options.ServeContent)
            Content = new ContentServer(world);
        Attach(world);
    }

    /// <summary>
    /// Installs every hook a world needs to reach this server: change and removal events, the
    /// output target, area-entry deferral, conversation views and area transitions. The constructor
    /// calls it for the first world, and ResetWorld calls it for each later one.
    /// </summary>
    private void Attach(World world)
    {
        // The server's administration settings come from its options.
        world.System<ServerAdministration>().Adopt(_options);
        _commandReticles = new CommandReticles(world);
        var progression = world.System<ProgressionSystem>();
        // Character-building policy comes from the server's options as well.
        progression.AllowCharacterCreation = _options.AllowCharacterCreation;
        progression.EnforceLegalCharacters = _options.EnforceLegalCharacters;
        progression.AlwaysMaxHitPoints = _options.MaxHitPointsPerLevel;
        // The handler only records the object. Nothing is sent until FlushUpdates runs after the
        // world step.
        world.ObjectChanged += o => _dirty.Add(o);
        world.ObjectRemoved += OnRemoved;
        world.Output = this;
        world.DeferAreaEntry = DeferAreaEntry;
        var convo = world.System<ConversationService>();
        // A conversation view goes only to the player of the creature it is shown to. A creature
        // with no player sends nothing.
        convo.Show += (pc, view) => pc.Player?.Send(new DialogMessage
            { Owner = view.Owner, Speaker = view.Speaker, SpeakerName = view.SpeakerName, Text = view.Text, Sound = view.Sound, Ended = view.Ended, Replies = view.Replies.ToList() }.Write(), reliable: true);
        // A single spoken conversation line reaches only the listening player, on the dialog
        // channel.
        convo.Line += (pc, speaker, text) => pc.Player?.Send(new ChatMessage
            { Speaker = speaker.Id, Channel = ChatChannel.Dialog, SpeakerName = speaker.Name.Resolve(World.Resources.Talk),
              Text = text }.Write(), reliable: true);
        // When the world itself has moved a player's creature into another area, the client is
        // brought across with alreadyPlaced. This skips both handshake staging and a second
        // AddToArea. The d.Area check avoids resending an area the session already shows.
        world.AreaTransition += (o, area) =>
        {
            if (o is PcObject { Player: { } d } pc2 && d.Area != area) EnterArea(d, area, pc2.Position, pc2.Facing, alreadyPlaced: true);
        };
    }

    /// <summary>Lets script code queue an action that cannot be taken safely
    /// while it is still on the Lua stack.</summary>
    public void Defer(Action action) => _deferred.Add(action);

    /// <summary>Withdraws from every client what it was shown of the old world, forgets the server's state about
    /// it and attaches the server to the next one.</summary>
    private void ResetWorld(World next)
    {
        // Every client forgets the old world completely: its known objects are despawned and all
        // session fields that point at old-world objects or staged entries are cleared.
        foreach (var client in _sessions)
        {
            foreach (var id in client.Known)
                client.Send(new DespawnMessage { ObjectId = id }.Write(), reliable: true);
            client.Known.Clear();
            client.Area = null;
            client.Creature = null;
            client.FamiliarMaster = null;
            client.PendingEntry = null;
            client.IsAreaLoading = false;
            client.CommittingArea = false;
        }
        _dirty.Clear();
        _looks.Clear();
        _nextLookCheck.Clear();
        _pendingLooks.Clear();
        // Zero makes the next Tick broadcast the new world's time at once.
        _nextClock = 0;
        // The old world is only detached if it still points at this server.
        if (World.Output == this) World.Output = null;
        next.System<ServerAdministration>().TakeOver(World.System<ServerAdministration>());
        World = next;
        Attach(next);
    }

    /// <summary>Replaces the world with a newly loaded one at run time, on the main loop.
    /// Everything the old world showed is withdrawn from its clients first, and every connected player is put back
    /// in as the creature <paramref name="creatureFor"/> gives for them; a player without one is left out.</summary>
    public void SwapWorld(World next, Func<PlayerSession, PcObject> creatureFor)
    {
        // ResetWorld withdraws the old world and attaches the new one; every session then has no
        // creature until the loop below gives it one.
        ResetWorld(next);
        foreach (var client in _sessions)
        {
            var creature = creatureFor(client);
            // A session with no creature, or whose creature has no area in the new world, stays
            // connected but without a creature.
            if (creature is null || creature.Area is not Area area) continue;
            creature.Player = client;
            client.Creature = creature;
            // alreadyPlaced is true because the creature already stands in an area of the new
            // world; EnterArea only tells the client and the other players.
            EnterArea(client, area, creature.Position, creature.Facing, alreadyPlaced: true);
            // If the player had possessed a familiar and the new world holds a creature with that
            // id, possession is restored on the new world's system.
            if (next.Get<WelleDex.Game.Objects.Creature>(creature.PossessedFamiliar) is { } possessed)
                next.System<FamiliarPossession>().Possess(client, possessed);
        }
    }

    /// <summary>Accepts a new connection; the engine calls this for each player who connects.</summary>
    public PlayerSession Accept(IConnection connection)
    {
        // AcceptedAt is measured in server running time and starts the HelloTimeout countdown.
        var session = new PlayerSession { Connection = connection, AcceptedAt = _running };
        _sessions.Add(session);
        return session;
    }

    // The time is broadcast every ten seconds of world time rather than every frame.
    private double _nextClock;
    private long? _lastClockMs;
    /// <summary>
    /// A snapshot of the world clock, built fresh for each broadcast or area entry.
    /// </summary>
    private TimeMessage Clock() => new()
    {
        Hour = World.Clock.Hour, Minute = World.Clock.Minute, Second = World.Clock.Second,
        MinutesPerHour = World.Clock.MinutesPerHour,
        DawnHour = World.Clock.DawnHour, DuskHour = World.Clock.DuskHour
    };

    /// <summary>Advances the networked simulation and delivers every client's
    /// movement for it. The engine owns the clock and calls this each frame.</summary>
    public void Tick(float dt)
    {
        // _running sums frame times; DropAt, AcceptedAt and HelloTimeout are all measured against
        // it.
        _running += dt;
        // A clock that jumped further than this frame's time was set directly, so announce the new time to everyone now.
        long now = World.Clock.TotalMs;
        // The allowance is one frame plus one second of clock time. For example, with dt 0.033 a
        // jump of more than 1033 ms counts as a direct set; an hour set by the "/time" command
        // exceeds that and forces an immediate broadcast. The first tick has no previous value and
        // skips the check.
        if (_lastClockMs is { } previous && now - previous > (long)(dt * 1000) + 1000) _nextClock = 0;
        _lastClockMs = now;
        if (World.Time >= _nextClock)
        {
            // The next broadcast falls ten World.Time units later. It goes unreliably to sessions
            // that are in an area, because a lost clock message is replaced by the next one.
            _nextClock = World.Time + 10;
            var bytes = Clock().Write();
            foreach (var client in _sessions) if (client.Area != null) client.Send(bytes, reliable: false);
        }
        // The loop walks a copy because Disconnect removes sessions from _sessions during it.
        foreach (var s in _sessions.ToList())
        {
            // Each tick drains every message a connection has queued, not just one.
            while (s.Connection.TryReceive(out byte[] raw))
            {
                // A departing session's remaining messages are dropped; only the goodbye it has already sent counts.
                if (s.DropAt is not null) continue;
                try
                {
                    // The raw bytes go along because a ClientRequest is read a second time from
                    // the start.
                    Handle(s, new MessageReader(raw), raw);
                }
                // A malformed client message neither takes the server down for its other players nor is read further:
                // the client is cut off, and the rest of this tick's messages from it are discarded.
                catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or FormatException)
                {
                    Console.WriteLine($"[server] malformed message from client {s.Connection.Id}; disconnecting: {ex.Message}");
                    s.Connection.Disconnect();
                    break;
                }
                catch (Exception ex) { Console.WriteLine($"[server] message {(raw.Length > 0 ? (MessageType)raw[0] : 0)} from client {s.Connection.Id} failed: {ex}"); }
            }
            // A connection that has not sent Hello within HelloTimeout seconds of being accepted
            // is closed.
            if (!s.HelloReceived && _running - s.AcceptedAt > HelloTimeout)
                s.Connection.Disconnect();
            // The scheduled drop time is checked on every tick, whether or not the session sent
            // anything.
            if (s.DropAt is { } drop && _running >= drop) s.Connection.Disconnect();
            // Whatever closed the connection — the client, a drop, a timeout or a malformed
            // message — Disconnect runs here in the same tick. Disconnect is what removes the
            // session and its creature.
            if (!s.Connection.IsConnected) Disconnect(s);
        }
        // Periodic saves run only for the server vault with a positive interval. For example, with
        // an interval of 300, each living player creature is exported once about 300 seconds of
        // frames have passed. The timer then restarts at zero and the overshoot is dropped.
        if (_options.ExportInterval > 0 && _options.Vault == VaultMode.Server
            && (_exportTimer += dt) >= _options.ExportInterval)
        {
            _exportTimer = 0;
            foreach (var pc in _sessions.Select(x => x.PlayerCreature).OfType<WelleDex.Game.Objects.Creature>()
                         .Where(c => !c.IsDestroyed).ToList())
            {
                // One failing export is logged and the others still run.
                try { ServerVault.Export(World, pc); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Console.WriteLine($"[server] periodic save of {pc.Name.FirstString} failed: {ex.Message}"); }
            }
        }
        Content?.Pump();
        // The world step is skipped entirely while paused, but messages, content transfer and
        // flushing below still run.
        if (!World.IsPaused) World.Step(dt);   // freeze the world if paused
        // Flushing comes after the step, so clients receive this frame's results. SyncConcealed
        // then catches visibility changes that altered no object, and reticles are flushed last.
        FlushUpdates();
        SyncConcealed();
        _commandReticles.Flush();
        if (_deferred.Count > 0)
        {
            // The list is copied and cleared before running, so actions that defer further actions
            // wait for the next tick and the list is never changed while it is walked.
            var pending = _deferred.ToList();
            _deferred.Clear();
            foreach (var d in pending) d();
        }
        // The module switch runs last, so nothing else in this tick touches the world it replaces.
        if (World.PendingModule is { } module)
        {
            World.PendingModule = null;
            StartModule(module);
        }
    }

    /// <summary>How long a connected client may take before it must say what it is.</summary>
    public const float HelloTimeout = 30f;

    /// <summary>
    /// Gates a message on the session's state, then routes it by type. Most handlers need a
    /// creature. Log-in, content and character-choice messages need a prior Hello.
    /// </summary>
    private void Handle(PlayerSession s, MessageReader r, byte[] raw)
    {
        if (r.Type == MessageType.ClientRequest)
        {
            // The request is read from a fresh reader over the raw bytes so that r stays unread
            // for the switch below.
            var request = ClientRequestMessage.Read(new MessageReader(raw));
            // "area-ready" is the only way out of a staged load, so it is handled even while the
            // session is loading.
            if (request.Kind == "area-ready") { CompleteAreaEntry(s, request.Json); return; }
            // While an area loads, only the panels that leave the world alone may be used.
            if (s.IsAreaLoading && request.Kind is not ("inventory" or "character" or "journal" or "abilities"
                    or "item-info" or "player-list" or "quickbar" or "spellbook" or "examine")) return;
        }
        // While loading, movement, actions, dialog replies and driving input are discarded rather
        // than queued.
        if (s.IsAreaLoading && r.Type is MessageType.MoveInput or MessageType.ActionRequest or MessageType.DialogReply
                or MessageType.DriveInput) return;
        switch (r.Type)
        {
            case MessageType.Hello:
                // A repeated Hello is ignored, so log-in runs once per connection.
                if (s.HelloReceived) break;
                s.HelloReceived = true;
                Login(s, HelloMessage.Read(r));
                break;
            case MessageType.ContentRequest:
                if (s.HelloReceived) Content?.Request(s, ContentRequestMessage.Read(r).Sha1);
                break;
            case MessageType.CharacterChoice:
                if (s.HelloReceived) ChooseCharacter(s, CharacterChoiceMessage.Read(r));
                break;
            case MessageType.ClientRequest:
                // With a creature, requests go to the in-game handlers. Without one, "server-info"
                // is answered even before Hello, and other requests reach the pre-login handler
                // only after Hello.
                if (s.Creature != null)
                { var rq = ClientRequestMessage.Read(r); ClientRequests.Handle(World, s.Creature, rq.Kind, rq.Json); }
                else { var rq = ClientRequestMessage.Read(r);
                       if (rq.Kind == "server-info") s.Send(ServerInfo(), reliable: true);
                       else if (s.HelloReceived) ChargenRequests.HandlePreLogin(this, s, rq.Kind, rq.Json); }
                break;
            case MessageType.MoveInput:
                if (s.Creature is not { } pc) break;
                // Keyboard input always cancels any drive input, even when the creature cannot
                // act.
                pc.DriveInput = null;
                var input = MoveInputMessage.Read(r);
                if (pc.IsDying || !ActionQueues.Accepts(pc)) break;
                // A direction with squared length up to 0.0001 (length up to 0.01) counts as the
                // keys being released. Any other direction is first offered to NwnxInput.Keyboard,
                // which can consume it.
                if (input.Direction.LengthSquared() <= 0.0001f) NwnxInput.Released(pc);
                else if (NwnxInput.Keyboard(World, pc, input.Direction)) break;
                if (input.Direction.LengthSquared() > 0.0001f)
                {
                    // Steering clears queued actions. Directions longer than unit length are
                    // normalised, and shorter ones are kept as given. For example, (3,4,0) becomes
                    // (0.6,0.8,0), while (0.3,0,0) is kept.
                    if (pc.Actions.Count > 0) ActionQueues.Clear(World, pc);
                    pc.MoveDirection = input.Direction.LengthSquared() > 1 ? Vector3.Normalize(input.Direction) : input.Direction;
                    pc.WalkRequested = input.Walk;
                }
                else if (pc.Actions.Count == 0) { pc.MoveDirection = Vector3.Zero; pc.WalkRequested = input.Walk; }
                break;
            case MessageType.ChatSend:
                if (s.Creature == null) break;
                PlayerChat(s, ChatSendMessage.Read(r));
                break;
            case MessageType.DriveInput:
                if (s.Creature == null) break;
                Driving.Receive(World, s.Creature, DriveInputMessage.Read(r));
                break;
            case MessageType.ActionRequest:
                if (s.Creature == null) break;
                HandleAction(s, ActionRequestMessage.Read(r));
                break;
            case MessageType.DialogReply:
                if (s.Creature == null) break;
                var choice = DialogReplyMessage.Read(r);
                var dialog = World.System<ConversationService>();
                // A negative choice dismisses the conversation; zero or more picks that reply
                // index.
                if (choice.Choice < 0) dialog.Dismiss(s.Creature);
                else dialog.Choose(s.Creature, choice.Choice);
                break;
        }
    }

    /// <summary>
    /// Replaces the creature's queue with a single timed animation. A voice index of zero or more
    /// also plays a voice set entry.
    /// </summary>
    private void Emote(PcObject pc, Emotes.Emote emote)
    {
        if (pc.IsDead || !ActionQueues.Accepts(pc)) return;
        ActionQueues.Clear(World, pc);
        pc.Actions.Add(new AnimationAction { Animation = emote.Animation, Duration = emote.Seconds });
        if (emote.Voice >= 0) VoiceService.Play(World, pc, emote.Voice, true);
    }

    private void HandleAction(PlayerSession s, ActionRequestMessage a)
    {
        switch (a.Action)
        {
            case ActionKind.Emote:
                // A known emote key goes through an NWNX emote event first, and the emote is
                // skipped only when Before returns true. An unknown argument is broadcast to the
                // area as a raw gesture name.
                if (Emotes.All.FirstOrDefault(e => e.Key == a.Argument) is { } emote)
                {
                    var before = NwnxEvent.Begin(World, "NWNX_ON_INPUT_EMOTE", s.Creature)?
                        .Add("ANIMATION", emote.Animation);
                    if (before?.Before() != true) Emote(s.Creature, emote);
                    before?.After();
                }
                else Broadcast(s.Area, new PlayAnimationMessage
                    { ObjectId = s.Creature.Id, Animation = a.Argument, Gesture = true }.Write());
                break;
            case ActionKind.ToggleStance:
                // Flips the stance and marks the creature changed, so FlushUpdates carries the new
                // InCombat value to clients.
                s.Creature.InCombat = !s.Creature.InCombat;
                World.MarkChanged(s.Creature);
                break;
            case ActionKind.Locomote:
            case ActionKind.Attack:
                // The animation is only echoed to players in the area; the simulation does not
                // change.
                Broadcast(s.Area, new PlayAnimationMessage { ObjectId = s.Creature.Id, Animation = a.Argument }.Write());
                break;
            case ActionKind.MoveTo:
                if (s.Creature.IsDying || !ActionQueues.Accepts(s.Creature)) break;
                // An NWNX walk event can cancel the move. After runs whether or not it did.
                var move = NwnxEvent.Begin(World, "NWNX_ON_INPUT_WALK_TO_WAYPOINT", s.Creature)?.Add("AREA", s.Creature.Area)
                    .Position("POS_", a.Position).Add("RUN_TO_POINT", a.Run);
                if (move?.Before() == true) { move.After(); break; }
                move?.After();
                ActionQueues.Clear(World, s.Creature);
                Movement.Stop(s.Creature);
                // The move ends within 0.3 units of the point, and backward walking is allowed.
                var travel = new MoveAction { Target = a.Position, Run = a.Run, Range = 0.3f, AllowBackward = true };
                s.Creature.Actions.Add(travel);
                _commandReticles.Track(s.Creature, travel, a.Position, GameObject.InvalidId);
                // The blocker is cleared, and the queue is stepped once with zero time so the move
                // starts this tick.
                s.Creature.MoveBlockedBy = GameObject.InvalidId;
                ActionQueues.Step(World, s.Creature, 0);
                break;
            case ActionKind.Use:
            case ActionKind.Talk:
            case ActionKind.Interact:
            case ActionKind.Inspect:
                if (s.Creature.IsDying || !ActionQueues.Accepts(s.Creature)) break;
                // World.Get may return null or an object in another area; Interact then does
                // nothing.
                Interact(s.Creature, World.Get(a.Target), a.Action == ActionKind.Talk);
                break;
            case ActionKind.OpenDoor:
            case ActionKind.CloseDoor:
            case ActionKind.UnlockDoor:
            case ActionKind.LockDoor:
                // A door command needs a living creature, a door in the creature's area, and a
                // creature that accepts actions.
                if (s.Creature is { IsDead: false } pc && World.Get<Door>(a.Target) is { } door && door.Area == pc.Area
                    && ActionQueues.Accepts(pc))
                {
                    // While a door recovery action is pending for this door, the queue is kept, so
                    // the new command is added after it instead of cancelling it.
                    if (!DoorRecoveryAction.Pending(pc, door.Id)) ActionQueues.Clear(World, pc);
                    // Unlocking opens the door with the key the opener carries.
                    pc.Actions.Add(a.Action switch
                    {
                        ActionKind.CloseDoor => new CloseDoorAction { Target = door.Id, Run = true },
                        ActionKind.LockDoor => new LockAction { Target = door.Id },
                        _ => new OpenDoorAction { Target = door.Id, Run = true },
                    });
                }
                break;
        }
    }

    /// <summary>
    /// Runs player chat through, in order: dev commands, mute, the module chat script, the shout
    /// restriction, the chat plugin, and delivery by channel. Society listeners are told last.
    /// </summary>
    private void PlayerChat(PlayerSession s, ChatSendMessage chat)
    {
        var pc = s.Creature;
        // Only a recognised dev command swallows the text. Other text starting with "/" continues
        // as ordinary chat.
        if (_options.DevCommands && chat.Text.StartsWith('/') && DevCommand(pc, chat.Text)) return;

        // A muted player can still use the Dungeon Master channel.
        if (chat.Channel is not ChatChannel.Dm && World.System<DungeonMasterSystem>().IsMuted(s))
        { SendMessage(pc, "You have been muted by a Dungeon Master."); return; }

        // Channels become the volume numbers scripts see as ChatVolume; the switch at 541 maps
        // them back. Any channel not listed, including Talk, becomes 0.
        int volume = chat.Channel switch
        {
            ChatChannel.Whisper => 1,
            ChatChannel.Shout => 2,
            ChatChannel.Party => 5,
            ChatChannel.Tell => 6,
            ChatChannel.Dm => 4,
            _ => 0,
        };
        // The module's chat script can rewrite both text and volume through the event context.
        // Emptying the text suppresses the message entirely.
        var before = new EventContext().Set("ChatSpeaker", pc.Id).Set("ChatMessage", chat.Text).Set("ChatVolume", volume);
        World.RunEvent(World.Module, "Mod_OnPlrChat", before);
        string text = before.Str("ChatMessage");
        if (text.Length == 0) return;
        // A shout from a non-DM is demoted to talk when administration switch 16 is enabled.
        if (before.Int("ChatVolume") == 2
            && !s.IsDM && Admin.Enabled(16)) before.Set("ChatVolume", 0);

        // For example, a script that sets ChatVolume to 1 on a talk line turns it into a whisper;
        // an unknown value falls back to Talk.
        var volume_ = before.Int("ChatVolume") switch
        {
            1 => ChatChannel.Whisper,
            2 => ChatChannel.Shout,
            5 => ChatChannel.Party,
            6 => ChatChannel.Tell,
            4 => ChatChannel.Dm,
            _ => ChatChannel.Talk,
        };
        // The chat plugin can take the message over, in which case nothing is sent and society
        // listeners are not told.
        if (ChatPlugin.Intercept(World, ChatPlugin.Channel(before.Int("ChatVolume"), s.IsDM),
                text, pc, null)) return;
        var msg = new ChatMessage
        {
            Speaker = pc.Id, Channel = volume_, SpeakerName = pc.Name.Resolve(World.Resources.Talk),
            Text = text,
        }.Write();
        // Dungeon Master channel text reaches every DM and the sender.
        if (volume_ == ChatChannel.Dm)
        {
            foreach (var other in _sessions)
                if (other.IsDM || ReferenceEquals(other, s)) other.Send(msg, reliable: true);
        }
        else if (volume_ == ChatChannel.Party)
        {
            // Ensure gives the sender's party, created if needed. The sender always hears their
            // own party message, even if not counted as a member.
            var party = PartyService.Of(World);
            var members = party.Members(party.Ensure(s.PlayerCreature));
            foreach (var other in _sessions)
                if (ReferenceEquals(other, s) || other.PlayerCreature is { } member && members.Contains(member))
                    other.Send(msg, reliable: true);
        }
        else if (volume_ == ChatChannel.Shout) Broadcast(null, msg);
        else BroadcastHeard(pc, volume_ == ChatChannel.Whisper ? 1 : 0, msg, dm: s.IsDM);
        // Society listeners receive the final text and volume, after any script rewrote them.
        SocietyService.OnChat(World, pc, text, before.Int("ChatVolume"));
    }

    /// <summary>Recognised development commands starting with "/" are handled here and never chat.</summary>
    private bool DevCommand(PcObject pc, string text)
    {
        // Words are split on spaces with empty entries dropped, so "/xp   50" reads the same as
        // "/xp 50".
        var parts = text[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        // The nearest living creature other than the speaker in its area. "attack" uses it as the
        // target, and "cast" uses it when a third word is given.
        var other = pc.Area?.Objects.OfType<WelleDex.Game.Objects.Creature>()
            .Where(c => c != pc && !c.IsDead).OrderBy(c => Vector3.Distance(c.Position, pc.Position)).FirstOrDefault();
        switch (parts[0].ToLowerInvariant())
        {
            case "vfx":
                if (parts.Length <= 1 || !int.TryParse(parts[1], out int visual)) return false;
                Notify("vfx", pc, new { vfx = visual, duration = 0f, id = 0L }); return true;
            case "attack":
                if (other == null) return false;
                ActionQueues.Clear(World, pc);
                pc.Actions.Add(new WelleDex.Game.Combat.AttackAction { Target = other.Id });
                return true;
            case "spawn":
                if (parts.Length <= 1 || pc.Area == null) return false;
                // Three units ahead along the speaker's facing, turned back toward it with Facing
                // + π. For example, facing 0 spawns at +3 on X, facing west.
                var point = pc.Position + new Vector3(MathF.Cos(pc.Facing), MathF.Sin(pc.Facing), 0) * 3;
                var made = ObjectFunctions.Spawn(World, 1, parts[1], pc.Area, point, pc.Facing + MathF.PI) as WelleDex.Game.Objects.Creature;
                // An optional third word sets the spawned creature's faction; a non-number is
                // ignored.
                if (made != null && parts.Length > 2 && int.TryParse(parts[2], out int fac))
                    World.Factions.SetObjectFaction(made, fac);
                return true;
            case "xp":
                if (parts.Length <= 1 || !int.TryParse(parts[1], out int xp)) return false;
                CreatureRules.GiveXP(World, pc, xp, companion: false);
                return true;
            case "time":
                if (parts.Length <= 1 || !int.TryParse(parts[1], out int hour)) return false;
                World.Clock.Set(hour, 0, 0, 0);
                // The clock is set to the given hour at 0 minutes, and _nextClock 0 broadcasts it
                // on the next tick.
                _nextClock = 0;
                return true;
            case "store":
                var store = parts.Length > 1
                    ? World.ByTag(parts[1]).OfType<Store>().FirstOrDefault()
                    : World.AllObjects.OfType<Store>().OrderBy(s => s.Area == pc.Area ? Vector3.Distance(s.Position, pc.Position) : float.MaxValue).FirstOrDefault();
                if (store != null) World.Inventory.OpenStore(store, pc, 0, 0);
                return true;
            case "journal":
                var journal = World.System<JournalService>();
                if (parts.Length > 1 && parts[1] == "demo")
                {
                    // Takes up to five categories with more than one entry. Each but the last gets
                    // its first one to three entries, never all of them. The last gets every
                    // entry. Entries marked End are left out except in that last category. For
                    // example, 5 entries give through = min(4, 3) = 3, and 2 entries give 1.
                    var quests = journal.Categories.Values.Where(c => c.Entries.Count > 1).Take(5).ToList();
                    for (int q = 0; q < quests.Count; q++)
                    {
                        var entries = quests[q].Entries.Values.ToList();
                        int through = q == quests.Count - 1 ? entries.Count : Math.Max(1, Math.Min(entries.Count - 1, 3));
                        foreach (var e in entries.Take(through).Where(entry => !entry.End || q == quests.Count - 1))
                            journal.Add(quests[q].Tag, e.Id, pc, false, false, true);
                    }
                    return true;
                }
                // Uses the named category, or the first non-empty one. The entry is the given
                // number, or the category's lowest entry id.
                var cat = parts.Length > 1 ? journal.Categories.GetValueOrDefault(parts[1])
                    : journal.Categories.Values.FirstOrDefault(c => c.Entries.Count > 0);
                if (cat == null) return true;
                int entry = parts.Length > 2 && int.TryParse(parts[2], out int ej)
                    ? ej : cat.Entries.Keys.Min();
                journal.Add(cat.Tag, entry, pc, false, false, true);
                return true;
            case "cast":
                if (parts.Length <= 1 || !int.TryParse(parts[1], out int spell)) return false;
                ActionQueues.Clear(World, pc);
                pc.Actions.Add(new CastSpellAction
                    { Spell = spell, Cheat = true, Target = parts.Length > 2 && other != null ? other.Id : pc.Id });
                return true;
            case "loot":
                // Picks the nearest usable, unlocked placeable with an inventory, jumps 1.2 units
                // to its +X side facing 180, and queues an interaction with it.
                var placeable = pc.Area?.Objects.OfType<WelleDex.Game.Objects.Placeable>()
                    .Where(p => p.HasInventory && !p.Locked && p.Useable)
                    .OrderBy(p => Vector3.Distance(p.Position, pc.Position)).FirstOrDefault();
                if (placeable == null) return true;
                ActionQueues.Clear(World, pc);
                World.Jump(pc, new WelleDex.Game.Objects.Location(placeable.Area.Id, placeable.Position + new Vector3(1.2f, 0, 0), 180));
                pc.Actions.Add(new Conversations.InteractAction { Target = placeable.Id });
                return true;
            case "kill":
                HitPoints.Kill(World, pc, pc.Id, false);
                return true;
            case "god":
                // "/god" alone or with any word but "off" turns immortality on.
                pc.IsImmortal = parts.Length <= 1 || !parts[1].Equals("off", StringComparison.OrdinalIgnoreCase);
                Heal(pc); SendMessage(pc, pc.IsImmortal ? "God mode on." : "God mode off."); return true;
            case "heal":
                Heal(pc); return true;
            case "effect":
                if (parts.Length <= 1) return false;
                // The effect name becomes the script constant EFFECT_TYPE_<NAME>. An unknown name,
                // or one whose value is not an integer, is still consumed as a command and does
                // nothing. The duration defaults to 60.
                if (World.Scripts?.Definitions.Constants.TryGetValue(
                        "EFFECT_TYPE_" + parts[1].ToUpperInvariant(), out var constant) != true || !int.TryParse(constant.Item2, out int effectType)) return true;
                float duration = parts.Length > 2 && float.TryParse(parts[2], out float d) ? d : 60;
                World.System<EffectSystem>().Apply(new Scripting.Effect { Type = effectType, Ints = new[] { 2, 2, 0, 0, 0, 0, 0, 0 } }, 1, pc, duration);
                return true;
            case "explore":
                if (pc.Area == null) return false;
                // Marks every one of the area's Width × Height tiles explored for this creature.
                AreaSettings.Of(World, pc.Area).Explored[pc.Id] =
                    Enumerable.Repeat(true, Math.Max(0, pc.Area.Width * pc.Area.Height)).ToArray();
                return true;
            case "script":
                if (parts.Length <= 1) return false;
                World.Scripts?.Run(parts[1], pc.Id);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only raises hit points to the maximum; a creature already at or above it keeps its value. It
    /// is marked changed in either case.
    /// </summary>
    private void Heal(PcObject pc)
    {
        int max = WelleDex.Game.Rules.CreatureRules.MaxHitPoints(World, pc);
        if (pc.CurrentHitPoints < max) pc.CurrentHitPoints = max;
        World.MarkChanged(pc);
    }
    /// <summary>
    /// Turns a click on an object into queued actions, chosen by target kind: corpse loot, item
    /// pickup, transition, attack, or approach and interact. Clicks on objects in another area are
    /// ignored.
    /// </summary>
    private void Interact(PcObject pc, GameObject target, bool talk)
    {
        if (target == null || target.Area != pc.Area) return;
        // A dead creature is replaced by its corpse loot object and is never talked to. Without
        // loot the click does nothing.
        if (target is PcObject { IsDead: true } dead)
        {
            var corpseLoot = World.System<CorpseSystem>().LootFor(dead);
            if (corpseLoot == null) return;
            target = corpseLoot;
            talk = false;
        }
        // The queue is cleared, except for a non-talk click on a door whose recovery action is
        // still pending.
        if (!(!talk && target is Door) || !DoorRecoveryAction.Pending(pc, target.Id)) ActionQueues.Clear(World, pc);
        // Clicking the placeable whose container is already open closes it instead.
        if (!talk && target is Placeable && World.System<ContainerService>().OpenFor(pc) == target)
        { World.System<ContainerService>().Close(pc); return; }
        if (target is WelleDex.Game.Objects.Item loot)
        {
            // Only items lying loose that may be used on the ground are picked up.
            if (loot.Possessor == GameObject.InvalidId && loot.UseableOnGround && ActionQueues.Accepts(pc))
                pc.Actions.Add(new PickUpItemAction { ItemId = loot.Id });
        }
        else if (target is Trigger || (target is Door && !talk))
        {
            // Triggers and doors are approached within 1.8 units, and TransitionService handles
            // the click.
            var approach = new MoveAction { TargetObject = target.Id, Run = true, Range = 1.8f };
            pc.Actions.Add(approach);
            _commandReticles.Track(pc, approach, target.Position, GameObject.InvalidId);
            World.System<TransitionService>().Click(pc, target);
        }
        else if (target is PcObject { IsDead: false } other
            && World.System<ReactionFeed>().Of(other, pc) == 2)
        {
            if (pc.IsDead || !pc.Commandable) return;
            var approach = new WelleDex.Game.Combat.AttackAction { Target = other.Id };
            pc.Actions.Add(approach);
            _commandReticles.Track(pc, approach, other.Position, other.Id);
            World.System<CombatSystem>().Attack(pc, other);
        }
        else
        {
            // Creatures are approached within 2 units and containers within 0.8; a container
            // approach gives up within 1.6. Everything else uses 1.6 units.
            bool bulky = target is Placeable { HasInventory: true };
            var approach = new MoveAction
            {
                TargetObject = target.Id, Run = true, Range = target is PcObject ? 2f : bulky ? 0.8f : 1.6f,
                GiveUpWithin = bulky ? 1.6f : 0,
            };
            pc.Actions.Add(approach);
            // Creatures move, so no fixed reticle is shown for them.
            if (target is not PcObject) _commandReticles.Track(pc, approach, target.Position, GameObject.InvalidId);
            // The interaction type is 7 for talking or a creature target, and 15 otherwise.
            pc.Actions.Add(new Conversations.InteractAction { Target = target.Id, Talk = talk, Type = talk || target is PcObject ? 7 : 15, Clicked = true });
        }
    }

    /// <summary>The server's public description, sent to a client that asks for it.</summary>
    public byte[] ServerInfo() => new NotifyMessage { Kind = "server-info", Json = System.Text.Json.JsonSerializer.Serialize(
        new
        {
            Name = _options.ServerName, Module = Admin.ModuleName ?? World.Module.Name.Resolve(World.Resources.Talk),
            Players = _sessions.Count(x => x.Creature is not null && !x.IsDM),
            MaxPlayers = _options.MaxPlayers, MinLevel = Admin.MinLevel, MaxLevel = Admin.MaxLevel,
            Password = Admin.PlayerPassword.Length > 0,
            LocalCharacters = _options.Vault == VaultMode.Local,
        }, System.Text.Json.JsonSerializerOptions.Web) }.Write();

    /// <summary>
    /// Log-in runs in order: capacity, identity, bans and passwords, the NWNX connect hook, the DM
    /// password and the sticky name. After a welcome, it then takes one of three paths: load a
    /// save, list characters, or enter directly. Every refusal ends the session after its notice.
    /// </summary>
    private void Login(PlayerSession s, HelloMessage hello)
    {
        // MaxPlayers 0 means no limit. Only other sessions that already have a creature count. For
        // example, with a limit of 10 and ten players in game, an eleventh is turned away, while
        // players still choosing a character do not count.
        if (_options.MaxPlayers > 0 && _sessions.Count(x => x != s && x.Creature != null) >= _options.MaxPlayers)
        {
            s.Send(new ChatMessage { Channel = ChatChannel.Server, Text = "The server is full." }.Write(), reliable: true);
            Drop(s); return;
        }
        s.PlayerName = hello.PlayerName; s.AreaReadyHandshake = hello.AreaReadyHandshake;
        s.PublicKey = hello.PlayerKey; s.PortalWaypoint = hello.PortalWaypoint;
        // An address already set on the session is kept; otherwise the connection's address is
        // used.
        if (s.Address.Length == 0) s.Address = s.Connection.Address;
        if (!AdmitLogin(s, hello)) return;
        string refused = NwnxSession.Connect(World, hello.PlayerName, hello.PlayerKey, hello.DM, s.Address);
        if (refused != null) { Refuse(s, refused); return; }
        if (hello.DM && !DungeonMasterSystem.PasswordAccepted(_options.DMPassword,
                hello.DMPassword))
        {
            Refuse(s, "Invalid DM password."); return;
        }
        // The name-to-key binding is checked only for non-DM players with server vault and
        // character selection.
        if (!hello.DM && _options.Vault == VaultMode.Server
            && _options.CharacterSelection
            && !NwnxSession.StickyName(NwnxSession.StickyNameBefore(World, hello.PlayerName, hello.PlayerKey, hello.DM),
                World, hello.PlayerName, hello.PlayerKey))
        {
            s.Send(new ChatMessage { Channel = ChatChannel.Server,
                Text = "That player name is in use with a different key." }.Write(), reliable: true);
            Drop(s); return;
        }
        s.IsDM = hello.DM;
        // A character choice arrives over the network; a character name is not a place to escape the save folder from.
        if (!IsPlainFileName(hello.CharacterResRef) || _options.CharacterSelection && !s.IsDM) hello.CharacterResRef = "";
        var ifo = World.Module.Ifo;
        s.Send(new WelcomeMessage { ModuleName = World.Module.Name.Resolve(World.Resources.Talk),
            CustomTlk = ifo.GetString("Mod_CustomTlk", ""), Haks = ResMan.ModuleHaks(ifo).ToList(), Files = Content?.Files.ToList() ?? new() }.Write(), reliable: true);
        if (_options.LoadOnLogin is { Length: > 0 } folder && _options.SaveGames && !s.IsDM)
        {
            // Act on the player's behalf once the client knows the module — through
            // the deferred queue, since loading a save replaces this very world.
            _options.LoadOnLogin = null;
            Defer(() =>
            {
                try { SaveGameRequests.LoadInto(this, folder); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[server] loading {folder} failed: {ex}");
                    s.Send(new ChatMessage { Channel = ChatChannel.Server,
                        Text = $"The saved game could not be loaded: {ex.Message}" }.Write(), reliable: true);
                }
                // If the load left this session without a creature, Login runs again. LoadOnLogin
                // is now null, so it takes one of the normal paths, against whatever world is
                // current by then.
                if (s.Creature is null) Login(s, hello);
            });
        }
        else if (_options.CharacterSelection && !s.IsDM && string.IsNullOrEmpty(hello.CharacterResRef)
                 && string.IsNullOrEmpty(_options.DefaultCharacter))
            s.Send(new CharacterListMessage { Mode = _options.Vault,
                AllowNew = _options.AllowCharacterCreation,
                Characters = _options.Vault == VaultMode.Server ? ServerVault.List(World, s.PlayerName) : new() }.Write(), reliable: true);
        else
        {
            // The direct path uses a named or default local character, or a generated one, and
            // still enforces the level range.
            var pc = CreatePlayerCreature(hello);
            if (!AdmitLevel(s, pc)) { Drop(s); return; }
            EnterWorld(s, pc);
        }
    }

    /// <summary>Whether a file name a client has sent names only a file rather than a place to look. An empty name
    /// does not count as one.</summary>
    private static bool IsPlainFileName(string name) => name.Length > 0
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.IndexOfAny(['/', '\\', ':']) < 0 && !name.Contains("..");

    /// <summary>Restores the chosen character from its client copy or server vault copy.</summary>
    private void ChooseCharacter(PlayerSession s, CharacterChoiceMessage choice)
    {
        // A session that already has a creature ignores further choices.
        if (s.Creature != null) return;
        PcObject pc = null;
        try
        {
            if (_options.Vault == VaultMode.Server && choice.File.Length > 0)
            {
                // Looked up by player name and the file the client chose.
                var bic = ServerVault.Load(World, s.PlayerName, choice.File);
                if (bic != null)
                {
                    // The ELC plugin's server-vault option decides whether vault characters are
                    // checked by Legal; otherwise they are built unchecked.
                    if (ElcPlugin.OptionsOf(World).ServerVault)
                    {
                        if (!Legal(s, bic, out pc)) return;
                    }
                    else pc = World.Creatures.FromTemplate(bic);
                    // The file name without extension is kept, so later exports write back to the
                    // same vault entry.
                    pc.VaultFile = Path.GetFileNameWithoutExtension(choice.File);
                }
            }
            else if (_options.Vault == VaultMode.Local && choice.Bic.Length > 0
                     && !Legal(s, Gff.Read(choice.Bic), out pc)) return;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException)
        { Console.WriteLine($"[server] {s.PlayerName}: unreadable character: {ex.Message}"); }
        // pc stays null when reading failed or when no branch matched the vault mode and message.
        if (pc == null)
        { s.Send(new ChatMessage { Channel = ChatChannel.Server, Text = "That character could not be loaded." }.Write(), reliable: true); return; }
        if (!AdmitLevel(s, pc))
        { if (pc.Id != 0) World.Destroy(pc); return; }
        SetPlayerSpeeds(pc);
        EnterWorld(s, pc);
    }

    /// <summary>
    /// Always builds the creature into c. With enforcement off there are no errors, and it returns
    /// true without registering. Otherwise the creature is registered and briefly attached to the
    /// session so the ELC plugin's validation sees its player. A null failure from the plugin
    /// accepts the character despite the errors.
    /// </summary>
    private bool Legal(PlayerSession s, GffStruct bic, out PcObject c)
    {
        var errors = _options.EnforceLegalCharacters ? LegalCharacterCheck.Check(World, bic) : null;
        c = World.Creatures.FromTemplate(bic);
        if (errors is null) return true;
        World.Register(c);
        c.Player = s;
        var failure = ElcPlugin.Validate(World, c, errors);
        c.Player = null;
        if (failure is null) return true;
        Console.WriteLine($"[server] {s.PlayerName}: illegal character: {(failure.Reason is { Length: > 0 } r ? r : string.Join("; ", errors.Take(5)))}");
        // The player sees the TLK text for the failure's string reference when one exists.
        // Otherwise they see up to five error messages.
        var text = World.Resources.Talk?.Get((uint)failure.StrRef);
        string message = !string.IsNullOrEmpty(text) ? text
            : "That character is not legal on this server: " + string.Join(" ", errors.Take(5).Select(e => e.Message));
        s.Send(new ChatMessage { Channel = ChatChannel.Server, Text = message }.Write(), reliable: true);
        // A refused creature is destroyed, and the caller returns without entering.
        World.Destroy(c);
        return false;
    }

    /// <summary>Enters a character freshly created through the character-generation system.</summary>
    public void EnterWithNewCharacter(PlayerSession s, PcObject c)
    {
        // Ignored if the session already has a creature.
        if (s.Creature != null) return;
        SetPlayerSpeeds(c);
        EnterWorld(s, c);
    }

    /// <summary>
    /// Places a character into the world for its session. The steps run in order: choose area and
    /// position, register, send TLK overrides, run the module's client-enter script, apply any
    /// plugin spawn override, fire acquire events, enter the area and announce the player.
    /// </summary>
    private void EnterWorld(PlayerSession s, PcObject creature)
    {
        creature.Player = s;
        s.Creature = creature;
        // A Dungeon Master's creature becomes their avatar.
        if (s.IsDM) World.System<DungeonMasterSystem>().MakeAvatar(s, creature);
        // The start area option wins, then the module's entry area, then the first area. With none
        // at all, the creature stays attached to the session but never enters the world.
        Area area = _options.StartArea != null
            ? World.FindArea(_options.StartArea) : null;
        area ??= World.FindArea(World.Module.EntryArea)
            ?? World.Areas.FirstOrDefault();
        if (area == null) return;
        // Facing comes from the entry direction vector; for example, (0,1) gives π/2.
        var (position, facing) = (World.Module.EntryPosition, MathF.Atan2(World.Module.EntryDirection.Y, World.Module.EntryDirection.X));
        // The module's entry position only applies to its entry area; any other chosen area uses
        // SpawnPoint.
        if (_options.StartArea is not null || area.ResRef != World.Module.EntryArea)
            position = SpawnPoint(area);
        // A traveller who arrived through a portal begins at its named waypoint, provided that waypoint stands in
        // an area of this world; otherwise the area chosen above stands.
        string portal = s.PortalWaypoint;
        if (portal is { Length: > 0 } && World.ByTag(portal).OfType<Waypoint>()
            .FirstOrDefault(w => w.Tag == portal && w.Area != null) is { } waypoint)
        { area = waypoint.Area; position = waypoint.Position; facing = waypoint.Facing; }
        // Cleared so a later entry of the same session does not reuse the portal.
        s.PortalWaypoint = "";
        // Keep the position inside the enterable footprint of the chosen area.
        if (area.Walkmesh.HighestGround(position.X, position.Y) is { } at)
        {
            // The height is corrected only when it is more than 1.5 off the ground. For example, Z
            // 0 over ground at 3 becomes 3, while ground at 1 keeps 0. With no ground below, the
            // nearest walkable point is used; with neither, the position stands.
            if (MathF.Abs(at - position.Z) > 1.5f) position = position with { Z = at };
        }
        else if (area.Walkmesh.NearestWalkable(position) is { } nearest)
            position = nearest;
        // Registered before the TLK overrides and client-enter script, so both can address the
        // creature by id.
        World.Register(creature);
        // Every custom TLK entry set so far is sent to the joining player.
        foreach (var (id, text) in World.TlkOverrides)
            World.Output?.Notify("tlk-override", creature, new { Strref = id, Text = text }, creature);
        World.RunEvent(World.Module, "Mod_OnClientEntr",
            new EventContext().Set("Entering", creature.Id));
        // A plugin spawn override replaces every choice made above.
        if (PlayerPlugin.SpawnOverride(World, s, creature) is var (spawnArea, spawnPosition, spawnFacing))
        { area = spawnArea; position = spawnPosition; facing = spawnFacing; }
        // Items the module has just given fire their acquire events before the area is entered.
        World.Inventory.FireLoginAcquires(creature);
        // While _joining is this session, EnterArea holds back its PvP notice so it follows the
        // join message; the finally clears it even if entry throws.
        _joining = s;
        try { EnterArea(s, area, position, facing); }
        finally { _joining = null; }
        AnnouncePlayer(s, joined: true);
        // If the handshake staged the entry, CommitAreaEntry announces the area later instead.
        if (!s.IsAreaLoading && s.Area == area) AnnounceArea(s, area);
        // Bring the client up to date with the Dungeon Master state.
        World.System<DungeonMasterSystem>().NotifyState(s);
    }

    /// <summary>
    /// Looks for "&lt;name&gt;.bic" under localvault in the persistence root, then in the resource
    /// user root, taking the first file found. The name is the requested one or the configured
    /// default.
    /// </summary>
    private PcObject CreatePlayerCreature(HelloMessage hello)
    {
        PcObject c = null;
        string name = string.IsNullOrEmpty(hello.CharacterResRef) ? _options.DefaultCharacter : hello.CharacterResRef;
        if (!string.IsNullOrEmpty(name))
        {
            string path = new[] { World.System<PersistenceSystem>().UserRoot, World.Resources.Paths.UserRoot }
                .Select(root => Path.Combine(root, "localvault", name + ".bic"))
                .FirstOrDefault(File.Exists);
            if (path != null) c = World.Creatures.FromTemplate(Gff.Read(File.ReadAllBytes(path)));
        }
        if (c == null)
        {
            // Without a file, a basic creature is made: named after the player or "Player", one
            // level of class 4, and 10 hit points.
            c = new PcObject
            {
                Tag = "player",
                Name = new LocString(string.IsNullOrEmpty(hello.PlayerName) ? "Player" : hello.PlayerName),
                WalkRate = 2, RunRate = 4,
            };
            c.AppearanceType = _options.DefaultAppearance >= 0
                ? _options.DefaultAppearance : Math.Max(0, World.Resources.TwoDA("appearance").Find("RACE", "c_bugbeara"));
            c.Classes.Add(new CreatureClass { Class = 4, Level = 1 });
            c.CurrentHitPoints = c.MaxHitPoints = 10;
        }
        // Table speeds replace the rates set above for every new player creature.
        SetPlayerSpeeds(c);
        return c;
    }

    /// <summary>Applies the walk and run speeds from the first row of creaturespeed.2da.</summary>
    private void SetPlayerSpeeds(PcObject c)
    {
        // Row 0 of the table gives the rates; 2 and 4 are used when a value is missing.
        var speeds = World.Resources.TwoDA("creaturespeed");
        c.WalkRate = speeds.GetFloat(0, "WALKRATE", 2f);
        c.RunRate = speeds.GetFloat(0, "RUNRATE", 4f);
    }

    /// <summary>Where a new character stands in <paramref name="area"/>: the middle of the footprint, snapped
    /// onto the walkable ground nearest it.</summary>
    private static Vector3 SpawnPoint(Area area)
    {
        // The centre of the area, with 10 units per tile. For example, an 8 × 6 area gives (40,
        // 30).
        var centre = new Vector2(area.Width * 10 / 2f, area.Height * 10 / 2f);
        var best = new Vector3(centre, 0);
        float bestDistance = float.MaxValue;
        foreach (var t in area.Walkmesh.Triangles)
        {
            if (!t.Walkable) continue;
            var c = (t.A + t.B + t.C) / 3;
            float d = Vector2.Distance(new Vector2(c.X, c.Y), centre);
            // Keeps the walkable triangle whose centroid lies nearest the centre and has ground
            // under it. With no such triangle, the centre at height 0 is returned.
            if (d >= bestDistance || area.Walkmesh.GroundHeight(c.X, c.Y, c.Z) is not { }) continue;
            bestDistance = d;
            best = c;
        }
        return best;
    }

    /// <summary>Puts a player's creature in an area and tells everyone about it.</summary>
    public void EnterArea(PlayerSession s, Area area, Vector3 position, float facing,
        bool alreadyPlaced = false)
    {
        // Handshake clients are staged unless an entry is being committed or the creature was
        // already placed by the world.
        if (s.AreaReadyHandshake && !s.CommittingArea && !alreadyPlaced)
        { StageAreaEntry(s, area, position, facing, exact: false, enterEvent: true); return; }
        // Any staged entry is committed first, so it cannot complete later and override this one.
        SettleAreaEntry(s);
        bool changed = s.Area != area;
        // The client rebuilds a new area from scratch, so everything it knew of the old one is withdrawn.
        if (s.Area != null && !ReferenceEquals(s.Area, area))
        {
            foreach (var id in s.Known) s.Send(new DespawnMessage { ObjectId = id }.Write(), reliable: true);
            s.Known.Clear();
        }
        s.Area = area;
        World.System<CreatureVisibilityFeed>().Invalidate(s);
        // Perception starts over in the new area.
        if (s.Creature is { } pc && pc.Society.PerceptionArea != area.Id)
        {
            pc.Society.PerceptionArea = GameObject.InvalidId;
            pc.Society.NextPerception = -1;
        }
        // The NWNX area event wraps the area description: After runs once the description has been
        // sent.
        var changeEvent = NwnxSession.SendingArea(World, s.Creature, s.PlayerName + "/" + s.PublicKey, area);
        s.Send(area.Describe(World.Resources.Talk).Write(), reliable: true);
        changeEvent?.After();
        s.Send(Clock().Write(), reliable: true);
        // A creature the caller has already placed is not added a second time.
        if (!alreadyPlaced) World.AddToArea(s.Creature, area, position, facing);
        // Objects SendSpawn filters out — hidden, loading or not shown to clients — are skipped
        // here and picked up later by SyncConcealed or FlushUpdates.
        foreach (var o in area.Objects) SendSpawn(s, o);
        // The client is told which creature it controls.
        s.Send(new ControlObjectMessage { ObjectId = s.Creature.Id }.Write(), reliable: true);
        // The map exploration and HUD are resent for the new area.
        World.System<WelleDex.Game.WorldObjects.MapExploration>().Sync(s.Creature);
        World.System<WelleDex.Game.Players.HudFeed>().Resend(s.Creature);
        // The arriving creature is announced to anyone already present.
        foreach (var other in _sessions)
            if (!ReferenceEquals(other, s) && other.Area == area) SendSpawn(other, s.Creature);
        // The PvP notice is sent only on a real area change, and not during joining, where
        // EnterWorld sends it after the join message.
        if (changed && !ReferenceEquals(_joining, s)) AnnounceArea(s, area);
    }

    /// <summary>Announces a player's arrival or departure to every other player.</summary>
    private void AnnouncePlayer(PlayerSession s, bool joined)
    {
        // Dungeon Masters and players each have their own switch for join and leave messages.
        if (!Admin.Enabled(s.IsDM ? 17 : 28)) return;
        // Four TLK entries cover join and leave, for DMs and for players. "<PlayerName>" in the
        // text is replaced, and a full stop is appended.
        uint id = (uint)(joined ? s.IsDM ? 6611 : 6610 : s.IsDM ? 6613 : 6612);
        string text = World.Resources.TlkString(id).Replace("<PlayerName>", s.PlayerName) + ".";
        var message = new ChatMessage { Channel = ChatChannel.Server, Text = text }.Write();
        // A join reaches every in-game session including the joiner. A leave reaches everyone
        // else.
        foreach (var other in _sessions) if (other.Creature != null && (joined || !ReferenceEquals(other, s))) other.Send(message, reliable: true);
    }

    /// <summary>Tells a player the PvP setting of the area it has entered, matching the server chat line the engine
    /// sends. Dungeon Masters are not told.</summary>
    internal void AnnounceArea(PlayerSession s, Area area)
    {
        if (s.Creature == null || s.IsDM) return;
        // Full and None each have their own line; any other setting uses the third.
        uint id = World.AreaPvp(area) switch
        {
            PvpSetting.Full => 8013u, PvpSetting.None => 8015u, _ => 8014u,
        };
        s.Send(new ChatMessage { Channel = ChatChannel.Server,
            Text = "[Server] " + World.Resources.TlkString(id) }.Write(), reliable: true);
    }

    /// <summary>
    /// Only these kinds are ever spawned to clients; of triggers, only type 1.
    /// </summary>
    private static bool IsVisibleKind(GameObject o) => o is PcObject or Placeable or WelleDex.Game.Objects.Door or WelleDex.Game.Objects.Item or Sound
        || o is Trigger { TriggerType: 1 };

    /// <summary>Whether a player perceives an object in its own area, as far as the server's visibility rules go.</summary>
    public static bool Perceives(World world, PcObject player, GameObject o)
        => o.Area != null && o.Area == player.Area
           && (world.Output is not GameServer server || player.Player is not { } session || !server.HiddenFrom(session, o));

    /// <summary>Whether an object is hidden from a player: scripted visibility overrides decide first, then
    /// Dungeon Master invisibility and concealment.</summary>
    private bool HiddenFrom(PlayerSession s, GameObject o)
    {
        // Scripted overrides apply whenever any exist and the object is not the viewer's own
        // creature. A non-null answer decides on its own.
        if (Visibility.Any && s.Creature != o
            && Visibility.Hidden(s.Creature?.Id ?? GameObject.InvalidId, s.IsDM, o.Id) is { } ledger)
            return ledger;
        // A DM-undetectable creature is visible only to Dungeon Masters and to the session that
        // owns it as DM. Other creatures fall to concealment; non-creatures are never hidden here.
        return o is PcObject { IsDMUndetectable: true } target
            ? !s.IsDM && target.DMOwner != s
            : o is PcObject t && ConcealedFrom(s, t);
    }

    /// <summary>Whether a concealed creature is hidden from a player: never from a Dungeon Master or from a viewer
    /// that always perceives it, and otherwise only while the player's creature has neither seen nor heard it.</summary>
    private bool ConcealedFrom(PlayerSession s, PcObject t)
    {
        // Never hidden from a DM, from a session without a creature, from itself, or when the
        // target is dead or not concealed.
        if (s.IsDM || s.Creature is not { } viewer || viewer == t || !Concealed(t) || t.IsDead)
            return false;
        if (viewer.Area == null || viewer.Area != t.Area) return false;
        // Skills that let the viewer always perceive the target override concealment.
        if (World.System<WelleDex.Game.Skills.SkillSystem>()
            .AlwaysPerceives(viewer, t)) return false;
        // Until perception has run in the viewer's current area, every concealed creature stays
        // hidden.
        if (viewer.Society.PerceptionArea != viewer.Area.Id) return true;
        // Once perception has run, it is enough for the viewer to have seen or heard the target.
        return !viewer.Society.Seen.Contains(t.Id)
            && !viewer.Society.Heard.Contains(t.Id);
    }

    /// <summary>Whether a creature is in stealth mode or under an invisibility or sanctuary-like effect.</summary>
    private static bool Concealed(PcObject t)
    {
        // Stealth mode, or any effect of the listed types, counts as concealment.
        if (t.StealthMode) return true;
        foreach (var e in PerceptionSystem.Effects(t))
            if (e.Type is 56 or 57 or 58 or 63 or 81) return true;
        return false;
    }

    /// <summary>Keeps a player's picture of an area in step with concealment: a creature turns invisible, or comes
    /// back into view, without any change to its own position to trigger it.</summary>
    private void SyncConcealed()
    {
        // Runs every tick for every non-DM session with a creature and an area. For each creature
        // in that area, it compares HiddenFrom with the Known set.
        foreach (var session in _sessions)
        {
            var area = session.Area;
            if (area == null || session.Creature == null || session.IsDM) continue;
            foreach (var other in area.Objects)
            {
                if (other is not Creature o || o.IsDestroyed || o == session.Creature)
                    continue;
                // A creature whose own player is still loading an area is not shown yet.
                if (o.Player?.IsAreaLoading == true) continue;
                bool hidden = HiddenFrom(session, o);
                // Hidden and known means a despawn. Visible and unknown means a spawn. Anything
                // else is already in step.
                if (hidden && session.Known.Remove(o.Id))
                    session.Send(new DespawnMessage { ObjectId = o.Id }.Write(), reliable: true);
                else if (!hidden && !session.Known.Contains(o.Id)) SendSpawn(session, o);
            }
        }
    }

    /// <summary>Tells one player about an object, once.</summary>
    private void SendSpawn(PlayerSession s, GameObject o, long skipVisualId = 0)
    {
        // Another player's creature is not shown while its own player is loading an area. A
        // loading player is still shown its own creature.
        if (o is PcObject opc && opc.Player is { } occupant && occupant.IsAreaLoading && s.Creature != opc) return;
        // Known.Add returns false when the id was already sent, which makes every later call for
        // the same object a no-op until it is despawned.
        if (!IsVisibleKind(o) || HiddenFrom(s, o) || !s.Known.Add(o.Id)) return;
        var spawn = BuildSpawn(o);
        // The first fingerprint is recorded so CheckAppearance does not resend the same look
        // straight away; TryAdd keeps an existing entry.
        if (o is PcObject) _looks.TryAdd(o.Id, AppearanceKey(spawn.Appearance));
        // The portrait rides with the appearance, so a disguise for this viewer covers both.
        var name = spawn.Portrait;
        // A per-viewer disguise can replace both the appearance and, through ref, the portrait.
        var disguised = AppearancePlugin.ForViewer(World, s.Creature, o, spawn.Appearance, ref name);
        if (disguised != null) { spawn.Appearance = disguised; spawn.Portrait = name; }
        s.Send(spawn.Write(), reliable: true);
        // The mouse cursor and highlight colour are sent only when set to zero or more.
        if (o.MouseCursor >= 0) s.Send(new NotifyMessage { Kind = "mouse-cursor", Subject = o.Id,
            Json = System.Text.Json.JsonSerializer.Serialize(new { Cursor = o.MouseCursor }, System.Text.Json.JsonSerializerOptions.Web) }.Write(), reliable: true);
        if (o is PcObject { HiliteColor: >= 0 } hiliting) s.Send(new NotifyMessage { Kind = "hilite-color", Subject = o.Id,
            Json = System.Text.Json.JsonSerializer.Serialize(new { Color = hiliting.HiliteColor }, System.Text.Json.JsonSerializerOptions.Web) }.Write(), reliable: true);
        if (o.Effects.Count > 0)
            // Replay the visuals of lasting effects, so a client that arrives later still sees them; a visual that is
            // about to be sent on its own is skipped.
            foreach (var (kind, body) in World.System<EffectSystem>().LastingVisuals(o))
            {
                // Each lasting visual's body is serialized to read its "id". The one matching
                // skipVisualId is left out, because Notify sends that visual right after this
                // spawn.
                if (skipVisualId != 0 && System.Text.Json.JsonSerializer.SerializeToElement(body, System.Text.Json.JsonSerializerOptions.Web).GetProperty("id").GetInt64() == skipVisualId) continue;
                s.Send(new NotifyMessage { Kind = kind, Subject = o.Id,
                    Json = System.Text.Json.JsonSerializer.Serialize(body, System.Text.Json.JsonSerializerOptions.Web) }.Write(), reliable: true);
            }
    }

    /// <summary>The way an object is shown facing: whichever way a conversation has turned it, or its own facing.</summary>
    private float ShownFacing(GameObject o) => Convo.ShownFacing(o) is { } refaced ? refaced : o.Facing;

    /// <summary>Resolved once per world.</summary>
    private WelleDex.Game.Players.VisibilityOverrides Visibility
    {
        get
        {
            // The cached system is tied to the world it came from; after a world swap the
            // reference differs, so it is resolved again.
            if (!ReferenceEquals(_visibilityWorld, World))
            {
                _visibility = World.System<WelleDex.Game.Players.VisibilityOverrides>();
                _visibilityWorld = World;
            }
            return _visibility;
        }
    }
    private WelleDex.Game.Players.VisibilityOverrides _visibility;
    private World _visibilityWorld;

    private WelleDex.Game.Conversations.ConversationService Convo
    {
        get
        {
            // Cached per world like Visibility.
            if (!ReferenceEquals(_convoWorld, World))
            {
                _convo = World.System<WelleDex.Game.Conversations.ConversationService>();
                _convoWorld = World;
            }
            return _convo;
        }
    }
    private WelleDex.Game.Conversations.ConversationService _convo;
    private World _convoWorld;

    /// <summary>Extra status bits a connected client cannot derive from the
    /// creature data it already has.</summary>
    private ObjectFlags ConditionFlags(WelleDex.Game.Objects.Creature c)
    {
        // Builds flags from effects. The switch maps each effect type to a flag. Type 98 also sets
        // IsNotFacingMe when its living creator, in the same area, lies behind the creature's
        // facing.
        ObjectFlags extra = 0;
        foreach (var e in c.Effects)
        {
            // The dot product of the facing direction with the direction to the creator is
            // negative when the creator is behind. For example, facing 0 (along +X) with the
            // creator 5 units toward -X gives cos 0 × -5 = -5, so the flag is set.
            bool facingAway = e.Type == 98 && World.Get(e.Creator) is { } source && source != c
                && source.Area == c.Area
                && MathF.Cos(c.Facing) * (source.Position.X - c.Position.X) + MathF.Sin(c.Facing) * (source.Position.Y - c.Position.Y) < 0;
            if (facingAway) extra |= ObjectFlags.IsNotFacingMe;
            extra |= e.Type switch
            {
                30 => ObjectFlags.Confused,
                98 => ObjectFlags.Cowering,
                27 => ObjectFlags.Dazed,
                79 => ObjectFlags.Tornado,
                29 => ObjectFlags.Frightened,
                56 or 57 or 63 or 81 => ObjectFlags.Invisible,
                58 or 67 => ObjectFlags.Hidden,
                _ => 0,
            };
        }
        return extra;
    }

    /// <summary>Flattens a simulation object into the snapshot sent to clients.</summary>
    private SpawnMessage BuildSpawn(GameObject o)
    {
        // Fills the fields every kind shares, then adds appearance, flags and extra data by kind.
        // An object of any other kind keeps only the shared fields.
        var spawn = new SpawnMessage
        {
            ObjectId = o.Id, Tag = o.Tag, Name = o.Name.Resolve(World.Resources.Talk),
            Position = o.Position, Facing = ShownFacing(o),
        };
        switch (o)
        {
            case PcObject c:
                spawn.Kind = ObjectKind.Creature;
                spawn.Appearance = new Appearance
                {
                    Type = c.AppearanceType, Gender = c.Gender, Phenotype = c.Phenotype,
                    BodyParts = c.BodyParts, Colors = c.Colors,
                    Tail = c.Tail, Wings = c.Wings,
                    // Render the item equipped in each slot, not just the id.
                    Equipment = c.Equipment.Select(kv => ItemFactory.Visual(kv.Key, kv.Value)).ToList(),
                };
                spawn.WalkSpeed = c.WalkRate; spawn.RunSpeed = c.RunRate;
                spawn.Portrait = Portraits.Display(World, c);
                // A dead creature stays selectable only if marked SelectableWhenDead or if it has
                // corpse loot. Lootable follows that loot. Condition flags are added only while it
                // lives.
                spawn.Flags = (c.IsDead && !c.SelectableWhenDead && World.System<CorpseSystem>().LootFor(c) == null ? 0 : ObjectFlags.Selectable)
                    | (World.System<CorpseSystem>().LootFor(c) != null ? ObjectFlags.Lootable : 0)
                    | (c.IsDead ? ObjectFlags.Dead : 0)
                    | (Convo.IsInConversation(c) ? ObjectFlags.Talking : 0)
                    | (c.IsDead ? 0 : ConditionFlags(c))
                    | (c.IsDying ? ObjectFlags.Bleeding : 0);
                break;
            case Placeable p:
            {
                spawn.Kind = ObjectKind.Placeable;
                spawn.Appearance = new Appearance { Type = p.Appearance };
                // The template's AnimationState marks the placeable open at 1, dead at 3 and
                // destroyed at 4.
                int placeableState = (int)p.Template.GetInt("AnimationState");
                spawn.Flags = (p.Static ? ObjectFlags.Static : 0)
                    | (p.Useable ? ObjectFlags.Selectable | ObjectFlags.Useable : 0)
                    | (p.IsOpen || placeableState == 1 ? ObjectFlags.Open : 0)
                    | (placeableState == 4 ? ObjectFlags.Destroyed : 0)
                    | (placeableState == 3 ? ObjectFlags.Dead : 0);
                break;
            }
            case WelleDex.Game.Objects.Door d:
                spawn.Kind = ObjectKind.Door;
                spawn.Appearance = new Appearance { Type = d.Appearance, GenericDoorType = d.GenericType };
                // A door counts as a transition when it is one or has an OnClick script.
                // OpenedSide 2 and Broken add their own flags.
                spawn.Flags = ObjectFlags.Selectable | (d.IsOpen ? ObjectFlags.Open : 0)
                    | (d.Locked ? ObjectFlags.Locked : 0)
                    | (d.IsTransition || d.Script("OnClick").Length > 0
                        ? ObjectFlags.Transition : 0)
                    | (d.OpenedSide == 2 ? ObjectFlags.OpenSide2 : 0)
                    | (d.Broken ? ObjectFlags.Dead : 0);
                break;
            case WelleDex.Game.Objects.Item item:
                spawn.Kind = ObjectKind.Item;
                // An item on the ground is drawn as its base item, with its visual in slot 0.
                spawn.Appearance = new Appearance { Type = item.BaseItem, Equipment = { ItemFactory.Visual(0, item) } };
                spawn.Flags = ObjectFlags.Selectable;
                break;
            case Trigger t:
                spawn.Kind = ObjectKind.Trigger;
                // A trigger is selectable only when TransitionService resolves a target for it.
                spawn.Flags = TransitionService.ResolveTarget(World, t) != null
                    ? ObjectFlags.Selectable | ObjectFlags.Transition : 0;
                // Points are sent relative to the trigger's position. For example, vertex (12,5,0)
                // at position (10,5,0) becomes [2,0,0].
                spawn.Extra = System.Text.Json.JsonSerializer.Serialize(new
                { Points = t.Geometry.Select(v => new[] { v.X - o.Position.X, v.Y - o.Position.Y, v.Z - o.Position.Z }) }, System.Text.Json.JsonSerializerOptions.Web);
                break;
            case Sound s:
                spawn.Kind = ObjectKind.Sound;
                var sound = s.Template;
                // Sound playback settings are read from the sound's template, alongside its live
                // properties.
                spawn.Extra = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Sounds = s.Sounds, s.Active, s.Continuous, s.Looping, s.Positional,
                    Random = sound.GetInt("Random") != 0, RandomPosition = sound.GetInt("RandomPosition") != 0,
                    RangeX = sound.GetFloat("RandomRangeX"), RangeY = sound.GetFloat("RandomRangeY"),
                    Elevation = sound.GetFloat("Elevation"),
                    Interval = (int)sound.GetInt("Interval"), IntervalVariation = (int)sound.GetInt("IntervalVrtn"),
                    PitchVariation = sound.GetFloat("PitchVariation"),
                    s.Volume, VolumeVariation = (int)sound.GetInt("VolumeVrtn"),
                    s.MinDistance, s.MaxDistance, Times = (int)sound.GetInt("Times", 3), Hours = (uint)sound.GetInt("Hours"),
                }, System.Text.Json.JsonSerializerOptions.Web);
                break;
        }
        return spawn;
    }

    /// <summary>Sends a creature's current appearance to its clients if anything has changed since last sent.</summary>
    private void CheckAppearance(PcObject c, SpawnMessage spawn)
    {
        // An unchanged fingerprint means no message. Otherwise the new one is stored and every
        // relevant session is told.
        var key = AppearanceKey(spawn.Appearance);
        if (_looks.TryGetValue(c.Id, out var previous) && previous == key) return;
        _looks[c.Id] = key;
        byte[] built = null;
        foreach (var s in _sessions)
        {
            // Sessions in other areas are skipped, unless the creature has no area, in which case
            // everyone is told.
            if (c.Area != null && s.Area != c.Area) continue;
            var portrait = spawn.Portrait;
            var disguised = AppearancePlugin.ForViewer(World, s.Creature, c, spawn.Appearance, ref portrait);
            // The undisguised message is built once and shared. A viewer with a disguise gets its
            // own message.
            s.Send(disguised is null
                ? built ??= new AppearanceMessage { ObjectId = c.Id, Appearance = spawn.Appearance }.Write()
                : new AppearanceMessage { ObjectId = c.Id, Appearance = disguised }.Write(), reliable: true);
        }
    }

    /// <summary>A stable appearance fingerprint for telling a change apart from ordinary object updates.</summary>
    private static string AppearanceKey(Appearance appearance)
    {
        // Hashes the appearance exactly as it would be written to clients, so equal keys mean
        // equal bytes on the wire.
        var w = new MessageWriter(MessageType.Appearance);
        appearance.Write(w);
        return Convert.ToBase64String(SHA1.HashData(w.ToArray()));
    }

    /// <summary>Sends every changed object snapshot to players present in its area.</summary>
    private void FlushUpdates()
    {
        foreach (var o in _dirty)
        {
            // Destroyed objects were already despawned by OnRemoved.
            if (o.IsDestroyed) continue;
            // An object that is now elsewhere, or in no area at all, is withdrawn from the players of the area it has left.
            foreach (var away in _sessions) if (away.Area != o.Area && !ReferenceEquals(away.Creature, o) && away.Known.Remove(o.Id))
                away.Send(new DespawnMessage { ObjectId = o.Id }.Write(), reliable: true);
            if (o.Area == null) continue;
            // With nobody in the object's area, no snapshot is built.
            bool anyoneInArea = _sessions.Any(s => s.Area == o.Area);
            if (!anyoneInArea) continue;
            var spawn = BuildSpawn(o);
            // Every changed creature is queued for an appearance check, run at the end of this
            // method.
            if (o is PcObject) _pendingLooks.Add(o.Id);
            // Creatures carry movement data. The footstep type comes from the override when it is
            // zero or more, otherwise from the appearance.2da FOOTSTEPTYPE column, defaulting to
            // -1.
            var update = o is PcObject up
                ? new UpdateMessage { ObjectId = up.Id, Position = up.Position, Facing = spawn.Facing,
                    Speed = up.Speed, Mode = up.Mode, InCombat = up.InCombat, Flags = spawn.Flags,
                    Surface = up.Area?.Walkmesh.SurfaceAt(up.Position) ?? 0,
                    FootstepType = up.FootstepOverride >= 0 ? up.FootstepOverride
                        : World.Resources.TwoDA("appearance").GetInt(up.AppearanceType, "FOOTSTEPTYPE", -1) }
                : new UpdateMessage { ObjectId = o.Id, Position = o.Position, Facing = spawn.Facing,
                    Flags = spawn.Flags };
            // Built once and shared. Updates go unreliably because a later one supersedes a lost
            // one; spawns and despawns stay reliable.
            byte[] built = null;
            foreach (var s in _sessions)
            {
                if (s.Area != o.Area) continue;
                if (HiddenFrom(s, o))
                {
                    if (s.Known.Remove(o.Id)) s.Send(new DespawnMessage { ObjectId = o.Id }.Write(), reliable: true);
                }
                else if (!s.Known.Contains(o.Id)) SendSpawn(s, o);
                else s.Send(built ??= update.Write(), reliable: false);
            }
        }
        // Cleared after sending. Changes reported while sending wait for the next flush.
        _dirty.Clear();
        // Walks a copy because ids are removed inside the loop. Ids of creatures that are gone or
        // have no area are dropped.
        foreach (uint id in _pendingLooks.ToArray())
        {
            if (World.Get<PcObject>(id) is not { Area: not null } c) { _pendingLooks.Remove(id); continue; }
            // At most one check per second per creature. For example, changes at World.Time 10.2
            // and 10.5 are checked at 10.2; the second waits in the pending set until 11.2.
            if (World.Time < _nextLookCheck.GetValueOrDefault(id)) continue;
            _nextLookCheck[id] = World.Time + 1.0;
            _pendingLooks.Remove(id);
            CheckAppearance(c, BuildSpawn(c));
        }
    }

    /// <summary>
    /// Called for world removals and by StageAreaEntry. It forgets the object's appearance records
    /// and despawns it from every client that knew it.
    /// </summary>
    private void OnRemoved(GameObject o)
    {
        _looks.Remove(o.Id);
        _nextLookCheck.Remove(o.Id);
        _pendingLooks.Remove(o.Id);
        foreach (var s in _sessions) if (s.Known.Remove(o.Id))
            s.Send(new DespawnMessage { ObjectId = o.Id, DecayingCorpse = o is PcObject { } removed
                && o.IsDestroyed && removed.IsDead }.Write(), reliable: true);
    }

    /// <summary>
    /// A null area sends to every session, including those not yet in an area.
    /// </summary>
    private void Broadcast(Area area, byte[] message)
    {
        foreach (var s in _sessions)
            if (area == null || s.Area == area) s.Send(message, reliable: true);
    }

    /// <summary>
    /// Tears down a closed session. The NWNX disconnect scope is disposed when the method returns,
    /// after all the cleanup below.
    /// </summary>
    private void Disconnect(PlayerSession s)
    {
        var outcome = NwnxSession.Disconnecting(World, s.Creature, s.PlayerName, s.PublicKey);
        using var after = new NwnxEvent.AfterScope(outcome);
        // Announced before removal, though the leaving session is excluded from its own leave
        // message anyway.
        if (s.Creature != null) AnnouncePlayer(s, joined: false);
        _sessions.Remove(s);
        Content?.Forget(s);
        World.System<FamiliarPossession>().Release(s);
        World.System<WelleDex.Game.DungeonMaster.DungeonMasterSystem>().BeforeDisconnect(s);
        if (s.Creature != null)
        {
            // The client-leave script runs while the creature still exists, before any export and
            // destruction.
            World.RunEvent(World.Module, "Mod_OnClientLeav",
                new EventContext().Set("Exiting", s.Creature.Id));
            // Exported only for non-DM players under server vault with character selection, and
            // only when a boot did not ask to skip the save.
            if (_options.Vault == VaultMode.Server && _options.CharacterSelection && !s.IsDM && !s.SkipVaultSave)
            {
                try { ServerVault.Export(World, s.Creature); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Console.WriteLine($"[server] saving {s.PlayerName}'s character failed: {ex.Message}"); }
            }
            World.Destroy(s.Creature);
        }
    }

    /// <summary>
    /// Volumes 3 and 4 are never sent as chat; only society listeners hear them. Volume 2 reaches
    /// every session, and other volumes reach those within hearing distance.
    /// </summary>
    public void Speak(GameObject speaker, string text, int volume)
    {
        if (volume is 3 or 4)
        { SocietyService.OnSpeech(World, speaker, text, volume); return; }
        var bytes = new ChatMessage
        {
            Speaker = speaker.Id,
            Channel = volume switch { 1 => ChatChannel.Whisper, 2 => ChatChannel.Shout, _ => ChatChannel.Talk },
            SpeakerName = speaker.Name.Resolve(World.Resources.Talk), Text = text,
        }.Write();
        if (volume == 2) Broadcast(null, bytes);
        else BroadcastHeard(speaker, volume, bytes);
        SocietyService.OnSpeech(World, speaker, text, volume);
    }

    private void BroadcastHeard(GameObject speaker, int volume, byte[] message, bool dm = false)
    {
        // The plugin's channel is whisper for volume 1 and talk for anything else, with DM speech
        // kept apart.
        int channel = ChatPlugin.Channel(volume == 1 ? 1 : 0, dm);
        // A session hears when its creature shares the speaker's area and is the speaker or within
        // the plugin's hearing distance. Distance is measured from the controlled creature, while
        // the range rule is looked up for the player creature when there is one.
        foreach (var s in _sessions)
            if (s.Area == speaker.Area && s.Area != null
                && s.Creature is { } hearer
                && (ReferenceEquals(hearer, speaker) || Vector3.Distance(hearer.Position, speaker.Position)
                    <= ChatPlugin.HearingDistance(World, s.PlayerCreature ?? hearer, channel)))
                    s.Send(message, reliable: true);
    }

    public void PlayAnimation(GameObject o, int animation, float speed, float duration)
    {
        var (name, gesture) = Animations.Name(animation);
        // An animation without a name is not sent.
        if (name.Length == 0) return;
        // For animation numbers 100 to 199, the duration is sent as 0.
        if (animation is >= 100 and < 200) duration = 0;
        Broadcast(o.Area, new PlayAnimationMessage { ObjectId = o.Id, Animation = name,
            Speed = speed, Duration = duration, Gesture = gesture }.Write());
    }

    /// <summary>Forwards a world notification to the clients that it concerns.</summary>
    public void Notify(string kind, GameObject subject, object data, PcObject player = null)
    {
        // Drawing equipment changes how a creature looks, so its appearance is checked again without waiting.
        if (kind == "equipment-draw" && subject is PcObject drawn)
        {
            // The rate-limit entry is removed so the next flush checks the appearance at once.
            _nextLookCheck.Remove(drawn.Id);
            _pendingLooks.Add(drawn.Id);
        }
        string json = System.Text.Json.JsonSerializer.Serialize(data, System.Text.Json.JsonSerializerOptions.Web);
        var msg = new NotifyMessage { Kind = kind, Subject = subject?.Id ?? GameObject.InvalidId, Json = json }.Write();
        // A notice about the player themselves goes straight to their session, with no visibility
        // or area checks.
        if (player != null && subject == player) { player.Player?.Send(msg, reliable: true); return; }
        var area = subject as Area ?? subject?.Area;
        void Deliver(PlayerSession session, bool playerControl = false)
        {
            // A notice about a visible object goes only to players who may see it, and only within its area unless
            // the notice is one addressed to its player wherever the object stands.
            if (subject is not null && !subject.IsDestroyed && subject.Area is not null && IsVisibleKind(subject))
            {
                // A visible object's notice is withheld from players it is hidden from.
                if (HiddenFrom(session, subject)) return;
                bool here = session.Area == subject.Area;
                if (!here && !playerControl) return;
                if (here && !session.Known.Contains(subject.Id))
                {
                    // An object the client has not been shown yet is spawned first, leaving out the visual this
                    // notice is itself about.
                    long spawnsFirst = 0;
                    // For "vfx" and "beam" notices, the visual's id is read from the payload so
                    // the spawn does not send that visual twice.
                    if (kind is "vfx" or "beam")
                    {
                        using var document = System.Text.Json.JsonDocument.Parse(json);
                        if (document.RootElement.TryGetProperty("id", out var visualId)) spawnsFirst = visualId.GetInt64();
                    }
                    SendSpawn(session, subject, spawnsFirst);
                }
            }
            session.Send(msg, reliable: true);
        }
        // A notice addressed to a player about another subject goes only to that player. The
        // listed kinds reach them even when the subject is in another area.
        if (player != null)
        {
            if (player.Player is { } target)
                Deliver(target, kind is "container-close" or "store-close" or "examine" or "dm-examine" or "item-identified");
            return;
        }
        // Unaddressed notices go to everyone in the subject's area, or to every session when there
        // is no area.
        foreach (var session in _sessions)
            if (area == null || session.Area == area) Deliver(session);
    }

    /// <summary>
    /// Sends as feedback kind 11, so the feedback plugin can hide it.
    /// </summary>
    public void SendMessage(WelleDex.Game.Objects.Creature pc, string text)
        => SendFeedback(pc, text, 11);

    /// <summary>Sends feedback to the player controlling a creature, unless a feedback plugin hides it.</summary>
    public void SendFeedback(PcObject pc, string text, int kind, int message = -1)
    {
        if (FeedbackPlugin.Hides(World, pc, kind, message)) return;
        // Goes to whichever session FamiliarPossession.SessionOf finds for the creature; none
        // means nothing is sent.
        FamiliarPossession.SessionOf(pc)?.Send(new ChatMessage
        { Channel = ChatChannel.Server, Text = text }.Write(), reliable: true);
    }

    /// <summary>How near a creature its faction members must stand to see its floating text.</summary>
    public const float FloatingTextFactionRange = 30f;
    /// <summary>
    /// Without toFaction, only the creature's own session sees the text. With it, same-faction
    /// creatures in the same area within 30 units also see it. For example, a member 25 units away
    /// sees the text and one 35 units away does not.
    /// </summary>
    public void FloatingText(PcObject over, string text, bool toFaction)
    {
        var everyone = new ChatMessage { Speaker = over.Id, Channel = ChatChannel.Server, SpeakerName = "", Text = text }.Write();
        var sender = FamiliarPossession.SessionOf(over);
        if (!toFaction) { sender?.Send(everyone, reliable: true); return; }
        foreach (var session in _sessions)
            if (session == sender || session.Creature is { } member && member.Area == over.Area
                && member.Area is not null && member.Faction == over.Faction
                && Vector3.Distance(member.Position, over.Position) <= FloatingTextFactionRange)
                session.Send(everyone, reliable: true);
    }

    /// <summary>Finds an installed module archive (.mod, or .nwm for single-area
    /// modules) by name under the user, current module or game module folders.</summary>
    private string FindModule(string name)
    {
        // Names with path separators, "..", or invalid file-name characters find nothing.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\')
            || name.Contains("..") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var paths = World.Resources.Paths;
        // Folders are searched in this order: user modules, the current module's folder, then the
        // game's nwm and mod folders. A missing module path is skipped, and duplicate folders are
        // ignored case-insensitively.
        string[] folders = [Path.Combine(paths.UserRoot, "modules"),
            _options.ModulePath is { } modulePath ? Path.GetDirectoryName(Path.GetFullPath(modulePath)) : null,
            Path.Combine(paths.GameRoot, "data", "nwm"),
            Path.Combine(paths.GameRoot, "data", "mod")];
        // A name with an extension is tried as given; without one, .mod is tried before .nwm.
        foreach (var folder in folders.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var ext in Path.HasExtension(name) ? new[] { "" } : new[] { ".mod", ".nwm" })
                if (GamePaths.Find(folder, name + ext) is { } path) return path;
        return null;
    }

    /// <summary>Replaces the server's module at run time: installs the named module
    /// archive (an .mod, or .nwm for single-area modules), lets the connected
    /// players carry their current characters across, and continues the run there. Called from <see cref="Tick"/>
    /// once a script has asked for it, so no script is running.</summary>
    private void StartModule(string name)
    {
        // Everything before ResetWorld only prepares the new world. A failure there leaves the old
        // world running and its players untouched. The catch filter only applies while World is
        // not yet the new world, so a failure after the swap is not caught here.
        var old = World;
        World next = null;
        ResMan property = null;
        try
        {
            string path = FindModule(name) ?? throw new FileNotFoundException("Module not found.");
            // Only sessions with a creature carry a character across.
            var transfer = _sessions.Where(s => s.Creature != null)
                .Select(s =>
                {
                    // The creature being played: the player's own, or the avatar a Dungeon Master is piloting.
                    var pc = s.IsDM ? old.System<DungeonMasterSystem>().Avatar(s) ?? s.Creature : s.PlayerCreature;
                    // Local variables stay behind.
                    var gff = ObjectSerializer.CreatureGff(old, pc, uint.MaxValue, true);
                    // The saved creature's VarTable is emptied before transfer.
                    gff.SetList("VarTable", new());
                    return (Session: s, Gff: gff, VaultFile: pc.VaultFile);
                }).ToList();
            // Switching with no player characters is refused, and the old module keeps running.
            if (transfer.Count == 0) throw new InvalidOperationException("No player characters to transfer.");
            property = ResMan.ForModule(old.Resources.Paths, path);
            // Difficulty, persistence root and script settings (including the log) carry over from
            // the old world.
            next = new World(property) { GameDifficulty = old.GameDifficulty };
            next.System<PersistenceSystem>().RootOverride = old.System<PersistenceSystem>().RootOverride;
            if (old.Scripts != null) { next.EnableScripts(); next.Scripts.Log = old.Scripts.Log; }
            next.LoadModule();
            // A module without a usable entry area is rejected before anything changes for
            // players.
            if (next.FindArea(next.Module.EntryArea) == null)
                throw new InvalidDataException("Module has no valid entry area.");
            var creatures = transfer.Select(t => (t.Session, Creature: next.Creatures.FromTemplate(t.Gff),
                t.VaultFile)).ToList();
            // The new content server is built before the swap, so a failure here still leaves the
            // old one in place.
            var content = _options.ServeContent ? new ContentServer(next) : null;
            // On the old world, each player's NUI windows are closed, conversation ended, pause
            // lifted and cutscene mode ended, so the client carries none of them into the new
            // module.
            foreach (var client in _sessions)
            {
                if (client.Creature is not { } player) continue;
                foreach (var window in old.System<NuiService>().Windows(player).ToList())
                    old.Output?.Notify("nui-close", player, new { Token = window.Token }, player);
                client.Send(new DialogMessage { Ended = true }.Write(), reliable: true);
                old.Output?.Notify("pause", player, new { State = 0 }, player);
                old.Output?.Notify("cutscene", player, new { Enabled = false, LeftClick = false }, player);
            }
            // Ownership of the new module's resources changes here; until then the catch below disposes them.
            var staleProperty = _ownedModuleResources;
            // From here on the new world is current.
            ResetWorld(next);
            _ownedModuleResources = property;
            Content = content;
            _options.ModulePath = path;
            _options.StartArea = null;
            _exportTimer = 0;
            // Every client is welcomed again with the new module's name, TLK, haks and files.
            foreach (var client in _sessions)
                client.Send(new WelcomeMessage { ModuleName = next.Module.Name.Resolve(next.Resources.Talk),
                    CustomTlk = next.Module.Ifo.GetString("Mod_CustomTlk", ""), Haks = ResMan.ModuleHaks(next.Module.Ifo).ToList(), Files = Content?.Files.ToList() ?? new() }.Write(),
                    reliable: true);
            // Each transferred creature enters the new world through the same path as a fresh
            // log-in, keeping its vault file.
            foreach (var (s, pc, vaultFile) in creatures)
            {
                pc.VaultFile = vaultFile;
                SetPlayerSpeeds(pc);
                // EnterWorld positions the creature and announces it; the
                // player keeps their stats and inventory from the old module.
                EnterWorld(s, pc);
            }
            // The old world's persistence and the previous module's resources are released only
            // after every player has entered.
            old.System<PersistenceSystem>().Dispose();
            staleProperty?.Dispose();
        }
        catch (Exception ex) when (!ReferenceEquals(World, next))
        {
            // The half-built world's persistence and its resources are released; the old world
            // keeps running.
            if (next != null && !ReferenceEquals(World, next)) next.System<PersistenceSystem>().Dispose();
            property?.Dispose();
            Console.WriteLine($"[server] StartNewModule({name}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Seconds of server running time, summed from each Tick's dt.
    /// </summary>
    private double _running;
    /// <summary>
    /// Seconds since the last periodic vault export.
    /// </summary>
    private float _exportTimer;
    /// <summary>
    /// The session EnterWorld is placing, so EnterArea leaves its area announcement to EnterWorld.
    /// </summary>
    private PlayerSession _joining;
}
