using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.CharListMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.ChatMessages;
using static WelleDex.Net.Nwn.Messages.GuiQuickbarMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.LoginMessages;
using static WelleDex.Net.Nwn.Messages.DeviceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.MapPinMessages;
using static WelleDex.Net.Nwn.Messages.ModuleMessages;
using static WelleDex.Net.Nwn.Messages.ServerStatusMessages;
using WelleDex.Net.Nwn.Session;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>The 1.69 protocol behind the browser client's byte contract: the browser client connects
/// as it would to any relay, and the bridge translates each direction.</summary>
public sealed class NwnBridgeConnection : IConnection, IConnectionStatus
{
    private static int _nextId;
    private readonly NwnBridgeOptions _options;
    private readonly INwnBridgeData _data;
    private readonly ConcurrentQueue<byte[]> _toClient = new();
    private readonly NwnWorldMirror _world;
    private readonly NwnAbilities _abilities;
    private readonly NwnInventory _inventory;
    private readonly NwnDialog _dialog;
    private readonly NwnCombat _combat;
    private readonly NwnPresentation _presentation;
    private readonly NwnRules _rules;
    private readonly NwnProgression _progression;
    private readonly NwnCharacterCreation _creation;
    private readonly NwnParty _party;
    private readonly NwnSessionContext _context;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<NwnMessage> _received = new();
    private INwnTransport _transport;
    private NwnSession _session;
    private bool _welcomed;
    private bool _closed;
    /// <summary>
    /// Interlocked keeps ids unique when connections are created on several threads.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref _nextId);
    private CharListListResponse _heldCharacters;
    private string _wantedCharacter = "";
    private byte _eventNumber;
    private double _lastTick;
    private DriveInputMessage _drive;
    private bool _driving;
    private Vector3 _mouseTarget;
    /// <summary>Chat lines longer than this are split at word boundaries, each part sent separately.</summary>
    public const int MaxChatChars = 2000;

    public NwnBridgeConnection(NwnBridgeOptions options, INwnBridgeData data)
    {
        _options = options;
        _data = data;
        _context = new NwnSessionContext(data.TwoDARowCount, data.TwoDA);
        _world = new NwnWorldMirror(data, m => _toClient.Enqueue(m));
        _abilities = new NwnAbilities(data, m => _toClient.Enqueue(m), ToServer);
        _inventory = new NwnInventory(data, new NwnInventoryHost(ToServer, m => _toClient.Enqueue(m),
            () => _world.Controlled,
            () => _world.TryPose(_world.Controlled, out Vector3 p, out _, out _, out _) ? p : default,
            _world.NameOf));
        _dialog = new NwnDialog(_world, data, m => _toClient.Enqueue(m));
        _rules = new NwnRules(data, m => _toClient.Enqueue(m));
        _progression = new NwnProgression(_rules, ToServer);
        _creation = new NwnCharacterCreation(_rules, ToServer);
        _combat = new NwnCombat(data, _world, m => _toClient.Enqueue(m));
        _presentation = new NwnPresentation(data, _world, m => _toClient.Enqueue(m));
        // These links need both sides built, so they are set after construction rather than passed
        // in.
        _abilities.Carried = _inventory.Items;
        _abilities.QueueChanged = _combat.ActionQueue;
        // Settings are read through a lambda because the session doesn't exist until the hello
        // arrives.
        _party = new NwnParty(data, _world, ToServer, m => _toClient.Enqueue(m), () => _session?.Settings) {
            PartyChanged = _combat.PartyPlayers };
        _abilities.PartyFacts = _party.Facts;
    }
    /// <summary>
    /// Before any hello there is no session, and the connection still counts as connected.
    /// </summary>
    public bool IsConnected => !_closed && _session?.State != NwnSessionState.Failed;
    public string FailureReason => _session?.Failure;
    public bool Joined => _session?.State == NwnSessionState.Ready;
    public NwnSession Session => _session;
    private readonly Dictionary<string, int> _unused = new();
    public IReadOnlyDictionary<string, int> Unused => _unused;

