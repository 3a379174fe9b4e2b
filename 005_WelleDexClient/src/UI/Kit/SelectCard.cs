/*
 * Builds a clickable card panel through `Create`, which lays out an optional framed icon, a
 * title/subtitle column and a trailing badge row, either side by side or stacked. Three flags,
 * selected, hovered and disabled, decide the look. `Restyle` rebuilds the panel style, title
 * colour and fade from them whenever any of them changes. Inner containers ignore the mouse, so
 * clicks and hovering reach the card itself. `_GuiInput` turns a left press into `Pressed` or
 * `DoubleClicked`.
 */
using Godot;

namespace WelleDex.Client.UI.Kit;

/// A clickable card container — used for race/class/role pickers, slot entries, browser rows.
/// Bakes hover/selected treatment and forwards Pressed/DoubleClicked. `Trailing` is an HBox for badges/markers.
[GlobalClass]
public partial class SelectCard : TipPanel
{
    /// <summary>
    /// These public parts are assigned only by `Create`.
    /// </summary>
    public HBoxContainer Trailing = null!;
    public VBoxContainer Body = null!;
    public Label TitleLabel = null!;
    /// <summary>
    /// Stays null when the subtitle passed to `Create` is null or empty.
    /// </summary>
    public Label? SubtitleLabel;

    public event System.Action? Pressed;
    public event System.Action? DoubleClicked;

    /// <summary>
    /// Content padding for every style box `Restyle` builds; `Create` overrides the default of 12.
    /// </summary>
    int _pad = 12;
    bool _selected;
    /// Selection renders as an accent border/fill with a glow.
    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            Restyle();
        }
    }

    bool _hover;
    bool _disabled;

    /// Disabled cards keep their title readable but surrender the hover/accent treatment and render faded.
    public bool Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            Restyle();
        }
    }

    public static SelectCard Create(string title, string? subtitle = null, Texture2D? icon = null,
                                    int iconSize = 40, bool vertical = false, int pad = 12, int titleSize = 16)
    {
        // Stop makes the card itself receive mouse input in `_GuiInput`.
        var c = new SelectCard { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
        c._pad = pad;
        // Vertical stacks the icon above the text with spacing 6; otherwise they sit side by side
        // with spacing 12.
        var row = vertical ? (BoxContainer)Ui.VBox(6) : Ui.HBox(12);
        // Ignore lets hover and clicks pass through to the card; the icon frame and text column
        // below do the same.
        row.MouseFilter = MouseFilterEnum.Ignore;
        if (vertical)
        {
            ((VBoxContainer)row).Alignment = BoxContainer.AlignmentMode.Center;
        }

        c.AddChild(row);

        if (icon is not null)
        {
            var ph = new PanelContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = vertical ? SizeFlags.ShrinkCenter : SizeFlags.Fill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            };
            ph.AddThemeStyleboxOverride("panel", Styles.Box(new Color(0f, 0f, 0f, 0.35f), 6, Palette.Line, 1, 2));
            // IgnoreSize with the minimum size gives an iconSize square whatever the texture's
            // dimensions, and KeepAspectCentered fits the image inside it.
            ph.AddChild(new TextureRect
            {
                Texture = icon,
                CustomMinimumSize = new Vector2(iconSize, iconSize),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore
            });
            row.AddChild(ph);
        }

        var v = c.Body = Ui.VBox(1);
        v.MouseFilter = MouseFilterEnum.Ignore;
        v.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        v.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        c.TitleLabel = Ui.Text(title, Ui.TextStyle.Strong, size: titleSize);
        if (vertical)
        {
            c.TitleLabel.HorizontalAlignment = HorizontalAlignment.Center;
        }

        v.AddChild(c.TitleLabel);
        if (!string.IsNullOrEmpty(subtitle))
        {
            c.SubtitleLabel = Ui.Text(subtitle!, Ui.TextStyle.Small);
            c.SubtitleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            if (vertical)
            {
                c.SubtitleLabel.HorizontalAlignment = HorizontalAlignment.Center;
            }

            v.AddChild(c.SubtitleLabel);
        }

        row.AddChild(v);
        c.Trailing = Ui.HBox(6);
        c.Trailing.MouseFilter = MouseFilterEnum.Ignore;
        c.Trailing.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(c.Trailing);

        // Hover is recorded even while disabled, so re-enabling a card under the pointer shows the
        // hover style on the next `Restyle`.
        c.MouseEntered += () => { c._hover = true; c.Restyle(); };
        c.MouseExited += () => { c._hover = false; c.Restyle(); };
        c.Restyle();
        return c;
    }

    void Restyle()
    {
        StyleBoxFlat st;
        // Priority is selected, then hover unless disabled, then resting; a selected card keeps
        // its accent even when disabled.
        if (_selected)
        {
            st = Styles.Box(new Color(0.2f, 0.17f, 0.11f), 10, Palette.Accent, 1, _pad);
            st.ShadowColor = Palette.AccentGlow;
            st.ShadowSize = 10;
        }
        else if (_hover && !_disabled)
        {
            st = Styles.Box(Palette.Bg3, 10, Palette.AccentDim, 1, _pad);
        }
        else
        {
            st = Styles.Box(Palette.Bg2, 10, Palette.Line, 1, _pad);
        }

        AddThemeStyleboxOverride("panel", st);
        // Guards calls that run before `Create` has assigned `TitleLabel`, such as setting
        // `Selected` in an object initializer.
        if (TitleLabel is not null)
        {
            TitleLabel.AddThemeColorOverride("font_color", _selected ? Palette.AccentBright : _disabled ? Palette.TextMuted : Palette.Text);
        }

        // A card that is disabled and unselected draws at alpha 0.55; every other combination
        // draws at full opacity.
        Modulate = _disabled && !_selected ? new Color(1f, 1f, 1f, 0.55f) : Colors.White;
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left-button press is handled here; releases and other buttons are left
        // unconsumed.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            // The first click of a double-click already raised `Pressed`, so a double-click
            // produces `Pressed` followed by `DoubleClicked`.
            if (mb.DoubleClick)
            {
                DoubleClicked?.Invoke();
            }
            else
            {
                Pressed?.Invoke();
            }

            // Marks the event handled so parent controls do not also act on the click.
            AcceptEvent();
        }
    }
}
