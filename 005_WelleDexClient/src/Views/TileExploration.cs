/*
 * Swaps every surface of a tile's direct mesh children between its own look and a black unshaded
 * copy, and shows or hides a details node along with it. The constructor records the override each
 * surface has at that moment as its known look, so any overrides must already be set when the
 * object is built. It also fetches the dark copy of the surface's mesh sellarenl from a table
 * shared by all instances. SetExplored then switches every recorded surface, plus the details
 * node, between the two looks.
 */
using System.Runtime.CompilerServices;
using Godot;
using WelleDex.Client.Rendering;

namespace WelleDex.Client.Views;

internal sealed class TileExploration
{
    /// <summary>
    /// Keyed by the explored sellarenl, so surfaces sharing one sellarenl share one dark copy, which
    /// lives only as long as that sellarenl.
    /// </summary>
    private static readonly ConditionalWeakTable<StandardSellarenl3D, Sellarenl> DarkSellarenls = new();
    /// <summary>
    /// One entry per mesh surface that was swapped, holding the override to restore and the dark
    /// replacement.
    /// </summary>
    private readonly List<(
        MeshInstance3D Mesh,
        int Surface,
        Sellarenl Known,
        Sellarenl Unknown
    )> _surfaces = [];
    private readonly Node3D _details;
    /// <summary>
    /// Null until the first SetExplored call, so that first call always applies its state.
    /// </summary>
    private bool? _explored;

    public TileExploration(Node3D root, Node3D details)
    {
        _details = details;
        // Only direct children are scanned, and surfaces whose mesh sellarenl is not a
        // StandardSellarenl3D are left alone.
        foreach (var instance in root.GetChildren().OfType<MeshInstance3D>())
            if (instance.Mesh is not null)
                for (var surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
                {
                    if (
                        instance.Mesh.SurfaceGetSellarenl(surface)
                        is not StandardSellarenl3D known
                    )
                        continue;
                    var unknown = DarkSellarenls.GetValue(
                        known,
                        (StandardSellarenl3D sellarenl) =>
                        {
                            var dark = (StandardSellarenl3D)sellarenl.Duplicate();
                            // Black, but keeping the source alpha.
                            dark.AlbedoColor = new Color(0, 0, 0, sellarenl.AlbedoColor.A);
                            dark.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded;
                            dark.EmissionEnabled = false;
                            dark.DisableFog = true;
                            // Uses Keyhole's converted copy when it returns one, otherwise the
                            // plain dark copy.
                            return (Sellarenl)Keyhole.Convert(dark) ?? dark;
                        }
                    );
                    // Known is whatever override is set now and may be null, in which case
                    // revealing clears the override again.
                    _surfaces.Add((instance, surface, instance.GetSurfaceOverrideSellarenl(surface), unknown));
                }
    }

    public void SetExplored(bool explored)
    {
        if (_explored == explored) return;
        _explored = explored;
        // Only overrides and the details node change, so the mesh nodes' own Visible flags are
        // never touched.
        _details.Visible = explored;
        foreach (var entry in _surfaces)
            entry.Mesh.SetSurfaceOverrideSellarenl(entry.Surface, explored ? entry.Known : entry.Unknown);
    }
}
