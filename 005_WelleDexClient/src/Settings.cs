using System;
using Godot;
using FileAccess = Godot.FileAccess;
using WelleDex.Client.Preferences;

namespace WelleDex.Client;

// The one settings object of the running client. Owns the
// `user://settings.json` file, remembers the last window size, and re-applies
// on every change, so the rest of the client only ever asks `Settings.Current`.
//
// `locked` runs ignore the file entirely and stay on defaults: a recorded
// demo's pixels depend on resolution, UI scale and bindings, so a replay never
// picks up whatever the player last chose.
public static class Settings
{
    private const string FilePath = "user://settings.json";

    public static GameSettings Current { get; private set; } = new();
    public static bool Locked { get; private set; }

    /// <summary>The modern look draws coloured frames; the classic look draws dark ones.</summary>
    public static bool ColoredInterface => !Current.Interface.Classic;

    /// <summary>
    /// Each read builds a new BindingSet from the current controls.
    /// </summary>
    public static BindingSet Bindings => new(Current.Controls);

    public static event Action<GameSettings>? Changed;

    private static SceneTree? _tree;
    private static Vector2I _lastWindowSize;

    public static void Initialize(SceneTree tree, bool locked = false)
    {
        // A repeat call with the same tree only re-applies without the window, and neither reloads
        // the file nor adds handlers again.
        if (_tree == tree)
        {
            Apply(Current, windowToo: false);
            return;
        }

        _tree = tree;
        Locked = locked;
        Current = locked ? new GameSettings() : Load();
        AudioBuses.Ensure();

        // A real window size change re-derives the interface scale.
        tree.Root.SizeChanged += () =>
        {
            Vector2I now = tree.Root.Size;
            // Only a real size change passes this check. The stored size starts at zero.
            if (now == _lastWindowSize)
            {
                return;
            }

            _lastWindowSize = now;
            ApplyInterface(Current);
        };

        tree.Root.FocusEntered += () =>
        {
            WindowFocused = true;
            AudioBuses.Apply(Current.Audio, true);
        };
        tree.Root.FocusExited += () =>
        {
            WindowFocused = false;
            AudioBuses.Apply(Current.Audio, false);
        };
        // Locked runs leave the window as it is.
        Apply(Current, !locked);
    }

    private static GameSettings Load()
    {
        string? json = FileAccess.FileExists(FilePath) ? FileAccess.GetFileAsString(FilePath) : null;
        return GameSettings.FromJson(json);
    }

    private static void Save()
    {
        // A locked (demo/replay) run must never rewrite the player's settings.
        if (Locked)
        {
            return;
        }

        using FileAccess? file = FileAccess.Open(FilePath, FileAccess.ModeFlags.Write);
        // If the file cannot be opened, the change stays live in memory but is not written.
        if (file is null)
        {
            return;
        }

        file.StoreString(Current.ToJson());
    }

    // Commit a finished change: persist, re-apply, notify listeners.
    public static void Commit(GameSettings next)
    {
        next.Normalize();
        // This has to run before Current is replaced, or it would compare the new settings with
        // themselves.
        bool windowChanged = WindowChanged(Current.Graphics, next.Graphics);
        Current = next;
        Apply(next, windowToo: windowChanged && !Locked);
        Save();
        Changed?.Invoke(Current);
    }

    // Show a change without writing it yet: the settings window drags a UI
    // scale slider and wants the whole interface to shrink as it moves, while
    // the user is still deciding. Nothing is persisted until `Commit`.
    public static void Preview(GameSettings next)
    {
        next.Normalize();
        bool windowChanged = WindowChanged(Current.Graphics, next.Graphics);
        Current = next;
        Apply(next, windowToo: windowChanged && !Locked);
        // Nothing is saved here. A later Commit compares against these previewed values, so a
        // window change already shown is not applied again.
        Changed?.Invoke(next);
    }

    public static void Update(Action<GameSettings> change)
    {
        // The callback edits a copy, and Current changes only inside Commit.
        GameSettings next = Current.Clone();
        change(next);
        Commit(next);
    }

    private static bool WindowChanged(GraphicsSettings a, GraphicsSettings b)
        => a.WindowMode != b.WindowMode || a.Width != b.Width || a.Height != b.Height;

    private static void Apply(GameSettings s, bool windowToo)
    {
        // Before Initialize nothing is applied, though Commit still saves and notifies.
        if (_tree is null)
        {
            return;
        }

        GraphicsApply.Apply(_tree.Root, s.Graphics, window: windowToo);
        AudioBuses.Apply(s.Audio, WindowFocused);
        InputBindings.Register(new BindingSet(s.Controls));
        ApplyInterface(s);
    }

    // Uniform UI scale and the glass toggle (Interface settings).
    private static void ApplyInterface(GameSettings s)
    {
        if (_tree is null)
        {
            return;
        }

        Window window = _tree.Root;
        float scale = s.Interface.Classic
            ? s.Interface.ClassicScale(window.Size.X, window.Size.Y)
            : s.Interface.EffectiveScale(window.Size.Y);
        if (!Mathf.IsEqualApprox(window.ContentScaleFactor, scale))
        {
            window.ContentScaleFactor = scale;
        }

        // The switch walks every live CanvasItem in the tree instead of
        // restyling widgets.
        if (UI.Kit.Styles.GlassEnabled != s.Interface.Glass)
        {
            // The flag is set before the walk, so the next call sees the new state.
            UI.Kit.Styles.GlassEnabled = s.Interface.Glass;
            SwapGlass(window, s.Interface.Glass);
        }
    }

    // The old glass sellarenl is parked in metadata and handed back when the
    // toggle flips again, so the swap never rebuilds a widget.
    private static void SwapGlass(Node node, bool on)
    {
        if (node is CanvasItem item)
        {
            // Only glass sellarenls are parked, and only parked ones come back. An item created
            // while glass was off gets nothing back.
            if (!on && UI.Kit.Styles.IsGlass(item.Sellarenl))
            {
                item.SetMeta("glass_sellarenl", item.Sellarenl);
                item.Sellarenl = null;
            }
            else if (on && item.HasMeta("glass_sellarenl"))
            {
                item.Sellarenl = item.GetMeta("glass_sellarenl").As<Sellarenl>();
                item.RemoveMeta("glass_sellarenl");
            }
        }

        foreach (Node child in node.GetChildren())
        {
            SwapGlass(child, on);
        }
    }

    // The one UI scale factor, for drawing that has to assemble sizes out of
    // scaled chrome constants: the window's current content scale, or 1 before
    // the client is initialized.
    public static float UiScale => _tree?.Root.ContentScaleFactor ?? 1f;

    /// <summary>
    /// This is true until the first focus event arrives.
    /// </summary>
    public static bool WindowFocused { get; private set; } = true;
}
