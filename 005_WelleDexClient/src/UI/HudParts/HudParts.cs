/*
 * Three HUD widgets built on Godot containers: a stacking toast column, a fading area-title banner
 * and a row of menu icon buttons. Toasts publishes itself through a static Instance. Its Show
 * builds a panel, drops any older toast with the same title and body, caps the column, and runs a
 * fade-in, hold and fade-out tween that ends by freeing the panel. AreaTitle creates its labels in
 * _Ready, so Show only works after the node is ready; each Show restarts the fade. HudMenu turns
 * Entries into buttons once, in _Ready, and Attention recolors them by label.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.HudParts;

/// <summary>
/// Notification toasts stacking in a column; repeats replace each other.
/// </summary>
public partial class Toasts : VBoxContainer
{
    /// <summary>
    /// Assigned in _Ready, so the Toasts node that became ready most recently wins.
    /// </summary>
    public static Toasts? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        AddThemeConstantOverride("separation", 8);
        MouseFilter = MouseFilterEnum.Ignore;
        Alignment = AlignmentMode.Begin;
    }

    public override void _ExitTree()
    {
        // This guard keeps an older node that leaves the tree from clearing the reference to a
        // newer one.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Show(string title, string body = "", string icon = "book",
                     Color? accent = null, double seconds = 4.0)
    {
        foreach (var child in GetChildren().OfType<Control>())
        {
            if (child.GetMeta("key", "").AsString() == title + body)
            {
                // Removing the child right away, not only queueing it, keeps it out of the child
                // count that the cap below checks.
                RemoveChild(child);
                child.QueueFree();
            }
        }

        Color ac = accent ?? Palette.Accent;
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        panel.SetMeta("key", title + body);
        var style = Styles.Hud(radius: 10, pad: 8);
        { var c = ac; c.A = 0.55f; style.BorderColor = c; }
        style.BorderWidthLeft = 3;
        Ui.Glass(panel, style, 0.84f);
        var hbox = Ui.HBox(12);
        panel.AddChild(hbox);
        hbox.AddChild(Icons.Rect(icon, 22, ac));
        var col = Ui.VBox(1);
        hbox.AddChild(col);
        col.AddChild(Ui.Text(title, Ui.TextStyle.Strong, Palette.Text, 14));
        if (body.Length > 0)
        {
            var label = Ui.Text(body, Ui.TextStyle.Small, Palette.TextSecondary, 13);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // The width grows 6.5 px per character, clamped to 180..360: 10 characters give 65,
            // raised to 180; 40 give 260; 100 give 650, cut to 360.
            label.CustomMinimumSize = new Vector2(Math.Min(360, Math.Max(180, body.Length * 6.5f)), 0);
            col.AddChild(label);
        }
        AddChild(panel);

        // Cap the stack: keep at most 4 visible.
        while (GetChildCount() > 4)
        {
            // New panels are appended, so index 0 is always the oldest toast.
            var oldest = GetChild(0);
            RemoveChild(oldest);
            oldest.QueueFree();
        }

        // The panel starts transparent so the tween fades it in. Its visible life is 0.18 +
        // seconds + 0.5, which is 4.68 s by default.
        panel.Modulate = panel.Modulate with { A = 0 };
        var tween = panel.CreateTween();
        tween.TweenProperty(panel, "modulate:a", 1.0f, 0.18).SetEase(Tween.EaseType.Out);
        tween.TweenInterval(seconds);
        tween.TweenProperty(panel, "modulate:a", 0.0f, 0.5);
        tween.TweenCallback(Callable.From(() => panel.QueueFree()));
    }
}

/// <summary>
/// The area-title banner: large title over a hairline rule with an optional
/// subtitle; fades in, holds, then fades out.
/// </summary>
public partial class AreaTitle : VBoxContainer
{
    private Label? _title;
    private Label? _sub;
    private Tween? _tween;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 6);
        Alignment = AlignmentMode.Center;
        // Show dereferences these labels with "!", so calling it before _Ready throws.
        _title = Ui.Overlay("", 44, Palette.AccentBright, Fonts.DisplayBold);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_title);
        AddChild(new Divider { Color = Palette.Accent,
                               CustomMinimumSize = new Vector2(420, 1),
                               SizeFlagsHorizontal = SizeFlags.ShrinkCenter });
        _sub = Ui.Overlay("", 15, Palette.TextSecondary, Fonts.UiMedium);
        _sub.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_sub);
        // The banner stays invisible until Show runs.
        Modulate = Modulate with { A = 0 };
    }

    public void Show(string title, string subtitle)
    {
        // An empty title leaves the banner untouched, including any fade already running.
        if (title.Length == 0)
        {
            return;
        }
        _title!.Text = title;
        // The size shrinks with title length, clamped to 24..44: up to 28 characters gives 44; 44
        // characters gives 28; 60 characters gives 20, raised to 24.
        _title.AddThemeFontSizeOverride("font_size",
            System.Math.Clamp((int)(1232f / System.Math.Max(28, title.Length)), 24, 44));
        _sub!.Text = subtitle.ToUpperInvariant();
        _sub.Visible = subtitle.Length > 0;
        // Killing the old tween stops an earlier sequence from fading out the new title partway
        // through.
        _tween?.Kill();
        Modulate = Modulate with { A = 0 };
        _tween = CreateTween();
        // A 0.4 s delay, a 0.7 s fade-in, a 2.4 s hold and a 1.2 s fade-out make 4.7 s in total.
        _tween.TweenInterval(0.4);
        _tween.TweenProperty(this, "modulate:a", 1.0f, 0.7).SetEase(Tween.EaseType.Out);
        _tween.TweenInterval(2.4);
        _tween.TweenProperty(this, "modulate:a", 0.0f, 1.2).SetEase(Tween.EaseType.In);
    }
}

/// <summary>A row of menu icon buttons on a glass panel, each with a key badge.</summary>
public partial class HudMenu : PanelContainer
{
    /// <summary>Menu entries: (icon, label, key, action). Set before _Ready.</summary>
    public readonly System.Collections.Generic.List<(string Icon, string Label, string Key, System.Action Action)> Entries = new();
    /// <summary>
    /// Keyed by entry label, so a duplicate label overwrites the earlier button and Attention
    /// reaches only the last one.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, IconButton> _buttons = new();

    public override void _Ready()
    {
        Ui.Glass(this, Styles.Hud(radius: 5, pad: 10), 0.84f);
        var row = Ui.HBox(2);
        AddChild(row);
        // Entries is read only here; entries added after _Ready get no button.
        foreach (var (icon, label, key, action) in Entries)
        {
            var btn = IconButton.Create(icon, label + "  (" + key + ")", 42, 24, action);
            _buttons[label] = btn;
            var wrap = new Control { CustomMinimumSize = new Vector2(42, 42) };
            wrap.AddChild(btn);
            var badge = KeyCap.Create(key, 9);
            // Inside the 42x42 wrapper, this offset puts the badge at the bottom-right corner over
            // the button.
            badge.Position = new Vector2(27, 27);
            wrap.AddChild(badge);
            row.AddChild(wrap);
        }
    }

    /// <summary>Recolor a button to signal attention.</summary>
    public void Attention(string name, bool on)
    {
        // Names with no matching button are ignored.
        if (_buttons.TryGetValue(name, out var btn))
        {
            btn.AddThemeColorOverride("icon_normal_color", on ? Palette.AccentBright : Palette.TextSecondary);
        }
    }
}
