/*
 * Builds one shared Godot Theme that styles the standard controls and attaches it to a scene tree.
 * Reading the Theme property calls Build on first access and caches the result. Install then puts
 * that theme on the tree's root and registers, only on its first call, a NodeAdded handler that
 * themes nodes added later. Build fills in style boxes, colours, fonts, constants and icons for
 * each control type, using the Variation and ButtonStyles helpers and turning inline SVG strings
 * into textures through Svg. Several StyleBox objects are shared between types or states, so
 * changing one of them changes every place it is used.
 */
using Godot;

namespace WelleDex.Client.UI.Kit;

/// <summary>
/// The application-wide <see cref="Godot.Theme"/>. Controls do not style themselves ‚Äî they
/// receive this theme and render the Aurora aesthetic automatically, down to the checkbox marks,
/// the dropdown chevron, the value-slider knob, and the tabs.
///
/// Extend this class rather than styling individual controls.
/// </summary>
public static class GameTheme
{
    /// <summary>
    /// Cached result of Build; null until Theme is first read.
    /// </summary>
    private static Theme? _theme;
    /// <summary>
    /// Set on the first Install call so the NodeAdded handler is registered only once, however many
    /// times Install runs.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Built on first read, then the same instance is returned every time, so every control that
    /// receives it shares one Theme object.
    /// </summary>
    public static Theme Theme => _theme ??= Build();

    /// <summary>
    /// Applies the theme to the scene tree. The viewport root gets it directly; a
    /// <see cref="SceneTree.NodeAdded"/> handler, registered once for the application's life,
    /// also gives it to top-level controls and windows added later that have no theme of their own.
    /// </summary>
    public static void Install(SceneTree tree)
    {
        // Runs on every call, even a repeated one, so the root of the tree passed in always ends
        // up with the theme.
        tree.Root.Theme = Theme;

        // A second call returns here, which stops the same handler being added to NodeAdded again
        // and running twice for each new node.
        if (_installed)
            return;
        _installed = true;

        // The handler checks each node as it enters the tree. A control or window that already has
        // its own Theme is left alone, so a theme set on purpose is never overwritten.
        tree.NodeAdded += node =>
        {
            // A Control whose parent is not a Control does not inherit a theme from above.
            if (node is Control c && c.GetParent() is not Control && c.Theme is null)
                c.Theme = Theme;

            // Windows without a theme of their own get it too.
            if (node is Window w && w.Theme is null)
                w.Theme = Theme;
        };
    }

