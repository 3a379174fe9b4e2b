using System.Security.Cryptography;
using WelleDex.Net.Nwn.Messages;
using static WelleDex.Net.Nwn.Messages.AreaMessages;
using static WelleDex.Net.Nwn.Messages.CharListMessages;
using static WelleDex.Net.Nwn.Messages.ChatMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageCombatMessages;
using static WelleDex.Net.Nwn.Messages.ClientSideMessageFeedbackMessages;
using static WelleDex.Net.Nwn.Messages.DialogMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAddMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAnimationMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateAppearanceMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateGuiMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateSharedMessages;
using static WelleDex.Net.Nwn.Messages.GameObjUpdateUpdateMessages;
using static WelleDex.Net.Nwn.Messages.GuiContainerMessages;
using static WelleDex.Net.Nwn.Messages.InputMessages;
using static WelleDex.Net.Nwn.Messages.InventoryMessages;
using static WelleDex.Net.Nwn.Messages.LoginMessages;
using static WelleDex.Net.Nwn.Messages.ModuleMessages;
using static WelleDex.Net.Nwn.Messages.ServerStatusMessages;
using WelleDex.Net.Nwn.Session;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Stubs.NwnServer;

/// <summary>
/// One client of the stand-in server. It answers the login packets in the order the client sends them
/// (GNHI → GNHI, BNES → BNER, BNXI → BNXR, BNDS → BNDR, BNCS → BNCR, BNVS → BNVR, then a BNLM), checking the game
/// password against the challenge it gave; then it serves the world: the server status, the character list, the
/// chosen character in the module's one area with a guard and a chest, its moves, and its talk; then its deeds:
/// examining the guard or the chest, a conversation with the guard, taking from the chest, and blows at the guard.
/// </summary>
public sealed class NwnStandInSession(NwnStandInServer server, int id)
{
    /// <summary>A character in the server's vault.</summary>
    private sealed record Character(string Resref, string FirstName, string LastName, ushort Race, byte Gender,
        (int ClassId, byte Level)[] Classes);

    private static readonly Character[] Vault =
    [
        new("tamsin", "Tamsin", "Reed", 6, 1, [(NwnStandInData.Fighter, 3)]),
        new("orrin", "Orrin", "Vale", 1, 0, [(NwnStandInData.Wizard, 2)]),
    ];

    private const string Module = "standin", ModuleTitle = "Stand-in", AreaResRef = "square", AreaName = "Square";
    private const uint AreaId = 1, Guard = 0x11, Chest = 0x12;
    private const int AreaWidth = 2, AreaHeight = 2, TileSize = 10;
    private const byte MinutesPerHour = 2, StartHour = 8;
    private static readonly (float X, float Y, float Z) Start = (5f, 5f, 0f), GuardAt = (8f, 14f, 0f), ChestAt = (15f, 5f, 0f);

    /// <summary>An item: its baseitems row, the name it shows and how many are stacked.</summary>
    private sealed record Item(uint Id, uint BaseItem, string Name, uint Stack);

    private const string GuardDescription = "A guard of the square in a leather coat. He keeps an eye on the chest.",
        ChestDescription = "An iron-bound chest.";
    private const int GuardHitPoints = 12, GuardArmourClass = 12;

    /// <summary>The reply index of the close that carries no number of its own.</summary>
    private const uint NoReply = uint.MaxValue;

    /// <summary>The guard's conversation: each line, and its replies with the line each leads to (-1 ends it).
    /// A line without replies is the last, and offers only the close.</summary>
    private static readonly (string Text, (string Text, int Next)[] Replies)[] GuardTalk =
    [
        ("Halt. What brings you to the square?", [("Just passing through.", 1), ("Nothing. Farewell.", -1)]),
        ("Then pass, and keep your hands off the chest.", []),
    ];

    private readonly NwnSessionContext _context = new(server.Data.TwoDARowCount, server.Data.TwoDA);
    private readonly List<byte[]> _out = [];
    private byte[] _passwordChallenge = [];
    private uint _appId;
    private bool _ready;
    private Character? _character;
    private (float X, float Y, float Z) _position;
    private readonly List<Item> _chest = [new(0x21, 2, "Ring", 1), new(0x22, 1, "Gem", 5)];
    private int _guardHitPoints = GuardHitPoints;
    /// <summary>The guard's line on screen; -1 with no conversation.</summary>
    private int _line = -1;

