/*
 * Draws the visuals of radial-menu slots onto a CanvasItem and builds their hover cards, and also
 * runs a scripted check of the radial menu on small ground items. Icon drawing takes one of three
 * paths: a paired layout when secondary icons exist, a shared-canvas layout when textures report a
 * canvas size, and per-texture stretching that falls back to a glyph. The capture sends mouse and
 * key events, waits on the supplied delays, and reads inventory replies delivered through the
 * session's notify event. It writes result.json and quits with 0 after every check passes, or
 * writes failure.txt and quits with 2 on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Kit;
using Godot;

namespace WelleDex.Client.UI;

public partial class RadialMenu : Control
{
    enum MacroField { Both, Label, Command }
}

/// <summary>Shared slot icon, badge, tooltip and cooldown drawing.</summary>
public static class SlotArt
{
    /// <summary>Draw an icon's layers inside a destination rect at one common scale, falling back to its glyph.</summary>
    public static void DrawIcon(CanvasItem ci, ClientContent content, SlotLook look, Rect2 rect, Color modulate, Color? glyphTint = null)
    {
        // Any secondary icon hands the whole slot to DrawPair, so the canvas and glyph paths below
        // are skipped.
        if (look.SecondaryIcons.Length > 0 && content is not null)
        {
            DrawPair(ci, content, look, rect, modulate);
            return;
        }
        bool drawn = false;
        // Every layer is drawn from the same source region at one scale so the layers line up, and
        // FlipV is not applied on this path. For example, a 64x32 canvas in a 48x48 rect gives
        // scale min(0.75, 1.5) = 0.75, a 48x24 size, and an offset of 12 down.
        if (content is not null && IconCanvas(content, look.Icons) is { } canvas)
        {
            float scale = MathF.Min(rect.Size.X / canvas.X, rect.Size.Y / canvas.Y);
            Vector2 size = (canvas * scale).Round(), at = (rect.Position + (rect.Size - size) / 2).Round();
            Rect2 centered = new(at, size);
            foreach (string icon in look.Icons)
                if (icon.Length > 0 && content.Textures.Get(icon) is { } entry)
                    ci.DrawTextureRectRegion(entry.Texture, centered, new Rect2(Vector2.Zero, canvas), modulate);
            return;
        }
        // Without a canvas size, each texture is stretched to the full rect with no aspect
        // fitting.
        if (content is not null)
            foreach (string icon in look.Icons)
            {
                if (icon.Length == 0 || content.Textures.Get(icon) is not { } entry)
                    continue;
                drawn = true;
                if (entry.FlipV)
                {
                    // A flipped texture is mirrored by moving the origin to the rect's
                    // bottom-left, negating y and drawing at the origin.
                    ci.DrawSetTransform(rect.Position + new Vector2(0, rect.Size.Y), 0, new Vector2(1, -1));
                    ci.DrawTextureRect(entry.Texture, new Rect2(Vector2.Zero, rect.Size), false, modulate);
                    // The transform is reset so that later draw calls on the same CanvasItem are
                    // not mirrored.
                    ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                }
                else
                    ci.DrawTextureRect(entry.Texture, rect, false, modulate);
            }
        // The glyph is only used when content is null or no icon name resolved to a texture.
        if (drawn) return;
        // Grow with a negative amount insets every side by 16% of the width, so a 100x100 rect
        // becomes 68x68.
        Godot.Texture2D glyph = Icons.Get(look.Glyph, 96);
        if (glyph is not null)
            ci.DrawTextureRect(glyph, rect.Grow(-rect.Size.X * .16f), false, (glyphTint ?? Palette.AccentBright) * modulate);
    }

    /// <summary>The largest canvas size among the given icons' textures.</summary>
    public static Vector2? IconCanvas(ClientContent content, string[] icons)
    {
        // Sizes are combined component by component: (64,32) and (48,48) give (64,48). The result
        // is null when no icon has a canvas.
        Vector2? canvas = null;
        foreach (string resource in icons)
            if (resource.Length > 0 && content.Textures.Get(resource)?.Canvas is { } frame)
                canvas = canvas is { } sofar ? sofar.Max(frame) : frame;
        return canvas;
    }

    /// <summary>Draws the primary icons turned a quarter turn and the secondary icons upright over them,
    /// each fitted and centred in the box.</summary>
    public static void DrawPair(CanvasItem ci, ClientContent content, SlotLook look, Rect2 box, Color modulate)
    {
        Rect2 full = box;

        void Layers(string[] icons, bool rotate)
        {
            foreach (string resource in icons)
            {
                TextureFactory.Entry entry = content.Textures.Get(resource);
                if (entry == null) continue;
                // A quarter-turned texture occupies its height across and its width down, so the
                // fit uses swapped dimensions. A 32x64 texture rotated in a 48x48 box fits as
                // 64x32 at scale 0.75 and shows as 48x24.
                Vector2 texture = entry.Texture.GetSize(), dimensions = rotate ? new(texture.Y, texture.X) : texture;
                float scale = MathF.Min(full.Size.X / dimensions.X, full.Size.Y / dimensions.Y);
                Vector2 size = texture * scale;
                // The transform rotates about the box centre, and FlipV mirrors the local y axis
                // before the rotation.
                ci.DrawSetTransform(full.GetCenter(), rotate ? -MathF.PI / 2 : 0, new Vector2(1, entry.FlipV ? -1 : 1));
                ci.DrawTextureRect(entry.Texture, new Rect2(-size / 2, size), false, modulate);
                ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
        Layers(look.Icons, rotate: true);
        // The secondary layers are drawn second so they sit on top of the rotated primary layers.
        Layers(look.SecondaryIcons, rotate: false);
    }

    /// <summary>Draws outlined text at the lower right of the rect.</summary>
    public static void DrawBadge(CanvasItem ci, string text, Rect2 rect, Color? color = null, int size = 12)
    {
        Font f = Fonts.UiBold;
        // The point is the text baseline, which places the right edge 3 px inside the rect and the
        // baseline 3 px above its bottom.
        Vector2 width = f.GetStringSize(text, fontSize: size), point = rect.End - new Vector2(width.X + 3, 3);
        // The outline is drawn before the fill so the fill covers the outline's inner half.
        ci.DrawStringOutline(f, point, text, fontSize: size, size: 4, modulate: new Color(0, 0, 0, .9f));
        ci.DrawString(f, point, text, fontSize: size, modulate: color ?? Palette.Text);
    }

    /// <summary>A hover card: the name with an optional key cap, the kind, the detail tinted by state,
    /// and any hints.</summary>
    public static Control Tooltip(SlotLook look, string key = null, params string[] hints)
    {
        VBoxContainer box = Ui.VBox(3);
        // The minimum width keeps short names from producing a narrow card.
        box.CustomMinimumSize = new(180, 0);
        HBoxContainer head = Ui.HBox(8);
        Label name = Ui.Text(look.Name, Ui.TextStyle.Strong, Palette.AccentBright, 15);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(name);
        if (!string.IsNullOrEmpty(key)) head.AddChild(KeyCap.Create(key));
        box.AddChild(head);
        if (look.Kind.Length > 0)
            box.AddChild(Ui.Text(look.Kind, Ui.TextStyle.Caption, Palette.TextSecondary));
        if (look.Detail.Length > 0)
            box.AddChild(Ui.Text(look.Detail, Ui.TextStyle.Small, look.Usable ? look.Toggled ? Palette.Success : Palette.Text : Palette.Danger));
        foreach (string hint in hints)
            if (hint.Length > 0)
                box.AddChild(Ui.Text(hint, Ui.TextStyle.Caption, Palette.TextMuted));
        return box;
    }

    /// <summary>Fills the remaining fraction of a cooldown as a pie sweep clipped to the rect.</summary>
    public static void DrawSweep(CanvasItem ci, Rect2 rect, float remaining, Color color)
    {
        // A zero or negative fraction draws nothing.
        if (remaining <= 0)
            return;
        Vector2 center = rect.GetCenter();
        float radius = rect.Size.Length() / 2;
        var points = new List<Vector2> { center };
        // The arc always ends at the top, three half-turns around, and starts later as less time
        // remains. With remaining 0.25, it starts at π, the left, and sweeps a quarter to the top.
        float start = -MathF.PI / 2 + (1 - remaining) * MathF.Tau,
            end = MathF.PI * 3 / 2;
        // The segment count scales with the arc's length and never drops below 2. A fraction of
        // 0.25 gives 10 segments.
        int segments = Math.Max(2, (int)(remaining * 40));
        for (int s = 0; s <= segments; s++)
        {
            float angle = start + (end - start) * s / segments;
            Vector2 point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            // The radius is half the diagonal so the arc reaches past the corners, and clamping
            // the points to the rect makes the pie fill out to the rect's edges.
            points.Add(new(Math.Clamp(point.X, rect.Position.X, rect.End.X), Math.Clamp(point.Y, rect.Position.Y, rect.End.Y)));
        }
        ci.DrawColoredPolygon(points.ToArray(), color);
    }
}

/// <summary>Scripted capture: right-clicks each named ground item, checks the radial's slots, picks the
/// item up and checks the authoritative inventory, saving screenshots and the results.</summary>
public static class SmallItemRadialCapture
{
    public static async Task Run(string directory, ClientSession session, Camera3D camera,
        Interaction interaction, RadialMenu radial, Func<string, string, Task> shot,
        Func<double, Task> wait, Action<int> quit)
    {
        // Sets the interaction pointer, then sends a move, a press and a release, with short waits
        // so each event is processed before the next.
        async Task Point(MouseButton button, Vector2 point)
        {
            interaction.PointerOverride = point;
            Input.ParseInputEvent(new InputEventMouseMotion { Position = point, GlobalPosition = point });
            await wait(.05);
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = point, GlobalPosition = point });
            await wait(.05);
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = point, GlobalPosition = point });
            await wait(.5);
        }
        static void PressInventory()
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.I, PhysicalKeycode = Key.I, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.I, PhysicalKeycode = Key.I, Pressed = false });
        }

        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        var snapshots = new List<JsonElement>();
        JsonElement? inventory = null;
        // Clone keeps the element valid after the parsed document goes out of scope.
        void Notify(WelleDex.Net.NotifyMessage message)
        {
            if (message.Kind == "inventory-open")
                inventory = JsonDocument.Parse(message.Json).RootElement.Clone();
        }
        // A failed check throws with its name, which ends the run in the catch block and lands in
        // failure.txt.
        void Ok(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        // The handler is removed in finally, so a failed run still unsubscribes.
        session.NotifyReceived += Notify;
        try
        {
            // The pointer override is cleared, and the wait lets the scene load before the first
            // click.
            interaction.PointerOverride = Vector2.Zero;
            await wait(4);
            foreach (string name in new[] { "Potion", "Arrow" })
            {
                // Single throws unless exactly one object has this display name.
                ObjectView target = session.Objects.Values.Single(o => o.DisplayName == name + " Target");
                uint id = target.ObjectId;
                await Point(MouseButton.Right, camera.UnprojectPosition(target.GlobalPosition + Vector3.Up * .1f));
                Ok(radial.IsOpen && radial.Target == target, name + " actual item right-click");
                // Eight labels are expected, with Equip only on the Arrow.
                Ok(radial.Labels.SequenceEqual(new[] { "Examine", "Cast Spell", name == "Arrow" ? "Equip" : "", "", "Pick up", "", "", "" }),
                    name + " native compass slots");
                // The Arrow target is expected to stack 99 and the Potion 1.
                Ok(radial.TargetItemArt?.Stack == (name == "Arrow" ? 99 : 1), name + " authoritative center stack");
                await shot(directory, name.ToLowerInvariant() + "_root");
                await Point(MouseButton.Left, (Vector2)radial.WedgePoint("Pick up"));
                Ok(!radial.IsOpen, name + " pickup selection closes radial");
                await wait(4);
                // Clearing the snapshot first keeps the previous item's reply from passing this
                // item's check.
                inventory = null;
                PressInventory();
                session.Request("inventory", null);
                await wait(.4);
                Ok(inventory != null, name + " authoritative inventory received");
                JsonElement e = inventory.Value;
                snapshots.Add(e);
                // The item is matched by object id, so it must be the same item that was on the
                // ground.
                Ok(e.GetProperty("items").EnumerateArray().Any(item => item.GetProperty("id").GetUInt32() == id),
                    name + " exact ground item now in backpack");
                Ok(!e.GetProperty("equipped").EnumerateArray().Any(item => item.GetProperty("id").GetUInt32() == id),
                    name + " pickup does not equip");
                await shot(directory, name.ToLowerInvariant() + "_picked_up");
                // Closes the inventory opened above before moving on to the next item.
                PressInventory();
                await wait(.3);
            }
            File.WriteAllText(Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new { Checks = checks, Snapshots = snapshots }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[small-item-radial] {checks.Count} checks passed");
            quit(0);
        }
        catch (Exception ex)
        {
            // A failure screenshot and the exception text are saved before quitting with code 2.
            await shot(directory, "failed");
            File.WriteAllText(Path.Combine(directory, "failure.txt"), ex.ToString());
            GD.PrintErr("[small-item-radial] " + ex);
            quit(2);
        }
        finally { session.NotifyReceived -= Notify; }
    }
}
