/*
 * Defines the client-to-server order messages of major group 6 as nested classes of one static
 * container, each pairing a fixed minor id with a fixed field layout. Every nested message derives
 * from NwnMessage, reports major 6 and ClientToServer, and moves its properties through an
 * NwnReader in Read and an NwnWriter in Write. Read must consume fields in exactly the order Write
 * emits them, because these methods write no field tags of their own. Optional fields are
 * controlled by a sentinel target id, a presence bool, a mode value or bits of CastSpellFlags. The
 * two enums at the end type those controlling values.
 */
using System;
using System.Numerics;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// GameInputs (major id 6): all client-to-server: orders the creature issues.
/// </summary>
public static class InputMessages
{
    /// <summary>Minor 1, client->server. Walk to a waypoint: area, position,
    /// event number, run and client-moving flags, move mode and the
    /// clicked-on object.</summary>
    public sealed class InputWalkToWayPoint : NwnMessage
    {
        /// <summary>
        /// The constants identify the message type without an instance, and the overriding Major
        /// and Minor properties return the same constants, so the static and instance identities
        /// cannot drift apart. Minor ids in this container run from 1 to 38 in declaration order,
        /// with no gaps.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x01;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The byte layout here comes from the explicit call sequence in Read and Write, not from
        /// the order of these attributes.
        /// </summary>
        [NwnField("area")]
        public uint Area { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }
        [NwnField("event_number")]
        public byte EventNumber { get; set; }
        [NwnField("run")]
        public bool Run { get; set; }
        [NwnField("client_moving")]
        public bool ClientMoving { get; set; }
        /// <summary>Client move mode.</summary>
        [NwnField("move_mode")]
        public byte MoveMode { get; set; }
        /// <summary>Object the move was requested for.</summary>
        [NwnField("clicked_on")]
        public uint ClickedOn { get; set; }

