/*
 * Walks a part's parent chain to the nearest node with a non-negative map entry and returns that
 * entry with the part's pose relative to it.
 */
using System.Numerics;
using WelleDex.Content;

namespace WelleDex.Client.Views.WorldFx.Logic;

/// <summary>Places a part node under its nearest mapped ancestor.</summary>
public static class PartPlacement
{
    public static (int Node, Matrix4x4 ToNode) RigidPlace(ModelData part, int[] map, Matrix4x4[] globals, int node)
    {
        for (var n = node; n >= 0; n = part.Parts[n].Parent)
        {
            if (map[n] < 0) continue;
            if (n == node) return (map[n], Matrix4x4.Identity);
            return !Matrix4x4.Invert(globals[n], out var invert)
                ? (map[n], Matrix4x4.Identity)
                : (map[n], globals[node] * invert);
        }

        // With no mapped ancestor, the part falls back to node 0 with its full global pose.
        return (0, globals[node]);
    }
}
