namespace WelleDex.Aurora.Resources;

/// <summary>A named archive or folder that yields resource bytes by <see cref="ResKey"/>.</summary>
public interface IResourceSource
{
    /// <summary>Human-readable origin label (e.g. an archive file name).</summary>
    string Description { get; }

    /// <summary>Returns <c>true</c> when the source contains the given resource key.</summary>
    bool Contains(ResKey key);

    /// <summary>Reads the resource bytes, or <c>null</c> when the key is absent or the source cannot provide it.</summary>
    byte[]? Read(ResKey key);

    /// <summary>All resource identities known to this source.</summary>
    IEnumerable<ResKey> Keys { get; }
}
