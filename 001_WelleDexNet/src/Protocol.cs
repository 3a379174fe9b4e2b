/*
 * Defines the client–server messages, each as a class whose Write builds a byte array through a
 * MessageWriter opened with its MessageType, and whose static Read takes the same fields back from
 * a MessageReader in exactly the order Write put them. Any field added, removed or reordered in
 * one must change in the other. Appearance and ItemVisual are not framed on their own: their Write
 * appends to a writer another message already started, and their Read continues mid-stream. Some
 * trailing fields are read only when r.Remaining shows bytes are left, so a shorter message still
 * decodes with those fields at their defaults. WelcomeMessage's file list is what ContentSync.Plan
 * matches, and ContentChunkMessage is what ContentSync.Accept writes to disk.
 */
namespace WelleDex.Net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;




/// <summary>Client → server: movement input direction and the walk flag.</summary>
public sealed class MoveInputMessage
{
    public Vector3 Direction;
    public bool Walk;

    /// <summary>
    /// Direction travels as a V3 before the walk flag, and Read below must take them in that same
    /// order.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.MoveInput).V3(Direction).Bool(Walk).ToArray();
    public static MoveInputMessage Read(MessageReader r) => new()
    {
        Direction = r.V3(),
        Walk = r.Bool(),
    };
}

/// <summary>Client → server: a controlled object's input (direction and turn).</summary>
public sealed class DriveInputMessage
{
    public Vector3 Direction;
    public float Turn;
    public bool Walk;
    /// <summary>Input comes from mouse movement.</summary>
    public bool Mouse;
    /// <summary>False = no input this frame.</summary>
    public bool Active;

    /// <summary>
    /// The wire order is Direction, Turn, Walk, Mouse, Active; Read mirrors it one for one, with no
    /// optional tail.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.DriveInput).V3(Direction).F32(Turn).Bool(Walk).Bool(Mouse).Bool(Active).ToArray();

    public static DriveInputMessage Read(MessageReader r) => new()
    {
        Direction = r.V3(),
        Turn = r.F32(),
        Walk = r.Bool(),
        Mouse = r.Bool(),
        Active = r.Bool(),
    };
}

/// <summary>Server → client: the object the client now drives locally.</summary>
public sealed class ControlObjectMessage
{
    public uint ObjectId;

    public byte[] Write() => new MessageWriter(MessageType.ControlObject).U32(ObjectId).ToArray();
    public static ControlObjectMessage Read(MessageReader r) => new() { ObjectId = r.U32() };
}

/// <summary>Client → server: the login. Fields after the character resref are optional on
/// the wire (older builds omit them).</summary>
public sealed class HelloMessage
{
    public string PlayerName = "";
    public string CharacterResRef = "";
    public string PlayerKey = "";
    public bool DM;
    public string DMPassword = "";
    public bool AreaReadyHandshake;
    public string PortalWaypoint = "";
    public string Password = "";

    /// <summary>
    /// Write always sends every field, including the ones Read treats as optional, so a message
    /// from this writer carries the full tail.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.Hello)
        .Str(PlayerName).Str(CharacterResRef).Str(PlayerKey).Bool(DM).Str(DMPassword)
        .Bool(AreaReadyHandshake).Str(PortalWaypoint).Str(Password).ToArray();

    /// <summary>
    /// Only PlayerName and CharacterResRef are required. Each later step checks r.Remaining first,
    /// so decoding stops wherever a shorter message ends, and the unread fields keep their empty or
    /// false defaults.
    /// </summary>
    public static HelloMessage Read(MessageReader r)
    {
        var m = new HelloMessage
        {
            PlayerName = r.Str(), CharacterResRef = r.Str(), PlayerKey = r.Remaining > 0 ? r.Str() : "",
        };
        // DM and DMPassword are read together under one check: once any byte remains after
        // PlayerKey, both are expected.
        if (r.Remaining > 0)
        {
            m.DM = r.Bool();
            m.DMPassword = r.Str();
        }
        if (r.Remaining > 0) m.AreaReadyHandshake = r.Bool();
        if (r.Remaining > 0) m.PortalWaypoint = r.Str();
        if (r.Remaining > 0) m.Password = r.Str();
        return m;
    }
}

/// <summary>Server → client: the module, its haks and the content files it needs.</summary>
public sealed class WelcomeMessage
{
    public string ModuleName = "";
    public string CustomTlk = "";
    public List<string> Haks = [];
    public List<ContentFile> Files = [];

