using System;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

// A main-menu/selection row: transparent until hovered, selected rows tint gold. Used for both the
// main menu (caption) and server/character/campaign rows. PRD: MainMenu + SelectionScreens.
public partial class MenuEntry : Button
{
    private Label _title = null!;
    private Label? _caption;
    private Control _inner = null!;
    private bool _active;

    public static MenuEntry Create(string title, string? caption = null, Action? pressed = null, int size = 24)
    {
        // Rows with a caption need 62 px for the second line; title-only rows need 50.
        var b = new MenuEntry { ThemeTypeVariation = "MenuRow", FocusMode = FocusModeEnum.All, CustomMinimumSize = new Vector2(0, caption != null ? 62 : 50) };
        var normal = Styles.Box(Colors.Transparent, 6, null, 0, 20, 8, 0, 0.45f);
        var hover = Styles.Box(new Color(1f, 0.92f, 0.75f, 0.06f), 6, null, 0, 20, 8, 0, 0.45f);
        var active = Styles.Box(new Color(0.83f, 0.65f, 0.34f, 0.13f), 6, null, 0, 20, 8, 0, 0.45f);
        active.BorderColor = Palette.Accent;
        active.BorderWidthLeft = 3;
        // Disabled rows look like idle ones, and focus uses the hover look, so hovered and focused
        // rows match.
        foreach (var slot in new[] { "normal", "disabled" }) b.AddThemeStyleboxOverride(slot, normal);
        foreach (var slot in new[] { "hover", "focus" }) b.AddThemeStyleboxOverride(slot, hover);
        foreach (var slot in new[] { "pressed", "hover_pressed" }) b.AddThemeStyleboxOverride(slot, active);

        // Ignoring the mouse lets clicks reach the button underneath. OffsetLeft 22 is the resting
        // value that Refresh slides to 30 and back.
        b._inner = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 22, OffsetRight = -12, Alignment = BoxContainer.AlignmentMode.Center };
        b._inner.AddThemeConstantOverride("separation", 1);
        b._title = Ui.Text(title, Ui.TextStyle.Title, Palette.Text, size);
        b._title.AddThemeFontOverride("font", Fonts.Display);
        b._inner.AddChild(b._title);
        if (caption != null)
        {
            b._caption = Ui.Text(caption, Ui.TextStyle.Caption, Palette.TextMuted, 12);
            b._caption.ClipText = true;
            b._inner.AddChild(b._caption);
        }

        b.AddChild(b._inner);
        if (pressed != null) b.Pressed += pressed;
        // Hover/focus selects the row instead of tinting it gold on hover.
        b.MouseEntered += () => { if (!b.Disabled) b.GrabFocus(); };
        b.FocusEntered += b.Refresh;
        b.FocusExited += b.Refresh;
        b.MouseExited += b.Refresh;
        b.Toggled += _ => b.Refresh();
        return b;
    }

    /// <summary>
    /// Does nothing on rows created without a caption. An empty string hides the caption line.
    /// </summary>
    public string Caption { set { if (_caption != null) { _caption.Text = value; _caption.Visible = value.Length > 0; } } }

    /// <summary>Marks this row as the selected one (server list / character / path / campaign picks).</summary>
    public void SetActive(bool on)
    {
        // Only toggle-mode rows keep a pressed state. SetPressedNoSignal fires no Toggled, so
        // Refresh is called by hand below.
        if (ToggleMode) SetPressedNoSignal(on);
        Refresh();
    }

    /// <summary>Title + slide-in only on focus/selection — rows don't react to the hover they swallow.</summary>
    private void Refresh()
    {
        var on = HasFocus() || ButtonPressed;
        // Skips repeated focus or toggle events for the same state, so a second FocusEntered does
        // not restart the slide tween. The title colour is also only rewritten here when the state
        // flips.
        if (on == _active) return;
        _active = on;
        _title.AddThemeColorOverride("font_color", Disabled ? Palette.TextMuted : on ? Palette.AccentBright : Palette.Text);
        CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(_inner, "offset_left", on ? 30f : 22f, 0.14);
    }

    // Once the row is ready, the title takes its colour: muted when disabled.
    public override void _Notification(int what)
    {
        // Refresh returns early until the state first changes, so the starting title colour has to
        // be set once here.
        if (what == (int)NotificationReady)
            _title.AddThemeColorOverride("font_color", Disabled ? Palette.TextMuted : Palette.Text);
    }
}

/// <summary>Shared building blocks for the redesigned front end.</summary>
public static class FrontEndUi
{
    /// <summary>A screen heading: small gold kicker above a Markazi title, optional secondary line.</summary>
    public static Control Header(string kicker, string title, string? subtitle = null)
    {
        var box = Ui.VBox(2);
        if (kicker.Length > 0)
        {
            // Invariant upper-casing keeps the kicker the same under every culture.
            var k = Ui.Text(kicker.ToUpperInvariant(), Ui.TextStyle.Caption, Palette.Accent);
            k.AddThemeFontOverride("font", Fonts.UiBold);
            k.AddThemeConstantOverride("line_spacing", 0);
            box.AddChild(k);
        }
        box.AddChild(Ui.Text(title, Ui.TextStyle.Heading, Palette.Text, 32));
        if (subtitle != null) box.AddChild(Ui.Text(subtitle, Ui.TextStyle.Secondary, Palette.TextSecondary, 14));
        return box;
    }

