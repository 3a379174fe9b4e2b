using Godot;

namespace WelleDex.Client.UI;

/// <summary>
/// Every floating window, z-ordered most-recently-active on top. Activation happens on open and on
/// any click on the window. Esc closes the topmost closable window, after giving
/// <see cref="CloseClassic"/> the first chance.
/// </summary>
public static class WindowStack
{
    /// <summary>
    /// The classic content-stack dismissal, tried before the kit windows; returns true when it closed something.
    /// </summary>
    public static System.Func<bool>? CloseClassic;

    /// <summary>
    /// The last entry is topmost. Activate removes before adding, so a window appears at most once.
    /// </summary>
    private static readonly System.Collections.Generic.List<UiTheme.Window> Open = new();

    public static System.Collections.Generic.IReadOnlyList<UiTheme.Window> Windows => Open;

    public static void Activate(UiTheme.Window w)
    {
        Open.Remove(w);
        Open.Add(w);
        if (w.IsInsideTree())
        {
            // Outside the tree only the order is recorded.
            w.MoveToFront();
        }
    }

    public static void Remove(UiTheme.Window w) => Open.Remove(w);

    /// <summary>Close every tracked window (used when switching shells or clearing the screen).</summary>
    public static void CloseAll()
    {
        // Iterates a copy because Close hides the window, which removes it from Open mid-loop.
        // Freed windows are skipped but stay listed.
        foreach (UiTheme.Window w in Open.ToArray())
        {
            if (Godot.GodotObject.IsInstanceValid(w))
            {
                w.Close();
            }
        }
    }

    /// <summary>Esc: close the topmost visible window. Returns false if nothing was open.</summary>
    public static bool CloseTop()
    {
        // The classic content stack goes first, then the floating kit windows topmost-first;
        // stale or hidden entries are dropped on the way.
        if (CloseClassic?.Invoke() == true)
        {
            return true;
        }

        // Walks backwards from the top so RemoveAt keeps the indices ahead valid. Visible
        // non-closable windows are passed over, not dropped, so Esc reaches the one below.
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            UiTheme.Window w = Open[i];
            if (!Godot.GodotObject.IsInstanceValid(w) || !w.Visible)
            {
                Open.RemoveAt(i);
                continue;
            }

            if (w.Closable)
            {
                w.Close();
                return true;
            }
        }

        return false;
    }
}
