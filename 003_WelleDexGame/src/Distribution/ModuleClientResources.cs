/*
 * Packs a module's client-side resource types into one ERF and caches it in a folder under the
 * SHA-1 hex of its bytes. Package sorts the entries and fixes the header values, so unchanged
 * input gives the same bytes and file name, and Matches re-hashes any existing file to decide
 * whether a write is needed.
 */
using System.Security.Cryptography;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;

namespace WelleDex.Game.Distribution;

/// The client-needed subset of a module's resources, packed into one stable
/// ERF named by its content hash and cached in a folder, so an unchanged
/// module is packed and written only once.
public static class ModuleClientResources
{
    public static bool IsClientResource(ushort type)
    {
        return type switch
        {
            1 or 3 or 4 or 6 or 8 or 2002 or 2013 or 2016 or 2017 or 2022 or 2033 or 2045 or 2047
                or 2052 or 2053 or 2060 or 2069 or 2072 or 2073 or 2074 or 2080 or 2081 or 2083 => true,
            _ => false
        };
    }

    public static string? Package(ResMan resources, string cache)
    {
        var module = resources.ModuleSource;
        if (module is null) return null;
        // Ordinal ResRef order, then type, keeps the byte output stable; a key whose Read returns
        // null throws.
        var entries = module.Keys.Where(k => IsClientResource(k.Type))
            .OrderBy(k => k.ResRef, StringComparer.Ordinal).ThenBy(k => k.Type)
            .Select(k => new ErfEntry(k.ResRef, k.Type, module.Read(k) ?? throw new IOException($"Module resource vanished: {k}")))
            .ToList();
        // Returns null when there is no module or none of its types pass IsClientResource.
        if (entries.Count == 0) return null;
        // The fixed date keeps identical input hashing identically.
        var bytes = Erf.Write(entries, "ERF ", 0xFFFFFFFFu, null, new DateTime(2000, 1, 1));
        var hash = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        Directory.CreateDirectory(cache);
        var path = Path.Combine(cache, hash + ".erf");
        if (Matches(path, hash)) return path;
        var temp = Path.Combine(cache, $"{hash}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // If the move fails, a matching file already at the path counts as success; otherwise
            // the error is rethrown.
            try { File.Move(temp, path, overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { if (!Matches(path, hash)) throw; }
        }
        finally { try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        return path;
    }

    private static bool Matches(string path, string hash)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Case-insensitive, because Convert.ToHexString gives uppercase while the expected
            // hash is lowercased.
            return Convert.ToHexString(SHA1.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
