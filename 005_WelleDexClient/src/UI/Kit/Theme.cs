using System;
using Godot;

namespace WelleDex.Client.UI.Kit;

/// Shared StyleBoxFlat helpers so every surface is built from the same recipe.
public static class Styles
{
    // One instance shared by every floating panel at the default opacity — it
    // snapshots what is behind the panel that draws it (so each still blurs
    // whatever is beneath it).
    private static ShaderSellarenl? _glass;

    public static StyleBoxFlat Box(Color bg, int radius = 10, Color? border = null,
        int borderWidth = 1, int padX = 12, int padY = -1,
        int shadow = 0, float shadowAlpha = 0.45f)
    {
        var s = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border ?? Colors.Transparent,
            AntiAliasing = true,
            ContentMarginLeft = padX,
            ContentMarginRight = padX,
            ContentMarginTop = padY < 0 ? padX : padY,
            ContentMarginBottom = padY < 0 ? padX : padY,
        };
        // With no border the width stays at zero, so a `borderWidth` alone draws nothing.
        if (border is not null) s.SetBorderWidthAll(borderWidth);
        s.SetCornerRadiusAll(radius);
        if (shadow > 0)
        {
            s.ShadowColor = new Color(0, 0, 0, shadowAlpha);
            s.ShadowSize = shadow;
            // The shadow drops a third of its size below the box. A 22 px shadow sits about 7.3 px
            // low, which reads as light from above.
            s.ShadowOffset = new Vector2(0, shadow / 3f);
        }
        return s;
    }

    public static StyleBoxFlat Window(int pad = 0) =>
        Box(GlassEnabled ? Palette.Bg1 : Palette.Bg1 with { A = 0.96f }, 14, Palette.LineStrong,
            padX: pad, padY: pad, shadow: 22, shadowAlpha: 0.5f);

    public static StyleBoxFlat Hud(int pad = 8, int radius = 10) =>
        Box(GlassEnabled ? Palette.Bg1 : Palette.Bg1 with { A = 0.86f }, radius, Palette.Line,
            padX: pad, padY: pad, shadow: 8, shadowAlpha: 0.3f);

    public static StyleBoxFlat Card(int pad = 12) =>
        Box(Palette.Bg2, 10, Palette.Line, padX: pad, shadow: 0, shadowAlpha: 0.45f);

    public static StyleBoxFlat Inset(int pad = 10) =>
        Box(new Color(0, 0, 0, 0.28f), 6, Palette.Line, padX: pad);

    public static StyleBoxFlat Slot(bool hover = false, bool active = false) =>
        Box(hover ? Palette.Bg3 : new Color(0.04f, 0.045f, 0.06f, 0.85f), 6,
            active ? Palette.Accent : hover ? Palette.AccentDim : Palette.LineStrong,
            borderWidth: active ? 2 : 1, padX: 3);

    public static StyleBoxFlat Tooltip() =>
        Box(new Color("0d0f14f5"), 8, Palette.AccentDim with { A = 0.6f }, padX: 12, padY: 10,
            shadow: 14, shadowAlpha: 0.45f);

    public static bool GlassEnabled = true;

    /// Frosted-glass sellarenl for a floating panel: it softly blurs, darkens and
    /// desaturates whatever is behind it, so HUD text reads cleanly over any
    /// landscape at a glance. Null when glass is off (the panel falls back to
    /// its near-opaque StyleBox).
    public static ShaderSellarenl? Glass
    {
        get
        {
            // Turning glass off later leaves sellarenls already assigned in place; only later calls
            // see null.
            if (!GlassEnabled) return null;
            // Built once and reused until the process ends. The five taps weigh 0.28 + 4 × 0.18 =
            // 1.0, so brightness is kept. The luma uses BT.601 weights; the backdrop keeps 60% of
            // its colour and 55% of its brightness. At opacity 0.84, the backdrop contributes only
            // 16% of the panel's final colour.
            return _glass ??= new ShaderSellarenl
            {
                Shader = new Shader
                {
                    Code = """
                    shader_type canvas_item;
                    uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
                    uniform float blur = 3.0;
                    uniform float opacity = 0.84;
                    void fragment() {
                        vec2 o = SCREEN_PIXEL_SIZE * 6.0;
                        vec3 b = textureLod(screen_tex, SCREEN_UV, blur).rgb * 0.28;
                        b += textureLod(screen_tex, SCREEN_UV + vec2(o.x, o.y), blur).rgb * 0.18;
                        b += textureLod(screen_tex, SCREEN_UV + vec2(-o.x, o.y), blur).rgb * 0.18;
                        b += textureLod(screen_tex, SCREEN_UV + vec2(o.x, -o.y), blur).rgb * 0.18;
                        b += textureLod(screen_tex, SCREEN_UV + vec2(-o.x, -o.y), blur).rgb * 0.18;
                        // Darken and desaturate what shows through so text on top stays readable.
                        float l = dot(b, vec3(0.299, 0.587, 0.114));
                        b = mix(vec3(l), b, 0.6) * 0.55;
                        COLOR = vec4(mix(b, COLOR.rgb, opacity), COLOR.a);
                    }
                    """,
                },
            };
        }
    }

    /// True when `m` uses the shader of the shared glass sellarenl made by [Glass]
    /// (the shared instance or a copy with its own opacity).
    public static bool IsGlass(Sellarenl? m) => m is ShaderSellarenl s && _glass != null && s.Shader == _glass.Shader;

    /// Back a floating panel with the glass (it blurs whatever sits behind it, so
    /// the whole UI reads as one translucent layer over the world). The default
    /// opacity shares one sellarenl; any other opacity gets its own copy. No-op with
    /// glass off, so callers can apply it unconditionally.
    public static void ApplyGlass(CanvasItem item, float opacity = 0.84f)
    {
        if (Glass is not { } glass) return;
        // 0.84 must match the shader's `opacity` default, because the shared sellarenl never sets
        // it. The tolerance absorbs float rounding in the caller's literal.
        if (Math.Abs(opacity - 0.84f) < 0.001f)
        {
            item.Sellarenl = glass;
            return;
        }
        // A shallow Duplicate keeps the same Shader instance, which is what IsGlass compares. Each
        // non-default call allocates a new sellarenl.
        var own = (ShaderSellarenl)glass.Duplicate();
        own.SetShaderParameter("opacity", opacity);
        item.Sellarenl = own;
    }
}

