using System;
using System.Collections.Generic;
using System.Numerics;
using WelleDex.Net.Nwn;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Messages;

/// <summary>Server status messages</summary>
public static class ServerStatusMessages
{
    /// <summary>Client asks for the server's status (1, 0).</summary>
    public sealed class ServerStatusRequest : NwnMessage
    {
        /// <summary>
        /// This request and the empty status notices carry no body. Messages (1, 0) through (1, 3)
        /// are told apart by minor id alone.
        /// </summary>
        public const byte MajorId = 1;
        public const byte MinorId = 0;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ClientToServer;

        /// <summary>
        /// Nothing is read or written, because the ids alone carry the request.
        /// </summary>
        public override void Read(NwnReader r)
        {
        }

        public override void Write(NwnWriter w)
        {
        }
    }

    /// <summary>Server tells client that a module has been loaded (1, 1).</summary>
    public sealed class ServerStatusModuleLoaded : NwnMessage
    {
        public const byte MajorId = 1;
        public const byte MinorId = 1;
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

    /// <summary>Server tells the client that it is idle (1, 2).</summary>
    public sealed class ServerStatusIdle : NwnMessage
    {
        public const byte MajorId = 1;
        public const byte MinorId = 2;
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

    /// <summary>NWSync manifest data block — only present when the server has NWSync.<para>Carries the hashes of the server's manifests and the URLs the client should fetch them from.</para></summary>
    public sealed class NWSync : INwnStruct
    {
        /// <summary>One manifest entry of the NWSync block.</summary>
        public sealed class Manifest : INwnStruct
        {
            /// <summary>Hash of the manifest.</summary>
            [NwnField("hash")] public string Hash { get; set; } = "";
            /// <summary>Manifest flags.</summary>
            [NwnField("flags")] public byte Flags { get; set; }
            /// <summary>Language ID.</summary>
            [NwnField("language_id")] public byte LanguageId { get; set; }

            public void Read(NwnReader r)
            {
                Hash = r.ReadString();
                Flags = r.ReadByte();
                LanguageId = r.ReadByte();
            }

            public void Write(NwnWriter w)
            {
                w.WriteString(Hash);
                w.WriteByte(Flags);
                w.WriteByte(LanguageId);
            }
        }

        /// <summary>Hash of the primary manifest.<para><c>PRIMARY_MANIFEST</c> of Server status module running NWSync.</para></summary>
        [NwnField("primary_manifest")] public string PrimaryManifest { get; set; } = "";
        /// <summary>URLs to fetch the manifests from (array, one-byte count).<para><c>URLS</c> of Server status module running NWSync.</para></summary>
        [NwnField("urls")] public List<string> Urls { get; set; } = new List<string>();
        /// <summary>Manifests of the server (array, one-byte count).<para><c>MANIFESTS</c> of Server status module running NWSync.</para></summary>
        [NwnField("manifests")] public List<NWSync.Manifest> Manifests { get; set; } = new List<NWSync.Manifest>();

        /// <summary>
        /// Wire order is the primary manifest hash, a one-byte URL count and the URLs, then a
        /// one-byte manifest count and the manifests. The two counts are independent, and nothing
        /// here ties a URL to a manifest.
        /// </summary>
        public void Read(NwnReader r)
        {
            PrimaryManifest = r.ReadString();
            {
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var l = new List<string>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
            var v = r.ReadString();
            l.Add(v);
            }
            Urls = l;
            }
            {
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var l = new List<NWSync.Manifest>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
            var v = r.ReadStruct<NWSync.Manifest>();
            l.Add(v);
            }
            Manifests = l;
            }
        }

        public void Write(NwnWriter w)
        {
            w.WriteString(PrimaryManifest);
            // Each list count is one byte, so both Urls and Manifests must fit in that field.
            w.WriteInteger(NwnWireType.Byte, Urls.Count);
            foreach (var v in Urls)
            {
            w.WriteString(v);
            }
            w.WriteInteger(NwnWireType.Byte, Manifests.Count);
            foreach (var v in Manifests)
            {
            w.WriteStruct(v);
            }
        }
    }

    /// <summary>Server is running a module (1, 3).</summary>
    public sealed class ServerStatusModuleRunning : NwnMessage
    {
        public const byte MajorId = 1;
        public const byte MinorId = 3;
        public override byte Major => MajorId;
        public override byte Minor => MinorId;
        public override NwnDirection Direction => NwnDirection.ServerToClient;
        /// <summary>Module ID.<para><c>MODULE_ID</c> of Server status module running.</para></summary>
        [NwnField("module_id")] public string ModuleId { get; set; } = "";
        /// <summary>NWSync manifest data.<para>Optional. <c>NWSYNC</c> of Server status module running. Only present when the server has NWSync.</para></summary>
        [NwnField("nwsync")] public NWSync Nwsync { get; set; } = null;
        /// <summary>Override default TLK when loading module.<para><c>ALT_TLK</c> of Server status module running.</para></summary>
        [NwnField("alt_tlk")] public string AltTlk { get; set; } = "";
        /// <summary>Module resource name.<para><c>RESOURCE_NAME</c> of Server status module running.</para></summary>
        [NwnField("resource_name")] public string ResourceName { get; set; } = "";
        /// <summary>Hak resource references (array, one-byte count).<para><c>HAKS</c> of Server status module running.</para></summary>
        [NwnField("haks")] public List<string> Haks { get; set; } = new List<string>();

        /// <summary>
        /// Order is module id, a bool presence flag, the NWSync block only when the flag is true,
        /// alt TLK, resource name, then the hak list.
        /// </summary>
        public override void Read(NwnReader r)
        {
            ModuleId = r.ReadString();
            // A false flag means no NWSync bytes follow and Nwsync is set to null. A true flag
            // reads the whole block before AltTlk.
            if (r.ReadBool())
            {
            Nwsync = r.ReadStruct<NWSync>();
            }
            else
            {
            Nwsync = null;
            }
            AltTlk = r.ReadString();
            ResourceName = r.ReadString();
            {
            int n = (int)r.ReadInteger(NwnWireType.Byte);
            var l = new List<string>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
            // Hak names use the resref encoding rather than ReadString, so Write must use
            // WriteResRef to match.
            var v = r.ReadResRef();
            l.Add(v);
            }
            Haks = l;
            }
        }

        public override void Write(NwnWriter w)
        {
            w.WriteString(ModuleId);
            // The flag written here decides whether Read consumes the block, so the bool and the
            // block must stay together in this order.
            bool __has_nwsync = NwnCond.Truthy(Nwsync);
            w.WriteBool(__has_nwsync);
            if (__has_nwsync)
            {
            w.WriteStruct(Nwsync);
            }
            w.WriteString(AltTlk);
            w.WriteString(ResourceName);
            // The Haks count is one byte, like the NWSync lists.
            w.WriteInteger(NwnWireType.Byte, Haks.Count);
            foreach (var v in Haks)
            {
            w.WriteResRef(v);
            }
        }
    }
}
