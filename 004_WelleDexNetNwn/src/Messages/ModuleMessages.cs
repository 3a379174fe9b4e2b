/*
 * Defines the module-group messages passed between server and client, each a sealed NwnMessage
 * nested in one static class and identified by major id 3 plus a minor id from 1 to 14. Each
 * message reads its payload from an NwnReader and writes it to an NwnWriter field by field. Write
 * emits fields in exactly the order Read consumes them, so the two methods must always be changed
 * together. Several messages carry no payload and are recognised by their ids alone. Nested enums
 * and a nested struct type give typed values to byte-coded fields and to the area list.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    /// <summary>
    /// Static container only; it holds no state, and every message type and enum below is nested in
    /// it.
    /// </summary>
    public static class ModuleMessages
    {
        /// <summary>
        /// Server-to-client description of the module: names, clock rate, start movie, the list of
        /// areas and a set of rule flags. The payload is fixed-order with a single counted list in
        /// the middle.
        /// </summary>
        public sealed class ModuleInfo : NwnMessage
        {
            /// <summary>
            /// All messages in this class share major id 3; the minor id is what tells them apart,
            /// so each (major, minor) pair here must stay unique.
            /// </summary>
            public const byte MajorId = 3;
            public const byte MinorId = 1;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            /// <summary>
            /// Direction tells which side sends this message; it is fixed per type rather than per
            /// instance.
            /// </summary>
            public override NwnDirection Direction => NwnDirection.ServerToClient;
            
            [NwnField("resource_name")]
            public string ResourceName { get; set; } = "";

            [NwnField("module_name")]
            public NwnLocString ModuleName { get; set; }

            /// <summary>
            /// Defaults to 5 until Read overwrites it from the wire.
            /// </summary>
            [NwnField("minutes_per_hour")]
            public byte MinutesPerHour { get; set; } = 5;

            [NwnField("start_movie")]
            public string StartMovie { get; set; } = "";

            [NwnField("areas")]
            public List<Area> Areas { get; set; } = new();

            /// <summary>
            /// One entry of the area list: an object id followed by a name. It is read and written
            /// only through ReadStruct and WriteStruct, which call back into these two methods.
            /// </summary>
            public sealed class Area : INwnStruct
            {
                [NwnField("object_id")]
                public uint ObjectId { get; set; }

                [NwnField("name")]
                public string Name { get; set; } = "";

                public void Read(NwnReader r)
                {
                    // Field order here must match Write below, or every area after the first would
                    // be misaligned.
                    ObjectId = r.ReadObjectId();
                    Name = r.ReadString();
                }

                public void Write(NwnWriter w)
                {
                    w.WriteObjectId(ObjectId);
                    w.WriteString(Name);
                }
            }

            [NwnField("campaign_indicator")]
            public CampaignIndicator CampaignIndicator { get; set; } = CampaignIndicator.None;

            [NwnField("use_max_hitpoints")]
            public bool UseMaxHitpoints { get; set; } = false;

            [NwnField("hide_hitpoints_gained")]
            public bool HideHitpointsGained { get; set; } = false;

            [NwnField("player_party_control")]
            public bool PlayerPartyControl { get; set; } = false;

            [NwnField("show_player_join_messages")]
            public bool ShowPlayerJoinMessages { get; set; } = false;

            /// <summary>
            /// Reads fields in wire order: name, localised name, clock byte, movie resref, counted
            /// area list, campaign byte, then four booleans.
            /// </summary>
            public override void Read(NwnReader r)
            {
                ResourceName = r.ReadString();
                ModuleName = r.ReadLocString();
                MinutesPerHour = r.ReadByte();
                // StartMovie is read as a resref rather than a plain string, and Write uses
                // WriteResRef to match.
                StartMovie = r.ReadResRef();

                // The area count is a Dword prefix. For example, a count of 2 makes the loop read
                // exactly two Area structs before moving on to the campaign byte.
                int count = (int)r.ReadInteger(NwnWireType.Dword);
                // A fresh list is filled and then assigned, so Read replaces any earlier Areas
                // instead of appending to them.
                var list = new List<Area>();

                for (int i = 0; i < count; i++)
                {
                    Area a = r.ReadStruct<Area>();
                    list.Add(a);
                }
                Areas = list;

                // One byte cast straight to the enum; a C# enum cast does not validate, so a byte
                // outside 0 to 3 is stored as an unnamed value.
                CampaignIndicator = (CampaignIndicator)r.ReadInteger(NwnWireType.Byte);
                UseMaxHitpoints = r.ReadBool();
                HideHitpointsGained = r.ReadBool();
                PlayerPartyControl = r.ReadBool();
                ShowPlayerJoinMessages = r.ReadBool();
            }

            /// <summary>
            /// Mirrors Read field for field; the order of these writes is the wire format.
            /// </summary>
            public override void Write(NwnWriter w)
            {
                w.WriteString(ResourceName);
                w.WriteLocString(ModuleName);
                w.WriteByte(MinutesPerHour);
                w.WriteResRef(StartMovie);

                // Writes the list length as a Dword before the entries, which is the prefix Read
                // uses to know how many Area structs follow. Areas must not be null here, since
                // Count is read directly.
                w.WriteInteger(NwnWireType.Dword, Areas.Count);
                foreach (Area a in Areas)
                    w.WriteStruct(a);

                w.WriteInteger(NwnWireType.Byte, (long)CampaignIndicator);
                w.WriteBool(UseMaxHitpoints);
                w.WriteBool(HideHitpointsGained);
                w.WriteBool(PlayerPartyControl);
                w.WriteBool(ShowPlayerJoinMessages);
            }
        }

        /// <summary>
        /// Client-to-server message with no payload; its ids alone carry the meaning.
        /// </summary>
        public sealed class ModuleLoaded : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 2;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;

            /// <summary>
            /// Nothing to read or write: the message body is empty.
            /// </summary>
            public override void Read(NwnReader r)
            {
            }
            public override void Write(NwnWriter w)
            {
            }
        }

        /// <summary>
        /// Server-to-client time update in which a leading flag byte says which of hour, day, month
        /// and year follow.
        /// </summary>
        public sealed class ModuleTime : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 3;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            /// <summary>
            /// Bit flags combined in one byte on the wire; each bit gates one optional field.
            /// </summary>
            [Flags]
            public enum TimeFlag : long
            {
                /// <summary>
                /// The State bit is never checked in Read or Write, so setting it adds no field to
                /// the payload.
                /// </summary>
                State = 1L << 0,
                Hour = 1L << 1,
                Day = 1L << 2,
                Month = 1L << 3,
                Year = 1L << 4
            }

            [NwnField("flags")]
            public TimeFlag Flags { get; set; }

            /// <summary>
            /// Null means the field was absent from the payload, that is, its flag bit was clear.
            /// </summary>
            [NwnField("hour")]
            public byte? Hour { get; set; }

            [NwnField("day")]
            public byte? Day { get; set; }

            [NwnField("month")]
            public byte? Month { get; set; }

            [NwnField("year")]
            public uint? Year { get; set; }

            public override void Read(NwnReader r)
            {
                // The flag byte comes first; every later read depends on it.
                Flags = (TimeFlag)r.ReadInteger(NwnWireType.Byte);

                // Fields are read in a fixed order, each only if its bit is set. For example,
                // flags 6 (Hour and Day) read two bytes into Hour and Day and leave Month and Year
                // null.
                if (NwnCond.Flag(Flags, (long)TimeFlag.Hour))
                    Hour = r.ReadByte();
                else
                    Hour = null;

                if (NwnCond.Flag(Flags, (long)TimeFlag.Day))
                    Day = r.ReadByte();
                else
                    Day = null;

                if (NwnCond.Flag(Flags, (long)TimeFlag.Month))
                    Month = r.ReadByte();
                else
                    Month = null;

                // Year is the only four-byte field; the others are single bytes.
                if (NwnCond.Flag(Flags, (long)TimeFlag.Year))
                    Year = r.ReadDword();
                else
                    Year = null;
            }

            public override void Write(NwnWriter w)
            {
                // Flags are written as given, and they alone decide which fields follow.
                w.WriteInteger(NwnWireType.Byte, (long)Flags);
                
                // With the bit set and Hour null, GetValueOrDefault writes 0. With the bit clear,
                // a set Hour is not written at all. The same holds for the three checks below.
                if (NwnCond.Flag(Flags, (long)TimeFlag.Hour))
                    w.WriteByte(Hour.GetValueOrDefault());

                if (NwnCond.Flag(Flags, (long)TimeFlag.Day))
                    w.WriteByte(Day.GetValueOrDefault());

                if (NwnCond.Flag(Flags, (long)TimeFlag.Month))
                    w.WriteByte(Month.GetValueOrDefault());

                if (NwnCond.Flag(Flags, (long)TimeFlag.Year))
                    w.WriteDword(Year.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Client-to-server save request: a Dword slot and three strings, in that order.
        /// </summary>
        public sealed class ModuleSaveGame : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 4;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            
            [NwnField("slot")]
            public uint Slot { get; set; }

            [NwnField("save_name")]
            public string SaveName { get; set; } = "";

            [NwnField("module_name")]
            public string ModuleName { get; set; } = "";

            [NwnField("overwrite_name")]
            public string OverwriteName { get; set; } = "";

            /// <summary>
            /// Plain fixed-order payload with no counts or flags.
            /// </summary>
            public override void Read(NwnReader r)
            {
                Slot = r.ReadDword();
                SaveName = r.ReadString();
                ModuleName = r.ReadString();
                OverwriteName = r.ReadString();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(Slot);
                w.WriteString(SaveName);
                w.WriteString(ModuleName);
                w.WriteString(OverwriteName);
            }
        }

        /// <summary>
        /// Client-to-server load request. It has the same first three fields as the save request,
        /// followed by one boolean instead of a third string.
        /// </summary>
        public sealed class ModuleLoadGame : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 5;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;
            
            [NwnField("slot")]
            public uint Slot { get; set; }

            [NwnField("save_name")]
            public string SaveName { get; set; } = "";

            [NwnField("module_name")]
            public string ModuleName { get; set; } = "";

            [NwnField("import_char")]
            public bool ImportChar { get; set; }

            public override void Read(NwnReader r)
            {
                Slot = r.ReadDword();
                SaveName = r.ReadString();
                ModuleName = r.ReadString();
                ImportChar = r.ReadBool();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteDword(Slot);
                w.WriteString(SaveName);
                w.WriteString(ModuleName);
                w.WriteBool(ImportChar);
            }
        }

        /// <summary>
        /// Server-to-client message with no payload.
        /// </summary>
        public sealed class ModuleLoading : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 6;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            public override void Read(NwnReader r)
            {
            }
            public override void Write(NwnWriter w)
            {
            }
        }

        /// <summary>
        /// Client-to-server message with no payload.
        /// </summary>
        public sealed class ModuleRunModule : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 7;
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

        /// <summary>
        /// Server-to-client message with no payload.
        /// </summary>
        public sealed class ModuleDumpPlayer : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 8;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            public override void Read(NwnReader r)
            {
            }
            public override void Write(NwnWriter w)
            {
            }
        }

        /// <summary>
        /// Server-to-client pause update: a pause state byte, a boolean, and a Word-counted list of
        /// object ids.
        /// </summary>
        public sealed class ModuleSetPauseState : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 9;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("state")]
            public PauseState State { get; set; }

            [NwnField("pause")]
            public bool Pause { get; set; }

            [NwnField("excluded_objects")]
            public List<uint> ExcludedObjects { get; set; } = new();

            public override void Read(NwnReader r)
            {
                // The state is read as a Byte with an extra argument of 2. Write passes the same
                // argument, so the two calls must stay in agreement.
                State = (PauseState)r.ReadInteger(NwnWireType.Byte, 2);
                Pause = r.ReadBool();

                // The list count is a Word prefix here, unlike the Dword prefix used for the area
                // list in ModuleInfo.
                int count = (int)r.ReadInteger(NwnWireType.Word);
                // Math.Max keeps the capacity non-negative, since a negative capacity would make
                // the List constructor throw.
                var list = new List<uint>(Math.Max(0, count));

                for (int i = 0; i < count; i++)
                {
                    uint oid = r.ReadObjectId();
                    list.Add(oid);
                }
                ExcludedObjects = list;
            }

            public override void Write(NwnWriter w)
            {
                // Mirrors Read: state byte, then the boolean, then the Word count followed by that
                // many object ids.
                w.WriteInteger(NwnWireType.Byte, (long)State, 2);
                w.WriteBool(Pause);
                w.WriteInteger(NwnWireType.Word, ExcludedObjects.Count);
                foreach (uint oid in ExcludedObjects)
                    w.WriteObjectId(oid);
            }
        }

        /// <summary>
        /// Server-to-client export result: two localised names followed by a length-prefixed block
        /// of raw character bytes.
        /// </summary>
        public sealed class ModuleExportReply : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 10;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("first_name")]
            public NwnLocString FirstName { get; set; }

            [NwnField("last_name")]
            public NwnLocString LastName { get; set; }

            [NwnField("character_data")]
            public byte[] CharacterData { get; set; } = Array.Empty<byte>();

            public override void Read(NwnReader r)
            {
                FirstName = r.ReadLocString();
                LastName = r.ReadLocString();

                // The Dword length prefix is consumed here so that the stream is positioned at the
                // bytes, which ReadVoid then returns.
                int size = (int)r.ReadInteger(NwnWireType.Dword);
                CharacterData = r.ReadVoid();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteLocString(FirstName);
                w.WriteLocString(LastName);
                // The length prefix comes from CharacterData.Length and is written just before the
                // raw bytes.
                w.WriteInteger(NwnWireType.Dword, CharacterData.Length);
                w.WriteVoid(CharacterData);
            }
        }

        /// <summary>
        /// Server-to-client message with no payload.
        /// </summary>
        public sealed class ModuleStartStartNewModule : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 11;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            public override void Read(NwnReader r)
            {
            }

            public override void Write(NwnWriter w)
            {
            }
        }

        /// <summary>
        /// Server-to-client message carrying a single success boolean.
        /// </summary>
        public sealed class ModuleEndStartNewModule : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 12;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("success")]
            public bool Success { get; set; }

            public override void Read(NwnReader r)
            {
                Success = r.ReadBool();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteBool(Success);
            }
        }

        /// <summary>
        /// Server-to-client message carrying a one-byte save status.
        /// </summary>
        public sealed class ModuleSaveGameStatus : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 13;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("status")]
            public SaveGameStatus Status { get; set; }

            public override void Read(NwnReader r)
            {
                // A C# enum cast does not check the value, so bytes other than 1 and 2 are kept as
                // unnamed values.
                Status = (SaveGameStatus)r.ReadInteger(NwnWireType.Byte);
            }

            public override void Write(NwnWriter w)
            {
                w.WriteInteger(NwnWireType.Byte, (long)Status);
            }
        }

        /// <summary>
        /// Server-to-client end-of-game message: two strings, read and written in this order.
        /// </summary>
        public sealed class ModuleEndGame : NwnMessage
        {
            public const byte MajorId = 3;
            public const byte MinorId = 14;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("movie_name")]
            public string MovieName { get; set; } = "";

            [NwnField("nwsync_manifest")]
            public string NwsyncManifest { get; set; } = "";

            public override void Read(NwnReader r)
            {
                MovieName = r.ReadString();
                NwsyncManifest = r.ReadString();
            }

            public override void Write(NwnWriter w)
            {
                w.WriteString(MovieName);
                w.WriteString(NwsyncManifest);
            }
        }

        /// <summary>
        /// The long underlying type matches the long values that ReadInteger and WriteInteger
        /// exchange here, so plain casts convert in both directions.
        /// </summary>
        public enum CampaignIndicator : long
        {
            None,
            Nwn,
            Xp1,
            Xp2
        }

        /// <summary>
        /// Read and written as a Byte, with the extra argument 2, in ModuleSetPauseState.
        /// </summary>
        public enum PauseState : long
        {
            None,
            Timestop,
            Paused
        }

        /// <summary>
        /// Values start at 1, so the default Status of 0 on a new ModuleSaveGameStatus names no
        /// member until it is set or read.
        /// </summary>
        public enum SaveGameStatus : long
        {
            Start = 1,
            Success = 2
        }
    }
}
