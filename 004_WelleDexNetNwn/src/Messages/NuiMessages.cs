/*
 * Defines the NUI window messages exchanged between server and client, each tagged with major id
 * 55, a minor id and a direction. Windows are identified by an integer token: the server creates a
 * window from a template resref or inline JSON, sets binds and layouts on it and destroys it,
 * while the client reports events and bind changes back. Every message and entry type reads its
 * fields in the same order it writes them, with JSON values carried as strings through
 * ReadJson/WriteJson. Lists are sent as an integer count followed by that many entries.
 */
using System;
using System.Collections.Generic;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages
{
    public static class NuiMessages
    {
        /// <summary>
        /// Server-to-client request to open a window; Type selects whether a resref or a JSON
        /// document follows the common header.
        /// </summary>
        public sealed class NuiCreateWindow : NwnMessage
        {
            /// <summary>
            /// The new modifier hides a MajorId/MinorId inherited from NwnMessage; the overrides
            /// below return these constants, so the static and instance values agree.
            /// </summary>
            public new const byte MajorId = 55, MinorId = 1;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("token")] public int Token { get; set; }
            [NwnField("window_id")] public string WindowId { get; set; } = "";
            [NwnField("type")] public int Type { get; set; }  // 0=template 1=inline
            [NwnField("resref")] public string Resref { get; set; } = "";
            [NwnField("data")] public string? Data { get; set; } = null;      // JSON, iff Type==1

            /// <summary>
            /// Only one of Resref and Data is read: Type 0 reads a resref and leaves Data null,
            /// Type 1 reads JSON and leaves Resref empty, and any other Type reads neither.
            /// </summary>
            public override void Read(NwnReader r)
            {
                Token = r.ReadInt();
                WindowId = r.ReadString();
                Type = r.ReadInt();
                Resref = Type == 0 ? r.ReadResRef() : "";
                Data = Type == 1 ? r.ReadJson() : null;


            }
            public override void Write(NwnWriter w)
            {

                w.WriteInt(Token);
                w.WriteString(WindowId);
                w.WriteInt(Type);
                // Uses the same branch as Read; a Type other than 0 or 1 writes only the token,
                // the window id and the type.
                if (Type == 0)
                    w.WriteResRef(Resref);
                if (Type == 1)
                    w.WriteJson(Data);


            }

        }

        /// <summary>
        /// Carries only the token of the window to close.
        /// </summary>
        public sealed class NuiDestroyWindow : NwnMessage
        { // server -> client
            public new const byte MajorId = 55, MinorId = 2;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("token")] public int Token { get; set; }

            public override void Read(NwnReader r)
            {
                Token = r.ReadInt();

            }
            public override void Write(NwnWriter w)
            {
                w.WriteInt(Token);
            }
        }

        /// <summary>
        /// One client event; ArrayIndex travels as an int after the element name and before the
        /// JSON payload.
        /// </summary>
        public sealed class NuiEventEntry : INwnStruct
        {
            [NwnField("token")] public int Token { get; set; }
            [NwnField("event")] public string Event { get; set; } = "";
            [NwnField("element")] public string Element { get; set; } = "";
            [NwnField("array_index")] public int ArrayIndex { get; set; }
            [NwnField("payload")] public string Payload { get; set; } = "";  // JSON

            public void Read(NwnReader r)
            {
                Token = r.ReadInt();
                Event = r.ReadString();
                Element = r.ReadString();
                ArrayIndex = r.ReadInt();
                // Payload goes through ReadJson while Event and Element use ReadString, so Write
                // must keep the same pairing.
                Payload = r.ReadJson();

            }
            public void Write(NwnWriter w)
            {
                w.WriteInt(Token);
                w.WriteString(Event);
                w.WriteString(Element);
                w.WriteInt(ArrayIndex);
                w.WriteJson(Payload);
            }
        }

        /// <summary>
        /// Batches client events; Read replaces Events with a new list holding exactly the count
        /// read, so a zero or negative count yields an empty list.
        /// </summary>
        public sealed class NuiEvents : NwnMessage
        { // client -> server
            public new const byte MajorId = 55, MinorId = 3;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;

            [NwnField("events")] public List<NuiEventEntry> Events { get; set; } = new();

            public override void Read(NwnReader r)
            {
                var n = (int)r.ReadInteger();
                var _Events = new List<NuiEventEntry>();
                for (int i = 0; i < n; i++)
                {
                    var item = r.ReadStruct<NuiEventEntry>();
                    _Events.Add(item);
                }
                Events = _Events;
            }
            public override void Write(NwnWriter w)
            {
                w.WriteInteger(Events.Count);
                foreach (var i in Events)
                    w.WriteStruct(i);
            }
        }

        /// <summary>
        /// Server-side bind value with no array index, unlike NuiClientBindEntry.
        /// </summary>
        public sealed class NuiBindEntry : INwnStruct
        {
            [NwnField("token")] public int Token { get; set; }
            [NwnField("bind")] public string Bind { get; set; } = "";
            [NwnField("value")] public string Value { get; set; } = "";   // JSON

            public void Read(NwnReader r)
            {
                Token = r.ReadInt();
                Bind = r.ReadString();
                Value = r.ReadJson();
            }
            public void Write(NwnWriter w)
            {
                w.WriteInt(Token);
                w.WriteString(Bind);
                w.WriteJson(Value);
            }
        }

        /// <summary>
        /// Sends a batch of bind values to the client; each entry names its own token, so one
        /// message can address several windows.
        /// </summary>
        public sealed class NuiBinds : NwnMessage
        { // server -> client
            public new const byte MajorId = 55, MinorId = 4;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("binds")] public List<NuiBindEntry> Binds { get; set; } = new();

            public override void Read(NwnReader r)
            {
                var n = (int)r.ReadInteger();
                var _Binds = new List<NuiBindEntry>();
                for (int i = 0; i < n; i++)
                {
                    var item = r.ReadStruct<NuiBindEntry>();
                    _Binds.Add(item);
                }
                Binds = _Binds;
            }
            public override void Write(NwnWriter w)
            {
                w.WriteInteger(Binds.Count);
                foreach (var i in Binds)
                    w.WriteStruct(i);
            }
        }

        /// <summary>
        /// Server-to-client layout data for one element of the window identified by Token, carried
        /// as a JSON string.
        /// </summary>
        public sealed class NuiSetLayout : NwnMessage
        { // server -> client
            public new const byte MajorId = 55, MinorId = 5;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ServerToClient;

            [NwnField("token")] public int Token { get; set; }
            [NwnField("element")] public string Element { get; set; } = "";
            [NwnField("data")] public string Data { get; set; } = "";   // JSON

            public override void Read(NwnReader r)
            {
                Token = r.ReadInt();
                Element = r.ReadString();
                Data = r.ReadJson();
            }
            public override void Write(NwnWriter w)
            {
                w.WriteInt(Token);
                w.WriteString(Element);
                w.WriteJson(Data);
            }
        }

        /// <summary>
        /// Has the same fields as NuiBindEntry plus ArrayIndex, which is written after the JSON
        /// value, so the two entry types are not interchangeable on the wire.
        /// </summary>
        public sealed class NuiClientBindEntry : INwnStruct
        {
            [NwnField("token")] public int Token { get; set; }
            [NwnField("bind")] public string Bind { get; set; } = "";
            [NwnField("value")] public string Value { get; set; } = "";   // JSON
            [NwnField("array_index")] public int ArrayIndex { get; set; }

            public void Read(NwnReader r)
            {
                Token = r.ReadInt();
                Bind = r.ReadString();
                Value = r.ReadJson();
                ArrayIndex = r.ReadInt();
            }
            public void Write(NwnWriter w)
            {
                w.WriteInt(Token);
                w.WriteString(Bind);
                w.WriteJson(Value);
                w.WriteInt(ArrayIndex);
            }
        }

        /// <summary>
        /// Uses the same major and minor ids as NuiBinds; only Direction tells the two types apart,
        /// and their entry layouts differ by the trailing ArrayIndex.
        /// </summary>
        public sealed class NuiClientBinds : NwnMessage
        { // client -> server
            public new const byte MajorId = 55, MinorId = 4;
            public override byte Major => MajorId;
            public override byte Minor => MinorId;
            public override NwnDirection Direction => NwnDirection.ClientToServer;

            [NwnField("binds")] public List<NuiClientBindEntry> Binds { get; set; } = new();

            public override void Read(NwnReader r)
            {
                // The count is read as an integer and narrowed to int before the loop, matching
                // the WriteInteger of Binds.Count below.
                var n = (int)r.ReadInteger();
                var _Binds = new List<NuiClientBindEntry>();
                for (int i = 0; i < n; i++)
                {
                    var item = r.ReadStruct<NuiClientBindEntry>();
                    _Binds.Add(item);
                }
                Binds = _Binds;
            }
            public override void Write(NwnWriter w)
            {
                // The count written is the list's Count, so the reader's loop consumes exactly the
                // entries emitted here.
                w.WriteInteger(Binds.Count);
                foreach (var i in Binds)
                    w.WriteStruct(i);
            }
        }
    }
}
