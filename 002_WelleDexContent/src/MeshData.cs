/*
 * Plain data holders for one mesh's geometry, material and flags, and for one light's settings;
 * IsSkinned and Clone are the only logic, and both read the fields as they are.
 */
using System.Numerics;

namespace WelleDex.Content;

public sealed class MeshData
{
    public Vector3[] Vertices = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    public Vector2[] Uvs = Array.Empty<Vector2>();
    public int[] Indices = Array.Empty<int>();
    /// <summary>One surface id per face.</summary>
    public int[] FaceSurfaces = Array.Empty<int>();

    public string Texture = "";
    public string Bitmap = "";
    public bool Render = true;
    public int TransparencyHint;

    public Vector3 Diffuse = Vector3.One;
    public Vector3 Ambient = Vector3.One;
    public Vector3 Specular;
    public Vector3 SelfIllumination;
    public float Alpha = 1f;

    /// <summary>Skinned when every vertex carries four bone slots.</summary>
    public bool IsSkinned => BoneParts.Length == Vertices.Length * 4 && BoneParts.Length != 0;

    /// <summary>
    /// BoneParts is read in groups of four per vertex, so 10 vertices need exactly 40 entries for
    /// IsSkinned to be true; BoneWeights' length is not checked there.
    /// </summary>
    public int[] BoneParts = Array.Empty<int>();
    public float[] BoneWeights = Array.Empty<float>();

    public bool Beaming;
    public bool Shadow = true;
    public bool IsWalkmesh;
    public bool IsDangly;

    /// <summary>
    /// Shallow copy: the clone shares the same Vertices, Indices, BoneParts and other arrays, so
    /// writing into an element changes both meshes; only assigning a new array separates them.
    /// </summary>
    public MeshData Clone() => (MeshData)MemberwiseClone();
}

public sealed class LightData
{
    public Vector3 Color = Vector3.One;
    public float Radius = 5f;
    public float Multiplier = 1f;
    public bool IsDynamic;
    public bool AffectsDynamic;
    public bool Shadow;
    public int Priority;
}
