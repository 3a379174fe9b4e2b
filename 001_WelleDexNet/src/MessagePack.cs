using System.IO;
using System.Numerics;
using System.Text;

namespace WelleDex.Net;

/// <summary>
/// Values below 64 go from client to server and values from 64 up go from server to client. Each
/// value is sent as one byte, so renumbering one breaks every peer that still uses the old value.
/// </summary>
public enum MessageType : byte
{
    // client -> server
    Hello = 1,
    MoveInput = 2,
    ChatSend = 3,
    ActionRequest = 4,
    DialogReply = 5,

    /// <summary>Asks the server for information it does not send automatically.</summary>
    ClientRequest = 6,

    
    /// <summary>Selects or creates one of the account's characters.</summary>
    CharacterChoice = 7,

    
    /// <summary>Asks for the bytes of a resource the client is missing, or for the
    /// module's resources once it has joined.</summary>
    ContentRequest = 8,
    DriveInput = 9,

    // server -> client
    Welcome = 64,
    LoadArea = 65,
    Spawn = 66,
    Update = 67,
    Despawn = 68,
    Chat = 69,
    PlayAnimation = 70,
    ControlObject = 71,
    Notify = 72,
    Dialog = 73,

    
    /// <summary>Carries the world timeline.</summary>
    Time = 74,

    
    /// <summary>Reports what a character looks like.</summary>
    Appearance = 75,

    
    /// <summary>The account's characters, so the client can offer a screen to choose
    /// among them.</summary>
    CharacterList = 76,

    
    /// <summary>A block of a resource the client is to download.</summary>
    ContentChunk = 77,
}

/// <summary>
/// The values are implicit and start at zero, and they are sent as one byte. Inserting or
/// reordering members changes what is on the wire.
/// </summary>
public enum MovementMode : byte
{
    Stand,
    Walk,
    Run,
    Backward,
    StrafeLeft,
    StrafeRight,
    TurnLeft,
    TurnRight,
    WalkForwardLeft,
    WalkForwardRight,
    RunForwardLeft,
    RunForwardRight,
    MouseWalk,
    MouseRun,
}

public enum ActionKind : byte
{
    Use,
    Attack,
    Talk,
    PickUp,
    Emote,
    /// <summary>Toggles the performer between the peaceful free movement and the combat
    /// stance.</summary>
    ToggleStance,
    /// <summary>Walks towards a target.</summary>
    MoveTo,
    OpenDoor,
    CloseDoor,
    /// <summary>Plays a movement animation on the performer.</summary>
    Locomote,
    /// <summary>A plain left click on the target: whatever the target does when clicked.</summary>
    Interact,
    /// <summary>Examines the target.</summary>
    Inspect,
    /// <summary>No action: what the door menu offers for anything that is not a door.</summary>
    None,
    /// <summary>Unlocks a locked door.</summary>
    UnlockDoor,
    /// <summary>Locks a closed door.</summary>
    LockDoor,
}

public enum ContentKind : byte
{
    Hak,
    Tlk,
    ModuleResources,
}

public enum VaultMode : byte
{
    Local,
    Server,
    /// <summary>No vault: characters are neither chosen from nor saved to one.</summary>
    None,
}

public struct TileInfo
{
    public int Id;
    public byte Orientation;
    public sbyte Height;
    public byte MainLight1;
    public byte MainLight2;
    public byte SourceLight1;
    public byte SourceLight2;
    public byte AnimLoops;
}

/// <summary>
/// Members are single bits and combine. All 32 bits of the uint are in use.
/// </summary>
[System.Flags]
public enum ObjectFlags : uint
{
    None = 0,
    Static = 1 << 0,
    Useable = 1 << 1,
    Open = 1 << 2,
    Locked = 1 << 3,
    Plot = 1 << 4,
    Dead = 1 << 5,
    Hostile = 1 << 6,
    Selectable = 1 << 7,
    Activated = 1 << 8,
    Talking = 1 << 9,
    Transition = 1 << 10,
    OpenSide2 = 1 << 11,
    /// <summary>The object is lying down, playing its sleep animation.</summary>
    Asleep = 1 << 12,
    KnockedDown = 1 << 13,
    Held = 1 << 14,
    Petrified = 1 << 15,
    Stunned = 1 << 16,
    KnockedForward = 1 << 17,
    Translucent = 1 << 18,
    Blinded = 1 << 19,
    /// <summary>Dropping to the ground from the killing blow.</summary>
    Dying = 1 << 20,
    /// <summary>The creature has its back to the creator of the effect cowering it.</summary>
    IsNotFacingMe = 1 << 21,
    Confused = 1 << 22,
    Cowering = 1 << 23,
    Dazed = 1 << 24,
    Tornado = 1 << 25,
    Frightened = 1 << 26,
    Invisible = 1 << 27,
    Hidden = 1 << 28,
    Lootable = 1 << 29,
    Bleeding = 1 << 30,
    /// <summary>A placeable shown in its destroyed state.</summary>
    Destroyed = 1u << 31,
}

