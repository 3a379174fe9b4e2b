/*
 * Checks how ContentSync plans the files in a manifest against local roots and a cache directory,
 * then takes downloaded chunks until each file is complete and its SHA-1 matches. Each test builds
 * manifest entries with the File helper, calls Plan, and then reads Missing, Resolved, Done and
 * Error. Every test gets its own temporary directory, which Dispose deletes along with all its
 * contents.
 */
using System.Security.Cryptography;
using WelleDex.Net;

namespace WelleDex.Tests.Net;

public sealed class ContentSyncTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory and caches
    /// never collide.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("welledex-sync").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The manifest hash is the lowercase hex SHA-1 of the bytes, which is 40 characters long. Size
    /// is the byte count, for example 100 for the tiles data below.
    /// </summary>
    static ContentFile File(ContentKind kind, string name, byte[] data) => new()
    {
        Kind = kind, Name = name, Size = data.Length, Sha1 = Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant(),
    };

    [Fact]
    public void AMissingFileDownloadsInChunksAndIsVerified()
    {
        // The bytes run from 0 to 99, so the two chunks below split at 60: first 60 bytes, then
        // 40.
        var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var file = File(ContentKind.Hak, "tiles", data);
        // _root is the only search root, and the cache directory sits inside it.
        using var sync = new ContentSync([_root], [], Path.Combine(_root, "cache"));
        sync.Plan([file]);
        Assert.Single(sync.Missing);

        // The first chunk alone leaves the file incomplete, so Accept returns false. The second
        // chunk fills it to 100 bytes, the hash check passes, and Accept returns true.
        Assert.False(sync.Accept(new ContentChunkMessage { Sha1 = file.Sha1, Offset = 0, Data = data[..60] }));
        Assert.True(sync.Accept(new ContentChunkMessage { Sha1 = file.Sha1, Offset = 60, Data = data[60..] }));
        Assert.True(sync.Done);
        // Resolved keys each file by its kind and name together, here "hak:tiles".
        Assert.Equal(data, System.IO.File.ReadAllBytes(sync.Resolved["hak:tiles"]));

        // The cached copy is found by the next plan without a download.
        sync.Plan([file]);
        Assert.True(sync.Done);
    }

    [Fact]
    public void ACorruptDownloadOrAChunkPastTheEndIsRefused()
    {
        var file = File(ContentKind.ModuleResources, "module", [1, 2, 3, 4]);
        using var sync = new ContentSync([], [], Path.Combine(_root, "cache"));
        sync.Plan([file]);
        // Offset 2 plus 3 bytes ends at 5, past the 4-byte size in the manifest. Accept refuses
        // the chunk and sets Error to the file name followed by the reason.
        Assert.False(sync.Accept(new ContentChunkMessage { Sha1 = file.Sha1, Offset = 2, Data = [9, 9, 9] }));
        Assert.Equal("module: download corrupt", sync.Error);
        // This chunk has the right length but the wrong bytes, so the hash does not match and the
        // file never counts as done.
        Assert.False(sync.Accept(new ContentChunkMessage { Sha1 = file.Sha1, Offset = 0, Data = [9, 9, 9, 9] }));
        Assert.False(sync.Done);
    }

    [Theory]
    [InlineData("../evil")]
    [InlineData("a/b")]
    [InlineData("")]
    public void AManifestNameThatIsAPathIsSkipped(string name)
    {
        var file = File(ContentKind.Tlk, "x", [1]);
        // The name is changed after the hash is computed, so only the name is wrong. Each case is
        // a parent step, a path with a separator, or an empty name, and Plan leaves the entry out
        // of both Missing and Resolved.
        file.Name = name;
        using var sync = new ContentSync([], [], Path.Combine(_root, "cache"));
        sync.Plan([file]);
        Assert.Empty(sync.Missing);
        Assert.Empty(sync.Resolved);
    }
}
