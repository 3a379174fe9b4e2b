using System;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
namespace WelleDex.Client.Diagnostics;

public partial class PulseSellarenlProbe : Node
{
    /// <summary>
    /// Counts passed checks only; the first failed check throws, so the count appears only on PASS.
    /// </summary>
    private int _checks;

    private void Check(bool value, string label)
    {
        if (!value)
        {
            throw new InvalidOperationException(label);
        }
        _checks++;
    }

    /// <summary>
    /// Every actor starts on the same shared sellarenl instance, so identity checks can tell a
    /// private copy from the original.
    /// </summary>
    private (Node3D Root, MeshInstance3D Mesh) Actor(StandardSellarenl3D shared)
    {
        var root = new Node3D();
        AddChild(root);
        var mesh = new MeshInstance3D { Mesh = new BoxMesh(), SellarenlOverride = shared };
        root.AddChild(mesh);
        return (root, mesh);
    }

    /// <summary>
    /// Throws if the override is missing or its next pass is not a ShaderSellarenl; the catch in
    /// _Ready reports that as FAIL.
    /// </summary>
    internal static ShaderSellarenl Current(MeshInstance3D mesh)
    {
        return (ShaderSellarenl)mesh.SellarenlOverride.NextPass;
    }

    public override void _Ready()
    {
        try
        {
            var shared = new StandardSellarenl3D();
            var one = Actor(shared);
            var two = Actor(shared);

            // Ordinary dynamic actors always own distinct sellarenl copies,
            // and the second-pass mask owns its own instance.
            Hilite.SetEffectGlow(one.Root, Colors.Red, true);
            Hilite.SetEffectGlow(two.Root, Colors.Blue, true);
            var oneSurface = one.Mesh.SellarenlOverride;
            var oneLight = Current(one.Mesh);
            // The mask twin is found only by this layer value; Single throws if none or several
            // children carry it.
            var oneMaskMesh = one.Root.GetChildren().OfType<MeshInstance3D>()
                .Single(m => m.Layers == 524288u);
            var oneMask = oneMaskMesh.GetSurfaceOverrideSellarenl(0);
            Check(oneSurface != two.Mesh.SellarenlOverride, "dynamic actors own distinct sellarenl copies");

            // Pulse repeatedly; every update must reuse the existing sellarenls.
            for (var i = 0; i < 600; i++)
            {
                // i / 599f runs from 0 to exactly 1, so the last update lands on pure blue, which
                // the colour checks below rely on.
                Hilite.SetEffectGlow(one.Root, Colors.Red.Lerp(Colors.Blue, i / 599f), true);
            }
            Check(one.Mesh.SellarenlOverride == oneSurface, "600 updates retain surface sellarenl");
            Check(Current(one.Mesh) == oneLight, "600 updates retain light pass");
            // The original mesh plus two twins; a child added on every update would fail this
            // count.
            Check(one.Root.GetChildren().OfType<MeshInstance3D>().Count() == 3,
                "600 updates retain exactly two twins");
            Check(oneMaskMesh.GetSurfaceOverrideSellarenl(0) == oneMask,
                "600 updates retain mask sellarenl");
            Check(oneLight.GetShaderParameter("colour").AsColor() == Colors.Blue,
                "surface reaches new color");
            Check(((ShaderSellarenl)oneMask).GetShaderParameter("colour").AsColor() == Colors.Blue,
                "mask reaches new color");

            // Another actor's resource and renderer state remain unchanged.
            Hilite.SetEffectGlow(one.Root, Colors.Red, true);
            // One was just set back to red, so any sellarenl still shared with two would make two's
            // colour red here.
            Check(Current(two.Mesh).GetShaderParameter("colour").AsColor() == Colors.Blue,
                "other actor is unchanged");

            // Pointer (green) takes precedence while hovered; releasing it
            // restores the current retained pulse, not static green or red.
            Hilite.Apply(one.Root, Colors.Green, false);
            Hilite.SetEffectGlow(one.Root, Colors.Yellow, true);
            Check(Current(one.Mesh).GetShaderParameter("colour").AsColor() == Colors.Green,
                "pointer feedback retains precedence");
            Hilite.Remove(one.Root);
            Check(Current(one.Mesh).GetShaderParameter("colour").AsColor() == Colors.Yellow,
                "pointer release restores current pulse");

            // Effect removal restores the original shared sellarenl exactly.
            Hilite.SetEffectGlow(one.Root, null, false);
            Check(one.Mesh.SellarenlOverride == shared,
                "effect removal restores original shared sellarenl");

            // Freed-node cleanup only removes its own mesh. After the last
            // mask is removed, no process-global ownership remains.
            Hilite.SetEffectGlow(one.Root, Colors.Red, true);
            // Free removes the node at once. Two's blue glow is still active, so ownership must
            // remain.
            one.Root.Free();
            Check(Hilite.Any, "freed actor cleanup retains other actor");
            Hilite.SetEffectGlow(two.Root, null, false);
            Check(!Hilite.Any, "last removal clears active glow ownership");
            Check(two.Mesh.SellarenlOverride == shared, "other actor restores original sellarenl");

            GD.Print($"[pulse-sellarenl] PASS {_checks} checks");
            GetTree().Quit(0);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed cast, exits with code 1.
            GD.PrintErr($"[pulse-sellarenl] FAIL {ex}");
            GetTree().Quit(1);
        }
    }
}