public enum ObjectKind : byte
{
    Creature,
    Placeable,
    Door,
    Item,
    Trigger,
    Waypoint,
    Sound,
    AreaOfEffect,
    Store,
    Encounter,
    /// <summary>Any other kind of object.</summary>
    Other,
}

public enum ChatChannel : byte { Talk, Shout, Whisper, Tell, Server, Party, Dm, Dialog, Noughts, Combat }

public sealed class MessageWriter
{
    private readonly MemoryStream _ms = new();
    private readonly BinaryWriter _w;

    public MessageWriter(MessageType type)
    {
        _w = new BinaryWriter(_ms, Encoding.UTF8, leaveOpen: true);
        // The type byte always comes first, and MessageReader's constructor consumes it before any
        // field.
        _w.Write((byte)type);
    }

    public MessageWriter U8(byte v) { _w.Write(v); return this; }
    public MessageWriter Bool(bool v) { _w.Write(v); return this; }

    public MessageWriter U16(ushort v) { _w.Write(v); return this; }

    public MessageWriter I32(int v) { _w.Write(v); return this; }

    public MessageWriter I64(long v) { _w.Write(v); return this; }

    public MessageWriter U32(uint v) { _w.Write(v); return this; }

    public MessageWriter F32(float v) { _w.Write(v); return this; }

    /// <summary>
    /// A null is written as an empty string, so the reader never gets null. The string carries its
    /// own length prefix.
    /// </summary>
    public MessageWriter Str(string v) { _w.Write(v ?? ""); return this; }

    /// <summary>
    /// This writes 12 bytes in X, Y, Z order, which V3 on the reader reads back in the same order.
    /// </summary>
    public MessageWriter V3(Vector3 v) { _w.Write(v.X); _w.Write(v.Y); _w.Write(v.Z); return this; }

    /// <summary>Raw bytes with an i32 count - one chunk of a resource.</summary>
    public MessageWriter Bytes(byte[] v)
    {
        // The count comes before the data, so the reader can check it against the remaining
        // payload before reading.
        _w.Write(v.Length);
        _w.Write(v);
        return this;
    }

    public MessageWriter U16s(ushort[] v)
    {
        // The prefix counts elements, not bytes. Three values take 4 + 3 × 2 = 10 bytes.
        _w.Write(v.Length);
        foreach (ushort s in v) _w.Write(s);
        return this;
    }

    public byte[] ToArray()
    {
        // BinaryWriter may still hold buffered bytes, so it is flushed before the stream is
        // copied.
        _w.Flush();
        return _ms.ToArray();
    }
}

/// <summary>Reader over a message payload. The constructor consumes the type byte;
/// every consumer walks the rest of the payload in lockstep with the writer.</summary>
public sealed class MessageReader
{
    private readonly BinaryReader _r;

    public MessageReader(byte[] data)
    {
        _r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        // An empty payload throws EndOfStreamException here.
        Type = (MessageType)_r.ReadByte();
    }

    public MessageType Type { get; }
    public long Remaining => _r.BaseStream.Length - _r.BaseStream.Position;

    public byte U8() => _r.ReadByte();
    public bool Bool() => _r.ReadBoolean();
    public ushort U16() => _r.ReadUInt16();
    public int I32() => _r.ReadInt32();
    public long I64() => _r.ReadInt64();
    public uint U32() => _r.ReadUInt32();
    public float F32() => _r.ReadSingle();
    public string Str() => _r.ReadString();
    public Vector3 V3() => new(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());

    /// <summary>
    /// Element count with a bounds check against the remaining payload, so a
    /// malformed count throws instead of allocating more than the message holds.
    /// </summary>
    public int Count(int minBytesEach = 1)
    {
        int n = _r.ReadInt32();
        // The long multiply cannot overflow. With int, n = 1,500,000,000 and 2 bytes each would
        // wrap to a negative number and pass the check.
        if (n < 0 || (long)n * minBytesEach > Remaining)
            throw new InvalidDataException($"Element count {n} exceeds the message.");
        return n;
    }

    /// <summary>Raw bytes with an i32 count.</summary>
    public byte[] Bytes() => _r.ReadBytes(Count());

    public ushort[] U16s()
    {
        // Each ushort needs two bytes, so a count of 5 requires at least 10 bytes remaining.
        var buffer = new ushort[Count(2)];
        for (int i = 0; i < buffer.Length; i++) buffer[i] = _r.ReadUInt16();
        return buffer;
    }
}
