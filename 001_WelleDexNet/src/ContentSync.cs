namespace WelleDex.Net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

/// <summary>Content download: any file a server announces that isn't already here (matched by
/// sha1) comes down in chunks and is kept in a sha1-named cache.</summary>
public sealed class ContentSync : IDisposable
{
    private readonly IReadOnlyList<string> _hakDirs, _tlkDirs;
    private readonly string _cacheDir;
    private readonly Dictionary<string, (ContentFile File, FileStream Stream)> _active = new(StringComparer.OrdinalIgnoreCase);

    public readonly Dictionary<string, string> Resolved = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<ContentFile> Missing = [];
    /// <summary>
    /// Shared by every instance and keyed by full path, length and write time, so a file rewritten
    /// in place is hashed again.
    /// </summary>
    private static readonly Dictionary<(string Path, long Length, DateTime Stamp), string> HashCache = [];

    public long BytesNeeded => Missing.Sum(f => f.Size);
    public long BytesReceived { get; private set; }

    public ContentSync(IReadOnlyList<string> hakDirs, IReadOnlyList<string> tlkDirs, string cacheDir)
    {
        _hakDirs = hakDirs;
        _tlkDirs = tlkDirs;
        _cacheDir = cacheDir;
        Directory.CreateDirectory(cacheDir);
    }

    /// <summary>The key a file is stored under in the resolver.</summary>
    public static string Key(ContentFile f) => f.Kind switch
    {
        ContentKind.Hak => $"hak:{f.Name}",
        ContentKind.Tlk => $"tlk:{f.Name}",
        ContentKind.ModuleResources => $"module:{f.Name}",
        _ => throw new InvalidDataException("Unknown content kind"),
    };

    private static string Extension(ContentKind kind) => kind switch
    {
        ContentKind.Hak => ".hak",
        ContentKind.Tlk => ".tlk",
        ContentKind.ModuleResources => ".erf",
        _ => throw new InvalidDataException("Unknown content kind"),
    };

    /// <summary>
    /// Cache files are named by sha1 plus the kind's extension, which is why Valid demands exactly
    /// 40 hex digits.
    /// </summary>
    private string CachePath(ContentFile f) => Path.Combine(_cacheDir, f.Sha1 + Extension(f.Kind));

    /// <summary>File names are plain names, not paths: a server's manifest must not be able to
    /// point outside the configured directories.</summary>
    public static bool Valid(ContentFile f) =>
        f.Sha1.Length == 40 && f.Sha1.All(char.IsAsciiHexDigit) && f.Size >= 0
        && f.Name.Length > 0 && f.Name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && f.Name.IndexOfAny(['/', '\\', ':']) < 0 && !f.Name.Contains("..");

    /// <summary>Match the announced files against the local dirs (then cache) by sha1, so a renamed
    /// copy of a pack that's already here still counts.</summary>
    public void Plan(IEnumerable<ContentFile> files)
    {
        // Starting a new plan drops any download left open by the previous one, along with its
        // .part file.
        Dispose();
        Missing.Clear();
        Resolved.Clear();
        BytesReceived = 0;
        Error = null;
        foreach (var f in files)
        {
            // An invalid entry is skipped entirely: it is neither resolved nor counted as missing.
            if (!Valid(f)) continue;
            // Module resources have no local directories, so only the cache copy is tried.
            var dirs = f.Kind switch { ContentKind.Hak => _hakDirs, ContentKind.Tlk => _tlkDirs, _ => [] };
            string ext = Extension(f.Kind);
            var candidates = dirs.Select(d => Path.Combine(d, f.Name + ext))
                .Append(CachePath(f));
            // Candidates are tried in directory order with the cache last; the query is lazy, so
            // hashing stops at the first match.
            string? found = candidates.FirstOrDefault(p => Matches(p, f));
            if (found != null) Resolved[Key(f)] = found;
            else Missing.Add(f);
        }
    }

    public void Dispose()
    {
        foreach (var (file, stream) in _active.Values)
        {
            stream.Dispose();
            // A half-written download (<sha>.part) is discarded.
            File.Delete(CachePath(file) + ".part");
        }
        _active.Clear();
    }

    /// <summary>Size-first (cheap), then sha1 over the bytes; the digest is cached per (path,
    /// length, mtime) so repeated plans don't rehash the same files.</summary>
    private static bool Matches(string path, ContentFile f)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists || fi.Length != f.Size) return false;
        var key = (fi.FullName, fi.Length, fi.LastWriteTimeUtc);
        if (!HashCache.TryGetValue(key, out var sha))
        {
            using var s = fi.OpenRead();
            HashCache[key] = sha = Convert.ToHexString(SHA1.HashData(s)).ToLowerInvariant();
        }
        return sha.Equals(f.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns true once a file is complete and verified (moved into the cache and known).</summary>
    public bool Accept(ContentChunkMessage chunk)
    {
        // A chunk for a file not in Missing, unknown or already finished, is ignored without
        // setting Error.
        var file = Missing.FirstOrDefault(f => f.Sha1.Equals(chunk.Sha1, StringComparison.OrdinalIgnoreCase));
        if (file == null) return false;
        // Written as Size minus length so a huge Offset cannot overflow: with Size 100 and 40
        // bytes of data, Offset may be 0 to 60.
        if (chunk.Offset < 0 || chunk.Offset > file.Size - chunk.Data.Length)
        {
            Error = $"{file.Name}: download corrupt";
            return false;
        }
        if (!_active.TryGetValue(file.Sha1, out var active))
        {
            string partial = CachePath(file) + ".part";
            // FileMode.Create truncates a stale .part file; ReadWrite is needed because the hash
            // is read back from this stream.
            active = (file, new FileStream(partial, FileMode.Create, FileAccess.ReadWrite));
            _active[file.Sha1] = active;
        }
        active.Stream.Position = chunk.Offset;
        active.Stream.Write(chunk.Data);
        // Re-sent or overlapping chunks are counted again, so this can exceed BytesNeeded.
        BytesReceived += chunk.Data.Length;
        // Verification starts when a chunk reaches the end of the file, so chunks are expected in
        // order; an empty file verifies on its first, empty chunk.
        if (chunk.Offset + chunk.Data.Length < file.Size) return false;

        // The stream stays open until verification so the hash is read from it directly.
        active.Stream.Position = 0;
        string sha = Convert.ToHexString(SHA1.HashData(active.Stream)).ToLowerInvariant();
        active.Stream.Dispose();
        _active.Remove(file.Sha1);
        string part = CachePath(file) + ".part";
        // On a mismatch the file stays in Missing and Done stays false.
        if (!sha.Equals(file.Sha1, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            Error = $"{file.Name}: download corrupt";
            return false;
        }
        // Any existing cache copy under this sha1 is replaced.
        File.Move(part, CachePath(file), overwrite: true);
        Resolved[Key(file)] = CachePath(file);
        Missing.Remove(file);
        return true;
    }

    public string? Error { get; private set; }
    public bool Done => Missing.Count == 0;
}