        /// <summary>
        /// The field order is the wire contract and matches Write call for call. Moving one read
        /// without moving the matching write shifts every later field.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            // C# evaluates tuple elements left to right, so the three ReadFloat calls fill X, Y
            // and Z in wire order.
            Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            EventNumber = r.ReadByte();
            Run = r.ReadBool();
            ClientMoving = r.ReadBool();
            MoveMode = r.ReadByte();
            ClickedOn = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            // The tuple is deconstructed so the floats go out as X, Y, Z, the same order Read
            // assigns them.
            var (x, y, z) = Position;
            w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            w.WriteByte(EventNumber);
            w.WriteBool(Run);
            w.WriteBool(ClientMoving);
            w.WriteByte(MoveMode);
            w.WriteObjectId(ClickedOn);
        }
    }

    /// <summary>Minor 2, client->server. Object id: attack target.</summary>
    public sealed class InputAttack : NwnMessage
    {
        /// <summary>
        /// The payload is one object id and nothing else, so Read and Write are single calls.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x02;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        /// <summary>
        /// Read and Write each handle one object id through the same ReadObjectId and WriteObjectId
        /// pair, which keeps the two directions symmetric.
        /// </summary>
        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 3, client->server. Change a door's state. Object id:
    /// door, word: new animation/state.</summary>
    public sealed class InputChangeDoorState : NwnMessage
    {
        /// <summary>
        /// The payload is an object id followed by a 16-bit word, with no optional parts.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x03;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("door")]
        public uint Door { get; set; }
        [NwnField("animation")]
        public ushort Animation { get; set; }

        /// <summary>
        /// The door id is read before the word. Swapping the two reads without swapping the writes
        /// would put the animation bits into the id.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Door = r.ReadObjectId();
            // ReadWord yields a ushort, which matches the Animation property type without a cast.
            Animation = r.ReadWord();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Door);
            w.WriteWord(Animation);
        }
    }

    /// <summary>Minor 4, client->server. Play an animation with a target,
    /// a position and a duration.</summary>
    public sealed class InputPlayAnimation : NwnMessage
    {
        /// <summary>
        /// The animation word leads this payload, unlike the door message, where the object id
        /// comes first.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x04;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>Animation id.</summary>
        [NwnField("animation")]
        public ushort Animation { get; set; }
        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }
        /// <summary>Animation duration.</summary>
        [NwnField("duration")]
        public float Duration { get; set; }

        /// <summary>
        /// The wire order is animation word, target id, three position floats, then the duration
        /// float.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Animation = r.ReadWord();
            Target = r.ReadObjectId();
            Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            // Duration follows the position as a fourth consecutive float, so a reader that skips
            // one of the position floats would take the duration as Z.
            Duration = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteWord(Animation);
            w.WriteObjectId(Target);
            var (x, y, z) = Position;
            w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            w.WriteFloat(Duration);
        }
    }

    /// <summary>Minor 5, client->server. Examine: an object to examine.</summary>
    public sealed class InputExamine : NwnMessage
    {
        public const byte MajorId = 0x06, MinorId = 0x05;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 6, client->server. Feat use: feat, sub-feat,
    /// target. Target id 0x7f000000 means a ground position follows as
    /// three floats.</summary>
    public sealed class InputUseFeat : NwnMessage
    {
        /// <summary>
        /// The length of this payload depends on the Target value, not on a separate flag.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x06;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("feat")]
        public ushort Feat { get; set; }
        [NwnField("sub_feat")]
        public ushort SubFeat { get; set; }
        [NwnField("target")]
        public uint Target { get; set; }
        /// <summary>
        /// Position is meaningful only when Target equals the sentinel named in the summary.
        /// </summary>
        [NwnField("position")]
        public (float X, float Y, float Z)? Position { get; set; }

        public override void Read(NwnReader r)
        {
            Feat = r.ReadWord();
            SubFeat = r.ReadWord();
            Target = r.ReadObjectId();
            // The test uses the Target just read, so the sentinel alone decides whether three more
            // floats are consumed. Any other id sets Position to null, which also clears a value
            // left on a reused instance.
            if (Target == 0x7F000000)
                Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else
                Position = null;
        }

        /// <summary>
        /// Write repeats the same sentinel test, so both directions agree on whether the floats
        /// exist.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteWord(Feat);
            w.WriteWord(SubFeat);
            w.WriteObjectId(Target);
            // The choice is made from Target, not from Position. A Position set alongside an
            // ordinary target is not written and reads back as null.
            if (Target == 0x7F000000)
            {
                // GetValueOrDefault gives (0, 0, 0) when Position is null, so the sentinel target
                // still produces the three floats Read expects.
                var (x, y, z) = Position.GetValueOrDefault();
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            }
        }
    }

    /// <summary>Minor 7, client->server. Skill use: skill, sub-skill,
    /// target object and position floats.</summary>
    public sealed class InputUseSkill : NwnMessage
    {
        /// <summary>
        /// Unlike feat use, this message always carries a position, so it has no optional parts.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x07;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Skill and sub-skill are single bytes here, while InputUseFeat sends its feat ids as
        /// 16-bit words.
        /// </summary>
        [NwnField("skill")]
        public byte Skill { get; set; }
        [NwnField("sub_skill")]
        public byte SubSkill { get; set; }
        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        public override void Read(NwnReader r)
        {
            Skill = r.ReadByte();
            SubSkill = r.ReadByte();
            Target = r.ReadObjectId();
            // Position is read unconditionally, whatever Target holds, which is why the property
            // is not nullable.
            Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(Skill);
            w.WriteByte(SubSkill);
            w.WriteObjectId(Target);
            var (x, y, z) = Position;
            w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
        }
    }

    /// <summary>Minor 8, client->server. Start dialog with target.</summary>
    public sealed class InputDialog : NwnMessage
    {
        /// <summary>
        /// The payload is just the target object id.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x08;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        /// <summary>
        /// The single object id makes up the whole payload in both directions.
        /// </summary>
        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 9, client->server. Use item. The sub-property index,
    /// the target and the position are each preceded by a presence flag
    /// and omitted from the wire when absent.</summary>
    public sealed class InputUseItem : NwnMessage
    {
        /// <summary>
        /// Three of the five fields are optional, each guarded by its own presence bool.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x09;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The item id comes first, then the active property index byte. The index has no presence
        /// flag and is always sent.
        /// </summary>
        [NwnField("item")]
        public uint Item { get; set; }
        /// <summary>Index of the item property to use.</summary>
        [NwnField("active_property_index")]
        public byte ActivePropertyIndex { get; set; }
        /// <summary>Sub-property sent only when an index is present.</summary>
        [NwnField("sub_property_index")]
        public byte? SubPropertyIndex { get; set; }
        /// <summary>
        /// As with SubPropertyIndex, null maps to a false presence flag and nothing more on the
        /// wire.
        /// </summary>
        [NwnField("target")]
        public uint? Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z)? Position { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            ActivePropertyIndex = r.ReadByte();
            // Each optional part is a bool followed, only when true, by its value. The flags are
            // interleaved with their values rather than grouped at the front.
            if (r.ReadBool()) SubPropertyIndex = r.ReadByte();
            else SubPropertyIndex = null;
            // This flag is read only after the sub-property value, if any, has been consumed.
            if (r.ReadBool()) Target = r.ReadObjectId();
            else Target = null;
            // A true flag consumes three floats; false sets Position to null and ends the payload.
            if (r.ReadBool())
                Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else
                Position = null;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteByte(ActivePropertyIndex);
            // For example, with SubPropertyIndex null, Target 5 and Position null, Write emits
            // item id, index byte, false, true, id 5, false. Read walks the same sequence and
            // restores null, 5, null.
            w.WriteBool(SubPropertyIndex.HasValue);
            if (SubPropertyIndex.HasValue) w.WriteByte(SubPropertyIndex.Value);
            w.WriteBool(Target.HasValue);
            if (Target.HasValue) w.WriteObjectId(Target.Value);
            w.WriteBool(Position.HasValue);
            if (Position.HasValue)
            {
                // Value is reached only after the HasValue check, so it cannot throw
                // InvalidOperationException here.
                var (x, y, z) = Position.Value;
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            }
        }
    }

    /// <summary>Minor 10, client->server. Toggle a combat mode; the target
    /// dword is present only for Counterspell.</summary>
    public sealed class InputToggleMode : NwnMessage
    {
        public const byte MajorId = 0x06, MinorId = 0x0a;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>Combat mode to toggle.</summary>
        [NwnField("mode")]
        public ToggleMode Mode { get; set; }
        /// <summary>Present only for Counterspell (counterspell target id).</summary>
        [NwnField("target")]
        public uint? Target { get; set; }

        public override void Read(NwnReader r)
        {
            // Mode travels as a single byte, with the Byte wire type passed explicitly to
            // ReadInteger and WriteInteger. The enum cast does not validate, so a byte outside
            // 0–12 is kept as an undefined ToggleMode value.
            Mode = (ToggleMode)r.ReadInteger(NwnWireType.Byte);
            // Only Counterspell (5) reads a target id. For a mode such as PowerAttack (3), the
            // payload ends after the mode byte and Target becomes null.
            if (Mode == ToggleMode.Counterspell) Target = r.ReadObjectId();
            else Target = null;
        }

        /// <summary>
        /// Write applies the same mode test as Read, so the presence of the id is implied by the
        /// mode and needs no flag.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, (long)Mode);
            // With Counterspell and a null Target, GetValueOrDefault writes object id 0, so Read
            // still finds an id to consume. For other modes, a Target that is set is not written.
            if (Mode == ToggleMode.Counterspell) w.WriteObjectId(Target.GetValueOrDefault());
        }
    }

    /// <summary>Minor 11, client->server. Use/open an object.</summary>
    public sealed class InputUseObject : NwnMessage
    {
        /// <summary>
        /// The payload is the target id followed by two bools.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x0b;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("close_inventory")]
        public bool CloseInventory { get; set; }
        /// <summary>True when produced by a left-click.</summary>
        [NwnField("left_click")]
        public bool LeftClick { get; set; }

        /// <summary>
        /// The two bools carry no names on the wire, so close_inventory must stay before left_click
        /// in both Read and Write.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            CloseInventory = r.ReadBool();
            LeftClick = r.ReadBool();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteBool(CloseInventory);
            w.WriteBool(LeftClick);
        }
    }

    /// <summary>Minor 12, client->server. Try unlocking the object.</summary>
    public sealed class InputUnlockObject : NwnMessage
    {
        /// <summary>
        /// The payload is only the object id of the thing to unlock.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x0c;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 13, client->server. Rest (no data).</summary>
    public sealed class InputRest : NwnMessage
    {
        /// <summary>
        /// This message has no payload.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x0d;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Empty Read and Write mean the message is identified by major and minor alone, with no
        /// payload bytes consumed or produced.
        /// </summary>
        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 14, client->server. Lock the target.</summary>
    public sealed class InputLockObject : NwnMessage
    {
        public const byte MajorId = 0x06, MinorId = 0x0e;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 15, client->server. Cease drag mode (no data).</summary>
    public sealed class InputStopDragMode : NwnMessage
    {
        /// <summary>
        /// This is a payload-free message, like InputRest.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x0f;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 16. Memorize spell (prepared casters).</summary>
    public sealed class InputMemorizeSpell : NwnMessage
    {
        /// <summary>
        /// Memorize carries a class byte, spell dword and three more bytes.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x10;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("multi_class")]
        public byte MultiClass { get; set; }
        /// <summary>
        /// SpellId is a 32-bit dword read with ReadDword, not ReadObjectId, even though it is a
        /// uint like the object ids.
        /// </summary>
        [NwnField("spell_id")]
        public uint SpellId { get; set; }
        [NwnField("spell_slot")]
        public byte SpellSlot { get; set; }
        [NwnField("domain_level")]
        public byte DomainLevel { get; set; }
        [NwnField("meta_type")]
        public byte MetaType { get; set; }

        /// <summary>
        /// The order is class byte, spell dword, slot, domain level, meta type. InputCastSpell
        /// sends the spell id before the class byte, so the two layouts are not interchangeable.
        /// </summary>
        public override void Read(NwnReader r)
        {
            MultiClass = r.ReadByte();
            SpellId = r.ReadDword();
            SpellSlot = r.ReadByte();
            DomainLevel = r.ReadByte();
            MetaType = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(MultiClass);
            w.WriteDword(SpellId);
            w.WriteByte(SpellSlot);
            w.WriteByte(DomainLevel);
            w.WriteByte(MetaType);
        }
    }

    /// <summary>Minor 17. Un-memorize spell.</summary>
    public sealed class InputUnMemorizeSpell : NwnMessage
    {
        /// <summary>
        /// Un-memorize names the slot by position, not by spell id.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x11;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Class, level and slot are three single bytes, and the message has nothing optional.
        /// </summary>
        [NwnField("multi_class")]
        public byte MultiClass { get; set; }
        [NwnField("spell_level")]
        public byte SpellLevel { get; set; }
        [NwnField("spell_slot")]
        public byte SpellSlot { get; set; }

        public override void Read(NwnReader r)
        {
            MultiClass = r.ReadByte();
            SpellLevel = r.ReadByte();
            SpellSlot = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteByte(MultiClass);
            w.WriteByte(SpellLevel);
            w.WriteByte(SpellSlot);
        }
    }

    /// <summary>Minor 18. Cast spell with optional object target and/or
    /// position; flag bit 1 adds the target, bit 2 the position.</summary>
    public sealed class InputCastSpell : NwnMessage
    {
        /// <summary>
        /// The payload length varies with two bits of the flags byte.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x12;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("spell_id")]
        public uint SpellId { get; set; }
        [NwnField("multi_class")]
        public byte MultiClass { get; set; }
        [NwnField("domain_level")]
        public byte DomainLevel { get; set; }
        [NwnField("meta_type")]
        public byte MetaType { get; set; }
        /// <summary>
        /// Flags goes over the wire as one byte, and its HasTarget and HasPosition bits choose
        /// which optional fields follow it.
        /// </summary>
        [NwnField("flags")]
        public CastSpellFlags Flags { get; set; }
        [NwnField("target")]
        public uint? Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z)? Position { get; set; }
        /// <summary>
        /// SpellTargetType comes after the optional fields, so its offset in the stream shifts with
        /// the flags.
        /// </summary>
        [NwnField("spell_target_type")]
        public ushort SpellTargetType { get; set; }

        public override void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            MultiClass = r.ReadByte();
            DomainLevel = r.ReadByte();
            MetaType = r.ReadByte();
            // The flags byte must be read before the optional fields, because the following tests
            // depend on it.
            Flags = (CastSpellFlags)r.ReadInteger(NwnWireType.Byte);
            // HasFlag tests each bit on its own, so both optional fields can appear. Flags 0x3
            // reads a target id and then three floats, 0x1 reads only the id, and 0x0 reads
            // neither.
            if (Flags.HasFlag(CastSpellFlags.HasTarget)) Target = r.ReadObjectId();
            else Target = null;
            // The Spontaneous bit is not tested here, so it adds no bytes to the payload.
            if (Flags.HasFlag(CastSpellFlags.HasPosition))
                Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else
                Position = null;
            // This word is read unconditionally as the last field. When no optional bits are set,
            // it lands right after the flags byte.
            SpellTargetType = r.ReadWord();
        }

        /// <summary>
        /// Write follows the same flag tests as Read and ends with the target type word, so the two
        /// stay aligned.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteByte(MultiClass);
            w.WriteByte(DomainLevel);
            w.WriteByte(MetaType);
            w.WriteInteger(NwnWireType.Byte, (long)Flags);
            // Write follows the flags, not the nullables. A HasTarget bit with a null Target
            // writes id 0, and a Target set without the bit is omitted and reads back as null.
            if (Flags.HasFlag(CastSpellFlags.HasTarget)) w.WriteObjectId(Target.GetValueOrDefault());
            if (Flags.HasFlag(CastSpellFlags.HasPosition))
            {
                // A null Position under HasPosition writes three zero floats, which keeps the
                // float count Read expects.
                var (x, y, z) = Position.GetValueOrDefault();
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            }
            w.WriteWord(SpellTargetType);
        }
    }

    /// <summary>Minor 19. Possess the familiar (no data).</summary>
    public sealed class InputPossessFamiliar : NwnMessage
    {
        /// <summary>
        /// This is a payload-free message.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x13;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 20. Cancel an action by action id and group id.</summary>
    public sealed class InputCancelAction : NwnMessage
    {
        /// <summary>
        /// The payload is two 16-bit words.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x14;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The action id is sent before the group id, and Read and Write keep that order.
        /// </summary>
        [NwnField("action_id")]
        public ushort ActionId { get; set; }
        [NwnField("group_id")]
        public ushort GroupId { get; set; }

        public override void Read(NwnReader r)
        {
            ActionId = r.ReadWord();
            GroupId = r.ReadWord();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteWord(ActionId);
            w.WriteWord(GroupId);
        }
    }

    /// <summary>Minor 21. Debug: request object info for the clicked object.</summary>
    public sealed class InputGetObjectDebugInfo : NwnMessage
    {
        /// <summary>
        /// The payload is just the clicked object id.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x15;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) => Target = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Target);
    }

    /// <summary>Minor 22. Merge two item stacks.</summary>
    public sealed class InputMergeItem : NwnMessage
    {
        public const byte MajorId = 0x06, MinorId = 0x16;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The target item id precedes the source item id. Swapping the calls in only one of Read
        /// or Write would exchange the two ids.
        /// </summary>
        [NwnField("target_item")]
        public uint TargetItem { get; set; }
        [NwnField("source_item")]
        public uint SourceItem { get; set; }

        /// <summary>
        /// Both fields are object ids of the same encoding, so nothing on the wire distinguishes
        /// them except their order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            TargetItem = r.ReadObjectId();
            SourceItem = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(TargetItem);
            w.WriteObjectId(SourceItem);
        }
    }

    /// <summary>Minor 23. Split an item stack by a count.</summary>
    public sealed class InputSplitItem : NwnMessage
    {
        /// <summary>
        /// The payload is the stack's object id followed by a 16-bit count.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x17;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("item")]
        public uint Item { get; set; }
        /// <summary>
        /// Count is a ushort word, so a split count is limited to 0–65535.
        /// </summary>
        [NwnField("count")]
        public ushort Count { get; set; }

        public override void Read(NwnReader r)
        {
            Item = r.ReadObjectId();
            Count = r.ReadWord();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Item);
            w.WriteWord(Count);
        }
    }

    /// <summary>Minor 24. Toggle the game pause state.</summary>
    public sealed class InputTogglePauseRequest : NwnMessage
    {
        /// <summary>
        /// Unlike InputSetPauseRequest, this message carries no wanted state; it has no payload.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x18;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The empty payload is the whole message.
        /// </summary>
        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 25. Set the game pause state explicitly.</summary>
    public sealed class InputSetPauseRequest : NwnMessage
    {
        /// <summary>
        /// Carries the wanted pause state as one bool.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x19;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("pause")]
        public bool Pause { get; set; }

        /// <summary>
        /// The payload is exactly one bool in each direction.
        /// </summary>
        public override void Read(NwnReader r) => Pause = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(Pause);
    }

    /// <summary>Minor 26. Toggle always-run mode.</summary>
    public sealed class InputAlwaysRun : NwnMessage
    {
        public const byte MajorId = 0x06, MinorId = 0x1a;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// The requested state travels as an explicit bool rather than being implied by the message
        /// alone.
        /// </summary>
        [NwnField("always_run")]
        public bool AlwaysRun { get; set; }

        public override void Read(NwnReader r) => AlwaysRun = r.ReadBool();
        public override void Write(NwnWriter w) => w.WriteBool(AlwaysRun);
    }

    /// <summary>Minor 27. Command an associate (henchman/companion).</summary>
    public sealed class InputAssociateCommand : NwnMessage
    {
        /// <summary>
        /// The payload is an associate object id followed by a signed command.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x1b;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("associate")]
        public uint Associate { get; set; }
        /// <summary>
        /// Command is a signed int handled with ReadInt and WriteInt, unlike the unsigned words and
        /// dwords used elsewhere in this container.
        /// </summary>
        [NwnField("command")]
        public int Command { get; set; }

        public override void Read(NwnReader r)
        {
            Associate = r.ReadObjectId();
            Command = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Associate);
            w.WriteInt(Command);
        }
    }

    /// <summary>Minor 28. Turn on the spot to face a direction.</summary>
    public sealed class InputTurnOnSpot : NwnMessage
    {
        /// <summary>
        /// Facing is given as two floats with no Z component.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x1c;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// X is sent before Y, and both methods keep that order.
        /// </summary>
        [NwnField("direction_x")]
        public float DirectionX { get; set; }
        [NwnField("direction_y")]
        public float DirectionY { get; set; }

        public override void Read(NwnReader r)
        {
            DirectionX = r.ReadFloat();
            DirectionY = r.ReadFloat();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteFloat(DirectionX);
            w.WriteFloat(DirectionY);
        }
    }

    /// <summary>Minor 29. Drive control: position, area, bearing, pathfind
    /// event number and drive flags.</summary>
    public sealed class InputDriveControl : NwnMessage
    {
        /// <summary>
        /// The payload mixes floats, an object id, a word with an extra argument and two bytes.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x1d;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// X and Y are separate floats with no Z, sent before the area id, which reverses the
        /// area-then-position order of InputWalkToWayPoint.
        /// </summary>
        [NwnField("x")]
        public float X { get; set; }
        [NwnField("y")]
        public float Y { get; set; }
        [NwnField("area")]
        public uint Area { get; set; }
        [NwnField("bearing")]
        public ushort Bearing { get; set; }
        [NwnField("pathfind_event_number")]
        public byte PathfindEventNumber { get; set; }
        [NwnField("drive_flags")]
        public byte DriveFlags { get; set; }

        /// <summary>
        /// The order is X, Y, area, bearing, event byte, then drive flags, mirrored exactly by
        /// Write.
        /// </summary>
        public override void Read(NwnReader r)
        {
            X = r.ReadFloat();
            Y = r.ReadFloat();
            Area = r.ReadObjectId();
            // ReadWord receives 12 here, and Write passes the same 12 to WriteWord. The two
            // arguments must stay equal, or Bearing and every later field decode out of step.
            Bearing = r.ReadWord(12);
            PathfindEventNumber = r.ReadByte();
            DriveFlags = r.ReadByte();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteFloat(X);
            w.WriteFloat(Y);
            w.WriteObjectId(Area);
            // This argument matches the one given to ReadWord in Read.
            w.WriteWord(Bearing, 12);
            w.WriteByte(PathfindEventNumber);
            w.WriteByte(DriveFlags);
        }
    }

    /// <summary>Minor 30. Cancel a polymorph effect.</summary>
    public sealed class InputCancelPolymorph : NwnMessage
    {
        /// <summary>
        /// The payload is the creature's object id.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x1e;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("creature")]
        public uint Creature { get; set; }

        public override void Read(NwnReader r) => Creature = r.ReadObjectId();
        public override void Write(NwnWriter w) => w.WriteObjectId(Creature);
    }

    /// <summary>Minor 31. Export request (no data).</summary>
    public sealed class InputExportRequest : NwnMessage
    {
        /// <summary>
        /// This message has no payload; the major and minor ids are its entire content.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x1f;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 32. Quick-save the game.</summary>
    public sealed class InputQuickSave : NwnMessage
    {
        /// <summary>
        /// This is a payload-free message.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x20;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 33. Abort drive control (alongside minor 29).</summary>
    public sealed class InputAbortDriveControl : NwnMessage
    {
        /// <summary>
        /// This is a payload-free message; only its minor id separates it from InputDriveControl.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x21;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 34. Cancel a GUI timing event.</summary>
    public sealed class InputCancelGuiTimingEvent : NwnMessage
    {
        /// <summary>
        /// This is a payload-free message.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x22;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { }

        public override void Write(NwnWriter w) { }
    }

    /// <summary>Minor 35. Cast a spell-like ability.</summary>
    public sealed class InputCastSpellLikeAbility : NwnMessage
    {
        /// <summary>
        /// Shares CastSpellFlags and its optional-field rules with InputCastSpell.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x23;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("spell_id")]
        public uint SpellId { get; set; }
        /// <summary>
        /// A single caster level byte takes the place of InputCastSpell's class, domain and meta
        /// bytes.
        /// </summary>
        [NwnField("caster_level")]
        public byte CasterLevel { get; set; }
        [NwnField("flags")]
        public CastSpellFlags Flags { get; set; }
        [NwnField("target")]
        public uint? Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z)? Position { get; set; }

        /// <summary>
        /// The flag-driven optional fields work as in InputCastSpell, but the payload ends after
        /// the position, with no trailing target type word.
        /// </summary>
        public override void Read(NwnReader r)
        {
            SpellId = r.ReadDword();
            CasterLevel = r.ReadByte();
            Flags = (CastSpellFlags)r.ReadInteger(NwnWireType.Byte);
            if (Flags.HasFlag(CastSpellFlags.HasTarget)) Target = r.ReadObjectId();
            else Target = null;
            if (Flags.HasFlag(CastSpellFlags.HasPosition))
                Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            else
                Position = null;
        }

        /// <summary>
        /// Write mirrors Read, so the last bytes are the optional floats, or the flags byte when no
        /// optional bit is set.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteDword(SpellId);
            w.WriteByte(CasterLevel);
            w.WriteInteger(NwnWireType.Byte, (long)Flags);
            // As in InputCastSpell, the flags decide what is written, and a null Target or
            // Position is written as id 0 or (0, 0, 0).
            if (Flags.HasFlag(CastSpellFlags.HasTarget)) w.WriteObjectId(Target.GetValueOrDefault());
            if (Flags.HasFlag(CastSpellFlags.HasPosition))
            {
                var (x, y, z) = Position.GetValueOrDefault();
                w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            }
        }
    }

    /// <summary>Minor 36. Broadcast an associate command to all associates.</summary>
    public sealed class InputBroadcastAssociateCommand : NwnMessage
    {
        /// <summary>
        /// Carries only a signed command, with no associate id, unlike InputAssociateCommand.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x24;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("command")]
        public int Command { get; set; }

        public override void Read(NwnReader r) => Command = r.ReadInt();
        public override void Write(NwnWriter w) => w.WriteInt(Command);
    }

    /// <summary>Minor 37. Target chosen at a selected position.</summary>
    public sealed class InputTargetSelected : NwnMessage
    {
        /// <summary>
        /// The target id and the position are always both sent.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x25;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        /// <summary>
        /// The id is followed by three floats, and the payload has no optional parts.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            var (x, y, z) = Position;
            w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
        }
    }

    /// <summary>Minor 38. Tile action at a position.</summary>
    public sealed class InputTileAction : NwnMessage
    {
        /// <summary>
        /// The payload is an area id, three floats and a signed action int.
        /// </summary>
        public const byte MajorId = 0x06, MinorId = 0x26;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }
        /// <summary>
        /// Action is a signed int read and written after the position.
        /// </summary>
        [NwnField("action")]
        public int Action { get; set; }

        /// <summary>
        /// The order is area, X, Y, Z, action, matching Write.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            Position = (r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            Action = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            var (x, y, z) = Position;
            w.WriteFloat(x); w.WriteFloat(y); w.WriteFloat(z);
            w.WriteInt(Action);
        }
    }

    /// <summary>
    /// The values are combinable bits, and HasFlag in the cast-spell messages tests each one
    /// separately.
    /// </summary>
    [Flags]
    public enum CastSpellFlags : long
    {
        HasTarget = 0x1,
        HasPosition = 0x2,
        /// <summary>
        /// No Read or Write here tests this bit, so it only passes through inside the flags byte.
        /// </summary>
        Spontaneous = 0x4,
    }

    /// <summary>
    /// Values 0–12 fit in the single byte used on the wire, and the long base type matches the
    /// (long) conversions passed to WriteInteger.
    /// </summary>
    public enum ToggleMode : long
    {
        Detect = 0,
        Stealth = 1,
        Parry = 2,
        PowerAttack = 3,
        ImprovedPowerAttack = 4,
        /// <summary>
        /// This is the only mode that makes InputToggleMode add a target object id to its payload.
        /// </summary>
        Counterspell = 5,
        FlurryOfBlows = 6,
        RapidShot = 7,
        Expertise = 8,
        ImprovedExpertise = 9,
        DefensiveCast = 10,
        DirtyFighting = 11,
        DefensiveStance = 12,
    }
}
