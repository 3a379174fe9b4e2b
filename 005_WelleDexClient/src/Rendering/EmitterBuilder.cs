using Godot;
using WelleDex.Client.Rendering.Emitters;
using WelleDex.Content;

namespace WelleDex.Client.Rendering;

/// <summary>authored emitter data to a runnable emitter</summary>
public static class EmitterBuilder
{
    /// <summary>options for an emitter part of a model: its key range from the animations, and chunk meshes
    /// looked up from named models when a model source is given</summary>
    public static EmitterOptions OptionsFor(ModelPart part, IEnumerable<ModelAnimation> animations,
        SellarenlFactory sellarenls, Func<string, ModelData>? models,
        bool warm = false, bool burstUnkeyed = false) => new()
    {
        Range = EmitterRange.Of(part.Emitter, part.Name, animations),
        Warm = warm,
        BurstUnkeyed = burstUnkeyed,
        Chunk = models is null ? null : name => ChunkMesh(name, sellarenls, models),
    };

    /// <summary>chunk meshes by model name, misses cached too</summary>
    static readonly Dictionary<string, (Mesh Mesh, Sellarenl Sellarenl)?> Chunks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cache is static and keyed by name only. The first result for a name is reused for the
    /// whole process, whatever sellarenls or model source later callers pass.
    /// </summary>
    static (Mesh Mesh, Sellarenl Sellarenl)? ChunkMesh(string name, SellarenlFactory sellarenls, Func<string, ModelData> models)
    {
        // A cached null is an earlier miss and returns without asking the model source again.
        if (Chunks.TryGetValue(name, out var cached)) { return cached; }
        (Mesh, Sellarenl)? result = null;
        if (models(name) is { } data)
        {
            // Only the first drawable part of the named model becomes the chunk.
            foreach (var part in data.Parts)
            {
                if (!ModelBuilder.Drawable(part.Mesh)) { continue; }
                result = ((Godot.Mesh)ModelBuilder.MeshOf(part.Mesh)!, sellarenls.Get(part.Mesh, SellarenlKind.World)!);
                break;
            }
        }
        // The result is stored even when null, so missing or undrawable models are looked up only
        // once.
        Chunks[name] = result;
        return result;
    }

    /// <summary>a one-off emitter that bursts even without keys</summary>
    public static AuroraEmitter Burst(EmitterData e, TextureFactory textures) =>
        AuroraEmitter.Create(e, textures, new EmitterOptions { BurstUnkeyed = true });

    /// <summary>
    /// Null options are passed through to AuroraEmitter.Create unchanged.
    /// </summary>
    public static AuroraEmitter Build(EmitterData e, TextureFactory textures, EmitterOptions? options = null) =>
        AuroraEmitter.Create(e, textures, options);
}