    /// <summary>
    /// Builds the theme once, one control type at a time. A Godot control looks up each item under
    /// its own type name or a type variation registered here, then falls back to the theme defaults
    /// set first.
    /// </summary>
    private static Theme Build()
    {
        // DefaultFont and DefaultFontSize apply to any control type that gets no font or size of
        // its own below. A plain Label, for example, uses Fonts.Ui at size 15.
        var t = new Theme { DefaultFont = Fonts.Ui, DefaultFontSize = 15 };

        // ‚îÄ‚îÄ Text ‚îÄ‚îÄ
        t.SetColor("font_color", "Label", Palette.Text);
        // A transparent shadow colour means plain labels draw no text shadow.
        t.SetColor("font_shadow_color", "Label", Colors.Transparent);

        // Each call registers a named variation of Label with its own font, size and colour. A
        // Label whose ThemeTypeVariation is "HeadingLabel" draws in Fonts.Display at 26 in
        // AccentBright, and falls back to the base Label entries for anything else.
        Variation(t, "TitleLabel", "Label", Fonts.Display, 20, Palette.AccentBright);
        Variation(t, "HeadingLabel", "Label", Fonts.Display, 26, Palette.AccentBright);
        Variation(t, "CaptionLabel", "Label", Fonts.UiMedium, 12, Palette.TextMuted);
        Variation(t, "ReadingLabel", "Label", Fonts.Reading, 19, Palette.Text);

        t.SetFont("normal_font", "RichTextLabel", Fonts.Ui);
        t.SetFont("bold_font", "RichTextLabel", Fonts.UiBold);
        t.SetFont("italics_font", "RichTextLabel", Fonts.ReadingItalic);
        // Bold italic text uses the same font as bold text, so it shows no slant.
        t.SetFont("bold_italics_font", "RichTextLabel", Fonts.UiBold);
        t.SetColor("default_color", "RichTextLabel", Palette.Text);
        // Empty boxes give rich text no background or focus frame of its own.
        t.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        t.SetStylebox("focus", "RichTextLabel", new StyleBoxEmpty());

        // ‚îÄ‚îÄ Buttons ‚Äî the base control is the "secondary" style ‚îÄ‚îÄ
        ButtonStyles(t, "Button",
            normal: Styles.Box(Palette.Bg3, 6, Palette.LineStrong, 1, 14, 7),
            hover: Styles.Box(Palette.Bg4, 6, Palette.AccentDim, 1, 14, 7),
            pressed: Styles.Box(Palette.Bg2, 6, Palette.Accent, 1, 14, 7),
            disabled: Styles.Box(Palette.Bg2 with { A = 0.6f }, 6, Palette.Line, 1, 14, 7),
            font: Palette.Text,
            fontHover: Palette.AccentBright);
        // Set after ButtonStyles and keyed to "Button", so it also becomes the fallback font for
        // the Button variations below that do not set one.
        t.SetFont("font", "Button", Fonts.UiMedium);
        t.SetConstant("h_separation", "Button", 8);
        t.SetConstant("icon_max_width", "Button", 22);

        // Primary ‚Äî the confident action.
        t.SetTypeVariation("PrimaryButton", "Button");
        // Every state uses the same size and spacing arguments (6, 1, 18, 8); only the colours
        // change between states. The disabled state passes null for the border colour.
        ButtonStyles(t, "PrimaryButton",
            normal: Styles.Box(Palette.Accent, 6, Palette.AccentBright with { A = 0.6f }, 1, 18, 8),
            hover: Styles.Box(Palette.AccentBright, 6, Palette.AccentBright, 1, 18, 8),
            pressed: Styles.Box(Palette.AccentDim, 6, Palette.Accent, 1, 18, 8),
            disabled: Styles.Box(Palette.AccentDim with { A = 0.4f }, 6, null, 1, 18, 8),
            font: Palette.TextOnAccent,
            fontHover: Palette.TextOnAccent);
        // Overrides the UiMedium font inherited from Button, so primary buttons draw bold text.
        t.SetFont("font", "PrimaryButton", Fonts.UiBold);

        // Ghost ‚Äî no background until hovered or pressed.
        t.SetTypeVariation("GhostButton", "Button");
        // All four states have border width 0. Only the fill alpha changes, from 0 at rest to 0.06
        // on hover and 0.10 when pressed.
        ButtonStyles(t, "GhostButton",
            normal: Styles.Box(Colors.Transparent, 6, null, 0, 8, 5),
            hover: Styles.Box(new Color(1, 1, 1, 0.06f), 6, null, 0, 8, 5),
            pressed: Styles.Box(new Color(1, 1, 1, 0.10f), 6, null, 0, 8, 5),
            disabled: Styles.Box(Colors.Transparent, 6, null, 0, 8, 5),
            font: Palette.TextSecondary,
            fontHover: Palette.AccentBright);

        // A main-menu row ‚Äî a plain label at rest; hovered or pressed it gets a faint gold fill
        // and a gold rule at its left edge.
        t.SetTypeVariation("MenuRow", "Button");
        // Rest and disabled are two separate boxes with the same arguments; only `pressed` is
        // shared between two states.
        var rest = Styles.Box(Colors.Transparent, 6, null, 0, 18, 10);
        var pressed = Styles.Box(new Color(0.83f, 0.65f, 0.34f, 0.12f), 6, null, 0, 18, 10);
        // These changes are made after Box returns, and because hover and pressed share this one
        // object, both states get the 3-pixel left border in the accent colour.
        pressed.BorderColor = Palette.Accent;
        pressed.BorderWidthLeft = 3;

        // Hover and press share `pressed`.
        ButtonStyles(t, "MenuRow",
            normal: rest,
            hover: pressed,
            pressed: pressed,
            disabled: Styles.Box(Colors.Transparent, 6, null, 0, 18, 10),
            font: Palette.Text,
            fontHover: Palette.AccentBright);
        // Menu rows use the display font at 19 instead of the button fonts set above.
        t.SetFont("font", "MenuRow", Fonts.Display);
        t.SetFontSize("font_size", "MenuRow", 19);

        // ‚îÄ‚îÄ Controls ‚îÄ‚îÄ
        var field = Styles.Box(new Color(0, 0, 0, 0.35f), 6, Palette.LineStrong, 1, 10, 7);
        // `field` and `fieldFocus` are single objects shared by LineEdit and TextEdit, so changing
        // either one changes both types. The read-only box, by contrast, is made fresh for each
        // type.
        var fieldFocus = Styles.Box(new Color(0, 0, 0, 0.45f), 6, Palette.Accent, 1, 10, 7);
        foreach (string type in new[] { "LineEdit", "TextEdit" })
        {
            t.SetStylebox("normal", type, field);
            t.SetStylebox("focus", type, fieldFocus);
            // A fainter fill (0.2 instead of 0.35) and the plain Line border mark a field that
            // cannot be edited.
            t.SetStylebox("read_only", type, Styles.Box(new Color(0, 0, 0, 0.2f), 6, Palette.Line, 1, 10, 7));
            t.SetColor("font_color", type, Palette.Text);
            t.SetColor("font_placeholder_color", type, Palette.TextMuted);
            t.SetColor("caret_color", type, Palette.AccentBright);
            t.SetColor("selection_color", type, Palette.Accent with { A = 0.35f });
        }

        // Panel and PanelContainer each get their own Card(12) box, so changing one does not
        // affect the other.
        t.SetStylebox("panel", "PanelContainer", Styles.Card(12));
        t.SetStylebox("panel", "Panel", Styles.Card(12));
        // A PanelContainer with variation "InsetPanel" draws Styles.Inset(10) instead of the card.
        // Only the panel box differs.
        t.SetTypeVariation("InsetPanel", "PanelContainer");
        t.SetStylebox("panel", "InsetPanel", Styles.Inset(10));

        // CardPanel gets the same Card(12) arguments as a plain PanelContainer.
        t.SetTypeVariation("CardPanel", "PanelContainer");
        t.SetStylebox("panel", "CardPanel", Styles.Card(12));

        // Separators ‚Äî a hairline rule.
        var line = new StyleBoxLine { Color = Palette.Line, Thickness = 1 };
        // Only the horizontal separator uses this shared line object. The vertical one gets its
        // own object with Vertical set to true, because the same object cannot draw both ways.
        t.SetStylebox("separator", "HSeparator", line);
        t.SetConstant("separation", "HSeparator", 9);
        t.SetStylebox("separator", "VSeparator", new StyleBoxLine { Color = Palette.Line, Thickness = 1, Vertical = true });
        t.SetConstant("separation", "VSeparator", 9);

        // Both scrollbar orientations get identical boxes. The grabber goes from faint white to
        // AccentDim when highlighted and to Accent while dragged.
        foreach (string type in new[] { "VScrollBar", "HScrollBar" })
        {
            t.SetStylebox("scroll", type, Styles.Box(new Color(1, 1, 1, 0.03f), 4, null, 0, 3, 3));
            t.SetStylebox("scroll_focus", type, Styles.Box(new Color(1, 1, 1, 0.03f), 4, null, 0, 3, 3));
            t.SetStylebox("grabber", type, Styles.Box(new Color(1, 1, 1, 0.16f), 4, null, 0, 3, 3));
            t.SetStylebox("grabber_highlight", type, Styles.Box(Palette.AccentDim, 4, null, 0, 3, 3));
            t.SetStylebox("grabber_pressed", type, Styles.Box(Palette.Accent, 4, null, 0, 3, 3));
            // Each arrow icon is an empty ImageTexture with no image loaded, replacing the
            // built-in increment and decrement arrows.
            foreach (string icon in new[] { "increment", "decrement", "increment_highlight", "decrement_highlight", "increment_pressed", "decrement_pressed" })
                t.SetIcon(icon, type, new ImageTexture());
        }

        // ‚îÄ‚îÄ Tabs ‚Äî an underline, not a box ‚îÄ‚îÄ
        var tabSelected = Styles.Box(Colors.Transparent, 0, null, 0, 14, 8);
        // Tab states differ only in their bottom border: 2 pixels in Accent when selected, 1 pixel
        // in Line at rest, and 1 pixel in AccentDim plus a faint fill on hover.
        tabSelected.BorderColor = Palette.Accent;
        tabSelected.BorderWidthBottom = 2;
        var tabRest = Styles.Box(Colors.Transparent, 0, null, 0, 14, 8);
        tabRest.BorderColor = Palette.Line;
        tabRest.BorderWidthBottom = 1;
        var tabHover = Styles.Box(new Color(1, 1, 1, 0.04f), 0, null, 0, 14, 8);
        tabHover.BorderColor = Palette.AccentDim;
        tabHover.BorderWidthBottom = 1;

        // TabContainer and TabBar share the same three box objects, so a change to tabSelected
        // shows up in both.
        foreach (string type in new[] { "TabContainer", "TabBar" })
        {
            t.SetStylebox("tab_selected", type, tabSelected);
            t.SetStylebox("tab_unselected", type, tabRest);
            t.SetStylebox("tab_hovered", type, tabHover);
            // Disabled tabs reuse the rest box; only their font colour (TextMuted) sets them
            // apart.
            t.SetStylebox("tab_disabled", type, tabRest);
            // An empty focus box means keyboard focus draws no frame around a tab.
            t.SetStylebox("tab_focus", type, new StyleBoxEmpty());
            t.SetColor("font_selected_color", type, Palette.AccentBright);
            t.SetColor("font_unselected_color", type, Palette.TextSecondary);
            t.SetColor("font_hovered_color", type, Palette.Text);
            t.SetColor("font_disabled_color", type, Palette.TextMuted);
            t.SetFont("font", type, Fonts.UiMedium);
        }

        // Set after the loop, because it is only for TabContainer: a transparent content panel and
        // no strip behind the tabs, so only the underlines show.
        t.SetStylebox("panel", "TabContainer", Styles.Box(Colors.Transparent, 0, null, 0, 0, 10));
        t.SetStylebox("tabbar_background", "TabContainer", new StyleBoxEmpty());

        // ‚îÄ‚îÄ Menus (dropdowns, context menus) ‚îÄ‚îÄ
        var menu = Styles.Box(new Color("10121af8"), 8, Palette.LineStrong, 1, 6, 6, 16);
        // `menu` is one object shared by the PopupMenu panel, the PopupPanel panel and both
        // embedded Window borders, so all four change together.
        t.SetStylebox("panel", "PopupMenu", menu);
        t.SetStylebox("hover", "PopupMenu", Styles.Box(Palette.Accent with { A = 0.16f }, 5, null, 0, 8, 4));
        t.SetColor("font_color", "PopupMenu", Palette.Text);
        t.SetColor("font_hover_color", "PopupMenu", Palette.AccentBright);
        t.SetColor("font_disabled_color", "PopupMenu", Palette.TextMuted);

        // Section headings and separators.
        t.SetColor("font_separator_color", "PopupMenu", Palette.AccentBright);
        t.SetFont("font_separator", "PopupMenu", Fonts.Display);
        // A StyleBoxLine with negative grow values is shortened at each end, here by 6 pixels on
        // each side, so plain separators stop short of the menu edges.
        t.SetStylebox("separator", "PopupMenu", new StyleBoxLine
        {
            Color = Palette.Line,
            GrowBegin = -6,
            GrowEnd = -6,
        });

        // Labeled separators draw a full-length line on each side of the heading text, without the
        // 6-pixel shortening.
        t.SetStylebox("labeled_separator_left", "PopupMenu", new StyleBoxLine { Color = Palette.Line });
        t.SetStylebox("labeled_separator_right", "PopupMenu", new StyleBoxLine { Color = Palette.Line });

        // Vertical spacing between menu items plus the padding at the start and end of each item;
        // the end padding is the larger of the two, 14 against 10.
        t.SetConstant("v_separation", "PopupMenu", 8);
        t.SetConstant("item_start_padding", "PopupMenu", 10);
        t.SetConstant("item_end_padding", "PopupMenu", 14);
        // Plain popup panels reuse the menu box instance.
        t.SetStylebox("panel", "PopupPanel", menu);

        // Windows ‚Äî the embedded borders share the menu panel.
        t.SetStylebox("embedded_border", "Window", menu);
        // Focused and unfocused embedded windows get the same border, so focus does not change how
        // the frame looks.
        t.SetStylebox("embedded_unfocused_border", "Window", menu);
        t.SetColor("title_color", "Window", Palette.AccentBright);
        t.SetFont("title_font", "Window", Fonts.Display);

        t.SetStylebox("panel", "AcceptDialog", Styles.Box(Palette.Bg1, 0, null, 0, 14, -1));

        // ‚îÄ‚îÄ Option buttons get the field style, since they act as one ‚îÄ‚îÄ
        foreach (string type in new[] { "OptionButton", "MenuButton" })
        {
            // Each type gets newly made boxes whose colours match the LineEdit field. Hover and
            // pressed both use the 0.45 fill and differ only in border colour.
            ButtonStyles(t, type,
                normal: Styles.Box(new Color(0, 0, 0, 0.35f), 6, Palette.LineStrong, 1, 10, 7),
                hover: Styles.Box(new Color(0, 0, 0, 0.45f), 6, Palette.AccentDim, 1, 10, 7),
                pressed: Styles.Box(new Color(0, 0, 0, 0.45f), 6, Palette.Accent, 1, 10, 7),
                disabled: Styles.Box(new Color(0, 0, 0, 0.2f), 6, Palette.Line, 1, 10, 7),
                font: Palette.Text,
                fontHover: Palette.AccentBright);
        }
        // The chevron SVG is drawn with a white stroke, so tinting it multiplies white by
        // TextSecondary and the arrow comes out in exactly that colour. Only OptionButton gets
        // this arrow.
        t.SetIcon("arrow", "OptionButton", Svg(Chevron, 14, Palette.TextSecondary));

        // ‚îÄ‚îÄ Tooltips ‚îÄ‚îÄ
        t.SetStylebox("panel", "TooltipPanel", Styles.Tooltip());
        // TooltipPanel and TooltipLabel are the theme type names Godot uses for the tooltips it
        // creates itself.
        t.SetColor("font_color", "TooltipLabel", Palette.Text);
        t.SetFontSize("font_size", "TooltipLabel", 13);

        // ‚îÄ‚îÄ Checkboxes and toggles ‚Äî drawn marks ‚îÄ‚îÄ
        foreach (string type in new[] { "CheckBox", "CheckButton" })
        {
            // Empty boxes in every state leave only the icon and the text to draw.
            ButtonStyles(t, type,
                normal: new StyleBoxEmpty(), hover: new StyleBoxEmpty(),
                pressed: new StyleBoxEmpty(), disabled: new StyleBoxEmpty(),
                font: Palette.Text, fontHover: Palette.AccentBright);
            // Must come after ButtonStyles, which set font_pressed_color to AccentBright.
            // Resetting it keeps a checked box's label in the normal text colour instead of
            // highlighting it.
            t.SetColor("font_pressed_color", type, Palette.Text);
            t.SetConstant("h_separation", type, 10);
        }

        // Disabled marks are the same SVGs tinted with alpha 0.4: the colour stays the same and
        // opacity drops to 40%.
        t.SetIcon("checked", "CheckBox", Svg(CheckOn, 20));
        t.SetIcon("unchecked", "CheckBox", Svg(CheckOff, 20));
        t.SetIcon("checked_disabled", "CheckBox", Svg(CheckOn, 20, modulate: new Color(1, 1, 1, 0.4f)));
        t.SetIcon("unchecked_disabled", "CheckBox", Svg(CheckOff, 20, modulate: new Color(1, 1, 1, 0.4f)));
        // A CheckBox uses the radio icons instead of the square marks when it belongs to a
        // ButtonGroup.
        t.SetIcon("radio_checked", "CheckBox", Svg(RadioOn, 20));
        t.SetIcon("radio_unchecked", "CheckBox", Svg(RadioOff, 20));
        // The toggle SVGs are 38 by 22, so the textures come out at that size.
        t.SetIcon("checked", "CheckButton", Svg(ToggleOn, 22));
        t.SetIcon("unchecked", "CheckButton", Svg(ToggleOff, 22));
        t.SetIcon("checked_disabled", "CheckButton", Svg(ToggleOn, 22, modulate: new Color(1, 1, 1, 0.4f)));
        t.SetIcon("unchecked_disabled", "CheckButton", Svg(ToggleOff, 22, modulate: new Color(1, 1, 1, 0.4f)));

        // ‚îÄ‚îÄ Sliders ‚Äî a faint track, a gold knob ‚îÄ‚îÄ
        foreach (string type in new[] { "HSlider", "VSlider" })
        {
            // The track is a faint fill. The grabber_area box, which covers the part of the track
            // up to the knob, is AccentDim and turns Accent when highlighted.
            t.SetStylebox("slider", type, Styles.Box(new Color(1, 1, 1, 0.10f), 3, null, 0, 0, 2));
            t.SetStylebox("grabber_area", type, Styles.Box(Palette.AccentDim, 3, null, 0, 0, 2));
            t.SetStylebox("grabber_area_highlight", type, Styles.Box(Palette.Accent, 3, null, 0, 0, 2));
            // The hover knob is a different SVG, larger and brighter, rather than a tinted copy of
            // the normal knob.
            t.SetIcon("grabber", type, Svg(Knob, 18));
            t.SetIcon("grabber_highlight", type, Svg(KnobHover, 18));
            // The disabled knob is the normal knob at 40% opacity.
            t.SetIcon("grabber_disabled", type, Svg(Knob, 18, modulate: new Color(1, 1, 1, 0.4f)));
        }

        // ‚îÄ‚îÄ Progress ‚îÄ‚îÄ
        t.SetStylebox("background", "ProgressBar", Styles.Box(new Color(0, 0, 0, 0.4f), 4, Palette.Line, 1, 0, 0));
        // The fill has no border and padding 0, matching the 0 padding of the background it sits
        // on.
        t.SetStylebox("fill", "ProgressBar", Styles.Box(Palette.Accent, 4, null, 0, 0, 0));
        t.SetColor("font_color", "ProgressBar", Palette.Text);

        // ‚îÄ‚îÄ ItemList and Tree ‚îÄ‚îÄ
        var listPanel = Styles.Inset(6);
        // listSelected and listHover are shared by ItemList and Tree, so a change to either box
        // restyles both widgets.
        var listSelected = Styles.Box(Palette.Accent with { A = 0.18f }, 5, Palette.AccentDim, 1, 6, 4);
        var listHover = Styles.Box(new Color(1, 1, 1, 0.05f), 5, null, 0, 6, 4);

        t.SetStylebox("panel", "ItemList", listPanel);
        t.SetStylebox("focus", "ItemList", new StyleBoxEmpty());
        t.SetStylebox("selected", "ItemList", listSelected);
        // The same box for selected_focus means a selection looks the same whether or not the list
        // has keyboard focus.
        t.SetStylebox("selected_focus", "ItemList", listSelected);
        t.SetStylebox("hovered", "ItemList", listHover);
        t.SetStylebox("cursor", "ItemList", new StyleBoxEmpty());
        t.SetStylebox("cursor_unfocused", "ItemList", new StyleBoxEmpty());
        t.SetColor("font_color", "ItemList", Palette.Text);
        t.SetColor("font_selected_color", "ItemList", Palette.AccentBright);
        t.SetColor("font_hovered_color", "ItemList", Palette.Text);
        t.SetConstant("v_separation", "ItemList", 6);
        t.SetConstant("h_separation", "ItemList", 8);

        // Tree repeats the ItemList setup with the same shared box objects, and adds guide lines
        // and column title buttons below.
        t.SetStylebox("panel", "Tree", listPanel);
        t.SetStylebox("focus", "Tree", new StyleBoxEmpty());
        t.SetStylebox("selected", "Tree", listSelected);
        t.SetStylebox("selected_focus", "Tree", listSelected);
        t.SetStylebox("hovered", "Tree", listHover);
        t.SetStylebox("cursor", "Tree", new StyleBoxEmpty());
        t.SetStylebox("cursor_unfocused", "Tree", new StyleBoxEmpty());
        t.SetColor("font_color", "Tree", Palette.Text);
        t.SetColor("font_selected_color", "Tree", Palette.AccentBright);
        // Guide lines connecting tree levels use the hairline separator colour.
        t.SetColor("guide_color", "Tree", Palette.Line);
        t.SetConstant("v_separation", "Tree", 6);
        t.SetStylebox("title_button_normal", "Tree", Styles.Box(Palette.Bg2, 0, null, 0, 6, 4));
        t.SetColor("title_button_color", "Tree", Palette.TextSecondary);

        // ‚îÄ‚îÄ SpinBox arrows ‚îÄ‚îÄ
        t.SetConstant("buttons_width", "SpinBox", 18);

        // Every type above is registered on this one object, which the Theme property then caches.
        return t;
    }

