using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using WelleDex.Client.UI.Nui.Model;

namespace WelleDex.Client.UI.Nui;

/// <summary>
/// What the toolkit needs from the running game, handed to every window: the window's binds, skin
/// and view, and delegates for UI events and server-bound bind writes.
/// </summary>
public sealed class NuiContext
{
    public required int Token;
    public required NuiBinds Binds;
    public required NuiSkin Skin;
    public required NuiWindowView Window;
    /// <summary>A named UI event on an element: type, id, row and payload.</summary>
    public required System.Action<string, string, int, JsonNode?> Event;
    public required System.Action<string, JsonNode?, int> BindToServer;

    // Targeted watchers: a widget names the binds its expressions actually read and registers here, so a
    // broadcast refreshes only what changed. Dead widgets are skipped on refresh.
    private readonly Dictionary<string, HashSet<NuiElement>> _watchers = new(System.StringComparer.Ordinal);

    public void Watch(NuiElement e, IEnumerable<string> binds)
    {
        foreach (string bind in binds)
        {
            if (!_watchers.TryGetValue(bind, out HashSet<NuiElement>? set))
            {
                _watchers[bind] = set = new HashSet<NuiElement>();
            }

            set.Add(e);
        }
    }

    public void Unwatch(NuiElement e)
    {
        // Emptied sets stay in the dictionary.
        foreach (HashSet<NuiElement> set in _watchers.Values)
        {
            set.Remove(e);
        }
    }

    /// <summary>Re-evaluates only the widgets that read <paramref name="bind"/>. No-op when none does.</summary>
    public void Refresh(string bind)
    {
        if (!_watchers.TryGetValue(bind, out HashSet<NuiElement>? set))
        {
            return;
        }

        // Snapshot because a refresh may Watch or Unwatch and change the set. Freed or detached
        // elements are skipped but stay registered.
        foreach (NuiElement e in set.ToArray())
        {
            if (GodotObject.IsInstanceValid(e) && e.IsInsideTree())
            {
                e.Refresh();
            }
        }
    }

    /// <summary>
    /// Writes <paramref name="value"/> into the bind named by <paramref name="prop"/> and sends a copy to
    /// the server (with the row only when the bind holds an array).
    /// </summary>
    public void Write(JsonNode prop, int row, JsonNode value)
    {
        // Only a prop that names a bind can be written; anything else is ignored.
        if (!NuiBinds.IsBind(prop, out string? name))
        {
            return;
        }

        // Checked against the value before the write. The row is sent only for an array bind with
        // row 0 or more, so row 3 on a string bind sends -1.
        int r = row >= 0 && Binds.Get(name!) is JsonArray ? row : -1;
        JsonNode? next = Binds.WithValue(name!, row, value);
        Binds.Set(name!, next);
        // The server gets a deep clone, so the node sent out is detached from the one stored in
        // Binds.
        BindToServer(name!, next?.DeepClone(), r);
    }

    /// <summary>
    /// Raises a UI event of <paramref name="type"/> for the element <paramref name="id"/>; ignored when
    /// the id is empty.
    /// </summary>
    public void Send(string type, string id, int row, JsonNode? payload = null)
    {
        // Events from elements without an id are dropped.
        if (id.Length == 0)
        {
            return;
        }

        Event(type, id, row, payload);
    }
}
