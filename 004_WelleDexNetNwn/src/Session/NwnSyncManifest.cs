namespace WelleDex.Net.Nwn.Session;

/// <summary>
/// One NWSync manifest reference: flags, language, hash.
/// </summary>
public sealed record NwnSyncManifest(byte Flags, byte LanguageId, string Hash);