    public byte[] Write()
    {
        // The hak count goes out as an I32 ahead of the names, and the file count as a second I32
        // after them; Read relies on this layout to know where the file list starts.
        var w = new MessageWriter(MessageType.Welcome).Str(ModuleName).Str(CustomTlk).I32(Haks.Count);
        foreach (var h in Haks) w.Str(h);
        w.I32(Files.Count);
        // Each file entry is Kind as one byte, then Name, then Size as an I64, then Sha1. Read
        // casts Kind back from that byte unchecked, and ContentSync's Key and Extension throw
        // InvalidDataException for a kind they don't list.
        foreach (var f in Files) w.U8((byte)f.Kind).Str(f.Name).I64(f.Size).Str(f.Sha1);
        return w.ToArray();
    }

    public static WelcomeMessage Read(MessageReader r)
    {
        var m = new WelcomeMessage { ModuleName = r.Str(), CustomTlk = r.Str() };
        int n = r.Count(1);
        for (int i = 0; i < n; i++) m.Haks.Add(r.Str());
        // The file list rides at the tail; older builds omit it.
        if (r.Remaining > 0)
        {
            // With no file list, Files stays empty, so ContentSync.Plan finds nothing missing and
            // its Done is true at once.
            int files = r.Count(11);
            for (int i = 0; i < files; i++)
                m.Files.Add(new ContentFile { Kind = (ContentKind)r.U8(), Name = r.Str(), Size = r.I64(), Sha1 = r.Str() });
        }
        return m;
    }
}

/// <summary>
/// One announced content file. ContentSync.Valid requires Sha1 to be 40 hex digits, Size to be
/// non-negative and Name to be a bare file name, and Plan skips any entry that fails rather than
/// downloading it.
/// </summary>
public sealed class ContentFile
{
    public ContentKind Kind;
    public string Name = "";
    public long Size;
    public string Sha1 = "";
}

/// <summary>Client → server: ask for the file with this sha1.</summary>
public sealed class ContentRequestMessage
{
    /// <summary>
    /// This is the sha1 from a WelcomeMessage file entry; ContentSync.Accept matches arriving
    /// chunks back to its Missing list by that value, ignoring case.
    /// </summary>
    public string Sha1 = "";

    public byte[] Write() => new MessageWriter(MessageType.ContentRequest).Str(Sha1).ToArray();
    public static ContentRequestMessage Read(MessageReader r) => new() { Sha1 = r.Str() };
}

/// <summary>Server → client: one chunk of a requested file.</summary>
public sealed class ContentChunkMessage
{
    public string Sha1 = "";
    /// <summary>
    /// This is the byte position of Data within the file. ContentSync.Accept requires it to lie in
    /// 0..Size−Data.Length, using the announced size: a 100-byte file accepts a 40-byte chunk only
    /// at offsets 0 to 60.
    /// </summary>
    public long Offset;
    /// <summary>
    /// Total is carried on the wire, but ContentSync.Accept judges completeness from the announced
    /// ContentFile.Size, not from this value.
    /// </summary>
    public long Total;
    public byte[] Data = [];

    public byte[] Write() => new MessageWriter(MessageType.ContentChunk).Str(Sha1).I64(Offset).I64(Total).Bytes(Data).ToArray();
    public static ContentChunkMessage Read(MessageReader r) => new()
    {
        Sha1 = r.Str(), Offset = r.I64(), Total = r.I64(), Data = r.Bytes(),
    };
}

/// <summary>A creature's look: model ids, colours and equipped item visuals.</summary>
public sealed class Appearance
{
    public int Type;
    public int GenericDoorType;
    public byte Gender;         // 0 male, 1 female
    public byte Phenotype;
    public ushort[] BodyParts = [];
    public byte[] Colors = [];
    public int Tail;
    public int Wings;
    public float Scale = 1.0f;
    public List<ItemVisual> Equipment = [];

    /// <summary>
    /// This appends to a writer the caller already opened (SpawnMessage or AppearanceMessage), so
    /// it returns nothing and adds no message type of its own.
    /// </summary>
    public void Write(MessageWriter w)
    {
        // The equipment count goes out as an I32 after the fixed fields, followed by each
        // ItemVisual in list order.
        w.I32(Type).I32(GenericDoorType).U8(Gender).U8(Phenotype)
            .U16s(BodyParts).Bytes(Colors).I32(Tail).I32(Wings).F32(Scale)
            .I32(Equipment.Count);
        foreach (var v in Equipment) v.Write(w);
    }

