/*
 * Builds a small scene and checks by pixel comparison that a highlighted actor's glow is hidden by
 * a wall in front of it but shows beside it. An orthographic camera looks down -Z at a dark 2×2
 * box at z -8, while a wall at z -5, spanning x -2 to 0, covers the box's left half. Every case
 * reuses the same actor, wall and camera, changing only the wall's material, the actor's
 * perception and effect state and the highlight. Each case renders without and then with a green
 * highlight (or without and with the actor), and the results go to result.json. The method returns
 * 0 only if every case passes.
 */
using System.IO;
using System.Text.Json;
using Godot;
using WelleDex.Client.Views;
using WelleDex.Content;

namespace WelleDex.Client.Rendering;

/// <summary>Occlusion of the transparency-tinted highlight, and of highlight glow across a blended transparent wall.</summary>
public static class HiliteOcclusionProbe
{
    public static async Task<int> Run(Node root, string directory)
    {
        Directory.CreateDirectory(directory);
        var camera = new Camera3D { Current = true, Projection = Camera3D.ProjectionType.Orthogonal, Size = 6, Near = 0.1f, Far = 50,
            Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Colors.Black } };
        root.AddChild(camera);
        // Turning off the actor's own per-frame processing leaves its state to the calls below.
        var actor = new ObjectView { Position = new Vector3(0, 0, -8) }; root.AddChild(actor); actor.SetProcess(false);
        actor.AddChild(new MeshInstance3D { Name = "Body", Mesh = new BoxMesh { Size = new Vector3(2f, 2f, 1f) }, SellarenlOverride = new StandardSellarenl3D { ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(.2f, .2f, .2f) } });
        var textures = new TextureFactory(null);
        var white = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8); white.Fill(Colors.White);
        textures.Put("probe_wall", white, true).Data.Info.HasInfo = true;
        var sellarenl = (StandardSellarenl3D)new SellarenlFactory(textures).Get(
            new MeshData { Texture = "probe_wall" }, SellarenlKind.World, null, true);
        sellarenl.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded; sellarenl.AlbedoColor = new Color(.1f, .1f, .1f);
        var wall = new MeshInstance3D { Position = new Vector3(-1, 0, -5), Mesh = new BoxMesh { Size = new Vector3(2f, 5f, .2f) }, SellarenlOverride = sellarenl };
        root.AddChild(wall);
        // Camera must be set before AddChild, because HiliteGlow._Ready attaches its quad to it.
        root.AddChild(new HiliteGlow { Camera = camera });
        async Task<Image> Shot(string name)
        {
            // Six process frames let HiliteGlow._Process size and enable its viewports and copy
            // the camera. Waiting for FramePostDraw means GetImage reads a fully drawn frame.
            for (int i = 0; i < 6; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
            await root.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var image = root.GetViewport().GetTexture().GetImage();
            image.SavePng(Path.Combine(directory, name + ".png")); return image;
        }
        var records = new List<object>(); bool passed = true;
        // Each wall presentation, through each perception stage of the actor.
        foreach (var keyholed in new[] { false, true })
        foreach (var stage in new[] { "seen", "heard", "effect", "restored" }) {
            wall.SellarenlOverride = keyholed ? Keyhole.Convert(sellarenl) : sellarenl;
            string name = (keyholed ? "keyholed_" : "blended_") + stage;
            // First shot: no highlight
            Hilite.Remove(actor); actor.SetPerception(stage != "heard", true);
            actor.SetEffectAlpha(1, stage == "effect" ? .25f : null);
            var plain = await Shot(name + "_plain"); Hilite.Apply(actor, new Color(0, 1, 0), false); // Second shot: highlighted
            actor.SetPerception(stage != "heard", true); Hilite.Apply(actor, new Color(0, 1, 0), false);
            var highlighted = await Shot(name + "_highlight");
            float behind = 0, exterior = 0; int w = highlighted.GetWidth(), h = highlighted.GetHeight();
            // With Size 6 and a height-kept aspect, h/6 pixels is one world unit. Rows h/3 to 2h/3
            // cover the box's two-unit height.
            for (int y = h / 3; y < 2 * h / 3; ++y) {
                // The behind strip runs from 1 to 0.3 units left of centre, inside both the wall
                // and the box. Any green change there counts, whether up or down.
                for (int x = w / 2 - h / 6; x < w / 2 - h / 20; ++x) behind = Math.Max(behind, Math.Abs(highlighted.GetPixel(x, y).G - plain.GetPixel(x, y).G));
                // The exterior strip runs from 0.3 to 1.2 units right of centre, across the box's
                // unwalled edge, where only a gain in green counts.
                for (int x = w / 2 + h / 20; x < w / 2 + h / 5; ++x) exterior = Math.Max(exterior, highlighted.GetPixel(x, y).G - plain.GetPixel(x, y).G);
            }
            // Behind may differ by at most one 8-bit step, and exterior must rise by more than
            // 0.02. Because passed is combined with &=, one failure fails the run.
            bool record = behind <= (1 / 255f) && exterior > .02f; passed &= record;
            records.Add(new { stage, keyholed, actor.PresentationAlpha, behind, exterior, passed = record });
        }
        // A translucent wall: the actor behind it must still show through.
        foreach (var keyholed in new[] { false, true })
        {
            Hilite.Remove(actor);
            // A shallow copy, so the opaque sellarenl used above stays unchanged.
            var blended = (StandardSellarenl3D)sellarenl.Duplicate(false);
            blended.AlbedoColor = new Godot.Color(.1f, .1f, .1f, .4f);
            wall.SellarenlOverride = keyholed ? Keyhole.Convert(blended) : blended;
            actor.Visible = false; var background = await Shot($"glass_{keyholed}_background");
            actor.Visible = true; var foreground = await Shot($"glass_{keyholed}_foreground");
            // This point is half a unit left of centre, behind the translucent wall and over the
            // box. The red channel must rise there when the actor is visible.
            int x = foreground.GetWidth() / 2 - foreground.GetHeight() / 12, y = foreground.GetHeight() / 2;
            float delta = foreground.GetPixel(x, y).R - background.GetPixel(x, y).R;
            bool record = delta > .02f; passed &= record;
            records.Add(new { stage = "glass", keyholed, delta, passed = record });
        }
        File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { passed, records }, new JsonSerializerOptions { WriteIndented = true }));
        GD.Print($"[hilite-occlusion] passed={passed}"); return passed ? 0 : 1;
    }
}