    /// <summary>Bottom key-hint strip: (key, label) pairs → [KeyCap] label.</summary>
    public static HBoxContainer KeyHints(params (string Keys, string Label)[] hints)
    {
        var row = Ui.HBox(16);
        row.MouseFilter = Control.MouseFilterEnum.Ignore;
        foreach (var (keys, label) in hints)
        {
            // An empty key string drops the whole hint, label included. A space between keys gives
            // one cap per key.
            if (keys.Length == 0) continue;
            var group = Ui.HBox(6);
            group.MouseFilter = Control.MouseFilterEnum.Ignore;
            foreach (var k in keys.Split(' ')) group.AddChild(KeyCap.Create(k, 11));
            group.AddChild(Ui.Text(label, Ui.TextStyle.Caption, Palette.TextSecondary));
            row.AddChild(group);
        }

        return row;
    }

    /// <summary>Info-card panel styles: (normal, hover, selected), each with its own inner padding.</summary>
    public static (StyleBoxFlat normal, StyleBoxFlat hover, StyleBoxFlat selected) CardStyles(int pad = 10)
    {
        var normal = Styles.Box(new Color(1, 1, 1, 0.025f), 10, Palette.Line, 1, pad, -1, 0, 0.45f);
        var hover = Styles.Box(new Color(1, 1, 1, 0.055f), 10, Palette.LineStrong, 1, pad, -1, 0, 0.45f);
        // Same accent hue as the border, at 0.09 alpha for the fill.
        var selected = Styles.Box(new Color(Palette.Accent.R, Palette.Accent.G, Palette.Accent.B, 0.09f),
            10, Palette.Accent, 1, pad, -1, 10, 0.35f);
        return (normal, hover, selected);
    }

    /// <summary>A small pill label on a translucent tinted fill (path / affiliation / status tags).</summary>
    public static Control Chip(string text, Color? color = null)
    {
        var c = color ?? Palette.TextSecondary;
        var pill = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        pill.AddThemeStyleboxOverride("panel", Styles.Box(new Color(c.R, c.G, c.B, 0.1f), 10, new Color(c.R, c.G, c.B, 0.35f), 1, 9, 3, 0, 0.45f));
        var label = Ui.Text(text, Ui.TextStyle.Caption, c, 12);
        label.AddThemeFontOverride("font", Fonts.UiMedium);
        pill.AddChild(label);
        return pill;
    }

    // ── Shared programmatic blocks for the front-end ladder ──

    public static void Clear(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            // Detaching first takes the child out of the tree at once. QueueFree alone would leave
            // it listed under n until the end of the frame, next to any new content.
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    public static void FadeIn(Control c, double duration = 0.2)
    {
        c.Modulate = c.Modulate with { A = 0f };
        c.CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(c, "modulate:a", 1f, duration);
    }

    // Fades in while sliding the control a few pixels to its final place — every front-end page reveal.
    public static void Reveal(Control c, float dx = 0f, float dy = 10f, double duration = 0.22)
    {
        c.Modulate = c.Modulate with { A = 0f };
        // The final position is taken before the offset is applied. With dy = 10, the control
        // starts 10 px lower and tweens back up to it.
        var to = c.Position;
        c.Position = to + new Vector2(dx, dy);
        var t = c.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        t.TweenProperty(c, "modulate:a", 1f, duration);
        t.TweenProperty(c, "position", to, duration);
    }

    /// <summary>A texture covering its whole frame, darkened toward the bottom by a shader gradient.</summary>
    public static Control CoverImage(Texture2D tex, float bottomShade = 0.85f, int radius = 0)
    {
        // KeepAspectCovered lets the image overflow the frame, so the root clips it.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, ClipContents = true };
        var image = new TextureRect
        {
            Texture = tex,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            AnchorRight = 1,
            AnchorBottom = 1,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Name = "Image",
        };
        root.AddChild(image);

        var shade = new ColorRect { AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore };
        // smoothstep keeps the top quarter unshaded and ramps to `amount` at the bottom edge. At
        // UV.y 0.625 it gives 0.5, so alpha is 0.425 with the default 0.85.
        shade.Sellarenl = new ShaderSellarenl
        {
            Shader = new Shader
            {
                Code = "shader_type canvas_item; uniform float amount = 0.85; uniform float radius = 0.0; void fragment() { float a = smoothstep(0.25, 1.0, UV.y) * amount; COLOR = vec4(0.03, 0.03, 0.045, a); }",
            },
        };
        ((ShaderSellarenl)shade.Sellarenl).SetShaderParameter("amount", bottomShade);
        root.AddChild(shade);
        return root;
    }
}
