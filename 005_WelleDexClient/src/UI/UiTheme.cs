using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI;

/// <summary>
/// Back-compat facade over UI.Kit: the old hex-based palette + widget constructors used by every
/// panel. New code uses UI.Kit directly; this keeps existing call-sites readable.
/// </summary>
public static partial class UiTheme
{
    // ── Palette (now read from Kit) ────────────────────────────
    public static Color Background => Palette.Bg1;
    public static Color Border => Palette.LineStrong;
    public static Color Title => Palette.AccentBright;
    public static Color Text => Palette.Text;
    public static Color Muted => Palette.TextSecondary;
    public static Color Slot => Palette.Bg0;
    public static Color SlotHover => Palette.Bg3;
    public static Color Gold => Palette.AccentBright;

    // ── Widget helpers ─────────────────────────────────────────

    /// <summary>Flat framed container (inventory grid, equipment slots). Kit spacing instead of magic numbers.</summary>
    public static StyleBoxFlat Frame(Color? bg = null, int margin = 14)
    {
        // With no background the Kit card style is used; otherwise a flat box whose second spacing
        // argument is the margin less 2, floored at zero (14 gives 12, 1 gives 0).
        if (bg is null)
        {
            return Styles.Card(margin);
        }

        return Styles.Box(bg.Value, 6, Palette.Line, 1, margin, System.Math.Max(0, margin - 2), 0);
    }

