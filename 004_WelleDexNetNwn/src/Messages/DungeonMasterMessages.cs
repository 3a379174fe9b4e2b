/*
 * Defines the dungeon-master message family. Every message class here uses major id 31 and a minor
 * id, and states whether it travels from client to server or from server to client. Each class
 * turns its properties into bytes and back through paired Read and Write methods on an NwnReader
 * and NwnWriter. The wire carries no field names, so each Write must emit fields in exactly the
 * order its Read consumes them. The NwnField attributes only attach names to the properties. Some
 * payloads hold counted lists or optional fields, and an earlier field decides which of those are
 * present: the object type for list entries, a flag for area names, and the variable type for
 * SetVar values.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// Static container that only groups the nested message, struct and enum types, so each one is
/// reached as DungeonMasterMessages.X.
/// </summary>
public static class DungeonMasterMessages
{
    /// <summary>
    /// Selects which single value field DungeonMasterSetVar carries after its header. GetVar and
    /// SetVar store it as a long-backed enum but send it as one Byte through WriteInteger, so only
    /// the low range is meaningful on the wire.
    /// </summary>
    public enum DungeonMasterVarType : long
    {
        /// <summary>
        /// Integer selects IntValue in SetVar, which is read and written with ReadInt/WriteInt.
        /// </summary>
        Integer = 0,
        Float = 1,
        /// <summary>
        /// String selects StringValue, which travels as a plain string rather than a resref.
        /// </summary>
        String = 2,
        ObjectId = 3,
        /// <summary>
        /// Vector selects VectorValue, which is three consecutive floats in X, Y, Z order.
        /// </summary>
        Vector = 4,
    }

    /// <summary>
    /// Server reply listing the objects of one area. Each entry's wire layout depends on
    /// ObjectType: a short layout of id and first name, or a longer creature layout with names, hit
    /// points and six flags.
    /// </summary>
    public sealed class DungeonMasterObjectList : NwnMessage
    {
        /// <summary>
        /// Pairs with DungeonMasterRequestObjectList, which uses minor 1 and sends the same area
        /// and object type that open this reply.
        /// </summary>
        public const byte MajorId = 31;
        public const byte MinorId = 2;

        /// <summary>
        /// Major and Minor return the constants, so the id read from an instance always equals the
        /// id available on the type without an instance.
        /// </summary>
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Object id of the area whose contents are listed; it is the first field on the wire.
        /// </summary>
        [NwnField("area")]
        public uint Area { get; set; }

        /// <summary>
        /// Decides the layout of every entry in Objects, because Read and Write consult it once per
        /// entry through Creatures.
        /// </summary>
        [NwnField("object_type")]
        public int ObjectType { get; set; }

        /// <summary>
        /// Replaced by a new list on every Read, so entries from an earlier decode never mix with
        /// new ones.
        /// </summary>
        [NwnField("objects")]
        public List<DungeonMasterObjectListEntry> Objects { get; set; } = new();

        /// <summary>
        /// True only when ObjectType is exactly 5. It is evaluated live on every use, so changing
        /// ObjectType between Read and Write changes what gets written. Example: entries decoded
        /// with type 5 and then written after ObjectType is set to 4 lose their last name, hit
        /// points and flags on the wire.
        /// </summary>
        private bool Creatures => ObjectType == 5;

        /// <summary>
        /// Consumes area, object type and a signed entry count, then that many entries. ObjectType
        /// must be read before the loop, because Creatures depends on it.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            ObjectType = r.ReadInt();
            // The count is a signed int taken straight from the wire and is not bounded here. A
            // large value makes the loop keep reading until the reader runs out of data.
            int count = r.ReadInt();
            // Math.Max clamps the list capacity so a negative count cannot make the List
            // constructor throw. Example: count -3 gives capacity 0, and the loop body never runs,
            // so Objects ends up empty.
            Objects = new List<DungeonMasterObjectListEntry>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                // Entries are filled inline instead of through DungeonMasterObjectListEntry.Read,
                // because that method always reads the full creature layout. Using it here would
                // misread every non-creature entry.
                var e = new DungeonMasterObjectListEntry();
                e.ObjectId = r.ReadObjectId();
                e.FirstName = r.ReadLocString();
                // For creature lists, eight more fields follow: last name, current and maximum hit
                // points as shorts, then six bools. For any other type these properties keep their
                // initializer defaults.
                if (Creatures)
                {
                    e.LastName = r.ReadLocString();
                    e.CurrentHitPoints = r.ReadShort();
                    e.MaxHitPoints = r.ReadShort();
                    e.Invulnerable = r.ReadBool();
                    e.Immortal = r.ReadBool();
                    e.IsPc = r.ReadBool();
                    e.IsDm = r.ReadBool();
                    e.IsControlled = r.ReadBool();
                    e.AiOn = r.ReadBool();
                }
                Objects.Add(e);
            }
        }

        /// <summary>
        /// Mirrors Read. It writes the area, the type and Objects.Count, then each entry, using the
        /// same Creatures test so the byte layout round-trips.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteInt(ObjectType);
            // The count comes from the list itself, so it always matches the number of entries
            // written below.
            w.WriteInt(Objects.Count);
            foreach (var e in Objects)
            {
                w.WriteObjectId(e.ObjectId);
                w.WriteLocString(e.FirstName);
                // Non-creature entries stop after the first name. Any last name, hit points or
                // flags set on such an entry are silently left off the wire.
                if (!Creatures) continue;
                w.WriteLocString(e.LastName);
                w.WriteShort(e.CurrentHitPoints);
                w.WriteShort(e.MaxHitPoints);
                w.WriteBool(e.Invulnerable);
                w.WriteBool(e.Immortal);
                w.WriteBool(e.IsPc);
                w.WriteBool(e.IsDm);
                w.WriteBool(e.IsControlled);
                w.WriteBool(e.AiOn);
            }
        }
    }

    /// <summary>
    /// Full creature-layout entry usable as an INwnStruct. Its own Read and Write always handle all
    /// eleven fields, unlike the type-dependent inline handling in DungeonMasterObjectList.
    /// </summary>
    public sealed class DungeonMasterObjectListEntry : INwnStruct
    {
        [NwnField("object_id")] public uint ObjectId { get; set; }
        [NwnField("first_name")] public NwnLocString FirstName { get; set; }
        /// <summary>
        /// The initializer gives entries decoded in the short layout a last name value, so writing
        /// them later in creature layout has something to emit.
        /// </summary>
        [NwnField("last_name")] public NwnLocString LastName { get; set; } = NwnLocString.FromText("");
        /// <summary>
        /// Hit points are 16-bit signed shorts on the wire, so values are limited to -32768 through
        /// 32767 in both directions.
        /// </summary>
        [NwnField("current_hit_points")] public short CurrentHitPoints { get; set; } = 0;
        [NwnField("max_hit_points")] public short MaxHitPoints { get; set; } = 0;
        /// <summary>
        /// Defaults are false so entries from non-creature lists report no flags set.
        /// </summary>
        [NwnField("invulnerable")] public bool Invulnerable { get; set; } = false;
        [NwnField("immortal")] public bool Immortal { get; set; } = false;
        [NwnField("is_pc")] public bool IsPc { get; set; } = false;
        [NwnField("is_dm")] public bool IsDm { get; set; } = false;
        [NwnField("is_controlled")] public bool IsControlled { get; set; } = false;
        [NwnField("ai_on")] public bool AiOn { get; set; } = false;

        /// <summary>
        /// Reads the fixed creature layout: id, first name, last name, two shorts, then
        /// Invulnerable, Immortal, IsPc, IsDm, IsControlled and AiOn in that order. Write must keep
        /// the same sequence.
        /// </summary>
        public void Read(NwnReader r)
        {
            ObjectId = r.ReadObjectId();
            FirstName = r.ReadLocString();
            LastName = r.ReadLocString();
            CurrentHitPoints = r.ReadShort();
            MaxHitPoints = r.ReadShort();
            Invulnerable = r.ReadBool();
            Immortal = r.ReadBool();
            IsPc = r.ReadBool();
            IsDm = r.ReadBool();
            IsControlled = r.ReadBool();
            AiOn = r.ReadBool();
        }

        /// <summary>
        /// Writes the same eleven fields in the same order that Read consumes them, with no
        /// conditional parts.
        /// </summary>
        public void Write(NwnWriter w)
        {
            w.WriteObjectId(ObjectId);
            w.WriteLocString(FirstName);
            w.WriteLocString(LastName);
            w.WriteShort(CurrentHitPoints);
            w.WriteShort(MaxHitPoints);
            w.WriteBool(Invulnerable);
            w.WriteBool(Immortal);
            w.WriteBool(IsPc);
            w.WriteBool(IsDm);
            w.WriteBool(IsControlled);
            w.WriteBool(AiOn);
        }
    }

    /// <summary>
    /// Client request for the object list of one area. It carries only the area id and the object
    /// type, in the same order they open the DungeonMasterObjectList reply.
    /// </summary>
    public sealed class DungeonMasterRequestObjectList : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 1;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("object_type")]
        public int ObjectType { get; set; }

        /// <summary>
        /// Area is read before ObjectType. Swapping these lines would decode the id as the type and
        /// the type as the id.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            ObjectType = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteInt(ObjectType);
        }
    }
    /// <summary>
    /// Client request to find an object by tag. The tag string comes before the object type, which
    /// is the reverse of the id-then-type order used by the object list request.
    /// </summary>
    public sealed class DungeonMasterSearchByTag : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 3;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Plain string, not a resref, so it is read and written with ReadString/WriteString.
        /// </summary>
        [NwnField("tag")]
        public string Tag { get; set; } = "";

        [NwnField("object_type")]
        public int ObjectType { get; set; }

        public override void Read(NwnReader r)
        {
            Tag = r.ReadString();
            ObjectType = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Tag);
            w.WriteInt(ObjectType);
        }
    }

    /// <summary>
    /// Server answer to a tag search: area, found object id and object type, in that order.
    /// </summary>
    public sealed class DungeonMasterSearchByTagResult : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 4;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("area")]
        public uint Area { get; set; }
        [NwnField("object_id")]
        public uint ObjectId { get; set; }
        [NwnField("object_type")]
        public int ObjectType { get; set; }

        /// <summary>
        /// Reads two object ids and then an int. The area id comes first, so swapping the first two
        /// reads would exchange area and object.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            ObjectId = r.ReadObjectId();
            ObjectType = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteObjectId(ObjectId);
            w.WriteInt(ObjectType);
        }
    }

    /// <summary>
    /// Server answer meaning a tag search found nothing. The payload is empty, so only the major
    /// and minor ids identify it.
    /// </summary>
    public sealed class DungeonMasterSearchByTagResultNone : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 5;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Nothing to read or write; the empty bodies still satisfy the abstract members of
        /// NwnMessage.
        /// </summary>
        public override void Read(NwnReader r) { }
        public override void Write(NwnWriter w) { }
    }
    /// <summary>
    /// Server message that delivers the creator palettes. It carries an expansion byte, then seven
    /// opaque byte blocks, each preceded on the wire by a Dword length.
    /// </summary>
    public sealed class DungeonMasterCreatorList : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 6;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        /// <summary>
        /// Initializer value used when an instance is built for sending without being set. Read
        /// overwrites it with the byte from the wire.
        /// </summary>
        [NwnField("expansion_packs")]
        public byte ExpansionPacks { get; set; } = 3;

        /// <summary>
        /// Every palette starts as an empty array rather than null, so Write can take Length on a
        /// freshly constructed instance without a null check.
        /// </summary>
        [NwnField("creature_palette")]
        public byte[] CreaturePalette { get; set; } = Array.Empty<byte>();

        [NwnField("item_palette")]
        public byte[] ItemPalette { get; set; } = Array.Empty<byte>();

        [NwnField("encounter_palette")]
        public byte[] EncounterPalette { get; set; } = Array.Empty<byte>();

        [NwnField("waypoint_palette")]
        public byte[] WaypointPalette { get; set; } = Array.Empty<byte>();

        [NwnField("trigger_palette")]
        public byte[] TriggerPalette { get; set; } = Array.Empty<byte>();

        [NwnField("portal_palette")]
        public byte[] PortalPalette { get; set; } = Array.Empty<byte>();

        [NwnField("placeable_palette")]
        public byte[] PlaceablePalette { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Reads the expansion byte, then seven length-and-block pairs in the order creature, item,
        /// encounter, waypoint, trigger, portal, placeable. This order must match Write exactly.
        /// </summary>
        public override void Read(NwnReader r)
        {
            // The expansion value is a single raw byte, not an int, so it occupies one position on
            // the wire.
            ExpansionPacks = r.ReadByte();

            // The Dword length prefix is consumed before each block, so the reader is positioned
            // at the block data when ReadVoid runs.
            int blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            CreaturePalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            ItemPalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            EncounterPalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            WaypointPalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            TriggerPalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            PortalPalette = r.ReadVoid();

            blockSize = (int)r.ReadInteger(NwnWireType.Dword);
            // Placeable is the last block; nothing follows it in this message.
            PlaceablePalette = r.ReadVoid();
        }

        /// <summary>
        /// Writes the expansion byte, then each palette as a Dword of its array length followed by
        /// its bytes. Example: a 10-byte creature palette is written as Dword 10, then WriteVoid
        /// with those 10 bytes, then the item palette pair.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteByte(ExpansionPacks);
            w.WriteInteger(NwnWireType.Dword, CreaturePalette.Length);
            w.WriteVoid(CreaturePalette);
            w.WriteInteger(NwnWireType.Dword, ItemPalette.Length);
            w.WriteVoid(ItemPalette);
            w.WriteInteger(NwnWireType.Dword, EncounterPalette.Length);
            w.WriteVoid(EncounterPalette);
            w.WriteInteger(NwnWireType.Dword, WaypointPalette.Length);
            w.WriteVoid(WaypointPalette);
            w.WriteInteger(NwnWireType.Dword, TriggerPalette.Length);
            w.WriteVoid(TriggerPalette);
            w.WriteInteger(NwnWireType.Dword, PortalPalette.Length);
            w.WriteVoid(PortalPalette);
            w.WriteInteger(NwnWireType.Dword, PlaceablePalette.Length);
            w.WriteVoid(PlaceablePalette);
        }
    }
    /// <summary>
    /// Area entry whose name field is chosen by IsDisplayName. When the flag is true a plain string
    /// DisplayName follows. When it is false a localized Name follows. The tag string always comes
    /// last.
    /// </summary>
    public sealed class DungeonMasterAreaListEntry : INwnStruct
    {
        [NwnField("area")]
        public uint Area { get; set; }

        /// <summary>
        /// Read before either name field, because it decides which one is present on the wire.
        /// </summary>
        [NwnField("is_display_name")]
        public bool IsDisplayName { get; set; }

        [NwnField("name")]
        public NwnLocString? Name { get; set; }   // present when IsDisplayName == false

        [NwnField("display_name")]
        public string? DisplayName { get; set; }  // present when IsDisplayName == true

        /// <summary>
        /// Always present after the name field, whichever branch was taken.
        /// </summary>
        [NwnField("tag")]
        public string Tag { get; set; } = "";

        /// <summary>
        /// Reads the id and flag, then exactly one name form, then the tag. The name form that is
        /// absent is set to null, so a reused instance never keeps a stale value from a previous
        /// decode.
        /// </summary>
        public void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            IsDisplayName = r.ReadBool();
            // The two separate if statements each cover both flag values. Together they read
            // exactly one name field and clear the other.
            if (IsDisplayName == false) Name = r.ReadLocString(); else Name = null;
            if (IsDisplayName == true) DisplayName = r.ReadString(); else DisplayName = null;
            Tag = r.ReadString();
        }

        public void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteBool(IsDisplayName);
            // Only the localized name is written when the flag is false. The branch must match
            // Read, or the receiver would parse the tag as a name.
            if (IsDisplayName == false) w.WriteLocString(Name.GetValueOrDefault());
            // Whenever IsDisplayName is true the caller must set DisplayName; the ! operator only
            // silences the nullable warning and does no check.
            if (IsDisplayName == true) w.WriteString(DisplayName!);
            w.WriteString(Tag);
        }
    }

    /// <summary>
    /// Server message carrying a counted list of area entries, each with its own conditional name
    /// layout.
    /// </summary>
    public sealed class DungeonMasterAreaList : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 7;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("areas")]
        public List<DungeonMasterAreaListEntry> Areas { get; set; } = [];

        public override void Read(NwnReader r)
        {
            // The count is read with the generic integer reader using the Int wire type and cast
            // to int. A negative value leaves the list empty, because of the Math.Max capacity
            // clamp and the loop bound.
            int count = (int)r.ReadInteger(NwnWireType.Int);
            var list = new List<DungeonMasterAreaListEntry>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                // Each entry is decoded through the reader's ReadStruct and appended in wire
                // order, so list position matches the order the sender used.
                var entry = r.ReadStruct<DungeonMasterAreaListEntry>();
                list.Add(entry);
            }
            // Areas is assigned only after the loop finishes. If a read fails partway through, the
            // property keeps its previous list instead of holding a partial one.
            Areas = list;
        }

        public override void Write(NwnWriter w)
        {
            // The count is written with the same Int wire type that Read uses, so the prefix width
            // matches in both directions.
            w.WriteInteger(NwnWireType.Int, Areas.Count);
            foreach (var a in Areas)
            {
                w.WriteStruct(a);
            }
        }
    }

    /// <summary>
    /// Client message carrying a plain list of area ids. The list order is kept exactly as given,
    /// both when reading and when writing.
    /// </summary>
    public sealed class DungeonMasterAreaListSorted : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 8;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("areas")]
        public List<uint> Areas { get; set; } = new();

        public override void Read(NwnReader r)
        {
            // Same counted-list pattern as DungeonMasterAreaList, but each element is a bare
            // object id instead of a struct.
            int count = (int)r.ReadInteger(NwnWireType.Int);
            var list = new List<uint>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
                list.Add(r.ReadObjectId());
            // Assigned after the loop, so a failed read does not leave a partial list in Areas.
            Areas = list;
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Int, Areas.Count);
            foreach (var id in Areas)
                w.WriteObjectId(id);
        }
    }
    /// <summary>
    /// Server message with no payload; only its ids identify it.
    /// </summary>
    public sealed class DungeonMasterPartyList : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 9;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        public override void Read(NwnReader r) { /* no payload */ }
        public override void Write(NwnWriter w) { /* no payload */ }
    }

    /// <summary>
    /// Client request to spawn a creature: area id, three position floats, then the template as a
    /// resref.
    /// </summary>
    public sealed class DungeonMasterSpawnCreature : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 10;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        /// <summary>
        /// Position is a value tuple. On the wire it is three separate floats in X, Y, Z order,
        /// with no grouping marker.
        /// </summary>
        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("template")]
        public string Template { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            // The template goes through the resref reader rather than the plain string reader. It
            // must use WriteResRef on the way out so the encodings match.
            Template = r.ReadResRef();
        }

        /// <summary>
        /// Deconstructs the tuple so the three floats are written in the same X, Y, Z order that
        /// Read assigns them.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteResRef(Template);
        }
    }

    /// <summary>
    /// Same layout as DungeonMasterSpawnCreature (area, position, resref template) under minor 11,
    /// so only the id tells the receiver what kind of object to spawn.
    /// </summary>
    public sealed class DungeonMasterSpawnItem : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 11;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("template")]
        public string Template { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            Template = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteResRef(Template);
        }
    }

    /// <summary>
    /// Same area, position and resref layout as the other template-based spawns, under minor 12.
    /// </summary>
    public sealed class DungeonMasterSpawnTrigger : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 12;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("template")]
        public string Template { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            Template = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteResRef(Template);
        }
    }
    /// <summary>
    /// Same area and position header as the template spawns, but the trailing field is a plain
    /// string name, not a resref.
    /// </summary>
    public sealed class DungeonMasterSpawnWaypoint : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 13;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("name")]
        public string Name { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            // Read as a plain string to match WriteString below. Using ReadResRef here would break
            // the round trip.
            Name = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteString(Name);
        }
    }

    /// <summary>
    /// Template-based spawn with the area, position and resref layout, under minor 14.
    /// </summary>
    public sealed class DungeonMasterSpawnEncounter : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 14;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("template")]
        public string Template { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            Template = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteResRef(Template);
        }
    }

    /// <summary>
    /// Same position header, with a trailing plain string PortalInfo instead of a resref template.
    /// </summary>
    public sealed class DungeonMasterSpawnPortal : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 15;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("portal_info")]
        public string PortalInfo { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
            PortalInfo = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
            w.WriteString(PortalInfo);
        }
    }

    /// <summary>
    /// The only spawn message with an orientation. Six floats follow the area (position X, Y, Z,
    /// then orientation X, Y, Z), and the resref template comes last.
    /// </summary>
    public sealed class DungeonMasterSpawnPlaceable : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 16;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("orientation")]
        public (float X, float Y, float Z) Orientation { get; set; }

        [NwnField("template")]
        public string Template { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            // Position floats are read before orientation floats. Swapping the two groups would
            // exchange where the object is placed and how it is turned.
            float px = r.ReadFloat(), py = r.ReadFloat(), pz = r.ReadFloat();
            Position = (px, py, pz);
            float ox = r.ReadFloat(), oy = r.ReadFloat(), oz = r.ReadFloat();
            Orientation = (ox, oy, oz);
            Template = r.ReadResRef();
        }

        /// <summary>
        /// Writes position and then orientation, each as X, Y, Z, matching the two read groups in
        /// Read.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float px, float py, float pz) = Position;
            w.WriteFloat(px); w.WriteFloat(py); w.WriteFloat(pz);
            (float ox, float oy, float oz) = Orientation;
            w.WriteFloat(ox); w.WriteFloat(oy); w.WriteFloat(oz);
            w.WriteResRef(Template);
        }
    }
    /// <summary>
    /// Client side of the difficulty message, a single int. It shares major 31 and minor 17 with
    /// DungeonMasterDifficultyS2C.
    /// </summary>
    public sealed class DungeonMasterDifficultyC2S : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 17;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("difficulty")]
        public int Difficulty { get; set; }

        public override void Read(NwnReader r)
        {
            Difficulty = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Difficulty);
        }
    }

    /// <summary>
    /// Same ids and same single-int payload as DungeonMasterDifficultyC2S, so only the Direction
    /// value tells the two types apart.
    /// </summary>
    public sealed class DungeonMasterDifficultyS2C : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 17;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("difficulty")]
        public int Difficulty { get; set; }

        public override void Read(NwnReader r)
        {
            Difficulty = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Difficulty);
        }
    }

    /// <summary>
    /// Client request about a target's inventory. The int OpenInventory comes before the target id,
    /// so the field order differs from the single-target messages.
    /// </summary>
    public sealed class DungeonMasterViewInventory : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 18;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("open_inventory")]
        public int OpenInventory { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            OpenInventory = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(OpenInventory);
            w.WriteObjectId(Target);
        }
    }
    /// <summary>
    /// Client request to place a trap on an object: area id, target id, then the trap template as a
    /// resref.
    /// </summary>
    public sealed class DungeonMasterSpawnTrapOnObject : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 19;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        [NwnField("trap")]
        public string Trap { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            Target = r.ReadObjectId();
            Trap = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            w.WriteObjectId(Target);
            w.WriteResRef(Trap);
        }
    }

    /// <summary>
    /// Client login message. The password travels as a single plain string and is the whole
    /// payload.
    /// </summary>
    public sealed class DungeonMasterLogin : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 20;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("password")]
        public string Password { get; set; } = "";

        public override void Read(NwnReader r) { Password = r.ReadString(); }
        public override void Write(NwnWriter w) { w.WriteString(Password); }
    }

    /// <summary>
    /// Client logout message with an empty payload.
    /// </summary>
    public sealed class DungeonMasterLogout : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 21;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        public override void Read(NwnReader r) { /* no payload */ }
        public override void Write(NwnWriter w) { /* no payload */ }
    }

    /// <summary>
    /// Server report of login state: two bools (IsDm, then IsDmManifested) followed by an int
    /// difficulty level.
    /// </summary>
    public sealed class DungeonMasterLoginState : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 22;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;

        [NwnField("is_dm")]
        public bool IsDm { get; set; }

        [NwnField("is_dm_manifested")]
        public bool IsDmManifested { get; set; }

        [NwnField("difficulty_level")]
        public int DifficultyLevel { get; set; }

        /// <summary>
        /// The two bools are read before the int, and Write keeps the same order.
        /// </summary>
        public override void Read(NwnReader r)
        {
            IsDm = r.ReadBool();
            IsDmManifested = r.ReadBool();
            DifficultyLevel = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteBool(IsDm);
            w.WriteBool(IsDmManifested);
            w.WriteInt(DifficultyLevel);
        }
    }
    /// <summary>
    /// Single-target action carrying only one object id. The same shape repeats for every message
    /// from Kill through Immortal; each is told apart only by its minor id.
    /// </summary>
    public sealed class DungeonMasterHeal : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 32;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single object id payload under minor 33.
    /// </summary>
    public sealed class DungeonMasterKill : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 33;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// The one id may name either an area or an object. The wire format does not mark which, so the
    /// receiver must resolve it.
    /// </summary>
    public sealed class DungeonMasterGoto : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 34;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area_or_object")]
        public uint AreaOrObject { get; set; }

        public override void Read(NwnReader r) { AreaOrObject = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(AreaOrObject); }
    }

    /// <summary>
    /// Single target id under minor 35.
    /// </summary>
    public sealed class DungeonMasterPossess : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 35;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 36.
    /// </summary>
    public sealed class DungeonMasterInvulnerable : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 36;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 37.
    /// </summary>
    public sealed class DungeonMasterRest : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 37;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 38.
    /// </summary>
    public sealed class DungeonMasterLimbo : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 38;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 39.
    /// </summary>
    public sealed class DungeonMasterSearchNext : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 39;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 40; the payload is the object id being searched for.
    /// </summary>
    public sealed class DungeonMasterSearchById : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 40;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 41.
    /// </summary>
    public sealed class DungeonMasterImpersonate : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 41;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 43.
    /// </summary>
    public sealed class DungeonMasterToggleAI : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 43;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 44.
    /// </summary>
    public sealed class DungeonMasterToggleLock : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 44;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 45.
    /// </summary>
    public sealed class DungeonMasterDisableTrap : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 45;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 46.
    /// </summary>
    public sealed class DungeonMasterTriggerEntered : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 46;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 47.
    /// </summary>
    public sealed class DungeonMasterTriggerExit : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 47;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 48.
    /// </summary>
    public sealed class DungeonMasterManifest : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 48;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 49.
    /// </summary>
    public sealed class DungeonMasterUnmanifest : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 49;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }

    /// <summary>
    /// Single target id under minor 50, the last of the single-target group.
    /// </summary>
    public sealed class DungeonMasterImmortal : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 50;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r) { Target = r.ReadObjectId(); }
        public override void Write(NwnWriter w) { w.WriteObjectId(Target); }
    }
    /// <summary>
    /// Client request to go to a point: area id plus three position floats, with no target.
    /// </summary>
    public sealed class DungeonMasterGotoPoint : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 80;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
        }
    }

    /// <summary>
    /// Client message giving experience. The int amount precedes the target id, and GiveLevel,
    /// GiveGold, SetFaction and the four alignment messages use the same int-then-id layout.
    /// </summary>
    public sealed class DungeonMasterGiveXP : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 96;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Signed int, so a negative amount passes through unchanged; nothing here restricts the
        /// range.
        /// </summary>
        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Amount-then-target layout identical to DungeonMasterGiveXP, under minor 97.
    /// </summary>
    public sealed class DungeonMasterGiveLevel : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 97;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Amount-then-target layout under minor 98.
    /// </summary>
    public sealed class DungeonMasterGiveGold : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 98;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// The faction is an int read before the target id, the same shape as the give-amount messages.
    /// </summary>
    public sealed class DungeonMasterSetFaction : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 99;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("faction")]
        public int Faction { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Faction = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Faction);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Names the faction by string, and the field order is reversed: the target id comes first,
    /// then the faction name.
    /// </summary>
    public sealed class DungeonMasterSetFactionByName : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 100;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        [NwnField("faction_name")]
        public string FactionName { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            FactionName = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteString(FactionName);
        }
    }
    /// <summary>
    /// Client request to give an item: target id, then the item template as a resref.
    /// </summary>
    public sealed class DungeonMasterGiveItem : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 128;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("target")]
        public uint Target { get; set; }

        [NwnField("item")]
        public string Item { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Target = r.ReadObjectId();
            Item = r.ReadResRef();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Target);
            w.WriteResRef(Item);
        }
    }

    /// <summary>
    /// Area and position, then a target id after the three floats. Target comes last here, unlike
    /// the amount messages where it follows an int.
    /// </summary>
    public sealed class DungeonMasterGotoPointTarget : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 130;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        /// <summary>
        /// Reads area, three position floats, then the target. Write emits the same sequence.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float px = r.ReadFloat(), py = r.ReadFloat(), pz = r.ReadFloat();
            Position = (px, py, pz);
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float px, float py, float pz) = Position;
            w.WriteFloat(px);
            w.WriteFloat(py);
            w.WriteFloat(pz);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Same area-and-position payload as DungeonMasterGotoPoint, under minor 131 and with no target
    /// field.
    /// </summary>
    public sealed class DungeonMasterGotoPointAllPlayers : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 131;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("area")]
        public uint Area { get; set; }

        [NwnField("position")]
        public (float X, float Y, float Z) Position { get; set; }

        public override void Read(NwnReader r)
        {
            Area = r.ReadObjectId();
            float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
            Position = (x, y, z);
        }

        public override void Write(NwnWriter w)
        {
            w.WriteObjectId(Area);
            (float x, float y, float z) = Position;
            w.WriteFloat(x);
            w.WriteFloat(y);
            w.WriteFloat(z);
        }
    }

    /// <summary>
    /// Client request to change a stat: an int stat id, a float value, a bool mode and the target
    /// id, in that order.
    /// </summary>
    public sealed class DungeonMasterSetStat : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 132;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("stat_id")]
        public int StatId { get; set; }

        /// <summary>
        /// The value is always a float on the wire, whatever stat the id selects.
        /// </summary>
        [NwnField("stat_value")]
        public float StatValue { get; set; }

        [NwnField("set_mode")]
        public bool SetMode { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            StatId = r.ReadInt();
            StatValue = r.ReadFloat();
            SetMode = r.ReadBool();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(StatId);
            w.WriteFloat(StatValue);
            w.WriteBool(SetMode);
            w.WriteObjectId(Target);
        }
    }
    /// <summary>
    /// Client request to read a variable: the type as one Byte, then the target id, then the
    /// variable name as a plain string.
    /// </summary>
    public sealed class DungeonMasterGetVar : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 133;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("var_type")]
        public DungeonMasterVarType VarType { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        [NwnField("name")]
        public string Name { get; set; } = "";

        public override void Read(NwnReader r)
        {
            // ReadInteger returns a long that is cast to the enum without validation. A byte
            // outside 0 through 4 is kept as an unnamed enum value.
            VarType = (DungeonMasterVarType)r.ReadInteger(NwnWireType.Byte);
            Target = r.ReadObjectId();
            Name = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            // The enum is widened to long for WriteInteger and sent as one Byte, the same width
            // Read expects.
            w.WriteInteger(NwnWireType.Byte, (long)VarType);
            w.WriteObjectId(Target);
            w.WriteString(Name);
        }
    }
    /// <summary>
    /// Client request to set a variable. The header matches DungeonMasterGetVar, and it is followed
    /// by a value whose form depends on VarType. Each of the five nullable properties corresponds
    /// to one type.
    /// </summary>
    public sealed class DungeonMasterSetVar : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 134;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("var_type")]
        public DungeonMasterVarType VarType { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        [NwnField("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Holds a value only after a Read whose type was Integer; otherwise Read sets it to null.
        /// </summary>
        [NwnField("int_value")]
        public int? IntValue { get; set; }

        [NwnField("float_value")]
        public float? FloatValue { get; set; }

        [NwnField("string_value")]
        public string? StringValue { get; set; }

        [NwnField("object_id_value")]
        public uint? ObjectIdValue { get; set; }

        /// <summary>
        /// Nullable tuple of three floats, filled only for the Vector type.
        /// </summary>
        [NwnField("vector_value")]
        public (float X, float Y, float Z)? VectorValue { get; set; }

        /// <summary>
        /// Reads the same header as DungeonMasterGetVar, then at most one value. Each of the five
        /// tests either reads its field or clears it to null. Example: type 1 reads one float into
        /// FloatValue and nulls the other four. An out-of-range type such as 7 reads no value and
        /// leaves all five null.
        /// </summary>
        public override void Read(NwnReader r)
        {
            VarType = (DungeonMasterVarType)r.ReadInteger(NwnWireType.Byte);
            Target = r.ReadObjectId();
            Name = r.ReadString();

            // The five tests are independent if statements, not an else chain. This works only
            // because each enum value is distinct, so at most one of them matches.
            if (VarType == DungeonMasterVarType.Integer)
            {
                IntValue = r.ReadInt();
            }
            else
            {
                IntValue = null;
            }
            if (VarType == DungeonMasterVarType.Float)
            {
                FloatValue = r.ReadFloat();
            }
            else
            {
                FloatValue = null;
            }
            if (VarType == DungeonMasterVarType.String)
            {
                StringValue = r.ReadString();
            }
            else
            {
                StringValue = null;
            }
            if (VarType == DungeonMasterVarType.ObjectId)
            {
                ObjectIdValue = r.ReadObjectId();
            }
            else
            {
                ObjectIdValue = null;
            }
            if (VarType == DungeonMasterVarType.Vector)
            {
                // The three floats are read in X, Y, Z order into locals before being combined,
                // which matches the write order below.
                float x = r.ReadFloat(), y = r.ReadFloat(), z = r.ReadFloat();
                VectorValue = (x, y, z);
            }
            else
            {
                VectorValue = null;
            }
        }

        /// <summary>
        /// Writes the header, then only the field that matches VarType. The other value properties
        /// are ignored even if they are set.
        /// </summary>
        public override void Write(NwnWriter w)
        {
            w.WriteInteger(NwnWireType.Byte, (long)VarType);
            w.WriteObjectId(Target);
            w.WriteString(Name);

            if (VarType == DungeonMasterVarType.Integer)
            {
                // GetValueOrDefault writes 0 when IntValue was never set. Example: VarType Integer
                // with IntValue null sends the int 0.
                w.WriteInt(IntValue.GetValueOrDefault());
            }
            if (VarType == DungeonMasterVarType.Float)
            {
                w.WriteFloat(FloatValue.GetValueOrDefault());
            }
            if (VarType == DungeonMasterVarType.String)
            {
                // Whenever VarType is String the caller must set StringValue; the ! operator only
                // silences the nullable warning.
                w.WriteString(StringValue!);
            }
            if (VarType == DungeonMasterVarType.ObjectId)
            {
                // An unset ObjectIdValue writes object id 0 through GetValueOrDefault.
                w.WriteObjectId(ObjectIdValue.GetValueOrDefault());
            }
            if (VarType == DungeonMasterVarType.Vector)
            {
                (float x, float y, float z) = VectorValue.GetValueOrDefault();
                w.WriteFloat(x);
                w.WriteFloat(y);
                w.WriteFloat(z);
            }
        }
    }
    /// <summary>
    /// Client request to set the time: four ints in order hour, minute, second, millisecond. None
    /// of them is range-checked here.
    /// </summary>
    public sealed class DungeonMasterSetTime : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 135;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("hour")]
        public int Hour { get; set; }

        [NwnField("minute")]
        public int Minute { get; set; }

        [NwnField("second")]
        public int Second { get; set; }

        [NwnField("millisecond")]
        public int Millisecond { get; set; }

        public override void Read(NwnReader r)
        {
            Hour = r.ReadInt();
            Minute = r.ReadInt();
            Second = r.ReadInt();
            Millisecond = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Hour);
            w.WriteInt(Minute);
            w.WriteInt(Second);
            w.WriteInt(Millisecond);
        }
    }

    /// <summary>
    /// Client request to set reputation between two factions named by plain strings, followed by
    /// the int reputation value.
    /// </summary>
    public sealed class DungeonMasterSetFactionReputation : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 137;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("faction_1")]
        public string Faction1 { get; set; } = "";

        [NwnField("faction_2")]
        public string Faction2 { get; set; } = "";

        [NwnField("reputation")]
        public int Reputation { get; set; }

        /// <summary>
        /// The two faction names are read in the order Faction1 then Faction2. Swapping them would
        /// reverse the direction of the relationship being set.
        /// </summary>
        public override void Read(NwnReader r)
        {
            Faction1 = r.ReadString();
            Faction2 = r.ReadString();
            Reputation = r.ReadInt();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Faction1);
            w.WriteString(Faction2);
            w.WriteInt(Reputation);
        }
    }

    /// <summary>
    /// Same two faction-name strings as DungeonMasterSetFactionReputation, with no value field.
    /// </summary>
    public sealed class DungeonMasterGetFactionReputation : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 138;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("faction_1")]
        public string Faction1 { get; set; } = "";

        [NwnField("faction_2")]
        public string Faction2 { get; set; } = "";

        public override void Read(NwnReader r)
        {
            Faction1 = r.ReadString();
            Faction2 = r.ReadString();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(Faction1);
            w.WriteString(Faction2);
        }
    }
    /// <summary>
    /// Client request to dump locals: an int scope type, then the target id.
    /// </summary>
    public sealed class DungeonMasterDumpLocals : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 139;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("scope_type")]
        public int ScopeType { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            ScopeType = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(ScopeType);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Alignment adjustment using the int-amount-then-target layout shared with GiveXP, under minor
    /// 140.
    /// </summary>
    public sealed class DungeonMasterGiveGoodAlignment : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 140;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Same amount-then-target layout under minor 141.
    /// </summary>
    public sealed class DungeonMasterGiveEvilAlignment : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 141;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Same amount-then-target layout under minor 142.
    /// </summary>
    public sealed class DungeonMasterGiveLawfulAlignment : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 142;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }

    /// <summary>
    /// Same amount-then-target layout under minor 143, the highest minor id in the family.
    /// </summary>
    public sealed class DungeonMasterGiveChaoticAlignment : NwnMessage
    {
        public const byte MajorId = 31;
        public const byte MinorId = 143;

        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        [NwnField("amount")]
        public int Amount { get; set; }

        [NwnField("target")]
        public uint Target { get; set; }

        public override void Read(NwnReader r)
        {
            Amount = r.ReadInt();
            Target = r.ReadObjectId();
        }

        public override void Write(NwnWriter w)
        {
            w.WriteInt(Amount);
            w.WriteObjectId(Target);
        }
    }
}
