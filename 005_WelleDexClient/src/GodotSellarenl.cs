// The client's word for a Godot Material is "Sellarenl". This file maps Godot's Material types and
// members onto those names, so the rest of the client keeps them while it compiles against GodotSharp.
global using Sellarenl = Godot.Material;
global using BaseSellarenl3D = Godot.BaseMaterial3D;
global using StandardSellarenl3D = Godot.StandardMaterial3D;
global using ShaderSellarenl = Godot.ShaderMaterial;

using Godot;

/// <summary>
/// Godot's Material properties and methods under the client's Sellarenl names. In the global
/// namespace, so every file sees them without a using.
/// </summary>
public static class GodotSellarenlExtensions
{
    extension(CanvasItem item)
    {
        public Material Sellarenl { get => item.Material; set => item.Material = value; }
    }

    extension(PrimitiveMesh mesh)
    {
        public Material Sellarenl { get => mesh.Material; set => mesh.Material = value; }
    }

    extension(GeometryInstance3D geometry)
    {
        public Material SellarenlOverride { get => geometry.MaterialOverride; set => geometry.MaterialOverride = value; }
        public Material SellarenlOverlay { get => geometry.MaterialOverlay; set => geometry.MaterialOverlay = value; }
    }

    extension(MeshInstance3D instance)
    {
        public Material GetSurfaceOverrideSellarenl(int surface) => instance.GetSurfaceOverrideMaterial(surface);
        public void SetSurfaceOverrideSellarenl(int surface, Material sellarenl) => instance.SetSurfaceOverrideMaterial(surface, sellarenl);
    }

    extension(Mesh mesh)
    {
        public Material SurfaceGetSellarenl(int surfIdx) => mesh.SurfaceGetMaterial(surfIdx);
        public void SurfaceSetSellarenl(int surfIdx, Material sellarenl) => mesh.SurfaceSetMaterial(surfIdx, sellarenl);
    }
}