    /// <summary>
    /// Registers `name` as a variation of `baseType` and sets only font, size and colour on it;
    /// anything else resolves through the base type.
    /// </summary>
    private static void Variation(Theme t, string name, string baseType, Font font, int size, Color color)
    {
        t.SetTypeVariation(name, baseType);
        t.SetFont("font", name, font);
        t.SetFontSize("font_size", name, size);
        t.SetColor("font_color", name, color);
    }

    /// <summary>
    /// Covers every state box plus the font and icon colours Godot reads for Button and the types
    /// derived from it. Callers can override single entries afterwards, as the CheckBox loop does.
    /// </summary>
    private static void ButtonStyles(Theme t, string type,
        StyleBox normal, StyleBox hover, StyleBox pressed, StyleBox disabled, Color font, Color fontHover)
    {
        t.SetStylebox("normal", type, normal);
        t.SetStylebox("hover", type, hover);
        t.SetStylebox("pressed", type, pressed);
        // Hover while pressed reuses the pressed box, so hovering a held or toggled button does
        // not change its look.
        t.SetStylebox("hover_pressed", type, pressed);
        t.SetStylebox("disabled", type, disabled);
        // Focus always gets an empty box, whatever the caller passes, so no control styled here
        // draws a focus frame.
        t.SetStylebox("focus", type, new StyleBoxEmpty());

        // A pressed button uses the hover colour, and a focused one uses the rest colour. Disabled
        // text is always TextMuted, whatever the caller passes.
        t.SetColor("font_color", type, font);
        t.SetColor("font_hover_color", type, fontHover);
        t.SetColor("font_pressed_color", type, fontHover);
        t.SetColor("font_hover_pressed_color", type, fontHover);
        t.SetColor("font_focus_color", type, font);
        t.SetColor("font_disabled_color", type, Palette.TextMuted);

        // Icon colours follow the same pattern as the font colours, so an icon and its label
        // change colour together.
        t.SetColor("icon_normal_color", type, font);
        t.SetColor("icon_hover_color", type, fontHover);
        t.SetColor("icon_pressed_color", type, fontHover);
        t.SetColor("icon_hover_pressed_color", type, fontHover);
        t.SetColor("icon_focus_color", type, font);
        t.SetColor("icon_disabled_color", type, Palette.TextMuted);
    }

