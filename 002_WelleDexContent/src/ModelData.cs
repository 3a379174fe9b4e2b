/*
 * Describes a model as a flat list of parts linked by parent index, plus its animations keyed
 * case-insensitively by name. FindPart turns a name into a list index, and RestGlobals walks the
 * list once to compose every part's rest-pose transform.
 */
using System.Numerics;

namespace WelleDex.Content;

public sealed class ModelData
{
    public string Name = "";
    public string Supermodel = "";
    public ModelClassification Classification;
    public float AnimationScale = 1f;

    public readonly List<ModelPart> Parts = new();
    public readonly Dictionary<string, ModelAnimation> Animations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Linear scan ignoring case; the first matching part wins, and -1 means no part has that name.
    /// </summary>
    public int FindPart(string name)
    {
        for (int i = 0; i < Parts.Count; i++)
            if (string.Equals(Parts[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>Global transform of every part in its rest pose, parents always before children.</summary>
    public Matrix4x4[] RestGlobals()
    {
        var globals = new Matrix4x4[Parts.Count];
        for (int i = 0; i < Parts.Count; i++)
        {
            ModelPart p = Parts[i];
            // With System.Numerics row vectors, rotation * translation rotates the point first and
            // then moves it by Position.
            var local = Matrix4x4.CreateFromQuaternion(p.Rotation) * Matrix4x4.CreateTranslation(p.Position);
            // Relies on globals[p.Parent] already being filled, so every Parent must be either
            // below 0 (a root) or smaller than i.
            globals[i] = p.Parent < 0 ? local : local * globals[p.Parent];
        }
        return globals;
    }
}

public sealed class ModelPart
{
    public string Name = "";
    public int Parent = -1;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;

    public MeshData? Mesh;
    public LightData? Light;
    public EmitterData? Emitter;
    public ModelReference? Reference;

    public int TileFadeMode;
    /// <summary>
    /// Any nonzero mode counts as fading.
    /// </summary>
    public bool TileFade => TileFadeMode != 0;
}

public sealed class ModelReference
{
    public string Model = "";
    public bool Reattachable;
}