    public void Send(byte[] message, bool reliable = true)
    {
        // After Disconnect nothing more is forwarded, and an empty frame has no type to read.
        if (_closed || message.Length == 0)
            return;
        var reader = new MessageReader(message);
        switch (reader.Type)
        {
            /* The browser's hello starts the session: the player is identified before anything
               else can be said. */
            case MessageType.Hello:
                Begin(HelloMessage.Read(reader));
                break;
            case MessageType.CharacterChoice:
                var choice = CharacterChoiceMessage.Read(reader);
                // An empty file name means a character from the browser's local vault.
                if (choice.File.Length > 0)
                    ToServer(new LoginServerSubDirCharacter { Resref = choice.File });
                else
                    Tell("Characters from the local vault can't be used on this server yet.");
                break;
            case MessageType.ChatSend:
                Chat(ChatSendMessage.Read(reader));
                break;
            case MessageType.ActionRequest:
                Action(ActionRequestMessage.Read(reader));
                break;
            case MessageType.ClientRequest:
                try { Request(ClientRequestMessage.Read(reader)); }
                catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException) { }
                break;
            case MessageType.DriveInput:
                // Drive input is only stored here; it takes effect at the next tick.
                _drive = DriveInputMessage.Read(reader);
                break;
            case MessageType.DialogReply:
                if (_dialog.Reply(DialogReplyMessage.Read(reader).Choice) is { } reply)
                    ToServer(reply);
                break;
        }
    }

    public bool TryReceive(out byte[] message)
    {
        // Server traffic is only read, and the world only ticks, once the browser has drained what
        // is already queued.
        if (_toClient.IsEmpty)
            Pump();
        return _toClient.TryDequeue(out message!);
    }

    public void Disconnect()
    {
        _closed = true;
        // A recording finishes when its connection does: closing out the game is a clean end, not truncation.
        (_session?.FrameObserver?.Target as IDisposable)?.Dispose();
        _session?.Close("disconnected");
        _transport?.Dispose();
    }

    private void Begin(HelloMessage hello)
    {
        // A second hello is ignored; one connection holds one session.
        if (_session != null)
            return;
        string name = string.IsNullOrWhiteSpace(hello.PlayerName) ? "Player" : hello.PlayerName;
        _wantedCharacter = hello.CharacterResRef;
        _transport = _options.Connect(_options.Server);
        _session = new NwnSession(_transport, new NwnLogin(name, _options.Key, _options.Password), _context);
        if (_options.RecordTo is { } path)
            _session.FrameObserver = NwnRecording.Writer(path, _clock);
    }

    private void ToServer(NwnMessage m)
    {
        // Until the session is Ready every outgoing message is dropped, including clicks and chat
        // sent during login.
        if (_session?.State == NwnSessionState.Ready)
            _session.Send(m);
    }

    /// <summary>A long line is split into several the same kind, in order, without breaking a word
    /// where a break can be helped.</summary>
    private void Chat(ChatSendMessage chat)
    {
        foreach (var text in ChatParts(chat.Text))
        {
            NwnMessage message = chat.Channel switch
            {
                ChatChannel.Talk => new ChatTalkC2S { Message = text },
                ChatChannel.Shout => new ChatShoutC2S { Message = text },
                ChatChannel.Whisper => new ChatWhisperC2S { Message = text },
                ChatChannel.Party => new ChatPartyC2S { Message = text },
                _ => null
            };
            if (message is not null)
                ToServer(message);
        }
    }

    public static IEnumerable<string> ChatParts(string text)
    {
        while (text.Length > MaxChatChars)
        {
            /* Prefer a space, but only look back so far: some text is one long word, and that isn't
               a reason to split a line more than once. */
            int cut = text.LastIndexOf(' ', MaxChatChars - 1, 1000);
            // No space in that window gives a hard cut at exactly 2000 characters, splitting the
            // word.
            if (cut <= 0)
                cut = MaxChatChars;
            yield return text[..cut];
            // The space at the cut belongs to neither part; leading spaces are trimmed so the next
            // part doesn't begin with one.
            text = text[cut..].TrimStart(' ');
        }
        // A line made only of spaces after the last cut produces no further part.
        if (text.Length > 0)
            yield return text;
    }

    /* ---- client → server ---- */

    /// <summary>A move is a pathfind carrying a fresh event number; a click on an object picks it up,
    /// uses it, talks to it or attacks it, as the object and the action allow.</summary>
    private void Action(ActionRequestMessage action)
    {
        switch (action.Action)
        {
            case ActionKind.MoveTo:
                ToServer(new InputWalkToWayPoint {
                    Area = _world.AreaId,
                    Position = (action.Position.X, action.Position.Y, action.Position.Z),
                    EventNumber = ++_eventNumber,
                    Run = action.Run, ClickedOn = 0x7F000000 });
                break;
            /* An item on the ground is picked up; a pickup of anything else does nothing. */
            case ActionKind.PickUp when _world.KindOf(action.Target) == ObjectKind.Item:
            case ActionKind.Interact when _world.KindOf(action.Target) == ObjectKind.Item:
                _inventory.FromClient("pickup", $"{{\"item\":{action.Target}}}");
                break;
            /* Only a plain interaction counts as a left click on a door. */
            case ActionKind.Interact:
            case ActionKind.Use:
            case ActionKind.Inspect:
            case ActionKind.OpenDoor:
            case ActionKind.CloseDoor:
            case ActionKind.UnlockDoor:
                // The door request and the combat click are both computed for every one of these
                // actions, whichever of them UseOrTalk ends up returning.
                ToServer(UseOrTalk(action, _world.KindOf(action.Target),
                                   _world.DoorRequest(action.Target, use: action.Action == ActionKind.Interact),
                                   _combat.Click(action.Target)));
                break;
            case ActionKind.Talk:
                ToServer(new InputDialog { Target = action.Target });
                break;
            case ActionKind.Emote:
                if (_presentation.Emote(action.Argument) is { } emote)
                    ToServer(emote);
                break;
            case ActionKind.Attack:
                if (action.Target == 0) break;
                ToServer(new InputAttack { Target = action.Target });
                break;
        }
    }

    /// <summary>Turns the held input into predicted movement and drive updates, once per tick,
    /// where dt is known.</summary>
    private void Drive(float dt)
    {
        if (_drive is { Active: true, Mouse: true } mouse)
        {
            /* The server queues whatever arrives, so a destination is only worth sending when it
               says something new. */
            if (Vector3.Distance(mouse.Direction, _mouseTarget) > 0.5f) {
                _mouseTarget = mouse.Direction;
                Action(new ActionRequestMessage { Action = ActionKind.MoveTo, Position = mouse.Direction, Run = !mouse.Walk });
            }
            return;
        }
        if (_drive is not { Active: true })
        {
            /* A drive that just lifted is a walk ending: the server has to be told about the
               position it stopped in. */
            if (_driving && _world.TryPose(_world.Controlled, out var last, out var lastFacing, out _, out _))
                ToServer(new InputDriveControl {
                    X = last.X, Y = last.Y, Area = _world.AreaId, Bearing = Bearing(lastFacing), PathfindEventNumber = _eventNumber });
            if (_driving)
                _world.Driving = _driving = false;
            return;
        }
        if (!_world.TryPose(_world.Controlled, out var at, out var facing, out var walkSpeed, out var runSpeed))
            return;
        if (!_driving)
            _world.Driving = _driving = true;
        // The turn rate is at most 2.2 radians a second, so at the usual 0.1 s step facing changes
        // by up to 0.22; the remainder keeps facing within [-π, π].
        facing = MathF.IEEERemainder(facing + Math.Clamp(_drive.Turn, -1f, 1f) * 2.2f * dt, MathF.PI * 2);
        /* Forward and strafe both come from the body's facing, as a player thumbing a pad would. */
        var (sin, cos) = (MathF.Sin(facing), MathF.Cos(facing));
        // Forward is (cos, sin) and right is (sin, -cos), a quarter turn clockwise from it.
        var planar = new Vector2(cos, sin) * Math.Clamp(_drive.Direction.Y, -1f, 1f)
                   + new Vector2(sin, -cos) * Math.Clamp(_drive.Direction.X, -1f, 1f);
        // A full diagonal has length √2 and is scaled back to 1 so it is no faster than straight
        // ahead; partial stick input below 1 keeps its partial speed.
        if (planar.LengthSquared() > 1) planar = Vector2.Normalize(planar);
        // Backing up and a pure strafe (no forward input) always walk, whatever the walk toggle
        // says.
        bool walking = _drive.Walk || _drive.Direction.Y <= 0;
        planar *= (walking ? walkSpeed : runSpeed) * dt;
        var landed = at + new Vector3(planar, 0);
        _world.Predict(_world.Controlled, landed, facing,
                       planar == default ? MovementMode.Stand : walking ? MovementMode.Walk : MovementMode.Run);
        float forward = Math.Clamp(_drive.Direction.Y, -1f, 1f), right = Math.Clamp(_drive.Direction.X, -1f, 1f);
        // Each update repeats the latest pathfind event number rather than taking a new one; a
        // standstill sends flags 0.
        ToServer(new InputDriveControl {
            X = landed.X, Y = landed.Y, Area = _world.AreaId, Bearing = Bearing(facing), PathfindEventNumber = _eventNumber,
            DriveFlags = planar == default ? (byte)0 : DriveFlags(walking, forward, right) });
    }

    /** <summary>Talking to a creature opens a dialog; a hostile target under an interaction or use is
        attacked; anything else falls through to doors and plain use.</summary> */
    public static NwnMessage UseOrTalk(ActionRequestMessage action, ObjectKind? kind, NwnMessage doorRequest, NwnMessage hostileAttack = null) =>
        action.Action == ActionKind.Use && action.Argument == "talk" && kind == ObjectKind.Creature
            ? new InputDialog { Target = action.Target }
            : action.Action is ActionKind.Interact or ActionKind.Use && hostileAttack is not null
                ? hostileAttack : doorRequest ?? new InputUseObject { Target = action.Target, LeftClick = true };

    /** Radians to the tenth-degree units of the wire. */
    public static ushort Bearing(float facing) => (ushort)(((int)MathF.Round(facing * 1800 / MathF.PI) % 3600 + 3600) % 3600);
    /** A pure strafe to the right has its own flags; otherwise walking and running differ. */
    public static byte DriveFlags(bool walking, float forward = 1, float right = 0) =>
        forward == 0 && right > 0 ? (byte)9 : (byte)(walking ? 1 : 3);

    /* ---- client request in ---- */
    private void Request(ClientRequestMessage request)
    {
        /* Each family of requests is another converter's business; anything that doesn't
           belong to one falls through to the requests handled here. */
        if (NwnNui.FromClient(request.Kind, request.Json) is { } nui)
            ToServer(nui);
        else if (NwnGuiEvents.FromClient(request.Kind, request.Json) is { } gui)
            ToServer(gui);
        else if (_dialog.FromClient(request.Kind, request.Json) is { } response)
            ToServer(response);
        else if (_combat.FromClient(request.Kind, request.Json) is { } battle)
            ToServer(battle);
        else if (_abilities.FromClient(request.Kind, request.Json))
            return;
        else if (_inventory.FromClient(request.Kind, request.Json))
            return;
        else if (NwnExamine.FromClient(request.Kind, request.Json) is { } examine)
            ToServer(examine);
        else if (_progression.FromClient(request.Kind, request.Json)
            || _creation.FromClient(request.Kind, request.Json))
            return;
        else if (_party.FromClient(request.Kind, request.Json))
            return;
        else switch (request.Kind)
        {
            /* The browser has loaded the area it was last told about. */
            case "area-ready":
                // A token from an earlier area is ignored, so only the area last sent gets
                // acknowledged; a missing token throws and is dropped by the catch in Send.
                if (System.Text.Json.JsonDocument.Parse(request.Json).RootElement.GetProperty("token").GetUInt32()
                    == _world.LoadToken)
                    ToServer(new AreaAreaLoaded());
                break;
            /* The browser's map screen went up. */
            case "area-map":
                _world.SendMap();
                break;
        }
    }

    /* ---- 1.69 in ---- */
    /** Reads queued server traffic into session state and translated messages for the browser side. */
    private void Pump()
    {
        if (_session == null || _closed)
            return;
        bool wasJoined = _session.State == NwnSessionState.Ready;
        _received.Clear();
        _session.Pump(_received);
        // Detects the step into Ready, so the status and character list requests go out exactly
        // once per session.
        if (!wasJoined && _session.State == NwnSessionState.Ready)
        {
            // Once joined, ask for the server's status and its character list.
            _session.Send(new ServerStatusRequest());
            _session.Send(new CharListRequest());
        }
        foreach (var message in _received)
        {
            try
            {
                FromServer(message);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                /* A failure while translating a message is that one message's problem, not the
                   connection's. */
                _session.DecodeErrors.Add(new NwnDecodeError(new[] { message.Major, message.Minor },
                    message.GetType().Name + " not translated: " + error.Message));
            }
        }
        var now = _clock.Elapsed.TotalSeconds;
        try
        {
            _inventory.Tick(now);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failing inventory update must not cost the connection what it decoded.
            _session.DecodeErrors.Add(new NwnDecodeError(Array.Empty<byte>(), "inventory not updated: " + error.Message));
        }

        /* The world, combat and driving tick at most ten times a second, with a capped step. */
        if (now - _lastTick < 0.1) return;
        // On the first tick _lastTick is 0, so dt is the time since construction, capped at 0.25.
        float dt = (float)Math.Min(0.25, now - _lastTick);
        _world.Tick(dt);
        _combat.Tick(dt);
        Drive(dt);
        _lastTick = now;
    }

    /** One decoded 1.69 message, or a note that nothing speaks it at this layer yet. */
    private void FromServer(NwnMessage message)
    {
        if (Translate(message)
            || message is LoginConfirm
            or DeviceEchoRequest)
            return;
        string kind = message.GetType().Name;
        _unused[kind] = _unused.GetValueOrDefault(kind) + 1;
        /* Only the first of each kind is logged; the rest are counted. */
        if (_unused[kind] > 1 || _options.Log is not { } log)
            return;
        var json = WelleDex.Net.Nwn.Wire.NwnDump.ToJson(message)?.ToJsonString();
        // The dump is cut at 300 characters so one large message can't flood the log.
        log("[nwn] not used: " + (json?.Length > 300 ? json[..300] + "..." : json));
    }

    /** The messages the client already knows: 1.69 carries the same logical picture. */
    private bool Translate(NwnMessage message)
    {
        // Dialog, progression and creation see every message first; the first to claim it ends
        // translation.
        if (_dialog.ToClient(message) || _progression.ToClient(message) || _creation.ToClient(message))
            return true;
        switch (message)
        {
            case ServerStatusModuleRunning welcome:
                Welcome(welcome);
                return true;

            case CharListListResponse list:
                // A list arriving before the welcome is held, so the browser always gets the
                // welcome and its content first; a later list replaces an unshown one.
                if (_welcomed) Characters(list); else _heldCharacters = list;
                return true;

            case ModuleInfo info:
                _world.ModuleInfo(info);
                ToServer(new ModuleLoaded());
                return true;

            case ModuleTime clock:
                _world.Time(clock);
                return true;

            case MapPinPinEnabled marks:
                _world.MapPin(marks);
                return true;

            case AreaClientArea area:
                _world.Area(area);
                _presentation.Area(area);
                _inventory.AreaChanged();
                _abilities.AreaChanged();
                _party.Area(area);
                return true;

            /* Adding an object to the client's list is how the server populates a fresh area. */
            case GameObjUpdateObjList objects:
                _combat.ObjectList(objects, l => _presentation.ObjectList(l, _world.ObjectList));
                _inventory.ObjectList(objects);
                _abilities.ObjectList(objects);
                _progression.ObjectList(objects);
                _party.ObjectList(objects);
                return true;

            case GameObjUpdateObjControl control:
                _world.Control(control.ObjectId);
                _abilities.Player = control.ObjectId;
                _progression.Player = control.ObjectId;
                return true;

            /* Quickbar buttons, all at once or one at a time. */
            case GuiQuickbarSetAllButtons buttons:
                _abilities.Quickbar(buttons);
                return true;
            case GuiQuickbarSetButton button:
                _abilities.QuickbarButton(button);
                return true;

            /* Combat or the party speak for feedback they recognise; anything else is shown as
               plain feedback. */
            case ClientSideMessageFeedback feedback:
                if (!_combat.Feedback(feedback) && !_party.Feedback(feedback))
                    NwnFeedback.ToClient(feedback, _data, m => _toClient.Enqueue(m));
                // Inventory and abilities see every feedback message, whether or not combat, the
                // party or the plain display used it.
                _inventory.Feedback(feedback);
                _abilities.Feedback(feedback);
                return true;
            /* A refused character: a silent hang on the character list is the worst possible answer. */
            case LoginDeny or LoginCharacterFail:
                Tell("The server refused the character.");
                return true;

            default:
                // Abilities sees every message that reaches here, even one another converter then
                // claims; its claim only counts when nobody else's does.
                bool helped = _abilities.ToClient(message);
                // An inventory claim stops every converter below it.
                if (_inventory.ToClient(message)) return true;
                // Order decides ownership: the first converter returning true keeps the message
                // from the rest.
                return NwnNui.ToClient(message, m => _toClient.Enqueue(m))
                    || NwnGuiEvents.ToClient(message, m => _toClient.Enqueue(m))
                    || NwnExamine.ToClient(message, _world, _data, m => _toClient.Enqueue(m))
                    || NwnCamera.ToClient(message, _world.Controlled, m => _toClient.Enqueue(m))
                    || NwnResourceOverrides.ToClient(message, _world.Controlled, _data, m => _toClient.Enqueue(m))
                    || _presentation.ToClient(message)
                    || _combat.ToClient(message)
                    || _party.ToClient(message)
                    || NwnChat.ToClient(message, _data, m => _toClient.Enqueue(m))
                    || helped;
        }
    }

    /** Everything the client needs before it will even say what your character is called. */
    private void Welcome(ServerStatusModuleRunning status)
    {
        if (_welcomed)
            return;
        _welcomed = true;
        // Content is switched before the held list is rendered below, so its class names and
        // strings are looked up with the module's content in use.
        _data.UseContent(status.Haks, status.AltTlk);
        _toClient.Enqueue(new WelcomeMessage {
            ModuleName = _session?.Settings?.ModuleName ?? status.ResourceName,
            CustomTlk = status.AltTlk,
            Haks = status.Haks.ToList()
        }.Write());
        if (_heldCharacters is { } held)
        {
            _heldCharacters = null;
            Characters(held);
        }
    }

    /** The server vault's characters, listed for the browser. */
    private void Characters(CharListListResponse list)
    {
        /* A player naming a character at connect is preselected rather than made to choose a second
           time. */
        if (_wantedCharacter.Length > 0 &&
            list.Characters.FirstOrDefault(c => c.Resref.Equals(_wantedCharacter, StringComparison.OrdinalIgnoreCase)) is { } wanted)
        {
            ToServer(new LoginServerSubDirCharacter { Resref = wanted.Resref });
            return;
        }
        _toClient.Enqueue(new CharacterListMessage {
            Mode = VaultMode.Server,
            AllowNew = true,
            Characters = list.Characters.Select(c => new CharacterEntry {
                File = c.Resref,
                Name = (Text(c.FirstName) + " " + Text(c.LastName)).Trim(),
                Classes = string.Join(" / ", c.Classes.Select(k => $"{ClassName(k.ClassId)} {k.Level}")),
                Portrait = c.PortraitResref,
                Level = c.Classes.Sum(k => k.Level)
            }).ToList()
        }.Write());
    }

    /// <summary>Class names live behind StrRefs in the game's own 2DA rather than in any message.</summary>
    private string ClassName(int cls)
    {
        // A Name cell that isn't a number, including an empty one, shows the class id instead.
        if (!uint.TryParse(_data.TwoDA("classes", cls, "Name"), out uint strRef))
            return cls.ToString();
        return _data.Text(strRef, 0);
    }

    private string Text(NwnLocString s) => s.IsStrRef ? _data.Text(s.StrRef, s.Gender) : s.Text;

    private void Tell(string text) => _toClient.Enqueue(new ChatMessage { Channel = ChatChannel.Server, Text = text }.Write());
}
