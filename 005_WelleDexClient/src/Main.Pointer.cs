/*
 * Helpers that drive the client as if a user were at the keyboard and mouse, feeding synthetic
 * Godot input events through Input.ParseInputEvent. Pointer helpers set
 * _interaction.PointerOverride to the same point before each event. The async helpers pause with
 * Wait between press and release so each step can take effect. Other members locate targets:
 * on-screen item slots, visible controls, a "Next" button, nearby creatures and action bar slots.
 */
using Godot;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI;
using WelleDex.Client.Views;
using WelleDex.Game.Objects;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelleDex.Client;

public partial class Main : Node3D
{
    readonly System.Collections.Concurrent.ConcurrentQueue<string[]> _visualKeys = new();
    readonly System.Collections.Concurrent.ConcurrentQueue<object[]> _visualAudioNotes = new();
    readonly Queue<(string Shot, string Line)> _visualShots = new();

    void QueueInterfaceStyle(GameSettings settings)
        => Callable.From(ApplyInterfaceStyle).CallDeferred();

    /// <summary>
    /// Rows count from the bottom and Y wraps by Rows: X=2, Y=7, H=1, Rows=6 and a 40×40 cell give
    /// (100, 180) past the grid's corner.
    /// </summary>
    internal static Vector2 SlotCenter(WelleDex.Client.UI.Classic.ClassicItemGrid grid, ItemEntry item)
        => grid.GetGlobalRect().Position + new Vector2((item.X + .5f) * grid.Cell.X, (grid.Rows - (item.Y % grid.Rows) - item.H + .5f) * grid.Cell.Y);

    static float Number(string key, float fallback, IReadOnlyDictionary<string, string> kv)
    {
        // Invariant culture parses "1.5" the same in every locale; a missing key or unparsable
        // value yields fallback.
        return kv.TryGetValue(key, out var value) && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n : fallback;
    }

    /// <summary>
    /// Reads slots 0 to 11 of the page.
    /// </summary>
    BarSlot[] Bar(int page) => Enumerable.Range(0, 12).Select(slot => ActionBar.Get(page, slot)).ToArray();

    /// <summary>
    /// With nothing controlled, distance is measured from the origin; exactly 8 is not near.
    /// </summary>
    bool Near(CreatureView v) => v.GlobalPosition.DistanceTo(_session.Controlled?.GlobalPosition ?? Vector3.Zero) < 8;

    /// <summary>
    /// Walks depth-first through every descendant, adding each control that is visible in the tree
    /// and passes match.
    /// </summary>
    static void Collect(Node n, Func<Control, bool> match, ICollection<Control> found)
    {
        foreach (Node c in n.GetChildren(false))
        {
            if (c is Control ctrl && ctrl.IsVisibleInTree() && match(ctrl)) found.Add(ctrl);
            Collect(c, match, found);
        }
    }

    async Task Move(Vector2 point)
    {
        _interaction.PointerOverride = point;
        Input.ParseInputEvent(new InputEventMouseMotion { Position = point, GlobalPosition = point });
        await Wait(.05);
        Button(point, MouseButton.Left, true);
        await Wait(.05);
        Button(point, MouseButton.Left, false);
        await Wait(.25);
    }

    async Task ReleaseAt(Vector2 at)
    {
        Button(at, MouseButton.Left, false);
        await Wait(.55);
    }

    /// <summary>
    /// First throws if no button has the tooltip "Next".
    /// </summary>
    static Button Next(Node view) => view.FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.TooltipText == "Next");

    void MouseAt(Vector2 at, MouseButtonMask held = default)
    {
        _interaction.PointerOverride = at;
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = held });
    }

    internal static void RightButton(Vector2 at, bool down)
    {
        // The right-button mask is set only while pressed.
        var e = new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = down, Position = at, GlobalPosition = at, ButtonMask = down ? MouseButtonMask.Right : default };
        Godot.Input.ParseInputEvent(e);
    }

    internal static void PressEnter()
    {
        // Press and release go out together, one full Enter keystroke.
        Godot.Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = true });
        Godot.Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = false });
    }

    async Task Click(Vector2 point)
    {
        _interaction.PointerOverride = point;
        Input.ParseInputEvent(new InputEventMouseMotion { Position = point, GlobalPosition = point });
        Input.ParseInputEvent(new InputEventMouseButton { Position = point, GlobalPosition = point, ButtonIndex = MouseButton.Left, Pressed = true });
        await Wait(.05);
        // Pressed is left at false, so this event is the release.
        Input.ParseInputEvent(new InputEventMouseButton { Position = point, GlobalPosition = point, ButtonIndex = MouseButton.Left });
        await Wait(.12);
    }

}