    // ‚îÄ‚îÄ Inline vector marks, tinted by the palette ‚îÄ‚îÄ

    private static string A => Palette.Hex(Palette.Accent);
    /// <summary>
    /// Like A, this is read again each time an SVG string is built, so the marks use the current
    /// palette values in hex form.
    /// </summary>
    private static string L => Palette.Hex(Palette.TextSecondary);

    /// <summary>
    /// The tick is drawn in a fixed dark stroke on the accent fill; only the fill comes from the
    /// palette.
    /// </summary>
    private static string CheckOn => $"<svg xmlns='http://www.w3.org/2000/svg' width='20' height='20'><rect x='1.5' y='1.5' width='17' height='17' rx='4' fill='{A}'/><path d='M5.5 10.5l3 3 6-7' stroke='#1a1408' stroke-width='2.2' fill='none' stroke-linecap='round' stroke-linejoin='round'/></svg>";
    private static string CheckOff => $"<svg xmlns='http://www.w3.org/2000/svg' width='20' height='20'><rect x='1.5' y='1.5' width='17' height='17' rx='4' fill='#00000055' stroke='{L}' stroke-opacity='0.6' stroke-width='1.4'/></svg>";
    private static string RadioOn => $"<svg xmlns='http://www.w3.org/2000/svg' width='20' height='20'><circle cx='10' cy='10' r='8.3' fill='none' stroke='{A}' stroke-width='1.6'/><circle cx='10' cy='10' r='4.5' fill='{A}'/></svg>";
    private static string RadioOff => $"<svg xmlns='http://www.w3.org/2000/svg' width='20' height='20'><circle cx='10' cy='10' r='8.3' fill='#00000055' stroke='{L}' stroke-opacity='0.6' stroke-width='1.4'/></svg>";
    /// <summary>
    /// On and off differ in where the knob sits (cx 28 versus 10), in the track fill and in the
    /// knob colour.
    /// </summary>
    private static string ToggleOn => $"<svg xmlns='http://www.w3.org/2000/svg' width='38' height='22'><rect x='1' y='2' width='36' height='18' rx='9' fill='{A}'/><circle cx='28' cy='11' r='6.5' fill='#1a1408'/></svg>";
    private static string ToggleOff => $"<svg xmlns='http://www.w3.org/2000/svg' width='38' height='22'><rect x='1' y='2' width='36' height='18' rx='9' fill='#ffffff1a' stroke='{L}' stroke-opacity='0.5'/><circle cx='10' cy='11' r='6.5' fill='{L}'/></svg>";
    /// <summary>
    /// The knob fill is a fixed light colour and only the ring uses the accent; the hover version
    /// has a radius of 7.5 instead of 7 and an AccentBright fill.
    /// </summary>
    private static string Knob => $"<svg xmlns='http://www.w3.org/2000/svg' width='18' height='18'><circle cx='9' cy='9' r='7' fill='#ece7dc' stroke='{A}' stroke-width='2'/></svg>";
    private static string KnobHover => $"<svg xmlns='http://www.w3.org/2000/svg' width='18' height='18'><circle cx='9' cy='9' r='7.5' fill='{Palette.Hex(Palette.AccentBright)}' stroke='{A}' stroke-width='2'/></svg>";
    /// <summary>
    /// Unlike the other marks, this one has a fixed white stroke and no palette colour, so its
    /// colour comes from the tint passed to Svg.
    /// </summary>
    private static string Chevron => "<svg xmlns='http://www.w3.org/2000/svg' width='14' height='14'><path d='M3 5l4 4 4-4' stroke='#ffffff' stroke-width='1.8' fill='none' stroke-linecap='round' stroke-linejoin='round'/></svg>";

