/*
 * Serializes and parses the BNXR server info record. WriteBody emits a zero filler, the FD version
 * byte, twelve one-byte settings and the module name, then an NWSync section and a 16-bit-length
 * advanced version string. Read follows the same order but treats the NWSync section and advanced
 * version as optional trailing data. When those are absent, the property defaults stay in place.
 * Parsed NWSync and version values are applied through non-destructive `with` copies of the
 * record.
 */
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// The server info block: the client's lobby list entry for a session.
///
/// "BNXR" 00 00 | FD | passworded(bool) minLevel maxLevel curPlayers maxPlayers
/// allowLocalVault pvpSetting pauseAndPlay oneParty elcEnforced ilrEnforced
/// | expansionPack | moduleName len8+ascii
/// | 02 00 [if NWSync: 01 NwSyncUrl len8 PrimaryManifest len8 numAdditionalManifests
///   additional{Flags byte, LanguageId byte, Hash len8}] | AdvancedVersion len16
/// </summary>
public sealed record BnxrPacket : NwnPacket
{
    public override string Head => "BNXR";

    /// <summary>
    /// Defaults such as MaxLevel 40 and MaxPlayers 0xff only matter for packets built in code,
    /// because Read assigns every fixed field from the wire.
    /// </summary>
    public bool Passworded { get; init; }
    public byte MinLevel { get; init; }
    public byte MaxLevel { get; init; } = 40;
    public byte CurrentPlayers { get; init; }
    public byte MaxPlayers { get; init; } = 0xff;
    public bool AllowLocalVault { get; init; } = true;
    public byte PvpSetting { get; init; }
    public bool PauseAndPlay { get; init; }
    public bool OnePartyOnly { get; init; } = true;
    public bool Elc { get; init; } = true;
    public bool Ilr { get; init; } = true;
    public byte ExpansionPack { get; init; }
    public string ModuleName { get; init; } = "";
    public string NwSyncUrl { get; init; } = "";
    public string NwSyncPrimaryManifest { get; init; } = "";
    public IReadOnlyList<NwnSyncManifest> NwSyncAdditionalManifests { get; init; } = [];
    public string AdvancedVersion { get; init; } = "";

    protected override void WriteBody(PacketWriter w)
    {
        w.U16(0).U8(0xFD)
            .Bool(Passworded).U8(MinLevel).U8(MaxLevel)
            .U8(CurrentPlayers).U8(MaxPlayers).Bool(AllowLocalVault)
            .U8(PvpSetting).Bool(PauseAndPlay).Bool(OnePartyOnly)
            .Bool(Elc).Bool(Ilr).U8(ExpansionPack).Str8(ModuleName);

        // No NWSync: 02 00. NWSync present: 02 01 [url len8] [manifest len8]
        // [additional count][entries: flags byte, language byte, len8 hash].
        if (NwSyncUrl.Length == 0 && NwSyncPrimaryManifest.Length == 0)
            w.U8(2).U8(0); // count
        else
        {
            // This branch is taken when either the URL or the primary manifest is non-empty. For
            // example, a URL with an empty manifest still writes 02 01 plus a zero-length manifest
            // string. The count is cast to byte, so more than 255 entries would not round-trip.
            w.U8(2).U8(1)
                .Str8(NwSyncUrl).Str8(NwSyncPrimaryManifest)
                .U8((byte)NwSyncAdditionalManifests.Count);
            foreach (var m in NwSyncAdditionalManifests)
                w.U8(m.Flags).U8(m.LanguageId).Str8(m.Hash);
        }

        // The advanced-version block is len16.
        w.Str16(AdvancedVersion);
    }

    internal static BnxrPacket Read(PacketReader r)
    {
        r.U16(); // "00 00" filler
        var version = r.U8();
        // Only version FD is accepted; any other value throws before a single setting is read.
        if (version != 0xFD)
            throw new NwnWireException($"BNXR version {version:X2}, expected FD");
        var p = new BnxrPacket
        {
            Passworded = r.U8() != 0,
            MinLevel = r.U8(),
            MaxLevel = r.U8(),
            CurrentPlayers = r.U8(),
            MaxPlayers = r.U8(),
            AllowLocalVault = r.U8() != 0,
            PvpSetting = r.U8(),
            PauseAndPlay = r.U8() != 0,
            OnePartyOnly = r.U8() != 0,
            Elc = r.U8() != 0,
            Ilr = r.U8() != 0,
            ExpansionPack = r.U8(),
            ModuleName = r.Str8(),
        };
        // The marker byte is consumed only if data remains. A marker other than 2 is consumed and
        // ignored, which leaves the NWSync fields empty. The check at the end then decides whether
        // the remaining bytes hold the advanced version.
        if (!r.AtEnd && r.U8() == 2 && !r.AtEnd)
        {
            // A nonzero flag means URL, primary manifest and entries follow; zero keeps the empty
            // defaults.
            var educated = r.U8() != 0;
            if (educated)
            {
                var url = r.Str8();
                var primary = r.Str8();
                // Each of the count entries is read as a flags byte, a language byte and an
                // 8-bit-length hash, matching the loop in WriteBody.
                var count = r.U8();
                var list = new List<NwnSyncManifest>(count);
                for (var i = 0; i < count; i++)
                    list.Add(new NwnSyncManifest(r.U8(), r.U8(), r.Str8()));
                // This replaces only the three NWSync properties on a copy and keeps the fixed
                // fields already parsed.
                p = p with
                {
                    NwSyncUrl = url,
                    NwSyncPrimaryManifest = primary,
                    NwSyncAdditionalManifests = list,
                };
            }
        }
        // The advanced version is optional on read; when no bytes remain it stays as an empty
        // string.
        if (!r.AtEnd)
            p = p with { AdvancedVersion = r.Str16() };
        return p;
    }
}
