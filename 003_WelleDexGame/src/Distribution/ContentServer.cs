/*
 * Builds a catalog of downloadable files and streams the requested ones to player sessions in
 * fixed-size chunks. The catalog holds the module's haks, its custom tlk and a module resources
 * package, each hashed with SHA-1. Add fills both the public Files list and the hash lookup, so
 * each listed file can be requested. Request queues a per-session transfer by hash, Pump sends the
 * queued chunks and is meant to run each tick, and Forget drops a session's queue.
 */
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Net;

namespace WelleDex.Game.Distribution;

/// <summary>Offers the active module's gameplay content to joining clients.
/// The manifest lists the module's haks, the custom tlk and the module's client resource
/// package; clients request files by hash and receive them in chunks.</summary>
public sealed class ContentServer
{
    /// <summary>
    /// 48 × 1024 = 49,152 bytes per chunk. A 100,000-byte file goes out as chunks of 49,152, 49,152
    /// and 1,696 bytes.
    /// </summary>
    public const int ChunkSize = 48 * 1024;
    public IReadOnlyList<ContentFile> Files { get; }

    /// <summary>
    /// The limit applies per session on each Pump call, so with 2 chunks a session gets at most 96
    /// KiB per tick.
    /// </summary>
    public int ChunksPerTick = 2;

    public ContentServer(World world)
    {
        GamePaths paths = world.Resources.Paths;
        List<ContentFile> files = [];
        // Each hak named in the module info is offered, but Add skips any whose file is missing.
        foreach (string name in ResMan.ModuleHaks(world.Module.Ifo))
        {
            Add(files, WelleDex.Net.ContentKind.Hak, name, paths.Hak(name));
        }

        string tlkName = world.Module.Ifo.GetString("Mod_CustomTlk");
        // The tlk is offered only when the module names one and its path resolves to a non-null
        // value.
        if (tlkName.Length > 0 && paths.Tlk(tlkName) is { } tlk)
            Add(files, WelleDex.Net.ContentKind.Tlk, tlkName, tlk);
        // If building the package fails, the error is logged and the server still offers the haks
        // and the tlk.
        try
        {
            string? package = ModuleClientResources.Package(world.Resources,
                Path.Combine(world.System<WelleDex.Game.Persistence.PersistenceSystem>().UserRoot, "cache", "content"));
            if (package != null) Add(files, WelleDex.Net.ContentKind.ModuleResources, "module_resources", package);
        }
        catch (Exception ex) { Console.WriteLine("[server] module presentation package not served: " + ex.Message); }
        Files = files;
    }

    /// <summary>
    /// Builds the catalog from explicit (kind, name, path) entries, using the same Add rules as the
    /// world-based constructor.
    /// </summary>
    public ContentServer(IEnumerable<(WelleDex.Net.ContentKind Kind, string Name, string Path)> files)
    {
        List<ContentFile> result = [];
        foreach ((WelleDex.Net.ContentKind kind, string name, string path) in files) Add(result, kind, name, path);
        Files = result;
    }

    private void Add(List<ContentFile> files, WelleDex.Net.ContentKind kind, string name, string path)
    {
        // Missing paths are skipped without an error, so Files can be shorter than the input.
        if (!File.Exists(path)) return;
        using FileStream stream = File.OpenRead(path);
        ContentFile file = new()
        {
            Kind = kind, Name = name, Size = stream.Length,
            Sha1 = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(stream)).ToLowerInvariant(),
        };
        files.Add(file);
        // Two files with equal content share one hash key, so the later path replaces the earlier
        // one while Files keeps both entries.
        _byHash[file.Sha1] = (file, path);
    }

    private readonly Dictionary<string, (ContentFile File, string Path)> _byHash = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<PlayerSession, Queue<Transfer>> _transfers = [];

    /// <summary>A client asks for content by hash. Unknown hashes and files already queued
    /// for that client are ignored.</summary>
    public void Request(PlayerSession s, string sha1)
    {
        // A hash that is not in the catalog is ignored.
        if (!_byHash.TryGetValue(sha1, out var entry)) return;
        if (!_transfers.TryGetValue(s, out Queue<Transfer>? queue)) _transfers[s] = queue = new();
        // The check uses the stored hash, so a file requested twice in different letter case is
        // still queued only once.
        if (queue.Any(t => t.Sha1 == entry.File.Sha1)) return;
        queue.Enqueue(new Transfer { Sha1 = entry.File.Sha1, Path = entry.Path, Total = entry.File.Size });
    }

    public void Forget(PlayerSession s) => _transfers.Remove(s);

    /// <summary>Per-tick: send up to <see cref="ChunksPerTick"/> chunks to each client with
    /// pending transfers; disconnected clients are dropped.</summary>
    public void Pump()
    {
        // When nothing is pending, this returns before allocating a buffer.
        if (_transfers.Count == 0) return;
        // One buffer is reused for all sessions; each message copies its slice with ToArray before
        // the next read.
        byte[] buffer = new byte[ChunkSize];
        // The loop runs over a snapshot, because it removes sessions from _transfers while
        // iterating.
        foreach ((PlayerSession s, Queue<Transfer> queue) in _transfers.ToList())
        {
            if (!s.Connection.IsConnected) { _transfers.Remove(s); continue; }
            // Only the head of the queue is sent, so a session's files arrive one after another,
            // not interleaved.
            for (int n = 0; n < ChunksPerTick && queue.Count > 0; n++)
            {
                Transfer t = queue.Peek();
                // The file is reopened for each chunk, so no handle stays open between ticks.
                using (FileStream fs = File.OpenRead(t.Path))
                {
                    fs.Position = t.Offset;
                    // Min caps the final chunk at the bytes that remain.
                    int read = fs.Read(buffer, 0, (int)Math.Min(ChunkSize, t.Total - t.Offset));
                    s.Send(new ContentChunkMessage
                    {
                        Sha1 = t.Sha1, Offset = t.Offset, Total = t.Total, Data = buffer.AsSpan(0, read).ToArray(),
                    }.Write(), true);
                    t.Offset += read;
                    // A zero-byte read marks the transfer complete so it cannot loop forever. An
                    // empty file therefore sends one chunk with no data and is then dequeued.
                    if (read == 0) t.Offset = t.Total;
                }
                if (t.Offset >= t.Total) queue.Dequeue();
            }
            // A session is removed once its queue is empty, so _transfers only holds sessions with
            // pending work.
            if (queue.Count == 0) _transfers.Remove(s);
        }
    }

    private sealed class Transfer
    {
        public required string Sha1, Path;
        public long Offset, Total;
    }
}