    public int Id => id;

    /// <summary>The player's creature: one per session, so ids never clash between players.</summary>
    private uint Player => 0x100u + (uint)id;

    /// <summary>Takes one frame from the client and returns the frames that answer it, in order.</summary>
    public IReadOnlyList<byte[]> Receive(byte[] frame)
    {
        _out.Clear();
        if (frame.Length > 0 && frame[0] == (byte)'p') Message(frame);
        else if (frame.Length > 0 && frame[0] is (byte)'B' or (byte)'G') Packet(frame);
        return [.. _out];
    }

    /* ---- login ---- */

    private void Packet(byte[] frame)
    {
        NwnPacket? packet;
        try { packet = NwnPacket.Parse(frame); }
        catch (NwnWireException e) { Log($"bad login packet: {e.Message}"); return; }
        switch (packet)
        {
            case GnhiPacket:
                Send(new GnhiPacket(1, 0));
                break;
            case BnesPacket enumerate:
                Send(new BnerPacket(enumerate.Port, enumerate.EnumerateType, server.SessionName));
                break;
            case BnxiPacket announce:
                Log($"{announce.PlayerName} announces build {announce.BuildNumber}.{announce.BuildRevision}.{announce.BuildPostfix}");
                Send(new BnxrPacket { Passworded = server.Password.Length > 0, MinLevel = 1, MaxLevel = 40, MaxPlayers = 8, ModuleName = ModuleTitle });
                break;
            case BndsPacket:
                Send(new BndrPacket(server.SessionName, $"{ModuleTitle}: one area, a guard and a chest", server.Version.ToString()));
                break;
            case BncsPacket connect:
                Connect(connect);
                break;
            case BnvsPacket answer:
                Verify(answer);
                break;
            case BnlrPacket pong:
                Log($"session {id} answered ping {pong.MessageNo}");
                break;
        }
    }

    /// <summary>A client of another build is refused here; any other gets its challenges, with a game-password
    /// challenge first when the server has a password.</summary>
    private void Connect(BncsPacket connect)
    {
        if (connect.VersionNumber != server.Version.Build)
        {
            Send(new BncrPacket(BncrPacket.Rejected, NwnAuthResult.ServerVersionMismatch, [], [], []));
            return;
        }
        _appId = connect.AppId;
        _passwordChallenge = server.Password.Length > 0 ? RandomNumberGenerator.GetBytes(8) : [];
        Send(new BncrPacket(server.Password.Length > 0 ? BncrPacket.PasswordRequired : BncrPacket.Accepted, default,
            _passwordChallenge, RandomNumberGenerator.GetBytes(8), RandomNumberGenerator.GetBytes(8)));
    }

    /// <summary>The game-password answer must be the hash of the password and the challenge given; the CD-key
    /// answer can't be checked without the key's private part and is taken as given.</summary>
    private void Verify(BnvsPacket answer)
    {
        if (server.Password.Length > 0)
        {
            var expected = NwnCdKey.Md5Hex([.. WelleDex.Aurora.Text.Windows1252.GetBytes(server.Password), .. _passwordChallenge]);
            if (_passwordChallenge.Length == 0 || !answer.GamePasswordResponse.SequenceEqual(expected))
            {
                Log($"session {id}: wrong password");
                Send(new BnvrPacket(false, NwnAuthResult.PasswordIncorrect, 0, 0, 0, 0));
                return;
            }
        }
        _ready = true;
        var version = server.Version;
        Send(new BnvrPacket(true, NwnAuthResult.Ok, _appId, version.Build, version.Patch, version.Postfix));
        Send(new BnlmPacket(5121, 1, (uint)id));
    }

    /* ---- the world ---- */

