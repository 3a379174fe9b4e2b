/*
 * Builds the options screen as a sidebar of page tabs beside a scrolling column of setting rows,
 * over a footer with reset, status, revert and apply. Two settings objects are held: _saved, the
 * last applied state, and _work, which every row edits through a setter lambda. Each edit runs
 * Changed, which normalizes _work and passes a clone of it to Settings.Preview, and only Apply
 * hands it to Settings.Commit. Pages are rebuilt from _work whenever a change affects other rows,
 * so each row's shown value is read back from _work. On the controls page, clicking a key button
 * enters a capture state that _Input ends on the next key press, Escape, Backspace or Delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

// The game's options, reachable from the main menu or in game. Each page (graphics,
// audio, controls, interface, gameplay, credits) opens to the right of the sidebar.
// Changes preview live where they can; nothing is saved until Apply.
public partial class OptionsView : VBoxContainer
{
    /// <summary>
    /// Keys for the rail tabs, _tabs and the switches in Rebuild and ResetPage; Credits has no
    /// settings and so no reset.
    /// </summary>
    public enum Page { Graphics, Audio, Controls, Interface, Gameplay, Credits }

    // Fires when the window is closed with no unapplied changes (Escape with some ask).
    public Action Done;

    /// <summary>
    /// Rail entries in display order: each page with its tab text and the icon name passed to
    /// Icons.Get. _Ready makes one toggle button per entry.
    /// </summary>
    private static readonly (Page Page, string Label, string Icon)[] Pages =
    [
        (Page.Graphics, "Graphics", "display"), (Page.Audio, "Audio", "sound"),
        (Page.Controls, "Controls", "keyboard"), (Page.Interface, "Interface", "eye"),
        (Page.Gameplay, "Gameplay", "dice"), (Page.Credits, "Credits", "book"),
    ];

    /// <summary>
    /// Hint text for the difficulty choice on the gameplay page.
    /// </summary>
    private const string DifficultyNote = "Single player. Easy: enemies' weapons hit you for less, yours hit harder, no critical hits on you. Normal: no critical hits on you. Hardcore: full rules; your area spells can hurt your companions. Very Difficult: enemies' weapons hit harder.";

    /// <summary>
    /// Filled once in _Ready; Show presses the page's tab through it, so the rail follows pages
    /// opened from code as well as from clicks.
    /// </summary>
    private readonly Dictionary<Page, Button> _tabs = [];
    /// <summary>
    /// The page that Rebuild draws and ResetPage resets.
    /// </summary>
    private Page _page;
    /// <summary>
    /// Cleared and refilled by every Rebuild; Section and Row append to it, so the builders must
    /// run in display order.
    /// </summary>
    private VBoxContainer _content;
    private ScrollContainer _scroll;
    private Label _status;
    /// <summary>
    /// Disabled by UpdateDirty whenever _work matches _saved.
    /// </summary>
    private Button _apply;
    /// <summary>
    /// Hidden on the credits page, which has nothing to reset.
    /// </summary>
    private Button _reset;
    /// <summary>The Interface page's button that previews the other style; null until that page is built.</summary>
    public Button? PreviewButton { get; private set; }
    private Control _footer;

    /// <summary>
    /// Last applied settings; Dirty compares against it and Revert restores from it.
    /// </summary>
    private GameSettings _saved;
    /// <summary>
    /// The settings the rows edit. Row setters capture sections of _work (such as _work.Graphics)
    /// when the page is built, so any code that replaces those sections (Revert, ResetPage) has to
    /// rebuild the page afterwards or later edits would go to the old section.
    /// </summary>
    private GameSettings _work;
    // While capturing a rebind: the action id, the slot and its button.
    private (string Action, int Slot, Button Button)? _capture;

    public override void _Ready()
    {
        // Both start from Settings.Current; _saved stays the comparison point for Dirty while the
        // rows edit _work.
        _saved = Settings.Current.Clone();
        _work = Settings.Current.Clone();

        AddThemeConstantOverride("separation", 0);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var body = Ui.HBox(16);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(body);

        var rail = Ui.VBox(4);
        rail.CustomMinimumSize = new Vector2(160, 0);
        body.AddChild(rail);
        // A shared ButtonGroup makes the toggle tabs exclusive, so pressing one releases the one
        // pressed before.
        var group = new ButtonGroup();
        foreach (var (page, label, icon) in Pages)
        {
            var button = RailButton(label, icon, group);
            // Each lambda captures its own page from the deconstructed loop variable.
            button.Pressed += () => Show(page);
            rail.AddChild(button);
            _tabs[page] = button;
        }

        body.AddChild(new VSeparator());

        // Horizontal scrolling is off so rows take the container's width and hint labels wrap
        // instead of widening the page.
        _scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        body.AddChild(_scroll);
        _content = Ui.VBox(8);
        _content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var pad = Ui.Pad(_content, 0, 0, 16, 16);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(pad);

        // The bar at the bottom: reset this page, status, revert, apply. Space above
        // it separates it from the options and the working-area background.
        AddChild(new Control { CustomMinimumSize = new Vector2(0, 12) });
        AddChild(new Divider { Color = Palette.LineStrong, Fade = Divider.FadeMode.None, CustomMinimumSize = new Vector2(0, 1) });
        AddChild(new Control { CustomMinimumSize = new Vector2(0, 12) });
        var footer = Ui.HBox(8);
        _footer = footer;
        AddChild(footer);
        // The footer controls must exist before the Show and UpdateDirty calls at the end, which
        // read _reset, _status and _apply.
        _reset = Ui.Ghost("Reset page to defaults", ResetPage);
        _reset.Icon = Icons.Get("rest", 32);
        footer.AddChild(_reset);
        _status = Ui.Text("", Ui.TextStyle.Caption, Palette.TextMuted);
        _status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        _status.VerticalAlignment = VerticalAlignment.Center;
        footer.AddChild(_status);
        var revert = Ui.Button("Revert", Revert);
        revert.CustomMinimumSize = new Vector2(100, 38);
        footer.AddChild(revert);
        _apply = Ui.Primary("Apply", Apply);
        _apply.CustomMinimumSize = new Vector2(130, 38);
        footer.AddChild(_apply);

        // Opens on Graphics; UpdateDirty then sets Apply's state and the status, which start with
        // _work and _saved taken from the same settings.
        Show(Page.Graphics);
        UpdateDirty();
    }

    /// <summary>
    /// Styles a rail tab: transparent at rest, faint white on hover, and an accent tint with a
    /// 3-pixel accent left border while pressed. hover_pressed reuses the pressed box so hovering
    /// the open page's tab does not change its look, and focus borrows the hover box.
    /// </summary>
    private static Button RailButton(string label, string icon, ButtonGroup group)
    {
        var button = new Button
        {
            Text = label, ToggleMode = true, ButtonGroup = group, Alignment = HorizontalAlignment.Left,
            FocusMode = FocusModeEnum.All, Icon = Icons.Get(icon, 40), ExpandIcon = false,
            CustomMinimumSize = new Vector2(0, 44), ThemeTypeVariation = "GhostButton",
        };
        button.AddThemeConstantOverride("icon_max_width", 20);
        button.AddThemeConstantOverride("h_separation", 12);
        button.AddThemeFontSizeOverride("font_size", 17);
        button.AddThemeFontOverride("font", Fonts.UiMedium);
        var normal = Styles.Box(Colors.Transparent, 6, null, 0, 14, 8);
        var hover = Styles.Box(new Color(1, 1, 1, 0.05f), 6, null, 0, 14, 8);
        var selected = Styles.Box(Palette.Accent with { A = 0.12f }, 6, null, 0, 14, 8);
        selected.BorderColor = Palette.Accent;
        selected.BorderWidthLeft = 3;
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", selected);
        button.AddThemeStyleboxOverride("hover_pressed", selected);
        button.AddThemeStyleboxOverride("focus", hover);
        button.AddThemeColorOverride("font_color", Palette.TextSecondary);
        button.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
        button.AddThemeColorOverride("font_hover_pressed_color", Palette.AccentBright);
        button.AddThemeColorOverride("icon_normal_color", Palette.TextMuted);
        button.AddThemeColorOverride("icon_pressed_color", Palette.Accent);
        button.AddThemeColorOverride("icon_hover_pressed_color", Palette.Accent);
        return button;
    }

    /// <summary>
    /// Switches page: any pending key capture is dropped, the page's tab is pressed (the
    /// ButtonGroup releases the others) and the content is rebuilt scrolled to the top.
    /// </summary>
    public void Show(Page page)
    {
        _page = page;
        _capture = null;
        _tabs[page].ButtonPressed = true;
        Rebuild();
    }

    /// <summary>
    /// Public read of the page now shown.
    /// </summary>
    public Page Current => _page;

    /// <summary>
    /// Replaces the content with the current page's rows, all read from _work. keepScroll is used
    /// after edits so the page does not jump; a plain rebuild starts at the top.
    /// </summary>
    private void Rebuild(bool keepScroll = false)
    {
        var scroll = _scroll.ScrollVertical;
        FrontEndUi.Clear(_content);
        _reset.Visible = _page is not Page.Credits;
        switch (_page)
        {
            case Page.Graphics: BuildGraphics(); break;
            case Page.Audio: BuildAudio(); break;
            case Page.Controls: BuildControls(); break;
            case Page.Interface: BuildInterface(); break;
            case Page.Gameplay: BuildGameplay(); break;
            case Page.Credits:
                _content.AddChild(new CreditsView { CustomMinimumSize = new Vector2(0, 520) });
                break;
        }
        // The old offset is restored deferred, after the new children are laid out; set at once it
        // could be held to the scroll range of content not yet measured.
        if (keepScroll) Callable.From(() => _scroll.ScrollVertical = scroll).CallDeferred();
        else _scroll.ScrollVertical = 0;
    }

    // ------------------------------------------------------------------ changes

    private void Changed(bool rebuild = false)
    {
        // Common end of every edit: normalize _work, preview a clone of it live, then refresh
        // Apply and the status. With rebuild, the redraw is deferred because Changed runs inside a
        // signal of a control that Rebuild would free; deferring lets that handler finish first.
        _work.Normalize();
        Settings.Preview(_work.Clone());
        UpdateDirty();
        if (rebuild) Callable.From(() => Rebuild(keepScroll: true)).CallDeferred();
    }

    /// <summary>
    /// Compares the serialized forms of _work and _saved, so an edit later undone by hand, like a
    /// slider dragged away and back, no longer counts as a change.
    /// </summary>
    private bool Dirty => _work.ToJson() != _saved.ToJson();

    private void UpdateDirty()
    {
        _apply.Disabled = !Dirty;
        // Only overwrites the status when it is empty or shows one of the two messages this method
        // manages, so messages such as a reset or a key move stay until replaced; the colour is
        // still updated. Example: after Apply it reads "Settings saved"; the next edit matches
        // that prefix and it becomes "Unapplied changes".
        if (_status.Text.StartsWith("Unapplied") || _status.Text.Length == 0 || _status.Text.StartsWith("Settings saved"))
        {
            _status.Text = Dirty ? "Unapplied changes" : "";
        }
        _status.AddThemeColorOverride("font_color", Dirty ? Palette.Warning : Palette.TextMuted);
    }

    /// <summary>
    /// Shows a message that UpdateDirty leaves in place, in TextSecondary unless a colour is given.
    /// </summary>
    private void Status(string text, Color? color = null)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", color ?? Palette.TextSecondary);
    }

    /// <summary>
    /// Commits a clone of _work and makes _saved a clone of it too, so Dirty turns false. The
    /// status is set after UpdateDirty so "Settings saved" is what remains shown.
    /// </summary>
    public void Apply()
    {
        Settings.Commit(_work.Clone());
        _saved = _work.Clone();
        UpdateDirty();
        Status("Settings saved", Palette.Success);
    }

    /// <summary>
    /// Drops all edits: _work becomes a clone of _saved and a clone of _saved is previewed, so the
    /// live look matches the applied settings again; the rebuild rebinds the rows to the new _work.
    /// </summary>
    private void Revert()
    {
        _work = _saved.Clone();
        Settings.Preview(_saved.Clone());
        _capture = null;
        Rebuild();
        UpdateDirty();
    }

    /// <summary>
    /// Replaces only the current page's section of _work with the same section of a new
    /// GameSettings. There is no Credits case, and the reset button is hidden on that page.
    /// </summary>
    private void ResetPage()
    {
        var defaults = new GameSettings();
        switch (_page)
        {
            case Page.Graphics: _work.Graphics = defaults.Graphics; break;
            case Page.Audio: _work.Audio = defaults.Audio; break;
            case Page.Controls: _work.Controls = defaults.Controls; break;
            case Page.Interface: _work.Interface = defaults.Interface; break;
            case Page.Gameplay: _work.Gameplay = defaults.Gameplay; break;
        }
        _capture = null;
        // The rebuild binds the rows to the new section; the status is set afterwards so the reset
        // message is the one shown, and UpdateDirty keeps it.
        Changed(rebuild: true);
        Status($"{_page} reset to defaults");
    }

    // Escape: back out of capture first; then if something is unsaved, ask.
    public void RequestClose()
    {
        // A pending capture is cancelled first, and the view stays open.
        if (_capture is not null)
        {
            EndCapture();
            return;
        }
        if (!Dirty)
        {
            Done?.Invoke();
            return;
        }
        // With changes pending, a dialog offers Apply or Discard; both paths end by invoking Done,
        // so the view closes either way.
        Kit.Dialogs.Confirm(GetTree().Root, "Apply changes?", "Some options were changed but not applied.", "Apply", () => { Apply(); Done?.Invoke(); }, false, "Discard", () => { Revert(); Done?.Invoke(); });
    }

    // ------------------------------------------------------------------ building blocks

    // A labelled section divider (display, volume, movement, ...).
    private Control Section(string title)
    {
        var section = Ui.Section(title);
        // A 14-pixel gap goes above each section except one that starts an empty page; on the
        // controls page the hint note comes first, so even the first section gets the gap.
        _content.AddChild(new Control { CustomMinimumSize = new Vector2(0, _content.GetChildCount() == 0 ? 0 : 14) });
        _content.AddChild(section);
        return section;
    }

    // A setting row: the label with a hint line beneath it, the control at the end
    // of the row. Hovering the row highlights it.
    private Control Row(string label, string hint, Control control)
    {
        var row = new PanelContainer();
        var normal = Styles.Box(Colors.Transparent, 6, null, 0, 12, 7);
        var hover = Styles.Box(new Color(1, 1, 1, 0.035f), 6, null, 0, 12, 7);
        row.AddThemeStyleboxOverride("panel", normal);
        row.MouseEntered += () => row.AddThemeStyleboxOverride("panel", hover);
        row.MouseExited += () => row.AddThemeStyleboxOverride("panel", normal);

        var body = Ui.HBox(16);
        row.AddChild(body);
        var text = Ui.VBox(1);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The text column ignores the mouse, leaving hover tracking to the row panel.
        text.MouseFilter = MouseFilterEnum.Ignore;
        text.AddChild(Ui.Text(label, Ui.TextStyle.Body));
        // A null hint adds no caption line; several rows pass null.
        if (hint is not null)
        {
            var h = Ui.Text(hint, Ui.TextStyle.Caption, Palette.TextMuted);
            h.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            text.AddChild(h);
        }
        body.AddChild(text);
        // Gives the control at least 270 by 34 pixels while keeping any larger minimum it asked
        // for. Example: the key-binding group asks for 262 wide and is widened to 270.
        control.CustomMinimumSize = new Vector2(Math.Max(control.CustomMinimumSize.X, 270), Math.Max(control.CustomMinimumSize.Y, 34));
        control.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(control);
        _content.AddChild(row);
        return row;
    }

    private Control Toggle(string label, string hint, bool value, Action<bool> set)
    {
        var wrap = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        // The On/Off text follows the state; each flip calls the setter and then Changed, and a
        // toggle never rebuilds the page.
        var toggle = new CheckButton { ButtonPressed = value, FocusMode = FocusModeEnum.All, Text = value ? "On" : "Off" };
        toggle.AddThemeColorOverride("font_color", Palette.TextSecondary);
        toggle.AddThemeColorOverride("font_pressed_color", Palette.AccentBright);
        toggle.Toggled += on => { toggle.Text = on ? "On" : "Off"; set(on); Changed(); };
        wrap.AddChild(toggle);
        return Row(label, hint, wrap);
    }

    private Control Slider(string label, string hint, float value, float min, float max, float step, Func<float, string> format, Action<float> set)
    {
        var row = Ui.HBox(12);
        var slider = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, FocusMode = FocusModeEnum.All };
        var number = Ui.Text(format(value), Ui.TextStyle.Strong, Palette.Text, 14);
        number.CustomMinimumSize = new Vector2(56, 0);
        number.HorizontalAlignment = HorizontalAlignment.Right;
        // ValueChanged fires for each step while dragging, so every step updates the number,
        // writes the setter and previews live. Example: render scale runs 0.5 to 2 in 0.05 steps,
        // and 0.85 shows as 85%.
        slider.ValueChanged += v => { number.Text = format((float)v); set((float)v); Changed(); };
        row.AddChild(slider);
        row.AddChild(number);
        return Row(label, hint, row);
    }

    private Control Choice<T>(string label, string hint, IReadOnlyList<(T Value, string Label)> options, T current, Action<T> set, bool rebuild = false, bool enabled = true)
    {
        // Index of the current value, or 0 when it is not among the options: the first label then
        // shows but set is not called, so _work keeps the unlisted value until the player steps.
        // Example: a saved window size missing from the list shows as the default entry.
        var index = Math.Max(0, options.ToList().FindIndex(o => EqualityComparer<T>.Default.Equals(o.Value, current)));
        var row = Ui.HBox(4);
        IconButton prev = IconButton.Create("arrows", "Previous", 34, 14), next = IconButton.Create("arrows", "Next", 34, 14);
        prev.Icon = GameTheme.Svg("<svg xmlns='http://www.w3.org/2000/svg' width='14' height='14'><path d='M9 2L4 7l5 5' stroke='#ffffff' stroke-width='2' fill='none' stroke-linecap='round' stroke-linejoin='round'/></svg>", 14);
        next.Icon = GameTheme.Svg("<svg xmlns='http://www.w3.org/2000/svg' width='14' height='14'><path d='M5 2l5 5-5 5' stroke='#ffffff' stroke-width='2' fill='none' stroke-linecap='round' stroke-linejoin='round'/></svg>", 14);
        // A fixed box holds the value, so it can't reshape the row when it changes. The
        // whole plate is the control: clicking it cycles on, right click backs up.
        var frame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        frame.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0, 0, 0, 0.3f), 6, Palette.Line, 1, 10, 6));
        var v = Ui.Text(options[index].Label, Ui.TextStyle.Strong, enabled ? Palette.Text : Palette.TextMuted, 14);
        v.HorizontalAlignment = HorizontalAlignment.Center;
        frame.AddChild(v);
        // One pip per value in a row, lit on the current one (for up to twelve values).
        HBoxContainer pips = new() { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        pips.AddThemeConstantOverride("separation", 3);
        var stack = Ui.VBox(3);
        stack.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        stack.AddChild(frame);
        // Past twelve options no pips are added, and the loop in Step then finds no children;
        // above eight they narrow from 14 to 8 pixels wide.
        if (options.Count <= 12)
        {
            for (int i = 0; i < options.Count; i++)
            {
                pips.AddChild(new ColorRect { CustomMinimumSize = new Vector2(options.Count > 8 ? 8 : 14, 2), Color = i == index ? Palette.Accent : Palette.LineStrong, MouseFilter = MouseFilterEnum.Ignore });
            }
            stack.AddChild(pips);
        }
        void Step(int d)
        {
            // A disabled choice ignores clicks on the plate as well as the disabled arrow buttons.
            if (!enabled) return;
            // Wraps both ways: with 3 options at index 0, stepping -1 gives (0 - 1 + 3) % 3 = 2.
            index = (index + d + options.Count) % options.Count;
            v.Text = options[index].Label;
            for (int i = 0; i < pips.GetChildCount(); i++)
            {
                ((ColorRect)pips.GetChild(i)).Color = i == index ? Palette.Accent : Palette.LineStrong;
            }
            set(options[index].Value);
            // rebuild is passed for choices that change what other rows show.
            Changed(rebuild);
        }
        prev.Pressed += () => Step(-1);
        next.Pressed += () => Step(1);
        prev.Disabled = next.Disabled = !enabled;
        // Reacts to mouse presses, not releases; left steps forward and right steps back.
        frame.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.Pressed)
            {
                if (mb.ButtonIndex == MouseButton.Left) Step(1);
                else if (mb.ButtonIndex == MouseButton.Right) Step(-1);
            }
        };
        frame.MouseDefaultCursorShape = CursorShape.PointingHand;
        row.AddChild(prev);
        row.AddChild(stack);
        row.AddChild(next);
        return Row(label, hint, row);
    }

    /// <summary>
    /// Returns its arguments as an array so option lists can be written inline, with T inferred
    /// from the items.
    /// </summary>
    private static (T, string)[] Enum<T>(params (T, string)[] items) => items;

    // ------------------------------------------------------------------ the pages

    private void BuildGraphics()
    {
        // g is the Graphics section of _work when the page is built; every setter below writes
        // into it.
        var g = _work.Graphics;

        Section("Display");
        // Window mode rebuilds because the window size row's hint and enabled state depend on it.
        Choice("Window mode", "Borderless fills the screen and switches instantly; fullscreen takes the display exclusively.",
            Enum((WindowMode.Windowed, "Windowed"), (WindowMode.Borderless, "Borderless"), (WindowMode.Fullscreen, "Fullscreen")),
            g.WindowMode, v => g.WindowMode = v, rebuild: true);
        // The list starts with a (0, 0) entry labelled as the default, then the sizes
        // GraphicsApply.Resolutions reports; the current size is matched as a (Width, Height)
        // tuple.
        var resolutions = GraphicsApply.Resolutions().Select(r => ((r.X, r.Y), $"{r.X} × {r.Y}")).ToList();
        resolutions.Insert(0, ((0, 0), "Default (1600 × 900)"));
        // In windowed mode the size row has no hint and is enabled; otherwise it is greyed out and
        // its hint says why.
        Choice("Window size", g.WindowMode == WindowMode.Windowed ? null : "Only used in windowed mode; borderless and fullscreen use the screen's resolution.",
            resolutions, (g.Width, g.Height), v => { g.Width = v.Item1; g.Height = v.Item2; }, enabled: g.WindowMode == WindowMode.Windowed);
        Toggle("Vertical sync", "Waits for the display's refresh: no tearing, slightly more input latency.", g.VSync, v => g.VSync = v);
        // A cap of 0 is labelled Unlimited.
        Choice("Frame rate limit", null, GraphicsSettings.FrameCaps.Select(c => (c, c == 0 ? "Unlimited" : $"{c} fps")).ToList(), g.FrameCap, v => g.FrameCap = v);

        Section("Quality");
        var preset = PresetOf(g);
        // Picking a preset applies it and rebuilds so the rows below show its values. Picking
        // Custom (-1) changes nothing; the rebuild recomputes PresetOf, so if the settings still
        // match, say, High, the row snaps back to High.
        Choice("Quality preset", "Sets the options below; change any of them afterwards.", Enum((-1, "Custom"), (0, "Low"), (1, "Medium"), (2, "High"), (3, "Ultra")),
            preset, v => { if (v >= 0) g.ApplyPreset(v); }, rebuild: true);
        Slider("Render scale", "3D resolution relative to the window. Below 100% is faster; above sharpens (supersampling).", g.RenderScale, 0.5f, 2f, 0.05f, v => $"{v * 100:0}%", v => g.RenderScale = v);
        Choice("Upscaling", "How a reduced render scale is brought back up to the window.",
            Enum((Upscaler.Bilinear, "Bilinear"), (Upscaler.Fsr1, "AMD FSR 1"), (Upscaler.Fsr2, "AMD FSR 2")), g.Upscaler, v => g.Upscaler = v);
        Slider("Sharpening", "For FSR upscaling (0 is sharpest).", g.Sharpness, 0f, 2f, 0.1f, v => v.ToString("0.0"), v => g.Sharpness = v);
        Choice("Multisample antialiasing", "Smooths geometry edges (MSAA).", Enum((Msaa.Off, "Off"), (Msaa.X2, "2×"), (Msaa.X4, "4×"), (Msaa.X8, "8×")), g.Msaa, v => g.Msaa = v);
        Choice("Post-process antialiasing", "Also smooths texture edges (foliage, fences). TAA is temporal.",
            Enum((PostAntiAlias.Off, "Off"), (PostAntiAlias.Fxaa, "FXAA"), (PostAntiAlias.Smaa, "SMAA"), (PostAntiAlias.Taa, "TAA")), g.PostAntiAlias, v => g.PostAntiAlias = v);
        Choice("Shadows", null, Enum((ShadowQuality.Off, "Off"), (ShadowQuality.Low, "Low"), (ShadowQuality.Medium, "Medium"), (ShadowQuality.High, "High"), (ShadowQuality.Ultra, "Ultra")), g.Shadows, v => g.Shadows = v);
        Choice("Texture filtering", "Keeps ground textures sharp at shallow angles.", Enum((TextureFiltering.Bilinear, "Bilinear"), (TextureFiltering.Aniso2, "Anisotropic 2×"), (TextureFiltering.Aniso4, "Anisotropic 4×"), (TextureFiltering.Aniso8, "Anisotropic 8×"), (TextureFiltering.Aniso16, "Anisotropic 16×")), g.TextureFiltering, v => g.TextureFiltering = v);
        Toggle("Ambient occlusion", "Soft contact shadows in corners and under objects (SSAO).", g.Ssao, v => g.Ssao = v);
        Toggle("Bloom", "A soft glow around bright lights and spell effects.", g.Glow, v => g.Glow = v);
        Toggle("See-through walls", "Cut a hole through walls and roofs that hide you from the camera (the original's keyholing).", g.Keyholing, v => g.Keyholing = v);

        Section("Picture");
        Slider("Brightness", null, g.Brightness, 0.5f, 1.5f, 0.05f, v => $"{v * 100:0}%", v => g.Brightness = v);
        Slider("Gamma", "Raise it if dark areas look black; 2.2 is neutral.", g.Gamma, 1.6f, 2.8f, 0.05f, v => v.ToString("0.00"), v => g.Gamma = v);
    }

    private static int PresetOf(GraphicsSettings g)
    {
        // Returns the first of presets 0 to 3 whose shadows, MSAA, post-process antialiasing,
        // SSAO, glow, texture filtering and render scale (within 0.01) match g. Fields such as
        // vsync, upscaler or brightness are not compared. No match gives -1, shown as Custom.
        for (int p = 0; p <= 3; p++)
        {
            var probe = new GraphicsSettings();
            probe.ApplyPreset(p);
            if (probe.Shadows == g.Shadows && probe.Msaa == g.Msaa && probe.PostAntiAlias == g.PostAntiAlias &&
                probe.Ssao == g.Ssao && probe.Glow == g.Glow && probe.TextureFiltering == g.TextureFiltering &&
                Math.Abs(probe.RenderScale - g.RenderScale) < 0.01f) return p;
        }
        return -1;
    }

    private void BuildAudio()
    {
        var a = _work.Audio;
        Section("Volume");
        // One volume slider per bus, 0 to 1 in steps of 0.01 shown as a percent; buses not named
        // in the switch get no hint line.
        foreach (var (bus, label) in AudioSettings.Buses)
        {
            string hint = bus switch
            {
                "Ambient" => "Area ambience, placed sounds and weather.",
                "Effects" => "Combat, spells and the world's sound effects.",
                "Voice" => "Spoken dialogue.",
                "Interface" => "Clicks and interface cues.",
                _ => null,
            };
            Slider(label, hint, a.Get(bus), 0, 1, 0.01f, v => $"{v * 100:0}%", v => a.Set(bus, v));
        }
        Section("Behaviour");
        // Range 0.1 to 1.9 in steps of 0.1, shown with one decimal.
        Slider("2D/3D bias", "Left favours interface and regional sounds; right favours sounds positioned in the world. Music is unchanged.", a.SpatialBias, 0.1f, 1.9f, 0.1f, v => $"{v:0.0}", v => a.SpatialBias = v);
        Toggle("Mute in the background", "Silences the game while another window has focus.", a.MuteWhenUnfocused, v => a.MuteWhenUnfocused = v);
    }

    private void BuildInterface()
    {
        var i = _work.Interface;
        Section("Layout");
        // This choice does not rebuild the page, unlike the preview button below.
        Choice("Interface style", "Classic is the original game's interface, drawn from its own art; Modern is WelleDex's redesigned one. Takes effect from the next menu or game.",
            new List<(string, string)> { ("classic", "Classic"), ("modern", "Modern") }, i.Style, v => i.Style = v);
        // Swaps to the other style at once and leaves the options open, so both looks can be
        // compared; Apply keeps the swap and Discard goes back.
        PreviewButton = Ui.Button(i.Classic ? "Preview Modern" : "Preview Classic", () =>
        {
            // Flips Style between the two values, then rebuilds so this button's label and the
            // choice above show the new style.
            i.Style = i.Classic ? "modern" : "classic";
            Changed(rebuild: true);
        });
        Row("Preview the other style", "Shows the other interface now, without closing the options.", PreviewButton);
        // Rounded percent of the automatic scale for the current window height, shown in the
        // Automatic entry. Example: AutoScale returning 0.85 gives 85.
        int auto = (int)MathF.Round(InterfaceSettings.AutoScale(GetTree().Root.Size.Y) * 100);
        // A stored scale of 0 means automatic. Scales are matched by exact float equality, so a
        // stored value not in this list also shows as Automatic.
        Choice("Interface scale", $"Automatic follows the window height (100% up to 1080 lines).", new[] { 0f, 0.75f, 0.85f, 1f, 1.1f, 1.25f, 1.5f, 1.75f, 2f }
            .Select(s => (s, s == 0 ? $"Automatic ({auto}%)" : $"{s * 100:0}%")).ToList(), i.UiScale, v => i.UiScale = v);
        Toggle("Frosted glass", "Panels blur what is behind them. Turn off on slower graphics cards.", i.Glass, v => i.Glass = v);
        // Order: the empty key as Default, the entries of MainMenu.Scenes, then module and none.
        var menuScenes = new List<(string, string)> { ("", "Default") };
        menuScenes.AddRange(MainMenu.Scenes.Select(s => (s.Key, s.Description)));
        menuScenes.Add(("module", "Your configured module"));
        menuScenes.Add(("none", "None (smoke and embers)"));
        Choice("Main menu scene", "The area seen behind the main menu (from the official campaign when installed).", menuScenes, i.MenuScene, v => i.MenuScene = v);

        Section("Information");
        Toggle("Show frame rate", "Frames per second and frame time in the top-right corner.", i.ShowFps, v => i.ShowFps = v);
        Toggle("Floating combat text", "Damage numbers and misses over creatures.", i.CombatText, v => i.CombatText = v);
        Choice("Text bubble mode", "Nameplates over creatures and hovered objects.", new List<(int, string)>
        {
            (0, "Off"), (1, "Text only"), (2, "Full (text, portrait, and bubble)"),
        }, i.TextBubbleMode, v => i.TextBubbleMode = v);
        // Besides storing the flag, the setter reinstalls the pointer at once, so the cursor
        // change is seen while the options are still open.
        Toggle("Original cursors", "The classic gauntlet cursors (and any a module's haks provide); off uses the modern set.", i.OriginalCursors, v => { i.OriginalCursors = v; WelleDex.Client.UI.HudParts.Cursors.InstallPointer(); });
        Toggle("Quickbar key labels", "Show each classic quickbar slot's key (F1 ...) over what it holds too; the original shows it only on empty slots.", i.QuickbarKeyLabels, v => i.QuickbarKeyLabels = v);
        // The slider gives floats; the setter truncates to int, which loses nothing as the step is
        // 1.
        Slider("Chat text size", null, i.ChatFontSize, 11, 24, 1, v => $"{v:0} px", v => i.ChatFontSize = (int)v);
        Toggle("High-resolution font", "Use the original serif face for classic chat, conversations and creature labels. Takes effect in the next game.", i.HighResolutionFont, v => i.HighResolutionFont = v);
        Slider("Overhead text size", "What creatures say and floating text over them.", i.OverheadTextSize, 11, 30, 1, v => $"{v:0} px", v => i.OverheadTextSize = (int)v);
    }

    private void BuildGameplay()
    {
        var g = _work.Gameplay;
        Section("Difficulty");
        // Difficulty is stored as 1 to 4.
        Choice("Game difficulty", DifficultyNote, new List<(int, string)> { (1, "Easy"), (2, "Normal"), (3, "D&D Hardcore Rules"), (4, "Very Difficult") }, g.Difficulty, v => g.Difficulty = v);
        Section("Camera");
        var cameraModeKey = InputBindings.KeyText("camera_mode");
        // The sentence about the switch key is added only when KeyText returns a non-empty name
        // for camera_mode.
        Choice("Camera mode", "Top down stays where you turn it; chase swings round behind you as you move; driving stays right behind you." + (cameraModeKey.Length > 0 ? $" {cameraModeKey} switches between them." : ""),
            new[] { CameraMode.TopDown, CameraMode.Chase, CameraMode.Driving }.Select(m => ((int)m, CameraModes.Name(m))).ToList(), g.CameraMode, v => g.CameraMode = v);
        Slider("Mouse sensitivity", "Turning the camera with the middle mouse button.", g.CameraSensitivity, 0.25f, 3f, 0.05f, v => $"{v:0.00}×", v => g.CameraSensitivity = v);
        Toggle("Invert vertical", "Moving the mouse up tilts the camera down.", g.InvertY, v => g.InvertY = v);
        Slider("Keyboard turn speed", null, g.CameraKeySpeed, 0.25f, 3f, 0.05f, v => $"{v:0.00}×", v => g.CameraKeySpeed = v);
        Section("Movement");
        Toggle("Always walk", "Walk by default; hold the walk key to run.", g.AlwaysWalk, v => g.AlwaysWalk = v);
        Toggle("Camera collision", "Pull the camera in front of walls (only with see-through walls off; off in the original).", g.CameraCollision, v => g.CameraCollision = v);
        Section("Single player");
        Toggle("Pause in menus", "The game stops while the game menu or options are open.", g.PauseInMenus, v => g.PauseInMenus = v);
        Toggle("Pause in the background", "The game stops while another window has focus.", g.PauseOnFocusLoss, v => g.PauseOnFocusLoss = v);
        Section("Loading screens");
        Toggle("Show hints", "Gameplay hints while areas load.", g.LoadingHints, v => g.LoadingHints = v);
    }

    private void BuildControls()
    {
        // A fresh BindingSet is made over _work.Controls on each build, and conflicts are found
        // once for the whole page.
        var set = new BindingSet(_work.Controls);
        var note = Ui.HBox(12);
        var hintLabel = Ui.Text("Click a key to change it, then press the new key. Esc cancels, Backspace clears. A key taken from another action is moved here.", Ui.TextStyle.Caption, Palette.TextMuted);
        hintLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hintLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        note.AddChild(hintLabel);
        _content.AddChild(note);

        var conflicts = set.Conflicts();
        foreach (var category in ActionCatalog.Categories)
        {
            Section(category);
            var header = Ui.HBox(8);
            header.AddChild(Ui.Spacer());
            // Column headings 108 pixels wide to line up with the key buttons, then a 34-pixel
            // blank over the reset column.
            foreach (var slot in new[] { "Primary", "Alternate" })
            {
                var tag = Ui.Text(slot.ToUpperInvariant(), Ui.TextStyle.Caption, Palette.TextMuted);
                tag.HorizontalAlignment = HorizontalAlignment.Center;
                tag.CustomMinimumSize = new Vector2(108, 0);
                header.AddChild(tag);
            }
            header.AddChild(new Control { CustomMinimumSize = new Vector2(34, 0) });
            _content.AddChild(Ui.Pad(header, 12, 0, 12, 0));

            foreach (var action in ActionCatalog.All.Where(a => a.Category == category))
            {
                var bindings = Ui.HBox(8);
                for (int slot = 0; slot < 2; slot++)
                {
                    // A slot is marked conflicting when its action is one side of a conflict and
                    // the key in that slot is the conflicting key, so the other slot of the same
                    // action stays normal.
                    bindings.AddChild(KeyButton(set, action, slot, conflicts.Any(c => (c.First == action.Id || c.Second == action.Id) && set.Get(action.Id, slot) == c.Bind)));
                }
                // Restores this action's defaults and rebuilds so labels, conflict marks and this
                // button update.
                var reset = IconButton.Create("rest", "Restore the default keys", 30, 14, () => { set.Reset(action.Id); Changed(rebuild: true); });
                // With default keys the button is invisible but keeps its space, so every row's
                // columns line up, and it is disabled so it can't be clicked unseen.
                reset.Modulate = set.IsCustom(action.Id) ? Colors.White : Colors.Transparent;
                reset.Disabled = !set.IsCustom(action.Id);
                bindings.AddChild(reset);
                bindings.CustomMinimumSize = new Vector2(262, 0);
                var row = Row(action.Label, null, bindings);
                // Fixed actions still show their keys; KeyButton disables the buttons and the
                // row's tooltip says why.
                if (!action.Rebindable)
                {
                    row.TooltipText = "This key is fixed.";
                }
            }
        }
    }

    private Button KeyButton(BindingSet set, ActionDef action, int slot, bool conflict)
    {
        var bind = set.Get(action.Id, slot);
        // An empty slot shows an em dash. The text colour is danger for a conflict, muted for an
        // empty slot, and normal otherwise.
        var b = new Button { Text = bind?.Display(InputBindings.KeyName) ?? "—", CustomMinimumSize = new Vector2(108, 32), FocusMode = FocusModeEnum.All, Disabled = !action.Rebindable, ClipText = true };
        b.AddThemeColorOverride("font_color", conflict ? Palette.Danger : bind is null ? Palette.TextMuted : Palette.Text);
        b.AddThemeFontOverride("font", Fonts.UiBold);
        b.AddThemeFontSizeOverride("font_size", 13);
        var plate = Styles.Box(new Color(0, 0, 0, 0.35f), 6, conflict ? Palette.Danger : Palette.LineStrong, 1, 8, 4);
        plate.BorderWidthBottom = 2;
        b.AddThemeStyleboxOverride("normal", plate);
        b.AddThemeStyleboxOverride("disabled", Styles.Box(new Color(0, 0, 0, 0.18f), 6, Palette.Line, 1, 8, 4));
        b.TooltipText = action.Rebindable ? $"{action.Label} ({(slot == 0 ? "primary" : "alternate")} key)" : "This key is fixed.";
        // Pressing starts capture; the next key is handled in _Input.
        b.Pressed += () => BeginCapture(action.Id, slot, b);
        return b;
    }

    private void BeginCapture(string action, int slot, Button b)
    {
        // Restore the previous capture's label first.
        if (_capture is { } previous)
        {
            // Reads the slot's current key from _work, so the label reflects any change made since
            // the page was built.
            var set = new BindingSet(_work.Controls);
            previous.Button.Text = set.Get(previous.Action, previous.Slot)?.Display(InputBindings.KeyName) ?? "—";
        }
        // Only one capture is held, and the new one replaces any previous. The button takes an
        // accent look and the status names the action waiting for a key.
        _capture = (action, slot, b);
        b.Text = "Press a key…";
        b.AddThemeColorOverride("font_color", Palette.AccentBright);
        b.AddThemeStyleboxOverride("normal", Styles.Box(Palette.Accent with { A = 0.15f }, 6, Palette.Accent, 1, 8, 4));
        b.AddThemeStyleboxOverride("hover", Styles.Box(Palette.Accent with { A = 0.15f }, 6, Palette.Accent, 1, 8, 4));
        Status($"Press a key for \"{ActionCatalog.Find(action)?.Label}\" (Esc cancels, Backspace clears)", Palette.AccentBright);
    }

    private void EndCapture()
    {
        // Clearing the status to empty lets UpdateDirty write "Unapplied changes" again if needed;
        // the keep-scroll rebuild restores every key button's normal text and style.
        _capture = null;
        Status("");
        UpdateDirty();
        Rebuild(keepScroll: true);
    }

    public override void _Input(InputEvent e)
    {
        // Acts only while capturing and while the view is visible in the tree; otherwise input
        // goes on as usual. _Input runs before GUI input, so captured keys don't also reach
        // focused controls.
        if (_capture is not { } capture || !IsVisibleInTree()) return;
        // Escape cancels; Backspace or Delete clears the binding.
        if (e is InputEventKey escape && escape.Pressed && !escape.Echo && escape.Keycode == Key.Escape
            && !escape.CtrlPressed && !escape.ShiftPressed)
        {
            // Marked handled so no later handler acts on the same Escape. Alt is not checked, so
            // Alt+Escape also cancels.
            GetViewport().SetInputAsHandled();
            EndCapture();
            return;
        }
        if (e is InputEventKey { Pressed: true, Echo: false } clear && clear.Keycode is Key.Backspace or Key.Delete
            && !clear.CtrlPressed && !clear.ShiftPressed && !clear.AltPressed)
        {
            GetViewport().SetInputAsHandled();
            // Assigning null empties the slot; the rebuild then shows it empty.
            new BindingSet(_work.Controls).Assign(capture.Action, capture.Slot, null);
            _capture = null;
            Changed(rebuild: true);
            Status("Key cleared");
            return;
        }
        // Held-key repeats are swallowed so they can neither bind nor pass through.
        if (e is InputEventKey { Echo: true })
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Non-key events that make no binding, such as mouse motion, are left unhandled so the
        // view still responds while waiting.
        var bind = InputBindings.FromEvent(e);
        if (bind is null)
        {
            // A key that gives no binding is still swallowed while capturing.
            if (e is InputEventKey) GetViewport().SetInputAsHandled();
            return;
        }
        GetViewport().SetInputAsHandled();
        var set = new BindingSet(_work.Controls);
        // Assign returns null for a reserved key, otherwise the ids of actions that lost this key
        // to the slot.
        var cleared = set.Assign(capture.Action, capture.Slot, bind);
        _capture = null;
        // Capture has ended either way, and the rebuild brings labels and conflict marks in line
        // with _work.
        if (cleared is null)
        {
            Changed(rebuild: true);
            Status($"{bind.Display(InputBindings.KeyName)} is reserved and can't be bound.", Palette.Warning);
            return;
        }
        Changed(rebuild: true);
        var label = ActionCatalog.Find(capture.Action)?.Label;
        // With no losers the message shows in the success colour; otherwise it names the actions
        // the key was taken from in warning colour, e.g. a key held by one other action reads
        // "<key> moved from <other action> to <this action>".
        Status(cleared.Count == 0
            ? $"{label}: {bind.Display(InputBindings.KeyName)}"
            : $"{bind.Display(InputBindings.KeyName)} moved from {string.Join(", ", cleared.Select(c => ActionCatalog.Find(c)?.Label))} to {label}",
            cleared.Count == 0 ? Palette.Success : Palette.Warning);
    }

    // True while waiting for a key to bind.
    public bool Capturing => _capture is not null;
}
