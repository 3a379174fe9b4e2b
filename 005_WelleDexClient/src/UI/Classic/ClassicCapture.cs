/*
 * Captures base-game GUI layouts, then any listed models, as PNG snapshots. Run loads the base
 * content, adds a top canvas layer with a grey backdrop, and awaits CapturePanel for each panel in
 * turn, so only one panel sits on the layer at each grab. It calls quit at the end, or early when
 * no game data exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelleDex.Aurora.Resources;
using WelleDex.Client.UI.FrontEnd;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// Developer capture: instantiate each GUI layout from the base game data and
/// save a snapshot of it, so layouts can be reviewed against the original interface.
/// </summary>
public static class ClassicCapture
{
    public static async Task Run(Node host, string dir, string? only,
        string? models, Func<Task> frame, Action quit)
    {
        Directory.CreateDirectory(dir);
        var content = await FrontEndContent.BaseAsync;
        if (content is null) { GD.PrintErr("[classic] no game data"); quit(); return; }
        var assets = ClassicAssets.For(content);
        // When only is null, wanted is null and every layout is captured; an empty string gives an
        // empty set, so no layouts are captured.
        var wanted = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var layer = new CanvasLayer { Layer = 50, Name = "ClassicCapture" };
        host.AddChild(layer);
        // Neutral backdrop behind the captured panels.
        layer.AddChild(new ColorRect { Color = new Color(0.25f, 0.25f, 0.27f, 1f), AnchorRight = 1, AnchorBottom = 1 });
        // Resource keys are reduced to distinct resrefs and sorted, so each layout is captured
        // once, in a stable order.
        foreach (var name in content.Resources.All((ushort)ResType.Gui).Select(k => k.ResRef).Distinct().OrderBy(n => n)
                     .Where(n => wanted is null || wanted.Contains(n)).ToList())
        {
            if (GuiPanel.FromLayout(assets, name) is not { } panel) continue;
            await CapturePanel(panel, layer, host, frame, dir, name);
        }
        // Models named in the models list are captured after the layouts.
        foreach (var name in (models ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            await CapturePanel(GuiPanel.FromModel(assets, name), layer, host, frame, dir, $"model_{name}");
        }
        quit();
    }

    private static async Task CapturePanel(GuiPanel panel, CanvasLayer layer, Node host,
        Func<Task> frame, string dir, string name)
    {
        layer.AddChild(panel);
        // The centered position is floored to whole pixels so the integer crop below lines up with
        // the panel.
        panel.Position = ((host.GetViewport().GetVisibleRect().Size - panel.Size) / 2).Floor();
        for (var i = 0; i < 3; i++) await frame();          // let the panel settle
        // FramePostDraw ensures the viewport texture holds the drawn frame before it is read.
        await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var shot = ((Texture2D)host.GetViewport().GetTexture()).GetImage();
        // Example: a 200x80 panel at (100,50) crops (92,42) sized 216x96; the intersection clips
        // the margin at the screen edges.
        var crop = new Rect2I((Vector2I)panel.Position - new Vector2I(8, 8),
            (Vector2I)panel.Size + new Vector2I(16, 16)).Intersection(new Rect2I(Vector2I.Zero, shot.GetSize()));
        // An empty intersection leaves the whole screenshot.
        if (crop.Size.X > 0 && crop.Size.Y > 0) shot = shot.GetRegion(crop);
        shot.SavePng(Path.Combine(dir, $"{name}.png"));
        GD.Print($"[classic] {name} {panel.Size.X}x{panel.Size.Y}");
        layer.RemoveChild(panel);
        panel.QueueFree();
    }
}
