using Godot;

namespace WelleDex.Client.Rendering;

/// <summary>
/// Converts between System.Numerics and Godot types component by component, with no axis or
/// handedness change.
/// </summary>
public static class Convert
{
    public static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public static Vector2 V(System.Numerics.Vector2 v) => new(v.X, v.Y);
    /// <summary>
    /// Both types are built in X, Y, Z, W order.
    /// </summary>
    public static Quaternion Q(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    public static System.Numerics.Vector3 N(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>the matrix rows become the basis axes, the fourth row the origin; no sign change</summary>
    public static Transform3D T(System.Numerics.Matrix4x4 m) => new(
        new Basis(new Vector3(m.M11, m.M12, m.M13), new Vector3(m.M21, m.M22, m.M23), new Vector3(m.M31, m.M32, m.M33)),
        new Vector3(m.M41, m.M42, m.M43));

    /// <summary>a part's local transform (rotate by the quaternion, add the position), no sign change</summary>
    public static Transform3D Local(System.Numerics.Vector3 position, System.Numerics.Quaternion rotation) =>
        new(new Basis(Q(rotation)), V(position));

    /// <summary>packed 0xBBGGRR value to an opaque colour</summary>
    public static Godot.Color Bgr(uint value) =>
        Godot.Color.Color8((byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), (byte)((value >> 16) & 0xFF));

    /// <summary>
    /// The vector's X, Y and Z become red, green and blue as 0..1 floats. Alpha defaults to opaque.
    /// </summary>
    public static Godot.Color C(System.Numerics.Vector3 v, float a = 1) => new(v.X, v.Y, v.Z, a);
}