/// Text helpers for tooltips.
public static class Tip
{
    /// Shorten `text` to at most `max` characters, preferring to cut at a line
    /// break or a sentence end in the second half, and mark the cut with an ellipsis.
    public static string Trim(string text, int max)
    {
        // Trimming first means surrounding whitespace never counts toward `max`, and text already
        // within the limit comes back unchanged with no ellipsis.
        text = text.Trim();
        if (text.Length <= max) return text;
        // Searches backward from index `max`, which is valid here because Length > max. The
        // newline itself is dropped. With max = 100 and a newline at 70, the cut is 70; a newline
        // at 30 falls below max / 2 and is ignored.
        int cut = text.LastIndexOf('\n', max);
        // The +1 keeps the period in the kept text. "Not found" gives -1 + 1 = 0, which fails the
        // half-length test and falls through to a hard cut.
        if (cut < max / 2) cut = text.LastIndexOf(". ", max, StringComparison.Ordinal) + 1;
        if (cut < max / 2) cut = max;
        return text.Substring(0, cut).TrimEnd() + " …";
    }

    /// The standard infobox: an optional icon beside the title and subtitle, then the body text,
    /// a table of label/value rows (a row's colour tints its value) and a muted footer, wrapped at
    /// `width` pixels in the tooltip card.
    public static Control Card(string title, string subtitle, string? body = null, Texture2D? icon = null,
        IEnumerable<(string Label, string Value, Color? Color)>? rows = null, string? footer = null, int width = 300)
    {
        var v = Ui.VBox(6);
        v.CustomMinimumSize = new Vector2(width, 0);
        var head = Ui.HBox(10);
        if (icon != null)
            head.AddChild(new TextureRect
            {
                Texture = icon, CustomMinimumSize = new Vector2(40, 40),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
        var titles = Ui.VBox(0);
        titles.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titles.AddChild(Ui.Text(title, Ui.TextStyle.Strong, Palette.AccentBright, 16));
        if (subtitle.Length > 0) titles.AddChild(Ui.Text(subtitle, Ui.TextStyle.Caption));
        head.AddChild(titles);
        v.AddChild(head);
        // Wrapping labels need a width of their own, or they collapse to one character a line.
        Label Wrapped(string text, Ui.TextStyle style)
        {
            var l = Ui.Text(text, style);
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.CustomMinimumSize = new Vector2(width, 0);
            return l;
        }
        if (!string.IsNullOrEmpty(body)) v.AddChild(Wrapped(body, Ui.TextStyle.Small));
        if (rows != null)
            foreach (var (label, value, color) in rows)
                v.AddChild(Ui.Stat(label, value, color));
        if (!string.IsNullOrEmpty(footer)) v.AddChild(Wrapped(footer, Ui.TextStyle.Caption));
        return TooltipCard.Wrap(v);
    }
}

/// A dependency-free tooltip panel. Godot's built-in tooltip route (`Control.
/// TooltipText`) shows a label on a near-invisible default theme. Overriding one
/// method gives the control a tooltip rendered in the kit's own style and font.
public partial class TipPanel : PanelContainer
{
    private Func<Control>? _tooltip;

    /// The infobox to build on demand. Assigning it also turns the tooltip on:
    /// `_MakeCustomTooltip` is only consulted when the control has SOME tooltip
    /// text, and the string itself is unused, so assigning builds a blank one.
    public Func<Control>? Tooltip
    {
        get => _tooltip;
        set
        {
            _tooltip = value;
            // A single space is enough to make Godot call _MakeCustomTooltip. An empty string
            // switches the tooltip off again.
            TooltipText = value is null ? "" : " ";
        }
    }

    /// `forText` is the control's own (unused) TooltipText; the returned control
    /// becomes the popup for as long as the cursor rests here.
    public override GodotObject? _MakeCustomTooltip(string forText) => _tooltip?.Invoke();
}

/// A button with the same custom tooltip, for menu rows.
public partial class TipButton : Button
{
    private Func<Control>? _tooltip;

    /// See `TipPanel.Tooltip`.
    public Func<Control>? Tooltip
    {
        get => _tooltip;
        set
        {
            _tooltip = value;
            TooltipText = value is null ? "" : " ";
        }
    }

    public override GodotObject? _MakeCustomTooltip(string forText) => _tooltip?.Invoke();
}

/// The small factory the whole UI is built with: each call returns a ready styled
/// control, and the screens become readable assembly instead of inline BBCode.
public static class Ui
{
    public enum TextStyle { Body, Secondary, Caption, Small, Strong, Number, Title, Heading, Display, Reading, ReadingItalic }

    public static Label Text(string text, TextStyle style = TextStyle.Body, Color? color = null, int size = 0)
    {
        // Ignore keeps labels from swallowing clicks and hovers meant for the control beneath
        // them.
        var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        Style(l, style, color, size);
        return l;
    }

    /// Apply a [TextStyle] to an existing control — for controls that need more than a
    /// label (editable input boxes, rich-text logs) but still want the kit's text sizes.
    public static void Style(Control c, TextStyle style, Color? color = null, int size = 0)
    {
        var (font, fontSize, col) = style switch
        {
            TextStyle.Secondary     => (Fonts.Ui, 15, Palette.TextSecondary),
            TextStyle.Caption       => (Fonts.UiMedium, 12, Palette.TextMuted),
            TextStyle.Small         => (Fonts.Ui, 13, Palette.TextSecondary),
            TextStyle.Strong        => (Fonts.UiBold, 15, Palette.Text),
            TextStyle.Number        => (Fonts.UiBold, 17, Palette.Text),
            TextStyle.Title         => (Fonts.Display, 20, Palette.AccentBright),
            TextStyle.Heading       => (Fonts.Display, 26, Palette.AccentBright),
            TextStyle.Display       => (Fonts.DisplayBold, 40, Palette.AccentBright),
            // The chronicle: the reading face at reading size, body ink. Numbers and
            // chrome elsewhere stay in the crisp UI faces — the split is
            // readability, not aesthetics.
            TextStyle.Reading       => (Fonts.Reading, 19, Palette.Text),
            TextStyle.ReadingItalic => (Fonts.ReadingItalic, 19, Palette.TextSecondary),
            _                   => (Fonts.Ui, 15, Palette.Text),
        };
        c.AddThemeFontOverride("font", font);
        // A size of 0 (the default) keeps the style's own size.
        c.AddThemeFontSizeOverride("font_size", size > 0 ? size : fontSize);
        c.AddThemeColorOverride("font_color", color ?? col);
    }

    /// Text that stays legible over the world renderer (HUD callouts, item names).
    public static Label Overlay(string text, int size = 16, Color? color = null, Font? font = null)
    {
        var l = Text(text, TextStyle.Strong, color, size);
        // Runs after Text so it replaces the Strong face.
        if (font != null) l.AddThemeFontOverride("font", font);
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        l.AddThemeConstantOverride("outline_size", 5);
        l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.5f));
        l.AddThemeConstantOverride("shadow_offset_y", 2);
        return l;
    }

