/*
 * Loads parsed models by resref and keeps them in a shared, case-insensitive cache. Bytes come
 * from the resource manager and go to the binary or ASCII reader. Buffers that are present but
 * fail to parse are reported through Problem. Animation lookups walk the supermodel chain through
 * the same cache.
 */
using System.Collections.Concurrent;
using WelleDex.Aurora.Resources;
using WelleDex.Content;

namespace WelleDex.Aurora.Models;

public sealed class ModelCache(ResMan rm)
{
    /// <summary>Reports demand-loaded models that fail to parse.</summary>
    public Action<string, string>? Problem;

    /// <summary>
    /// Null results are cached too, so a missing or unparseable model is not read again on later
    /// calls. Walkmesh entries share this dictionary under keys that carry an extension suffix.
    /// </summary>
    readonly ConcurrentDictionary<string,ModelData?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ModelData? Get(string resref) => string.IsNullOrEmpty(resref) ? null : _cache.GetOrAdd(resref, r => {
        var buf = rm.Read(r, ResType.Mdl); var m = Load(buf, out var err);
        // A null buffer means the resource was absent, so only buffers that failed to parse are
        // reported.
        if (m == null && buf != null) Problem?.Invoke(r, err);
        return m;
    });

    /// <summary>Walkmesh siblings (.pwk/.dwk) are cached under a type-tagged key.</summary>
    public ModelData? GetWalkmesh(string resref, ushort type) => string.IsNullOrEmpty(resref) ? null
        : _cache.GetOrAdd(resref + "." + ResType.Extension(type), _ => Load(rm.Read(resref, type)));

    public static ModelData? Load(byte[]? buf) => Load(buf, out _);
    public static ModelData? Load(byte[]? buf, out string error)
    {
        error = ""; if (buf == null) return null;
        // Buffers shorter than twelve bytes are rejected with an error naming their length, before
        // either reader is tried.
        if (buf.Length < 12) { error = $"only {buf.Length} bytes"; return null; }
        try { return MdlBinaryReader.IsBinary(buf) ? MdlBinaryReader.Read(buf) : MdlAsciiReader.Read(buf); }
        catch (Exception ex) { error = $"{(MdlBinaryReader.IsBinary(buf)?"binary":"ascii")} model: {ex.GetType().Name}: {ex.Message}"; return null; }
    }

    public ModelAnimation? FindAnimation(ModelData model, string name)
    {
        var m = model;
        // The depth cap ends the walk after eight models, so a supermodel chain that loops back on
        // itself still terminates.
        for (int depth = 0; m != null && depth < 8; depth++)
        {
            if (m.Animations.TryGetValue(name, out var a)) return a;
            m = string.IsNullOrEmpty(m.Supermodel) ? null : Get(m.Supermodel);
        }
        return null;
    }

    /// <summary>Every animation along the supermodel chain; the nearest model's version wins.</summary>
    public IEnumerable<(string Name, ModelAnimation Anim, bool Inherited)> AllAnimations(ModelData model)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var m = model;
        for (int depth = 0; m != null && depth < 8; depth++)
        {
            // seen.Add returns false for a name already yielded by a nearer model. For example, if
            // both the model and its supermodel define "walk", only the model's version is
            // returned, with Inherited false.
            foreach (var kv in m.Animations) if (seen.Add(kv.Key)) yield return (kv.Key, kv.Value, depth > 0);
            m = string.IsNullOrEmpty(m.Supermodel) ? null : Get(m.Supermodel);
        }
    }
}