    private void Message(byte[] frame)
    {
        if (!_ready || frame.Length < 3) return;
        var message = NwnMessageRegistry.Create(frame[1], frame[2], NwnDirection.ClientToServer);
        if (message is null) { Log($"unknown message {frame[1]:X2}.{frame[2]:X2}"); return; }
        try { message.Read(new NwnWsReader(frame.AsMemory(3), _context)); }
        catch (NwnWireException e) { Log($"{message.GetType().Name} unreadable: {e.Message}"); return; }

        switch (message)
        {
            case ServerStatusRequest:
                Send(new ServerStatusModuleRunning { ModuleId = $"{Module}-{server.Version}", ResourceName = Module });
                break;
            case CharListRequest:
                Send(new CharListListResponse { Characters = [.. Vault.Select(Entry)] });
                break;
            case LoginServerSubDirCharacter pick:
                Pick(pick.Resref);
                break;
            case ModuleLoaded:
                if (_character is not null) Send(Area());
                break;
            case AreaAreaLoaded:
                if (_character is not null) Populate(_character);
                break;
            case InputWalkToWayPoint walk:
                Walk(walk);
                break;
            case ChatTalkC2S talk when _character is not null:
                // Talk is heard by everyone near the speaker, the speaker too.
                Send(new ChatTalk { SpeakerId = Player, Message = talk.Message });
                break;
            case InputExamine examine when _character is not null:
                Examine(examine.Target);
                break;
            case InputDialog dialog when _character is not null && dialog.Target == Guard && _guardHitPoints > 0:
                Say(0);
                break;
            case DialogReply reply when _line >= 0 && reply.Owner == Guard && reply.CurrentEntryIndex == _line:
                Reply(reply);
                break;
            case InputUseObject use when _character is not null && use.Target == Chest:
                OpenChest();
                break;
            case InventoryRepositoryMoveC2S move when _character is not null && move.TargetRepository == Player:
                Take(move.Item);
                break;
            case InputAttack attack when _character is not null && attack.Target == Guard && _guardHitPoints > 0:
                Attack(_character);
                break;
        }
    }

    private static CharListListResponse.Character Entry(Character c) => new()
    {
        FirstName = NwnLocString.FromText(c.FirstName), LastName = NwnLocString.FromText(c.LastName),
        Resref = c.Resref, Type = CharacterType.ServerSubdir, Classes = [.. c.Classes],
    };

    /// <summary>A character from the vault enters the module; any other is refused.</summary>
    private void Pick(string resref)
    {
        _character = Vault.FirstOrDefault(c => c.Resref.Equals(resref, StringComparison.OrdinalIgnoreCase));
        if (_character is null)
        {
            Log($"session {id}: no character '{resref}'");
            Send(new LoginDeny());
            return;
        }
        _position = Start;
        Send(new ModuleInfo
        {
            ResourceName = Module, ModuleName = NwnLocString.FromText(ModuleTitle), MinutesPerHour = MinutesPerHour,
            Areas = [new ModuleInfo.Area { ObjectId = AreaId, Name = AreaName }],
        });
        var (hour, day) = Now();
        Send(new ModuleTime { Flags = ModuleTime.TimeFlag.Hour | ModuleTime.TimeFlag.Day, Hour = hour, Day = day });
    }

    /// <summary>Game time: an hour passes every <see cref="MinutesPerHour"/> minutes the server runs.</summary>
    private (byte Hour, byte Day) Now()
    {
        int hours = StartHour + (int)(server.Clock.Elapsed.TotalMinutes / MinutesPerHour);
        return ((byte)(hours % 24), (byte)(1 + hours / 24 % 28));
    }

    private AreaClientArea Area() => new()
    {
        ObjectId = AreaId, Resref = AreaResRef, IsDisplayName = true, DisplayName = AreaName,
        Location = _position, Flags = 0, Hour = Now().Hour,
        Width = AreaWidth, Height = AreaHeight, Tileset = "tst01",
        Tiles = [.. Enumerable.Range(0, AreaWidth * AreaHeight).Select(_ => new Tile())],
        CreatureCount = 2, PlaceableCount = 1,
    };

    /// <summary>The area's objects, once the client has loaded it: the player's creature, which it then
    /// controls, the guard and the chest.</summary>
    private void Populate(Character c)
    {
        Send(new GameObjUpdateObjList
        {
            Entries =
            [
                new GameObjUpdateObjListAddCreature { ObjectId = Player, Position = _position },
                Looks(Player, NwnLocString.FromText(c.FirstName), NwnLocString.FromText(c.LastName), c.Race, c.Gender),
                new GameObjUpdateObjListAddCreature { ObjectId = Guard, Position = GuardAt, Orientation = (0f, -1f, 0f) },
                Looks(Guard, NwnLocString.FromStrRef(NwnStandInData.GuardName, 0), NwnLocString.FromText(""), 6, 0),
                new GameObjUpdateObjListAddPlaceable { ObjectId = Chest, StrName = "Chest", Appearance = 4, Useable = true },
                new ObjListUpdatePlaceable { ObjectId = Chest, Flags = (uint)GameObjUpdateType.ObjectPositionFlag, Position = ChestAt },
            ],
        });
        Send(new GameObjUpdateObjControl { PlayerId = (uint)id, ObjectId = Player });
        Send(new ChatServerTell { Message = $"Welcome to {AreaName}, {c.FirstName}." });
    }