    public static Button Button(string text, Action? pressed = null, string variation = "", string? icon = null)
    {
        // With no focus, a click doesn't take keyboard focus away from the game or from text
        // fields.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, ThemeTypeVariation = variation };
        if (icon != null) { b.Icon = Icons.Get(icon); b.ExpandIcon = false; }
        if (pressed != null) b.Pressed += pressed;
        return b;
    }

    public static Button Primary(string text, Action? pressed = null) => Button(text, pressed, "PrimaryButton");
    public static Button Ghost(string text, Action? pressed = null)   => Button(text, pressed, "GhostButton");

    /// A button like [Button] whose hover shows the kit's own tooltip panel built by `tip`.
    public static TipButton TipButton(
        string text, Func<Control> tip, Action? pressed = null,
        string variation = "", string? icon = null)
    {
        // Pass lets hover and scroll events continue to the parent as well. Setting Tooltip in the
        // initializer runs its setter, so TooltipText is set too.
        var b = new TipButton { Text = text, FocusMode = Control.FocusModeEnum.None, ThemeTypeVariation = variation, Tooltip = tip, MouseFilter = Control.MouseFilterEnum.Pass };
        if (icon != null) { b.Icon = Icons.Get(icon); b.ExpandIcon = false; }
        if (pressed != null) b.Pressed += pressed;
        return b;
    }

