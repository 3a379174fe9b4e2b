/*
 * Defines the wire layout of the message family with major id 4 and of the records those messages
 * embed. Each class pairs a Read and a Write that walk the same fields in the same order through
 * NwnReader and NwnWriter, so changing one without the other misaligns every later field. Nested
 * INwnStruct records are pulled in through ReadStruct and WriteStruct, which hand the same reader
 * or writer to the child and let the parent resume where the child stopped. Some fields exist on
 * the wire only under a condition (a type code, a bit in a mask, a boolean or a byte value), and
 * Read and Write test the same condition so both ends consume the same bytes. List lengths come
 * from a Word or Int prefix, or, for the tile grid of AreaClientArea, from Width times Height with
 * no prefix at all.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    /// <summary>
    /// Static container only. Each nested message class carries its own MajorId and MinorId
    /// constants; in this class every message uses major 4 with a distinct minor from 1 to 23, and
    /// that pair is what separates one message from another.
    /// </summary>
    public static class AreaMessages
    {
        // enum class AreaFlag : int32_t
        [Flags]
        public enum AreaFlag : long
        {
            /// <summary>
            /// Bits are meant to be combined. AreaClientArea reads a whole Dword and casts it into
            /// this enum, so bits beyond the three named ones survive the cast and are written back
            /// unchanged by its Write.
            /// </summary>
            Interior = 1L,
            Underground = 2L,
            Natural = 4L,
        }

        // enum class AreaWeatherType : uint8_t
        public enum AreaWeatherType : long
        {
            /// <summary>
            /// The long backing is for the in-memory value only: AreaClientArea and AreaWeather
            /// send this enum through WriteInteger with NwnWireType.Byte and read it back with
            /// ReadInteger using the same wire type.
            /// </summary>
            None = -1L,
            Clear = 0L,
            Rain = 1L,
            Snow = 2L,
        }

        // enum class TileChangeType : char
        public enum TileChangeType : long
        {
            /// <summary>
            /// Members hold character codes ('B', 'M', 'S') that TileChange sends with
            /// NwnWireType.Char. TileChange tests only for MainOnly and SourceOnly, so Both and any
            /// other code read and write all four light bytes.
            /// </summary>
            Both = (long)'B',
            /// <summary>
            /// With MainOnly only main1 and main2 follow x and y; TileChange.Read leaves Source1
            /// and Source2 null and Write sends neither.
            /// </summary>
            MainOnly = (long)'M',
                                    /// source1 (byte), source2 (byte)
            SourceOnly = (long)'S',
        }

        // message AreaRecomputeStaticLighting
        public sealed class AreaRecomputeStaticLighting : NwnMessage
        {
            /// <summary>
            /// Exposed as constants so dispatch code can match a message without an instance; the
            /// Major and Minor overrides return the same values, and the other message classes in
            /// this file repeat that arrangement with their own minor ids.
            /// </summary>
            public const byte MajorId = 4;
            public const byte MinorId = 5;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            /// <summary>
            /// Marks the flow as server to client; every message in this class is marked that way
            /// except AreaAreaLoaded, which flows the other way.
            /// </summary>
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            // struct TileChange
            public sealed class TileChange : INwnStruct
            {
                /// <summary>
                /// Type is read first and decides which of the four optional light bytes follow, so
                /// it must stay ahead of them in both Read and Write.
                /// </summary>
                [NwnField("type")]
                public TileChangeType Type { get; set; }

                [NwnField("x")]
                public byte X { get; set; }

                [NwnField("y")]
                public byte Y { get; set; }

                /// <summary>
                /// Nullable because Read sets Main1 and Main2 to null when Type is SourceOnly and
                /// the bytes are absent; when Type does require them, Write sends a null as 0.
                /// </summary>
                [NwnField("main1")]
                public byte? Main1 { get; set; }

                [NwnField("main2")]
                public byte? Main2 { get; set; }

                /// <summary>
                /// Source1 and Source2 come back null when Type is MainOnly; when Type requires
                /// them, Write sends a null as 0, so a null does not survive a round trip under
                /// Both.
                /// </summary>
                [NwnField("source1")]
                public byte? Source1 { get; set; }

                [NwnField("source2")]
                public byte? Source2 { get; set; }

                /// <summary>
                /// Reads type, x and y, then the optional bytes in the order main1, main2, source1,
                /// source2. Example: for Type 'M' the reads stop after main2 and both source fields
                /// stay null; for 'S' the two main reads are skipped and only source1 and source2
                /// are consumed; for 'B' all four are read.
                /// </summary>
                public void Read(NwnReader r)
                {
                    this.Type = (TileChangeType)(r.ReadInteger(NwnWireType.Char, default(int)));
                    this.X = r.ReadByte(default(byte));
                    this.Y = r.ReadByte(default(byte));
                    // The ternary calls ReadByte only when the condition is false, so the reader
                    // advances exactly as far as Write advanced the writer for the same Type.
                    this.Main1 = ((NwnCond.L(this.Type) == (long)((ulong)TileChangeType.SourceOnly))) ? default(byte?) : r.ReadByte(default(byte));
                    this.Main2 = ((NwnCond.L(this.Type) == (long)((ulong)TileChangeType.SourceOnly))) ? default(byte?) : r.ReadByte(default(byte));
                    this.Source1 = ((NwnCond.L(this.Type) == (long)((ulong)TileChangeType.MainOnly))) ? default(byte?) : r.ReadByte(default(byte));
                    this.Source2 = ((NwnCond.L(this.Type) == (long)((ulong)TileChangeType.MainOnly))) ? default(byte?) : r.ReadByte(default(byte));
                }

                /// <summary>
                /// Mirrors Read with inverted tests: a byte goes out whenever Read would consume it
                /// for this Type, so Type must be set before writing and must match the intended
                /// layout.
                /// </summary>
                public void Write(NwnWriter w)
                {
                    // Type is written as a Char-width integer of its long value, which is why the
                    // enum members are character codes.
                    w.WriteInteger(NwnWireType.Char, (long)this.Type, default(int));
                    w.WriteByte(this.X, default(byte));
                    w.WriteByte(this.Y, default(byte));
                    if ((NwnCond.L(this.Type) != (long)((ulong)TileChangeType.SourceOnly))) { w.WriteByte(this.Main1 ?? default(byte), default(byte)); }
                    if ((NwnCond.L(this.Type) != (long)((ulong)TileChangeType.SourceOnly))) { w.WriteByte(this.Main2 ?? default(byte), default(byte)); }
                    if ((NwnCond.L(this.Type) != (long)((ulong)TileChangeType.MainOnly))) { w.WriteByte(this.Source1 ?? default(byte), default(byte)); }
                    if ((NwnCond.L(this.Type) != (long)((ulong)TileChangeType.MainOnly))) { w.WriteByte(this.Source2 ?? default(byte), default(byte)); }
                }
            }

            // struct PlaceableChange
            public sealed class PlaceableChange : INwnStruct
            {
                /// <summary>
                /// One element of PlaceableChanges: an object id followed by one boolean, with no
                /// optional parts, so each element has the same length.
                /// </summary>
                [NwnField("object_id")]
                public uint ObjectId { get; set; }

                [NwnField("light_is_on")]
                public bool LightIsOn { get; set; }

                /// <summary>
                /// Reads the object id and then the light flag; Write emits them in the same order.
                /// </summary>
                public void Read(NwnReader r)
                {
                    this.ObjectId = r.ReadObjectId();
                    this.LightIsOn = r.ReadBool();
                }

                public void Write(NwnWriter w)
                {
                    w.WriteObjectId(this.ObjectId);
                    w.WriteBool(this.LightIsOn);
                }
            }

            /// <summary>
            /// Sent as a Word count followed by each TileChange in list order. The initializer
            /// gives an empty list, which Write sends as a count of 0.
            /// </summary>
            [NwnField("tile_changes")]
            public List<TileChange> TileChanges { get; set; } = new List<TileChange>();

            /// <summary>
            /// Follows the tile changes on the wire with its own Word count, so both counts must be
            /// read in this order.
            /// </summary>
            [NwnField("placeable_changes")]
            public List<PlaceableChange> PlaceableChanges { get; set; } = new List<PlaceableChange>();

            /// <summary>
            /// Reads the tile-change count and entries, then the placeable-change count and
            /// entries, matching Write. Math.Max(0, n) keeps a negative count from reaching the
            /// List capacity argument, which throws on negative values; with such a count the loop
            /// body never runs and the list stays empty.
            /// </summary>
            public override void Read(NwnReader r)
            {
                // The count is read as a Word through ReadInteger and cast to int.
                int __len_TileChanges = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_TileChanges = __len_TileChanges;
                var __list_TileChanges = new System.Collections.Generic.List<TileChange>(Math.Max(0, __n_TileChanges));
                // Entries carry no length of their own: ReadStruct hands the shared reader to
                // TileChange.Read, and each entry ends wherever its Type says it ends, so one
                // misread entry shifts all that follow.
                for (int __i = 0; __i < __n_TileChanges; __i++) { var __item = r.ReadStruct<TileChange>(); __list_TileChanges.Add(__item); }
                this.TileChanges = __list_TileChanges;
                int __len_PlaceableChanges = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_PlaceableChanges = __len_PlaceableChanges;
                var __list_PlaceableChanges = new System.Collections.Generic.List<PlaceableChange>(Math.Max(0, __n_PlaceableChanges));
                for (int __i = 0; __i < __n_PlaceableChanges; __i++) { var __item = r.ReadStruct<PlaceableChange>(); __list_PlaceableChanges.Add(__item); }
                this.PlaceableChanges = __list_PlaceableChanges;
            }

            /// <summary>
            /// Writes count then entries for tile changes, then the same for placeable changes; the
            /// counts come from List.Count, matching the number of entries the loops emit.
            /// </summary>
            public override void Write(NwnWriter w)
            {
                // The count goes through WriteInteger with NwnWireType.Word, the same width Read
                // expects.
                w.WriteInteger(NwnWireType.Word, this.TileChanges.Count, default(int));
                foreach (var __e in this.TileChanges) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Word, this.PlaceableChanges.Count, default(int));
                foreach (var __e in this.PlaceableChanges) { w.WriteStruct(__e); }
            }
        }

        // message AreaChangeDayNight
        public sealed class AreaChangeDayNight : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 6;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The flag comes first and the transition time second; reordering them breaks the
            /// other end.
            /// </summary>
            [NwnField("is_day")]
            public bool IsDay { get; set; }

            [NwnField("transition_time")]
            public float TransitionTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.IsDay = r.ReadBool();
                // Read and Write both pass default(NwnFloatEncoding), so the two ends use the same
                // float encoding.
                this.TransitionTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteBool(this.IsDay);
                w.WriteFloat(this.TransitionTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateSkyBox
        public sealed class AreaUpdateSkyBox : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 7;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Skybox is a full Int here, while AreaClientArea carries its skybox as a single byte,
            /// so the two fields differ in width on the wire.
            /// </summary>
            [NwnField("skybox")]
            public int Skybox { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            public override void Read(NwnReader r)
            {
                this.Skybox = r.ReadInt(default(int));
                this.ObjectId = r.ReadObjectId();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteInt(this.Skybox, default(int));
                w.WriteObjectId(this.ObjectId);
            }
        }

        // message AreaUpdateFogColor
        public sealed class AreaUpdateFogColor : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 8;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Colors travel as raw Dwords; nothing in this class splits them into channels, so
            /// whatever packing the caller uses passes through unchanged.
            /// </summary>
            [NwnField("sun_fog_color")]
            public uint SunFogColor { get; set; }

            [NwnField("moon_fog_color")]
            public uint MoonFogColor { get; set; }

            /// <summary>
            /// The object id sits between the two colors and the fade time; Read and Write both use
            /// colors, then id, then fade time.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.SunFogColor = r.ReadDword(default(int));
                this.MoonFogColor = r.ReadDword(default(int));
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.SunFogColor, default(int));
                w.WriteDword(this.MoonFogColor, default(int));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateFogAmount
        public sealed class AreaUpdateFogAmount : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 9;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Two single bytes, sun then moon, followed by the object id; unlike
            /// AreaUpdateFogColor there is no fade time.
            /// </summary>
            [NwnField("sun_fog_amount")]
            public byte SunFogAmount { get; set; }

            [NwnField("moon_fog_amount")]
            public byte MoonFogAmount { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            public override void Read(NwnReader r)
            {
                this.SunFogAmount = r.ReadByte(default(byte));
                this.MoonFogAmount = r.ReadByte(default(byte));
                this.ObjectId = r.ReadObjectId();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteByte(this.SunFogAmount, default(byte));
                w.WriteByte(this.MoonFogAmount, default(byte));
                w.WriteObjectId(this.ObjectId);
            }
        }

        // message AreaUpdateBlackoutEffect
        public sealed class AreaUpdateBlackoutEffect : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 10;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The whole payload is one boolean.
            /// </summary>
            [NwnField("enable")]
            public bool Enable { get; set; }

            public override void Read(NwnReader r)
            {
                this.Enable = r.ReadBool();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteBool(this.Enable);
            }
        }

        // message AreaSetName
        public sealed class AreaSetName : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 11;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// ObjectId and IsDisplayName are always sent; after them exactly one of DisplayName or
            /// AreaName follows, selected by IsDisplayName.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("is_display_name")]
            public bool IsDisplayName { get; set; }

            /// <summary>
            /// Read fills this only when IsDisplayName tests as 1 and otherwise leaves it null;
            /// Write uses the null-forgiving operator on it, so a sender setting IsDisplayName to
            /// true must also set DisplayName.
            /// </summary>
            [NwnField("display_name")]
            public string? DisplayName { get; set; }

            /// <summary>
            /// Read fills this only when IsDisplayName tests as 0; Write sends
            /// default(NwnLocString) in its place if it is null in that case.
            /// </summary>
            [NwnField("area_name")]
            public NwnLocString? AreaName { get; set; }

            /// <summary>
            /// The boolean must be read before either name because it selects the branch. Example:
            /// true makes Read consume a plain string into DisplayName and leave AreaName null;
            /// false makes it consume a localized string into AreaName and leave DisplayName null.
            /// </summary>
            public override void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
                this.IsDisplayName = r.ReadBool();
                this.DisplayName = ((NwnCond.L(this.IsDisplayName) == 1L)) ? r.ReadString() : default;
                this.AreaName = ((NwnCond.L(this.IsDisplayName) == 0L)) ? r.ReadLocString() : default(NwnLocString?);
            }

            public override void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
                w.WriteBool(this.IsDisplayName);
                // Write repeats Read's two tests on IsDisplayName, so the one name Read will look
                // for is the one written.
                if ((NwnCond.L(this.IsDisplayName) == 1L)) { w.WriteString(this.DisplayName!); }
                if ((NwnCond.L(this.IsDisplayName) == 0L)) { w.WriteLocString(this.AreaName ?? default); }
            }
        }

        // enum class TileFlag : uint8_t
        [Flags]
        public enum TileFlag : long
        {
            /// <summary>
            /// Each bit gates one optional byte in Tile. Tile tests the literal masks 1 through 128
            /// in ascending order, matching these values one for one, so renumbering a member here
            /// does not change what Tile reads or writes.
            /// </summary>
            MainLight1 = 1L,
            MainLight2 = 2L,
            SourceLight1 = 4L,
            SourceLight2 = 8L,
            ReplaceTexture = 16L,
            AnimLoop1 = 32L,
            AnimLoop2 = 64L,
            AnimLoop3 = 128L,
        }

        // struct Tile
        public sealed class Tile : INwnStruct
        {
            /// <summary>
            /// Id, Orientation and Height are always present as Ints; the one-byte Flags value that
            /// follows decides how many optional bytes come after them.
            /// </summary>
            [NwnField("id")]
            public int Id { get; set; }

            [NwnField("orientation")]
            public int Orientation { get; set; }

            [NwnField("height")]
            public int Height { get; set; }

            /// <summary>
            /// Read and written with NwnWireType.Byte, so only the eight named bits fit on the
            /// wire.
            /// </summary>
            [NwnField("flags")]
            public TileFlag Flags { get; set; }

            /// <summary>
            /// Holds 0 after Read when bit 1 of Flags is clear, and Write skips it in that case;
            /// the same holds for each optional byte below with its own bit.
            /// </summary>
            [NwnField("main_light_1")]
            public byte MainLight1 { get; set; }

            [NwnField("main_light_2")]
            public byte MainLight2 { get; set; }

            [NwnField("source_light_1")]
            public byte SourceLight1 { get; set; }

            [NwnField("source_light_2")]
            public byte SourceLight2 { get; set; }

            [NwnField("replace_texture")]
            public byte ReplaceTexture { get; set; }

            [NwnField("anim_loop_1")]
            public byte AnimLoop1 { get; set; }

            [NwnField("anim_loop_2")]
            public byte AnimLoop2 { get; set; }

            [NwnField("anim_loop_3")]
            public byte AnimLoop3 { get; set; }

            /// <summary>
            /// Reads the three Ints, the flag byte, then one byte for each set bit. Example: Flags
            /// 33 (bits 1 and 32) makes Read take exactly two more bytes, the first into MainLight1
            /// and the second into AnimLoop1, and sets the other six optional fields to 0.
            /// </summary>
            public void Read(NwnReader r)
            {
                this.Id = r.ReadInt(default(int));
                this.Orientation = r.ReadInt(default(int));
                this.Height = r.ReadInt(default(int));
                this.Flags = (TileFlag)(r.ReadInteger(NwnWireType.Byte, default(int)));
                // Each test uses the literal mask rather than the TileFlag name; the masks equal
                // the enum values in the same order.
                this.MainLight1 = (((NwnCond.Flag(this.Flags, 1L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.MainLight2 = (((NwnCond.Flag(this.Flags, 2L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.SourceLight1 = (((NwnCond.Flag(this.Flags, 4L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.SourceLight2 = (((NwnCond.Flag(this.Flags, 8L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.ReplaceTexture = (((NwnCond.Flag(this.Flags, 16L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.AnimLoop1 = (((NwnCond.Flag(this.Flags, 32L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.AnimLoop2 = (((NwnCond.Flag(this.Flags, 64L)))) ? r.ReadByte(default(byte)) : default(byte);
                this.AnimLoop3 = (((NwnCond.Flag(this.Flags, 128L)))) ? r.ReadByte(default(byte)) : default(byte);
            }

            /// <summary>
            /// Writes the optional bytes under the same masks and in the same order as Read.
            /// Setting a bit without setting its byte sends 0; setting a byte without its bit sends
            /// nothing, so that value is lost.
            /// </summary>
            public void Write(NwnWriter w)
            {
                w.WriteInt(this.Id, default(int));
                w.WriteInt(this.Orientation, default(int));
                w.WriteInt(this.Height, default(int));
                w.WriteInteger(NwnWireType.Byte, (long)this.Flags, default(int));
                if ((NwnCond.Flag(this.Flags, 1L))) { w.WriteByte(this.MainLight1, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 2L))) { w.WriteByte(this.MainLight2, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 4L))) { w.WriteByte(this.SourceLight1, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 8L))) { w.WriteByte(this.SourceLight2, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 16L))) { w.WriteByte(this.ReplaceTexture, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 32L))) { w.WriteByte(this.AnimLoop1, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 64L))) { w.WriteByte(this.AnimLoop2, default(byte)); }
                if ((NwnCond.Flag(this.Flags, 128L))) { w.WriteByte(this.AnimLoop3, default(byte)); }
            }
        }

        // struct Placeable
        public sealed class Placeable : INwnStruct
        {
            /// <summary>
            /// Static placeable record: id, Word appearance, then two float triples, position
            /// before orientation, each written X, Y, Z.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("appearance")]
            public ushort Appearance { get; set; }

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            [NwnField("orientation")]
            public (float X, float Y, float Z) Orientation { get; set; }

            public void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
                this.Appearance = r.ReadWord(default(ushort));
                // Components are read into locals and then packed into the tuple, which keeps X,
                // Y, Z in stream order.
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
                var __d_orientation = r.ReadFloat(default(NwnFloatEncoding));
                var __d_orientation_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_orientation_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Orientation = (__d_orientation, __d_orientation_1, __d_orientation_2);
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
                w.WriteWord(this.Appearance, default(ushort));
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
                var __enc_orientation = this.Orientation;
                w.WriteFloat(__enc_orientation.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_orientation.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_orientation.Z, default(NwnFloatEncoding));
            }
        }

        // struct PlaceableLight
        public sealed class PlaceableLight : INwnStruct
        {
            /// <summary>
            /// Same layout as Placeable without the orientation triple, so the two records differ
            /// in length and cannot be read in place of one another.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("appearance")]
            public ushort Appearance { get; set; }

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            public void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
                this.Appearance = r.ReadWord(default(ushort));
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
                w.WriteWord(this.Appearance, default(ushort));
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
            }
        }

        // struct Sound
        public sealed class Sound : INwnStruct
        {
            /// <summary>
            /// A fixed run of flags, bytes, Dwords and floats, then a position triple and a
            /// Word-counted list; none of the flags here makes another field optional, so every
            /// field is always present.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("is_active")]
            public bool IsActive { get; set; }

            [NwnField("positional")]
            public bool Positional { get; set; }

            [NwnField("looping")]
            public bool Looping { get; set; }

            [NwnField("volume")]
            public byte Volume { get; set; }

            [NwnField("volume_variation")]
            public byte VolumeVariation { get; set; }

            [NwnField("time_of_day")]
            public byte TimeOfDay { get; set; }

            [NwnField("pitch_variation")]
            public float PitchVariation { get; set; }

            [NwnField("hours")]
            public uint Hours { get; set; }

            [NwnField("priority")]
            public byte Priority { get; set; }

            [NwnField("interval")]
            public uint Interval { get; set; }

            [NwnField("interval_variance")]
            public uint IntervalVariance { get; set; }

            [NwnField("min_distance")]
            public float MinDistance { get; set; }

            [NwnField("max_distance")]
            public float MaxDistance { get; set; }

            [NwnField("continuous")]
            public bool Continuous { get; set; }

            [NwnField("random")]
            public bool Random { get; set; }

            [NwnField("random_position")]
            public bool RandomPosition { get; set; }

            [NwnField("random_x_range")]
            public float RandomXRange { get; set; }

            [NwnField("random_y_range")]
            public float RandomYRange { get; set; }

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            /// <summary>
            /// Each entry is read with ReadResRef and written with WriteResRef, not the plain
            /// string calls used for other text fields.
            /// </summary>
            [NwnField("sound_list")]
            public List<string> SoundList { get; set; } = new List<string>();

            /// <summary>
            /// Reads fields in declaration order and the sound list last; a count of 0 leaves an
            /// empty list.
            /// </summary>
            public void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
                this.IsActive = r.ReadBool();
                this.Positional = r.ReadBool();
                this.Looping = r.ReadBool();
                this.Volume = r.ReadByte(default(byte));
                this.VolumeVariation = r.ReadByte(default(byte));
                this.TimeOfDay = r.ReadByte(default(byte));
                this.PitchVariation = r.ReadFloat(default(NwnFloatEncoding));
                this.Hours = r.ReadDword(default(int));
                this.Priority = r.ReadByte(default(byte));
                this.Interval = r.ReadDword(default(int));
                this.IntervalVariance = r.ReadDword(default(int));
                this.MinDistance = r.ReadFloat(default(NwnFloatEncoding));
                this.MaxDistance = r.ReadFloat(default(NwnFloatEncoding));
                this.Continuous = r.ReadBool();
                this.Random = r.ReadBool();
                this.RandomPosition = r.ReadBool();
                this.RandomXRange = r.ReadFloat(default(NwnFloatEncoding));
                this.RandomYRange = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
                // The Word count is cast to int; Math.Max below guards only the capacity argument,
                // and the loop itself simply does not run for a count of zero or below.
                int __len_SoundList = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_SoundList = __len_SoundList;
                var __list_SoundList = new System.Collections.Generic.List<string>(Math.Max(0, __n_SoundList));
                for (int __i = 0; __i < __n_SoundList; __i++) { var __item = r.ReadResRef(); __list_SoundList.Add(__item); }
                this.SoundList = __list_SoundList;
            }

            /// <summary>
            /// Mirrors Read field for field, ending with the Word count of SoundList and one
            /// resource reference per entry.
            /// </summary>
            public void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
                w.WriteBool(this.IsActive);
                w.WriteBool(this.Positional);
                w.WriteBool(this.Looping);
                w.WriteByte(this.Volume, default(byte));
                w.WriteByte(this.VolumeVariation, default(byte));
                w.WriteByte(this.TimeOfDay, default(byte));
                w.WriteFloat(this.PitchVariation, default(NwnFloatEncoding));
                w.WriteDword(this.Hours, default(int));
                w.WriteByte(this.Priority, default(byte));
                w.WriteDword(this.Interval, default(int));
                w.WriteDword(this.IntervalVariance, default(int));
                w.WriteFloat(this.MinDistance, default(NwnFloatEncoding));
                w.WriteFloat(this.MaxDistance, default(NwnFloatEncoding));
                w.WriteBool(this.Continuous);
                w.WriteBool(this.Random);
                w.WriteBool(this.RandomPosition);
                w.WriteFloat(this.RandomXRange, default(NwnFloatEncoding));
                w.WriteFloat(this.RandomYRange, default(NwnFloatEncoding));
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
                // The count comes from SoundList.Count, so it matches the number of entries the
                // following loop writes.
                w.WriteInteger(NwnWireType.Word, this.SoundList.Count, default(int));
                foreach (var __e in this.SoundList) { w.WriteResRef(__e); }
            }
        }

        // struct MapNote
        public sealed class MapNote : INwnStruct
        {
            /// <summary>
            /// Position comes before Enabled and the localized Note, while UserNote puts its string
            /// before its position; the two layouts are not interchangeable.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            [NwnField("enabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Not nullable, so a map note always carries a localized string on the wire.
            /// </summary>
            [NwnField("note")]
            public NwnLocString Note { get; set; }

            public void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
                this.Enabled = r.ReadBool();
                this.Note = r.ReadLocString();
            }

            public void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
                w.WriteBool(this.Enabled);
                w.WriteLocString(this.Note);
            }
        }

        // struct UserNote
        public sealed class UserNote : INwnStruct
        {
            /// <summary>
            /// Index is an Int, then a plain string note, then a position triple.
            /// </summary>
            [NwnField("index")]
            public int Index { get; set; }

            /// <summary>
            /// Initialized to an empty string so a fresh instance has a value to pass to
            /// WriteString.
            /// </summary>
            [NwnField("note")]
            public string Note { get; set; } = "";

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            public void Read(NwnReader r)
            {
                this.Index = r.ReadInt(default(int));
                this.Note = r.ReadString();
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
            }

            public void Write(NwnWriter w)
            {
                w.WriteInt(this.Index, default(int));
                w.WriteString(this.Note);
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
            }
        }

        // struct AmbientSound
        public sealed class AmbientSound : INwnStruct
        {
            /// <summary>
            /// Three flags, six Ints and two bytes in declaration order. The initializers only
            /// matter for instances built for sending, because Read assigns each field.
            /// </summary>
            [NwnField("music_playing")]
            public bool MusicPlaying { get; set; } = false;

            [NwnField("battle_playing")]
            public bool BattlePlaying { get; set; } = false;

            [NwnField("sound_playing")]
            public bool SoundPlaying { get; set; } = false;

            [NwnField("music_delay")]
            public int MusicDelay { get; set; } = 0;

            [NwnField("music_day_track")]
            public int MusicDayTrack { get; set; } = 0;

            [NwnField("music_night_track")]
            public int MusicNightTrack { get; set; } = 0;

            [NwnField("battle_track")]
            public int BattleTrack { get; set; } = 0;

            [NwnField("sound_day_track")]
            public int SoundDayTrack { get; set; } = 0;

            [NwnField("sound_night_track")]
            public int SoundNightTrack { get; set; } = 0;

            [NwnField("day_volume")]
            public byte DayVolume { get; set; } = 0;

            [NwnField("night_volume")]
            public byte NightVolume { get; set; } = 0;

            /// <summary>
            /// Reads the three flags, the six Ints and the two volume bytes in declaration order;
            /// Write matches.
            /// </summary>
            public void Read(NwnReader r)
            {
                this.MusicPlaying = r.ReadBool();
                this.BattlePlaying = r.ReadBool();
                this.SoundPlaying = r.ReadBool();
                this.MusicDelay = r.ReadInt(default(int));
                this.MusicDayTrack = r.ReadInt(default(int));
                this.MusicNightTrack = r.ReadInt(default(int));
                this.BattleTrack = r.ReadInt(default(int));
                this.SoundDayTrack = r.ReadInt(default(int));
                this.SoundNightTrack = r.ReadInt(default(int));
                this.DayVolume = r.ReadByte(default(byte));
                this.NightVolume = r.ReadByte(default(byte));
            }

            public void Write(NwnWriter w)
            {
                w.WriteBool(this.MusicPlaying);
                w.WriteBool(this.BattlePlaying);
                w.WriteBool(this.SoundPlaying);
                w.WriteInt(this.MusicDelay, default(int));
                w.WriteInt(this.MusicDayTrack, default(int));
                w.WriteInt(this.MusicNightTrack, default(int));
                w.WriteInt(this.BattleTrack, default(int));
                w.WriteInt(this.SoundDayTrack, default(int));
                w.WriteInt(this.SoundNightTrack, default(int));
                w.WriteByte(this.DayVolume, default(byte));
                w.WriteByte(this.NightVolume, default(byte));
            }
        }

        // struct CustomWind
        public sealed class CustomWind : INwnStruct
        {
            /// <summary>
            /// Embedded in AreaClientArea only when its WindAmount is 3; the layout (direction
            /// triple, magnitude, yaw, pitch) matches the payload of AreaUpdateWind.
            /// </summary>
            [NwnField("direction")]
            public (float X, float Y, float Z) Direction { get; set; }

            [NwnField("magnitude")]
            public float Magnitude { get; set; }

            [NwnField("yaw")]
            public float Yaw { get; set; }

            [NwnField("pitch")]
            public float Pitch { get; set; }

            public void Read(NwnReader r)
            {
                var __d_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Direction = (__d_direction, __d_direction_1, __d_direction_2);
                this.Magnitude = r.ReadFloat(default(NwnFloatEncoding));
                this.Yaw = r.ReadFloat(default(NwnFloatEncoding));
                this.Pitch = r.ReadFloat(default(NwnFloatEncoding));
            }

            public void Write(NwnWriter w)
            {
                var __enc_direction = this.Direction;
                w.WriteFloat(__enc_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Z, default(NwnFloatEncoding));
                w.WriteFloat(this.Magnitude, default(NwnFloatEncoding));
                w.WriteFloat(this.Yaw, default(NwnFloatEncoding));
                w.WriteFloat(this.Pitch, default(NwnFloatEncoding));
            }
        }

        // struct GrassInfo
        public sealed class GrassInfo : INwnStruct
        {
            // struct Override
            public sealed class Override : INwnStruct
            {
                /// <summary>
                /// Byte index, texture string, density, height, then ambient and diffuse triples;
                /// AreaAddGrassOverride sends the same fields in the same order as a standalone
                /// message.
                /// </summary>
                [NwnField("sellarenl_index")]
                public byte SellarenlIndex { get; set; }

                [NwnField("texture")]
                public string Texture { get; set; } = "";

                [NwnField("density")]
                public float Density { get; set; }

                [NwnField("height")]
                public float Height { get; set; }

                /// <summary>
                /// Color triples are sent R, G, B for ambient and then for diffuse.
                /// </summary>
                [NwnField("ambient")]
                public (float R, float G, float B) Ambient { get; set; }

                [NwnField("diffuse")]
                public (float R, float G, float B) Diffuse { get; set; }

                public void Read(NwnReader r)
                {
                    this.SellarenlIndex = r.ReadByte(default(byte));
                    this.Texture = r.ReadString();
                    this.Density = r.ReadFloat(default(NwnFloatEncoding));
                    this.Height = r.ReadFloat(default(NwnFloatEncoding));
                    var __d_ambient = r.ReadFloat(default(NwnFloatEncoding));
                    var __d_ambient_1 = r.ReadFloat(default(NwnFloatEncoding));
                    var __d_ambient_2 = r.ReadFloat(default(NwnFloatEncoding));
                    this.Ambient = (__d_ambient, __d_ambient_1, __d_ambient_2);
                    var __d_diffuse = r.ReadFloat(default(NwnFloatEncoding));
                    var __d_diffuse_1 = r.ReadFloat(default(NwnFloatEncoding));
                    var __d_diffuse_2 = r.ReadFloat(default(NwnFloatEncoding));
                    this.Diffuse = (__d_diffuse, __d_diffuse_1, __d_diffuse_2);
                }

                public void Write(NwnWriter w)
                {
                    w.WriteByte(this.SellarenlIndex, default(byte));
                    w.WriteString(this.Texture);
                    w.WriteFloat(this.Density, default(NwnFloatEncoding));
                    w.WriteFloat(this.Height, default(NwnFloatEncoding));
                    var __enc_ambient = this.Ambient;
                    w.WriteFloat(__enc_ambient.R, default(NwnFloatEncoding));
                    w.WriteFloat(__enc_ambient.G, default(NwnFloatEncoding));
                    w.WriteFloat(__enc_ambient.B, default(NwnFloatEncoding));
                    var __enc_diffuse = this.Diffuse;
                    w.WriteFloat(__enc_diffuse.R, default(NwnFloatEncoding));
                    w.WriteFloat(__enc_diffuse.G, default(NwnFloatEncoding));
                    w.WriteFloat(__enc_diffuse.B, default(NwnFloatEncoding));
                }
            }


            /// <summary>
            /// Read before the override count; in AreaClientArea the whole GrassInfo sits right
            /// after Tileset.
            /// </summary>
            [NwnField("default_grass_disabled")]
            public bool DefaultGrassDisabled { get; set; } = false;

            /// <summary>
            /// Counted with an Int prefix rather than the Word prefix most lists in this file use,
            /// so the prefix width differs from the others.
            /// </summary>
            [NwnField("overrides")]
            public List<Override> Overrides { get; set; } = new List<Override>();

            /// <summary>
            /// Reads the flag, the Int count and then each Override through ReadStruct; a count of
            /// zero or below leaves the list empty because the loop does not run.
            /// </summary>
            public void Read(NwnReader r)
            {
                this.DefaultGrassDisabled = r.ReadBool();
                int __len_Overrides = (int)r.ReadInteger(NwnWireType.Int, default(int));
                int __n_Overrides = __len_Overrides;
                // Created without a preset capacity, so no guard on the count is needed here.
                var __list_Overrides = new System.Collections.Generic.List<Override>();
                for (int __i = 0; __i < __n_Overrides; __i++) { var __item = r.ReadStruct<Override>(); __list_Overrides.Add(__item); }
                this.Overrides = __list_Overrides;
            }

            public void Write(NwnWriter w)
            {
                w.WriteBool(this.DefaultGrassDisabled);
                w.WriteInteger(NwnWireType.Int, this.Overrides.Count, default(int));
                foreach (var __e in this.Overrides) { w.WriteStruct(__e); }
            }
        }

        // message AreaClientArea
        public sealed class AreaClientArea : NwnMessage
        {
            /// <summary>
            /// Full area snapshot in one fixed order: header fields, name, lighting, time and
            /// weather state, grass, the tile grid and several counted lists, ending with two Word
            /// counters.
            /// </summary>
            public const byte MajorId = 4;
            public const byte MinorId = 1;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The property initializers (for example Hour 12, Dawn 6, Dusk 18, FogClipDistance 45)
            /// only shape instances built for sending; Read assigns every field of this class.
            /// </summary>
            [NwnField("transition")]
            public int Transition { get; set; } = 0;

            [NwnField("location")]
            public (float X, float Y, float Z) Location { get; set; } = (0f, 0f, 0f);

            [NwnField("orientation")]
            public float Orientation { get; set; } = 0f;

            [NwnField("player_new_to_module")]
            public bool PlayerNewToModule { get; set; } = true;

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("resref")]
            public string Resref { get; set; } = "";

            /// <summary>
            /// Selects between Name (false) and DisplayName (true). With the defaults, a fresh
            /// instance sends an empty display name.
            /// </summary>
            [NwnField("is_display_name")]
            public bool IsDisplayName { get; set; } = true;

            /// <summary>
            /// Null after Read when IsDisplayName is true; if it is null while IsDisplayName is
            /// false, Write sends default(NwnLocString) instead.
            /// </summary>
            [NwnField("name")]
            public NwnLocString? Name { get; set; } = null;

            /// <summary>
            /// Read sets an empty string, not null, when the localized name is used; Write sends it
            /// only when IsDisplayName is true and asserts it non-null there.
            /// </summary>
            [NwnField("display_name")]
            public string? DisplayName { get; set; } = "";

            /// <summary>
            /// Three Ints in X, Y, Z order, unlike the float triples used elsewhere in this class.
            /// </summary>
            [NwnField("_module_entry_info_start")]
            public (int X, int Y, int Z) ModuleEntryInfoStart { get; set; } = (0, 0, 0);

            /// <summary>
            /// Sent through WriteInteger with NwnWireType.Dword and read back with the same wire
            /// type.
            /// </summary>
            [NwnField("flags")]
            public AreaFlag Flags { get; set; } = AreaFlag.Interior;

            /// <summary>
            /// Colors here are raw Dwords; the numeric defaults are only starting values for
            /// outgoing instances.
            /// </summary>
            [NwnField("moon_ambient_color")]
            public uint MoonAmbientColor { get; set; } = 13421772U;

            [NwnField("moon_diffuse_color")]
            public uint MoonDiffuseColor { get; set; } = 13421772U;

            [NwnField("moon_direction")]
            public (float X, float Y, float Z) MoonDirection { get; set; } = (0f, 0f, 0f);

            [NwnField("moon_fog_color")]
            public uint MoonFogColor { get; set; } = 0U;

            [NwnField("moon_fog_amount")]
            public byte MoonFogAmount { get; set; } = 0;

            [NwnField("moon_shadows")]
            public bool MoonShadows { get; set; } = false;

            [NwnField("sun_ambient_color")]
            public uint SunAmbientColor { get; set; } = 16777215U;

            [NwnField("sun_diffuse_color")]
            public uint SunDiffuseColor { get; set; } = 16777215U;

            [NwnField("sun_direction")]
            public (float X, float Y, float Z) SunDirection { get; set; } = (0f, 0f, 0f);

            [NwnField("sun_fog_color")]
            public uint SunFogColor { get; set; } = 0U;

            [NwnField("sun_fog_amount")]
            public byte SunFogAmount { get; set; } = 0;

            [NwnField("sun_shadows")]
            public bool SunShadows { get; set; } = false;

            [NwnField("use_daynight_cycle")]
            public bool UseDaynightCycle { get; set; } = true;

            [NwnField("is_night")]
            public bool IsNight { get; set; } = false;

            [NwnField("pvp")]
            public byte Pvp { get; set; } = 0;

            [NwnField("resting_allowed")]
            public bool RestingAllowed { get; set; } = false;

            [NwnField("shadow_opacity")]
            public byte ShadowOpacity { get; set; } = 0;

            [NwnField("fog_clip_distance")]
            public float FogClipDistance { get; set; } = 45f;

            [NwnField("environmental_audio")]
            public int EnvironmentalAudio { get; set; } = 0;

            /// <summary>
            /// Always present; Read replaces it with the instance ReadStruct returns rather than
            /// filling the existing one.
            /// </summary>
            [NwnField("ambient_sound")]
            public AmbientSound AmbientSound { get; set; } = new AmbientSound();

            [NwnField("time_of_day_state")]
            public byte TimeOfDayState { get; set; } = 0;

            [NwnField("time_into_transition")]
            public uint TimeIntoTransition { get; set; } = 0U;

            [NwnField("hour")]
            public byte Hour { get; set; } = 12;

            [NwnField("day")]
            public byte Day { get; set; } = 1;

            [NwnField("month")]
            public byte Month { get; set; } = 1;

            [NwnField("year")]
            public uint Year { get; set; } = 1376U;

            [NwnField("dawn")]
            public byte Dawn { get; set; } = 6;

            [NwnField("dusk")]
            public byte Dusk { get; set; } = 18;

            [NwnField("skybox")]
            public byte Skybox { get; set; } = 0;

            [NwnField("chance_of_lightning")]
            public byte ChanceOfLightning { get; set; } = 0;

            /// <summary>
            /// Besides its own value this byte decides whether a CustomWind block follows: only the
            /// value 3 brings it onto the wire.
            /// </summary>
            [NwnField("wind_amount")]
            public byte WindAmount { get; set; } = 0;

            /// <summary>
            /// Null after Read unless WindAmount is 3. Write passes it to WriteStruct without a
            /// null check when WindAmount is 3, so a sender setting WindAmount to 3 must also set
            /// this.
            /// </summary>
            [NwnField("custom_wind")]
            public CustomWind? CustomWind { get; set; } = null;

            /// <summary>
            /// Sent as a Byte, the same width AreaWeather uses.
            /// </summary>
            [NwnField("weather_type")]
            public AreaWeatherType WeatherType { get; set; } = AreaWeatherType.Clear;

            [NwnField("weather_started")]
            public bool WeatherStarted { get; set; } = false;

            /// <summary>
            /// Width and Height size the tile grid, and their product is the number of Tile records
            /// Read expects; no separate count is sent.
            /// </summary>
            [NwnField("width")]
            public int Width { get; set; }

            [NwnField("height")]
            public int Height { get; set; }

            [NwnField("tileset")]
            public string Tileset { get; set; } = "";

            [NwnField("grass")]
            public GrassInfo Grass { get; set; } = new GrassInfo();

            [NwnField("tile_border_disabled")]
            public bool TileBorderDisabled { get; set; } = false;

            /// <summary>
            /// When writing, this must hold exactly Width × Height tiles: Write emits every element
            /// without a count and Read takes Width × Height records, so a different length shifts
            /// every field after the grid.
            /// </summary>
            [NwnField("tiles")]
            public List<Tile> Tiles { get; set; } = new List<Tile>();

            [NwnField("map_notes")]
            public List<MapNote> MapNotes { get; set; } = new List<MapNote>();

            [NwnField("user_notes")]
            public List<UserNote> UserNotes { get; set; } = new List<UserNote>();

            [NwnField("sounds")]
            public List<Sound> Sounds { get; set; } = new List<Sound>();

            [NwnField("placeable_lights")]
            public List<PlaceableLight> PlaceableLights { get; set; } = new List<PlaceableLight>();

            [NwnField("static_placeables")]
            public List<Placeable> StaticPlaceables { get; set; } = new List<Placeable>();

            /// <summary>
            /// Plain Word values after the lists; nothing in this class ties them to the lengths of
            /// StaticPlaceables or PlaceableLights.
            /// </summary>
            [NwnField("placeable_count")]
            public ushort PlaceableCount { get; set; } = 0;

            [NwnField("creature_count")]
            public ushort CreatureCount { get; set; } = 0;

            /// <summary>
            /// Consumes fields strictly in declaration order. Three places depend on earlier
            /// values: the name pair on IsDisplayName, CustomWind on WindAmount, and the tile grid
            /// on Width and Height.
            /// </summary>
            public override void Read(NwnReader r)
            {
                this.Transition = r.ReadInt(default(int));
                var __d_location = r.ReadFloat(default(NwnFloatEncoding));
                var __d_location_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_location_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Location = (__d_location, __d_location_1, __d_location_2);
                this.Orientation = r.ReadFloat(default(NwnFloatEncoding));
                this.PlayerNewToModule = r.ReadBool();
                this.ObjectId = r.ReadObjectId();
                this.Resref = r.ReadResRef();
                this.IsDisplayName = r.ReadBool();
                // Exactly one of the two name reads consumes data; the other field gets null or an
                // empty string without touching the reader.
                this.Name = ((NwnCond.L(this.IsDisplayName) == 0L)) ? r.ReadLocString() : default(NwnLocString?);
                this.DisplayName = ((NwnCond.L(this.IsDisplayName) == 1L)) ? r.ReadString() : "";
                var __d_module_entry_info_start = r.ReadInt(default(int));
                var __d_module_entry_info_start_1 = r.ReadInt(default(int));
                var __d_module_entry_info_start_2 = r.ReadInt(default(int));
                this.ModuleEntryInfoStart = (__d_module_entry_info_start, __d_module_entry_info_start_1, __d_module_entry_info_start_2);
                // The Dword is read as an integer and cast, so unnamed bits are kept in Flags.
                this.Flags = (AreaFlag)(r.ReadInteger(NwnWireType.Dword, default(int)));
                this.MoonAmbientColor = r.ReadDword(default(int));
                this.MoonDiffuseColor = r.ReadDword(default(int));
                var __d_moon_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_moon_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_moon_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.MoonDirection = (__d_moon_direction, __d_moon_direction_1, __d_moon_direction_2);
                this.MoonFogColor = r.ReadDword(default(int));
                this.MoonFogAmount = r.ReadByte(default(byte));
                this.MoonShadows = r.ReadBool();
                this.SunAmbientColor = r.ReadDword(default(int));
                this.SunDiffuseColor = r.ReadDword(default(int));
                var __d_sun_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_sun_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_sun_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.SunDirection = (__d_sun_direction, __d_sun_direction_1, __d_sun_direction_2);
                this.SunFogColor = r.ReadDword(default(int));
                this.SunFogAmount = r.ReadByte(default(byte));
                this.SunShadows = r.ReadBool();
                this.UseDaynightCycle = r.ReadBool();
                this.IsNight = r.ReadBool();
                this.Pvp = r.ReadByte(default(byte));
                this.RestingAllowed = r.ReadBool();
                this.ShadowOpacity = r.ReadByte(default(byte));
                this.FogClipDistance = r.ReadFloat(default(NwnFloatEncoding));
                this.EnvironmentalAudio = r.ReadInt(default(int));
                // The ambient sound block is nested in place with no length prefix; its eleven
                // fields are consumed here before TimeOfDayState.
                this.AmbientSound = r.ReadStruct<AmbientSound>();
                this.TimeOfDayState = r.ReadByte(default(byte));
                this.TimeIntoTransition = r.ReadDword(default(int));
                this.Hour = r.ReadByte(default(byte));
                this.Day = r.ReadByte(default(byte));
                this.Month = r.ReadByte(default(byte));
                this.Year = r.ReadDword(default(int));
                this.Dawn = r.ReadByte(default(byte));
                this.Dusk = r.ReadByte(default(byte));
                this.Skybox = r.ReadByte(default(byte));
                this.ChanceOfLightning = r.ReadByte(default(byte));
                this.WindAmount = r.ReadByte(default(byte));
                // Example: WindAmount 3 reads the CustomWind block (three direction floats, then
                // magnitude, yaw and pitch) before WeatherType; any other value leaves CustomWind
                // null and goes straight on to WeatherType.
                this.CustomWind = ((NwnCond.L(this.WindAmount) == 3L)) ? r.ReadStruct<CustomWind>() : null;
                this.WeatherType = (AreaWeatherType)(r.ReadInteger(NwnWireType.Byte, default(int)));
                this.WeatherStarted = r.ReadBool();
                this.Width = r.ReadInt(default(int));
                this.Height = r.ReadInt(default(int));
                this.Tileset = r.ReadResRef();
                // Grass is read right after Tileset and before TileBorderDisabled, matching the
                // order in Write.
                this.Grass = r.ReadStruct<GrassInfo>();
                this.TileBorderDisabled = r.ReadBool();
                // The grid size is Width times Height. Example: Width 16 and Height 16 make Read
                // load 256 Tile records back to back; a product of zero or below reads none.
                int __n_Tiles = (int)(((NwnCond.L(this.Width) * NwnCond.L(this.Height))));
                var __list_Tiles = new System.Collections.Generic.List<Tile>();
                for (int __i = 0; __i < __n_Tiles; __i++) { var __item = r.ReadStruct<Tile>(); __list_Tiles.Add(__item); }
                this.Tiles = __list_Tiles;
                // Map notes and user notes use Int counts; the three lists after them switch to
                // Word counts.
                int __len_MapNotes = (int)r.ReadInteger(NwnWireType.Int, default(int));
                int __n_MapNotes = __len_MapNotes;
                var __list_MapNotes = new System.Collections.Generic.List<MapNote>();
                for (int __i = 0; __i < __n_MapNotes; __i++) { var __item = r.ReadStruct<MapNote>(); __list_MapNotes.Add(__item); }
                this.MapNotes = __list_MapNotes;
                int __len_UserNotes = (int)r.ReadInteger(NwnWireType.Int, default(int));
                int __n_UserNotes = __len_UserNotes;
                var __list_UserNotes = new System.Collections.Generic.List<UserNote>();
                for (int __i = 0; __i < __n_UserNotes; __i++) { var __item = r.ReadStruct<UserNote>(); __list_UserNotes.Add(__item); }
                this.UserNotes = __list_UserNotes;
                // From here Sounds, PlaceableLights and StaticPlaceables are each prefixed by a
                // Word count.
                int __len_Sounds = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_Sounds = __len_Sounds;
                var __list_Sounds = new System.Collections.Generic.List<Sound>(Math.Max(0, __n_Sounds));
                for (int __i = 0; __i < __n_Sounds; __i++) { var __item = r.ReadStruct<Sound>(); __list_Sounds.Add(__item); }
                this.Sounds = __list_Sounds;
                int __len_PlaceableLights = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_PlaceableLights = __len_PlaceableLights;
                var __list_PlaceableLights = new System.Collections.Generic.List<PlaceableLight>(Math.Max(0, __n_PlaceableLights));
                for (int __i = 0; __i < __n_PlaceableLights; __i++) { var __item = r.ReadStruct<PlaceableLight>(); __list_PlaceableLights.Add(__item); }
                this.PlaceableLights = __list_PlaceableLights;
                int __len_StaticPlaceables = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_StaticPlaceables = __len_StaticPlaceables;
                var __list_StaticPlaceables = new System.Collections.Generic.List<Placeable>(Math.Max(0, __n_StaticPlaceables));
                for (int __i = 0; __i < __n_StaticPlaceables; __i++) { var __item = r.ReadStruct<Placeable>(); __list_StaticPlaceables.Add(__item); }
                this.StaticPlaceables = __list_StaticPlaceables;
                // The two Word counters close the message; nothing is read after CreatureCount.
                this.PlaceableCount = r.ReadWord(default(ushort));
                this.CreatureCount = r.ReadWord(default(ushort));
            }

            /// <summary>
            /// Mirrors Read line for line. The only field without its own prefix or flag is the
            /// tile grid, whose length Read derives from Width and Height.
            /// </summary>
            public override void Write(NwnWriter w)
            {
                w.WriteInt(this.Transition, default(int));
                var __enc_location = this.Location;
                w.WriteFloat(__enc_location.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_location.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_location.Z, default(NwnFloatEncoding));
                w.WriteFloat(this.Orientation, default(NwnFloatEncoding));
                w.WriteBool(this.PlayerNewToModule);
                w.WriteObjectId(this.ObjectId);
                w.WriteResRef(this.Resref);
                w.WriteBool(this.IsDisplayName);
                // Same selection as Read: only the name field IsDisplayName points to is written.
                if ((NwnCond.L(this.IsDisplayName) == 0L)) { w.WriteLocString(this.Name ?? default); }
                if ((NwnCond.L(this.IsDisplayName) == 1L)) { w.WriteString(this.DisplayName!); }
                var __enc_module_entry_info_start = this.ModuleEntryInfoStart;
                w.WriteInt(__enc_module_entry_info_start.X, default(int));
                w.WriteInt(__enc_module_entry_info_start.Y, default(int));
                w.WriteInt(__enc_module_entry_info_start.Z, default(int));
                w.WriteInteger(NwnWireType.Dword, (long)this.Flags, default(int));
                w.WriteDword(this.MoonAmbientColor, default(int));
                w.WriteDword(this.MoonDiffuseColor, default(int));
                var __enc_moon_direction = this.MoonDirection;
                w.WriteFloat(__enc_moon_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_moon_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_moon_direction.Z, default(NwnFloatEncoding));
                w.WriteDword(this.MoonFogColor, default(int));
                w.WriteByte(this.MoonFogAmount, default(byte));
                w.WriteBool(this.MoonShadows);
                w.WriteDword(this.SunAmbientColor, default(int));
                w.WriteDword(this.SunDiffuseColor, default(int));
                var __enc_sun_direction = this.SunDirection;
                w.WriteFloat(__enc_sun_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_sun_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_sun_direction.Z, default(NwnFloatEncoding));
                w.WriteDword(this.SunFogColor, default(int));
                w.WriteByte(this.SunFogAmount, default(byte));
                w.WriteBool(this.SunShadows);
                w.WriteBool(this.UseDaynightCycle);
                w.WriteBool(this.IsNight);
                w.WriteByte(this.Pvp, default(byte));
                w.WriteBool(this.RestingAllowed);
                w.WriteByte(this.ShadowOpacity, default(byte));
                w.WriteFloat(this.FogClipDistance, default(NwnFloatEncoding));
                w.WriteInt(this.EnvironmentalAudio, default(int));
                w.WriteStruct(this.AmbientSound);
                w.WriteByte(this.TimeOfDayState, default(byte));
                w.WriteDword(this.TimeIntoTransition, default(int));
                w.WriteByte(this.Hour, default(byte));
                w.WriteByte(this.Day, default(byte));
                w.WriteByte(this.Month, default(byte));
                w.WriteDword(this.Year, default(int));
                w.WriteByte(this.Dawn, default(byte));
                w.WriteByte(this.Dusk, default(byte));
                w.WriteByte(this.Skybox, default(byte));
                w.WriteByte(this.ChanceOfLightning, default(byte));
                w.WriteByte(this.WindAmount, default(byte));
                // The same WindAmount test as Read, so the CustomWind block is written exactly
                // when Read will consume it.
                if ((NwnCond.L(this.WindAmount) == 3L)) { w.WriteStruct(this.CustomWind); }
                w.WriteInteger(NwnWireType.Byte, (long)this.WeatherType, default(int));
                w.WriteBool(this.WeatherStarted);
                w.WriteInt(this.Width, default(int));
                w.WriteInt(this.Height, default(int));
                w.WriteResRef(this.Tileset);
                w.WriteStruct(this.Grass);
                w.WriteBool(this.TileBorderDisabled);
                // No count precedes the tiles; see Tiles for the Width × Height requirement.
                foreach (var __e in this.Tiles) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Int, this.MapNotes.Count, default(int));
                foreach (var __e in this.MapNotes) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Int, this.UserNotes.Count, default(int));
                foreach (var __e in this.UserNotes) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Word, this.Sounds.Count, default(int));
                foreach (var __e in this.Sounds) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Word, this.PlaceableLights.Count, default(int));
                foreach (var __e in this.PlaceableLights) { w.WriteStruct(__e); }
                w.WriteInteger(NwnWireType.Word, this.StaticPlaceables.Count, default(int));
                foreach (var __e in this.StaticPlaceables) { w.WriteStruct(__e); }
                w.WriteWord(this.PlaceableCount, default(ushort));
                w.WriteWord(this.CreatureCount, default(ushort));
            }
        }

        // message AreaVisualEffect
        public sealed class AreaVisualEffect : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 2;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Word id, a position triple, then an embedded VisualTransformData from
            /// NetTypesMessages read through ReadStruct.
            /// </summary>
            [NwnField("anim_id")]
            public ushort AnimId { get; set; }

            [NwnField("position")]
            public (float X, float Y, float Z) Position { get; set; }

            [NwnField("vt")]
            public NetTypesMessages.VisualTransformData Vt { get; set; } = new NetTypesMessages.VisualTransformData();

            public override void Read(NwnReader r)
            {
                this.AnimId = r.ReadWord(default(ushort));
                var __d_position = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_position_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Position = (__d_position, __d_position_1, __d_position_2);
                // Vt is replaced by the instance ReadStruct returns; the initializer only gives
                // Write something to send on a fresh instance.
                this.Vt = r.ReadStruct<NetTypesMessages.VisualTransformData>();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteWord(this.AnimId, default(ushort));
                var __enc_position = this.Position;
                w.WriteFloat(__enc_position.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_position.Z, default(NwnFloatEncoding));
                w.WriteStruct(this.Vt);
            }
        }

        // message AreaAreaLoaded
        public sealed class AreaAreaLoaded : NwnMessage
        {
            /// <summary>
            /// The only client-to-server message in this class. It has no payload, so Read and
            /// Write consume and produce no bytes.
            /// </summary>
            public const byte MajorId = 4;
            public const byte MinorId = 3;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;

            public override void Read(NwnReader r)
            {
            }

            public override void Write(NwnWriter w)
            {
            }
        }

        // message AreaWeather
        public sealed class AreaWeather : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 4;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// WeatherType travels as a Byte and the start flag follows it.
            /// </summary>
            [NwnField("weather_type")]
            public AreaWeatherType WeatherType { get; set; }

            [NwnField("start")]
            public bool Start { get; set; }

            public override void Read(NwnReader r)
            {
                this.WeatherType = (AreaWeatherType)(r.ReadInteger(NwnWireType.Byte, default(int)));
                this.Start = r.ReadBool();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteInteger(NwnWireType.Byte, (long)this.WeatherType, default(int));
                w.WriteBool(this.Start);
            }
        }

        // message AreaDestroyed
        public sealed class AreaDestroyed : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 12;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The payload is one object id.
            /// </summary>
            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            public override void Read(NwnReader r)
            {
                this.ObjectId = r.ReadObjectId();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteObjectId(this.ObjectId);
            }
        }

        // message AreaUpdateWind
        public sealed class AreaUpdateWind : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 13;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// A property named Direction would clash with the Direction override above, so the
            /// wind vector lives in DirectionValue while its NwnField name stays "direction".
            /// </summary>
            [NwnField("direction")]
            public (float X, float Y, float Z) DirectionValue { get; set; }

            [NwnField("magnitude")]
            public float Magnitude { get; set; }

            [NwnField("yaw")]
            public float Yaw { get; set; }

            [NwnField("pitch")]
            public float Pitch { get; set; }

            public override void Read(NwnReader r)
            {
                var __d_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.DirectionValue = (__d_direction, __d_direction_1, __d_direction_2);
                this.Magnitude = r.ReadFloat(default(NwnFloatEncoding));
                this.Yaw = r.ReadFloat(default(NwnFloatEncoding));
                this.Pitch = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                var __enc_direction = this.DirectionValue;
                w.WriteFloat(__enc_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Z, default(NwnFloatEncoding));
                w.WriteFloat(this.Magnitude, default(NwnFloatEncoding));
                w.WriteFloat(this.Yaw, default(NwnFloatEncoding));
                w.WriteFloat(this.Pitch, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateMoonAmbientColor
        public sealed class AreaUpdateMoonAmbientColor : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 14;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The four sun and moon color messages share one layout (Dword color, object id, float
            /// fade time); only the minor id tells them apart on the wire.
            /// </summary>
            [NwnField("color")]
            public uint Color { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.Color = r.ReadDword(default(int));
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.Color, default(int));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateMoonDiffuseColor
        public sealed class AreaUpdateMoonDiffuseColor : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 15;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("color")]
            public uint Color { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.Color = r.ReadDword(default(int));
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.Color, default(int));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateMoonDirection
        public sealed class AreaUpdateMoonDirection : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 16;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Vector first, then object id, then fade time; AreaUpdateSunDirection uses the same
            /// layout under a different minor id.
            /// </summary>
            [NwnField("direction")]
            public (float X, float Y, float Z) DirectionValue { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                var __d_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.DirectionValue = (__d_direction, __d_direction_1, __d_direction_2);
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                var __enc_direction = this.DirectionValue;
                w.WriteFloat(__enc_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Z, default(NwnFloatEncoding));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateSunAmbientColor
        public sealed class AreaUpdateSunAmbientColor : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 17;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("color")]
            public uint Color { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.Color = r.ReadDword(default(int));
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.Color, default(int));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateSunDiffuseColor
        public sealed class AreaUpdateSunDiffuseColor : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 18;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("color")]
            public uint Color { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                this.Color = r.ReadDword(default(int));
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.Color, default(int));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaUpdateSunDirection
        public sealed class AreaUpdateSunDirection : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 19;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("direction")]
            public (float X, float Y, float Z) DirectionValue { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            [NwnField("fade_time")]
            public float FadeTime { get; set; }

            public override void Read(NwnReader r)
            {
                var __d_direction = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_direction_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.DirectionValue = (__d_direction, __d_direction_1, __d_direction_2);
                this.ObjectId = r.ReadObjectId();
                this.FadeTime = r.ReadFloat(default(NwnFloatEncoding));
            }

            public override void Write(NwnWriter w)
            {
                var __enc_direction = this.DirectionValue;
                w.WriteFloat(__enc_direction.X, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Y, default(NwnFloatEncoding));
                w.WriteFloat(__enc_direction.Z, default(NwnFloatEncoding));
                w.WriteObjectId(this.ObjectId);
                w.WriteFloat(this.FadeTime, default(NwnFloatEncoding));
            }
        }

        // message AreaSetTile
        public sealed class AreaSetTile : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 20;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            // struct TileData
            public sealed class TileData : INwnStruct
            {
                /// <summary>
                /// Fixed-length entry (Word index, Int tile id, two bytes, three booleans); unlike
                /// Tile nothing in it is conditional.
                /// </summary>
                [NwnField("index")]
                public ushort Index { get; set; }

                [NwnField("tile_id")]
                public int TileId { get; set; }

                [NwnField("orientation")]
                public byte Orientation { get; set; }

                [NwnField("height")]
                public byte Height { get; set; }

                [NwnField("anim_loop_1")]
                public bool AnimLoop1 { get; set; }

                [NwnField("anim_loop_2")]
                public bool AnimLoop2 { get; set; }

                [NwnField("anim_loop_3")]
                public bool AnimLoop3 { get; set; }

                public void Read(NwnReader r)
                {
                    this.Index = r.ReadWord(default(ushort));
                    this.TileId = r.ReadInt(default(int));
                    this.Orientation = r.ReadByte(default(byte));
                    this.Height = r.ReadByte(default(byte));
                    this.AnimLoop1 = r.ReadBool();
                    this.AnimLoop2 = r.ReadBool();
                    this.AnimLoop3 = r.ReadBool();
                }

                public void Write(NwnWriter w)
                {
                    w.WriteWord(this.Index, default(ushort));
                    w.WriteInt(this.TileId, default(int));
                    w.WriteByte(this.Orientation, default(byte));
                    w.WriteByte(this.Height, default(byte));
                    w.WriteBool(this.AnimLoop1);
                    w.WriteBool(this.AnimLoop2);
                    w.WriteBool(this.AnimLoop3);
                }
            }

            /// <summary>
            /// The Dword flags go first, then Tileset and the Word-counted tile list; nothing in
            /// this class reads meaning out of the flags.
            /// </summary>
            [NwnField("flags")]
            public uint Flags { get; set; }

            [NwnField("tileset")]
            public string Tileset { get; set; } = "";

            [NwnField("tiles")]
            public List<TileData> Tiles { get; set; } = new List<TileData>();

            /// <summary>
            /// Reads flags, tileset and the counted entries; Math.Max keeps a negative count from
            /// reaching the List capacity argument.
            /// </summary>
            public override void Read(NwnReader r)
            {
                this.Flags = r.ReadDword(default(int));
                this.Tileset = r.ReadResRef();
                int __len_Tiles = (int)r.ReadInteger(NwnWireType.Word, default(int));
                int __n_Tiles = __len_Tiles;
                var __list_Tiles = new System.Collections.Generic.List<TileData>(Math.Max(0, __n_Tiles));
                for (int __i = 0; __i < __n_Tiles; __i++) { var __item = r.ReadStruct<TileData>(); __list_Tiles.Add(__item); }
                this.Tiles = __list_Tiles;
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(this.Flags, default(int));
                w.WriteResRef(this.Tileset);
                w.WriteInteger(NwnWireType.Word, this.Tiles.Count, default(int));
                foreach (var __e in this.Tiles) { w.WriteStruct(__e); }
            }
        }

        // message AreaAddGrassOverride
        public sealed class AreaAddGrassOverride : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 21;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Same field order as GrassInfo.Override, sent as a standalone message; the texture is
            /// a plain string, not a resource reference.
            /// </summary>
            [NwnField("sellarenl_id")]
            public byte SellarenlId { get; set; }

            [NwnField("texture")]
            public string Texture { get; set; } = "";

            [NwnField("density")]
            public float Density { get; set; }

            [NwnField("height")]
            public float Height { get; set; }

            [NwnField("ambient")]
            public (float R, float G, float B) Ambient { get; set; }

            [NwnField("diffuse")]
            public (float R, float G, float B) Diffuse { get; set; }

            public override void Read(NwnReader r)
            {
                this.SellarenlId = r.ReadByte(default(byte));
                this.Texture = r.ReadString();
                this.Density = r.ReadFloat(default(NwnFloatEncoding));
                this.Height = r.ReadFloat(default(NwnFloatEncoding));
                var __d_ambient = r.ReadFloat(default(NwnFloatEncoding));
                var __d_ambient_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_ambient_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Ambient = (__d_ambient, __d_ambient_1, __d_ambient_2);
                var __d_diffuse = r.ReadFloat(default(NwnFloatEncoding));
                var __d_diffuse_1 = r.ReadFloat(default(NwnFloatEncoding));
                var __d_diffuse_2 = r.ReadFloat(default(NwnFloatEncoding));
                this.Diffuse = (__d_diffuse, __d_diffuse_1, __d_diffuse_2);
            }

            public override void Write(NwnWriter w)
            {
                w.WriteByte(this.SellarenlId, default(byte));
                w.WriteString(this.Texture);
                w.WriteFloat(this.Density, default(NwnFloatEncoding));
                w.WriteFloat(this.Height, default(NwnFloatEncoding));
                var __enc_ambient = this.Ambient;
                w.WriteFloat(__enc_ambient.R, default(NwnFloatEncoding));
                w.WriteFloat(__enc_ambient.G, default(NwnFloatEncoding));
                w.WriteFloat(__enc_ambient.B, default(NwnFloatEncoding));
                var __enc_diffuse = this.Diffuse;
                w.WriteFloat(__enc_diffuse.R, default(NwnFloatEncoding));
                w.WriteFloat(__enc_diffuse.G, default(NwnFloatEncoding));
                w.WriteFloat(__enc_diffuse.B, default(NwnFloatEncoding));
            }
        }

        // message AreaRemoveGrassOverride
        public sealed class AreaRemoveGrassOverride : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 22;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// A single byte id, the same width as the id sent by AreaAddGrassOverride.
            /// </summary>
            [NwnField("sellarenl_id")]
            public byte SellarenlId { get; set; }

            public override void Read(NwnReader r)
            {
                this.SellarenlId = r.ReadByte(default(byte));
            }

            public override void Write(NwnWriter w)
            {
                w.WriteByte(this.SellarenlId, default(byte));
            }
        }

        // message AreaUpdateNoRestFlag
        public sealed class AreaUpdateNoRestFlag : NwnMessage
        {
            public const byte MajorId = 4;
            public const byte MinorId = 23;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// The flag comes before the object id here, while most other messages in this class
            /// put the object id first.
            /// </summary>
            [NwnField("no_rest")]
            public bool NoRest { get; set; }

            [NwnField("object_id")]
            public uint ObjectId { get; set; }

            public override void Read(NwnReader r)
            {
                // Read order is flag, then id; Write matches.
                this.NoRest = r.ReadBool();
                this.ObjectId = r.ReadObjectId();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteBool(this.NoRest);
                w.WriteObjectId(this.ObjectId);
            }
        }
    }
}