    public static Appearance Read(MessageReader r)
    {
        var a = new Appearance
        {
            Type = r.I32(), GenericDoorType = r.I32(), Gender = r.U8(), Phenotype = r.U8(),
            BodyParts = r.U16s(), Colors = r.Bytes(), Tail = r.I32(), Wings = r.I32(), Scale = r.F32(),
        };
        int n = r.Count(22);
        for (int i = 0; i < n; i++) a.Equipment.Add(ItemVisual.Read(r));
        return a;
    }
}

/// <summary>One equipped item's visual: slot, base item, model parts, colours, armour parts
/// and light.</summary>
public sealed class ItemVisual
{
    public int Slot;
    public int BaseItem;
    public ushort[] ModelParts = [];
    public byte[] Colors = [];
    public ushort[] ArmorParts = [];
    /// <summary>LightColor value for an item without a light.</summary>
    public const byte NoLight = 255;
    /// <summary>
    /// This defaults to NoLight, so an ItemVisual built without setting it reads as having no
    /// light.
    /// </summary>
    public byte LightColor = NoLight;
    public byte LightLevel;

    public void Write(MessageWriter w) => w
        .I32(Slot).I32(BaseItem).U16s(ModelParts).Bytes(Colors).U16s(ArmorParts).U8(LightColor).U8(LightLevel);

    public static ItemVisual Read(MessageReader r) => new()
    {
        Slot = r.I32(), BaseItem = r.I32(), ModelParts = r.U16s(), Colors = r.Bytes(),
        ArmorParts = r.U16s(), LightColor = r.U8(), LightLevel = r.U8(),
    };
}

/// <summary>Server → client: load an area — its tiles, lighting, fog, music and ambient sound.</summary>
public sealed class LoadAreaMessage
{
    public uint AreaId;
    public uint LoadToken;
    public string ResRef = "", Name = "", Tileset = "";
    public int Width, Height;  // tile cells
    public TileInfo[] Tiles = [];
    public bool IsNight, IsInterior, IsUnderground, IsNatural;
    public uint SunAmbient, SunDiffuse, SunFogColor, MoonAmbient, MoonDiffuse, MoonFogColor;
    public byte SunFogAmount, MoonFogAmount;
    public bool SunShadows, MoonShadows;
    public float FogClipDistance;
    public string SkyBox = "";
    /// <summary>
    /// ShadowOpacity keeps this 60 when a message ends before its byte (see Read).
    /// </summary>
    public byte ShadowOpacity = 60;
    public int MusicDay, MusicNight, MusicBattle;
    public int AmbientDay, AmbientNight;
    public int AmbientDayVolume, AmbientNightVolume;
    public int MusicDelay;
    public bool DayNightCycle;
    public int LoadScreen;

    /// <summary>
    /// Tiles follow all the fixed fields, preceded by an I32 count. LoadScreen, ShadowOpacity and
    /// LoadToken are written last, after the tiles, because Read treats them as an optional tail.
    /// </summary>
    public byte[] Write()
    {
        var w = new MessageWriter(MessageType.LoadArea)
            .U32(AreaId).Str(ResRef).Str(Name).Str(Tileset).I32(Width).I32(Height)
            .Bool(IsNight).Bool(IsInterior).Bool(IsUnderground).Bool(IsNatural)
            .U32(SunAmbient).U32(SunDiffuse).U32(SunFogColor)
            .U32(MoonAmbient).U32(MoonDiffuse).U32(MoonFogColor)
            .U8(SunFogAmount).U8(MoonFogAmount).Bool(SunShadows).Bool(MoonShadows)
            .F32(FogClipDistance).Str(SkyBox).I32(MusicDay).I32(MusicNight).I32(MusicBattle)
            .I32(AmbientDay).I32(AmbientNight).I32(AmbientDayVolume).I32(AmbientNightVolume).I32(MusicDelay).Bool(DayNightCycle)
            .I32(Tiles.Length);
        foreach (var t in Tiles)
        {
            // Height is sent as one unsigned byte and cast back to sbyte on Read, so values in
            // -128..127 survive: -1 goes out as 255 and returns as -1.
            w.I32(t.Id).U8(t.Orientation).U8((byte)t.Height)
                .U8(t.MainLight1).U8(t.MainLight2).U8(t.SourceLight1).U8(t.SourceLight2).U8(t.AnimLoops);
        }
        w.I32(LoadScreen).U8(ShadowOpacity).U32(LoadToken);
        return w.ToArray();
    }