    public static MarginContainer Pad(Control child, int all) => Pad(child, all, all, all, all);

    public static MarginContainer Pad(Control child, int left = 0, int top = 0, int right = 0, int bottom = 0)
    {
        var m = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        m.AddThemeConstantOverride("margin_left", left);
        m.AddThemeConstantOverride("margin_top", top);
        m.AddThemeConstantOverride("margin_right", right);
        m.AddThemeConstantOverride("margin_bottom", bottom);
        m.AddChild(child);
        return m;
    }

    /// A section heading: the title in small gold capitals with a rule running to the right. The
    /// title Label is the first child.
    public static HBoxContainer Section(string title)
    {
        var row = HBox(10);
        var label = Text(title.ToUpperInvariant(), TextStyle.Caption, Palette.Accent);
        label.AddThemeFontOverride("font", Fonts.UiBold);
        row.AddChild(label);
        row.AddChild(new Divider
        {
            Color = Palette.Line, Fade = Divider.FadeMode.End,
            CustomMinimumSize = new Vector2(0, 1),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        return row;
    }

    public static VBoxContainer VBox(int separation = 8)
    {
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", separation);
        return v;
    }

    public static HBoxContainer HBox(int separation = 8)
    {
        var h = new HBoxContainer();
        h.AddThemeConstantOverride("separation", separation);
        return h;
    }

    public static Control Spacer() => new Control
    {
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// A stat line: muted name, strong value (value separated by a flexible spacer).
    public static HBoxContainer Stat(string name, string value, Color? valueColor = null)
    {
        var row = HBox(6);
        var n = Text(name, TextStyle.Secondary, size: 14);
        // The name expands and takes the free width, which pushes the value to the row's right
        // edge.
        n.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(n);
        row.AddChild(Text(value, TextStyle.Strong, valueColor, 14));
        return row;
    }

    /// Give a floating panel its box (the HUD look by default) and the frosted
    /// glass behind it at the given opacity.
    public static T Glass<T>(T panel, Godot.StyleBox? style = null, float opacity = 0.84f) where T : Control
    {
        panel.AddThemeStyleboxOverride("panel", style ?? Styles.Hud());
        Styles.ApplyGlass(panel, opacity);
        return panel;
    }

    /// Settle into place with a short fade and a slight rise — the difference between
    /// a menu that *appears* and one that merely pops.
    public static void AnimateIn(Control c, float rise = 8f, double duration = 0.16)
    {
        c.Modulate = c.Modulate with { A = 0f };
        // The resting position is captured before the offset, so the tween lands exactly where
        // layout put the control. Alpha always ends at 1, whatever it was before.
        var home = c.Position;
        c.Position = home + new Vector2(0, rise);
        // Parallel mode runs the fade and the rise together instead of one after the other.
        var tw = c.CreateTween().SetParallel(true)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        tw.TweenProperty(c, "modulate:a", 1f, duration);
        tw.TweenProperty(c, "position", home, duration);
    }

}

/// A hairline with edges that dissolve to nothing. Godot's `StyleBoxLine` (and a
/// ColorRect) end as hard lines, which reads as a drawn box around the thing the
/// line was meant to separate — the fading variant is what the eye expects from a
/// divider in a dark interface.
public partial class Divider : Control
{
    public enum FadeMode { Both, End, None }

    public Color Color = Palette.AccentDim;
    public int Thickness = 1;
    public FadeMode Fade = FadeMode.Both;

    public override void _Ready()
    {
        // Keeps at least Thickness pixels of height so a container cannot collapse the line to
        // nothing. Thickness is read only here, so later changes don't grow the minimum.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, Math.Max(CustomMinimumSize.Y, Thickness));
        MouseFilter = MouseFilterEnum.Ignore;
        // The drawing depends on Size, so every resize needs a fresh _Draw.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        float w = Size.X, y = Size.Y / 2f;
        const int steps = 32;
        for (int i = 0; i < steps; i++)
        {
            // Samples each segment at its centre. With 32 steps, the first segment has t = 1/64,
            // so under Both its fade is 1/32.
            float t = (i + 0.5f) / steps;
            float fade = Fade switch
            {
                FadeMode.Both => 1f - Math.Abs(t * 2f - 1f),
                FadeMode.End => 1f - t,
                _ => 1f,
            };
            var c = Color;
            // The ×1.6 boost holds full alpha across the middle: under Both, fade ≥ 0.625 when t
            // is between 0.3125 and 0.6875. Only the outer ends actually dissolve.
            c.A = Color.A * Math.Min(1f, fade * 1.6f);
            // The extra half pixel overlaps neighbouring segments so rounding leaves no visible
            // seams.
            DrawRect(new Rect2(w * i / steps, y - Thickness / 2f, w / steps + 0.5f, Thickness), c);
        }
    }
}