    private static GameObjUpdateObjListAppearanceCreature Looks(uint creature, NwnLocString first, NwnLocString last, ushort race, byte gender) => new()
    {
        ObjectType = NwnExternalTypes.ObjectType.Creature, ObjectId = creature,
        Flags = UpdateCreatureAppearanceFlags.Name | UpdateCreatureAppearanceFlags.Race | UpdateCreatureAppearanceFlags.Gender,
        Name = new NwnTagged(1, new OriginalCreatureName { First = first, Last = last }),
        Race = race, Gender = gender,
    };

    /// <summary>A walk in the current area takes the player to the point asked for, kept inside the area, facing
    /// the way it went.</summary>
    private void Walk(InputWalkToWayPoint walk)
    {
        if (_character is null || walk.Area != AreaId) return;
        var from = _position;
        _position = (Math.Clamp(walk.Position.X, 0f, AreaWidth * TileSize), Math.Clamp(walk.Position.Y, 0f, AreaHeight * TileSize), 0f);
        float dx = _position.X - from.X, dy = _position.Y - from.Y, length = MathF.Sqrt(dx * dx + dy * dy);
        var update = new GameObjUpdateObjListUpdateCreature { ObjectId = Player, Flags = GameObjUpdateType.ObjectPositionFlag, Position = _position };
        if (length > 0)
        {
            update.Flags |= GameObjUpdateType.ObjectOrientationFlag;
            update.Orientation = new OrientationUpdate { Full = true, Ox = dx / length, Oy = dy / length, Oz = 0f };
        }
        Send(new GameObjUpdateObjList { Entries = [update] });
    }

    /* ---- deeds ---- */

    /// <summary>The guard and the chest are described; anything else has nothing to show.</summary>
    private void Examine(uint target)
    {
        if (target == Guard)
            Send(new GuiInfoPopupMessages.GuiInfoPopupExamineCreatureData
                { Creature = Guard, Description = Description(GuardDescription) });
        else if (target == Chest)
            Send(new GuiInfoPopupMessages.GuiInfoPopupExaminePlaceableData
                { Placeable = Chest, Description = Description(ChestDescription) });
    }

    private static NwnTagged Description(string text) => new(1, new GuiInfoPopupMessages.StringDescription { Text = text });

    /// <summary>The guard speaks a line of his conversation and offers its replies.</summary>
    private void Say(int line)
    {
        _line = line;
        var (text, replies) = GuardTalk[line];
        Send(new DialogEntry { Owner = Guard, Speaker = Guard, TokenTarget = Player, Entry = NwnLocString.FromText(text) });
        List<DialogReplyLine> offered = replies.Length == 0
            ? [new() { Text = NwnLocString.FromText(""), ReplyIndex = NoReply }]
            : [.. replies.Select((r, i) => new DialogReplyLine
                { Text = NwnLocString.FromText(r.Text), ReplyIndex = (uint)i })];
        Send(new DialogReplies
        {
            CurrentEntryIndex = (uint)line, EndOfDialog = replies.Length == 0, TokenTarget = Player,
            RepliesCount = (uint)offered.Count, Replies = offered,
        });
    }

    /// <summary>The reply chosen to the line on screen: the guard answers with the line it leads to; the close,
    /// or a reply that ends the conversation, closes it.</summary>
    private void Reply(DialogReply reply)
    {
        var replies = GuardTalk[_line].Replies;
        if (reply.ReplyIndex < replies.Length)
        {
            var (text, next) = replies[reply.ReplyIndex];
            Send(new DialogReplyChosen
            {
                EndOfDialog = (byte)(next < 0 ? 1 : 0), ReplyIndex = reply.ReplyIndex, CurrentEntryIndex = (uint)_line,
                TokenTarget = Player, Reply = NwnLocString.FromText(text),
            });
            if (next >= 0) { Say(next); return; }
        }
        _line = -1;
        Send(new DialogClose());
    }