    public static LoadAreaMessage Read(MessageReader r)
    {
        var a = new LoadAreaMessage
        {
            AreaId = r.U32(), ResRef = r.Str(), Name = r.Str(), Tileset = r.Str(),
            Width = r.I32(), Height = r.I32(),
            IsNight = r.Bool(), IsInterior = r.Bool(), IsUnderground = r.Bool(), IsNatural = r.Bool(),
            SunAmbient = r.U32(), SunDiffuse = r.U32(), SunFogColor = r.U32(),
            MoonAmbient = r.U32(), MoonDiffuse = r.U32(), MoonFogColor = r.U32(),
            SunFogAmount = r.U8(), MoonFogAmount = r.U8(), SunShadows = r.Bool(), MoonShadows = r.Bool(),
            FogClipDistance = r.F32(), SkyBox = r.Str(), MusicDay = r.I32(), MusicNight = r.I32(), MusicBattle = r.I32(), AmbientDay = r.I32(), AmbientNight = r.I32(), AmbientDayVolume = r.I32(), AmbientNightVolume = r.I32(), MusicDelay = r.I32(), DayNightCycle = r.Bool(),
        };
        // The 11 matches one tile entry as written above: a 4-byte I32 id plus seven single-byte
        // fields.
        a.Tiles = new TileInfo[r.Count(11)];
        for (int i = 0; i < a.Tiles.Length; i++)
        {
            a.Tiles[i] = new TileInfo
            {
                Id = r.I32(), Orientation = r.U8(), Height = (sbyte)r.U8(),
                MainLight1 = r.U8(), MainLight2 = r.U8(), SourceLight1 = r.U8(), SourceLight2 = r.U8(), AnimLoops = r.U8(),
            };
        }
        // LoadScreen/ShadowOpacity/LoadToken ride at the tail; older builds omit them.
        if (r.Remaining >= 4) a.LoadScreen = r.I32();
        // Each tail field is checked against its own size. A message holding only LoadScreen
        // therefore leaves ShadowOpacity at 60 and LoadToken at 0.
        if (r.Remaining >= 1) a.ShadowOpacity = r.U8();
        if (r.Remaining >= 4) a.LoadToken = r.U32();
        return a;
    }
}

/// <summary>
/// Server → client: a new object with its position, flags, full Appearance and movement speeds.
/// Appearance is written mid-message, between Flags and WalkSpeed, so any change to its layout
/// shifts every field after it.
/// </summary>
public sealed class SpawnMessage
{
    public uint ObjectId;
    public ObjectKind Kind;
    public string Tag = "";
    public string Name = "";
    public Vector3 Position;
    public float Facing;      // radians
    public ObjectFlags Flags;
    public Appearance Appearance = new();
    public float WalkSpeed;
    public float RunSpeed;
    public string Portrait = "";
    public string Extra = "";

    public byte[] Write()
    {
        var w = new MessageWriter(MessageType.Spawn)
            .U32(ObjectId).U8((byte)Kind).Str(Tag).Str(Name).V3(Position).F32(Facing).U32((uint)Flags);
        Appearance.Write(w);
        return w.F32(WalkSpeed).F32(RunSpeed).Str(Portrait).Str(Extra).ToArray();
    }

    public static SpawnMessage Read(MessageReader r) => new()
    {
        ObjectId = r.U32(), Kind = (ObjectKind)r.U8(), Tag = r.Str(), Name = r.Str(), Position = r.V3(),
        Facing = r.F32(), Flags = (ObjectFlags)r.U32(), Appearance = Appearance.Read(r),
        WalkSpeed = r.F32(), RunSpeed = r.F32(), Portrait = r.Str(), Extra = r.Str(),
    };
}


/// <summary>
/// This is a per-object state refresh with no optional fields: Read expects all nine fields.
/// FootstepType defaults to -1 only on a freshly built instance.
/// </summary>
public sealed class UpdateMessage
{
    public uint ObjectId;
    public Vector3 Position;
    public float Facing;
    public float Speed;
    public MovementMode Mode;
    public ObjectFlags Flags;
    public bool InCombat;
    public int Surface;
    /// <summary>Footstep sound type, -1 = none.</summary>
    public int FootstepType = -1;