    /// <summary>
    /// A text label in one of the font roles. Colour picks the role: back-compat callers pass accent
    /// colours for emphasis (title bar, level ups, prices), so that colour at size 17 and up selects Fonts.Display.
    /// </summary>
    public static Label Label(string text, int size = 15, Color? color = null)
    {
        var l = new Godot.Label { Text = text };
        // Emphasis needs exactly Palette.AccentBright, which Title and Gold both return, at size
        // 17 or more. Label("Level up", 18, Gold) gets Fonts.Display, any other colour at 18 gets
        // Fonts.UiMedium, and anything under 17 gets Fonts.Ui.
        bool emphasis = color == Palette.AccentBright && size >= 17;
        l.AddThemeFontOverride("font", emphasis ? Fonts.Display : size >= 17 ? Fonts.UiMedium : Fonts.Ui);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color ?? Palette.Text);
        return l;
    }

    /// <summary>An item/ability icon built from paper-doll layers (falls back to a placeholder glyph).</summary>
    public static Control Icon(ClientContent content, IEnumerable<string> layers, int stack = 1, int size = 44)
    {
        // The holder and its layers ignore the mouse, so clicks and hover reach the slot or button
        // that contains the icon.
        var holder = new Control { CustomMinimumSize = new Vector2(size, size), MouseFilter = Control.MouseFilterEnum.Ignore };
        bool any = false;
        foreach (string res in layers)
        {
            // Layers missing from content.Textures are skipped. The rest stack in order, later
            // layers drawn over earlier ones.
            var entry = content.Textures.Get(res);
            if (entry == null)
            {
                continue;
            }

            any = true;
            holder.AddChild(new TextureRect
            {
                Texture = entry.Texture,
                FlipV = entry.FlipV,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                AnchorRight = 1,
                AnchorBottom = 1
            });
        }

        // Also covers an empty layer list. The glyph is half the icon size.
        if (!any)
        {
            var glyph = Icons.Rect("chest", size / 2, Palette.TextMuted);
            glyph.AnchorRight = glyph.AnchorBottom = 1;
            holder.AddChild(glyph);
        }

        // A count shows only for stacks above 1. It is anchored to the bottom-right corner, so in
        // a 44px icon it spans x 18 to 43 and y 27 to 45.
        if (stack > 1)
        {
            var count = Ui.Overlay(stack.ToString(), 12, Palette.Text);
            count.AnchorLeft = count.AnchorRight = count.AnchorTop = count.AnchorBottom = 1;
            count.OffsetLeft = -26;
            count.OffsetTop = -17;
            count.OffsetRight = -1;
            count.OffsetBottom = 1;
            count.HorizontalAlignment = Godot.HorizontalAlignment.Right;
            holder.AddChild(count);
        }

        return holder;
    }

    /// <summary>A visual grid/equip slot: styled Kit slot frame with an icon (or placeholder glyph) centred.</summary>
    public static Button SlotButton(Control? icon, string tooltip, int size = 52, string? placeholder = null)
    {
        var button = new Button
        {
            CustomMinimumSize = new Vector2(size, size),
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None
        };
        button.AddThemeStyleboxOverride("normal", Styles.Slot(false, false));
        button.AddThemeStyleboxOverride("hover", Styles.Slot(true, false));
        button.AddThemeStyleboxOverride("pressed", Styles.Slot(true, true));
        // Hovering while held keeps the pressed look instead of falling back to plain hover.
        button.AddThemeStyleboxOverride("hover_pressed", Styles.Slot(true, true));

        // The placeholder is used only when no icon is given, drawn as a faint white glyph at 13%
        // alpha.
        if (icon == null && placeholder != null)
        {
            icon = Icons.Rect(placeholder, size / 2, new Color(1, 1, 1, .13f));
        }

        if (icon != null)
        {
            // The icon fills the slot inset 4px on every side, so the default 52px slot leaves
            // 44px, the default Icon size.
            icon.AnchorRight = icon.AnchorBottom = 1;
            icon.OffsetLeft = icon.OffsetTop = 4;
            icon.OffsetRight = icon.OffsetBottom = -4;
            button.AddChild(icon);
        }

        return button;
    }

    // Kit-icon names per window title: the icon badge is most of what lets windows be told apart.
    private static readonly Dictionary<string, string> TitleIcons = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Inventory"] = "inventory",
        ["Character"] = "character",
        ["Journal"] = "journal",
        ["Map"] = "map",
        ["Spellbook"] = "spellbook",
        ["Store"] = "gold",
        ["Container"] = "chest",
        ["Examine"] = "eye",
        ["Save / Load Game"] = "save",
        ["Level up"] = "levelup",
        ["New character"] = "character",
        ["Choose a character"] = "party",
        ["Creator"] = "magic",
        ["DM Examine"] = "eye",
        ["Time & Weather"] = "hourglass",
        ["Options"] = "options"
    };

    /// <summary>
    /// Header-stamped floating window with a close button; <see cref="Body"/> is where content
    /// goes. Clamped on-screen when shown, then faded and scaled in.
    /// </summary>
    public partial class Window : PanelContainer
    {
        public VBoxContainer Body = null!;
        public Label TitleLabel = null!;

        /// <summary>Right side of the title bar; toolbar panels put their buttons here.</summary>
        public HBoxContainer HeaderExtras = null!;

        public bool Closable = true;

        /// <summary>
        /// Generic so subclasses get their own type back. The window starts hidden, and showing it
        /// runs OnVisibility, which activates, clamps and animates it.
        /// </summary>
        public static T Create<T>(string title, Vector2 size, string? icon = null) where T : Window, new()
        {
            T window = new()
            {
                CustomMinimumSize = size,
                Size = size
            };
            window.AddThemeStyleboxOverride("panel", Styles.Window());
            Styles.ApplyGlass(window, 0.90f);

            var outer = new VBoxContainer();
            outer.AddThemeConstantOverride("separation", 0);
            window.AddChild(outer);

            var header = Ui.HBox(10);
            // Pass lets presses on the header strip reach the window's _GuiInput, which handles
            // dragging.
            header.MouseFilter = Control.MouseFilterEnum.Pass;
            // An explicit icon wins, then a case-insensitive title lookup. With neither, a "book"
            // badge is still built but hidden, so SetIcon can reveal it later.
            string kitIcon = icon ?? TitleIcons.GetValueOrDefault(title, "");
            ((Window)window)._icon = Icons.Rect(kitIcon.Length > 0 ? kitIcon : "book", 22, Palette.Accent);
            ((Window)window)._icon.Visible = kitIcon.Length > 0;
            header.AddChild(((Window)window)._icon);
            window.TitleLabel = Ui.Text(title, Ui.TextStyle.Title);
            window.TitleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            window.TitleLabel.MouseFilter = Control.MouseFilterEnum.Pass;
            // Long titles are clipped instead of widening the header.
            window.TitleLabel.ClipText = true;
            header.AddChild(window.TitleLabel);
            window.HeaderExtras = Ui.HBox(6);
            header.AddChild(window.HeaderExtras);
            ((Window)window)._close = IconButton.Create("close", "Close (Esc)", 30, 12, () => window.Close());
            header.AddChild(((Window)window)._close);
            var headerWrap = Ui.Pad(header, 18, 12, 10, 10);
            headerWrap.MouseFilter = Control.MouseFilterEnum.Pass;
            outer.AddChild(headerWrap);

            outer.AddChild(new Divider { Color = Palette.AccentDim, Fade = Divider.FadeMode.Both, CustomMinimumSize = new Vector2(0, 1) });

            window.Body = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            window.Body.AddThemeConstantOverride("separation", 10);
            var content = Ui.Pad(window.Body, 18, 14, 18, 18);
            content.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            outer.AddChild(content);

            window.Visible = false;
            window.VisibilityChanged += ((Window)window).OnVisibility;
            return window;
        }

        /// <summary>Swap the title badge icon.</summary>
        public void SetIcon(string icon)
        {
            _icon.Texture = Icons.Get(icon);
            _icon.Visible = true;
        }

        // ── Kit behaviors: stack membership, clamped placement, windows-in transition ──

        private void OnVisibility()
        {
            if (Visible)
            {
                // Rechecked on every show, so a change to Closable made while hidden applies on
                // the next open.
                _close.Visible = Closable;
                WindowStack.Activate(this);

                // One deferred step after layout: clamp into the viewport, then run a short
                // window-in transition (quick fade + scale around the centre, 97%→100%).
                Callable.From(() =>
                {
                    // The deferred step can run after the window was hidden or left the tree in
                    // the same frame.
                    if (!IsInsideTree() || !Visible)
                    {
                        return;
                    }

                    var viewport = GetViewportRect().Size;
                    var origin = GlobalPosition;
                    // The upper bound is floored at zero because Math.Clamp throws when min
                    // exceeds max. An oversized window pins to the top-left. With a 1280px
                    // viewport, a 400px window at x 1000 moves to 880.
                    var clamped = new Vector2(
                        System.Math.Clamp(origin.X, 0, System.Math.Max(0, viewport.X - Size.X)),
                        System.Math.Clamp(origin.Y, 0, System.Math.Max(0, viewport.Y - Size.Y)));
                    if (clamped != origin)
                    {
                        GlobalPosition = clamped; // the transition runs from the final position
                    }

                    // A centred pivot makes the scale-in grow from the middle rather than the
                    // top-left corner.
                    PivotOffset = Size / 2;
                    Scale = new Vector2(0.97f, 0.97f);
                    var start = Modulate;
                    start.A = 0;
                    Modulate = start;
                    // Parallel, so the fade and the scale run at the same time.
                    var tween = CreateTween().SetParallel(true).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quint);
                    tween.TweenProperty(this, "modulate:a", 1f, 0.14);
                    tween.TweenProperty(this, "scale", Vector2.One, 0.16);
                }).CallDeferred();
            }
            else
            {
                WindowStack.Remove(this);
            }
        }

        /// <summary>Override to react; default hides and raises <see cref="Closed"/>.</summary>
        public virtual void Close()
        {
            // Closing an already hidden window does nothing, so Closed is not raised twice.
            if (!Visible)
            {
                return;
            }

            // Hiding also drops the window from WindowStack through OnVisibility.
            Visible = false;
            Closed?.Invoke();
        }

        public System.Action? Closed;

        private TextureRect _icon = null!;
        private Button _close = null!;

        // Drag by pressing in the header strip; the header's pieces pass their clicks up to the window.
        private bool _drag;
        /// <summary>
        /// Presses below this many pixels from the top never start a drag.
        /// </summary>
        private const float HeaderHeight = 54;

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                // Only a left press inside the header arms dragging, and releasing clears it. Any
                // left press anywhere raises the window.
                _drag = mb.Pressed && mb.Position.Y < HeaderHeight;
                if (mb.Pressed)
                {
                    WindowStack.Activate(this);
                }
            }
            else if (e is InputEventMouseMotion mm && _drag)
            {
                // Follows the pointer by relative motion. Dragging is not clamped to the viewport.
                Position += mm.Relative;
            }
        }
    }
}