    /// <summary>Using the chest opens its panel, then lists what it holds, side by side.</summary>
    private void OpenChest()
    {
        Send(new GuiContainerStatusS2C { Container = Chest });
        if (_chest.Count > 0)
            Send(new GameObjUpdateObjList
            {
                Entries = [.. _chest.Select((item, i) => new ObjListGuiEntry('C', 'A',
                    new GuiContainerItemAdd { X = (byte)i, Y = 0, ItemId = item.Id, Item = Looks(item) }))],
            });
    }

    private static ItemAppearanceAndProps Looks(Item item) => new()
    {
        BaseItemId = item.BaseItem, ModelData = new NwnTagged(0, new SimpleModel { Part1 = 1 }),
        Name = new NwnTagged(0, new DisplayItemName { Name = item.Name }), Identified = true, StackSize = item.Stack,
    };

    /// <summary>An item taken from the chest into the backpack: the move is confirmed, the chest's panel loses
    /// it and the player is told what they received. An item the chest doesn't hold is refused.</summary>
    private void Take(uint id)
    {
        var item = _chest.FirstOrDefault(i => i.Id == id);
        if (item is null)
        {
            Send(new InventoryRepositoryMoveCancel { Item = id });
            return;
        }
        _chest.Remove(item);
        Send(new InventoryRepositoryMove { Item = id });
        Send(new GameObjUpdateObjList
            { Entries = [new ObjListGuiEntry('C', 'D', new GuiContainerItemDelete { ItemId = id })] });
        Send(new ClientSideMessageFeedback
        {
            Payload = new NwnTagged(40, new FeedbackItemReceived
                { Item = new ItemData { BaseItemId = item.BaseItem, Name = new NwnTagged(0, item.Name) } }),
        });
    }

    /// <summary>A blow at the guard: a d20 plus the attacker's level against his armour class (a 20 always hits,
    /// a 1 always misses), a d8 of damage on a hit. The attacker's swing carries the result, the guard's damage
    /// level his wounds, the combat log the roll and the damage; the blow that takes his last hit point kills
    /// him.</summary>
    private void Attack(Character attacker)
    {
        int roll = Random.Shared.Next(1, 21), bonus = attacker.Classes.Sum(c => c.Level);
        bool hit = roll == 20 || roll != 1 && roll + bonus >= GuardArmourClass;
        int damage = hit ? Random.Shared.Next(1, 9) : 0;
        _guardHitPoints -= damage;
        byte result = hit ? (byte)1 : (byte)4, wounds = _guardHitPoints <= 0 ? (byte)5
            : (byte)Math.Ceiling(4.0 * (GuardHitPoints - _guardHitPoints) / GuardHitPoints);
        Send(new GameObjUpdateObjList
        {
            Entries =
            [
                new GameObjUpdateObjListUpdateCreature
                {
                    ObjectId = Player, Flags = GameObjUpdateType.ObjectAnimationFlag, AnimSpeed = 1f, Waypoints = new(),
                    AnimTypeData = new AnimTypeData
                    {
                        AnimType = AnimAttack,
                        Attacks =
                        [
                            new() { TargetId = Guard, AnimLen = 800, Result = result, Damage = (ushort)damage,
                                Killing = _guardHitPoints <= 0 },
                        ],
                    },
                },
                new GameObjUpdateObjListUpdateCreature
                    { ObjectId = Guard, Flags = GameObjUpdateType.CreatureDamageLevelFlag, DamageLevel = wounds },
            ],
        });
        Send(new ClientSideMessageComplexAttack
            { Effector = Player, Target = Guard, ToHitRoll = (byte)roll, ToHitMod = (sbyte)bonus, AttackResult = result });
        if (hit)
            Send(new ClientSideMessageComplexDamage
            {
                // The weapon's damage is of the first damage type; the message carries all 32.
                Effector = Player, Target = Guard,
                Damages = [.. Enumerable.Range(0, 32).Select(i =>
                    new DamageEntry { HasDamage = i == 0, Damage = i == 0 ? (ushort)damage : null })],
            });
    }

    /* ---- frames ---- */

    private void Send(NwnPacket packet) => _out.Add(packet.ToBytes());

    /// <summary>A server message: 'P', its major and minor, then its body.</summary>
    private void Send(NwnMessage message)
    {
        var w = new NwnWsWriter(_context);
        message.Write(w);
        _out.Add([(byte)'P', message.Major, message.Minor, .. w.ToArray()]);
    }

    private void Log(string line) => server.Log?.Invoke(line);
}