    /// <summary>
    /// Mode goes out as one byte and Flags as a U32; Read casts both back to their enums without
    /// checking the value.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.Update)
        .U32(ObjectId).V3(Position).F32(Facing).F32(Speed).U8((byte)Mode).U32((uint)Flags)
        .Bool(InCombat).I32(Surface).I32(FootstepType).ToArray();

    public static UpdateMessage Read(MessageReader r) => new()
    {
        ObjectId = r.U32(),
        Position = r.V3(),
        Facing = r.F32(),
        Speed = r.F32(),
        Mode = (MovementMode)r.U8(),
        Flags = (ObjectFlags)r.U32(),
        InCombat = r.Bool(),
        Surface = r.I32(),
        FootstepType = r.I32(),
    };
}

/// <summary>Appearance change for an existing creature (same vocabulary as Spawn's
/// Appearance).</summary>
public sealed class AppearanceMessage
{
    public uint ObjectId;
    public Appearance Appearance = new();

    /// <summary>
    /// This reuses Appearance.Write after the object id, so the appearance layout here matches
    /// SpawnMessage's exactly.
    /// </summary>
    public byte[] Write()
    {
        var w = new MessageWriter(MessageType.Appearance).U32(ObjectId);
        Appearance.Write(w);
        return w.ToArray();
    }

    public static AppearanceMessage Read(MessageReader r) => new()
    {
        ObjectId = r.U32(), Appearance = Appearance.Read(r),
    };
}

/// <summary>Client → server: a request of the given kind with a JSON payload.</summary>
public sealed class ClientRequestMessage
{
    public string Kind = "";
    public string Json = "";

    /// <summary>
    /// Kind and Json pass through as plain strings; nothing here parses or checks the JSON.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.ClientRequest).Str(Kind).Str(Json).ToArray();
    public static ClientRequestMessage Read(MessageReader r) => new() { Kind = r.Str(), Json = r.Str() };
}

/// <summary>One stored character: file name, name, classes, portrait and level.</summary>
public sealed class CharacterEntry
{
    public string File = "";
    public string Name = "";
    public string Classes = "";
    public string Portrait = "";
    public int Level;
}

/// <summary>Server → client: the characters to choose from, and whether a new one may be made.</summary>
public sealed class CharacterListMessage
{
    public VaultMode Mode;
    public bool AllowNew;
    public List<CharacterEntry> Characters = [];

    public byte[] Write()
    {
        // The list count and each Level go out as 16-bit values, so both must stay within 0..65535
        // to read back as sent.
        var w = new MessageWriter(MessageType.CharacterList).U8((byte)Mode).Bool(AllowNew).U16((ushort)Characters.Count);
        foreach (var c in Characters) w.Str(c.File).Str(c.Name).Str(c.Classes).Str(c.Portrait).U16((ushort)c.Level);
        return w.ToArray();
    }

    public static CharacterListMessage Read(MessageReader r)
    {
        var m = new CharacterListMessage { Mode = (VaultMode)r.U8(), AllowNew = r.Bool() };
        int n = r.U16();
        for (int i = 0; i < n; i++) m.Characters.Add(new CharacterEntry { File = r.Str(), Name = r.Str(), Classes = r.Str(), Portrait = r.Str(), Level = r.U16() });
        return m;
    }
}

public sealed class CharacterChoiceMessage
{
    /// <summary>The chosen character's file name.</summary>
    public string File = "";
    /// <summary>The character file's bytes, where the client supplies them.</summary>
    public byte[] Bic = [];

    /// <summary>
    /// Bic is written even when empty, so Read always expects the byte block after File.
    /// </summary>
    public byte[] Write() => new MessageWriter(MessageType.CharacterChoice).Str(File).Bytes(Bic).ToArray();
    public static CharacterChoiceMessage Read(MessageReader r) => new() { File = r.Str(), Bic = r.Bytes() };
}

/// <summary>Server → client: remove an object (death/unload).</summary>
public sealed class DespawnMessage
{
    public uint ObjectId;
    /// <summary>The object leaves a decaying corpse.</summary>
    public bool DecayingCorpse;
    public byte[] Write() => new MessageWriter(MessageType.Despawn).U32(ObjectId).Bool(DecayingCorpse).ToArray();

    /// <summary>
    /// DecayingCorpse stays false when the message ends before its flag byte.
    /// </summary>
    public static DespawnMessage Read(MessageReader r)
    {
        var m = new DespawnMessage { ObjectId = r.U32() };
        if (r.Remaining > 0) m.DecayingCorpse = r.Bool();  // older builds omit it
        return m;
    }
}
