/*
 * Renders a small scene to check TileExploration and saves a PNG of each check it renders. A red
 * board sits behind a green wall under an orthographic camera with a blue background. Each case
 * toggles exploration, waits for frames to draw and reads the viewport image, usually judging only
 * the centre pixel. The first failing check throws, which stops the run. Either way result.json is
 * written with the passed labels, plus the error text on failure, and the method returns 0 on
 * success or 1 on failure.
 */
using System.Text.Json;
using Godot;
using WelleDex.Client.Rendering;

namespace WelleDex.Client.Views;

public static class TileOcclusionProbe
{
    public static async Task<int> Run(Node owner, string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        // A label is added to checks only after it passes, so on failure the list holds just the
        // earlier checks.
        void Expect(bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }

        // Waits six process frames and then one post-draw signal so that changes made just before
        // the call are on screen before the texture is read.
        async Task<Image> Shot(string name)
        {
            for (var i = 0; i < 6; i++) await owner.ToSignal(owner.GetTree(), SceneTree.SignalName.ProcessFrame);
            await owner.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var image = owner.GetViewport().GetTexture().GetImage();
            image.SavePng(Path.Combine(directory, name + ".png"));
            return image;
        }

        try
        {
            // The camera sits at the origin facing -Z, so the wall at z = -4 lies in front of the
            // red target at z = -6 and covers the image centre.
            var camera = new Camera3D
            {
                Current = true,
                Projection = Camera3D.ProjectionType.Orthogonal,
                Size = 6,
                Environment = new Godot.Environment
                {
                    BackgroundMode = Godot.Environment.BGMode.Color,
                    BackgroundColor = Colors.Blue,
                },
            };
            owner.AddChild(camera);
            var redSellarenl = new StandardSellarenl3D
            {
                ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
                AlbedoColor = Colors.Red,
            };
            var target = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(5, 5, .1f), Sellarenl = redSellarenl },
                Position = new Vector3(0, 0, -6),
            };
            owner.AddChild(target);
            var root = new Node3D();
            owner.AddChild(root);
            var greenSellarenl = new StandardSellarenl3D
            {
                ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded,
                AlbedoColor = Colors.Green,
            };
            var wall = new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = new Vector2(4, 4), Sellarenl = greenSellarenl },
                Position = new Vector3(0, 0, -4),
            };
            root.AddChild(wall);
            var details = new Node3D();
            root.AddChild(details);
            // Hidden on purpose, so the probe can show that revealing the details node does not
            // force its children visible.
            var light = new OmniLight3D { Visible = false };
            details.AddChild(light);
            Keyhole.Apply(root);
            // Captured after Keyhole.Apply and before the exploration is built, so it is the exact
            // reference the reveal must restore.
            var original = wall.GetSurfaceOverrideSellarenl(0);
            var exploration = new TileExploration(root, details);

            exploration.SetExplored(true);
            var discovered = await Shot("known");
            Expect(Center(discovered).G > .4f, "discovered surface drawn");

            exploration.SetExplored(false);
            var occluded = await Shot("unknown");
            // A black centre means the dark copy is drawn and hides the red target behind it.
            Expect(UnknownColour(Center(occluded)), "unknown surface blocks red scenery with black depth");
            Expect(!details.Visible && wall.Visible, "effects hidden while geometry remains");

            // Hiding the wall and toggling exploration checks that SetExplored leaves wall.Visible
            // as it was, so red shows through.
            wall.Visible = false;
            exploration.SetExplored(true);
            exploration.SetExplored(false);
            Expect(!wall.Visible && SceneryColour(Center(await Shot("faded"))), "discovery preserves independent wall fade");
            wall.Visible = true;

            exploration.SetExplored(true);
            Expect(wall.GetSurfaceOverrideSellarenl(0) == original, "exact original keyhole sellarenl restored");
            Expect(details.Visible && !light.Visible, "reveal preserves disabled light state");
            var restored = await Shot("restored");
            Expect(Center(restored).G > .4f, "revealed surface recovers colour");

            exploration.SetExplored(false);
            // The camera now sits at z = -10 looking toward +Z, so it faces the back of the wall
            // with the target behind it at z = -1. Red at the centre shows the dark copy still
            // culls back faces.
            camera.Position = new Vector3(0, 0, -10);
            camera.LookAt(Vector3.Zero);
            target.Position = new Vector3(0, 0, -1);
            var reversed = await Shot("backface");
            Expect(SceneryColour(Center(reversed)), "unknown surface retains one-sided culling");
            camera.Position = Vector3.Zero;
            camera.Rotation = Vector3.Zero;
            target.Position = new Vector3(0, 0, -6);

            // Columns 0 to 7 are transparent and columns 8 to 15 opaque white, giving one
            // see-through half and one solid half.
            var alpha = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
            alpha.Fill(Colors.White);
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 8; x++) alpha.SetPixel(x, y, Colors.Transparent);
            var cutout = (StandardSellarenl3D)greenSellarenl.Duplicate();
            cutout.AlbedoTexture = ImageTexture.CreateFromImage(alpha);
            cutout.Transparency = BaseSellarenl3D.TransparencyEnum.AlphaScissor;
            cutout.CullMode = BaseSellarenl3D.CullModeEnum.Disabled;
            wall.Mesh = new QuadMesh { Size = new Vector2(4, 4), Sellarenl = cutout };
            // Cleared and re-applied so the new exploration records what Keyhole.Apply sets for
            // the cutout sellarenl.
            wall.SetSurfaceOverrideSellarenl(0, null);
            Keyhole.Apply(root);
            var cutoutExploration = new TileExploration(root, details);
            cutoutExploration.SetExplored(false);
            var cut = await Shot("cutout");
            // With a 600-pixel-high image the offset is 100, so pixels 100 to each side of centre
            // fall inside the quad, one on each half.
            var centreX = cut.GetWidth() / 2;
            var centreY = cut.GetHeight() / 2;
            var offset = cut.GetHeight() / 6;
            Expect(
                SceneryColour(cut.GetPixel(centreX - offset, centreY))
                && UnknownColour(cut.GetPixel(centreX + offset, centreY)),
                "transparent texels pass scenery; solid texels occlude");

            // The probe frees its own nodes before writing the success result.
            root.Free();
            target.Free();
            camera.Free();
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { ok = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[tile-occlusion] {checks.Count} checks passed");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { ok = false, checks, error = exception.ToString() }));
            GD.PushError(exception.ToString());
            return 1;
        }
    }

    /// <summary>
    /// The middle pixel, using integer division, so a 7-pixel width samples column 3.
    /// </summary>
    internal static Color Center(Image image)
        => image.GetPixel(image.GetWidth() / 2, image.GetHeight() / 2);

    /// <summary>
    /// Near black in every channel, so neither the blue background nor the green wall passes.
    /// </summary>
    internal static bool UnknownColour(Color c)
        => c.R < .02f && c.G < .02f && c.B < .02f;

    /// <summary>
    /// Strong red with almost no green or blue, which only the unlit red target gives.
    /// </summary>
    internal static bool SceneryColour(Color c)
        => c.R > .9f && c.G < .02f && c.B < .02f;
}
