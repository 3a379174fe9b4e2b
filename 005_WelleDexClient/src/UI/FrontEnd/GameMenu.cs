/*
 * Builds a modal, full-screen in-game menu that blurs and darkens whatever is drawn beneath it and
 * hands each chosen entry to a callback the owner assigns. _Ready builds the node tree once. Open
 * may first await BeforeOpen, then refreshes labels and save/load state from Session, shows the
 * menu, blocks player input and fades the panel, blur and rows in. Close fades out and only then
 * hides the menu and unblocks input. One shared _tween means each open or close kills whatever
 * animation is still running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>The in-game Escape menu: the module name in the corner, a glowing title, and plain entries
/// rising out of the same smoke as everywhere else.</summary>
public partial class GameMenu : Control
{
    /// <summary>
    /// Callbacks set by the owner; any may be null, since each is called with ?.Invoke.
    /// </summary>
    public Action SaveGame;
    public Action LoadGame;
    public Action Options;
    public Action ExitToMenu;
    /// <summary>Awaited before the menu appears — used to capture the frozen-world screenshot.</summary>
    public Func<Task> BeforeOpen;
    /// <summary>
    /// Set while BeforeOpen is awaited. Visible is still false during that wait, so without this
    /// flag a second Open would prepare and show the menu twice.
    /// </summary>
    bool _opening;

    /// <summary>
    /// Read on each Open; when null, the labels are empty and Save/Load are disabled.
    /// </summary>
    public ClientSession Session;
    public bool SinglePlayer = true;

    Label _module, _area, _paused;
    VBoxContainer _rows;
    MenuEntry _save, _load;

    ShaderSellarenl _blur;
    Tween _tween;

    /// <summary>
    /// Takes the screen at mip level 3.2*amount plus four taps offset 10*amount pixels; the weights
    /// sum to 0.36 + 4*0.16 = 1.0. It then partly desaturates the result and darkens it with a
    /// left-to-right gradient. At amount 0 the image passes through unchanged, so tweening amount
    /// from 0 to 1 fades the effect in.
    /// </summary>
    const string BlurShader = """
        shader_type canvas_item;
        uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
        uniform float amount = 1.0;
        void fragment() {
            float lod = 3.2 * amount;
            vec2 o = SCREEN_PIXEL_SIZE * 10.0 * amount;
            vec3 c = textureLod(screen_tex, SCREEN_UV, lod).rgb * 0.36;
            c += textureLod(screen_tex, SCREEN_UV + vec2(o.x, 0.0), lod).rgb * 0.16;
            c += textureLod(screen_tex, SCREEN_UV - vec2(o.x, 0.0), lod).rgb * 0.16;
            c += textureLod(screen_tex, SCREEN_UV + vec2(0.0, o.y), lod).rgb * 0.16;
            c += textureLod(screen_tex, SCREEN_UV - vec2(0.0, o.y), lod).rgb * 0.16;
            float l = dot(c, vec3(0.299, 0.587, 0.114));
            c = mix(c, vec3(l), 0.45 * amount);
            // Darker on the left where the menu sits.
            float shade = mix(0.28, 0.62, smoothstep(0.0, 0.75, UV.x));
            c *= mix(1.0, shade, amount);
            COLOR = vec4(c, 1.0);
        }
        """;

    public bool IsOpen => Visible;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching the world underneath while the menu is shown.
        MouseFilter = MouseFilterEnum.Stop;     // modal
        Visible = false;
        Theme = GameTheme.Theme;

        _blur = new ShaderSellarenl { Shader = new Shader { Code = BlurShader } };
        AddChild(new ColorRect { AnchorRight = 1, AnchorBottom = 1, Sellarenl = _blur,
                                 MouseFilter = MouseFilterEnum.Ignore });

        AddChild(new Atmosphere { Smoke = 0f, LeftShade = 0.30f, Vignette = 0.7f, Embers = 0.45f });

        // Left column — the same shape as every other menu: module name, title, area and pause badge, hairline, entries.
        VBoxContainer col = new() { AnchorBottom = 1, OffsetLeft = 92, OffsetRight = 552 };
        col.AddThemeConstantOverride("separation", 0);
        AddChild(col);
        // This spacer (ratio 0.6) and the ExpandFill spacer below the entries (ratio 1) split the
        // free height 0.6:1, which lifts the content slightly above centre.
        col.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 0.6f });

        _module = Ui.Text("", Ui.TextStyle.Caption, Palette.Accent, 13);
        _module.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 3 });
        // Clipping keeps a long module name from widening the 460-pixel column (552 - 92).
        _module.ClipText = true;
        col.AddChild(_module);

        col.AddChild(new GlowTitle { Text = "Game Menu", FontSize = 50, Spacing = 0.02f, Font = Fonts.Display });

        HBoxContainer meta = Ui.HBox(8);
        _area = Ui.Text("", Ui.TextStyle.Secondary);
        meta.AddChild(_area);
        _paused = Ui.Text("PAUSED", Ui.TextStyle.Caption, Palette.Warning, 0);
        _paused.AddThemeFontOverride("font", new FontVariation { BaseFont = Fonts.UiBold, SpacingGlyph = 2 });
        // The pill's visibility is what Open toggles, through _paused's parent.
        PanelContainer pill = new() { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        pill.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Warning with { A = 0.10f }, 9,
                                                          Palette.Warning with { A = 0.4f }, 1,
                                                          8, 1, 0, 0.45f));
        pill.AddChild(_paused);
        meta.AddChild(pill);
        col.AddChild(meta);
        col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 20) });

        col.AddChild(new Divider { Color = Palette.Accent with { A = 0.7f }, Fade = Divider.FadeMode.End,
                                    CustomMinimumSize = new Vector2(360, 1), SizeFlagsHorizontal = SizeFlags.ShrinkBegin });
        col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 20) });

        _rows = Ui.VBox(2);
        _rows.CustomMinimumSize = new Vector2(380, 0);
        _rows.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        col.AddChild(_rows);

        // Entry order matters: Open focuses child 0, so Resume takes the initial focus.
        _rows.AddChild(MenuEntry.Create("Resume", null, Close));
        _save = MenuEntry.Create("Save Game", null, () => Then(SaveGame));
        _rows.AddChild(_save);
        _load = MenuEntry.Create("Load Game", null, () => Then(LoadGame));
        _rows.AddChild(_load);
        _rows.AddChild(MenuEntry.Create("Options", null, () => Options?.Invoke()));
        _rows.AddChild(MenuEntry.Create("Exit to Main Menu", null, ConfirmExit));
        _rows.AddChild(MenuEntry.Create("Quit to Desktop", null, ConfirmQuit));
        col.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        HBoxContainer keys = FrontEndUi.KeyHints(("↑ ↓", "Navigate"), ("Enter", "Select"), ("Esc", "Resume"));
        // All four anchors at 1 pin the hints to the bottom-right corner. The offsets span from
        // 420 to 64 px left of the right edge and from 50 to 26 px above the bottom.
        keys.AnchorLeft = keys.AnchorRight = keys.AnchorTop = keys.AnchorBottom = 1;
        keys.OffsetLeft = -420; keys.OffsetRight = -64; keys.OffsetTop = -50; keys.OffsetBottom = -26;
        keys.Alignment = BoxContainer.AlignmentMode.End;
        AddChild(keys);
    }

    /// <summary>
    /// Close only starts the fade-out, so the action runs while the menu is still visible and
    /// fading.
    /// </summary>
    void Then(Action action) { Close(); action?.Invoke(); }

    public void Toggle()
    {
        if (Visible) Close(); else Open();
    }

    /// <summary>
    /// Fire-and-forget; the returned task is discarded.
    /// </summary>
    public void Open() => _ = OpenAsync();

    async Task OpenAsync()
    {
        if (Visible || _opening) return;
        if (BeforeOpen is { } prepare)
        {
            _opening = true;
            // finally clears the flag even if prepare throws; in that case the rest of OpenAsync
            // does not run and the menu stays hidden.
            try { await prepare(); }
            finally { _opening = false; }
        }

        _module.Text = NwnText.Strip(Session?.ModuleName ?? "").ToUpperInvariant();
        _area.Text = NwnText.Strip(Session?.Area?.Info.Name ?? "");
        // Disabled in multiplayer, or when nothing is controlled. For example, single player with
        // no controlled creature leaves both entries disabled.
        _save.Disabled = _load.Disabled = !SinglePlayer || Session?.Controlled == null;
        _save.TooltipText = _load.TooltipText = SinglePlayer ? "" : "Saving is only available in single player.";

        // Same condition as Pausing, minus Visible.
        bool paused = SinglePlayer && Settings.Current.Gameplay.PauseInMenus;
        _paused.GetParent<CanvasItem>().Visible = paused;

        Visible = true;
        PlayerInput.Blocked = true;

        // Fade in the blurred smoke over the frozen world.
        _tween?.Kill();
        _blur.SetShaderParameter("amount", 0f);
        Modulate = Modulate with { A = 0 };

        // Runs in parallel: the panel fade takes 0.18 s and the blur 0.25 s. Each row starts 0.04
        // s after the one before it, so the sixth row starts at 0.20 s and finishes at 0.40 s.
        _tween = CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _tween.TweenProperty(this, "modulate:a", 1f, 0.18);
        _tween.TweenMethod(Callable.From<float>(v => _blur.SetShaderParameter("amount", v)), 0f, 1f, 0.25);

        int i = 0;
        foreach (Control r in _rows.GetChildren().OfType<Control>())
        {
            r.Modulate = r.Modulate with { A = 0 };
            _tween.TweenProperty(r, "modulate:a", 1f, 0.20).SetDelay(0.04 * i++);
        }
        // Deferred so focus is grabbed after this call returns, once the menu is visible.
        Callable.From(() => _rows.GetChild<Control>(0).GrabFocus()).CallDeferred();
    }

    public void Close()
    {
        // Visible stays true during the fade-out, so a second Close restarts the fade rather than
        // returning here.
        if (!Visible) return;
        _tween?.Kill();
        _tween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _tween.TweenProperty(this, "modulate:a", 0f, 0.14);
        // Hiding and unblocking input wait for the 0.14 s fade to end.
        _tween.TweenCallback(Callable.From(() => { Visible = false; PlayerInput.Blocked = false; }));

        GetViewport().GuiReleaseFocus();
    }

    /// <summary>
    /// Stays true through the close fade, because Visible clears only when that fade finishes.
    /// </summary>
    public bool Pausing => SinglePlayer && Settings.Current.Gameplay.PauseInMenus && Visible;

    /// <summary>
    /// Exit runs only after confirmation; the warning text depends on SinglePlayer.
    /// </summary>
    void ConfirmExit() => Dialogs.Confirm(this, "Exit to the main menu?",
        SinglePlayer ? "Progress since your last save will be lost." : "You will leave the server.",
        "Exit", () => ExitToMenu?.Invoke(), accent: true, "Cancel");

    void ConfirmQuit() => Dialogs.Confirm(this, "Quit to the desktop?",
        SinglePlayer ? "Progress since your last save will be lost." : "You will leave the server.",
        "Quit", () => GetTree().Quit(), accent: true, "Cancel");

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible) return;
        // Only a fresh Escape press counts; key repeats are ignored.
        if (e is InputEventKey { Pressed: true, Echo: false } k && k.Keycode == Key.Escape)
        {
            // A dialog on top consumes Escape first.
            if (!WindowStack.CloseTop()) Close();
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventKey) GetViewport().SetInputAsHandled();
    }
}