    /// <summary>
    /// Draws the SVG at twice its size, optionally tints every pixel, and returns a texture that
    /// reports half the pixel size. A 20-by-20 CheckOn becomes a 40-by-40 image whose texture is
    /// drawn at 20 by 20, so it has twice the pixel detail.
    /// </summary>
    public static Texture2D Svg(string svg, int size, Color? modulate = null)
    {
        var image = new Image();
        // The scale of 2 is what makes the image twice as large as the SVG's width and height.
        image.LoadSvgFromString(svg, 2f);
        // The multiplication works channel by channel, alpha included. A tint of (1, 1, 1, 0.4)
        // leaves the colours as they are and cuts opacity to 40%; a white pixel tinted with a
        // colour becomes exactly that colour.
        if (modulate is Color tint)
        {
            // Cheap tinting for disabled states: multiply every pixel by the tint colour.
            for (int y = 0; y < image.GetHeight(); y++)
                for (int x = 0; x < image.GetWidth(); x++)
                    image.SetPixel(x, y, image.GetPixel(x, y) * tint);
        }
        // The texture is made from the image after tinting, so it already holds the tinted pixels.
        var texture = ImageTexture.CreateFromImage(image);
        // Halving the doubled image gives back the SVG's own size; here the 38-by-22 toggle
        // reports 38 by 22.
        texture.SetSizeOverride(new Vector2I(image.GetWidth() / 2, image.GetHeight() / 2));
        return texture;
    }
}
